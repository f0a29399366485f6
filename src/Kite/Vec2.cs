using System;
using UnityEngine;

namespace Kite
{
    /// <summary>
    /// A vector on the ground plane: x is east and z is north, the x and z of a Vector3 with y
    /// dropped. Angles follow Angle: degrees from +z toward +x.
    /// </summary>
    [Serializable]
    public struct Vec2 : IEquatable<Vec2>
    {
        public float x;
        public float z;

        public Vec2(float x, float z)
        {
            this.x = x;
            this.z = z;
        }

        public static Vec2 zero { get { return new Vec2(0f, 0f); } }
        public static Vec2 forward { get { return new Vec2(0f, 1f); } }
        public static Vec2 back { get { return new Vec2(0f, -1f); } }
        public static Vec2 right { get { return new Vec2(1f, 0f); } }
        public static Vec2 left { get { return new Vec2(-1f, 0f); } }

        public float sqrMagnitude { get { return x * x + z * z; } }
        public float magnitude { get { return (float)System.Math.Sqrt(x * x + z * z); } }

        /// <summary>A zero vector stays zero.</summary>
        public Vec2 normalized
        {
            get
            {
                float m = magnitude;
                return m > 1e-5f ? new Vec2(x / m, z / m) : zero;
            }
        }

        public void Normalize()
        {
            this = normalized;
        }

        public static float Dot(Vec2 a, Vec2 b)
        {
            return a.x * b.x + a.z * b.z;
        }

        /// <summary>
        /// The spin that b gives about a as the lever, signed like Angle: positive turns from +z
        /// toward +x. Cross(forward, right) is 1.
        /// </summary>
        public static float Cross(Vec2 a, Vec2 b)
        {
            return a.z * b.x - a.x * b.z;
        }

        /// <summary>Velocity of the point r on a body spinning at w radians/s (positive as in Cross).</summary>
        public static Vec2 Cross(float w, Vec2 r)
        {
            return new Vec2(w * r.z, -w * r.x);
        }

        public static float Distance(Vec2 a, Vec2 b)
        {
            return (a - b).magnitude;
        }

        /// <summary>Turns v by degrees from +z toward +x, so Rotate(forward, a) is Angle.FromDegrees(a).ToDir().</summary>
        public static Vec2 Rotate(Vec2 v, float degrees)
        {
            float r = degrees * Mathf.Deg2Rad;
            float s = Mathf.Sin(r), c = Mathf.Cos(r);
            return new Vec2(v.x * c + v.z * s, v.z * c - v.x * s);
        }

        /// <summary>v turned a quarter toward its left, times sign: sign -1 gives its right side.</summary>
        public static Vec2 Perpendicular(Vec2 v, float sign = 1f)
        {
            return new Vec2(-v.z * sign, v.x * sign);
        }

        /// <summary>The heading of dir in degrees, as Angle.FromDir gives it, in [-180, 180].</summary>
        public static float DirToAngle(Vec2 dir)
        {
            return Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
        }

        public static bool Approximately(Vec2 a, Vec2 b)
        {
            return Mathf.Approximately(a.x, b.x) && Mathf.Approximately(a.z, b.z);
        }

        public static Vec2 Lerp(Vec2 a, Vec2 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Vec2(a.x + (b.x - a.x) * t, a.z + (b.z - a.z) * t);
        }

        public static Vec2 operator +(Vec2 a, Vec2 b) { return new Vec2(a.x + b.x, a.z + b.z); }
        public static Vec2 operator -(Vec2 a, Vec2 b) { return new Vec2(a.x - b.x, a.z - b.z); }
        // Mixing with a Vector3 works on the ground plane and drops its y.
        public static Vec2 operator +(Vector3 a, Vec2 b) { return new Vec2(a.x + b.x, a.z + b.z); }
        public static Vec2 operator +(Vec2 a, Vector3 b) { return new Vec2(a.x + b.x, a.z + b.z); }
        public static Vec2 operator -(Vector3 a, Vec2 b) { return new Vec2(a.x - b.x, a.z - b.z); }
        public static Vec2 operator -(Vec2 a, Vector3 b) { return new Vec2(a.x - b.x, a.z - b.z); }
        public static Vec2 operator -(Vec2 a) { return new Vec2(-a.x, -a.z); }
        public static Vec2 operator *(Vec2 a, float d) { return new Vec2(a.x * d, a.z * d); }
        public static Vec2 operator *(float d, Vec2 a) { return new Vec2(a.x * d, a.z * d); }
        public static Vec2 operator /(Vec2 a, float d) { return new Vec2(a.x / d, a.z / d); }
        public static bool operator ==(Vec2 a, Vec2 b) { return a.x == b.x && a.z == b.z; }
        public static bool operator !=(Vec2 a, Vec2 b) { return !(a == b); }

        public static implicit operator Vector3(Vec2 v) { return new Vector3(v.x, 0f, v.z); }
        public static implicit operator Vec2(Vector3 v) { return new Vec2(v.x, v.z); }

        public bool Equals(Vec2 other) { return this == other; }
        public override bool Equals(object obj) { return obj is Vec2 && this == (Vec2)obj; }
        public override int GetHashCode() { return x.GetHashCode() ^ (z.GetHashCode() << 2); }

        public override string ToString()
        {
            return "(" + x.ToString("F1") + ", " + z.ToString("F1") + ")";
        }

        public string ToString(string format)
        {
            return "(" + x.ToString(format) + ", " + z.ToString(format) + ")";
        }
    }
}
