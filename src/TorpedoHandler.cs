/*
 * Chooses torpedo targets on top of the generic weapon handler. At start it lists the non-human
 * huge units other than SmallFry craft, optionally including the host, as possible obstructions.
 * Each update, CreateFilterContext turns those within obstructionRange into short segments at
 * their predicted positions. GetPriorityModifier then rejects targets in excluded bearings, with
 * poor heading alignment, or behind one of those segments, and otherwise scales priority by how
 * parallel the headings are. Shoot launches when in attack range and only aims otherwise.
 */
using System.Collections.Generic;
using UnityEngine;
using Kite;

[System.Serializable]
public class TorpedoHandlerProperties : WeaponHandlerProperties
{
    /// <summary>
    /// When false, the host is not listed as its own obstruction.
    /// </summary>
    public bool selfObstruct;
    /// <summary>
    /// Bearing intervals relative to own heading, in degrees, with x as the lower and z as the
    /// upper bound, both exclusive.
    /// </summary>
    public Vec2[] excludedAngles = new Vec2[0];

    public float broadsideThreshold = 0.5f;

    /// <summary>
    /// Compared squared, so only units within this distance of the host become obstructions.
    /// </summary>
    public float obstructionRange = 600;
    /// <summary>
    /// Compared against the squared predicted displacement, so 5 means movement under about 2.24 m
    /// falls back to the unit's heading.
    /// </summary>
    public float obstructionPredictionThreshold = 5;
    public float obstructionScale = 1.25f;
}

public class TorpedoHandler : WeaponHandler
{
    private TorpedoHandlerProperties  properties;
    private List<ServerUnit> teammates = new List<ServerUnit>();
    private TorpedoFilterContext filterContext = new TorpedoFilterContext(); 

    /// <summary>
    /// The obstruction list is built once here and does not check alignment, only the human flag
    /// and craft type.
    /// </summary>
    internal void ServerStart(ServerUnit host, TorpedoHandlerProperties properties)
    {
        base.ServerStart(host, properties);

        this.properties = properties;

        foreach (var hugeUnit in MonoBehaviourSingleton<GameLogic>.instance.hugeUnits)
        {
            // The object cast compares references, skipping any overloaded equality operator.
            if ((object)hugeUnit == host && !properties.selfObstruct)
                continue;

            if (hugeUnit.prototype.watercraftType != WatercraftType.SmallFry && !MonoBehaviourSingleton<GameLogic>.instance.IsHuman(hugeUnit.state.player))
                teammates.Add(hugeUnit);
        }
    }

    protected override void ServerUpdate()
    {
        base.ServerUpdate();
    }

    protected override void Shoot(ServerUnit target, Vector3 targetPoint, bool attack)
    {
        // Bearing from the host to the predicted point, while the command's targetPoint is the
        // target's current position.
        var dir = Angle.FromDir((Vec2)(targetPoint - host.ServerPosition));

        if (attack)
        {
            UnitCommand cmd = new UnitCommand(UnitCommandType.LaunchTorpedoes);
            cmd.targetPoint = target.ServerPosition;
            cmd.direction = dir.degrees;
            host.ExecuteCommand(cmd, true);

            // Notifies the target with a voice-over event only on an actual launch.
            target.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.NavalAttack,
                VoiceLibrary.ReportCause.NotifyTarget, VoiceLibrary.ReportChannel.Transmission, false));
        }
        else
        {
            UnitCommand cmd = new UnitCommand(UnitCommandType.AimTorpedoes);
            cmd.targetPoint = target.ServerPosition;
            cmd.direction = dir.degrees;
            host.ExecuteCommand(cmd, true);
        }
    }

    /// <summary>
    /// The context object is reused each update, so its list is cleared first to keep stale
    /// segments from carrying over.
    /// </summary>
    protected override FilterContext CreateFilterContext()
    {
        filterContext.ownHeading = host.ServerYaw.ToDir();

        filterContext.teammateObstructions.Clear();
        
        var tp = (Vec2)host.ServerPosition;

        var obstructionRange = Utils.Sqr(properties.obstructionRange);

        foreach (var teammate in teammates)
        {
            var tpos = (Vec2) teammate.ServerPosition;
            
            if ((tpos - tp).sqrMagnitude > obstructionRange)
                continue;
            
            // Teammates are predicted as if shot at from the host, using this handler's own
            // prediction.
            var predictedPos = (Vec2) GetPredictedTargetPosition(teammate, tp);

            // Half the hull length (size.z) scaled up, e.g. 120 * 0.5 * 1.25 = 75, giving a
            // segment 150 long.
            var eff = teammate.prototype.physicsProperties.size.z * 0.5f * properties.obstructionScale;

            // approximate teammate as segment

            var v = predictedPos - tpos;

            // With little predicted movement the segment follows the unit's heading; otherwise it
            // follows its direction of travel.
            if (v.sqrMagnitude < properties.obstructionPredictionThreshold)
                v = teammate.ServerYaw.ToDir();
            else
                v.Normalize();

            var teammateObs = new Segment(predictedPos - v * eff, predictedPos + v * eff);

            filterContext.teammateObstructions.Add(teammateObs);
        }
        
        return filterContext;
    }
    
    /// <summary>
    /// Returns -1 to reject a target, turning its priority negative, or the broadside factor as a
    /// multiplier.
    /// </summary>
    protected override float GetPriorityModifier(FilterContext fc, ServerUnit target, ref Vec2 predictedPos)
    {
        var tfc = (TorpedoFilterContext) fc;

        var toTarget = predictedPos - (Vec2)host.ServerPosition;

        // non-sense
        if (toTarget.sqrMagnitude <= Mathf.Epsilon)
            return -1;

        var cross = Angle.FromDir(toTarget.normalized) - host.ServerYaw;
        var crossDeg = cross.degrees;

        foreach (var excludedAngle in properties.excludedAngles)
        {
            if (excludedAngle.x < crossDeg && excludedAngle.z > crossDeg)
                return -1;
        }

        var targetHeading = target.ServerYaw.ToDir();
        // Absolute cosine between the two headings: 1 when parallel or opposite, 0 when
        // perpendicular. E.g. 60° apart gives 0.5, which still passes the default threshold
        // because the test is strict.
        var broadsideFactor = Mathf.Abs(Vec2.Dot(targetHeading, tfc.ownHeading));

        if (broadsideFactor < properties.broadsideThreshold)
            return -1;

        // Straight line from the host to the predicted target; crossing any teammate segment
        // rejects the target.
        var torpedoVector = new Segment((Vec2) host.ServerPosition, predictedPos);
        var isec = Vec2.zero;

        foreach (var teammateObstruction in tfc.teammateObstructions)
        {
            if (torpedoVector.SegmentIntersection(teammateObstruction, out isec))
                return -1;
        }

        return broadsideFactor;
    }

    /// <summary>
    /// Per-update data passed from CreateFilterContext to GetPriorityModifier.
    /// </summary>
    protected class TorpedoFilterContext : FilterContext
    {
        internal Vec2 ownHeading;
        internal List<Segment> teammateObstructions = new List<Segment>();
    }
}
