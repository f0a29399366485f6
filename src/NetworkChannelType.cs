/// <summary>
/// Names the two kinds of network channel a message can use.
/// </summary>
public enum NetworkChannelType
{
	ReliableSequenced,
	Unreliable,
}
