/*
 * Checks Kite's circle–segment intersection and the Capsule2D shape. One test counts the points a
 * segment shares with a unit circle and shows which output gets each. The other builds a capsule
 * from centre, height and radius, tests point containment, and finds the contact between two
 * capsules.
 */
using Kite;
using Xunit;

namespace Tests
{
    public class Circle2DTests
    {
        static void Near(float expected, float actual, float tolerance = 1e-3f)
        {
            Assert.InRange(actual, expected - tolerance, expected + tolerance);
        }

        [Fact]
        public void CircleMeetsASegmentAtItsInsidePointsOnly()
        {
            var circle = new Circle(Vec2.zero, 1f);
            Assert.Equal(2, circle.IntersectWith(new Segment(new Vec2(-2f, 0f), new Vec2(2f, 0f)), out Vec2 a, out Vec2 b));
            Near(-1f, a.x);
            Near(1f, b.x);

            // A segment starting inside the circle meets it once, and the hit goes to the first output.
            Assert.Equal(1, circle.IntersectWith(new Segment(Vec2.zero, new Vec2(2f, 0f)), out a, out b));
            Near(1f, a.x);
            Assert.True(float.IsNaN(b.x));

            Assert.Equal(0, circle.IntersectWith(new Segment(new Vec2(-2f, 3f), new Vec2(2f, 3f)), out _, out _));
        }

        [Fact]
        public void CapsuleFromHeightAndRadiusAndItsContacts()
        {
            // Height 10 with radius 2 puts the end-cap centres at z ±3, half the height less the
            // radius.
            var capsule = new Capsule2D(Vec2.zero, 0f, 10f, 2f);
            Near(-3f, capsule.p1.z);
            Near(3f, capsule.p2.z);
            Near(10f, capsule.height);
            // The segment lies on the z axis, so x 1.9 is inside radius 2 and x 2.1 is outside.
            Assert.True(capsule.Contains(new Vec2(1.9f, 2f)));
            Assert.False(capsule.Contains(new Vec2(2.1f, 0f)));

            // A gap of 4 between radius 1 and radius 3 is split 1 from this and 3 from the other.
            var small = new Capsule2D(new Vec2(0f, 0f), new Vec2(0f, 1f), 1f);
            var big = new Capsule2D(new Vec2(4f, 0f), new Vec2(4f, 1f), 3f);
            Assert.True(small.Intersects(big, out Vec2 contact, out Vec2 direction));
            Near(1f, contact.x);
            // Contact x 1 is small's centre plus its radius, and the direction points from big
            // back toward small.
            Near(-1f, direction.x);
        }
    }
}
