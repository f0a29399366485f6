/// <summary>
/// A unit's strength compared with units of its type; any value above zero counts as heavy.
/// </summary>
public enum RelativePower
{
	Medium,
	Heavy,
}
