using UnityEngine;

namespace Kite
{
    /// <summary>
    /// The segment from P1 to P2. A parameter t runs from 0 at P1 to 1 at P2; the line is the
    /// segment extended both ways. Sides follow Vec2.Cross: positive is to the right of P1→P2.
    /// </summary>
    public struct Segment
    {
        public Vec2 P1 { get; set; }
        public Vec2 P2 { get; set; }

        public Segment(Vec2 p1, Vec2 p2)
        {
            P1 = p1;
            P2 = p2;
        }

        /// <summary>P2 - P1, not normalized.</summary>
        public Vec2 Direction { get { return P2 - P1; } }

        public float SegmentLength { get { return Direction.magnitude; } }

        /// <summary>The unclamped parameter of the point's projection on the line.</summary>
        public float WhereIsPointOnSegment(Vec2 point)
        {
            Vec2 d = Direction;
            return Vec2.Dot(point - P1, d) / d.sqrMagnitude;
        }

        public Vec2 Project(float t)
        {
            return P1 + Direction * t;
        }

        public Vec2 ClosestPointOnLine(Vec2 point)
        {
            if (Direction.sqrMagnitude == 0f) return P1;
            return Project(WhereIsPointOnSegment(point));
        }

        public Vec2 ClosestPointOnSegment(Vec2 point)
        {
            if (Direction.sqrMagnitude == 0f) return P1;
            return Project(Mathf.Clamp01(WhereIsPointOnSegment(point)));
        }

        /// <summary>Distance from the line through P1 and P2 (from P1 when they coincide).</summary>
        public float PointLineDistance(Vec2 point)
        {
            Vec2 d = Direction;
            float len = d.magnitude;
            if (len == 0f) return Vec2.Distance(point, P1);
            return Mathf.Abs(Vec2.Cross(d, point - P1)) / len;
        }

        public float PointSegmentDistance(Vec2 point)
        {
            return Vec2.Distance(point, ClosestPointOnSegment(point));
        }

        public bool IsPointOnPositiveSide(Vec2 point)
        {
            return Vec2.Cross(Direction, point - P1) > 0f;
        }

        /// <summary>The mirror image of the point across the line.</summary>
        public Vec2 ReflectPoint(Vec2 point)
        {
            Vec2 onLine = ClosestPointOnLine(point);
            return onLine + (onLine - point);
        }

        /// <summary>Where the two lines cross; false when they are parallel.</summary>
        public bool LineIntersection(Segment other, out Vec2 intersection)
        {
            float t, u;
            if (!Parameters(other, out t, out u))
            {
                intersection = Vec2.zero;
                return false;
            }
            intersection = Project(t);
            return true;
        }

        /// <summary>Where the two segments cross, ends included; false when they miss or are parallel.</summary>
        public bool SegmentIntersection(Segment other, out Vec2 intersection)
        {
            float t, u;
            if (Parameters(other, out t, out u) && t >= 0f && t <= 1f && u >= 0f && u <= 1f)
            {
                intersection = Project(t);
                return true;
            }
            intersection = Vec2.zero;
            return false;
        }

        /// <summary>Zero when the segments cross, else the least gap between an end and the other segment.</summary>
        public float SegmentSegmentDistance(Segment other)
        {
            Vec2 hit;
            if (SegmentIntersection(other, out hit)) return 0f;
            float d = Mathf.Min(PointSegmentDistance(other.P1), PointSegmentDistance(other.P2));
            return Mathf.Min(d, Mathf.Min(other.PointSegmentDistance(P1), other.PointSegmentDistance(P2)));
        }

        private bool Parameters(Segment other, out float t, out float u)
        {
            Vec2 r = Direction, s = other.Direction, q = other.P1 - P1;
            float denom = Vec2.Cross(r, s);
            if (denom == 0f)
            {
                t = u = 0f;
                return false;
            }
            t = Vec2.Cross(q, s) / denom;
            u = Vec2.Cross(q, r) / denom;
            return true;
        }
    }
}
