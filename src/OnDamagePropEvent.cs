/// <summary>
/// Replays prop damage on the client: the prop gets the damage source point and the destruction
/// level the event carries.
/// </summary>
internal class OnDamagePropEvent : ServerEvent
{
	private readonly PropObject prop;
	private readonly Kite.Vec2 source;
	private readonly int destructionLevel;

	internal OnDamagePropEvent(PropObject prop, Kite.Vec2 source, int destructionLevel)
	{
		this.prop = prop;
		this.source = source;
		this.destructionLevel = destructionLevel;
	}

	internal override void Dispatch()
	{
		prop.OnClientDamage(source, destructionLevel);
	}
}
