/// <summary>
/// Creates, joins and lists matches, each result coming back through the delegate passed in;
/// searching runs between Start and Stop.
/// </summary>
public interface IMatchmakingManager
{
    void CreateMatch(string matchName, int maxPlayers, string matchPassword, OnCreateMatchDelegate onCreateMatch);
    void JoinMatch(MatchInfo match, string matchPassword, OnJoinMatchDelegate onJoinMatchDelegate);
    void StartSearchingForMatches(OnMatchListDelegate onMatchListDelegate);
    void StopSearchingForMatches();
    void Update();
}
