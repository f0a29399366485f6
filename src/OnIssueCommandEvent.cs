internal class OnIssueCommandEvent : ServerEvent
{
	private readonly CommandQueue.Command command;

	internal OnIssueCommandEvent(CommandQueue.Command command)
	{
		this.command = command;
	}

	internal override void Dispatch()
	{
		// Shows the issued command as a ghost in InGameUI.
		MetaGameSingleton<InGameUI>.instance.AddGhost(command);
	}
}
