/*
 * Drives the fourth objective, which is to clear two north villages. On start it sorts every
 * active enemy group into a left or right village list by name, brings in a player reinforcement,
 * and places one attack marker at the centre of each list. Each wipe-out removes the group from
 * its list. When a list becomes empty, that village counts as occupied: the objective text is
 * updated, chatter plays and the village's marker is removed. The objective completes once both
 * lists are empty. A one-time relief group is sent when a specific right-village group enters
 * combat, and skipping the objective only wipes the villages if the mission's thirdObjective is
 * null.
 */
using Kite;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[System.Serializable]
public class Addon2_JP03_Bataan_Obj4 : ObjectiveLogic
{
    /// <summary>
    /// Index 0 of objectiveMarkers belongs to this list and index 1 belongs to rightVillageGroups.
    /// </summary>
    private List<UnitGroup> leftVillageGroups = new List<UnitGroup>();
    private List<UnitGroup> rightVillageGroups = new List<UnitGroup>();
    /// <summary>
    /// Goes 0 → 1 → 2 as each village is cleared; it is shown in the objective text and selects the
    /// chatter line.
    /// </summary>
    private int occupiedVillages = 0;
    private bool helpTriggered = false;

    private Marker[] objectiveMarkers = new Marker[2];

    Addon2_JP03_Bataan m;

    public override void OnStart()
    {
        m = (Addon2_JP03_Bataan)Mission.instance;
        m.fourthObjective = this.objective;

        // Collect the north village enemies
        foreach (UnitGroup ug in GameLogic.instance.unitGroups.Values)
        {
            if (ug.GetActiveUnitCount() <= 0 || ug.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
                continue;

            // Because of the else-if, a group is placed in at most one list, and the left-village
            // check wins.
            if (ug.name.Contains("obj4_NorthLeftVillage"))
                leftVillageGroups.Add(ug);
            else if (ug.name.Contains("obj4_NorthRightVillage"))
                rightVillageGroups.Add(ug);
        }

        Debug.LogFormat(">>> {0} to complete the following unit group must wipe: <<<", this.objective.objectiveLogic.GetType());
        foreach (UnitGroup ug in leftVillageGroups)
            Debug.LogFormat(">>> <color=yellow>{0}</color> <<<<", ug.name);
        foreach (UnitGroup ug in rightVillageGroups)
            Debug.LogFormat(">>> <color=yellow>{0}</color> <<<<", ug.name);

        // Reinforce the player with a second tank
        GetUnitGroup("G_player1_Reinforcement_1").ShowUnitGroup(true);
        // Uses the same sensor location that the second objective uses for the core group.
        MoveToLocation("G_player1_Reinforcement_1", "L_ReinforcementSensor", MoveMode.EdgeWalk);

        // Each marker is placed at the centre of its list as it stands at this moment; the marker
        // does not follow later changes.
        objectiveMarkers[0] = objective.AddMarker(MissionHelper.GetUnitGroupsCenter(leftVillageGroups), MarkerType.Attack, MarkerSize.Large);
        objectiveMarkers[1] = objective.AddMarker(MissionHelper.GetUnitGroupsCenter(rightVillageGroups), MarkerType.Attack, MarkerSize.Large);
    }

    void OnVillageOccupied()
    {
        occupiedVillages++;
        UpdateObjectiveText("a2_jp03_obj4", occupiedVillages);

        if (occupiedVillages == 1)
            MissionChatter(Portrait.JP_Rifle, "a2_jp03_rifle02");
        else if (occupiedVillages == 2)
            MissionChatter(Portrait.JP_Rifle, "a2_jp03_rifle03");
    }

    /// <summary>
    /// Fires only on the first combat report from a unit of that one house group; helpTriggered
    /// blocks every later report.
    /// </summary>
    public override void OnUnitGotInCombat(ServerUnit unit)
    {
        // Send help once the right village house group gets in combat
        if (!helpTriggered && unit.unitGroup != null && unit.unitGroup.name == "G_obj4_NorthRightVillage_3_House_1")
        {
            helpTriggered = true;
            AttackMoveOnPath("G_obj4_help_4", "P_obj4_NorthRightVillageHelp", MoveMode.Normal);
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {
        if (leftVillageGroups.Contains(unitGroup))
        {
            leftVillageGroups.Remove(unitGroup);
            if (leftVillageGroups.Count <= 0)
            {
                OnVillageOccupied();
                // The marker is removed only on the wipe-out that empties the list, right after
                // the village is counted.
                objectiveMarkers[0].Destroy();
            }
        }
        else if (rightVillageGroups.Contains(unitGroup))
        {
            rightVillageGroups.Remove(unitGroup);
            if (rightVillageGroups.Count <= 0)
            {
                OnVillageOccupied();
                objectiveMarkers[1].Destroy();
            }
        }

        // This check runs after every wipe-out and requires both lists to be empty.
        if (leftVillageGroups.Count <= 0 && rightVillageGroups.Count <= 0)
            m.OnObjectiveCompleted(objective);
    }

    /// <summary>
    /// The null check ties this skip to the third objective's state, whose groups share the obj4
    /// reveal done in Obj3's start.
    /// </summary>
    public override void OnSkipObjective()
    {
        // Only wipe the north villages when the third objective is no longer active
        if (m.thirdObjective != null)
            return;

        // Wipe out all North village units
        List<UnitGroup> unitGroups = GameLogic.instance.unitGroups.Values.Where(u => u.GetActiveUnitCount() > 0 && u.GetUnitGroupAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy && u.name.Contains("obj4")).ToList();
        MissionHelper.WipeUnitGroups(unitGroups);
    }
}
