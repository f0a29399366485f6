// Stand-in for the Unity engine: Physics, the scene queries. Rays and lines are cast against the active, enabled colliders of
// the running scenes (terrain heights, meshes, boxes, spheres, capsules) whose layer is in the mask, up to the given distance
// along the normalized direction; a ray that starts inside a solid collider does not hit it; all hits come nearest first.
// No bodies are simulated, so ignoring a collision between two colliders changes nothing.
using System.Collections.Generic;

namespace UnityEngine
{
	public static class Physics
	{
		public const int DefaultRaycastLayers = -5, AllLayers = -1, IgnoreRaycastLayer = 4;
		public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

		static List<RaycastHit> Cast(Ray ray, float maxDistance, int layerMask)
		{
			var hits = new List<RaycastHit>();
			if (ray.direction == Vector3.zero) return hits;
			foreach (var c in Object.FindObjectsOfType<Collider>())
				if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && c.Cast(ray, maxDistance, out var hit)) hits.Add(hit);
			hits.Sort((a, b) => a.distance.CompareTo(b.distance));
			return hits;
		}
		static bool First(Ray ray, float maxDistance, int layerMask, out RaycastHit hitInfo)
		{
			var hits = Cast(ray, maxDistance, layerMask);
			hitInfo = hits.Count > 0 ? hits[0] : default;
			return hits.Count > 0;
		}

		public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => First(new Ray(origin, direction), maxDistance, layerMask, out _);
		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => First(new Ray(origin, direction), maxDistance, layerMask, out hitInfo);
		public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => First(ray, maxDistance, layerMask, out _);
		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => First(ray, maxDistance, layerMask, out hitInfo);
		public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(ray, maxDistance, layerMask).ToArray();
		public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(new Ray(origin, direction), maxDistance, layerMask).ToArray();
		public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers) => First(new Ray(start, end - start), (end - start).magnitude, layerMask, out _);
		public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers) => First(new Ray(start, end - start), (end - start).magnitude, layerMask, out hitInfo);
		// The colliders whose closest point to the centre lies within the radius.
		public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
		{
			var found = new List<Collider>();
			foreach (var c in Object.FindObjectsOfType<Collider>())
				if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) found.Add(c);
			return found.ToArray();
		}
		public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true) { }
	}
}
