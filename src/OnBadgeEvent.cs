/// <summary>
/// Shows a badge of a type through EventSystemUI, with the unit's client counterpart or null
/// without a unit.
/// </summary>
internal class OnBadgeEvent : ServerEvent
{
	private readonly BadgeType type;
	private readonly ServerUnit badgeUnit;

	internal OnBadgeEvent(BadgeType type, ServerUnit badgeUnit)
	{
		this.type = type;
		this.badgeUnit = badgeUnit;
	}

	internal override void Dispatch()
	{
		MonoBehaviourSingleton<EventSystemUI>.instance.Show(type, badgeUnit == null ? null : badgeUnit.clientUnit);
	}
}
