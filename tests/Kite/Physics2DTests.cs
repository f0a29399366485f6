/*
 * Exercises Kite.Physics2D bodies and shapes: mass and inertia from a prototype's size and
 * density, intersection between spheres, capsules and half-spaces, and ContactManifold's impulse
 * and positional correction. Several tests build Body objects directly, call
 * Shape.CalculateCollision, then Resolve and PositionalCorrection in that order. Others check
 * World frame stepping, drag, ghost and trigger body types, ignore classes and one integration
 * step. Sizes carry the width in x and the length in z, so a capsule's radius is half its x.
 */
using Kite;
using Kite.Physics2D;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class Physics2DTests
    {
        /// <summary>
        /// Passes when actual lies within tolerance either side of expected; the default 1e-3
        /// absorbs float rounding in the traced values below.
        /// </summary>
        static void Near(float expected, float actual, float tolerance = 1e-3f)
        {
            Assert.InRange(actual, expected - tolerance, expected + tolerance);
        }

        /// <summary>
        /// The size carries the diameter in x and z, so Sphere(2f) has radius 1 and Sphere(4f)
        /// radius 2.
        /// </summary>
        static BodyPrototype Sphere(float diameter, float density = 10000f)
        {
            return new BodyPrototype { shape = Shape.ShapeType.Sphere, size = new Vector3(diameter, 1f, diameter), density = density };
        }

        [Fact]
        public void SpheresMovingTogetherStopClosingAndOverlapIsPushedApart()
        {
            var a = new Body(Sphere(2f), null, new Vec2(0f, 0f), Angle.Zero);
            // Two radius-1 spheres 1.75 apart overlap by 0.25 while closing at 2.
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
            // The gap grows by 0.08, which is 40% of the 0.25 overlap less a slop of 0.05.
            Near(1.75f + 0.08f, b.position.x - a.position.x);
            // Equal masses split it evenly, so a moves back 0.04 as b moves forward 0.04.
            Near(-a.position.x, b.position.x - 1.75f);
        }

        [Fact]
        public void FramesThatRepeatOrComeOutOfOrderAreNotStepped()
        {
            var world = new World();
            Body a = world.AddBody(Sphere(2f), null, Vec2.zero, Angle.Zero);
            a.velocity = new Vec2(1f, 0f);

            // The second argument is the frame number: frame 5 steps once, and a repeated 5 and an
            // earlier 4 are both skipped, so the position stays where the first call left it.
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
            // Diameter 2 gives radius 1: mass 4.18879 is 4/3·π·r³ at density 1, and the moment
            // 1.67552 is 2/5·m·r², as for a solid ball.
            Near(4.18879f, s.GetMass(1f));
            Near(1.67552f, s.GetMomentOfInertia(1f));

            // Radii 1 and 3 with centres 4 apart just touch: the contact sits on s's surface at x
            // 1, the normal points from other back to s, and the overlap is 0.
            var other = new Sphere2D(new Vec2(4f, 0f), Angle.Zero, new Vector3(6f, 0f, 6f));
            Assert.True(s.Intersects(other, out Vec2 contact, out Vec2 normal, out float penetration));
            Near(1f, contact.x);
            Near(-1f, normal.x);
            Near(0f, penetration);

            // A 0.01 gap is no hit, so touching counts as intersecting but any separation does
            // not.
            var far = new Sphere2D(new Vec2(4.01f, 0f), Angle.Zero, new Vector3(6f, 0f, 6f));
            Assert.False(s.Intersects(far, out _, out _, out _));
        }

        [Fact]
        public void CapsuleSizeGivesRadiusSegmentAndMass()
        {
            // Size (2, 1, 10) gives radius 1 from x, length 10 from z, and an inner segment of 10
            // − 2·1 = 8.
            var c = new Capsule(Vec2.zero, Angle.Zero, new Vector3(2f, 1f, 10f));
            Near(1f, c.radius);
            Near(8f, c.segment.SegmentLength);
            Near(10f, c.length);
            // Mass 19.1416 is the flat area, an 8 by 2 rectangle (16) plus a unit circle (π),
            // times density 1; GetCapsuleMass gives the same from the prototype alone.
            Near(19.1416f, c.GetMass(1f));
            Near(19.1416f, Capsule.GetCapsuleMass(new BodyPrototype { shape = Shape.ShapeType.Capsule, size = new Vector3(2f, 1f, 10f), density = 1f }));

            // Moving keeps the dimensions.
            c.Update(new Vec2(5f, 5f), Angle.FromDegrees(90f));
            // Rotated 90° about (5, 5), the segment of 8 lies along x from 5 − 4 to 5 + 4.
            Near(8f, c.segment.SegmentLength);
            Near(1f, c.p1.x);
            Near(9f, c.p2.x);
        }

        [Fact]
        public void CapsulesCrossingOrWithinRadiiCollide()
        {
            var a = new Capsule(Vec2.zero, Angle.Zero, new Vector3(2f, 1f, 10f));
            // Two length-10 capsules crossing at their middles in an X overlap.
            var crossing = new Capsule(Vec2.zero, Angle.FromDegrees(90f), new Vector3(2f, 1f, 10f));
            Assert.True(a.Intersects(crossing, out _, out _, out _));

            // Length 2 equals the diameter, so beside has a zero segment, a radius-1 disc at x
            // 1.5; with a's radius 1 the overlap is 2 − 1.5 = 0.5, and the normal points from
            // beside back toward a.
            var beside = new Capsule(new Vec2(1.5f, 0f), Angle.Zero, new Vector3(2f, 1f, 2f));
            Assert.True(a.Intersects(beside, out _, out Vec2 normal, out float penetration));
            Near(0.5f, penetration);
            Near(-1f, normal.x);

            var apart = new Capsule(new Vec2(3f, 0f), Angle.Zero, new Vector3(2f, 1f, 2f));
            // At x 3 the two surfaces are 1 apart.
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
            // 0.2 is the radius 0.5 less the 0.3 from the lower end to the floor.
            Near(0.2f, contact.Penetration);

            // Raised to 1.9, the lower end sits 0.9 above the floor, beyond the radius, so there
            // is no contact.
            capsule.Reset(new Vec2(0f, 1.9f), Angle.Zero);
            Assert.False(Shape.CalculateCollision(capsule, floor).hasContact);
            // Spheres never meet half-spaces.
            var sphere = new Body(Sphere(2f), null, Vec2.zero, Angle.Zero);
            Assert.False(Shape.CalculateCollision(sphere, floor).hasContact);
        }

        [Fact]
        public void CrossingCapsulesArePushedApartAcrossTheOtherCapsule()
        {
            // a runs along z through the origin; b runs along x at z 1 and crosses it there.
            var a = new Capsule(Vec2.zero, Angle.Zero, new Vector3(2f, 1f, 10f));
            var b = new Capsule(new Vec2(0f, 1f), Angle.FromDegrees(90f), new Vector3(2f, 1f, 10f));
            Assert.True(a.Intersects(b, out _, out Vec2 normal, out _));
            // The push runs along a's own axis toward −z, with no x part.
            Near(0f, normal.x);
            Near(-1f, normal.z);

            // Crossing at a's middle, the push is square to b.
            var atMiddle = new Capsule(Vec2.zero, Angle.FromDegrees(90f), new Vector3(2f, 1f, 10f));
            Assert.True(a.Intersects(atMiddle, out _, out normal, out _));
            Near(0f, normal.x);
            // Only the size of z is checked, since either sign is square to b.
            Near(1f, Mathf.Abs(normal.z));
        }

        [Fact]
        public void CapsuleEndSunkDeeperThanItsRadiusStillTouchesTheHalfSpace()
        {
            var bp = new BodyPrototype { shape = Shape.ShapeType.Capsule, size = new Vector3(1f, 1f, 3f), density = 1000f };
            var ground = new BodyPrototype { shape = Shape.ShapeType.HalfSpace };
            // Radius 0.5, segment from z -0.7 to 1.3: the lower end's centre is 0.7 below the floor.
            var capsule = new Body(bp, null, new Vec2(0f, 0.3f), Angle.Zero);
            var floor = new Body(ground, null, Vec2.zero, Angle.Zero);

            ContactManifold contact = Shape.CalculateCollision(capsule, floor);
            Assert.True(contact.hasContact);
            // 1.2 is the end's depth 0.7 plus the radius 0.5, so penetration is not capped at the
            // radius.
            Near(1.2f, contact.Penetration);
            // Positional correction lifts the capsule out of the floor.
            contact.PositionalCorrection();
            // Any rise above the starting 0.3 passes; the amount is not checked.
            Assert.True(capsule.position.z > 0.3f);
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
            // The x and z coefficients stand 5 to 1, as do the side the capsule shows to motion
            // along x (length 10 by dragHeight 1) and its end (width 2 by 1).
            Near(0.001f, body.dragCoefficient.x, 1e-6f);
            Near(0.0002f, body.dragCoefficient.z, 1e-6f);

            // Drag slows a moving body but never reverses it.
            body.velocity = new Vec2(0f, 50f);
            body.HalfStepVelocity(1f);
            // One unit step from 50 must leave a value below 50 but not below 0.
            Assert.InRange(body.velocity.z, 0f, 50f - 1e-3f);
        }

        [Fact]
        public void AGhostsOwnRestitutionWinsAndOnlyGhostPairsScaleThePushByOverlap()
        {
            var a = new Body(Sphere(4f), null, Vec2.zero, Angle.Zero);
            var bouncy = Sphere(4f);
            bouncy.restitution = 1f;
            // Two radius-2 spheres 3.5 apart overlap by 0.5; b is a ghost that interacts with
            // rigid bodies, and a accepts both kinds.
            var b = new Body(bouncy, null, new Vec2(3.5f, 0f), Angle.Zero);
            b.SetBodyType(Body.BodyType.Ghost, Body.BodyType.RigidBody);
            a.interactionFlags = Body.BodyType.RigidBody | Body.BodyType.Ghost;
            a.velocity = new Vec2(1f, 0f);
            b.velocity = new Vec2(-1f, 0f);
            Shape.CalculateCollision(a, b).Resolve();
            // Restitution 1 beats the pair's lower 0: equal masses swap velocities.
            Near(-1f, a.velocity.x);
            Near(1f, b.velocity.x);

            // Penetration 0.5 with halfWidth 2 gives a quarter of the impulse between two ghosts.
            var ghost = new Body(Sphere(4f), null, Vec2.zero, Angle.Zero);
            ghost.SetBodyType(Body.BodyType.Ghost, Body.BodyType.Ghost);
            // An impulse of ghost.mass along x would add velocity 1; with overlap 0.5 over
            // halfWidth 2, the ghost gets 0.25.
            ghost.ApplyImpulse(b, new Vec2(ghost.mass, 0f), Vec2.zero, 0.5f);
            Near(0.25f, ghost.velocity.x);
            var rigid = new Body(Sphere(4f), null, Vec2.zero, Angle.Zero);
            // The rigid body, against the same ghost, takes the whole impulse and reaches velocity
            // 1.
            rigid.ApplyImpulse(b, new Vec2(rigid.mass, 0f), Vec2.zero, 0.5f);
            Near(1f, rigid.velocity.x);
        }

        [Fact]
        public void TriggersExchangeNothingAndAnIgnoringSideActsAsFixed()
        {
            var a = new Body(Sphere(2f), null, Vec2.zero, Angle.Zero);
            var b = new Body(Sphere(2f), null, new Vec2(1.75f, 0f), Angle.Zero);
            a.SetBodyType(Body.BodyType.Trigger, Body.BodyType.RigidBody);
            a.velocity = new Vec2(1f, 0f);
            b.velocity = new Vec2(-1f, 0f);
            ContactManifold contact = Shape.CalculateCollision(a, b);
            // As a trigger, a leaves both velocities and b's position untouched through Resolve
            // and PositionalCorrection.
            contact.Resolve();
            contact.PositionalCorrection();
            Near(1f, a.velocity.x);
            Near(-1f, b.velocity.x);
            Near(1.75f, b.position.x);

            // a ignores b's class: a keeps its motion and b takes the whole impulse as against a fixed body.
            a.SetBodyType(Body.BodyType.RigidBody, Body.BodyType.RigidBody);
            b.SetBodyClass(Body.BodyClass.Class2);
            a.SetIgnore(Body.BodyClass.Class2);
            Shape.CalculateCollision(a, b).Resolve();
            Near(1f, a.velocity.x);
            // b's −1 becomes a's 1, as restitution 0 against an immovable body moving at 1 gives.
            Near(1f, b.velocity.x);
        }

        [Fact]
        public void AStepMovesWithTheOldVelocityAndTurnsRadiansAsDegrees()
        {
            var body = new Body(Sphere(2f), null, Vec2.zero, Angle.Zero);
            body.velocity = new Vec2(1f, 0f);
            // π/2 rad/s over a 1 s step turns the body 90 degrees.
            body.impulseAngularVelocity = Mathf.PI / 2f;
            body.Control(new Vec2(0f, 2f), 0f);
            body.StepPosition(1f);
            // Throttle enters the velocity after the move, so it shows only on the next step.
            Near(1f, body.position.x);
            Near(0f, body.position.z);
            Near(2f, body.velocity.z);
            Near(90f, body.rotation.degrees);

            // A body without mass never moves.
            Body tester = Body.GetTesterBody();
            tester.velocity = new Vec2(5f, 5f);
            tester.StepPosition(1f);
            Near(0f, tester.position.x);
        }

        [Fact]
        public void CeilingsAndWallsMeasureTheCapsuleEndAlongTheirOwnAxis()
        {
            var bp = new BodyPrototype { shape = Shape.ShapeType.Capsule, size = new Vector3(1f, 1f, 3f), density = 1000f };
            var ground = new BodyPrototype { shape = Shape.ShapeType.HalfSpace };
            // A ceiling at z 5 facing down; the capsule's upper end is 0.3 below it.
            var ceiling = new Body(ground, null, new Vec2(0f, 5f), Angle.FromDegrees(180f));
            var capsule = new Body(bp, null, new Vec2(0f, 3.7f), Angle.Zero);
            // At z 3.7 the segment spans 2.7 to 4.7; penetration 0.2 is the radius 0.5 less that
            // 0.3 gap, with the ceiling passed first.
            Near(0.2f, Shape.CalculateCollision(ceiling, capsule).Penetration);
            capsule.Reset(new Vec2(0f, 3.1f), Angle.Zero);
            // Lowered to 3.1, the upper end is 0.9 below the ceiling, past the radius; here the
            // pair is passed capsule first.
            Assert.False(Shape.CalculateCollision(capsule, ceiling).hasContact);

            // Walls at x 0 facing +x and -x, each with a capsule end 0.3 from it on its side.
            var east = new Body(ground, null, Vec2.zero, Angle.FromDegrees(90f));
            var west = new Body(ground, null, Vec2.zero, Angle.FromDegrees(-90f));
            // Turned 90°, the segment runs along x from 0.3 to 2.3, its near end 0.3 from the east
            // wall.
            capsule.Reset(new Vec2(1.3f, 0f), Angle.FromDegrees(90f));
            Near(0.2f, Shape.CalculateCollision(capsule, east).Penetration);
            // Mirrored at −1.3, the segment spans −2.3 to −0.3 and meets the west wall the same
            // way.
            capsule.Reset(new Vec2(-1.3f, 0f), Angle.FromDegrees(90f));
            Near(0.2f, Shape.CalculateCollision(capsule, west).Penetration);
        }

        [Fact]
        public void ASphereRunningIntoACapsuleIsStoppedWhicheverComesFirst()
        {
            var capsuleBp = new BodyPrototype { shape = Shape.ShapeType.Capsule, size = new Vector3(2f, 1f, 10f), density = 10000f };
            var capsule = new Body(capsuleBp, null, Vec2.zero, Angle.Zero);
            // The radius-1 sphere, 1.9 from the capsule's axis, overlaps its radius-1 side by 0.1.
            var sphere = new Body(Sphere(2f), null, new Vec2(1.9f, 0f), Angle.Zero);
            sphere.velocity = new Vec2(-1f, 0f);

            ContactManifold contact = Shape.CalculateCollision(capsule, sphere);
            Assert.True(contact.hasContact);
            contact.Resolve();
            // Restitution 0: they leave the contact together, momentum kept.
            Near(capsule.velocity.x, sphere.velocity.x);
            // Momentum before is −sphere.mass, all in the sphere; after, both share one velocity,
            // so it equals the total mass times capsule.velocity.x.
            Near(-sphere.mass, (sphere.mass + capsule.mass) * capsule.velocity.x);
        }
    }
}
