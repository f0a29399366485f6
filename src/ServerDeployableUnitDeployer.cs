/*
 * Base for weapons whose shot spawns a new unit instead of a projectile; subclasses choose the
 * prototype through GetDeployableUnitPrototype. ServerStart takes deployTime from the preshot
 * delay, and ServerUpdate marks the unit busy for that time once it is ready. ShootProjectile then
 * creates the unit at the command's target point and registers it with the block handler.
 * SetupUndeploy marks the deployed unit busy for the same time.
 */
using UnityEngine;

public abstract class ServerDeployableUnitDeployer : ServerWeapon
{
	public float deployTime;
	/// <summary>
	/// Set only by the constructor that takes a unit; subclasses read it for the unit that carries
	/// the deployable.
	/// </summary>
	internal ServerUnit deployerInfantryUnit;
	internal ServerUnit deployedUnit;

	public ServerDeployableUnitDeployer()
	{
	}

	public ServerDeployableUnitDeployer(ServerUnit deployerInfantryUnit)
	{
		this.deployerInfantryUnit = deployerInfantryUnit;
	}

	public abstract UnitPrototype GetDeployableUnitPrototype();

	internal override void ServerStart(ServerUnit unit, GunnerInfo prototype, Gunner gunner)
	{
		base.ServerStart(unit, prototype, gunner);
		deployTime = GetPreshotDelay();
	}

	internal override void ServerUpdate()
	{
		base.ServerUpdate();
		// The busy check stops the busy period from being restarted on every update while the unit
		// is ready.
		if (!unit.state.isBusy && IsReadyToShoot())
		{
			var serverUnit = unit;
			var time = deployTime;
			serverUnit.SetToBusy(0f, time);
		}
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
		var rot = new Quaternion();
		// The new unit faces the command's direction, used as a yaw around the Y axis.
		rot.eulerAngles = new Vector3(0, gunner.CurrentCommand.Command.direction, 0);

		var dupUnitPrototype = this.GetDeployableUnitPrototype();
		deployedUnit = MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(dupUnitPrototype, gunner.CurrentCommand.TargetPoint, rot, unit.state.player);
		deployedUnit.ServerPosition = gunner.CurrentCommand.TargetPoint;
        // The block size always comes from the foxhole prototype, whatever prototype was spawned.
        MonoBehaviourSingleton<GameLogic>.instance.deployableUnitBlockHandler.AddDeployableUnitBlockInfo(deployedUnit, targetPoint, DamageSystemPrototype.instance.deployableFoxholePrototype.unitSize);

		unit.serverModel.OnWeaponShoot(weaponId, muzzleCounter);
		unit.AddEvent(new OnWeaponShootEvent(weaponId, muzzleCounter, playEffect, playShells, soundMode, damageType, targetPoint, null));
		unit.OnAfterShooting(gunner);
		unit.ResetBusiness();
	}

	internal virtual void SetupUndeploy()
	{
		// Without a unit spawned by this weapon, the owner unit is the one being undeployed.
		deployedUnit = deployedUnit ?? unit.ownerUnit;
		deployedUnit.SetToBusy(1f, deployTime);
	}
}
