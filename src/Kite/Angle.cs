/*
 * Stores an angle in degrees, kept between -180 and 180, with arithmetic, trig and direction
 * conversions. Every Angle the methods build goes through the degrees setter, so sums, differences
 * and scaled values wrap back into range, and differences come out as the shorter signed turn.
 * Directions use x = sin and z = cos, so 0 degrees points along +z and 90 along +x.
 */
using UnityEngine;
using System;

namespace Kite
{
    [Serializable]
    public struct Angle
    {
        [SerializeField]
        private float angle;

        public float degrees
        {
            get { return angle; }
            // The comparisons are strict, so 180 and -180 both stay as given. For example, 190
            // becomes -170, 540 becomes 180, and -200 becomes 160.
            set
            {
                angle = value;
                while (angle > 180f)
                    angle -= 360f;
                while (angle < -180f)
                    angle += 360f;
            }
        }

        public float radian
        {
            get { return angle * Mathf.Deg2Rad; }
            set { degrees = value * Mathf.Rad2Deg; }
        }

        public static Angle Zero { get { return FromDegrees(0.0f); } }

        public static Angle FromDegrees(float value)
        {
            return new Angle { degrees = value };
        }

        public static Angle FromRadian(float value)
        {
            return new Angle { radian = value };
        }

        public static Angle operator +(Angle a, Angle b)
        {
            return new Angle { degrees = a.degrees + b.degrees };
        }

        public static Angle operator -(Angle a, Angle b)
        {
            return new Angle { degrees = a.degrees - b.degrees };
        }

        public static Angle operator *(Angle a, float b)
        {
            return new Angle { degrees = a.degrees * b };
        }

        public static Angle operator *(float a, Angle b)
        {
            return new Angle { degrees = a * b.degrees };
        }

        public static float Sin(Angle value)
        {
            return Mathf.Sin(value.radian);
        }

        public static float Cos(Angle value)
        {
            return Mathf.Cos(value.radian);
        }

        public static Angle Abs(Angle value)
        {
            return new Angle { degrees = Mathf.Abs(value.degrees) };
        }

        public static Angle FromDir(Vec2 vec)
        {
            return new Angle { radian = Mathf.Atan2(vec.x, vec.z) };
        }

        public Vec2 ToDir()
        {
            return new Vec2(Mathf.Sin(radian), Mathf.Cos(radian));
        }

        /// <summary>
        /// Moves the shorter way. For current 170 and target -170 the difference is 20, so it moves
        /// toward 190 by at most maxDelta degrees, and a result of 190 wraps to -170.
        /// </summary>
        public static Angle MoveTowards(Angle current, Angle target, float maxDelta)
        {
            return new Angle { degrees = Mathf.MoveTowards(current.degrees, current.degrees + (target - current).degrees, maxDelta) };
        }

        /// <summary>
        /// t is clamped to 0..1 and interpolation takes the shorter way, so Lerp of 170 and -170 at
        /// 0.5 gives 180.
        /// </summary>
        public static Angle Lerp(Angle a, Angle b, float t)
        {
            return new Angle { degrees = a.degrees + (b - a).degrees * Mathf.Clamp01(t) };
        }

        public static float AddAngles(float angle1, float angle2)
        {
            return (FromDegrees(angle1) + FromDegrees(angle2)).degrees;
        }

        /// <summary>
        /// The cross and dot terms give the sine and cosine of the difference between the two
        /// direction angles, so the result is angle(vector1) minus angle(vector2). For example, (0,
        /// 1) against (1, 0) gives 0 minus 90, which is -90.
        /// </summary>
        public static Angle AngleBetween(Vec2 vector1, Vec2 vector2)
        {
            var sin = vector1.x * vector2.z - vector2.x * vector1.z;
            var cos = vector1.x * vector2.x + vector1.z * vector2.z;
            return FromRadian(Mathf.Atan2(sin, cos));
        }
    }
}
