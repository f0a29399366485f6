internal class OnStopTutorialEvent : ServerEvent
{
	internal OnStopTutorialEvent()
	{
	}

	internal override void Dispatch()
	{
		// Carries no data; TutorialSystemUI ends the tutorial on its own.
		MonoBehaviourSingleton<TutorialSystemUI>.instance.OnStopTutorialEvent();
	}
}
