internal class OnSetObjectiveSuccessEvent : ServerObjectiveEvent
{
	internal OnSetObjectiveSuccessEvent()
	{
	}

	internal override void Dispatch()
	{
		// Marks the objective succeeded first, then shows the ObjectiveCompleted notice.
		MonoBehaviourSingleton<ObjectiveUI>.instance.SetObjectiveSuccess(objective);
		MonoBehaviourSingleton<EventSystemUI>.instance.Show(EventSystemUI.ObjectiveEventType.ObjectiveCompleted);
	}
}
