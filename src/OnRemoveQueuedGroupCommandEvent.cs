internal class OnRemoveQueuedGroupCommandEvent : ServerEvent
{
	private readonly ServerUnit memberUnit;

	internal OnRemoveQueuedGroupCommandEvent(ServerUnit memberUnit)
	{
		this.memberUnit = memberUnit;
	}

	internal override void Dispatch()
	{
		// memberUnit must be set; its client unit is what InGameUI receives.
		MetaGameSingleton<InGameUI>.instance.RemoveQueuedGroupCommand(memberUnit.clientUnit);
	}
}
