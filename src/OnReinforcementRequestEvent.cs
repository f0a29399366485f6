internal class OnReinforcementRequestEvent : ServerEvent
{
	private readonly UnitGroup reinforcementGroup;
	private readonly TeamId team;

	internal OnReinforcementRequestEvent(UnitGroup reinforcementGroup, TeamId team)
	{
		this.reinforcementGroup = reinforcementGroup;
		this.team = team;
	}

	internal override void Dispatch()
	{
		// Group and team are captured at creation and forwarded unchanged to ObjectiveUI.
		MonoBehaviourSingleton<ObjectiveUI>.instance.RequestClientReinforcement(reinforcementGroup, team);
	}
}
