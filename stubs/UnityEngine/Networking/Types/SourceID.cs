// Stand-in for the Unity engine: SourceID, this program's id towards a relay (UnityEngine.Networking.Types).
namespace UnityEngine.Networking.Types
{
	public enum SourceID : ulong { Invalid = ulong.MaxValue }
}
