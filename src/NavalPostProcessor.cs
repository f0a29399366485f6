/*
 * Turns a driver's proxy target (position, heading, speed, rotation) into a locomotion command for
 * a naval unit: a target velocity, a maximum travel distance and a target rotation written to the
 * driver's locomotion proxy. The frame entry point uses the direct pull in FollowProxyUnhindered.
 * FollowProxy instead lays a field of 144 rays at 2.5° each around the pull direction, where
 * attractionField holds how much each direction is wanted and deflectionField is subtracted from
 * it, and moves along the ray with the best margin. CalculateAvoidanceRange and CalculateAvoidance
 * write obstacles into deflectionField, and prevDirIdx with prevBaseAngle carry the last chosen
 * ray between calls so direction changes are smoothed.
 */
using System;
using System.Collections.Generic;
using Kite;
using Kite.Physics2D;
using UnityEngine;


public class NavalPostProcessor : DriverPostProcessor
{
    /// <summary>
    /// Half the field: index 72 is the base angle itself, and 72 steps of 2.5° reach 180° on either
    /// side.
    /// </summary>
    const int FF_HalfResolution = 72;
    /// <summary>
    /// 144 entries of 2.5° cover the full 360°, so every index computation wraps modulo this count.
    /// </summary>
    const int FF_Resolution = FF_HalfResolution * 2;
    const float FF_Angle = 2.5f;
    float giveUpTimer = 0f;
    const float GiveUpTime = 3f;
    int prevDirIdx = 0;
    /// <summary>
    /// Base angle and index of the previously chosen ray, kept so the next choice can be lerped
    /// from it even after the base angle has moved.
    /// </summary>
    Angle prevBaseAngle;
    /// <summary>
    /// Smoothed copy of deflectionField from the previous CalculateAvoidance call.
    /// </summary>
    protected float[] prevDeflectionField = new float[FF_Resolution];
    protected float[] deflectionField = new float[FF_Resolution];
    protected float[] attractionField = new float[FF_Resolution];
    /// <summary>
    /// Fill value after arrival, large enough that attraction minus deflection stays negative in an
    /// entry until that entry is lowered.
    /// </summary>
    const float defaultDeflection = 1000000;
    const float InnerOffset = 0.5f;
    protected const float PullDistance = 250f;
    protected const float AttractionSpan = 90f;
    protected const float PersistenceSpan = 30f;
    protected const float AttractionMin = 0.05f;
    protected const float dirChangeFactor = 0.2f;
    protected const float pullEpsilon = 0.001f;
    protected const float returnThreshold = 3f;
    protected const float passiveLagFactor = 0.25f;


        /// <summary>
        /// Units of human and other players follow the same direct pull, without the steering
        /// field.
        /// </summary>
        internal override void ProcessDriverFrame(DriverBase driver)
        {
            if (MonoBehaviourSingleton<GameLogic>.instance.IsHuman(driver.unit.state.player))
            {
                this.FollowProxyUnhindered(driver);
            }
            else
            {
                this.FollowProxyUnhindered(driver);
            }
        }


    /// <summary>
    /// Idle drivers get no steering here; the method only reports true.
    /// </summary>
    internal override bool ProcessPassiveDriverFrame(DriverBase driver)
    {
        return true;
    }


    internal override void OnArrive()
    {
        // With deflection at defaultDeflection and attraction at zero, no ray passes the
        // positive-margin test in FollowProxy until CalculateAvoidanceRange lowers an entry
        // through its Min or a new attraction exceeds it.
        Utils.Fill(deflectionField, defaultDeflection);
        Array.Clear(attractionField, 0, attractionField.Length);
    }


    internal override void Reset(DriverBase driver)
    {
        // Seeds the previous direction with the proxy's rotation, indexed against the current yaw,
        // so the first lerp in FollowProxy starts from a known ray.
        prevBaseAngle = driver.unit.ServerYaw;
        prevDirIdx = AngleToFieldIndex(driver.currentState.driverProxy.rotation, prevBaseAngle);
    }


    internal override void DebugDraw(DriverBase driver)
    {
    }


    /// <summary>
    /// Adds a deflection lobe for every nearby unit that is alive, unowned and not the current
    /// command's target, with lobes indexed relative to the unit's own yaw, then low-pass filters
    /// the whole field against the previous call.
    /// </summary>
    protected void CalculateAvoidance(DriverBase driver)
    {
        Vec2 p = driver.unit.ServerPosition;
        Angle u = driver.unit.ServerYaw;
        // Inverse of max speed, used to express the relative velocity as a fraction of top speed.
        float t = 1f / driver.GetMaxSpeed();
        for (int i = 0, n = driver.unit.proximity.proximityUnits.Count; i < n; i++)
        {
            ServerUnit o = driver.unit.proximity.proximityUnits[i];
            if (o == null || o.IsFunctionallyDead() || o.HasOwner())
            {
                continue;
            }
            if (driver.currentCommand != null && driver.currentCommand.command.targetUnit == o)
            {
                continue;
            }
            Vec2 r = o.ServerPosition;
            Vec2 d = r - p;
            Vec2 v = d;
            float l = v.magnitude;
            v.Normalize();
            // Combined avoid ranges: beyond the sum of the max ranges the other unit is ignored.
            float m = driver.unit.prototype.avoidMaxRange + o.prototype.avoidMaxRange;
            if (l > m)
            {
                continue;
            }
            // Distance weight falls linearly from 1 at the combined min range to 0 at the combined
            // max range; with min 20, max 100 and distance 60 it is 1 - 40/80 = 0.5.
            float min = driver.unit.prototype.avoidMinRange + o.prototype.avoidMinRange;
            /// Distance weight
            float w = 1.0f - Mathf.Max(l - min, 0f) / (m - min);
            /// Velocity weight
            float vw = 1.0f;
            Vec2 s = driver.syncState.velocity;
            Vec2 ou = Vec2.zero;
            DriverBase os = o.currentDriver;
            if (os != null)
            {
                ou = os.syncState.velocity;
                // Inside the min range the velocity weight stays 1; outside it, it is the closing
                // speed along the line between the units over max speed, negative when they
                // separate, and a negative lobe leaves entries at zero or above unchanged under
                // the Max merge.
                if (l > min)
                {
                    s -= ou;
                    vw = Vec2.Dot(v, s * t);
                }
            }
            /// Angular width
            Angle a = Angle.FromDir(v);
            float dist = w * vw * driver.GetMaxSpeed();
            // Half-angle of the other unit's min-range circle seen from here, asin(r/l) in
            // degrees: r 30 at l 60 gives 30°, i.e. 12 rays each way; when already inside that
            // radius the lobe spans the full 90°.
            float rangeSpan = (l > o.prototype.avoidMinRange) ? Mathf.Asin(o.prototype.avoidMinRange / l) * Mathf.Rad2Deg : AttractionSpan;
            // Symmetric lobe (asymmetry 1) of at most 36 rays per side, with the cosine falloff
            // scaled by 0.85 so step 36 still keeps cos(76.5°) ≈ 0.23 of the value.
            FillFieldRange(dist, AngleToFieldIndex(a, u), rangeSpan, 36, 1f, 0.85f, ref deflectionField);
        }
        // Each entry keeps 90% of the previous smoothed value and takes 10% of the freshly merged
        // one, and the result becomes the new previous field.
        for (int i = 0, n = deflectionField.Length; i < n; i++)
        {
            deflectionField[i] = prevDeflectionField[i] * 0.9f + deflectionField[i] * 0.1f;
        }
        deflectionField.CopyTo(prevDeflectionField, 0);
    }


    /// <summary>
    /// Lowers field entries to the distance at which fanned-out rays hit a huge unit (not itself,
    /// not dead, not the command target) within combined max range, each modelled as a capsule. The
    /// base ray and rangeSteps rays on each side are cast, indexed against the unit's own yaw;
    /// entries are only reduced, by Min, and a miss leaves them unchanged.
    /// </summary>
    void CalculateAvoidanceRange(DriverBase driver, int baseIndex, float span, int maxRange, ref float[] field)
    {
        Vec2 p = driver.unit.ServerPosition;
        Angle u = driver.unit.ServerYaw;
        // Span in rays, capped by maxRange; FollowProxy passes 90° and 72, giving 36 rays each
        // side.
        int rangeSteps = Mathf.Min(Mathf.RoundToInt(span / FF_Angle),
                                   maxRange);
        foreach (ServerUnit o in GameLogic.instance.hugeUnits)
        {
            if (o == null || o == driver.unit || o.IsFunctionallyDead())
                continue;
            if (driver.currentCommand != null && driver.currentCommand.command.targetUnit == o)
                continue;
            Vec2 r = o.ServerPosition;
            Vec2 d = r - p;
            float sql = d.sqrMagnitude;
            float m = driver.unit.prototype.avoidMaxRange + o.prototype.avoidMaxRange;
            float msq = Utils.Sqr(m);
            // Comparing squared lengths avoids a square root for the range cull.
            if (sql > msq)
                continue;
            /// Setup capsule case
            Vec2 dir = o.ServerYaw.ToDir();
            /// In the model +Z is forward and +X is right
            float halfLength = o.prototype.physicsProperties.size.z * 0.5f;
            float halfWidth = o.prototype.physicsProperties.size.x * 0.5f;
            // Capsule core is the length axis shortened by the radius at each end: size z 100 and
            // x 20 give a core from +40 to -40 along the facing with radius 10, spanning 100
            // overall.
            halfLength -= halfWidth;
            Segment capsuleBody = new Segment(r + dir * halfLength, r - dir * halfLength);
            /// Do ray testing here now, for the baseline, and also 
            /// For each ray in the "ray range"
            float baseRv = GetRayValue(p, baseIndex, u, m, capsuleBody, halfWidth) * m;
            // GetRayValue returns a fraction of the ray, so scaling by m turns it into a distance;
            // a negative result marks a miss and is skipped.
            if (baseRv >= 0f)
            {
                field[baseIndex] = Mathf.Min(field[baseIndex], baseRv);
            }
            for (int i = 1; i <= rangeSteps; i++)
            {
                /// This is unconditionally extreme precise, because:
                /// There's no way for a ship to be SO massive that it would be difficult to estimate, AND
                /// Incorrectly modelling this withh less precision would allow small and brave units with higher
                /// attraction to pass somehow, through mesh avoidance alone.
                /// This precision only need to be high around endpoints, but this is not possible given the light structural change required
                /// and there's no real performance demand gain anyway.

                int raySpanPosIdx = (baseIndex + i) % field.Length;
                // Adding field.Length keeps the index non-negative before the modulo, e.g. base 2
                // and step 5 give (144 + 2 - 5) % 144 = 141.
                int raySpanNegIdx = (field.Length + baseIndex - i) % field.Length;
                float raySpanPosVal = GetRayValue(p, raySpanPosIdx, u, m, capsuleBody, halfWidth) * m;
                float raySpanNegVal = GetRayValue(p, raySpanNegIdx, u, m, capsuleBody, halfWidth) * m;
                if (raySpanPosVal >= 0f)
                {
                    field[raySpanPosIdx] = Mathf.Min(field[raySpanPosIdx], raySpanPosVal);
                }
                if (raySpanNegVal >= 0f)
                {
                    field[raySpanNegIdx] = Mathf.Min(field[raySpanNegIdx], raySpanNegVal);
                }
            }
        }
    }


    /// <summary>
    /// Casts the ray at field index rayIndex against a capsule and returns the nearest hit as a
    /// parameter along the ray, or -1 on a miss. A segment-to-segment distance test rejects rays
    /// that never come within the radius; otherwise both end circles are raycast, and the core
    /// segment shifted one radius toward the origin stands in for the flat side facing the unit.
    /// </summary>
    float GetRayValue(Vec2 origin, int rayIndex, Angle baseAngle, float rayLength, Segment capsuleBody, float capsuleRadius)
    {
        Angle r = FieldIndexToAngle(rayIndex, baseAngle);
        Segment ray = new Segment(origin,
                                  origin + r.ToDir() * rayLength);
        if (ray.SegmentSegmentDistance(capsuleBody) > capsuleRadius)
        {
            /// Ray never enters capsule, regardless of how cool that sounds
            return -1f;
        }
        float t = float.MaxValue;
        // Both end caps fold into the same t by Min, so t ends as the nearer cap hit and stays
        // float.MaxValue if neither is hit.
        bool hastNear = RaycastCircle(ray, capsuleBody.P1, capsuleRadius, ref t);
        bool hastFar = RaycastCircle(ray, capsuleBody.P2, capsuleRadius, ref t);
        Vec2 closestInside = capsuleBody.ClosestPointOnLine(origin);
        // One radius from the core toward the origin, selecting the capsule side that faces the
        // ray start.
        Vec2 outwards = (origin - closestInside).normalized * capsuleRadius;
        Segment innerBody = new Segment(capsuleBody.P1 + outwards,
                                        capsuleBody.P2 + outwards);
        /// Offset outwards
        bool hasBody = false;
        if (ray.LineIntersection(innerBody, out closestInside))
        {
            float rayT = ray.WhereIsPointOnSegment(closestInside);
            float bodyT = innerBody.WhereIsPointOnSegment(closestInside);
            // The line hit counts only if it lies within both the ray and the shifted side, each
            // parameter in [0, 1].
            if (rayT >= 0f && rayT <= 1f && bodyT >= 0f && bodyT <= 1f)
            {
                t = Mathf.Min(t, rayT);
                hasBody = true;
            }
        }
        return (hastNear || hastFar || hasBody) ? t : -1f;
    }


    /// <summary>
    /// Solves |P1 + t·Direction - centre|² = radius² as qa·t² + qb·t + qc = 0 and folds the smaller
    /// root into intersectT. A negative result from SolveQuadratic counts as no intersection, and a
    /// result of 1 as one tangent root, copied into t2 so the Min never sees the unset zero.
    /// </summary>
    bool RaycastCircle(Segment ray, Vec2 centre, float radius, ref float intersectT)
    {
        Vec2 ro = ray.P1 - centre;
        float qa = Vec2.Dot(ray.Direction, ray.Direction);
        float qb = 2f * Vec2.Dot(ro, ray.Direction);
        float qc = Vec2.Dot(ro, ro) - Utils.Sqr(radius);
        float t1 = 0f;
        float t2 = 0f;
        int result = Utils.SolveQuadratic(qa, qb, qc, out t1, out t2);
        if (result < 0)
        {
            return false;
        }
        if (result == 1)
        {
            t2 = t1;
        }
        /// Intersect point = ray.P1 + ray.Direction * t1/2
        intersectT = Mathf.Min(intersectT, t1, t2);
        return true;
    }


    /// <summary>
    /// Field steering: lays an attraction lobe around the direction to a point PullDistance ahead
    /// of the proxy, casts avoidance into the same rays, and moves along the ray with the best
    /// remaining margin. In passive mode the offset to the proxy is quartered, the proxy's heading
    /// and speed are ignored, and the ray choice runs even when the pull speed is negligible. If no
    /// ray qualifies for long enough the driver gives up.
    /// </summary>
    protected void FollowProxy(DriverBase driver, bool passive)
    {
        ServerUnit bb = driver.unit;
        Vec2 p = bb.ServerPosition;
        Vec2 d = (driver.currentState.driverProxy.position - p) * (passive ? passiveLagFactor : 1.0f);
        float a = d.magnitude;
        d.Normalize();

        Vec2 bhd = passive ? d : driver.currentState.driverProxy.heading;
        float epsv = passive ? 0f : driver.currentState.driverProxy.speed;

        bhd.Normalize();
        Vec2 fp = driver.currentState.driverProxy.position + bhd * PullDistance;
        // Closeness blend: e reaches 1 at 5 units or more from the proxy, and pullSpeedFactor = 1
        // - e then weights the proxy's own speed and rotation as the unit closes in.
        float e = Mathf.Min(a / 5f, 1f);
        float pullSpeedFactor = 1f - e;
        Angle pullTurn = Angle.FromDir(fp - p);

        float dd = Vec2.Dot(d, bhd);
        // Full e when the unit trails or sits beside the proxy along its heading (dot ≥ 0),
        // falling to 0 when that heading points straight back at the unit; max speed 10, distance
        // 2.5 and dot 0 give 10·0.5 plus half the proxy speed.
        float ddf = e * Mathf.Clamp(1f + dd, 0f, 1f);
        float pullSpeed = Mathf.Min(driver.GetMaxSpeed() * ddf + epsv * pullSpeedFactor, driver.GetMaxSpeed());
        Angle targetHeading = bb.ServerYaw;

        if (pullSpeed > pullEpsilon || passive)
        {
            Angle nominalAngle = pullTurn;
            // With pullTurn as its own base this is always the centre index 72, so the field is
            // laid out around the pull direction.
            int midRay = AngleToFieldIndex(pullTurn, nominalAngle);
            if (pullSpeed > pullEpsilon)
            {
                // Avoidance is cast before attraction is laid, both over 36 rays per side; the
                // attraction lobe is full on the positive side and scaled by 0.95^i on the
                // negative side, favouring positive indices.
                CalculateAvoidanceRange(driver, midRay, AttractionSpan, FF_HalfResolution, ref deflectionField);
                FillFieldRange(pullSpeed, midRay, AttractionSpan, FF_HalfResolution, 0.95f, 1f, ref attractionField);
            }
            float pspeed = 0f;
            float maxImportance = float.PositiveInfinity;
            int maxImportanceIdx = -1;
            // Takes the ray with the largest attraction minus deflection among those whose margin
            // exceeds 5% of their attraction. pspeed and maxImportance hold the chosen ray's
            // attraction and deflection, so impImprovement is the best margin so far (minus
            // infinity before any pick), and strict comparison keeps the lowest index on ties.
            for (int i = 0; i < FF_Resolution; i++)
            {
                float impImprovement = pspeed - maxImportance;
                /// deflection and importances are positive with positive being better
                /// minimize deflection, maximize importance
                float dfield = attractionField[i] - deflectionField[i];
                if (dfield > 0f && dfield > impImprovement)
                {
                    /// then recalculate in percent
                    float importancePercentile = (attractionField[i] - deflectionField[i]) / attractionField[i];
                    if (importancePercentile > AttractionMin)
                    {
                        pspeed = attractionField[i];
                        maxImportance = deflectionField[i];
                        maxImportanceIdx = i;
                    }
                }
            }
            if (maxImportanceIdx >= 0)
            {
                // Passive movement uses the chosen ray's margin as speed; active movement keeps
                // the pull speed.
                float lspeed = passive ? pspeed - maxImportance :
                                         pullSpeed;
                giveUpTimer = 0f;
                // Moves only 20% of the way from the previous chosen direction to the new one per
                // call, damping jumps between rays.
                Angle pullDir = Angle.Lerp(FieldIndexToAngle(prevDirIdx, prevBaseAngle),
                                  FieldIndexToAngle(maxImportanceIdx, nominalAngle), dirChangeFactor);
                prevBaseAngle = nominalAngle;
                prevDirIdx = maxImportanceIdx;
                // Far from the proxy the heading follows the chosen direction; as pullSpeedFactor
                // rises near the proxy it turns toward the proxy's rotation.
                targetHeading = Angle.Lerp(pullDir, driver.currentState.driverProxy.rotation, pullSpeedFactor);
                driver.currentState.locomotionProxy.targetVelocity = pullDir.ToDir() * lspeed;
                driver.currentState.locomotionProxy.maxDistance = a;
            }
            else
            {
                // The first blocked call arms the timer at 3 and each further blocked call
                // subtracts AttractionMin (0.05), so about 60 more consecutive blocked calls end
                // in GiveUp; any call that finds a ray resets it to 0.
                if (giveUpTimer > 0)
                {
                    giveUpTimer -= AttractionMin;
                    if (giveUpTimer <= 0)
                    {
                        giveUpTimer = 0;
                        driver.GiveUp();
                    }
                }
                else
                {
                    giveUpTimer = GiveUpTime;
                }
                driver.currentState.locomotionProxy.targetVelocity = Vec2.zero;
                driver.currentState.locomotionProxy.maxDistance = 0;
            }
        }
        else
        {
            targetHeading = Angle.Lerp(pullTurn, driver.currentState.driverProxy.rotation, pullSpeedFactor);
            driver.currentState.locomotionProxy.targetVelocity = Vec2.zero;
        }
        // A reversing unit faces away from its travel direction, so the heading is flipped by
        // 180°.
        if (driver.syncState.reverseProcessed)
        {
            targetHeading += Angle.FromDegrees(180f);
        }
        // Rotation steps toward the target by at most 13.5 per call instead of snapping.
        driver.currentState.locomotionProxy.targetRotation = Angle.MoveTowards(driver.unit.ServerYaw,
                                                           targetHeading,
                                                           13.5f);
    }


    /// <summary>
    /// Max-merges a cosine lobe centred on baseIndex into field: step i on the positive side gets
    /// baseValue·cos(i·2.5°·falloff), the negative side that times asymmetry^i, both wrapping
    /// around the array. Larger existing values are never lowered; with falloff 1 the value reaches
    /// 0 at step 36 (90°).
    /// </summary>
    void FillFieldRange(float baseValue, int baseIndex, float span, int maxRange, float asymmetry, float falloff, ref float[] field)
    {
        int rangeSteps = Mathf.Min(Mathf.RoundToInt(span / FF_Angle),
                                   maxRange);
        field[baseIndex] = Mathf.Max(baseValue, field[baseIndex]);
        for (int i = 1; i <= rangeSteps; i++)
        {
            float ff = baseValue * Mathf.Cos(i * FF_Angle * falloff * Mathf.Deg2Rad);
            float a = Mathf.Pow(asymmetry, i);
            int raySpanPosIdx = (baseIndex + i) % field.Length;
            int raySpanNegIdx = (field.Length + baseIndex - i) % field.Length;
            field[raySpanPosIdx] = Mathf.Max(ff, field[raySpanPosIdx]);
            field[raySpanNegIdx] = Mathf.Max(ff * a, field[raySpanNegIdx]);
        }
    }


    int AngleToFieldIndex(Angle angle, Angle baseAngle)
    {
        // Relative angle in whole rays, rounded; 10° right of base gives 4 and index (4 + 72 +
        // 144) % 144 = 76.
        int rd = Mathf.RoundToInt((angle - baseAngle).degrees / FF_Angle);

        // Adding FF_Resolution keeps the sum non-negative for offsets down to -216 rays before the
        // modulo.
        return (rd + FF_HalfResolution + FF_Resolution) % FF_Resolution;
    }


    Angle FieldIndexToAngle(int idx, Angle baseAngle)
    {
        // Inverse of AngleToFieldIndex: index 72 maps back to baseAngle, index 0 to 180° before
        // it.
        int relativeIdx = idx - FF_HalfResolution;
        return baseAngle + Angle.FromDegrees(relativeIdx * FF_Angle);
    }


    /// <summary>
    /// Direct pull without the field: the unit heads for a point PullDistance ahead of the proxy at
    /// a speed scaled by distance and alignment. The closeness scale is predictionDistance, doubled
    /// while the proxy is arriving; 40 doubled to 80 with the proxy 20 away gives e 0.25 and
    /// pullSpeedFactor 0.75. With epsv fixed at 0 the proxy's speed adds nothing.
    /// </summary>
    protected void FollowProxyUnhindered(DriverBase driver)
    {
        ServerUnit bb = driver.unit;
        Vec2 p = bb.ServerPosition;
        Vec2 d = driver.currentState.driverProxy.position - p;
        float a = d.magnitude;
        d.Normalize();

        Vec2 bhd = driver.currentState.driverProxy.heading;
        float epsv = 0f;

        bhd.Normalize();

        Vec2 fp = driver.currentState.driverProxy.position + bhd * PullDistance;
        float pullSpeedFactor = driver.prototype.autopilot.predictionDistance;
        if (driver.currentState.proxyArriving != 0)
        {
            pullSpeedFactor *= 2;
        }
        float e = Mathf.Min(a / pullSpeedFactor, 1f);
        pullSpeedFactor = 1f - e;
        Angle pullTurn = Angle.FromDir(fp - p);

        float dd = Vec2.Dot(d, bhd);
        float ddf = e * Mathf.Clamp(1f + dd, 0f, 1f);
        float pullSpeed = Mathf.Min(driver.GetMaxSpeed() * ddf + epsv * pullSpeedFactor, driver.GetMaxSpeed());
        Angle targetHeading = bb.ServerYaw;

        // Below pullEpsilon the unit stops but still turns toward the blend, and maxDistance keeps
        // its previous value.
        if (pullSpeed > pullEpsilon)
        {
            targetHeading = Angle.Lerp(pullTurn,
                                       driver.currentState.driverProxy.rotation,
                                       pullSpeedFactor);
            driver.currentState.locomotionProxy.targetVelocity = pullTurn.ToDir() * pullSpeed;
            driver.currentState.locomotionProxy.maxDistance = a;
        }
        else
        {
            targetHeading = Angle.Lerp(pullTurn, driver.currentState.driverProxy.rotation, pullSpeedFactor);
            driver.currentState.locomotionProxy.targetVelocity = Vec2.zero;
        }
        if (driver.syncState.reverseProcessed)
        {
            targetHeading += Angle.FromDegrees(180f);
        }
        driver.currentState.locomotionProxy.targetRotation = Angle.MoveTowards(driver.unit.ServerYaw,
                                                           targetHeading,
                                                           13.5f);
    }
}
