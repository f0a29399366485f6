// Stand-in for Steamworks: how leaderboard scores are shown.
namespace Steamworks
{
	public enum ELeaderboardDisplayType
	{
		k_ELeaderboardDisplayTypeNumeric = 1,
	}
}
