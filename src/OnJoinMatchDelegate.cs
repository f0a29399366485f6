/// <summary>
/// Same parameters as OnCreateMatchDelegate, yet a distinct type; neither converts to the other.
/// </summary>
public delegate void OnJoinMatchDelegate(CommunicationResult result, Match match);
