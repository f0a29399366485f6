/*
 * Intersects a circle with a line segment by solving for the segment parameter t.
 */
using System;

namespace Kite
{
    internal struct Circle
    {
        internal Vec2 c;
        internal float r;

        internal Circle(Vec2 c, float r)
        {
            this.c = c;
            this.r = r;
        }

        /// <summary>
        /// Substituting P1 + t·d into |p − c|² = r² gives a·t² + b·t + cp = 0, and only roots with
        /// t in [0, 1] lie on the segment. The return value counts those points, filling int1 first
        /// and setting unused outputs to NaN. For example, a unit circle at the origin and the
        /// segment (-2, 0) to (2, 0) give 16t² − 16t + 3 = 0, so t is 0.25 and 0.75, giving the
        /// points (-1, 0) and (1, 0).
        /// </summary>
        internal int IntersectWith(Segment seg, out Vec2 int1, out Vec2 int2)
        {
            Vec2 d = seg.P2 - seg.P1;
            Vec2 f = seg.P1 - c;

            float a = Utils.Sqr(d.x) + Utils.Sqr(d.z);
            float b = 2 * (d.x * f.x + d.z * f.z);
            float cp = Utils.Sqr(f.x) + Utils.Sqr(f.z) - Utils.Sqr(this.r);
            float t1, t2;

            var solutions = Utils.SolveQuadratic(a, b, cp, out t1, out t2);
            if (solutions == 0)
            {
                int1 = new Vec2(Single.NaN, Single.NaN);
                int2 = new Vec2(Single.NaN, Single.NaN);
                return 0;
            }
            if (solutions == 1)
            {
                if (t1 >= 0 && t1 <= 1)
                {
                    int1 = seg.P1 + t1 * d;
                    int2 = new Vec2(Single.NaN, Single.NaN);
                    return 1;
                }
                int1 = new Vec2(Single.NaN, Single.NaN);
                int2 = new Vec2(Single.NaN, Single.NaN);
                return 0;
            }

            if (t1 >= 0 && t1 <= 1)
            {
                int1 = seg.P1 + t1 * d;
                if (t2 >= 0 && t2 <= 1)
                {
                    int2 = seg.P1 + t2 * d;
                    return 2;
                }
                int2 = new Vec2(Single.NaN, Single.NaN);
                return 1;
            }
            if (t2 >= 0 && t2 <= 1)
            {
                int1 = seg.P1 + t2 * d;
                int2 = new Vec2(Single.NaN, Single.NaN);
                return 1;
            }
            int1 = new Vec2(Single.NaN, Single.NaN);
            int2 = new Vec2(Single.NaN, Single.NaN);
            return 0;
        }
    }
}
