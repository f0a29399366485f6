/// <summary>
/// Three values, Normal through LowDevianceBarrels, numbered 0 to 2 in order.
/// </summary>
public enum ScatterMode
{
	Normal,
	FanBarrelsNoScatter,
	LowDevianceBarrels,
}
