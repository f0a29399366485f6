/*
 * Rebuilds the command pie panel from the local player's current selection each time it is called.
 * It first hides and un-sticks every button. With nothing selected, it shows the air support and
 * artillery buttons and stops. Otherwise it scans the controllable units, sums their resources and
 * sets flags for the abilities and current commands it finds, then works through a series of
 * if/else chains that each show at most one button. The selection counters and `foundRepair` are
 * class fields shared with the rest of the partial class, and `ApplyNewStates` is called at the
 * end of either path to push the prepared visible and stuck flags to the buttons.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class InGameUI : MetaGameSingleton<InGameUI>
{
	/// <summary>
	/// Works in three phases: reset all button flags, collect a picture of the selection, then show
	/// and stick buttons from that picture. `ShowButton` and `StuckButton` only mark buttons, and
	/// nothing takes effect until `ApplyNewStates` runs.
	/// </summary>
	private void UpdatePiePanelButtons()
	{

		// These counters are fields, so they keep their values after the call. Zeroing them here
		// keeps counts from building up across calls.
		selectedUnitCount = 0;
		selectedNotSufferingInfantryCount = 0;
		selectedInfantryUnitCount = 0;
		selectedNotSufferingInfantryCount = 0;
		selectedVehicleCount = 0;
		selectedArmorCount = 0;
		selectedWatercraftCount = 0;
		selectedAmphibianCount = 0;

        // Every button starts hidden and unstuck, so any button that no later branch shows stays
        // hidden.
        foreach (CommandButton button in buttons)
        {
            button.visible = false;
            button.stuck = false;
        }

        // The stuck array is cleared with the buttons so that `StuckButton` calls from an earlier
        // call don't carry over.
        for (int i = 0, n = buttonsStucked.Length; i < n; i++)
        {
            buttonsStucked[i] = false;
        }

        Player player = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer();
        // The support branch needs both an empty selection and a local player. With an empty
        // selection but no player, control falls through to the unit scan.
        if (MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits.Count == 0 && player)
        {
            // The cooldown is given as a fraction of the full time. For example, 5 seconds
            // remaining of 20 gives 0.25.
            float cooldownNormalized = player.airSupportCooldownCurrentTime / player.airSupportCooldownFullTime;
            // When the current weather disables air support, every aircraft button gets 1, a full
            // cooldown. The artillery buttons below still use the raw fraction.
            float normalized = MonoBehaviourSingletonEditMode<WeatherControl>.Instance.currentWeatherSetup.airSupportDisabled ? 1f : cooldownNormalized;
            if (player.IsAircraftAvaliable(AircraftType.Fighter))
            {
                this.ShowButton(CommandButtonType.FighterButton, null, 0, 0, player.GetAirSupportPrice(AircraftType.Fighter), normalized, player.GetAvaliableAircraft(AircraftType.Fighter));
            }
            if (player.IsAircraftAvaliable(AircraftType.TacBomber))
            {
                this.ShowButton(CommandButtonType.TacBomberButton, null, 0, 0, player.GetAirSupportPrice(AircraftType.TacBomber), normalized, player.GetAvaliableAircraft(AircraftType.TacBomber));
            }
            if (player.IsAircraftAvaliable(AircraftType.Recon))
            {
                this.ShowButton(CommandButtonType.ReconButton, null, 0, 0, player.GetAirSupportPrice(AircraftType.Recon), normalized, player.GetAvaliableAircraft(AircraftType.Recon));
            }
            if (player.IsAircraftAvaliable(AircraftType.HeavyBomber))
            {
                this.ShowButton(CommandButtonType.HeavyBomberButton, null, 0, 0, player.GetAirSupportPrice(AircraftType.HeavyBomber), normalized, player.GetAvaliableAircraft(AircraftType.HeavyBomber));
            }
            if (player.IsAircraftAvaliable(AircraftType.ParatrooperPlane))
            {
                // Only the paratrooper button passes a non-zero fourth argument, the squad size.
                // The other aircraft pass 0 there.
                this.ShowButton(CommandButtonType.ParatrooperPlaneButton, null, 0, player.GetParatrooperSquadSize(), player.GetAirSupportPrice(AircraftType.ParatrooperPlane), normalized, player.GetAvaliableAircraft(AircraftType.ParatrooperPlane));
            }
            if (player.IsArtilleryStrikeAvaliable())
            {
                // Artillery passes -1 where the aircraft pass their air support price.
                this.ShowButton(CommandButtonType.ArtilleryButton, null, 0, 0, -1, cooldownNormalized, player.GetAvaliableArtilleryStrike());
            }
            if (player.IsArtilleryBarrageAvaliable())
            {
                this.ShowButton(CommandButtonType.ArtilleryBarrageButton, null, 0, 0, -1, cooldownNormalized, player.GetAvaliableArtilleryBarrage());
            }
            // The state is applied before the early return, so the unit scan below never runs
            // while nothing is selected.
            ApplyNewStates();

			return;
		}
		
		// These locals gather flags, counts and best progress values over the whole loop. The
		// button choice after the loop is made from them only.
		bool foundTowableUnit = false;
		bool foundNonWatercraft = false;

		bool foundOffensiveOption = false;
		bool foundDefensiveOption = false;
		bool foundStandOption = false;
		bool foundLayOption = false;
		bool foundUnloadToPointOption = false;
        bool foundUnloadOption = false;
        bool foundLoadOption = false;
		bool foundFortification = false;
		// Flak, torpedo and carrier deploy progress and firing state come from one chosen weapon
		// or gunner, not from a sum over units.
		float flakBarrageReloadProgress = 0f;
		bool flakBarrageActive = false;
		int grenadeCount = 0;
		int navalFighterCount = 0;
		int navalBomberCount = 0;
		int navalTorpedoBomberCount = 0;
		float navalDeployProgress = 0f;
		bool navalDeployFiring = false;
		int torpedoCount = 0;
		float launchTorpedoProgress = 0f;
		bool launchTorpedoFiring = false;
		// Naval HMG and Torp launcher states
		ClientWeapon flakWeapon = null;
		ClientWeapon torpWeapon = null;
		int satchelChargeCount = 0;
		int shovelCount = 0;
		HeavyGunType heavyGunType = HeavyGunType.None;
		int panzerfaustCount = 0;
		int grenadeATCount = 0;
		int apcrCount = 0;
		int improvedHECount = 0;
		int improvedFirepower2Count = 0;
		int reinforceCount = 0;
		bool foundMedkitUsage = false;
		bool foundMedkit = false;
		bool foundSufferingMedkit = false;
		bool foundMedicineHealManager = false;
		// `foundRepair` is a field, not a local, so its value remains readable after this method
		// returns.
		foundRepair = false;
		bool foundTNTAbility = false;
		bool foundRepairkit = false;
		bool foundDemolisher = false;
		int tntCount = 0;
		int mineCount = 0;
		int seaMineCount = 0;
		// The mine and banzai cooldowns start at `float.MaxValue` so the first real ratio always
		// replaces them. The lowest ratio found wins.
		float bestMineCooldown = float.MaxValue;
		bool foundAmmoManager = false;
		bool foundFuelManager = false;
		bool foundGroundSupportManager = false;
		bool foundBanzaiCharge = false;
		float bestBanzaiCooldown = float.MaxValue;
		bool foundSupplyTransfer = false;
		bool foundEmergencySuppliesManager = false;
		bool foundHatchOpen = false;
		bool foundHatchCloseUnit = false;
		bool foundOccupiedBuilding = false;
		bool foundUnloadToPointWater = false;
		bool foundTowUnit = false;
		bool foundRequestTowUnit = false;
		bool foundStuckRescueTowables = false;
		bool foundTowRequestUnit = false;
		bool foundStuckTowables = false;
		bool foundOptions = false;
		int smokeGrenadeCount = 0;
		int smokeGrenadeSoldierCount = 0;
		bool foundRamUnit = false;
		bool foundManualFlakBarrage = false;
		bool foundUndeployHeavyGunOption = false;
		bool foundDeployHeavyGunCancel = false;
		bool foundVehicle = false;
		// The subtype filter comes from the info panel's selected group index. `Subtype.None`
		// means no filter. The filter is applied only after the counters and the medkit and tow
		// flags, so those still cover every selected unit.
		Subtype currentSubTypeFilter = GameParams.UIParams.groupSelectionOrder[MonoBehaviourSingleton<InfoPanelUI>.instance.selectedSubTypeIndex];

		foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.controllableClientUnits)
		{
			// Only units owned by the local player, and not aligned as enemies, are considered.
			if (unit.state.player != MonoBehaviourSingleton<GameLogic>.instance.localPlayer)
			{
				continue;
			}

			Unit.UnitAlignment unitAlignment = unit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer);

			if (unitAlignment == Unit.UnitAlignment.Enemy)
			{
				continue;
			}

			// A unit inside a selected building or a selected dug hole counts as selected even
			// when it isn't selected itself. A mortar counts this way only when its building is a
			// trench.
			bool isInMyBuilding = unit.IsInBuilding() && unit.ownerUnit.isSelected && (unit.prototype.subtype != Subtype.Mortar || unit.ownerUnit.prototype.type == UnitType.Trench);
			bool isMyDiggedHole = unit.IsInDiggedHole() && unit.ownerUnit.isSelected;
			// Find naval HMG and Torp launcher states
			if (unit.IsWarshipModule() && unit.ownerUnit.isSelected && unit.GetWeapon(WeaponType.ManualFlak) != null)
            {
				foundManualFlakBarrage = true;
				ClientWeapon flak = unit.GetWeapon(WeaponType.ManualFlak);
				if (flak != null)
                {
					// A later flak weapon replaces the current pick only if both its shot progress
					// and its reload progress are higher. Otherwise the first one found stays. Its
					// progress is the reload progress while reloading, otherwise the owner's busy
					// progress.
					if (flakWeapon == null || (flakWeapon.state.shotProgress < flak.state.shotProgress && flakWeapon.state.reloadProgress < flak.state.reloadProgress))
                    {
						flakWeapon = flak;
						flakBarrageReloadProgress = flakWeapon.state.isReloading ? flakWeapon.state.reloadProgress : flakWeapon.unit.ownerUnit.state.busyProgress;
						flakBarrageActive = flakWeapon.unit.ownerUnit.state.isBusy;
                    }
                }
            }
			if (unit.IsWarshipModule() && unit.ownerUnit.isSelected)
            {
				ClientWeapon torp = unit.GetPrimaryWeapon();
				// A module counts as a torpedo launcher only when the first projectile of its
				// primary weapon uses torpedo ammo. The pick rule matches the flak rule above.
				if (torp != null && torp.weaponInfo.projectiles[0].ammo == AmmoType.Torpedo)
				{
					if (torpWeapon == null || (torpWeapon.state.shotProgress < torp.state.shotProgress && torpWeapon.state.reloadProgress < torp.state.reloadProgress))
                    {
						torpWeapon = torp;
						launchTorpedoProgress = torpWeapon.state.isReloading ? torpWeapon.state.reloadProgress : torpWeapon.state.shotProgress;
						launchTorpedoFiring = torpWeapon.state.isFiring;
                    }
                }
			}
			// Each selected unit with a naval deployer overwrites these values, so the last such
			// unit in the loop decides the deploy button's progress and firing state.
			if (unit.isSelected && unit.GetWeapon(GunnerType.NavalDeployer) != null)
            {
				UnitState.GunnerState deployGunner = unit.state.gunners[unit.state.primaryGunnerIndex];
				navalDeployProgress = deployGunner.isReloading ? deployGunner.reloadProgress : deployGunner.shotProgress;
				navalDeployFiring = deployGunner.isFiring;

			}

			// Past this point, a unit must be selected (or inside a selected building or dug
			// hole), alive, and not owned by another unit unless it is one of those occupants.
			if (!unit.isSelected && !isInMyBuilding && !isMyDiggedHole)
			{
				continue;
			}

			if (unit.isDead)
			{
				continue;
			}

			if (unit.HasOwner() && !isInMyBuilding && !isMyDiggedHole)
			{
				continue;
			}

			// Aircraft and mines are counted here but contribute nothing else, because of the
			// checks that follow.
			selectedUnitCount++;

			if (unit.prototype.type == UnitType.Infantry)
			{
				selectedInfantryUnitCount++;

				if (!unit.state.isSuffering && !isInMyBuilding)
				{
					selectedNotSufferingInfantryCount++;
				}
			}
			else if (unit.prototype.type == UnitType.Vehicle)
			{
				selectedVehicleCount++;
			}
			else if (unit.prototype.type == UnitType.Armor)
			{
				selectedArmorCount++;
			}

			if (Utils.HasAnyFlag(unit.prototype.auxType, AuxiliaryType.Watercraft))
			{
				selectedWatercraftCount++;
			}

			if (Utils.HasFlag(unit.prototype.auxType, AuxiliaryType.Amphibious))
			{
				selectedAmphibianCount++;
			}

			if (unit.prototype.type == UnitType.Aircraft)
			{
				continue;
			}

			if (unit.prototype.type == UnitType.Mine)
			{
				continue;
			}

			if (unit.prototype.type == UnitType.TNT)
			{
				// TNT units only enable the detonate option and skip the rest of the scan.
				foundTNTAbility = true;
				continue;
			}

			// Despite its name, `foundVehicle` is set by any selected unit that is not an
			// aircraft, mine or TNT, infantry included.
			foundVehicle = true;

			if (unit.prototype.watercraftType == WatercraftType.None)
			{
				foundNonWatercraft = true;
			}

			// Towing is checked before the master-unit skip, so units slaved to a master still
			// affect the tow buttons.
			CheckRescueTowingOptions(unit, ref foundTowUnit, ref foundRequestTowUnit, ref foundStuckRescueTowables);
			CheckTowingOptions(unit, foundStuckRescueTowables, ref foundTowableUnit, ref foundTowRequestUnit, ref foundStuckTowables);

			if (unit.HasMasterUnit())
			{
				continue;
			}

			foundOptions = true;

			// Suffering units, units in a selected building and dug holes set neither flag. The
			// offensive and defensive buttons at the end depend on these flags.
			if (unit.state.behaviour == UnitState.Behaviour.Offensive && !isInMyBuilding && !unit.state.isSuffering && unit.prototype.auxType != AuxiliaryType.DiggedHole)
			{
				foundOffensiveOption = true;
			}
			else if (unit.state.behaviour == UnitState.Behaviour.Defensive && !isInMyBuilding && !unit.state.isSuffering && unit.prototype.auxType != AuxiliaryType.DiggedHole)
			{
				foundDefensiveOption = true;
			}

			if (unit.state.resources.emergencySupplies)
			{
				foundEmergencySuppliesManager = true;
			}

			// The medkit flags are set before the suffering skip just below, so a suffering unit
			// can still enable the medkit button.
			if (unit.state.resources.medkit && !isInMyBuilding && !isMyDiggedHole)
			{
				foundMedkit = true;
				if (unit.state.isSuffering)
				{
					foundSufferingMedkit = true;
				}
			}

			// Suffering units, and units outside the chosen subtype filter, add nothing beyond
			// this point: no abilities, no resource sums and no stuck command buttons.
			if (unit.state.isSuffering)
			{
				continue;
			}

			if (currentSubTypeFilter != Subtype.None && currentSubTypeFilter != unit.prototype.subtype)
			{
				continue;
			}

			if (unit.CanHaveFortification())
			{
				foundFortification = true;
			}

			// A unit that is already fortified both enables the fortify button and marks it as
			// held.
			if (unit.state.isFortified || unit.state.isFortifiedBunker)
            {
				foundFortification = true;
				StuckButton(CommandButtonType.FortifiedButton);
			}

			if (unit.IsWarship())
			{
				seaMineCount += unit.state.resources.mine;
				ClientWeapon mineDeployer = unit.GetWeapon(GunnerType.MineKit);
                if (mineDeployer != null && mineDeployer.weaponInfo.reloadTime > 0)
				{
					// The mine cooldown ratio is next shot time divided by reload time. For
					// example, 3 over 12 gives 0.25. The `reloadTime > 0` check keeps this from
					// dividing by zero.
					float cooldown = mineDeployer.state.nextShotTime / mineDeployer.weaponInfo.reloadTime;
					if (cooldown < bestMineCooldown)
					{
						bestMineCooldown = cooldown;
					}
				}

				if (!Utils.HasFlag(unit.prototype.watercraftType, WatercraftType.AircraftCarrier))
				{
					// The focus target button is shown for every warship except aircraft carriers.
					this.ShowButton(CommandButtonType.FocusTargetButton, 0f);
				}
			}

			// The stuck buttons below mark the command a unit is currently carrying out. This
			// happens only for units with a primary weapon.
			if (unit.GetPrimaryWeapon() != null)
			{
				if (unit.IsAmmoLoading())
				{
					StuckButton(CommandButtonType.AmmoResupplyButton);
				}
				
				if (unit.IsFuelLoading())
				{
					StuckButton(CommandButtonType.FuelResupplyButton);
				}

				if (unit.state.currentCommandType == UnitCommandType.DeployBridge)
				{
					StuckButton(CommandButtonType.BridgeDeployButton);
				}
				else if (unit.IsRepairing())
				{
					StuckButton(CommandButtonType.RepairButton);
				}
				else if (unit.IsReinforcing())
				{
					StuckButton(CommandButtonType.ReinforceButton);
				}

				if (UnitCommand.IsAttacking(unit.state.currentCommandType))
				{
					// APCR and improved HE are checked on their own, so either can be stuck
					// alongside the button chosen in the chain below.
					if (unit.state.isCurrentCommandAPCRAttack)
					{
						StuckButton(CommandButtonType.AttackWithAPCRButton);
					}
					
					if (unit.state.isCurrentCommandImprovedHEAttack)
					{
						StuckButton(CommandButtonType.AttackWithImprovedHEButton);
					}

					if (unit.state.isCurrentCommandImprovedFirePower2Attack)
                    {
						StuckButton(CommandButtonType.AttackWithFirepower2Button);
					}
					else if (unit.state.currentCommandType == UnitCommandType.AttackGround)
					{
						StuckButton(CommandButtonType.AttackGroundButton);
					}
					else if (unit.state.currentCommandType == UnitCommandType.AttackUnitWithGrenade || unit.state.currentCommandType == UnitCommandType.AttackGroundWithGrenade)
					{
						// Both grenade buttons are stuck because which one is shown is decided
						// later by the alternative grenade projectile setting.
						StuckButton(CommandButtonType.GrenadeButton);
						StuckButton(CommandButtonType.FragGrenadesButton);
					}
					else if (unit.state.currentCommandType == UnitCommandType.DeployFighter)
					{
						StuckButton(CommandButtonType.DeployFighterButton);
					}
					else if (unit.state.currentCommandType == UnitCommandType.DeployBomber)
					{
						StuckButton(CommandButtonType.DeployBomberButton);
					}
					else if (unit.state.currentCommandType == UnitCommandType.DeployTorpedoBomber)
					{
						StuckButton(CommandButtonType.DeployTorpedoBomberButton);
					}
					else if (unit.state.currentCommandType == UnitCommandType.AttackUnitWithSatchelCharge || unit.state.currentCommandType == UnitCommandType.AttackGroundWithSatchelCharge)
					{
						StuckButton(CommandButtonType.SatchelChargeButton);
					}
					else if (unit.state.currentCommandType == UnitCommandType.AttackUnitWithPanzersfaust || unit.state.currentCommandType == UnitCommandType.AttackGroundWithPanzerfaust)
					{
						StuckButton(CommandButtonType.PanzerfaustButton);
					}
					else if (unit.state.currentCommandType == UnitCommandType.AttackUnitWithGrenadeAT || unit.state.currentCommandType == UnitCommandType.AttackGroundWithGrenadeAT)
					{
						StuckButton(CommandButtonType.GrenadeATButton);
					}
					else if (unit.state.currentCommandType == UnitCommandType.DigIn)
					{
						StuckButton(CommandButtonType.DigInButton);
					}
					else if (unit.state.currentCommandType == UnitCommandType.Scatter)
					{
						StuckButton(CommandButtonType.ScatterButton);
					}
					else if (unit.state.currentCommandType == UnitCommandType.DeployHeavyGun)
					{
						StuckButton(CommandButtonType.DeployHeavyGunButton);
					}
					else if (unit.state.currentCommandType == UnitCommandType.UndeployHeavyGun)
					{
						StuckButton(CommandButtonType.UndeployHeavyGunButton);
					}
					else if (unit.state.currentCommandType == UnitCommandType.LayTNT)
					{
						StuckButton(CommandButtonType.LayTNTButton);
					}
					else if (unit.state.currentCommandType == UnitCommandType.LayMine)
					{
						// All three mine buttons are stuck because the one shown depends on
						// whether the unit is a warship and on the alternative projectile setting.
						StuckButton(CommandButtonType.LayMineButton);
						StuckButton(CommandButtonType.LayMine2Button);
						StuckButton(CommandButtonType.SeaMineButton);
					}
					else if (unit.state.currentCommandType == UnitCommandType.ReinforceUnit)
					{
						StuckButton(CommandButtonType.ReinforceButton);
					}
					else
					{
						StuckButton(CommandButtonType.AttackButton);
					}
				}
				else if (unit.state.currentCommandType == UnitCommandType.Heal)
				{
					StuckButton(CommandButtonType.HealingButton);
				}
				else if (unit.state.currentCommandType == UnitCommandType.MedicineHeal)
             	{
					StuckButton(CommandButtonType.MedicineHealButton);
             	}
				else if (unit.state.currentCommandType == UnitCommandType.Demolish)
				{
					StuckButton(CommandButtonType.DemolishButton);
				}
				else if (unit.state.currentCommandType == UnitCommandType.TransferSupply)
				{
					StuckButton(CommandButtonType.TransferSupplyButton);
				}
				else if (unit.state.currentCommandType == UnitCommandType.DisarmMine)
				{
					StuckButton(CommandButtonType.DisarmMineButton);
				}

				// Warships are excluded from ground support even when they have a ground attack
				// gunner.
				if (unit.HasGroundAttackGunner(true) && !unit.IsWarship())
				{
					foundGroundSupportManager = true;
				}

				// Like the medkit resource, medkit gunners in a selected building or dug hole are
				// ignored.
				if (unit.HasGunner(GunnerType.Medkit) && !isInMyBuilding && !isMyDiggedHole)
				{
					foundMedkitUsage = true;
				}

				if (unit.HasGunner(GunnerType.MedicineHealManager))
				{
					foundMedicineHealManager = true;
				}

				if (unit.HasGunner(GunnerType.AmmoSupplyManager))
				{
					foundAmmoManager = true;
				}

				if (unit.HasGunner(GunnerType.FuelSupplyManager))
				{
					foundFuelManager = true;
				}

				if (unit.HasGunner(GunnerType.SupplyTransfer))
				{
					foundSupplyTransfer = true;
				}

				if (unit.state.resources.repairkit && !isInMyBuilding && !isMyDiggedHole)
				{
					foundRepairkit = true;
				}
				
				if (unit.HasGunner(GunnerType.RepairManager))
				{
					foundRepair = true;
				}
				
				if (unit.HasGunner(GunnerType.Demolisher))
				{
					foundDemolisher = true;
				}

				if (unit.HasGunner(GunnerType.TNTKit))
				{
					tntCount += unit.state.resources.tnt;
				}

				// Warship mine kits are left out here because their mines are counted as sea mines
				// above.
				if (unit.HasGunner(GunnerType.MineKit) && !unit.IsWarship() && !isInMyBuilding && !isMyDiggedHole)
				{
					mineCount += unit.state.resources.mine;
				}

				if (unit.HasGunner(GunnerType.SmokeGrenadeLauncher))
				{
					smokeGrenadeCount += unit.state.resources.smokeGrenade;
				}
			}

			// The back move button is shown right away for any warship that can move, independent
			// of the chains after the loop.
			if (unit.CanMove() && unit.IsWarship())
			{
				this.ShowButton(CommandButtonType.BackMoveButton, 0f);
			}

			// Load, stand and lie apply to infantry only, and not to mortars or units in a
			// selected building or dug hole.
			if (unit.prototype.type == UnitType.Infantry && !isInMyBuilding && unit.prototype.subtype != Subtype.Mortar && !isMyDiggedHole)
			{
				foundLoadOption = true;

				if (unit.state.baseStance == UnitState.Stance.Standing && !unit.state.isSuffering)
				{
					foundStandOption = true;
				}
				else if (unit.state.baseStance == UnitState.Stance.Lying && !unit.state.isSuffering)
				{
					foundLayOption = true;
				}
			}

			if (unit.prototype.auxType == AuxiliaryType.DeployedHeavyGun)
			{
				foundUndeployHeavyGunOption = true;
			}

			// This reads the command currently armed in `GameInput`, not a property of the unit.
			if (MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.DeployHeavyGun)
			{
				foundDeployHeavyGunCancel = true;
			}

			// A unit counts as loaded when it has stored crew, or when it is a carrier whose cargo
			// manager holds units.
			if (unit.state.storedCrewMember > 0 || (unit.IsCarrier() && unit.serverUnit.cargoManager.units.Count > 0))
			{
				if (unit.IsBuilding())
				{
					foundOccupiedBuilding = true;
				}
				else
				{
					// Deep water is checked at the unit's load position, and only for amphibious
					// units. Unloading is not offered there.
					bool isInDeepWater = unit.IsAmphibious() && MonoBehaviourSingletonEditMode<TerrainManager>.Instance.IsDeepWater(unit.serverUnit.GetLoadPosition(), true);

					if (!MonoBehaviourSingleton<TutorialSystemUI>.instance.IsUnloadDisabled() && !isInDeepWater && !unit.IsWatercraft())
                    {
						foundUnloadOption = true;
                    }

					if (unit.IsGroundVehicle() && !unit.IsWarship())
					{
						// Passengers beyond the crew are needed before unloading to a point. For
						// example, a crew of 2 with 5 stored allows it, while 2 stored does not,
						// unless there is cargo.
						if (unit.state.storedCrewMember > unit.GetCrewNumber() || (unit.serverUnit.cargoManager.units.Count > 0))
						{
							if (!MonoBehaviourSingleton<TutorialSystemUI>.instance.IsUnloadDisabled())
                            {
								if (!isInDeepWater && !unit.IsWatercraft())
                                {
									foundUnloadToPointOption = true;
                                }
								if (unit.IsWatercraft())
								{
									foundUnloadToPointWater = true;
								}
							}
						}

						// The cast needs the feedback of every ground vehicle that is not a
						// warship to be a `VehicleFeedback`. Any other type throws here.
						VehicleFeedback vehicleFeedback = (VehicleFeedback)unit.feedback;

						if (vehicleFeedback.hatch)
						{
							// Hatch control needs the hatch skill for this subtype, or the
							// hardcore skill tutorial. Open is offered only when the full crew is
							// aboard, and close is offered when the hatch is already open.
							if ((MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(MonoBehaviourSingleton<GameLogic>.instance.localPlayer, SkillType.UseHatch, unit.prototype.subtype) == true) || MonoBehaviourSingleton<TutorialSystemUI>.instance.currentTutorial == TutorialType.TipSkillHardcore)
							{
								if (unit.state.hatchOpened)
								{
									foundHatchCloseUnit = true;
								}
								else if (unit.state.storedCrewMember >= unit.GetCrewNumber())
								{
									foundHatchOpen = true;
								}
							}
						}
					}

					if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(MonoBehaviourSingleton<GameLogic>.instance.localPlayer, SkillType.RAM, unit.prototype.subtype))
					{
						foundRamUnit = true;
					}
				}
			}

			if (!isInMyBuilding && MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(MonoBehaviourSingleton<GameLogic>.instance.localPlayer, SkillType.BanzaiCharge, unit.prototype.subtype))
			{
				ClientWeapon banzaiCharge = unit.GetWeapon(GunnerType.BanzaiCharge);
				if (banzaiCharge != null && banzaiCharge.weaponInfo.reloadTime > 0)
				{
					foundBanzaiCharge = true;
					// The banzai cooldown is the same next-shot over reload ratio as the mines,
					// and the lowest ratio found is kept.
					float banzaiCooldown = banzaiCharge.state.nextShotTime / banzaiCharge.weaponInfo.reloadTime;
					if (banzaiCooldown < bestBanzaiCooldown)
					{
						bestBanzaiCooldown = banzaiCooldown;
					}
				}
			}

			grenadeCount += unit.state.resources.grenade;
			navalFighterCount += unit.state.resources.navalFighter;
			navalBomberCount += unit.state.resources.navalBomber;
			navalTorpedoBomberCount += unit.state.resources.navalTorpedoBomber;
			// Torpedoes count only for units whose launcher is working, and shovels are not
			// counted for dug holes.
			if (unit.HasWorkingTorpedoLauncher()) torpedoCount += unit.state.resources.ammoTorpedo;
			satchelChargeCount += unit.state.resources.satchelCharge;
			shovelCount += isMyDiggedHole ? 0 : unit.state.resources.shovel;

			// The first unit with a heavy gun type other than None sets it, and later units don't
			// change it.
			if (heavyGunType == HeavyGunType.None)
			{
				heavyGunType = unit.state.resources.heavyGun;
			}

			panzerfaustCount += unit.state.resources.panzerfaust;
			grenadeATCount += unit.state.resources.grenadeAT;
			apcrCount += unit.state.resources.apcrAmmo;
			improvedHECount += unit.state.resources.improvedHEAmmo;
			improvedFirepower2Count += unit.state.resources.improvedFirePower2Ammo;
			// Reinforcements count only for units that have a reinforce manager gunner.
			reinforceCount += unit.HasGunner(GunnerType.ReinforceManager) ? unit.state.resources.reinforce : 0;

			// Smoke grenades held by infantry are counted again separately, so the soldier smoke
			// button can be shown when no launcher smoke is present.
			if (unit.state.resources.smokeGrenade > 0 && unit.prototype.type == UnitType.Infantry)
            {
				smokeGrenadeSoldierCount += unit.state.resources.smokeGrenade;
            }
		}

		// `&&` binds tighter than `||`. The buttons below are built when a unit passed the
		// master-unit check, or when any TNT or tow flag is set.
		if (foundVehicle && foundOptions || (foundTNTAbility || foundTowRequestUnit || foundRequestTowUnit || foundTowUnit))
		{
			bool alternativeProjectileEnabled = GameLogic.IsAlternativeProjectileSystemEnabled();

			bool alternativeProjectileForGrenadeEnabled = GameLogic.IsAlternativeProjectileSystemForGrenadeEnabled();

			// From here on, each if/else chain shows at most one button, and its order sets the
			// priority. Here ground support outranks sea mines.
			if (foundGroundSupportManager)
			{
				ShowButton(CommandButtonType.AttackGroundButton, 0f);
			}
			else if (seaMineCount > 0)
			{
				ShowButton(CommandButtonType.SeaMineButton, seaMineCount, bestMineCooldown);
			}

			// Banzai charge outranks every other option in this chain, down to the torpedo
			// launcher at the end.
			if (foundBanzaiCharge)
			{
				this.ShowButton(CommandButtonType.BanzaiChargeButton, bestBanzaiCooldown);
			}
			else if (panzerfaustCount > 0)
			{
				this.ShowButton(CommandButtonType.PanzerfaustButton, panzerfaustCount, 0f);
			}
			else if (grenadeATCount > 0)
			{
				this.ShowButton(CommandButtonType.GrenadeATButton, grenadeATCount, 0f);
			}
			else if (tntCount > 0)
			{
				this.ShowButton(CommandButtonType.LayTNTButton, tntCount, 0f);
			}
			else if (mineCount > 0)
			{
				this.ShowButton(alternativeProjectileEnabled ? CommandButtonType.LayMine2Button : CommandButtonType.LayMineButton, mineCount, 0f);
			}
			else if (foundDemolisher)
			{
				this.ShowButton(CommandButtonType.DemolishButton, 0f);
			}
			else if (foundRamUnit)
			{
				this.ShowButton(CommandButtonType.RAMButton, 0f);
			}
			else if (foundTowUnit)
			{
				this.ShowButton(CommandButtonType.RescueTowButton, 0f);
				if (foundStuckRescueTowables)
				{
					StuckButton(CommandButtonType.RescueTowButton);
				}
			}
			else if (foundTowableUnit)
            {
				this.ShowButton(CommandButtonType.TowButton, 0f);
				if (foundStuckTowables)
                {
					StuckButton(CommandButtonType.TowButton);
				}
			}
			else if (foundTowRequestUnit)
            {
				this.ShowButton(CommandButtonType.RequestTowButton, 0f);
				if (foundStuckTowables)
				{
					StuckButton(CommandButtonType.RequestTowButton);
				}
			}
			else if (foundFuelManager)
			{
				this.ShowButton(CommandButtonType.FuelResupplyButton, 0f);
			}
			else if (torpedoCount > 0)
			{
				// While firing, the button is shown with 0 and held down with the launch progress.
				// Otherwise the progress is shown on the button itself.
				if (launchTorpedoFiring)
				{
					this.ShowButton(CommandButtonType.LaunchTorpedoButton, torpedoCount, 0f);
					this.StuckButton(CommandButtonType.LaunchTorpedoButton, launchTorpedoProgress);
				}
				else
                {
					this.ShowButton(CommandButtonType.LaunchTorpedoButton, torpedoCount, launchTorpedoProgress);
				}
            }

			if (smokeGrenadeCount > 0)
			{
				this.ShowButton(CommandButtonType.SmokeGrenadeTank, smokeGrenadeCount, 0f);
			}
			else if (smokeGrenadeSoldierCount > 0)
			{
				this.ShowButton(CommandButtonType.SmokeGrenadeSoldier, smokeGrenadeSoldierCount, 0f);
			}
			else if (foundAmmoManager)
			{
				this.ShowButton(CommandButtonType.AmmoResupplyButton, 0f);
			}
			else if (foundMedkitUsage)
			{
				this.ShowButton(CommandButtonType.HealingButton, 0f);
			}
			else if (foundMedicineHealManager)
            {
				this.ShowButton(CommandButtonType.MedicineHealButton, 0f);
            }
			else if (foundRepair)
			{
				this.ShowButton(CommandButtonType.RepairButton, 0f);
			}
			else if (navalFighterCount > 0)
			{
				if (navalDeployFiring)
				{
					this.ShowButton(CommandButtonType.DeployFighterButton, navalFighterCount, 0f);
					this.StuckButton(CommandButtonType.DeployFighterButton, navalDeployProgress);
				}
				else
                {
					this.ShowButton(CommandButtonType.DeployFighterButton, navalFighterCount, navalDeployProgress);
				}
			}

			// Special ammo comes first, then grenades, carrier torpedo bombers, reinforcements and
			// APCR.
			if (improvedFirepower2Count > 0)
			{
				this.ShowButton(CommandButtonType.AttackWithFirepower2Button, improvedFirepower2Count, 0f);
			}
			else if (improvedHECount > 0)
			{
				this.ShowButton(CommandButtonType.AttackWithImprovedHEButton, improvedHECount, 0f);
			}
			else if (grenadeCount > 0)
			{
				// The alternative grenade projectile setting chooses between the two grenade
				// buttons, and both were stuck above for this reason.
				this.ShowButton(alternativeProjectileForGrenadeEnabled ? CommandButtonType.FragGrenadesButton : CommandButtonType.GrenadeButton, grenadeCount, 0f);
			}
			else if (navalTorpedoBomberCount > 0)
			{
				if (navalDeployFiring)
				{
					this.ShowButton(CommandButtonType.DeployTorpedoBomberButton, navalTorpedoBomberCount, 0f);
					this.StuckButton(CommandButtonType.DeployTorpedoBomberButton, navalDeployProgress);
				}
				else
				{
					this.ShowButton(CommandButtonType.DeployTorpedoBomberButton, navalTorpedoBomberCount, navalDeployProgress);
				}
			}
			else if (reinforceCount > 0)
			{
				this.ShowButton(CommandButtonType.ReinforceButton, reinforceCount, 0f);
			}
			else if (apcrCount > 0)
			{
				this.ShowButton(CommandButtonType.AttackWithAPCRButton, apcrCount, 0f);
			}

			// Hatch actions outrank undeploying and deploying a heavy gun. Deploying is not
			// offered while a loaded building is selected.
			if (foundHatchOpen)
			{
				this.ShowButton(CommandButtonType.OpenHatchButton, 0f);
			}
			else if (foundHatchCloseUnit)
			{
				this.ShowButton(CommandButtonType.CloseHatchButton, 0f);
			}
			else if (foundUndeployHeavyGunOption)
			{
				this.ShowButton(CommandButtonType.UndeployHeavyGunButton, 0f);
			}
			else if (heavyGunType != HeavyGunType.None && !foundOccupiedBuilding)
			{
				// When the deploy heavy gun command is already armed in GameInput, the button is
				// shown held down so the pending order stays in place.
				if (foundDeployHeavyGunCancel)
				{
					this.ShowButton(CommandButtonType.DeployHeavyGunButton, 0f);
					this.StuckButton(CommandButtonType.DeployHeavyGunButton);
				}
				else
				{
					this.ShowButton(CommandButtonType.DeployHeavyGunButton, 0f);
				}
			}
			else if (foundOccupiedBuilding || foundUnloadToPointWater)
			{
				this.ShowButton(CommandButtonType.UnloadToPointButton, 0f);
			}
			else if (foundRepair)
            {
				this.ShowButton(CommandButtonType.BridgeDeployButton, 0f);
			}
			else if (navalBomberCount > 0)
			{
				if (navalDeployFiring)
                {
					this.ShowButton(CommandButtonType.DeployBomberButton, navalBomberCount, 0f);
					this.StuckButton(CommandButtonType.DeployBomberButton, navalDeployProgress);
				}
				else
				{
					this.ShowButton(CommandButtonType.DeployBomberButton, navalBomberCount, navalDeployProgress);
				}
			}

			// Unloading to a point outranks unloading all, and loading is offered only when
			// neither applies.
			if (foundUnloadToPointOption)
			{
				this.ShowButton(CommandButtonType.UnloadPassengersButton, 0f);
			}
			else if (foundUnloadOption)
			{
				this.ShowButton(CommandButtonType.UnloadAllButton, 0f);
			}
			else if (foundLoadOption)
			{
				this.ShowButton(CommandButtonType.LoadButton, 0f);
			}

			if (foundFortification)
			{
				this.ShowButton(CommandButtonType.FortifiedButton, 0f);
			}
			else if (shovelCount > 0)
			{
				this.ShowButton(CommandButtonType.DigInButton, shovelCount, 0f);
			}
			else if (selectedNotSufferingInfantryCount > 1)
			{
				this.ShowButton(CommandButtonType.ScatterButton, 0f);
			}
			
			if (foundEmergencySuppliesManager)
			{
				this.ShowButton(CommandButtonType.EmergencySuppliesButton, 0f);
			}
			else if (foundSufferingMedkit)
			{
				this.ShowButton(CommandButtonType.MedkitButton, 0f);
			}
			else if (foundRepairkit)
			{
				this.ShowButton(CommandButtonType.RepairkitButton, 0f);
			}
			else if (foundMedkit)
			{
				this.ShowButton(CommandButtonType.MedkitButton, 0f);
			}
			else if (foundTNTAbility)
			{
				this.ShowButton(CommandButtonType.DetonateTNTButton, 0f);
			}
			else if (satchelChargeCount > 0)
			{
				this.ShowButton(CommandButtonType.SatchelChargeButton, satchelChargeCount, 0f);
			}
			else if (foundSupplyTransfer)
			{
				this.ShowButton(CommandButtonType.TransferSupplyButton, 0f);
			}
			else if (foundRequestTowUnit)
            {
				this.ShowButton(CommandButtonType.RequestRescueTowButton, 0f);
				if (foundStuckRescueTowables)
				{
					StuckButton(CommandButtonType.RequestRescueTowButton);
				}
			}

			// The flak barrage follows the same firing and progress pattern as the torpedo
			// launcher.
			if (foundManualFlakBarrage)
			{
				if (flakBarrageActive)
				{
					this.ShowButton(CommandButtonType.FlakBarrageButton, 0f);
					this.StuckButton(CommandButtonType.FlakBarrageButton, flakBarrageReloadProgress);
				}
				else
				{
					this.ShowButton(CommandButtonType.FlakBarrageButton, flakBarrageReloadProgress);
				}
			}

			// Both stance buttons are shown together. If no unit is offensive, defensive is held.
			// If some are offensive but none defensive, offensive is held. With a mix, neither is
			// held.
			if (foundNonWatercraft && foundVehicle)
			{
				this.ShowButton(CommandButtonType.OffensiveButton, 0f);
				this.ShowButton(CommandButtonType.DefensiveButton, 0f);

				if (!foundOffensiveOption)
				{
					this.StuckButton(CommandButtonType.DefensiveButton);
				}
				else if (!foundDefensiveOption)
				{
					this.StuckButton(CommandButtonType.OffensiveButton);
				}
			}

			if (foundVehicle && foundLoadOption)
			{
				this.ShowButton(CommandButtonType.StandButton, 0f);
				this.ShowButton(CommandButtonType.LayButton, 0f);

				// Stand is held when no lying infantry was found, and lay is held when no standing
				// infantry was found. If neither was found, both are held.
				if (!foundLayOption)
				{
					this.StuckButton(CommandButtonType.StandButton);
				}

				if (!foundStandOption)
				{
					this.StuckButton(CommandButtonType.LayButton);
				}
			}
		}

		// Both paths end by applying the visible and stuck flags prepared above.
		ApplyNewStates();
	}
}
