/// <summary>
/// On entering server camera mode, fades the game UI out and the cutscene UI in.
/// </summary>
internal class OnEnableCameraServerMode : ServerEvent
{
	internal OnEnableCameraServerMode()
	{
	}

	internal override void Dispatch()
	{
		MetaGameSingleton<InGameUI>.instance.FadeOutUI();
		MetaGameSingleton<InGameUI>.instance.FadeInCutsceneUI();
	}
}
