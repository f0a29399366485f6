// Stand-in for the Unity engine: IndexFormat of a mesh (UnityEngine.Rendering).
namespace UnityEngine.Rendering
{
	public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}
