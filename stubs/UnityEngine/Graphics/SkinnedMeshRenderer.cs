// Stand-in for the Unity engine: SkinnedMeshRenderer; keeps its mesh and bones.
namespace UnityEngine
{
	public class SkinnedMeshRenderer : Renderer
	{
		public Mesh sharedMesh { get; set; }
		public Transform[] bones { get; set; } = new Transform[0];
	}
}
