using Kite;
using Xunit;

namespace Tests
{
	public class PathDriverManeuverTests
	{
		// Derives from PathDriver only to reach its protected maneuver types.
		class Probe : PathDriver
		{
			internal static Vec2 DriveByStep(float param, float step, out float newParam)
			{
				var loop = new DriveBy(Vec2.zero, Vec2.forward, 10f, 5f);
				Vec2 point, dir;
				loop.Step(step, ref param, out point, out dir);
				newParam = param;
				return point;
			}

			internal static float EndlessDriveByRemaining(float param, float step)
			{
				var loop = new InfiniteDriveBy(Vec2.zero, Vec2.forward, 10f, 5f);
				Vec2 point, dir;
				loop.Step(step, ref param, out point, out dir);
				return loop.length * (1.0f - param);
			}
		}

		// DriveBy.Step: "the step is applied from the segment parameter that precedes l, so the point lands at l".
		[Fact]
		public void DriveByStepLandsWhereItsParameterSays()
		{
			float param;
			Vec2 p = Probe.DriveByStep(0f, 1f, out param);
			Assert.Equal(0f, p.x, 3);
			Assert.Equal(1f, p.z, 3);
			// Two steps of 1 m reach the same point as one of 2 m.
			Vec2 twice = Probe.DriveByStep(param, 1f, out param);
			float once;
			Vec2 single = Probe.DriveByStep(0f, 2f, out once);
			Assert.Equal(single.z, twice.z, 3);
			Assert.Equal(once, param, 4);
		}

		// An endless drive-by stepped past its first lap keeps a parameter inside the lap, so the
		// driver still sees endless road ahead.
		[Fact]
		public void EndlessDriveBySteppedPastALapStillHasRoadAhead()
		{
			Assert.Equal(float.PositiveInfinity, Probe.EndlessDriveByRemaining(0.9f, 100f));
		}
	}
}
