/// <summary>
/// Tells the in-game UI that a player gained external support, passing the support type as an
/// integer.
/// </summary>
internal class OnAddExternalSupportEvent : ServerEvent
{
	private readonly ExternalSupportType type;
	private readonly PlayerId player;

	internal OnAddExternalSupportEvent(ExternalSupportType type, PlayerId player)
	{
		this.type = type;
		this.player = player;
	}

	internal override void Dispatch()
	{
		MetaGameSingleton<InGameUI>.instance.OnAddExternalSupportEvent((int)type, player);
	}
}
