using UnityEngine;
using Data.Rework;

/// <summary>
/// Represents a single pairing of an APC unit and a towable unit to be towed. Combat, pairing and movement behaviour handled through instances of this class.
/// </summary>
public class TowingAPC
{
    /// <summary>
    /// Flag describing if the APC unit should execute the command currently active on the group next frame.
    /// </summary>
    private bool doExecuteGroupCommandOnAPC = false;

    /// <summary>
    /// Flag describing if the APC unit should try to guard the towable unit in the next frame.
    /// </summary>
    private bool doSetAPCToGuardTowable = false;

    /// <summary>
    /// Flag describing if the APC unit detached from its towable because of temporary combat action and not because of a manual group command.
    /// </summary>
    private bool isTemporaryCombatDetach = false;

    /// <summary>
    /// Flag that indicates if the APC is on the way to the towable unit or already towing it around.
    /// </summary>
    private bool apcOnWayToTowable = false;

    /// <summary>
    /// APC that is paired with this instance for towing.
    /// </summary>
    public ServerUnit APC { get; private set; }

    /// <summary>
    /// Towable that is paired with this instance for towing.
    /// </summary>
    public ServerUnit Towable { get; private set; }

    /// <summary>
    /// The unit group this instance belongs to.
    /// </summary>
    public UnitGroup UnitGroup { get; private set; }

    /// <summary>
    /// The overarching GroupAPCTowing this instance belongs to.
    /// </summary>
    public GroupAPCTowing GroupTowing { get; private set; }

    /// <summary>
    /// Flag that indicates if the APC currently has towing capabilities.
    /// </summary>
    public bool CanAPCTow
    {
        get
        {
            if (!IsAPCValid)
            {
                return false;
            }
            return !IsTowingActive;
        }
    }
    /// <summary>
    /// Flag indicating instantly if the APC can move, is alive, is not abandoned and has no master unit.
    /// </summary>
    public bool IsAPCValid
    {
        get
        {
            return ValidateAPC(APC);
        }
    }

    /// <summary>
    /// Flag that indicates that the APC is currently towing another unit while moving or awaiting a move command.
    /// </summary>
    public bool IsTowingActive
    {
        get
        {
            // Counts both the hitched state and the approach, so a combat detach also cancels an
            // APC still driving to the towable.
            return Towable != null && (APC.state.slaveUnit == Towable || ApcOnWayToTowable);
        }
    }

    /// <summary>
    /// Flag that indicates if the towable unit should try to engage enemies or not.
    /// </summary>
    public bool DoSeekTowableEngagement
    {
        get
        {
            return IsTowingActive && !Towable.IsAbandoned();
        }
    }

    /// <summary>
    /// Flag that indicates if the APC currently is in combat.
    /// </summary>
    public bool IsInCombat
    {
        get
        {
            // Group combat alone is enough, even when the APC itself is out of combat.
            return this.UnitGroup.isGroupInCombat || (APC != null && !APC.state.isOutOfCombat);
        }
    }

    /// <summary>
    /// Flag that indicates if the APC needs to handle persuit or engagement in combat.
    /// </summary>
    public bool NeedToEngage
    {
        get
        {
            return IsInCombat && DoSeekTowableEngagement;
        }
    }

    /// <summary>
    /// Flag indicating instantly that the APC is on its way to tow the other unit.
    /// </summary>
    public bool ApcOnWayToTowable
    {
        get
        {
            return apcOnWayToTowable;
        }
        set
        {
            apcOnWayToTowable = value;
            if (Towable != null)
            {
                // Keeps the towable's incomingTowingUnit in step with this flag. This only applies
                // while Towable is set.
                Towable.state.incomingTowingUnit = apcOnWayToTowable ? APC : null;
            }
        }
    }

    public TowingAPC(UnitGroup unitGroup, ServerUnit apc, ServerUnit towable = null)
    {
        this.UnitGroup = unitGroup;
        this.GroupTowing = unitGroup.APCTowing;
        this.APC = apc;

        // Runs the full assignment, so the tow command is issued at once. If it is rejected, the
        // instance keeps the APC with no towable.
        if (towable != null)
        {
            AssignTowable(towable);
        }
    }

    /// <summary>
    /// Update APC behaviour here. Do nothing when APC invalid.
    /// Handle combat immersive handling.
    /// </summary>
    public void Update()
    {
        // Clears the en-route flag once the APC has hitched, and does so before the validity check
        // so it still updates while the APC is invalid.
        if (ApcOnWayToTowable && APC.state.slaveUnit == Towable)
        {
            ApcOnWayToTowable = false;
        }

        // While the APC is invalid, the deferred flags stay set and run once it becomes valid
        // again.
        if (!IsAPCValid)
        {
            return;
        }

        // These flags are set by command finalize callbacks and handled here on the next Update,
        // not inside the callback.
        if (doExecuteGroupCommandOnAPC)
        {
            ExecuteGroupCommandOnAPC();
        }
        if (doSetAPCToGuardTowable)
        {
            SetAPCToGuardTowable();
        }

        // Marked as a temporary detach so that towing resumes after combat. A player-issued untow
        // leaves the flag unset and is never undone here.
        if (NeedToEngage)
        {
            UntowTowable();
            isTemporaryCombatDetach = true;
        }
        else if (isTemporaryCombatDetach && !IsInCombat)
        {
            RequestTowableTow();
            isTemporaryCombatDetach = false;
        }
    }

    /// <summary>
    /// Resets everything on this instance except the UnitGroup and GroupTowing.
    /// </summary>
    private void Reset()
    {
        ApcOnWayToTowable = false;
        Towable = null;
        isTemporaryCombatDetach = false;
        if (APC != null)
        {
            APC.State.behaviour = UnitState.Behaviour.Offensive;
        }
    }

    /// <summary>
    /// Validates the given unit if it is a usable APC or not
    /// </summary>
    /// <param name="apc">ServerUnit to validate</param>
    public bool ValidateAPC(ServerUnit apc)
    {
        bool isInvalid = apc == null
            || apc.IsDeadOrDestroyed
            || apc.IsAbandoned()
            || !apc.CanMove()
            || apc.HasMasterUnit();

        return !isInvalid;
    }

    /// <summary>
    /// Assigns the given Towable for towing if possible and returns true if sucessful. Assigned towable will be removed from free towables of the associated GroupAPCTowing.
    /// </summary>
    /// <param name="towable">ServerUnit to assign</param>
    public bool AssignTowable(ServerUnit towable)
    {
        // A towable may be paired with only one APC.
        if (GroupTowing.GetCurrentAPCForTowable(towable) != null)
        {
            return false;
        }
        if (APC == null)
        {
            return false;
        }
        Unit.UnitAlignment alignment = towable.GetUnitAlignment(APC.GetPlayer().ident);
        // Rejects towables the island check flags relative to the APC's position, Heavy towing
        // classes, and units that are neither own nor allied.
        if (APC == null
            || towable.CheckIsOnIsland(APC.ServerPosition, 50, BlockMap.EBlockFlag.RestrictVehicle)
            || towable.prototype.towingClass == TowingClass.Heavy
            || alignment != Unit.UnitAlignment.Own && alignment != Unit.UnitAlignment.Allied)
        {
            return false;
        }
        this.Towable = towable;
        // The APC is Defensive while paired; Reset restores Offensive.
        APC.State.behaviour = UnitState.Behaviour.Defensive;
        GroupTowing.RemoveFreeTowable(towable);
        if (this.UnitGroup != null && APC.unitGroup == null)
        {
            AddToUnitGroup(this.UnitGroup, APC);
        }

        RequestTowableTow();
        return true;
    }

    /// <summary>
    /// Deassigns any towable from this instance.
    /// </summary>
    public void DeassignTowable()
    {
        if (this.UnitGroup != null && Towable != null)
        {
            // A pending capture of the towable is finalized to this group before it is released.
            VehicleCapture capture = this.UnitGroup.GetPlayer().PendingVehicleCaptures.Find(sc => sc.VehicleToCapture == Towable);
            if (capture != null)
            {
                capture.FinalizeStationaryCapture(this.UnitGroup);
            }

            // Only towables that still have crew go back to the free pool.
            if (Towable.CrewManager.GetActiveCrewNumber() > 0)
            {
                GroupTowing.TryAddFreeTowable(Towable);
            }
        }

        // Reset clears Towable, so the checks above must run first.
        Reset();
        if (IsAPCValid && this.UnitGroup != null)
        {
            AddToUnitGroup(this.UnitGroup, APC);
        }
    }

    /// <summary>
    /// Issues a RequestTow command on the APC to towable this instances Towable.
    /// </summary>
    public void RequestTowableTow()
    {
        UnitCommand command = new UnitCommand(UnitCommandType.RequestTow, Towable);
        // Taking the APC out of its group stops group orders from overriding the tow command.
        if (APC.unitGroup != null)
        {
            RemoveFromUnitGroup(APC.unitGroup, APC);
        }
        // When the tow finishes, the next Update reapplies the group's current command to the APC.
        command.FinalizeDelegate = (ServerUnit executor, UnitCommand c) =>
        {
            doExecuteGroupCommandOnAPC = true;
        };
        APC.ExecuteCommand(command, true);
        // Set after the command so the towable's incomingTowingUnit points to this APC.
        ApcOnWayToTowable = true;

        Towable.ExecuteCommand(new UnitCommand(UnitCommandType.SetDefensive), true);
    }

    /// <summary>
    /// Issues a UnTow command on the APC to let it loose, but only when it is towing the assigned Towable right now. If not, nothing happens. This way we ensure no other command that was given from the player is overwritten.
    /// </summary>
    public void UntowTowable()
    {
        // Does nothing unless hitched or en route, so player orders given to the APC are not
        // overwritten.
        if (!IsTowingActive)
        {
            return;
        }
        UnitCommand command = new UnitCommand(UnitCommandType.UnTow, Towable);
        command.FinalizeDelegate = (ServerUnit executor, UnitCommand c) =>
        {
            // After unhitching, the APC follows the towable on the next Update to guard it.
            doSetAPCToGuardTowable = true;
        };
        APC.ExecuteCommand(command, true);
        ApcOnWayToTowable = false;
    }
    /// <summary>
    /// Tries to add the APC unit to its group and then issues the current command situation of the group to it, i.e. refreshes the currently executed group command on the APC.
    /// </summary>
    public void ExecuteGroupCommandOnAPC()
    {
        if (APC.unitGroup == null)
        {
            AddToUnitGroup(this.UnitGroup, APC);
        }
        APC.unitGroup.ExecuteCurrentCommandOnNewUnit(APC);
        doExecuteGroupCommandOnAPC = false;
    }

    /// <summary>
    /// Removes the APC unit from its group and lets it follow the current Towable to guard it.
    /// </summary>
    public void SetAPCToGuardTowable()
    {
        if (APC.unitGroup != null)
        {
            RemoveFromUnitGroup(APC.unitGroup, APC);
        }
        APC.ExecuteCommand(new UnitCommand(UnitCommandType.FollowUnit, Towable), true);
        doSetAPCToGuardTowable = false;
    }

    /// <summary>
    /// Helper method to add the given ServerUnit to the given UnitGroup.
    /// </summary>
    /// <param name="unit">ServerUnit that is not part of the target group yet</param>
    /// <param name="group">UnitGroup to add the unit to</param>
    private void AddToUnitGroup(UnitGroup group, ServerUnit unit)
    {
        // The membership check prevents adding the same unit twice.
        if (!group.HasUnit(unit))
        {
            group.AddUnit(unit, true);
        }
    }

    /// <summary>
    /// Helper method to remove the given ServerUnit from the given UnitGroup.
    /// </summary>
    /// <param name="group">UnitGroup that contains this unit</param>
    /// <param name="unit">ServerUnit in the unit group</param>
    private void RemoveFromUnitGroup(UnitGroup group, ServerUnit unit)
    {
        if (group.HasUnit(unit))
        {
            group.RemoveUnit(unit);
        }
    }

    /// <summary>
    /// Returns the distance between the two units powered up (squared), negative value when Towable and/or APC undefined.
    /// </summary>
    public float GetSqrDistanceBetweenAPCAndTowable()
    {
        if (APC == null || Towable == null)
        {
            // Squared distances are never negative, so -1 cannot be mistaken for a real distance.
            return -1;
        }
        // A unit 3 along x and 4 along z from the other gives 25, with no square root; compare it
        // against a squared threshold.
        return Vector3.SqrMagnitude(APC.ServerPosition - Towable.ServerPosition);
    }
}
