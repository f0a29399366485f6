/// <summary>
/// An event about one unit; ServerUnit.AddEvent sets the unit before queueing it.
/// </summary>
public abstract class ServerUnitEvent : ServerEvent
{
	internal ServerUnit unit;
}
