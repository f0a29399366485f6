/*
 * Runs an automated play-through of the GE02 mission for player 1 by reacting to objective,
 * reinforcement and marker callbacks. Units are sorted into control groups and sent through named
 * locations. Each objective gets an attack-move, an infantry search on arrival, and grenade
 * targets. A SkullRed marker appearing triggers a timed retreat, and a Move marker triggers a
 * pull-back. The shared objState and completion flags decide which location each delayed callback
 * uses and whether it still acts, so timers scheduled in one phase become no-ops once the test has
 * moved on.
 */
using System.Collections.Generic;
using System;
using Math = UnityEngine.Mathf;

using LineType = Location.LineType;

/// <summary>
/// Each callback override runs on the server side of the mission test and only issues orders or
/// schedules delayed ones, so most behaviour happens later inside DelayCall and arrival callbacks.
/// </summary>
public class Addon1_GE02Test : MissionTest {

    /// <summary>
    /// objState holds Start, the enum's zero value, until an objective is created; in Start no
    /// switch case matches, so attack and retreat calls do nothing.
    /// </summary>
    private enum ObjectiveState {
        Start,
        Objective1,
        Objective2,
        Objective3_first,
        Objective3_second,
    }

    // PLAYER 1 CONTROL GROUPS
    MissionTest.TestControlGroup player1AllInfantry;
    MissionTest.TestControlGroup player1AllCombatVehicles;
    MissionTest.TestControlGroup player1AllSupply;
    MissionTest.TestControlGroup player1All;

    /// <summary>
    /// These public prototypes form the grenade target list passed in every case of
    /// StartAttackingOnActualDefensePoint.
    /// </summary>
    public UnitPrototype charBis;
    public UnitPrototype matildaii;
    public UnitPrototype matildai;
    public UnitPrototype frenchCannon;
    public UnitPrototype twopounder;

    /// <summary>
    /// Each of these two flags is set when a marker is handled and cleared on the next frame, so
    /// several markers of the same type created in one frame cause only one reaction.
    /// </summary>
    bool enemyArtilleryJustFired;
    bool alliedArtilleryFiring;

    /// <summary>
    /// Delayed callbacks read these flags when they fire, not when they were scheduled, so a
    /// finished objective stops pending searches and re-attacks.
    /// </summary>
    bool obj1Completed;
    bool obj2Completed;
    bool obj3FirstMarkerDestroyed;
    bool obj3SecondMarkerDestroyed;

    /// <summary>
    /// True for 30 seconds after a retreat starts; arrival callbacks of earlier attack-moves check
    /// it so infantry does not start searching while pulling back.
    /// </summary>
    bool unitsAreRetreating;

    ObjectiveState objState;

    /// <summary>
    /// The groups start empty and are filled by SeparateUnitsToControlGroups; they must exist
    /// before any objective or reinforcement callback reads their units.
    /// </summary>
    protected override void OnServerStart() {

        player1AllInfantry = CreateTestControlGroup();
        player1AllCombatVehicles = CreateTestControlGroup();
        player1AllSupply = CreateTestControlGroup();
        player1All = CreateTestControlGroup();
    }

    /// <summary>
    /// Null group arguments are skipped. allCombatGroup receives the same combat vehicles and
    /// infantry as the first two groups but no supply units, so one unit can sit in two groups at
    /// once.
    /// </summary>
    void SeparateUnitsToControlGroups(List<ServerUnit> reinforcementUnits,
        MissionTest.TestControlGroup infantryGroup = null,
        MissionTest.TestControlGroup combatVehicleGroup = null,
        MissionTest.TestControlGroup supplyGroup = null,
        MissionTest.TestControlGroup allCombatGroup = null) {

        if (infantryGroup != null) {
            infantryGroup.AddUnits(GetInfantryFromList(reinforcementUnits));
        }
        if (combatVehicleGroup != null) {
            combatVehicleGroup.AddUnits(GetCombatVehiclesFromList(reinforcementUnits, true, true, true, true, false, false));
        }
        if (supplyGroup != null) {
            supplyGroup.AddUnits(GetSupportFromList(reinforcementUnits,
                true,
                false,
                false));
        }

        if (allCombatGroup != null) {
            allCombatGroup.AddUnits(GetCombatVehiclesFromList(reinforcementUnits, true, true, true,
                true, false, false));

            allCombatGroup.AddUnits(GetInfantryFromList(reinforcementUnits));
        }
    }

    /// <summary>
    /// Supply is stopped first, then all combat units attack-move to the point for the current
    /// objState, and infantry start a search only when they arrive.
    /// </summary>
    void StartAttackingOnActualDefensePoint() {
        // Stopping supply won't mess searchers background checks, because supply testControlGroup units are always outside of grenade locations
        StopAllSupplyOperations();

        switch (objState) {
            case ObjectiveState.Objective1:
                // The arrival callback runs later, so it rechecks completion and retreat state at
                // that moment; if either changed in transit, no search is started.
                AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_2").position, false, null, (_) => {
                    // Disable infantry search if our units move into a counter-attack direction
                    if (!obj1Completed && !unitsAreRetreating) {
                        SearchOnLocation(player1AllInfantry.units, GetLocation("L_autoTest_searchLoc_1"));
                    }
                }, 20f);

                // Grenadiers are assigned from the infantry group and the five prototypes are
                // registered as targets after the move order is issued; a retreat cancels this
                // with StopGrenadeTargetSearch.
                AddGrenadiers(player1AllInfantry.units);
                AddGrenadeTargetPrototype(new List<UnitPrototype>() { charBis, matildai, matildaii, frenchCannon, twopounder});
                break;

            case ObjectiveState.Objective2:
                AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_3").position, false, null, (_) => {

                    if (!obj2Completed && !unitsAreRetreating) {
                        SearchOnLocation(player1AllInfantry.units, GetLocation("L_autoTest_searchLoc_2"));
                    }
                }, 20f);

                AddGrenadiers(player1AllInfantry.units);
                AddGrenadeTargetPrototype(new List<UnitPrototype>() { charBis, matildai, matildaii, frenchCannon, twopounder });
                break;

            case ObjectiveState.Objective3_first:
                AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_7").position, false, null, (_) => {

                    if (!obj3FirstMarkerDestroyed && !unitsAreRetreating) {
                        SearchOnLocation(player1AllInfantry.units, GetLocation("L_autoTest_searchLoc_3"));
                    }
                }, 20f);

                AddGrenadiers(player1AllInfantry.units);
                AddGrenadeTargetPrototype(new List<UnitPrototype>() { charBis, matildai, matildaii, frenchCannon, twopounder });
                break;
            case ObjectiveState.Objective3_second:
                // The second objective 3 point is attacked from L_autoTest_moveTo_6, while the
                // first point's attack location becomes the retreat spot in
                // FallBackFromEnemyArtillery.
                AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_6").position, false, null, (_) => {

                    if (!obj3SecondMarkerDestroyed && !unitsAreRetreating) {
                        SearchOnLocation(player1AllInfantry.units, GetLocation("L_autoTest_searchLoc_4"));
                    }
                }, 20f);

                AddGrenadiers(player1AllInfantry.units);
                AddGrenadeTargetPrototype(new List<UnitPrototype>() { charBis, matildai, matildaii, frenchCannon, twopounder });
                break;
        }
    }

    /// <summary>
    /// Sets the retreat flag, cancels grenade targeting, and moves everyone back to a rally point
    /// that depends on objState. After 30 seconds it re-attacks only if the phase has not changed
    /// in the meantime. For example, a retreat during Objective1 followed by OBJ2 creation within
    /// 30 seconds skips that re-attack.
    /// </summary>
    void FallBackFromEnemyArtillery() {
        unitsAreRetreating = true;

        // Always back up units and set a timer. On timeout attack (if still in mission objective). 

        switch (objState) {
            case ObjectiveState.Objective1:
                StopGrenadeTargetSearch();
                MoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_1").position);
                DelayCall(30f, delegate () {
                    if (objState == ObjectiveState.Objective1 && !obj1Completed) {
                        StartAttackingOnActualDefensePoint();
                    }
                });
                break;
            case ObjectiveState.Objective2:
                StopGrenadeTargetSearch();
                MoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_1").position);
                DelayCall(30f, delegate () {
                    if (objState == ObjectiveState.Objective2 && !obj2Completed) {
                        StartAttackingOnActualDefensePoint();
                    }
                });
                break;
            case ObjectiveState.Objective3_first:
                StopGrenadeTargetSearch();
                MoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_3").position);
                DelayCall(30f, delegate () {
                    if (objState == ObjectiveState.Objective3_first && !obj3FirstMarkerDestroyed) {
                        StartAttackingOnActualDefensePoint();
                    }
                });
                break;
            // This case checks only the phase, with no completion flag, so the re-attack happens
            // whenever objState is still Objective3_second after 30 seconds.
            case ObjectiveState.Objective3_second:
                StopGrenadeTargetSearch();
                MoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_7").position);
                DelayCall(30f, delegate () {
                    if (objState == ObjectiveState.Objective3_second) {
                        StartAttackingOnActualDefensePoint();
                    }
                });
                break;
        }

        // Just creates a trigger to reset bool
        DelayCall(30f, delegate () {
            unitsAreRetreating = false;
        });
    }

    /// <summary>
    /// Only Objective1 and Objective2 have a pull-back location; in any other state the call does
    /// nothing. It is used both when a Move marker appears and when those objectives' markers are
    /// destroyed.
    /// </summary>
    void FallBackFromAlliedArtillery() {
        switch (objState) {
            case ObjectiveState.Objective1:
                StopGrenadeTargetSearch();
                MoveToPointWithFormation(player1All.units, GetLocation("L_obj1_moveBack_2"));
                break;
            case ObjectiveState.Objective2:
                StopGrenadeTargetSearch();
                MoveToPointWithFormation(player1All.units, GetLocation("L_obj2_moveBack_3"));
                break;
        }
    }

    internal override void OnObjectiveCreated(Objective obj) {

        // Matching is by the runtime type name of the objective logic, so a renamed logic class
        // would no longer match and objState would stay unchanged.
        var logic = obj.objectiveLogic.GetType().ToString();
        if (logic == "Addon1_GE02_OBJ1") {
            objState = ObjectiveState.Objective1;

            // Unload and open hatches at mission start
            UnloadPassengers(GetUnitGroup("G_player1_Core").units, false);
            OpenHatches(GetUnitGroup("G_player1_Core").units);

            // Units are sorted into groups after a one-second delay, and the formation move's
            // arrival callback starts the first attack.
            DelayCall(1f, delegate () {
                SeparateUnitsToControlGroups(GetUnitGroup("G_player1_Core").units, player1AllInfantry, player1AllCombatVehicles, player1AllSupply, player1All);
                MoveToPointWithFormation(player1All.units, GetLocation("L_autoTest_moveTo_1"), 6, false, null, delegate (UnitGroup ug) {
                    StartAttackingOnActualDefensePoint();
                }, 30f);
            });
        }
        else if (logic == "Addon1_GE02_OBJ2") {
            objState = ObjectiveState.Objective2;
        }
        else if (logic == "Addon1_GE02_OBJ3") {
            objState = ObjectiveState.Objective3_first;
        }
    }

    /// <summary>
    /// Matched by group name: each reinforcement wave is unloaded, staged behind the front, added
    /// to the control groups, resupplied, and sent into the attack after 90 seconds.
    /// </summary>
    internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup) {

        if (reinforcementGroup.name == "G_player1_Reinforcement_1") {
            // Unload and open hatches at mission start
            UnloadPassengers(reinforcementGroup.units, false);
            OpenHatches(reinforcementGroup.units);

            // Wait for combat vehicle to start off map
            DelayCall(1f, delegate () {
                // Only combat vehicles and infantry are staged here; supply units are moved
                // separately once the groups are rebuilt.
                List<ServerUnit> combat = new List<ServerUnit>(GetCombatVehiclesFromList(reinforcementGroup.units, true, true, true, true, false, false));
                combat.AddRange(GetInfantryFromList(reinforcementGroup.units));

                // Move existing player 1 units to intermediary positions
                MoveToPoint(player1All.units, GetLocation("L_obj1_moveBack_2").position);

                MoveToPoint(combat, GetLocation("L_obj1_moveBack_2").position, false, null, delegate (UnitGroup ug) {
                    // Use MoveToPoint() instead of MoveToPointWithFormation() to avoid calling UnloadPassengers() again
                    SeparateUnitsToControlGroups(reinforcementGroup.units, player1AllInfantry, player1AllCombatVehicles, player1AllSupply, player1All);
                    MoveToPoint(player1AllSupply.units, GetLocation("L_autoTest_moveTo_1").position, false, null, delegate (UnitGroup ugg) {
                        // Start supply operation immediately after units moved to successive moving locations
                        StartSupplyOperation(player1AllCombatVehicles.units, player1AllSupply.units);

                        // The 90-second timer reads objState when it fires, so the attack goes to
                        // whichever point is current at that time.
                        DelayCall(90f, StartAttackingOnActualDefensePoint);
                    });
                });
            });
        }
        else if (reinforcementGroup.name == "G_player1_Reinforcement_2") {
            // Unload and open hatches at mission start
            UnloadPassengers(reinforcementGroup.units, false);
            OpenHatches(reinforcementGroup.units);

            // Wait for combat vehicle to start off map
            DelayCall(1f, delegate () {
                List<ServerUnit> combat = new List<ServerUnit>(GetCombatVehiclesFromList(reinforcementGroup.units, true, true, true, true, false, false));
                combat.AddRange(GetInfantryFromList(reinforcementGroup.units));

                // Move existing player 1 units to intermediary positions
                MoveToPoint(player1All.units, GetLocation("L_obj2_moveBack_3").position);

                MoveToPoint(combat, GetLocation("L_autoTest_moveTo_1").position, false, null, delegate (UnitGroup ug) {
                    // Bounce back a little bit, then move to reinforcement supply operation toll. If we set supply toll directly to this location, the new units will
                    // immediately get combat ready. 
                    MoveToPoint(combat, GetLocation("L_obj2_moveBack_3").position, false, null, delegate (UnitGroup ugg) {
                        // Use MoveToPoint() instead of MoveToPointWithFormation() to avoid calling UnloadPassengers() again
                        SeparateUnitsToControlGroups(reinforcementGroup.units, player1AllInfantry, player1AllCombatVehicles, player1AllSupply, player1All);
                        MoveToPoint(player1AllSupply.units, GetLocation("L_autoTest_moveTo_2").position, false, null, delegate (UnitGroup uggg) {
                            // Start supply operation immediately after units moved to successive moving locations
                            StartSupplyOperation(player1AllCombatVehicles.units, player1AllSupply.units);

                            DelayCall(90f, StartAttackingOnActualDefensePoint);
                        });
                    });
                });
            });
        }

    }

    /// <summary>
    /// SkullRed markers are treated as enemy artillery and trigger a timed retreat; Move markers
    /// trigger the allied-artillery pull-back.
    /// </summary>
    internal override void OnMarkerCreated(Marker marker) {
        if (marker.type == MarkerType.SkullRed) {
            if (!enemyArtilleryJustFired) {
                enemyArtilleryJustFired = true;
                FallBackFromEnemyArtillery();

                DelayCallNextFrame(delegate () {
                    enemyArtilleryJustFired = false;
                });
            }
        }
        else if (marker.type == MarkerType.Move) {
            if (!alliedArtilleryFiring) {
                alliedArtilleryFiring = true;
                FallBackFromAlliedArtillery();

                DelayCallNextFrame(delegate () {
                    alliedArtilleryFiring = false;
                });
            }
        }
    }

    // We have to assume sometimes the artillery unit will get destroyed before fires
    internal override void OnMarkerDestroyed(Marker marker) {
        // SkullRed markers only matter when they are created, so their removal changes no state.
        if (marker.type == MarkerType.SkullRed) {
            return;
        }

        // Objective 3 starts first
        if (GetLocation("L_obj3_park").IsInLocation(marker.position)) {
            // The first objective 3 marker sits in L_obj3_park. Destroying it advances the phase
            // before supply starts, so the attack queued 120 seconds later targets the second
            // point.
            objState = ObjectiveState.Objective3_second;
            obj3FirstMarkerDestroyed = true;

            StartSupplyOperation(player1AllCombatVehicles.units, player1AllSupply.units);

            DelayCall(120f, StartAttackingOnActualDefensePoint);
        }
        else if (GetLocation("L_obj1_leftSide").IsInLocation(marker.position)) {
            // objState stays Objective1 here until the OBJ2 objective is created, so the pull-back
            // uses the Objective1 location.
            obj1Completed = true;
            FallBackFromAlliedArtillery();
        }
        else if (GetLocation("L_obj2_leftSide").IsInLocation(marker.position)) {
            obj2Completed = true;
            FallBackFromAlliedArtillery();
        }
        else if (GetLocation("L_obj3_temple").IsInLocation(marker.position)) {
            // Only the flag is set; no further orders are issued, and pending callbacks for this
            // phase check the flag to stop searching.
            obj3SecondMarkerDestroyed = true;
        }
    }

}
