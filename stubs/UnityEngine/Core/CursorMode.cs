// Stand-in for the Unity engine: CursorMode.
namespace UnityEngine
{
	public enum CursorMode { Auto = 0, ForceSoftware = 1 }
}
