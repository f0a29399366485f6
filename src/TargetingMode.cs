/// <summary>
/// Ten values; Normal is zero, so an unset field reads as Normal.
/// </summary>
public enum TargetingMode
{
	Normal,
	Passive,
	PassiveNoTarget,
	PatrolPoint,
	Slave,
	TargetArea,
	ScatterArea,
	HugeTargets,
	AirborneTargets,
	SubUnitOffset,
}
