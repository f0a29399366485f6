using UnityEngine;
using System;

/// <summary>
/// Second objective of the mission: waits for the first Matilda group to get into combat, then
/// plays two chatters in turn and hands over to GE03_Obj3.
/// </summary>
[Serializable]
public class GE03_Obj2 : ObjectiveLogic
{
    // do not modify: state variable definitions:
    private int stateObj2;              // #1: mat#1 fight arrived, #2: mat#1 crew mission chatter #1, #3: german command mission chatter #2, #4: mat#3 and #4 arrived.

    // other constants, variables and references
    private Marker markerObj2;          // objective 2 mission marker
    private GE03 m;                     // mission alias
    private UInt64 mat2Delay = 0;       // delay counter before the next mission chatter

    public GE03_Obj2() { }

    public override void OnStart()
    {
        stateObj2 = 1;

        IncreaseLevelLimits();  // we expect to have new weapons (material) unlock to player, so max level limit might be increased
        markerObj2 = objective.AddMarker("L_obj2advance", MarkerType.Normal, MarkerSize.Large);
        m = (GE03)MonoBehaviourSingleton<Mission>.instance;         // getting alias of mission object
        m.ChangeToNextWeather(300.0f);                              // transition into very windy weather
    }

    // called when meaningful combat started in the course of this objective
    public override void OnUnitGotInCombat(ServerUnit unit)
    {
        // fight initiated by matilda#1
        if (stateObj2 == 1 &&
            unit.unitGroup == m.firstMatildaGroup)
        {
            stateObj2 = 2;                  // matilda#1 fight arrived; act 2 crew mission chatter #1
            SetObjectiveSuccess();
            markerObj2.Destroy();           // destroying mission marker

            // Starts the countdown; OnServerUpdate steps it once every 20 frames, so chatter
            // begins five steps later, about five seconds if 20 frames make a second.
            mat2Delay = 1;                  // startig counter (will wait some seconds)
        }
    }

    // called when server update frame calculations finished
    public override void OnServerUpdate()
    {
        // waiting a short time then starting the next mission chatter
        if ((m.serverFrameCount % 20) == 0 &&
            0 < mat2Delay)
        {
            // The counter goes 1 to 6 in five steps; 0 means stopped, so this branch can never
            // fire again once it is reset.
            if (6 == mat2Delay)             // waited X sec, start chatter
            {
                mat2Delay = 0L;
                // State 3 makes OnChatterEnded react to the end of this chatter, so it must be set
                // before the chatter starts.
                stateObj2 = 3;                  // start act 2 german command mission chatter #2
                MissionChatter(Portrait.GE_TkCmdr, "ge03_tkcmdr02");
            }
            else
            {
                ++mat2Delay;
            }
        }
    }

    // called at the end of a mission chatter
    public override void OnChatterEnded()
    {
        // Each chatter end moves the state one step, so the chatters play strictly in order and
        // the next objective is created only once.
        if (stateObj2 == 3)                 // act 2: command mission chatter #2 ended
        {
            stateObj2 = 4;                  // act 3: start german command mission chatter #3
            MissionChatter(Portrait.GE_Commander, "ge03_cmdr04");
        }
        else if (stateObj2 == 4)            // act 3: german command mission chatter #3 ended, start next objective
        {
            // The next objective is created before this one is destroyed, so the mission always
            // has an active objective.
            CreateObjective<GE03_Obj3>("ge03_obj03");
            DestroyObjective();
        }
    }
}
