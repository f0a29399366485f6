internal class OnFlashUIButtonEvent : ServerEvent
{
	private readonly InGameUI.CommandButtonType type;
	private readonly bool state;

	internal OnFlashUIButtonEvent(InGameUI.CommandButtonType type, bool state)
	{
		this.type = type;
		this.state = state;
	}

	internal override void Dispatch()
	{
		// state is forwarded unchanged, so one event type both starts and stops flashing.
		MetaGameSingleton<InGameUI>.instance.FlashUIButtonEvent(type, state);
	}
}
