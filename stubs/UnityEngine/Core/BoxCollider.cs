// Stand-in for the Unity engine: BoxCollider, a box (center and size in local space); its world bounds are computed and rays are
// cast against the box as the transform places, turns and scales it.
namespace UnityEngine
{
	public class BoxCollider : Collider
	{
		public Vector3 center { get; set; }
		public Vector3 size { get; set; } = Vector3.one;
		public override Bounds bounds
		{
			get
			{
				var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
				Vector3 e = size * 0.5f;
				for (int i = 0; i < 8; i++)
					b.Encapsulate(transform.TransformPoint(center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
				return b;
			}
		}
		public override Vector3 ClosestPoint(Vector3 position) => transform.TransformPoint(new Bounds(center, size).ClosestPoint(transform.InverseTransformPoint(position)));

		// The slab test in the box's own space: the ray's parameter is the same there, since the map is affine.
		internal override bool Cast(Ray ray, float maxDistance, out RaycastHit hit)
		{
			hit = default;
			Vector3 o = transform.InverseTransformPoint(ray.origin) - center, d = transform.InverseTransformVector(ray.direction), e = size * 0.5f;
			float near = float.NegativeInfinity, far = float.PositiveInfinity;
			int axis = -1;
			for (int i = 0; i < 3; i++)
			{
				if (Mathf.Abs(d[i]) < 1e-9f) { if (Mathf.Abs(o[i]) > e[i]) return false; continue; }
				float t1 = (-e[i] - o[i]) / d[i], t2 = (e[i] - o[i]) / d[i];
				if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
				if (t1 > near) { near = t1; axis = i; }
				far = Mathf.Min(far, t2);
			}
			if (axis < 0 || near > far || near < 0f) return false;
			var n = Vector3.zero;
			n[axis] = d[axis] > 0f ? -1f : 1f;
			return Hit(ray, near, transform.TransformDirection(n), maxDistance, out hit);
		}
	}
}
