internal class OnWeatherInterpolateEvent : ServerEvent
{
	internal OnWeatherInterpolateEvent()
	{
	}

	internal override void Dispatch()
	{
		// Uses the edit-mode singleton's Instance property, unlike most events here.
		MonoBehaviourSingletonEditMode<WeatherControl>.Instance.OnServerInterpolate();
	}
}
