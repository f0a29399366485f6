/*
 * Deploys a foxhole: the base spawns the foxhole unit, and then the deploying unit is ordered to
 * load itself into it.
 */
using UnityEngine;

public sealed class ServerDiggedHoleDeployer : ServerDeployableUnitDeployer
{
	public ServerDiggedHoleDeployer()
	{
	}

	public ServerDiggedHoleDeployer(ServerUnit deployerInfantryUnit)
		: base(deployerInfantryUnit)
	{
	}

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
		bool fragment
	)
	{
		base.ShootProjectile(targetUnit, targetPoint, projectilePrototype, projectileIdx, damageType, playEffect, playShells, soundMode, apcrDamage, improveHEDamage, improvedFirePower2Damage, critDamage, fragment);
        // The load order targets deployedUnit, which the base call has just created, so it has to
        // come after that call.
        unit.ExecuteCommand(new UnitCommand(UnitCommandType.LoadUnit, deployedUnit), true);
	}

	public override UnitPrototype GetDeployableUnitPrototype()
	{
		return DamageSystemPrototype.instance.deployableFoxholePrototype;
	}

}
