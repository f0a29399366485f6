internal class OnRemoveUnitFromGroupCommandsEvent : ServerEvent
{
	private readonly ServerUnit unitToRemove;

	internal OnRemoveUnitFromGroupCommandsEvent(ServerUnit unitToRemove)
	{
		this.unitToRemove = unitToRemove;
	}

	internal override void Dispatch()
	{
		// unitToRemove must be set; its client unit is what InGameUI receives.
		MetaGameSingleton<InGameUI>.instance.RemoveUnitFromGroupCommands(unitToRemove.clientUnit);
	}
}
