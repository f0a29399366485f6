// Stand-in for Steamworks: which entries a leaderboard download asks for.
namespace Steamworks
{
	public enum ELeaderboardDataRequest
	{
		k_ELeaderboardDataRequestGlobal = 0,
	}
}
