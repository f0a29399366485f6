using UnityEngine;
using System;

/// <summary>
/// Last objective: eight attack waves spawn on a second counter; wiping the eighth wave wins, and
/// an enemy unit reaching the break-through area loses.
/// </summary>
[Serializable]
public class GE03_Obj6 : ObjectiveLogic
{
    // do not modify: state variable definitions:
    private int stateObj6;              // #1: waiting for players to defend the platoon, #2: german cmdr, #3: start next objective

    // other constants, variables and references
    private GE03 m;                     // mission alias
    private Marker markerObj6;          // objective mission marker
    /// <summary>
    /// Unused in this class; the wave times are written out in OnServerUpdate.
    /// </summary>
    private const int DelayAtom = 65;   // will load new wave after these seconds [server frames]
    private const int MaxAttackWaveNum = 8; // max enemy load
    /// <summary>
    /// Set to 0 in OnStart, so the waves start with this objective.
    /// </summary>
    private int timer = -1;             // -1 means not running; counts seconds, attack waves spawn at 90, 195, 260, 325, 390, 455, 520, 585

    public GE03_Obj6() { }

    public override void OnStart()
    {
        stateObj6 = 1;
        m = (GE03)MonoBehaviourSingleton<Mission>.instance;         // mission alias
        markerObj6 = objective.AddMarker("L_withdrawMark", MarkerType.Defend, MarkerSize.Large);  //  mission marker
        timer = 0;
    }

    // called when server update frame calculations finished
    public override void OnServerUpdate()
    {
        if (m.serverFrameCount % 20 == 0)           // checking only once per second
        {
            // gameplay
            if (0 <= timer)
            {
                // The timer goes up before the checks, so the first check sees 1 and the crew
                // chatter plays on second 5.
                timer++;
                // crew chatter
                if (timer == 5)
                {
                    MissionChatter(Portrait.GE_TkCmdr, "ge03_tkcmdr05b");
                }
                // spawn next waves
                else if (timer == 90)       // wave 1
                {
                    ShowUnitGroup("G_gb_attack1", true);
                    AttackMoveToLocation("G_gb_attack1", "L_gbT1", MoveMode.EdgeWalk);
                    // The objective text shows the wave number out of MaxAttackWaveNum, for
                    // example 1 of 8.
                    UpdateObjectiveText(objective, "ge03_obj06count", 1, MaxAttackWaveNum);
                    MissionChatter(Portrait.GE_TkCmdr, "ge03_tkcmdr06");
                }
                else if (timer == 195)      // wave 2
                {
                    ShowUnitGroup("G_gb_attack2", true);
                    AttackMoveToLocation("G_gb_attack2", "L_gbT2", MoveMode.EdgeWalk);
                    UpdateObjectiveText(objective, "ge03_obj06count", 2, MaxAttackWaveNum);
                    // second towed AT convoy
                    TeleportGroupInFormation(m.towed2Group, GetLocation("L_reinfStart2"));
                    StartConvoyOnPath("G_towedReinf2", "P_88convoy2", 20.0f, MoveMode.EdgeWalk);
                }
                else if (timer == 260)      // wave 3
                {
                    ShowUnitGroup("G_gb_attack3", true);
                    AttackMoveToLocation("G_gb_attack3", "L_gbT3", MoveMode.EdgeWalk);
                    UpdateObjectiveText(objective, "ge03_obj06count", 3, MaxAttackWaveNum);
                }
                else if (timer == 325)      // wave 4
                {
                    ShowUnitGroup("G_gb_attack4", true);
                    AttackMoveToLocation("G_gb_attack4", "L_gbT1", MoveMode.EdgeWalk);
                    UpdateObjectiveText(objective, "ge03_obj06count", 4, MaxAttackWaveNum);
                    // third towed AT convoy
                    TeleportGroupInFormation(m.towed3Group, GetLocation("L_reinfStart3"));
                    StartConvoyOnPath("G_towedReinf3", "P_88convoy3", 20.0f, MoveMode.EdgeWalk);
                }
                else if (timer == 390)      // wave 5
                {
                    ShowUnitGroup("G_gb_attack5", true);
                    AttackMoveToLocation("G_gb_attack5", "L_gbT2", MoveMode.EdgeWalk);
                    UpdateObjectiveText(objective, "ge03_obj06count", 5, MaxAttackWaveNum);
                    MissionChatter(Portrait.GE_TkCmdr, "ge03_tkcmdr07");
                }
                else if (timer == 455)      // wave 6
                {
                    ShowUnitGroup("G_gb_attack6", true);
                    AttackMoveToLocation("G_gb_attack6", "L_gbT3", MoveMode.EdgeWalk);
                    UpdateObjectiveText(objective, "ge03_obj06count", 6, MaxAttackWaveNum);
                }
                else if (timer == 520)      // wave 7
                {
                    ShowUnitGroup("G_gb_attack7", true);
                    AttackMoveToLocation("G_gb_attack7", "L_gbT1", MoveMode.EdgeWalk);
                    UpdateObjectiveText(objective, "ge03_obj06count", 7, MaxAttackWaveNum);
                }
                else if (timer == 585)      // wave 8, the last one
                {
                    ShowUnitGroup("G_gb_attack8", true);
                    AttackMoveToLocation("G_gb_attack8", "L_gbT2", MoveMode.EdgeWalk);
                    UpdateObjectiveText(objective, "ge03_obj06count", 8, MaxAttackWaveNum);
                    // Setting -1 stops the counter, so no branch can fire again.
                    timer = -1;             // all waves sent, stop timer
                }
            }
        }
    }

    // called when a unit entered a location
    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // enemy unit broke through the defence line
        if (stateObj6 == 1 &&
            (locationName == "L_brokeThrough" &&
            unit.state.player == PlayerId.Player4))
        {
            // The state check is left at 1 on failure; Defeat ends the mission.
            markerObj6.Destroy();
            SetObjectiveFailed();
            Defeat();
        }
    }

    // called when unit group has been destroyed
    public override void OnUnitGroupWipedOut(UnitGroup unitgroup)
    {
        // last wave killed
        if (stateObj6 == 1 &&
            unitgroup.name == "G_gb_attack8")
        {
            // Only the eighth group counts; earlier waves may still be alive when it is wiped.
            stateObj6 = 2;
            markerObj6.Destroy();
            SetObjectiveSuccess();
            MissionChatter(Portrait.GE_TkCmdr, "ge03_tkcmdr08");
        }
    }

    // called at the end of a mission chatter
    public override void OnChatterEnded()
    {
        if (stateObj6 == 2)                 // start german command mission chatter
        {
            stateObj6 = 3;
            MissionChatter(Portrait.GE_Commander, "ge03_cmdr08");
        }
        else if (stateObj6 == 3)            // mission end statistics
        {
            // State 4 stops any later chatter end from calling RatingsAndVictory again.
            stateObj6 = 4;
            MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
        }
    }
}
