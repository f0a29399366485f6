// Stand-in for the Unity engine: MeshCollider; keeps its mesh (the mesh's data stays readable by the game).
namespace UnityEngine
{
	public class MeshCollider : Collider
	{
		public Mesh sharedMesh { get; set; }
		public bool convex { get; set; }
		public override Bounds bounds
		{
			get
			{
				if (sharedMesh == null) return base.bounds;
				Bounds m = sharedMesh.bounds;
				var b = new Bounds(transform.TransformPoint(m.center), Vector3.zero);
				Vector3 e = m.extents;
				for (int i = 0; i < 8; i++)
					b.Encapsulate(transform.TransformPoint(m.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
				return b;
			}
		}
	}
}
