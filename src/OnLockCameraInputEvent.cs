internal class OnLockCameraInputEvent : ServerEvent
{
	private readonly bool state;

	internal OnLockCameraInputEvent(bool state)
	{
		this.state = state;
	}

	internal override void Dispatch()
	{
		// Set straight to state, so one event type both locks and unlocks.
		MonoBehaviourSingleton<TutorialSystemUI>.instance.isCameraLocked = state;
	}
}
