/*
 * Server-side handling of one unit order. It rejects orders that the unit's current condition
 * forbids and either queues a queue-flagged order behind the running one or lets it run at once. A
 * unit in the middle of a stance change takes the new order straight away. Instant orders such as
 * stances, kits, unloading and buying change state in a first switch and return. The remaining
 * orders resolve Default targets and are handed to a gunner or the driver in a second switch, then
 * finish through SetupCommand and, when the driver reports a finished move, CompleteCommand.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Kite;

public partial class ServerUnit
{
    /// <summary>
    /// Returns Fail when the order is refused, Processed when it is queued, delegated, redirected
    /// or set up as the current command, and Processed|Success when it takes effect at once. The
    /// method may change cmd's flags, commandType, forceCommand, targetUnit and offset, so callers
    /// should not reuse the object afterwards. clearQueue only matters on the stance-change path
    /// and in the final SetupCommand call. It recurses into itself for SetStand and SetLay, and it
    /// calls ExecuteCommand on crew and target units.
    /// </summary>
    public CommandResult ExecuteCommand(UnitCommand cmd, bool clearQueue = true)
    {
        // Both tutorial events fire before any of the checks below, so they are reported even for
        // an order that is then refused.
        if (cmd.useLineFormation && MonoBehaviourSingleton<MissionHelper>.instance.IsServerEventActive(TutorialServerEventType.FormationUsed))
        {
            MonoBehaviourSingleton<Mission>.instance.TutorialServerEvent(TutorialServerEventType.FormationUsed, this);
        }
        if (cmd.IsSkillType() && MonoBehaviourSingleton<MissionHelper>.instance.IsServerEventActive(TutorialServerEventType.SkillUsed))
        {
            MonoBehaviourSingleton<Mission>.instance.TutorialServerEventExecuteCommand(TutorialServerEventType.SkillUsed, this, cmd.commandType);
        }

        // While the current driver is a parachute driver, every order is refused, including
        // instant ones such as stances and kits.
        if (state.currentDriverState.prototype != null && state.currentDriverState.prototype.type == DriverType.ParachuteDriver)
        {
            return CommandResult.Fail;
        }

        // Invalid if current selected is the unit itself
        if (cmd.targetUnit == this && cmd.commandType != UnitCommandType.DeployFighter && (!(HasSelfTargetingGunner() &&
            UnitCommand.IsSelfTargetableCommand(cmd.commandType))))
        {
            // DeployFighter may target the unit itself, and so may a command type that
            // IsSelfTargetableCommand accepts when the unit has a self-targeting gunner; every
            // other self-targeted order ends here.
            return CommandResult.Fail;
        }

        // A suffering unit accepts only UseMedkit and the two behaviour switches. Because of that,
        // UseMedkit below can assume it may be the only useful order in this state.
        if (state.isSuffering && cmd.commandType != UnitCommandType.UseMedkit && cmd.commandType != UnitCommandType.SetOffensive && cmd.commandType != UnitCommandType.SetDefensive)
        {
            return CommandResult.Fail;
        }

        // During a banzai charge, whether it comes from the current command type or from
        // IsBanzaiCharge, lying orders are refused; every other order passes this check.
        if ((currentCommand != null) && (currentCommand.commandType == UnitCommandType.AttackUnitWithBanzaiCharge || IsBanzaiCharge()))
        {
            if (cmd.commandType == UnitCommandType.SetLay || cmd.commandType == UnitCommandType.SetBaseLay)
            {
                return CommandResult.Fail;
            }
        }
        // Starts from the GroupDefault flag. It becomes true further down when a Default order is
        // resolved, and it is passed to gunner selection as the force argument.
        bool forceCommand = cmd.flags.HasFlag(CommandFlags.GroupDefault);

        // Set here so the value is already on cmd if it is queued a few steps below; the same
        // assignment is repeated later, after forceCommand may have been switched on by Default
        // resolution.
        if (IsBuilding())
        {
            if (cmd.IsAttacking() || cmd.IsAttackingPoint())
            {
                cmd.forceCommand = !forceCommand;   // Order to use these weapons are forced, cannot be queued, etc.
            }
        }

        // Queue requests: the request bit is consumed, the order is marked as queue-originated (or
        // the movement group refreshes its members' queue state), and the order is either queued
        // or allowed to fall through and run now.
        if ((cmd.flags & CommandFlags.QueueCommand) != 0)
        {
            cmd.flags &= ~CommandFlags.QueueCommand;
            // When the group already runs a queue-originated order, only the members' queue state
            // is refreshed. Otherwise both the running command and the new one get
            // QueueOriginated.
            if (movementGroup != null && movementGroup.IsQueueOriginatedCommand())
            {
                movementGroup.UpdateCommandQueueStateForMembers();
            }
            else
            {
                if (currentCommand != null)
                {
                    currentCommand.flags |= CommandFlags.QueueOriginated;
                    // state.currentCommandFlags mirrors currentCommand.flags, so it has to be
                    // rewritten whenever those flags change.
                    state.currentCommandFlags = currentCommand.flags;
                }
                cmd.flags |= CommandFlags.QueueOriginated;
            }

            // Bypass needs agreement from both sides: the new order must allow it, and the running
            // order must allow it or be missing.
            bool bypassQueue = cmd.CanBypassQueue() &&
                (currentCommand == null || currentCommand.AllowsQueueBypass());
            // With no current order there is nothing to queue behind, so the order runs at once.
            if (currentCommand != null && currentCommand.commandType != UnitCommandType.None && !bypassQueue)
            {
                // The supply approach order is issued before queuing, so it starts even though the
                // supply order itself waits in the queue. The queued order returns Processed and
                // none of the checks below run for it now.
                IssueSupplyApproachCommandOnDemand(cmd);
                QueueCommand(cmd);
                return CommandResult.Processed;
            }
        }
        // Checks for whether it can accept a stance, or it is prohibited
        if (cmd.IsStanceChanging() && !CanAcceptStance(cmd.commandType))
        {
            // Stance orders the unit cannot accept fail here, after queue handling, so a queued
            // stance order is only checked when it runs later.
            return CommandResult.Fail;
        }

        // While the unit is changing stance, the new order always becomes current at once and the
        // method returns Processed; none of the later switches run for it.
        if (IsStanceChanging())
        {
            if (cmd.IsStanceChanging())
            {
                // Current one is not stance changing, allow it;
                if (!currentCommand.IsStanceChanging())
                {
                    // The queue is emptied and the interrupted non-stance order is put back as its
                    // only entry, so it resumes after the stance change.
                    commandQueue.Clear();
                    AddEvent(new OnClearCommandQueueEvent());
                    QueueCommand(currentCommand);
                }
                else
                {
                    // Current one is also stance changing, check more.
                    if (cmd.commandType == UnitCommandType.SetLay || cmd.commandType == UnitCommandType.SetStand)
                    {
                        // Two stance orders in a row toggle. With SetLay running, an incoming
                        // SetLay or SetStand becomes SetStand, and with SetStand running it
                        // becomes SetLay. For example, a SetLay arriving while SetLay is current
                        // is executed as SetStand.
                        if (currentCommand.commandType == UnitCommandType.SetLay)
                        {
                            cmd.commandType = UnitCommandType.SetStand;
                        }
                        else if (currentCommand.commandType == UnitCommandType.SetStand)
                        {
                            cmd.commandType = UnitCommandType.SetLay;
                        }
                    }
                }
            }
            else if (clearQueue)
            {
                // A non-stance order clears the queue only when clearQueue is true; with false the
                // existing queue is kept behind it.
                commandQueue.Clear();
                AddEvent(new OnClearCommandQueueEvent());
            }
            SetCurrentCommand(cmd);
            return CommandResult.Processed;
        }

        else if (prototype.type == UnitType.Infantry && cmd.forceCommand)
        {
            state.baseStance = UnitState.Stance.Standing;
            if (state.stance != UnitState.Stance.Standing)
            {
                ExecuteCommand(new UnitCommand(UnitCommandType.SetStand), true);
            }
            cmd.forceCommand = false;
        }

        if (prototype.auxType == AuxiliaryType.DiggedHole && cmd.commandType != UnitCommandType.UnloadAllUnit)
        {
            // A dug hole forwards every order except UnloadAllUnit to its first crew unit and
            // reports Processed whatever that unit returns. With an empty crew the order falls
            // through and is handled by the hole itself.
            if (crewManager.units.Count != 0)
            {
                crewManager.units.ElementAt(0).ExecuteCommand(cmd);
                return CommandResult.Processed;
            }
        }

        // Mines
        if (IsWarship() && cmd.commandType == UnitCommandType.LayMine)
        {
            // With mines in stock, a warship's LayMine always returns Processed|Success. A mine is
            // spent and fired only when a mine kit gunner exists and is not reloading, and then
            // the sea-mine timer and counter restart. With no mines left, the order continues to
            // the ground-attack handling below.
            if (state.resources.mine > 0)
            {
                var gunner = GetGunner(GunnerType.MineKit);
                if (gunner != null)
                {
                    if (!gunner.state.isReloading)
                    {
                        state.resources.Shoot(AmmoType.Mine, 1f, false, false, false);
                        gunner.serverWeapon.ShootTime();
                        laySeaMineTimer = 0;
                        laySeaMineCounter = 3f;
                    }
                }
                return CommandResult.Processed | CommandResult.Success;
            }
        }

        // Instant orders change state and return here. Tow, untow, stop, RAM and banzai orders are
        // either absorbed or checked, then break out to the second switch for driver or gunner
        // setup.
        switch (cmd.commandType)
        {
            case UnitCommandType.DebugKillUnit:
                // Units that cannot be targeted keep their hp, but the order still reports
                // success.
                if (IsTargetable())
                {
                    state.hp = 0;
                }
                return CommandResult.Processed | CommandResult.Success;
            case UnitCommandType.Teleport:
                Teleport(cmd.targetPoint, true);
                return CommandResult.Processed | CommandResult.Success;
            case UnitCommandType.SetOffensive:
                state.behaviour = UnitState.Behaviour.Offensive;
                return CommandResult.Processed | CommandResult.Success;
            case UnitCommandType.SetDefensive:
                state.behaviour = UnitState.Behaviour.Defensive;
                // Going defensive also drops the primary gunner's current order and marks the unit
                // out of combat.
                if (primaryGunner != null)
                {
                    primaryGunner.ResetCommand();
                }
                damageSystem.SetOutOfCombat(true);
                return CommandResult.Processed | CommandResult.Success;
            case UnitCommandType.SetBaseLay:
                state.baseStance = UnitState.Stance.Lying;
                // The recursive SetLay uses clearQueue true, so it clears any queued orders
                // through the stance-change path.
                if (state.stance != UnitState.Stance.Lying)
                {
                    ExecuteCommand(new UnitCommand(UnitCommandType.SetLay), true);
                }
                return CommandResult.Processed | CommandResult.Success;
            case UnitCommandType.SetBaseStand:
                state.baseStance = UnitState.Stance.Standing;
                if (state.stance != UnitState.Stance.Standing)
                {
                    ExecuteCommand(new UnitCommand(UnitCommandType.SetStand), true);
                }
                return CommandResult.Processed | CommandResult.Success;
            case UnitCommandType.SetFortified:
            {
                // Only ground vehicles without a master unit can fortify, and only if the model
                // has the matching fortified model and the owning player has the skill for this
                // subtype. Every other case still reports success and changes nothing.
                if (IsGroundVehicle() && !HasMasterUnit())
                {
                    var vehicleModel = (VehicleServerModel)(object)serverModel;
                    bool canSetFortified = vehicleModel.hasFortifiedModel &&
                        MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(state.player, SkillType.SandbagCover, prototype.subtype);
                    bool canSetFortifiedBunker = vehicleModel.hasFortifiedBunkerModel &&
                        MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(state.player, SkillType.SandbagBunker, prototype.subtype);
                    if (canSetFortified || canSetFortifiedBunker)
                    {
                        // Fortifying needs remaining protection hp. When both bunker and plain
                        // sandbags are possible, the bunker wins and only isFortifiedBunker is
                        // set.
                        if (state.protectionHp > 0)
                        {
                            if (currentDriver != null)
                            {
                                currentDriver.RequestMove(cmd, this, false);
                            }
                            if (canSetFortifiedBunker)
                            {
                                state.isFortifiedBunker = true;
                            }
                            else
                            {
                                state.isFortified = true;
                            }
                        }
                    }
                }
                return CommandResult.Processed | CommandResult.Success;
            }
            case UnitCommandType.ClearFortified:
                state.isFortified = false;
                state.isFortifiedBunker = false;
                return CommandResult.Processed | CommandResult.Success;
            case UnitCommandType.SetHiding:
                // Hiding needs a fortified model and a visibility mask equal to exactly the
                // owner's team flag, that is, the unit is seen only by its own team. The driver is
                // asked to stop moving toward the hide with the same command.
                if (prototype.feedback.fortifiedModel != null && state.canBeSeenByTeams == UnitProximitySystem.TeamIdToFlag(MonoBehaviourSingleton<GameLogic>.instance.GetPlayer(state.player).team))
                {
                    if (currentDriver != null)
                    {
                        currentDriver.RequestMove(cmd, this, false);
                    }
                    state.isHiding = true;
                }
                return CommandResult.Processed | CommandResult.Success;
            case UnitCommandType.OpenHatch:
                state.hatchOpened = true;
                return CommandResult.Processed | CommandResult.Success;
            case UnitCommandType.CloseHatch:
                state.hatchOpened = false;
                return CommandResult.Processed | CommandResult.Success;
            case UnitCommandType.UseMedkit:
                // The medkit is spent only while suffering. hp is set to the suffer limit plus the
                // medkit bonus, both read as percentages and capped at 1. For example, a limit of
                // 20 and a bonus of 30 give hp 0.5.
                if (state.isSuffering)
                {
                    if (state.resources.medkit)
                    {
                        damageSystem.SetSuffering(false, false);
                        state.resources.medkit = false;
                        state.hp = Mathf.Min(DamageSystemPrototype.instance.sufferLimit * 0.01f + SkillSystemPrototype.instance.skillParams.medkitExtraHP * 0.01f, 1f);
                    }
                }
                return CommandResult.Processed | CommandResult.Success;
            case UnitCommandType.UseRepairkit:
                // The kit is spent only when the gun, engine or tracks are damaged. The repair
                // itself happens over repairKitUseDuration through the countdown and is not
                // applied here.
                if (state.gunDamaged || state.engineDamaged || state.trackDamaged)
                {
                    if (state.resources.repairkit)
                    {
                        state.repairKitUsingCountdown = SkillSystemPrototype.instance.skillParams.repairKitUseDuration;
                        state.resources.repairkit = false;
                    }
                }
                return CommandResult.Processed | CommandResult.Success;
            case UnitCommandType.UseEmergencySupplies:
                // Each resource the prototype actually carries is raised by the configured
                // percentage and capped at 1. For example, ammoAP at 0.8 with an ammo value of 30
                // becomes 1.0, not 1.1. The supplies are spent once any resource was refilled or
                // not.
                if (state.resources.emergencySupplies)
                {
                    // Allow out-of-ammo vehicles to use emergency supplies
                    if (prototype.ammoAP > 0) state.resources.ammoAP = Mathf.Min(state.resources.ammoAP + SkillSystemPrototype.instance.skillParams.emergencySuppliesAmmo * 0.01f, 1f);
                    if (prototype.ammoHE > 0) state.resources.ammoHE = Mathf.Min(state.resources.ammoHE + SkillSystemPrototype.instance.skillParams.emergencySuppliesAmmo * 0.01f, 1f);
                    if (prototype.ammoBullet > 0) state.resources.ammoBullet = Mathf.Min(state.resources.ammoBullet + SkillSystemPrototype.instance.skillParams.emergencySuppliesAmmo * 0.01f, 1f);
                    if (prototype.fuel > 0) state.resources.fuel = Mathf.Min(state.resources.fuel + SkillSystemPrototype.instance.skillParams.emergencySuppliesFuel * 0.01f, 1f);
                    state.resources.emergencySupplies = false;
                }
                return CommandResult.Processed | CommandResult.Success;
            case UnitCommandType.UnloadAllUnit:
                // Infantry ignore this order but still report success.
                if (!IsInfantry())
                {
                    crewManager.UnloadAllUnit(cmd.targetPoint);
                }
                return CommandResult.Processed | CommandResult.Success;
            case UnitCommandType.UnloadToPoint:
                    ExecuteUnloadToPoint(cmd.targetPoint);
                    return CommandResult.Processed | CommandResult.Success;
            case UnitCommandType.UnloadPassengers:
                if (!IsInfantry())
                {
                    crewManager.UnloadPassengers(cmd.targetPoint);
                }
                // Carriers also release every stored cargo unit at the target point, in addition
                // to unloading passengers.
                if (IsCarrier())
                {
                    cargoManager.UnStoreAllUnits(cmd.targetPoint, true, true);
                }
                return CommandResult.Processed | CommandResult.Success;
            case UnitCommandType.UnloadUnit:
                if (!IsInfantry() && !IsWatercraft())
                {
                    crewManager.UnloadUnit(cmd.targetUnit);
                }
                return CommandResult.Processed | CommandResult.Success;
            case UnitCommandType.RequestTow:
            case UnitCommandType.RequestRescueTow:
                // A tow request is valid if either unit can tow the other, in either direction, or
                // if either can rescue-tow the other. An impossible request is absorbed as success
                // with nothing done. A valid one continues to the driver request in the second
                // switch.
                bool towIsOkay = (CheckTowingPotential(this, cmd.targetUnit) && CheckTowing(this, cmd.targetUnit)) ||
                    (CheckTowingPotential(cmd.targetUnit, this) && CheckTowing(cmd.targetUnit, this));
                bool towIsRescue = CheckRescueTowing(cmd.targetUnit, this) || CheckRescueTowing(this, cmd.targetUnit);
                if (!towIsOkay && !towIsRescue)
                {
                    return CommandResult.Processed | CommandResult.Success;
                }
                break;
            case UnitCommandType.UnTow:
            case UnitCommandType.RescueUnTow:
                // With no slave and no master unit there is nothing to untow, so the order ends as
                // a success.
                if (!HasSlaveUnit() && !HasMasterUnit())
                {
                    return CommandResult.Processed | CommandResult.Success;
                }
                break;
            case UnitCommandType.Tow:
            case UnitCommandType.RescueTow:
                // Towing drops any fortification before the driver takes the order.
                state.isFortified = false;
                state.isFortifiedBunker = false;
                break;
            case UnitCommandType.ReturnToParentRepairUnit:
            case UnitCommandType.Stop:
                // Stopping releases manual flak and frees the engineer slot held on the current
                // target. The slot index is reset to -1 afterwards, so that index must still be
                // valid at this point.
                if (HasFiringManualFlak())
                {
                    ResetManualFlak(true);
                }
                if (currentCommand?.IsEngineeringCommand() == true && currentCommand?.targetUnit != null)
                {
                    currentCommand.targetUnit.usedEngineerSlots[currentEngineerSlotIdx] = null;
                }
                currentEngineerSlotIdx = -1;
                {
                    // A player-issued stop during a tow request also stops the partner unit. An
                    // Internal stop does not, so the partner's own internal stop does not
                    // propagate back.
                    bool towingTowCommand = currentCommand?.commandType == UnitCommandType.RequestTow && currentCommand?.targetUnit != null && (cmd.flags & CommandFlags.Internal) == 0;
                    bool towingRescueTowCommand = currentCommand?.commandType == UnitCommandType.RequestRescueTow && currentCommand?.targetUnit != null && (cmd.flags & CommandFlags.Internal) == 0;
                    if (towingTowCommand || towingRescueTowCommand)
                    {
                        currentCommand.targetUnit.InternalStopCommand();
                    }
                }
                if (cmd.commandType == UnitCommandType.None && cmd.flags.HasFlag(CommandFlags.PlayerCommand)) 
                {
                    tempDisableGunnersTimer = DamageSystemPrototype.instance.tempDisableGunnersTime;
                }
                // Satchel charges stay busy through a stop; all other units become non-busy. The
                // order then continues to the Stop case of the second switch.
                if (prototype.type != UnitType.SatchelCharge) {
                    SetToNonBusy();
                }
                break;
            case UnitCommandType.DetonateTNT:
                // Only TNT and satchel charge units can detonate; any other unit fails.
                if (prototype.type == UnitType.TNT || prototype.type == UnitType.SatchelCharge)
                {
                    damageSystem.DetonateBombCharge(prototype.type);
                    return CommandResult.Processed | CommandResult.Success;
                }
                else
                {
                    return CommandResult.Fail;
                }
            case UnitCommandType.UseSmokeGrenade:
                // The first smoke launcher that still has ammo is activated. If none has ammo, the
                // order reports Processed without Success.
                for (int i = 0, count = gunners.Length; i < count; ++i)
                {
                    if (gunners[i].weaponInfo.gunnerType == GunnerType.SmokeGrenadeLauncher && gunners[i].serverWeapon.GetAmmoCount() > 0)
                    {
                        ((ServerSmokeGrenadeLauncher)(gunners[i].serverWeapon)).Activate();
                        return CommandResult.Processed | CommandResult.Success;
                    }
                }
                return CommandResult.Processed;
            case UnitCommandType.AttackUnitWithRAM:
                {
                    // Without the RAM skill the order is absorbed as a success. With it, the order
                    // goes on to the default driver request below.
                    bool isSkillAvailable = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(state.player, SkillType.RAM, prototype.subtype);
                    if (!isSkillAvailable)
                    {
                        return CommandResult.Processed | CommandResult.Success;
                    }
                }
                break;
            case UnitCommandType.AttackUnitWithBanzaiCharge:
            case UnitCommandType.AttackMoveWithBanzaiCharge:
                {
                    Gunner banzaiCharge = GetGunner(GunnerType.BanzaiCharge);
                    // The banzai gunner must exist and have a nextShotTime of zero; otherwise the
                    // order is absorbed as a success without charging.
                    if (banzaiCharge == null || banzaiCharge.state.nextShotTime != 0)
                    {
                        return CommandResult.Processed | CommandResult.Success;
                    }
                }
                break;
            case UnitCommandType.BuyUnit:
                // The buying orders do something only on factory units, but they report success on
                // any unit. intParam carries the PlayerId for each of them.
                if (prototype.factoryType != FactoryType.None)
                {
                    PrepareItemToBuy((PlayerId)cmd.intParam, cmd.intParam2); // cmd.intparam = PlayerId, cmd.intparam2 = UnitPrototype.Id
                }
                return CommandResult.Processed | CommandResult.Success;
            case UnitCommandType.ConfirmBuying:
                if (prototype.factoryType != FactoryType.None)
                {
                    ConfirmBuying((PlayerId)cmd.intParam);
                }
                return CommandResult.Processed | CommandResult.Success;
            case UnitCommandType.CancelBuying:
                if (prototype.factoryType != FactoryType.None)
                {
                    CancelBuying((PlayerId)cmd.intParam);
                }
                return CommandResult.Processed | CommandResult.Success;
            case UnitCommandType.RemoveBoughtUnit:
                if (prototype.factoryType != FactoryType.None)
                {
                    RemoveItemFromBuying((PlayerId)cmd.intParam, cmd.intParam2); // cmd.intparam = PlayerId, cmd.intparam2 = BuyingState.Queue Index.
                }
                return CommandResult.Processed | CommandResult.Success;
        }

        // Set by the second switch when a gunner or driver has taken the order, and passed to
        // SetupCommand at the end.
        bool setupCommand = false;

        if (cmd.commandType == UnitCommandType.Default)
        {
            // PreProcessDefaultCommand can consume the order completely, but only a result equal
            // to Processed alone ends it here. Otherwise the type is resolved from the target, and
            // the resolved order is always treated as forced.
            CommandResult ret = PreProcessDefaultCommand(cmd, cmd.flags.HasFlag(CommandFlags.QueueCommand));
            if (ret == CommandResult.Processed)
            {
                return CommandResult.Processed;
            }
            cmd.commandType = GetDefaultCommand(cmd.targetUnit);
            forceCommand = true;    // force the command on default targets. (manual attack)
        }

        if (cmd.IsMovementType())
        {
            // The tutorial move event counts only movement orders that carry PlayerCommand.
            if (MonoBehaviourSingleton<MissionHelper>.instance.IsServerEventActive(TutorialServerEventType.MoveCommand))
            {
                if (cmd.flags.HasFlag(CommandFlags.PlayerCommand))
                {
                    MonoBehaviourSingleton<Mission>.instance.TutorialServerEvent(TutorialServerEventType.MoveCommand, this);
                }
            }
        }

        if (IsWarship())
        {
            // A warship attack order only sets the focus target and plays an attack voice report;
            // no gunner or driver is set up.
            if (cmd.commandType == UnitCommandType.AttackUnit || cmd.commandType == UnitCommandType.Default)
            {
                focusTarget = cmd.targetUnit;
                AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Attack, VoiceLibrary.ReportCause.Success, VoiceLibrary.ReportChannel.Transmission));
                return CommandResult.Processed;
            }
        }

        // A Default order that GetDefaultCommand could not turn into a concrete type fails here.
        if (cmd.commandType == UnitCommandType.Default)
        {
            return CommandResult.Fail;
        }

        if (cmd.commandType == UnitCommandType.AmmoResupply && cmd.targetUnit != null)
        {
            // Resupplying infantry is turned around: the infantry unit runs AmmoSelfSupply with
            // this unit as its source, and this unit sets up nothing itself.
            if (cmd.targetUnit.IsInfantry())
            {
                cmd.targetUnit.ExecuteCommand(new UnitCommand(UnitCommandType.AmmoSelfSupply, this));
                return CommandResult.Processed;
            }
        }
        // An airborne aircraft ignores every non-internal order but still reports Processed.
        if (IsAirborneAircraft() && ((cmd.flags & CommandFlags.Internal) == 0))
            return CommandResult.Processed;

        if (IsBuilding())
        {
            if (cmd.IsAttacking() || cmd.IsAttackingPoint())
            {
                // Building weapon orders skip the gunner switch and go straight to SetupCommand
                // with setupCommand false.
                cmd.forceCommand = !forceCommand;   // Order to use these weapons are forced, cannot be queued, etc.
                SetupCommand(cmd, false, clearQueue);
                return CommandResult.Processed;
            }
        }

        // Only driver RequestMove calls that store their result change this. A Completed result
        // ends the order right after setup.
        DriverBase.MoveRequestResult driverResult = DriverBase.MoveRequestResult.None;

        switch (cmd.commandType)
        {
            // for units whose primaryGunner will be selected
            case UnitCommandType.AttackUnitWithSatchelCharge:
            case UnitCommandType.AttackUnitWithBanzaiCharge:
            case UnitCommandType.Heal:
            case UnitCommandType.Repair:
            case UnitCommandType.DeployBridge:
            case UnitCommandType.ExecuteRepair:
            case UnitCommandType.AmmoResupply:
            case UnitCommandType.ExecuteAmmoResupply:
            case UnitCommandType.AmmoSelfSupply:
            case UnitCommandType.FuelResupply:
            case UnitCommandType.ExecuteFuelResupply:
            case UnitCommandType.TransferSupply:
            case UnitCommandType.Demolish:
            case UnitCommandType.DisarmMine:
            case UnitCommandType.AttackUnit:
            case UnitCommandType.AttackUnitWithGrenade:
            case UnitCommandType.AttackUnitWithPanzersfaust:
            case UnitCommandType.AttackUnitWithGrenadeAT:
                // Repairing or bridging a bridge unit retargets the order to the repair target
                // that GetBridgeRepairTarget picks from this unit's position. If there is none,
                // the order fails.
                if (cmd.commandType == UnitCommandType.DeployBridge || cmd.commandType == UnitCommandType.Repair)
                {
                    if (cmd.targetUnit != null)
                    {
                        if (cmd.targetUnit.IsBridge())
                        {
                            cmd.targetUnit = cmd.targetUnit.GetBridgeRepairTarget(ServerPosition);
                            if (cmd.targetUnit == null)
                            {
                                return CommandResult.Fail;
                            }
                        }
                    }
                }
                {
                    bool setupGunner = true;
                    Gunner suitableGunner = null;

                    // A gunner is looked for against the target unit first. If none fits, one that
                    // can hit the target's crew is used and the order is flagged TargetCrew.
                    if (cmd.targetUnit != null)
                    {
                        suitableGunner = GetSuitableGunnerAgainstTarget(cmd.targetUnit, cmd, forceCommand);
                    }

                    // You could attack target crew even if the vehicle is opened.
                    if (suitableGunner == null)
                    {
                        suitableGunner = CheckTargetCrewForAttack(cmd, forceCommand);
                        if (suitableGunner != null)
                        {
                            cmd.flags |= CommandFlags.TargetCrew;
                        }
                    }

                    // Adaptive commands switch the primary gunner to the suitable one, resetting
                    // the old one unless it is an ammo or fuel supply manager. Other commands only
                    // need a suitable gunner to exist and keep the current primary.
                    if (IsAdaptiveGunnerCommand(cmd.commandType))
                    {
                        if (suitableGunner != null)
                        {
                            if (primaryGunner != null && primaryGunner.weaponInfo.gunnerType != GunnerType.AmmoSupplyManager && primaryGunner.weaponInfo.gunnerType != GunnerType.FuelSupplyManager)
                            {
                                primaryGunner.ResetCommand();
                            }
                            // If the switch reports false, the primary gunner does not get the
                            // command, but setupCommand is still set as long as a primary exists.
                            setupGunner = SwitchPrimaryGunner(suitableGunner);
                        }
                        else
                        {
                            return CommandResult.Fail;
                        }
                    }
                    else if (suitableGunner == null)
                    {
                        return CommandResult.Fail;
                    }

                    if (primaryGunner != null)
                    {
                        if (setupGunner)
                        {
                            primaryGunner.SetCommand(cmd);
                        }
                        setupCommand = true;
                    }

                    // For repair and bridge work the target records this unit as its repair
                    // manager. All other orders in this group get a supply approach order if one
                    // is needed.
                    if((cmd.commandType == UnitCommandType.Repair || cmd.commandType == UnitCommandType.DeployBridge) && cmd.targetUnit != null)
                    {
                        cmd.targetUnit.repairManager = this;
                    }
                    else{
                        IssueSupplyApproachCommandOnDemand(cmd);    
                    }
                }
                break;
            case UnitCommandType.MedicineHeal:
            case UnitCommandType.ExecuteMedicineHeal:
                {
                    Gunner suitableGunner = null;

                    if (cmd.targetUnit != null)
                    {
                        suitableGunner = GetSuitableGunnerAgainstTarget(cmd.targetUnit, cmd, forceCommand);
                    }

                    // Healing always needs a suitable gunner. It is given the command only when
                    // the switch to it succeeds, yet the order counts as set up either way.
                    if (suitableGunner == null)
                    {
                        return CommandResult.Fail;
                    }

                    if (SwitchPrimaryGunner(suitableGunner))
                    {
                        suitableGunner.ResetCommand();
                        suitableGunner.SetCommand(cmd);
                    }
                    setupCommand = true;
                }
                break;
            case UnitCommandType.AttackGroundWithSatchelCharge:
            case UnitCommandType.DeployHeavyGun:
            case UnitCommandType.LayTNT:
            case UnitCommandType.LayMine:
            case UnitCommandType.AttackGroundWithSmokeGrenade:
            case UnitCommandType.AttackGround:
            case UnitCommandType.AttackGroundWithGrenade:
            case UnitCommandType.AttackGroundWithPanzerfaust:
            case UnitCommandType.AttackGroundWithGrenadeAT:
            case UnitCommandType.AimAtGround:
                // Infantry pick the first gunner that suits the command type and can attack
                // ground, and make it primary. Other units must already have such a primary
                // gunner.
                if (GetUnitType() == UnitType.Infantry)
                {
                    Gunner suitableGunner = null;
                    for (var i = 0; i < gunners.Length; ++i)
                    {
                        if (!gunners[i].IsSuitableForCommandType(cmd.commandType))
                            continue;
                        if (gunners[i].CanAttackGround())
                        {
                            suitableGunner = gunners[i];
                            break;
                        }
                    }
                    if(suitableGunner != null)
                    {
                        if(primaryGunner!= null)
                            primaryGunner.ResetCommand();
                        SwitchPrimaryGunner(suitableGunner);
                    }
                    else
                    {
                        return CommandResult.Fail;
                    }
                    if(cmd.commandType == UnitCommandType.DeployHeavyGun)
                    {
                        // Deploying a heavy gun marks the infantry unit busy before the gunner
                        // accepts the command.
                        state.isBusy = true;
                    }
                }
                else if (primaryGunner == null || !primaryGunner.CanAttackGround() || !primaryGunner.IsSuitableForCommandType(cmd.commandType))
                {
                    return CommandResult.Fail;
                }

                if(primaryGunner != null)
                {
                    // The primary gunner may still reject the command; then the whole order fails
                    // and SetupCommand is not reached.
                    if(!primaryGunner.SetCommand(cmd))
                    {
                        return CommandResult.Fail;
                    }
                    else
                    {
                        setupCommand = true;
                    }
                }
                break;
            case UnitCommandType.UndeployHeavyGun:
                // A repeated undeploy order is ignored.
                if (currentCommand?.commandType == UnitCommandType.UndeployHeavyGun)
                {
                    break;
                }

                // The first crew unit's deployer weapon is told to undeploy. setupCommand stays
                // false, so SetupCommand gets the order without gunner or driver setup.
                if(crewManager!= null && crewManager.units.Count > 0)
                {
                    var crew = crewManager.units.First();
                    var weapon = crew.TryGetDeployerWeapon();
                    if(weapon != null)
                    {
                        var d = weapon as ServerDeployableUnitDeployer;
                        d.SetupUndeploy();
                    }
                }                
                
                break;
            case UnitCommandType.DeployCargo:
                // Trains unload all cargo directly, and other units pass the order to the primary
                // gunner. In both cases setupCommand is false.
                if (IsTrain())
                {
                    UnloadAllCargo(); // Only trains can do this.
                }
                else if (primaryGunner != null)
                {
                    primaryGunner.SetCommand(cmd);
                }
                setupCommand = false;
                break;
            case UnitCommandType.Stop:
                if (currentDriver != null)
                {
                    // The driver is asked to stop, and its result may complete the order at the
                    // end of the method.
                    driverResult = currentDriver.RequestMove(cmd, this);
                }
                bool moveRequestInternal = (cmd.flags & CommandFlags.Internal) != 0;
                ResetAllGunnerCommands(moveRequestInternal);

                if(primaryGunner != null && primaryGunner.IsSpecialGunner())
                {
                    setupCommand = true;
                }
                else
                {
                    // Special gunners keep the stop set up as their command. Otherwise it depends
                    // on IsFreeDriverCommand for Stop.
                    setupCommand = IsFreeDriverCommand(cmd.commandType);
                }

                // A non-internal stop also resets the gunners of every active crew unit and skips
                // empty crew entries.
                if (!cmd.flags.HasFlag(CommandFlags.Internal))
                {
                    for (int i = 0, count = crewManager.units.Count; i < count; ++i)
                    {
                        var unit = crewManager.units[i];
                        if (unit != null)
                        {
                            if (unit.isActive)
                            {
                                unit.ResetAllGunnerCommands(moveRequestInternal);
                            }
                        }
                    }
                }
                break;
            case UnitCommandType.TurnToDir:
                // Turning is done as a move to the unit's own position, with a heading in degrees
                // taken from the vector toward the target point. cmd itself keeps TurnToDir and is
                // what SetupCommand receives.
                var turnToDir = new UnitCommand(UnitCommandType.MoveToPointWithDir);
                turnToDir.direction = Kite.Angle.FromDir((Kite.Vec2)(cmd.targetPoint - ServerPosition)).degrees;
                turnToDir.targetPoint = ServerPosition;

                if (currentDriver != null)
                {
                    driverResult = currentDriver.RequestMove(turnToDir, this);
                }
                else
                {
                    // With no driver, both the order and the turn request become Stop.
                    cmd.commandType = UnitCommandType.Stop;
                    turnToDir.commandType = UnitCommandType.Stop;
                }
                setupCommand = IsFreeDriverCommand(turnToDir.commandType);
                break;
            case UnitCommandType.EraseSelf:
                setupCommand = false;
                break;
            case UnitCommandType.AttackMoveWithBanzaiCharge:
                Gunner g = GetGunner(GunnerType.BanzaiCharge);
                if (g != null)
                {
                    // The banzai gunner becomes primary, all gunner commands are reset, and the
                    // driver carries out the move. Without a banzai gunner the order fails.
                    primaryGunner.ResetCommand();
                    SwitchPrimaryGunner(g);
                    ResetAllGunnerCommands(false);
                    currentDriver.RequestMove(cmd, this, cmd.flags.HasFlag(CommandFlags.SuppressVoice));
                    setupCommand = IsFreeDriverCommand(cmd.commandType);
                }
                else
                {
                    return CommandResult.Fail;
                }
                break;
            case UnitCommandType.DigIn:
                // A unit that has an owner cannot dig in.
                if (HasOwner())
                {
                    return CommandResult.Fail;
                }

                Gunner shovel = GetGunner(GunnerType.Shovel);
                // When the order is finalized, the delegate removes this unit's entry from the
                // deployable block handler, freeing the area reserved below.
                cmd.FinalizeDelegate = (a, b) =>
                {
                    MonoBehaviourSingleton<GameLogic>.instance.deployableUnitBlockHandler.Remove(this);
                };

                if ((shovel != null) && (CanDig((Kite.Vec2)cmd.targetPoint)))
                {
                    // The foxhole area at the target point is reserved and a command ghost is
                    // shown before the shovel becomes primary. The order fails when there is no
                    // shovel or CanDig rejects the point.
                    MonoBehaviourSingleton<GameLogic>.instance.deployableUnitBlockHandler.AddDeployableUnitBlockInfo(this, (Kite.Vec2)cmd.targetPoint,
                        DamageSystemPrototype.instance.deployableFoxholePrototype.unitSize);

                    MetaGameSingleton<InGameUI>.instance.commandGhostHandler.AddCommandGhost(state, UnitCommandType.DigIn);
                    primaryGunner.ResetCommand();
                    SwitchPrimaryGunner(shovel);
                    ResetAllGunnerCommands(false);

                    // The command goes to the gunner only if the shovel really became primary, but
                    // the order counts as set up either way.
                    if (IsPrimaryGunnerOfType(GunnerType.Shovel))
                    {
                        primaryGunner.SetCommand(cmd);
                    }
                    setupCommand = true;
                }
                else
                {
                    return CommandResult.Fail;
                }

                break;
            case UnitCommandType.DeployFighter:
            case UnitCommandType.DeployBomber:
            case UnitCommandType.DeployTorpedoBomber:
                // Launching aircraft needs a primary gunner that suits the type, a weapon that is
                // not busy, and the right naval ammo.
                if (primaryGunner == null || !primaryGunner.IsSuitableForCommandType(cmd.commandType) || IsPrimaryWeaponBusy() || !HasProperNavalAmmo(cmd.commandType))
                {
                    return CommandResult.Fail;
                }

                if(primaryGunner != null)
                {
                    if (cmd.commandType == UnitCommandType.DeployBomber)
                    {
                        // Bombers always take the target point as their offset. Fighters take it
                        // only when a target unit is given.
                        cmd.offset = (Kite.Vec2)cmd.targetPoint;
                    }
                    else if (cmd.commandType == UnitCommandType.DeployFighter && cmd.targetUnit != null)
                    {
                        cmd.offset = (Kite.Vec2)cmd.targetPoint;
                    }

                    if (!primaryGunner.SetCommand(cmd))
                    {
                        return CommandResult.Fail;
                    }
                    // The warship is marked busy with the naval deployer, and the method returns
                    // without calling SetupCommand.
                    SetBusyByWarshipWeapon(UnitState.WarshipWeaponType.NavalDeployer);
                    return CommandResult.Processed;
                }
                break;
            case UnitCommandType.LaunchTorpedoes:
            case UnitCommandType.StartFlakBarrage:
            case UnitCommandType.AimTorpedoes:
            case UnitCommandType.AimFlak:
                if (IsModule())
                {
                    // On a module, only the first suitable gunner gets a copy of the order; flak
                    // barrage copies also enable auto-targeting. Afterwards SetupCommand runs with
                    // setupCommand false.
                    for (var i = 0; i < gunners.Length; ++i)
                    {
                        if (!gunners[i].IsSuitableForCommandType(cmd.commandType))
                            continue;
                        UnitCommand c = UnitCommand.Duplicate(cmd);
                        if (cmd.commandType == UnitCommandType.StartFlakBarrage)
                        {
                            c.flags2 |= CommandFlags2.EnableAutoTarget;
                        }
                        gunners[i].SetCommand(c);
                        break;
                    }
                }
                else
                {
                    // Only launching torpedoes or starting a barrage marks the ship busy. Aiming
                    // orders leave it free.
                    if (cmd.commandType == UnitCommandType.LaunchTorpedoes || cmd.commandType == UnitCommandType.StartFlakBarrage)
                    {
                        var warshipWeaponType = UnitState.WarshipWeaponType.None;
                        if (cmd.commandType == UnitCommandType.LaunchTorpedoes) {
                            warshipWeaponType = UnitState.WarshipWeaponType.Torpedo;
                        } else if (cmd.commandType == UnitCommandType.StartFlakBarrage)
                        {
                            warshipWeaponType = UnitState.WarshipWeaponType.Flak;
                        }
                        SetBusyByWarshipWeapon(warshipWeaponType);
                    }

                    if (moduleManager != null)
                    {
                        // Modules fire from the ship's module manager, and one torpedo is spent
                        // per launch. Without a module manager nothing fires and no ammo is spent,
                        // but Processed is still returned without SetupCommand.
                        moduleManager.ShootModules(cmd);

                        if(cmd.commandType == UnitCommandType.LaunchTorpedoes)
                        {
                            state.resources.Shoot(AmmoType.Torpedo, 1f, false, false, false);
                        }
                    }
                    return CommandResult.Processed;
                }
                break;
            default:
                // Every other order, movement in particular, clears gunner commands and goes to
                // the driver. Without a driver it turns into Stop.
                ResetAllGunnerCommands(false);
                if (currentDriver != null)
                {
                    driverResult = currentDriver.RequestMove(cmd, this, cmd.flags.HasFlag(CommandFlags.SuppressVoice));
                }
                else
                {
                    cmd.commandType = UnitCommandType.Stop;
                }
                setupCommand = IsFreeDriverCommand(cmd.commandType);
                break;
        }
        // Every case that breaks out of the second switch reaches this call, including orders that
        // only validated in the first switch.
        SetupCommand(cmd, setupCommand, clearQueue);

        // A driver that reported Completed for its move request ends the new current command
        // straight away.
        if (driverResult == DriverBase.MoveRequestResult.Completed)
        {
            CompleteCommand();
        }
        return CommandResult.Processed;
    }

}
