// The name is the analytics event name.
public enum AnalyticsType
{
    General,
    system,
    GameStat,
    MissionStarted
}
