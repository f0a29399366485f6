/// <summary>
/// Three values numbered in declaration order; None is zero, the default.
/// </summary>
public enum SupportUnitTypes
{
	None,
	Repair,
	Supply,
}
