/*
 * Runs a unit's weapon crews on the server. It chooses which gunner is primary, gives each gunner
 * its per-tick pre-update and update, and reacts to shots, surrender and death. It also answers
 * ammo, fuel, repair and engineer-slot queries. A primary change that is not instant locks the
 * unit and stores the new gunner in nextPrimaryGunner. It then hands a ChangeWeapon command to the
 * driver, and OnWeaponChangeCompleted finishes the swap and unlocks. While that is pending,
 * infantry gunner updating is suspended. Ammo is kept as per-type counts against maxima in
 * state.resources, and fuel as a fraction of prototype.fuel.
 */
using Kite;
using System;
using System.Diagnostics;
using UnityEngine;

public partial class ServerUnit
{
	/// <summary>
	/// Returns true when g becomes primary at once and false when the switch is deferred. A switch
	/// is deferred when g is not the current primary (or another switch is pending) and the change
	/// is not instant. Only the first request for a given g locks the unit and issues a command;
	/// repeated calls for the same pending gunner just return false.
	/// </summary>
	internal bool SwitchPrimaryGunner(Gunner g)
	{
		if (g != primaryGunner || nextPrimaryGunner != null)
		{
			if (!IsInstantWeaponChange(g))
			{
				if (g != nextPrimaryGunner)
				{
					// The lock holds this value until OnWeaponChangeCompleted calls Unlock; while
					// it is set, infantry updating runs only gunners[commandLockerGunner].
					Lock(g.serverWeapon.weaponId);
					nextPrimaryGunner = g;
					UnitCommand changeWeaponCommand = new UnitCommand(UnitCommandType.ChangeWeapon);
					changeWeaponCommand.ProcessStartDelegate += OnWeaponChangeStarted;
					changeWeaponCommand.CompletionDelegate += OnWeaponChangeCompleted;
					// The command is kept in interruption and given to the driver. Its start
					// delegate only raises an event, and its completion delegate performs the
					// actual swap.
					interruption = changeWeaponCommand;
					currentDriver.RequestMove(interruption, this, true, null);
				}
				return false;
			}
		}
		CompleteSwitchPrimaryGunner(g);
		return true;
	}

	/// <summary>
	/// Moves the old primary's authorized control to g before resigning it from the old gunner.
	/// Ammo, fuel and medicine managers keep their current command so their job continues. When
	/// there is no primary yet, or g already is primary, only the fields are set. It also clears
	/// any pending switch.
	/// </summary>
	private void CompleteSwitchPrimaryGunner(Gunner g)
	{
		if (primaryGunner != null && g != primaryGunner)
		{
			g.AuthorizeControl(primaryGunner.GetAuthorizedControl(false));
			primaryGunner.ResignControl(primaryGunner.GetAuthorizedControl(false));
			if (primaryGunner.weaponInfo.gunnerType != GunnerType.AmmoSupplyManager && primaryGunner.weaponInfo.gunnerType != GunnerType.FuelSupplyManager && primaryGunner.weaponInfo.gunnerType != GunnerType.MedicineHealManager)
			{
				primaryGunner.ResetCommand();
			}
		}
		primaryGunner = g;
		nextPrimaryGunner = null;
	}

	internal void OnWeaponChangeStarted(ServerUnit executor, UnitCommand command)
	{
		executor.AddEvent(new OnWeaponChangeStartedEvent());
	}

	/// <summary>
	/// Finishes a pending switch if one is still recorded, then releases the lock in either case.
	/// </summary>
	internal void OnWeaponChangeCompleted(ServerUnit executor, UnitCommand command)
	{
		if (nextPrimaryGunner != null)
		{
			CompleteSwitchPrimaryGunner(nextPrimaryGunner);
			nextPrimaryGunner = null;
		}
		Unlock();
	}

	/// <summary>
	/// Picks a gunner in two passes. The first pass looks only at Unit or Group authority commands:
	/// it takes the first such gunner, lets a high-priority one replace it, and stops at the first
	/// high-priority one. Example: A (Unit, normal), B (Group, high), C (Unit, high) gives A, then
	/// B, then stops, so C is never seen. The second pass takes gunners with any valid command in
	/// array order. It returns the new primary, or null when a switch is now pending or nothing
	/// qualified.
	/// </summary>
	internal Gunner SwitchPrimaryGunnerOnDemand()
	{
		Gunner commandedGunner = null;
		for (int i = 0; i < gunners.Length; i++)
		{
			Gunner candidate = gunners[i];
			if (candidate.CurrentCommand.authority == CommandAuthority.Unit || candidate.CurrentCommand.authority == CommandAuthority.Group)
			{
				if (commandedGunner == null)
				{
					commandedGunner = candidate;
				}
				else if (candidate.CurrentCommand.IsHighPriority())
				{
					commandedGunner = candidate;
				}
				if (candidate.CurrentCommand.IsHighPriority())
				{
					break;
				}
			}
		}
		if (commandedGunner != null)
		{
			if (SwitchPrimaryGunner(commandedGunner))
			{
				return primaryGunner;
			}
			if (nextPrimaryGunner != null)
			{
				return null;
			}
		}
		for (int i = 0; i < gunners.Length; i++)
		{
			if (gunners[i].CurrentCommand.IsValid())
			{
				if (SwitchPrimaryGunner(gunners[i]))
				{
					return primaryGunner;
				}
				if (nextPrimaryGunner != null)
				{
					return null;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Per-tick gunner driver with four branches: disabled units, infantry, supply-type units and
	/// all others. In every branch, ServerPreUpdate returning true means that gunner handled the
	/// tick, and ServerUpdate is skipped for it (except in the supply branch).
	/// </summary>
	internal void ServerUpdateGunners()
	{
		// Once the zone has been found valid it is not checked again. A false result is re-checked
		// on every call until the unit stands on a block free of the map-edge flag. External units
		// and units with zero size skip the test.
		if (!combatZoneValidated || !combatZoneValid)
		{
			if (prototype.unitSize > 0f && !state.isExternal)
			{
				combatZoneValid = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.IsBLockFree((Vec2)ServerPosition, prototype.unitSize, BlockMap.EBlockFlag.MapEdge);
			}
			else
			{
				combatZoneValid = true;
			}
			combatZoneValidated = true;
		}
		// Dumb units and units outside the zone get all gunner commands reset, and no gunner is
		// updated.
		if (state.isDumb || !combatZoneValid)
		{
			for (int i = 0; i < gunners.Length; i++)
			{
				gunners[i].ResetCommand();
			}
		}
		else if (GetUnitType() == UnitType.Infantry)
		{
			// Owned infantry are not updated unless self-protection is on or they are in a
			// building. Inside a building, a mortar is still skipped unless its owner is a trench.
			if (HasOwner() && !state.isUsingSelfProtection && (!IsInBuilding() || (prototype.subtype == Subtype.Mortar && ownerUnit.prototype.type != UnitType.Trench)))
			{
				return;
			}
			// While a weapon change is pending, no infantry gunner runs at all.
			if (nextPrimaryGunner == null)
			{
				if (IsLocked())
				{
					if (!gunners[commandLockerGunner].ServerPreUpdate())
					{
						gunners[commandLockerGunner].ServerUpdate();
					}
				}
				else
				{
					// If any gunner's pre-update handled the tick, no primary is chosen this tick.
					// Otherwise only the on-demand gunner gets a full update.
					bool anyPreUpdated = false;
					for (int i = 0; i < gunners.Length; i++)
					{
						if (gunners[i].ServerPreUpdate())
						{
							anyPreUpdated = true;
						}
					}
					if (!anyPreUpdated)
					{
						Gunner gunner = SwitchPrimaryGunnerOnDemand();
						if (gunner != null)
						{
							gunner.ServerUpdate();
						}
					}
				}
			}
		}
		else if (HasGunner(GunnerType.AmmoSupplyManager) || HasGunner(GunnerType.FuelSupplyManager) || HasGunner(GunnerType.RepairManager) || HasGunner(GunnerType.ReinforceManager))
		{
			for (int i = 0; i < gunners.Length; i++)
			{
				gunners[i].ServerPreUpdate();
			}
			if (SwitchPrimaryGunnerOnDemand() == null)
			{
				SwitchPrimaryGunner(GetGunner(defaultPrimaryGunnerIndex));
			}
			for (int i = 0; i < gunners.Length; i++)
			{
				if (!gunners[i].serverWeapon.IsReloading())
				{
					gunners[i].ServerUpdate();
				}
			}
		}
		else
		{
			// The default gunner is restored directly, with no weapon-change command, unless the
			// current primary is a Demolisher or MedicineHealManager substitute that still has a
			// valid command. Reshot follows the swap.
			Gunner defaultGunner = GetGunner(defaultPrimaryGunnerIndex);
			if (defaultGunner != null && defaultGunner.serverWeapon != null && defaultGunner.serverWeapon.IsOperational())
			{
				if (primaryGunner != defaultGunner && (!IsValidPrimaryGunnerSubstitution(primaryGunner.weaponInfo.gunnerType) || !primaryGunner.CurrentCommand.IsValid()))
				{
					CompleteSwitchPrimaryGunner(defaultGunner);
					defaultGunner.serverWeapon.Reshot();
				}
			}
			else
			{
				// When the default gunner is unusable, a primary whose weapon is not operational
				// is replaced by the first primaryReserve gunner with an operational weapon. An
				// operational or null primary is left as it is.
				bool primaryInoperational = false;
				if (primaryGunner != null && primaryGunner.serverWeapon != null && !primaryGunner.serverWeapon.IsOperational())
				{
					primaryInoperational = true;
				}
				if (primaryInoperational)
				{
					for (int i = 0; i < gunners.Length; i++)
					{
						if (gunners[i].gunnerInfo.primaryReserve && gunners[i].serverWeapon != null && gunners[i].serverWeapon.IsOperational())
						{
							CompleteSwitchPrimaryGunner(gunners[i]);
							gunners[i].serverWeapon.Reshot();
							break;
						}
					}
				}
			}
			for (int i = 0; i < gunners.Length; i++)
			{
				if (!gunners[i].ServerPreUpdate())
				{
					gunners[i].ServerUpdate();
				}
			}
		}
	}

	private bool IsValidPrimaryGunnerSubstitution(GunnerType substitution)
	{
		return substitution == GunnerType.Demolisher || substitution == GunnerType.MedicineHealManager;
	}

	/// <summary>
	/// Group-authority targets are cleared first, so a unit that fails any check below ends the
	/// tick with no group target. The owned-crew test matches ServerUpdateGunners, except that
	/// modules still pick targets.
	/// </summary>
	internal void PrepareUnitGroupTargets()
	{
		ResetGunnerTargetsWithAuthority(CommandAuthority.Group);
		if (state.isDumb || !combatZoneValid)
		{
			return;
		}
		if (buildingGroup != null)
		{
			return;
		}
		if (!crewManager.HasCommander() || IsNeutral() || !state.deployed || IsPassive())
		{
			return;
		}
		if (HasOwner() && !state.isUsingSelfProtection && !IsModule() && (!IsInBuilding() || (prototype.subtype == Subtype.Mortar && ownerUnit.prototype.type != UnitType.Trench)))
		{
			return;
		}
		for (int i = 0; i < gunners.Length; i++)
		{
			gunners[i].UpdateUnitGroupTarget();
		}
	}

	/// <summary>
	/// Turning self-protection on waits out a countdown, while turning it off is immediate; -1
	/// means no countdown is running. Trace: the first call sets 30 and lowers it to 29, and the
	/// call that finds 0 applies the change, which is the 31st call. If the wish flips off
	/// mid-countdown, the early return leaves the count as it was, so a later request resumes from
	/// it.
	/// </summary>
	private void ServerUpdateSelfProtection()
	{
		bool useSelfProtection = ShouldUseSelfProtection();
		if (state.isUsingSelfProtection == useSelfProtection)
		{
			return;
		}
		if (useSelfProtection && selfProtectionDelay == -1)
		{
			selfProtectionDelay = 30;
		}
		if (useSelfProtection && selfProtectionDelay > 0)
		{
			selfProtectionDelay--;
			return;
		}
		state.isUsingSelfProtection = useSelfProtection;
		selfProtectionDelay = -1;
		if (ownerUnit != null)
		{
			ownerUnit.crewManager.SetUpdateVisibility();
		}
	}

	/// <summary>
	/// A countdown of 0 means idle. After StartSurrender sets 20, isSurrendered becomes true on the
	/// 20th call.
	/// </summary>
	private void UpdateSurrendering()
	{
		if (surrenderCountdown == 0)
		{
			return;
		}
		surrenderCountdown--;
		if (surrenderCountdown == 0)
		{
			state.isSurrendered = true;
		}
	}

	internal int GetGunnerCount()
	{
		return gunners.Length;
	}

	/// <summary>
	/// Returns null for -1, an index past the end, or a missing array.
	/// </summary>
	internal Gunner GetGunner(int gunIdx)
	{
		if (gunners == null || gunIdx >= gunners.Length || gunIdx == -1)
		{
			return null;
		}
		return gunners[gunIdx];
	}

	/// <summary>
	/// Gunners of the type with no ammo left are treated as absent. HasGunner below applies the
	/// same rule.
	/// </summary>
	internal Gunner GetGunner(GunnerType type)
	{
		for (int i = 0; i < gunners.Length; i++)
		{
			if (gunners[i].weaponInfo.gunnerType == type && gunners[i].serverWeapon.GetAmmoCount() > 0)
			{
				return gunners[i];
			}
		}
		return null;
	}

	internal bool HasGunner(GunnerType type)
	{
		for (int i = 0; i < gunners.Length; i++)
		{
			if (gunners[i].weaponInfo.gunnerType == type && gunners[i].serverWeapon.GetAmmoCount() > 0)
			{
				return true;
			}
		}
		return false;
	}

	internal bool IsPrimaryGunnerOfType(GunnerType type)
	{
		if (primaryGunner == null)
		{
			return false;
		}
		return primaryGunner.weaponInfo.gunnerType == type;
	}

	internal bool HasAttackingGunner()
	{
		for (int i = 0; i < GetGunnerCount(); i++)
		{
			if (GetGunner(i).serverWeapon.GetAmmoCount() == 0)
			{
				continue;
			}
			WeaponPrototype weaponInfo = GetGunner(i).weaponInfo;
			if (weaponInfo.IsAttackingType())
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Infantry may use any gunner, optionally leaving out grenades. Other units are judged by
	/// their primary gunner alone.
	/// </summary>
	internal bool HasGroundAttackGunner(bool ignoreGrenades)
	{
		if (GetUnitType() == UnitType.Infantry)
		{
			for (int i = 0; i < gunners.Length; i++)
			{
				if (ignoreGrenades && gunners[i].weaponInfo.gunnerType == GunnerType.Grenade)
				{
					continue;
				}
				if (gunners[i].CanAttackGround())
				{
					return true;
				}
			}
		}
		else if (primaryGunner != null && primaryGunner.CanAttackGround())
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// First, a primary that has run dry is retired, unless a switch is pending or the unit is
	/// locked. The unit's own command is completed if the primary was running it under Unit
	/// authority, and then an auto gunner is selected. Second, special attacks are checked for the
	/// gunner that shot.
	/// </summary>
	internal void OnAfterShooting(Gunner gunner)
	{
		if (primaryGunner != null && primaryGunner.serverWeapon.GetAmmoCount() == 0 && nextPrimaryGunner == null && !IsLocked())
		{
			if (currentCommand != null && primaryGunner.CurrentCommand != null && primaryGunner.CurrentCommand.EqualsCommand(currentCommand) && primaryGunner.CurrentCommand.authority == CommandAuthority.Unit)
			{
				CompleteCommand(primaryGunner.CurrentCommand.CommandType);
			}
			CheckCompleteOneShotAttack(primaryGunner, false);
			primaryGunner.ResetCommand();
			SwitchToAutoGunner();
		}
		bool complete = false;
		if (gunner == primaryGunner && currentCommand != null && currentCommand.IsAPCRAttack())
		{
			// XOR clears the flag here because IsAPCRAttack just confirmed it was set. The
			// mirrored state flag is cleared with it. The attack completes only if the next queued
			// command can bypass the queue.
			currentCommand.flags ^= CommandFlags.APCRAttack;
			state.isCurrentCommandAPCRAttack = false;
			complete = CheckCommandQueueForSpecialAttack();
		}
		else if (gunner == primaryGunner && currentCommand != null && currentCommand.IsImprovedHEAttack())
		{
			currentCommand.flags ^= CommandFlags.ImprovedHEAttack;
			state.isCurrentCommandImprovedHEAttack = false;
			complete = CheckCommandQueueForSpecialAttack();
		}
		else if (gunner == primaryGunner && currentCommand != null && currentCommand.IsOneBurstAttack())
		{
			// A one-burst attack completes once the weapon's burst counter has reached zero.
			complete = (gunner.serverWeapon.burstCounter == 0);
		}
		else if (gunner == primaryGunner && currentCommand != null && currentCommand.IsImprovedFirePower2Attack())
		{
			currentCommand.flags ^= CommandFlags.ImprovedFirePower2Attack;
			state.isCurrentCommandImprovedFirePower2Attack = false;
			complete = CheckCommandQueueForSpecialAttack();
		}
		// The command type is read before ResetTarget. After the command is completed, an auto
		// gunner is chosen unless the unit's current command is attack-only.
		if (CheckCompleteOneShotAttack(gunner, complete))
		{
			UnitCommandType commandType = gunner.CurrentCommand.CommandType;
			gunner.ResetTarget();
			CompleteCommand(commandType);
			if (currentCommand == null || !currentCommand.IsAttackingOnly())
			{
				SwitchToAutoGunner();
			}
		}
	}

	/// <summary>
	/// Applies only to the primary gunner with a command that is either a one-shot attack or a
	/// special attack flagged complete. The owner, if any, is told to complete the crew command
	/// this command came from.
	/// </summary>
	private bool CheckCompleteOneShotAttack(Gunner gunner, bool completeSpecial)
	{
		if (gunner == primaryGunner && gunner.CurrentCommand != null && (gunner.CurrentCommand.IsOneShotAttack() || completeSpecial))
		{
			if (ownerUnit != null)
			{
				ownerUnit.CompleteCrewCommand(gunner.CurrentCommand.sourceCommand);
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// Requests a switch to the first gunner marked autocastByPlayer. The request may only queue a
	/// weapon change.
	/// </summary>
	private void SwitchToAutoGunner()
	{
		for (int i = 0; i < gunners.Length; i++)
		{
			if (gunners[i].weaponInfo.autocastByPlayer)
			{
				SwitchPrimaryGunner(gunners[i]);
				break;
			}
		}
	}

	/// <summary>
	/// Returns false on an empty queue; otherwise it depends only on whether the head command can
	/// bypass the queue.
	/// </summary>
	private bool CheckCommandQueueForSpecialAttack()
	{
		if (commandQueue.Count > 0)
		{
			return commandQueue.Peek().CanBypassQueue();
		}
		return false;
	}

	internal void ResetGunnerTargetsWithAuthority(CommandAuthority authority)
	{
		for (int i = 0; i < gunners.Length; i++)
		{
			if (gunners[i].CurrentCommand != null && gunners[i].CurrentCommand.authority == authority)
			{
				gunners[i].ResetTarget();
			}
		}
	}

	/// <summary>
	/// Warships keep all gunner commands. With ignoreSupplyCommands, ammo and fuel supply managers
	/// keep theirs. Active infantry also raise a reset event.
	/// </summary>
	private void ResetAllGunnerCommands(bool ignoreSupplyCommands = false)
	{
		if (IsWarship())
		{
			return;
		}
		for (int i = 0; i < gunners.Length; i++)
		{
			if (!ignoreSupplyCommands || (gunners[i].weaponInfo.gunnerType != GunnerType.AmmoSupplyManager && gunners[i].weaponInfo.gunnerType != GunnerType.FuelSupplyManager))
			{
				gunners[i].ResetCommand();
			}
		}
		if (isActive && IsInfantry())
		{
			AddEvent(new OnPrimaryGunnerResetEvent());
		}
	}

	/// <summary>
	/// A unit is a fighter when its subtype has none of the transporter, repair, supply or
	/// civil-car flags.
	/// </summary>
	internal bool IsFighter()
	{
		return !Utils.HasAnyFlag(prototype.subtype, Subtype.Transporter | Subtype.Repair | Subtype.Supply | Subtype.CivilCar);
	}

	internal bool IsFighting()
	{
		Vec2 combatLocation = Vec2.zero;
		return primaryGunner != null && primaryGunner.GetCombatLocation(ref combatLocation);
	}

	internal bool IsPrimaryWeaponBusy()
	{
		return primaryGunner != null && primaryGunner.IsBusy();
	}

	/// <summary>
	/// Infantry are handled as dead: a 600 die counter is set, and the owner's crew and the group
	/// are notified. Ground vehicles and buildings surrender their crew instead, and isSurrendered
	/// is cleared again.
	/// </summary>
	private void OnSurrender()
	{
		state.outlineHighlightState = UnitState.OutlineHighlightState.None;
		if (prototype.type == UnitType.Infantry)
		{
			dieCounter = 600;
			if (HasOwner())
			{
				ownerUnit.crewManager.OnCrewMemberDied(this);
			}
			if (unitGroup)
			{
				unitGroup.OnUnitDied(this);
			}
			else if (HasOwner() && ownerUnit.unitGroup)
			{
				ownerUnit.unitGroup.CheckWipe();
			}
		}
		else if (IsGroundVehicle() || IsBuilding())
		{
			if (crewManager != null)
			{
				crewManager.OnSurrender();
			}
			state.isSurrendered = false;
		}
	}

	/// <summary>
	/// Surrender takes effect through UpdateSurrendering after 20 calls. Units that are not ground
	/// vehicles are counted as dead in the statistics at once.
	/// </summary>
	internal void StartSurrender()
	{
		surrenderCountdown = 20;
		if (!IsGroundVehicle())
		{
			MonoBehaviourSingleton<StatisticsSystem>.instance.OnUnitDied(null, this);
		}
	}

	/// <summary>
	/// Can take several calls to finish. With a die delay, the first call picks a random delay,
	/// multiplies it by 20 and rounds it, then returns. Each later call lowers the counter and
	/// returns until it reaches 0. Example: 1.5 gives 30, and the 31st call goes on. A delay that
	/// rounds to 0 goes on at once.
	/// </summary>
	public void OnDie()
	{
		state.outlineHighlightState = UnitState.OutlineHighlightState.None;
		state.hp = 0f;
		if (!state.isDead && prototype.dieDelayMin > 0f)
		{
			if (dieDelayCounter > 0)
			{
				dieDelayCounter--;
			}
			else
			{
				dieDelayCounter = Mathf.RoundToInt(ServerRandom.Range(prototype.dieDelayMin, prototype.dieDelayMax) * 20f);
			}
			if (dieDelayCounter > 0)
			{
				return;
			}
		}
		// Bridges go through the death path without being marked dead.
		state.isDead = !IsBridge();
		if (prototype.subtype == Subtype.Engineer)
		{
			dieCounter = 20;
		}
		else if (HasOwner())
		{
			dieCounter = 100;
		}
		else
		{
			dieCounter = 1200;
		}
		if (prototype.subtype == Subtype.Repair || prototype.subtype == Subtype.Supply)
		{
			DestroyOwnedEngineers();
		}
		if (isBanzaiChargeStarted)
		{
			AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.BanzaiCharge, VoiceLibrary.ReportCause.Success, VoiceLibrary.ReportChannel.Live, false));
			isBanzaiChargeStarted = false;
		}
		// A unit already walking dead leaves that state and goes on to final death. A ground
		// vehicle instead starts walking dead for 0.5 to 3 units of the random range. It notifies
		// its managers and group, and returns before the final-death steps.
		if (isWalkingDead)
		{
			state.isWalkingDead = false;
		}
		else if (IsGroundVehicle())
		{
			MonoBehaviourSingleton<Mission>.instance.UnitDied(this);
			if (IsWarshipModule() && ownerUnit != null)
			{
				// Scans at most the owner's first six moduleMap entries and lowers the count of
				// the first entry whose module matches this prototype.
				for (int i = 0; i < 6; i++)
				{
					if (i >= ownerUnit.prototype.moduleMap.Length)
					{
						break;
					}
					if (ownerUnit.prototype.moduleMap[i].module == prototype)
					{
						ownerUnit.state.moduleState[i].currentNumber--;
						break;
					}
				}
			}
			if (!disableWalkingDead && (state.isIntactDead || ServerRandom.Range(0f, 1f) < 1f))
			{
				state.isWalkingDead = true;
				walkingDeadDuration = ServerRandom.Range(0.5f, 3f);
				crewManager.OnDie();
				cargoManager.OnDie();
				moduleManager.OnDie();
				state.snowLayerStrength = 0f;
				if (unitGroup)
				{
					unitGroup.OnUnitDied(this);
				}
				AddEvent(new OnWalkingDieEvent());
				return;
			}
		}
		else
		{
			MonoBehaviourSingleton<Mission>.instance.UnitDied(this);
		}
		// The final-death steps run for every unit that is not in walking-dead mode.
		UpdateGridCell();
		if (HasOwner())
		{
			ownerUnit.crewManager.OnCrewMemberDied(this);
		}
		if (crewManager != null)
		{
			crewManager.OnDie();
		}
		if (cargoManager != null)
		{
			cargoManager.OnDie();
		}
		if (moduleManager != null)
		{
			moduleManager.OnDie();
		}
		if (serverModel != null)
		{
			serverModel.OnDie();
		}
		// Only units marked dead (not bridges) notify the group, apply the death area effect and
		// lower the carrier's aircraft-on-mission count.
		if (state.isDead)
		{
			if (unitGroup)
			{
				unitGroup.OnUnitDied(this);
			}
			else if (HasOwner() && ownerUnit.unitGroup)
			{
				ownerUnit.unitGroup.CheckWipe();
			}
			if (prototype.dieAreaEffect != null)
			{
				DamageSystem.AreaDamage(this, prototype.dieAreaEffect, ServerPosition, this, null, SpecialDamageType.Normal, ExplosionForceType.NoExplosion);
			}
			if (carrier != null)
			{
				switch (aircraftType)
				{
				case AircraftType.NavalFighter:
					state.navalFightersOnMission--;
					break;
				case AircraftType.NavalBomber:
					state.navalBombersOnMission--;
					break;
				case AircraftType.NavalTorpedoBomber:
					state.navalTorpedoBombersOnMission--;
					break;
				}
			}
		}
		FinalizeCurrentCommand();
		state.snowLayerStrength = 0f;
		AddEvent(new OnDieEvent(IsAtBuildingWindow() && ownerUnit.prototype.type != UnitType.Trench));
	}

	/// <summary>
	/// Falls back to this unit's position and index 0 when there is no model or no usable entrance.
	/// If no driver is passed, the entering unit's own driver is used. When a driver exists, an
	/// entrance counts only if its path generator accepts the position. The nearest entrance is
	/// then chosen by squared distance.
	/// </summary>
	internal void GetClosestEntrance(ServerUnit enteringUnit, DriverBase enteringDriver, out Vector3 targetPoint, out int intParam)
	{
		targetPoint = ServerPosition;
		intParam = 0;
		if (enteringDriver == null)
		{
			enteringDriver = enteringUnit.currentDriver;
		}
		if (serverModel != null)
		{
			float closestSqrDistance = float.PositiveInfinity;
			for (int i = 0; i < serverModel.entrances.Count; i++)
			{
				Vector3 position = serverModel.entrances[i].position;
				if (enteringDriver == null || enteringDriver.pathGenerator.RequestPosition(position, BlockMap.EBlockFlag.None))
				{
					float sqrMagnitude = (position - enteringUnit.ServerPosition).sqrMagnitude;
					if (sqrMagnitude < closestSqrDistance)
					{
						closestSqrDistance = sqrMagnitude;
						targetPoint = serverModel.entrances[i].position;
						intParam = i;
					}
				}
			}
		}
	}

	/// <summary>
	/// True when any non-supply ammo type of any gunner is at or below indicatorLimit as a fraction
	/// of its maximum. Example: limit 0.25, max 40, count 10 gives true. Ammo types with a maximum
	/// of 0 are ignored.
	/// </summary>
	internal bool IsOutOfAmmo(float indicatorLimit = 0f)
	{
		for (int i = 0; i < gunners.Length; i++)
		{
			for (int j = 0; j < gunners[i].weaponInfo.projectiles.Length; j++)
			{
				AmmoType ammo = gunners[i].weaponInfo.projectiles[j].ammo;
				if (ammo == AmmoType.SupplyAmmo || ammo == AmmoType.SupplyFuel || ammo == AmmoType.SupplyParts)
				{
					continue;
				}
				int maxAmmoCount = state.resources.GetMaxAmmoCount(ammo);
				if (maxAmmoCount > 0 && state.resources.GetAmmoCount(ammo) <= indicatorLimit * (float)maxAmmoCount)
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Returns false as soon as any tracked ammo type still has rounds. It returns true only when
	/// at least one tracked type exists and all of them are empty, so a unit with no tracked ammo
	/// gives false.
	/// </summary>
	internal bool IsFullyOutOfAmmo()
	{
		bool result = false;
		for (int i = 0; i < gunners.Length; i++)
		{
			for (int j = 0; j < gunners[i].weaponInfo.projectiles.Length; j++)
			{
				AmmoType ammo = gunners[i].weaponInfo.projectiles[j].ammo;
				if (ammo == AmmoType.SupplyAmmo || ammo == AmmoType.SupplyFuel || ammo == AmmoType.SupplyParts)
				{
					continue;
				}
				int maxAmmoCount = state.resources.GetMaxAmmoCount(ammo);
				if (maxAmmoCount > 0)
				{
					if (state.resources.GetAmmoCount(ammo) > 0)
					{
						return false;
					}
					result = true;
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Sums supply cost times missing rounds for each non-supply projectile, truncating each term.
	/// Example: max 40, count 25, cost 1.5 gives 22.
	/// </summary>
	internal int GetRequiredAmmoSupply(int gunnerIdx)
	{
		int required = 0;
		for (int i = 0; i < gunners[gunnerIdx].weaponInfo.projectiles.Length; i++)
		{
			AmmoType ammo = gunners[gunnerIdx].weaponInfo.projectiles[i].ammo;
			if (ammo == AmmoType.SupplyAmmo || ammo == AmmoType.SupplyFuel || ammo == AmmoType.SupplyParts)
			{
				continue;
			}
			int maxAmmoCount = state.resources.GetMaxAmmoCount(ammo);
			int ammoCount = state.resources.GetAmmoCount(ammo);
			if (maxAmmoCount > ammoCount)
			{
				required += (int)(gunners[gunnerIdx].weaponInfo.projectiles[i].ammoSupplyCost * (float)(maxAmmoCount - ammoCount));
			}
		}
		return required;
	}

	/// <summary>
	/// The ratio is clamped to 0..1, and the target count is the maximum times the ratio,
	/// truncated. Example: ratio 0.5, max 40 gives 20; with a count of 12 and a cost of 2 the
	/// result is 16.
	/// </summary>
	internal int GetRequiredAmmoSupplyCapped(int gunnerIdx, float ratioNormalized = 1f)
	{
		int required = 0;
		ratioNormalized = Mathf.Clamp(ratioNormalized, 0f, 1f);
		for (int i = 0; i < gunners[gunnerIdx].weaponInfo.projectiles.Length; i++)
		{
			AmmoType ammo = gunners[gunnerIdx].weaponInfo.projectiles[i].ammo;
			if (ammo == AmmoType.SupplyAmmo || ammo == AmmoType.SupplyFuel || ammo == AmmoType.SupplyParts)
			{
				continue;
			}
			int targetCount = (int)((float)state.resources.GetMaxAmmoCount(ammo) * ratioNormalized);
			int ammoCount = state.resources.GetAmmoCount(ammo);
			if (targetCount > ammoCount)
			{
				required += (int)(gunners[gunnerIdx].weaponInfo.projectiles[i].ammoSupplyCost * (float)(targetCount - ammoCount));
			}
		}
		return required;
	}

	internal int GetRequiredAmmoSupply()
	{
		int total = 0;
		for (int i = 0; i < gunners.Length; i++)
		{
			total += GetRequiredAmmoSupply(i);
		}
		return total;
	}

	internal SupportRequestTypes GetSupportRequestTypes()
	{
		SupportRequestTypes supportRequestTypes = SupportRequestTypes.None;
		if (state.engineDamaged || state.trackDamaged || state.gunDamaged)
		{
			supportRequestTypes |= SupportRequestTypes.Repair;
		}
		if (IsOutOfAmmo(0f))
		{
			supportRequestTypes |= SupportRequestTypes.Ammo;
		}
		if (IsOutOfFuel(0f))
		{
			supportRequestTypes |= SupportRequestTypes.Fuel;
		}
		if (Utils.HasAnyFlag(supportRequestTypes, SupportRequestTypes.Repair | SupportRequestTypes.Ammo | SupportRequestTypes.Fuel))
		{
			supportRequestTypes ^= SupportRequestTypes.None;
		}
		return supportRequestTypes;
	}

	/// <summary>
	/// Each ammo type below its maximum gets the resupply amount divided by its supply cost. The
	/// amount grows by the fast-loading percentage, and in easy mode by the easy-mode multiplier.
	/// Example: amount 10 and fast loading 20 give 12, and a cost of 2 adds 6. Returns how many
	/// types were topped up.
	/// </summary>
	internal int ResupplyAmmoUnit(int gunnerIdx, bool fastLoading)
	{
		int resuppliedCount = 0;
		for (int i = 0; i < gunners[gunnerIdx].weaponInfo.projectiles.Length; i++)
		{
			ProjectilePrototype projectilePrototype = gunners[gunnerIdx].weaponInfo.projectiles[i];
			int maxAmmoCount = state.resources.GetMaxAmmoCount(projectilePrototype.ammo);
			int ammoCount = state.resources.GetAmmoCount(projectilePrototype.ammo);
			if (maxAmmoCount > ammoCount)
			{
				float amount = DamageSystemPrototype.instance.resupplyAmount;
				if (fastLoading)
				{
					amount *= 1f + 0.01f * SkillSystemPrototype.instance.skillParams.fastLoading;
				}
				if (MonoBehaviourSingleton<GameLogic>.instance.isEasyMode)
				{
					amount *= DamageSystemPrototype.instance.easyModeParams.resourceLoadingMultiplier;
				}
				state.resources.AddAmmo(gunners[gunnerIdx].weaponInfo.projectiles[i].ammo, amount / projectilePrototype.ammoSupplyCost);
				resuppliedCount++;
			}
		}
		return resuppliedCount;
	}

	/// <summary>
	/// Both the unit's own fuel and its carried supply fuel must be at or below the limit. Units
	/// with no fuel capacity are never out of fuel.
	/// </summary>
	internal bool IsOutOfFuel(float indicatorLimit = 0f)
	{
		if (prototype.fuel > 0f && state.resources.fuel <= indicatorLimit && state.resources.supply.fuel <= indicatorLimit)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Converts the stored fuel fraction into the absolute amount missing. Example: capacity 200 at
	/// 0.25 gives 150.
	/// </summary>
	internal float GetRequiredFuelSupply()
	{
		if (prototype.fuel == 0)
		{
			return 0f;
		}
		return (float)prototype.fuel - state.resources.fuel * (float)prototype.fuel;
	}

	/// <summary>
	/// The absolute amount is divided by capacity to get a fraction and clamped at 1. Example: 20
	/// into a capacity of 200 adds 0.1.
	/// </summary>
	internal void ResupplyFuelUnit(bool fastLoading)
	{
		if (state.resources.fuel < 1f)
		{
			float amount = DamageSystemPrototype.instance.fuelResupplyAmount;
			if (fastLoading)
			{
				amount *= 1f + 0.01f * SkillSystemPrototype.instance.skillParams.fastLoading;
			}
			if (MonoBehaviourSingleton<GameLogic>.instance.isEasyMode)
			{
				amount *= DamageSystemPrototype.instance.easyModeParams.resourceLoadingMultiplier;
			}
			state.resources.fuel += amount / (float)prototype.fuel;
			if (state.resources.fuel > 1f)
			{
				state.resources.fuel = 1f;
			}
		}
	}

	internal SupplyNeed GetSupplyTransferNeed()
	{
		SupplyNeed supplyNeed = SupplyNeed.None;
		GetSupplyTransferNeed(out var fuel, out var ammo);
		if (fuel > 0f)
		{
			supplyNeed |= SupplyNeed.Fuel;
		}
		if (ammo > 0f)
		{
			supplyNeed |= SupplyNeed.Ammo;
		}
		return supplyNeed;
	}

	/// <summary>
	/// Supply stock is kept as fractions of prototype.supply; each output is the absolute amount
	/// missing, and is 0 when there is no capacity.
	/// </summary>
	internal void GetSupplyTransferNeed(out float fuel, out float ammo)
	{
		fuel = 0f;
		ammo = 0f;
		if (prototype.supply.fuel > 0f)
		{
			fuel = prototype.supply.fuel - state.resources.supply.fuel * prototype.supply.fuel;
		}
		if (prototype.supply.ammo > 0f)
		{
			ammo = prototype.supply.ammo - state.resources.supply.ammo * prototype.supply.ammo;
		}
	}

	internal bool NeedCriticalRepair()
	{
		if (!state.trackDamaged && !state.engineDamaged)
		{
			return state.gunDamaged;
		}
		return true;
	}

	/// <summary>
	/// Bridges need repair when they are repairable or a deployable pontoon. Other units need it
	/// when any damage or critical flag is set, or when hp is below the repair-threshold percentage
	/// and the questioner has the Repair skill. Failing that, easy mode applies its own threshold,
	/// which depends on the same skill.
	/// </summary>
	internal bool NeedRepair(PlayerId questioner)
	{
		if (IsBridge())
		{
			return IsRepairableBridge() || IsDeployablePontoon();
		}
		if (!state.trackDamaged && !state.engineDamaged && !state.gunDamaged && !state.isCriticalDamaged && (!(state.hp < 0.01f * SkillSystemPrototype.instance.repairSkill.repairThreshold) || !MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(questioner, SkillType.Repair)))
		{
			if (MonoBehaviourSingleton<GameLogic>.instance.isEasyMode)
			{
				float repairThreshold = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(questioner, SkillType.Repair) ? DamageSystemPrototype.instance.easyModeParams.repairThresholdWithSkill : DamageSystemPrototype.instance.easyModeParams.repairThreshold;
				if (state.hp < repairThreshold)
				{
					return true;
				}
			}
			return false;
		}
		return true;
	}

	/// <summary>
	/// Reinforcing can lift hp past 1, up to 1 plus the reinforce percentage; example: 25 allows up
	/// to 1.25.
	/// </summary>
	internal bool CanBeReinforced()
	{
		return prototype.IsReinforcable() && state.hp <= 1f + 0.01f * SkillSystemPrototype.instance.addon4SkillParams.reinforceHP;
	}

	/// <summary>
	/// Without model transforms, it returns the first of three slots that is free or already held
	/// by this engineer, and leaves the position zero. With transforms, a slot this engineer
	/// already holds is returned as soon as the scan reaches it; otherwise the nearest free slot
	/// wins. Returns -1 when none is available.
	/// </summary>
	internal int GetFreeEngineerPosition(ServerUnit engineerUnit, out Vector3 engineerPosition)
	{
		engineerPosition = Vector3.zero;
		if (serverModel == null || serverModel.engineerTransforms.Count == 0)
		{
			for (int i = 0; i < 3; i++)
			{
				if (usedEngineerSlots[i] == engineerUnit || usedEngineerSlots[i] == null)
				{
					return i;
				}
			}
			return -1;
		}
		float closestSqrDistance = float.PositiveInfinity;
		int result = -1;
		for (int j = 0; j < serverModel.engineerTransforms.Count; j++)
		{
			if (usedEngineerSlots[j] == engineerUnit)
			{
				engineerPosition = serverModel.engineerTransforms[j].position;
				return j;
			}
			if (usedEngineerSlots[j] == null)
			{
				float sqrMagnitude = (serverModel.engineerTransforms[j].position - engineerUnit.ServerPosition).sqrMagnitude;
				if (sqrMagnitude < closestSqrDistance)
				{
					result = j;
					closestSqrDistance = sqrMagnitude;
					engineerPosition = serverModel.engineerTransforms[j].position;
				}
			}
		}
		return result;
	}

	internal Vector3 GetClosestAccessibleBridgeEngineerPosition(ServerUnit engineerUnit)
	{
		BridgeServerModel bridgeServerModel = serverModel as BridgeServerModel;
		if (bridgeServerModel != null)
		{
			return bridgeServerModel.GetClosestAccessibleEngineerPosition(engineerUnit);
		}
		return ServerPosition;
	}

	/// <summary>
	/// Searches only the three slots. The position comes from the slot's transform when the model
	/// has one, and otherwise from the engineer's own position.
	/// </summary>
	internal int GetEngineerPosition(ServerUnit engineerUnit, out Vector3 engineerPosition)
	{
		for (int i = 0; i < 3; i++)
		{
			if (usedEngineerSlots[i] == engineerUnit)
			{
				if (serverModel != null && i < serverModel.engineerTransforms.Count)
				{
					engineerPosition = serverModel.engineerTransforms[i].position;
				}
				else
				{
					engineerPosition = engineerUnit.ServerPosition;
				}
				return i;
			}
		}
		engineerPosition = Vector3.zero;
		return -1;
	}

	/// <summary>
	/// Rejects slot indices outside 0..2 with a log. Otherwise it records the engineer in the slot
	/// and the slot on the engineer.
	/// </summary>
	internal void OccupyEngineerPosition(ServerUnit engineerUnit, int engineerSlotIdx)
	{
		if (engineerSlotIdx < 0 || engineerSlotIdx >= 3)
		{
			UnityEngine.Debug.LogError("OccupyEngineerPosition invalid slotIdx: " + engineerSlotIdx);
			return;
		}
		usedEngineerSlots[engineerSlotIdx] = engineerUnit;
		engineerUnit.currentEngineerSlotIdx = engineerSlotIdx;
	}

	internal Vector3 GetCloseDemolishPoint(Vector3 from)
	{
		Vector3 closePoint = Vector3.zero;
		Vector3 farPoint = Vector3.zero;
		GetDemolishPoints(from, ref closePoint, ref farPoint);
		return closePoint;
	}

	/// <summary>
	/// With at least two demolish points, the first two are ordered by distance from the given
	/// point. Otherwise the near point is the given point and the far point is its mirror through
	/// this unit. Example: unit at (10,0,0) and from at (4,0,0) gives far (16,0,0).
	/// </summary>
	internal void GetDemolishPoints(Vector3 from, ref Vector3 closePoint, ref Vector3 farPoint)
	{
		if (serverModel.demolishPoints.Count >= 2)
		{
			closePoint = serverModel.demolishPoints[0].position;
			farPoint = serverModel.demolishPoints[1].position;
			if ((farPoint - from).sqrMagnitude < (closePoint - from).sqrMagnitude)
			{
				Utils.Swap(ref closePoint, ref farPoint);
			}
		}
		else
		{
			closePoint = from;
			farPoint = 2f * ServerPosition - from;
		}
	}

	internal void Lock(int lockerGunner)
	{
		commandLockerGunner = lockerGunner;
	}

	/// <summary>
	/// -1 marks the unit as not locked to any gunner.
	/// </summary>
	internal void Unlock()
	{
		commandLockerGunner = -1;
	}
}
