/*
 * Tracks the airbase defender groups until all are wiped; it then destroys the airport marker and
 * completes the objective. It also watches the G_PontoonBridge group on updates where the mission
 * frame counter reads zero. If any of its units was an unbuilt repairable bridge or deployable
 * pontoon at start, the code plays a sergeant line once none are left in that state.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class Addon2_JP02_Singapore_Obj4 : ObjectiveLogic
{
    Addon2_JP02_Singapore m;

    Marker objectiveMarker;
    List<UnitGroup> obj4AirfieldDefense = new List<UnitGroup>();

    bool pontoonBridgeStateMonitored;
    UnitGroup pontoonBridgeNorth;

    public override void OnStart()
    {
        m = (Addon2_JP02_Singapore)Mission.instance;
        m.fourthObjective = objective;

        // Add objective marker
        objectiveMarker = objective.AddMarker("L_obj4_airport_markerLoc", MarkerType.Attack, MarkerSize.Large);

        foreach (UnitGroup unitGroup in GameLogic.instance.unitGroups.Values)
        {
            // Skip unit groups with zero active units
            if (unitGroup.GetActiveUnitCount(true) <= 0) continue;

            // Skip unit groups NOT for player1 - enemy only assets
            if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy) continue;

            if (unitGroup.name.Contains("obj4_airbase_defenders"))
            {
                obj4AirfieldDefense.Add(unitGroup);
            }
        }

        Debug.LogFormat(">>> {0} to complete the following unit group must wipe: <<<", objective.objectiveLogic.GetType());

        foreach (var u in obj4AirfieldDefense)
        {
            Debug.LogFormat(">>> <color=yellow>{0}</color> <<<<", u.name);
        }

        pontoonBridgeNorth = GetUnitGroup("G_PontoonBridge");

        // Monitoring is enabled only if some bridge unit is still unbuilt at start; otherwise the
        // line never plays.
        pontoonBridgeStateMonitored = false;
        foreach (var unit in pontoonBridgeNorth.units)
        {
            if (unit.IsRepairableBridge() || unit.IsDeployablePontoon())
            {
                pontoonBridgeStateMonitored = true;
                break;
            }
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {
        if (obj4AirfieldDefense.Contains(unitGroup))
        {
            obj4AirfieldDefense.Remove(unitGroup);

            if (obj4AirfieldDefense.Count <= 0)
            {
                objectiveMarker.Destroy();
                m.OnObjectiveCompleted(objective);
            }
        }
    }

    void HandlePontoonBridgeMonitoring()
    {
        if (!pontoonBridgeStateMonitored) return;

        if (IsPontoonBuilt())
        {
            pontoonBridgeStateMonitored = false;
            MissionChatter(Portrait.JP_Sergeant, "a2_jp02_srgnt07");
        }
    }

    /// <summary>
    /// Returns true when no unit is still a repairable bridge or deployable pontoon, which includes
    /// a group with no units.
    /// </summary>
    bool IsPontoonBuilt()
    {
        foreach (var unit in pontoonBridgeNorth.units)
        {
            if (unit.IsRepairableBridge() || unit.IsDeployablePontoon())
            {
                return false;
            }
        }

        return true;
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount == 0)
        {
            HandlePontoonBridgeMonitoring();
        }
    }

    public override void OnSkipObjective()
    {
        MissionHelper.WipeUnitGroups(obj4AirfieldDefense);
    }
}
