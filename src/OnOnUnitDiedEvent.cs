internal class OnOnUnitDiedEvent : ServerEvent
{
	private readonly ServerUnit attacker;
	private readonly ServerUnit diedUnit;

	internal OnOnUnitDiedEvent(ServerUnit attacker, ServerUnit diedUnit)
	{
		this.attacker = attacker;
		this.diedUnit = diedUnit;
	}

	internal override void Dispatch()
	{
		// attacker may be null and is then passed as null; diedUnit must be set.
		MetaGameSingleton<AchievementSystem>.instance.OnUnitDied(attacker == null ? null : attacker.clientUnit, diedUnit.clientUnit);
	}
}
