/*
 * Starts the artillery objective. It raises level limits, calls the mission's weather change with
 * 300 as the argument and reveals the enemy groups named obj3 and obj4. The first two units of
 * G_obj3_artillery each get a small marker, kept in a dictionary. A death or an abandonment
 * removes a unit and its marker, and the objective completes when the dictionary empties. A
 * commander line plays 10 seconds after start.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[System.Serializable]
public class Addon2_JP02_Singapore_Obj3 : ObjectiveLogic
{
    Addon2_JP02_Singapore m;

    Dictionary<ServerUnit, Marker> artilleryAndMarkerDictionary = new Dictionary<ServerUnit, Marker>();

    public override void OnStart()
    {
        m = (Addon2_JP02_Singapore)Mission.instance;
        m.thirdObjective = objective;

        IncreaseLevelLimits();

        m.ChangeToNextWeather(300f);

        foreach (UnitGroup unitGroup in GameLogic.instance.unitGroups.Values)
        {
            // Skip unit groups with zero active units
            if (unitGroup.GetActiveUnitCount(true) <= 0) continue;

            // Skip unit groups NOT for player1 - enemy only assets
            if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy) continue;

            if (unitGroup.name.Contains("obj3"))
            {
                unitGroup.ShowUnitGroup(true);
            }
            else if (unitGroup.name.Contains("obj4"))
            {
                unitGroup.ShowUnitGroup(true);
            }
        }

        // Artillery and Markers
        var unitGroup_3_artillery = GetUnitGroup("G_obj3_artillery");

        // Only the first two units of the group are tracked; G_obj3_artillery is expected to hold
        // at least two.
        var mortar_1 = unitGroup_3_artillery.units[0];
        var mortar_2 = unitGroup_3_artillery.units[1];

        artilleryAndMarkerDictionary.Add(mortar_1, objective.AddMarker(mortar_1.ServerPosition, MarkerType.Normal, MarkerSize.Small));
        artilleryAndMarkerDictionary.Add(mortar_2, objective.AddMarker(mortar_2.ServerPosition, MarkerType.Normal, MarkerSize.Small));

        Debug.LogFormat(">>> {0} to complete the following units must wipe: <<<", objective.objectiveLogic.GetType());

        foreach (var u in unitGroup_3_artillery.units)
        {
            Debug.LogFormat(">>> <color=yellow>{0}</color> <<<<", u.name);
        }

        DelayCall(10f, () =>
        {
            MissionChatter(Portrait.JP_Commander, "a2_jp02_cmdr07");
        });
    }

    void HandleArtilleryUnits(ServerUnit unit)
    {
        // The ContainsKey guard ignores untracked units and a second report for the same unit,
        // such as a death after an abandonment.
        if (artilleryAndMarkerDictionary.ContainsKey(unit))
        {
            artilleryAndMarkerDictionary[unit].Destroy();
            artilleryAndMarkerDictionary.Remove(unit);

            if (artilleryAndMarkerDictionary.Count <= 0)
            {
                m.OnObjectiveCompleted(objective);
            }
        }
    }

    public override void OnUnitDied(ServerUnit unit)
    {
        HandleArtilleryUnits(unit);
    }

    public override void OnUnitAbandoned(ServerUnit unit)
    {
        HandleArtilleryUnits(unit);
    }

    public override void OnSkipObjective()
    {
        // The remaining keys are copied into a new list, so the wipe gets a snapshot rather than
        // the live key collection.
        MissionHelper.WipeUnits(new List<ServerUnit>(artilleryAndMarkerDictionary.Keys).ToList());
    }
}
