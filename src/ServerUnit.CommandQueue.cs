/*
 * Gives a server-side unit helpers for teleporting, outline highlighting, joining and leaving a
 * movement group, keeping its command queue, and picking a default command against a target unit.
 * Joining or leaving a movement group copies the group's target point and command flags into the
 * unit state, or clears them. The group's origin also decides whether queuing a command raises a
 * feedback event. GetDefaultCommand checks alignment, the unit's gunners, supplies and the
 * target's needs in a fixed order to choose one command type.
 */
using Kite;
using System;
using System.Linq;
using UnityEngine;
public partial class ServerUnit
{
	internal bool IsLocked()
	{
		// A negative value means no gunner holds the lock, so zero is already a locked state.
		return commandLockerGunner >= 0;
	}

	internal void Teleport(Vector3 target, bool resetDriver = false)
	{
		Teleport(target, ServerYaw, resetDriver);
	}

	/// <summary>
	/// Position and yaw are written before the model and event hear of the teleport, so both see
	/// the new pose; the driver is reset only on request.
	/// </summary>
	internal void Teleport(Vector3 target, Angle targetYaw, bool resetDriver = false)
	{
		ServerPosition = target;
		ServerYaw = targetYaw;
		if (currentDriver != null && resetDriver)
		{
			currentDriver.Reset();
		}
		serverModel.OnTeleport();
		AddEvent(new OnUnitTeleportEvent());
	}

	public void UpdateOutlineHighlightState()
	{
		// Any of these conditions wipes every highlight bit, not only Coop.
		if (unitGroup == null || state.isSuffering || IsAbandoned() || IsDeadOrDestroyed)
		{
			state.outlineHighlightState = UnitState.OutlineHighlightState.None;
			return;
		}
		// Otherwise only the Coop bit is set or cleared, and other bits are kept.
		if (unitGroup.IsRespondingToTeamRequest)
		{
			state.outlineHighlightState |= UnitState.OutlineHighlightState.Coop;
		}
		else if (state.outlineHighlightState.HasFlag(UnitState.OutlineHighlightState.Coop))
		{
			state.outlineHighlightState &= ~UnitState.OutlineHighlightState.Coop;
		}
	}

	internal void JoinMovementGroup(MovementGroup group)
	{
		// Leaving first keeps the unit registered with at most one group at a time.
		LeaveMovementGroup();
		group.Join(this);
		movementGroup = group;
		state.movementGroupTargetPoint = movementGroup.GetCommandPosition();
		state.movementGroupCommandFlags = movementGroup.GetCommandFlags();
	}

	internal void LeaveMovementGroup()
	{
		// Does nothing when the unit has no group; otherwise target point and flags go back to
		// zero and None.
		if (movementGroup != null)
		{
			movementGroup.Leave(this);
			movementGroup = null;
			state.movementGroupTargetPoint = Vector3.zero;
			state.movementGroupCommandFlags = CommandFlags.None;
			ResetWaitingForGroup();
		}
	}

	internal bool IsExecutingMovement()
	{
		// True only when the unit has a command and its driver is also running one.
		if (currentCommand != null && currentDriver != null && currentDriver.currentCommand != null)
		{
			return true;
		}
		return false;
	}

	internal void AddEvent(ServerUnitEvent ev)
	{
		ev.unit = this;
		MonoBehaviourSingleton<GameLogic>.instance.AddEvent(ev);
	}

	private bool HasCommandQueueFeedback(UnitCommand cmd)
	{
		// Commands queued by the group itself give no feedback, and a zero target point counts as
		// having no point to show.
		if (movementGroup != null && movementGroup.IsQueueOriginatedCommand())
		{
			return false;
		}
		return cmd.IsMovementType() && cmd.targetPoint != Vector3.zero;
	}

	public void QueueCommand(UnitCommand cmd)
	{
		// The command is always enqueued; only the event depends on feedback.
		commandQueue.Enqueue(cmd);
		if (HasCommandQueueFeedback(cmd))
		{
			AddEvent(new OnEnqueueCommandEvent(cmd.targetPoint));
		}
	}

	internal bool FindCommandInQueue(UnitCommand cmd)
	{
		return commandQueue.Contains(cmd);
	}

	internal int GetCommandQueueLength()
	{
		return commandQueue.Count;
	}

	internal UnitCommand[] GetCommandQueue()
	{
		// ToArray returns a copy, so changing the array leaves the queue as it is.
		return commandQueue.ToArray();
	}

	internal UnitCommandType GetDefaultCommand(ServerUnit targetUnit)
	{
		UnitCommandType unitCommandType = UnitCommandType.AttackUnit;
		// Airborne aircraft skip all target checks.
		if (IsAirborneAircraft())
		{
			return UnitCommandType.AttackMoveToPointWithDir;
		}
		Unit.UnitAlignment unitAlignment = targetUnit.GetUnitAlignment(state.player);
		if (unitAlignment != Unit.UnitAlignment.Enemy)
		{
			// For a non-enemy target, later matches override this start value, so Heal can still
			// be replaced by a resupply or load below.
			unitCommandType = ((!targetUnit.IsInfantry() && !targetUnit.IsGroundVehicle()) ? UnitCommandType.FollowUnit : UnitCommandType.Escort);
			if (targetUnit.state.isSuffering && HasGunner(GunnerType.Medkit))
			{
				unitCommandType = UnitCommandType.Heal;
			}
			if (targetUnit.NeedsMedicineHealing() && HasGunner(GunnerType.MedicineHealManager))
			{
				unitCommandType = UnitCommandType.MedicineHeal;
			}
			else if (targetUnit.NeedRepair(state.player) && HasGunner(GunnerType.RepairManager) && state.resources.supply.parts > 0f)
			{
				// Repair needs parts above zero; for example, with 5 parts and a target needing
				// repair this gives Repair, or Deploy for a pontoon.
				unitCommandType = (targetUnit.IsDeployablePontoon() ? UnitCommandType.Deploy : UnitCommandType.Repair);
			}
			else if (CheckRescueTowingPotential(this, targetUnit) || CheckRescueTowingPotential(targetUnit, this))
			{
				// Towing is tested in both directions; if it is possible but neither side can tow
				// now, the result is Default.
				unitCommandType = ((CheckRescueTowing(this, targetUnit) || CheckRescueTowing(targetUnit, this)) ? UnitCommandType.RequestRescueTow : UnitCommandType.Default);
			}
			else
			{
				// Ammo goes to an infantry supply depot only when this unit is itself infantry.
				if (HasGunner(GunnerType.AmmoSupplyManager) && state.resources.supply.ammo > 0f && targetUnit.GetRequiredAmmoSupply() > 0 && (IsInfantry() || !targetUnit.IsInfantrySupplyDepot()))
				{
					unitCommandType = UnitCommandType.AmmoResupply;
				}
				else if (HasGunner(GunnerType.FuelSupplyManager) && state.resources.supply.fuel > 0f && targetUnit.GetRequiredFuelSupply() > 0f)
				{
					unitCommandType = UnitCommandType.FuelResupply;
				}
				else if (!HasGunner(GunnerType.MineDetector) && targetUnit.prototype.type == UnitType.Mine)
				{
					unitCommandType = UnitCommandType.AttackUnit;
				}
				else if (HasGunner(GunnerType.MineDetector) && targetUnit.prototype.type == UnitType.Mine)
				{
					unitCommandType = UnitCommandType.DisarmMine;
				}
				else if (CheckTowingPotential(this, targetUnit) || CheckTowingPotential(targetUnit, this))
				{
					unitCommandType = ((CheckTowing(this, targetUnit) || CheckTowing(targetUnit, this)) ? UnitCommandType.RequestTow : UnitCommandType.Default);
				}
				else if (!targetUnit.IsWatercraft() && (unitAlignment == Unit.UnitAlignment.Neutral || unitAlignment == Unit.UnitAlignment.Own) && (targetUnit.crewManager.CanStoreThisUnit(this, true) || targetUnit.cargoManager.CanStoreThisUnit(this, false)))
				{
					unitCommandType = UnitCommandType.LoadUnit;
				}
			}
		}
		else if (targetUnit.IsSupplyDepot())
		{
			unitCommandType = UnitCommandType.FollowUnit;
		}
		else if (targetUnit.prototype.type == UnitType.Mine)
		{
			unitCommandType = UnitCommandType.AttackUnit;
		}
		else if (!HasAttackingGunner())
		{
			unitCommandType = UnitCommandType.Default;
		}
		// Checked last, so every branch above is subject to it.
		if (targetUnit == this && !UnitCommand.IsSelfTargetableCommand(unitCommandType))
		{
			unitCommandType = UnitCommandType.Default;
		}
		return unitCommandType;
	}

	private bool HasSelfTargetingGunner()
	{
		for (int i = 0; i < gunners.Length; i++)
		{
			// A self-targeting gunner with no ammo does not count.
			if (gunners[i].IsSelfTargetingGunner() && gunners[i].serverWeapon.GetAmmoCount() > 0)
			{
				return true;
			}
		}
		return false;
	}

	private bool IsFreeDriverCommand(UnitCommandType cmd)
	{
		// True for Empty, the listed attack and patrol types, and the banzai charge; false for all
		// others.
		if (cmd != UnitCommandType.Empty && cmd != UnitCommandType.AttackMoveToPoint && cmd != UnitCommandType.AttackMoveToPointWithDir && cmd != UnitCommandType.AttackUnit && cmd != UnitCommandType.AttackUnitWithGrenade && cmd != UnitCommandType.AttackUnitWithPanzersfaust && cmd != UnitCommandType.PatrolArea && cmd != UnitCommandType.AttackUnitWithGrenadeAT && cmd != UnitCommandType.AttackMoveOnPath && cmd != UnitCommandType.AttackTurnToDirInPlace && cmd != UnitCommandType.AttackUnitWithSatchelCharge)
		{
			return cmd == UnitCommandType.AttackMoveWithBanzaiCharge;
		}
		return true;
	}

	private void IssueSupplyApproachCommandOnDemand(UnitCommand cmd)
	{
		// The target of a depot's resupply or transfer is told to stay within the depot's range.
		if (IsSupplyDepot() && cmd.targetUnit != null && (cmd.commandType == UnitCommandType.AmmoResupply || cmd.commandType == UnitCommandType.FuelResupply || cmd.commandType == UnitCommandType.TransferSupply))
		{
			UnitCommand unitCommand = new UnitCommand(UnitCommandType.KeepInRange, this);
			unitCommand.range = GetMaxRange();
			// Example: max range 50 and fighting range 30 give range 50 with tolerance 20.
			unitCommand.arrivalTolerance = GetMaxRange() - GetFightingRange();
			cmd.targetUnit.ExecuteCommand(unitCommand, true);
		}
	}

	private bool IsAdaptiveGunnerCommand(UnitCommandType cmd)
	{
		// Every command counts for infantry; other units only get the listed supply, repair,
		// demolish and heal types.
		if (IsInfantry())
		{
			return true;
		}
		if (cmd != UnitCommandType.AmmoResupply)
		{
			if (cmd != UnitCommandType.FuelResupply && cmd != UnitCommandType.TransferSupply && cmd != UnitCommandType.Demolish && cmd != UnitCommandType.Repair)
			{
				return cmd == UnitCommandType.MedicineHeal;
			}
			return true;
		}
		return true;
	}

	internal bool IsIdle(UnitCommandType except = UnitCommandType.Stop)
	{
		// Having no command, Empty, or the excepted type, Stop by default, all count as idle.
		if (currentCommand == null || currentCommand.commandType == UnitCommandType.Empty || currentCommand.commandType == except)
		{
			return true;
		}
		return false;
	}
}
