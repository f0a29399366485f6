/// <summary>
/// On leaving server camera mode, fades the game UI back in and the cutscene UI out.
/// </summary>
internal class OnDisableCameraServerMode : ServerEvent
{
	internal OnDisableCameraServerMode()
	{
	}

	internal override void Dispatch()
	{
		MetaGameSingleton<InGameUI>.instance.FadeInUI();
		MetaGameSingleton<InGameUI>.instance.FadeOutCutsceneUI();
	}
}
