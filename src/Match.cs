/// <summary>
/// A multiplayer match created or joined through a matchmaking manager, with the connection to its
/// peers.
/// </summary>
public abstract class Match
{
	public IConnectionManager connectionManager;

	public abstract void Hide();

	public abstract void Destroy();

	public abstract void Leave();
}
