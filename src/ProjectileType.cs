/// <summary>
/// Gunner names armour-piercing and high-explosive shells Piercing and Explosive; they are AP and HE.
/// </summary>
public enum ProjectileType
{
	AP,
	Piercing = AP,
	HE,
	Explosive = HE,
	Bullet,
	Flame,
	Smoke,
	SatchelCharge,
	Reinforce,
}
