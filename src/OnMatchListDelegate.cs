using System.Collections.Generic;

/// <summary>
/// Handlers receive the result together with a list of MatchInfo entries.
/// </summary>
public delegate void OnMatchListDelegate(CommunicationResult result, List<MatchInfo> matchList);
