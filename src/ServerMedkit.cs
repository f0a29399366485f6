/*
 * Cures a suffering target with a handheld kit. The first ready update loads medicCureTime into
 * gunner.state.actionCounter, and each later update takes 0.05 off it. When the counter drops
 * below zero, suffering ends, the target's hp is set to the suffer limit, and the command
 * completes. Reset clears the target's healerUnit back-link.
 */
using UnityEngine;

public class ServerMedkit : ServerWeapon {
    internal override void Reset() {
        base.Reset();

        // After the base reset, the command target's healerUnit link is cleared, if there is a
        // command and it has a target.
        if (gunner.CurrentCommand != null &&
            gunner.CurrentCommand.TargetUnit != null)
        {
            gunner.CurrentCommand.TargetUnit.healerUnit = null;
        }
    }

    internal override void ServerUpdate() {
        if (IsOperational() && gunner.CurrentCommand.IsValid()) {
            if (IsReadyToShoot()) {
                ServerUnit target = gunner.CurrentCommand.TargetUnit;

                if (target != null &&
                    target.state.isSuffering)
                {
                    // A zero counter means no cure is running. For example, medicCureTime 3 takes
                    // about 60 more updates to pass below zero.
                    if (gunner.state.actionCounter == 0f) {
                        gunner.state.actionCounter = DamageSystemPrototype.instance.medicCureTime;
                    }
                    else {
                        gunner.state.actionCounter -= 0.05f;
                        if (gunner.state.actionCounter < 0f) {

                            if (!unit.state.isOutOfCombat) {
                                target.damageSystem.SetOutOfCombat(false);
                            }

                            target.damageSystem.SetSuffering(false, true);

                            // The FieldMedic skill is checked for this unit's own subtype; the
                            // skill limit is a percentage turned into a 0–1 hp value.
                            if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.FieldMedic, unit.prototype.subtype)) {
                                target.state.hp = SkillSystemPrototype.instance.addon4SkillParams.sufferLimitForFieldMedic / 100f;
                            }
                            else {
                                target.state.hp = DamageSystemPrototype.instance.sufferLimit / 100f;
                            }

                            gunner.state.actionCounter = 0f;
                            gunner.CompleteCommand(false);
                            // UpdateWounded is called on this medic's own unit, not on the target.
                            unit.damageSystem.UpdateWounded();
                            Reset();
                        }
                    }
                }
                else {
                    // The target is gone or no longer suffering, so the counter clears and the
                    // command ends.
                    gunner.state.actionCounter = 0f;
                    gunner.CompleteCommand(false);
                    Reset();
                }
            }
        } else {
            // While the unit is not operational or holds no valid command, the counter stays at
            // zero, so any cure restarts from the full time.
            gunner.state.actionCounter = 0f;
        }
    }
}
