/*
 * Models a 2D capsule as a segment swept by a radius and tests point containment and overlap with
 * another capsule. p1 and p2 forward to the Segment, and height is derived from the segment length
 * plus both end caps.
 */
using UnityEngine;

namespace Kite
{
    public class Capsule2D
    {
        public Segment segment;
        public float radius;

        private Capsule2D() { }

        public Capsule2D(Vec2 p1, Vec2 p2, float radius)
        {
            segment = new Segment(p1, p2);
            this.radius = radius;
        }

        public Capsule2D(Vec2 center, float angle, float height, float radius)
        {
            segment = new Segment(Vec2.zero, Vec2.zero);
            SetProperties(center, angle, height, radius);
        }

        public Vec2 p1
        {
            get { return segment.P1; }
            set { segment.P1 = value; }
        }

        public Vec2 p2
        {
            get { return segment.P2; }
            set { segment.P2 = value; }
        }

        public float height
        {
            get { return segment.SegmentLength + radius * 2.0f; }
        }

        /// <summary>
        /// height is the full tip-to-tip length. Height 10, radius 2 and angle 0 give dir (0, 1)
        /// and endpoints center minus and plus (0, 3), and the height getter returns 6 + 4 = 10.
        /// The method expects height of at least 2 times radius; below that the endpoints swap
        /// sides and the getter no longer returns the given height.
        /// </summary>
        public void SetProperties(Vec2 center, float angle, float height, float radius)
        {
            Vec2 dir = Angle.FromDegrees(angle).ToDir();
            float halfHeight = height * 0.5f;
            Vec2 halfSegment = dir * (halfHeight - radius);
            p1 = center - halfSegment;
            p2 = center + halfSegment;
            this.radius = radius;
        }

        public bool Contains(Vec2 point)
        {
            // Compares the distance from Segment.PointSegmentDistance with radius, so a point
            // exactly on the surface counts as inside.
            return segment.PointSegmentDistance(point) <= radius;
        }

        /// <summary>
        /// When the segments cross, it reports the crossing point and the other segment's
        /// direction. Otherwise it takes the smallest of four endpoint-to-segment distances, where
        /// a tie keeps the earlier one. It places the contact point along that gap at the endpoint
        /// owner's share of the summed radii. For example, with this radius 1, the other's radius 3
        /// and a gap of 4 from the other's endpoint, the point lies 3 along, where the surfaces
        /// touch.
        /// </summary>
        public bool Intersects(Capsule2D other, out Vec2 intersection, out Vec2 direction)
        {
            if (segment.SegmentIntersection(other.segment, out intersection))
            {
                direction = other.segment.Direction.normalized;
                return true;
            }

            Vec2 pt = segment.ClosestPointOnSegment(other.segment.P1);
            float dist = Vec2.Distance(pt, other.segment.P1);
            float minDist = dist;
            Vec2 intPoint = other.segment.P1;
            Vec2 intNorm = pt - other.segment.P1;
            bool swapCapsules = false;

            pt = segment.ClosestPointOnSegment(other.segment.P2);
            dist = Vec2.Distance(pt, other.segment.P2);
            if (dist < minDist)
            {
                minDist = dist;
                intPoint = other.segment.P2;
                intNorm = pt - other.segment.P2;
                swapCapsules = false;
            }

            pt = other.segment.ClosestPointOnSegment(segment.P1);
            dist = Vec2.Distance(pt, segment.P1);
            if (dist < minDist)
            {
                minDist = dist;
                intPoint = segment.P1;
                intNorm = pt - segment.P1;
                swapCapsules = true;
            }

            pt = other.segment.ClosestPointOnSegment(segment.P2);
            dist = Vec2.Distance(pt, segment.P2);
            if (dist < minDist)
            {
                minDist = dist;
                intPoint = segment.P2;
                intNorm = pt - segment.P2;
                swapCapsules = true;
            }

            Capsule2D other1 = swapCapsules ? other : this;
            Capsule2D other2 = swapCapsules ? this : other;
            intersection = intPoint + intNorm * other2.radius / (other1.radius + other2.radius);
            direction = intNorm.normalized;
            // The flip makes direction point from the other capsule toward this one, whichever
            // capsule owns the endpoint. The outputs are set even when the method returns false.
            if (swapCapsules) direction = direction * -1f;
            return minDist <= this.radius + other.radius;
        }
    }
}
