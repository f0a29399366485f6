/// <summary>
/// Sent by ServerCamera while a cutscene teleports the camera: the screen fades to black at
/// Start, the camera jumps at FullFadeStart, the screen fades back at FullFadeEnd, and the fade
/// is cleared at End.
/// </summary>
internal class OnCutsceneTeleportEvent : ServerEvent
{
	internal enum Type
	{
		Start,
		FullFadeStart,
		FullFadeEnd,
		End,
	}

	private Type type;

	public OnCutsceneTeleportEvent(Type type)
	{
		this.type = type;
	}

	internal override void Dispatch()
	{
		switch (type)
		{
			case Type.Start:
				MetaGameSingleton<InGameUI>.instance.StartCutsceneTeleportFade(false);
				break;
			case Type.FullFadeEnd:
				MetaGameSingleton<InGameUI>.instance.StartCutsceneTeleportFade(true);
				break;
			case Type.End:
				MetaGameSingleton<InGameUI>.instance.ResetCutsceneTeleportFade();
				break;
		}
	}
}
