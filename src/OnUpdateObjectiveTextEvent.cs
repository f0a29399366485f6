internal class OnUpdateObjectiveTextEvent : ServerObjectiveEvent
{
	private readonly string text;
	private readonly object[] list;

	internal OnUpdateObjectiveTextEvent(string text, object[] list)
	{
		this.text = text;
		this.list = list;
	}

	internal override void Dispatch()
	{
		// Same text and list as OnCreateObjectiveEvent, but no notice is shown.
		MonoBehaviourSingleton<ObjectiveUI>.instance.UpdateObjectiveText(objective, text, list);
	}
}
