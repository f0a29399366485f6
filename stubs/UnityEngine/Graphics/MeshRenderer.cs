// Stand-in for the Unity engine: MeshRenderer; its bounds are the MeshFilter's mesh bounds placed by the transform.
namespace UnityEngine
{
	public class MeshRenderer : Renderer
	{
		public override Bounds bounds
		{
			get
			{
				var mf = GetComponent<MeshFilter>();
				var m = mf != null ? mf.sharedMesh : null;
				if (m == null) return base.bounds;
				var b = m.bounds; var t = transform;
				var r = new Bounds(t.TransformPoint(b.center), Vector3.zero);
				for (int i = 0; i < 8; i++) r.Encapsulate(t.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
				return r;
			}
		}
	}
}
