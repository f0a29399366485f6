internal class OnSetObjectiveFailedEvent : ServerObjectiveEvent
{
	internal OnSetObjectiveFailedEvent()
	{
	}

	internal override void Dispatch()
	{
		// Marks the objective failed first, then shows the ObjectiveFailed notice.
		MonoBehaviourSingleton<ObjectiveUI>.instance.SetObjectiveFailed(objective);
		MonoBehaviourSingleton<EventSystemUI>.instance.Show(EventSystemUI.ObjectiveEventType.ObjectiveFailed);
	}
}
