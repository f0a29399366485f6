/*
 * Creates a projectile on the client side. Dispatch calls the static
 * ClientProjectile.OnCreateProjectile inside a client-frame profiler section that the static
 * constructor sets up once.
 */
using UnityEngine;

internal class OnCreateProjectileEvent : ServerEvent
{
	internal ServerProjectile serverProjectile;

	internal Vector3 position;

	internal Quaternion rotation;

	private static Profiler.Section profileOnCreateProjectileEvent;

	internal OnCreateProjectileEvent(ServerProjectile serverProjectile, Vector3 position, Quaternion rotation)
	{
		this.serverProjectile = serverProjectile;
		this.position = position;
		this.rotation = rotation;
	}

	internal override void Dispatch()
	{
		OnCreateProjectileEvent.profileOnCreateProjectileEvent.Begin();
		ClientProjectile.OnCreateProjectile(this);
		OnCreateProjectileEvent.profileOnCreateProjectileEvent.End();
	}

	/// <summary>
	/// Runs once for the type, so every dispatch shares the same profiler section.
	/// </summary>
	static OnCreateProjectileEvent()
	{
		OnCreateProjectileEvent.profileOnCreateProjectileEvent = new Profiler.Section("Dispatch/OnCreateProjectileEvent", Profiler.Frame.Client);
	}
}
