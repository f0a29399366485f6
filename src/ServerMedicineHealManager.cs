/*
 * Runs a nurse crew for its owning unit: each update checks that the owner is alive, operational,
 * ready and standing still, and that the gunner's command is valid, then either recalls the nurse
 * or sends it to heal the command's target. TryIssueNurse spawns a nurse the first time, or reuses
 * the one held in gunner.ownedNurseUnit, and links it to the target through medicineHealerUnit.
 * Reset breaks that link and sends the nurse back. The completion callback OnNurseArrived then
 * drops ownership, so the next heal spawns a fresh nurse. nurseReturnToParentInProgress keeps a
 * recall from being issued twice while the nurse walks home.
 */
using UnityEngine;

public class ServerMedicineHealManager : ServerWeapon {
    /// <summary>
    /// Set when a return order goes out and cleared by OnNurseArrived or by a new heal order. While
    /// it is set, Reset issues no second return, and ServerUpdate waits quietly if the command has
    /// no target.
    /// </summary>
    private bool nurseReturnToParentInProgress = false;

    /// <summary>
    /// The unit the nurse was last sent to, kept so Reset and retargeting can clear that unit's
    /// medicineHealerUnit back-link.
    /// </summary>
    public ServerUnit currentTarget;

    internal override void Reset() {
        Reset(false);
    }

    /// <summary>
    /// With instant set, the nurse is pulled back at once and ownership drops in the same call.
    /// Otherwise a ReturnToParentRepairUnit order is queued and ownership drops only when it
    /// completes.
    /// </summary>
    private void Reset(bool instant) {
        // Marks the gunner's command as no longer served, so a later TryIssueNurse sets it again.
        gunner.CurrentCommand.supplyProcessed = false;

        if (currentTarget != null) {
            currentTarget.medicineHealerUnit = null;
            currentTarget = null;
        }

        ServerUnit nurseUnit = gunner.ownedNurseUnit;
        // Nothing to recall when there is no nurse, or when a return is already under way.
        if (nurseUnit == null || nurseReturnToParentInProgress)
            return;

        // -------------------------------------------------------------------
        // Heal unit started but owner supply truck dies -> reset healer hp.

        if (!unit.IsAlive()) {
            nurseUnit.state.hp = 0;
        }
        // -------------------------------------------------------------------

        else if (instant) {
            // ReturnToSupplyOwner is followed straight away by OnNurseArrived, so the flag and
            // ownership clear now instead of waiting for a completion callback.
            nurseUnit.ReturnToSupplyOwner();
            OnNurseArrived();
        }
        else if (nurseUnit.currentCommand == null ||
            nurseUnit.currentCommand.commandType != UnitCommandType.ReturnToParentRepairUnit)
        {
            // The flag is raised before the order runs, so any Reset during the walk back returns
            // early instead of stacking another return command.
            nurseReturnToParentInProgress = true;
            UnitCommand command = new UnitCommand(UnitCommandType.ReturnToParentRepairUnit);
            command.targetUnit = unit;
            // When the nurse reaches its owner, the callback clears the flag and ownership. The
            // next heal then creates a new nurse.
            command.CompletionDelegate += (executor, cmd) => { OnNurseArrived(); };
            nurseUnit.ExecuteCommand(command);
        }
    }

    /// <summary>
    /// Graceful stop: the nurse walks back and the gunner's command ends. EmergencyStop does the
    /// same with an instant recall.
    /// </summary>
    private void Stop() {
        Reset(false);
        gunner.CompleteCommand(false);
    }

    private void EmergencyStop() {
        Reset(true);
        gunner.CompleteCommand(false);
    }

    internal override void ServerUpdate() {
        // The owner must be alive and operational and hold a valid command, or the nurse is
        // recalled.
        if (!unit.IsAlive() ||
            !IsOperational() ||
            !gunner.CurrentCommand.IsValid()) {
            Reset();
            return;
        }

        ServerUnit target = gunner.CurrentCommand.TargetUnit;

        // Issue healer only if there is a Nurse crew
        // and spawn a new nurse crew if never sent to heal any unit or
        // send a new command to the existing nurse crew if has previously healed a unit.

        if (!IsReadyToShoot() || unit.state.currentDriverState.velocity.magnitude != 0 || unit.state.currentDriverState.turningSpeed != 0) {
            // The owner must be ready and fully stationary, with zero velocity and zero turning
            // speed, to keep a nurse out. Any movement triggers a recall.
            Reset();
            return;
        }

        // The target is already being treated by someone else: either a medkit user through
        // healerUnit, or a nurse that is not this gunner's own. The command is dropped.
        if (target != null && (target.healerUnit != null ||
            target.medicineHealerUnit != null && target.medicineHealerUnit != gunner.ownedNurseUnit)) {
            Stop();
            return;
        }

        // The nurse is heading home and no target is set, so the tick returns without calling Stop
        // and the command stays open.
        if (nurseReturnToParentInProgress && target == null)
            return;

        if (target == null)
            Stop();
        else if (target.medicineHealerUnit != null) {
            // The target already has a nurse. If that nurse belongs to another owner, stop. If it
            // is ours, it is already working and nothing changes.
            if (target.medicineHealerUnit.parentSupplyUnit != unit)
                Stop();
        }
        else if (ServerUnit.CheckMedicineHealing(unit, target))
            TryIssueNurse(unit, target);
        else
            Stop();
    }


    // Naming approach for individual units

    private string GetNurseNamePostfix() {

        // Finds this gunner's slot in unit.gunners for the name suffix; if it is not found, the
        // slot stays 0. For example, the gunner at index 1 gives " nurse (2)".
        int nurseIndex = 0;

        for (int i = 0; i < unit.gunners.Length; i++) {
            if (unit.gunners[i] == gunner) {
                nurseIndex = i;
            }
        }
        string postFix = string.Format(" nurse ({0})", nurseIndex + 1);
        return postFix;
    }


    /// <summary>
    /// Runs only when the target has a free engineer position. With idx -1 nothing changes and the
    /// next ServerUpdate tries again.
    /// </summary>
    internal void TryIssueNurse(ServerUnit unit, ServerUnit target) {
        Vector3 workPosition;
        int idx = target.GetFreeEngineerPosition(unit, out workPosition);
        if (idx > -1) 
        {
            ServerUnit nurseUnit = gunner.ownedNurseUnit;
            if (nurseUnit == null)
            {
                // A first-time nurse spawns at the owner's position, belongs to the owner's player
                // and has the owner set as parentSupplyUnit.
                nurseUnit = MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(unit.prototype.nurseCrewType, unit.ServerPosition, Quaternion.identity, unit.state.player);
                nurseUnit.name = unit.name + GetNurseNamePostfix();
                nurseUnit.parentSupplyUnit = unit;
                nurseUnit.AddEvent(new OnEngineerCreatedEvent());
            }
            else if (nurseUnit.currentCommand != null && nurseUnit.currentCommand.commandType == UnitCommandType.ExecuteMedicineHeal &&
                nurseUnit.currentCommand.targetUnit != null)
            {
                // A nurse already healing another unit frees its engineer position there before
                // taking the new order.
                nurseUnit.currentCommand.targetUnit.ClearEngineer(nurseUnit);
            }

            gunner.ownedNurseUnit = nurseUnit;

            UnitCommand command = new UnitCommand(UnitCommandType.ExecuteMedicineHeal);
            command.targetUnit = target;
            command.targetPoint = workPosition;
            command.flags = CommandFlags.None;
            command.flags |= CommandFlags.SuppressVoice;

            nurseUnit.ExecuteCommand(command, true);

            // Marks the command as served; Reset clears this again.
            gunner.CurrentCommand.supplyProcessed = true;

            // When retargeting, the old target loses its back-link, but only while that link still
            // points at this nurse.
            if (currentTarget != null && currentTarget != target && currentTarget.medicineHealerUnit == nurseUnit)
                currentTarget.medicineHealerUnit = null;

            target.medicineHealerUnit = nurseUnit;

            // A fresh heal order replaces any pending return, so the return flag is lowered here.
            nurseReturnToParentInProgress = false;

            currentTarget = target;
        }
    }

    /// <summary>
    /// Completion callback for the return order, also called directly on instant recall. Clearing
    /// ownedNurseUnit makes TryIssueNurse spawn a new nurse next time.
    /// </summary>
    private void OnNurseArrived() {
        nurseReturnToParentInProgress = false;
        gunner.ownedNurseUnit = null;
    }

}
