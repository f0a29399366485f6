/*
 * Deploys a heavy machine gun carried by an infantry unit and tracks the gun's lifecycle in
 * CurrentState. The gun kind comes from the infantry's carried heavy gun until a unit has been
 * deployed, and from the deployed unit's prototype afterwards. ShootProjectile spawns the gun
 * through the base, places it, clears the infantry's carried gun, loads this unit in as crew and
 * marks it Deployed. SetupUndeploy marks it Undeploying.
 */
using UnityEngine;

public sealed class ServerHeavyGunDeployer : ServerDeployableUnitDeployer
{
	public ServerHeavyGunDeployer()
	{
	}

	public ServerHeavyGunDeployer(ServerUnit deployerInfantryUnit)
		: base(deployerInfantryUnit)
	{
	}

	private State currentState = State.Undeployed;

	public State CurrentState
	{
		get { return currentState; }
		set { currentState = value; }
	}

	internal HeavyGunType HeavyGunType
	{
		// Once the infantry's heavyGun is cleared after deploying, the kind must come from
		// deployedUnit, so this switches source on whether a unit exists.
		get { return deployedUnit == null ? deployerInfantryUnit.state.resources.heavyGun : deployedUnit.prototype.heavyGunType; }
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
		// A DeployHeavyGun command places the gun at its target point; any other command places it
		// where the infantry stands. This replaces the position the base call sets.
		var position = gunner.CurrentCommand != null && gunner.CurrentCommand.CommandType == UnitCommandType.DeployHeavyGun ? gunner.CurrentCommand.TargetPoint : deployerInfantryUnit.ServerPosition;

		// The base reads HeavyGunType through GetDeployableUnitPrototype, so the carried gun has
		// to be cleared only after this call.
		base.ShootProjectile(targetUnit, targetPoint, projectilePrototype, projectileIdx, damageType, playEffect, playShells, soundMode, apcrDamage, improveHEDamage, improvedFirePower2Damage, critDamage, fragment);
		deployedUnit.ServerPosition = position;

		this.deployerInfantryUnit.state.resources.heavyGun = HeavyGunType.None;

		deployedUnit.crewManager.LoadUnit(this.unit, -1, true);

		CurrentState = State.Deployed;
	}

	public override UnitPrototype GetDeployableUnitPrototype()
	{
		UnitPrototype prototype = null;

		// Gun types other than JpHmg and UsHmg give a null prototype.
		switch (HeavyGunType)
		{
			case HeavyGunType.JpHmg:
				prototype = DamageSystemPrototype.instance.JPDeployableHMGPrototype;
				break;

			case HeavyGunType.UsHmg:
				prototype = DamageSystemPrototype.instance.USDeployableHMGPrototype;
				break;
		}

		return prototype;
	}

	public GameObject GetPackedWeaponModel()
	{
		// The deployed unit's first gunner is preferred; without one, the prototype's first gunner
		// is used, and null is returned if neither has gunners.
		if (deployedUnit != null && deployedUnit.gunners.Length > 0)
			return deployedUnit.gunners[0].weaponInfo.packedWeaponModel;
		else if (GetDeployableUnitPrototype() != null && GetDeployableUnitPrototype().gunners.Length > 0)
			return GetDeployableUnitPrototype().gunners[0].weapon.packedWeaponModel;
		else
			return null;
	}

	internal override void SetupUndeploy()
	{
		base.SetupUndeploy();
		CurrentState = State.Undeploying;
	}

	public enum State
	{
		None,

		Deploying,

		Deployed,

		Undeploying,

		Undeployed

	}
}
