using Xunit;

namespace Tests
{
	public class BattleDriverTests
	{
		static void Near(float expected, float actual)
		{
			Assert.InRange(actual, expected - 1e-3f, expected + 1e-3f);
		}

		[Fact]
		public void AccelerationRangeAndTargetAccelerationAreInverse()
		{
			// (v2^2 - v1^2) / (2a), taken as an absolute value.
			Near(25f, DriverBase.GetAccelerationRange(0f, 10f, 2f));
			Near(75f, DriverBase.GetAccelerationRange(10f, 20f, 2f));
			Near(1.5f, DriverBase.GetAccelerationRange(6f, 0f, 12f));
			// Stopping from 6 m/s over 1.5 m needs 12 m/s^2.
			Near(12f, System.Math.Abs(DriverBase.GetTargetAcceleration(6f, 0f, 1.5f)));
		}
	}
}
