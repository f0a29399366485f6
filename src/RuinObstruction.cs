/// <summary>
/// Three values, Clear, ClearToDense and Preserve, numbered 0 to 2.
/// </summary>
public enum RuinObstruction
{
	Clear,
	ClearToDense,
	Preserve,
}
