// Stand-in for the Unity engine: MeshFilter; holds the mesh of its object (reading mesh gives it its own copy).
namespace UnityEngine
{
	public sealed class MeshFilter : Component
	{
		Mesh meshField;
		bool owned;
		public Mesh sharedMesh { get => meshField; set { meshField = value; owned = false; } }
		public Mesh mesh
		{
			get
			{
				if (meshField == null) { meshField = new Mesh(); owned = true; }
				else if (!owned) { meshField = Object.Instantiate(meshField); owned = true; }
				return meshField;
			}
			set { meshField = value; owned = true; }
		}
	}
}
