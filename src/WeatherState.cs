/// <summary>
/// SU03's weather setup; Clear is the state a mission starts in.
/// </summary>
public enum WeatherState
{
	Clear,
	Snowy,
	SunnyClear,
}
