/*
 * Decides where and when to send a torpedo bomber sortie. The properties precompute, once, the
 * preferred drop distance from the reference weapon, and the aircraft speed and minimum flight
 * distance from the reference driver. The handler places each attack point beside the target,
 * abeam of its heading on the side facing the host. It uses that geometry three ways: to issue the
 * deploy command, to reject targets whose run would cross a teammate obstruction, and to iterate a
 * lead prediction from the combined flight and torpedo travel time.
 */
using UnityEngine;
using Kite;

[System.Serializable]
public class TorpedoBomberProperties : TorpedoHandlerProperties
{
    public float optimalRangeFactor = 0.75f;
    public float launchBackProjection = 25;
    public int predictionIterations = 5;

    [KiteSerializer.Transient]
    public DriverPrototype referenceDriver;

    public float minFlightTurnFactor = 0.75f;

    internal float effectiveRange;
    internal float inverseFlightSpeed;
    internal float minFlightDistance;

    internal override void ServerStart()
    {
        // base.ServerStart sets initilized, so this whole method, including the derived values
        // below, runs only once per properties object.
        if (initilized)
            return;

        base.ServerStart();

        // The drop distance is a fraction of the projectile's full-effect distance, e.g. 1000 *
        // 0.75 = 750.
        if (referenceWeapon && referenceWeapon.projectiles.Length > 0)
            effectiveRange = referenceWeapon.projectiles[0].maxEffectivenessDistance * optimalRangeFactor;

        if (referenceDriver)
        {
            // Seconds per metre of flight, from a speed in km/h converted by KPH_TO_MPS. It is 0
            // when the driver cannot move, which disables prediction.
            inverseFlightSpeed = referenceDriver.properties.moveSpeed > 0 ? 1 / (referenceDriver.properties.moveSpeed * DriverProperties.KPH_TO_MPS) : 0;
            // One full turning circle scaled by the factor; e.g. radius 100 gives 2π·100·0.75 ≈
            // 471 metres, added to every flight.
            minFlightDistance = referenceDriver.properties.turnRadius * Mathf.PI * 2 * minFlightTurnFactor;
        }
    }
}

public class TorpedoBomberHandler : TorpedoHandler
{
    TorpedoBomberProperties properties;
    Color[] colors = new[] { Color.blue, Color.cyan, Color.green, Color.yellow, Color.red };

    internal void ServerStart(ServerUnit host, TorpedoBomberProperties properties)
    {
        base.ServerStart(host, properties);
        
        this.properties = properties;
    }

    protected override void ServerUpdate()
    {
        // Nothing runs while the required ammo is missing or the primary weapon is busy, so there
        // is no targeting, cooldown or aiming then.
        if (!host.HasProperNavalAmmo(UnitCommandType.DeployTorpedoBomber) || host.IsPrimaryWeaponBusy())
            return;

        base.ServerUpdate();
    }

    protected override void Shoot(ServerUnit target, Vector3 targetPoint, bool attack)
    {
        // Only an attack issues a command; aiming passes produce nothing for the bomber.
        if (attack)
        {
            Vec2 attackPoint, attackDir;
            CalculateSortieParams(targetPoint, target.ServerYaw, out attackPoint, out attackDir);

            UnitCommand cmd = new UnitCommand(UnitCommandType.DeployTorpedoBomber);
            cmd.targetPoint = attackPoint;
            cmd.direction = Angle.FromDir(attackDir).degrees;
            host.ExecuteCommand(cmd, true);
        }
    }

    /// <summary>
    /// Replaces the torpedo checks with a single test: the run from launchBackProjection behind the
    /// attack point up to the target must cross no teammate obstruction. Otherwise it returns -1,
    /// which makes the priority negative.
    /// </summary>
    protected override float GetPriorityModifier(FilterContext fc, ServerUnit target, ref Vec2 predictedPos)
    {
        var tfc = (TorpedoFilterContext) fc;

        // non-sense
        if ((predictedPos - (Vec2) host.ServerPosition).sqrMagnitude <= Mathf.Epsilon)
            return -1;

        Vec2 attackPoint, attackDir;
        CalculateSortieParams(predictedPos, target.ServerYaw, out attackPoint, out attackDir);

        var sortieSeg = new Segment(attackPoint - attackDir * properties.launchBackProjection, predictedPos);
        var isec = Vec2.zero;

        foreach (var teammateObstruction in tfc.teammateObstructions)
        {
            if (sortieSeg.SegmentIntersection(teammateObstruction, out isec))
                return -1;
        }

        return 1;
    }

    /// <summary>
    /// The attack direction is perpendicular to the target's heading, flipped so it points the same
    /// way as host-to-target, and the attack point sits effectiveRange back along it. E.g. with the
    /// target heading east and the host to the south, the direction is north and the attack point
    /// lies effectiveRange south of the target.
    /// </summary>
    void CalculateSortieParams(Vec2 targetPoint, Angle targetHeading, out Vec2 attackPoint, out Vec2 attackDir)
    {
        var toTarget = (targetPoint - (Vec2)host.ServerPosition);
        attackDir = Vec2.Perpendicular(targetHeading.ToDir());

        if (Vec2.Dot(toTarget, attackDir) < 0)
            attackDir = attackDir * -1;
        
        attackPoint = targetPoint - attackDir * properties.effectiveRange;
    }

    /// <summary>
    /// Returns the current position when flight speed is unknown or the target is not moving.
    /// Otherwise it refines the position predictionIterations times, each pass recomputing the
    /// sortie from the previous estimate.
    /// </summary>
    internal override Vector3 GetPredictedTargetPosition(ServerUnit target, Vector3 shootPos)
    {
        var tpos = (Vec2)target.ServerPosition;

        if (properties.inverseFlightSpeed <= 0)
            return tpos;

        var motor = target.currentDriver;

        if (motor != null && motor.IsInMotion())
        {
            for (int i = 0; i < properties.predictionIterations; ++i)
            {
                tpos = (Vec2) GetPredictedTargetPosition(target, tpos, (Vec2) shootPos, motor, i);
            }
        }

        return tpos;
    }

    /// <summary>
    /// Lead time is the torpedo run from attack point to target plus the flight to the attack point
    /// and the extra minimum flight distance; e.g. 750 m at 0.05 s/m plus 1500 m at 0.02 s/m gives
    /// 67.5 s.
    /// </summary>
    internal Vector3 GetPredictedTargetPosition(ServerUnit target, Vec2 targetPos, Vec2 shootPos, DriverBase motor, int idx)
    {
        Vec2 attackPoint, dir;
        CalculateSortieParams(targetPos, target.ServerYaw, out attackPoint, out dir);

        var travelDistance = (targetPos - attackPoint).magnitude;
        var flightDist = (attackPoint - shootPos).magnitude + properties.minFlightDistance;

        var travelTime = travelDistance * properties.inversePredictionSpeed + flightDist * properties.inverseFlightSpeed;

        var pos = Gunner.GetPredictedTargetPosition(target, motor, travelTime, properties.predictionFactor);

        return pos;
    }
}
