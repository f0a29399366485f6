/*
 * Sends engineer units from a supply unit to refuel and rearm the gunner's target while the supply
 * unit stands still, and recalls them whenever supplying stops. ServerUpdate checks the unit,
 * command and target each tick, then calls IssueEngineer per resource; Reset and Stop recall
 * engineers through ResetEngineer. Issued engineers are kept in the unit's ownedFuelSupplyUnits
 * and ownedAmmoSupplyUnits lists, and the command's supplyProcessed flag records whether one was
 * issued.
 */
using System.Collections.Generic;
using UnityEngine;

public class ServerSupplyManager : ServerWeapon
{
	// =======================================================================
	// FUNCTIONS - INTERNAL
	// =======================================================================

	internal override void Reset()
	{
		for (int i = 0, j = unit.ownedFuelSupplyUnits.Count; i < j; i++)
		{
			ResetEngineer(unit, unit.ownedFuelSupplyUnits[i]);
		}

		for (int i = 0, j = unit.ownedAmmoSupplyUnits.Count; i < j; i++)
		{
			ResetEngineer(unit, unit.ownedAmmoSupplyUnits[i]);
		}

		// Cleared after recalling, so the command no longer counts as supplied until IssueEngineer
		// runs again.
		gunner.CurrentCommand.supplyProcessed = false;
	}

	// =======================================================================
	// FUNCTIONS - PRIVATE
	// =======================================================================

	void Stop()
	{
		// Reset runs first so engineers are recalled and the flag cleared while this command is
		// still the gunner's current one.
		Reset();
		gunner.CompleteCommand(false);
	}

	// =======================================================================
	// EVENTS
	// =======================================================================

	internal override void ServerUpdate()
	{
		if (unit.IsAlive() && IsOperational() && gunner.CurrentCommand.IsValid())
		{
			// Any movement or turning counts, since the checks are exact comparisons with zero;
			// engineers are recalled but the command stays open.
			if (!IsReadyToShoot() ||
			    unit.state.currentDriverState.velocity.magnitude != 0.0f ||
			    unit.state.currentDriverState.turningSpeed != 0.0f)
			{
				Reset();
			}
			else
			{
				ServerUnit targetUnit = gunner.CurrentCommand.TargetUnit;

				if (targetUnit == null)
				{
					Stop();
				}
				else if (targetUnit.fuelLoaderUnit != null)
				{
					// A target with a fuel loader ends the command only when that loader belongs
					// to another supply unit; if it belongs to this unit, nothing happens this
					// tick.
					if (targetUnit.fuelLoaderUnit.parentSupplyUnit != unit)
					{
						Stop();
					}
				}
				else if (targetUnit.ammoLoaderUnit != null)
				{
					if (targetUnit.ammoLoaderUnit.parentSupplyUnit != unit)
					{
						Stop();
					}
				}
				else
				{
					float fuelNeed;
					float ammoNeed;

					targetUnit.GetSupplyTransferNeed(out fuelNeed, out ammoNeed);

					// Stops only when neither resource can be sent; e.g. fuelNeed 5 with fuel
					// supply 0 and ammoNeed 0 makes both groups true, so the command completes.
					if ((fuelNeed <= 0.0f ||
					     unit.prototype.fuelLoaderCrewType == null ||
					     unit.state.resources.supply.fuel <= 0.0f) &&
					    (ammoNeed <= 0.0f ||
					     unit.prototype.ammoLoaderCrewType == null ||
					     unit.state.resources.supply.ammo <= 0.0f))
					{
						Stop();
					}
					else
					{
						if (fuelNeed > 0.0f &&
						    unit.prototype.fuelLoaderCrewType != null &&
						    unit.state.resources.supply.fuel > 0.0f)
						{
							IssueEngineer(
									unit,
									gunner,
									targetUnit,
									UnitCommandType.ExecuteFuelResupply,
									unit.prototype.fuelLoaderCrewType,
									" fuel transfer",
									unit.ownedFuelSupplyUnits,
									CommandFlags.Transfer);
						}

						if (ammoNeed > 0.0f &&
						    unit.prototype.ammoLoaderCrewType != null &&
						    unit.state.resources.supply.ammo > 0.0f)
						{
							IssueEngineer(
									unit,
									gunner,
									targetUnit,
									UnitCommandType.ExecuteAmmoResupply,
									unit.prototype.ammoLoaderCrewType,
									" ammo transfer",
									unit.ownedAmmoSupplyUnits,
									CommandFlags.Transfer);
						}
					}
				}
			}
		}
		else
		{
			Reset();
		}
	}

	// =======================================================================
	// METHODS - STATIC
	// =======================================================================

	static internal void ResetEngineer(
		ServerUnit unit,
		ServerUnit engineer)
	{
		// Empty list slots are skipped.
		if (engineer == null)
		{
			return;
		}

		// An engineer whose owner is dead is killed by zeroing its hp rather than sent back.
		if (!unit.IsAlive())
		{
			engineer.state.hp = 0.0f;
		}
		else if (engineer.currentCommand == null ||
		         engineer.currentCommand.commandType != UnitCommandType.ReturnToParentRepairUnit)
		{
			UnitCommand command = new UnitCommand(UnitCommandType.ReturnToParentRepairUnit);
			command.targetUnit = unit;
			engineer.ExecuteCommand(command, true);
		}
	}

	static internal void IssueEngineer(
		ServerUnit unit,
		Gunner gunner,
		ServerUnit target,
		UnitCommandType command,
		UnitPrototype engineerPrototype,
		string name,
		List<ServerUnit> engineerList,
		CommandFlags commandFlags = CommandFlags.None)
	{
		bool alreadyIssued = false;
		ServerUnit availableEngineer = null;

		// Only the first non-null engineer is looked at: it either already runs this command on
		// this target, or becomes the one reused.
		for (int i = 0, j = engineerList.Count; i < j; i++)
		{
			ServerUnit other = engineerList[i];

			if (other != null &&
			    other.currentCommand != null &&
			    other.currentCommand.targetUnit == target &&
			    other.currentCommand.commandType == command)
			{
				alreadyIssued = true;
				break;
			}
			else if (other != null)
			{
				availableEngineer = other;
				break;
			}
		}

		if (!alreadyIssued)
		{
			Vector3 position;
			// A negative serial number means the target has no free engineer position, and nothing
			// is issued.
			int serialNr = target.GetFreeEngineerPosition(unit, out position);

			if (serialNr > -1)
			{
				ServerUnit engineer = availableEngineer;

				// With no reusable engineer in the list, a new one is spawned at the supply unit
				// and linked back to it through parentSupplyUnit.
				if (engineer == null)
				{
					engineer = MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(
							engineerPrototype,
							unit.ServerPosition,
							Quaternion.identity,
							unit.state.player);

					engineer.name = unit.name + name;
					engineer.parentSupplyUnit = unit;
					engineer.AddEvent(new OnEngineerCreatedEvent());
				}
				else if (engineer.currentCommand != null &&
				         engineer.currentCommand.commandType == command &&
				         engineer.currentCommand.targetUnit != null)
				{
					engineer.currentCommand.targetUnit.ClearEngineer(engineer);
				}

				if (!engineerList.Contains(engineer))
				{
					engineerList.Add(engineer);
				}

				target.OccupyEngineerPosition(engineer, serialNr);

				UnitCommand engineerCommand = new UnitCommand(command);
				engineerCommand.targetUnit = target;
				engineerCommand.targetPoint = position;
				engineerCommand.flags = commandFlags;
				engineer.ExecuteCommand(engineerCommand, true);

				// Marks the gunner's command as supplied; Reset clears this again.
				gunner.CurrentCommand.supplyProcessed = true;
			}
		}
	}
}
