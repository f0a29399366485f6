/// <summary>
/// Three values, from None (0, the default) to HeightMapAndLineOfSight (2).
/// </summary>
public enum VisualObstructionMode
{
	None,
	LineOfSight,
	HeightMapAndLineOfSight,
}
