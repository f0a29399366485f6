/*
 * Steers a unit to an attack position beside or past a target, on top of the path following in
 * Avoider. SetTarget fixes an approach offset once per target. Each path goal is then a reference
 * point near the target plus that offset. Validation recalculates the goal and forces a new path
 * once it drifts past the change threshold.
 */
using System;
using Kite;
using UnityEngine;

public class AttackNavigation : Avoider
{
    private ServerUnit target;

    private ServerUnit referenceTarget;

    private float targetChangeThresholdSqr;

    private float approachRange;

    private float returnRange;

    private Vec2 approachOffset = Vec2.zero;
    
    private const float minFollowSpeed = 1f;

    private const float speedAdjustmentTime = 20f;

    private const float pullThresholdFactor = 2;

    private const float pullFactor = 3;

    internal void Initialize(ServerUnit host, ServerUnit referenceTarget, float avoidanceRange, float changeThreshold, float approachRange, float returnRange, bool keyTarget)
    {
        this.host = host;

        this.referenceTarget = referenceTarget;
        this.keyTarget = keyTarget;
        goalAreaWidth = 0;
        targetChangeThresholdSqr = Utils.Sqr(changeThreshold);
        this.approachRange = approachRange;
        this.returnRange = returnRange;

        validationInterval = 5;
        validationPrevention = 3;
        // Path nodes closer than 20 units to the host count as reached in StepFollow.
        pathEndThreshold = speedAdjustmentTime;
        navigator.ConfigureAvoidRanges(new float[] { avoidanceRange }, new float[] { -1 });
    }

    internal override void ServerUpdate()
    {
        base.ServerUpdate();
    }

    internal void SetTarget(ServerUnit target)
    {
        this.target = target;
        Vec2 referenceGoal = CalculateReferenceGoal(target);
        if (referenceTarget == null)
        {
            // With no reference unit the offset points from the host through the target, so the
            // goal lies beyond it: host at (0,0), target at (100,0) and returnRange 30 give a goal
            // of (130,0).
            approachOffset = (referenceGoal - host.ServerPosition).normalized * returnRange;
        }
        else
        {
            Vec2 approachVector = referenceGoal - host.ServerPosition;
            // With a reference unit the offset is perpendicular to the line from the target to the
            // reference goal, on the side the host approaches from. It stays fixed until the next
            // SetTarget while the reference goal itself is recalculated on every call.
            Vec2 referenceDirectionNormal = Vec2.Perpendicular((referenceGoal - target.ServerPosition).normalized);
            float offsetDir = Mathf.Sign(Vec2.Dot(referenceDirectionNormal, approachVector));
            approachOffset = referenceDirectionNormal * offsetDir * returnRange;
        }
    }

    protected override bool CalculatePathGoal(out Vec2 goal)
    {
        if (target != null && !target.IsDeadOrDestroyed)
        {
            goal = CalculateReferenceGoal(target) + approachOffset;
            return true;
        }
        else
        {
            goal = Vec2.zero;
            return false;
        }
    }

    protected override bool ValidatePath()
    {
        Vec2 goal = this.currentGoal;
        if (CalculatePathGoal(out goal))
        {
            return (goal - this.currentGoal).sqrMagnitude < targetChangeThresholdSqr;
        }
        else
        {
            // A dead or missing target leaves the current path valid instead of forcing a new
            // path.
            return true;
        }
    }

    protected override void ModifyTarget(ref Vec2 target)
    {
        base.ModifyTarget(ref target);
    }

    protected override void ModifyCommand(UnitCommand ucmd)
    {
        if (!keyTarget) //if the approach tries to stay free of attackers
            ucmd.blockOverride |= BlockMap.EBlockFlag.Attackers;

        ucmd.flags2 |= CommandFlags2.Continuous;
    }

    private Vec2 CalculateReferenceGoal(ServerUnit target)
    {
        if (referenceTarget == null)
        {
            return target.ServerPosition;
        }
        else
        {
            Vec2 offset = (referenceTarget.ServerPosition - target.ServerPosition);
            // The reference goal lies approachRange from the target toward the reference unit, and
            // on the far side when the reference is nearer than twice approachRange. With
            // approachRange 50, a reference 300 away gives a point 50 toward it, and one 80 away
            // gives a point 50 away from it.
            if (offset.magnitude < 2 * approachRange)
                offset *= -1;

            offset.Normalize();
            return target.ServerPosition + offset * approachRange;
        }
    }
}
