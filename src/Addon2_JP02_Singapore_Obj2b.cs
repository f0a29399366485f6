/*
 * Tracks the enemy groups named for the northwest left and right beaches, marking the centre of
 * each side that has any groups. As groups are wiped, it removes them from their list and destroys
 * a side's marker once that side is empty. The objective completes after both lists are empty.
 * Skipping wipes whatever groups remain.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class Addon2_JP02_Singapore_Obj2b : ObjectiveLogic
{
    Addon2_JP02_Singapore m;

    Marker[] objectiveMarker = new Marker[2];
    List<UnitGroup> leftBeachGroups = new List<UnitGroup>();
    List<UnitGroup> rightBeachGroups = new List<UnitGroup>();

    public override void OnStart()
    {
        m = (Addon2_JP02_Singapore)Mission.instance;
        m.secondandhalfObjective = objective;

        // Identify defenders
        foreach (UnitGroup unitGroup in GameLogic.instance.unitGroups.Values)
        {
            // Skip unit groups with zero active units
            if (unitGroup.GetActiveUnitCount(true) <= 0) continue;

            // Skip unit groups NOT for player1 - enemy only assets
            if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy) continue;

            if (unitGroup.name.Contains("obj2_northwest_leftbeach"))
            {
                leftBeachGroups.Add(unitGroup);
            }
            else if (unitGroup.name.Contains("obj2_northwest_rightbeach"))
            {
                rightBeachGroups.Add(unitGroup);
            }
        }

        // A side with no groups at start gets no marker. Its destroy branch is then never reached,
        // since nothing is ever removed from an empty list.
        if (leftBeachGroups.Count > 0)
        {
            objectiveMarker[0] = objective.AddMarker(MissionHelper.GetUnitGroupsCenter(leftBeachGroups), MarkerType.Attack, MarkerSize.Large);
        }

        if (rightBeachGroups.Count > 0)
        {
            objectiveMarker[1] = objective.AddMarker(MissionHelper.GetUnitGroupsCenter(rightBeachGroups), MarkerType.Attack, MarkerSize.Large);
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {
        if (leftBeachGroups.Contains(unitGroup))
        {
            leftBeachGroups.Remove(unitGroup);

            if (leftBeachGroups.Count <= 0)
            {
                objectiveMarker[0].Destroy();
            }

        }
        else if (rightBeachGroups.Contains(unitGroup))
        {
            rightBeachGroups.Remove(unitGroup);

            if (rightBeachGroups.Count <= 0)
            {
                objectiveMarker[1].Destroy();
            }
        }

        // Completion is checked only when a wipe-out arrives, even if both lists were empty at
        // start.
        if (leftBeachGroups.Count <= 0 && rightBeachGroups.Count <= 0)
        {
            m.OnObjectiveCompleted(objective);
        }
    }

    public override void OnSkipObjective()
    {
        MissionHelper.WipeUnitGroups(leftBeachGroups);
        MissionHelper.WipeUnitGroups(rightBeachGroups);
    }
}
