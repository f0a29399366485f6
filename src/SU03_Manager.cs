/*
 * Manages enemy groups that are held back until the player comes near: ReserveGroup keeps a set of
 * unit groups with the centres they had when added, hides them, and reveals them all at once when
 * a unit comes within the trigger distance or when forced. It also sends a group back to its
 * recorded spot once it finishes helping, and forgets groups that are wiped out.
 * ReserveGroupManager and DefenseGroupManager pass each mission event on to every group they hold,
 * and drop a group once it has no unit groups left. Call Add before Init, because Init only hides
 * the groups that are already registered.
 */
using Kite;
using System.Collections.Generic;
using UnityEngine;

public class ReserveGroup
{
    /// <summary>
    /// Goes from false to true the first time the groups are revealed, and no method here sets it
    /// back, so revealing happens once.
    /// </summary>
    private bool isActive;

    public ReserveGroup()
    {
        // Each unit group maps to its centre at the moment it was added, and that is the point it
        // is sent back to after helping.
        unitGroupDictionary = new Dictionary<UnitGroup, Vec2>();
        isActive = false;
    }

    public Dictionary<UnitGroup, Vec2> unitGroupDictionary { get; private set; }
    /// <summary>
    /// Stays null until Add receives a non-empty list, so log lines before that print no name.
    /// </summary>
    public string reserveGroupName { get; private set; }

    public void OnReserveGroupFinishedHelping(UnitGroup helperGroup)
    {
        foreach (UnitGroup unitGroup in unitGroupDictionary.Keys)
        {
            // Groups that are not members are ignored, and a member is sent on an attack move back
            // to the position recorded for it in Add.
            if (unitGroup == helperGroup)
            {
                Mission.instance.AttackMoveToPoint(helperGroup.name, (Vector3)unitGroupDictionary[unitGroup], MoveMode.EdgeWalk);
            }
        }
    }

    public void Add(List<UnitGroup> unitGroups)
    {
        foreach (UnitGroup unitGroup in unitGroups)
        {
            // Dictionary.Add throws on a duplicate key, so the same unit group cannot be
            // registered twice, even across separate calls.
            unitGroupDictionary.Add(unitGroup, unitGroup.center);
        }
        if (unitGroups.Count > 0)
        {
            // Only the first group's name is used, and only its single character at index 24; a
            // name shorter than 25 characters makes Substring throw.
            reserveGroupName = "ReserveGroup " + unitGroups[0].name.Substring(24, 1);
        }
    }

    public void UpdateVisibility(Vector3 unitPos, float triggerDistance)
    {
        if (isActive)
        {
            return;
        }

        foreach (UnitGroup unitGroup in unitGroupDictionary.Keys)
        {
            // The test is a strict less-than, so a unit exactly at triggerDistance does not
            // trigger the reveal.
            if ((unitGroup.center - (Vec2)unitPos).magnitude < triggerDistance)
            {
                isActive = true;
                Debug.Log($"<color=yellow>{reserveGroupName} is visible from now on.</color>");
                // One group in range is enough, and the loop below then shows every group in the
                // set, including distant ones.
                break;
            }
        }
        if (isActive)
        {
            foreach (UnitGroup unitGroup in unitGroupDictionary.Keys)
            {
                unitGroup.ShowUnitGroup(true);
            }
        }
    }

    /// <summary>
    /// Does the same reveal without a distance check, and shares isActive so later UpdateVisibility
    /// calls return at once.
    /// </summary>
    public void ForcedUpdateVisibility()
    {
        if (isActive)
        {
            return;
        }

        isActive = true;
        Debug.Log($"<color=yellow>{reserveGroupName} is visible from now on.</color>");
        foreach (UnitGroup unitGroup in unitGroupDictionary.Keys)
        {
            unitGroup.ShowUnitGroup(true);
        }
    }

    public void Init()
    {
        // Hides every group but leaves isActive unchanged, so calling this after a reveal hides
        // the groups and UpdateVisibility will not show them again.
        foreach (UnitGroup unitGroup in unitGroupDictionary.Keys)
        {
            unitGroup.ShowUnitGroup(false);
        }

        Debug.Log($"<color=green>{reserveGroupName}</color> has been initialized");
    }

    public void OnReserveGroupWipedOut(UnitGroup wipedGroup)
    {
        unitGroupDictionary.Remove(wipedGroup);
        // The count check runs even when wipedGroup was not a member, so an already empty reserve
        // group logs again on every call.
        if (unitGroupDictionary.Count <= 0)
        {
            Debug.Log($"<color=magenta>All groups in {reserveGroupName} has been wiped out.</color>");
        }
    }
}

public class ReserveGroupManager
{
    private List<ReserveGroup> reserveGroups;

    public ReserveGroupManager()
    {
        reserveGroups = new List<ReserveGroup>();
    }

    public void Add(ReserveGroup reserveGroup)
    {
        Add(new List<ReserveGroup> { reserveGroup });
    }

    public void Add(List<ReserveGroup> newReserveGroups)
    {
        reserveGroups.AddRange(newReserveGroups);
    }

    public void HandleReserveGroupFinishedHelping(UnitGroup helperGroup)
    {
        foreach (ReserveGroup reserveGroup in reserveGroups)
        {
            reserveGroup.OnReserveGroupFinishedHelping(helperGroup);
        }
    }

    public void HandleReserveGroupWipedOut(UnitGroup wipedGroup)
    {
        // Runs backwards so removing the current element does not shift entries that have not been
        // visited yet; every group still gets the notification first.
        for (int i = reserveGroups.Count - 1; i >= 0; i--)
        {
            ReserveGroup reserveGroup = reserveGroups[i];
            reserveGroup.OnReserveGroupWipedOut(wipedGroup);
            // A reserve group that was empty from the start is also dropped here on the first wipe
            // event.
            if (reserveGroup.unitGroupDictionary.Count <= 0)
            {
                reserveGroups.Remove(reserveGroup);
            }
        }
    }

    public void UpdateVisibility(Vector3 unitPos, float triggerDistance)
    {
        foreach (ReserveGroup reserveGroup in reserveGroups)
        {
            reserveGroup.UpdateVisibility(unitPos, triggerDistance);
        }
    }


    public void InitReserveGroups()
    {
        foreach (ReserveGroup reserveGroup in reserveGroups)
        {
            reserveGroup.Init();
        }
    }
}

public class DefenseGroupManager
{
    private List<DefenseGroup> defenseGroups;

    public DefenseGroupManager()
    {
        defenseGroups = new List<DefenseGroup>();
    }

    /// <summary>
    /// Forwards the update to each defense group on each call.
    /// </summary>
    public void Update()
    {
        foreach (DefenseGroup defenseGroup in defenseGroups)
        {
            defenseGroup.Update();
        }
    }

    public void Add(List<DefenseGroup> newDefenseGroups)
    {
        defenseGroups.AddRange(newDefenseGroups);
    }

    public void Add(DefenseGroup newDefenseGroup)
    {
        Add(new List<DefenseGroup> { newDefenseGroup });
    }

    public void InitDefenseGroups()
    {
        foreach (DefenseGroup defenseGroup in defenseGroups)
        {
            defenseGroup.Init();
        }
    }

    public void HandleDefenseGroupWipeOut(UnitGroup wipedGroup)
    {
        // Same backwards removal as the reserve manager, based on the DefenseGroup's own
        // defenseGroups list becoming empty.
        for (int i = defenseGroups.Count - 1; i >= 0; i--)
        {
            DefenseGroup defenseGroup = defenseGroups[i];
            defenseGroup.OnDefenseGroupWipeOut(wipedGroup);
            if (defenseGroup.defenseGroups.Count <= 0)
            {
                defenseGroups.Remove(defenseGroup);
            }
        }
    }

    public void HandleDefenseGroupCalledForAirSupport(UnitGroup callerGroup)
    {
        foreach (DefenseGroup defenseGroup in defenseGroups)
        {
            // Only the first defense group whose list holds the caller handles the request,
            // because of the break.
            if (defenseGroup.defenseGroups.Contains(callerGroup))
            {
                defenseGroup.OnDefenseGroupCalledForAirSupport(callerGroup);
                break;
            }
        }
    }

    public void UpdateVisibility(Vector3 unitPos, float triggerDistance)
    {
        foreach (DefenseGroup defenseGroup in defenseGroups)
        {
            defenseGroup.UpdateVisibility(unitPos, triggerDistance);
        }
    }

    public void OnUnitDied(ServerUnit unit)
    {
        foreach (DefenseGroup defenseGroup in defenseGroups)
        {
            // Only the first defense group that reports owning the unit is told about its death.
            if (defenseGroup.ContainsUnit(unit))
            {
                defenseGroup.OnUnitDied(unit);
                break;
            }
        }
    }
}
