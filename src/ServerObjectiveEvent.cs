/// <summary>
/// An event about one mission objective; Objective.AddEvent sets the objective before queueing it.
/// </summary>
public abstract class ServerObjectiveEvent : ServerEvent
{
	internal Objective objective;
}
