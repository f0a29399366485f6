/*
 * Runs an automated playthrough of a mission by reacting to engine callbacks. Objective creation
 * and success, marker destruction and arriving player groups each start a chain of formation
 * moves, and each move's completion delegate issues the next leg. All player infantry, from the
 * start groups and every later arrival, is pooled in one control group that every leg orders
 * around. Two rendezvous use paired flags: whichever side finishes last, the main group or the
 * reinforcement boats, calls the next stage, so their arrival order does not matter.
 */
using Kite;
using System.Collections.Generic;
using UnityEngine;

public class Addon2_JP01_Wake_MissionTest : MissionTest
{
    /// <summary>
    /// Filled in OnObjectiveCreated and OnUnitGroupReceivedForPlayer. Each order reads this group's
    /// units when the order is issued, so units that arrive later join the legs that follow.
    /// </summary>
    TestControlGroup player1AllInfantry;
    public UnitPrototype us_m2a2;

    /// <summary>
    /// Flags for the first rendezvous at moveTo_10. Each flag is set by one side and checked by the
    /// other, so OnMainForcesAssembled is called from whichever callback sets its flag second.
    /// </summary>
    bool mainGroupGotBackFromLeft;
    bool firstReinforcementArrived;
    /// <summary>
    /// The same pairing for the airfield at moveTo_7, which leads to OnMainForcesAssembledAgain.
    /// </summary>
    bool mainGroupBackAssembledOnAirfield;
    bool secondRefinrocementArrived;
    /// <summary>
    /// Set when the second objective succeeds; OnMainForcesAssembled then skips its closing search.
    /// </summary>
    bool airFieldFallen;

    /// <summary>
    /// Counts boat groups that reach their gathering point; the matching flag is set only when a
    /// count reaches exactly 2.
    /// </summary>
    int firstReinforcementBoatsArrived;
    int secondReinforcementBoatsArrived;

    /// <summary>
    /// Only the infantry among the given units is added; with a null group the filtered list is
    /// discarded.
    /// </summary>
    void SeparateUnitsToControlGroups(List<ServerUnit> reinforcementUnits, TestControlGroup infantryGroup = null)
    {
        List<ServerUnit> infantryUnits = GetInfantryFromList(reinforcementUnits);
        if (infantryGroup != null)
        {
            infantryGroup.AddUnits(infantryUnits);
        }
    }

    protected override void OnServerStart()
    {
        // Created here because every other handler adds to or reads from this group.
        player1AllInfantry = CreateTestControlGroup();
        AddGrenadeTargetPrototype(new List<UnitPrototype>() { us_m2a2 });
    }

    internal override void OnObjectiveSucceeded(Objective obj)
    {
        // Objectives are told apart by the full type name of their logic object, including any
        // namespace, so the string must match that name exactly.
        string s = obj.objectiveLogic.GetType().ToString();

        if(s == "Addon2_JP01_Wake_Obj2")
        {
            airFieldFallen = true;
            // The group returns to moveTo_7. Its arrival marks the main group as assembled and
            // continues at once if both second-reinforcement boats are already there.
            AttackMoveToPointWithFormation(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_7"), 6, false, null, delegate (UnitGroup a) 
            {
                mainGroupBackAssembledOnAirfield = true;
                if (secondRefinrocementArrived)
                {
                    OnMainForcesAssembledAgain();
                }
            }, 0);
        }
    }

    internal override void OnObjectiveCreated(Objective obj)
    {
        string s = obj.objectiveLogic.GetType().ToString();
        if (s == "Addon2_JP01_Wake_Obj1")
        {
            // Infantry from both starting groups is pooled before the first move, so the whole
            // force advances through moveTo_1, 2 and 3 together.
            UnitGroup player1StartUnits = GetUnitGroup("G_player1_Momi1");
            SeparateUnitsToControlGroups(player1StartUnits.units, player1AllInfantry);

            player1StartUnits = GetUnitGroup("G_player1_Momi2");
            SeparateUnitsToControlGroups(player1StartUnits.units, player1AllInfantry);
            MoveToPointWithFormation(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_1"), 6, false, null, delegate (UnitGroup a)
            {
                AttackMoveToPointWithFormation(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_2"), 6, false, null, delegate (UnitGroup b)
                {
                    AttackMoveToPointWithFormation(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_3"), 6, false, null, null, 0);
                }, 10);
            }, 10);
        }
    }

    void OnMainForcesAssembled()
    {
        AttackMoveToPointWithFormation(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_4"), 6, false, null, delegate (UnitGroup a)
        {
            AttackMoveToPointWithFormation(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_5"), 6, false, null, delegate (UnitGroup c)
            {
                AttackMoveToPointWithFormation(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_11"), 6, false, null, delegate (UnitGroup b) 
                {
                    // The search runs only if the second objective has not yet succeeded;
                    // otherwise the chain stops at moveTo_11.
                    if(!airFieldFallen)
                        SearchOnLocation(player1AllInfantry.units, GetLocation("L_autoTest_search_1"));
                }, 45);
            }, 45);
        }, 20);
    }

    void OnMainForcesAssembledAgain()
    {
        // This is the final push; it has no completion callback, so nothing follows it.
        AttackMoveToPointWithFormation(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_6"), 6, false, null, null, 0);
    }

    internal override void OnMarkerDestroyed(Marker marker)
    {
        // A marker destroyed within 50 distance units of moveTo_3, where the opening advance ends,
        // sends the infantry back to moveTo_10. The first reinforcement also gathers there.
        if (Vec2.Distance((Vec2)GetLocation("L_autoTest_moveTo_3").position, (Vec2)marker.position) < 50)
            AttackMoveToPointWithFormation(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_10"), 6, false, null, delegate (UnitGroup a)
            {
                mainGroupGotBackFromLeft = true;
                if (firstReinforcementArrived)
                {
                    OnMainForcesAssembled();
                }
            }, 0);
        else if (Vec2.Distance((Vec2)GetLocation("L_autoTest_moveTo_6").position, (Vec2)marker.position) < 50)
            AttackMoveToPointWithFormation(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_12"), 6, false, null, delegate (UnitGroup a)
            {

                // Reached from a marker destroyed within 50 units of moveTo_6, after the group has
                // passed moveTo_12.
                AttackMoveToPointWithFormation(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_8"), 6, false, null, delegate (UnitGroup b)
                {
                    CallAirStrike(AircraftType.TacBomber, GetLocation("L_autoTest_airStrike_1"));
                    // Both delays start when moveTo_8 is reached. The second strike follows the
                    // first by 5 seconds, and the advance to moveTo_9 starts 30 seconds after the
                    // first strike, 25 after the second.
                    DelayCall(5, delegate
                    {
                        CallAirStrike(AircraftType.TacBomber, GetLocation("L_autoTest_airStrike_2"));
                    });
                    DelayCall(30, delegate
                    {
                        AttackMoveToPointWithFormation(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_9"), 6, false, null, null, 0);
                    });
                }, 0);
            }, 20);
    }

	internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
    {
        // Whichever branch follows, every received group's infantry joins the shared group and is
        // registered with AddGrenadiers and AddMedkitUsers.
        SeparateUnitsToControlGroups(reinforcementGroup.units, player1AllInfantry);
        AddGrenadiers(reinforcementGroup.units);
        AddMedkitUsers(reinforcementGroup.units);

        if (reinforcementGroup.name.Contains("firstReinforcement"))
        {
            // Each boat group moves on its own, so its callback counts one arrival. With two
            // groups named firstReinforcement, the second arrival sets the flag.
            MoveToPointWithFormation(reinforcementGroup.units, GetLocation("L_autoTest_moveTo_10"), 6, false, null, delegate (UnitGroup a)
            {
                ++firstReinforcementBoatsArrived;
                // The test is equality, not at-least, so a third arriving group would not set the
                // flag again.
                if (firstReinforcementBoatsArrived == 2)
                {
                    firstReinforcementArrived = true;
                    if (mainGroupGotBackFromLeft)
                    {
                        OnMainForcesAssembled();
                    }
                }
            }, 0);
        }
        else if (reinforcementGroup.name.Contains("secondReinforcement"))
        {
            // The second reinforcement gathers at moveTo_7, the same point the main group returns
            // to after the airfield falls.
            MoveToPointWithFormation(reinforcementGroup.units, GetLocation("L_autoTest_moveTo_7"), 6, false, null, delegate (UnitGroup a)
            {
                ++secondReinforcementBoatsArrived;
                if (secondReinforcementBoatsArrived == 2)
                {
                    secondRefinrocementArrived = true;
                    if (mainGroupBackAssembledOnAirfield)
                    {
                        OnMainForcesAssembledAgain();
                    }
                }
            }, 0);
        }
    }
}
