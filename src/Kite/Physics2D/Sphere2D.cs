/*
 * A circle collision shape that keeps a centre and radius and ignores the angle. Mass and moment
 * use the solid-sphere formulas 4/3·π·r³ and 2/5·m·r². The Intersects overloads compute a contact
 * point, a normal pointing from the other shape toward this centre, and a penetration depth. The
 * static Calculate methods wrap these results in a ContactManifold for Shape's table.
 */
using UnityEngine;
using System;

namespace Kite.Physics2D {
	public class Sphere2D : Shape {

		private Vec2 center;
		private float radius;

		//Shape properties
		private const float sphereVolumeFactor = 4f/3f;
		private const float sphereMomentFactor = 2f / 5f;
		private Sphere2D() {}

		public Sphere2D(Vec2 center, Angle angle, Vector3 size)
		{
			shapeType = ShapeType.Sphere;
			Update(center, angle, size);
		}

		public override void Update(Vec2 center, Angle angle, Vector3 size) {
			// The radius is half of size.x; the other size components are ignored.
			SetProperties(center, angle, size.x * 0.5f);
		}

	    public override void Update(Vec2 center, Angle angle)
	    {
	        // Keeps the current radius and moves only the centre.
	        SetProperties(center, angle, radius);
	    }

	    private void SetProperties(Vec2 center, Angle angle, float radius) {
			this.center = center;
			this.radius = radius;
		}

		public bool Contains(Vec2 point)
		{
			// Comparing squared lengths avoids a square root.
			return (point - center).sqrMagnitude <= radius * radius;
		}

		public bool Intersects(Capsule other, out Vec2 intersection, out Vec2 direction, out float penetration) {
			// Example: radii 1 and 2 at distance 2.5 give a penetration of 0.5.
			penetration = radius + other.radius;
			Vec2 closest = other.segment.ClosestPointOnSegment(center);
			float distance = Vec2.Distance(closest, center);
			direction = center - closest;
			// Uses the unnormalised direction, so the point lies where the surfaces meet: radii 1
			// and 3 at distance 4 put it 3 units from the segment.
			intersection = closest + direction * other.radius / (radius + other.radius);
			direction.Normalize();
			penetration = Mathf.Max(penetration - distance, 0f);
			return distance <= radius + other.radius;
		}

		public bool Intersects(Sphere2D other, out Vec2 intersection, out Vec2 direction, out float penetration) {
			penetration = radius + other.radius;
			float distance = Vec2.Distance(center, other.center);
			direction = center - other.center;
			// Same construction, measured from the other sphere's centre.
			intersection = other.center + direction * other.radius / (radius + other.radius);
			direction.Normalize();
			penetration = Mathf.Max(penetration - distance, 0f);
			return distance <= radius + other.radius;
		}

		internal static ContactManifold CalculateSphereVSphereCollision(Body a, Body b)
		{
			Sphere2D spherea = (Sphere2D)a.shape;
			Sphere2D sphereb = (Sphere2D)b.shape;

			Vec2 intersection = Vec2.zero;
			Vec2 normal = Vec2.zero;
			float penetration = 0f;

			if(spherea.Intersects(sphereb, out intersection, out normal, out penetration))
			{
				return new ContactManifold(a, b, new Vec2[] { intersection }, normal, penetration);
			}

			return ContactManifold.noContact;
		}

		internal static ContactManifold CalculateSphereVCapsuleCollision(Body a, Body b)
		{
			Sphere2D sphere = (Sphere2D)a.shape;
			Capsule capsule = (Capsule)b.shape;

			Vec2 intersection = Vec2.zero;
			Vec2 normal = Vec2.zero;
			float penetration = 0f;

			if(sphere.Intersects(capsule, out intersection, out normal, out penetration))
			{
				return new ContactManifold(a, b, new Vec2[] { intersection }, normal, penetration);
			}

			return ContactManifold.noContact;
		}

		internal static ContactManifold CalculateCapsuleVSphereCollision(Body a, Body b)
		{
			// Swapping makes the sphere body a and the capsule body b, so the manifold's normal
			// points from the capsule toward the sphere.
			return CalculateSphereVCapsuleCollision(b, a);
		}

		public override float GetMass(float density)
		{
			return sphereVolumeFactor * radius * radius * radius * Mathf.PI * density;
		}

		public static float GetSphereMass(BodyPrototype bp)
		{
			float r = bp.size.x * 0.5f;
			return sphereVolumeFactor * r * r * r * Mathf.PI * bp.density;
		}

        public override float GetMomentOfInertia(float density)
        {
            float r2 = radius * radius;
            float mass = GetMass(density);
            return sphereMomentFactor * mass * r2;
        }
    }
}
