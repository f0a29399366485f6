/// <summary>
/// NumTypes equals 2, the number of values before it, and stays equal to that count only while it
/// is last.
/// </summary>
public enum UnitLimitType
{
	AllUnits,
	Personnel,
	NumTypes,
}
