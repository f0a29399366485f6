using UnityEngine;
using System;

/// <summary>
/// Fifth objective: waits for the mission flag that the first convoy arrived, then plays two
/// chatters and hands over to GE03_Obj6.
/// </summary>
[Serializable]
public class GE03_Obj5 : ObjectiveLogic
{
    // do not modify: state variable definitions:
    private int stateObj5;          // 1: waiting reaching afthill, 2: start command chatter, 3: start tkcmdr chatter, 4: next objective

    private Marker markerObj5;          // objective  marker
    private GE03 m;                     // mission alias

    public GE03_Obj5() { }

    public override void OnStart()
    {
        stateObj5 = 1;
        m = (GE03)MonoBehaviourSingleton<Mission>.instance;         // mission alias
        markerObj5 = objective.AddMarker("L_withdrawMark", MarkerType.Move, MarkerSize.Large);  //  mission marker
    }

    // called when server update frame calculations finished
    public override void OnServerUpdate()
    {
        if (m.serverFrameCount % 20 == 0)           // checking only once per second
        {
            // The flag stays true after arrival, so the state check is what keeps this from
            // running every second.
            if (stateObj5 == 1 &&                   // waiting reaching afthill
                m.convoy1Arrived)
            {
                stateObj5 = 2;                      // start command chatter
                SetObjectiveSuccess();
                markerObj5.Destroy();               // destroying mission marker
                MissionChatter(Portrait.GE_Commander, "ge03_cmdr07");
            }
        }
    }

    // called at the end of a mission chatter
    public override void OnChatterEnded()
    {
        if (stateObj5 == 2)                 // command chatter ended
        {
            stateObj5 = 3;                      // start tkcmdr chatter
            MissionChatter(Portrait.GE_TkCmdr, "ge03_tkcmdr04");
        }
        else if (stateObj5 == 3)            // tkcmdr chatter ended, next objective
        {
            CreateObjective<GE03_Obj6>("ge03_obj06");
            DestroyObjective();
        }
    }
}
