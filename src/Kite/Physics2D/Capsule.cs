/*
 * A capsule is stored as a centre segment plus a radius; height is used only for mass and moment.
 * Update with a size sets the pose from size.z as the full length and size.x as the diameter,
 * while Update without a size re-poses and keeps the length and radius. Intersects returns a
 * contact point, a normal pointing from the other capsule toward this one, and a penetration
 * depth, which CalculateCapsuleVCapsuleCollision wraps in a ContactManifold for Shape's dispatch
 * table.
 */
using UnityEngine;

namespace Kite.Physics2D {
	public class Capsule : Shape {
		public Segment segment;
		public float radius;
		public float height; //used for mass

		private Capsule () {}
		public Capsule(Vec2 center, Angle angle, Vector3 size) {
			shapeType = ShapeType.Capsule;
			// The segment must exist before Update, because the p1 and p2 setters write into it.
			segment = new Segment(Vec2.zero, Vec2.zero);
			Update(center, angle, size);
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

		public float length
		{
			// Full tip-to-tip length, for example a segment of 6 with radius 2 gives 10.
			get { return segment.SegmentLength + radius * 2f; }
		}

		public override void Update(Vec2 center, Angle angle, Vector3 size) {
			height = size.y;
			SetProperties(center, angle, size.z, size.x * 0.5f);
		}

		public override void Update(Vec2 center, Angle angle) {
			// Feeding back the current length and radius rebuilds the same segment length, so only
			// position and angle change.
			SetProperties(center, angle, length, radius);
		}

		private void SetProperties(Vec2 center, Angle angle, float length, float radius) {
			Vec2 direction = angle.ToDir();
			float halfLength = length * 0.5f;
			// The endpoints sit halfLength minus radius from the centre: length 10 with radius 2
			// puts them at plus or minus 3.
			Vec2 size = direction * (halfLength - radius);
			p1 = center - size;
			p2 = center + size;
			this.radius = radius;
		}

		public bool Contains(Vec2 point) {
			return (segment.PointSegmentDistance(point) <= radius);
		}

		public bool Intersects(Capsule other, out Vec2 intersection, out Vec2 direction, out float penetration) {
			// Starts at the sum of the radii, the deepest possible overlap, and is reduced by the
			// distance later.
			penetration = radius + other.radius; //maximum penetration
			//1st check: center lines intersect
			if(this.segment.SegmentIntersection(other.segment, out intersection)) {
				Vec2 mid = (this.segment.P1 + this.segment.P2) * 0.5f;
				direction = (mid - other.segment.ClosestPointOnSegment(mid)).normalized;
				// A middle that lies on the other centre line gives no side; the push is then square to it.
				if(direction == Vec2.zero)
					direction = Vec2.Perpendicular(other.segment.Direction.normalized);
                return true;
			}

			//2nd check: endpoint of one segment is close to the capsule of the other
			Vec2 u1 = this.segment.ClosestPointOnSegment(other.segment.P1);
			float tempDistance1 = Vec2.Distance(u1, other.segment.P1);
			float distance = tempDistance1;
			Vec2 u = other.segment.P1; Vec2 v = u1 - other.segment.P1; bool otherCaller = false;
			Vec2 u2 = this.segment.ClosestPointOnSegment(other.segment.P2);
			float tempDistance2 = Vec2.Distance(u2, other.segment.P2);
			if(tempDistance2 < distance) {
				distance = tempDistance2; u = other.segment.P2; v = u2 - other.segment.P2; otherCaller = false;
			}
			Vec2 u3 = other.segment.ClosestPointOnSegment(this.segment.P1);
			float tempDistance3 = Vec2.Distance(u3, this.segment.P1);
			if(tempDistance3 < distance) {
				distance = tempDistance3; u = this.segment.P1; v = u3 - this.segment.P1; otherCaller = true;
			}
			Vec2 u4 = other.segment.ClosestPointOnSegment(this.segment.P2);
			float tempDistance4 = Vec2.Distance(u4, this.segment.P2);
			if(tempDistance4 < distance) {
				distance = tempDistance4; u = this.segment.P2; v = u4 - this.segment.P2; otherCaller = true;
			}
			Capsule bounding = otherCaller ? other : this;
			Capsule onlyCenter = otherCaller ? this : other;
			// The contact point moves from the endpoint toward the other segment by the endpoint
			// capsule's share of the radii: radii 1 and 3 at distance 4 put it 1 unit out, where
			// the surfaces meet.
			intersection = u + v * onlyCenter.radius / (bounding.radius + onlyCenter.radius);
			direction = v.normalized;
			// v points from this capsule toward the other when otherCaller is true, so the flip
			// keeps the normal pointing from the other capsule toward this one in every case.
			if(otherCaller) {
				direction = direction * -1f;
			}

			penetration = Mathf.Max(penetration - distance, 0f);
			return distance <= (radius + other.radius);
		}

		internal static ContactManifold CalculateCapsuleVCapsuleCollision(Body a, Body b)
		{
			Capsule capsulea = (Capsule)a.shape;
			Capsule capsuleb = (Capsule)b.shape;

			Vec2 intersection = Vec2.zero;
			Vec2 normal = Vec2.zero;
			float penetration = 0f;

			if (capsulea.Intersects(capsuleb, out intersection, out normal, out penetration)) {
				return new ContactManifold(a, b, new Vec2[] { intersection }, normal, penetration);
			}

			return ContactManifold.noContact;
		}

		public override float GetMass(float density)
		{
			// A full disc, made of the two rounded ends, plus a segment-length by diameter
			// rectangle, times height and density.
			return (radius * radius * Mathf.PI + segment.SegmentLength * 2f * radius) * height * density;
		}

		/// <summary>
		/// Same formula read straight from the prototype, with a segment length of size.z minus
		/// size.x.
		/// </summary>
		public static float GetCapsuleMass(BodyPrototype bp)
		{
			float height = bp.size.y;
			float radius = bp.size.x * 0.5f;
			float length = bp.size.z - 2f * radius;

			return (radius * radius * Mathf.PI + length * 2f * radius) * height * bp.density;
		}

        /// <summary>
        /// The rectangle's moment about its centre, plus two half-discs each moved onto the body
        /// centre with the parallel-axis theorem.
        /// </summary>
        public override float GetMomentOfInertia(float density)
        {
			float r2 = radius * radius;
            float d2 = 2 * radius * 2*radius;
            float l2 = segment.SegmentLength * segment.SegmentLength;

            float rectangleVolume = 2 * radius * segment.SegmentLength * height;
            float rectangleMass = density * rectangleVolume;
            float moment1 = rectangleMass * (d2 + l2) / 12f;

            float circleVolume = r2 * Mathf.PI * height;
            float circleMass = density * circleVolume;

            float circleMoment = circleMass * 0.5f * r2;
            float circleRectOffset = 0.5f * circleMass;

            // Half of the full disc's moment is one half-disc's moment about the disc centre;
            // circleRectOffset is that half-disc's mass.
            float offset_sqr = 0.5f * circleMoment;

            // 4r/(3π) is the distance from a half-disc's centroid to its flat edge.
            float perpendicular_distance = 4 * radius / (3 * Mathf.PI);

			//^offset^B
			float offsetMoment = offset_sqr - circleRectOffset * (perpendicular_distance * perpendicular_distance);

			//^offset^A
			float d = perpendicular_distance + 0.5f * segment.SegmentLength;

        	float circleMoment2 = offsetMoment + circleRectOffset * (d * d);

            return moment1 + 2 * (circleMoment2);
        }
    }
}
