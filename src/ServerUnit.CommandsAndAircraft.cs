/*
 * Runs a server unit's command lifecycle and its scripted aircraft sorties. SetupCommand installs
 * a command and copies its fields into the unit state. CompleteCommand then takes the next
 * uncompleted entry from the command queue, restarts the current command after an interruption, or
 * issues an internal Stop. The aircraft routines build a chain of commands for airstrikes and for
 * bombers, torpedo bombers and fighters sent from a carrier: the first leg is executed at once and
 * the rest are queued, so each leg starts when the one before it completes. Completion delegates
 * on the legs call mission listeners, mark the return to the carrier or start the fighter patrol
 * timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kite;
using UnityEngine;

public partial class ServerUnit
{
    /// <summary>
    /// Marks the unit busy for one salvo of the chosen warship weapon. The busy time is burstCount
    /// times burstInterval, so 4 bursts 0.5 apart give 2. If no matching module is found,
    /// totalBusyTime keeps its previous value, but the busy flags below are still set.
    /// </summary>
    private void SetBusyByWarshipWeapon(UnitState.WarshipWeaponType type)
    {
        // A naval deployer takes its timing from the primary gunner. Neither branch of the module
        // loop below matches this type, so the loop leaves this value alone.
        if (type == UnitState.WarshipWeaponType.NavalDeployer)
        {
            this.state.totalBusyTime = this.primaryGunner.weaponInfo.burstCount * this.primaryGunner.weaponInfo.burstInterval;
        }
        for (int i = 0; i < this.moduleManager.modules.Count; i++)
        {
            ServerUnit module = this.moduleManager.modules[i];
            // Modules without a unit or without a primary gunner are skipped, so they cannot count
            // as torpedo or flak launchers.
            if (!(module == null) && !(module.primaryGunner == null))
            {
                if (type == UnitState.WarshipWeaponType.Torpedo)
                {
                    // Only the first projectile entry of the weapon is checked to decide whether
                    // the module is a torpedo launcher.
                    if (module.primaryGunner.weaponInfo.projectiles[0].ammo == AmmoType.Torpedo)
                    {
                        this.state.totalBusyTime = module.primaryGunner.weaponInfo.burstCount * module.primaryGunner.weaponInfo.burstInterval;
                        // The first matching module decides the time, and any later torpedo
                        // modules are ignored.
                        break;
                    }
                }
                else if (type == UnitState.WarshipWeaponType.Flak && module.primaryGunner.weaponInfo.weaponType == WeaponType.ManualFlak)
                {
                    this.state.totalBusyTime = module.primaryGunner.weaponInfo.burstCount * module.primaryGunner.weaponInfo.burstInterval;
                    break;
                }
            }
        }
        // Progress restarts from zero for the new busy period, and the weapon type and Shooting
        // state record what the busy period belongs to.
        this.state.busyProgress = 0f;
        this.state.isBusy = true;
        this.state.lastWarshipWeapon = type;
        this.state.warshipWeaponState = UnitState.WarshipWeaponState.Shooting;
    }

    /// <summary>
    /// Returns the first heavy-gun gunner whose weapon is a unit deployer, or null when the unit
    /// has none. A deployer weapon on a gunner of any other gunner type is not returned.
    /// </summary>
    internal ServerDeployableUnitDeployer TryGetDeployerWeapon()
    {
        IEnumerable<ServerWeapon> deployers = from g in this.gunners
                                              where g.serverWeapon is ServerDeployableUnitDeployer && g.weaponInfo.gunnerType == GunnerType.HeavyGun
                                              select g.serverWeapon;
        // The query is evaluated lazily here. FirstOrDefault stops at the first match.
        return deployers.FirstOrDefault() as ServerDeployableUnitDeployer;
    }

    /// <summary>
    /// Same search as TryGetDeployerWeapon, but for heavy-gun deployer weapons.
    /// </summary>
    internal ServerHeavyGunDeployer TryGetHeavyGunDeployerWeapon()
    {
        IEnumerable<ServerWeapon> deployers = from g in this.gunners
                                              where g.serverWeapon is ServerHeavyGunDeployer && g.weaponInfo.gunnerType == GunnerType.HeavyGun
                                              select g.serverWeapon;
        return deployers.FirstOrDefault() as ServerHeavyGunDeployer;
    }

    /// <summary>
    /// True as soon as any module's primary gunner is a manual flak weapon that is currently
    /// firing. Modules with no unit or no primary gunner count as not firing.
    /// </summary>
    private bool HasFiringManualFlak()
    {
        for (int i = 0; i < this.moduleManager.modules.Count; i++)
        {
            ServerUnit module = this.moduleManager.modules[i];
            if (module != null && module.primaryGunner != null && module.primaryGunner.weaponInfo.weaponType == WeaponType.ManualFlak && module.primaryGunner.state.isFiring)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Tells whether the unit has at least one aircraft of the kind the deploy command launches.
    /// </summary>
    internal bool HasProperNavalAmmo(UnitCommandType commandType)
    {
        switch (commandType)
        {
            case UnitCommandType.DeployFighter:
                return this.state.resources.navalFighter > 0;
            case UnitCommandType.DeployBomber:
                return this.state.resources.navalBomber > 0;
            case UnitCommandType.DeployTorpedoBomber:
                return this.state.resources.navalTorpedoBomber > 0;
        }
        // Any command type other than the three deploy commands throws, so callers must pass only
        // those types.
        throw new Exception("Command type is not sufficient");
    }

    /// <summary>
    /// When the target is one of this player's own ammo or fuel supply units, the order is turned
    /// around: the supply unit is told to resupply this unit. This returns Processed. Every other
    /// case returns Fail so that the caller handles the command normally.
    /// </summary>
    internal ServerUnit.CommandResult PreProcessDefaultCommand(UnitCommand cmd, bool queued)
    {
        if (cmd.targetUnit != null)
        {
            if (cmd.targetUnit.HasGunner(GunnerType.AmmoSupplyManager) || cmd.targetUnit.HasGunner(GunnerType.FuelSupplyManager))
            {
                if (cmd.targetUnit.GetUnitAlignment(this.state.player) == Unit.UnitAlignment.Own)
                {
                    // The redirect is skipped when the supply target needs critical repair and
                    // this unit can repair it. In that case the default command is left for repair
                    // handling.
                    if (!cmd.targetUnit.NeedCriticalRepair() || !this.HasGunner(GunnerType.RepairManager))
                    {
                        UnitCommandType defaultCommand = cmd.targetUnit.GetDefaultCommand(this);
                        if (defaultCommand == UnitCommandType.AmmoResupply || defaultCommand == UnitCommandType.FuelResupply)
                        {
                            // The resupply command is aimed at this unit and run by the supply
                            // unit. The supply unit's own default command toward this unit decides
                            // whether it is an ammo or a fuel resupply.
                            UnitCommand ucmd = new UnitCommand(defaultCommand, this);
                            if (queued)
                            {
                                // For a queued order, a non-infantry unit allows the supply unit
                                // to drive to it. An unqueued order keeps the command's default
                                // flags.
                                ucmd.flags = ((!this.IsInfantry()) ? CommandFlags.CanDrive : CommandFlags.None);
                            }
                            cmd.targetUnit.ExecuteCommand(ucmd, true);
                            return ServerUnit.CommandResult.Processed;
                        }
                    }
                }
            }
        }
        return ServerUnit.CommandResult.Fail;
    }

    /// <summary>
    /// Finds a gunner able to carry out cmd against target, or returns null. Adaptive command types
    /// scan all gunners in order; every other type only considers the primary gunner.
    /// </summary>
    private Gunner GetSuitableGunnerAgainstTarget(ServerUnit target, UnitCommand cmd, bool checkFaction)
    {
        if (this.IsAdaptiveGunnerCommand(cmd.commandType))
        {
            Gunner result = null;
            int index = 0;
            int gunnerCount = this.gunners.Length;
            while (index < gunnerCount)
            {
                if (this.gunners[index].IsSuitableForCommandType(cmd.commandType))
                {
                    // A heal command returns at the first gunner suited to healing and skips the
                    // CanHandleTarget check. The choice of medical gunner is made by the
                    // nurse-based search instead.
                    if (cmd.commandType == UnitCommandType.MedicineHeal)
                    {
                        return this.GetMostSuitableMedicalTruckGunner(target);
                    }
                    // The first suited gunner that can also handle this target wins, and later
                    // gunners are not checked.
                    if (this.gunners[index].CanHandleTarget(target, cmd, checkFaction, true))
                    {
                        result = this.gunners[index];
                        break;
                    }
                }
                index++;
            }
            return result;
        }
        // For non-adaptive commands, no gunner is returned unless the primary gunner supports this
        // command type.
        if (this.primaryGunner == null || !this.primaryGunner.IsSuitableForCommandType(cmd.commandType))
        {
            return null;
        }
        if (this.primaryGunner != null && this.primaryGunner.CanHandleTarget(target, cmd, checkFaction, true))
        {
            return this.primaryGunner;
        }
        return null;
    }

    /// <summary>
    /// Picks an enabled medicine-heal gunner in three tiers. The first tier is a gunner that has no
    /// nurse unit yet. The second is the gunner whose nurse is nearest to the target among nurses
    /// whose current target is no longer suffering. The third is the gunner whose nurse is nearest
    /// overall.
    /// </summary>
    private Gunner GetMostSuitableMedicalTruckGunner(ServerUnit target)
    {
        IEnumerable<Gunner> medicGunners = from g in this.gunners
                                           where g.weaponInfo.gunnerType == GunnerType.MedicineHealManager && g.Enabled
                                           select g;

        IEnumerable<Gunner> gunnersWithoutNurse = from g in medicGunners
                                                  where g.ownedNurseUnit == null
                                                  select g;
        // A free gunner can spawn a nurse, so it is preferred over taking a nurse away from its
        // current work.
        if (gunnersWithoutNurse.Count<Gunner>() > 0)
        {
            return gunnersWithoutNurse.First<Gunner>();
        }
        // A nurse counts as idle only if its command still has a target unit and that target has
        // stopped suffering. A nurse with no command or no target is not in this set.
        IEnumerable<Gunner> gunnersWithIdleNurse = from g in medicGunners
                                                   where g.ownedNurseUnit != null && g.CurrentCommand != null && g.CurrentCommand.TargetUnit != null && !g.CurrentCommand.TargetUnit.state.isSuffering
                                                   select g;
        if (gunnersWithIdleNurse.Count<Gunner>() > 0)
        {
            // Squared distances are compared, which gives the same order as real distances without
            // a square root.
            float closestSqrDistance = float.MaxValue;
            Gunner result = null;
            foreach (Gunner gunner in gunnersWithIdleNurse)
            {
                float sqrDistance = Vector3.SqrMagnitude(target.ServerPosition - gunner.ownedNurseUnit.ServerPosition);
                if (sqrDistance < closestSqrDistance)
                {
                    closestSqrDistance = sqrDistance;
                    result = gunner;
                }
            }
            return result;
        }
        // The earlier check returned whenever a gunner had no nurse, so at this point every medic
        // gunner owns one. If there are no enabled medic gunners at all, this returns null.
        return medicGunners.OrderBy((Gunner g) => Vector3.SqrMagnitude(target.ServerPosition - g.ownedNurseUnit.ServerPosition)).FirstOrDefault<Gunner>();
    }

    /// <summary>
    /// Lets an attack on a vehicle aim at its crew. It returns the first gunner able to attack any
    /// active, living crew member of the target, or null when the command has no target unit or no
    /// crew member qualifies.
    /// </summary>
    private Gunner CheckTargetCrewForAttack(UnitCommand cmd, bool checkFaction)
    {
        if (cmd.targetUnit == null)
        {
            return null;
        }
        int index = 0;
        int count = cmd.targetUnit.crewManager.units.Count;
        while (index < count)
        {
            ServerUnit crewMember = cmd.targetUnit.crewManager.units[index];
            if (crewMember != null)
            {
                if (crewMember.isActive)
                {
                    if (crewMember.IsAlive())
                    {
                        // The crew member is tested as the target while the original command stays
                        // the same. Crew members are tried in list order, and the first hit ends
                        // the search.
                        Gunner suitableGunnerAgainstTarget = this.GetSuitableGunnerAgainstTarget(crewMember, cmd, checkFaction);
                        if (suitableGunnerAgainstTarget != null)
                        {
                            return suitableGunnerAgainstTarget;
                        }
                    }
                }
            }
            index++;
        }
        return null;
    }

    /// <summary>
    /// Makes cmd the active command. With clearQueue, it first drops all queued orders and reports
    /// the clear as an event. An interruption is only stored in its own slot and leaves the current
    /// command and the state fields alone.
    /// </summary>
    private void SetupCommand(UnitCommand cmd, bool freeDriver, bool clearQueue)
    {
        if (clearQueue)
        {
            this.commandQueue.Clear();
            this.AddEvent(new OnClearCommandQueueEvent());
        }
        if (cmd.IsInterruption())
        {
            this.interruption = cmd;
            return;
        }
        // Everything after this point copies the command into the unit state, so state always
        // describes the current non-interrupting command.
        this.SetCurrentCommand(cmd);
        // Internal commands, such as the automatic Stop, do not replace the stored command, so the
        // last externally issued order is kept.
        if ((cmd.flags & CommandFlags.Internal) == CommandFlags.None)
        {
            this.storedCommandBeforeBreakdown = cmd;
        }
        this.state.currentCommandType = cmd.commandType;
        this.state.isCurrentCommandAPCRAttack = cmd.IsAPCRAttack();
        this.state.isCurrentCommandImprovedHEAttack = cmd.IsImprovedHEAttack();
        this.state.isCurrentCommandImprovedFirePower2Attack = cmd.IsImprovedFirePower2Attack();
        this.state.isCurrentCommandActiveSegment = cmd.IncludesPatrolActiveSegment();
        this.state.currentCommandTargetPoint = cmd.targetPoint;
        this.state.currentCommandFlags = cmd.flags;
        this.state.currentCommandFlags2 = cmd.flags2;
        // The state keeps the target as a unit index. -1 means the command has no target unit.
        this.state.targetUnit = ((cmd.targetUnit == null) ? -1 : cmd.targetUnit.unitIdx);
        // The primary gunner is handed to the current driver only when freeDriver is set and a
        // driver exists; otherwise its control authorization is cleared.
        if (this.primaryGunner != null)
        {
            if (freeDriver && this.currentDriver != null)
            {
                this.primaryGunner.AuthorizeControl(this.currentDriver);
            }
            else
            {
                this.primaryGunner.AuthorizeControl(null);
            }
        }
    }

    /// <summary>
    /// Issues a Stop marked Internal. The Internal flag keeps SetupCommand from overwriting
    /// storedCommandBeforeBreakdown with it.
    /// </summary>
    public void InternalStopCommand()
    {
        UnitCommand ucmd = new UnitCommand(UnitCommandType.Stop);
        ucmd.flags = CommandFlags.Internal;
        this.ExecuteCommand(ucmd, true);
    }

    /// <summary>
    /// Dequeues until it finds a usable command. Null entries and commands flagged Completed are
    /// removed from the queue and discarded, and null is returned once the queue is empty.
    /// </summary>
    private UnitCommand DequeNextCommand()
    {
        while (this.commandQueue.Count > 0)
        {
            UnitCommand unitCommand = this.commandQueue.Dequeue();
            if (unitCommand != null && !Utils.HasFlag<CommandFlags2>(unitCommand.flags2, CommandFlags2.Completed))
            {
                return unitCommand;
            }
        }
        return null;
    }

    /// <summary>
    /// Completion is ignored unless commandToComplete is still the current command, so a late
    /// callback for a command that was already replaced has no effect.
    /// </summary>
    public void CompleteCommand(UnitCommand commandToComplete)
    {
        if (this.currentCommand != commandToComplete)
        {
            return;
        }
        this.CompleteCommand(commandToComplete.commandType);
    }

    /// <summary>
    /// A crew command that is current completes at once. One still waiting in the queue is only
    /// flagged Completed, and DequeNextCommand drops it when its turn comes.
    /// </summary>
    public void CompleteCrewCommand(UnitCommand ucmd)
    {
        if (ucmd == null)
        {
            return;
        }
        if (this.currentCommand == ucmd)
        {
            this.CompleteCommand();
            return;
        }
        ucmd.flags2 |= CommandFlags2.Completed;
    }

    /// <summary>
    /// With no current command, it completes as if a Stop had finished. That reaches the same queue
    /// and interruption handling.
    /// </summary>
    public void CompleteCommand()
    {
        this.CompleteCommand((this.currentCommand != null) ? this.currentCommand.commandType : UnitCommandType.Stop);
    }

    /// <summary>
    /// Moves the unit on from a finished command. Without an interruption, it starts the next
    /// queued command or stops. With an interruption, it clears it and resumes the command that was
    /// interrupted. Any command that fails to start falls back to an internal Stop.
    /// </summary>
    public void CompleteCommand(UnitCommandType commandType)
    {
        if (this.interruption == null)
        {
            // The finished command is captured before starting the next one, because the next
            // ExecuteCommand replaces currentCommand.
            UnitCommand finishedCommand = this.currentCommand;
            UnitCommand nextCommand = this.DequeNextCommand();
            if (nextCommand != null)
            {
                if (this.HasCommandQueueFeedback(nextCommand))
                {
                    this.AddEvent(new OnDequeueCommandEvent());
                    // QueueOriginated marks a command started from the queue only when queue
                    // feedback applies to it, and the dequeue event is sent for the same commands.
                    nextCommand.flags |= CommandFlags.QueueOriginated;
                }
                // Commands taken from the queue are executed with false, unlike the fresh commands
                // in this file, which pass true.
                ServerUnit.CommandResult commandResult = this.ExecuteCommand(nextCommand, false);
                // CommandResult is checked as flags, so any result that contains Processed counts
                // as success.
                if (!Utils.HasFlag<ServerUnit.CommandResult>(commandResult, ServerUnit.CommandResult.Processed))
                {
                    this.InternalStopCommand();
                }
            }
            else if (!this.IsWarship() || !UnitCommand.IsAttacking(commandType))
            {
                this.InternalStopCommand();
            }
            UnitCommand nextSectionCommand = null;
            if (finishedCommand != null)
            {
                // Bridge work goes on one section at a time. If the bridge reports another section
                // to repair as seen from this unit's position, the same command object is pointed
                // at that section and run again.
                if (finishedCommand.commandType == UnitCommandType.DeployBridge || finishedCommand.commandType == UnitCommandType.Repair)
                {
                    if (finishedCommand.targetUnit != null && finishedCommand.targetUnit.IsBridge())
                    {
                        ServerUnit bridgeRepairTarget = finishedCommand.targetUnit.GetBridgeRepairTarget(this.ServerPosition);
                        if (bridgeRepairTarget != null)
                        {
                            nextSectionCommand = finishedCommand;
                            nextSectionCommand.targetUnit = bridgeRepairTarget;
                        }
                    }
                }
                // The completion delegate runs only when no further bridge section is left, so
                // callers hear about the whole bridge once and not about each section.
                if (nextSectionCommand == null)
                {
                    if (finishedCommand.CompletionDelegate != null)
                    {
                        finishedCommand.CompletionDelegate(this, finishedCommand);
                    }
                }
                else
                {
                    this.ExecuteCommand(nextSectionCommand, true);
                }
            }
        }
        else
        {
            UnitCommand finishedInterruption = this.interruption;
            // The interruption slot is cleared before its delegate runs, so any command the
            // delegate issues meets a unit with no interruption pending.
            this.interruption = null;
            if (finishedInterruption.CompletionDelegate != null)
            {
                finishedInterruption.CompletionDelegate(this, finishedInterruption);
            }
            // After a weapon change, if the unit is idle but its primary gunner still has a valid
            // command, the method returns here and that gunner command is left running.
            if (finishedInterruption.commandType == UnitCommandType.ChangeWeapon)
            {
                if (this.currentCommand == null || this.currentCommand.commandType == UnitCommandType.Stop)
                {
                    if (this.primaryGunner != null && this.primaryGunner.CurrentCommand.IsValid())
                    {
                        return;
                    }
                }
            }
            if (this.currentCommand == null)
            {
                this.InternalStopCommand();
                return;
            }
            // The interrupted command is restarted from a copy. The old instance loses its
            // FinalizeDelegate so that replacing it with the copy does not finalize it.
            UnitCommand ucmd = UnitCommand.Clone(this.currentCommand);
            this.currentCommand.FinalizeDelegate = null;
            // If the current command is itself an interruption, the next queued command or a Stop
            // takes its place before the copy is executed again.
            if (this.currentCommand.IsInterruption())
            {
                UnitCommand nextCommand = this.DequeNextCommand();
                if (nextCommand == null)
                {
                    this.SetCurrentCommand(new UnitCommand(UnitCommandType.Stop));
                }
                else
                {
                    if (this.HasCommandQueueFeedback(nextCommand))
                    {
                        this.AddEvent(new OnDequeueCommandEvent());
                    }
                    this.SetCurrentCommand(nextCommand);
                }
            }
            ServerUnit.CommandResult commandResult = this.ExecuteCommand(ucmd, false);
            if (!Utils.HasFlag<ServerUnit.CommandResult>(commandResult, ServerUnit.CommandResult.Processed))
            {
                this.InternalStopCommand();
            }
        }
    }

    /// <summary>
    /// Expects currentCommand to be set. It finishes a move once the unit reaches the target: it
    /// boards or stores the unit for LoadUnit, or hands the unit back to its supply owner.
    /// </summary>
    internal void OnReachTarget()
    {
        switch (this.currentCommand.commandType)
        {
            case UnitCommandType.LoadUnit:
                if (this.currentCommand.targetUnit != null)
                {
                    // An entry range of zero or less means any distance is accepted. With an
                    // entryRange of 5 the limit is 25, so the unit loads only when its squared
                    // distance to the command's target point is at most 25.
                    float entrySqrRange = Utils.Sqr(this.currentCommand.targetUnit.prototype.entryRange);
                    float sqrMagnitude = (this.currentCommand.targetPoint - this.ServerPosition).sqrMagnitude;
                    if (entrySqrRange <= 0f || entrySqrRange >= sqrMagnitude)
                    {
                        // Infantry board as crew, using the command's intParam. Other units are
                        // stored as cargo.
                        if (this.IsInfantry())
                        {
                            this.currentCommand.targetUnit.crewManager.LoadUnit(this, this.currentCommand.intParam, true, false);
                        }
                        else
                        {
                            this.currentCommand.targetUnit.cargoManager.StoreUnit(this, false);
                        }
                    }
                }
                break;
            case UnitCommandType.ReturnToParentRepairUnit:
                this.ReturnToSupplyOwner();
                break;
        }
    }

    /// <summary>
    /// Takes this unit out of the first ownership list of its parent supply unit that contains it,
    /// at most one list, and then destroys it. The unit is destroyed even when it has no parent.
    /// </summary>
    internal void ReturnToSupplyOwner()
    {
        if (this.parentSupplyUnit != null)
        {
            if (this.parentSupplyUnit.ownedEngineerUnits.Contains(this))
            {
                this.parentSupplyUnit.ownedEngineerUnits.Remove(this);
            }
            else if (this.parentSupplyUnit.ownedReinforceEngineerUnits.Contains(this))
            {
                this.parentSupplyUnit.ownedReinforceEngineerUnits.Remove(this);
            }
            else if (this.parentSupplyUnit.ownedAmmoLoaderUnits.Contains(this))
            {
                this.parentSupplyUnit.ownedAmmoLoaderUnits.Remove(this);
            }
            else if (this.parentSupplyUnit.ownedFuelLoaderUnits.Contains(this))
            {
                this.parentSupplyUnit.ownedFuelLoaderUnits.Remove(this);
            }
            else if (this.parentSupplyUnit.ownedAmmoSupplyUnits.Contains(this))
            {
                this.parentSupplyUnit.ownedAmmoSupplyUnits.Remove(this);
            }
            else if (this.parentSupplyUnit.ownedFuelSupplyUnits.Contains(this))
            {
                this.parentSupplyUnit.ownedFuelSupplyUnits.Remove(this);
            }
        }
        this.DestroyUnit(false);
    }

    /// <summary>
    /// Plans a full airstrike or patrol sortie as a chain of commands. The first leg is executed
    /// now and the later legs are queued behind it, ending with a flight to the player's air end
    /// location. Aircraft types other than TacBomber, HeavyBomber and ParatrooperPlane take the
    /// circular patrol branch.
    /// </summary>
    internal void SetAircraftPatrolArea(Vector3 targetPosition, float direction, UnitCommand.UnitCommandDelegate completionDelegate = null, UnitCommand.UnitCommandDelegate crewLandedDelegate = null)
    {
        // The target is put on the ground height before it is stored as the patrol position that
        // the listener callbacks report.
        targetPosition = TerrainManager.AlignToGround((Vec2)targetPosition, 0f);
        this.state.patrolPosition = targetPosition;
        this.state.patrolDir = direction;
        // Turns the yaw in degrees about the up axis into a unit vector: 0 points along +Z and 90
        // along +X.
        Vector3 heading = Quaternion.AngleAxis(direction, Vector3.up) * Vector3.forward;
        // survivesLanding marks aircraft that are not destroyed on landing at the air end
        // location, as shown by the MoveToPoint flags below.
        bool survivesLanding = this.aircraftType == AircraftType.HeavyBomber || this.aircraftType == AircraftType.ParatrooperPlane;
        if (this.aircraftType == AircraftType.TacBomber)
        {
            // The tactical bomber's point moves back by half of the 70 unit attack length. The
            // run-in then starts two turn radii plus the maximum weapon range before that point.
            // For example, with a heading of 0, a target at z 500, a turn radius of 20 and a range
            // of 100, the point becomes 465, the run-in 325 and the attack point 425.
            targetPosition -= heading * 70f * 0.5f;
            UnitCommand runInCommand = new UnitCommand(UnitCommandType.MoveToPointWithDir);
            runInCommand.targetPoint = targetPosition - heading * (this.currentDriver.TurnRadius * 2f + this.GetMaxRange());
            runInCommand.direction = direction;
            runInCommand.flags = CommandFlags.Internal | CommandFlags.Rush;
            runInCommand.flags2 = CommandFlags2.GiveBackAircraftSupply;
            runInCommand.alignmentTolerance = 15f;
            this.AddAircraftListener(runInCommand);
            this.ExecuteCommand(runInCommand, true);
            UnitCommand attackCommand = new UnitCommand(UnitCommandType.AttackArea);
            attackCommand.targetPoint = targetPosition - heading * this.currentDriver.TurnRadius * 2f;
            attackCommand.direction = runInCommand.direction;
            // An alignment tolerance of 180 accepts any heading, so the attack leg does not make
            // the bomber turn again on arrival.
            attackCommand.alignmentTolerance = 180f;
            attackCommand.range = 70f;
            attackCommand.intParam = 2;
            attackCommand.flags = CommandFlags.Internal;
            this.QueueCommand(attackCommand);
        }
        else if (survivesLanding)
        {
            UnitCommand runInCommand = new UnitCommand(UnitCommandType.MoveToPointWithDir);
            // Heavy bombers and paratrooper planes line up on the given heading. The run-in point
            // lies two turn radii plus the strike-in and approach ranges before the target, and
            // the strike-in point lies strikeRangeIn before it.
            runInCommand.targetPoint = targetPosition - heading * (this.currentDriver.TurnRadius * 2f + this.prototype.strikeRangeIn + this.prototype.strikeApproachRange);
            runInCommand.direction = direction;
            runInCommand.flags = CommandFlags.Internal | CommandFlags.Rush;
            runInCommand.flags2 = CommandFlags2.GiveBackAircraftSupply;
            runInCommand.alignmentTolerance = 15f;
            this.ExecuteCommand(runInCommand, true);
            UnitCommand strikeInCommand = new UnitCommand(UnitCommandType.MoveToPointWithDir);
            strikeInCommand.targetPoint = targetPosition - heading * this.prototype.strikeRangeIn;
            strikeInCommand.direction = direction;
            strikeInCommand.flags = (CommandFlags.Internal | CommandFlags.Rush);
            strikeInCommand.alignmentTolerance = 180f;
            this.AddAircraftListener(strikeInCommand);
            this.QueueCommand(strikeInCommand);
            UnitCommand attackCommand = new UnitCommand(UnitCommandType.AttackLane);
            // The attack lane ends past the target by the strike-out plus exit ranges, so the run
            // crosses the target along the heading.
            attackCommand.targetPoint = targetPosition + heading * (this.prototype.strikeRangeOut + this.prototype.strikeExitRange);
            attackCommand.direction = runInCommand.direction;
            attackCommand.alignmentTolerance = 15f;
            attackCommand.flags = CommandFlags.Internal;
            // A delegate passed in for landed crew replaces the mission action listener on the
            // attack leg; without one, the listener is attached.
            if (crewLandedDelegate == null)
            {
                this.AddAircraftActionListener(attackCommand);
            }
            else
            {
                attackCommand.CompletionDelegate = crewLandedDelegate;
            }
            this.QueueCommand(attackCommand);
        }
        else
        {
            // The patrol circle is 15 units smaller than the aircraft's sight.
            float patrolRadius = this.prototype.sight - 15f;
            UnitCommand entryCommand = new UnitCommand(UnitCommandType.MoveToPointWithDir);
            Vec2 toTarget = (Vec2)(targetPosition - this.ServerPosition);
            float magnitude = toTarget.magnitude;
            if (magnitude > 0f)
            {
                toTarget.Normalize();
            }
            else
            {
                // When the aircraft is right on the target, the direction to the target is
                // undefined, so the aircraft's own yaw is used.
                toTarget = Vec2.Rotate(Vec2.forward, this.ServerYaw.degrees);
            }
            if (magnitude > patrolRadius)
            {
                // Angle between the line to the target and the tangent from the aircraft's
                // position to a circle of radius patrolRadius. For example, at distance 200 with
                // radius 100, acos(0.5) gives 60 degrees, and the entry point lies on the circle
                // where the aircraft can join it without cutting inside.
                float tangentAngle = Mathf.Acos(patrolRadius / magnitude) * 57.29578f;
                Vec2 rimDir = Vec2.Rotate(-toTarget, -tangentAngle);
                entryCommand.targetPoint = targetPosition + (Vector3)rimDir * patrolRadius;
                // The entry heading is perpendicular to the radius at the entry point, so the
                // aircraft arrives flying along the circle.
                entryCommand.direction = Angle.FromDir(Vec2.Perpendicular(rimDir, 1f)).degrees;
            }
            else
            {
                // From inside the circle, the entry point is on the rim beyond the target, along
                // the line from the aircraft through it.
                entryCommand.targetPoint = targetPosition + (Vector3)toTarget * patrolRadius;
                entryCommand.direction = Angle.FromDir(Vec2.Perpendicular(toTarget, 1f)).degrees;
            }
            entryCommand.flags = CommandFlags.Internal | CommandFlags.Rush;
            entryCommand.flags2 = CommandFlags2.GiveBackAircraftSupply;
            entryCommand.alignmentTolerance = 15f;
            this.AddAircraftListener(entryCommand);
            this.ExecuteCommand(entryCommand, true);
            UnitCommand patrolCommand = new UnitCommand(UnitCommandType.PatrolArea);
            patrolCommand.targetPoint = targetPosition;
            patrolCommand.range = patrolRadius;
            patrolCommand.intParam = 4;
            patrolCommand.flags = CommandFlags.Internal;
            this.QueueCommand(patrolCommand);
        }
        Vector3 endPosition = MonoBehaviourSingleton<GameLogic>.instance.GetPlayer(this.state.player).GetAirStartPosition();
        // The location key uses a one-based player number, so player 0 looks for
        // P1_AirEndLocation. If no such location exists, the aircraft returns to its air start
        // position.
        string key = "P" + ((int)(this.state.player + 1)) + "_AirEndLocation";
        if (MonoBehaviourSingleton<GameLogic>.instance.locations.ContainsKey(key))
        {
            Location location = MonoBehaviourSingleton<GameLogic>.instance.GetLocation(key);
            endPosition = location.position;
        }
        UnitCommand returnCommand = new UnitCommand(UnitCommandType.MoveToPoint);
        returnCommand.targetPoint = endPosition;
        // Aircraft other than heavy bombers and paratrooper planes are destroyed when they land at
        // the end point.
        returnCommand.flags = ((!survivesLanding) ? (CommandFlags.Internal | CommandFlags.DestroyAircraftOnLand) : CommandFlags.Internal);
        // Delegate.Combine keeps call order: the airstrike-complete handler runs first, then the
        // caller's optional delegate.
        returnCommand.CompletionDelegate = (UnitCommand.UnitCommandDelegate)Delegate.Combine(returnCommand.CompletionDelegate, new UnitCommand.UnitCommandDelegate(Player.OnAirstrikeComplete));
        if (completionDelegate != null)
        {
            returnCommand.CompletionDelegate = (UnitCommand.UnitCommandDelegate)Delegate.Combine(returnCommand.CompletionDelegate, completionDelegate);
        }
        this.QueueCommand(returnCommand);
        this.AddEvent(new OnSetAircraftPatrolAreaEvent(true));
    }

    /// <summary>
    /// Launches a carrier aircraft. A takeoff from this.carrier is executed at once, then the
    /// type-specific mission legs are queued behind it. The aircraft type decides which legs are
    /// built, and types other than naval bomber and torpedo bomber fly the fighter mission.
    /// </summary>
    internal void SendNavalAirplane(ServerUnit targetUnit, Vector3 targetPosition, Vector3 auxPosition, Vec2 auxPos2D, ServerUnit ownerCarrier, int squadIdx, float direction, int intParam)
    {
        targetPosition = TerrainManager.AlignToGround((Vec2)targetPosition, 0f);
        this.state.patrolPosition = targetPosition;
        this.state.patrolDir = direction;
        Vector3 heading = Quaternion.AngleAxis(direction, Vector3.up) * Vector3.forward;
        UnitCommand takeoffCommand = new UnitCommand(UnitCommandType.AircraftTakeoff);
        takeoffCommand.flags = CommandFlags.Internal;
        takeoffCommand.alignmentTolerance = 15f;
        takeoffCommand.targetUnit = this.carrier;
        takeoffCommand.intParam2 = squadIdx;
        this.ExecuteCommand(takeoffCommand, true);
        if (this.aircraftType == AircraftType.NavalBomber)
        {
            this.SendOutNavalBomber(targetUnit, auxPosition, auxPos2D, ownerCarrier, intParam);
        }
        else if (this.aircraftType == AircraftType.NavalTorpedoBomber)
        {
            this.SendOutNavalTorpedoBomber(targetPosition, auxPosition, direction, heading);
        }
        else
        {
            this.SendOutNavalFighter(targetUnit, (Vec2)targetPosition, auxPos2D, squadIdx, this.prototype.strikeApproachRange, takeoffCommand);
        }
        // The naval mission is ended as soon as the legs are queued, and the patrol-area event is
        // raised only after that.
        this.EndNavalMission(ownerCarrier, true);
        this.AddEvent(new OnSetAircraftPatrolAreaEvent(true));
    }

    /// <summary>
    /// Queues a dive attack on a moving ship. With intParam above zero, an approach to auxPos2D
    /// comes before the attack and a return to the same point follows it. Otherwise the aircraft
    /// heads back to its carrier right after the attack.
    /// </summary>
    private void SendOutNavalBomber(ServerUnit targetUnit, Vector3 auxPosition, Vec2 auxPos2D, ServerUnit ownerCarrier, int intParam)
    {
        this.navalTargetUnit = targetUnit;
        this.navalTargetOffset = auxPosition;
        bool hasApproachLeg = intParam > 0;
        if (hasApproachLeg)
        {
            // auxPosition is an offset in the target ship's own frame, so it is rotated by the
            // ship's yaw and added to the ship's position to face the approach toward the release
            // point.
            Vec2 approachTarget = (Vec2)targetUnit.ServerPosition + Vec2.Rotate((Vec2)auxPosition, targetUnit.ServerYaw.degrees);
            UnitCommand approachCommand = new UnitCommand(UnitCommandType.MoveToPointWithDir);
            approachCommand.targetPoint = (Vector3)auxPos2D;
            approachCommand.direction = Angle.FromDir(approachTarget - auxPos2D).degrees;
            // These legs follow Dubins paths and count as reached within 30 units.
            approachCommand.arrivalTolerance = 30f;
            approachCommand.flags = CommandFlags.Internal | CommandFlags.Rush | CommandFlags.UseDubinsPath;
            approachCommand.alignmentTolerance = 15f;
            this.QueueCommand(approachCommand);
            this.state.navalTargetPos = approachCommand.targetPoint;
        }
        this.state.useNavalTarget = true;
        UnitCommand attackCommand = new UnitCommand(UnitCommandType.AttackGround);
        attackCommand.targetUnit = targetUnit;
        attackCommand.inputReleasePoint = auxPosition;
        attackCommand.alignmentTolerance = 5f;
        attackCommand.flags = CommandFlags.Internal;
        attackCommand.flags2 = CommandFlags2.MissionCompleted;
        if (!hasApproachLeg)
        {
            // With no exit leg, the return to the carrier is flagged when the attack completes;
            // otherwise the exit leg sets it.
            attackCommand.CompletionDelegate = (UnitCommand.UnitCommandDelegate)Delegate.Combine(attackCommand.CompletionDelegate, new UnitCommand.UnitCommandDelegate(this.SetReturnToCarrier));
        }
        this.AddAircraftActionListener(attackCommand);
        this.QueueCommand(attackCommand);
        if (hasApproachLeg)
        {
            UnitCommand exitCommand = new UnitCommand(UnitCommandType.MoveToPointWithDir);
            exitCommand.targetPoint = (Vector3)auxPos2D;
            // The exit leg goes back to the approach point facing the carrier, as it stood when
            // the sortie was planned.
            exitCommand.direction = Angle.FromDir((Vec2)ownerCarrier.ServerPosition - auxPos2D).degrees;
            exitCommand.arrivalTolerance = 30f;
            exitCommand.flags = CommandFlags.Internal | CommandFlags.Rush | CommandFlags.UseDubinsPath;
            exitCommand.flags2 = CommandFlags2.MissionCompleted;
            exitCommand.CompletionDelegate = (UnitCommand.UnitCommandDelegate)Delegate.Combine(exitCommand.CompletionDelegate, new UnitCommand.UnitCommandDelegate(this.SetReturnToCarrier));
            exitCommand.alignmentTolerance = 15f;
            this.QueueCommand(exitCommand);
        }
    }

    /// <summary>
    /// Uses the same run-in, strike-in and attack-lane geometry as the heavy bomber, but with a
    /// stricter 5 degree alignment for the attack run. It flags the return to the carrier when the
    /// lane is finished.
    /// </summary>
    private void SendOutNavalTorpedoBomber(Vector3 targetPosition, Vector3 auxPosition, float direction, Vector3 heading)
    {
        this.state.navalTargetPos = auxPosition;
        UnitCommand runInCommand = new UnitCommand(UnitCommandType.MoveToPointWithDir);
        runInCommand.targetPoint = targetPosition - heading * (this.currentDriver.TurnRadius * 2f + this.prototype.strikeRangeIn + this.prototype.strikeApproachRange);
        runInCommand.direction = direction;
        runInCommand.flags = CommandFlags.Internal | CommandFlags.Rush | CommandFlags.UseDubinsPath;
        runInCommand.alignmentTolerance = 15f;
        this.QueueCommand(runInCommand);
        UnitCommand strikeInCommand = new UnitCommand(UnitCommandType.MoveToPointWithDir);
        strikeInCommand.targetPoint = targetPosition - heading * this.prototype.strikeRangeIn;
        strikeInCommand.direction = direction;
        strikeInCommand.flags = CommandFlags.Internal | CommandFlags.Rush;
        strikeInCommand.alignmentTolerance = 180f;
        this.AddAircraftListener(strikeInCommand);
        this.QueueCommand(strikeInCommand);
        UnitCommand attackCommand = new UnitCommand(UnitCommandType.AttackLane);
        attackCommand.targetPoint = targetPosition + heading * (this.prototype.strikeRangeOut + this.prototype.strikeExitRange);
        attackCommand.direction = runInCommand.direction;
        attackCommand.alignmentTolerance = 5f;
        attackCommand.flags = CommandFlags.Internal;
        attackCommand.CompletionDelegate = (UnitCommand.UnitCommandDelegate)Delegate.Combine(attackCommand.CompletionDelegate, new UnitCommand.UnitCommandDelegate(this.SetReturnToCarrier));
        this.AddAircraftActionListener(attackCommand);
        this.QueueCommand(attackCommand);
        // The lane's end point is stored in state as the naval attack position.
        this.state.navalAttackPos = attackCommand.targetPoint;
    }

    /// <summary>
    /// Sends a fighter to patrol a point, or to escort a unit when targetUnit is given. If the
    /// fighter is farther from the patrol center than approachThreshold, it first flies a tangent
    /// entry leg onto the patrol circle. The patrol timer starts when the fighter reaches the
    /// circle, or at once when it is already close.
    /// </summary>
    internal void SendOutNavalFighter(ServerUnit targetUnit, Vec2 targetPosition, Vec2 offset, int squadIdx, float approachThreshold, UnitCommand takeoffCmd = null)
    {
        if (targetUnit != null)
        {
            this.navalTargetUnit = targetUnit;
            this.navalTargetOffset = (Vector3)offset;
            this.state.focusTarget = targetUnit.unitIdx;
            // For escort, the patrol center is the escort position worked out from the unit and
            // the offset, and it replaces the given targetPosition.
            this.state.navalTargetPos = (Vector3)this.CalculateEscortPos(targetUnit, offset);
            targetPosition = (Vec2)this.state.navalTargetPos;
            this.state.useNavalTarget = true;
        }
        else
        {
            this.state.navalTargetPos = (Vector3)targetPosition;
        }
        this.state.patrolPosition = (Vector3)targetPosition;
        float patrolRadius = this.prototype.strikeApproachRange;
        Vec2 toTarget = targetPosition - (Vec2)this.ServerPosition;
        float distance = toTarget.magnitude;
        if (distance > 0f)
        {
            toTarget.Normalize();
        }
        else
        {
            toTarget = Vec2.Rotate(Vec2.forward, this.ServerYaw.degrees);
        }
        UnitCommand patrolCommand = new UnitCommand(UnitCommandType.PatrolArea);
        patrolCommand.targetPoint = (Vector3)targetPosition;
        patrolCommand.range = patrolRadius;
        // The patrol command flags the return to the carrier when it completes.
        patrolCommand.intParam = 40;
        patrolCommand.flags = CommandFlags.Internal;
        patrolCommand.CompletionDelegate = (UnitCommand.UnitCommandDelegate)Delegate.Combine(patrolCommand.CompletionDelegate, new UnitCommand.UnitCommandDelegate(this.SetReturnToCarrier));
        bool closeEnough = distance <= approachThreshold;
        if (!closeEnough)
        {
            // This is the same tangent construction as the airstrike patrol. It is only reached
            // when distance > approachThreshold. If approachThreshold is below strikeApproachRange,
            // patrolRadius / distance can exceed 1 and acos returns NaN.
            float tangentAngle = Mathf.Acos(patrolRadius / distance) * 57.29578f;
            Vec2 rimDir = Vec2.Rotate(-toTarget, -tangentAngle);
            UnitCommand entryCommand = new UnitCommand(UnitCommandType.MoveToPointWithDir);
            entryCommand.targetPoint = (Vector3)(targetPosition + rimDir * patrolRadius);
            entryCommand.direction = Angle.FromDir(Vec2.Perpendicular(rimDir, 1f)).degrees;
            entryCommand.flags = CommandFlags.Internal | CommandFlags.Rush | CommandFlags.UseDubinsPath;
            entryCommand.alignmentTolerance = 15f;
            entryCommand.CompletionDelegate = (UnitCommand.UnitCommandDelegate)Delegate.Combine(entryCommand.CompletionDelegate, new UnitCommand.UnitCommandDelegate(this.StartFighterPatrol));
            this.AddAircraftListener(entryCommand);
            // With no takeoff before it, the entry leg runs at once. After a takeoff, it waits in
            // the queue behind it.
            if (takeoffCmd == null)
            {
                this.ExecuteCommand(entryCommand, true);
            }
            else
            {
                this.QueueCommand(entryCommand);
            }
            this.QueueCommand(patrolCommand);
        }
        else if (takeoffCmd == null)
        {
            this.StartFighterPatrol();
            this.ExecuteCommand(patrolCommand, true);
        }
        else
        {
            // After a takeoff, the patrol timer starts when the takeoff completes, and the patrol
            // is queued to follow.
            takeoffCmd.CompletionDelegate = (UnitCommand.UnitCommandDelegate)Delegate.Combine(takeoffCmd.CompletionDelegate, new UnitCommand.UnitCommandDelegate(this.StartFighterPatrol));
            this.QueueCommand(patrolCommand);
        }
    }

    /// <summary>
    /// Completion delegate that only flags the aircraft as heading back to its carrier. The
    /// executor and command arguments are not used.
    /// </summary>
    private void SetReturnToCarrier(ServerUnit executor, UnitCommand command)
    {
        this.state.isReturningToCarrier = true;
    }

    private void StartFighterPatrol(ServerUnit executor, UnitCommand command)
    {
        this.StartFighterPatrol();
    }

    /// <summary>
    /// Starts the patrol-duration busy period. It does nothing if the unit is already busy, so a
    /// second trigger cannot restart the timer.
    /// </summary>
    private void StartFighterPatrol()
    {
        if (this.state.isBusy)
        {
            return;
        }
        this.SetToBusy(1f, this.prototype.patrolDuration);
    }

    /// <summary>
    /// Completion handler for a landing on the carrier. It reports success by voice, returns the
    /// aircraft to the carrier's stock for its type, lowers the carrier's count of aircraft on
    /// mission and destroys this unit. An aircraft type with no case throws before the unit is
    /// destroyed.
    /// </summary>
    private void OnLandOnCarrier(ServerUnit executor, UnitCommand command)
    {
        if (this.carrier != null)
        {
            this.carrier.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.NavalAttack, VoiceLibrary.ReportCause.Success, VoiceLibrary.ReportChannel.Transmission, false));
            switch (this.aircraftType)
            {
            case AircraftType.EXTERNAL_AIR_SUPPORT_COUNT:
                this.carrier.state.resources.navalFighter++;
                this.carrier.state.navalFightersOnMission--;
                break;
            case AircraftType.NavalBomber:
                this.carrier.state.resources.navalBomber++;
                this.carrier.state.navalBombersOnMission--;
                break;
            case AircraftType.NavalTorpedoBomber:
                this.carrier.state.resources.navalTorpedoBomber++;
                this.carrier.state.navalTorpedoBombersOnMission--;
                break;
            default:
                throw new Exception("The supplied AuxType is not sufficient");
            }
        }
        this.DestroyUnit(false);
    }

    /// <summary>
    /// Static relay that hands the executor and its patrol position to the mission's aircraft
    /// listener. The listener is checked again at call time.
    /// </summary>
    private static void AircraftCommandDelegate(ServerUnit executor, UnitCommand command)
    {
        if (MonoBehaviourSingleton<Mission>.instance.aircraftlistener != null)
        {
            MonoBehaviourSingleton<Mission>.instance.aircraftlistener(executor, executor.state.patrolPosition);
        }
    }

    private static void AircraftActionDelegate(ServerUnit executor, UnitCommand command)
    {
        if (MonoBehaviourSingleton<Mission>.instance.aircraftActionlistener != null)
        {
            MonoBehaviourSingleton<Mission>.instance.aircraftActionlistener(executor, executor.state.patrolPosition);
        }
    }

    /// <summary>
    /// A listener is attached only if the mission has one when the command is built, so a listener
    /// set later is not called for this command.
    /// </summary>
    private void AddAircraftListener(UnitCommand ucmd)
    {
        if (MonoBehaviourSingleton<Mission>.instance.aircraftlistener != null)
        {
            // The listener is added to any existing completion delegate.
            ucmd.CompletionDelegate = (UnitCommand.UnitCommandDelegate)Delegate.Combine(ucmd.CompletionDelegate, ServerUnit.aircraftCommandDelegate);
        }
    }

    private void AddAircraftActionListener(UnitCommand ucmd)
    {
        if (MonoBehaviourSingleton<Mission>.instance.aircraftActionlistener != null)
        {
            ucmd.CompletionDelegate = (UnitCommand.UnitCommandDelegate)Delegate.Combine(ucmd.CompletionDelegate, ServerUnit.aircraftActionDelegate);
        }
    }

    /// <summary>
    /// Runs a path command built from a spline. A null path does nothing. The move mode supplies
    /// the block override and extra flags, which are added to the command's own flags, and an
    /// optional completion delegate is chained on.
    /// </summary>
    internal void SetPatrolPath(UnitCommandType cmd, SplineData path, MoveMode moveMode, MovementGroup group = null, UnitCommand.UnitCommandDelegate completionDelegate = null)
    {
        if (path == null)
        {
            return;
        }
        UnitCommand unitCommand = new UnitCommand(cmd);
        unitCommand.spline = path;
        unitCommand.blockOverride = UnitGroup.GetBlockOverride(moveMode);
        unitCommand.flags |= UnitGroup.GetCommandFlags(moveMode);
        unitCommand.group = group;
        if (completionDelegate != null)
        {
            unitCommand.CompletionDelegate = (UnitCommand.UnitCommandDelegate)Delegate.Combine(unitCommand.CompletionDelegate, completionDelegate);
        }
        this.ExecuteCommand(unitCommand, true);
    }
}
