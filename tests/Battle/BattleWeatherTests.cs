using UnityEngine;
using Xunit;
using Setup = WeatherControl.WeatherSetup;

namespace Tests
{
	public class BattleWeatherTests
	{
		static WeatherControl Weather(GameLogic logic)
		{
			var weather = new GameObject("WeatherControl").AddComponent<WeatherControl>();
			weather.weatherSetups.Add(new Setup { name = "Sun", sightRangeMultiplier = 1f, rainParticleNumber = 10 });
			weather.weatherSetups.Add(new Setup { name = "Rain", sightRangeMultiplier = 0.5f, rainParticleNumber = 15, airSupportDisabled = true });
			weather.weatherSetups.Add(new Setup { name = "Storm", sightRangeMultiplier = 0.2f, rainParticleNumber = 40 });
			// As the level's Start leaves it: a working copy of the first setup.
			weather.currentWeatherSetup = weather.weatherSetups[0].Clone();
			return weather;
		}

		static void At(GameLogic logic, WeatherControl weather, float seconds)
		{
			logic.frameCount = Mathf.RoundToInt(seconds * 20f);
			weather.ServerUpdate();
			weather.OnServerInterpolate();
		}

		[Fact]
		public void WeatherChangeBlendsSightAndRainOverItsDuration()
		{
			var logic = BattleFixture.Level();
			var weather = Weather(logic);
			logic.frameCount = 20;
			weather.ChangeToWeatherSetup(1, 10f);

			// Particle counts truncate: 10 to 15 at 0.5 gives 12, not 13.
			At(logic, weather, 6f);
			Assert.True(weather.state.isInterpolating);
			Assert.Equal(0.5f, weather.state.interpolationFactor, 4);
			Assert.Equal(12, weather.currentWeatherSetup.rainParticleNumber);

			// Duration 10 with 4 s remaining gives progress 0.6.
			At(logic, weather, 7f);
			Assert.Equal(0.6f, weather.state.interpolationFactor, 4);
			Assert.Equal(0.7f, weather.currentWeatherSetup.sightRangeMultiplier, 4);
			// Air support is off for the whole change if either end disables it.
			Assert.True(weather.currentWeatherSetup.airSupportDisabled);

			// A change asked for mid-way waits for the current one, then follows at once.
			weather.ChangeToNextWeatherSetup(4f);
			Assert.Equal(1, weather.state.nextSetupIndex);
			At(logic, weather, 12f);
			Assert.Equal(1, weather.state.currentSetupIndex);
			Assert.True(weather.state.isInterpolating);
			Assert.Equal(2, weather.state.nextSetupIndex);
			At(logic, weather, 17f);
			Assert.False(weather.state.isInterpolating);
			Assert.Equal(2, weather.state.currentSetupIndex);
			Assert.Equal(0.2f, weather.currentWeatherSetup.sightRangeMultiplier, 4);
			Assert.Equal(40, weather.currentWeatherSetup.rainParticleNumber);

			// "Next" from the last setup stays on it.
			weather.ChangeToNextWeatherSetup(1f);
			Assert.Equal(2, weather.state.nextSetupIndex);
			// Stopping drops the change and any queued requests.
			weather.ChangeToWeatherSetup(0, 1f);
			weather.StopInterpolating();
			Assert.False(weather.state.isInterpolating);
			Assert.Equal(-1, weather.state.nextSetupIndex);
			Assert.Empty(weather.state.changeRequestQueue);
		}

		[Fact]
		public void ServerStepRunsOncePerServerTimeAndASetupNeverZeroesSight()
		{
			var logic = BattleFixture.Level();
			var weather = Weather(logic);
			weather.ChangeToWeatherSetup(2, 10f);
			At(logic, weather, 5f);
			float factor = weather.state.interpolationFactor;
			// The same server time again changes nothing, even if the state was touched.
			weather.state.interpolationFactor = 0.9f;
			weather.ServerUpdate();
			Assert.Equal(0.9f, weather.state.interpolationFactor);
			Assert.Equal(0.5f, factor, 4);

			var setup = new Setup { sightRangeMultiplier = 0f };
			setup.OnAfterDeserialize();
			Assert.Equal(1f, setup.sightRangeMultiplier);
		}
	}
}
