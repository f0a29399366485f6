/*
 * Turns a route from the path generator into a list of drivable maneuvers and then moves a driver
 * proxy along that list by distance each tick. The maneuvers are straight lines, arcs, in-place
 * turns, drifts, figure-eight and drive-by loops, and spline follows. MoveTowards calls
 * UpdatePath, which requests a route when none is valid. When the generator fires pathReady,
 * OnPathComplete rebuilds the list with the Dubins, straight-only or corner-smoothing generator.
 * Step then consumes distance through the list, tracking progress in currentManeuver and
 * currentManeuverParameter. ServerStart must run first, because it subscribes to pathReady and
 * creates the list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Kite;

public class PathDriver : DriverBase
{
    /// <summary>
    /// Target of the last path request. UpdatePath compares each new target with it to decide
    /// whether the route must be rebuilt.
    /// </summary>
    public UnityEngine.Vector3 lastTargetPoint;

    /// <summary>
    /// Approach range of the last path request. OnPathComplete also passes it as the stop range
    /// that trims the end of the route.
    /// </summary>
    public float lastTargetApproachRange;

    /// <summary>
    /// Alignment of the last request. A change of more than 5 degrees forces a new path in
    /// UpdatePath.
    /// </summary>
    public Angle lastAlignment = Angle.Zero;

    /// <summary>
    /// Set when UpdatePath resets the path and cleared by OnPathComplete through ResetManeuvers.
    /// While it is set, UpdatePath returns true during a search so the proxy keeps stepping.
    /// MoveTowards also skips its early-arrival braking check while it is set.
    /// </summary>
    public bool useManeuvers;

    /// <summary>
    /// Index into maneuvers. Any value at or past Count means the route is finished, and every
    /// accessor checks for that before indexing.
    /// </summary>
    public int currentManeuver;

    /// <summary>
    /// Fraction travelled along the current maneuver: 0 at its entry and 1 at its exit. Each
    /// maneuver's Step advances it by step divided by that maneuver's length.
    /// </summary>
    public float currentManeuverParameter;

    /// <summary>
    /// Created in ServerStart. Each generator clears it before refilling it.
    /// </summary>
    protected List<Maneuver> maneuvers;

    /// <summary>
    /// Heading differences below this many degrees are treated as already aligned by
    /// InsertTurnToManeuver, so no turn is added.
    /// </summary>
    const float turnThreshold = 0.2f;

    /// <summary>
    /// When the proxy can decelerate, InsertTurnToManeuver covers heading changes larger than this
    /// many degrees partly with an in-place turn first.
    /// </summary>
    const float turnMax = 80.0f;

    const float validationStep = 25.0f;

    /// <summary>
    /// Lateral offset added to the proxy position while SecondaryFree movement is active. It is
    /// kept between ticks, so the last computed value is reused when no gunner target is available.
    /// </summary>
    Vec2 pathCorrection = Vec2.zero;

    protected const float targetMissDistanceNonDecelerating = 1.0f;

    /// <summary>
    /// Squared form of the miss distance used by HasArrived. It equals 1 because 1 squared is 1.
    /// </summary>
    const float targetMissDistanceSqrNonDecelerating = 1.0f;

    /// <summary>
    /// Turn sets Curved. Every other maneuver keeps the default Straight.
    /// </summary>
    protected enum ManeuverType
    {
        None,
        Straight,
        Curved
    }

    /// <summary>
    /// Base maneuver: a straight segment from entryPoint to exitPoint. Subclasses override Step,
    /// GetExitDir, GetClosestPoint and the other virtuals. The driver only relies on length and on
    /// param running from 0 to 1.
    /// </summary>
    protected class Maneuver
    {
        internal Vec2 entryPoint;
        internal Vec2 exitPoint;

        /// <summary>
        /// Unit heading from entry to exit. In Turn it holds the radius direction from the center
        /// instead.
        /// </summary>
        internal Vec2 dir;
        internal float length;

        internal MovementFlags flags;

        /// <summary>
        /// Total number of repeats of a repeated maneuver. RegisterProgress reports nothing while
        /// this is zero or less, so the -1 default of repeatIndex is never used.
        /// </summary>
        internal int repeatCount;
        internal int repeatIndex = -1;

        internal ManeuverType maneuverType = ManeuverType.Straight;

        internal Maneuver(Vec2 entry, Vec2 exit)
        {
            this.entryPoint = entry;
            this.exitPoint = exit;
            // dir is normalized first, and length is the raw distance, so param times length gives
            // the distance travelled.
            dir = exitPoint - entryPoint;
            dir.Normalize();
            length = (exitPoint - entryPoint).magnitude;
        }
        protected Maneuver()
        {
        }
        internal virtual void Draw()
        {
            MonoBehaviourSingleton<GameLogic>.instance.debugDraw.DrawLine(entryPoint, exitPoint, UnityEngine.Color.yellow);
        }
        /// <summary>
        /// Places the point using the distance before the step plus the step, then advances param.
        /// Example: length 10, param 0.2, step 3 puts the point 5 units from the entry and leaves
        /// param at 0.5.
        /// </summary>
        internal virtual void Step(float step, ref float param, out Vec2 point, out Vec2 dir)
        {
            point = entryPoint + this.dir * (length * param + step);
            dir = this.dir;
            param += step / length;
        }
        /// <summary>
        /// Keeps the caller's heading when the segment is shorter than 0.001, so a zero-length line
        /// does not replace it with an undefined direction.
        /// </summary>
        internal virtual void GetExitDir(ref Vec2 dir)
        {
            if (length > 0.001f)
            {
                dir = this.dir;
            }
        }
        /// <summary>
        /// True when any requested flag is set on this maneuver. The base version ignores param.
        /// </summary>
        internal virtual bool CheckMovementFlags(float param, MovementFlags flags)
        {
            return (this.flags & flags) != 0;
        }
        /// <summary>
        /// Publishes the overall progress of a repeated command. Example: repeatIndex 1, param 0.5
        /// and repeatCount 4 give (1 + 0.5) / 4 = 0.375.
        /// </summary>
        internal virtual void RegisterProgress(UnitState state, float param)
        {
            if (repeatCount <= 0)
                return;
            state.currentCommandRepeatProgress = (repeatIndex + param) / repeatCount;
        }
        /// <summary>
        /// Projects from onto the entry-exit segment. param is the position reported by
        /// WhereIsPointOnSegment, and the returned point is rebuilt from it.
        /// </summary>
        internal virtual Vec2 GetClosestPoint(Vec2 from, out float param)
        {
            Kite.Segment segment = new Kite.Segment(entryPoint, exitPoint);
            param = segment.WhereIsPointOnSegment(from);
            return segment.P1 + segment.Direction * param;
        }
    }

    /// <summary>
    /// Circular arc around center with a signed sweep of phiRad radians. dir is the unit vector
    /// from the center to the entry point, and the travel heading is its perpendicular on the side
    /// given by the sweep sign.
    /// </summary>
    protected class Turn : Maneuver
    {
        internal Vec2 center;
        internal float radius;
        internal float phiRad;

        /// <summary>
        /// Distance between points of the debug polyline that Draw uses to approximate the arc.
        /// </summary>
        const float SEGMENT_LENGTH = 0.1f;

        protected Turn()
        {
        }
        internal Turn(Vec2 entry, Vec2 exit, Vec2 center, float phiRad, float radius)
        {
            this.maneuverType = ManeuverType.Curved;
            this.entryPoint = entry;
            this.exitPoint = exit;
            this.center = center;
            dir = entryPoint - center;
            dir.Normalize();
            this.phiRad = phiRad;
            this.radius = radius;
            // Arc length. Example: radius 10 and phiRad pi/2 give about 15.71.
            length = Mathf.Abs(radius * phiRad);
        }
        internal override void Draw()
        {
            // Walks the arc in 0.1-unit steps until param reaches 1 and draws each chord, then
            // draws the entry and exit radii in red and blue.
            Vec2 previousPoint = entryPoint;
            float param = 0.0f;
            while (param < 1.0f)
            {
                Vec2 p, d;
                Step(SEGMENT_LENGTH, ref param, out p, out d);
                MonoBehaviourSingleton<GameLogic>.instance.debugDraw.DrawLine(previousPoint, p, UnityEngine.Color.yellow);
                previousPoint = p;
            }
            MonoBehaviourSingleton<GameLogic>.instance.debugDraw.DrawLine(entryPoint, center, UnityEngine.Color.red);
            MonoBehaviourSingleton<GameLogic>.instance.debugDraw.DrawLine(center, exitPoint, UnityEngine.Color.blue);
        }
        /// <summary>
        /// Computes the new swept angle from the current fraction plus step/radius in the sweep
        /// direction and rotates the entry radius by it. The heading is the perpendicular of that
        /// radius. Example: radius 10, phiRad pi/2, param 0.5 and step 1 give phi 0.785 + 0.1 =
        /// 0.885 and a new param of about 0.563.
        /// </summary>
        internal override void Step(float step, ref float param, out Vec2 point, out Vec2 dir)
        {
            float phi = param * phiRad + Mathf.Sign(phiRad) * step / radius;
            dir = Vec2.Rotate(this.dir, -phi * Mathf.Rad2Deg);
            point = center + dir * radius;
            dir = Vec2.Perpendicular(dir, Mathf.Sign(phiRad));
            param = phi / phiRad;
        }
        /// <summary>
        /// Tangent direction at the end of the full sweep, built the same way Step builds the
        /// heading.
        /// </summary>
        internal override void GetExitDir(ref Vec2 dir)
        {
            dir = Vec2.Rotate(this.dir, -phiRad * Mathf.Rad2Deg);
            dir = Vec2.Perpendicular(dir, Mathf.Sign(phiRad));
        }
        /// <summary>
        /// Compares the angle of from around the center with the entry radius. Angles below 0 clamp
        /// to the entry, angles beyond phiRad clamp to the exit, and angles in between return the
        /// point on the circle at the same bearing as from.
        /// </summary>
        internal override Vec2 GetClosestPoint(Vec2 from, out float param)
        {
            Vec2 fromDir = (from - center).normalized * radius;
            Angle alignAngle = Angle.AngleBetween(dir, fromDir.normalized);
            float alignPhiRad = alignAngle.radian;
            if (alignPhiRad < 0.0f)
            {
                param = 0.0f;
                return entryPoint;
            }
            if (alignPhiRad > phiRad)
            {
                param = 1.0f;
                return exitPoint;
            }
            param = alignPhiRad / phiRad;
            return center + fromDir;
        }
    }

    /// <summary>
    /// Figure-eight made of two full circles of equal radius that touch at the entry, one on each
    /// side of inDir. Its infinite length means the driver's Step never moves past it. param 0 to
    /// 0.5 runs on the right circle and 0.5 to 1 on the left.
    /// </summary>
    protected class Infinity : Maneuver
    {
        Turn right;
        Turn left;

        protected Infinity()
        {
        }
        internal Infinity(Vec2 entry, Vec2 inDir, float radius)
        {
            dir = inDir;
            length = float.PositiveInfinity;
            Vec2 next = Vec2.Perpendicular(inDir, 1.0f) * radius;
            right = new Turn(entry, entry, entry + next, Mathf.PI * 2.0f, radius);
            left = new Turn(entry, entry, entry - next, -Mathf.PI * 2.0f, radius);
        }
        internal override void Draw()
        {
            right.Draw();
            left.Draw();
        }
        /// <summary>
        /// Maps the overall param to a 0..1 parameter on the active circle: right when below 0.5,
        /// left otherwise.
        /// </summary>
        internal override void Step(float step, ref float param, out Vec2 point, out Vec2 dir)
        {
            bool r = param < 0.5f;
            float p2;
            if (r)
            {
                p2 = param * 2.0f;
            }
            else
            {
                p2 = param * 2.0f - 1.0f;
            }
            Vec2 p = Vec2.zero;
            Vec2 d = Vec2.zero;
            bool redo = true;
            while (redo)
            {
                redo = false;
                if (r)
                    right.Step(step, ref p2, out p, out d);
                else
                    left.Step(step, ref p2, out p, out d);
                // When the circle parameter passes 1, the circle switches, 1 is subtracted and the
                // loop repeats so the step is evaluated on the other circle.
                while (p2 > 1.0f)
                {
                    r = !r;
                    p2--;
                    redo = true;
                }
            }
            point = p;
            dir = d;
            // Recombines into the overall range: p2 / 2 on the right circle and 0.5 + p2 / 2 on
            // the left.
            param = p2 * 0.5f;
            if (!r)
                param += 0.5f;
        }
        internal override void GetExitDir(ref Vec2 dir)
        {
            dir = this.dir;
        }
    }

    /// <summary>
    /// Closed loop that starts and ends at entry and retraces one line in both directions: an
    /// outward straight, a quarter turn and a three-quarter turn back onto the line, a return
    /// straight, then a quarter turn and a three-quarter turn back to entry. driveByIntervals mark
    /// the two straights, as fractions of the full length, where SecondaryFree is granted.
    /// </summary>
    protected class DriveBy : Maneuver
    {
        /// <summary>
        /// Half-open fraction range [min, max).
        /// </summary>
        protected struct Interval
        {
            internal float min;
            internal float max;

            internal bool CheckValue(float val)
            {
                return (val >= min) && (val < max);
            }
        }

        float fullLength = 0.0f;
        Maneuver[] segments = new Maneuver[6];
        Interval[] driveByIntervals = new Interval[2];

        protected DriveBy()
        {
        }
        /// <summary>
        /// With straight 100 and radius 10, both straights are 120 long and each pair of turns is 2
        /// * pi * 10, about 62.83. fullLength is then about 365.66, the first interval is [0,
        /// 0.328) and the second is [0.5, 0.828).
        /// </summary>
        internal DriveBy(Vec2 entry, Vec2 inDir, float straight, float radius)
        {
            entryPoint = entry;
            exitPoint = entry + (inDir * straight);
            dir = inDir;
            var rp = Vec2.Perpendicular(inDir, 1.0f) * radius;
            // The outward straight overshoots by two radii, so the two turns that follow bring the
            // path back onto the same line at entry + (straight + 4r) along inDir.
            segments[0] = new Maneuver(entryPoint, exitPoint + (inDir * radius * 2.0f));
            var t1c = segments[0].exitPoint + rp;
            segments[1] = new Turn(segments[0].exitPoint, t1c + (inDir * radius), t1c, Mathf.PI * 0.5f, radius);
            segments[2] = new Turn(segments[1].exitPoint, segments[0].exitPoint + (inDir * radius * 2.0f), t1c + (inDir * radius * 2.0f), -Mathf.PI * 1.5f, radius);
            // The return straight ends two radii past entry, where the last pair of turns starts
            // and closes the loop at entry.
            segments[3] = new Maneuver(segments[2].exitPoint, entryPoint + (inDir * radius * 2.0f));
            var t2c = segments[3].exitPoint - rp;
            segments[4] = new Turn(segments[3].exitPoint, t2c - (inDir * radius), t2c, Mathf.PI * 0.5f, radius);
            segments[5] = new Turn(segments[4].exitPoint, entryPoint, t2c - (inDir * radius * 2.0f), -Mathf.PI * 1.5f, radius);
            for (int i = 0; i < segments.Length; i++)
            {
                fullLength += segments[i].length;
            }
            driveByIntervals[0].min = 0.0f;
            driveByIntervals[0].max = segments[0].length / fullLength;
            driveByIntervals[1].min = (segments[0].length + segments[1].length + segments[2].length) / fullLength;
            driveByIntervals[1].max = driveByIntervals[1].min + (segments[3].length / fullLength);
            length = fullLength;
        }
        internal override void Draw()
        {
            for (int i = 0; i < segments.Length; i++)
                segments[i].Draw();
        }
        internal override void Step(float step, ref float param, out Vec2 point, out Vec2 dir)
        {
            // l is the absolute distance along the loop after this step. GetProgress wraps it into
            // one lap and finds the segment that contains it and the length before that segment.
            float l = (param * fullLength) + step;
            int segmentIdx = -1;
            var length = 0.0f;
            GetProgress(ref l, ref segmentIdx, ref length);
            float seg_param = 0.0f;
            // seg_step is how far into the found segment the new position lies. When the step is
            // longer, it crossed the segment's start, so the step runs from parameter 0 over
            // seg_step. Otherwise the segment parameter is set to where the step began.
            float seg_step = l - length;
            if (step > seg_step)
            {
                step = seg_step;
            }
            else
            {
                seg_param = (seg_step - step) / segments[segmentIdx].length;
            }
            Vec2 p = Vec2.zero;
            Vec2 d = Vec2.zero;
            segments[segmentIdx].Step(step, ref seg_param, out p, out d);
            point = p;
            dir = d;
            // Because GetProgress wrapped l, param always lands within one lap. Example with the
            // figures above: param 0.3 and step 20 give l = 129.7 in the first turn, a 9.7-unit
            // step from that turn's start, and param 129.7 / 365.66.
            param = l / fullLength;
        }
        /// <summary>
        /// Reports coarse progress per lap: 0 on the outward straight, 0.55 from the first turn
        /// through the return straight, and 1.05 in the closing turns. Example: repeatCount 2,
        /// repeatIndex 0 and a closing turn give 1.05 / 2 = 0.525.
        /// </summary>
        internal override void RegisterProgress(UnitState state, float param)
        {
            if (repeatCount <= 0)
                return;
            float l = param * fullLength;
            int segmentIdx = -1;
            var length = 0.0f;
            GetProgress(ref l, ref segmentIdx, ref length);

            float p = segmentIdx > 3 ? 1.05f : segmentIdx > 0 ? 0.55f : 0.0f;
            state.currentCommandRepeatProgress = (repeatIndex + p) / repeatCount;
        }
        /// <summary>
        /// Subtracts whole laps from l, then walks segments from segmentIdx + 1 and adds their
        /// lengths until the sum passes l. segmentIdx ends on the segment that contains l, and
        /// processedLength holds the length before it. Callers pass -1 so the walk starts at
        /// segment 0.
        /// </summary>
        void GetProgress(ref float l, ref int segmentIdx, ref float processedLength)
        {
            var len = 0.0f;
            while (l > fullLength) l -= fullLength;

            while (len < l)
            {
                processedLength = len;
                segmentIdx = ++segmentIdx % segments.Length;
                len += segments[segmentIdx].length;
            }
        }
        internal override void GetExitDir(ref Vec2 dir)
        {
            dir = this.dir;
        }
        /// <summary>
        /// Flags set on the maneuver itself win. Otherwise SecondaryFree alone is granted while
        /// param lies on one of the two straights.
        /// </summary>
        internal override bool CheckMovementFlags(float param, MovementFlags flags)
        {
            if (base.CheckMovementFlags(param, flags)) return true;
            if ((flags & MovementFlags.SecondaryFree) == 0) return false;
            for (int i = 0; i < driveByIntervals.Length; i++)
            {
                if (driveByIntervals[i].CheckValue(param)) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Same loop with infinite length, so the driver never leaves it, while DriveBy.Step keeps
    /// wrapping param around the lap.
    /// </summary>
    protected class InfiniteDriveBy : DriveBy
    {
        internal InfiniteDriveBy(Vec2 entry, Vec2 inDir, float straight, float radius)
            : base(entry, inDir, straight, radius)
        {
            length = float.PositiveInfinity;
        }
    }

    /// <summary>
    /// Rotates the heading from inDir to outDir without moving. Its length is radius times the
    /// absolute angle, so the turn uses up distance as if it drove that arc. It sets
    /// IndependentSteering, which MoveTowards copies to the proxy's separateSteering.
    /// </summary>
    protected class InPlaceTurn : Maneuver
    {
        internal Angle phi;
        internal float radius;

        protected InPlaceTurn()
        {
        }
        internal InPlaceTurn(Vec2 entry, Vec2 inDir, Vec2 outDir, float radius)
        {
            phi = Angle.AngleBetween(inDir, outDir);
            this.radius = radius;
            length = Mathf.Abs(radius * phi.radian);
            this.entryPoint = entry;
            this.dir = inDir;
            this.exitPoint = entryPoint;
            this.flags |= MovementFlags.IndependentSteering;
        }
        internal override void Draw()
        {
            // Draws the start heading in magenta and the rotated heading in cyan, both 5 units
            // long, from the turning point.
            MonoBehaviourSingleton<GameLogic>.instance.debugDraw.DrawLine(exitPoint, exitPoint + (dir * 5.0f), UnityEngine.Color.magenta);
            MonoBehaviourSingleton<GameLogic>.instance.debugDraw.DrawLine(exitPoint, exitPoint + (Vec2.Rotate(dir, phi.degrees) * 5.0f), UnityEngine.Color.cyan);
            MonoBehaviourSingleton<GameLogic>.instance.debugDraw.DrawLine(entryPoint, exitPoint, UnityEngine.Color.white);
        }
        /// <summary>
        /// Same angle update as Turn, but only the heading changes. The point stays at the entry,
        /// and param is the ratio of the rotated degrees to the total.
        /// </summary>
        internal override void Step(float step, ref float param, out Vec2 point, out Vec2 dir)
        {
            Angle phiToRotate = Angle.FromRadian(param * phi.radian + Mathf.Sign(phi.radian) * step / radius);
            dir = Vec2.Rotate(this.dir, -phiToRotate.degrees);
            param = phiToRotate.degrees / phi.degrees;
            point = entryPoint;
        }
        internal override void GetExitDir(ref Vec2 dir)
        {
            dir = Vec2.Rotate(this.dir, -phi.degrees);
        }
    }

    /// <summary>
    /// Follows a spline from startPhase to targetPhase, where a phase is a fraction of the spline's
    /// 2D length. The constructor returns early for splines with fewer than two vertebrae, leaving
    /// every field at its default.
    /// </summary>
    protected class SplinePath : Maneuver
    {
        internal SplineData spline;
        float pathLength;
        float maneuverLength;
        float startPhase;
        float targetPhase;
        bool executeLoop;

        protected SplinePath()
        {
        }
        internal SplinePath(Vec2 entry, SplineData spline, float startPhase, float targetPhase)
        {
            if (spline.GetVertebraCount() <= 1)
                return;
            this.spline = spline;
            var last = spline.GetVertebra(spline.GetVertebraCount() - 1);
            entryPoint = entry;
            exitPoint = last.point;
            dir = exitPoint - entryPoint;
            dir.Normalize();
            pathLength = spline.GetLength2D();
            this.startPhase = startPhase;
            // A negative target means drive to the end. On a looped spline executeLoop makes the
            // length infinite, so the driver stays on it. Otherwise only the rest of the spline
            // after startPhase is counted.
            if (targetPhase < 0.0f)
            {
                this.targetPhase = 1.0f;
                executeLoop = spline.genericPropeties.loop;
                length = executeLoop ? Mathf.Infinity : (1.0f - this.startPhase) * pathLength;
            }
            else
            {
                // A target not ahead of the start wraps one lap on looped splines. Example: start
                // 0.8 and target 0.2 give 1.2 and a length of 0.4 * pathLength. On open splines
                // the run is one distance unit.
                if (targetPhase > this.startPhase)
                    this.targetPhase = targetPhase;
                else
                    this.targetPhase = spline.genericPropeties.loop ? 1.0f + targetPhase : startPhase + 1.0f / pathLength;
                length = (this.targetPhase - this.startPhase) * pathLength;
            }
            // For endless loops one lap is used as the span that param 0..1 covers, since length
            // itself is infinite.
            maneuverLength = executeLoop ? pathLength : length;
        }
        internal override void Draw()
        {
            var previous = spline.GetVertebra(0);
            for (int i = 1, e = spline.GetVertebraCount(); i < e; i++)
            {
                var next = spline.GetVertebra(i);
                MonoBehaviourSingleton<GameLogic>.instance.debugDraw.DrawLine(previous.point, next.point, UnityEngine.Color.yellow);
                previous = next;
            }
        }
        internal override void Step(float step, ref float param, out Vec2 point, out Vec2 dir)
        {
            // Absolute distance along the spline after the step, wrapped into one lap on looped
            // splines.
            float l = startPhase * pathLength + param * maneuverLength + step;
            if (spline.genericPropeties.loop)
            {
                while (l > pathLength) l -= pathLength;
            }
            var sLen = 0.0f;
            Vec2 pointPrev = spline.GetVertebra(0).point;
            Vec2 pointNext = spline.GetVertebra(1).point;
            // Finds the first vertebra whose distance2D exceeds l. The point is then interpolated
            // linearly from the previous vertebra along that span, and the span direction is the
            // heading.
            for (int i = 1, e = spline.GetVertebraCount(); i < e; i++)
            {
                var seg = spline.GetVertebra(i);
                pointNext = seg.point;
                if (seg.distance2D > l)
                {
                    break;
                }
                pointPrev = pointNext;
                sLen = seg.distance2D;
            }
            dir = (pointNext - pointPrev).normalized;
            point = pointPrev + (dir * (l - sLen));
            // For endless loops param wraps below 1 and keeps cycling through the lap.
            param += step / maneuverLength;
            if (executeLoop)
            {
                while (param > 1.0f) param -= 1.0f;
            }
        }
        /// <summary>
        /// Phase reached at param, using the same distance calculation as Step without a step.
        /// GetCurrentSplineInfo and UpdatePath read it to resume on the same spline.
        /// </summary>
        internal float GetCurrentPhase(float param)
        {
            float length = startPhase * pathLength + param * maneuverLength;
            if (spline.genericPropeties.loop)
            {
                while (length > pathLength) length -= pathLength;
            }
            return length / pathLength;
        }
    }

    /// <summary>
    /// Slides in a straight line from entry to exit while the heading rotates from inDir to outDir.
    /// Its length is the larger of the turn arc and the straight distance, and it sets
    /// IndependentSteering.
    /// </summary>
    protected class Drift : Maneuver
    {
        internal Angle phi;
        internal float radius;
        Vec2 moveDir;
        Vec2 exitDir;
        float linearLength;

        protected Drift()
        {
        }

        internal Drift(Vec2 entry, Vec2 exit, Vec2 inDir, Vec2 outDir, float radius)
        {
            phi = Angle.AngleBetween(inDir, outDir);
            this.radius = radius;
            this.entryPoint = entry;
            this.dir = inDir;
            this.exitPoint = exit;
            moveDir = (exitPoint - entryPoint).normalized;
            linearLength = (exitPoint - entryPoint).magnitude;
            length = Mathf.Max(Mathf.Abs(radius * phi.radian), linearLength);
            exitDir = outDir;
            this.flags |= MovementFlags.IndependentSteering;
        }

        internal override void Draw()
        {
            MonoBehaviourSingleton<GameLogic>.instance.debugDraw.DrawLine(entryPoint, exitPoint, ServerDebugDraw.TerrainSnap.All, UnityEngine.Color.magenta);
        }

        /// <summary>
        /// Advances param first, then makes both rotation and position linear in it. Example:
        /// linearLength 20 and arc length 30 give length 30, so a 15-unit step sets param 0.5,
        /// moves 10 units and rotates half of phi.
        /// </summary>
        internal override void Step(float step, ref float param, out Vec2 point, out Vec2 dir)
        {
            param += step / length;
            float angleStep = phi.radian * param;
            Angle phiToRotate = Angle.FromRadian(angleStep);
            dir = Vec2.Rotate(this.dir, -phiToRotate.degrees);
            point = entryPoint + moveDir * (linearLength * param);
        }

        internal override void GetExitDir(ref Vec2 dir)
        {
            // The exit heading is the requested outDir, not one computed from the rotation.
            dir = exitDir;
        }
    }

    /// <summary>
    /// Bare pair of endpoints used only as input to Circle.IntersectWith.
    /// </summary>
    internal struct Segment
    {
        internal Vec2 p1;
        internal Vec2 p2;
        internal Segment(Vec2 p1, Vec2 p2)
        {
            this.p1 = p1;
            this.p2 = p2;
        }
    }

    internal struct Circle
    {
        internal Vec2 c;
        internal float r;
        internal Circle(Vec2 c, float r)
        {
            this.c = c;
            this.r = r;
        }

        /// <summary>
        /// Solves |p1 + t * d - c|^2 = r^2 in the x-z plane as a * t^2 + b * t + cd = 0. Only roots
        /// with t in [0, 1] lie on the segment. Returns the count of such points and sets unused
        /// outputs to NaN. Example: segment (0,0) to (10,0) and circle at (10,0) with r 4 give t
        /// 0.6 and 1.4, so one intersection at (6,0).
        /// </summary>
        internal int IntersectWith(Segment seg, out Vec2 int1, out Vec2 int2)
        {
            Vec2 d = seg.p2 - seg.p1;              // направляющий вектор отрезка
            Vec2 f = seg.p1 - c;             // вектор от центра окружности до начала отрезка
            float a = Utils.Sqr(d.x) + Utils.Sqr(d.z);
            float b = 2.0f * (d.x * f.x + d.z * f.z);
            float cd = Utils.Sqr(f.x) + Utils.Sqr(f.z) - Utils.Sqr(r);

            float t1, t2;
            int cnt = Utils.SolveQuadratic(a, b, cd, out t1, out t2);
            if (cnt == 0)
            {
                int1 = new Vec2(float.NaN, float.NaN);
                int2 = new Vec2(float.NaN, float.NaN);
                return 0;
            }
            if (cnt == 1)
            {
                if (t1 >= 0.0f && t1 <= 1.0f)
                {
                    int1 = seg.p1 + t1 * d;
                    int2 = new Vec2(float.NaN, float.NaN);
                    return 1;
                }
                int1 = new Vec2(float.NaN, float.NaN);
                int2 = new Vec2(float.NaN, float.NaN);
                return 0;
            }
            else
            {
                if (t1 >= 0.0f && t1 <= 1.0f)
                {
                    int1 = seg.p1 + t1 * d;
                    if (t2 >= 0.0f && t2 <= 1.0f)
                    {
                        int2 = seg.p1 + t2 * d;
                        return 2;
                    }
                    int2 = new Vec2(float.NaN, float.NaN);
                    return 1;
                }
                else if (t2 >= 0.0f && t2 <= 1.0f)
                {
                    int1 = seg.p1 + t2 * d;
                    int2 = new Vec2(float.NaN, float.NaN);
                    return 1;
                }
                int1 = new Vec2(float.NaN, float.NaN);
                int2 = new Vec2(float.NaN, float.NaN);
                return 0;
            }
        }
    }

    public PathDriver()
        : base()
    {
    }

    /// <summary>
    /// Null once every maneuver has been used up.
    /// </summary>
    private Maneuver GetCurrentManeuver()
    {
        if (currentManeuver >= maneuvers.Count) return null;

        return maneuvers[currentManeuver];
    }

    /// <summary>
    /// Exposes the spline and current phase while a spline maneuver is active. Follow commands of
    /// other units read it in UpdatePath to join the same spline.
    /// </summary>
    internal override SplineData GetCurrentSplineInfo(out float phase)
    {
        SplinePath current = GetCurrentManeuver() as SplinePath;
        if (current != null)
        {
            phase = current.GetCurrentPhase(currentManeuverParameter);
            return current.spline;
        }
        return base.GetCurrentSplineInfo(out phase);
    }

    internal override void ServerStart(ServerUnit unit, DriverInfo proto)
    {
        // The subscription must exist before any request, or OnPathComplete would never run and
        // maneuvers would stay null.
        base.ServerStart(unit, proto);
        pathGenerator.pathReady += OnPathComplete;
        maneuvers = new List<Maneuver>();
    }

    /// <summary>
    /// Runs when the path generator finishes. It resets progress, marks non-continuous commands as
    /// processed and rebuilds maneuvers with one of three generators.
    /// </summary>
    void OnPathComplete()
    {
        currentManeuver = 0;
        currentManeuverParameter = 0.0f;
        if (!currentCommand.command.flags2.HasFlag(CommandFlags2.Continuous))
        {
            OnCommandProcessed();
        }

        ResetManeuvers();
        // && binds tighter than ||, so Dubins paths are used for naval drivers without an explicit
        // path, or for any command carrying UseDubinsPath.
        if (prototype.type == DriverType.NavalDriver && (currentCommand.explicitePath == null) || unit.currentCommand.flags.HasFlag(CommandFlags.UseDubinsPath))
        {
            GenerateDubinsManeuvers();
        }
        else if (prototype.type == DriverType.NavalAircraftDriver && currentCommand.command.IsAttacking() && !currentCommand.command.IncludesAlignment())
        {
            GenerateStraightManeuvers(lastTargetApproachRange);
        }
        else
        {
            GenerateManeuvers(lastTargetApproachRange);
        }
        // Continuous commands resume on the maneuver closest to the proxy instead of restarting at
        // the first entry. Distance to the first entry is the starting bar, and strict < keeps the
        // earlier maneuver on ties.
        if (currentCommand.command.flags2.HasFlag(CommandFlags2.Continuous) && maneuvers.Count > 0)
        {
            float prevLen = (maneuvers[0].entryPoint - currentState.driverProxy.position).sqrMagnitude;
            for (int i = 0, e = maneuvers.Count; i < e; i++)
            {
                float param = 0.0f;
                Vec2 closestPoint = maneuvers[i].GetClosestPoint(currentState.driverProxy.position, out param);
                float len = (closestPoint - currentState.driverProxy.position).sqrMagnitude;
                if (len < prevLen)
                {
                    currentManeuver = i;
                    currentManeuverParameter = param;
                    prevLen = len;
                }
            }
        }
    }

    /// <summary>
    /// Returns whether MoveTowards may step this tick. During a search it returns useManeuvers.
    /// Otherwise it resets the path when the target, approach range or alignment changed, and
    /// requests a new one when none is valid.
    /// </summary>
    protected bool UpdatePath(Vector3 targetPoint, float approachRange, Angle alignment, bool forceRestart)
    {
        if (pathGenerator.PathSearchInProgress)
        {
            return useManeuvers;
        }
        // && binds first, so forceRestart only gates the exact-target test. An approach range
        // change, an alignment change over 5 degrees or a target move over 5 units resets the path
        // whatever forceRestart is.
        if (forceRestart && lastTargetPoint != targetPoint ||
            Mathf.Abs(approachRange - lastTargetApproachRange) > Mathf.Epsilon ||
            Kite.Angle.Abs(alignment - lastAlignment).degrees > 5.0f ||
            (lastTargetPoint - targetPoint).magnitude > 5.0f)
        {
            ResetPath();
            useManeuvers = true;
            SetProxyArriving(DriverBase.ArrivalState.FreeMoving);
        }
        if (!pathGenerator.PathValid)
        {
            lastTargetPoint = targetPoint;
            lastTargetApproachRange = approachRange;
            lastAlignment = alignment;
            // The command's own spline applies when it includes a path. Follow commands may
            // replace it with the followed unit's spline below.
            var spline = currentCommand.command.IncludesPath() ? currentCommand.command.spline : null;
            float splineTargetPhase = -1.0f;
            if (currentCommand.command.IsFollowType())
            {
                var target = currentCommand.command.targetUnit != null ? currentCommand.command.targetUnit.currentDriver : null;
                if (target != null && target.currentCommand != null && target.currentCommand.explicitePath != null)
                {
                    spline = target.GetCurrentSplineInfo(out splineTargetPhase);
                    float length = spline != null ? spline.GetLength2D() : 0.0f;
                    if (length > 0.0f)
                    {
                        // Backs the target phase off by the approach range. Example: length 200,
                        // phase 0.3 and range 80 give -0.1, which becomes 0.9 on a looped spline
                        // and 0 on an open one.
                        splineTargetPhase -= approachRange / length;
                        if (splineTargetPhase < 0.0f)
                        {
                            splineTargetPhase = spline.genericPropeties.loop ? splineTargetPhase + 1.0f : 0.0f;
                        }
                    }
                }
            }
            if (spline != null)
            {
                Vector3 startPoint;
                Vector3 dir;
                float distance;
                float curPhase;
                var cur = GetCurrentManeuver() as SplinePath;
                // Already driving this spline: continue from the current phase and bypass the path
                // search instead of routing to the spline again.
                if (cur != null && cur.spline == spline)
                {
                    currentCommand.explicitePath = spline;
                    currentCommand.phase = cur.GetCurrentPhase(currentManeuverParameter);
                    currentCommand.targetPhase = splineTargetPhase;
                    pathGenerator.Bypass();
                }
                else
                {
                    // Otherwise the route goes to the nearest spline node. The command direction
                    // is set to the spline direction at that node, so alignment there follows the
                    // spline.
                    spline.GetClosestNode(unit.ServerPosition, out startPoint, out dir, out distance, out curPhase);
                    currentCommand.command.direction = Angle.FromDir((Vec2)dir).degrees;
                    currentCommand.explicitePath = spline;
                    currentCommand.phase = curPhase;
                    currentCommand.targetPhase = splineTargetPhase;
                    // Both endpoints get height 0, so the search runs in the ground plane.
                    pathGenerator.RequestPath(new Vector3(unit.ServerPosition.x, 0.0f, unit.ServerPosition.z), new Vector3(startPoint.x, 0.0f, startPoint.z), currentCommand.command.blockOverride);
                }
            }
            else
            {
                pathGenerator.RequestPath(new Vector3(unit.ServerPosition.x, 0.0f, unit.ServerPosition.z), new Vector3(targetPoint.x, 0.0f, targetPoint.z), currentCommand.command.blockOverride);
            }
            // If the request has not produced a valid path yet, movement continues only while
            // useManeuvers is set.
            if (!pathGenerator.PathValid) return useManeuvers;
        }
        return true;
    }

    /// <summary>
    /// Builds a fillet arc of TurnRadius tangent to both legs at the corner currPoint. t is the
    /// distance from corner to center, R / cos(phi/2), and d is the tangent length R * tan(phi/2).
    /// Example: a 90 degree corner with R 10 gives t 14.14 and d 10. If either tangent point falls
    /// outside its leg, an in-place turn at the corner is returned instead.
    /// </summary>
    Maneuver BuildTurnManeuver(Vec2 prevPoint, Vec2 currPoint, Vec2 nextPoint)
    {
        Vec2 dPrev = (currPoint - prevPoint).normalized;
        Vec2 dNext = (nextPoint - currPoint).normalized;
        Angle phi = Angle.AngleBetween(dPrev, dNext);
        float t = (TurnRadius / Mathf.Cos(phi.radian * 0.5f));
        float d = Mathf.Sqrt(t * t - Utils.Sqr(TurnRadius));
        // dNext - dPrev points along the inside bisector of the corner, where the arc center lies.
        Vec2 c = currPoint + (dNext - dPrev).normalized * t;
        Vec2 entry = currPoint - dPrev * d;
        Vec2 exit = currPoint + dNext * d;
        float prevEntryDist = Vec2.Dot(dPrev, entry - prevPoint);
        float entryExitDist = Vec2.Dot(dNext, nextPoint - exit);
        if (prevEntryDist < 0 || entryExitDist < 0)
            return new InPlaceTurn(currPoint, dPrev, dNext, TurnRadius); //inplace turn
        return new Turn(entry, exit, c, phi.radian, TurnRadius);
    }

    /// <summary>
    /// Appends the maneuvers that turn from currentDir to targetDir at point and returns the point
    /// where straight travel toward nextPoint resumes. fullSuccess is true only when the two-arc
    /// turn fitted. With inverse the arcs are added in reverse order with negated sweeps, so a turn
    /// planned backward runs forward.
    /// </summary>
    Vec2 InsertTurnToManeuver(Vec2 point, Vec2 nextPoint, Vec2 currentDir, Vec2 targetDir, float space, bool inverse, out bool fullSuccess)
    {
        Angle angle = Angle.AngleBetween(currentDir, targetDir);
        float sign = Mathf.Sign(angle.degrees);
        fullSuccess = false;
        if (Angle.Abs(angle).degrees < turnThreshold)
        {
            return point;
        }

        InPlaceTurn turn = null;

        Vec2 pCurrentDir = currentDir;
        Vec2 pTargetDir = targetDir;
        Vec2 pPoint = point;

        // Non-decelerating proxies get a 360 limit here, so only decelerating proxies split off an
        // in-place turn toward a heading turnMax degrees from targetDir and recompute the
        // remaining angle.
        float max = CanProxyDecelerate() ? turnMax : 360;
        if (Mathf.Abs(angle.degrees) > max)
        {
            Vec2 newTarget = Vec2.Rotate(targetDir, sign * max);
            turn = new InPlaceTurn(point, currentDir, newTarget, TurnRadius);
            currentDir = newTarget;
            point = turn.exitPoint;
            targetDir = (nextPoint - point).normalized;
            angle = Angle.AngleBetween(currentDir, targetDir);
        }
        Vec2 center = point + Vec2.Perpendicular(currentDir, sign) * TurnRadius;
        float angleSin = Angle.Sin(Angle.Abs(angle));
        float angleCos = Angle.Cos(Angle.Abs(angle));
        // b1 is how far along targetDir the S-shaped pair of tangent circles ends. Example: a 90
        // degree turn gives R * (1 + sqrt 3), about 2.73R, and 0 degrees gives 0.
        float b1 = TurnRadius * (angleSin + Mathf.Sqrt(angleSin * angleSin - 2.0f * (angleCos - 1.0f)));
        // When the arcs need more room than space: non-decelerating inverse calls add nothing.
        // Otherwise one in-place turn from the original point and directions replaces any pending
        // partial turn.
        if (Mathf.Abs(b1) > space)
        {
            if (!CanProxyDecelerate() && inverse) return point;
            turn = new InPlaceTurn(pPoint, pCurrentDir, pTargetDir, TurnRadius);
            maneuvers.Add(turn);
            return turn.exitPoint;
        }

        if (turn != null)
        {
            maneuvers.Add(turn);
        }
        fullSuccess = true;
        // The second circle is tangent to targetDir at transPoint, and the two arcs meet at the
        // midpoint between the circle centers.
        Vec2 secondCenter = point + targetDir * b1 + Vec2.Perpendicular(targetDir, -sign) * TurnRadius;
        Vec2 transPoint = point + targetDir * b1;
        Vec2 circlesCentersDir = (center + secondCenter) * 0.5f;
        Angle specialAngle = Angle.AngleBetween(point - center, circlesCentersDir - center);
        float specialAngleRad;
        // When the first arc's angle points against the turn sign, it is wrapped by 360 degrees.
        // For turns over 90 degrees a further full revolution in the turn direction is added to
        // the first arc's sweep.
        if (specialAngle.degrees * sign < 0)
        {
            specialAngle = Angle.FromDegrees(specialAngle.degrees > 0 ? specialAngle.degrees - 360 : specialAngle.degrees + 360);
            specialAngleRad = Mathf.Abs(angle.degrees) > 90 ? specialAngle.radian + sign * 2 * Mathf.PI : specialAngle.radian;
        }
        else
        {
            specialAngleRad = specialAngle.radian;
        }
        if (inverse)
        {
            maneuvers.Add(new Turn(transPoint, circlesCentersDir, secondCenter, -(angle - specialAngle).radian, TurnRadius));
            maneuvers.Add(new Turn(circlesCentersDir, point, center, -specialAngleRad, TurnRadius));
        }
        else
        {
            maneuvers.Add(new Turn(point, circlesCentersDir, center, specialAngleRad, TurnRadius));
            maneuvers.Add(new Turn(circlesCentersDir, transPoint, secondCenter, (angle - specialAngle).radian, TurnRadius));
        }
        return transPoint;
    }

    /// <summary>
    /// Plans the turn backward from throughPoint, with reversed directions and inverse arcs, so the
    /// arcs end at throughPoint heading along targetDir. Returns their start for the preceding
    /// straight to stop at. When they don't fit, an in-place turn at throughPoint is appended
    /// instead.
    /// </summary>
    Vec2 InsertAlignThroughPointManeuver(Vec2 prevPoint, Vec2 throughPoint, Vec2 currentDir, Vec2 targetDir, float space)
    {
        bool canAdjust;
        var result = InsertTurnToManeuver(throughPoint, prevPoint, -targetDir, -currentDir, space, true, out canAdjust);
        if (canAdjust) return result;
        var first = new InPlaceTurn(throughPoint, currentDir, targetDir, TurnRadius);
        maneuvers.Add(first);
        return first.exitPoint;
    }

    /// <summary>
    /// Trims the route so the unit stops stopRange short of arrivalPoint and returns the index of
    /// the last kept intermediate point, Count - 2 by default. Walking backward, the first point at
    /// least stopRange away is joined to the original arrival point. When that segment crosses the
    /// stop circle exactly once, the crossing becomes the new arrival point.
    /// </summary>
    protected int CullRoute(float stopRange, Vec2 startPoint, bool moveOnly, ref Vec2 arrivalPoint)
    {
        int lastPointIdx = pathGenerator.currentPath.Count - 2;
        if (stopRange == 0.0f)
        {
            return lastPointIdx;
        }
        var lastPoint = arrivalPoint;
        for (int i = lastPointIdx; i >= 0; i--)
        {
            Vec2 p = pathGenerator.currentPath[i];
            // Example: arrival (10,0), stopRange 4 and route point (0,0) move the arrival point to
            // (6,0).
            if ((arrivalPoint - p).magnitude >= stopRange)
            {
                lastPointIdx = i;
                var c = new Circle(arrivalPoint, stopRange);
                var s = new Segment(p, lastPoint);
                Vec2 int1;
                Vec2 int2;
                var hasInt = c.IntersectWith(s, out int1, out int2);
                if (hasInt != 1) continue;
                arrivalPoint = int1;
                return lastPointIdx;
            }
        }
        // No point is far enough away: arrival falls back to startPoint, and move-only commands
        // brake.
        if (moveOnly)
        {
            Brake();
        }
        arrivalPoint = startPoint;
        return lastPointIdx;
    }

    /// <summary>
    /// Rebuilds maneuvers from the route: a turn toward the first waypoint, straights joined by
    /// fillet arcs at each corner, and a final straight to the trimmed arrival point. Then come an
    /// infinite-end loop or a final alignment, and finally any explicit spline.
    /// </summary>
    protected void GenerateManeuvers(float stopRange)
    {
        maneuvers.Clear();
        Vec2 startPoint = unit.ServerPosition;

        // AttackLane commands mark their straights SecondaryFree, which enables the gunner-based
        // path correction in MoveTowards.
        bool isSecondaryMove = unit.currentCommand != null && unit.currentCommand.commandType == UnitCommandType.AttackLane;

        if (pathGenerator.currentPath.Count >= 2)
        {
            Vec2 lastPoint = pathGenerator.currentPath[pathGenerator.currentPath.Count - 1];
            int culledPointCount = CullRoute(stopRange, startPoint, !currentCommand.command.IncludesAlignment(), ref lastPoint);
            Vec2 nextPoint = pathGenerator.currentPath[1];

            Vec2 currentDir = unit.ServerYaw.ToDir();
            // When driving in reverse, the travel direction is opposite the yaw.
            if (syncState.reverseProcessed)
            {
                currentDir = currentDir * -1.0f;
            }

            bool lineAdded = false;
            bool dirIsCorrected = false;
            if (pathGenerator.currentPath.Count >= 3 && culledPointCount > 0)
            {
                startPoint = InsertTurnToManeuver(startPoint, nextPoint, currentDir, (nextPoint - startPoint).normalized, (nextPoint - startPoint).magnitude, false, out dirIsCorrected);
                if (maneuvers.Count > 0)
                    maneuvers[maneuvers.Count - 1].GetExitDir(ref currentDir);
                // Corners are taken at route points 1 to culledPointCount, and the trimmed arrival
                // point replaces the point after the last corner. Example: five route points and
                // culledPointCount 3 put corners at points 1, 2 and 3, with the last leg ending at
                // the trimmed point.
                for (int i = 2, e = culledPointCount + 1; i <= e; i++)
                {
                    Vec2 point = i <= culledPointCount ? pathGenerator.currentPath[i] : lastPoint;
                    Maneuver m = BuildTurnManeuver(startPoint, nextPoint, point);
                    if (m == null)
                    {
                        Maneuver line = new Maneuver(startPoint, nextPoint);

                        if (isSecondaryMove)
                        {
                            line.flags |= MovementFlags.SecondaryFree;
                        }

                        maneuvers.Add(line);
                        startPoint = nextPoint;
                        nextPoint = point;
                        line.GetExitDir(ref currentDir);
                    }
                    else
                    {
                        Maneuver line = new Maneuver(startPoint, m.entryPoint);
                        if (isSecondaryMove)
                        {
                            line.flags |= MovementFlags.SecondaryFree;
                        }
                        maneuvers.Add(line);
                        maneuvers.Add(m);
                        startPoint = m.exitPoint;
                        nextPoint = point;
                        m.GetExitDir(ref currentDir);
                    }
                }
                lineAdded = maneuvers.Count > 0;
            }
            else if ((lastPoint - startPoint).sqrMagnitude > 0.1f)
            {
                nextPoint = lastPoint;
                startPoint = InsertTurnToManeuver(startPoint, nextPoint, currentDir, (nextPoint - startPoint).normalized, (nextPoint - startPoint).magnitude, false, out dirIsCorrected);
                if (maneuvers.Count > 0)
                    maneuvers[maneuvers.Count - 1].GetExitDir(ref currentDir);
                lineAdded = true;
            }
            // Closes the route with a straight from the last arc exit, or from the initial turn's
            // end, to the trimmed arrival point.
            Maneuver lastAdded = null;
            if (lineAdded)
            {
                lastAdded = new Maneuver(startPoint, nextPoint);
                if (isSecondaryMove)
                {
                    lastAdded.flags |= MovementFlags.SecondaryFree;
                }
                maneuvers.Add(lastAdded);
                startPoint = lastAdded.exitPoint;
                nextPoint = lastPoint;
                lastAdded.GetExitDir(ref currentDir);
            }
            // Infinite-end commands overwrite every earlier maneuver's flags with SecondaryFree
            // alone, which also drops IndependentSteering from in-place turns.
            if (currentCommand.command.IncludesInfiniteEnd())
            {
                for (int i = 0, e = maneuvers.Count; i < e; i++)
                {
                    maneuvers[i].flags = MovementFlags.SecondaryFree;
                }
                if (currentCommand.command.IncludesAlignment())
                {
                    Vec2 alignment = Vec2.Rotate(Vec2.forward, currentCommand.command.direction);
                    // intParam 0 means an endless drive-by loop. Any other value queues that many
                    // finite loops, each tagged with its repeat index for progress reporting.
                    if (currentCommand.command.intParam == 0)
                    {
                        maneuvers.Add(new InfiniteDriveBy(startPoint, alignment, currentCommand.command.range, TurnRadius));
                    }
                    else
                    {
                        for (int i = currentCommand.command.intParam, y = 0; y < i; y++)
                        {
                            maneuvers.Add(new DriveBy(startPoint, alignment, currentCommand.command.range, TurnRadius) {
                                repeatCount = i,
                                repeatIndex = y
                            });
                        }
                    }
                }
                else
                {
                    // Without alignment, the route is discarded for intParam full circles around
                    // targetPoint with radius range, starting at the unit's position.
                    maneuvers.Clear();
                    maneuvers.Add(new Turn(unit.ServerPosition, unit.ServerPosition, currentCommand.command.targetPoint, Mathf.PI * 2.0f * currentCommand.command.intParam, currentCommand.command.range)
                                  {
                                      repeatCount = 1,
                                      repeatIndex = 0
                                  });
                }
            }
            else if (currentCommand.command.IncludesAlignment() || currentCommand.command.IncludesPath())
            {
                Vec2 targetDir = Vec2.Rotate(Vec2.forward, currentCommand.command.direction);
                // A decelerating proxy ends with an in-place turn to face the target unit, the
                // attacked point or the command direction. Otherwise the last straight is
                // shortened so arcs can end aligned at its end point.
                if (CanProxyDecelerate())
                {
                    if (currentCommand.command.targetUnit != null)
                    {
                        targetDir = currentCommand.command.targetUnit.ServerPosition - startPoint;
                        targetDir.Normalize();
                    }
                    else if (currentCommand.command.IsAttackingPoint())
                    {
                        targetDir = currentCommand.command.targetPoint - startPoint;
                        targetDir.Normalize();
                    }
                    if (syncState.reverseProcessed)
                    {
                        targetDir *= -1.0f;
                    }
                    var r = new InPlaceTurn(startPoint, currentDir, targetDir, TurnRadius);
                    startPoint = r.exitPoint;
                    maneuvers.Add(r);
                }
                else if (maneuvers.Count > 0)
                {
                    var m = maneuvers[maneuvers.Count - 1];
                    // Only non-decelerating proxies reach this branch, so InsertTurnToManeuver
                    // adds nothing when the arcs don't fit and the fallback in-place turn is the
                    // only one added.
                    startPoint = InsertAlignThroughPointManeuver(m.entryPoint, startPoint, currentDir, targetDir, m.length);
                    m.exitPoint = startPoint;
                    m.length = (m.exitPoint - m.entryPoint).magnitude;
                }
            }
        }
        if (currentCommand.explicitePath != null)
        {
            var path = new SplinePath(startPoint, currentCommand.explicitePath, currentCommand.phase, currentCommand.targetPhase);
            maneuvers.Add(path);
        }
    }

    /// <summary>
    /// Same trimming and route walk as GenerateManeuvers, but only straight lines are added: no
    /// turns, alignment, infinite end or spline.
    /// </summary>
    private void GenerateStraightManeuvers(float stopRange)
    {
        maneuvers.Clear();
        Vec2 startPoint = unit.ServerPosition;

        bool isSecondaryMove = unit.currentCommand != null && unit.currentCommand.commandType == UnitCommandType.AttackLane;

        if (pathGenerator.currentPath.Count >= 2)
        {
            Vec2 lastPoint = pathGenerator.currentPath[pathGenerator.currentPath.Count - 1];
            int culledPointCount = CullRoute(stopRange, startPoint, !currentCommand.command.IncludesAlignment(), ref lastPoint);
            Vec2 nextPoint = pathGenerator.currentPath[1];

            bool lineAdded = false;
            if (pathGenerator.currentPath.Count >= 3 && culledPointCount > 0)
            {
                for (int i = 2, e = culledPointCount + 1; i <= e; i++)
                {
                    Vec2 point = i <= culledPointCount ? pathGenerator.currentPath[i] : lastPoint;
                    Maneuver line = new Maneuver(startPoint, nextPoint);
                    if (isSecondaryMove)
                    {
                        line.flags |= MovementFlags.SecondaryFree;
                    }
                    maneuvers.Add(line);
                    startPoint = nextPoint;
                    nextPoint = point;
                }
                lineAdded = maneuvers.Count > 0;
            }
            else if ((lastPoint - startPoint).sqrMagnitude > 0.1f)
            {
                nextPoint = lastPoint;
                lineAdded = true;
            }
            Maneuver lastAdded = null;
            if (lineAdded)
            {
                lastAdded = new Maneuver(startPoint, nextPoint);
                if (isSecondaryMove)
                {
                    lastAdded.flags |= MovementFlags.SecondaryFree;
                }
                maneuvers.Add(lastAdded);
                startPoint = lastAdded.exitPoint;
                nextPoint = lastPoint;
            }
        }
    }
    
    /// <summary>
    /// Builds a three-part Dubins route of arcs and a straight from the unit's pose to the single
    /// target point. It takes the first candidate whose tangent points lie inside the level limits,
    /// and uses a plain straight line when none does.
    /// </summary>
    protected void GenerateDubinsManeuvers()
    {
        maneuvers.Clear();
        if (pathGenerator.currentPath.Count != 2)
            Debug.LogError("GenerateDubinsManeuvers: pathGenerator.currentPath.Count != 2");
            
        Vec2 startPoint = unit.ServerPosition;
        Angle startAngle = unit.ServerYaw;
        if(syncState.reverseProcessed)
            startAngle += Angle.FromDegrees (180f); 
        
        Vec2 targetPos = pathGenerator.currentPath[pathGenerator.currentPath.Count-1]; 
        Angle targetAngle;
        // Aligned commands with a target unit face from the route end toward the command's
        // targetPoint. Without a target unit they use the command direction. Unaligned commands
        // keep the straight-line bearing.
        if(currentCommand.command.IncludesAlignment())
        {
            if(currentCommand.command.targetUnit != null)
            {
                targetAngle = Angle.FromDir(currentCommand.command.targetPoint - targetPos);
            }
            else
            {
                targetAngle = Angle.FromDegrees(currentCommand.command.direction);
            }
        }
        else
        {
            targetAngle = Angle.FromDir(targetPos - startPoint);
        }
        float turnRadius = this.prototype.turnRadius;

        List<OneDubinsPath> dubinsPaths = new DubinsGeneratePaths().GetAllDubinsPaths(startPoint, startAngle, targetPos, targetAngle, turnRadius);
        for( int i = 0, end = dubinsPaths.Count; i < end; i++)
        {
            OneDubinsPath d = dubinsPaths[i];
            var lim = MonoBehaviourSingletonEditMode<LevelLimits>.Instance;
            if (!lim.IsInside(d.tangent1) || !lim.IsInside(d.tangent2)) continue;
            // The chosen path is published in the driver state before its maneuvers are built.
            unit.state.currentDriverState.currentPath = d;

            if (d.pathType == DubinsPathType.Drift)
            {
                Vec2 totalDir = (targetPos - startPoint);
                var p1Dir = totalDir.normalized;
                var p2Dir = unit.ServerYaw.ToDir();
                // The drift exit direction is halfway between the direct bearing and the unit's
                // yaw direction.
                Vec2 exitDir = ((p1Dir + p2Dir) * 0.5f).normalized;
                float totalLen = totalDir.magnitude;
                float driftLen = Mathf.Min(totalLen * 0.5f, turnRadius * 0.35f); //drift points must not exceed 35% turn radius
                float driftLinLen = Mathf.Max(totalLen - driftLen * 2.0f, 0.0f);
                // Dividing by the cosine between bearing and exit direction makes the first
                // drift's projection onto the bearing equal driftLen. Example: distance 100 and
                // radius 20 give driftLen 7 and a 86-unit straight.
                float driftPPosLen = driftLen / Vec2.Dot(p1Dir, exitDir);
                var exitPoint = startPoint + exitDir * driftPPosLen;
                var pDir = (targetPos - exitPoint).normalized;
                maneuvers.Add(new Drift(startPoint, exitPoint, p2Dir, pDir, turnRadius)); //Add drift maneuver
                if (driftLinLen > 0.0f) maneuvers.Add(new Maneuver(exitPoint, exitPoint + pDir * driftLinLen)); //Add linear part (if needed)
                maneuvers.Add(new Drift(exitPoint + pDir * driftLinLen, targetPos, pDir, targetAngle.ToDir(), turnRadius)); //Add second drift maneuver
            }
            else
            {
                Vec2 currentTurnPosition = d.segment1TurningRight
                    ? DubinsMath.GetRightCircleCenterPos(startPoint, startAngle.radian, turnRadius)
                    : DubinsMath.GetLeftCircleCenterPos(startPoint, startAngle.radian, turnRadius);
                // Sweep in radians is the arc length over the radius, negated for right turns.
                // Example: length1 15.7 and radius 10 give 1.57, or -1.57 turning right.
                float turnLength = d.length1/turnRadius;
                if (d.segment1TurningRight) turnLength *=-1;
                maneuvers.Add(new Turn(startPoint, d.tangent1, currentTurnPosition, turnLength, turnRadius));
                
                if(d.segment2Turning)
                {
                    // The cross product with up gives the heading at tangent1 on the first circle,
                    // which locates the middle circle's center.
                    Vec2 turningDir = Vector3.Cross(currentTurnPosition - d.tangent1, Vector3.up);
                    if (d.segment2TurningRight) turningDir *= -1f;
                    float angleRad = Angle.FromDir(turningDir).radian;
                    Vec2 nextTurningPos = d.segment2TurningRight
                        ? DubinsMath.GetRightCircleCenterPos(d.tangent1, angleRad, turnRadius)
                        : DubinsMath.GetLeftCircleCenterPos(d.tangent1, angleRad, turnRadius);
                    float turn2Length = d.length2/turnRadius;
                    if (d.segment2TurningRight) turn2Length *=-1;
                    maneuvers.Add(new Turn(d.tangent1, d.tangent2, nextTurningPos, turn2Length, turnRadius));
                }
                else
                {
                    maneuvers.Add(new Maneuver(d.tangent1, d.tangent2));
                }
                
                Vec2 finalTurnPosition = d.segment3TurningRight
                    ? DubinsMath.GetRightCircleCenterPos(targetPos, targetAngle.radian, turnRadius)
                    : DubinsMath.GetLeftCircleCenterPos(targetPos, targetAngle.radian, turnRadius);
                float turn3Length = d.length3/turnRadius;
                if (d.segment3TurningRight) turn3Length *=-1;
                maneuvers.Add(new Turn(d.tangent2, targetPos, finalTurnPosition, turn3Length, turnRadius));
            }
            return;
        }    
        
        maneuvers.Add(new Maneuver(startPoint, targetPos));
    }

    /// <summary>
    /// Also drops the explicit spline, so the next UpdatePath chooses the spline again.
    /// </summary>
    protected void ResetPath()
    {
        pathGenerator.Reset();
        if (currentCommand != null)
        {
            currentCommand.explicitePath = null;
        }
    }

    /// <summary>
    /// Only clears the flag. The list itself is cleared by the generators.
    /// </summary>
    protected void ResetManeuvers()
    {
        useManeuvers = false;
    }

    protected override void OnCommandChanged(CommandComparisonResult comparison)
    {
        base.OnCommandChanged(comparison);
        // Non-warships reset on any command change. Warships reset only when the comparison
        // reports a changed or related command type.
        if (!unit.IsWarship() || Utils.HasAnyFlag(comparison, CommandComparisonResult.TypeChanged | CommandComparisonResult.TypesRelated))
        {
            ResetPath();
        }
    }

    /// <summary>
    /// Distance between two markers in the list, assuming the start marker is not after the end
    /// marker. Example: lengths 10, 20 and 5 from (0, 0.5) to (2, 1.0) give 5 + 20 + 5 = 30.
    /// </summary>
    private float GetManeuversLength(int startManeuver, float startParameter, int endManeuver, float endParameter)
    {
        if (startManeuver == endManeuver)
        {
            return maneuvers[startManeuver].length * (endParameter - startParameter);
        }
        float result = maneuvers[startManeuver].length * (1.0f - startParameter);
        for (int i = startManeuver + 1; i < endManeuver; i++)
        {
            result += maneuvers[i].length;
        }
        result += maneuvers[endManeuver].length * endParameter;
        return result;
    }

    /// <summary>
    /// Orders markers by maneuver index first, then by parameter.
    /// </summary>
    private bool IsMarkerEarlier(int idx1, float param1, int idx2, float param2)
    {
        if (idx1 < idx2) return true;
        if (idx1 == idx2) return param1 < param2;
        return false;
    }

    /// <summary>
    /// Solves 0.5 * a * t^2 + v * t - step = 0 for the time to cover step and takes the smallest
    /// non-negative root, with negative results clamped to 0. Example: a 2, v 3, step 4 give roots
    /// 1 and -4, so 1.
    /// </summary>
    private float GetRemainingTime(float step)
    {
        if (step <= 0.0f) return 0;
        float res1;
        float res2;
        var res = Utils.SolveQuadratic(currentState.proxyAcceleration * 0.5f, currentState.proxySpeed, -step, out res1, out res2);
        if (res == 0) return 0;
        if (res == 1) return Mathf.Max(res1, 0.0f);
        if (res1 < 0) return Mathf.Max(res2, 0.0f);
        if (res2 < 0) return Mathf.Max(res1, 0.0f);
        return Mathf.Min(res1, res2);
    }

    protected override void MoveTowards(Vector3 targetPoint, Angle alignment, float stepRange, float approachRange, bool forceRestart)
    {
        if (pathGenerator != null)
        {
            if (!UpdatePath(targetPoint, approachRange, alignment, forceRestart))
            {
                return;
            }
            if (currentManeuver >= maneuvers.Count)
            {
                SetProxyArriving(DriverBase.ArrivalState.Complete);
                return;
            }
            
            Vec2 currentPoint = currentState.driverProxy.position;
            Vec2 currentDir = currentState.driverProxy.rotation.ToDir();

            // While free moving, the step is cut at the point where the remaining route equals the
            // braking or arrive distance. The leftover distance becomes time at the current speed
            // and acceleration, and UpdateProxySpeed turns that into the step taken after
            // switching to Arrive.
            float realStep = stepRange;
            if (currentState.proxyArriving == DriverBase.ArrivalState.FreeMoving && !useManeuvers)
            {
                float rem = GetManeuversLength(currentManeuver, currentManeuverParameter, maneuvers.Count - 1, 1.0f);
                float totalFreeDistance;
                if (CanProxyDecelerate())
                {
                    totalFreeDistance = rem - GetAccelerationRange(currentState.proxySpeed, 0.0f, this.Acceleration);
                }
                else
                {
                    totalFreeDistance = rem - GetArriveDistance();
                }
                if (totalFreeDistance <= realStep)
                {
                    realStep = Mathf.Max(totalFreeDistance, 0.0f);
                    if (realStep > 0.0f)
                        Step(realStep, ref currentPoint, ref currentDir);
                    float remainingTime = GetRemainingTime(stepRange - realStep);
                    SetProxyArriving(DriverBase.ArrivalState.Arrive);
                    realStep = UpdateProxySpeed(remainingTime);
                }
            }
            Step(realStep, ref currentPoint, ref currentDir);
            // During SecondaryFree movement the proxy is shifted onto the line through the
            // gunner's elevation target along the current heading. The offset is recalculated only
            // while that target exists.
            if (CheckMovementFlags(MovementFlags.SecondaryFree))
            {

                if (unit.primaryGunner != null && unit.primaryGunner.elevationControlTarget != null)
                {
                    var ray = new Kite.Segment(unit.primaryGunner.elevationControlTarget.ServerPosition, unit.primaryGunner.elevationControlTarget.ServerPosition + currentDir);
                    var projected = ray.Project(ray.WhereIsPointOnSegment(currentPoint));
                    pathCorrection = projected - currentPoint;
                }
                currentPoint += pathCorrection;
            }
            else
            {
                pathCorrection = Vec2.zero;
            }

            Angle currentAngle = Angle.FromDir(currentDir);
            currentState.driverProxy.rotation = currentAngle;
            currentState.driverProxy.position = currentPoint;
            if (currentManeuver < maneuvers.Count)
            {
                currentState.driverProxy.separateSteering = maneuvers[currentManeuver].CheckMovementFlags(currentManeuverParameter, MovementFlags.IndependentSteering);
            }
            syncState.isMoving = true;
        }
    }

    /// <summary>
    /// Consumes step across maneuvers. Passing an intermediate maneuver does not move the point;
    /// the next loop iteration positions it on the following maneuver with the leftover distance.
    /// Example: lengths 10 and 20, param 0.8 and step 5 leave 3 on the second maneuver, so param
    /// 0.15.
    /// </summary>
    protected void Step(float step, ref Vec2 currentPoint, ref Vec2 currentDir)
    {
        if (currentManeuver >= maneuvers.Count) return;

        while (step > 0.0f)
        {
            float dist = maneuvers[currentManeuver].length * (1.0f - currentManeuverParameter);
            Maneuver man = maneuvers[currentManeuver];
            if (step <= dist)
            {
                man.Step(step, ref currentManeuverParameter, out currentPoint, out currentDir);
                man.RegisterProgress(unit.state, currentManeuverParameter);
            }
            else
            {
                // Only the final maneuver is stepped to its exit, so the proxy ends exactly at the
                // route end.
                if (currentManeuver == (maneuvers.Count - 1)) //last maneuver have done
                {
                    man.Step(dist, ref currentManeuverParameter, out currentPoint, out currentDir);
                    man.RegisterProgress(unit.state, 1.0f);
                }
                ++currentManeuver;
                currentManeuverParameter = 0.0f;
                if (currentManeuver >= maneuvers.Count)
                {
                    return;
                }
            }
            // After a step within the maneuver, step becomes zero or less and the loop ends.
            // Maneuvers of infinite length are never left.
            step -= dist;
            unit.state.currentDriverState.currentManeuver = currentManeuver;
            unit.state.currentDriverState.currentManeuverParameter = currentManeuverParameter;
        }
    }

    internal override bool CheckMovementFlags(MovementFlags flags)
    {
        if (base.CheckMovementFlags(flags)) return true;
        if (currentManeuver >= maneuvers.Count) return false;
        return maneuvers[currentManeuver].CheckMovementFlags(currentManeuverParameter, flags);
    }

    /// <summary>
    /// For proxies that cannot decelerate, arrival also counts once the proxy is behind the unit
    /// along its heading and more than the miss distance away, provided any required alignment
    /// check passes.
    /// </summary>
    protected override bool HasArrived(out ArrivalResult state)
    {
        if (base.HasArrived(out state)) return true;
        if (currentState.proxyArriving != ArrivalState.FreeMoving && !CanProxyDecelerate())
        {
            Vec2 currentPos = unit.ServerPosition;
            Vec2 dist_between = currentState.driverProxy.position - currentPos;
            Vec2 proxy_heading = currentState.driverProxy.heading;
            float dot = Vec2.Dot(dist_between, proxy_heading);
            float sqr_dist_between = dist_between.sqrMagnitude;
            if (dot < 0 && sqr_dist_between > targetMissDistanceSqrNonDecelerating)
            {
                if (currentCommand.command.IncludesAlignment())
                {
                    if (CheckCommandAlignment())
                    {
                        state = ArrivalResult.Arrived;
                        return true;
                    }
                }
                else
                {
                    state = ArrivalResult.Arrived;
                    return true;
                }
            }
        }
        return false;
    }
}
