// Stand-in for Steamworks: result of SteamUserStats.UploadLeaderboardScore.
namespace Steamworks
{
	public struct LeaderboardScoreUploaded_t
	{
		public byte m_bSuccess;
		public int m_nScore;
		public byte m_bScoreChanged;
		public int m_nGlobalRankNew;
	}
}
