/*
 * Runs the objective of crossing a second bridge and clearing group G_p2_Def_4. A small move
 * marker is removed once the second bridge end is at full hp, and location triggers launch an
 * ambush and flavour lines. When the scout group G_p2_Def4_Scout first enters combat, G_p2_Def_4
 * is revealed and six of its named units are placed inside building RH03_E1. Wiping out G_p2_Def_4
 * starts a chatter chain keyed on chatter codes that ends by creating SU05_Obj3. The shared
 * repair-flag failure works as in the earlier objectives.
 */
using System;
using System.Xml.Serialization;
using UnityEngine;
[Serializable]
public class SU05_Obj2b : ObjectiveLogic
{
    private int stateObj2b;
    private bool flavourHappened;
    private bool scoutFlavourHappened;
    private bool bridgeCompleted;
    /// <summary>
    /// Scratch references reused for each teleport in OnUnitGotInCombat.
    /// </summary>
    private ServerUnit unitToTeleport;
    private ServerUnit buildingToTeleport;
    private SU05 m;

    private Marker[] markerObj2b = new Marker[2];
    
    public override void OnStart()
    {
        this.markerObj2b[0] = base.objective.AddMarker("L_obj2b_3", MarkerType.Move, MarkerSize.Small);
        this.markerObj2b[1] = base.objective.AddMarker("L_obj2b_2", MarkerType.Attack, MarkerSize.Large);
        base.IncreaseLevelLimits();
        // Two lines are queued; the chatter-end handler reacts only to the codes it names, so
        // these pass without advancing anything.
        MissionChatter(Portrait.SU_Commander, "ge02_cmdr08");
        MissionChatter(Portrait.SU_Commander, "cmd_generic25");
        this.m = (SU05)MonoBehaviourSingleton<Mission>.instance;
    }
    public override void OnServerUpdate()
    {
        if (this.m.serverFrameCount % 20UL == 0UL)
        {
            // Same full-hp bridge test as SU05_Obj1, but on bridgeEnd2; it also removes the move
            // marker at index 0.
            if (!this.bridgeCompleted && this.m.bridgeEnd2.state.hp == 1f)
            {
                MissionChatter(Portrait.SU_Rifleman, "su05_soldier01");
                this.bridgeCompleted = true;
                this.markerObj2b[0].Destroy();
            }
            if (!this.m.failedOnlyOnce && !this.m.repair1Alive && !this.m.repair2Alive)
            {
                base.SetObjectiveFailed();
                MissionChatter(Portrait.SU_Commander, "ge02_cmdr07");
                this.m.failedOnlyOnce = true;
            }
        }
    }
    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // Any unit entering starts the ambush group's attack move; disabling the location keeps it
        // to one trigger.
        if (locationName == "L_Cross_Begin")
        {
            base.AttackMoveToLocation("G_p2_CrossAmbush", "L_Cross_Begin", MoveMode.Normal);
            base.DisableLocation("L_Cross_Begin");
        }
        // Needs a Player1 infantry unit; other units entering leave the location active.
        if (locationName == "L_obj2b_1" && unit.state.player == PlayerId.Player1 && unit.prototype.type == UnitType.Infantry)
        {
            MissionChatter(Portrait.SU_Rifleman, "su_rifle_generic13");
            base.DisableLocation("L_obj2b_1");
        }
    }
    public override void OnUnitGotInCombat(ServerUnit unit)
    {
        // scoutFlavourHappened keeps the reveal and teleports to the first combat of the scout
        // group.
        if (!this.scoutFlavourHappened && unit.unitGroup != null && unit.unitGroup.name == "G_p2_Def4_Scout")
        {
            MissionChatter(Portrait.SU_Sergeant, "su05_serg02");
            this.scoutFlavourHappened = true;
            // The group is shown before its units are looked up by name.
            ShowUnitGroup("G_p2_Def_4", true);
            this.unitToTeleport = base.GetUnitGroup("G_p2_Def_4").GetUnitByName("GE_AT-rifle");
            this.buildingToTeleport = base.GetUnitByName("RH03_E1");
            // Each of the six named units is fetched from G_p2_Def_4 and put into the same
            // building.
            TeleportUnitInUnit(this.unitToTeleport, this.buildingToTeleport);
            this.unitToTeleport = base.GetUnitGroup("G_p2_Def_4").GetUnitByName("GE_AT-rifle (1)");
            TeleportUnitInUnit(this.unitToTeleport, this.buildingToTeleport);
            this.unitToTeleport = base.GetUnitGroup("G_p2_Def_4").GetUnitByName("GE_AT-rifle (2)");
            TeleportUnitInUnit(this.unitToTeleport, this.buildingToTeleport);
            this.unitToTeleport = base.GetUnitGroup("G_p2_Def_4").GetUnitByName("GE_rifle");
            TeleportUnitInUnit(this.unitToTeleport, this.buildingToTeleport);
            this.unitToTeleport = base.GetUnitGroup("G_p2_Def_4").GetUnitByName("GE_rifle (1)");
            TeleportUnitInUnit(this.unitToTeleport, this.buildingToTeleport);
            this.unitToTeleport = base.GetUnitGroup("G_p2_Def_4").GetUnitByName("GE_rifle (2)");
            TeleportUnitInUnit(this.unitToTeleport, this.buildingToTeleport);
        }
        // Only a Player1 unit already inside L_Clearing_Flavour when it enters combat triggers
        // this line.
        if (!this.flavourHappened && unit.state.player == PlayerId.Player1 && unit.IsInLocation("L_Clearing_Flavour"))
        {
            MissionChatter(Portrait.SU_Sergeant, "su05_serg01");
            this.flavourHappened = true;
            base.DisableLocation("L_Clearing_Flavour");
        }
    }
    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        // Has no guard of its own, so each wipe-out event for this group queues su05_cmdr08 again.
        if (wipedGroup.name == "G_p2_Def_4")
        {
            base.SetObjectiveSuccess();
            this.stateObj2b++;
            MissionChatter(Portrait.SU_Commander, "su05_cmdr08");
        }
    }
    public override void OnChatterEnded()
    {
        // Advances on the code of the chatter that just ended: su05_cmdr08 leads to su05_cmdr09,
        // and su05_cmdr09 leads to the marker removal and SU05_Obj3.
        switch (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode)
        {
            case "su05_cmdr08":
                this.stateObj2b++;
                MissionChatter(Portrait.SU_Commander, "su05_cmdr09");
                break;
            case "su05_cmdr09":
                this.stateObj2b++;
                this.markerObj2b[1].Destroy();
                base.CreateObjective<SU05_Obj3>("su05_obj03", new object[0]);
                base.DestroyObjective();
                break;
        }
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "ge02_cmdr07")
        {
            Defeat();
            DestroyObjective();
        }
    }
}
