/// <summary>
/// Three choices; HighestDPSAgainstTarget is zero and thus the default.
/// </summary>
public enum TargetingPriority
{
	HighestDPSAgainstTarget,
	HighestDPSAgainstStrongestTarget,
	HighestDPSAgainstMostDamagedTarget,
}
