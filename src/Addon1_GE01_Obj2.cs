/*
 * Runs the second objective. OnStart reveals the obj2 groups hidden at mission start, pings the
 * allied following groups on the minimap and places three large attack markers. Wipe-outs empty
 * the mission's obj2 lists, and each list that empties destroys its marker. The first time all
 * three lists are empty, the objective succeeds and queues three lines. When the last of those
 * lines ends, Addon1_GE01_Obj3 replaces this objective.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class Addon1_GE01_Obj2 : ObjectiveLogic
{
    private Addon1_GE01 m;
    /// <summary>
    /// Stays 0 until success is set, so the success block runs only once.
    /// </summary>
    int obj2State;

    Marker firstPoint;
    Marker secondPoint;
    Marker thirdPoint;

    public override void OnStart()
    {
        this.m = (Addon1_GE01)Mission.instance;
        
        this.IncreaseLevelLimits();

        foreach (var unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            if (unitGroup.GetActiveUnitCount(true, false) <= 0)
            {
                continue;
            }
            if (unitGroup.name.Contains("followingGroups"))
            {
                // Each following group is pinged at its first unit's position. Groups with no
                // active units were skipped just above.
                this.SendMinimapWarning(MinimapWarningType.POI, unitGroup.units[0].ServerPosition);
            }
            if (unitGroup.name.Contains("obj2"))
            {
                unitGroup.ShowUnitGroup(true);
            }
        }

        this.MissionChatter(Portrait.GE_Commander, "cmd_generic06", 0f, 2f, MissionVoiceMode.Normal);

        firstPoint = objective.AddMarker("L_obj2_frenchDef_1", MarkerType.Attack, MarkerSize.Large);
        secondPoint = objective.AddMarker("L_obj2_frenchDef_2", MarkerType.Attack, MarkerSize.Large);
        thirdPoint = objective.AddMarker("L_obj2_frenchDef_3", MarkerType.Attack, MarkerSize.Large);
    }

    public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {
        if (m.obj2_firstPoint.Contains(unitGroup))
        {
            m.obj2_firstPoint.Remove(unitGroup);
            if (m.obj2_firstPoint.Count <= 0)
            {
                firstPoint.Destroy();
            }
        }
        if (m.obj2_secondPoint.Contains(unitGroup))
        {
            m.obj2_secondPoint.Remove(unitGroup);
            if (m.obj2_secondPoint.Count <= 0)
            {
                secondPoint.Destroy();
            }
        }
        if (m.obj2_thirdPoint.Contains(unitGroup))
        {
            m.obj2_thirdPoint.Remove(unitGroup);
            if (m.obj2_thirdPoint.Count <= 0)
            {
                thirdPoint.Destroy();
            }
        }

        // The three lines are queued together; OnChatterEnded waits for the last one,
        // a1_ge01_cmdr05.
        if (obj2State == 0 && m.obj2_firstPoint.Count <= 0 && m.obj2_secondPoint.Count <= 0 && m.obj2_thirdPoint.Count <= 0)
        {
            obj2State = 1;
            SetObjectiveSuccess();
            MissionChatter(Portrait.GE_Commander, "a1_ge01_cmdr04", 0f, 2f, MissionVoiceMode.Normal);
            MissionChatter(Portrait.GE_Sergeant, "a1_ge01_srgnt01", 0f, 2f, MissionVoiceMode.Normal);
            MissionChatter(Portrait.GE_Commander, "a1_ge01_cmdr05", 0f, 2f, MissionVoiceMode.Normal);
        }
    }

    public override void OnChatterEnded()
    {
        string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
        if (chatterCode == "a1_ge01_cmdr05")
        {
            this.CreateObjective<Addon1_GE01_Obj3>("a1_ge01_obj03");
            this.DestroyObjective();
        }
        else if (chatterCode == "cmd_generic06")
        {
            // Air support is added only once the opening cmd_generic06 line has finished.
            this.AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 2, 2);
            this.AddAirSupport(PlayerId.Player1, AircraftType.Recon, 1, 1);
            this.AddAirSupport(PlayerId.Player1, AircraftType.ParatrooperPlane, 1, 1);
        }
    }

    public override void OnSkipObjective()
    {
        // Kills the remaining obj2 groups by zeroing hp. Unlike the first objective's skip,
        // nothing is revealed here.
        foreach (var unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            if (unitGroup.GetActiveUnitCount(true, false) <= 0)
            {
                continue;
            }

            if (unitGroup.name.Contains("obj2"))
            {
                foreach (var unit in unitGroup.units)
                {
                    unit.state.hp = 0;
                }
            }
        }
    }
}
