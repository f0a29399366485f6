// Stand-in for Steamworks: how an upload treats the score already stored.
namespace Steamworks
{
	public enum ELeaderboardUploadScoreMethod
	{
		k_ELeaderboardUploadScoreMethodKeepBest = 1,
	}
}
