/*
 * Drives the third objective with three target sets: storehouse, HQ and radio station. Each set is
 * built from Player1-enemy groups whose names contain the matching "obj3_" text and is shown by
 * one attack marker. Wiping a set's last group removes its marker, and the objective completes
 * once no marker remains. Large Higgins boats still owned by Player3 are removed when they enter
 * the exit location. Skipping wipes every enemy obj3 group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Serializable]
public class Addon2_US03_Saipan_Obj3 : ObjectiveLogic
{
    private Addon2_US03_Saipan m;
    /// <summary>
    /// Keyed by the list objects themselves. List&lt;T&gt; uses reference equality, so a key is
    /// still found after Remove has emptied its list.
    /// </summary>
    private Dictionary<List<UnitGroup>, Marker> objectiveMarkers = new Dictionary<List<UnitGroup>, Marker>();
    private List<UnitGroup> storeHouse;
    private List<UnitGroup> hq;
    private List<UnitGroup> radioStation;

    public override void OnStart()
    {
        m = (Addon2_US03_Saipan)MonoBehaviourSingleton<Mission>.instance;
        m.thirdObjective = objective;

        // Set membership is fixed here; afterwards groups are only removed, by wipe events.
        storeHouse = new List<UnitGroup>(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("obj3_storehouse") && u.GetUnitGroupAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy).ToList());
        radioStation = new List<UnitGroup>(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("obj3_radiostation") && u.GetUnitGroupAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy).ToList());
        hq = new List<UnitGroup>(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("obj3_hq") && u.GetUnitGroupAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy).ToList());

        // The storehouse marker sits at the center of two named units, while the HQ and radio
        // station markers each use one named unit's position.
        List<ServerUnit> list = new List<ServerUnit>();
        list.Add(GetUnitByName("Obj3_StoreHouse_1"));
        list.Add(GetUnitByName("Obj3_StoreHouse_2"));

        objectiveMarkers.Add(storeHouse, objective.AddMarker(MissionHelper.GetUnitsCenter(list), MarkerType.Attack, MarkerSize.Large));
        objectiveMarkers.Add(hq, objective.AddMarker(GetUnitByName("Obj3_CommandHQ").ServerPosition, MarkerType.Attack, MarkerSize.Small));
        objectiveMarkers.Add(radioStation, objective.AddMarker(GetUnitByName("Obj3_RadioTowerHouse").ServerPosition, MarkerType.Attack, MarkerSize.Small));
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (unit.state.player == PlayerId.Player3 && unit.prototype == m.LargeHigginsBoat && locationName == "L_SmallHiggins_Exit")
        {
            RemoveUnit(unit);
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {
        // A wiped group that is in none of the sets changes nothing here but still reaches the
        // completion check below.
        if (storeHouse.Contains(unitGroup))
        {
            storeHouse.Remove(unitGroup);
            // With two storehouse groups, the first wipe leaves a count of 1 and the second
            // removes the marker.
            if (storeHouse.Count <= 0)
            {
                objectiveMarkers[storeHouse].Destroy();
                objectiveMarkers.Remove(storeHouse);
            }
        }
        else if (hq.Contains(unitGroup))
        {
            hq.Remove(unitGroup);
            if (hq.Count <= 0)
            {
                objectiveMarkers[hq].Destroy();
                objectiveMarkers.Remove(hq);
            }
        }
        else if (radioStation.Contains(unitGroup))
        {
            radioStation.Remove(unitGroup);
            if (radioStation.Count <= 0)
            {
                objectiveMarkers[radioStation].Destroy();
                objectiveMarkers.Remove(radioStation);
            }
        }

        // Runs on every wipe; with three sets, it fires on the wipe that removes the last
        // remaining marker.
        if (objectiveMarkers.Count <= 0)
        {
            m.OnObjectiveCompleted(objective);
        }
    }

    public override void OnSkipObjective()
    {
        foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            // Every Player1-enemy group whose name contains obj3 is wiped, without first checking
            // for active units.
            if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
            {
                continue;
            }
            if (unitGroup.name.Contains("obj3"))
            {
                MissionHelper.WipeUnitGroup(unitGroup);
            }
        }
    }
}
