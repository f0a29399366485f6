/*
 * Automates a playthrough of a mission in which units arrive by unloading. Each starter unit is
 * sent to its own numbered unload point, and lists of unloaded units are sorted into infantry,
 * combat-vehicle and combined control groups. Objective success, marker destruction and a count of
 * arriving groups each start a chain of moves, and each move's completion delegate issues the next
 * order. The combined group moves as one force, while searches, mine clearing and the village
 * assaults use only the infantry group.
 */
using Kite;
using System.Collections.Generic;
using UnityEngine;

public class Addon2_JP02_Singepore_MissionTest : MissionTest
{
    /// <summary>
    /// Infantry go to infantryGroup, filtered combat vehicles to combatVehicleGroup, and both to
    /// allCombatUnits, all through SeparateUnitsToControlGroups.
    /// </summary>
    TestControlGroup infantryGroup;
    TestControlGroup combatVehicleGroup;
    TestControlGroup allCombatUnits;
    public UnitPrototype atGun;

    /// <summary>
    /// Counts groups whose name contains NorthWest; the follow-up advance starts when the count
    /// equals 4.
    /// </summary>
    int secondReinforcementArrived;

    protected override void OnServerStart()
    {
        infantryGroup = CreateTestControlGroup();
        combatVehicleGroup = CreateTestControlGroup();
        allCombatUnits = CreateTestControlGroup();
    }

    internal override void OnMarkerDestroyed(Marker marker)
    {
        // Markers are matched by exact position equality with their locations. A marker placed
        // even slightly off its location triggers neither branch.
        if (marker.position == GetLocation("L_obj2_village_south_markerLoc").position)
            AttackMoveToPoint(infantryGroup.units, GetLocation("L_autoTest_moveTo_6").position, false, null, null, 0);
        else if (marker.position == GetLocation("L_obj2_village_north_markerLoc").position)
        {
            // Clearing the northern village sends infantry through moveTo_7 and on to moveTo_8.
            AttackMoveToPoint(infantryGroup.units, GetLocation("L_autoTest_moveTo_7").position, false, null, delegate (UnitGroup a) 
            {
                AttackMoveToPoint(infantryGroup.units, GetLocation("L_autoTest_moveTo_8").position, false, null, null, 0);
            }, 20);
        }
    }

    internal override void OnObjectiveSucceeded(Objective obj)
    {
        string s = obj.objectiveLogic.GetType().ToString();
        if (s == "Addon2_JP02_Singapore_Obj1")
        {
            // After the first objective, infantry search search_1. Twenty seconds after the search
            // is ordered, they attack any mines visible in range.
            SearchOnLocation(infantryGroup.units, GetLocation("L_autoTest_search_1"));
            DelayCall(20, delegate 
            {
                AttackVisibleMinesInRange(infantryGroup.units);
            });
        }
        else if (s == "Addon2_JP02_Singapore_Obj3")
        {
            // The whole force advances through moveTo_11, 12 and 13, after which only infantry
            // search search_2.
            AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_11"), 6, false, null, delegate (UnitGroup a) 
            {
                AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_12"), 6, false, null, delegate (UnitGroup c) 
                {
                    AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_13"), 6, false, null, delegate (UnitGroup b) 
                    {
                        SearchOnLocation(infantryGroup.units, GetLocation("L_autoTest_search_2"));
                    },0);
                },0);
            }, 40);
        }
    }

    internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
    {
        if(reinforcementGroup.name == "G_player1_StarterTeam")
        {
            // Unit i, counting from 1, gets its own numbered unload location. With three units,
            // units[0] goes to L_autoTest_unloadTo_1 and units[2] to L_autoTest_unloadTo_3, so one
            // location must exist per unit. The facing comes from the location rotation's euler y
            // angle.
            for (int i = 1; i <= reinforcementGroup.units.Count; ++i)
            {
                UnitCommand cmd = new UnitCommand(UnitCommandType.UnloadToPoint);
                cmd.targetPoint = GetLocation("L_autoTest_unloadTo_" + i).position;
                cmd.direction = GetLocation("L_autoTest_unloadTo_" + i).rotation.eulerAngles.y;
                AddTestCommand(reinforcementGroup.units[i - 1], cmd, false);
            }
        }
        else if (reinforcementGroup.name.Contains("NorthWest"))
        {
            SeparateUnitsToControlGroups(reinforcementGroup.units, infantryGroup, combatVehicleGroup, allCombatUnits);
            // The count rises after sorting, so all four groups are already in the control groups
            // when the advance starts.
            ++secondReinforcementArrived;
            if(secondReinforcementArrived == 4)
            {
                OnPlayerSecondForceUnloaded();
            }
        }
    }

    /// <summary>
    /// Null arguments skip a group. The combined group receives the same filtered vehicle list as
    /// the vehicle group, then the infantry.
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

    internal void OnPlayerUnitsUnloaded(List<ServerUnit> units)
    {
        SeparateUnitsToControlGroups(units, infantryGroup, combatVehicleGroup, allCombatUnits);
        // Orders wait 5 seconds after sorting. Medkit and grenade setup is applied to the whole
        // infantry group, including earlier units, and atGun becomes a grenade target only from
        // this point.
        DelayCall(5, delegate
        {
            AddMedkitUsers(infantryGroup.units);
            AddGrenadiers(infantryGroup.units);
            AddGrenadeTargetPrototype(new List<UnitPrototype>() { atGun });
            MoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_1"), 6, false, null, delegate (UnitGroup a)
            {
                AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_2"), 6, false, null, null, 0);
            }, 10);
        });
    }

    internal void OnPlayerMainForceUnloaded(List<ServerUnit> units)
    {
        SeparateUnitsToControlGroups(units, infantryGroup, combatVehicleGroup, allCombatUnits);
        DelayCall(5, delegate
        {
            AddMedkitUsers(infantryGroup.units);
            // The main force moves to moveTo_3 and attacks to moveTo_4, then only infantry press
            // on to moveTo_5.
            MoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_3"), 6, false, null, delegate (UnitGroup group)
            {
                AttackMoveToPoint(allCombatUnits.units, GetLocation("L_autoTest_moveTo_4").position, false, null, delegate (UnitGroup unitGroup)
                {
                    AttackMoveToPoint(infantryGroup.units, GetLocation("L_autoTest_moveTo_5").position, false, null, null, 0);
                }, 20);
            }, 20);
        });
    }

    internal void OnPlayerSecondForceUnloaded()
    {
        // The force moves to moveTo_9, then attacks to moveTo_10 with no further callback.
        MoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_9"), 6, false, null, delegate (UnitGroup a) 
        {
            AttackMoveToPoint(allCombatUnits.units, GetLocation("L_autoTest_moveTo_10").position, false, null, null, 0);
        }, 60);
    }
}
