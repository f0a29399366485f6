// Stand-in for Steamworks: the leaderboard calls of the user-stats interface, kept in memory
// for this run. Each returns a call handle whose result comes through a CallResult.
namespace Steamworks
{
	public static class SteamUserStats
	{
		public static SteamAPICall_t FindOrCreateLeaderboard(string pchLeaderboardName, ELeaderboardSortMethod eLeaderboardSortMethod, ELeaderboardDisplayType eLeaderboardDisplayType)
		{
			if (!SteamStandIn.SignedIn)
				return SteamStandIn.Complete(new LeaderboardFindResult_t(), true);
			return SteamStandIn.Complete(SteamStandIn.Find(pchLeaderboardName, true), false);
		}

		public static SteamAPICall_t FindLeaderboard(string pchLeaderboardName)
		{
			if (!SteamStandIn.SignedIn)
				return SteamStandIn.Complete(new LeaderboardFindResult_t(), true);
			return SteamStandIn.Complete(SteamStandIn.Find(pchLeaderboardName, false), false);
		}

		public static SteamAPICall_t UploadLeaderboardScore(SteamLeaderboard_t hSteamLeaderboard, ELeaderboardUploadScoreMethod eLeaderboardUploadScoreMethod, int nScore, int[] pScoreDetails, int cScoreDetailsCount)
		{
			if (!SteamStandIn.SignedIn)
				return SteamStandIn.Complete(new LeaderboardScoreUploaded_t { m_nScore = nScore }, true);
			return SteamStandIn.Complete(SteamStandIn.Upload(hSteamLeaderboard, eLeaderboardUploadScoreMethod, nScore), false);
		}
	}
}
