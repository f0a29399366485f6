using UnityEngine;
using Kite;

//this is naval group of aircraft management class, that, when it's targeted, it issues 3 squad members
//if player attacks with attack on ground command any ground location, unit deploys 3 units, with a direction
//towards target. Issued units are removed after last bomb dropped and amount of fuel that is enough to get back 
//to aircraft carrier is given to unit that is issued. when player issued cancel command, unit is removed too

public class NavalDeployer : ServerWeapon
{
	/// <summary>
	/// Size of the squad member array copied between aircraft.
	/// </summary>
	internal const int maxSquadMember = 3;
	public float deployTime;

	private UnitPrototype fighetUnit;
	private UnitPrototype bomberUnit;
	private UnitPrototype torpedoFighterUnit;

	private ServerUnit deployedAircraft;

	private NavalDeployer() {}
	public NavalDeployer(ServerUnit deployerUnit)
	{
		//copy attributes

		fighetUnit = deployerUnit.prototype.navalFighter;
		bomberUnit = deployerUnit.prototype.navalBomber;
		torpedoFighterUnit = deployerUnit.prototype.navalTorpedoBomber;
	}

	internal override void ServerStart(ServerUnit unit, GunnerInfo prototype, Gunner gunner) {
		base.ServerStart(unit, prototype, gunner);
		// The preshot delay is used as the time to deploy.
		deployTime = GetPreshotDelay();
	}

	internal override void ShootProjectile(ServerUnit targetUnit, Vector3 targetPoint, ProjectilePrototype projectilePrototype, int projectileIdx,
		DamageSystem.DamageType damageType, bool playEffect,
		bool playShells,
		ClientWeapon.WeaponSoundMode soundMode,
		bool apcrDamage,
		bool improveHEDamage,
		bool improvedFirePower2Damage,
		bool critDamage,
		bool fragment) 
	{
		// Without a valid command there is no target or aircraft type to spawn.
		if (!gunner.CurrentCommand.IsValid()) {
			return;
		}

		//normal behaviour
		Vector3 weaponOrigin;
		Quaternion dir;
		if (!unit.serverModel.GetWeaponTransform
				(weaponId, muzzleCounter, out weaponOrigin, out dir)) {
			// The error is only logged. Spawning continues with whatever the transform call
			// returned.
			Debug.LogError ("Invalid weapon transform in " + unit.name + " at muzzleCounter: " + muzzleCounter);
		}



		//before deploying new aircrafts, make current aircraft an aircraft in the squad
		if(deployedAircraft != null)
		{
			// Each later aircraft in the same muzzle cycle takes over the previous one's squad
			// list and registers itself with every member.
			ServerUnit prevAircraft = deployedAircraft;

			//create new aircraft
			UnitPrototype protoUnitToSpawn = GetUnitProtoToSpawn(gunner.CurrentCommand.Command.commandType);
			deployedAircraft = MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(protoUnitToSpawn, weaponOrigin, dir, unit.state.player);
			deployedAircraft.ServerPosition = weaponOrigin;
			deployedAircraft.aircraftType = GetAircraftType(gunner.CurrentCommand.Command.commandType);
			//update aircraft data 
			deployedAircraft.carrier = unit;
			deployedAircraft.state.carrierUnit = unit.unitIdx;
			deployedAircraft.SendNavalAirplane(gunner.CurrentCommand.TargetUnit, gunner.CurrentCommand.TargetPoint, 
				gunner.CurrentCommand.Command.inputReleasePoint, gunner.CurrentCommand.Command.offset, 
				unit, muzzleCounter, gunner.CurrentCommand.Command.direction, gunner.CurrentCommand.Command.intParam);

			for(int squadMemberIdx = 0; squadMemberIdx < maxSquadMember; ++squadMemberIdx)
			{
				deployedAircraft.state.squadMembers[squadMemberIdx] = prevAircraft.state.squadMembers[squadMemberIdx];

				ServerUnit squadMember = null;
				// Indices no longer in unitsByIndex are skipped, but they stay in the copied list.
				if(MonoBehaviourSingleton<GameLogic>.instance.unitsByIndex.TryGetValue(deployedAircraft.state.squadMembers[squadMemberIdx], out squadMember))
				{
					squadMember.AddSquadMember(deployedAircraft.unitIdx);
				}
			}

		}
		else
		{
			//just create the aircraft
			UnitPrototype protoUnitToSpawn = GetUnitProtoToSpawn(gunner.CurrentCommand.Command.commandType);
			deployedAircraft = MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(protoUnitToSpawn, weaponOrigin, dir, unit.state.player);
			deployedAircraft.ServerPosition = weaponOrigin;
			deployedAircraft.aircraftType = GetAircraftType(gunner.CurrentCommand.Command.commandType);
			//update aircraft data 
			deployedAircraft.carrier = unit;
			deployedAircraft.state.carrierUnit = unit.unitIdx;
			deployedAircraft.SendNavalAirplane(gunner.CurrentCommand.TargetUnit, gunner.CurrentCommand.TargetPoint, 
				gunner.CurrentCommand.Command.inputReleasePoint, gunner.CurrentCommand.Command.offset, 
				unit, muzzleCounter, gunner.CurrentCommand.Command.direction, gunner.CurrentCommand.Command.intParam);
		}


		//add itself to squad
		deployedAircraft.AddSquadMember(deployedAircraft.unitIdx);

		//switch aircraft counters
		switch(deployedAircraft.aircraftType)
		{
		// Must match GetAircraftType, which maps DeployFighter to this value.
		case AircraftType.EXTERNAL_AIR_SUPPORT_COUNT:
			unit.state.navalFightersOnMission++;
			break;
		case AircraftType.NavalBomber:
			unit.state.navalBombersOnMission++;
			break;
		case AircraftType.NavalTorpedoBomber:
			unit.state.navalTorpedoBombersOnMission++;
			break;
		}

		//give event for client to render bombardment trigger
		unit.serverModel.OnWeaponShoot(weaponId, muzzleCounter);
		unit.AddEvent(new OnWeaponShootEvent(weaponId, muzzleCounter, playEffect, playShells, soundMode, damageType, targetPoint, null));

		//keep muzzle ready as it will be changed in the future
		int muzzleCount = unit.serverModel.GetWeaponMuzzleCount(weaponId);
		// Cycles through muzzles. With 3 muzzles the counter goes 0, 1, 2, 0.
		muzzleCounter = (muzzleCounter + 1) % muzzleCount;

		// Check if all the muzzles have shot
		// Reset the muzzle counter in this case
		if (muzzleCounter == 0 || this.GetAmmoCount(projectilePrototype.ammo) == 0) {

			//no need to keep track of deployed aircraft as it will issue another light bomber
			deployedAircraft = null;

			unit.OnAfterShooting(gunner);
			if (this.GetAmmoCount(projectilePrototype.ammo) == 0) {
				ResetToReload();
				// Reload starts only when ammo is out, and the muzzle cycle restarts.
				muzzleCounter = 0;
			}
		}
	}

	//copy base to let it execute server only code
	internal override void ServerUpdate() {
		//this is to show the light bombers and torpedo bombers on the stock
		base.ServerUpdate();
	}

	AircraftType GetAircraftType(UnitCommandType commandType)
	{
		switch(commandType)
		{
		case UnitCommandType.DeployFighter:
			return AircraftType.EXTERNAL_AIR_SUPPORT_COUNT;
		case UnitCommandType.DeployBomber:
			return AircraftType.NavalBomber;
		case UnitCommandType.DeployTorpedoBomber:
			return AircraftType.NavalTorpedoBomber;
		}

		// Only the three deploy commands are valid; any other command throws.
		throw new System.Exception("Not proper command supplied");
	}

	UnitPrototype GetUnitProtoToSpawn(UnitCommandType commandType)
	{
		switch(commandType)
		{
		case UnitCommandType.DeployFighter:
			return fighetUnit;
		case UnitCommandType.DeployBomber:
			return bomberUnit;
		case UnitCommandType.DeployTorpedoBomber:
			return torpedoFighterUnit;
		}

		throw new System.Exception("Not proper command supplied");
	}
}
