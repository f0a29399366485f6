internal class OnCreateUnitEvent : ServerUnitEvent
{
	internal OnCreateUnitEvent()
	{
	}

	internal override void Dispatch()
	{
		// CreateUnit activates the unit before raising this; later changes arrive as OnSetActiveEvent.
		MonoBehaviourSingleton<GameLogic>.instance.OnUnitCreate(unit, true);
	}
}
