internal class OnFireAreaCreatedEvent : ServerEvent
{
	private readonly ServerFireArea fireArea;

	internal OnFireAreaCreatedEvent(ServerFireArea fireArea)
	{
		this.fireArea = fireArea;
	}

	internal override void Dispatch()
	{
		// The same ServerFireArea reference later comes back through OnFireAreaExpiredEvent.
		MonoBehaviourSingleton<ClientFireManager>.instance.OnFireAreaCreated(fireArea);
	}
}
