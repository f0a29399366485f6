using UnityEngine;
using System;

/// <summary>
/// Fourth objective: combat with one of three named defender groups counts as scouting; this starts
/// the first towed reinforcement convoy.
/// </summary>
[Serializable]
public class GE03_Obj4 : ObjectiveLogic
{
    // do not modify: state variable definitions:
    private int stateObj4;              // Objective status, possible values: 1: waiting reconnaissance, 2: game objective success, 3: finished
    // other constants, variables and references
    private Marker markerObj4;          // game marker
    private GE03 m;                     // mission alias

    public GE03_Obj4() { }

    public override void OnStart()
    {
        stateObj4 = 1;
        IncreaseLevelLimits();  // we expect to have new weapons (material) unlock to player, so max level limit might be increased
        markerObj4 = objective.AddMarker("L_scout_marker", MarkerType.Examine, MarkerSize.Large);
        m = (GE03)MonoBehaviourSingleton<Mission>.instance;         // mission alias
    }

    // called when meaningful combat started in the course of this objective
    public override void OnUnitGotInCombat(ServerUnit unit)
    {
        // Units without a group are skipped before their group is compared with the named groups.
        if (stateObj4 == 1 &&
            unit.unitGroup)
        {
            // fight started with watch tower personnel or light defensive objects - counts as scouting success
            if(unit.unitGroup == GetUnitGroup("G_brit_def1") ||
                unit.unitGroup == GetUnitGroup("G_brit_def2") ||
                unit.unitGroup == GetUnitGroup("G_def_matilda"))
            {
                stateObj4 = 2;
                markerObj4.Destroy();
                SetObjectiveSuccess();
                MissionChatter(Portrait.GE_TkCmdr, "ge03_tkcmdr03");     // crew chatter

                // teleporting towed AT at end of the convoy
                TeleportGroupInFormation(m.towed1Group, GetLocation("L_reinfStart1"));
                // sending convoy on path
                StartConvoyOnPath("G_towedReinf1", "P_88convoy1", 20.0f, MoveMode.EdgeWalk);
            }
        }
    }

    // called at the end of a mission chatter
    public override void OnChatterEnded()
    {
        // Crew chatter, then command chatter, then the next objective; state 3 is set before the
        // second chatter so its end is recognised.
        if (stateObj4 == 2)                 // crew chatter ended
        {
            stateObj4 = 3;
            MissionChatter(Portrait.GE_Commander, "ge03_cmdr06");
        }
        else if(stateObj4 == 3)             // command chatter ended
        {
            CreateObjective<GE03_Obj5>("ge03_obj05");
            DestroyObjective();
        }
    }
}
