/*
 * Runs the second AL04 objective: the first Player1 unit to reach the pontoon bridge location sets
 * the bridge unit's hp to 0 and starts two chatter lines, whose end replaces this objective with
 * AL04_Obj3.
 */
using UnityEngine;
using System;
using System.Xml.Serialization;
using System.IO;
using Path = System.IO.Path;

[System.Serializable]
public class AL04_Obj2 : ObjectiveLogic
{
    private int stateObj2;
    private Marker markerObj2;


    public override void OnStart()
    {
        stateObj2 = 1;
        markerObj2 = objective.AddMarker("L_pontoonBridge", MarkerType.Normal, MarkerSize.Large);
    }

    public override void OnUnitEnteredLocation(string loc, ServerUnit unit)
    {
        if (stateObj2 == 1 && unit.state.player == PlayerId.Player1 && loc == "L_pontoonBridge")
        {
            stateObj2 = 2;
            DisableLocation("L_pontoonBridge");
            // The bridge is looked up by name, so a unit named PontoonBridge_mission must exist.
            GetUnitByName("PontoonBridge_mission").state.hp = 0f;
            MissionChatter(Portrait.GB_Captain, "al04_ltnt03", 0f, 2f, MissionVoiceMode.Normal);
        }
    }

    public override void OnChatterEnded()
    {
        if (stateObj2 == 2)
        {
            stateObj2 = 3;
            MissionChatter(Portrait.US_Commander, "al04_cmdr04", 0f, 2f, MissionVoiceMode.Normal);
        }
        else if (stateObj2 == 3)
        {
            stateObj2 = 4;
            markerObj2.Destroy();
            DeleteObjective();
            CreateObjective<AL04_Obj3>("al04_obj03");
            DestroyObjective();
        }
    }

}
