/// <summary>
/// Three sizes numbered 0 to 2; Small is the default.
/// </summary>
public enum UnitEffectSize
{
	Small,
	Medium,
	Large,
}
