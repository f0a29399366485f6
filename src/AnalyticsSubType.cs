// The name is the analytics event parameter key.
public enum AnalyticsSubType
{
    General,
    Scene,
    GameMode,
    BuildNumber,
    Platform,
    Badge,
    Commands,
    NewsButtonPressed,
    WelcomeSteamAnalytics,
    FacebookAnalytics,
    NewsletterAnalytics115
}
