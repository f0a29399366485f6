/*
 * Lets a unit that has a parentSupplyUnit heal the gunner command's target in two phases. Each
 * ServerUpdate takes 0.05 s off gunner.state.actionCounter. A Suffering target waits out
 * medicCureTime, is raised to the suffer limit with suffering cleared, and then moves to
 * TreatingInjury. In TreatingInjury, HP is added on every update while the target stays Injured,
 * and the status is re-read each time. Both phases charge Medicine ammo to the parent unit unless
 * the owner has the FieldHospital skill. SetState is the only place that loads the counter on a
 * state change, and its None branch also ends the command and clears the target's
 * medicineHealerUnit.
 */
using UnityEngine;

public class ServerMedicineKit : ServerWeapon {
    private enum State {
        None                = 0,
        TreatingSuffering   = 1,
        TreatingInjury      = 2
    }

    private State       currentState;
    private ServerUnit  targetUnit;
    /// <summary>
    /// Makes sure the missing-parent error is logged once per kit, not on every update.
    /// </summary>
    private bool        parentSupplyUnitErrorLogged = false;

    public ServerMedicineKit() {
    }

    /// <summary>
    /// Checked against the owning player's ident; when true, no Medicine is charged to the parent.
    /// </summary>
    private bool HasFieldHospitalSkill {
        get { 
            return MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.GetPlayer().ident, SkillType.FieldHospital, Subtype.MedicalTruck); 
        }
    }

    internal override void ServerUpdate() {
        if (unit.parentSupplyUnit == null && !parentSupplyUnitErrorLogged) {
            Debug.LogError("There was no medical truck parent for unit armed with a MedicineKit weapon, which means it's not configured correctly. Affected unit: " + unit.name);
            parentSupplyUnitErrorLogged = true;
        }
            
        if (!IsOperational() || !gunner.CurrentCommand.IsValid()) {
            // The state is reset directly rather than through SetState, so the command is not
            // completed and the target's back-link is left in place.
            gunner.state.actionCounter = 0f;
            currentState = State.None;

            return;
        }

        targetUnit = gunner.CurrentCommand.TargetUnit;
        // A missing target counts as Healthy. The status is read before the readiness check but is
        // only used when the state is None.
        var healthStatus = (targetUnit == null) ? HealthStatus.Healthy : targetUnit.GetHealthStatus();

        if (!IsReadyToShoot()) {
            return;
        }

        // SetState(None) ends the command and clears the target's medicineHealerUnit.
        if (targetUnit == null || !targetUnit.NeedsMedicineHealing()) {
            SetState(State.None);
            return;
        }

        if (currentState == State.None) {
            SetStateByHealthStatus(healthStatus);
        }
        else {
            // Treatment in progress. In TreatingInjury the counter starts at int.MaxValue, so it
            // is never the limit there; the status check ends that phase.
            gunner.state.actionCounter -= 0.05f;

            if (currentState == State.TreatingInjury) {
                if (targetUnit.GetHealthStatus() == HealthStatus.Injured) {
                    // state.hp is a 0–1 fraction. For example, medicineHealPerSecond 10 gives 0.5
                    // HP per 0.05 s update; with prototype hp 200 that adds 0.0025, clamped to at
                    // most 1.
                    float hpToBeAdded = DamageSystemPrototype.instance.medicalTruckProperties.medicineHealPerSecond * 0.05f;

                    float normalizedHPtoBeAdded = hpToBeAdded / targetUnit.prototype.hp;
                    float healedHP = targetUnit.state.hp + normalizedHPtoBeAdded;
                    targetUnit.state.hp = Mathf.Clamp(healedHP, 0f, 1f);

                    // Cost is the raw HP added times medicineCostPerHP. With the numbers above and
                    // a cost of 2, each update takes 1 Medicine from the parent.
                    if (unit.parentSupplyUnit != null && !HasFieldHospitalSkill) {
                        unit.parentSupplyUnit.state.resources.Shoot(
                            AmmoType.Medicine,
                            hpToBeAdded * DamageSystemPrototype.instance.medicalTruckProperties.medicineCostPerHP,
                            false,
                            false,
                            false,
                            null
                        );
                    }
                }

                // The status is re-read every update: Injured keeps this phase, Suffering switches
                // phases, and anything else ends the command through None.
                SetStateByHealthStatus(targetUnit.GetHealthStatus());
            }
            else if (currentState == State.TreatingSuffering && gunner.state.actionCounter < 0f) {
                // The limit is a percentage, so a sufferLimitForFieldMedic of 30 sets hp to 0.3.
                // Without the skill, the general sufferLimit is used.
                if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.FieldMedic, Subtype.Medic)) {
                    targetUnit.state.hp = SkillSystemPrototype.instance.addon4SkillParams.sufferLimitForFieldMedic / 100f;
                }
                else {
                    targetUnit.state.hp = DamageSystemPrototype.instance.sufferLimit / 100f;
                }

                // If the medic itself is in combat, the treated unit's out-of-combat flag is
                // cleared as well.
                if (!unit.state.isOutOfCombat) {
                    targetUnit.damageSystem.SetOutOfCombat(false);
                }

                // A unit still out of combat that qualifies for auto stand-up is ordered to stand;
                // otherwise it gets a Stop order.
                if (targetUnit.state.isOutOfCombat && targetUnit.damageSystem.ShouldAutoStandUp()) {
                    targetUnit.ExecuteCommand(new UnitCommand(UnitCommandType.SetStand), true);
                } else {
                    targetUnit.ExecuteCommand(new UnitCommand(UnitCommandType.Stop), true);
                }

                targetUnit.damageSystem.UpdateWounded();

                targetUnit.damageSystem.SetSuffering(false, true);

                if (unit.parentSupplyUnit != null && !HasFieldHospitalSkill) {
                    unit.parentSupplyUnit.state.resources.Shoot(
                        AmmoType.Medicine,
                        DamageSystemPrototype.instance.medicalTruckProperties.medicineCostPerSuffering,
                        false,
                        false,
                        false,
                        null
                    );
                }

                // The counter is zeroed and the state then changes, so SetState loads int.MaxValue
                // for the injury phase.
                gunner.state.actionCounter = 0f;

                // After healing the suffering, see if the unit needs healing of injury.
                SetState(State.TreatingInjury);
            }
        }
    }

    /// <summary>
    /// Injured targets are treated only when the parent's movement group is not attack-moving.
    /// During an attack-move the state becomes None, which ends the command.
    /// </summary>
    private void SetStateByHealthStatus(HealthStatus healthStatus) {
        switch (healthStatus) {
            case HealthStatus.Suffering :
                SetState(State.TreatingSuffering);
                break;
            case HealthStatus.Injured :
                if (unit.parentSupplyUnit != null && unit.parentSupplyUnit.movementGroup != null) {
                    State toSet = unit.parentSupplyUnit.movementGroup.IsAttackMoveCommand() ? State.None : State.TreatingInjury;
                    SetState(toSet);
                }
                else {
                    SetState(State.TreatingInjury);
                }
                break;
            default :
                SetState(State.None);
                break;
        }
    }

    /// <summary>
    /// The counter is loaded only when the state actually changes, so repeated calls with the same
    /// state leave a running countdown alone. The back-link clear in None runs on every call.
    /// </summary>
    private void SetState(State newState) {
        bool stateChanged = currentState != newState;

        currentState = newState;
        switch (newState) {
            case State.TreatingSuffering:
                if (stateChanged) {
                    gunner.state.actionCounter = DamageSystemPrototype.instance.medicCureTime;
                }
                break;
            case State.TreatingInjury:
                if (stateChanged) {
                    gunner.state.actionCounter = int.MaxValue;
                }
                break;
            case State.None:
                if (stateChanged) {
                    gunner.state.actionCounter = 0f;
                    if (gunner.CurrentCommand != null) {
                        gunner.CompleteCommand(false);
                    }
                }
                if (targetUnit != null) {
                    targetUnit.medicineHealerUnit = null;
                }
                break;
        }
    }
}
