/*
 * Runs a unit's server-side update in two phases, PreServerUpdate and PostServerUpdate, and
 * provides the state queries that the rest of the unit logic calls. The pre phase handles death
 * countdowns, trampling and stale helper links, and for live units it runs drivers, gunners and
 * collision preparation. The post phase processes collisions, advances the model, checks for death
 * or surrender, updates the towed trailer and then runs each manager and feature update. Most
 * queries read the prototype and the shared state object, so they see what the update writes
 * there. SetTrailer and SetTractor keep towing links set on both sides, and DestroyUnit tears down
 * trailers, drivers and managers before it removes the unit from the global index.
 */
using System;
using UnityEngine;
using KiteExternal;

public partial class ServerUnit
{
	void PreServerUpdate()
	{
		// Taken before anything below can change serverState, so lastServerState holds the value
		// from the start of this tick.
		state.lastServerState = state.serverState;

		// While the die delay stays positive, OnDie is called on every tick. The countdown branch
		// runs only when no delay is pending, and units that stay dead indefinitely (structures
		// and infinite wrecks) never count down.
		if(dieDelayCounter > 0)
		{
			OnDie();
		}
		else if (dieCounter > 0 && !IsInfiniteDead())
		{
			dieCounter--;
            // The permanent fade-out event fires once, when the counter reaches 10. For example, a
            // counter of 11 decrements to 10 here and fires, and ten more decrements bring it to
            // zero.
            if(dieCounter == Mathf.RoundToInt(10f))
            {
                AddEvent(new OnUnitFadeOutPermanently());
            }
			if(dieCounter == 0)
			{
				// Returning right after destruction keeps the rest of the tick from running on a
				// unit already removed from unitsByIndex.
				DestroyUnit();
				return;
			}
		}

		// gunner operator calls this until it does not have targetUnit anymore
		if (currentCommand != null && currentCommand.commandType == UnitCommandType.EraseSelf)
		{
			EraseSelf();
		}

		// Trample checks run only for live, ground-moving units without an owner. Airborne
		// aircraft, zeppelins, stationary pieces and infantry are excluded.
		if (!IsAirborneAircraft () &&
			!IsZeppelin () &&
			!IsStationary () && 
			prototype.type != UnitType.Infantry && 
			!HasOwner () && 
			!IsFunctionallyDead())
		{
			ServerUpdateTrample();
		}

		// A unit heading back to a parent repair unit that no longer exists treats the command as
		// reached and ends the tick early, so no later update step runs this tick.
		if(currentCommand != null && currentCommand.commandType == UnitCommandType.ReturnToParentRepairUnit && parentSupplyUnit == null)
		{
			OnReachTarget();
			return;
		}

		// The repair manager link is dropped once that manager has no hp, no stored crew, or no
		// command targeting this unit. isUnderRepair is then derived from whether the link
		// survives, so the flag is recomputed every tick.
		if(repairManager != null && (repairManager.state.hp == 0 || repairManager.state.storedCrewMember == 0 || repairManager.currentCommand == null || repairManager.currentCommand.targetUnit != this))
		{
			repairManager = null;
		}
		state.isUnderRepair = repairManager != null;

		// Each of the four helper links below is cleared when the helper's current command no
		// longer targets this unit, so a helper that switched jobs stops being counted here.
		if(repairerUnit != null && (repairerUnit.currentCommand == null || repairerUnit.currentCommand.targetUnit != this))
		{
			repairerUnit = null;
		}

		if(reinforcerUnit != null && (reinforcerUnit.currentCommand == null || reinforcerUnit.currentCommand.targetUnit != this))
		{
			reinforcerUnit = null;
		}

		if(ammoLoaderUnit != null && (ammoLoaderUnit.currentCommand == null || ammoLoaderUnit.currentCommand.targetUnit != this))
		{
			ammoLoaderUnit = null;
		}

		if(fuelLoaderUnit != null && (fuelLoaderUnit.currentCommand == null || fuelLoaderUnit.currentCommand.targetUnit != this))
		{
			fuelLoaderUnit = null;
		}

		// Warships mirror their focus target into state as a unit index, with -1 meaning none. A
		// target that has died is dropped before the index is written.
		if (IsWarship())
		{
			if(focusTarget != null && focusTarget.state.isDead)
			{
				focusTarget = null;
			}
			state.focusTarget = focusTarget != null ?  focusTarget.unitIdx : -1;
		}

		// Dead units give up owner-managed positioning. Walking-dead units lose 0.05 of their
		// remaining duration per call and keep running their driver until it runs out. At that
		// point OnDie is called unless the unit is intact dead.
		if (isDead)
		{
			ownerManagedServerPosition = false;
			if (isWalkingDead)
			{
				walkingDeadDuration -= 0.05f;
				if (walkingDeadDuration <= 0 && !state.isIntactDead)
				{
					// The walking dead are finally dead!
					OnDie ();
				}
				else
				{
					if (currentDriver != null)
					{
						currentDriver.ServerUpdate ();
					}
				}
			}
		}
		else
		{
			// On the live path, breakdown is checked and then the driver is updated. An inactive
			// unit stops here, so gunners, self-protection and collision preparation run only for
			// active units.
			CheckBreakdown();

			// Update all drivers, but only if they are no longer crewed.
			profileServerUpdateDrivers.Begin();
			ServerUpdateDrivers();
			profileServerUpdateDrivers.End();

			if (!isActive)
			{
				return;
			}

			// Update all gunners, including the passenger gunners.
			profileServerUpdateGunners.Begin();
			ServerUpdateGunners();
			profileServerUpdateGunners.End();

			ServerUpdateSelfProtection();
            UpdateSelfPreservation();
            UpdateBanzaiCharge();
            UpdateSelfDestruction();
			UpdateUnloadUnitsCountdown();

			// PrepareCollisions runs only for live units in this phase, while ProcessCollisions
			// runs at the start of PostServerUpdate for live and dead units alike.
			PrepareCollisions();
		}
	}

	/// <summary>
	/// The second half of the tick, skipped entirely for inactive units. A dead unit advances its
	/// model only in three cases: it is walking dead with time left or intact dead, it is a
	/// building that still needs a dead update, or it is an infinite wreck.
	/// </summary>
	void PostServerUpdate()
	{
		if (!isActive)
		{
			return;
		}

		if (isDead)
		{
			ProcessCollisions();
			if (isWalkingDead)
			{
				if (walkingDeadDuration > 0f || state.isIntactDead)
				{
					profileServerUpdateModel.Begin ();
					serverModel.ServerUpdate ();
					serverModel.PostServerUpdate ();
					profileServerUpdateModel.End ();
				}
			}
			// For buildings, update the model until it has fallen over.
			else if (IsBuilding () && ((BuildingServerModel)serverModel).RequiresDeadUpdate ())
			{
				profileServerUpdateModel.Begin ();
				serverModel.ServerUpdate ();
				serverModel.PostServerUpdate ();
				profileServerUpdateModel.End ();
			}
			// For infinite wrecks, update only the model, because some special props need the updates.
			else if (IsInfiniteWreck ())
			{
				profileServerUpdateModel.Begin ();
				serverModel.ServerUpdate ();
				serverModel.PostServerUpdate ();
				profileServerUpdateModel.End ();
			}
			// Warship modules keep updating after death, whichever model branch ran above.
			if(IsWarship())
			{
				moduleManager.ServerUpdate();
			}
		}
		else
		{
			// On the live path, collisions and the model update come before the hp check below.
			ProcessCollisions();

			profileServerUpdateModel.Begin();

			serverModel.ServerUpdate();
			serverModel.PostServerUpdate();

			profileServerUpdateModel.End();

			// Zero hp kills the unit unless it is protected from damage. Surrender is handled only
			// while no die countdown is running.
			if (state.hp == 0 && !IsProtectedFromDamage ())
			{
				OnDie();
			}

			if(dieCounter == 0 && state.isSurrendered && !IsProtectedFromDamage())
			{
				OnSurrender();
			}

			// The trailer is updated from inside the tractor's update. It is unlinked through
			// SetTrailer(null) once it is dead or sinking, which also clears the trailer's side
			// through SetTractor.
			if(HasSlaveUnit())
			{
				// Run the trailer's update first.
				state.slaveUnit.ServerUpdate();

				// Once the trailer is detached, we must cease updating, due the collision code
				// requiring this particular update order.
				if(state.slaveUnit.isDead || state.slaveUnit.IsSinking())
				{
					SetTrailer(null);
				}
			}

			// Managers update in a fixed order (damage, crew, cargo, then modules), followed by
			// the per-feature updates.
			damageSystem.ServerUpdate();
			crewManager.ServerUpdate();
			cargoManager.ServerUpdate();
			moduleManager.ServerUpdate();

			UpdateSurrendering();
			UpdateUnitAI();
			UpdateFactory();
			UpdateNavalUnit();

			// Zeppelins use their own capture update, and all other units use the general one.
			if (IsZeppelin ()) {
				UpdateZeppelinCapture ();
			} else {
				UpdateCapture ();
			}
			UpdateRepairKitUsage();
			UpdateDisableGunnersTimer();
			UpdateHiddenReserveCave();
            UpdateOutlineHighlightState();
            UpdateLaySeaMine();

            // Owner-managed positioning applies only while the unit has an owner, so it is
            // switched off once the owner is gone.
            if (!HasOwner())
			{
				ownerManagedServerPosition = false;
			}

			// Busy progress and carrier return are advanced only while their state flags are set.
			if(state.isBusy)
			{
				UpdateBusyProgress ();
			}
			if (state.isReturningToCarrier)
			{
				UpdateReturnToCarrier ();
			}
		}
	}

	/// <summary>
	/// Each assignment, including null, passes the new driver to the driver state's
	/// OnDriverSelected.
	/// </summary>
	internal DriverBase currentDriver
	{
		set
		{
			_currentDriver = value;
			state.currentDriverState.OnDriverSelected (_currentDriver);
		}
		get { return _currentDriver; }
	}

	/// <summary>
	/// The setter reads the weapon id from the assigned gunner, so the value must be non-null.
	/// </summary>
	internal Gunner primaryGunner
	{
		set
		{
			_primaryGunner = value;
			state.primaryGunnerIndex = value.serverWeapon.weaponId;
		}
		get { return _primaryGunner; }
	}

	/// <summary>
	/// Unlike primaryGunner, this setter accepts null and stores -1 as the index.
	/// </summary>
	Gunner nextPrimaryGunner
	{
		set
		{
			_nextPrimaryGunner = value;
			state.nextPrimaryGunnerIndex = value != null ? value.serverWeapon.weaponId : -1;
		}
		get { return _nextPrimaryGunner; }
	}

	/// <summary>
	/// Units holding position use their stored hostile range. Other units get at least a range of
	/// 100 (10000 squared), so a stored 2500 becomes 10000 while 40000 stays 40000.
	/// </summary>
	internal float GetMaxHostileGunnerRangeSqr ()
	{
		return IsHoldMove () ? maxHostileGunnerRangeSqr : Mathf.Max (maxHostileGunnerRangeSqr, Utils.Sqr(100f));
	}

	internal float GetMaxFriendlyGunnerRangeSqr ()
	{
		return maxFriendlyGunnerRangeSqr;
	}

	/// <summary>
	/// Passes the player to the crew and, by recursion, down the whole trailer chain. In autotest
	/// runs, player-one infantry become immune to critical hits.
	/// </summary>
	internal void SetPlayer(PlayerId player)
	{
		state.player = player;
		crewManager.SetPlayer(player);
		if(player == PlayerId.Player1 && IsInfantry() && MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled)
		{
			state.isImmuneToCritical = true;
		}

		if(HasSlaveUnit())
		{
			state.slaveUnit.SetPlayer(player);
		}
	}

	public UnitType GetUnitType()
	{
		// This function is here as an interface function for Unit,which cannot access prototype directly.
		return prototype.type;
	}

	/// <summary>
	/// A unit counts as neutral while it is suffering, surrendered or a prisoner. Neutral targets
	/// also include abandoned units and bridges or obstacles.
	/// </summary>
	internal bool IsNeutral()
	{
		return state.isSuffering || state.isSurrendered || state.isPrisoner;
	}

	internal bool IsNeutralTarget()
	{
		return IsNeutral() || IsAbandoned () || IsBridgeOrObstacle ();
	}

	/// <summary>
	/// The target must be alive, non-neutral, targetable, and either visible or heard by the
	/// spotter's player. The enemy-alignment test is skipped only when ignoreAlignment is set, so
	/// by default the target must be an enemy.
	/// </summary>
	internal static bool CheckHostileConditions(ServerUnit spotter, ServerUnit target, bool ignoreAlignment = false)
	{
		if (target.isDead || target.IsNeutral() || !target.IsTargetable ())
		{
			return false;
		}

		if (!target.IsVisible (spotter.state.player) && !target.IsHeard (spotter.state.player))
		{
			return false;
		}
		if (!ignoreAlignment)
		{
			return target.GetUnitAlignment (spotter.state.player) == Unit.UnitAlignment.Enemy;
		}
		return true;
	}

	/// <summary>
	/// Autonomous units and trains are never abandoned. Buildings, ground vehicles and hidden
	/// reserve caves are abandoned when no active crew remains, and any other unit returns false.
	/// </summary>
	internal bool IsAbandoned()
	{
		if (prototype.auxType.HasAnyFlag(AuxiliaryType.Autonomous | AuxiliaryType.Train))
		{
			return false;
		}

		if ((IsBuilding() || IsGroundVehicle() || IsHiddenReserveCave())&& crewManager.GetActiveCrewNumber() == 0)
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// auxType is compared for exact equality here, not by flag, so only units whose auxType is
	/// exactly DiggedHole or DeployedHeavyGun match on that field.
	/// </summary>
	internal bool CanCrewUseSelfProtection()
	{
		return
			prototype.subtype == Subtype.TowedAntiTank ||
			prototype.subtype == Subtype.TowedArtillery ||
			prototype.auxType == AuxiliaryType.DiggedHole ||
			prototype.auxType == AuxiliaryType.DeployedHeavyGun;
	}

	/// <summary>
	/// Units carried by an owner never need medicine. Others need it when injured or suffering.
	/// </summary>
	internal bool NeedsMedicineHealing ()
	{
		if (ownerUnit != null)
		{
			return false;
		}
		HealthStatus status = GetHealthStatus ();
		return status == HealthStatus.Injured || status == HealthStatus.Suffering;
	}

	/// <summary>
	/// Rejects targets that need no medicine, targets claimed by a different medicine healer, and
	/// targets with any healerUnit set. During an attack-move, only suffering targets qualify.
	/// </summary>
	internal static bool CheckMedicineHealing(ServerUnit healerUnit, ServerUnit targetUnit)
	{
		if(!targetUnit.NeedsMedicineHealing())
		{
			return false;
		}

		bool occupied =
			(targetUnit.medicineHealerUnit != null && targetUnit.medicineHealerUnit != healerUnit) || 
			targetUnit.healerUnit != null;
		if (occupied)
		{
			return false;
		}

		// Don't attack move if the target is not suffering instead of being occupied
		if (healerUnit.movementGroup != null && 
			healerUnit.movementGroup.IsAttackMoveCommand () &&
			targetUnit.GetHealthStatus () != HealthStatus.Suffering)
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Checks run in priority order. Zero or negative hp, the dead flag or destruction gives Dead,
	/// then suffering gives Suffering, then hp below 1 gives Injured.
	/// </summary>
	internal HealthStatus GetHealthStatus()
	{
		if (state.hp <= 0 || state.isDead || isDestroyed)
		{
			return HealthStatus.Dead;
		}
		else if (state.isSuffering)
		{
			return HealthStatus.Suffering;
		}
		else if (state.hp < 1)
		{
			return HealthStatus.Injured;
		}
		else
		{
			return HealthStatus.Healthy;
		}
	}

	/// <summary>
	/// Trenches report one crew member per gunner in their building model, capped at 30, so 45
	/// gunners give 30. Other units, and trenches without a building model, use the prototype
	/// count.
	/// </summary>
	internal int GetCrewNumber()
	{
		if (GetUnitType() == UnitType.Trench)
		{
			var buildingModel = serverModel as BuildingServerModel;
			if(buildingModel != null)
			{
				return Mathf.Min(buildingModel.gunners.Count, 30);
			}
		}

		return prototype.crewNumber;
	}

	/// <summary>
	/// Spawns prototype.crewNumber crew units at this unit's position and rotation for its player.
	/// Each is added to the crew manager, announced with a load event and registered with the skill
	/// system. Nothing happens when no crew prototype is set.
	/// </summary>
	internal void CreateDefaultCrew ()
	{
		UnitPrototype crew = prototype.crewType;

		if (!crew)
		{
			return;
		}

		for (int j = 0; j < prototype.crewNumber; ++j)
		{
			var unit = MonoBehaviourSingleton<GameLogic>.instance.CreateUnit (crew, ServerPosition, ServerRotation, state.player);

			crewManager.AddUnit (unit);
			AddEvent (new OnLoadUnit (unit));
			MonoBehaviourSingleton<SkillSystem>.instance.UnitCreated(unit);
		}
	}

	/// <summary>
	/// A second call does nothing, because of the isDestroyed guard. With includeTrailers, trailers
	/// are destroyed recursively; without it they are only detached. A master unit is told to
	/// release this one.
	/// </summary>
	internal void DestroyUnit(bool includeTrailers = false)
	{
		if (isDestroyed)
		{
			// Already destroyed, do nothing!
			return;
		}

		if (state.slaveUnit != null)
		{
			if(includeTrailers)
			{
				// Call DestroyUnit() on the trailer because we will need
				// the unit index that is used by the OnDestroy() function.
				state.slaveUnit.DestroyUnit(includeTrailers);
				// Now clear it, so it can be removed from the game logic.
				state.slaveUnit = null;
			}
			else
			{
				SetTrailer(null);
			}
		}

		// Detaching goes through the tractor's SetTrailer, so both sides of the link are cleared.
		if(state.masterUnit != null)
		{
			state.masterUnit.SetTrailer(null);
		}

		if (ownBuildingGroup != null)
		{
			MonoBehaviourSingleton<GameLogic>.instance.buildingGroups.Remove (ownBuildingGroup);
		}

		// An engineer frees any slots and helper links it held on its command target.
		if (prototype.subtype == Subtype.Engineer && currentCommand != null)
		{
			if (currentCommand.targetUnit != null)
				currentCommand.targetUnit.ClearEngineer(this);
		}

		for(int i = 0; i < drivers.Length; ++i)
		{
			if (drivers [i] != null)
				drivers [i].OnDestroy ();
		}

		crewManager.OnDestroyUnits();
		cargoManager.OnDestroyUnits();
		moduleManager.OnDestroyUnits();

		// The flag is set before UpdateGridCell runs and the destroy event is queued, and removal
		// from unitsByIndex is the final step.
		isDestroyed = true;
		UpdateGridCell();
		AddEvent(new OnDestroyUnitEvent());

		MonoBehaviourSingleton<GameLogic>.instance.unitsByIndex.Remove(unitIdx);
	}

	/// <summary>
	/// Destroys every helper unit this unit owns, one list at a time. Each list is walked backwards
	/// so RemoveAt(i) never shifts an index still to be visited. Null entries are removed without a
	/// destroy call, and every list ends up empty.
	/// </summary>
	void DestroyOwnedEngineers()
	{
		for (int i = ownedEngineerUnits.Count - 1; i >= 0; --i)
		{
			var unit = ownedEngineerUnits [i];
			if (unit != null)
			{
				unit.DestroyUnit (false);
			}
			ownedEngineerUnits.RemoveAt (i);
		}
        for (int i = ownedReinforceEngineerUnits.Count - 1; i >= 0; --i)
        {
            var unit = ownedReinforceEngineerUnits[i];
            if (unit != null)
            {
                unit.DestroyUnit(false);
            }
            ownedReinforceEngineerUnits.RemoveAt(i);
        }
		for (int i = ownedAmmoLoaderUnits.Count - 1; i >= 0; --i)
		{
			var unit = ownedAmmoLoaderUnits [i];
			if (unit != null)
			{
				unit.DestroyUnit (false);
			}
			ownedAmmoLoaderUnits.RemoveAt (i);
		}
		for (int i = ownedAmmoSupplyUnits.Count - 1; i >= 0; --i)
		{
			var unit = ownedAmmoSupplyUnits [i];
			if (unit != null)
			{
				unit.DestroyUnit (false);
			}
			ownedAmmoSupplyUnits.RemoveAt (i);
		}
		for (int i = ownedFuelLoaderUnits.Count - 1; i >= 0; --i)
		{
			var unit = ownedFuelLoaderUnits [i];
			if (unit != null)
			{
				unit.DestroyUnit (false);
			}
			ownedFuelLoaderUnits.RemoveAt (i);
		}
		for (int i = ownedFuelSupplyUnits.Count - 1; i >= 0; --i)
		{
			var unit = ownedFuelSupplyUnits [i];
			if (unit != null)
			{
				unit.DestroyUnit (false);
			}
			ownedFuelSupplyUnits.RemoveAt (i);
		}
	}

	/// <summary>
	/// Clears each engineer slot held by this engineer, for as many slots as the model has engineer
	/// transforms, then clears any helper link pointing at it. An engineer that holds nothing
	/// leaves everything unchanged.
	/// </summary>
	internal void ClearEngineer(ServerUnit engineerUnit)
	{
		int slotCount = serverModel.engineerTransforms.Count;
		for (int i = 0; i < slotCount; i++)
		{
			if (usedEngineerSlots [i] == engineerUnit)
			{
				usedEngineerSlots [i] = null;
			}
		}

		if(repairerUnit == engineerUnit)
		{
			repairerUnit = null;
		}

		if(reinforcerUnit == engineerUnit)
		{
			reinforcerUnit = null;
		}

		if(fuelLoaderUnit == engineerUnit)
		{
			fuelLoaderUnit = null;
		}

		if(ammoLoaderUnit == engineerUnit)
		{
			ammoLoaderUnit = null;
		}
	}

	/// <summary>
	/// Units inside a building report Standing whatever their stored stance is.
	/// </summary>
	internal UnitState.Stance GetStance()
	{
		if (IsInBuilding ())
		{
			// Human units with stance stand imply that they have no stance (lay/kneel).
			return UnitState.Stance.Standing;
		}
		return state.stance;
	}

	/// <summary>
	/// Mortars always kneel. Any other unit kneels only when it is standing, has no owner, and
	/// stands on vegetation, wheat, dense ruin, or a mud, swamp or ford type with light vegetation.
	/// </summary>
	internal bool IsKneeling()
	{
		if (prototype.subtype == Subtype.Mortar)
		{
			return true;
		}

		if (HasOwner ())
		{
			return false;
		}
		if (state.stance != UnitState.Stance.Standing)
		{
			return false;
		}

		var t = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetTerrainType(ServerPosition);
		if (t == SurfaceTypes.TerrainType.DenseVegetation ||
			t == SurfaceTypes.TerrainType.LightVegetation ||
			t == SurfaceTypes.TerrainType.WheatField ||
			t == SurfaceTypes.TerrainType.DenseRuin ||
			t == SurfaceTypes.TerrainType.MudWithLightVegetation ||
			t == SurfaceTypes.TerrainType.ShallowMudWithLightVegetation || 
			t == SurfaceTypes.TerrainType.SwampWithLightVegetation || 
			t == SurfaceTypes.TerrainType.FordWithLightVegetation)
		{
			return true;
		}
		return false;
	}

	internal Player GetPlayer()
	{
		return MonoBehaviourSingleton<GameLogic>.instance.GetPlayer(state.player);
	}

	/// <summary>
	/// With armor2 set, full hp rises by extraShield2HP percent, truncated to an int. For example,
	/// hp 200 with a value of 15 gives 200 + 30 = 230.
	/// </summary>
	internal int GetFullHP()
	{
		if (state.armor2)
		{
			return prototype.hp + (int)(prototype.hp * (SkillSystemPrototype.instance.skillParams.extraShield2HP * 0.01f));
		}

		return prototype.hp;
	}

	/// <summary>
	/// Lying infantry have their size reduced by a fixed modifier. Other units and stances use the
	/// prototype size.
	/// </summary>
	internal float GetSize()
	{
		float size = prototype.size;

		if (prototype.type == UnitType.Infantry && GetStance () == UnitState.Stance.Lying)
		{
			// Reduce size to make all damage zones more distinguishable.
			size -= DamageSystemPrototype.instance.infantryLyingSizeModifier;
		}

		return size;
	}

	/// <summary>
	/// Only the first sight point is moved. Airborne aircraft look from their patrol position
	/// raised by the driver's move height, or by 2 with no driver; other units look from 2 above
	/// their position. Buildings and supply depots keep their sight points as they are.
	/// </summary>
	internal SightPoint[] GetSightPoints()
	{
		if (IsAirborneAircraft ())
		{
			float height = 2f;
			if (currentDriver != null)
			{
				height = currentDriver.prototype.moveHeight;
			}
			sightPoints [0].pos = state.patrolPosition + new Vector3 (0, height, 0);
		}
		else if (!IsBuilding() && !IsSupplyDepot())
		{
			sightPoints [0].pos = ServerPosition + new Vector3 (0, 2f, 0);
		}
		return sightPoints;
	}

	/// <summary>
	/// Marks every cached visibility entry as stale by setting its range to -1. Does nothing if
	/// sight points were never created.
	/// </summary>
	internal void InvalidateVisCache()
	{
		if (sightPoints == null)
		{
			return;
		}

		for (int j = 0, jn = sightPoints.Length; j < jn; ++j)
		{
			sightPoints [j].visCache.range = -1;
		}
	}

	/// <summary>
	/// Binoculars count only when the resource is present and a driver exists whose binoculars
	/// timer has run out.
	/// </summary>
	internal bool HasActiveBinoculars()
	{
		return state.resources.binoculars && (currentDriver != null && currentDriver.binocularsTimer <= 0);
	}

	/// <summary>
	/// Returns zero for no sight points, smoke, being functionally dead or having a
	/// sight-restricting owner. Units with captureState above 1 get capture sight, then abandoned
	/// units get zero. In strict mode, airborne aircraft see only during an active patrol segment.
	/// Every nonzero result is scaled by the weather multiplier, so sight 100 with multiplier 0.8
	/// gives 80.
	/// </summary>
	internal float GetSightRange(bool strictAircraft = true)
	{
		if (sightPoints == null)
		{
			return 0;
		}

		if (state.smokeAffectionTimer > 0)
		{
			return 0;
		}

		if (IsFunctionallyDead () || HasSightRestrictingOwner ())
		{
			return 0;
		}

		float multiplier = MonoBehaviourSingletonEditMode<WeatherControl>.Instance.currentWeatherSetup.sightRangeMultiplier;

		if (state.captureState > 1f)
		{
			return DamageSystemPrototype.instance.captureSight * multiplier;
		}

		if (IsAbandoned ())
		{
			return 0;
		}

		if (strictAircraft && IsAirborneAircraft())
		{
			return (currentCommand != null && currentCommand.IncludesPatrolActiveSegment()) ? prototype.sight * multiplier : 0;
		}
		if (prototype.type == UnitType.Infantry && IsNeutral())
		{
			return DamageSystemPrototype.instance.sufferSight * multiplier;
		}

		if (HasActiveBinoculars ())
		{
			return (prototype.sight + SkillSystemPrototype.instance.skillParams.binocularsExtraRange) * multiplier;
		}
		// Without binoculars, the larger of the unit's own sight and the crew's sight applies.
		return Mathf.Max (prototype.sight, crewManager.GetSight ()) * multiplier;
	}

	/// <summary>
	/// this will determine primaryDriver also. 
	/// </summary>
	public void ChangePrimaryDriver(DriverType type)
	{
		// Asking for the current driver type changes nothing. Otherwise the old driver is
		// deactivated and the first driver of the requested type becomes current and is activated.
		// If none matches, currentDriver stays null.
		if (currentDriver != null && currentDriver.prototype.type == type)
		{
			return;
		}

		if(currentDriver != null && currentDriver.prototype.type != type)
		{
			currentDriver.OnBecomeInactive ();
		}

		currentDriver = null;
		for(int i = 0, n = drivers.Length; i < n; ++i)
		{
			if (drivers [i].prototype.type == type)
			{
				currentDriver = drivers [i];
				currentDriver.OnBecomeActive ();
				break;
			}
		}
	}

	/// <summary>
	/// Only the current driver is updated. Drivers that are not current get no update here.
	/// </summary>
	internal void ServerUpdateDrivers()
	{
		if (currentDriver != null)
		{
			currentDriver.ServerUpdate ();
		}
	}

	public bool IsInfantry()
	{
		return prototype.IsInfantry();
	}

	public bool IsArtillery()
	{
		return prototype.subtype == Subtype.SPArtillery || prototype.subtype == Subtype.TowedArtillery;
	}

	public bool IsGroundVehicle()
	{
		return prototype.IsGroundVehicle();
	}

	/// <summary>
	/// Either the watercraft or the amphibious flag is enough.
	/// </summary>
	public bool IsWaterVehicle()
	{
		return prototype.auxType.HasAnyFlag(AuxiliaryType.Watercraft | AuxiliaryType.Amphibious);
	}

	public bool IsStationaryVehicle()
	{
		return prototype.subtype == Subtype.SandbagInstallation;
	}

	public bool IsBuilding()
	{
		return prototype.IsBuilding();
	}

	public bool IsBridge()
	{
		return prototype.IsBridge();
	}

	public bool IsObstacle()
	{
		return prototype.IsObstacle();
	}

	public bool IsBridgeOrObstacle()
	{
		return prototype.IsBridgeOrObstacle();
	}

	/// <summary>
	/// A supply-subtype unit counts as a depot only when the unit has no drivers.
	/// </summary>
	public bool IsSupplyDepot()
	{
		return prototype.subtype == Subtype.Supply && drivers.Length == 0;
	}

	public bool IsInfantrySupplyDepot()
	{
		return prototype.auxType.HasFlag(AuxiliaryType.InfantrySupply);
	}

	public bool IsZeppelin()
	{
		return prototype.type == UnitType.ClassicZeppelin;
	}

	public bool IsCaptureLocked()
	{
		return prototype.auxType.HasFlag(AuxiliaryType.CaptureLocked);
	}

	/// <summary>
	/// CaptureLocked overrides every other rule. Otherwise captureable subtypes, zeppelins and
	/// supply depots qualify.
	/// </summary>
	public bool IsCaptureable()
	{
		// Should fix a pesky CaptureLocked vs. SupplyDepot alignment issue too.
		if (IsCaptureLocked ())
		{
			return false;
		}
		return prototype.subtype == Subtype.Captureable || IsZeppelin() || IsSupplyDepot();
	}

	/// <summary>
	/// Classic games run only zeppelins. Every other game type runs every unit except zeppelins.
	/// </summary>
	public bool IsOperationalInCurrentGameMode()
	{
		if(Multiplayer.instance.lobbySettings.gameType == GameType.Classic)
		{
			// Balloons only operate in classic mode.
			return IsZeppelin();
		}
		else
		{
			// Capture points operate in everything BUT classic mode.
			return !IsZeppelin();
		}
	}

	public bool IsCaptureableInCurrentGameMode()
	{
		return IsCaptureable() && IsOperationalInCurrentGameMode();
	}

	public bool IsDestroyableObject()
	{
		return prototype.auxType.HasFlag (AuxiliaryType.DestroyableObject);
	}

	public bool IsHiddenReserveCave()
	{
		return prototype.auxType.HasFlag (AuxiliaryType.HiddenReserveCave);
	}

	/// <summary>
	/// This supply check reads prototype.drivers, while IsSupplyDepot reads the unit's own drivers.
	/// ParkedUnit is tested as a flag, but DiggedHole needs an exact match.
	/// </summary>
	public bool IsStationary()
	{
		return prototype.subtype == Subtype.SandbagInstallation ||
			(prototype.subtype == Subtype.Supply && prototype.drivers.Length == 0) ||
			prototype.auxType.HasFlag(AuxiliaryType.ParkedUnit) ||
			prototype.auxType == AuxiliaryType.DiggedHole;
	}

	/// <summary>
	/// True only when the current driver's prototype uses slide locomotion. No driver gives false.
	/// </summary>
	public bool IsSlider()
	{
		return currentDriver != null && currentDriver.prototype != null &&
		currentDriver.prototype.locomotion == LocomotionType.Slide;
	}

	public bool IsStationaryOrAbandoned()
	{
		return IsStationary() ||
			(IsAbandoned () && prototype.drivers.Length == 0); // An abandoned artillery unit gets turned into a relatively random model then,
		// so destroying should randomly look different too. No one would say it behaves like a unit though.
	}

	/// <summary>
	/// The bridge helpers delegate to a BridgeServerModel. They return false or null when the unit
	/// is not a bridge or its model is another type.
	/// </summary>
	public bool IsRepairableBridge()
	{
		if (!IsBridge())
		{
			return false;
		}
		var bridgeModel = serverModel as BridgeServerModel;
		if (bridgeModel == null)
		{
			return false;
		}
		return bridgeModel.IsRepairableBridge();
	}

	public bool IsDeployablePontoon()
	{
		if (!IsBridge ())
		{
			return false;
		}
		var bridgeModel = serverModel as BridgeServerModel;
		if (bridgeModel == null)
		{
			return false;
		}
		return bridgeModel.IsDeployablePontoon ();
	}

	/// <summary>
	/// An obstacle can be demolished only while it still has hp above zero.
	/// </summary>
	public bool IsDemolishableObstacle()
	{
		if (!IsObstacle())
		{
			return false;
		}
		return state.hp > 0;
	}

	/// <summary>
	/// A transporter is idle once its unload countdown is zero or below.
	/// </summary>
	public bool IsIdleAPC ()
	{
		return prototype.subtype == Subtype.Transporter && state.UnloadUnitsCountdown <= 0f;
	}

	public ServerUnit GetBridgeRepairTarget(Vector3 from)
	{
		if (!IsBridge())
		{
			return null;
		}
		var bridgeModel = serverModel as BridgeServerModel;
		if (bridgeModel == null)
		{
			return null;
		}
		return bridgeModel.GetBridgeRepairTarget(from);
	}

	public bool IsStructure()
	{
		return IsBuilding () || IsBridgeOrObstacle ();
	}

	/// <summary>
	/// Structures and infinite wrecks stay dead indefinitely, so PreServerUpdate skips their die
	/// countdown.
	/// </summary>
	public bool IsInfiniteDead()
	{
		return IsStructure() || prototype.feedback.infiniteWreck;
	}

	public bool IsExplosive ()
	{
		return prototype.type == UnitType.Mine || prototype.type == UnitType.TNT;
	}

	/// <summary>
	/// Mines and TNT count only when they are not aquatic objects.
	/// </summary>
	public bool IsStaticExplosive()
	{
		return IsExplosive () && !prototype.auxType.HasFlag (AuxiliaryType.AquaticObject);
	}

	public bool IsAircraft()
	{
		return GetUnitType() == UnitType.Aircraft;
	}

	public bool IsAirborneAircraft()
	{
		return GetUnitType() == UnitType.Aircraft &&
		       !prototype.auxType.HasFlag (AuxiliaryType.ParkedUnit);
	}

	/// <summary>
	/// Relies on the enum's underlying order: AircraftCarrier and any value not below it count as
	/// naval.
	/// </summary>
	public bool IsAirborneNavalAircraft()
	{
		return IsAirborneAircraft() &&
			aircraftType >= AircraftType.AircraftCarrier;
	}

	/// <summary>
	/// A unit carried by a ground vehicle that is immune to critical hits is itself protected, and
	/// IsTargetable excludes it.
	/// </summary>
	public bool IsProtectedByOwner()
	{
		var owner = ownerUnit;
		return owner != null && owner.IsGroundVehicle() && owner.state.isImmuneToCritical;
	}

	/// <summary>
	/// A loaded unit that is not a targetable module cannot be targeted inside cargo, neutral
	/// watercraft or airborne aircraft, and capture-locked units never can. Beyond that, trenches,
	/// smoke, dummies, digged holes, engineers, captureables, passive units, internal modules,
	/// trains, neutral watercraft and owner-protected units are excluded.
	/// </summary>
	public bool IsTargetable()
	{
		// This works only if the value of the target should not be included for
        // the moment the target is loaded.
        if ((ownerUnit != null && !IsTargetableModule() &&
                (ownerUnit.IsCargo() ||
		        ownerUnit.IsNeutralWatercraft() ||
		        ownerUnit.IsAirborneAircraft()))
			|| prototype.auxType.HasFlag(AuxiliaryType.CaptureLocked))
		{
			return false;
		}

		return
			prototype.type != UnitType.Trench &&
			prototype.type != UnitType.Smoke &&
			prototype.type != UnitType.Dummy &&
			prototype.auxType != AuxiliaryType.DiggedHole &&
			prototype.subtype != Subtype.Engineer &&
			!IsCaptureable() &&
			!IsPassive() &&
			!IsInternalModule() &&
			!IsTrain() &&
			!IsNeutralWatercraft() &&
			!IsProtectedByOwner();
	}

	internal bool IsStanceChanging()
	{
		return interruption != null && interruption.IsStanceChanging ();
	}

	/// <summary>
	/// Mortars refuse to lie down. Stand, lie and weapon-change commands are otherwise accepted
	/// only by infantry, and every other command is rejected.
	/// </summary>
	internal bool CanAcceptStance(UnitCommandType commandType)
	{
		if (commandType == UnitCommandType.SetLay && prototype.subtype == Subtype.Mortar)
		{
			// Mortars can only stand.
			return false;
		}
		if(commandType == UnitCommandType.SetStand || commandType == UnitCommandType.SetLay || commandType == UnitCommandType.ChangeWeapon)
		{
			return this.GetUnitType() == UnitType.Infantry;
		}

		return false;
	}

	/// <summary>
	/// Computer-controlled units hold position only in defensive behaviour. Units of any other
	/// player always count as holding.
	/// </summary>
	internal bool IsHoldMove()
	{
		if (MonoBehaviourSingleton<GameLogic>.instance.IsComputer (state.player))
		{
			return state.behaviour ==  UnitState.Behaviour.Defensive;
		}
		return true;
	}

	internal static bool CheckTowingOrRescueTowingPotential(ServerUnit tractor, ServerUnit trailer)
	{
		return CheckTowingPotential (tractor, trailer) || CheckRescueTowingPotential (tractor, trailer);
	}

	internal static bool CheckTowingOrRescueTowing(ServerUnit tractor, ServerUnit trailer)
	{
		return CheckTowing (tractor, trailer) || CheckRescueTowing (tractor, trailer);
	}

	/// <summary>
	/// The potential check ignores existing links and alignment. The tractor must tow as head or
	/// cascade, the trailer must not be a head, and both need a driver marked towing-valid.
	/// </summary>
	internal static bool CheckTowingPotential(ServerUnit tractor, ServerUnit trailer)
	{
		return
			(tractor.prototype.towingMode == TowingMode.Head || tractor.prototype.towingMode == TowingMode.Cascade) &&
			trailer.prototype.towingMode != TowingMode.Head &&
			(tractor.currentDriver != null && tractor.currentDriver.towingValid) &&
			(trailer.currentDriver != null && trailer.currentDriver.towingValid);
	}

	/// <summary>
	/// An actual tow needs free link slots on both sides and a trailer that is own or neutral to
	/// the tractor's player. The tractor's towing class must be at least the trailer's, so class 2
	/// can tow class 1 or 2 but not 3. Driver validity is not checked here.
	/// </summary>
	internal static bool CheckTowing(ServerUnit tractor, ServerUnit trailer)
	{
		var alignment = trailer.GetUnitAlignment(tractor.state.player);
		return
			(tractor.prototype.towingMode == TowingMode.Head || tractor.prototype.towingMode == TowingMode.Cascade) &&
			!tractor.HasSlaveUnit() &&
			trailer.prototype.towingMode != TowingMode.Head &&
			!trailer.HasMasterUnit() &&
			tractor.prototype.towingClass >= trailer.prototype.towingClass &&
			(alignment == Unit.UnitAlignment.Own || alignment == Unit.UnitAlignment.Neutral);
	}

	/// <summary>
	/// Queues the event, then links both directions by calling SetTractor on the trailer. Passing
	/// null unlinks any current trailer from both sides and otherwise does nothing more.
	/// </summary>
	internal void SetTrailer(ServerUnit trailer)
	{
		AddEvent(new OnSetTrailerEvent(trailer));
		if (trailer != null)
		{
			state.slaveUnit = trailer;
			trailer.SetTractor(this);
		}
		else if (HasSlaveUnit ())
		{
			state.slaveUnit.SetTractor(null);
			state.slaveUnit = null;
		}
	}

	/// <summary>
	/// Attaching undeploys the unit and detaching redeploys it, though SetDeployed ignores dead or
	/// sinking units. The driver is reset on every call, even a null call with no master.
	/// </summary>
	internal void SetTractor(ServerUnit tractor)
	{
		AddEvent(new OnSetTractorEvent(tractor));
		if (tractor != null)
		{
			state.masterUnit = tractor;
			SetDeployed (false);
		}
		else if (HasMasterUnit())
		{
			SetDeployed (true);
			state.masterUnit = null;
		}

		if(currentDriver != null)
		{
			currentDriver.Reset ();
		}
	}

	void SetDeployed (bool deployed)
	{
		if (isDead || IsSinking ())
		{
			return;
		}

		state.deployed = deployed;
	}

	/// <summary>
	/// Replaces any earlier callback, and leaving the argument out clears it.
	/// </summary>
	public void SetUnloadCountdown (float time, Action<ServerUnit> finishCallback = null)
	{
		state.UnloadUnitsCountdown = time;
		unloadCountdownFinishedCallback = finishCallback;
	}

	/// <summary>
	/// Feeds index, position, yaw and hp into the CRC in a fixed order. Changing the order or the
	/// fields changes every checksum.
	/// </summary>
	internal void AddToChecksum(CrcCalculator crc)
	{
		crc.Write(unitIdx);
		crc.Write(ServerPosition.x);
		crc.Write(ServerPosition.y);
		crc.Write(ServerPosition.z);
		crc.Write(ServerYaw.degrees);
		crc.Write(state.hp);
	}

	/// <summary>
	/// G9 formatting writes enough significant digits to round-trip a float, so logged values can
	/// be compared exactly. The driver's own log follows.
	/// </summary>
	internal void ConsistencyLog(System.IO.TextWriter tw)
	{
		tw.WriteLine ("Unit " + unitIdx + " pos " + ServerPosition.ToString ("G9")
			+ " rot " + ServerYaw.degrees.ToString ("G9")
			+ " hp " + state.hp.ToString("G9")
			+ " " + prototype.prototypeName
			+ " " + state.currentCommandType);
		if (currentDriver != null)
		{
			currentDriver.ConsistencyLog (tw);
		}
	}

	/// <summary>
	/// This and the other range getters return 0 when no primary gunner is set.
	/// </summary>
	public float GetMaxRange()
	{
		if (primaryGunner == null)
		{
			return 0;
		}
		else
		{
			return primaryGunner.GetMaxRange ();
		}
	}

	/// <summary>
	/// Fighting range is a fraction of max range: half for medkits, 0.8 for the support and
	/// engineering gunner types, and 0.9 otherwise. A max range of 50 therefore gives 25, 40 or 45.
	/// </summary>
	public float GetFightingRange()
	{
		if (primaryGunner == null)
		{
			return 0;
		}

		if (primaryGunner.weaponInfo.gunnerType == GunnerType.Medkit)
		{
			return primaryGunner.GetMaxRange() * 0.5f;
		}
		else if (primaryGunner.weaponInfo.gunnerType == GunnerType.AmmoSupplyManager ||
			primaryGunner.weaponInfo.gunnerType == GunnerType.FuelSupplyManager ||
			primaryGunner.weaponInfo.gunnerType == GunnerType.RepairManager ||
			primaryGunner.weaponInfo.gunnerType == GunnerType.AmmoSelfSupply ||
			primaryGunner.weaponInfo.gunnerType == GunnerType.Demolisher ||
			primaryGunner.weaponInfo.gunnerType == GunnerType.MedicineHealManager ||
            primaryGunner.weaponInfo.gunnerType == GunnerType.ReinforceManager
            )
		{
			// Engineers should get closer to the target before starting the interraction.
			return primaryGunner.GetMaxRange() * 0.8f;
		}
		else
		{
			return primaryGunner.GetMaxRange() * 0.9f;
		}
	}

	public float GetMinRange()
	{
		if (primaryGunner == null)
		{
			return 0;
		}
		else
		{
			return primaryGunner.GetMinRange ();
		}
	}

	/// <summary>
	/// The minimum fighting range sits 10% of the way from min to max range, so min 10 and max 110
	/// give 20.
	/// </summary>
	public float GetMinFightingRange()
	{
		if (primaryGunner == null)
		{
			return 0;
		}
		else
		{
			return primaryGunner.GetMinRange () + (primaryGunner.GetMaxRange () - primaryGunner.GetMinRange ()) * 0.1f;
		}
	}

	/// <summary>
	/// Both approach ranges are capped by sight: 60% for the minimum and 85% for fighting, so sight
	/// 100 caps them at 60 and 85. With no primary gunner the result is 0.
	/// </summary>
	public float GetApproachMinRange()
	{
		return Mathf.Min(primaryGunner == null ? 0 : primaryGunner.GetApproachMinRange(), GetSightRange() * 0.6f);
	}

	public float GetApproachFightingRange()
	{
		return Mathf.Min(primaryGunner == null ? 0 : primaryGunner.GetApproachFightingRange(), GetSightRange() * 0.85f);
	}

	public float GetTargetingRange()
	{
		if (primaryGunner == null)
		{
			return 0;
		}
		else
		{
			return primaryGunner.GetTargetingRange ();
		}
	}

	/// <summary>
	/// Checks whether we can instantly change from the given gunner to the current primary gunner or vice versa.
	/// </summary>
	/// <param name="g">Gunner.</param>
	private bool IsInstantWeaponChange(Gunner g)
	{
        // Not shot animation
        if (GetUnitType () == UnitType.Infantry && 
			g.weaponInfo.gunnerType != GunnerType.Grenade &&
           	primaryGunner.weaponInfo.gunnerType != GunnerType.Grenade &&
			g.weaponInfo.gunnerType != GunnerType.Medkit &&
			primaryGunner.weaponInfo.gunnerType != GunnerType.Medkit &&
			g.weaponInfo.gunnerType != GunnerType.MineKit &&
			primaryGunner.weaponInfo.gunnerType != GunnerType.MineKit &&
			g.weaponInfo.gunnerType != GunnerType.MineDetector &&
			primaryGunner.weaponInfo.gunnerType != GunnerType.MineDetector &&
			g.weaponInfo.gunnerType != GunnerType.AmmoSelfSupply &&
			primaryGunner.weaponInfo.gunnerType != GunnerType.AmmoSelfSupply &&
			g.weaponInfo.gunnerType != GunnerType.TNTKit &&
			primaryGunner.weaponInfo.gunnerType != GunnerType.TNTKit &&
			g.weaponInfo.gunnerType != GunnerType.SatchelCharge &&
			primaryGunner.weaponInfo.gunnerType != GunnerType.SatchelCharge &&
			g.weaponInfo.gunnerType != GunnerType.BanzaiCharge &&
			primaryGunner.weaponInfo.gunnerType != GunnerType.BanzaiCharge &&
			g.weaponInfo.gunnerType != GunnerType.HeavyGun &&
			primaryGunner.weaponInfo.gunnerType != GunnerType.HeavyGun)
		{
			// Returns false only for infantry where neither gunner is one of the listed special
			// types. Any other unit type, or either gunner having a listed type, returns true. For
			// infantry the primary gunner's weapon info may be read, so it must be set.
			return false;
		}
		else
		{
			return true;
		}
	}
}
