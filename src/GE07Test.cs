/*
 * Runs a mission automatically from base-class callbacks, with objState, set as each objective is
 * created, choosing which marker events are acted on. Five seconds after objective 1 starts, the
 * core group is unloaded and sorted into control groups. Later objectives add grenadiers, resupply
 * and a final retreat. During objective 2, created markers inside "L_obj2_" locations are
 * collected into obj2AttackPositions, and destroyed ones are removed from it. After G_reinf1's 120
 * s supply window, the remaining positions are attacked one at a time, nearest first.
 */
using System.Collections.Generic;
using UnityEngine;


public class GE07Test : MissionTest
{
    /// <summary>
    /// The callers pass null for tanks, so no tank group exists. player1All receives the same
    /// combat-vehicle filter as player1CombatVehicles plus infantry, so anti-air and support units
    /// are not in it.
    /// </summary>
    TestControlGroup player1CombatVehicles;
    TestControlGroup player1Infantry;
    TestControlGroup player1All;
    TestControlGroup player1Support;
    TestControlGroup player1AntiAir;

    enum ObjectiveState
    {
        Start,
        Objective1,
        Objective2,
        Objective3,
        Objective4
    }
    ObjectiveState objState = ObjectiveState.Start;

    /// <summary>
    /// Passed as the grenade target list when objective 2 is created.
    /// </summary>
    public UnitPrototype gb_sherman;
    public UnitPrototype gb_firefly;
    public UnitPrototype gb_cromwell;

    /// <summary>
    /// Set when a marker appears inside L_obj1_1 during objective 1; until then, objective-1 marker
    /// destructions are ignored.
    /// </summary>
    bool obj1AttackingsStarted = false;

    /// <summary>
    /// Stays null until the first matching objective-2 marker is created. Entries are removed as
    /// markers are destroyed, and AttackObj2NextMilitaryPosition works through what remains.
    /// </summary>
    List<Vector3> obj2AttackPositions = null;

    void InitControlGroups()
    {
        player1CombatVehicles = CreateTestControlGroup();
        player1Infantry = CreateTestControlGroup();
        player1Support = CreateTestControlGroup();
        player1All = CreateTestControlGroup();
        player1AntiAir = CreateTestControlGroup();
    }

    protected override void OnServerStart()
    {
        InitControlGroups();
    }

    /// <summary>
    /// Each non-null group receives its subset of the given units, and a null group is skipped;
    /// infantry are also registered as medkit users.
    /// </summary>
    void SeparateUnitsToControlGroups(List<ServerUnit> reinforcementUnits, TestControlGroup infantryGroup = null, 
        TestControlGroup combatVehicleGroup = null, TestControlGroup tankGroup = null, TestControlGroup spAntiAir = null, 
        TestControlGroup supplyGroup = null, TestControlGroup allCombatGroup = null)
    {
        if (infantryGroup != null)
        {
            infantryGroup.AddUnits(GetInfantryFromList(reinforcementUnits));
            AddMedkitUsers(GetInfantryFromList(reinforcementUnits));
        }

        if (combatVehicleGroup != null)
        {
            combatVehicleGroup.AddUnits(GetCombatVehiclesFromList(reinforcementUnits, true, true, true, false, false, false));
        }

        if (tankGroup != null)
        {
            tankGroup.AddUnits(GetTanksFromList(reinforcementUnits));
        }

        if (spAntiAir != null)
        {
            spAntiAir.AddUnits(GetSPAntiAirFromList(reinforcementUnits));
        }

        if (supplyGroup != null)
        {
            supplyGroup.AddUnits(GetSupportFromList(reinforcementUnits, true, true, false));
        }

        if (allCombatGroup != null)
        {
            allCombatGroup.AddUnits(GetCombatVehiclesFromList(reinforcementUnits, true, true, true, false, false, false));
            allCombatGroup.AddUnits(GetInfantryFromList(reinforcementUnits));
        }
    }

    internal override void OnObjectiveCreated(Objective obj)
    {
        string className = obj.objectiveLogic.GetType().ToString();
        if (className == "GE07_Obj1")
        {
            objState = ObjectiveState.Objective1;
            // The core group is fetched 5 s after creation. Transporter and Repair units are
            // emptied 1 s later, and sorting and moving happen after one more second, about 7 s in
            // all.
            DelayCall(5f, () =>
            {
                UnitGroup reinforcementGroup = GetUnitGroup("G_player1_Core");
                UnloadPassengers(reinforcementGroup.units);
                OpenHatches(reinforcementGroup.units);
                DelayCall(1f, () =>
                {
                    foreach (ServerUnit unit in reinforcementGroup.units)
                    {
                        if (unit.prototype.subtype != Subtype.Transporter && unit.prototype.subtype != Subtype.Repair)
                        {
                            continue;
                        }
                        AddTestCommand(unit, new UnitCommand(UnitCommandType.UnloadAllUnit));
                    }
                    DelayCall(1f, () =>
                    {
                        SeparateUnitsToControlGroups(reinforcementGroup.units, player1Infantry, player1CombatVehicles, null, player1AntiAir, player1Support, player1All);
                        // Infantry form up at moveTo_2 and lie down on arrival, while combat
                        // vehicles and anti-air form up separately at moveTo_1.
                        MoveToPointWithFormation(player1Infantry.units, GetLocation("L_autoTest_moveTo_2"), 6, groupCompletionDelegate: delegate
                        {
                            LayDownUnits(player1Infantry.units);
                        });
                        List<ServerUnit> combatVehicleGroup = new List<ServerUnit>(player1CombatVehicles.units);
                        combatVehicleGroup.AddRange(player1AntiAir.units);
                        MoveToPointWithFormation(combatVehicleGroup, GetLocation("L_autoTest_moveTo_1"), 6);
                    });
                });
            });
        }
        else if (className == "GE07_Obj2")
        {
            objState = ObjectiveState.Objective2;
            AddGrenadiers(player1Infantry.units);
            AddGrenadeTargetPrototype(new List<UnitPrototype>() { gb_sherman, gb_firefly, gb_cromwell });
        }
        else if (className == "GE07_Obj3")
        {
            objState = ObjectiveState.Objective3;
            MoveToPointWithFormation(player1AntiAir.units, GetLocation("L_autoTest_moveTo_6"), 6);
            // The resupply has no completion callback, so it runs until StopAllSupplyOperations is
            // called.
            StartSupplyOperation(player1CombatVehicles.units, player1Support.units, true, true, 0.9f, 0.95f, 0.9f, 0.95f);
        }
        else if (className == "GE07_Obj4")
        {
            // Grenade target search stops before every player-0 unit is sent away.
            StopGrenadeTargetSearch();
            objState = ObjectiveState.Objective4;
            InitiateObj4Retreat();
        }
    }

    /// <summary>
    /// Each player-0 vehicle is emptied: passengers are unloaded first and everything else 1 s
    /// later, or everything at once when it carries no passengers. After 5 s, every player-0 unit,
    /// infantry included, moves to L_obj4_escape.
    /// </summary>
    void InitiateObj4Retreat()
    {
        for (int i = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Count - 1; i >= 0; i--)
        {
            // unit is declared inside the loop body, so each delayed lambda captures its own unit,
            // not the last one iterated.
            ServerUnit unit = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits[i];
            if (unit.state.player != 0 || unit.IsInfantry())
            {
                continue;
            }
            if (unit.crewManager.HasPassengers())
            {
                AddTestCommand(unit, new UnitCommand(UnitCommandType.UnloadPassengers));
                DelayCall(1f, () =>
                {
                    AddTestCommand(unit, new UnitCommand(UnitCommandType.UnloadAllUnit));
                });
            }
            else
            {
                AddTestCommand(unit, new UnitCommand(UnitCommandType.UnloadAllUnit));
            }
        }

        DelayCall(5f, () =>
        {
            foreach (ServerUnit unit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
            {
                if (unit.state.player != 0)
                {
                    continue;
                }
                MoveToPoint(unit, GetLocation("L_obj4_escape").position);
            }
        });
    }

    internal override void OnMarkerDestroyed(Marker marker)
    {
        // During objective 1, destroying the L_obj1_1 or L_obj1_2 marker advances player1All to
        // the next point. The return keeps objective-1 markers out of the list handling below.
        if (objState == ObjectiveState.Objective1 && obj1AttackingsStarted)
        {
            if (GetLocation("L_obj1_1").IsInLocation(marker.position))
            {
                AttackMoveToPointWithFormation(player1All.units, GetLocation("L_autoTest_moveTo_3"), 6);
            }
            else if (GetLocation("L_obj1_2").IsInLocation(marker.position))
            {
                AttackMoveToPointWithFormation(player1All.units, GetLocation("L_autoTest_moveTo_4"), 6);
            }
            return;
        }
        // List.Contains compares Vector3 values exactly, so the position is removed only if the
        // destroyed marker reports the same position it was created with.
        if (objState == ObjectiveState.Objective2 && obj2AttackPositions != null && obj2AttackPositions.Contains(marker.position))
        {
            obj2AttackPositions.Remove(marker.position);
        }
    }

    internal override void OnMarkerCreated(Marker marker)
    {
        if (objState == ObjectiveState.Objective1)
        {
            if (GetLocation("L_obj1_1").IsInLocation(marker.position))
            {
                obj1AttackingsStarted = true;
            }
        }
        else if (objState == ObjectiveState.Objective2)
        {
            // A marker position is added once for each "L_obj2_" location that contains it.
            foreach (Location location in MonoBehaviourSingleton<GameLogic>.instance.locations.Values)
            {
                if (!location.locationName.Contains("L_obj2_"))
                    continue;
                if (location.IsInLocation(marker.position))
                {
                    if (obj2AttackPositions == null)
                        obj2AttackPositions = new List<Vector3>();
                    obj2AttackPositions.Add(marker.position);
                }
            }
        }
        else if (objState == ObjectiveState.Objective3)
        {
            // The first matching location in this chain decides the order. For the L_obj2_8 and
            // L_obj3_4th markers, anti-air units also move to moveTo_8 or back to moveTo_6.
            if (GetLocation("L_obj2_3").IsInLocation(marker.position))
            {
                AttackMoveToPoint(player1All.units, GetLocation("L_obj2_3").position);
            }
            else if (GetLocation("L_obj2_4").IsInLocation(marker.position))
            {
                AttackMoveToPoint(player1All.units, GetLocation("L_obj2_4").position);
            }
            else if (GetLocation("L_obj2_8").IsInLocation(marker.position))
            {
                AttackMoveToPointWithFormation(player1AntiAir.units, GetLocation("L_autoTest_moveTo_8"), 6);
                AttackMoveToPoint(player1All.units, GetLocation("L_obj2_8").position);
            }
            else if (GetLocation("L_obj3_4th").IsInLocation(marker.position))
            {
                AttackMoveToPoint(player1All.units, GetLocation("L_obj3_4th").position);
                AttackMoveToPoint(player1AntiAir.units, GetLocation("L_autoTest_moveTo_6").position);
            }
            else if (GetLocation("L_obj2_1").IsInLocation(marker.position))
            {
                // G_reinf2 is never sorted into control groups, so it is addressed through its
                // unit group here.
                AttackMoveToPoint(GetUnitGroup("G_reinf2").units, GetLocation("L_obj2_1").position);
            }
        }
    }

    /// <summary>
    /// Requires a non-empty list, because positions[0] is read first. The strict comparison keeps
    /// the earlier entry on ties. For example, from the origin, (0,0,10) then (0,0,5) returns
    /// (0,0,5), at distance 5.
    /// </summary>
    Vector3 GetObj2NearestTarget(List<Vector3> positions, Vector3 compareTo)
    {
        Vector3 nearestTarget = positions[0];
        foreach (Vector3 target in positions)
        {
            if ((target - compareTo).magnitude < (nearestTarget - compareTo).magnitude)
            {
                nearestTarget = target;
            }
        }
        return nearestTarget;
    }

    void AttackObj2NextMilitaryPosition()
    {
        // Does nothing when obj2AttackPositions is null or empty.
        if (obj2AttackPositions == null || obj2AttackPositions.Count == 0)
        {
            return;
        }
        // Targets the remaining position nearest to the group's center and calls itself again on
        // arrival (within 20). The list shrinks only in OnMarkerDestroyed, so the next target
        // changes only after the marker at the reached position has been destroyed.
        AttackMoveToPoint(player1All.units, GetObj2NearestTarget(obj2AttackPositions, GetUnitListCenter(player1All.units)), groupCompletionDelegate: delegate
        {
            if (obj2AttackPositions.Count > 0)
            {
                AttackObj2NextMilitaryPosition();
            }
        }, completeDistance: 20f);
    }

    internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
    {
        // Transporter and Repair units are emptied after 1 s and the whole group goes to moveTo_5.
        // On arrival its units join the existing control groups, the infantry become grenadiers
        // and a resupply starts. After 120 s the resupply stops and the objective-2 attack
        // sequence begins.
        if (reinforcementGroup.name == "G_reinf1")
        {
            UnloadPassengers(reinforcementGroup.units);
            OpenHatches(reinforcementGroup.units);
            DelayCall(1f, () =>
            {
                foreach (ServerUnit unit in reinforcementGroup.units)
                {
                    if (unit.prototype.subtype != Subtype.Transporter && unit.prototype.subtype != Subtype.Repair)
                    {
                        continue;
                    }
                    AddTestCommand(unit, new UnitCommand(UnitCommandType.UnloadAllUnit));
                }
                MoveToPoint(reinforcementGroup.units, GetLocation("L_autoTest_moveTo_5").position, groupCompletionDelegate: delegate
                {
                    SeparateUnitsToControlGroups(reinforcementGroup.units, player1Infantry, player1CombatVehicles, null, player1AntiAir, player1Support, player1All);
                    AddGrenadiers(player1Infantry.units);
                    StartSupplyOperation(player1CombatVehicles.units, player1Support.units, true, true, 0.9f, 0.95f, 0.9f, 0.95f);
                    DelayCall(120f, () =>
                    {
                        StopAllSupplyOperations();
                        AttackObj2NextMilitaryPosition();
                    });
                });
            });
        }
        else if (reinforcementGroup.name == "G_reinf2")
        {
            UnloadPassengers(reinforcementGroup.units);
            OpenHatches(reinforcementGroup.units);
            DelayCall(1f, () =>
            {
                foreach (ServerUnit unit in reinforcementGroup.units)
                {
                    if (unit.prototype.subtype != Subtype.Transporter && unit.prototype.subtype != Subtype.Repair)
                    {
                        continue;
                    }
                    AddTestCommand(unit, new UnitCommand(UnitCommandType.UnloadAllUnit));
                }
                // Only moved to moveTo_7; objective-3 markers later send this group to L_obj2_1.
                MoveToPoint(reinforcementGroup.units, GetLocation("L_autoTest_moveTo_7").position);
            });
        }
    }
}
