/*
 * Rebuilds the command button bar from the local player's state and the units under their control
 * each time it is called. It first hides and unsticks every button, then shows the aircraft and
 * artillery support buttons the player can use. If a fully captured factory is selected, only that
 * factory's purchase buttons are shown and the method ends there. Otherwise a second pass over the
 * controllable units fills the selection counter fields and gathers flags, summed charges and
 * weapon progress into locals. After that pass, chains of if/else-if tests pick buttons in
 * priority order, and ApplyNewStates runs on both exit paths.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public partial class InGameUI : MetaGameSingleton<InGameUI>
{
    private void UpdateUnitButtons()
    {
        // These counters are fields, so they keep this call's totals after it returns; each call
        // starts them at zero and then raises them in the factory branch or in the second unit
        // loop.
        selectedUnitCount = 0;
        selectedNotSufferingInfantryCount = 0;
        selectedInfantryUnitCount = 0;
        selectedNotSufferingInfantryCount = 0;
        selectedVehicleCount = 0;
        selectedArmorCount = 0;
        selectedWatercraftCount = 0;
        selectedAmphibianCount = 0;

        // Every button starts hidden and not stuck. ShowButton and StuckButton below only switch
        // buttons on, so any button this call does not reach stays hidden.
        foreach (CommandButton button in buttons)
        {
            button.visible = false;
            button.stuck = false;
        }
        // The stuck flags kept apart from the buttons are cleared as well, so no stuck state
        // survives from the previous call.
        for (int i = 0, n = buttonsStucked.Length; i < n; i++)
            buttonsStucked[i] = false;

        // The player is tested through its bool conversion. With no local player, no support
        // buttons are shown, and the first selection loop skips every unit at its team check.
        Player player = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer();
        if (player)
        {
            // Current cooldown over full cooldown, for example 5 of 20 gives 0.25; this one ratio
            // is shared by all the aircraft and artillery buttons.
            float airSupportCooldown = player.airSupportCooldownCurrentTime / player.airSupportCooldownFullTime;
            // When the current weather setup disables air support, aircraft buttons get a cooldown
            // of 1 instead of the real ratio; the artillery buttons below still get the unchanged
            // ratio.
            float airSupportCooldown_ = MonoBehaviourSingletonEditMode<WeatherControl>.Instance.currentWeatherSetup.airSupportDisabled ? 1f : airSupportCooldown;
            // Each aircraft button appears only if that aircraft type is available, and gets its
            // price, the shared cooldown and the available count. The paratrooper button puts the
            // squad size in the slot where factory buttons put the crew count.
            if (player.IsAircraftAvaliable(AircraftType.Fighter))
                ShowButton(CommandButtonType.FighterButton, null, 0, 0, player.GetAirSupportPrice(AircraftType.Fighter), airSupportCooldown_, player.GetAvaliableAircraft(AircraftType.Fighter));
            if (player.IsAircraftAvaliable(AircraftType.TacBomber))
                ShowButton(CommandButtonType.TacBomberButton, null, 0, 0, player.GetAirSupportPrice(AircraftType.TacBomber), airSupportCooldown_, player.GetAvaliableAircraft(AircraftType.TacBomber));
            if (player.IsAircraftAvaliable(AircraftType.Recon))
                ShowButton(CommandButtonType.ReconButton, null, 0, 0, player.GetAirSupportPrice(AircraftType.Recon), airSupportCooldown_, player.GetAvaliableAircraft(AircraftType.Recon));
            if (player.IsAircraftAvaliable(AircraftType.HeavyBomber))
                ShowButton(CommandButtonType.HeavyBomberButton, null, 0, 0, player.GetAirSupportPrice(AircraftType.HeavyBomber), airSupportCooldown_, player.GetAvaliableAircraft(AircraftType.HeavyBomber));
            if (player.IsAircraftAvaliable(AircraftType.ParatrooperPlane))
                ShowButton(CommandButtonType.ParatrooperPlaneButton, null, 0, player.GetParatrooperSquadSize(), player.GetAirSupportPrice(AircraftType.ParatrooperPlane), airSupportCooldown_, player.GetAvaliableAircraft(AircraftType.ParatrooperPlane));
            // Both artillery buttons pass -1 as price, like the factory cancel and confirm
            // buttons, and use the ratio that ignores the weather override.
            if (player.IsArtilleryStrikeAvaliable())
                ShowButton(CommandButtonType.ArtilleryButton, null, 0, 0, -1, airSupportCooldown, player.GetAvaliableArtilleryStrike());
            if (player.IsArtilleryBarrageAvaliable())
                ShowButton(CommandButtonType.ArtilleryBarrageButton, null, 0, 0, -1, airSupportCooldown, player.GetAvaliableArtilleryBarrage());
        }

        // The first pass looks for a selected factory owned by the local player's team. Units from
        // other teams are skipped, and so is every unit when there is no player.
        foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
        {
            if (!player || unit.team != player.team)
                continue;

            // Only a factory whose capture state is exactly 1 qualifies. The first such unit ends
            // the method at the return below, so only one factory's buttons are shown and the rest
            // of the selection adds nothing.
            if (unit.prototype.factoryType != FactoryType.None && unit.state.captureState == 1f)
            {
                // The item list comes from the player's general rather than from the unit, so
                // every qualifying factory shows the same items; the general index selects the
                // entry.
                List<MultiplayerPrototype.FactoryItem> cachedFactory = MultiplayerPrototype.instance.generals[player.safeGeneralIndex].GetCachedFactory();

                // Because the branch returns, the unit count is always 1 when factory buttons are
                // shown.
                selectedUnitCount += 1;

                // Per-player cooldown arrays are indexed by the player's ident. The ratio is taken
                // only when the full time is above zero, otherwise it stays 0; for example 3 of 12
                // gives 0.25.
                float cooldown = 0f;
                if (unit.state.factoryCooldownFullTimeByPlayer[(int)player.ident] > 0f)
                    cooldown = unit.state.factoryCooldownCurrentTimeByPlayer[(int)player.ident] / unit.state.factoryCooldownFullTimeByPlayer[(int)player.ident];
                // A single prepared-items count is shared by all factory buttons, not one count
                // per item.
                int preparedItemsUnitCount = GameLogic.GetPreparedItemsUnitCount(unit.state, player.ident);

                // Factory buttons are consecutive enum values starting at FactoryButton01. The
                // cached factory list must not hold more items than there are Factory button slots
                // after FactoryButton01.
                for (int i = 0, n = cachedFactory.Count; i < n; i++)
                    ShowButton((CommandButtonType)(CommandButtonType.FactoryButton01 + i), cachedFactory[i].prototype, preparedItemsUnitCount, cachedFactory[i].crewPrototypes.Length, cachedFactory[i].price, cooldown);

                // Cancel and confirm appear only while this player's prepared order is unprocessed
                // and holds at least one item; a null item list hides both.
                ServerUnit.BuyingOrder preparedOrder = unit.state.preparedOrderByPlayer[(int)player.ident];
                if (!preparedOrder.isProcessed && preparedOrder.items != null && preparedOrder.items.Count > 0)
                {
                    ShowButton(CommandButtonType.FactoryCancelButton, null, 0, 0, -1, cooldown);
                    ShowButton(CommandButtonType.FactoryConfirmButton, null, 0, 0, -1, cooldown);
                }
                // The new states are applied before returning, the same way the normal exit does
                // at the end.
                ApplyNewStates();
                return;
            }
        }

        // The locals below gather data over the second loop. Booleans are set if any unit
        // qualifies, counts add up over units, and the two reload values that start at
        // float.MaxValue keep the smallest progress seen.
        bool stop = false;
        bool moveBack = false;
        bool holdFire = false;
        bool fireAtWill = false;
        bool doNotMove = false;
        bool unload = false;
        bool unloadAtPoint = false;
        bool rotate = false;
        bool unloadAll = false;
        bool manualFlakFire = false;
        bool manualFlakFireInMoving = false;
        float manualFlakReloadTime = 0.0f;
        bool torpedoBarrageInMoving = false;
        float torpedoBarrageReloadTime = 0f;
        bool fightShipInMoving = false;
        float fightShipReloadTime = 0f;
        int tntKitCharges = 0;
        int mineKitCharges = 0;
        HeavyGunType heavyGunType = HeavyGunType.None;
        int satchelChargeCount = 0;
        int shovelCount = 0;
        int panzerfaustCount = 0;
        int atgrCount = 0;
        int apcrCount = 0;
        int improvedHECount = 0;
        int firePower2AmmoCount = 0;
        int childrenCount = 0;
        int smokeGrenadeTankCount = 0;
        int smokeGrenadeSoldierCount = 0;

        bool fortifiedButtonAvailable = false;
        // Unlike the other gathered values, foundRepair is a field, so it is reset here and keeps
        // this call's result afterwards.
        foundRepair = false;

        bool hasRepair = false;
        bool hasMedkit = false;
        bool haveTow = false;
        bool haveRescueTow = false;
        bool haveAtLeastOneTowedUnit = false;
        bool haveActiveTow = false;
        bool haveTemporaryTower = false;
        bool haveTemporaryRescueTower = false;
        bool canRescueOrUnload = false;
        bool canUnload = false;
        bool canUnloadImmediately = false;
        bool canDemolish = false;
        bool hasIndependentUnit = false;
        int deployFighterCount = 0;
        bool deploying = false;
        bool deployingHeavyGun = false;
        bool deploymentMedics = false;
        bool deploymentAmmoSupplyTruck = false;
        bool deploymentFuelSupplyTruck = false;
        bool deploymentTransferTruck = false;
        bool demolitionCharges = false;
        int deployBomberCount = 0;
        int deployTorpedoBomberCount = 0;
        int attachBomberCount = 0;
        bool canAttackUnit = false;
        bool disarmMine = false;
        bool openningHatch = false;
        bool closingHatch = false;
        bool deployMortar = false;
        int seaMineCharges = 0;
        // Starting at MaxValue means the first reload progress found always replaces it. If no
        // warship with a positive mine reload time is seen, MaxValue itself reaches the sea mine
        // button.
        float seaMineReloadTime = float.MaxValue;
        bool ramAvaliable = false;
        int reinforcementPoints = 0;
        bool banzaiChargeAvaliable = false;
        float banzaiChargeReloadTime = float.MaxValue;
        Subtype selectedSubtype = Subtype.None;

        // The info panel's index selects a subtype from the group selection order. None means no
        // filter; any other subtype limits the towing checks and every step after the subtype test
        // further down to units of that subtype.
        selectedSubtype = GameParams.UIParams.groupSelectionOrder[MonoBehaviourSingleton<InfoPanelUI>.instance.selectedSubTypeIndex];

        // These two hold the chosen flak and torpedo weapons among the modules of selected
        // warships; each later reload time and firing flag comes from the chosen weapon.
        ClientWeapon mainManualFlak = null;
        ClientWeapon mainManualTorpedoLauncher = null;
        // The loop goes over controllable units instead of selected ones, because warship modules
        // and units inside a selected building or dug hole are not selected themselves but still
        // add buttons.
        foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.controllableClientUnits)
        {
            // Units that belong to any other player are skipped.
            if (unit.state.player != MonoBehaviourSingleton<GameLogic>.instance.localPlayer)
                continue;

            Unit.UnitAlignment unitAligment = unit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
            // Units whose alignment to the local player is the default value are skipped.
            if (unitAligment == default(Unit.UnitAlignment))
                continue;

            // A unit counts as inside a building only when its owner is selected. Mortars count
            // only when the owner is a Trench, so a mortar in another building type is treated as
            // not inside.
            bool insideBuilding = unit.IsInBuilding() && unit.ownerUnit.isSelected && (unit.prototype.subtype != Subtype.Mortar || unit.ownerUnit.prototype.type == UnitType.Trench);

            bool insideDiggedHole = unit.IsInDiggedHole() && unit.ownerUnit.isSelected;

            // Among modules of selected warships, a new flak weapon replaces the current pick only
            // when both its shot progress and its reload progress are greater; the first one is
            // always taken. Its reload time is reloadProgress while reloading, otherwise the owner
            // ship's busy progress.
            if (unit.IsWarshipModule() && unit.ownerUnit.isSelected && unit.GetWeapon(WeaponType.ManualFlak) != null)
            {
                manualFlakFire = true;
                ClientWeapon candidateForMainManualFlak = unit.GetWeapon(WeaponType.ManualFlak);
                if (candidateForMainManualFlak != null)
                {
                    if (mainManualFlak == null || (mainManualFlak.state.shotProgress < candidateForMainManualFlak.state.shotProgress && mainManualFlak.state.reloadProgress < candidateForMainManualFlak.state.reloadProgress))
                    {
                        mainManualFlak = candidateForMainManualFlak;
                        manualFlakReloadTime = (mainManualFlak.state.isReloading ? mainManualFlak.state.reloadProgress : mainManualFlak.unit.ownerUnit.state.busyProgress);
                        manualFlakFireInMoving = mainManualFlak.state.isFiring;
                    }
                }
            }

            // Torpedo launchers are found as the primary weapon whose first projectile uses
            // torpedo ammo, so such weapons need at least one projectile entry. The pick rule
            // matches the flak one, but shot progress is used when not reloading.
            if (unit.IsWarshipModule() && unit.ownerUnit.isSelected)
            {
                ClientWeapon candidateForMainManualTorpedoLauncher = unit.GetPrimaryWeapon();
                if (candidateForMainManualTorpedoLauncher != null && candidateForMainManualTorpedoLauncher.weaponInfo.projectiles[0].ammo == AmmoType.Torpedo)
                {
                    if (mainManualTorpedoLauncher == null || (mainManualTorpedoLauncher.state.shotProgress < candidateForMainManualTorpedoLauncher.state.shotProgress && mainManualTorpedoLauncher.state.reloadProgress < candidateForMainManualTorpedoLauncher.state.reloadProgress))
                    {
                        mainManualTorpedoLauncher = candidateForMainManualTorpedoLauncher;
                        torpedoBarrageReloadTime = (mainManualTorpedoLauncher.state.isReloading ? mainManualTorpedoLauncher.state.reloadProgress : mainManualTorpedoLauncher.state.shotProgress);
                        torpedoBarrageInMoving = mainManualTorpedoLauncher.state.isFiring;
                    }
                }
            }

            // Each selected unit with a naval deployer weapon overwrites these values, so the last
            // one in loop order wins. They come from the primary gunner and feed the fighter,
            // bomber and torpedo bomber deploy buttons.
            if (unit.isSelected && unit.GetWeapon(GunnerType.NavalDeployer) != null)
            {
                UnitState.GunnerState navalDeployerGunnerState = unit.state.gunners[unit.state.primaryGunnerIndex];
                fightShipReloadTime = (navalDeployerGunnerState.isReloading ? navalDeployerGunnerState.reloadProgress : navalDeployerGunnerState.shotProgress);
                fightShipInMoving = navalDeployerGunnerState.isFiring;
            }

            // The weapon checks above run before this filter so that modules of a selected ship
            // count. From here on, a unit must be selected or sit in a selected building or dug
            // hole.
            if (!unit.isSelected && !insideBuilding && !insideDiggedHole)
                continue;

            if (unit.isDead)
                continue;

            // Units with an owner are dropped here unless they are inside a selected building or
            // dug hole.
            if (unit.HasOwner() && !insideBuilding && !insideDiggedHole)
                continue;

            // The count is taken before the type checks, so aircraft, TNT and mines still add to
            // it even though they add few or no buttons.
            selectedUnitCount += 1;

            // The not-suffering infantry count leaves out units inside buildings; the Scatter
            // button later needs more than one.
            if (unit.prototype.type == UnitType.Infantry)
            {
                selectedInfantryUnitCount += 1;

                if (!unit.state.isSuffering && !insideBuilding)
                    selectedNotSufferingInfantryCount += 1;
            }
            else if (unit.prototype.type == UnitType.Vehicle)
                selectedVehicleCount += 1;
            else if (unit.prototype.type == UnitType.Armor && !Utils.HasFlag(unit.prototype.auxType, AuxiliaryType.DeployedHeavyGun))
                selectedArmorCount += 1;

            // Watercraft and amphibious are tested as flags apart from the type chain, so one unit
            // can add to both counts.
            if (Utils.HasFlag(unit.prototype.auxType, AuxiliaryType.Watercraft))
                selectedWatercraftCount += 1;

            if (Utils.HasFlag(unit.prototype.auxType, AuxiliaryType.Amphibious))
                selectedAmphibianCount += 1;

            // Aircraft are counted but add nothing further.
            if (unit.prototype.type == UnitType.Aircraft)
                continue;

            // TNT shows the detonate button at once and sets the flag that the later chain uses to
            // show it in the group as well.
            if (unit.prototype.type == UnitType.TNT)
            {
                demolitionCharges = true;
                ShowButton(CommandButtonType.DetonateTNTButton, 0f);
                continue;
            }

            if (unit.prototype.type == UnitType.Mine)
                continue;

            // Stop marks that at least one unit other than aircraft, TNT or mines got this far;
            // every post-loop button needs it. doNotMove is set by non-watercraft and gates the
            // Offensive button.
            stop = true;
            if (unit.prototype.watercraftType == WatercraftType.None)
                doNotMove = true;

            // The rescue check runs first because its towed-unit result is passed into the normal
            // towing check.
            if (selectedSubtype == Subtype.None || selectedSubtype == unit.prototype.subtype)
            {
                CheckRescueTowingOptions(unit, ref haveTemporaryRescueTower, ref haveRescueTow, ref haveAtLeastOneTowedUnit);
                CheckTowingOptions(unit, haveAtLeastOneTowedUnit, ref haveTemporaryTower, ref haveTow, ref haveActiveTow);
            }

            // Units with a master unit stop here, so they add towing data but no group actions;
            // the post-loop chains need at least one unit without one.
            if (unit.HasMasterUnit())
                continue;

            hasIndependentUnit = true;

            // Any offensive unit that is not in a building and is not a dug-hole type makes the
            // Offensive button show as stuck later.
            if (unit.state.behaviour == UnitState.Behaviour.Offensive && !insideBuilding && unit.prototype.auxType != AuxiliaryType.DiggedHole)
                holdFire = true;

            if (unit.state.resources.emergencySupplies)
                rotate = true;

            // Carrying a medkit while suffering sets moveBack, which later puts the medkit button
            // ahead of the repair kit button.
            if (unit.state.resources.medkit && !insideBuilding)
            {
                hasMedkit = true;
                if (unit.state.isSuffering)
                    moveBack = true;
            }

            // Suffering units add nothing after this point: no attack, move or stop buttons and no
            // charges.
            if (unit.state.isSuffering)
                continue;

            // Warships other than aircraft carriers get Focus Target; every other unit with a
            // primary weapon gets Attack when it has an attacking gunner and enables Attack Ground
            // when it has a ground-attack gunner.
            if (unit.IsWarship() && !Utils.HasFlag(unit.prototype.watercraftType, WatercraftType.AircraftCarrier))
                ShowButton(CommandButtonType.FocusTargetButton, 0f);
            else if (unit.GetPrimaryWeapon() != null)
            {
                if (unit.HasAttackingGunner())
                    ShowButton(CommandButtonType.AttackButton, 0f);

                if (unit.HasGroundAttackGunner(true))
                    canAttackUnit = true;
            }

            // Move and Rotate need a unit that can move and is not in a building or hole. The
            // stuck button follows the current command: back move, turn, or any movement command
            // that is not an attack.
            if (unit.CanMove() && !insideBuilding && !insideDiggedHole)
            {
                ShowButton(CommandButtonType.MoveButton, 0f);
                ShowButton(CommandButtonType.RotateButton, 0f);

                if (unit.IsGroundVehicle())
                    unloadAtPoint = true;

                if (unit.state.currentCommandType == UnitCommandType.BackMoveToPoint)
                    StuckButton(CommandButtonType.BackMoveButton);
                else if (unit.state.currentCommandType == UnitCommandType.TurnToDir)
                    StuckButton(CommandButtonType.RotateButton);
                else if (UnitCommand.IsMovementType(unit.state.currentCommandType) && !UnitCommand.IsAttacking(unit.state.currentCommandType))
                    StuckButton(CommandButtonType.MoveButton);
            }

            // Stop shows for attacking, for the listed ongoing commands and for fighting units, so
            // any one busy unit in the selection makes it visible.
            if (UnitCommand.IsAttacking(unit.state.currentCommandType))
                ShowButton(CommandButtonType.StopButton, 0f);

            if ((unit.state.currentCommandType == UnitCommandType.FollowUnit) || (unit.state.currentCommandType == UnitCommandType.LoadUnit) ||
                (unit.state.currentCommandType == UnitCommandType.Repair) || (unit.state.currentCommandType == UnitCommandType.DeployBridge) ||
                (unit.state.currentCommandType == UnitCommandType.AmmoResupply) || (unit.state.currentCommandType == UnitCommandType.FuelResupply) || (unit.state.currentCommandType == UnitCommandType.TransferSupply) ||
                (unit.state.currentCommandType == UnitCommandType.TurnToDir) || (unit.state.currentCommandType == UnitCommandType.TurnToDirInPlace) || (unit.state.currentCommandType == UnitCommandType.MoveToPoint) ||
                (unit.state.currentCommandType == UnitCommandType.MoveToPointWithDir) || (unit.state.currentCommandType == UnitCommandType.MoveOnPath) ||
                (unit.state.currentCommandType == UnitCommandType.BackMoveToPoint) || (unit.state.currentCommandType == UnitCommandType.DigIn) || (unit.state.currentCommandType == UnitCommandType.DeployHeavyGun ||
                unit.state.currentCommandType == UnitCommandType.UndeployHeavyGun) || (unit.state.currentCommandType == UnitCommandType.LayTNT) || (unit.state.currentCommandType == UnitCommandType.LayMine) || (unit.state.currentCommandType == UnitCommandType.DisarmMine) || (unit.state.currentCommandType == UnitCommandType.RequestTow) || (unit.state.currentCommandType == UnitCommandType.RequestRescueTow)
                || (unit.state.currentCommandType == UnitCommandType.ReinforceUnit))
                ShowButton(CommandButtonType.StopButton, 0f);

            if (unit.IsFighting())
                ShowButton(CommandButtonType.StopButton, 0f);

            // Units of a subtype other than the chosen one have already added move, attack and
            // stop buttons above but add no group actions or charges below.
            if (selectedSubtype != Subtype.None && selectedSubtype != unit.prototype.subtype)
                continue;

            // Open-ground infantry other than mortars enable the stance buttons; a lying unit sets
            // unload, which picks Stand over Lay after the loop.
            if (unit.prototype.type == UnitType.Infantry && !insideBuilding && unit.prototype.subtype != Subtype.Mortar && !insideDiggedHole)
            {
                fireAtWill = true;
                if ((unit.state.baseStance == UnitState.Stance.Lying) && !unit.state.isSuffering)
                    unload = true;
            }

            // A unit that may fortify, or is already fortified, makes the Fortified button show;
            // an already fortified unit also sticks it.
            if (unit.CanHaveFortification())
                fortifiedButtonAvailable = true;

            if (unit.state.isFortified || unit.state.isFortifiedBunker)
            {
                fortifiedButtonAvailable = true;
                StuckButton(CommandButtonType.FortifiedButton);
            }

            // Warship mines add to one sea mine count. Reload progress is next shot time over
            // reload time, for example 3 over 12 gives 0.25, and the smallest value across
            // warships is kept; a reload time of 0 skips the division.
            if (unit.IsWarship())
            {
                seaMineCharges += unit.state.resources.mine;
                ClientWeapon weaponComp = unit.GetWeapon(GunnerType.MineKit);
                if (weaponComp != null && weaponComp.weaponInfo.reloadTime > 0)
                {
                    float reloadProgress = weaponComp.state.nextShotTime / weaponComp.weaponInfo.reloadTime;
                    if (reloadProgress < seaMineReloadTime)
                        seaMineReloadTime = reloadProgress;
                }
            }

            // Only units with a primary weapon reach the stuck states and the support and charge
            // flags in this block.
            if (unit.GetPrimaryWeapon() != null)
            {
                if (unit.IsAmmoLoading())
                    StuckButton(CommandButtonType.AmmoResupplyButton);

                if (unit.IsFuelLoading())
                    StuckButton(CommandButtonType.FuelResupplyButton);

                if (unit.state.currentCommandType == UnitCommandType.DeployBridge)
                    StuckButton(CommandButtonType.BridgeDeployButton);
                else if (unit.IsRepairing())
                    StuckButton(CommandButtonType.RepairButton);
                else if (unit.IsReinforcing())
                    StuckButton(CommandButtonType.ReinforceButton);

                // While attacking, the APCR and improved HE buttons can stick together with one
                // button from the chain that follows; an attack command not listed there sticks
                // Attack, or Focus Target for non-carrier warships.
                if (UnitCommand.IsAttacking(unit.state.currentCommandType))
                {
                    if (unit.state.isCurrentCommandAPCRAttack)
                        StuckButton(CommandButtonType.AttackWithAPCRButton);

                    if (unit.state.isCurrentCommandImprovedHEAttack)
                        StuckButton(CommandButtonType.AttackWithImprovedHEButton);

                    if (unit.state.isCurrentCommandImprovedFirePower2Attack)
                        StuckButton(CommandButtonType.AttackWithFirepower2Button);
                    else if (unit.state.currentCommandType == UnitCommandType.AttackGround)
                        StuckButton(CommandButtonType.AttackGroundButton);
                    else if (unit.state.currentCommandType == UnitCommandType.DeployFighter)
                        StuckButton(CommandButtonType.DeployFighterButton);
                    else if (unit.state.currentCommandType == UnitCommandType.DeployBomber)
                        StuckButton(CommandButtonType.DeployBomberButton);
                    else if (unit.state.currentCommandType == UnitCommandType.DeployTorpedoBomber)
                        StuckButton(CommandButtonType.DeployTorpedoBomberButton);
                    else if (unit.state.currentCommandType == UnitCommandType.AttackUnitWithGrenade || unit.state.currentCommandType == UnitCommandType.AttackGroundWithGrenade)
                        StuckButton(CommandButtonType.GrenadeButton);
                    else if (unit.state.currentCommandType == UnitCommandType.AttackUnitWithSatchelCharge || unit.state.currentCommandType == UnitCommandType.AttackGroundWithSatchelCharge)
                        StuckButton(CommandButtonType.SatchelChargeButton);
                    else if (unit.state.currentCommandType == UnitCommandType.DigIn)
                        StuckButton(CommandButtonType.DigInButton);
                    else if (unit.state.currentCommandType == UnitCommandType.Scatter)
                        StuckButton(CommandButtonType.ScatterButton);
                    else if (unit.state.currentCommandType == UnitCommandType.AttackUnitWithPanzersfaust || unit.state.currentCommandType == UnitCommandType.AttackGroundWithPanzerfaust)
                        StuckButton(CommandButtonType.PanzerfaustButton);
                    else if (unit.state.currentCommandType == UnitCommandType.AttackUnitWithGrenadeAT || unit.state.currentCommandType == UnitCommandType.AttackGroundWithGrenadeAT)
                        StuckButton(CommandButtonType.GrenadeATButton);
                    else if (unit.state.currentCommandType == UnitCommandType.LayTNT)
                        StuckButton(CommandButtonType.LayTNTButton);
                    else if (unit.state.currentCommandType == UnitCommandType.LayMine)
                        StuckButton(CommandButtonType.LayMineButton);
                    else if (unit.state.currentCommandType == UnitCommandType.ReinforceUnit)
                        StuckButton(CommandButtonType.ReinforceButton);
                    else if (unit.IsWarship() && !Utils.HasFlag(unit.prototype.watercraftType, WatercraftType.AircraftCarrier))
                        StuckButton(CommandButtonType.FocusTargetButton);
                    else
                        StuckButton(CommandButtonType.AttackButton);
                }
                else if (unit.state.currentCommandType == UnitCommandType.DeployHeavyGun)
                    StuckButton(CommandButtonType.DeployHeavyGunButton);
                else if (unit.state.currentCommandType == UnitCommandType.UndeployHeavyGun)
                    StuckButton(CommandButtonType.UndeployHeavyGunButton);
                else if (unit.state.currentCommandType == UnitCommandType.DigIn)
                    StuckButton(CommandButtonType.DigInButton);
                else if (unit.state.currentCommandType == UnitCommandType.Scatter)
                    StuckButton(CommandButtonType.ScatterButton);
                else if (unit.state.currentCommandType == UnitCommandType.Heal)
                    StuckButton(CommandButtonType.HealingButton);
                else if (unit.state.currentCommandType == UnitCommandType.MedicineHeal)
                    StuckButton(CommandButtonType.MedicineHealButton);
                else if (unit.state.currentCommandType == UnitCommandType.Demolish)
                    StuckButton(CommandButtonType.DemolishButton);
                else if (unit.state.currentCommandType == UnitCommandType.TransferSupply)
                    StuckButton(CommandButtonType.TransferSupplyButton);
                else if (unit.state.currentCommandType == UnitCommandType.DisarmMine)
                    StuckButton(CommandButtonType.DisarmMineButton);

                // Each support gunner type sets its own flag; those flags then compete inside the
                // priority chains after the loop.
                if (unit.HasGunner(GunnerType.Medkit) && !insideBuilding && !insideDiggedHole)
                    deploying = true;

                if (unit.HasGunner(GunnerType.MedicineHealManager))
                    deploymentMedics = true;

                if (unit.HasGunner(GunnerType.AmmoSupplyManager))
                    deploymentAmmoSupplyTruck = true;

                if (unit.HasGunner(GunnerType.FuelSupplyManager))
                    deploymentFuelSupplyTruck = true;

                if (unit.HasGunner(GunnerType.SupplyTransfer))
                    deploymentTransferTruck = true;

                if (unit.state.resources.repairkit && !insideBuilding && !insideDiggedHole)
                    hasRepair = true;

                if (unit.HasGunner(GunnerType.RepairManager))
                    foundRepair = true;

                if (unit.HasGunner(GunnerType.Demolisher))
                    canDemolish = true;

                if (unit.prototype.subtype == Subtype.Rifle && !insideBuilding && !insideDiggedHole)
                    disarmMine = true;

                // TNT and land mine charges need the matching kit gunner and a unit out in the
                // open; warship mines are left out here because they were already added to the sea
                // mine count.
                if (unit.HasGunner(GunnerType.TNTKit) && !insideBuilding && !insideDiggedHole)
                    tntKitCharges += unit.state.resources.tnt;

                if (unit.HasGunner(GunnerType.MineKit) && !unit.IsWarship() && !insideBuilding && !insideDiggedHole)
                    mineKitCharges += unit.state.resources.mine;

                if (unit.HasGunner(GunnerType.SmokeGrenadeLauncher))
                    smokeGrenadeTankCount += unit.state.resources.smokeGrenade;
            }

            // A deployed heavy gun unit enables Undeploy, which comes before Deploy in its chain.
            if (unit.prototype.auxType == AuxiliaryType.DeployedHeavyGun)
                deployMortar = true;

            // The deploy check reads the globally selected input command, so it is the same for
            // every unit and only needs one unit to reach this line.
            if (GameInput.instance.selectedCommand == UnitCommandType.DeployHeavyGun)
                deployingHeavyGun = true;

            // This runs for units holding stored crew or, for carriers, cargo units. Buildings
            // enable the unload-to-point button; other units go through the unload checks.
            if (unit.state.storedCrewMember > 0 || (unit.IsCarrier() && unit.serverUnit.cargoManager.units.Count > 0))
            {
                if (unit.IsBuilding())
                    unloadAll = true;
                else
                {
                    // An amphibious unit whose load position is in deep water cannot unload this
                    // way. The tutorial can also disable unloading, and watercraft never set this
                    // flag.
                    bool isLandUnload = unit.IsAmphibious() && MonoBehaviourSingletonEditMode<TerrainManager>.Instance.IsDeepWater(unit.serverUnit.GetLoadPosition(), true);
                    if (!MonoBehaviourSingleton<TutorialSystemUI>.instance.IsUnloadDisabled() && !isLandUnload && !unit.IsWatercraft())
                        canUnload = true;

                    if (unit.IsGroundVehicle() && !unit.IsWarship())
                    {
                        // Immediate unload needs more stored crew than the unit's own crew number,
                        // or any cargo. For example a vehicle with a crew of 3 holding 5
                        // qualifies, while one holding exactly 3 does not.
                        if (unit.state.storedCrewMember > unit.GetCrewNumber() || unit.serverUnit.cargoManager.units.Count > 0)
                        {
                            if (!MonoBehaviourSingleton<TutorialSystemUI>.instance.IsUnloadDisabled())
                            {
                                if (!isLandUnload && !unit.IsWatercraft())
                                    canUnloadImmediately = true;

                                if (unit.IsWatercraft())
                                    canRescueOrUnload = true;
                            }
                        }

                        // The feedback is cast directly, so ground vehicles here must carry a
                        // VehicleFeedback or the cast throws.
                        VehicleFeedback vehicleFeedback = (VehicleFeedback)unit.feedback;
                        if (vehicleFeedback.hatch)
                        {
                            // Hatch buttons need the hatch skill for this subtype or the hardcore
                            // tutorial tip. An open hatch offers closing; a closed one offers
                            // opening only when the full crew is aboard.
                            if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(MonoBehaviourSingleton<GameLogic>.instance.localPlayer, SkillType.UseHatch, unit.prototype.subtype) || MonoBehaviourSingleton<TutorialSystemUI>.instance.currentTutorial == TutorialType.TipSkillHardcore)
                            {
                                if (unit.state.hatchOpened)
                                    closingHatch = true;
                                else if (unit.state.storedCrewMember >= unit.GetCrewNumber())
                                    openningHatch = true;
                            }
                        }
                    }

                    // The RAM skill is checked only for non-building units that carry crew or
                    // cargo.
                    if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(MonoBehaviourSingleton<GameLogic>.instance.localPlayer, SkillType.RAM, unit.prototype.subtype))
                        ramAvaliable = true;
                }
            }

            // Banzai needs the skill and a matching weapon outside buildings; its reload progress
            // is worked out and kept at the smallest value in the same way as sea mines.
            if (!insideBuilding && MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(MonoBehaviourSingleton<GameLogic>.instance.localPlayer, SkillType.BanzaiCharge, unit.prototype.subtype))
            {
                ClientWeapon weaponComp = unit.GetWeapon(GunnerType.BanzaiCharge);
                if (weaponComp != null)
                {
                    banzaiChargeAvaliable = true;
                    if (weaponComp.weaponInfo.reloadTime > 0)
                    {
                        float reloadProgress = weaponComp.state.nextShotTime / weaponComp.weaponInfo.reloadTime;
                        if (reloadProgress < banzaiChargeReloadTime)
                            banzaiChargeReloadTime = reloadProgress;
                    }
                }
            }

            // These sums run for every unit that passed the subtype test, with or without a
            // primary weapon. Torpedo ammo only counts for units with a working launcher.
            childrenCount += unit.state.resources.grenade;
            deployFighterCount += unit.state.resources.navalFighter;
            deployBomberCount += unit.state.resources.navalBomber;
            deployTorpedoBomberCount += unit.state.resources.navalTorpedoBomber;

            if (unit.HasWorkingTorpedoLauncher())
                attachBomberCount += unit.state.resources.ammoTorpedo;

            satchelChargeCount += unit.state.resources.satchelCharge;
            // Shovels held by units in a dug hole are not counted, so the dig-in button cannot
            // appear for them.
            shovelCount += (insideDiggedHole ? 0 : unit.state.resources.shovel);
            panzerfaustCount += unit.state.resources.panzerfaust;
            atgrCount += unit.state.resources.grenadeAT;
            apcrCount += unit.state.resources.apcrAmmo;
            improvedHECount += unit.state.resources.improvedHEAmmo;
            firePower2AmmoCount += unit.state.resources.improvedFirePower2Ammo;
            // Reinforce points count only for units with a reinforce manager gunner.
            reinforcementPoints += (unit.HasGunner(GunnerType.ReinforceManager) ? unit.state.resources.reinforce : 0);

            // The first heavy gun type that is not None is kept; later units do not replace it.
            if (heavyGunType == HeavyGunType.None)
                heavyGunType = unit.state.resources.heavyGun;

            // Soldier smoke counts only infantry, while tank smoke was counted only from smoke
            // launcher gunners inside the primary weapon block.
            if (unit.state.resources.smokeGrenade > 0 && unit.prototype.type == UnitType.Infantry)
                smokeGrenadeSoldierCount += unit.state.resources.smokeGrenade;
        }

        //add custom buttons
        if (stop)
        {
            // These tow buttons need only stop, not an independent unit, so they can show when
            // every unit has a master. Request Tow appears only while no unit is already towed.
            if (haveTow && !haveAtLeastOneTowedUnit)
            {
                ShowButton(CommandButtonType.RequestTowButton, 0f);
                if (haveActiveTow)
                    StuckButton(CommandButtonType.RequestTowButton);
            }

            // The rescue tow button repeats in the first chain below; showing it twice leaves it
            // in the same state.
            if (haveRescueTow)
            {
                ShowButton(CommandButtonType.RequestRescueTowButton, 0f);
                if (haveAtLeastOneTowedUnit)
                    StuckButton(CommandButtonType.RequestRescueTowButton);
            }
        }

        // These two switches pick between button variants: mine kits use LayMine2 or LayMine, and
        // grenades use FragGrenades or Grenade.
        bool alternativeProjectileSystemEnabled = GameLogic.IsAlternativeProjectileSystemEnabled();
        bool alternativeGrenadeProjectileSystemEnabled = GameLogic.IsAlternativeProjectileSystemForGrenadeEnabled();
        // Each chain below is a priority list that shows at most one of its buttons. For example,
        // three healthy infantry holding 2 shovels and unable to fortify get Dig In with 2, and
        // Scatter appears only when no one has shovels.
        if (stop && hasIndependentUnit)
        {
            if (canAttackUnit)
                ShowButton(CommandButtonType.AttackGroundButton, 0f);

            // The Offensive button needs a non-watercraft in the group, and it shows as stuck when
            // any unit is offensive.
            if (doNotMove)
            {
                if (stop)
                    ShowButton(CommandButtonType.OffensiveButton, 0f);

                if (holdFire)
                    StuckButton(CommandButtonType.OffensiveButton);
            }

            // Infantry get Stand if one is lying, otherwise Lay; without infantry, a ground
            // vehicle that can move gets Back Move instead.
            if (fireAtWill)
            {
                if (unload)
                    ShowButton(CommandButtonType.StandButton, 0f);
                else
                    ShowButton(CommandButtonType.LayButton, 0f);
            }
            else if (unloadAtPoint)
                ShowButton(CommandButtonType.BackMoveButton, 0f);

            // Immediate unload wins over unload all, then Load for infantry, then unload to point.
            if (canUnloadImmediately)
                ShowButton(CommandButtonType.UnloadPassengersButton, 0f);
            else if (canUnload)
                ShowButton(CommandButtonType.UnloadAllButton, 0f);
            else if (fireAtWill)
                ShowButton(CommandButtonType.LoadButton, 0f);
            else if (unloadAll || canRescueOrUnload)
                ShowButton(CommandButtonType.UnloadToPointButton, 0f);

            // Flak follows the same pattern as torpedoes and the deploy buttons: while firing it
            // is shown with 0 and stuck with the reload time, otherwise shown with the reload
            // time.
            if (openningHatch)
                ShowButton(CommandButtonType.OpenHatchButton, 0f);
            else if (closingHatch)
                ShowButton(CommandButtonType.CloseHatchButton, 0f);
            else if (demolitionCharges)
                ShowButton(CommandButtonType.DetonateTNTButton, 0f);
            else if (satchelChargeCount > 0)
                ShowButton(CommandButtonType.SatchelChargeButton, satchelChargeCount, 0f);
            else if (disarmMine)
                ShowButton(CommandButtonType.DisarmMineButton, 0.0f);
            else if (manualFlakFire)
            {
                if (manualFlakFireInMoving)
                {
                    ShowButton(CommandButtonType.FlakBarrageButton, 0f);
                    StuckButton(CommandButtonType.FlakBarrageButton, manualFlakReloadTime);
                }
                else
                    ShowButton(CommandButtonType.FlakBarrageButton, manualFlakReloadTime);
            }

            // This chain puts the rescue tow request before undeploy, deploy heavy gun, RAM and
            // sea mines; a building unload disables the deploy heavy gun branch.
            if (haveRescueTow)
            {
                ShowButton(CommandButtonType.RequestRescueTowButton, 0f);
                if (haveAtLeastOneTowedUnit)
                    StuckButton(CommandButtonType.RequestRescueTowButton);
            }
            else if (deployMortar)
                ShowButton(CommandButtonType.UndeployHeavyGunButton, 0f);
            else if (heavyGunType != HeavyGunType.None && !unloadAll)
            {
                if (deployingHeavyGun)
                    StuckButton(CommandButtonType.DeployHeavyGunButton);
                else
                    ShowButton(CommandButtonType.DeployHeavyGunButton, 0f);
            }
            else if (ramAvaliable)
                ShowButton(CommandButtonType.RAMButton, 0f);
            else if (seaMineCharges > 0)
                ShowButton(CommandButtonType.SeaMineButton, seaMineCharges, seaMineReloadTime);

            // Fortify comes before digging in, scattering and launching torpedoes.
            if (fortifiedButtonAvailable)
                ShowButton(CommandButtonType.FortifiedButton, 0f);
            else if (shovelCount > 0)
                ShowButton(CommandButtonType.DigInButton, shovelCount, 0f);
            else if (selectedNotSufferingInfantryCount > 1)
                ShowButton(CommandButtonType.ScatterButton, 0f);
            else if (attachBomberCount > 0)
            {
                if (torpedoBarrageInMoving)
                {
                    ShowButton(CommandButtonType.LaunchTorpedoButton, attachBomberCount, 0f);
                    StuckButton(CommandButtonType.LaunchTorpedoButton, torpedoBarrageReloadTime);
                }
                else
                    ShowButton(CommandButtonType.LaunchTorpedoButton, attachBomberCount, torpedoBarrageReloadTime);
            }

            // A repair manager shows Repair and Bridge Deploy together, since both are set in the
            // same branch.
            if (smokeGrenadeTankCount > 0)
                ShowButton(CommandButtonType.SmokeGrenadeTank, smokeGrenadeTankCount, 0f);
            else if (smokeGrenadeSoldierCount > 0)
                ShowButton(CommandButtonType.SmokeGrenadeSoldier, smokeGrenadeSoldierCount, 0f);
            else if (deploymentAmmoSupplyTruck)
                ShowButton(CommandButtonType.AmmoResupplyButton, 0f);
            else if (deploying)
                ShowButton(CommandButtonType.HealingButton, 0f);
            else if (deploymentMedics)
                ShowButton(CommandButtonType.MedicineHealButton, 0f);
            else if (foundRepair)
            {
                ShowButton(CommandButtonType.RepairButton, 0f);
                ShowButton(CommandButtonType.BridgeDeployButton, 0f);
            }
            else if (deployFighterCount > 0)
            {
                if (fightShipInMoving)
                {
                    ShowButton(CommandButtonType.DeployFighterButton, deployFighterCount, 0f);
                    StuckButton(CommandButtonType.DeployFighterButton, fightShipReloadTime);
                }
                else
                    ShowButton(CommandButtonType.DeployFighterButton, deployFighterCount, fightShipReloadTime);
            }

            // Banzai comes first, then the other charge buttons, demolition, the tow buttons, fuel
            // supply and bombers.
            if (banzaiChargeAvaliable)
                ShowButton(CommandButtonType.BanzaiChargeButton, banzaiChargeReloadTime);
            else if (panzerfaustCount > 0)
                ShowButton(CommandButtonType.PanzerfaustButton, panzerfaustCount, 0f);
            else if (atgrCount > 0)
                ShowButton(CommandButtonType.GrenadeATButton, atgrCount, 0f);
            else if (tntKitCharges > 0)
                ShowButton(CommandButtonType.LayTNTButton, tntKitCharges, 0f);
            else if (mineKitCharges > 0)
                ShowButton(alternativeProjectileSystemEnabled ? CommandButtonType.LayMine2Button : CommandButtonType.LayMineButton, mineKitCharges, 0f);
            else if (canDemolish)
                ShowButton(CommandButtonType.DemolishButton, 0f);
            else if (haveTemporaryRescueTower)
            {
                ShowButton(CommandButtonType.RescueTowButton, 0f);
                if (haveAtLeastOneTowedUnit)
                    StuckButton(CommandButtonType.RescueTowButton);
            }
            else if (haveTemporaryTower)
            {
                ShowButton(CommandButtonType.TowButton, 0f);
                if (haveActiveTow)
                    StuckButton(CommandButtonType.TowButton);
            }
            else if (haveTow)
            {
                ShowButton(CommandButtonType.RequestTowButton, 0f);
                if (haveActiveTow)
                    StuckButton(CommandButtonType.RequestTowButton);
            }
            else if (deploymentFuelSupplyTruck)
                ShowButton(CommandButtonType.FuelResupplyButton, 0f);
            else if (deployBomberCount > 0)
            {
                if (fightShipInMoving)
                {
                    ShowButton(CommandButtonType.DeployBomberButton, deployBomberCount, 0f);
                    StuckButton(CommandButtonType.DeployBomberButton, fightShipReloadTime);
                }
                else
                    ShowButton(CommandButtonType.DeployBomberButton, deployBomberCount, fightShipReloadTime);
            }

            // Firepower 2 ammo comes before improved HE, grenades, torpedo bombers, reinforcement
            // and APCR ammo.
            if (firePower2AmmoCount > 0)
                ShowButton(CommandButtonType.AttackWithFirepower2Button, firePower2AmmoCount, 0f);
            else if (improvedHECount > 0)
                ShowButton(CommandButtonType.AttackWithImprovedHEButton, improvedHECount, 0f);
            else if (childrenCount > 0)
                ShowButton(alternativeGrenadeProjectileSystemEnabled ? CommandButtonType.FragGrenadesButton : CommandButtonType.GrenadeButton, childrenCount, 0f);
            else if (deployTorpedoBomberCount > 0)
            {
                if (fightShipInMoving)
                {
                    ShowButton(CommandButtonType.DeployTorpedoBomberButton, deployTorpedoBomberCount, 0f);
                    StuckButton(CommandButtonType.DeployTorpedoBomberButton, fightShipReloadTime);
                }
                else
                    ShowButton(CommandButtonType.DeployTorpedoBomberButton, deployTorpedoBomberCount, fightShipReloadTime);
            }
            else if (reinforcementPoints > 0)
                ShowButton(CommandButtonType.ReinforceButton, reinforcementPoints, 0f);
            else if (apcrCount > 0)
                ShowButton(CommandButtonType.AttackWithAPCRButton, apcrCount, 0f);

            // A suffering unit with a medkit puts the Medkit button ahead of the repair kit;
            // otherwise Medkit appears only when no repair kit exists.
            if (rotate)
                ShowButton(CommandButtonType.EmergencySuppliesButton, 0f);
            else if (moveBack)
                ShowButton(CommandButtonType.MedkitButton, 0f);
            else if (hasRepair)
                ShowButton(CommandButtonType.RepairkitButton, 0f);
            else if (hasMedkit)
                ShowButton(CommandButtonType.MedkitButton, 0f);
            else if (deploymentTransferTruck)
                ShowButton(CommandButtonType.TransferSupplyButton, 0f);
        }

        // Applies the gathered button states in the same way as the factory exit.
        ApplyNewStates();
    }
}
