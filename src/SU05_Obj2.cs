/*
 * Runs the second objective: defeat G_p2_Def_2, either by wiping it out or by it reaching
 * L_obj2_Retreat, whichever happens first. That success also sets the mission's bridge timer and
 * activates its dummy object. After that, each ended chatter advances stateObj2 through a chain of
 * three commander lines before the hand-off to SU05_Obj2b. The shared repair-flag failure check
 * and the defeat on its chatter work as in SU05_Obj1.
 */
using System;
using System.Xml.Serialization;
using UnityEngine;
[Serializable]
public class SU05_Obj2 : ObjectiveLogic
{
    private int stateObj2;
    private SU05 m;

    private Marker[] markerObj2 = new Marker[2];
    
    public override void OnStart()
    {
        // Both markers are destroyed together in the last chatter step before the hand-off.
        this.markerObj2[0] = base.objective.AddMarker("L_obj3b_1", MarkerType.Attack, MarkerSize.Large);
        this.markerObj2[1] = base.objective.AddMarker("L_obj2_1", MarkerType.Attack, MarkerSize.Large);
        IncreaseLevelLimits();
        MissionChatter(Portrait.SU_Commander, "cmd_generic25");
        // m must be set here before OnServerUpdate reads its frame count and flags.
        this.m = (SU05)MonoBehaviourSingleton<Mission>.instance;
    }
    public override void OnServerUpdate()
    {
        // Checked every 20th server frame; failedOnlyOnce keeps the failure from repeating across
        // objectives.
        if (this.m.serverFrameCount % 20UL == 0UL && !this.m.failedOnlyOnce && !this.m.repair1Alive && !this.m.repair2Alive)
        {
            base.SetObjectiveFailed();
            MissionChatter(Portrait.SU_Commander, "ge02_cmdr07");
            this.m.failedOnlyOnce = true;
        }
    }
    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        // stateObj2 == 0 lets only the first of wipe-out or retreat count, since both set it to 1.
        if (this.stateObj2 == 0 && wipedGroup.name == "G_p2_Def_2")
        {
            base.SetObjectiveSuccess();
            this.stateObj2 = 1;
            MissionChatter(Portrait.SU_Commander, "su05_cmdr05");
            base.DisableLocation("L_obj2_Retreat");
            this.m.dummy.SetActive(true);
            this.m.bridgeExplodeTime = this.m.missionTimerSec;
        }
    }
    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (this.stateObj2 == 0 && locationName == "L_obj2_Retreat" && unit.unitGroup != null && unit.unitGroup.name == "G_p2_Def_2")
        {
            base.SetObjectiveSuccess();
            this.stateObj2 = 1;
            MissionChatter(Portrait.SU_Commander, "su05_cmdr05");
            base.DisableLocation("L_obj2_Retreat");
            this.m.dummy.SetActive(true);
            this.m.bridgeExplodeTime = this.m.missionTimerSec;
        }
        // One-shot flavour line for any Player1 unit, made one-shot by disabling the location.
        if (locationName == "L_Check_Woods_Flavour" && unit.state.player == PlayerId.Player1)
        {
            MissionChatter(Portrait.SU_Sergeant, "su_srgnt_generic17");
            base.DisableLocation("L_Check_Woods_Flavour");
        }
    }
    public override void OnChatterEnded()
    {
        // Trace: success sets 1 and plays su05_cmdr05; its end gives 2 and su05_cmdr06; that end
        // gives 3 and su05_cmdr07; that end gives 4 and creates SU05_Obj2b. Further chatter ends
        // match no case.
        switch (this.stateObj2)
        {
            case 1:
                this.stateObj2++;
                MissionChatter(Portrait.SU_Commander, "su05_cmdr06");
                break;
            case 2:
                this.stateObj2++;
                MissionChatter(Portrait.SU_Commander, "su05_cmdr07");
                break;
            case 3:
                this.stateObj2++;
                this.markerObj2[0].Destroy();
                this.markerObj2[1].Destroy();
                base.CreateObjective<SU05_Obj2b>("su05_obj02b", new object[0]);
                base.DestroyObjective();
                break;
        }
        // Failure chatter ending triggers defeat regardless of stateObj2.
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "ge02_cmdr07")
        {
            Defeat();
            DestroyObjective();
        }
    }
}
