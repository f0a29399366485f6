/*
 * Drives the mission's first objective. On start it sends one group along a patrol path, gives
 * Player1 air support and the core group, and puts a small destroy marker on each unit group whose
 * name contains "ObjectiveArtillery". The objective completes when the last marked group is wiped
 * out. A delayed call that reschedules itself tops up patrol fuel every 60 seconds. Enemy beach
 * groups switch to Brave help-asking courage 20 seconds after they first report combat. Skipping
 * wipes every live enemy group whose name contains "obj1".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Serializable]
public class Addon2_US03_Saipan_Obj1 : ObjectiveLogic
{
    private Addon2_US03_Saipan m;
    private Dictionary<UnitGroup, Marker> objectiveMarkers;
    /// <summary>
    /// Groups whose courage change is already scheduled, so a group that reports combat again gets
    /// no second delayed call.
    /// </summary>
    private List<UnitGroup> unitGroupsWithChangedCourage;

    public override void OnStart()
    {
        m = (Addon2_US03_Saipan)MonoBehaviourSingleton<Mission>.instance;
        m.firstObjective = objective;
        unitGroupsWithChangedCourage = new List<UnitGroup>();

        AttackMoveOnPath("G_obj1_Patrol_1", "P_obj1_Patrol_1", MoveMode.Patrol);
        DelayCall(60, () =>
        {
            RefillPatrol(GetUnitGroup("G_obj1_Patrol_1"));
        });
        SetAirSupport(PlayerId.Player1, AircraftType.TacBomber, 2, 2);
        SetAirSupport(PlayerId.Player1, AircraftType.Recon, 3, 3);
        SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
        m.playerStarterUnitCount = GetUnitGroup("G_player1_Core").GetActiveUnitCount();
        MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = true;
        objectiveMarkers = new Dictionary<UnitGroup, Marker>();
        foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            if (unitGroup.name.Contains("ObjectiveArtillery"))
            {
                // The group is the key so its wipe event can find and destroy this marker.
                objectiveMarkers.Add(unitGroup, objective.AddMarker(MissionHelper.GetUnitsCenter(unitGroup.units), MarkerType.Destroy, MarkerSize.Small));
            }
        }
    }

    /// <summary>
    /// Sets fuel to 1 for each unit whose prototype has fuel above zero, leaving units without fuel
    /// untouched. It then schedules itself again, so it repeats every 60 seconds for as long as
    /// delayed calls run.
    /// </summary>
    private void RefillPatrol(UnitGroup unitGroup)
    {
        foreach (ServerUnit unit in unitGroup.units)
        {
            if (unit.prototype.fuel > 0)
            {
                unit.state.resources.fuel = 1;
            }
        }
        DelayCall(60, () =>
        {
            RefillPatrol(unitGroup);
        });
    }

    public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {
        if (objectiveMarkers.ContainsKey(unitGroup))
        {
            objectiveMarkers[unitGroup].Destroy();
            objectiveMarkers.Remove(unitGroup);
            // Completion fires on the wipe that empties the dictionary: with three artillery
            // groups, the third removal takes the count to 0.
            if (objectiveMarkers.Count == 0)
            {
                m.OnObjectiveCompleted(objective);
            }
        }
    }

    public override void OnUnitGotInCombat(ServerUnit unit)
    {
        if (unit.state.player == PlayerId.Player2 && unit.unitGroup && !unitGroupsWithChangedCourage.Contains(unit.unitGroup) && unit.unitGroup.name.Contains("obj1_Beach"))
        {
            UnitGroup unitGroup = unit.unitGroup;
            // Recorded before the 20-second delay, so combat reports that arrive during that delay
            // are filtered out by the check above.
            unitGroupsWithChangedCourage.Add(unitGroup);
            DelayCall(20, () =>
            {
                unitGroup.helpAskingCourage = UnitGroup.CourageLevel.Brave;
            });
        }
    }

    public override void OnSkipObjective()
    {
        foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            if (unitGroup.GetActiveUnitCount() <= 0)
            {
                continue;
            }
            if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
            {
                continue;
            }
            if (unitGroup.name.Contains("obj1"))
            {
                MissionHelper.WipeUnits(unitGroup.units);
            }
        }
    }
}
