using UnityEngine;
using KiteExternal;

namespace Kite
{
    /// <summary>
    /// The simulation's random numbers: two 16-bit multiply-with-carry generators, as ClientRandom,
    /// in their own state. Integer math only, so every peer given the same seed and the same calls
    /// gets the same sequence, and the state goes into the sync checksum.
    /// </summary>
    public static class ServerRandom
    {
        private static uint z = 1;
        private static uint w = 1;

        private static uint GetUint()
        {
            z = 36969 * (z & 65535) + (z >> 16);
            w = 18000 * (w & 65535) + (w >> 16);
            return (z << 16) + w;
        }

        /// <summary>The high 16 bits seed z and the low 16 bits seed w, each plus 1 to stay nonzero.</summary>
        public static void SetSeed(int seed)
        {
            z = ((uint)seed >> 16) + 1;
            w = (uint)(seed & 65535) + 1;
        }

        /// <summary>min to max - 1, except that max comes when GetUint hits uint.MaxValue.</summary>
        public static int Range(int min, int max)
        {
            return (int)(GetUint() * (long)(max - min) / 4294967295L) + min;
        }

        public static float Range(float min, float max)
        {
            return (float)((double)GetUint() * (max - min) / 4294967295.0) + min;
        }

        /// <summary>A point in the ring between minRad and maxRad around center, even over its area.</summary>
        public static Vec2 PosAround(Vec2 center, float minRad, float maxRad)
        {
            Angle ang = Angle.FromDegrees(Range(-180f, 180f));
            float dist = Mathf.Sqrt(Range(Utils.Sqr(minRad), Utils.Sqr(maxRad)));
            return center + ang.ToDir() * dist;
        }

        public static Vector3 PosAround3D(Vector3 center, float minRad, float maxRad)
        {
            float ang = Range(-Mathf.PI, Mathf.PI);
            float elev = Range(-1f, 1f);
            float multElev = Mathf.Sqrt(1f - elev * elev);
            Vector3 dir = new Vector3(Mathf.Cos(ang) * multElev, elev, Mathf.Sin(ang) * multElev);
            return center + Range(minRad, maxRad) * dir;
        }

        public static void AddToChecksum(CrcCalculator crc)
        {
            crc.Write(z);
            crc.Write(w);
        }
    }
}
