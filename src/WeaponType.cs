/// <summary>
/// Default and Normal are one value: the unit's ordinary weapon rather than equipment.
/// </summary>
public enum WeaponType
{
	Default,
	Normal = Default,
	Grenade,
	GrenadeAT,
	Smoke,
	Panzerfaust,
	SatchelCharge,
	ManualFlak,
	AntiTank40mmBazooka,
}
