/*
 * Runs an attack objective on group G_p2_Def_3. It sets the defender and bridge-guard group roles,
 * and takes up to two towed anti-tank guns from G_p2_Bridge_Def. Those guns lose their
 * fortified-bunker state, move to relocation points, and are turned and fortified again after
 * arriving. A Player1 trigger brings in reinforcements that become the player's on arrival, and
 * tactical bombers are granted at start. Wiping out G_p2_Def_3 plays the success chatter, whose
 * end creates SU05_Obj4.
 */
using System;
using System.Xml.Serialization;
using UnityEngine;
[Serializable]
public class SU05_Obj3b : ObjectiveLogic
{
    private int stateObj3b;
    private bool defortified;
    private bool refortified1;
    private bool refortified2;
    /// <summary>
    /// Mission-timer stamps read in OnServerUpdate: the start time, then each gun's arrival time,
    /// which stays 0 until set.
    /// </summary>
    private ulong defortify;
    private ulong fortify1;
    private ulong fortify2;
    private ServerUnit gun1;
    private ServerUnit gun2;
    private Marker markerObj3b = new Marker();
    /// <summary>
    /// Assigned when the object is constructed, not in OnStart as in the other objectives.
    /// </summary>
    private SU05 m = (SU05)MonoBehaviourSingleton<Mission>.instance;

    public override void OnStart()
    {
        this.markerObj3b = base.objective.AddMarker("L_obj3b_1", MarkerType.Attack, MarkerSize.Large);
        base.GetUnitGroup("G_p2_Def_3").type = UnitGroup.UnitGroupType.Defender;
        UnitGroup ug = base.GetUnitGroup("G_p2_Bridge_Def");
        ug.type = UnitGroup.UnitGroupType.Freelancer;
        // Only the first two units are checked, each needing the TowedAntiTank subtype; otherwise
        // that gun stays null and later steps skip it.
        if (ug.units.Count > 0 && ug.units[0].prototype.subtype == Subtype.TowedAntiTank)
        {
            this.gun1 = ug.units[0];
            this.gun1.state.isFortifiedBunker = false;
        }
        if (ug.units.Count > 1 && ug.units[1].prototype.subtype == Subtype.TowedAntiTank)
        {
            this.gun2 = ug.units[1];
            this.gun2.state.isFortifiedBunker = false;
        }
        SetAirSupport(PlayerId.Player1, AircraftType.TacBomber, 2, 2);
        MissionChatter(Portrait.SU_Commander, "cmd_generic07");
        this.defortify = this.m.missionTimerSec;
    }

    public override void OnServerUpdate()
    {
        // The relocation order goes out while the timer is within 10 of the start stamp;
        // defortified makes it one-shot.
        if (this.defortify + 10UL > this.m.missionTimerSec && !this.defortified)
        {
            this.defortified = true;
            if (this.gun1 != null)
            {
                MoveToLocation(this.gun1, "L_pak_Relocate_01", MoveMode.Normal, null);
            }
            if (this.gun2 != null)
            {
                MoveToLocation(this.gun2, "L_pak_Relocate_02", MoveMode.Normal, null);
            }
        }
        // Each gun's fortification is restored once, under its own flag, based on the stamp its
        // arrival set.
        if (this.fortify1 + 10UL > this.m.missionTimerSec && !this.refortified1)
        {
            if (this.gun1 != null)
            {
                this.gun1.state.isFortifiedBunker = true;
            }
            this.refortified1 = true;
        }
        if (this.fortify2 + 10UL > this.m.missionTimerSec && !this.refortified2)
        {
            if (this.gun2 != null)
            {
                this.gun2.state.isFortifiedBunker = true;
            }
            this.refortified2 = true;
        }
    }
    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        if (wipedGroup.name == "G_p2_Def_3")
        {
            base.SetObjectiveSuccess();
            this.stateObj3b++;
            MissionChatter(Portrait.SU_Commander, "su05_cmdr12");
        }
    }
    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (locationName == "L_Reinforce_Trigger" && unit.state.player == PlayerId.Player1)
        {
            ShowUnitGroup("G_p1_Reinf_Obj3b", true);
            // In the First challenge one named supply unit of this group is then deactivated.
            base.MoveToLocation("G_p1_Reinf_Obj3b", "L_Reinf_3_Arrive", MoveMode.EdgeWalk, null, -1);
            if (this.m.GetCurrentChallenge() == ChallengeType.First)
            {
                GetUnitGroup("G_p1_Reinf_Obj3b").GetUnitByName("SU_supply_NotInChallenge").SetActive(false);
            }
            base.DisableLocation("L_Reinforce_Trigger");
        }
        // Matched by Player2 and exact unit name; on arrival the gun turns, its stamp is recorded
        // and the location closes.
        if (locationName == "L_pak_Relocate_01" && unit.state.player == PlayerId.Player2 && unit.name == "GE_50mm_Pak38")
        {
            base.TurnToPoint(unit, "L_pak_Turn_Destination");
            this.fortify1 = this.m.missionTimerSec;
            base.DisableLocation("L_pak_Relocate_01");
        }
        if (locationName == "L_pak_Relocate_02" && unit.state.player == PlayerId.Player2 && unit.name == "GE_50mm_Pak38 (1)")
        {
            TurnToPoint(unit, "L_pak_Turn_Destination");
            this.fortify2 = this.m.missionTimerSec;
            DisableLocation("L_pak_Relocate_02");
        }
        if (locationName == "L_Reinf_3_Arrive" && unit.unitGroup != null && unit.unitGroup.name == "G_p1_Reinf_Obj3b")
        {
            SendMinimapWarning(MinimapWarningType.Reinforcement, "L_Reinf_3_Arrive");
            MissionChatter(Portrait.SU_Commander, "cmd_reinf");
            base.DisableLocation("L_Reinf_3_Arrive");
            // The group changes to Player1 only on arrival, after the warning and chatter.
            SetPlayerForUnitGroup("G_p1_Reinf_Obj3b", PlayerId.Player1);
        }
    }
    public override void OnChatterEnded()
    {
        // Reached after the su05_cmdr12 success chatter ends, since only the wipe-out sets
        // stateObj3b to 1.
        if (this.stateObj3b == 1)
        {
            this.stateObj3b++;
            this.markerObj3b.Destroy();
            base.CreateObjective<SU05_Obj4>("su05_obj04", new object[0]);
            base.DestroyObjective();
        }
    }
}
