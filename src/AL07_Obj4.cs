/*
 * Runs the objective to clear two defended positions. OnStart places small attack markers, adds
 * heavy bomber support outside the First challenge, and reveals and sends out the defender,
 * artillery and ambush groups. OnUnitEnteredLocation unpacks the artillery and digs in each
 * defender group when it arrives. OnUnitGroupWipedOut removes each position's marker, launches the
 * ambush on the first defender wipe and succeeds on the second. The end of the "al07_cmdr9"
 * chatter creates AL07_Obj5 and destroys this objective.
 */
using System;
using UnityEngine;

[Serializable]
public class AL07_Obj4 : ObjectiveLogic
{
    /// <summary>
    /// Counts wiped defender groups; the value 2 means both positions are cleared.
    /// </summary>
    int wipedCount;
    /// <summary>
    /// Index 0 marks L_Obj4_1, the position of G_p2_Def4_1; index 1 marks L_Obj4_2, the position of
    /// G_p2_Def4_2.
    /// </summary>
    private Marker[] markerObj4 = new Marker[2];

    private bool artilleryUnpacked;
    private bool def1Arrived;
    private bool def2Arrived;
    /// <summary>
    /// Makes sure the ambush group gets its attack path only once, whichever defender group is
    /// wiped first.
    /// </summary>
    private bool ambushStarted;

    public override void OnStart()
    {
        markerObj4[0] = objective.AddMarker("L_Obj4_1", MarkerType.Attack, MarkerSize.Small);
        markerObj4[1] = objective.AddMarker("L_Obj4_2", MarkerType.Attack, MarkerSize.Small);

        //set higher limits for some levels
        IncreaseLevelLimits();

        //add airsupport
        if (Mission.instance.GetCurrentChallenge() != ChallengeType.First)
        {
            AddAirSupport(PlayerId.Player1, AircraftType.HeavyBomber, 5, 5);
        }

        //spawn defenders
        ShowUnitGroup("G_p2_Def4_1");
        ShowUnitGroup("G_p2_Def4_2");
        ShowUnitGroup("G_p2_FreeDef5_1");

        //move arty and def
        ShowUnitGroup("G_p2_Art4_1");
        ShowUnitGroup("G_Ambush4_1");
        MoveToLocation("G_p2_Art4_1", "L_Art_Arrive");
        MoveToLocation("G_p2_Def4_1", "L_Obj4_1");
        MoveToLocation("G_p2_Def4_2", "L_Obj4_2");

        // The ambush group first moves on a ready path and is sent down P_Ambush_Path only when a
        // defender group is wiped.
        AttackMoveOnPath("G_Ambush4_1", "P_Ambush_Ready_Path");
    }

    public override void OnUnitAbandoned(ServerUnit unit)
    {
        //arty is being picked, because the game bugs if player 2 picks a player 1 unit
        if (unit.name == "GE_173mm_K18")
        {
            // Setting hp to 0 applies only to the unit named GE_173mm_K18.
            unit.state.hp = 0f;
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        //set up artillery
        if (!artilleryUnpacked && locationName == "L_Art_Arrive" && unit.unitGroup != null && unit.unitGroup.name == "G_p2_Art4_1")
        {
            // The first group unit to arrive triggers unhitching and unloading of the group's
            // transport; disabling the location keeps this from happening again.
            UnHitch(GetUnitGroup("G_p2_Art4_1").GetUnitByName("GE_transport"));
            UnloadPassengers(GetUnitGroup("G_p2_Art4_1").GetUnitByName("GE_transport"));
            DisableLocation("L_Art_Arrive");
        }
        //set up defenders
        if (!def1Arrived && locationName == "L_Obj4_1" && unit.unitGroup != null && unit.unitGroup.name == "G_p2_Def4_1")
        {
            // The first arrival sets up the whole group: armor is fortified and infantry lies
            // down. The flag and DisableLocation keep it to once.
            foreach (var units in unit.unitGroup.units)
            {
                if (units.GetUnitType() == UnitType.Armor)
                {
                    units.state.isFortified = true;
                }
                if (units.GetUnitType() == UnitType.Infantry)
                {
                    units.state.stance = UnitState.Stance.Lying;
                }
            }
            def1Arrived = true;
            DisableLocation("L_Obj4_1");
        }
        if (!def2Arrived && locationName == "L_Obj4_2" && unit.unitGroup != null && unit.unitGroup.name == "G_p2_Def4_2")
        {
            foreach (var units in unit.unitGroup.units)
            {
                if (units.GetUnitType() == UnitType.Armor)
                {
                    units.state.isFortified = true;
                }
                if (units.GetUnitType() == UnitType.Infantry)
                {
                    units.state.stance = UnitState.Stance.Lying;
                }
            }
            def2Arrived = true;
            DisableLocation("L_Obj4_2");
        }

    }

    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        switch (wipedGroup.name)
        {
            case "G_p2_Def4_1":
                // Each case removes its own position's marker. Whichever of the two cases runs
                // first also sends the ambush down its attack path.
                wipedCount++;
                markerObj4[0].Destroy();
                if (!ambushStarted)
                {
                    AttackMoveOnPath("G_Ambush4_1", "P_Ambush_Path");
                    ambushStarted = true;
                }
                break;
            case "G_p2_Def4_2":
                wipedCount++;
                markerObj4[1].Destroy();
                if (!ambushStarted)
                {
                    AttackMoveOnPath("G_Ambush4_1", "P_Ambush_Path");
                    ambushStarted = true;
                }
                break;
        }

        // This success can only happen once, because each group name is wiped out once and
        // only the wipe of a defender group that brings wipedCount to 2 reaches it.
        if (wipedCount == 2 && (wipedGroup.name == "G_p2_Def4_1" || wipedGroup.name == "G_p2_Def4_2"))
        {
            SetObjectiveSuccess();
            MissionChatter(Portrait.US_Commander, "al07_cmdr9", 0, 2, MissionVoiceMode.Normal);
        }
    }

    public override void OnChatterEnded()
    {
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "al07_cmdr9")
        {
            // "al07_cmdr9" is queued only by the success branch above, so the castle objective
            // starts after that line has played.
            CreateObjective<AL07_Obj5>("al07_obj05");
            DestroyObjective();
        }
    }
}
