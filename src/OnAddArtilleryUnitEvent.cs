/// <summary>
/// Hands GameInput a player's new artillery unit, reading the unit's client counterpart when
/// dispatched rather than when the event is built.
/// </summary>
internal class OnAddArtilleryUnitEvent : ServerEvent
{
	private readonly PlayerId player;
	private readonly ServerUnit artilleryUnit;

	internal OnAddArtilleryUnitEvent(PlayerId player, ServerUnit artilleryUnit)
	{
		this.player = player;
		this.artilleryUnit = artilleryUnit;
	}

	internal override void Dispatch()
	{
		MonoBehaviourSingleton<GameInput>.instance.OnAddArtilleryUnitEvent(player, artilleryUnit.clientUnit);
	}
}
