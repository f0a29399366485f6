internal class OnStartTutorialPopupEvent : ServerEvent
{
	private readonly string text;
	private readonly string fileName;

	internal OnStartTutorialPopupEvent(string text, string fileName)
	{
		this.text = text;
		this.fileName = fileName;
	}

	internal override void Dispatch()
	{
		// Text and file name go to TutorialSystemUI unchanged at dispatch.
		MonoBehaviourSingleton<TutorialSystemUI>.instance.OnStartTutorialPopupEvent(text, fileName);
	}
}
