/*
 * Pairs a unit group's transporter APCs with towable units the group may pull.
 * HandleAPCGettingIdle registers idle transporters as TowingAPC wrappers, and TryAddFreeTowable
 * fills the pool of candidate towables. Update runs once per tick: it hands a towable to a much
 * closer idle APC, advances each wrapper, drops dead towables and invalid APCs, and, outside
 * combat, gives every APC able to tow its current towable or the nearest candidate. Every distance
 * choice compares squared distances through OrderBy, so ties go to the earlier list entry.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class GroupAPCTowing
{
    /// <summary>
    /// One wrapper per APC unit, because HandleAPCGettingIdle adds a wrapper only when none holds
    /// that unit yet.
    /// </summary>
    public List<TowingAPC> towingAPCs = new List<TowingAPC>();
    /// <summary>
    /// Candidate towables; TryAddFreeTowable rejects duplicates and Update prunes dead entries.
    /// </summary>
    public List<ServerUnit> freeTowables = new List<ServerUnit>();

    private GroupAPCTowing() { }

    public GroupAPCTowing(UnitGroup unitGroup)
    {
        UnitGroup = unitGroup;
    }
    
    public UnitGroup UnitGroup { get; private set; }

    public void Update()
    {
        foreach (TowingAPC towingAPC in towingAPCs.ToList())
        {
            float distanceSqrFromCurrentTowable = towingAPC.GetSqrDistanceBetweenAPCAndTowable();
            
            // Rebalancing applies only while the APC is still driving to its towable and is more
            // than 50 units away, since 2500 is a squared distance.
            if (towingAPC.ApcOnWayToTowable &&
                distanceSqrFromCurrentTowable > 2500f)
            {
                ServerUnit currentTowable = towingAPC.Towable;
                
                // The search skips APCs that are already towing or cannot tow. If the current APC
                // qualifies, it gives an equal distance and fails the strict less-than below.
                TowingAPC closestAPC = TryGetClosestAPCForTowable(currentTowable);

                if (closestAPC != null)
                {
                    float sqrDistanceWithThatAPC =
                        Vector3.SqrMagnitude(currentTowable.ServerPosition - closestAPC.APC.ServerPosition);
                    
                    // The margin is taken on squared distances. A current 3600 (60 units) against
                    // 1000 gives 2600 > 2500, so the towable moves; a candidate at 1200 would not
                    // take it.
                    if (closestAPC != null && 
                        sqrDistanceWithThatAPC < distanceSqrFromCurrentTowable &&
                        Mathf.Abs(sqrDistanceWithThatAPC - distanceSqrFromCurrentTowable) >
                            2500f)
                    {
                        towingAPC.DeassignTowable();
                        closestAPC.AssignTowable(currentTowable);
                        
                        // The APC that lost its towable skips its own Update this tick.
                        continue;
                    }
                }
            }
            
            towingAPC.Update();
        }

        // These loops run backwards so that removals don't shift indices not yet visited.
        for (int i = towingAPCs.Count - 1; i > -1; i--)
        {
            TowingAPC towingAPC = towingAPCs[i];

            if (towingAPC.IsTowingActive && towingAPC.Towable.IsDeadOrDestroyed)
            {
                towingAPC.DeassignTowable();
            }
        }

        for (int i = freeTowables.Count - 1; i > -1; i--)
        {
            if (freeTowables[i].IsDeadOrDestroyed)
            {
                RemoveFreeTowable(freeTowables[i]);
            }
        }

        // Deassignment happens before RemoveAt because the wrapper is no longer reachable from
        // this class once it is removed.
        for (int i = towingAPCs.Count - 1; i > -1; i--)
        {
            TowingAPC towingAPC = towingAPCs[i];

            if (!towingAPC.IsAPCValid)
            {
                towingAPC.DeassignTowable();
                towingAPCs.RemoveAt(i);
            }
        }

        if (!UnitGroup.isGroupInCombat)
        {
            if (towingAPCs.Any(t => t.CanAPCTow))
            {
                var validTowingApcs = towingAPCs.Where(ta => ta.CanAPCTow);

                for (int i = validTowingApcs.Count() - 1; i > -1; i--)
                {
                    TowingAPC towingAPC = validTowingApcs.ElementAt(i);

                    // An APC that already has a towable gets the same one assigned again. Only
                    // APCs without one take the nearest free towable that CheckTowing accepts, and
                    // nothing happens when none is left.
                    ServerUnit towable = towingAPC.Towable ?? TryGetClosestTowableForAPC(towingAPC);

                    if (towable != null)
                        towingAPC.AssignTowable(towable);
                }
            }
        }
    }

    /// <summary>
    /// Returns whether the unit was added. A unit is rejected when it is already pooled, being
    /// towed, fortified, or neither neutral nor owned relative to the group's player.
    /// </summary>
    public bool TryAddFreeTowable(ServerUnit unit)
    {
        Unit.UnitAlignment unitAlignment = unit.GetUnitAlignment(UnitGroup.GetPlayer().ident);
        
        bool canAddUnit = unit.Prototype.IsTowed() && !unit.IsBeingTowed() && 
                          !freeTowables.Contains(unit) && !unit.state.isFortified &&
                          (unitAlignment == Unit.UnitAlignment.Neutral || unitAlignment == Unit.UnitAlignment.Own);
        
        if (canAddUnit)
        {
            freeTowables.Add(unit);
        }

        return canAddUnit;
    }

    public void RemoveFreeTowable(ServerUnit unit)
    {
        freeTowables.Remove(unit);
    }

    /// <summary>
    /// Only Transporter units count. A known APC takes the nearest free towable if one exists and
    /// is left alone otherwise. An unknown APC is wrapped and registered, with a null towable when
    /// none is found.
    /// </summary>
    public void HandleAPCGettingIdle(ServerUnit apc)
    {
        if (apc == null || apc.prototype.subtype != Subtype.Transporter) return;

        TowingAPC unitTowingAPC = towingAPCs.Find(t => t.APC == apc);

        ServerUnit freeTowable = TryGetClosestFreeTowable(apc);

        if (unitTowingAPC != null && freeTowable != null)
        {
            unitTowingAPC.AssignTowable(freeTowable);
        }
        else if (unitTowingAPC == null)
        {
            towingAPCs.Add(new TowingAPC(UnitGroup, apc, freeTowable));
        }
    }

    /// <summary>
    /// Same search as TryGetClosestTowableForAPC, but measured from a plain unit instead of a
    /// wrapper.
    /// </summary>
    public ServerUnit TryGetClosestFreeTowable(ServerUnit tractor)
    {
        // Returns null when no free towable passes the towing check.
        return freeTowables.Where(ft => ServerUnit.CheckTowing(tractor, ft)).OrderBy(ft => 
                Vector3.SqrMagnitude(tractor.ServerPosition - ft.ServerPosition)).FirstOrDefault();
    }
    
    public ServerUnit TryGetClosestTowableForAPC(TowingAPC towingAPC)
    {
        return freeTowables.Where(ft => ServerUnit.CheckTowing(towingAPC.APC, ft))
            .OrderBy(ft => Vector3.SqrMagnitude(ft.ServerPosition - towingAPC.APC.ServerPosition))
            .FirstOrDefault();
    }
    
    /// <summary>
    /// Despite the name, returns the APC already assigned to this towable when there is one, and
    /// searches for the nearest idle APC only otherwise.
    /// </summary>
    public TowingAPC TryGetClosestAPCForTowableIfFree(ServerUnit towable)
    {
        TowingAPC existingTowableAPC = GetCurrentAPCForTowable(towable);

        if (existingTowableAPC != null)
        {
            return existingTowableAPC;
        }

        return TryGetClosestAPCForTowable(towable);
    }
    
    /// <summary>
    /// A candidate must not be towing, must be able to tow, and must pass CheckTowing for this
    /// towable; returns null when none qualifies.
    /// </summary>
    public TowingAPC TryGetClosestAPCForTowable(ServerUnit towable)
    {
        return towingAPCs.Where(ta => !ta.IsTowingActive && ta.CanAPCTow && ServerUnit.CheckTowing(ta.APC, towable))
            .OrderBy(ta => Vector3.SqrMagnitude(towable.ServerPosition - ta.APC.ServerPosition)).FirstOrDefault();
    }
    
    public TowingAPC GetCurrentAPCForTowable(ServerUnit towable)
    {
        return towingAPCs.Find(ta => ta.Towable == towable);
    }
}
