/// <summary>
/// Removes the event's objective from ObjectiveUI when dispatched.
/// </summary>
internal class OnDeleteObjectiveEvent : ServerObjectiveEvent
{
	internal OnDeleteObjectiveEvent()
	{
	}

	internal override void Dispatch()
	{
		MonoBehaviourSingleton<ObjectiveUI>.instance.DeleteObjective(objective);
	}
}
