/*
 * Runs a defensive objective. Reinforcements walk in along a path and become the player's own on
 * reaching L_obj3_Reinf. A tick counter advanced every 20 server frames releases three enemy
 * attack groups one after another. Wipe-outs of those three groups are counted, and at three the
 * success chatter starts a two-step chain that creates SU05_Obj3b. It also sets the mission's
 * obj3Started flag.
 */
using System;
using System.Xml.Serialization;
using UnityEngine;
[Serializable]
public class SU05_Obj3 : ObjectiveLogic
{
    private int totalWiped;
    private SU05 m;
    private int attackDelay;
    private int stateObj3;
    private bool nearlyDone;
    private bool helpRequest;

    /// <summary>
    /// The constructed Marker is replaced by the one AddMarker returns in OnStart.
    /// </summary>
    private Marker markerObj3 = new Marker();

    public override void OnStart()
    {
        this.markerObj3 = base.objective.AddMarker("L_obj2b_2", MarkerType.Defend, MarkerSize.Large);
        this.m = (SU05)MonoBehaviourSingleton<Mission>.instance;
        this.m.obj3Started = true;
        ShowUnitGroup("G_p1_Reinf_Obj3", true);
        // In the First challenge the named repair unit is deactivated before the group moves.
        if (this.m.GetCurrentChallenge() == ChallengeType.First)
        {
            GetUnitGroup("G_p1_Reinf_Obj3").GetUnitByName("SU_repair_NotInChallenge").SetActive(false);
        }
        base.MoveOnPath("G_p1_Reinf_Obj3", "P_Reinf_1_Path", MoveMode.EdgeWalk, null);
        IncreaseLevelLimits();
        MissionChatter(Portrait.SU_Commander, "cmd_generic25");
    }

    public override void OnUnitGotInCombat(ServerUnit unit)
    {
        // Each sighting line plays once, guarded by its own flag.
        if (!this.nearlyDone && unit.unitGroup != null && unit.unitGroup.name == "G_p2_Attk_East_Art")
        {
            this.nearlyDone = true;
            MissionChatter(Portrait.SU_Sergeant, "su_srgnt_generic14");
        }
        if (!this.helpRequest && unit.unitGroup != null && unit.unitGroup.name == "G_p2_Attk_West_Armor")
        {
            this.helpRequest = true;
            MissionChatter(Portrait.SU_Rifleman, "su_rifle_generic06");
        }
    }

    public override void OnServerUpdate()
    {
        // attackDelay counts ticks of 20 server frames; for example, tick 60 is reached after 1200
        // frames.
        if (this.m.serverFrameCount % 20UL == 0UL)
        {
            this.attackDelay++;
        }
        // Cases match by value, not order: west armor launches at 60 ticks, east armor at 140 and
        // east artillery at 200.
        switch (this.attackDelay)
        {
            case 60:
                ShowUnitGroup("G_p2_Attk_West_Armor", true);
                AttackMoveOnPath("G_p2_Attk_West_Armor", "P_West_Attack", MoveMode.Normal, null);
                break;
            case 200:
                ShowUnitGroup("G_p2_Attk_East_Art", true);
                AttackMoveOnPath("G_p2_Attk_East_Art", "P_East_Attack_Armor", MoveMode.Normal, null);
                break;
            case 140:
                ShowUnitGroup("G_p2_Attk_East_Armor", true);
                AttackMoveOnPath("G_p2_Attk_East_Armor", "P_East_Attack_Art", MoveMode.Normal, null);
                break;
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        // Counts wipe-outs of the three attack groups only, since other names leave the count
        // unchanged. At 3 the objective succeeds, and the guard stops any later counting.
        if (this.totalWiped < 3)
        {
            switch (wipedGroup.name)
            {
                case "G_p2_Attk_East_Armor":
                    this.totalWiped++;
                    break;
                case "G_p2_Attk_West_Armor":
                    this.totalWiped++;
                    break;
                case "G_p2_Attk_East_Art":
                    this.totalWiped++;
                    break;
            }
            if (this.totalWiped == 3)
            {
                base.SetObjectiveSuccess();
                this.stateObj3++;
                MissionChatter(Portrait.SU_Commander, "su05_cmdr10");
            }
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // The reinforcement group changes to Player1 only on arrival; disabling the location makes
        // it one-shot.
        if (locationName == "L_obj3_Reinf" && unit.unitGroup != null && unit.unitGroup.name == "G_p1_Reinf_Obj3")
        {
            SetPlayerForUnitGroup("G_p1_Reinf_Obj3", PlayerId.Player1);
            SendMinimapWarning(MinimapWarningType.Reinforcement, "L_obj3_Reinf");
            MissionChatter(Portrait.SU_Commander, "cmd_reinf");
            base.DisableLocation("L_obj3_Reinf");
        }
        if (locationName == "L_Sighted_West" && unit.unitGroup != null && unit.unitGroup.name == "G_p2_Attk_West_Armor")
        {
            MissionChatter(Portrait.SU_Rifleman, "su05_soldier02");
            base.DisableLocation("L_Sighted_West");
        }
        if (locationName == "L_Sighted_East" && unit.unitGroup != null && unit.unitGroup.name == "G_p2_Attk_East_Armor")
        {
            MissionChatter(Portrait.SU_Rifleman, "su05_soldier03");
            base.DisableLocation("L_Sighted_East");
        }
    }

    public override void OnChatterEnded()
    {
        // Success sets 1; the end of su05_cmdr10 plays su05_cmdr11, and its end removes the marker
        // and creates SU05_Obj3b.
        switch (this.stateObj3)
        {
            case 1:
                this.stateObj3++;
                MissionChatter(Portrait.SU_Commander, "su05_cmdr11");
                break;
            case 2:
                this.stateObj3++;
                this.markerObj3.Destroy();
                base.CreateObjective<SU05_Obj3b>("su05_obj03b", new object[0]);
                base.DestroyObjective();
                break;
        }
    }
}
