/*
 * Sends engineer crews from the owning unit to reinforce the command's target. Each update first
 * checks that the owner is alive and operational with a valid command. A bridge that resolves to
 * some other repair target triggers an emergency recall. The owner must also be ready and
 * stationary. The owner keeps its crews in ownedReinforceEngineerUnits; this code reuses the first
 * listed crew or spawns one, and claims a work position on the target. It then sends an
 * ExecuteRepair order and passes on the owner's reinforce value. Reset sends every crew back, and
 * charges one Reinforce for a crew that was still in mid-work.
 */
using UnityEngine;

public class ServerReinforceManager : ServerWeapon {
    /// <summary>
    /// A shared predicate telling whether the gunner's command is a reinforce command.
    /// </summary>
    private static Gunner.GunnerCommand.CommandQuery CheckReinforce = (cmd => cmd.IsReinforceCommand());

    internal override void Reset() {
        Reset(false);
    }

    private void Reset(bool instant) {
        // The command counts as unserved until an engineer is sent again.
        gunner.CurrentCommand.supplyProcessed = false;
        for (int i = 0, n = unit.ownedReinforceEngineerUnits.Count; i < n; i++) {
            ServerUnit engineer = unit.ownedReinforceEngineerUnits[i];
            if (engineer == null)
                continue;
            if (!unit.IsAlive()) {
                // If the owner is dead, its crews die as well.
                engineer.state.hp = 0f;
            }
            else if (instant) {
                // An instant recall moves each crew straight back to its owner.
                engineer.ReturnToSupplyOwner();
            }
            else if (engineer.currentCommand == null || engineer.currentCommand.commandType != UnitCommandType.ReturnToParentRepairUnit) {
                Gunner engineerLogisticsGunner = engineer.GetGunner(GunnerType.Repairkit);
                if (engineerLogisticsGunner != null && engineerLogisticsGunner.state.actionCounter > 0f) {
                    // prevent reinforcer from giving HP and consuming Reinforce-Ammo before successful return.
                    engineerLogisticsGunner.state.actionCounter = 0f;
                    unit.state.resources.Shoot(AmmoType.Reinforce, 1f);
                }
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
            // For a bridge, the part to work on is resolved from the owner's position. If that is
            // a different unit, the crews are recalled at once.
            if (target != null && target.IsBridge()) {
                ServerUnit repairTarget = target.GetBridgeRepairTarget(unit.ServerPosition);
                if (repairTarget != target) {
                    EmergencyStop();
                    return;
                }
            }
            if (IsReadyToShoot() && unit.state.currentDriverState.velocity.magnitude == 0 && unit.state.currentDriverState.turningSpeed == 0) {
                if (target == null) {
                    Stop();
                }
                else if (target.reinforcerUnit != null) {
                    if (target.reinforcerUnit.parentSupplyUnit != unit) {
                        Stop();
                    }
                }
                else {
                    bool reinforce = gunner.CurrentCommand.QueryCommand(CheckReinforce);
                    if (reinforce && target.CanBeReinforced()) {

                        bool alreadyRepairing = false;
                        ServerUnit ownedEngineer = null;

                        // Only the first non-null engineer is looked at. If it already targets
                        // this unit, nothing more is sent; otherwise it becomes the crew to reuse.
                        for (int i = 0, n = unit.ownedReinforceEngineerUnits.Count; i < n; i++) {
                            ServerUnit engineer = unit.ownedReinforceEngineerUnits[i];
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
                            // idx -1 means no free position is available; nothing is sent and the
                            // next update tries again.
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
                                    // A reused crew still on a repair leaves that target's
                                    // engineer position before it moves.
                                    engineer.currentCommand.targetUnit.ClearEngineer(engineer);
                                }

                                if (!unit.ownedReinforceEngineerUnits.Contains(engineer)) {
                                    unit.ownedReinforceEngineerUnits.Add(engineer);
                                }
                                // The position is claimed before the order is sent, so other
                                // suppliers see it as taken.
                                target.OccupyEngineerPosition(engineer, idx);

                                UnitCommand command = new UnitCommand(UnitCommandType.ExecuteRepair);
                                command.targetUnit = target;
                                command.targetPoint = workPosition;
                                // This branch runs only when reinforce is true, so the flag is
                                // always Repair here.
                                command.flags = reinforce ? CommandFlags.Repair : 0;
                                // The engineer is given the owner's reinforce value before it
                                // starts the order.
                                engineer.state.resources.reinforce = unit.state.resources.reinforce;
                                engineer.ExecuteCommand(command);

                                gunner.CurrentCommand.supplyProcessed = true;
                            }
                        }
                    }
                    else {
                        // Either the command is not a reinforce command or the target cannot be
                        // reinforced.
                        Stop();
                    }
                }
            } else {
                // The owner is not ready or is moving, so its crews are sent back.
                Reset();
            }
        }
        else {
            Reset();
        }
    }
}
