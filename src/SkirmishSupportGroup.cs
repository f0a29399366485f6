/*
 * Skirmish AI support units are pooled per unit group and dispatched to units that ask for
 * support. FindAssignSupportUnitToTarget sends the nearest idle capable unit. If all capable units
 * are busy, it records the target with the time it started waiting, and when a support unit
 * finishes, its callback hands it the first waiting target it can serve. Update returns units that
 * finished or whose target died, removes non-operational ones and drops targets that have waited
 * too long.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class SkirmishSupportGroup
{
    public UnitGroup UnitGroup { get; private set; }

    public bool HasAnyAvailableSupportUnits
    {
        get { return SupportUnits.Any( su => !su.IsSupportInProgress && su.IsValid); }
    }

    public List<SkirmishSupportUnit> SupportUnits
    {
        get
        {
            return supportUnits;
        }

        set
        {
            supportUnits = value;
        }
    }

    private List<SkirmishSupportUnit> supportUnits = new List<SkirmishSupportUnit>();
    /// <summary>
    /// Target mapped to the server time it first started waiting; repeated requests from the same
    /// target keep that original time.
    /// </summary>
    private Dictionary<ServerUnit, float> unitsWaitingForSupport = new Dictionary<ServerUnit, float>();
    /// <summary>
    /// Scratch list reused each tick, since entries cannot be removed from the dictionary while it
    /// is being enumerated.
    /// </summary>
    private List<ServerUnit> unitsToRemoveFromSupportWaiting = new List<ServerUnit>();

    public SkirmishSupportGroup(UnitGroup unitGroup)
    {
        UnitGroup = unitGroup;
    }

    public void Update()
    {
        // Backwards because RemoveSupportUnit takes the unit out of SupportUnits.
        for(int i = SupportUnits.Count - 1; i > -1; i--)
        {
            var su = SupportUnits[i];

            if(su.SupportFinalized || (su.Target != null && su.Target.IsDeadOrDestroyed))
            {
                su.ReturnToSupportGroup();
            }

            if(!su.IsOperational)
            {
                RemoveSupportUnit(su);
            }
        }

        RemoveExpiredTargets();
    }

    private void RemoveExpiredTargets()
    {
        foreach(var unit in unitsWaitingForSupport)
        {
            bool hasHigherPriority = unit.Key.state.incomingSkirmishSupportUnit != null;
            // Targets that already have an incoming support unit expire after waitForSupportTime,
            // and others after twice that. With a wait time of 10 and a start at 100, the first
            // expires after 110 and the second after 120.
            float targetExpireTime = hasHigherPriority ? unit.Value + MultiplayerPrototype.instance.skirmishSupport.waitForSupportTime : unit.Value + (MultiplayerPrototype.instance.skirmishSupport.waitForSupportTime * 2);

            if (targetExpireTime < GameLogic.serverTime)
            {
                unitsToRemoveFromSupportWaiting.Add(unit.Key);
            }
        }

        for (int i = unitsToRemoveFromSupportWaiting.Count - 1; i > -1; i--)
        {
            RemoveSupportTarget(unitsToRemoveFromSupportWaiting[i]);
        }

        unitsToRemoveFromSupportWaiting.Clear();
    }

    public void AddSupportUnit(ServerUnit unit)
    {
        if(TryGetSupportUnitInfoByUnit(unit) != null)
        {
            return;
        }

        SupportUnits.Add(new SkirmishSupportUnit(unit));
    }

    public void RemoveSupportUnit(ServerUnit unit)
    {
        RemoveSupportUnit(TryGetSupportUnitInfoByUnit(unit));
    }

    /// <summary>
    /// Passengers are unloaded standing and handed to the owning player's main group, which
    /// re-issues its current command to them. If the group has no skirmishAI or no main group is
    /// found, they are left unloaded.
    /// </summary>
    public void RemoveSupportUnit(SkirmishSupportUnit supportUnit)
    {
        supportUnit.ReturnToSupportGroup();
        SupportUnits.Remove(supportUnit);

        List<ServerUnit> unloadedUnits = new List<ServerUnit>();
        supportUnit.Unit.CrewManager.UnloadAllUnit(unloadedUnits, UnitState.Stance.Standing);

        if (UnitGroup.skirmishAI != null)
        {
            UnitGroup group = UnitGroup.skirmishAI.TryGetMainGroupOfPlayer(UnitGroup.GetPlayer());
            if (group != null)
            {
                foreach (ServerUnit unit in unloadedUnits)
                {
                    group.AddUnit(unit);
                }
                group.ExecuteCurrentCommandOnNewUnits(unloadedUnits);
            }
        }
    }

    private void RemoveSupportTarget(ServerUnit target)
    {
        if(target == null)
        {
            return;
        }

        unitsWaitingForSupport.Remove(target);
        // Clearing the marker lets FindAssignSupportUnitToTarget serve this target again.
        target.state.incomingSkirmishSupportUnit = null;
    }

    public bool HasAvailableSupportUnitForRequest(SupportRequestTypes supportType)
    {
        return SupportUnits.Any(su => !su.IsSupportInProgress && su.IsValid && su.CanProvideSupportOfType(supportType));
    }

    public bool HasAvailableSupportUnitOfType(SupportUnitTypes unitType)
    {
        return SupportUnits.Any(su => !su.IsSupportInProgress && su.IsValid && su.Type == unitType);
    }

    public bool HasSupportUnitOfType(SupportUnitTypes unitType)
    {
        return SupportUnits.Any(su => su.IsValid && su.Type == unitType);
    }

    public SkirmishSupportUnit TryGetSupportUnitInfoByUnit(ServerUnit unit)
    {
        return SupportUnits.Find(s => s.Unit == unit);
    }

    public SkirmishSupportUnit TryGetSupportUnit(ServerUnit target)
    {
        // Picks the nearest idle unit able to serve the target's request types, by squared
        // distance.
        var availableUnits = SupportUnits.Where(su => !su.IsSupportInProgress && su.CanProvideSupportOfType(target.GetSupportRequestTypes()));
        var nearestUnit = availableUnits.OrderBy(su => Vector3.SqrMagnitude(su.Unit.ServerPosition - target.ServerPosition));

        return nearestUnit.FirstOrDefault();
    }

    public SkirmishSupportUnit FindAssignSupportUnitToTarget(ServerUnit target)
    {
        // A target with a support unit already on the way is skipped.
        if(target.state.incomingSkirmishSupportUnit != null)
        {
            return null;
        }

        SkirmishSupportUnit availableSupportUnitInfo = TryGetSupportUnit(target);
        ServerUnit availableSupportUnit = availableSupportUnitInfo == null ? null : availableSupportUnitInfo.Unit;

        if (availableSupportUnitInfo == null || availableSupportUnit == null)
        {
            // Waiting is recorded only when an operational unit could serve the target later, so
            // targets nobody in the group can help are not queued.
            var groupHasSupportUnits = SupportUnits.Any(su => su.IsOperational && su.CanProvideSupportOfType(target.GetSupportRequestTypes()));

            if (groupHasSupportUnits && !unitsWaitingForSupport.ContainsKey(target))
            {
                unitsWaitingForSupport.Add(target, GameLogic.serverTime);
            }

            return null;
        }

        unitsWaitingForSupport.Remove(target);
        availableSupportUnitInfo.SendToSupport(target, OnSupportUnitFinishedSupport);
        return availableSupportUnitInfo;
    }

    public ServerUnit FindAssignTargetToSupportUnit(SkirmishSupportUnit supportUnit)
    {
        // Goes in dictionary enumeration order, which is not guaranteed to be arrival order;
        // returning right after Remove keeps the ElementAt indexes valid.
        for(int i = 0; i < unitsWaitingForSupport.Count; i ++)
        {
            var target = unitsWaitingForSupport.ElementAt(i).Key;

            if (!supportUnit.CanProvideSupportOfType(target.GetSupportRequestTypes()))
            {
                continue;
            }

            unitsWaitingForSupport.Remove(target);
            supportUnit.SendToSupport(target, OnSupportUnitFinishedSupport);
            return target;
        }

        return null;
    }

    /// <summary>
    /// Returns the move vector capped at length |distance - 50|, and ClampMagnitude only ever
    /// shortens. From 80 units away the result is 30 long, stopping 50 short. From 20 away it stays
    /// the full 20, since the cap of |20 - 50| = 30 is longer.
    /// </summary>
    public static Vector3 CalculateMovementTargetPositionOffset (Vector3 fromPosition, Vector3 toPosition)
    {
        var movementVector = toPosition - fromPosition;

        float magnitude = movementVector.magnitude;

        float distOffset = Mathf.Clamp(Mathf.Abs(magnitude - 50), 0, float.MaxValue);

        Vector3 clampedVector = Vector3.ClampMagnitude(movementVector, distOffset);
        return clampedVector;
    }

    /// <summary>
    /// Callback for SendToSupport: a finished unit immediately picks up a waiting target if one
    /// fits.
    /// </summary>
    private void OnSupportUnitFinishedSupport(SkirmishSupportUnit supportUnit)
    {
        FindAssignTargetToSupportUnit(supportUnit);
    }
}
