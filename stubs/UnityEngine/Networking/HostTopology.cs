// Stand-in for the Unity engine: HostTopology, a connection config and the most connections a host takes (UnityEngine.Networking).
namespace UnityEngine.Networking
{
	public class HostTopology
	{
		public HostTopology(ConnectionConfig defaultConfig, int maxDefaultConnections) { DefaultConfig = defaultConfig; MaxDefaultConnections = maxDefaultConnections; }
		public ConnectionConfig DefaultConfig { get; }
		public int MaxDefaultConnections { get; }
	}
}
