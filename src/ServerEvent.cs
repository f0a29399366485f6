/// <summary>
/// Something the simulation tells the client side. GameLogic.AddEvent queues it on the server
/// state being written, and Dispatch runs when the client reaches that state (at once outside a
/// tick).
/// </summary>
public abstract class ServerEvent
{
	internal virtual void Dispatch()
	{
	}
}
