/*
 * Runs the first AL04 objective. The first Player1 unit to enter the railway bridge location
 * reveals enemy groups, sets a retreat group and has every unit in G_tnt detonate TNT. Two chatter
 * lines follow, and the end of the second removes the marker and replaces this objective with
 * AL04_Obj2.
 */
using UnityEngine;
using System;
using System.Xml.Serialization;
using System.IO;
using Path = System.IO.Path;

[System.Serializable]
public class AL04_Obj1 : ObjectiveLogic
{
    private int stateObj1;
    private Marker markerObj1;
    
    public override void OnStart()
    {
        stateObj1 = 1;
        markerObj1 = objective.AddMarker("L_railwayBridge", MarkerType.Normal, MarkerSize.Large);
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // stateObj1 must be 1, so later entries are ignored.
        if (stateObj1 == 1 && unit.state.player == PlayerId.Player1 && locationName == "L_railwayBridge")
        {
            stateObj1 = 2;
            DisableLocation("L_railwayBridge");
            IncreaseLevelLimits();
            ShowUnitGroup("G_GEvillDef", true);
            ShowUnitGroup("G_GEscout1", true);
            AttackMoveOnPath("G_GEscout1", "P_scout1", MoveMode.Patrol);
            
            GetUnitGroup("G_GEdef1").retreatGroup = GetUnitGroup("G_GEdef2");

            
            foreach (ServerUnit commandee in GetUnitGroup("G_tnt").units)
            {
                commandee.ExecuteCommand(new UnitCommand(UnitCommandType.DetonateTNT), true);
            }

            MissionChatter(Portrait.GB_Captain, "al04_ltnt02", 2f, 2f, MissionVoiceMode.Normal);
        }
    }

    public override void OnChatterEnded()
    {
        if (stateObj1 == 2)
        {
            stateObj1 = 3;
            MissionChatter(Portrait.US_Commander, "al04_cmdr03", 0f, 2f, MissionVoiceMode.Normal);
        }
        else if (stateObj1 == 3)
        {
            stateObj1 = 4;
            markerObj1.Destroy();
            // The marker is removed before the objective is deleted and the next one is created.
            DeleteObjective();
            CreateObjective<AL04_Obj2>("al04_obj02");
            DestroyObjective();
        }
    }
}
