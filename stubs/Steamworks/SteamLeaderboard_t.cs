// Stand-in for Steamworks: the handle of a leaderboard (0 = none).
namespace Steamworks
{
	public struct SteamLeaderboard_t
	{
		public ulong m_SteamLeaderboard;

		public SteamLeaderboard_t(ulong value) { m_SteamLeaderboard = value; }
	}
}
