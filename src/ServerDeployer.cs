/*
 * Unloads a transport's passengers and cargo, one passenger per Shoot call, from the highest crew
 * index downward. Crew indexes below GetCrewNumber belong to the vehicle's own crew, so unloading
 * stops there. ServerStart picks the per-passenger method: aircraft drop parachuters, other units
 * walk troopers out. Cargo that rides in front, or an empty cargo hold, means the ramp and cargo
 * go first, with waitForCargo blocking passengers until the PreparationDone and UnloadDone
 * callbacks clear it. Otherwise passengers go first and the ramp opens afterwards. The command
 * completes when the last trooper has stopped or died, or from UnloadDone when cargo rides behind.
 */
using Kite;
using UnityEngine;

public class ServerDeployer : ServerWeapon
{
	private DeployMethod deployMethod;
	private bool ramp;
	private bool waitForCargo;
	private bool waitForPassengers;
	private ServerUnit lastDeployMember;

	public ServerDeployer()
	{
	}

	internal override void ServerStart(ServerUnit unit, GunnerInfo prototype, Gunner gunner)
	{
		base.ServerStart(unit, prototype, gunner);

		if (unit.IsAircraft())
			deployMethod = this.DropParachuter;
		else
			deployMethod = this.DeployTrooper;
	}

	internal override void Shoot(int projectileIdx)
	{
		if (unit.prototype.cargoRidesInFront || unit.cargoManager.units.Count <= 0)
		{
			if (!ramp && unit.serverModel.ramp != null)
			{
				waitForCargo = true;
				ramp = true;
				unit.cargoManager.PrepareUnload(PreparationDone);
			}

			if (waitForCargo)
				return;

			// Example: with 2 crew and 5 units loaded, the index is 4, which is a passenger; at
			// index 1 all passengers are out.
			var unloadIndex = unit.crewManager.units.Count - 1;

			if (unloadIndex < unit.GetCrewNumber())
			{
				// The command waits until the last deployed trooper has stopped or died, so it
				// does not end while troopers are still walking out.
				if (lastDeployMember == null || lastDeployMember.IsStopped() || lastDeployMember.isDead)
				{
					lastDeployMember = null;
					unit.CompleteCommand();
				}
			}
			else
			{
				ShootTime();
				deployMethod(unit.crewManager, unloadIndex);
			}
		}
		else
		{
			var unloadIndex = unit.crewManager.units.Count - 1;

			if (unloadIndex < unit.GetCrewNumber())
			{
				if (lastDeployMember == null || lastDeployMember.IsStopped() || lastDeployMember.isDead)
					lastDeployMember = null;

				// Clearing waitForPassengers lets the ramp and cargo step below run once all
				// passengers are out.
				waitForPassengers = false;
			}
			else
			{
				ShootTime();
				deployMethod(unit.crewManager, unloadIndex);
				waitForPassengers = true;
			}

			if (waitForPassengers)
				return;

			if (!ramp && unit.serverModel.ramp != null)
			{
				ramp = true;
				unit.cargoManager.PrepareUnload(this.PreparationDone);
			}
		}
	}

	private void DropParachuter(CrewManager crm, int unloadIndex)
	{
		var infantryUnit = crm.units[unloadIndex];
		crm.UnloadUnitPrecisely(infantryUnit, unit.serverModel.deployPoint == null ? infantryUnit.ServerPosition : unit.serverModel.deployPoint.position, DriverType.ParachuteDriver);

		// Each parachuter lands at a random point between minScatter and scatter around the
		// aircraft. It inherits the current command's completion delegate.
		var cmd = new UnitCommand(UnitCommandType.MoveToPoint, Kite.ServerRandom.PosAround(unit.ServerPosition, weaponInfo.minScatter, weaponInfo.scatter), 0.5f);
		cmd.CompletionDelegate = unit.currentCommand.CompletionDelegate;
		infantryUnit.currentDriver.RequestMove(cmd, this, true);
	}

	private void DeployTrooper(CrewManager crm, int unloadIndex)
	{
		lastDeployMember = crm.units[unloadIndex];
		// This is the trooper's passenger slot. Example: index 4 with 2 crew gives slot 2.
		var entranceIndex = unloadIndex - unit.GetCrewNumber();

		if (unit.prototype.cargoAndPassangersShareSpace && !unit.prototype.cargoRidesInFront)
			entranceIndex += unit.cargoManager.units.Count * unit.prototype.cargoSize;

		// position where the troop will be placed
		var entrance = entranceIndex < unit.serverModel.passengerPoints.Count ? unit.serverModel.passengerPoints[entranceIndex] : null;
		var unloadPoint = entrance == null ? lastDeployMember.ServerPosition : entrance.position;
		crm.UnloadUnitPrecisely(lastDeployMember, unloadPoint, DriverType.PathDriver);

		// position where the end of command must be
		var targetPoint = unit.serverModel.entrances.Count > 0 ? (unit.serverModel.entrances[0].position) : unit.ServerPosition;
		var unitFrontalDirectionToEntranceOffset = unloadPoint - targetPoint;		// direction of the trooper's position with respect to the center of the curved wall
		var directionProjectionOnEntranceOffset = Vec2.Rotate(unitFrontalDirectionToEntranceOffset, -unit.ServerYaw.degrees);	// due to, the unit is often slightly rotated and the walls may be bent
		// Only the sideways component in the unit's local frame is kept and rotated back, so the
		// trooper's target is shifted beside the entrance rather than forward or back.
		var entranceOffset = Vec2.Rotate(new Vec2(directionProjectionOnEntranceOffset.x, 0), unit.ServerYaw.degrees);
		targetPoint += entranceOffset;

		var unitForwardDirectionOffset = Vec2.Rotate(Vec2.forward, unit.ServerYaw.degrees) * Kite.ServerRandom.Range(unit.prototype.troopUnloadDistanceMin, unit.prototype.troopUnloadDistanceMax);
		// The forward distance is random between troopUnloadDistanceMin and
		// troopUnloadDistanceMax. The sideways spread is multiplied by a random factor between 1
		// and troopUnloadDiversion.
		unitForwardDirectionOffset += entranceOffset * Kite.ServerRandom.Range(1.0f, unit.prototype.troopUnloadDiversion);

		var cmd = new UnitCommand(UnitCommandType.MoveToPoint, targetPoint + unitForwardDirectionOffset, 0.5f);
		cmd.arrivalTolerance = 5f; // increase tolerance for this point because we don't prefer to detour the point and the point may be far from the actual current position
		cmd.auxTarget = unit;
		cmd.offset = targetPoint;
		cmd.flags |= CommandFlags.Intro | CommandFlags.Dependent;
		lastDeployMember.ExecuteCommand(cmd, true);
	}

	private void PreparationDone(ServerUnit su, UnitCommand uc)
	{
		// waitForCargo stays set while cargo is unloading, so Shoot keeps returning early until
		// UnloadDone clears it.
		if (unit.cargoManager.units.Count > 0)
		{
			waitForCargo = true;
			su.cargoManager.UnloadCargo(UnloadDone);
		}
		else
			waitForCargo = false;
	}

	private void UnloadDone(ServerUnit su, UnitCommand uc)
	{
		waitForCargo = false;
		lastDeployMember = null;
		// When cargo rides in front, the passenger branch of Shoot completes the command instead.
		if (!unit.prototype.cargoRidesInFront)
			unit.CompleteCommand();
	}
	private delegate void DeployMethod(CrewManager crm, int unloadIndex);
}
