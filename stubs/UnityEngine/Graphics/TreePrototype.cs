// Stand-in for the Unity engine: TreePrototype, a tree model a terrain places.
namespace UnityEngine
{
	public sealed class TreePrototype
	{
		public GameObject prefab { get; set; }
	}
}
