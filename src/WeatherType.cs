/// <summary>
/// Weather setup indices for Mission.ChangeToWeather in the desert storm missions: Storm is the
/// approaching or passing storm (setup 1), Rain the storm itself (setup 2), as in Kasserine's
/// BeforeStorm and SandStorm.
/// </summary>
public static class WeatherType
{
	internal const int Storm = 1;
	internal const int Rain = 2;
}
