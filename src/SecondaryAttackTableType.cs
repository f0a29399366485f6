/// <summary>
/// Six values, Non through Aircraft, numbered 0 to 5 in order.
/// </summary>
public enum SecondaryAttackTableType
{
	Non,
	Armor,
	Vehicles,
	TowedUnits,
	Soldiers,
	Aircraft,
}
