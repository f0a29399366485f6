internal class OnSetVehicleLightsEvent : ServerEvent
{
	private readonly bool on;
	private readonly float duration;

	internal OnSetVehicleLightsEvent(bool on, float duration)
	{
		this.on = on;
		this.duration = duration;
	}

	internal override void Dispatch()
	{
		foreach (var u in MonoBehaviourSingleton<GameLogic>.instance.clientUnitByIndex.Values)
		{
			// Every client unit is visited; those whose feedback isn't a VehicleFeedback are
			// skipped.
			var vf = u.feedback as VehicleFeedback;
			if (vf != null)
				vf.SetLightsIn(on, duration);
		}
	}
}
