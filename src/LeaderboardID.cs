/// <summary>
/// A Steam leaderboard: SteamLeaderboard names the board by the member's name and keeps its value.
/// No leaderboard is named by the game yet.
/// </summary>
public enum LeaderboardID
{
}
