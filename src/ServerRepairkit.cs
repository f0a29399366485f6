/*
 * Carries out one engineer's work on its gunner command's target, counting
 * gunner.state.actionCounter down by 0.05 per update. Reinforce commands add HP gradually over
 * reinforceTime. Normal repair clears one damaged module per repairTime cycle. Failing that, HP
 * repair adds repairAmount per cycle up to limitHP, either in auto-repair mode or on a critically
 * damaged target. After each finished cycle, Stop zeroes the counter and completes the command
 * once the target needs no more work or another unit holds it. A later update then starts the next
 * cycle if the command is still running. Each finished cycle charges ammo to the parent supply
 * unit.
 */
using UnityEngine;

public class ServerRepairkit : ServerWeapon {
    private static Gunner.GunnerCommand.CommandQuery CheckReinforce = (cmd => cmd.IsReinforceCommand());

    /// <summary>
    /// Called after every finished cycle and on any failed check, so it both ends work and decides
    /// whether the command is finished.
    /// </summary>
    private void Stop() {
        ServerUnit target = gunner.CurrentCommand.TargetUnit;

        if (target != null) {
            // Both back-links are cleared only when this unit holds one of them, so another unit's
            // claim is kept.
            if (target.repairerUnit == unit || target.reinforcerUnit == unit) {
                target.repairerUnit = null;
                target.reinforcerUnit = null;
            }
        }

        // A reinforce command ends when the target can no longer be reinforced or another
        // reinforcer holds it. A repair command ends when repair is no longer needed or another
        // repairer holds it.
        bool reinforceCommand = gunner.CurrentCommand.QueryCommand(CheckReinforce);

        if (reinforceCommand) {
            if (unit.currentCommand != null && unit.currentCommand.commandType == UnitCommandType.ExecuteRepair &&
                unit.currentCommand.targetUnit != null) {
                if (!unit.currentCommand.targetUnit.CanBeReinforced() ||
                    unit.currentCommand.targetUnit.reinforcerUnit != null && unit.currentCommand.targetUnit.reinforcerUnit != unit) {
                    gunner.CompleteCommand(false);
                }
            }
        }
        else {
            if (unit.currentCommand != null && unit.currentCommand.commandType == UnitCommandType.ExecuteRepair &&
                unit.currentCommand.targetUnit != null) {
                if (!unit.currentCommand.targetUnit.NeedRepair(unit.state.player) ||
                    unit.currentCommand.targetUnit.repairerUnit != null && unit.currentCommand.targetUnit.repairerUnit != unit) {
                    gunner.CompleteCommand(false);
                }
            }
        }

        // Resolves an issue that caused engineer to stop repairing unless handheld rotation occured.
        // Also indirectly fixes similar issue with skill repair engineers port and starboard.
        if (gunner.state.actionCounter == 0f)
            gunner.state.requiresAdditionalAction = false;

        // The counter is always zeroed, so any interrupted cycle starts again from its full
        // length.
        gunner.state.actionCounter = 0f;
    }

    /// <summary>
    /// True during the first second of a repair cycle. For example, with repairTime 5 this holds
    /// while the counter is above 4, which lets work go on for that second even when the unit is
    /// not ready or still moving.
    /// </summary>
    private bool HasStartedWorkingRecently() {
        return gunner.state.actionCounter > DamageSystemPrototype.instance.repairTime - 1f;
    }

    private bool IsNonMovingUnit(ServerUnit serverUnit) {
        return serverUnit.state.currentDriverState.velocity.magnitude == 0 && serverUnit.state.currentDriverState.turningSpeed == 0;
    }

    internal override void ServerUpdate() {
        if (unit.IsAlive() && IsOperational() && gunner.CurrentCommand.IsValid()) {
            if ((IsReadyToShoot() && IsNonMovingUnit(unit)) || HasStartedWorkingRecently()) {
                ServerUnit target = gunner.CurrentCommand.TargetUnit;

                float limitHP;
                bool autoRepairMode;
                bool repairSkill = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.Repair, unit.prototype.subtype);

                // Bridges and pontoons repair up to the prototype's restoredHp, always in auto
                // mode.
                if (target.IsRepairableBridge() || target.IsDeployablePontoon()) {
                    limitHP = target.prototype.restoredHp;
                    autoRepairMode = true;
                } else if (MonoBehaviourSingleton<GameLogic>.instance.isEasyMode) {
                    // In easy mode, auto repair is always on, and the skill only picks which
                    // threshold applies.
                    limitHP = (repairSkill ? DamageSystemPrototype.instance.easyModeParams.repairThresholdWithSkill :
                                              DamageSystemPrototype.instance.easyModeParams.repairThreshold);
                    autoRepairMode = true;
                } else {
                    // The threshold is a percentage: 50 gives a 0.5 limit, and auto repair needs
                    // the Repair skill.
                    limitHP = 0.01f * SkillSystemPrototype.instance.repairSkill.repairThreshold;
                    autoRepairMode = repairSkill;
                }

                bool reinforce = gunner.CurrentCommand.QueryCommand(CheckReinforce);

                if (reinforce) {
                    if (target != null && IsNonMovingUnit(target)) {
                        // A zero counter means no reinforcement is running. Loading reinforceTime
                        // also claims the target as its reinforcer.
                        if (gunner.state.actionCounter == 0) {
                            gunner.state.actionCounter = SkillSystemPrototype.instance.addon4SkillParams.reinforceTime;
                            target.reinforcerUnit = unit;
                        }
                        else {
                            gunner.state.actionCounter -= 0.05f;
                            // HP rises by reinforceHP percent spread over reinforceTime. For
                            // example, reinforceHP 20 and reinforceTime 10 add 0.001 per update,
                            // about 0.2 in total. This gain is not clamped.
                            target.state.hp += 0.01f * SkillSystemPrototype.instance.addon4SkillParams.reinforceHP /
                                SkillSystemPrototype.instance.addon4SkillParams.reinforceTime * 0.05f;

                            if (gunner.state.actionCounter < 0f) {
                                gunner.state.actionCounter = 0f;

                                if (unit.parentSupplyUnit != null) {
                                    // One Reinforce is charged to the parent per finished
                                    // reinforcement.
                                    unit.parentSupplyUnit.state.resources.Shoot(AmmoType.Reinforce, 1f);
                                }

                                Stop();
                            }
                        }
                    }
                }
                else if (target != null && IsNonMovingUnit(target)) { // "normal" repair
                    // A critically damaged target whose HP is above the percentage limit loses the
                    // critical flag and all module damage flags together.
                    if (target.state.isCriticalDamaged && target.state.hp > 0.01f * SkillSystemPrototype.instance.skillParams.battlefieldPillagerCriticalDamageHPLimit) {
                        target.state.isCriticalDamaged = false;
                        target.state.trackDamaged = false;
                        target.state.engineDamaged = false;
                        target.state.gunDamaged = false;
                    }

                    if (!target.state.isCriticalDamaged && (target.state.trackDamaged || target.state.engineDamaged || target.state.gunDamaged)) {
                        if (gunner.state.actionCounter == 0) {
                            gunner.state.actionCounter = DamageSystemPrototype.instance.repairTime;
                            target.repairerUnit = unit;
                        }
                        else {
                            gunner.state.actionCounter -= 0.05f;
                            if (gunner.state.actionCounter < 0f) {

                                // One module per cycle, in the order gun, track, engine; a target
                                // with a damaged gun and tracks needs two cycles.
                                if (target.state.gunDamaged) {
                                    target.state.gunDamaged = false;
                                }
                                else if (target.state.trackDamaged) {
                                    target.state.trackDamaged = false;
                                }
                                else if (target.state.engineDamaged) {
                                    target.state.engineDamaged = false;
                                }

                                // The ammo type comes from the best projectile for the target's
                                // unit type, and one unit of it is charged to the parent.
                                int bestIdx = GetBestProjectileIdx(target.GetUnitType());
                                ProjectilePrototype proto = weaponInfo.projectiles[bestIdx];
                                if (unit.parentSupplyUnit != null) {
                                    unit.parentSupplyUnit.state.resources.Shoot(proto.ammo, 1f);
                                }

                                // Zeroing before Stop makes Stop clear requiresAdditionalAction.
                                gunner.state.actionCounter = 0f;
                                Stop();

                                if (MonoBehaviourSingleton<MissionHelper>.instance.IsServerEventActive
                                    (TutorialServerEventType.RepairFinished)) {
                                    MonoBehaviourSingleton<Mission>.instance.TutorialServerEvent(TutorialServerEventType.RepairFinished, target);
                                }
                            }
                        }
                    }
                    else if ((target.state.hp < limitHP && autoRepairMode) || target.state.isCriticalDamaged) {
                        // Critically damaged targets get HP repair even when auto-repair mode is
                        // off.
                        if (gunner.state.actionCounter == 0) {
                            gunner.state.actionCounter = SkillSystemPrototype.instance.repairSkill.repairTime;
                            target.repairerUnit = unit;
                        }
                        else {
                            gunner.state.actionCounter -= 0.05f;
                            if (gunner.state.actionCounter < 0f) {

                                // The flat repairAmount is scaled to the target's full HP, so
                                // repairAmount 50 on 500 full HP adds 0.1, capped at limitHP.
                                target.state.hp += SkillSystemPrototype.instance.repairSkill.repairAmount / target.GetFullHP();
                                if (target.state.hp > limitHP) target.state.hp = limitHP;
                                target.serverModel.OnRepair();

                                int bestIdx = GetBestProjectileIdx(target.GetUnitType());
                                ProjectilePrototype proto = weaponInfo.projectiles[bestIdx];
                                if (unit.parentSupplyUnit != null) {
                                    // The cost scales with the target prototype's
                                    // repairCostFactor.
                                    unit.parentSupplyUnit.state.resources.Shoot(proto.ammo,
                                        target.prototype.repairCostFactor * SkillSystemPrototype.instance.repairSkill.repairCost);
                                }

                                // The counter is still negative here, so Stop keeps this flag
                                // instead of clearing it.
                                gunner.state.requiresAdditionalAction = target.state.hp < limitHP;
                                Stop();
                            }
                        }
                    }
                    else {
                        Stop();
                    }
                } else {
                    Stop();
                }
            }
            else {
                // Not ready or moving, and outside the first-second window of a cycle, so the work
                // stops.
                Stop();
            }
        }
        else {
            Stop();
        }
    }
}
