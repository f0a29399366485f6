// Stand-in for Steamworks: result of SteamUserStats.FindLeaderboard / FindOrCreateLeaderboard.
namespace Steamworks
{
	public struct LeaderboardFindResult_t
	{
		public SteamLeaderboard_t m_hSteamLeaderboard;
		public byte m_bLeaderboardFound;
	}
}
