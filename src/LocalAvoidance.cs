/*
 * Local steering around nearby units, layered on top of proxy following. Each frame
 * CalculateAvoidance fills a 144-bin ring of directions around the unit's yaw (2.5 degrees per
 * bin, bin 72 straight ahead) with obstacle deflection and evasion attraction. FollowProxy then
 * adds attraction toward a pull point ahead of the proxy and steers along the bin with the largest
 * attraction minus deflection. Deflection is smoothed across frames, and the chosen direction is
 * eased from the previous choice, so Reset must seed prevDirIdx and prevBaseAngle first. Passive
 * frames run only for infantry.
 */
using System;
using UnityEngine;
using Kite;

public class LocalAvoidance : DriverPostProcessor
{
    //Handles when nearby units get in the way
    const int FF_HalfResolution = 72;
    const int FF_Resolution = 2 * FF_HalfResolution;
    const float FF_Angle = 360f / FF_Resolution;
    /// <summary>
    /// Holds the smoothed deflection from earlier frames. The per-frame fields are cleared on each
    /// call, but this one carries over, including across OnArrive.
    /// </summary>
    protected float[] prevDeflectionField = new float[FF_Resolution];
    protected float[] deflectionField = new float[FF_Resolution];
    protected float[] attractionField = new float[FF_Resolution];

    /// <summary>
    /// Counts down while no bin is usable; see FollowProxy.
    /// </summary>
    float giveUpTimer;
    const float GiveUpTime = 3f;
    /// <summary>
    /// Last chosen bin and the yaw it was relative to, kept so the direction can be rebuilt after
    /// the unit turns.
    /// </summary>
    int prevDirIdx;
    Angle prevBaseAngle;

    const float InnerOffset = 0.5f;

    //Returns to path
    float returnTimer;

    /// <summary>
    /// Scales evasion range and strength: obstacles count for evasion only within 0.35 of the
    /// combined avoid range.
    /// </summary>
    const float passiveMultiplier = 0.35f;
    const float evasionThreshold = 100f;
    protected const float PullDistance = 30f;
    protected const float AircraftPullDistance = 70f;
    protected const float AttractionSpan = 180f;
    protected const float PersistenceSpan = AttractionSpan / 6f;
    protected const float AttractionMin = 0.05f;


    protected const float dirChangeFactor = 0.2f;
    protected const float pullEpsilon = 0.001f;
    protected const float returnThreshold = 3f;
    protected const float passiveLagFactor = 0.25f;

    internal override void ProcessDriverFrame(DriverBase driver)
    {
        Array.Clear(deflectionField, 0, deflectionField.Length);
        Array.Clear(attractionField, 0, attractionField.Length);
        CalculateAvoidance(driver);
        FollowProxy(driver, false);
    }

    internal override bool ProcessPassiveDriverFrame(DriverBase driver)
    {
        //No passive avoidance for vehicles anymore.
        if (driver.unit.GetUnitType() != UnitType.Infantry)
            return false;

        // Avoidance runs only when a moving obstacle that ignores this unit is close, or when the
        // unit has drifted more than returnThreshold from the proxy.
        Array.Clear(deflectionField, 0, deflectionField.Length);
        Array.Clear(attractionField, 0, attractionField.Length);
        var avoidance = CheckEvasion(driver);
        var pulling = CheckReturn(driver);
        if (avoidance || pulling)
        {
            CalculateAvoidance(driver);
            FollowProxy(driver, true);
        }
        // Each evasion frame refills the timer. Each pulling frame without evasion uses up 0.05,
        // so after an evasion, pulling stays reported for about 60 frames (3 / 0.05). If the timer
        // is already at or below zero, pulling is dropped on the frame it is seen, though that
        // frame's steering has already run.
        if (avoidance)
            returnTimer = returnThreshold;
        else if (pulling)
        {
            returnTimer -= 0.05f;
            if (returnTimer <= 0f)
                pulling = false;
        }
        return avoidance || pulling;
    }

    internal override void OnArrive()
    {
        //Clear intermediate data.
        Array.Clear(deflectionField, 0, deflectionField.Length);
        Array.Clear(attractionField, 0, attractionField.Length);
    }

    internal override void Reset(DriverBase driver)
    {
        // Seeds the direction smoothing, so the first eased direction starts from the proxy's
        // rotation relative to the current yaw.
        prevBaseAngle = driver.unit.ServerYaw;
        prevDirIdx = AngleToFieldIndex(driver.currentState.driverProxy.rotation, prevBaseAngle);
    }

    internal override void DebugDraw(DriverBase driver)
    {
    }

    #region Core Logic

    /// <summary>
    /// Returns true when driver should not avoid obstacle. Vehicles and armor ignore infantry, and
    /// aircraft and non-aircraft ignore each other; every other pair is avoided. Called with the
    /// arguments swapped, it tells whether the obstacle would ignore this unit, which is the case
    /// where this unit must evade instead.
    /// </summary>
    private bool IgnoreAvoidanceClass(UnitType driver, UnitType obstacle)
    {
        if (driver == UnitType.Vehicle || driver == UnitType.Armor)
        {
            //Vehicles only avoid vehicles (...and aircraft :/)
            if (obstacle == UnitType.Infantry)
                return true;
        }

        //Aircraft and ground units only avoid themselves
        if ((driver == UnitType.Aircraft) != (obstacle == UnitType.Aircraft))
            return true;

        return false;
    }

    /// <summary>
    /// Returns true as soon as one obstacle lies within 0.35 of the combined avoid range, ignores
    /// this unit by class, and has a driver velocity above pullEpsilon. For example, an infantry
    /// driver next to a moving vehicle passes the first filter, since infantry do not ignore
    /// vehicles, and then trips the swapped check, since vehicles ignore infantry.
    /// </summary>
    protected bool CheckEvasion(DriverBase driver)
    {
        var position = (Vec2)driver.unit.ServerPosition;
        var result = false;
        for (int i = 0, iEnd = driver.unit.proximity.proximityUnits.Count; i < iEnd; i++)
        {
            var obstacle = driver.unit.proximity.proximityUnits[i];
            if (obstacle == null || obstacle.IsFunctionallyDead() || obstacle.HasOwner() || IgnoreAvoidanceClass(driver.unit.GetUnitType(), obstacle.GetUnitType()))
                continue;
            //don't evade your target unit
            if (driver.currentCommand != null && driver.currentCommand.command.targetUnit == obstacle)
                continue;
            var obstaclePos = (Vec2)obstacle.ServerPosition;
            var exDelta = obstaclePos - position;
            var delta = exDelta;
            var distance = delta.magnitude;
            var maxRange = driver.unit.prototype.avoidMaxRange + obstacle.prototype.avoidMaxRange;
            if (distance > maxRange * passiveMultiplier)
                continue;

            var driverVelocity = Vec2.zero;
            var obstacleDriver = obstacle.currentDriver;
            if (obstacleDriver != null)
                driverVelocity = obstacleDriver.syncState.velocity;

            if (IgnoreAvoidanceClass(obstacle.GetUnitType(), driver.unit.GetUnitType()))
            {
                if (driverVelocity.magnitude > pullEpsilon)
                {
                    result = true;
                    break;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Returns true when the unit is more than returnThreshold from its proxy and the pull speed is
    /// above pullEpsilon. forward is proxyDelta itself, so for a non-zero delta dot is 1 and the
    /// clamp gives 1. The speed is then max speed times min(distance / 5, 1).
    /// </summary>
    protected bool CheckReturn(DriverBase driver)
    {
        var result = false;

        var unit = driver.unit;

        //Pull back towards true path
        var position = (Vec2)unit.ServerPosition;
        var proxyDelta = driver.currentState.driverProxy.position - position;
        var proxyDistance = proxyDelta.magnitude;
        proxyDelta.Normalize();

        var forward = proxyDelta;
        forward.Normalize();

        float maxPullSpeed = Mathf.Min(proxyDistance / 5f, 1f);
        var dot = Vec2.Dot(proxyDelta, forward);
        var distRatio = maxPullSpeed * Mathf.Clamp01(1f + dot);
        float speed = Mathf.Min(new[] { driver.GetMaxSpeed() * distRatio });

        if (speed > pullEpsilon)
        {
            result = proxyDistance > returnThreshold;
        }
        return result;
    }

    protected void CalculateAvoidance(DriverBase driver)
    {
        var position = (Vec2)driver.unit.ServerPosition;
        var baseAngle = driver.unit.ServerYaw;

        // Used to express the relative velocity as a fraction of max speed in the overlap term.
        var inverseSpeed = 1f / driver.GetMaxSpeed();
        for (int i = 0, iEnd = driver.unit.proximity.proximityUnits.Count; i < iEnd; i++)
        {
            var obstacle = driver.unit.proximity.proximityUnits[i];
            if (obstacle == null || obstacle.IsFunctionallyDead() || obstacle.HasOwner() || IgnoreAvoidanceClass(driver.unit.GetUnitType(), obstacle.GetUnitType()))
                continue;
            //don't evade your target unit
            if (driver.currentCommand != null && driver.currentCommand.command.targetUnit == obstacle)
                continue;
            var obstaclePos = (Vec2)obstacle.ServerPosition;
            var exDelta = obstaclePos - position;
            var delta = exDelta;
            var distance = delta.magnitude;
            delta.Normalize();
            var maxRange = driver.unit.prototype.avoidMaxRange + obstacle.prototype.avoidMaxRange;
            if (distance > maxRange)
                continue;
            var minRange = driver.unit.prototype.avoidMinRange + obstacle.prototype.avoidMinRange;

            // The factor is 1 at or inside the combined min range and falls linearly to 0 at max
            // range. For example, min 2, max 10 and distance 6 give 1 - 4/8 = 0.5.
            float speedFactor = 1f - Mathf.Max(distance -minRange, 0f) / (maxRange - minRange);
            float overlap = 1f;
            var driverVelocity = driver.syncState.velocity;
            
            Vec2 obstacleVechicleVelocity = Vec2.zero;
            DriverBase driverVehicleObstacle = obstacle.currentDriver;
            if (driverVehicleObstacle != null)
            {
                obstacleVechicleVelocity = driverVehicleObstacle.syncState.velocity;
                // Outside min range, overlap is the closing speed toward the obstacle as a
                // fraction of max speed. If the two are separating it is negative, so the
                // deflection is negative, FillFieldRange's max leaves the field unchanged, and the
                // obstacle adds nothing. Inside min range overlap stays 1.
                if (distance > minRange)
                {
                    //Overlap is high if we're both going in roughly the same direction, low if opposite
                    driverVelocity -= obstacleVechicleVelocity;
                    overlap = Vec2.Dot(delta, driverVelocity * inverseSpeed);
                }
            }
            var deflectAngle = Angle.FromDir(delta);
            var deflection = speedFactor * overlap * driver.GetMaxSpeed();

            // Half-angle in degrees that the obstacle's min-range circle covers, as seen from
            // here. A radius of 2 at distance 4 gives asin(0.5) = 30 degrees, or 12 bins. Inside
            // that radius the full 90 degrees is used, and the spread is capped at 36 bins each
            // side.
            float centralHalfAperture = distance > obstacle.prototype.avoidMinRange ? Mathf.Asin(obstacle.prototype.avoidMinRange / distance) * Mathf.Rad2Deg : 90f;
            FillFieldRange(deflection, AngleToFieldIndex(deflectAngle, baseAngle), centralHalfAperture, FF_HalfResolution / 2, 1f, 0.85f, ref deflectionField);

            //Failing any cmp, add attraction evasion field
            if (IgnoreAvoidanceClass(obstacle.GetUnitType(), driver.unit.GetUnitType()))
            {
                // This applies when the obstacle ignores this unit, is moving, lies within 0.35 of
                // the combined range, and heads more than 100 degrees away from the direction from
                // this unit to it, roughly toward this unit. Attraction is then added
                // perpendicular to its velocity, on the side set by the sign of that angle, at
                // 0.35 strength over a quarter of the aperture.
                if (obstacleVechicleVelocity.magnitude > pullEpsilon)
                {
                    if (distance < maxRange * passiveMultiplier)
                    {
                        var dir = (Vec2)obstacleVechicleVelocity.normalized;
                        var dirDiff = Angle.AngleBetween(dir, exDelta);
                        if (Angle.Abs(dirDiff).degrees > evasionThreshold)
                        {
                            var sign = -Mathf.Sign(dirDiff.degrees);
                            var localDeflectAngle = Angle.FromDir(Vec2.Perpendicular(dir, sign));
                            FillFieldRange(deflection * passiveMultiplier, AngleToFieldIndex(localDeflectAngle, baseAngle), centralHalfAperture * passiveLagFactor, FF_HalfResolution / 2, 1f, 1f, ref attractionField);
                        }
                    }
                }
            }
        }

        // Deflection is low-pass filtered: each frame keeps 0.9 of the old field and adds 0.1 of
        // the new one. A steady obstacle therefore reaches about 65% of its value after 10 frames
        // (1 - 0.9^10). Attraction is not smoothed.
        for (int i = 0, iEnd = attractionField.Length; i < iEnd; ++i)
            deflectionField[i] = prevDeflectionField[i] * 0.9f + deflectionField[i] * 0.1f;
        deflectionField.CopyTo(prevDeflectionField, 0);
    }

    /// <summary>
    /// Adds attraction toward the pull point, picks the steering bin and writes the locomotion
    /// targets. In passive mode, the proxy offset is scaled by passiveLagFactor, forward is the
    /// direction to the proxy, and proxy speed is ignored.
    /// </summary>
    protected void FollowProxy(DriverBase driver, bool passive)
    {
        var unit = driver.unit;

        var position = (Vec2)unit.ServerPosition;
        var proxyDelta = (driver.currentState.driverProxy.position - position) * (passive ? passiveLagFactor : 1f);
        var proxyDistance = proxyDelta.magnitude;
        proxyDelta.Normalize();
        var forward = passive ? proxyDelta : driver.currentState.driverProxy.heading;
        var proxySpeed = passive ? 0f : driver.currentState.driverProxy.speed;

        forward.Normalize();


        // Aims past the proxy along forward, 30 units ahead (70 for aircraft), so the pull
        // direction leads the path instead of pointing at the proxy itself.
        var pullPoint = driver.currentState.driverProxy.position + forward * (driver.unit.GetUnitType() == UnitType.Aircraft ? AircraftPullDistance : PullDistance);
        
        float distRatio = Mathf.Min(proxyDistance / 5f, 1f);
        float invRatio = 1f - distRatio;

        var pullDir = Angle.FromDir(pullPoint - position);

        //Dot product between the proxy's loci and the actual unit's
        var dot = Vec2.Dot(proxyDelta, forward);

        // dot is -1 when forward points back at the unit, meaning the unit is ahead of the proxy,
        // and this cancels the pull. At 0 or above, the full distRatio applies.
        var maxPullSpeed = distRatio * Mathf.Clamp01(1f + dot);

        // Example: max speed 10, proxy speed 8, distance 2.5 and dot 0 give distRatio 0.5 and a
        // speed of 10 * 0.5 + 8 * 0.5 = 9, capped at max speed.
        float speed = Mathf.Min(driver.GetMaxSpeed() * maxPullSpeed + proxySpeed * invRatio, driver.GetMaxSpeed());
        var targetRotation = unit.ServerYaw;

        if (speed > pullEpsilon || passive)
        {
            // Relative to the unit's yaw, the same base the deflection bins use, so attraction
            // peaks at the pull direction's bin.
            int pullBaseIdx = AngleToFieldIndex(pullDir, unit.ServerYaw);
            // Spreads speed over all 72 bins on each side with a cosine falloff. Bins more than 90
            // degrees off the pull direction get negative values, which the max ignores, and the
            // decreasing-index side is scaled by a further 0.95 per bin.
            if (speed > pullEpsilon)
                FillFieldRange(speed, pullBaseIdx, AttractionSpan, FF_HalfResolution, 0.95f, 1f, ref attractionField);

            //Find highest
            var currAvoidance = 0f;
            var currAttraction = float.PositiveInfinity;
            var idx = -1;
            for (int i = 0; i < FF_Resolution; ++i)
            {
                var prevAvoidance = currAvoidance - currAttraction;
                var force = attractionField[i] - deflectionField[i];

                if (force > 0f && force > prevAvoidance)
                {
                    var attraction = (attractionField[i] - deflectionField[i]) / attractionField[i];
                    if (attraction > AttractionMin)
                    {
                        currAvoidance = attractionField[i];
                        currAttraction = deflectionField[i];
                        idx = i;
                    }
                }
            }

            if (idx >= 0)
            {
                // Active steering moves at the pull speed; passive steering moves at the chosen
                // bin's net force.
                var mag = passive ? currAvoidance - currAttraction : speed;
                giveUpTimer = 0f;
                // Eases 20% of the way from the previous direction toward the new bin. The
                // previous bin is turned back into an angle using the yaw it was picked under,
                // because bins are relative to yaw.
                var dir = Angle.Lerp(FieldIndexToAngle(prevDirIdx, prevBaseAngle), FieldIndexToAngle(idx, unit.ServerYaw), dirChangeFactor);
                prevBaseAngle = unit.ServerYaw;
                prevDirIdx = idx;
                // Near the proxy invRatio approaches 1, so the facing moves toward the proxy's
                // rotation.
                targetRotation = Angle.Lerp(dir, driver.currentState.driverProxy.rotation, invRatio);
                driver.currentState.locomotionProxy.targetVelocity = dir.ToDir() * mag;
                driver.currentState.locomotionProxy.maxDistance = proxyDistance;
            }
            else
            {
                // With no usable bin, the first such frame arms the timer at GiveUpTime (3), and
                // each later one subtracts 0.05. After about 60 more frames the driver gives up,
                // and any frame that finds a bin resets the timer to 0.
                if (giveUpTimer > 0f)
                {
                    giveUpTimer -= AttractionMin;
                    if (giveUpTimer <= 0)
                    {
                        giveUpTimer = 0f;

                        driver.GiveUp();
                    }
                }
                else
                    giveUpTimer = GiveUpTime;
                driver.currentState.locomotionProxy.targetVelocity = Vec2.zero;
                driver.currentState.locomotionProxy.maxDistance = 0f;
            }
        }
        else
        {
            targetRotation = Angle.Lerp(pullDir, driver.currentState.driverProxy.rotation, invRatio);
            driver.currentState.locomotionProxy.targetVelocity = Vec2.zero;
        }
        if (driver.syncState.reverseProcessed)
        {
            // AttractionSpan is 180, so this turns the facing around for reverse movement.
            targetRotation += Angle.FromDegrees(AttractionSpan);
        }

        driver.currentState.locomotionProxy.targetRotation = Angle.MoveTowards(driver.unit.ServerYaw, targetRotation, 13.5f);
    }
    #endregion

    /// <summary>
    /// Raises field values in a band around baseIndex, taking the max so overlapping sources keep
    /// the strongest value instead of summing. The band reaches round(span / 2.5) bins on each
    /// side, at most maxRange. Bin i away gets baseValue * cos(i * 2.5 * falloff degrees), and the
    /// decreasing-index side is further scaled by asymmetry^i. For example, falloff 0.85 at i = 36
    /// gives cos(76.5) ≈ 0.23 of baseValue. Indices wrap around the ring.
    /// </summary>
    private void FillFieldRange(float baseValue, int baseIndex, float span, int maxRange, float asymmetry, float falloff, ref float[] field)
    {
        int range = Mathf.Min(Mathf.RoundToInt(span / FF_Angle), maxRange);
        if (field.Length <= 0)
        {
            Debug.LogError("Accessing empty avoidance field!");
            return;
        }
        // An index past the end is logged and wrapped back into range.
        if (baseIndex >= field.Length)
        {
            Debug.LogError("Avoidance field of length " + field.Length + " addressed with invalid base index " + baseIndex + ". Correcting.");
            baseIndex %= field.Length;
        }
        field[baseIndex] = Mathf.Max(baseValue, field[baseIndex]);
        for (int i = 1; i <= range; ++i)
        {
            var local = baseValue * Mathf.Cos(i * FF_Angle * falloff * Mathf.Deg2Rad);
            var localAsymmetry = Mathf.Pow(asymmetry, i);
            var leftIdx = (baseIndex + i) % field.Length;
            var rightIdx = (field.Length + baseIndex - i) % field.Length;
            field[leftIdx] = Mathf.Max(local, field[leftIdx]);
            field[rightIdx] = Mathf.Max(local * localAsymmetry, field[rightIdx]);
        }
    }

    /// <summary>
    /// Converts the angle relative to baseAngle into 2.5-degree steps, shifted so 0 maps to bin 72:
    /// +5 degrees gives 74 and -180 gives 0. Adding FF_Resolution keeps the modulo operand
    /// non-negative for relative angles down to -540 degrees.
    /// </summary>
    private int AngleToFieldIndex(Angle angle, Angle baseAngle)
    {
        var relDir = (angle - baseAngle).degrees;
        var nearestAngleIdx = Mathf.RoundToInt(relDir / FF_Angle);
        return (nearestAngleIdx + FF_HalfResolution + FF_Resolution) % FF_Resolution;
    }

    /// <summary>
    /// Inverse of AngleToFieldIndex: bin 74 with the base yaw gives yaw + 5 degrees.
    /// </summary>
    private Angle FieldIndexToAngle(int idx, Angle baseAngle)
    {
        int relIdx = idx - FF_HalfResolution;
        return baseAngle + Angle.FromDegrees(relIdx * FF_Angle);
    }
}
