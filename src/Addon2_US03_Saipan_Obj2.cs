/*
 * Drives the second objective. On start it raises level limits, calls for the next weather,
 * reveals the reinforcement boats and moves each one forward, and registers Higgins boats with the
 * mission. It also reveals live enemy obj2 and obj3 groups and puts a large attack marker on each
 * non-banzai obj2 group named with "sugarfactory". Boats still owned by Player3 are handed to
 * Player1 one unit at a time as they enter the take-control location. A Player1 unit reaching the
 * banzai trigger reveals and launches the banzai group. The objective completes when every marked
 * sugar factory group is wiped out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Serializable]
public class Addon2_US03_Saipan_Obj2 : ObjectiveLogic
{
    private Addon2_US03_Saipan m;
    /// <summary>
    /// Keys are the marked sugar factory groups; removing them on wipe is what drives completion.
    /// </summary>
    private Dictionary<UnitGroup, Marker> objectiveMarkers = new Dictionary<UnitGroup, Marker>();

    public override void OnStart()
    {
        m = (Addon2_US03_Saipan)MonoBehaviourSingleton<Mission>.instance;
        m.secondObjective = objective;
        IncreaseLevelLimits();
        m.ChangeToNextWeather(300);

        //landing units
        GetUnitGroup("G_player1_reinf1_OnWater").ShowUnitGroup(true);
        foreach (ServerUnit unit in GetUnitGroup("G_player1_reinf1_OnWater").units)
        {
            // Each boat's target keeps its x and adds 100 to its z, so every boat moves the same
            // distance from wherever it starts: a boat at x 40, z 200 heads to (40, 300).
            Kite.Vec2 offsetPos = new Kite.Vec2(unit.ServerPosition.x, unit.ServerPosition.z + 100);
            MoveToPoint(unit, offsetPos, MoveMode.EdgeWalk);

            // Only the two Higgins prototypes are added to the mission's landing boat list; other
            // units in the group just move.
            if ((unit.prototype == m.SmallHigginsBoat) || (unit.prototype == m.LargeHigginsBoat))
            {
                m.landingBoats.Add(unit);
            }
        }
        DelayCall(10, () =>
        {
            MissionChatter(Portrait.USMC_Commander, "cmd_reinf", 0, 2f);
        });
        DelayCall(15, () =>
        {
            m.AddArtilleryToPlayer(2);
        });

        //Units
        foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            if (unitGroup.GetActiveUnitCount() <= 0)
            {
                continue;
            }
            if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
            {
                continue;
            }
            if (unitGroup.name.Contains("obj2"))
            {
                // Banzai groups stay hidden here; the banzai trigger below reveals them when it
                // launches the charge.
                if (unitGroup.name.Contains("banzai"))
                {
                    continue;
                }

                unitGroup.ShowUnitGroup(true);
                if (unitGroup.name.Contains("sugarfactory"))
                {
                    objectiveMarkers.Add(unitGroup, objective.AddMarker(MissionHelper.GetUnitsCenter(unitGroup), MarkerType.Attack, MarkerSize.Large));
                }
            }
            else if (unitGroup.name.Contains("obj3"))
            {
                unitGroup.ShowUnitGroup(true);
            }
        }

        // Revealed by name, independent of the live and enemy filters above.
        GetUnitGroup("G_obj2_HiddenHoles").ShowUnitGroup(true);
        GetUnitGroup("G_obj3_HiddenHoles").ShowUnitGroup(true);
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (unit.state.player == PlayerId.Player3 && unit.unitGroup && unit.unitGroup.name == "G_player1_reinf1_OnWater" && locationName == "L_obj2_TakeControl")
        {
            unit.SetPlayer(PlayerId.Player1);
            bool allUnitOnPlayer1 = true;
            foreach (ServerUnit u in unit.unitGroup.units)
            {
                if (u.state.player == PlayerId.Player3)
                {
                    allUnitOnPlayer1 = false;
                }
            }
            // The location stays active until no unit in the group is still on Player3, so later
            // boats are still switched; it is disabled after the last one.
            if (allUnitOnPlayer1)
            {
                DisableLocation(locationName);
                if (MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled && m.missionTest)
                {
                    // Under autotest, with a mission test present, the test receives the landed
                    // group to start the second landing.
                    m.missionTest.InitiateSecondLanding(unit.unitGroup);
                }
            }
        }
        else if ((unit.state.player == PlayerId.Player1) && locationName == "L_obj2_banzai_trigger")
        {
            // Disabled first so the trigger reveals and launches the charge only once.
            DisableLocation(locationName);
            GetUnitGroup("G_obj2_banzai_1").ShowUnitGroup(true);
            m.AttackMoveWithBanzaiCharge("G_obj2_banzai_1", locationName, MoveMode.EdgeWalk);
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {
        if (objectiveMarkers.ContainsKey(unitGroup))
        {
            objectiveMarkers[unitGroup].Destroy();
            objectiveMarkers.Remove(unitGroup);
            if (objectiveMarkers.Count <= 0)
            {
                m.OnObjectiveCompleted(objective);
            }
        }
    }

    public override void OnSkipObjective()
    {
        foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            if (unitGroup.GetActiveUnitCount() <= 0)
            {
                continue;
            }
            if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
            {
                continue;
            }
            if (unitGroup.name.Contains("obj2"))
            {
                MissionHelper.WipeUnits(unitGroup.units);
            }
        }
    }
}
