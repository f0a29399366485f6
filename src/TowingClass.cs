/// <summary>
/// Ordered: a tractor may hook a trailer of its own class or lower.
/// </summary>
public enum TowingClass
{
	Normal,
	Heavy,
}
