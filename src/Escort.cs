/*
 * Keeps the host stationed at an offset around a protege unit and matches its speed and heading to
 * the protege. The offset direction turns by quadrant toward the nemeses, and a goal line across
 * the protege's side lets the host aim where it is already heading. Commands carry LimitSpeed, so
 * ServerUpdate recomputes their speed each update. When the protege dies the escort switches to a
 * backup protege, or runs a backup attacker if there is none.
 */
using Kite;
using UnityEngine;

public class Escort : Avoider
{
    private ServerUnit protege;

    private ServerUnit backupProtege;

    private ServerUnit[] nemeses;

    private float offsetMinRange;

    private float targetChangeThresholdSqr;

    private Attacker backupAttack;

    /// <summary>
    /// Persists across updates so GetTargetQuadrant can hold the current quadrant until the nemesis
    /// direction moves far enough from it.
    /// </summary>
    private LocalQuadrant currentQuadrant = LocalQuadrant.FrontRight;

    private enum LocalQuadrant
    {
        FrontRight,
        FrontLeft,
        BackRight,
        BackLeft,
    }

    /// <summary>
    /// Centre angle of each quadrant in the protege's frame, indexed in LocalQuadrant order.
    /// </summary>
    private Angle[] quadrantBaseAngles = new Angle[]
    {
        Angle.FromDegrees(45f),
        Angle.FromDegrees(-45f),
        Angle.FromDegrees(135f),
        Angle.FromDegrees(-135f),
    };

    /// <summary>
    /// Rotation added to goalAreaRotation for each quadrant, indexed in LocalQuadrant order.
    /// </summary>
    private Angle[] quadrantOffsetAngles = new Angle[]
    {
        Angle.FromDegrees(0f),
        Angle.FromDegrees(-90f),
        Angle.FromDegrees(90f),
        Angle.FromDegrees(180f),
    };

    private const float minFollowSpeed = 1f;

    private const float speedAdjustmentTime = 20f;

    private const float pullThresholdFactor = 2;

    private const float pullFactor = 3;

    private const float quadrantSwitchThreshold = 50;

    private float speedMultipler = 1f;

    internal void Initialize(ServerUnit host, ServerUnit protege, ServerUnit[] nemeses, Angle offsetDir, float offsetRange, float offsetMinRange, float changeThreshold)
    {
        this.host = host;

        this.protege = protege;
        this.backupProtege = null;
        this.goalAreaRotation = offsetDir;
        // The goal line's half-width is the spread between the offset ranges: 300 and 100 give
        // 200.
        this.goalAreaWidth = offsetRange - offsetMinRange;
        
        this.offsetMinRange = offsetMinRange;
        this.targetChangeThresholdSqr = Utils.Sqr(changeThreshold);
        this.nemeses = nemeses;

        validationInterval = 5;
        validationPrevention = 3;
        pathEndThreshold = speedAdjustmentTime;
    }

    internal void SetBackupProtege(ServerUnit backupProtege)
    {
        this.backupProtege = backupProtege;
    }

    internal void SetBackupAttack(AttackerProperties backupAttack)
    {
        this.backupAttack = new Attacker();
        this.backupAttack.ServerStart(host, null, backupAttack);
    }

    internal void ServerUpdate(int frameSequence, int sequenceId)
    {
        if (host.IsDeadOrDestroyed)
            return;

        if(protege.IsDeadOrDestroyed)
        {
            if (backupProtege != null)
            {
                protege = backupProtege;
                backupProtege = null;

                Vec2 protegePos = protege.ServerPosition;
                Vec2 localOffsetFromProtegeToHost = Vec2.Rotate(host.ServerPosition - protegePos, -protege.ServerYaw.degrees);
                Vec2 goalAreaForward = Vec2.Rotate(Vec2.forward, goalAreaRotation.degrees);
                // If the host sits on the opposite side of the new protege from where the offset
                // points, judged by the sign of x in the protege's frame, the offset is mirrored
                // so the escort keeps its side.
                if (localOffsetFromProtegeToHost.x * goalAreaForward.x < 0)
                {
                    goalAreaForward.x *= -1;
                    goalAreaRotation = Angle.FromDir(goalAreaForward);
                }
            }
            else if(backupAttack != null)
            {
                // With no backup protege left, the backup attacker is updated while the protege
                // stays dead.
                backupAttack.ServerUpdate(frameSequence, sequenceId);
            }

            // Following stops while the protege is still dead, which is the case when no backup
            // protege was available.
            if (protege.IsDeadOrDestroyed)
                return;
        }

        base.ServerUpdate();

        // LimitSpeed commands get their speed and acceleration recomputed on every update, so the
        // speed follows the changing distance to the goal without a new command.
        if(host.currentCommand != null && host.currentCommand.IsMovementType() && Utils.HasFlag(host.currentCommand.flags2, CommandFlags2.LimitSpeed))
        {
            CalculateSpeedsForCommand(host.currentCommand);
        }
    }

    internal override void ServerUpdate()
    {
        // The parameterless base entry point forwards to the full update with fixed sequence
        // values.
        ServerUpdate(0, 1);
    }

    protected override bool CalculatePathGoal(out Vec2 goal)
    {
        // The goal starts at offsetMinRange from the protege, in the direction returned by
        // UpdateDefenseQuadrant, and is then widened along the protege's side axis as in Avoider.
        goal = protege.ServerPosition;
        speedMultipler = 1f;

        Angle goalAreaOffset = UpdateDefenseQuadrant();
        goal += Vec2.Rotate(Vec2.forward, goalAreaOffset.degrees) * offsetMinRange;

        if (goalAreaWidth > 0f)
        {
            Vec2 localForward = host.ServerYaw.ToDir();
            Vec2 goalRight = Vec2.Rotate(Vec2.left, protege.ServerYaw.degrees);
            Vec2 protegeForward = Vec2.Rotate(Vec2.forward, protege.ServerYaw.degrees);
            if (Vec2.Dot(localForward, protegeForward) <= 0f)
            {
                goal += (Mathf.Sign(Vec2.Dot(localForward, goalRight)) * goalAreaWidth * goalRight);
            }
            else
            {
                Segment goalLine = new Segment(goal + goalRight * goalAreaWidth, goal - goalRight * goalAreaWidth);
                Segment unitSeekLine = new Segment(host.ServerPosition, host.ServerPosition + localForward);
                Vec2 intersection;
                if (goalLine.LineIntersection(unitSeekLine, out intersection))
                {
                    Vec2 refDir = intersection - goal;
                    float magnitude = refDir.magnitude;
                    if (magnitude > 0f)
                    {
                        goal += refDir.normalized * Mathf.Min(goalAreaWidth, magnitude);
                    }
                }
                else
                {
                    goal += (Mathf.Sign(Vec2.Dot(localForward, goalRight)) * goalAreaWidth * goalRight);
                }
            }
        }

        Vec2 offset = goal - host.ServerPosition;
        float offsetInLocalSpace = Vec2.Dot(protege.ServerYaw.ToDir(), offset);
        //If the seek destination is behind the unit then the unit has missed it, adjust the target so that the unit follows behind its pace
        if (offsetInLocalSpace < 0f)
        {
            Vec2 protegeRight = protege.ServerYaw.ToDir();
            Segment goalLine = new Segment(goal, goal + protegeRight);
            Segment unitSeekLine = new Segment(host.ServerPosition, host.ServerPosition + Vec2.Perpendicular(protegeRight));
            goalLine.LineIntersection(unitSeekLine, out goal);
            float indicatorStrength = Mathf.Clamp(offset.magnitude / host.currentDriver.prototype.turnRadius, 0f, 1f);
            // The scale falls from 0.9 to 0.05 as the distance to the goal grows to one turn
            // radius: at half a turn radius it is 0.475.
            speedMultipler = Mathf.Lerp(0.9f, 0.05f, indicatorStrength);
        }

        return true;
    }

    private Angle UpdateDefenseQuadrant()
    {
        Vec2 protegePosition = protege.ServerPosition;
        Angle protegeYaw = protege.ServerYaw;
        Angle goalAreaRotation = this.goalAreaRotation;
        // Without a living nemesis the configured rotation is kept and currentQuadrant is left
        // unchanged.
        if (nemeses != null && nemeses.Length > 0)
        {
            Vec2 avgNemesisPos = Vec2.zero;
            Vec2 secondNemesisPos = Vec2.zero;
            int secondNemesisCount = 0;

            int firstNemesisIndex = -1;
            for (int i = 0, count = nemeses.Length; i < count; i++)
            {
                if (nemeses[i] == null || nemeses[i].IsDeadOrDestroyed)
                    continue;

                avgNemesisPos = nemeses[i].ServerPosition;
                firstNemesisIndex = i;
                break;
            }

            if (firstNemesisIndex > -1)
            {
                // The second living nemesis, if there is one, adds a quarter of its position to
                // the first nemesis's position before the direction is taken.
                for (int i = firstNemesisIndex + 1, count = nemeses.Length; i < count; i++)
                {
                    if (nemeses[i] == null || nemeses[i].IsDeadOrDestroyed)
                        continue;

                    secondNemesisPos += nemeses[i].ServerPosition * 0.25f;
                    ++secondNemesisCount;
                    break;
                }

                if(secondNemesisCount > 0)
                {
                    avgNemesisPos += (secondNemesisPos / secondNemesisCount);
                }

                Angle nemesisQuadAngle = Angle.FromDir(avgNemesisPos - protegePosition);
                Angle nemesisLocalQuadAngle = nemesisQuadAngle - protegeYaw;

                currentQuadrant = GetTargetQuadrant(nemesisLocalQuadAngle);
                goalAreaRotation = goalAreaRotation + quadrantOffsetAngles[(int)currentQuadrant];
            }
        }

        // The result is in world space: the quadrant-adjusted rotation plus the protege's yaw.
        return goalAreaRotation + protegeYaw;
    }

    protected override bool ValidatePath()
    {
        Vec2 protegeGoal = this.currentGoal;
        if (CalculatePathGoal(out protegeGoal))
        {
            // CalculatePathGoal also resets speedMultipler, so every validation refreshes the
            // speed scale even when the path is kept.
            return (protegeGoal - this.currentGoal).sqrMagnitude < targetChangeThresholdSqr;
        }
        else
        {
            return true;
        }
    }

    protected override void ModifyTarget(ref Vec2 target)
    {
        float leashRange = host.currentDriver.prototype.turnRadius;
        //offset if goalpoint if too close
        float goalOffset = (currentGoal - host.ServerPosition).magnitude;
        // With a turn radius of 30, a goal closer than 60 pushes the target 90 ahead along the
        // protege's heading.
        if (goalOffset < leashRange * pullThresholdFactor)
        {
            target += protege.ServerYaw.ToDir() * leashRange * pullFactor;
        }
    }

    protected override void ModifyCommand(UnitCommand ucmd)
    {
        CalculateSpeedsForCommand(ucmd);

        if (!keyTarget) //if the escort tries to avoid the key target
            ucmd.blockOverride |= BlockMap.EBlockFlag.Attackers;

        ucmd.flags2 |= CommandFlags2.LimitSpeed | CommandFlags2.Continuous;
        // The command's heading is the protege's yaw, so the escort lines up with the protege on
        // arrival.
        ucmd.direction = protege.ServerYaw.degrees;
    }

    private void CalculateSpeedsForCommand(UnitCommand ucmd)
    {
        float selfTopSpeed = host.currentDriver.GetNaturalTopSpeed();
        float selfAccel = host.currentDriver.Acceleration;
        //if the unit is throttling itself down by static point constraint in movement logic,
        //the escorting logic may not function well in orbiting the protege ship.
        float protegeTopSpeed = protege.currentDriver.GetMaxSpeed() * 1f;
        float protegeAccel = protege.currentDriver.GetAcceleration(false);
        float distToGoal = (currentGoal - host.ServerPosition).magnitude;

        // Blends from the protege's speed toward the host's speed as the goal gets farther away.
        // With host 12, protege 10 and distance 20, speedDiff is 40, the blend is 0.5, and
        // intParam is 1100 at multiplier 1. A host that is slower than the protege gives a
        // negative speedDiff, which clamps the blend to 0.
        float speedDiff = (selfTopSpeed - protegeTopSpeed) * speedAdjustmentTime;
        float speedDiffStrength = Mathf.Clamp(distToGoal / speedDiff, 0f, 1f);
        ucmd.intParam = Mathf.CeilToInt(Mathf.Lerp(protegeTopSpeed, selfTopSpeed, speedDiffStrength) * speedMultipler * 100);
        ucmd.intParam2 = Mathf.CeilToInt(Mathf.Lerp(protegeAccel, selfAccel, speedDiffStrength) * speedMultipler * 100);
    }

    private LocalQuadrant GetTargetQuadrant(Angle localTargetDirection)
    {
        Angle quadrantBaseAngle = quadrantBaseAngles[(int)currentQuadrant];
        // A switch happens only when the local direction is more than 50 degrees from the current
        // quadrant's centre. From FrontRight (45), a nemesis at 80 keeps the quadrant and one at
        // 100 moves it to BackRight.
        if (Mathf.Abs((localTargetDirection - quadrantBaseAngle).degrees) > quadrantSwitchThreshold)
        {
            if(localTargetDirection.degrees > 90f)
            {
                return LocalQuadrant.BackRight;
            }
            else if(localTargetDirection.degrees < -90f)
            {
                return LocalQuadrant.BackLeft;
            }
            else if(localTargetDirection.degrees < 0)
            {
                return LocalQuadrant.FrontLeft;
            }
            else
            {
                return LocalQuadrant.FrontRight;
            }

        }

        return currentQuadrant;
    }
}
