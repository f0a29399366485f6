/*
 * Checks Kite's angle type and its two seeded random sources. Angles are expected to wrap into
 * -180 to 180 and to step and blend across the shorter arc. The random tests check that a seed
 * fixes the sequence, that ClientRandom and ServerRandom keep separate state, and that ring
 * sampling stays between its radii.
 */
using Kite;
using Xunit;

namespace Tests
{
    public class AngleAndRandomTests
    {
        /// <summary>
        /// Float results are compared within a tolerance, 0.001 unless a call gives another.
        /// </summary>
        static void Near(float expected, float actual, float tolerance = 1e-3f)
        {
            Assert.InRange(actual, expected - tolerance, expected + tolerance);
        }

        [Fact]
        public void AnglesWrapByWholeTurnsAndTurnTheShortWay()
        {
            // 190 wraps a whole turn down to -170, and 540 wraps to 180, while -180 stays -180, so
            // both ends of the range can appear.
            Near(-170f, Angle.FromDegrees(190f).degrees);
            Near(180f, Angle.FromDegrees(540f).degrees);
            Near(-180f, Angle.FromDegrees(-180f).degrees);

            // From 170 to -170 the short way is 20 degrees across 180. A 15-degree step lands at
            // 185, which reads as -175.
            Near(-175f, Angle.MoveTowards(Angle.FromDegrees(170f), Angle.FromDegrees(-170f), 15f).degrees);
            // Halfway is 180, which can come back with either sign, hence the absolute value.
            Near(180f, System.Math.Abs(Angle.Lerp(Angle.FromDegrees(170f), Angle.FromDegrees(-170f), 0.5f).degrees));
            // A factor of 2 still yields the target -170, so the blend stops at the end instead of
            // going on to -150.
            Near(-170f, Angle.Lerp(Angle.FromDegrees(170f), Angle.FromDegrees(-170f), 2f).degrees);

            // The x axis maps to 90 degrees. AngleBetween gives a quarter turn for (0, 2) and (-3,
            // 0) despite their different lengths.
            Near(90f, Angle.FromDir(new Vec2(1f, 0f)).degrees);
            Near(90f, Angle.AngleBetween(new Vec2(0f, 2f), new Vec2(-3f, 0f)).degrees);
            Vec2 dir = Angle.FromDegrees(30f).ToDir();
            Near(30f, Angle.FromDir(dir).degrees);
        }

        [Fact]
        public void ClientRandomRepeatsForASeedAndDiffersBetweenSeeds()
        {
            int[] Draw(int seed)
            {
                ClientRandom.SetSeed(seed);
                var values = new int[8];
                for (int i = 0; i < values.Length; i++)
                    values[i] = ClientRandom.Range(0, 1000);
                return values;
            }

            Assert.Equal(Draw(7), Draw(7));
            Assert.NotEqual(Draw(1), Draw(2));
            // Seeds that differ only in their higher bits must still give different sequences.
            Assert.NotEqual(Draw(1 << 16), Draw(2 << 16));

            ClientRandom.SetSeed(3);
            for (int i = 0; i < 200; i++)
                Assert.InRange(ClientRandom.Range(0, 10), 0, 9);
        }

        [Fact]
        public void ServerRandomIsIndependentOfTheClientSequence()
        {
            ServerRandom.SetSeed(11);
            int first = ServerRandom.Range(0, 100000);
            ServerRandom.SetSeed(11);
            // Reseeding and drawing from ClientRandom between the two server draws must not move
            // ServerRandom's next value.
            ClientRandom.SetSeed(99);
            ClientRandom.Range(0, 10);
            Assert.Equal(first, ServerRandom.Range(0, 100000));
        }

        [Fact]
        public void PositionsAroundAPointStayInTheirRing()
        {
            var center = new Vec2(10f, -5f);
            ClientRandom.SetSeed(5);
            ServerRandom.SetSeed(6);
            for (int i = 0; i < 200; i++)
            {
                // Every sample must fall in the ring between the inner and outer radius, for both
                // sources and for the 3D variant.
                Assert.InRange(Vec2.Distance(center, ClientRandom.PosAround(center, 2f, 3f)), 2f - 1e-3f, 3f + 1e-3f);
                Assert.InRange(Vec2.Distance(center, ServerRandom.PosAround(center, 2f, 3f)), 2f - 1e-3f, 3f + 1e-3f);
                Assert.InRange(UnityEngine.Vector3.Distance(UnityEngine.Vector3.one, ClientRandom.PosAround3D(UnityEngine.Vector3.one, 1f, 4f)), 1f - 1e-3f, 4f + 1e-3f);
            }
        }
    }
}
