internal class OnHideObjectiveEvent : ServerObjectiveEvent
{
	internal OnHideObjectiveEvent()
	{
	}

	internal override void Dispatch()
	{
		// Hides the objective without deleting it, unlike OnDeleteObjectiveEvent.
		MonoBehaviourSingleton<ObjectiveUI>.instance.HideObjective(objective);
	}
}
