/*
 * Runs the final objective: it reveals the ambush and defence groups and sends the ambush in when
 * L_Ambush_Trigger is entered. Wiping out G_p2_Def_Final plays the success chatter, and when that
 * chatter ends the objective closes and the victory ratings are called.
 */
using System;
using System.Xml.Serialization;
using UnityEngine;
[Serializable]
public class SU05_Obj4 : ObjectiveLogic
{
    private int stateObj4;
    private Marker markerObj4 = new Marker();

    public override void OnStart()
    {
        this.markerObj4 = base.objective.AddMarker("L_obj4", MarkerType.Attack, MarkerSize.Large);
        ShowUnitGroup("G_p2_Ambush1", true);
        ShowUnitGroup("G_p2_Def5", true);
        IncreaseLevelLimits();
        MissionChatter(Portrait.SU_Commander, "cmd_generic25");
    }
    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // Any unit entering triggers the ambush once.
        if (locationName == "L_Ambush_Trigger")
        {
            AttackMoveToLocation("G_p2_Ambush1", "L_Ambush_Arrive", MoveMode.EdgeWalk);
            base.DisableLocation("L_Ambush_Trigger");
        }
    }
    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        if (wipedGroup.name == "G_p2_Def_Final")
        {
            base.SetObjectiveSuccess();
            this.stateObj4++;
            MissionChatter(Portrait.SU_Commander, "su05_cmdr13");
        }
    }
    public override void OnChatterEnded()
    {
        // stateObj4 reaches 1 only on the final wipe-out, so victory waits for su05_cmdr13 to
        // finish.
        if (this.stateObj4 == 1)
        {
            this.stateObj4++;
            this.markerObj4.Destroy();
            base.DestroyObjective();
            MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
        }
    }
}
