internal class OnOnUnitCreatedEvent : ServerEvent
{
	private readonly ServerUnit createdUnit;

	internal OnOnUnitCreatedEvent(ServerUnit createdUnit)
	{
		this.createdUnit = createdUnit;
	}

	internal override void Dispatch()
	{
		// Skipped when the created unit has no client unit; FadeIn gets true.
		if (createdUnit.clientUnit)
			createdUnit.clientUnit.feedback.FadeIn(true);
	}
}
