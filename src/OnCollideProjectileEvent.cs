/*
 * Carries the result of a projectile collision, meaning the kind of surface or unit hit, the point
 * and rotation, and the target. Dispatch hands it to the projectile's client counterpart if one
 * exists.
 */
using UnityEngine;

internal class OnCollideProjectileEvent : ServerEvent
{
	internal readonly ServerProjectile serverProjectile;

	internal bool hitGround;

	internal bool hitWater;

	internal bool hitIce;

	internal bool hitSand;

	internal bool hitInfantry;

	internal bool hitVehicle;

	internal bool hitBuilding;

	internal Vector3 position;

	internal Quaternion rotation;

	/// <summary>
	/// The unit that was hit, if any; the hit flags say what kind of thing was struck.
	/// </summary>
	internal Unit targetUnit;

	internal OnCollideProjectileEvent(ServerProjectile serverProjectile, bool hitGround, bool hitWater, bool hitIce, bool hitSand, bool hitInfantry, bool hitVehicle, bool hitBuilding, Vector3 position, Quaternion rotation, Unit targetUnit)
	{
		this.serverProjectile = serverProjectile;
		this.hitGround = hitGround;
		this.hitWater = hitWater;
		this.hitIce = hitIce;
		this.hitSand = hitSand;
		this.hitInfantry = hitInfantry;
		this.hitVehicle = hitVehicle;
		this.hitBuilding = hitBuilding;
		this.position = position;
		this.rotation = rotation;
		this.targetUnit = targetUnit;
	}

	internal override void Dispatch()
	{
		// Projectiles with no client counterpart drop the event quietly.
		if (this.serverProjectile.clientProjectile != null)
		{
			this.serverProjectile.clientProjectile.OnHitProjectile(this);
		}
	}
}
