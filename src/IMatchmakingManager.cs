public interface IMatchmakingManager
{
    void JoinMatch(MatchInfo match, string matchPassword, OnJoinMatchDelegate onJoinMatchDelegate);
    void StartSearchingForMatches(OnMatchListDelegate onMatchListDelegate);
    void StopSearchingForMatches();
    void Update();
}
