using Kite;
using Kite.Physics2D;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class Physics2DTests
    {
        static void Near(float expected, float actual, float tolerance = 1e-3f)
        {
            Assert.InRange(actual, expected - tolerance, expected + tolerance);
        }

        static BodyPrototype Sphere(float diameter, float density = 10000f)
        {
            return new BodyPrototype { shape = Shape.ShapeType.Sphere, size = new Vector3(diameter, 1f, diameter), density = density };
        }

        [Fact]
        public void SpheresMovingTogetherStopClosingAndOverlapIsPushedApart()
        {
            var a = new Body(Sphere(2f), null, new Vec2(0f, 0f), Angle.Zero);
            var b = new Body(Sphere(2f), null, new Vec2(1.75f, 0f), Angle.Zero);
            a.velocity = new Vec2(1f, 0f);
            b.velocity = new Vec2(-1f, 0f);

            ContactManifold contact = Shape.CalculateCollision(a, b);
            Assert.True(contact.hasContact);
            contact.Resolve();
            // Equal masses with restitution 0: the closing speed is taken away from both.
            Near(0f, a.velocity.x);
            Near(0f, b.velocity.x);

            // Only penetration beyond the slop is corrected, 40% per call, shared by inverse mass.
            contact.PositionalCorrection();
            Near(1.75f + 0.08f, b.position.x - a.position.x);
            Near(-a.position.x, b.position.x - 1.75f);
        }

        [Fact]
        public void FramesThatRepeatOrComeOutOfOrderAreNotStepped()
        {
            var world = new World();
            Body a = world.AddBody(Sphere(2f), null, Vec2.zero, Angle.Zero);
            a.velocity = new Vec2(1f, 0f);

            world.UpdateOneFrame(1f, 5);
            float afterFirst = a.position.x;
            world.UpdateOneFrame(1f, 5);
            world.UpdateOneFrame(1f, 4);

            Assert.True(afterFirst > 0f);
            Assert.Equal(afterFirst, a.position.x);
        }

        [Fact]
        public void SphereMassMomentAndContactFollowTheirRadii()
        {
            var s = new Sphere2D(Vec2.zero, Angle.Zero, new Vector3(2f, 0f, 2f));
            Near(4.18879f, s.GetMass(1f));
            Near(1.67552f, s.GetMomentOfInertia(1f));

            var other = new Sphere2D(new Vec2(4f, 0f), Angle.Zero, new Vector3(6f, 0f, 6f));
            Assert.True(s.Intersects(other, out Vec2 contact, out Vec2 normal, out float penetration));
            Near(1f, contact.x);
            Near(-1f, normal.x);
            Near(0f, penetration);

            var far = new Sphere2D(new Vec2(4.01f, 0f), Angle.Zero, new Vector3(6f, 0f, 6f));
            Assert.False(s.Intersects(far, out _, out _, out _));
        }

        [Fact]
        public void CapsuleSizeGivesRadiusSegmentAndMass()
        {
            var c = new Capsule(Vec2.zero, Angle.Zero, new Vector3(2f, 1f, 10f));
            Near(1f, c.radius);
            Near(8f, c.segment.SegmentLength);
            Near(10f, c.length);
            Near(19.1416f, c.GetMass(1f));
            Near(19.1416f, Capsule.GetCapsuleMass(new BodyPrototype { shape = Shape.ShapeType.Capsule, size = new Vector3(2f, 1f, 10f), density = 1f }));

            // Moving keeps the dimensions.
            c.Update(new Vec2(5f, 5f), Angle.FromDegrees(90f));
            Near(8f, c.segment.SegmentLength);
            Near(1f, c.p1.x);
            Near(9f, c.p2.x);
        }

        [Fact]
        public void CapsulesCrossingOrWithinRadiiCollide()
        {
            var a = new Capsule(Vec2.zero, Angle.Zero, new Vector3(2f, 1f, 10f));
            var crossing = new Capsule(Vec2.zero, Angle.FromDegrees(90f), new Vector3(2f, 1f, 10f));
            Assert.True(a.Intersects(crossing, out _, out _, out _));

            var beside = new Capsule(new Vec2(1.5f, 0f), Angle.Zero, new Vector3(2f, 1f, 2f));
            Assert.True(a.Intersects(beside, out _, out Vec2 normal, out float penetration));
            Near(0.5f, penetration);
            Near(-1f, normal.x);

            var apart = new Capsule(new Vec2(3f, 0f), Angle.Zero, new Vector3(2f, 1f, 2f));
            Assert.False(a.Intersects(apart, out _, out _, out _));
        }

        [Fact]
        public void CapsuleEndNearHalfSpaceMakesContactWithinItsRadius()
        {
            var bp = new BodyPrototype { shape = Shape.ShapeType.Capsule, size = new Vector3(1f, 1f, 3f), density = 1000f };
            var ground = new BodyPrototype { shape = Shape.ShapeType.HalfSpace };
            // Capsule along z, radius 0.5, segment from z 0.3 to 2.3 above a floor at z 0.
            var capsule = new Body(bp, null, new Vec2(0f, 1.3f), Angle.Zero);
            var floor = new Body(ground, null, Vec2.zero, Angle.Zero);

            ContactManifold contact = Shape.CalculateCollision(capsule, floor);
            Assert.True(contact.hasContact);
            Near(-0.2f, contact.Penetration);

            capsule.Reset(new Vec2(0f, 1.9f), Angle.Zero);
            Assert.False(Shape.CalculateCollision(capsule, floor).hasContact);
            // Spheres never meet half-spaces.
            var sphere = new Body(Sphere(2f), null, Vec2.zero, Angle.Zero);
            Assert.False(Shape.CalculateCollision(sphere, floor).hasContact);
        }

        [Fact]
        public void DragScalesWithTheCrossSectionOfEachSide()
        {
            var bp = new BodyPrototype
            {
                shape = Shape.ShapeType.Capsule, size = new Vector3(2f, 1f, 10f), density = 1000f,
                dragHeight = 1f, dragCoefficient = new Vec2(1f, 1f)
            };
            var body = new Body(bp, null, Vec2.zero, Angle.Zero);
            Near(0.001f, body.dragCoefficient.x, 1e-6f);
            Near(0.0002f, body.dragCoefficient.z, 1e-6f);

            // Drag slows a moving body but never reverses it.
            body.velocity = new Vec2(0f, 50f);
            body.HalfStepVelocity(1f);
            Assert.InRange(body.velocity.z, 0f, 50f - 1e-3f);
        }
    }
}
