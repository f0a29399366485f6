/*
 * Checks that hit boxes combined into a HitProxy place each box by its offset and rotation. A
 * segment test must return the nearest entry point over all boxes, and a sphere test the distance
 * from its centre to the nearest box, or null when that is beyond the radius.
 */
using Kite;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class KiteHitProxyTests
    {
        [Fact]
        public void ALineHitsTheNearestFaceOfTurnedBoxesAndSplashMeasuresToTheNearestPart()
        {
            // A 2 x 2 x 4 box turned a quarter about y lies 4 long along x, from 8 to 12.
            var near = new HitBox { bounds = new Bounds(Vector3.zero, new Vector3(2f, 2f, 4f)), offset = new Vector3(10f, 0f, 0f), rotation = Quaternion.Euler(0f, 90f, 0f) };
            var far = new HitBox { bounds = new Bounds(Vector3.zero, new Vector3(2f, 2f, 2f)), offset = new Vector3(14f, 0f, 0f) };
            // The proxy starts null and += adds boxes. The far box goes in first, yet the near one
            // still wins.
            HitProxy model = null;
            model += far;
            model += near;

            Vector3? hit = model.IntersectLine(Vector3.zero, new Vector3(20f, 0f, 0f));
            Assert.True(hit.HasValue);
            Assert.Equal(8f, hit.Value.x, 3);
            // Run backwards, the far box spanning 13 to 15 is entered at 15.
            Assert.Equal(15f, far.IntersectLine(new Vector3(20f, 0f, 0f), Vector3.zero).Value.x, 3);
            // The segment ends before the box, or passes beside it.
            Assert.Null(model.IntersectLine(Vector3.zero, new Vector3(7.9f, 0f, 0f)));
            // The turned box is only 2 wide in z (-1 to 1), so a segment at z 1.5 misses both
            // boxes.
            Assert.Null(model.IntersectLine(new Vector3(0f, 0f, 1.5f), new Vector3(20f, 0f, 1.5f)));

            // From x 5 the nearest face is at 8, 3 away, which is inside radius 4. With radius 2.9
            // nothing is in reach.
            Assert.Equal(3f, model.IntersectSphere(new Vector3(5f, 0f, 0f), 4f).Value, 3);
            // A centre inside the turned box measures 0.
            Assert.Equal(0f, model.IntersectSphere(new Vector3(11f, 0f, 0.5f), 1f).Value, 3);
            Assert.Null(model.IntersectSphere(new Vector3(5f, 0f, 0f), 2.9f));
        }
    }
}
