/*
 * Automates a playthrough of a mission built around rescuing groups and unloading transports.
 * Units are sorted into infantry, combat-vehicle and combined control groups. Four rescued groups
 * trigger a return trip, unloading of the core group, mine clearing and a long infantry advance
 * whose vehicle leg ends in OnMainForcesAssembled. A separate reinforcement unloads at moveTo_12
 * and starts a second advance with air strikes. Unloading is staged over frames and short delays:
 * passengers, then crews, then sorting, then orders. Flags set when markers are destroyed let
 * later steps skip searches of areas already cleared.
 */
using Kite;
using System.Collections.Generic;
using UnityEngine;

public class Addon2_JP03_Bataan_MissionTest : MissionTest
{
    /// <summary>
    /// Filled by SeparateUnitsToControlGroups. Infantry orders use infantryGroup, vehicles catch up
    /// through combatVehicleGroup, and allCombatUnits moves both together.
    /// </summary>
    TestControlGroup infantryGroup;
    TestControlGroup combatVehicleGroup;
    TestControlGroup allCombatUnits;
    public UnitPrototype us_lighttank;

    /// <summary>
    /// Counts groups whose name contains GroupToRescue; OnGroupsRescued runs when the count equals
    /// exactly 4.
    /// </summary>
    int groupsRescued;
    /// <summary>
    /// Set when the left-village marker is destroyed; OnMainForcesAssembled checks it to skip the
    /// search_1 sweep.
    /// </summary>
    bool secondObjectiveDone;
    /// <summary>
    /// Left and right markers of the fourth objective; each advance checks the other side's flag
    /// before searching.
    /// </summary>
    bool fourthObjectiveLeftMarkerDone;
    bool fourthObjectiveRightMarkerDone;

    List<ServerUnit> unitsRescued = new List<ServerUnit>();

    protected override void OnServerStart()
    {
        infantryGroup = CreateTestControlGroup();
        combatVehicleGroup = CreateTestControlGroup();
        allCombatUnits = CreateTestControlGroup();
    }

    internal override void OnObjectiveCreated(Objective obj)
    {
        string s = obj.objectiveLogic.GetType().ToString();
        if (s == "Addon2_JP03_Bataan_Obj1")
        {
            // Starter units are sorted first, and the orders go out one frame later through
            // DelayCallNextFrame. The whole force goes to moveTo_1, then moveTo_2, then infantry
            // alone make a plain move to moveTo_3.
            SeparateUnitsToControlGroups(GetUnitGroup("G_player1_Starter").units, infantryGroup, combatVehicleGroup, allCombatUnits);
            DelayCallNextFrame(delegate 
            {
            AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_1"), 6, false, null, delegate (UnitGroup a) 
            {
                AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_2"), 6, false, null, delegate (UnitGroup b)
                {
                    MoveToPoint(infantryGroup.units, GetLocation("L_autoTest_moveTo_3").position, false, null, null, 0);
                }, 20);
            }, 0);
            });
        }
        // This is a separate if rather than else if, but the two names differ, so at most one
        // branch runs per objective.
        if (s == "Addon2_JP03_Bataan_Obj3")
        {
            // Infantry clear mines at moveTo_13 and, 10 seconds later, move to moveTo_12, the
            // point where the first reinforcement unloads.
            AttackMoveToPointWithFormation(infantryGroup.units, GetLocation("L_autoTest_moveTo_13"), 6, false, null, delegate (UnitGroup a)
            {
                AttackVisibleMinesInRange(infantryGroup.units);
                DelayCall(10, delegate 
                {
                    MoveToPointWithFormation(infantryGroup.units, GetLocation("L_autoTest_moveTo_12"), 6, false, null, null, 0);
                });
            }, 10);
        }
    }

    internal override void OnMarkerDestroyed(Marker marker)
    {
        // The left village is matched by exact position equality. The two fourth-objective markers
        // are matched by area containment, and search_2 is tested first, so a marker inside both
        // areas counts as the left one.
        if(marker.position == GetLocation("L_obj2_LeftVillage").position)
        {
            secondObjectiveDone = true;
        }
        else if (GetLocation("L_autoTest_search_2").IsInLocation(marker.position))
        {
            fourthObjectiveLeftMarkerDone = true;
            AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_15"), 6, false, null, delegate (UnitGroup a) 
            {
                AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_16"), 6, false, null, delegate (UnitGroup b) 
                {
                    // The search of search_3 is skipped if its marker has already been destroyed.
                    if (!fourthObjectiveRightMarkerDone)
                    {
                        SearchOnLocation(infantryGroup.units, GetLocation("L_autoTest_search_3"));
                    }
                }, 20);
            }, 20); 
        }
        else if (GetLocation("L_autoTest_search_3").IsInLocation(marker.position))
        {
            fourthObjectiveRightMarkerDone = true;
        }
    }

    internal override void OnObjectiveSucceeded(Objective obj)
    {
        
    }

    internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
    {
        // Rescued groups are stood up and added to the infantry and combined groups. The vehicle
        // group is passed as null, so any vehicles among them join only the combined group.
        if(reinforcementGroup.name.Contains("GroupToRescue"))
        {
            ++groupsRescued;
            StandUpUnits(reinforcementGroup.units, false);
            SeparateUnitsToControlGroups(reinforcementGroup.units, infantryGroup, null, allCombatUnits);
            if (groupsRescued == 4)
            {
                OnGroupsRescued();
            }
        }
        else if (reinforcementGroup.name == "G_player1_Reinforcement_1")
        {
            // The reinforcement moves to moveTo_12 and unloads passengers, then crews one frame
            // later. One second after that its units are sorted and equipped, so sorting happens
            // only after both unloads.
            MoveToPointWithFormation(reinforcementGroup.units, GetLocation("L_autoTest_moveTo_12"), 6, false, null, delegate (UnitGroup a) 
            {
                UnloadPassengers(reinforcementGroup.units, false);
                DelayCallNextFrame(delegate 
                {
                    UnloadCrewFromTransporters(reinforcementGroup.units, false);
                    DelayCall(1.0f, delegate 
                    {
                        SeparateUnitsToControlGroups(reinforcementGroup.units, infantryGroup, combatVehicleGroup, allCombatUnits);
                        AddMedkitUsers(infantryGroup.units);
                        AddGrenadiers(infantryGroup.units);
                        OnSecondMainForceAssembled();
                    });
                });
            }, 30);
        }
    }

    /// <summary>
    /// Null arguments skip a group; the combined group gets the same vehicles as the vehicle group,
    /// then the infantry.
    /// </summary>
    void SeparateUnitsToControlGroups(List<ServerUnit> reinforcementUnits, TestControlGroup infantryGroup = null, TestControlGroup combatVehicleGroup = null, TestControlGroup allCombatGroup = null)
    {
        List<ServerUnit> combatVehicles = GetCombatVehiclesFromList(reinforcementUnits, true, true, true, true, false, true);
        List<ServerUnit> infantryUnits = GetInfantryFromList(reinforcementUnits);
        if (infantryGroup != null)
        {
            infantryGroup.AddUnits(infantryUnits);
        }

        if (combatVehicleGroup != null)
        {
            combatVehicleGroup.AddUnits(combatVehicles);
        }

        if (allCombatGroup != null)
        {
            allCombatGroup.AddUnits(combatVehicles);
            allCombatGroup.AddUnits(infantryUnits);
        }
    }

    void OnGroupsRescued()
    {
        // The combined force moves to moveTo_2 and attacks to moveTo_4 before the core group
        // unloads.
        MoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_2"), 6, false, null, delegate (UnitGroup a) 
        {
            AttackMoveToPoint(allCombatUnits.units, GetLocation("L_autoTest_moveTo_4").position, false, null, delegate (UnitGroup b) 
            {
                OnRescueGroupReturned();
            }, 0);
        }, 20);
    }

    void OnRescueGroupReturned()
    {
        // The steps are staggered. Passengers unload first, crews 1 second later, sorting 1 second
        // after that, and one frame later infantry move to moveTo_5. There they clear visible
        // mines, and 5 seconds later OnMinesCleared runs.
        UnitGroup unitGroup = GetUnitGroup("G_player1_Core");
        UnloadPassengers(unitGroup.units, false);
        DelayCall(1, delegate 
        {
            UnloadCrewFromTransporters(unitGroup.units, false);
            DelayCall(1, delegate 
            {
                SeparateUnitsToControlGroups(unitGroup.units, infantryGroup, combatVehicleGroup, allCombatUnits);
                DelayCallNextFrame(delegate 
                {
                    MoveToPointWithFormation(infantryGroup.units, GetLocation("L_autoTest_moveTo_5"), 6, false, null, delegate (UnitGroup a) 
                    {
                        AttackVisibleMinesInRange(infantryGroup.units);
                        DelayCall(5, OnMinesCleared);
                    }, 5);
                });
            });
        });
    }

    void OnMinesCleared()
    {
        AddMedkitUsers(infantryGroup.units);
        AddGrenadiers(infantryGroup.units);
        // us_lighttank becomes a grenade target from this point on.
        AddGrenadeTargetPrototype(new List<UnitPrototype>() { us_lighttank });
        // An infantry-only advance runs through moveTo_4, 6, 17, 7, 11 and 8 to moveTo_9, each leg
        // started by the previous leg's callback.
        MoveToPointWithFormation(infantryGroup.units, GetLocation("L_autoTest_moveTo_4"), 6, false, null, delegate (UnitGroup a) 
        {
            AttackMoveToPointWithFormation(infantryGroup.units, GetLocation("L_autoTest_moveTo_6"), 6, false, null, delegate (UnitGroup g) 
            {
                AttackMoveToPointWithFormation(infantryGroup.units, GetLocation("L_autoTest_moveTo_17"), 6, false, null, delegate (UnitGroup f) 
                {
                    AttackMoveToPointWithFormation(infantryGroup.units, GetLocation("L_autoTest_moveTo_7"), 6, false, null, delegate (UnitGroup e) 
                    {
                        AttackMoveToPoint(infantryGroup.units, GetLocation("L_autoTest_moveTo_11").position, false, null, delegate (UnitGroup d) 
                        {
                            AttackMoveToPointWithFormation(infantryGroup.units, GetLocation("L_autoTest_moveTo_8"), 6, false, null, delegate (UnitGroup c) 
                            {
                                // Infantry attack toward moveTo_9 with no callback while vehicles
                                // drive there. Only the vehicles' arrival starts
                                // OnMainForcesAssembled, so that stage does not wait for the
                                // infantry.
                                AttackMoveToPointWithFormation(infantryGroup.units, GetLocation("L_autoTest_moveTo_9"), 6, false, null, null, 0);
                                MoveToPointWithFormation(combatVehicleGroup.units, GetLocation("L_autoTest_moveTo_9"), 6, false, null, delegate (UnitGroup b) 
                                {
                                    OnMainForcesAssembled();
                                }, 20);
                            }, 20);
                        }, 20);
                    }, 20);
                }, 10);
            }, 10);
        }, 0);
    }

    void OnMainForcesAssembled()
    {
        // The whole force goes to moveTo_11 and then moveTo_12; search_1 is searched only if the
        // left village is not yet cleared.
        AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_11"), 6, false, null, delegate (UnitGroup a) 
        {
            AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_12"), 6, false, null, delegate (UnitGroup b) 
            {
                if (!secondObjectiveDone)
                {
                    SearchOnLocation(infantryGroup.units, GetLocation("L_autoTest_search_1"));
                }
            }, 10);
        }, 30);
    }

    void OnSecondMainForceAssembled()
    {
        AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_13"), 6, false, null, delegate (UnitGroup a) 
        {
            // Strikes are called on reaching moveTo_13, 5 seconds apart. The advance to moveTo_14
            // is issued in the same callback, without waiting for either strike.
            CallAirStrike(AircraftType.TacBomber, GetLocation("L_autoTest_airStrike_1"));
            DelayCall(5, delegate 
            {
                CallAirStrike(AircraftType.TacBomber, GetLocation("L_autoTest_airStrike_2"));
            });
            AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_14"), 6, false, null, delegate (UnitGroup b)
            {
                // The search is skipped if the left marker has already been destroyed.
                if (!fourthObjectiveLeftMarkerDone)
                {
                    SearchOnLocation(infantryGroup.units, GetLocation("L_autoTest_search_2"));
                }
            }, 20);
        }, 20);
    }
}
