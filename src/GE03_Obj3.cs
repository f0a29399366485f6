using UnityEngine;
using System;

/// <summary>
/// Third objective: succeeds as soon as the mission reports that a single Matilda died, then hands
/// over to GE03_Obj4 after the chatter.
/// </summary>
[Serializable]
public class GE03_Obj3 : ObjectiveLogic
{
    // do not modify: state variable definitions:
    private int stateObj3;              // #1: waiting Matilda#2 reaching his area, #2: mission chatter ended, next objective

    private GE03 m;                     // mission alias

    public GE03_Obj3() { }

    public override void OnStart()
    {
        stateObj3 = 1;
        m = (GE03)MonoBehaviourSingleton<Mission>.instance;         // mission alias
    }

    // called when server update frame calculations finished
    public override void OnServerUpdate()
    {
        if (m.serverFrameCount % 20 == 0)           // checking only once per second
        {
            // The state check keeps the success and the chatter from repeating on later seconds
            // while the flag stays set.
            if (stateObj3 == 1 &&
                m.singleMatildaDied)                // one Matilda was enough, no need to send more
            {
                stateObj3 = 2;
                SetObjectiveSuccess();
                MissionChatter(Portrait.GE_Commander, "ge03_cmdr05");
            }
        }
    }

    // called at the end of a mission chatter
    public override void OnChatterEnded()
    {
        // Only the chatter started by this objective reaches state 2, so other chatters ending
        // earlier are ignored.
        if (stateObj3 == 2)                 // mission chatter ended
        {
            CreateObjective<GE03_Obj4>("ge03_obj04");
            DestroyObjective();
        }
    }
}
