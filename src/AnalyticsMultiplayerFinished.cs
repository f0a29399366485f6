/// <summary>
/// Names how a finished multiplayer session is reported; ApplicationQuit is the only value.
/// </summary>
public enum AnalyticsMultiplayerFinished
{
    ApplicationQuit
}
