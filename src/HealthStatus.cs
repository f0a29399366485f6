/// <summary>
/// Four health states, declared from Healthy to Dead; Healthy is zero and so the default value.
/// </summary>
public enum HealthStatus
{
    Healthy,
    Injured,
    Suffering,
    Dead
}
