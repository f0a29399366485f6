/*
 * Moves a unit along navigator paths toward a goal, which can be widened into a goal line so the
 * unit need not steer to one point. ServerUpdate drives the cycle. While the navigator is idle it
 * counts down and requests a path when the countdown runs out or ValidatePath fails. While the
 * navigator is processing it polls for the result. On every update it advances along the path and
 * sends a move command toward the current node. Subclasses adjust the cycle through
 * CalculatePathGoal, ValidatePath, ModifyTarget and ModifyCommand.
 */
using System;
using System.Collections.Generic;
using Kite;
using UnityEngine;

[System.Serializable]
public class AvoiderProperties
{
    public bool keyTarget;

    public string locationName;

    public float goalAreaWidth = 500f;
}

/// <summary>
/// A navigational class that moves a unit towards a goal.
/// </summary>
public class Avoider
{
    protected ServerUnit host;

    protected bool keyTarget;

    protected Vec2 goalPos;

    protected Angle goalAreaRotation;

    protected float goalAreaWidth;

    private const float validPenetrationThreshold = 50f;

    protected float validCountdown = 0;

    protected Vec2 currentGoal;

    protected int followNode;

    protected Vec2 lastTargetPoint;

    protected float validationInterval = 10;

    protected float validationPrevention = 3;

    protected float pathEndThreshold = 50;

    protected Navigator navigator = new Navigator();

    internal void Initialize(ServerUnit host, Vec2 goalPos, bool keyTarget)
    {
        this.host = host;
        this.goalPos = goalPos;
        this.keyTarget = keyTarget;
    }

    internal void Initialize(ServerUnit host, Vec2 goalPos, Angle goalAreaTurn, float goalAreaWidth, bool keyTarget)
    {
        this.host = host;
        this.goalPos = goalPos;
        this.goalAreaRotation = goalAreaTurn;
        this.goalAreaWidth = goalAreaWidth;
        this.keyTarget = keyTarget;
    }

    internal void Initialize(ServerUnit host, AvoiderProperties props)
    {
        Location location = MonoBehaviourSingleton<GameLogic>.instance.GetLocation(props.locationName);

        Initialize(
            host,
            location.position,
            Angle.FromDegrees(location.rotation.eulerAngles.y),
            props.goalAreaWidth,
            props.keyTarget);
    }

    internal virtual void ServerUpdate()
    {
        if (host.IsDeadOrDestroyed)
            return;

        if (navigator.CurrentStatus == Navigator.Status.Success || navigator.CurrentStatus == Navigator.Status.Fail)
        {
            //update path if it has expired and it's not busy
            validCountdown -= 0.05f;

            if (validCountdown < validationInterval - validationPrevention)
            {
                if (validCountdown <= 0f || !ValidatePath())
                {
                    RequestPath();
                    validCountdown = validationInterval;
                }
            }
        }
        else if (navigator.CurrentStatus == Navigator.Status.Processing)
        {
            //get path from previous process
            if (navigator.UpdateNavigation())
            {
                // A newly finished path restarts following from its first node.
                ResetPathFollow();
            }
        }

        UpdateFollowPath();
    }

    private void ResetPathFollow()
    {
        followNode = 0;
    }

    protected virtual bool ValidatePath()
    {
        return navigator.ValidatePath(host, followNode, validPenetrationThreshold);
    }

    protected virtual bool CalculatePathGoal(out Vec2 goal)
    {
        goal = goalPos;

        // The goal line runs through goalPos along goalAreaRight and reaches goalAreaWidth to each
        // side; a width of zero keeps goalPos itself.
        if (goalAreaWidth > 0f)
        {
            Vec2 localForward = host.ServerYaw.ToDir();
            Vec2 golalAreaForward = Vec2.Rotate(Vec2.forward, goalAreaRotation.degrees);
            Vec2 goalAreaRight = Vec2.Rotate(Vec2.left, goalAreaRotation.degrees);
            // When the host faces away from the goal area's forward, the goal moves to the end of
            // the line on the side the host's heading leans toward.
            if (Vec2.Dot(localForward, golalAreaForward) <= 0f)
            {
                goal += (Mathf.Sign(Vec2.Dot(localForward, goalAreaRight)) * goalAreaWidth * goalAreaRight);
            }
            else
            {
                // Otherwise the goal is where the host's heading line crosses the goal line, held
                // within goalAreaWidth of goalPos. A heading parallel to the line falls back to
                // the end on the leaning side.
                Segment goalLine = new Segment(goalPos + goalAreaRight * goalAreaWidth, goalPos - goalAreaRight * goalAreaWidth);
                Segment unitSeekLine = new Segment(host.ServerPosition, host.ServerPosition + localForward);
                Vec2 intersection;
                if (goalLine.LineIntersection(unitSeekLine, out intersection))
                {
                    Vec2 refDir = intersection - goalPos;
                    float magnitude = refDir.magnitude;
                    if (magnitude > 0f)
                    {
                        goal += refDir.normalized * Mathf.Min(goalAreaWidth, magnitude);
                    }
                }
                else
                {
                    goal += (Mathf.Sign(Vec2.Dot(localForward, goalAreaRight)) * goalAreaWidth * goalAreaRight);
                }
            }
        }

        return true;
    }

    protected virtual void ModifyTarget(ref Vec2 target)
    {
    }

    protected virtual void ModifyCommand(UnitCommand ucmd)
    {
        if (!keyTarget) //if the follower tries to avoid the key target
            ucmd.blockOverride |= BlockMap.EBlockFlag.Attackers;

        ucmd.flags2 |= CommandFlags2.Continuous;
    }

    private void RequestPath()
    {
        // currentGoal is updated even when no path is found, and the ValidatePath overrides
        // compare against it.
        if (CalculatePathGoal(out currentGoal) && navigator.FindNavigationPath(host, host.ServerPosition, currentGoal))
        {
            ResetPathFollow();
        }
    }

    private void UpdateFollowPath()
    {
        if (CheckPathEnd())
            return;

        // Several reached nodes can be skipped in one update; the end check after each step keeps
        // path[followNode] in range.
        while (StepFollow())
        {
            if (CheckPathEnd())
                return;
        }

        List<Vec2> path = navigator.path;
        int pathCount = path.Count;
        Vec2 point = path[followNode];

        ModifyTarget(ref point);

        //if the target with the same previous point and the next node is inside the target location then don't re-set a new command, islands suffers from this
        if (host.currentCommand == null || !host.currentCommand.IsMovementType() || !Vec2.Approximately(host.currentCommand.targetPoint, point))
        {
            // The command heading points to the next node, or for the last node continues the
            // direction it was approached from.
            Vec2 direction = (followNode < pathCount - 1 ? (path[followNode + 1] - point) : (point - path[followNode - 1])).normalized;
            UnitCommand ucmd = new UnitCommand(UnitCommandType.MoveToPointWithDir, point, Angle.FromDir(direction), 25f);
            ModifyCommand(ucmd);
            host.ExecuteCommand(ucmd, true);
        }
    }

    private bool CheckPathEnd()
    {
        //if path does not finish
        if (navigator.path.Count <= followNode)
        {
            // Past the last node a fresh path is requested unless one is already being computed,
            // and following is skipped for this update.
            if (navigator.CurrentStatus != Navigator.Status.Processing)
                RequestPath();
            return true;
        }
        else
            return false;
    }

    private bool StepFollow()
    {
        List<Vec2> path = navigator.path;
        int pathCount = path.Count;
        Vec2 point = path[followNode];
        Vec2 offset = point - host.ServerPosition;
        Vec2 globalOffset = currentGoal - host.ServerPosition;

        // A node counts as passed when it is within pathEndThreshold or lies behind the host
        // relative to the direction toward currentGoal.
        if (offset.magnitude < pathEndThreshold || Vec2.Dot(offset, globalOffset) < 0f)
        {
            followNode++;
            return true;
        }
        return false;
    }
}
