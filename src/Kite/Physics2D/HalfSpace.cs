using UnityEngine;

namespace Kite.Physics2D
{
    public class HalfSpace : Shape
    {
        Vec2 boundary;
        Angle direction;

        HalfSpace() { }

        public HalfSpace(Vec2 center, Angle angle, Vector3 size)
        {
            shapeType = ShapeType.HalfSpace;
            Update(center, angle, size);
        }

        public override void Update(Vec2 center, Angle angle, Vector3 size)
        {
            Update(center, angle);
        }

        public override void Update(Vec2 center, Angle angle)
        {
            boundary = center;
            direction = angle;
        }

        /// <summary>
        /// Zero mass and inertia make the half-space immovable for any density.
        /// </summary>
        public override float GetMass(float density)
        {
            return 0f;
        }
        public override float GetMomentOfInertia(float density)
        {
            return 0f;
        }

        #region Collisions
        /// <summary>
        /// Swaps the arguments, so the returned manifold has the capsule as its first body.
        /// </summary>
        internal static ContactManifold CalculateHalfspaceVCapsuleCollision(Body a, Body b)
        {
            return CalculateCapsuleVHalfspaceCollision(b, a);
        }

        internal static ContactManifold CalculateCapsuleVHalfspaceCollision(Body a, Body b)
        {
            Capsule ca = (Capsule)a.shape;
            HalfSpace hs = (HalfSpace)b.shape;
            float hsAngle = Angle.Abs(hs.direction).degrees;

            // Capsule generally hits the halfspace's surface
            if(hsAngle < 45 || hsAngle > 135)
            {
                // Near-horizontal surface: only z is compared, and the sign flips past 135 degrees
                // so a capsule end above the surface gives a positive distance.
                float dist1 = hsAngle > 135 ? hs.boundary.z - ca.p1.z : ca.p1.z - hs.boundary.z;
                float dist2 = hsAngle > 135 ? hs.boundary.z - ca.p2.z : ca.p2.z - hs.boundary.z;
                // The capsule end deeper below the boundary is used; a tie goes to p2.
                if (dist1 < dist2)
                    return GenerateCapsuleContact(a, b ,ca, hs, ca.p1, hs.direction.ToDir(), dist1);
                else
                    return GenerateCapsuleContact(a, b, ca, hs, ca.p2, hs.direction.ToDir(), dist2);
            }
            // Capsule generally hits the halfspace's side
            else
            {
                // Wall-like half-space: only x is compared, and a negative direction flips the
                // sign.
                float dist1 = hs.direction.degrees < 0 ? hs.boundary.x - ca.p1.x : ca.p1.x - hs.boundary.x;
                float dist2 = hs.direction.degrees < 0 ? hs.boundary.x - ca.p2.x : ca.p2.x - hs.boundary.x;
                if (dist1 < dist2)
                    return GenerateCapsuleContact(a, b, ca, hs, ca.p1, hs.direction.ToDir(), dist1);
                else
                    return GenerateCapsuleContact(a, b, ca, hs, ca.p2, hs.direction.ToDir(), dist2);
            }
        }

        private static ContactManifold GenerateCapsuleContact(Body a, Body b, Capsule ca, HalfSpace hs, Vec2 closePoint, Vec2 reflection, float distance)
        {
            // Contact only when the end's centre lies within one radius above the boundary or
            // anywhere below it.
            if (distance <= ca.radius)
            {
                // Example: distance 0.3, radius 0.5 gives 0.3 + (0.5 - 0.3) * 0.5 = 0.4 against the
                // normal from the end point.
                Vec2 cp = closePoint - reflection * (distance + (ca.radius - distance) * 0.5f);
                // Penetration is radius minus distance, positive while overlapping; the normal is
                // the half-space direction.
                return new ContactManifold(a, b, new Vec2[] { cp }, reflection, ca.radius - distance);
            }
            return ContactManifold.noContact;
        }
        #endregion
    }
}
