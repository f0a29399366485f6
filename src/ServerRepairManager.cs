/*
 * Sends engineer crews from the owning unit to repair the command's target. Each update checks
 * that the owner is alive and operational with a valid command. A bridge that resolves to another
 * repair target triggers an instant recall. The owner must also be ready and standing still. If
 * the target needs repair and has no repairer, the first listed crew is reused or a new one is
 * spawned. That crew claims a free work position and gets an ExecuteRepair order. Reset sends
 * every crew in ownedEngineerUnits home, kills them if the owner is dead, or moves them back at
 * once on an emergency recall.
 */
using UnityEngine;

public class ServerRepairManager : ServerWeapon {

    internal override void Reset() {
        Reset(false);
    }

    private void Reset(bool instant) {
        // The command counts as unserved until a crew is sent again.
        gunner.CurrentCommand.supplyProcessed = false;
        for (int i = 0, n = unit.ownedEngineerUnits.Count; i < n; i++) {
            ServerUnit engineer = unit.ownedEngineerUnits[i];
            if (engineer == null)
                continue;
            if (!unit.IsAlive()) {
                engineer.state.hp = 0f;
            }
            else if (instant) {
                engineer.ReturnToSupplyOwner();
            }
            else if (engineer.currentCommand == null || engineer.currentCommand.commandType != UnitCommandType.ReturnToParentRepairUnit) {
                UnitCommand command = new UnitCommand(UnitCommandType.ReturnToParentRepairUnit);
                command.targetUnit = unit;
                engineer.ExecuteCommand(command);
            }
        }
    }

    private void Stop() {
        Reset(false);
        gunner.CompleteCommand(false);
    }

    private void EmergencyStop() {
        Reset(true);
        gunner.CompleteCommand(false);
    }

    internal override void ServerUpdate() {
        if (unit.IsAlive() && IsOperational() && gunner.CurrentCommand.IsValid()) {
            ServerUnit target = gunner.CurrentCommand.TargetUnit;
            // The bridge part to repair is resolved from the owner's position; a mismatch ends the
            // command with an instant recall.
            if (target != null && target.IsBridge()) {
                ServerUnit repairTarget = target.GetBridgeRepairTarget(unit.ServerPosition);
                if (repairTarget != target) {
                    EmergencyStop();
                    return;
                }
            }

            // Zero velocity and zero turning speed are both required; otherwise the tick ends in
            // Reset and the crews are recalled.
            if (IsReadyToShoot() && unit.state.currentDriverState.velocity.magnitude == 0 && unit.state.currentDriverState.turningSpeed == 0) {
                if (target == null) {
                    Stop();
                }
                else if (target.repairerUnit != null) {
                    // if unit is being repaired by another unit
                    if (target.repairerUnit.parentSupplyUnit != unit)
                        Stop();
                }
                else if (target.NeedRepair(unit.state.player)) {
                    // find engineer position

                    bool alreadyRepairing = false;
                    ServerUnit ownedEngineer = null;

                    // Both branches break, so only the first non-null crew counts: either it is
                    // already on this target, or it is picked for reuse.
                    for (int i = 0, n = unit.ownedEngineerUnits.Count; i < n; i++) {
                        ServerUnit engineer = unit.ownedEngineerUnits[i];
                        if (engineer != null && engineer.currentCommand != null && engineer.currentCommand.targetUnit == target) {
                            alreadyRepairing = true;
                            break;
                        }
                        else if (engineer != null) {
                            ownedEngineer = engineer;
                            break;
                        }
                    }

                    if (!alreadyRepairing) {
                        Vector3 workPosition;
                        int idx = target.GetFreeEngineerPosition(unit, out workPosition);
                        // A target with no free engineer position is retried on the next update.
                        if (idx > -1) {

                            ServerUnit engineer = ownedEngineer;
                            if (engineer == null) {
                                UnitPrototype prototype = unit.prototype.engineerCrewType;
                                engineer = MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(prototype, unit.ServerPosition, Quaternion.identity, unit.state.player);
                                engineer.name = unit.name + " engineer";
                                engineer.parentSupplyUnit = unit;
                                engineer.AddEvent(new OnEngineerCreatedEvent());
                            }
                            else if (engineer.currentCommand != null && engineer.currentCommand.commandType == UnitCommandType.ExecuteRepair &&
                                engineer.currentCommand.targetUnit != null) {
                                // A reused crew gives up its engineer position on its previous
                                // repair target first.
                                engineer.currentCommand.targetUnit.ClearEngineer(engineer);
                            }

                            if (!unit.ownedEngineerUnits.Contains(engineer)) {
                                unit.ownedEngineerUnits.Add(engineer);
                            }
                            // The slot is claimed before the order goes out, so other suppliers
                            // see it as taken.
                            target.OccupyEngineerPosition(engineer, idx);

                            UnitCommand command = new UnitCommand(UnitCommandType.ExecuteRepair);
                            command.targetUnit = target;
                            command.targetPoint = workPosition;
                            engineer.ExecuteCommand(command);

                            // Reset clears this flag again.
                            gunner.CurrentCommand.supplyProcessed = true;
                        }
                    }
                }
                else {
                    // The target no longer needs repair for this player, so the command ends and
                    // the crews are recalled.
                    Stop();
                }
            } else {
                Reset();
            }
        }
        else {
            Reset();
        }
    }
}
