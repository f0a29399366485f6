// Stand-in for the Unity engine: TerrainCollider, the height field of its terrain data placed at its transform's position;
// rays hit it from above.
namespace UnityEngine
{
	public class TerrainCollider : Collider
	{
		public TerrainData terrainData { get; set; }
		public override Bounds bounds
		{
			get { var b = new Bounds(); if (terrainData != null) b.SetMinMax(transform.position, transform.position + terrainData.size); return b; }
		}
		public override Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

		float Above(Vector3 p)
		{
			Vector3 s = terrainData.size, l = p - transform.position;
			return l.y - terrainData.GetInterpolatedHeight(l.x / s.x, l.z / s.z);
		}
		// Walks the ray over the field in steps of half a height cell and narrows the first step that goes below it.
		internal override bool Cast(Ray ray, float maxDistance, out RaycastHit hit)
		{
			hit = default;
			if (terrainData == null) return false;
			Bounds b = bounds;
			b.Expand(0.01f);
			if (!b.IntersectRay(ray, out float start) || Above(ray.GetPoint(start)) < 0f) return false;
			// Where the ray leaves the field's box.
			float exit = float.PositiveInfinity;
			for (int i = 0; i < 3; i++)
				if (ray.direction[i] != 0f) exit = Mathf.Min(exit, ((ray.direction[i] > 0f ? b.max[i] : b.min[i]) - ray.origin[i]) / ray.direction[i]);
			float end = Mathf.Min(maxDistance, exit), step = Mathf.Max(0.05f, 0.5f * Mathf.Min(terrainData.heightmapScale.x, terrainData.heightmapScale.z));
			for (float t0 = start; t0 < end; t0 += step)
			{
				float t1 = Mathf.Min(t0 + step, end);
				if (Above(ray.GetPoint(t1)) > 0f) continue;
				float lo = t0, hi = t1;
				for (int i = 0; i < 24; i++) { float m = (lo + hi) * 0.5f; if (Above(ray.GetPoint(m)) > 0f) lo = m; else hi = m; }
				Vector3 p = ray.GetPoint(hi), h = terrainData.heightmapScale;
				float dx = Above(p + new Vector3(h.x, 0f, 0f)) - Above(p - new Vector3(h.x, 0f, 0f)), dz = Above(p + new Vector3(0f, 0f, h.z)) - Above(p - new Vector3(0f, 0f, h.z));
				return Hit(ray, hi, new Vector3(dx, 2f * h.x, dz), maxDistance, out hit);
			}
			return false;
		}
	}
}
