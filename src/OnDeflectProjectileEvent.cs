/*
 * Reports that a projectile was deflected at a position and rotation. Dispatch passes this to the
 * client projectile only if one exists.
 */
using UnityEngine;

internal class OnDeflectProjectileEvent : ServerEvent
{
	private readonly ServerProjectile serverProjectile;

	internal Vector3 position;

	internal Quaternion rotation;

	internal OnDeflectProjectileEvent(ServerProjectile serverProjectile, Vector3 position, Quaternion rotation)
	{
		this.serverProjectile = serverProjectile;
		this.position = position;
		this.rotation = rotation;
	}

	internal override void Dispatch()
	{
		if (this.serverProjectile.clientProjectile != null)
		{
			this.serverProjectile.clientProjectile.OnDeflectProjectile(this);
		}
	}
}
