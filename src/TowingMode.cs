/// <summary>
/// None, Normal and NoTowing are one value: the unit is no trailer (callers use all three names).
/// </summary>
public enum TowingMode
{
	None,
	Normal = None,
	NoTowing = None,
	Head,
	Cascade,
	PassiveReverse,
	NotTowable,
}
