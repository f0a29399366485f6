/// <summary>
/// Whether a flock follows its goal: DontFollow is zero, ThreadFollow is one.
/// </summary>
public enum FlockGoalFollowType
{
    DontFollow,
    ThreadFollow
}
