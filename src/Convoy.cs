/*
 * Moves a unit group as a column. The first member still being processed leads with a move or path
 * command, and each later member follows the member processed just before it. The constructor
 * picks leader and follower command types from whether a path is given and from the options. Each
 * ServerUpdate syncs membership with the container group, gives new members a copy of the group
 * command, and reissues commands when a member's role or followed unit changes. It also holds
 * followers near a stopped predecessor. Arrival is reported per leader through OnLeaderArrived, or
 * once the whole convoy has stopped when NotifyFullStop is set.
 */
using UnityEngine;

class Convoy : MovementGroup
{
    BlockMap.EBlockFlag blockOverride;
    UnitGroup containerGroup;
    float formUpRange;
    ConvoyOptions options;
    UnitCommand.UnitCommandDelegate leaderArriveDelegate;

    /// <summary>
    /// leaderCommand goes to a member with no predecessor, and followCommand goes to every other
    /// member.
    /// </summary>
    UnitCommandType leaderCommand;
    UnitCommandType followCommand;

    private Convoy() { }
    /// <summary>
    /// The shared command filled in here is the template duplicated for every member in
    /// SetupMember.
    /// </summary>
    internal Convoy(UnitGroup containerGroup, BlockMap.EBlockFlag blockOverride, Vector3 target, SplineData path, ConvoyOptions options, float followRange, float formUpRange, UnitCommand.UnitCommandDelegate leaderArriveDelegate)
    : base(
        containerGroup.units,
        path == null ? UnitCommandType.FollowUnit : UnitCommandType.FollowSplineHQ,
        null
        )
    {
        this.mode = Mode.Convoy;
        this.formUpRange = formUpRange;
        this.blockOverride = blockOverride;
        this.containerGroup = containerGroup;
        this.options = options;
        this.leaderArriveDelegate = leaderArriveDelegate;

        if (path == null)
            CreateConvoyToLocation(target, followRange, options);
        else
            CreateConvoyForPath(path, followRange, options);
    }

    private void CreateConvoyToLocation(Vector3 target, float range, ConvoyOptions options)
    {
        this.command.targetPoint = target;
        this.command.range = range;
        this.command.blockOverride = blockOverride;
        this.command.group = this;

        leaderCommand = UnitCommandType.MoveToPoint;
        followCommand = UnitCommandType.FollowUnit;
    }

    private void CreateConvoyForPath(SplineData spline, float range, ConvoyOptions options)
    {
        this.command.spline = spline;
        this.command.range = range;
        this.command.blockOverride = blockOverride;
        this.command.group = this;

        // The FollowSpline flag chooses spline-following commands; otherwise members move on the
        // path.
        if (options.HasFlag(ConvoyOptions.FollowSpline))
        {
            leaderCommand = UnitCommandType.FollowSpline;
            followCommand = UnitCommandType.FollowUnitOnSpline;
        }
        else
        {
            leaderCommand = UnitCommandType.MoveOnPath;
            followCommand = UnitCommandType.FollowUnitOnPath;
        }
    }

    /// <summary>
    /// Completion of every member's command, followers included, is routed to OnLeaderArrived,
    /// which filters out the followers. Critical immunity and auto-unload blocking are set from the
    /// options each time a member is set up.
    /// </summary>
    void SetupMember(MovementMember member, ServerUnit followUnit)
    {
        UnitCommand duplicatedCommand = UnitCommand.Duplicate(this.command);
        duplicatedCommand.commandType = followUnit == null ? this.leaderCommand : this.followCommand;
        duplicatedCommand.targetUnit = followUnit;
        duplicatedCommand.group = this;
        duplicatedCommand.CompletionDelegate += this.OnLeaderArrived;
        member.precalculatedUnitCommand = duplicatedCommand;
        member.unit.ExecuteCommand(member.precalculatedUnitCommand);
        member.unit.state.isImmuneToCritical = !options.HasFlag(ConvoyOptions.AllowCriticalDamage);
        member.unit.state.blockedAutoUnload = !options.HasFlag(ConvoyOptions.AllowCrewUnload);
    }
    
    /// <summary>
    /// Returns false on every path.
    /// </summary>
    internal override bool ServerUpdate()
    {
        // Validate members
        if (containerGroup != null)
        {
            // New units appear in the group when e.g. transport is complete
            for (int i = 0; i < containerGroup.units.Count; i++)
            {
                // Container units not yet in this convoy are taken from their current movement
                // group and joined here.
                if (memberList.FindIndex(m => m.unit == containerGroup.units[i]) < 0)
                {
                    containerGroup.units[i].LeaveMovementGroup();
                    containerGroup.units[i].JoinMovementGroup(this);
                }
            }

            // Members might lose connection to the container group, so check all current members against it
            if (options.HasFlag(ConvoyOptions.ValidateContainerGroup))
            {
                // Iterating backwards keeps RemoveAt from skipping the next member.
                for (int i = memberList.Count - 1; i >= 0; i--)
                {
                    if (containerGroup.units.FindIndex(u => u == memberList[i].unit) < 0)
                        memberList.RemoveAt(i);
                }
            }
        }

        if (memberList.Count <= 0)
            return false;

        UpdateStanceAndMaxSpeed();

        bool convoyArrived = true;

        ServerUnit followUnit = null;
        // followUnit carries the chain. Skipped members never become followUnit, so with A arrived
        // and KeepArrived unset in A, B, C, B leads and C follows B.
        for (int i = 0, c = memberList.Count; i < c; ++i)
        {
            if (!IsValidMovementMember(memberList[i]))
                continue;

            if (memberList[i].hasArrived && !options.HasFlag(ConvoyOptions.KeepArrived))
                continue;

            var wantedUnitCommandType = followUnit == null ? this.leaderCommand : this.followCommand;

            // precalculatedUnitCommand == null is true when new members join, duplicate the squad command for them
            if (memberList[i].precalculatedUnitCommand == null)
            {
                SetupMember(memberList[i], followUnit);
            }
            // Check if wrong command type, don't accept command switch back to Moving after unit has calculated a command from simulation
            else if (memberList[i].precalculatedUnitCommand.commandType != wantedUnitCommandType ||
                (memberList[i].precalculatedUnitCommand.targetUnit != followUnit))
            {
                // A clone with the new type and target replaces the stored command and is
                // executed, so the member's role tracks its current position in the chain.
                var tmp = UnitCommand.Clone(memberList[i].precalculatedUnitCommand);
                tmp.commandType = followUnit == null ? this.leaderCommand : this.followCommand;
                tmp.targetUnit = followUnit;
                memberList[i].precalculatedUnitCommand = tmp;
                memberList[i].unit.ExecuteCommand(memberList[i].precalculatedUnitCommand);
            }

            if (followUnit != null)
            {
                // The predecessor counts as holding if it waits for the group or is not moving. In
                // FollowUnitOnSpline mode it always counts as holding.
                bool followUnitIsHolding = followUnit.isWaitingForGroup || followUnit.state.currentDriverState.movementSpeed <= 0 || followCommand == UnitCommandType.FollowUnitOnSpline;

                ServerUnit unit = memberList[i].unit;
                if (followUnitIsHolding)
                {
                    // The squared range uses formUpRange when it is positive, otherwise 1.3 × the
                    // sum of both avoidMinRange values. For example, 4 and 6 give 13, which
                    // squares to 169.
                    float range = formUpRange > 0 ? Utils.Sqr(formUpRange) : Utils.Sqr(1.3f * (unit.prototype.avoidMinRange + followUnit.prototype.avoidMinRange));
                    float unitDistSqrd = ((Kite.Vec2)(unit.ServerPosition - followUnit.ServerPosition)).sqrMagnitude;
                    followUnitIsHolding = unitDistSqrd < range;
                    unit.waitForConvoy = followUnitIsHolding;
                    // The convoy has not arrived while any follower is out of range or still
                    // moving.
                    if (!followUnitIsHolding || unit.state.currentDriverState.movementSpeed > 0)
                    {
                        convoyArrived = false;
                    }
                }
                else
                {
                    unit.waitForConvoy = followUnitIsHolding;
                    convoyArrived = false;
                }
            }
            else if (!memberList[i].hasArrived)
            {
                convoyArrived = false;
            }
            followUnit = memberList[i].unit;
        }

        // With NotifyFullStop, the delegate gets a null executor and fires on every tick while the
        // whole convoy has arrived.
        if (convoyArrived && leaderArriveDelegate != null && options.HasFlag(ConvoyOptions.NotifyFullStop))
        {
            leaderArriveDelegate(null, this.command);
        }

        return false;
    }

    /// <summary>
    /// A member is marked arrived only when the finished command is its current one and has no unit
    /// target, so follower completions are ignored. Without NotifyFullStop, each such arrival
    /// notifies the delegate.
    /// </summary>
    internal void OnLeaderArrived(ServerUnit executor, UnitCommand command)
    {
        for (int i = 0, c = memberList.Count; i < c; ++i)
        {
            if (memberList[i].unit == executor)
            {
                // It could be a convoy with a final destination following a unit, so we don't want to notify that we've arrived (for repair queue etc)
                if (memberList[i].precalculatedUnitCommand == command && !command.IncludesUnitTarget())
                {
                    memberList[i].hasArrived = true;
                    if (leaderArriveDelegate != null && !options.HasFlag(ConvoyOptions.NotifyFullStop))
                    {
                        leaderArriveDelegate(executor, command);
                    }

                }
                break;
            }
        }
    }

    internal override void Disband()
    {
        base.Disband();
        // Clearing containerGroup stops ServerUpdate from syncing membership.
        this.containerGroup = null;
    }
}
