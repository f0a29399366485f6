/*
 * Runs the second objective of the Sidi mission and also supplies a progress objective for the
 * first one. On start it registers itself on the mission, marks the town and sorts the live groups
 * that are hostile to Player1. Town defence groups are tracked for completion, and village defence
 * groups get targeting enabled. Timers then launch the southern allied tank push and, outside
 * challenge mode, a recon flight and a staggered heavy bomber raid, while a refuel-and-exit
 * routine is registered for the supply vehicle. The objective completes once every tracked town
 * defence group has been wiped out.
 */
using System.Collections.Generic;
using UnityEngine;



[System.Serializable]
public class Addon4_AX01_Sidi_OBJ2 : ObjectiveLogic {
    /// <summary>
    /// Mission singleton, cast in OnStart. Every handler dereferences it, so they rely on OnStart
    /// having run first.
    /// </summary>
    private Addon4_AX01_Sidi m;
    /// <summary>
    /// Town defence groups still standing. The list shrinks in OnUnitGroupWipedOut, and when it
    /// reaches zero the objective completes.
    /// </summary>
    private List<UnitGroup> townDefenseGroups;
    private Marker townMarker;

    /// <summary>
    /// Does nothing when there is no supply vehicle, or when it is dead, destroyed, neutral or
    /// abandoned. Otherwise it registers a "RefuelAndExit" command with the mission. That command's
    /// delegate drives the vehicle to the refill location, refuels whichever of the two empty tanks
    /// still stand, and then leaves by the map exit.
    /// </summary>
    private void HandleSupplyVehicleExit()
    {
        if (m.supplyVehicle == null)
        {
            return;
        }
        if (m.supplyVehicle.isDead || m.supplyVehicle.isDestroyed || m.supplyVehicle.IsNeutral() || m.supplyVehicle.IsAbandoned())
        {
            return;
        }
        m.AddCommand("RefuelAndExit", delegate
        {
            UnitCommand uc = new UnitCommand(UnitCommandType.MoveToPoint);
            uc.targetPoint = GetLocation("L_Convoy_ExitRefill").position;
            // The first move is executed and the rest are queued after it, giving the order:
            // refill point, tank 1, tank 2, exit.
            m.supplyVehicle.ExecuteCommand(uc, true);

            // Each tank is checked when the delegate runs, so a tank lost before then is simply
            // not refuelled.
            if (!m.emptyTank_1.isDead && !m.emptyTank_1.isDestroyed)
            {
                uc = new UnitCommand(UnitCommandType.FuelResupply);
                uc.targetUnit = m.emptyTank_1;
                UnitCommand command = uc;
                m.supplyVehicle.QueueCommand(command);
            }


            if (!m.emptyTank_2.isDead && !m.emptyTank_2.isDestroyed)
            {
                uc = new UnitCommand(UnitCommandType.FuelResupply);
                uc.targetUnit = m.emptyTank_2;
                UnitCommand command = uc;
                m.supplyVehicle.QueueCommand(command);
            }
            uc = new UnitCommand(UnitCommandType.MoveToPoint);
            uc.targetPoint = GetLocation("L_Convoy_ExitMap").position;
            uc.blockOverride = UnitGroup.GetBlockOverride(MoveMode.EdgeWalk);
            UnitCommand nextcommand = uc;
            m.supplyVehicle.QueueCommand(nextcommand);
            // The handler is attached to the exit command after it is queued. When that command
            // completes, the vehicle's group is hidden if the vehicle survived, and G_sentinel
            // gets targeting enabled and is handed to Player1.
            nextcommand.CompletionDelegate += delegate (ServerUnit unit, UnitCommand completedCommand)
            {
                if (!m.supplyVehicle.isDead && !m.supplyVehicle.isDestroyed)
                {
                    m.supplyVehicle.unitGroup.ShowUnitGroup(false);
                }
                GetUnitGroup("G_sentinel").EnableTargeting(true);
                SetPlayerForUnitGroup("G_sentinel", PlayerId.Player1);
            };
        });
    }

    /// <summary>
    /// Raises three heavy bombers one second apart, for Players 4, 5 and 6, each aimed at its own
    /// bombing location. Each player is given support with AddAirSupport just before its strike is
    /// called. It is only scheduled outside challenge mode, 15 seconds into the objective.
    /// </summary>
    private void CallAlliedBombingSquad()
    {
        MissionChatter(Portrait.IT_Commander, "addon4_ax01_srgnt_16", 0.0f, 2f, MissionVoiceMode.Normal);
        AddAirSupport(PlayerId.Player4, AircraftType.HeavyBomber, 1, 1);
        CallAirStrike(AircraftType.HeavyBomber, "L_obj2_Bombing_P4", PlayerId.Player4);
        StartTimer("DelayCall_RightBomber", 1f, delegate
        {
            AddAirSupport(PlayerId.Player5, AircraftType.HeavyBomber, 1, 1);
            CallAirStrike(AircraftType.HeavyBomber, "L_obj2_Bombing_P5", PlayerId.Player5);
        });
        StartTimer("DelayCall_LeftBomber", 2f, delegate
        {
            AddAirSupport(PlayerId.Player6, AircraftType.HeavyBomber, 1, 1);
            CallAirStrike(AircraftType.HeavyBomber, "L_obj2_Bombing_P6", PlayerId.Player6);
        });
    }

    public override void OnStart() {
        Debug.Log(string.Format(">>>>>>>> {0} objective has been created <<<<<<<<", this));
        m = (Addon4_AX01_Sidi)(object)MonoBehaviourSingleton<Mission>.instance;
        m.secondObjective = objective;
        townDefenseGroups = new List<UnitGroup>();
        // The marker is kept so OnUnitGroupWipedOut can destroy it on completion.
        townMarker = objective.AddMarker("L_obj2_TownMarker", MarkerType.Attack, MarkerSize.Large);

        // Groups with no active units are skipped, as are groups not hostile to Player1; a name
        // matching neither pattern is ignored. If no town defence group is found here, the
        // completion branch in OnUnitGroupWipedOut is never reached.
        foreach (UnitGroup group in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            if (group.GetActiveUnitCount(true, false) <= 0)
            {
                continue;
            }
            if (group.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
            {
                continue;
            }
            if (group.name.Contains("obj2_townDefense"))
            {
                townDefenseGroups.Add(group);
            }
            else if (group.name.Contains("obj2_villageDefense"))
            {
                group.EnableTargeting(true);
            }
        }
        if (!m.isChallangeMode)
        {
            StartTimer("DelayCall_AlliedBomberSquad", 15f, CallAlliedBombingSquad);
        }
        // When this ends, OnTimerEnded starts the southern tank team on its first attack path.
        StartTimer("t_ALLIED_ATTACK_SOUTH", 10f);
        HandleSupplyVehicleExit();
    }

    /// <summary>
    /// Aircraft never trigger this. Any Player1 ground unit entering a location whose name contains
    /// "TownTrigger" sends the southern tank team along the phase 2 path, and this repeats on every
    /// such entry.
    /// </summary>
    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit) {
        if (unit.GetUnitType() == UnitType.Aircraft)
        {
            return;
        }
        if (unit.state.player == PlayerId.Player1 && locationName.Contains("TownTrigger"))
        {
            AttackMoveOnPath("G_player3_SouthTeam_tanksonly", "P_obj2_Allied_Phase_2");
        }
    }


    public override void OnUnitGroupWipedOut(UnitGroup unitGroup) {
        // Untracked groups are ignored. Each wiped town group is removed, so the count reaches
        // zero only after the last one falls.
        if (townDefenseGroups.Contains(unitGroup)) {
            townDefenseGroups.Remove(unitGroup);
            if (townDefenseGroups.Count == 0) {
                townMarker.Destroy();
                townMarker = (Marker)null;
                m.OnObjectiveCompleted(objective);
            }
        }
    }

    /// <summary>
    /// Fires ten seconds after OnStart. The southern tank team attack-moves along the phase 1 path,
    /// and outside challenge mode Player3 also gets one recon flight over the allied recon
    /// location.
    /// </summary>
    public override void OnTimerEnded(string timerName) {
        if (timerName == "t_ALLIED_ATTACK_SOUTH") {
			AttackMoveOnPath("G_player3_SouthTeam_tanksonly", "P_obj2_Allied_Phase_1");
			if (!m.isChallangeMode) {
				AddAirSupport(PlayerId.Player3, AircraftType.Recon, 1, 1);
				CallAirStrike(AircraftType.Recon, "L_obj2_AlliedRecon", PlayerId.Player3);
			}
		}
    }
}
[System.Serializable]
public class Addon4_AX01_Sidi_ObjectiveProgress : ObjectiveLogic {
    public override void OnStart() {
        Addon4_AX01_Sidi mission = (Addon4_AX01_Sidi)(object)MonoBehaviourSingleton<Mission>.instance;

        if (mission.firstObjState == Addon4_AX01_Sidi.FirstObjectiveState.FirstRefillPoint)
        {
            mission.SetupProgressObjective(objective, mission.supplyDepot_1);
        }
        else if (mission.firstObjState == Addon4_AX01_Sidi.FirstObjectiveState.SecondRefillPoint)
        {
            mission.SetupProgressObjective(objective, mission.supplyDepot_2);
        }
        else if (mission.firstObjState == Addon4_AX01_Sidi.FirstObjectiveState.VehicleRefillPoint)
        {
            List<ServerUnit> list = new List<ServerUnit>();
            foreach (ServerUnit unit in mission.player1RefillGroup.units)
            {
                // Picks ground vehicles in Player1's refill group that use fuel at all and are
                // below a fuel level of 1. For example, a truck at 0.4 is added, while one at 1,
                // or one whose prototype has no fuel, is left out.
                if (unit.IsGroundVehicle() && unit.prototype.fuel > 0f && unit.state.resources.fuel < 1f)
                {
                    list.Add(unit);
                }
            }
            mission.SetupProgressObjective(objective, list);
        }
    }
}
