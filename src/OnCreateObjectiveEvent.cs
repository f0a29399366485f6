/// <summary>
/// Registers the event's objective with ObjectiveUI using its text and argument list, then shows
/// the objective-added notice through EventSystemUI.
/// </summary>
internal class OnCreateObjectiveEvent : ServerObjectiveEvent
{
	private readonly string text;
	private readonly object[] list;

	internal OnCreateObjectiveEvent(string text, object[] list)
	{
		this.text = text;
		this.list = list;
	}

	internal override void Dispatch()
	{
		MonoBehaviourSingleton<ObjectiveUI>.instance.OnCreateObjectiveEvent(objective, text, list);
		MonoBehaviourSingleton<EventSystemUI>.instance.Show(EventSystemUI.ObjectiveEventType.ObjectiveAdded);
	}
}
