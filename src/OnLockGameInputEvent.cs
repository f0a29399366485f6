internal class OnLockGameInputEvent : ServerEvent
{
	private readonly bool state;

	internal OnLockGameInputEvent(bool state)
	{
		this.state = state;
	}

	internal override void Dispatch()
	{
		// Set straight to state, so one event type both locks and unlocks.
		MonoBehaviourSingleton<TutorialSystemUI>.instance.isGameInputLocked = state;
	}
}
