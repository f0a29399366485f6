/// <summary>
/// Some callers name the same kind twice (None/Normal, CriticalDamage/CritDamage,
/// DeflectedProjectile/Deflect, FireDamage/Fire); each pair is one value.
/// </summary>
public enum SpecialDamageType
{
	Normal,
	None = Normal,
	CritDamage,
	CriticalDamage = CritDamage,
	Deflect,
	DeflectedProjectile = Deflect,
	Fire,
	FireDamage = Fire,
	TrueDamage,
	RAM,
	BanzaiCharge,
}
