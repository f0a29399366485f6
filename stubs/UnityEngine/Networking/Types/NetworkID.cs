// Stand-in for the Unity engine: NetworkID, a relay match id (UnityEngine.Networking.Types).
namespace UnityEngine.Networking.Types
{
	public enum NetworkID : ulong { Invalid = ulong.MaxValue }
}
