/*
 * Gives a group command to just one member of the selection. CreateSingularPlayerAction admits
 * members with the inclusive validators and then branches on the command type. Instant actions
 * target the group centre and go to the member that acted least recently, trying members until one
 * execution reports success. Other actions try idle members nearest first and keep the first whose
 * copy survives the operational validators; outside queue mode, if none accepts, every member is
 * tried again in order.
 */
using System.Collections.Generic;
using UnityEngine;

internal class SingularActionGroup : ActionGroup
{
    private class MovementActionRangeMemberComparer : IComparer<MovementMember>
    {
        public int Compare(MovementMember x, MovementMember y)
        {
            return x.distToTargetSqr.CompareTo(y.distToTargetSqr);
        }
    }
    private MovementActionRangeMemberComparer actionRangeComparer = new MovementActionRangeMemberComparer();

    private class MovementActionRangeAndQueueMemberComparer : IComparer<MovementMember>
    {
        public int Compare(MovementMember x, MovementMember y)
        {
            // Members with the shorter command queue come first; equal queues fall back to
            // distance.
            int cqX = x.unit.GetCommandQueueLength();
            int cqY = y.unit.GetCommandQueueLength();
            if (cqX == cqY)
            {
                return x.distToTargetSqr.CompareTo(y.distToTargetSqr);
            }
            return cqX.CompareTo(cqY);
        }
    }
    private MovementActionRangeAndQueueMemberComparer actionRangeAndQueueComparer = new MovementActionRangeAndQueueMemberComparer();

    private class MovementActionRangeAndTimeoutComparer : IComparer<MovementMember>
    {
        public int Compare(MovementMember x, MovementMember y)
        {
            // The member with the oldest lastActionFrame comes first, so repeated instant actions
            // rotate across members; ties go to the nearer one.
            int tmX = x.unit.lastActionFrame;
            int tmY = y.unit.lastActionFrame;
            if (tmX == tmY)
            {
                return x.distToTargetSqr.CompareTo(y.distToTargetSqr);
            }
            return tmX.CompareTo(tmY);
        }
    }
    private MovementActionRangeAndTimeoutComparer instantActionRangeComparer = new MovementActionRangeAndTimeoutComparer();

    public SingularActionGroup() { }

    static internal bool CreateSingularPlayerAction(List<ServerUnit> members, UnitCommand command, bool queue)
    {
        SingularActionGroup actionGroup = new SingularActionGroup();

        actionGroup.mode = Mode.Action;
        actionGroup.command = command;

        actionGroup.SetInclusiveMemberValidators(); // Some may be Deactivated for example during create.
        actionGroup.CreateLists(members);

        if (command.IsInstantSingularGroupActionType())
        {
            actionGroup.IssueInstantSingularAction();
            return true;
        }
        else
        {
            return actionGroup.IssueSingularAction(queue);
        }
    }

    private void CreateLists(List<ServerUnit> members)
    {
        for (int i = 0, l = members.Count; i < l; i++)
        {
            ServerUnit unit = members[i];
            // A temporary MovementMember is built only to test validity before joining.
            if (IsValidMember(new MovementMember(unit)))
                this.Join(unit);
        }
    }

    private bool IssueSingularAction(bool queue)
    {
        // The target point is updated in place first so the distances below are measured to the
        // final point.
        UpdateCommandTargetPoint(ref command.targetPoint);
        for (int i = 0, l = memberList.Count; i < l; i++)
        {
            MovementMember mm = memberList[i];
            mm.distToTargetSqr = (mm.unit.ServerPosition - command.targetPoint).sqrMagnitude;
            // Each member gets its own clone tagged with this group.
            mm.precalculatedUnitCommand = UnitCommand.Clone(this.command);
            mm.precalculatedUnitCommand.group = this;
        }
        // To preserve your units in battle, compare accordingly.
        memberList.Sort(actionRangeComparer);

        // From here a member counts only while its clone is its current command or sits in its
        // queue.
        SetOperationalMemberValidators();


        bool bypassQueue = command.CanBypassQueue();
        MovementMember mmAccepted = null;

        for (int i = 0, l = memberList.Count; i < l; i++)
        {
            MovementMember mm = memberList[i];
            // The first pass takes only idle members, and in queue mode also requires the unit's
            // group command queue to be idle.
            if (IsIdle(mm, bypassQueue) && (!queue || GroupCommandQueue.IsGroupIdle(mm.unit)))
            {
                mm.unit.ExecuteCommand(mm.precalculatedUnitCommand, true);

                // Executing first and validating after detects whether the unit actually kept the
                // command.
                if (ValidateAndCommitCommand(mm))
                {
                    mmAccepted = mm;
                    break;
                }
            }
        }
        // Queue mode stops after the first pass and reports whether any member accepted; the other
        // paths always return true.
        if (queue) return mmAccepted != null;
        else if(Utils.HasFlag(command.flags, CommandFlags.QueueCommand))
            memberList.Sort(actionRangeAndQueueComparer);

        if (mmAccepted == null)
        {
            // Fallback: every member in sorted order, busy or not and including those already
            // tried, gets the command until one commits.
            for (int i = 0, l = memberList.Count; i < l; i++)
            {
                MovementMember mm = memberList[i];
                mm.unit.ExecuteCommand(mm.precalculatedUnitCommand, true);
                if (ValidateAndCommitCommand(mm))
                {
                    break;
                }
            }
        }

        return true;
    }

    private void IssueInstantSingularAction()
    {
        UpdateGroupCenter(true);
        // Instant actions use the group centre as target, so distance ordering measures spread
        // from the centre.
        command.targetPoint = (Vector3)groupCenter;
        for (int i = 0, l = memberList.Count; i < l; i++)
        {
            MovementMember mm = memberList[i];
            mm.distToTargetSqr = (mm.unit.ServerPosition - command.targetPoint).sqrMagnitude;
            mm.precalculatedUnitCommand = UnitCommand.Clone(this.command);
            mm.precalculatedUnitCommand.group = this;
        }
        // To preserve your units in battle, compare accordingly.
        memberList.Sort(instantActionRangeComparer);

        for (int i = 0, l = memberList.Count; i < l; i++)
        {
            MovementMember mm = memberList[i];
            var result = mm.unit.ExecuteCommand(mm.precalculatedUnitCommand, true);
            
            // Stamping the frame puts this member last in the next instant-action ordering.
            if (result.HasFlag(ServerUnit.CommandResult.Success))
            {
                mm.unit.lastActionFrame = MonoBehaviourSingleton<GameLogic>.instance.frameCount;
                break;
            }
        }
    }

    /// <summary>
    /// Validates the command and unit in the command.
    /// If the command breaks group movement, the unit leaves its movement group.
    /// </summary>
    /// <param name="mm"></param>
    /// <returns>Returns true if the command is committed to the unit.</returns>
    private bool ValidateAndCommitCommand(MovementMember mm)
    {
        if (IsValidMovementMember(mm))
        {
            // A committed command that breaks group movement takes the unit out of its movement
            // group.
            if (mm.precalculatedUnitCommand.BreaksGroupMovement())
            {
                mm.unit.LeaveMovementGroup();
            }
            return true;
        }
        return false;
    }

    bool IsIdle(MovementMember mm, bool bypassQueue)
    {
        // A unit counts as idle with no current command, with a command that is not a group
        // action, or when both this command and the current one permit queue bypass.
        if (mm.unit.currentCommand == null)
        {
            return true;
        }
        if (!mm.unit.currentCommand.IsGroupActionType())
        {
            return true;
        }
        if (bypassQueue && mm.unit.currentCommand.AllowsQueueBypass())
        {
            return true;
        }

        return false;
    }
}
