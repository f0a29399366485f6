// Stand-in for the Unity engine: SphereCollider (center and radius in local space; the radius scales by the largest axis scale),
// cast against as that sphere.
namespace UnityEngine
{
	public class SphereCollider : Collider
	{
		public Vector3 center { get; set; }
		public float radius { get; set; } = 0.5f;
		float worldRadius { get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
		public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * 2f * worldRadius);
		public override Vector3 ClosestPoint(Vector3 position)
		{
			Vector3 c = transform.TransformPoint(center), d = position - c;
			return d.magnitude <= worldRadius ? position : c + d.normalized * worldRadius;
		}
		internal override bool Cast(Ray ray, float maxDistance, out RaycastHit hit)
		{
			hit = default;
			Vector3 c = transform.TransformPoint(center);
			float t = SphereEntry(ray, c, worldRadius);
			return t >= 0f && Hit(ray, t, ray.GetPoint(t) - c, maxDistance, out hit);
		}
	}
}
