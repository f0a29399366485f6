/*
 * Runs an automated test of the mission on the server by sorting Player1's reinforcements into
 * control groups and issuing timed, chained move, attack, supply and air strike orders. Twelve
 * control groups are created at start: German, Italian and combined sets, each with infantry,
 * combat vehicle, supply and all-combat groups. Every reinforcement handler fills them through
 * SeparateUnitsToControlGroups before the groups receive orders. Progress is driven by arrival
 * callbacks and DelayCall timers, so later steps read the group fields when they run, not when
 * they were scheduled. Destroyed markers start extra legs and can replace the German groups with
 * empty ones.
 */
using System.Collections.Generic;
using UnityEngine;

// Mission script for "G_Player1_Core"
public class Addon4_AX03_Kasserine_MissionTest : MissionTest
{
    /// <summary>
    /// Splits one unit list into infantry, combat vehicles and support units and appends each share
    /// to whichever groups are given; a null group is skipped. The all-combat group receives
    /// vehicles and infantry but not support units. Calling this twice on one list, as the handlers
    /// do, puts each unit into both a national set and the combined set.
    /// </summary>
    void SeparateUnitsToControlGroups(
            List<ServerUnit> reinforcementUnits,
            TestControlGroup infantryGroup = null,
            TestControlGroup combatVehicleGroup = null,
            TestControlGroup supplyGroup = null,
            TestControlGroup allCombatGroup = null)
    {
        List<ServerUnit> supportUnitsInList = GetSupportFromList(reinforcementUnits, true, false, true); // transportAircraft: true, humanCrew: false, allSupportUnits: true
        List<ServerUnit> combatVehiclesInList = GetCombatVehiclesFromList(reinforcementUnits, true, true, true, true, false, true); // separateTankDestroyers: true, includeAircraft: true, includeTanks: true, includeAA: true, separateArtillery: false, includeBOV: true
        List<ServerUnit> infantryUnitsInList = GetInfantryFromList(reinforcementUnits);

        if (infantryGroup != null)
        {
            infantryGroup.AddUnits(infantryUnitsInList);
        }

        if (combatVehicleGroup != null)
        {
            combatVehicleGroup.AddUnits(combatVehiclesInList);
        }

        if (supplyGroup != null)
        {
            supplyGroup.AddUnits(supportUnitsInList);
        }

        if (allCombatGroup != null)
        {
            allCombatGroup.AddUnits(combatVehiclesInList);
            allCombatGroup.AddUnits(infantryUnitsInList);
        }
    }

    /// <summary>
    /// Per-nationality groups; the player1All* fields below hold every sorted unit regardless of
    /// nationality, and most later orders use them.
    /// </summary>
    TestControlGroup player1GermanInfantry;
    TestControlGroup player1GermanCombatVehicles;
    TestControlGroup player1GermanSupply;
    TestControlGroup player1GermanAll;

    TestControlGroup player1ItalianInfantry;
    TestControlGroup player1ItalianCombatVehicles;
    TestControlGroup player1ItalianSupply;
    TestControlGroup player1ItalianAll;

    TestControlGroup player1AllInfantry;
    TestControlGroup player1AllCombatVehicles;
    TestControlGroup player1AllSupply;
    TestControlGroup player1All;

    /// <summary>
    /// Read at start and passed to AddGrenadeTargetPrototype; nothing in this script assigns them.
    /// </summary>
    public UnitPrototype shermann;
    public UnitPrototype m3lee;

    protected override void OnServerStart()
    {
        // create control groups

        player1GermanInfantry = CreateTestControlGroup();
        // Every group is created empty here and must exist before any reinforcement or marker
        // handler calls AddUnits or reads units on it.
        player1GermanCombatVehicles = CreateTestControlGroup();
        player1GermanSupply = CreateTestControlGroup();
        player1GermanAll = CreateTestControlGroup();

        player1ItalianInfantry = CreateTestControlGroup();
        player1ItalianCombatVehicles = CreateTestControlGroup();
        player1ItalianSupply = CreateTestControlGroup();
        player1ItalianAll = CreateTestControlGroup();

        player1AllInfantry = CreateTestControlGroup();
        player1AllCombatVehicles = CreateTestControlGroup();
        player1AllSupply = CreateTestControlGroup();
        player1All = CreateTestControlGroup();

        AddGrenadeTargetPrototype(new List<UnitPrototype> {shermann, m3lee});
    }

    protected override void OnServerUpdate()
    {
    }

    // Server-only, called when a reinforcement unitGroup is assigned to this player
    internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
    {
        string groupName = reinforcementGroup.name;
        List<ServerUnit> reinforcementUnits = reinforcementGroup.units;
        // Every received group, whatever its name, gets medkit users set up before the name
        // checks.
        AddMedkitUsers(reinforcementUnits);

        if (groupName == "G_player1_Starter_Core")
        {
            // Starter core: crews are unloaded first, and the sort into German and combined groups
            // runs one second later inside the delayed call.
            UnloadCrewFromTransporters(reinforcementUnits, false);
            DelayCall(1f, () =>
            {
                SeparateUnitsToControlGroups(reinforcementUnits, player1GermanInfantry, player1GermanCombatVehicles, player1GermanSupply, player1GermanAll);
                SeparateUnitsToControlGroups(reinforcementUnits, player1AllInfantry, player1AllCombatVehicles, player1AllSupply, player1All);

                // The Germans advance in line to MoveTo_1. On arrival they continue to MoveTo_2
                // with a recon flight over AirStrike_1, and the Italians follow 30 s later.
                AttackMoveToPointWithFormation(player1GermanAll.units, GetLocation("L_AutoTest_MoveTo_1"), (int)UnitFormationType.Line, false, null, (UnitGroup a) =>
                {
                    DelayCall(30.0f, () =>
                    {
                        // player1ItalianAll is read when this timer fires, so only Italian units
                        // sorted by then move; if the Italian core has not arrived, the group is
                        // empty.
                        AttackMoveToPointWithFormation(player1ItalianAll.units, GetLocation("L_AutoTest_MoveTo_2"), (int)UnitFormationType.Line);
                    });

                    AttackMoveToPointWithFormation(player1GermanAll.units, GetLocation("L_AutoTest_MoveTo_2"), (int)UnitFormationType.Line);

                    CallAirStrike(AircraftType.Recon, GetLocation("L_AutoTest_AirStrike_1"));
                }, 30.0f);
            });

        }

        if (groupName == "G_player1_ItalianArmy_Core")
        {
            // This branch only sorts the units and issues no orders itself; Italian units move
            // through orders given to the Italian or combined groups.
            SeparateUnitsToControlGroups(reinforcementUnits, player1ItalianInfantry, player1ItalianCombatVehicles, player1ItalianSupply, player1ItalianAll);
            SeparateUnitsToControlGroups(reinforcementUnits, player1AllInfantry, player1AllCombatVehicles, player1AllSupply, player1All);
        }

        if (groupName == "G_player1_Core")
        {
            SeparateUnitsToControlGroups(reinforcementUnits, player1GermanInfantry, player1GermanCombatVehicles, player1GermanSupply, player1GermanAll);
            SeparateUnitsToControlGroups(reinforcementUnits, player1AllInfantry, player1AllCombatVehicles, player1AllSupply, player1All);

            // Both the combined set and the German set are sent to MoveTo_5, so German units get
            // the order twice.
            AttackMoveToPoint(player1All.units, GetLocation("L_AutoTest_MoveTo_5").position);
            AttackMoveToPoint(player1GermanAll.units, GetLocation("L_AutoTest_MoveTo_5").position);

            // Timeline: supply runs from 60 s to 180 s after arrival, then the whole force goes to
            // MoveTo_6, back to MoveTo_5, then to MoveTo_7. Vehicles go on alone to MoveTo_8,
            // infantry follow 30 s later, and on their arrival everyone heads to MoveTo_9.
            DelayCall(60.0f, () =>
            {
                StartSupplyOperation(player1AllCombatVehicles.units, player1AllSupply.units);
                DelayCall(120.0f, () =>
                {
                    StopAllSupplyOperations();

                    AttackMoveToPoint(player1All.units, GetLocation("L_AutoTest_MoveTo_6").position, false, null, (UnitGroup a) =>
                    {
                        AttackMoveToPoint(player1All.units, GetLocation("L_AutoTest_MoveTo_5").position, false, null, (UnitGroup d) =>
                        {
                            AttackMoveToPoint(player1All.units, GetLocation("L_AutoTest_MoveTo_7").position, false, null, (UnitGroup c) =>
                            {
                                MoveToPoint(player1AllCombatVehicles.units, GetLocation("L_AutoTest_MoveTo_8").position);

                                DelayCall(30.0f, () =>
                                {
                                    AttackMoveToPoint(player1AllInfantry.units, GetLocation("L_AutoTest_MoveTo_8").position, false, null, (UnitGroup b) =>
                                    {
                                        AttackMoveToPoint(player1All.units, GetLocation("L_AutoTest_MoveTo_9").position);
                                    }, 30.0f);
                                });
                            }, 30.0f);
                        }, 0f);
                    }, 30.0f);
                });
            });
        }

        if (groupName == "G_player1_Core_Later")
        {
            // Later core units join only the combined groups, so orders to the German set do not
            // reach them.
            SeparateUnitsToControlGroups(reinforcementUnits, player1AllInfantry, player1AllCombatVehicles, player1AllSupply, player1All);
        }

        if (groupName == "G_player1_Reinforcement_2_Core")
        {
            // These units travel as the raw group list to MoveTo_5 and then MoveTo_11, and are
            // sorted only after the second arrival, so earlier orders to the combined groups leave
            // them out.
            MoveToPointWithFormation(reinforcementUnits, GetLocation("L_AutoTest_MoveTo_5"), (int)UnitFormationType.Line, false, null, (UnitGroup a) =>
            {
                MoveToPointWithFormation(reinforcementUnits, GetLocation("L_AutoTest_MoveTo_11"), (int)UnitFormationType.Line, false, null, (UnitGroup b) =>
                {
                    SeparateUnitsToControlGroups(reinforcementUnits, player1AllInfantry, player1AllCombatVehicles, player1AllSupply, player1All);
                    // Note! Grenadiers must be specified or the engineer initially equipped with grenades will be chosen
                    AddGrenadiers(player1AllInfantry.units);
                    
                    // Grenadiers are set across the whole combined infantry group, not only the
                    // new units, before the final infantry and vehicle phase starts.
                    OnReinforcementArrived();
                });
            });
        }
    }

    /// <summary>
    /// Five strikes, each nested delay adding 5 s: tactical bombers on AirStrike_3 at 0 s and
    /// AirStrike_4 at 5 s, then recon on AirStrike_5, 6 and 7 at 10, 15 and 20 s.
    /// </summary>
    void CallAirStrikes()
    {
        CallAirStrike(AircraftType.TacBomber, GetLocation("L_AutoTest_AirStrike_3"));
        DelayCall(5.0f, () =>
        {
            CallAirStrike(AircraftType.TacBomber, GetLocation("L_AutoTest_AirStrike_4"));
            DelayCall(5.0f, () =>
            {
                CallAirStrike(AircraftType.Recon, GetLocation("L_AutoTest_AirStrike_5"));
                DelayCall(5.0f, () =>
                {
                    CallAirStrike(AircraftType.Recon, GetLocation("L_AutoTest_AirStrike_6"));
                    DelayCall(5.0f, () =>
                    {
                        CallAirStrike(AircraftType.Recon, GetLocation("L_AutoTest_AirStrike_7"));
                    });
                });
            });
        });
    }

    void OnReinforcementArrived()
    {
        // No stop call follows this supply run on this path; 120 s later the vehicles are moved to
        // MoveTo_18 while the infantry advance on their own.
        StartSupplyOperation(player1AllCombatVehicles.units, player1AllSupply.units);
        DelayCall(120.0f, () =>
        {
            MoveToPointWithFormation(player1AllCombatVehicles.units, GetLocation("L_AutoTest_MoveTo_18"), (int)UnitFormationType.Line);
        });

        // Infantry chain: MoveTo_12, MoveTo_13, MoveTo_14, then an attack on the named explosive
        // barrel, then MoveTo_15 after 10 s. That arrival calls the air strikes and sends both
        // infantry and vehicles to MoveTo_16.
        AttackMoveToPointWithFormation(player1AllInfantry.units, GetLocation("L_AutoTest_MoveTo_12"), (int)UnitFormationType.Line, false, null, (UnitGroup a) =>
        {
            AttackMoveToPointWithFormation(player1AllInfantry.units, GetLocation("L_AutoTest_MoveTo_13"), (int)UnitFormationType.Line, false, null, (UnitGroup e) =>
            {
                AttackMoveToPointWithFormation(player1AllInfantry.units, GetLocation("L_AutoTest_MoveTo_14"), (int)UnitFormationType.Line, false, null, (UnitGroup c) =>
                {
                    AddTestCommand(player1AllInfantry.units, new UnitCommand(UnitCommandType.AttackUnit) {targetUnit = GetUnitByName("ExplosiveBarrel1_autotest_1")});

                    DelayCall(10.0f, () =>
                    {
                        AttackMoveToPointWithFormation(player1AllInfantry.units, GetLocation("L_AutoTest_MoveTo_15"), (int)UnitFormationType.Line, false, null, (UnitGroup d) =>
                        {
                            CallAirStrikes();
                            AttackMoveToPointWithFormation(player1AllInfantry.units, GetLocation("L_AutoTest_MoveTo_16"), (int)UnitFormationType.Line);

                            // Only the vehicle group's arrival at MoveTo_16 moves the script on to
                            // OnTanksArrived.
                            AttackMoveToPointWithFormation(player1AllCombatVehicles.units, GetLocation("L_AutoTest_MoveTo_16"), (int)UnitFormationType.Line, false, null, (UnitGroup b) => 
                            {
                                OnTanksArrived();
                            });
                        });
                    });
                });
            }, 30.0f);
        }, 20.0f);
    }

    /// <summary>
    /// Vehicles push to MoveTo_17 and on arrival fall back to MoveTo_15; this is the last order of
    /// the reinforcement chain.
    /// </summary>
    void OnTanksArrived()
    {
        AttackMoveToPointWithFormation(player1AllCombatVehicles.units, GetLocation("L_AutoTest_MoveTo_17"), (int)UnitFormationType.Line, false, null, (UnitGroup a) =>
        {
            AttackMoveToPointWithFormation(player1AllCombatVehicles.units, GetLocation("L_AutoTest_MoveTo_15"), (int)UnitFormationType.Line);
        }, 60.0f);
    }

    internal override void OnMarkerDestroyed(Marker marker)
    {
        // Unity's Vector3 equality allows only a tiny tolerance, so this branch fires only for a
        // marker placed at the pass centre itself.
        if (marker.position == GetLocation("L_Obj1_MaizilaPass_Center").position)
        {
            // The German groups are replaced with new empty ones, and their units remain only in
            // the combined set. Pending callbacks that read these fields afterwards, such as the
            // starter core's, see the empty groups.
            player1GermanInfantry = CreateTestControlGroup();
            player1GermanCombatVehicles = CreateTestControlGroup();
            player1GermanSupply = CreateTestControlGroup();
            player1GermanAll = CreateTestControlGroup();

            // The combined force moves in line to MoveTo_3, then attack-moves to MoveTo_4 with a
            // recon flight over AirStrike_2.
            MoveToPointWithFormation(player1All.units, GetLocation("L_AutoTest_MoveTo_3"), (int)UnitFormationType.Line, false, null, (UnitGroup a) =>
            {
                AttackMoveToPoint(player1All.units, GetLocation("L_AutoTest_MoveTo_4").position);

                CallAirStrike(AircraftType.Recon, GetLocation("L_AutoTest_AirStrike_2"));
            }, 30.0f);
        }
        else if (GetLocation("L_obj2_North_Trigger").IsInLocation(marker.position))
        {
            // For a marker anywhere inside the north trigger area, infantry search first. Twenty
            // seconds later they shoot visible mines and a supply run starts. After another 100 s,
            // 120 s in all, supply stops and everyone moves to MoveTo_10.
            SearchOnLocation(player1AllInfantry.units, GetLocation("L_AutoTest_SearchLoc_1"));

            DelayCall(20.0f, () =>
            {
                AttackVisibleMinesInRange(player1AllInfantry.units);

                StartSupplyOperation(player1AllCombatVehicles.units, player1AllSupply.units, true, true, 0.7f, 0.9f, 0.7f, 0.9f, null);
                DelayCall(100.0f, () =>
                {
                    StopAllSupplyOperations();

                    AttackMoveToPoint(player1All.units, GetLocation("L_AutoTest_MoveTo_10").position);
                });
            });
        }
    }
}
