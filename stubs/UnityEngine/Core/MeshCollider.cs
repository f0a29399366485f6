// Stand-in for the Unity engine: MeshCollider; keeps its mesh (the mesh's data stays readable by the game) and is cast against
// as its triangles placed by the transform, hit on their front faces only (as Unity's mesh colliders are).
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
		internal override bool Cast(Ray ray, float maxDistance, out RaycastHit hit)
		{
			hit = default;
			if (sharedMesh == null || !bounds.IntersectRay(ray)) return false;
			var v = sharedMesh.vertices;
			for (int i = 0; i < v.Length; i++) v[i] = transform.TransformPoint(v[i]);
			float best = float.PositiveInfinity;
			Vector3 normal = Vector3.zero;
			for (int s = 0; s < sharedMesh.subMeshCount; s++)
			{
				var tri = sharedMesh.GetTriangles(s);
				for (int i = 0; i + 2 < tri.Length; i += 3)
				{
					// Möller–Trumbore; the front face is the one its winding's cross product points out of.
					Vector3 p0 = v[tri[i]], e1 = v[tri[i + 1]] - p0, e2 = v[tri[i + 2]] - p0, n = Vector3.Cross(e1, e2);
					if (Vector3.Dot(n, ray.direction) >= 0f) continue;
					Vector3 pv = Vector3.Cross(ray.direction, e2);
					float det = Vector3.Dot(e1, pv);
					if (Mathf.Abs(det) < 1e-12f) continue;
					Vector3 tv = ray.origin - p0, qv = Vector3.Cross(tv, e1);
					float u = Vector3.Dot(tv, pv) / det, w = Vector3.Dot(ray.direction, qv) / det, t = Vector3.Dot(e2, qv) / det;
					if (u < 0f || w < 0f || u + w > 1f || t < 0f || t >= best) continue;
					best = t; normal = n;
				}
			}
			return best < float.PositiveInfinity && Hit(ray, best, normal, maxDistance, out hit);
		}
	}
}
