internal class OnFireAreaExpiredEvent : ServerEvent
{
	private readonly ServerFireArea fireArea;

	internal OnFireAreaExpiredEvent(ServerFireArea fireArea)
	{
		this.fireArea = fireArea;
	}

	internal override void Dispatch()
	{
		// Expects the fire area reference first handed over by OnFireAreaCreatedEvent.
		MonoBehaviourSingleton<ClientFireManager>.instance.OnFireAreaExpired(fireArea);
	}
}
