/// <summary>
/// Callback taking a matchmaking result and the match it produced.
/// </summary>
public delegate void OnCreateMatchDelegate(CommunicationResult result, Match match);
