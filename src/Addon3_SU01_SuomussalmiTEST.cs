/*
 * Scripts a test run of the Suomussalmi mission by giving move and attack orders to the player's
 * units. Orders are triggered by new objectives, arriving reinforcements, units entering marked
 * locations and a tick counter. The starting group follows a timed schedule of mine clearing and
 * moves until the third objective is created, and each reinforcement group is stored as it arrives
 * and sent on its own route. Once a second-reinforcement unit reaches loc_testmap_infantry,
 * infantry from three groups is walked through a chain of para locations, with each entry handler
 * ordering the next leg. The village chain and a delayed push after the fifth objective then move
 * everyone through the villages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Addon3_SU01_SuomussalmiTEST : MissionTest
{
    private List<ServerUnit> reinf1Units;
    private List<ServerUnit> reinf2Units;
    private List<ServerUnit> reinf1aUnits;
    private List<ServerUnit> reinf2aUnits;
    private List<ServerUnit> startingUnits;
    private List<ServerUnit> infantryUnits1;
    private List<ServerUnit> infantryUnits2;
    private List<ServerUnit> infantryUnits3;
    /// <summary>
    /// Advances by one every 20 frames rather than per second; OnServerUpdate compares it against
    /// exact values.
    /// </summary>
    private ulong testTimerSec = 0;
    /// <summary>
    /// Tick value saved when the fifth objective is created; the delayed village push runs 20 ticks
    /// later.
    /// </summary>
    private ulong delayTimer = 0;
    /// <summary>
    /// Once true, the timed starting-group schedule in OnServerUpdate stops issuing orders.
    /// </summary>
    private bool obj3Started = false;
    /// <summary>
    /// Cleared as soon as the delayed push runs, so the push happens only once per fifth objective.
    /// </summary>
    private bool obj5Started = false;

    protected override void OnServerStart()
    {
        reinf1Units = new List<ServerUnit>();
        reinf2Units = new List<ServerUnit>();
        startingUnits = new List<ServerUnit>();
        startingUnits = GetUnitGroup("G_player1_Core").units;

        // Each of these locations is switched off again in OnUnitEnteredLocation when the matching
        // player unit enters it.
        GetLocation("loc_testmap_1").activeLocation = true;
        GetLocation("loc_testmap_2").activeLocation = true;
        GetLocation("loc_testmap_3").activeLocation = true;
        GetLocation("loc_testmap_infantry").activeLocation = true;
        GetLocation("loc_testmap_para1").activeLocation = true;
        GetLocation("loc_testmap_para2").activeLocation = true;
        GetLocation("loc_testmap_para3").activeLocation = true;
        GetLocation("loc_testmap_village1").activeLocation = true;
        GetLocation("loc_testmap_village2").activeLocation = true;
        GetLocation("loc_testmap_village3").activeLocation = true;
        GetLocation("loc_testmap_village4").activeLocation = true;
        GetLocation("loc_testmap_para3a").activeLocation = true;
        GetLocation("loc_testmap_para2a").activeLocation = true;
        GetLocation("loc_testmap_para2b").activeLocation = true;
        GetLocation("loc_testmap_reinf1a_2").activeLocation = true;
    }

    protected override void OnServerUpdate()
    {
        // Only every twentieth frame gets past here (frames 0, 20, 40, ...), so each pass advances
        // the counter by exactly one.
        if (GameLogic.instance.frameCount % 20 != 0)
            return;

        testTimerSec++;

        // The steps match exact tick values, so each one fires at most once. Mine attacks at 55,
        // 95 and 130 come five ticks before or after the moves at 60 and 100. If objective three
        // appears at tick 80, the steps at 95, 100 and 130 never run.
        if (!obj3Started)
        {
            if (testTimerSec == 55)
            {
                AttackVisibleMinesInRange(startingUnits);
            }
            if (testTimerSec == 60)
            {
                AttackMoveToPoint(startingUnits, GetLocation("loc_testmap_2").position);
            }
            if (testTimerSec == 95)
            {
                AttackVisibleMinesInRange(startingUnits);
            }
            if (testTimerSec == 100)
            {
                AttackMoveToPoint(startingUnits, GetLocation("loc_testmap_3").position);
            }
            if (testTimerSec == 130)
            {
                AttackVisibleMinesInRange(startingUnits);
            }
        }

        // Example: objective five created at tick 300 stores 300 in delayTimer, so this block runs
        // at tick 320. The three infantry lists are assigned only in the loc_testmap_infantry
        // handler.
        if (obj5Started && delayTimer + 20 == testTimerSec)
        {
            obj5Started = false;
            AttackMoveToPoint(infantryUnits1, GetLocation("loc_testmap_village1").position);
            AttackMoveToPoint(infantryUnits2, GetLocation("loc_testmap_village1").position);
            AttackMoveToPoint(infantryUnits3, GetLocation("loc_testmap_village1").position);
            AttackMoveToPoint(reinf1Units, GetLocation("loc_testmap_village4").position);
            AttackMoveToPoint(reinf2Units, GetLocation("loc_testmap_village4").position);
            // Scans every active server unit, with no player check, and sends each one whose name
            // contains "para" to village2.
            foreach (ServerUnit unit in GameLogic.instance.activeServerUnits)
            {
                if (unit.name.Contains("para"))
                {
                    AttackMoveToPoint(unit, GetLocation("loc_testmap_village2").position);
                }
            }
        }
    }

    internal override void OnObjectiveCreated(Objective obj)
    {
        // Type.ToString returns the namespace-qualified type name, so these comparisons match only
        // while the objective classes have no namespace.
        string objName = obj.objectiveLogic.GetType().ToString();

        if (objName == "Addon3_SU01_Suomussalmi_Obj1")
        {
            AttackMoveToPoint(startingUnits, GetLocation("loc_testmap_1").position);
        }
        if (objName == "Addon3_SU01_Suomussalmi_Obj3")
        {
            // Setting the flag stops the timed schedule, leaving the roadblock move as the
            // starting group's latest order.
            obj3Started = true;
            AttackMoveToPoint(startingUnits, GetLocation("loc_RoadBlock4").position);
        }
        if (objName == "Addon3_SU01_Suomussalmi_Obj5")
        {
            obj5Started = true;
            delayTimer = testTimerSec;
        }
    }

    internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // Only player 0's units drive the route; units of other players entering these locations
        // are ignored.
        if (unit.state.player != 0)
            return;

        // Each handler switches off the location it handles; loc_testmap_1 and loc_testmap_2 do
        // nothing more, since the timed schedule gives the next moves.
        if(locationName == "loc_testmap_1")
        {
            GetLocation(locationName).activeLocation = false;
        }
        if (locationName == "loc_testmap_2")
        {
            GetLocation(locationName).activeLocation = false;
        }
        if (locationName == "loc_testmap_3")
        {
            GetLocation(locationName).activeLocation = false;
            AttackVisibleMinesInRange(startingUnits);
        }
        // The para chain alternates order types: attack-move to para2, plain move to para2a,
        // attack-move to para2b, plain move to para3, then attack-move to para3a.
        if (locationName == "loc_testmap_para1")
        {
            GetLocation(locationName).activeLocation = false;
            AttackMoveToPoint(infantryUnits1, GetLocation("loc_testmap_para2").position);
            AttackMoveToPoint(infantryUnits2, GetLocation("loc_testmap_para2").position);
            AttackMoveToPoint(infantryUnits3, GetLocation("loc_testmap_para2").position);
        }
        if (locationName == "loc_testmap_para2")
        {
            GetLocation(locationName).activeLocation = false;
            MoveToPoint(infantryUnits1, GetLocation("loc_testmap_para2a").position);
            MoveToPoint(infantryUnits2, GetLocation("loc_testmap_para2a").position);
            MoveToPoint(infantryUnits3, GetLocation("loc_testmap_para2a").position);
        }
        if (locationName == "loc_testmap_para2a")
        {
            GetLocation(locationName).activeLocation = false;
            AttackMoveToPoint(infantryUnits1, GetLocation("loc_testmap_para2b").position);
            AttackMoveToPoint(infantryUnits2, GetLocation("loc_testmap_para2b").position);
            AttackMoveToPoint(infantryUnits3, GetLocation("loc_testmap_para2b").position);
        }
        if (locationName == "loc_testmap_para2b")
        {
            GetLocation(locationName).activeLocation = false;
            MoveToPoint(infantryUnits1, GetLocation("loc_testmap_para3").position);
            MoveToPoint(infantryUnits2, GetLocation("loc_testmap_para3").position);
            MoveToPoint(infantryUnits3, GetLocation("loc_testmap_para3").position);
        }
        if (locationName == "loc_testmap_para3")
        {
            GetLocation(locationName).activeLocation = false;
            AttackMoveToPoint(infantryUnits1, GetLocation("loc_testmap_para3a").position);
            AttackMoveToPoint(infantryUnits2, GetLocation("loc_testmap_para3a").position);
            AttackMoveToPoint(infantryUnits3, GetLocation("loc_testmap_para3a").position);
        }
        // Units whose name contains "para" do not advance the village chain. Reaching village1
        // also sends those para units on to village2.
        if (locationName == "loc_testmap_village1" && !unit.name.Contains("para"))
        {
            GetLocation(locationName).activeLocation = false;
            AttackMoveToPoint(infantryUnits1, GetLocation("loc_testmap_village2").position);
            AttackMoveToPoint(infantryUnits2, GetLocation("loc_testmap_village2").position);
            AttackMoveToPoint(infantryUnits3, GetLocation("loc_testmap_village2").position);
            foreach (ServerUnit paraunit in GameLogic.instance.activeServerUnits)
            {
                if (paraunit.name.Contains("para"))
                {
                    AttackMoveToPoint(paraunit, GetLocation("loc_testmap_village2").position);
                }
            }
        }
        // From village2 on, the two late reinforcement groups join the infantry on each leg:
        // village2 sends all of them to village3, and village3 sends them to village4.
        if (locationName == "loc_testmap_village2" && !unit.name.Contains("para"))
        {
            GetLocation(locationName).activeLocation = false;
            AttackMoveToPoint(infantryUnits1, GetLocation("loc_testmap_village3").position);
            AttackMoveToPoint(infantryUnits2, GetLocation("loc_testmap_village3").position);
            AttackMoveToPoint(infantryUnits3, GetLocation("loc_testmap_village3").position);
            AttackMoveToPoint(reinf1aUnits, GetLocation("loc_testmap_village3").position);
            AttackMoveToPoint(reinf2aUnits, GetLocation("loc_testmap_village3").position);
        }
        if (locationName == "loc_testmap_village3" && !unit.name.Contains("para"))
        {
            GetLocation(locationName).activeLocation = false;
            AttackMoveToPoint(infantryUnits1, GetLocation("loc_testmap_village4").position);
            AttackMoveToPoint(infantryUnits2, GetLocation("loc_testmap_village4").position);
            AttackMoveToPoint(infantryUnits3, GetLocation("loc_testmap_village4").position);
            AttackMoveToPoint(reinf1aUnits, GetLocation("loc_testmap_village4").position);
            AttackMoveToPoint(reinf2aUnits, GetLocation("loc_testmap_village4").position);
        }

        // The checks below read the unit's group name, so a unit with no group stops here, after
        // the location-only checks above have already run.
        if (unit.unitGroup == null)
            return;

        // The reinf1_a group detours through loc_testmap_reinf1a_2 before heading for village2,
        // while reinf2_a is sent to village2 directly on arrival.
        if (locationName == "loc_testmap_reinf1a_2" && unit.unitGroup.name == "G_player1_reinf1_a")
        {
            AttackMoveToPoint(reinf1aUnits, GetLocation("loc_testmap_village2").position);
            GetLocation(locationName).activeLocation = false;
        }
        if (locationName == "loc_testmap_infantry" && unit.unitGroup.name == "G_player1_reinf2")
        {
            GetLocation(locationName).activeLocation = false;
            // reinf1Units starts as an empty list in OnServerStart, so if the first reinforcement
            // has not arrived yet, infantryUnits1 is built from that empty list.
            infantryUnits1 = GetInfantryFromList(reinf1Units);
            infantryUnits2 = GetInfantryFromList(reinf2Units);
            infantryUnits3 = GetInfantryFromList(startingUnits);
            AttackMoveToPoint(infantryUnits1, GetLocation("loc_testmap_para1").position);
            AttackMoveToPoint(infantryUnits2, GetLocation("loc_testmap_para1").position);
            AttackMoveToPoint(infantryUnits3, GetLocation("loc_testmap_para1").position);
        }

    }

    /// <summary>
    /// Stores each arriving group's unit list in its field and gives it a first order. The reinf2
    /// and reinf1_a groups get a plain move to locations whose entry handlers issue their next
    /// orders.
    /// </summary>
    internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
    {
        if (reinforcementGroup.name == "G_player1_reinf1")
        {
            reinf1Units = reinforcementGroup.units;
            // The first reinforcement heads for the same roadblock the starting units are sent to
            // when objective three appears.
            AttackMoveToPoint(reinf1Units, GetLocation("loc_RoadBlock4").position);
        }
        if (reinforcementGroup.name == "G_player1_reinf2")
        {
            reinf2Units = reinforcementGroup.units;
            MoveToPoint(reinf2Units, GetLocation("loc_testmap_infantry").position);
        }
        if (reinforcementGroup.name == "G_player1_reinf1_a")
        {
            reinf1aUnits = reinforcementGroup.units;
            MoveToPoint(reinf1aUnits, GetLocation("loc_testmap_reinf1a_2").position);
        }
        if (reinforcementGroup.name == "G_player1_reinf2_a")
        {
            reinf2aUnits = reinforcementGroup.units;
            AttackMoveToPoint(reinf2aUnits, GetLocation("loc_testmap_village2").position);
        }
    }
}
