// Stand-in for the Unity engine: NodeID, a peer's slot in a relay match (UnityEngine.Networking.Types).
namespace UnityEngine.Networking.Types
{
	public enum NodeID : ushort { Invalid = 0 }
}
