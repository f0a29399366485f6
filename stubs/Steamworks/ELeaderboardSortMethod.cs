// Stand-in for Steamworks: leaderboard sort order.
namespace Steamworks
{
	public enum ELeaderboardSortMethod
	{
		k_ELeaderboardSortMethodDescending = 2,
	}
}
