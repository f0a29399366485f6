// Stand-in for the Unity engine: NavMesh (UnityEngine.AI); no navigation mesh is baked here.
namespace UnityEngine.AI
{
	public static class NavMesh
	{
	}
}
