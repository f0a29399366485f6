using UnityEngine;

/// <summary>
/// The projectile's last impact: carries the same hit data as a collision, then removes the
/// client projectile.
/// </summary>
internal class OnDestroyProjectileEvent : OnCollideProjectileEvent
{
	internal OnDestroyProjectileEvent(ServerProjectile serverProjectile, bool hitGround, bool hitWater, bool hitIce, bool hitSand, bool hitInfantry, bool hitVehicle, bool hitBuilding, Vector3 position, Quaternion rotation, Unit targetUnit)
		: base(serverProjectile, hitGround, hitWater, hitIce, hitSand, hitInfantry, hitVehicle, hitBuilding, position, rotation, targetUnit)
	{
	}

	internal override void Dispatch()
	{
		if (this.serverProjectile.clientProjectile != null)
		{
			this.serverProjectile.clientProjectile.OnDestroyProjectile(this);
		}
	}
}
