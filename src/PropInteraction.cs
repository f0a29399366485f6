/// <summary>
/// Five values, None through Override, numbered 0 to 4 in order.
/// </summary>
public enum PropInteraction
{
	None,
	Evade,
	Damage,
	Destroy,
	Override,
}
