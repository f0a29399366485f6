/// <summary>
/// Tells the in-game UI, on dispatch, that a player gained air support of an aircraft type.
/// </summary>
internal class OnAddAirSupportEvent : ServerEvent
{
	private readonly AircraftType type;
	private readonly PlayerId player;

	internal OnAddAirSupportEvent(AircraftType type, PlayerId player)
	{
		this.type = type;
		this.player = player;
	}

	internal override void Dispatch()
	{
		MetaGameSingleton<InGameUI>.instance.OnAddAirSupportEvent(type, player);
	}
}
