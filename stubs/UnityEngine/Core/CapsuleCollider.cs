// Stand-in for the Unity engine: CapsuleCollider, a capsule along the local X, Y or Z axis (direction 0, 1, 2): its height scales
// with that axis, its radius with the largest of the other two; cast against as that capsule.
namespace UnityEngine
{
	public class CapsuleCollider : Collider
	{
		public Vector3 center { get; set; }
		public float radius { get; set; } = 0.5f;
		public float height { get; set; } = 2f;
		public int direction { get; set; } = 1;

		// The world segment between the caps' centres, and the world radius.
		void Segment(out Vector3 a, out Vector3 b, out float r)
		{
			Vector3 s = transform.lossyScale, axis = Vector3.zero;
			axis[direction] = 1f;
			float along = Mathf.Abs(s[direction]), across = 0f;
			for (int i = 0; i < 3; i++) if (i != direction) across = Mathf.Max(across, Mathf.Abs(s[i]));
			r = radius * across;
			float half = Mathf.Max(height * along * 0.5f - r, 0f);
			Vector3 c = transform.TransformPoint(center), w = transform.TransformDirection(axis);
			a = c - w * half; b = c + w * half;
		}
		static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
		{
			Vector3 ab = b - a;
			float l = ab.sqrMagnitude;
			return l > 0f ? a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l) : a;
		}
		public override Bounds bounds
		{
			get { Segment(out var a, out var b, out float r); var box = new Bounds(a, Vector3.one * 2f * r); box.Encapsulate(new Bounds(b, Vector3.one * 2f * r)); return box; }
		}
		public override Vector3 ClosestPoint(Vector3 position)
		{
			Segment(out var a, out var b, out float r);
			Vector3 c = OnSegment(a, b, position), d = position - c;
			return d.magnitude <= r ? position : c + d.normalized * r;
		}
		internal override bool Cast(Ray ray, float maxDistance, out RaycastHit hit)
		{
			hit = default;
			Segment(out var a, out var b, out float r);
			if ((OnSegment(a, b, ray.origin) - ray.origin).sqrMagnitude <= r * r) return false;
			// The side: the ray against the infinite cylinder, kept where it lands between the caps; then each cap's sphere.
			float best = -1f;
			Vector3 ab = b - a, ao = ray.origin - a;
			float abab = ab.sqrMagnitude;
			if (abab > 0f)
			{
				float abrd = Vector3.Dot(ab, ray.direction), abao = Vector3.Dot(ab, ao);
				float qa = abab - abrd * abrd, qb = abab * Vector3.Dot(ao, ray.direction) - abao * abrd, qc = abab * ao.sqrMagnitude - abao * abao - r * r * abab;
				float disc = qb * qb - qa * qc;
				if (qa > 0f && disc >= 0f)
				{
					float t = (-qb - Mathf.Sqrt(disc)) / qa, y = abao + t * abrd;
					if (t >= 0f && y > 0f && y < abab) best = t;
				}
			}
			foreach (var cap in new[] { a, b })
			{
				float t = SphereEntry(ray, cap, r);
				if (t >= 0f && (best < 0f || t < best)) best = t;
			}
			if (best < 0f) return false;
			Vector3 p = ray.GetPoint(best);
			return Hit(ray, best, p - OnSegment(a, b, p), maxDistance, out hit);
		}
	}
}
