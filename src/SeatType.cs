/// <summary>
/// Seven values, Passenger through Inside, numbered 0 to 6 in order.
/// </summary>
public enum SeatType
{
	Passenger,
	Driver,
	PrimaryGunner,
	Gunner,
	Commander,
	Building,
	Inside,
}
