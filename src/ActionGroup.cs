/*
 * Turns one player command into a coordinated group action. CreatePlayerAction sets action mode,
 * stores the command, installs the inclusive validators and then runs the inherited creation
 * steps. CreateMoveCommand first gives each member its own copy of the command and executes it at
 * once. It then swaps in the operational validators, which accept a member only while that copy is
 * still the unit's current or queued command. Members that fail are dropped and a shared path is
 * searched from the group centre to the target; when the path has at least two points, each
 * remaining member gets its formation offset and an arrival callback.
 */
using System.Collections.Generic;
using UnityEngine;
using Kite;

internal class ActionGroup : MovementGroup
{
    /// <summary>
    /// Both inclusive validators use IsActiveMemberImpl for plain and movement membership alike;
    /// being static, they are shared by every action group.
    /// </summary>
    private static readonly MemberValidator allInclusiveIsValidMember = new MemberValidator(IsActiveMemberImpl);
    private static readonly MemberValidator allInclusiveIsValidMovementMember = new MemberValidator(IsActiveMemberImpl);

    /// <summary>
    /// The operational validators add CheckCommandInUnit, so they only give sensible answers after
    /// PrepareParallelAction has stored and executed each member's precalculated command.
    /// </summary>
    private static readonly MemberValidator operationalIsValidMember = new MemberValidator(IsOperationalMemberImpl);
    private static readonly MemberValidator operationalIsValidMovementMember = new MemberValidator(IsOperationalMovementMemberImpl);

    public ActionGroup() { }

    internal static MovementGroup CreatePlayerAction(List<ServerUnit> members, UnitCommand command)
    {
        ActionGroup actionGroup = new ActionGroup();
        actionGroup.mode = Mode.Action;
        actionGroup.command = command;
        // Inclusive validators come first because members have no precalculated command yet when
        // Create admits them.
        actionGroup.SetInclusiveMemberValidators();
        actionGroup.Create(members);
        actionGroup.CreateCommand();
        return actionGroup;
    }
    protected void SetInclusiveMemberValidators()
    {
        IsValidMember = allInclusiveIsValidMember;
        IsValidMovementMember = allInclusiveIsValidMovementMember;
    }
    protected void SetOperationalMemberValidators()
    {
        IsValidMember = operationalIsValidMember;
        IsValidMovementMember = operationalIsValidMovementMember;
    }

    private void PrepareMember(MovementMember mm, UnitCommand command, float scalingFactor = 1f)
    {
        // A duplicate per member keeps the later per-member edits to target point, offset, group
        // and completion delegate off the shared group command.
        UnitCommand unitCommand = UnitCommand.Duplicate(command);
        mm.precalculatedUnitCommand = unitCommand;
    }
    private void SetupMemberOffset(MovementMember mm, float scalingFactor = 1f)
    {
        Vector3 offset = scalingFactor * (Vector3)mm.offset;
        // Scales the stored offset, turns it about the up axis by groupTurn and adds it to the
        // group target; with groupTurn 0, as CreateMoveCommand sets it, offset (1,0,0) and scale 2
        // give the target plus (2,0,0).
        mm.precalculatedUnitCommand.targetPoint = this.command.targetPoint + Quaternion.AngleAxis(groupTurn, Vector3.up) * offset;
    }
    protected override void CreateMoveCommand(UnitCommand command, float scalingFactor = 1, int maxUnitPerRow = 3, float dragVectorLength = 0)
    {
        groupTurn = 0;
        arriveGroupHeading = Angle.Zero;

        expliciteGroupAlignment = true;
        Path path = new Path();

        List<ServerUnit> exclusionList = new List<ServerUnit>();
        BlockMap.EBlockFlag movementFlags = BlockMap.EBlockFlag.MapEdge;
        // Starting at 1 keeps the pathfinding size at least 1 whatever the members' unit sizes.
        float maxUnitSize = 1;

        // Commands are issued before the validator swap because the operational validators look
        // the precalculated command up in the unit.
        PrepareParallelAction();
        SetOperationalMemberValidators();
        // Walking backwards lets RemoveAt drop a member without shifting entries not yet visited.
        for (int i = memberList.Count - 1; i >= 0; i--)
        {
            MovementMember mm = memberList[i];

            if (! IsValidMember(mm))
            {
                exclusionList.Add(mm.unit);
                memberList.RemoveAt(i);
            }
            else
            {
                mm.shouldReceiveCommonPath = true;
                movementFlags |= Path.GetMovementFlags(mm.unit, command.blockOverride);
                maxUnitSize = Mathf.Max(maxUnitSize, mm.unit.prototype.unitSize);
            }
        }
        UpdateGroupCenter(true);
        float pathfindingSize = maxUnitSize;
        // MapEdge is always among the flags; the command's blockOverride bits are masked out only
        // here, after every member's flags have been OR'd in.
        FindGroupPath(path, groupCenter, (Vec2)command.targetPoint, pathfindingSize, movementFlags & ~command.blockOverride);
        int pathLength = groupPath.Count;
        // With fewer than two path points the members keep the commands already executed, without
        // offsets or arrival callbacks.
        if (pathLength >= 2)
        {
            for (int i = 0, l = memberList.Count; i < l; i++)
            {
                MovementMember mm = memberList[i];

                // This member does not follow the common path; don't setup common targetpoint for it.
                if (!mm.shouldReceiveCommonPath)
                {
                    continue;
                }

                if (IsValidMovementMember(mm))
                {
                    SetupMemberOffset(mm, scalingFactor);
                    // The member's formation point minus the shared target is stored as its
                    // offset, turned back by the arrival heading (zero here), and the target is
                    // reset so every member heads for the same point.
                    Vec2 moveNormal = (Vec2)(mm.precalculatedUnitCommand.targetPoint - command.targetPoint);
                    mm.precalculatedUnitCommand.offset = Vec2.Rotate(moveNormal, -arriveGroupHeading.degrees);
                    mm.precalculatedUnitCommand.targetPoint = command.targetPoint;
                }
                else
                {
                    // A member that fails the movement check is detached from the group with a
                    // zero offset but still reports arrival.
                    mm.precalculatedUnitCommand.group = null;
                    mm.precalculatedUnitCommand.offset = (Vec2)Vector3.zero;
                }
                mm.precalculatedUnitCommand.CompletionDelegate += OnMemberArrived;
            }         
        }
    }

    static bool IsOperationalMemberImpl(MovementMember mm)
    {
        if (!IsValidMemberImpl(mm))
            return false;
        return CheckCommandInUnit(mm.unit, mm.precalculatedUnitCommand);
    }
    static bool IsOperationalMovementMemberImpl(MovementMember mm)
    {
        if (!IsValidMovementMemberImpl(mm))
            return false;
        return CheckCommandInUnit(mm.unit, mm.precalculatedUnitCommand);
    }

    static bool CheckCommandInUnit(ServerUnit unit, UnitCommand command)
    {
        // Matches the exact command object: current command first, otherwise a search of the
        // queue.
        if (unit.currentCommand == command) return true;
        return unit.FindCommandInQueue(command);
    }

    private void PrepareParallelAction()
    {
        for (int i = 0, l = memberList.Count; i < l; i++)
        {
            MovementMember mm = memberList[i];
            PrepareMember(mm, command);
            mm.precalculatedUnitCommand.group = this;
            mm.unit.ExecuteCommand(mm.precalculatedUnitCommand, true);
        }
    }
}
