using Kite;
using Xunit;

namespace Tests
{
    public class AngleAndRandomTests
    {
        static void Near(float expected, float actual, float tolerance = 1e-3f)
        {
            Assert.InRange(actual, expected - tolerance, expected + tolerance);
        }

        [Fact]
        public void AnglesWrapByWholeTurnsAndTurnTheShortWay()
        {
            Near(-170f, Angle.FromDegrees(190f).degrees);
            Near(180f, Angle.FromDegrees(540f).degrees);
            Near(-180f, Angle.FromDegrees(-180f).degrees);

            Near(-175f, Angle.MoveTowards(Angle.FromDegrees(170f), Angle.FromDegrees(-170f), 15f).degrees);
            Near(180f, System.Math.Abs(Angle.Lerp(Angle.FromDegrees(170f), Angle.FromDegrees(-170f), 0.5f).degrees));
            Near(-170f, Angle.Lerp(Angle.FromDegrees(170f), Angle.FromDegrees(-170f), 2f).degrees);

            Near(90f, Angle.FromDir(new Vec2(1f, 0f)).degrees);
            Near(90f, Angle.AngleBetween(new Vec2(0f, 2f), new Vec2(-3f, 0f)).degrees);
            Vec2 dir = Angle.FromDegrees(30f).ToDir();
            Near(30f, Angle.FromDir(dir).degrees);
        }
    }
}
