/*
 * Runs the northern defense objective of mission SU01, mirroring SU01_Obj2 with the north wave
 * lists and markers 3 and 4. On start it begins a weather change, turns vehicle lights off,
 * enables the low ammo and low fuel tutorial events and collects the "north_air" groups. It also
 * reveals a reinforcement group, walks it to its start location and marks L_obj2_4 as the point to
 * defend. Each wipe-out shrinks the shared lists, and when all of them are empty without defeat it
 * sets northComplete. If the south is already complete, it also declares victory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[System.Serializable]
public class SU01_Obj2b : ObjectiveLogic
{
    private SU01 m;
    private bool airDied;
    private List<UnitGroup> attackingGroup_air;

    public override void OnStart()
    {
        m = ((SU01)Mission.instance);

        attackingGroup_air = new List<UnitGroup>();

        // Both the weather change and the lights-off transition are passed the same 30f duration.
        m.ChangeToNextWeather(30f);
        m.SetVehicleLights(false, 30f);

        MissionHelper.instance.EnableServerEvent(TutorialServerEventType.AmmoLow);
        MissionHelper.instance.EnableServerEvent(TutorialServerEventType.FuelLow);

        foreach (var group in GameLogic.instance.unitGroups.Values)
        {
            if (group.name.Contains("north_air"))
            {
                attackingGroup_air.Add(group);
            }
        }

        // The reinforcement group is shown first and then moved in by edge walk to
        // L_reinfStartLoc_2.
        GetUnitGroup("G_p1Reinforcement_3").ShowUnitGroup(true);
        MoveToLocation("G_p1Reinforcement_3", "L_reinfStartLoc_2", MoveMode.EdgeWalk);


        m.marker_3 = objective.AddMarker("L_obj2_4", MarkerType.Defend, MarkerSize.Large);

        SendMinimapWarning(MinimapWarningType.POI, "L_obj2_4");
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount % 20 == 0)
        {
            if (m.victory == true)
            {
                SetObjectiveSuccess();
                DestroyObjective();
            }
            if (m.defeat == true)
            {
                SetObjectiveFailed();
                DestroyObjective();
            }
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // Any unit of a north_air group is removed as soon as it enters any location. The
        // unitGroup test skips units that have no group.
        if (unit.unitGroup && attackingGroup_air.Contains(unit.unitGroup))
        {
            RemoveUnit(unit);
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        if (m.northWave_down.Contains(wipedGroup))
        {
            m.northWave_down.Remove(wipedGroup);
            if (m.northWave_down.Count <= 0)
            {
                m.marker_3.Destroy();
            }
        }

        if (m.northWave_up.Contains(wipedGroup))
        {
            m.northWave_up.Remove(wipedGroup);
            if (m.northWave_up.Count == 0)
            {
                m.marker_4.Destroy();
            }
        }
        if (attackingGroup_air.Contains(wipedGroup))
        {
            attackingGroup_air.Remove(wipedGroup);
            if (attackingGroup_air.Count == 0)
            {
                airDied = true;
            }
        }

        // Success needs both north wave lists empty, every north_air group wiped and no defeat.
        // m.victory is raised only if the south already finished.
        if (m.northWave_down.Count <= 0 && m.northWave_up.Count <= 0 && airDied == true && m.defeat == false)
        {
            SetObjectiveSuccess();

            m.northComplete = true;

            if (m.southComplete == true && m.victory == false)
            {
                MissionChatter(Portrait.SU_Commander, "su01_cmdr11", 0f, 2f, MissionVoiceMode.Normal);
                m.victory = true;
            }

            DestroyObjective();

        }
    }
}
