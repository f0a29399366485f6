/*
 * Sets up and runs one mission's defensive AI. OnStart sorts the game's unit groups by name into
 * seven defense groups and seven reserve camps, links each defense group to the camps it may draw
 * reinforcements from, then registers and initializes both sets through their managers. After
 * that, OnUpdate ticks the defense groups. UpdateVisibility and OnAirCalled pass player-side
 * positions to both managers with one shared trigger distance. The remaining handlers forward
 * mission events (wipe-outs, finished help, air support calls, unit deaths) to the matching
 * manager.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.Assertions;
using Kite;

public class Addon3_SU03_ReserveManager
{
    private DefenseGroup defenseGroup_1;
    private DefenseGroup defenseGroup_2;
    private DefenseGroup defenseGroup_3;
    private DefenseGroup defenseGroup_4;
    private DefenseGroup defenseGroup_5;
    private DefenseGroup defenseGroup_6;
    private DefenseGroup defenseGroup_7;

    private ReserveGroup reserveCamp_1;
    private ReserveGroup reserveCamp_2;
    private ReserveGroup reserveCamp_3;
    private ReserveGroup reserveCamp_4;
    private ReserveGroup reserveCamp_5;
    private ReserveGroup reserveCamp_6;
    private ReserveGroup reserveCamp_7;

    private DefenseGroupManager defenseGroupsManager;
    private ReserveGroupManager reserveGroupsManager;

    /// <summary>
    /// Radius for every visibility check made from here. DefenseGroup.UpdateVisibility activates a
    /// group when a reported position lies closer than this to the group's center, measured in 2D.
    /// </summary>
    private float triggerDistance = 140f;

    /// <summary>
    /// Must run before any other method here, because every other method uses the managers created
    /// in it.
    /// </summary>
    internal void OnStart()
    {
        defenseGroup_1 = new DefenseGroup();
        defenseGroup_2 = new DefenseGroup();
        defenseGroup_3 = new DefenseGroup();
        defenseGroup_4 = new DefenseGroup();
        defenseGroup_5 = new DefenseGroup();
        defenseGroup_6 = new DefenseGroup();
        defenseGroup_7 = new DefenseGroup();
        
        reserveCamp_1 = new ReserveGroup();
        reserveCamp_2 = new ReserveGroup();
        reserveCamp_3 = new ReserveGroup();
        reserveCamp_4 = new ReserveGroup();
        reserveCamp_5 = new ReserveGroup();
        reserveCamp_6 = new ReserveGroup();
        reserveCamp_7 = new ReserveGroup();

        defenseGroupsManager = new DefenseGroupManager();
        reserveGroupsManager = new ReserveGroupManager();

        // Membership is a substring match on the group name, so any group whose name contains the
        // tag anywhere is taken. A tag that matches nothing leaves the defense group empty and its
        // name null.
        defenseGroup_1.Add(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("DefenseGroup_1")).ToList());
        defenseGroup_2.Add(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("DefenseGroup_2")).ToList());
        defenseGroup_3.Add(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("DefenseGroup_3")).ToList());
        defenseGroup_4.Add(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("DefenseGroup_4")).ToList());
        defenseGroup_5.Add(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("DefenseGroup_5")).ToList());
        defenseGroup_6.Add(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("DefenseGroup_6")).ToList());
        defenseGroup_7.Add(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("DefenseGroup_7")).ToList());

        reserveCamp_1.Add(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("ReserveGroup_Camp1")).ToList());
        reserveCamp_2.Add(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("ReserveGroup_Camp2")).ToList());
        reserveCamp_3.Add(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("ReserveGroup_Camp3")).ToList());
        reserveCamp_4.Add(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("ReserveGroup_Camp4")).ToList());
        reserveCamp_5.Add(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("ReserveGroup_Camp5")).ToList());
        reserveCamp_6.Add(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("ReserveGroup_Camp6")).ToList());
        reserveCamp_7.Add(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("ReserveGroup_Camp7")).ToList());

        // Reserves are linked only after both sides are filled, because AddReserveForDefenseGroup
        // copies the reserve's current unit groups into the helper lists of the defense group's
        // current members. Some camps are shared, for example camp 7 backs both group 2 and group
        // 3, while camp 6 backs only group 6.
        defenseGroup_1.AddReserveForDefenseGroup(reserveCamp_1);

        defenseGroup_2.AddReserveForDefenseGroup(reserveCamp_2);
        defenseGroup_2.AddReserveForDefenseGroup(reserveCamp_7);

        defenseGroup_3.AddReserveForDefenseGroup(reserveCamp_3);
        defenseGroup_3.AddReserveForDefenseGroup(reserveCamp_7);

        defenseGroup_4.AddReserveForDefenseGroup(reserveCamp_1);
        defenseGroup_4.AddReserveForDefenseGroup(reserveCamp_2);

        defenseGroup_5.AddReserveForDefenseGroup(reserveCamp_2);
        defenseGroup_5.AddReserveForDefenseGroup(reserveCamp_3);
        defenseGroup_5.AddReserveForDefenseGroup(reserveCamp_5);

        defenseGroup_6.AddReserveForDefenseGroup(reserveCamp_4);
        defenseGroup_6.AddReserveForDefenseGroup(reserveCamp_6);

        defenseGroup_7.AddReserveForDefenseGroup(reserveCamp_4);
        defenseGroup_7.AddReserveForDefenseGroup(reserveCamp_5);

        defenseGroupsManager.Add(defenseGroup_1);
        defenseGroupsManager.Add(defenseGroup_2);
        defenseGroupsManager.Add(defenseGroup_3);
        defenseGroupsManager.Add(defenseGroup_4);
        defenseGroupsManager.Add(defenseGroup_5);
        defenseGroupsManager.Add(defenseGroup_6);
        defenseGroupsManager.Add(defenseGroup_7);

        // Initialization is called only once all seven groups are registered with the manager.
        defenseGroupsManager.InitDefenseGroups();

        reserveGroupsManager.Add(reserveCamp_1);
        reserveGroupsManager.Add(reserveCamp_2);
        reserveGroupsManager.Add(reserveCamp_3);
        reserveGroupsManager.Add(reserveCamp_4);
        reserveGroupsManager.Add(reserveCamp_5);
        reserveGroupsManager.Add(reserveCamp_6);
        reserveGroupsManager.Add(reserveCamp_7);

        // Reserves are initialized last, after every defense group already holds its links to
        // them.
        reserveGroupsManager.InitReserveGroups();
    }

    internal void OnUpdate()
    {
        // Only defense groups are ticked; reserve camps get no per-frame update from this class.
        defenseGroupsManager.Update();
    }

    internal void UpdateVisibility()
    {
        // We need to check for reverse since unitgroups can get destroyed and removed
        for (var i = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Count - 1; i >= 0; --i)
        {
            var unit = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits[i];

            // Only player 0's units can reveal groups. A non-abandoned ground vehicle or any
            // infantry unit triggers both managers, while abandoned vehicles and all other unit
            // types are ignored.
            if (unit.state.player == 0)
            {
                if(unit.IsGroundVehicle() && unit.IsAbandoned() == false)
                {
                    defenseGroupsManager.UpdateVisibility(unit.ServerPosition, triggerDistance);
                    reserveGroupsManager.UpdateVisibility(unit.ServerPosition, triggerDistance);
                }
                else if(unit.IsInfantry())
                {
                    defenseGroupsManager.UpdateVisibility(unit.ServerPosition, triggerDistance);
                    reserveGroupsManager.UpdateVisibility(unit.ServerPosition, triggerDistance);
                }
            }
        }
    }

    internal void OnUnitGroupFinishedHelping(UnitGroup helperGroup)
    {
        // The reserve manager is told first; the log line is skipped when the helper has no helped
        // group.
        reserveGroupsManager.HandleReserveGroupFinishedHelping(helperGroup);

        if(helperGroup.helpedGroup != null)
        {
            Debug.Log(string.Format("{0} has finished helping for {1}", helperGroup.name, helperGroup.helpedGroup.name));
        }
    }

    internal void OnAirCalled(ServerUnit unit)
    {
        if(unit.state.player == 0)
        {
            // The strike's target point, not the calling unit's own position, is what reveals
            // nearby groups, so an air call can activate groups far from any player unit.
            Vec2 position = (Vec2)unit.state.patrolPosition;

            Debug.Log(string.Format("Player has called air support on the position: {0} - Forced visibility update.", position));
            defenseGroupsManager.UpdateVisibility((Vector3)position, triggerDistance);

            reserveGroupsManager.UpdateVisibility((Vector3)position, triggerDistance);
        }
    }

    internal void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {
        // Every wiped-out group is reported to both managers, whichever side it belongs to.
        defenseGroupsManager.HandleDefenseGroupWipeOut(unitGroup);
        reserveGroupsManager.HandleReserveGroupWipedOut(unitGroup);
    }

    public void OnDefenseGroupCalledForAirSupport(UnitGroup unitGroup)
    {
        defenseGroupsManager.HandleDefenseGroupCalledForAirSupport(unitGroup);
    }

    public void OnUnitDied(ServerUnit unit)
    {
        // Passed on for every dead unit, whichever side it was on.
        defenseGroupsManager.OnUnitDied(unit);
    }
}
