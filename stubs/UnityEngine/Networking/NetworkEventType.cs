// Stand-in for the Unity engine: NetworkEventType, what ReceiveFromHost found (UnityEngine.Networking).
namespace UnityEngine.Networking
{
	public enum NetworkEventType { DataEvent = 0, ConnectEvent = 1, DisconnectEvent = 2, Nothing = 3, BroadcastEvent = 4 }
}
