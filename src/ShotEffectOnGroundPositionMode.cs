/// <summary>
/// Three values, ALIMENTED, Muzzle and Unit, numbered 0 to 2.
/// </summary>
public enum ShotEffectOnGroundPositionMode
{
	ALIMENTED,
	Muzzle,
	Unit,
}
