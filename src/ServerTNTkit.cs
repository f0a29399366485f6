/*
 * Places TNT instead of firing a projectile: a TNT unit is spawned at the gunner's command target
 * point for the owner's player, then the usual shot notifications run.
 */
using UnityEngine;

public class ServerTNTkit : ServerWeapon
{
	internal override void ShootProjectile(
		ServerUnit targetUnit,
		Vector3 targetPoint,
		ProjectilePrototype projectilePrototype,
		int projectileIdx,
		DamageSystem.DamageType damageType,
		bool playEffect,
		bool playShells,
		ClientWeapon.WeaponSoundMode soundMode,
		bool apcrDamage,
		bool improveHEDamage,
		bool improvedFirePower2Damage,
		bool critDamage,
		bool fragment)
	{
		// The passed targetUnit and projectile prototype are not used; the spawn point comes from
		// the current command.
		MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(
			DamageSystemPrototype.instance.tntPrototype,
			gunner.CurrentCommand.TargetPoint,
			new Quaternion(),
			unit.state.player);

		// Let animator know that projectile vas shoot
		unit.serverModel.OnWeaponShoot(weaponId, muzzleCounter);

		// Let the shooting happen at Client side
		unit.AddEvent(new OnWeaponShootEvent(weaponId, muzzleCounter, playEffect, playShells, soundMode, damageType, targetPoint));

		// Runs after the shoot event is queued.
		unit.OnAfterShooting(gunner);
	}
}
