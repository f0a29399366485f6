/*
 * Produces pseudo-random numbers from two 32-bit states shared by all callers, so results depend
 * on call order and SetSeed replays the same sequence. Each step multiplies a state's low 16 bits
 * by a constant and adds its high 16 bits, and the output combines both states.
 */
using UnityEngine;

namespace Kite
{
    internal static class ClientRandom
    {
        private static uint z = 1;
        private static uint w = 1;

        private static uint GetUint()
        {
            z = 36969 * (z & 65535) + (z >> 16);
            w = 18000 * (w & 65535) + (w >> 16);
            return (z << 16) + w;
        }

        internal static void SetSeed(int seed)
        {
            // Adding 1 keeps both states nonzero even for seed 0, because a zero state stays zero
            // on every step.
            z = ((uint)seed >> 16) + 1;
            w = (uint)((seed & 65535) + 1);
        }

        internal static int Range(int min, int max)
        {
            int dest = max - min;
            // Scales the 32-bit draw into [min, max]. With 0..10, a draw of 2147483648 gives 5,
            // and max comes out only for a draw of 4294967295.
            return (int) (GetUint() * (long) dest / 4294967295L) + min;
        }

        internal static float Range(float min, float max)
        {
            float dest = max - min;
            return (float)((double)GetUint() * dest / 4294967295.0) + min;
        }

        internal static Vec2 PosAround(Vec2 center, float minRad, float maxRad)
        {
            Angle ang = Angle.FromDegrees(Range(-180f, 180f));
            // Drawing between the squared radii and taking the square root spreads points evenly
            // over the ring's area.
            float dist = Mathf.Sqrt(Range(Utils.Sqr(minRad), Utils.Sqr(maxRad)));
            return center + ang.ToDir() * dist;
        }

        internal static Vector3 PosAround3D(Vector3 center, float minRad, float maxRad)
        {
            float ang = Range(-Mathf.PI, Mathf.PI);
            // A uniform height combined with a horizontal circle scaled by sqrt(1 − elev²) gives a
            // unit direction spread evenly over the sphere. Distance, unlike in PosAround, is
            // drawn linearly.
            float elev = Range(-1f, 1f);
            float multElev = Mathf.Sqrt(1f - elev*elev);
            Vector3 dir = new Vector3(Mathf.Cos(ang)*multElev, elev, Mathf.Sin(ang)*multElev);
            float dist = Range(minRad, maxRad);
            return center + dist * dir;
        }
    }
}
