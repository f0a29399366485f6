// Stand-in for the Unity engine: Collider, the base of the shapes the physics queries (Physics) cast against.
namespace UnityEngine
{
	public class Collider : Component
	{
		public bool enabled { get; set; } = true;
		public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
		public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
		public virtual Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
		public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);
		// This collider alone, whatever its layer.
		public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Cast(ray, maxDistance, out hitInfo);

		// The first point where the ray (normalized direction) enters this shape within maxDistance.
		internal virtual bool Cast(Ray ray, float maxDistance, out RaycastHit hit) { hit = default; return false; }
		internal bool Hit(Ray ray, float distance, Vector3 normal, float maxDistance, out RaycastHit hit)
		{
			hit = new RaycastHit { point = ray.GetPoint(distance), normal = normal.normalized, distance = distance, collider = this };
			return distance >= 0f && distance <= maxDistance;
		}
		// Where the ray meets a sphere from outside (-1 if it starts inside or misses).
		internal static float SphereEntry(Ray ray, Vector3 centre, float radius)
		{
			Vector3 oc = ray.origin - centre;
			float b = Vector3.Dot(oc, ray.direction), c = oc.sqrMagnitude - radius * radius;
			if (c <= 0f) return -1f;
			float d = b * b - c;
			if (d < 0f || b > 0f) return -1f;
			return -b - Mathf.Sqrt(d);
		}
	}
}
