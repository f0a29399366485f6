/// <summary>
/// A peer's slot in a multiplayer session (0 is the host). Sent as one byte, so Invalid is 255.
/// </summary>
public enum PeerId
{
	Server,
	Peer1,
	Peer2,
	Peer3,
	Peer4,
	Peer5,
	Peer6,
	Peer7,
	Invalid = 255,
}
