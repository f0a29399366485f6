/// <summary>
/// Passes a zeppelin group's capture change to ObjectiveUI: the group, the team involved and the
/// state flag, all unchanged.
/// </summary>
internal class OnCaptureZeppelinGroupEvent : ServerEvent
{
	private readonly UnitGroup unitGroup;
	private readonly TeamId team;
	private readonly bool state;

	internal OnCaptureZeppelinGroupEvent(UnitGroup unitGroup, TeamId team, bool state)
	{
		this.unitGroup = unitGroup;
		this.team = team;
		this.state = state;
	}

	internal override void Dispatch()
	{
		MonoBehaviourSingleton<ObjectiveUI>.instance.CaptureZeppelinGroupEvent(unitGroup, team, state);
	}
}
