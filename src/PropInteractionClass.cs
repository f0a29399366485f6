/// <summary>
/// Five values, Impact through IceBreaker, numbered 0 to 4 in order.
/// </summary>
public enum PropInteractionClass
{
	Impact,
	Infantry,
	LightVehicle,
	HeavyVehicle,
	IceBreaker,
}
