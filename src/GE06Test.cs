/*
 * Runs a mission automatically by reacting to base-class callbacks: reinforcements arriving,
 * objectives being created, air support arriving, chatter ending and markers being destroyed. The
 * core reinforcement is sorted into the player1 control groups, and most later steps move,
 * fortify, resupply or attack with those groups. Movement orders chain their follow-up orders
 * through groupCompletionDelegate callbacks. objState is set each time an objective is created,
 * and the marker and air-support handlers act only in the state they check. A few flags and a
 * counter record steps that have already happened, so delayed callbacks and timeouts can skip or
 * repeat-proof them.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;


public class GE06Test : MissionTest
{
    /// <summary>
    /// Filled from the "G_player1_Core" reinforcement; player1All also receives SP artillery and
    /// infantry, which is why later steps filter artillery or tanks back out of it.
    /// </summary>
    TestControlGroup player1CombatVehicles;
    TestControlGroup player1Tanks;
    TestControlGroup player1Infantry;
    TestControlGroup player1SPArtillery;
    TestControlGroup player1All;
    TestControlGroup player1Supply;

    /// <summary>
    /// Tanks plus up to 11 infantry, picked when objective 4 is created; objective 5 sends the same
    /// team back to moveTo_9.
    /// </summary>
    TestControlGroup obj4StrikeTeam;
    /// <summary>
    /// Filled only from "G_player1_3rd_pzg_div", through the allCombatGroup slot, so it holds
    /// artillery, combat vehicles and infantry from that group.
    /// </summary>
    TestControlGroup obj6RescueTeam;


    /// <summary>
    /// Set by OnMarkerDestroyed; the completion callbacks read the two marker flags to skip a
    /// search that is no longer needed.
    /// </summary>
    bool obj1FirstMarkerDestroyed = false;
    bool obj1SecondMarkerDestroyed = false;
    /// <summary>
    /// Makes the objective-7 strike sequence in OnAirSupportRecievedForPlayer run for the first
    /// recon arrival only.
    /// </summary>
    bool obj7FisrtAirStrikeCalled = false;
    /// <summary>
    /// Lets the 180 s timeout skip Obj2SupplyComplete when the supply operation already finished.
    /// </summary>
    bool obj2SupplyOperationCompleted = false;
    /// <summary>
    /// Counts finished objective-1 formation moves; the next step starts when it reaches 2.
    /// </summary>
    int obj1GroupsArrivedToPosition = 0;

    /// <summary>
    /// Only Objective1 and Objective7_first are read by handlers; the other values are assigned but
    /// gate nothing here.
    /// </summary>
    enum ObjectiveState
    {
        Start,
        Objective1,
        Objective2,
        Objective3,
        Objective4,
        Objective5,
        Objective6,
        Objective7_first,
        Objective7_second
    }
    ObjectiveState objState = ObjectiveState.Start;

    /// <summary>
    /// Each non-null group receives its subset of the given units, and a null group is skipped.
    /// Infantry are also registered as medkit users. allCombatGroup gets artillery, infantry and
    /// combat vehicles, filtered with the fourth flag set to true, unlike combatVehicleGroup.
    /// </summary>
    void SeparateUnitsToControlGroups(List<ServerUnit> unitsToSeparateIntoGroups, TestControlGroup infantryGroup = null, 
        TestControlGroup combatVehicleGroup = null, TestControlGroup tankGroup = null, TestControlGroup spArtilleryGroup = null, 
        TestControlGroup supplyGroup = null, TestControlGroup allCombatGroup = null)
    {
        if (infantryGroup != null)
        {
            infantryGroup.AddUnits(GetInfantryFromList(unitsToSeparateIntoGroups));
            AddMedkitUsers(GetInfantryFromList(unitsToSeparateIntoGroups));
        }

        if (combatVehicleGroup != null)
        {
            combatVehicleGroup.AddUnits(GetCombatVehiclesFromList(unitsToSeparateIntoGroups, true, true, true, false, false, false));
        }

        if (tankGroup != null)
        {
            tankGroup.AddUnits(GetTanksFromList(unitsToSeparateIntoGroups));
        }

        if (spArtilleryGroup != null)
        {
            spArtilleryGroup.AddUnits(GetSPArtilleryFromList(unitsToSeparateIntoGroups));
        }

        if (supplyGroup != null)
        {
            supplyGroup.AddUnits(GetSupportFromList(unitsToSeparateIntoGroups, true, false, false));
        }

        if (allCombatGroup != null)
        {
            allCombatGroup.AddUnits(GetSPArtilleryFromList(unitsToSeparateIntoGroups));
            allCombatGroup.AddUnits(GetCombatVehiclesFromList(unitsToSeparateIntoGroups, true, true, true, true, false, false));
            allCombatGroup.AddUnits(GetInfantryFromList(unitsToSeparateIntoGroups));
        }
    }

    /// <summary>
    /// The groups must exist before any callback adds units to them, because the fields stay null
    /// until this runs.
    /// </summary>
    protected override void OnServerStart()
    {
        player1CombatVehicles = CreateTestControlGroup();
        player1Tanks = CreateTestControlGroup();
        player1Infantry = CreateTestControlGroup();
        player1SPArtillery = CreateTestControlGroup();
        player1All = CreateTestControlGroup();
        player1Supply = CreateTestControlGroup();

        obj4StrikeTeam = CreateTestControlGroup();
        obj6RescueTeam = CreateTestControlGroup();
    }

    internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
    {
        // Unloads passengers now, unloads crews on the next frame and opens hatches. Sorting and
        // moving wait 1 s so that these commands are issued first.
        if (reinforcementGroup.name == "G_player1_Core")
        {
            UnloadPassengers(reinforcementGroup.units);
            DelayCallNextFrame(() =>
            {
                UnloadCrewFromTransporters(reinforcementGroup.units);
            });
            OpenHatches(reinforcementGroup.units);
            DelayCall(1f, () =>
            {
                SeparateUnitsToControlGroups(reinforcementGroup.units, player1Infantry, player1CombatVehicles, player1Tanks, player1SPArtillery, player1Supply, player1All);
                // Forms up at moveTo_1 (done within 15). Supply units then follow to that point
                // while the combat units attack-move to moveTo_2 (done within 30). If the first
                // marker still stands, infantry search L_obj1a; its destruction hands control to
                // OnMarkerDestroyed.
                MoveToPointWithFormation(player1All.units, GetLocation("L_autoTest_moveTo_1"), 6, groupCompletionDelegate: delegate
                {
                    MoveToPoint(player1Supply.units, GetLocation("L_autoTest_moveTo_1").position);
                    AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_2").position, groupCompletionDelegate: delegate
                    {
                        if (!obj1FirstMarkerDestroyed)
                        {
                            SearchOnLocation(player1Infantry.units, GetLocation("L_obj1a"));
                        }
                    }, completeDistance: 30);
                }, completeDistance: 15);
            });
        }
        else if (reinforcementGroup.name == "G_player1_3rd_pzg_div")
        {
            UnloadPassengers(reinforcementGroup.units);
            DelayCallNextFrame(() =>
            {
                UnloadCrewFromTransporters(reinforcementGroup.units);
            });
            OpenHatches(reinforcementGroup.units);
            DelayCall(1f, () =>
            {
                // Only the allCombatGroup slot is filled, so none of the player1 groups gain units
                // from this reinforcement.
                SeparateUnitsToControlGroups(reinforcementGroup.units, null, null, null, null, null, obj6RescueTeam);
                AttackMoveToPoint(obj6RescueTeam.units, GetLocation("L_autoTest_moveTo_12").position);
            });
        }
    }

    /// <summary>
    /// Reached either as the supply operation's completion callback or from the 180 s timeout. The
    /// flag is set first, so the timeout path does not run it again.
    /// </summary>
    void Obj2SupplyComplete()
    {
        obj2SupplyOperationCompleted = true;
        StopAllSupplyOperations();
        // Artillery is split off and sent to moveTo_16 on its own, while the rest form up at
        // moveTo_9.
        List<ServerUnit> noArtillery = new List<ServerUnit>(player1All.units.Where(u => !player1SPArtillery.units.Contains(u)));
        MoveToPoint(player1SPArtillery.units, GetLocation("L_autoTest_moveTo_16").position);
        MoveToPointWithFormation(noArtillery, GetLocation("L_autoTest_moveTo_9"), 10, groupCompletionDelegate: delegate
        {
            // Tanks dig in at moveTo_9; objective 4 clears this before they move again.
            FortifyUnits(player1Tanks.units);
            foreach (var unit in player1Infantry.units)
            {
                // Only the first living, non-neutral infantry unit is sent to moveTo_10; the break
                // stops after that one.
                if (unit.IsAlive() && !unit.IsNeutral())
                {
                    MoveToPoint(unit, GetLocation("L_autoTest_moveTo_10").position);
                    break;
                }
            }
        }, completeDistance: 60);
    }

    internal override void OnObjectiveCreated(Objective obj)
    {
        // Objectives are matched by the string form of the logic's runtime type, which is the full
        // type name, so a namespaced class would not match these literals.
        string className = obj.objectiveLogic.GetType().ToString();
        if (className == "GE06_Obj1")
        {
            objState = ObjectiveState.Objective1;
        }
        else if (className == "GE06_Obj2")
        {
            objState = ObjectiveState.Objective2;
            // Two formation legs, moveTo_7 then moveTo_8, each complete within 30. After them,
            // combat vehicles and SP artillery are resupplied by the supply group.
            MoveToPointWithFormation(player1All.units, GetLocation("L_autoTest_moveTo_7"), 7, groupCompletionDelegate: delegate
            {
                MoveToPointWithFormation(player1All.units, GetLocation("L_autoTest_moveTo_8"), 6, groupCompletionDelegate: delegate
                {
                    List<ServerUnit> combatVehicleGroup = new List<ServerUnit>(player1CombatVehicles.units);
                    combatVehicleGroup.AddRange(player1SPArtillery.units);
                    StartSupplyOperation(combatVehicleGroup, player1Supply.units, true, true, 0.9f, 0.95f, 0.9f, 0.95f, Obj2SupplyComplete);
                    // Caps the supply phase at 180 s if the operation never reports completion.
                    DelayCall(180, () =>
                    {
                        if (!obj2SupplyOperationCompleted)
                            Obj2SupplyComplete();
                    });
                }, completeDistance: 30);
            }, completeDistance: 30);
        }
        else if (className == "GE06_Obj3")
        {
            objState = ObjectiveState.Objective3;
            // Calls recon 20 s later, only while player 0 still has recon aircraft in reserve.
            DelayCall(20, () =>
            {
                if (MonoBehaviourSingleton<GameLogic>.instance.players[0].aircraftReserve[(int)AircraftType.Recon] > 0)
                {
                    CallAirStrike(AircraftType.Recon, GetLocation("L_autoTest_airStrikeRecon_1"));
                    Debug.Log("Recon called on location: L_autoTest_airStrikeRecon_1");
                }
            });
        }
        else if (className == "GE06_Obj4")
        {
            objState = ObjectiveState.Objective4;
            // Removes the fortification set after objective 2 so the tanks can join the strike.
            ClearFortify(player1Tanks.units);
            obj4StrikeTeam.AddUnits(player1Tanks.units);
            int c = 0;
            foreach (var unit in player1Infantry.units)
            {
                if (unit.IsAlive() && !unit.IsNeutral() && !unit.isDead && !unit.isDestroyed)
                {
                    obj4StrikeTeam.AddUnits(unit);
                    c++;
                    // The break happens once c exceeds 10, i.e. after the 11th qualifying unit.
                    // For example, with 15 healthy infantry only the first 11 in list order join.
                    if (c > 10)
                    {
                        break;
                    }
                }
            }
            // The tactical bomber is called and the strike team advances together, 10 s after
            // creation.
            DelayCall(10f, () =>
            {
                CallAirStrike(AircraftType.TacBomber, GetLocation("L_autoTest_airStrikeTacBomber_3"));
                AttackMoveToPoint(obj4StrikeTeam.units, GetLocation("L_autoTest_moveTo_11").position);
            });
        }
        else if (className == "GE06_Obj5")
        {
            objState = ObjectiveState.Objective5;
            // The strike team returns to moveTo_9 first. Then combat vehicles and infantry form up
            // there (within 60), tanks fortify again, and a resupply starts with no completion
            // callback.
            MoveToPoint(obj4StrikeTeam.units, GetLocation("L_autoTest_moveTo_9").position, groupCompletionDelegate: delegate
            {
                List<ServerUnit> combatVehicleGroup = new List<ServerUnit>(player1CombatVehicles.units);
                combatVehicleGroup.AddRange(player1Infantry.units);
                MoveToPointWithFormation(combatVehicleGroup, GetLocation("L_autoTest_moveTo_9"), 10, groupCompletionDelegate: delegate
                {
                    FortifyUnits(player1Tanks.units);
                    List<ServerUnit> supplyGroup = new List<ServerUnit>(player1CombatVehicles.units);
                    supplyGroup.AddRange(player1SPArtillery.units);
                    StartSupplyOperation(supplyGroup, player1Supply.units, true, true, 0.8f, 0.95f, 0.8f, 0.95f);
                }, completeDistance: 60);
            });
            // Artillery and supply units move right away, without waiting for the strike team.
            MoveToPoint(player1SPArtillery.units, GetLocation("L_autoTest_moveTo_9").position);
            MoveToPoint(player1Supply.units, GetLocation("L_autoTest_moveTo_13").position);
        }
        else if (className == "GE06_Obj6")
        {
            objState = ObjectiveState.Objective6;
        }
        else if (className == "GE06_Obj7")
        {
            objState = ObjectiveState.Objective7_first;
            MoveToPointWithFormation(obj6RescueTeam.units, GetLocation("L_autoTest_moveTo_15"), 3, groupCompletionDelegate: delegate
            {
                FortifyUnits(GetTanksFromList(obj6RescueTeam.units));
            }, completeDistance: 60);
        }
    }

    /// <summary>
    /// Acts only during Objective7_first, only for recon, and only the first time. Strikes land 20,
    /// 25 and 30 s after that arrival, because the inner delays nest inside the outer 20 s one.
    /// </summary>
    internal override void OnAirSupportRecievedForPlayer(AircraftType type, int reserve, int supply)
    {
        if (objState == ObjectiveState.Objective7_first && type == AircraftType.Recon && !obj7FisrtAirStrikeCalled)
        {
            obj7FisrtAirStrikeCalled = true;
            DelayCall(20f, () =>
            {
                CallAirStrike(AircraftType.TacBomber, GetLocation("L_autoTest_airStrikeTacBomber_1"));
                DelayCall(5f, () =>
                {
                    CallAirStrike(AircraftType.TacBomber, GetLocation("L_autoTest_airStrikeTacBomber_2"));
                });
                DelayCall(10f, () =>
                {
                    CallAirStrike(AircraftType.Recon, GetLocation("L_autoTest_airStrikeRecon_1"));
                });
            });
        }
    }

    internal override void OnChatterEnded()
    {
        string currentChatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
        if (currentChatterCode == "ge06_cmdr07")
        {
            // Leaving Objective7_first stops OnAirSupportRecievedForPlayer from scheduling its
            // sequence. Five strikes follow at 45, 50, 55, 60 and 65 s after the chatter ends.
            objState = ObjectiveState.Objective7_second;
            DelayCall(45f, () =>
            {
                CallAirStrike(AircraftType.TacBomber, GetLocation("L_autoTest_airStrikeTacBomber_1"));
                DelayCall(5f, () =>
                {
                    CallAirStrike(AircraftType.TacBomber, GetLocation("L_autoTest_airStrikeTacBomber_2"));
                });
                DelayCall(10f, () =>
                {
                    CallAirStrike(AircraftType.Recon, GetLocation("L_autoTest_airStrikeRecon_1"));
                });
                DelayCall(15f, () =>
                {
                    CallAirStrike(AircraftType.HeavyBomber, GetLocation("L_autoTest_airStrikeHeavyBomber_1"));
                    Debug.Log("Bomber called!");
                });
                DelayCall(20f, () =>
                {
                    CallAirStrike(AircraftType.Recon, GetLocation("L_autoTest_airStrikeRecon_2"));
                });
            });
        }
    }

    /// <summary>
    /// Called by both formation moves started in OnMarkerDestroyed. The follow-up runs only on the
    /// call that makes the count exactly 2, so later calls do nothing.
    /// </summary>
    void OnObj1AttackingFormationCreated()
    {
        obj1GroupsArrivedToPosition ++;
        if (obj1GroupsArrivedToPosition == 2)
        {
            // Non-tank units attack toward moveTo_4 and search L_obj1b if its marker still stands,
            // while tanks go to moveTo_5.
            List<ServerUnit> noTanks = new List<ServerUnit>(player1All.units.Where(u => !player1Tanks.units.Contains(u)));
            AttackMoveToPoint(noTanks, GetLocation("L_autoTest_moveTo_4").position, groupCompletionDelegate: delegate
            {
                if (!obj1SecondMarkerDestroyed)
                {
                    SearchOnLocation(player1Infantry.units, GetLocation("L_obj1b"));
                }
            }, completeDistance: 30);
            MoveToPoint(player1Tanks.units, GetLocation("L_autoTest_moveTo_5").position);
        }
    }

    internal override void OnMarkerDestroyed(Marker marker)
    {
        // Handles markers only during objective 1.
        if(objState == ObjectiveState.Objective1)
        {
            if (GetLocation("L_obj1a").IsInLocation(marker.position))
            {
                // The force splits here: non-tank units form up at moveTo_3 and tanks at moveTo_6.
                // Both completions feed OnObj1AttackingFormationCreated.
                obj1FirstMarkerDestroyed = true;
                List<ServerUnit> noTanks = new List<ServerUnit>(player1All.units.Where(u => !player1Tanks.units.Contains(u)));
                AttackMoveToPointWithFormation(noTanks, GetLocation("L_autoTest_moveTo_3"), 5, groupCompletionDelegate: delegate 
                { 
                    OnObj1AttackingFormationCreated();
                }, completeDistance: 30);
                AttackMoveToPointWithFormation(player1Tanks.units, GetLocation("L_autoTest_moveTo_6"), 4, groupCompletionDelegate: delegate 
                {
                    OnObj1AttackingFormationCreated();
                }, completeDistance: 30);
            }
            else if (GetLocation("L_obj1b").IsInLocation(marker.position))
            {
                // Only sets the flag, which suppresses the infantry search queued after the
                // moveTo_4 advance.
                obj1SecondMarkerDestroyed = true;
            }
        }
    }
}
