using UnityEngine;

/// <summary>
/// The side planes of the main camera's view, with normals pointing out of the view. There are no
/// near and far planes, so anything between the side planes counts as in view.
/// </summary>
public class Frustum
{
	internal readonly Plane[] planes = new Plane[4];

	static float Distance(Plane plane, Vector3 point)
	{
		return Vector3.Dot(plane.normal, point) + plane.distance;
	}

	internal int CheckSphere(Vector3 center, float radius)
	{
		int result = IntersectResult.Inside;
		for (int i = 0; i < planes.Length; i++)
		{
			float distance = Distance(planes[i], center);
			if (distance > radius)
				return IntersectResult.Out;
			if (distance > -radius)
				result = IntersectResult.Intersect;
		}
		return result;
	}

	internal int CheckBounds(Bounds bounds)
	{
		int result = IntersectResult.Inside;
		Vector3 extents = bounds.extents;
		for (int i = 0; i < planes.Length; i++)
		{
			Vector3 n = planes[i].normal;
			float reach = Mathf.Abs(n.x) * extents.x + Mathf.Abs(n.y) * extents.y + Mathf.Abs(n.z) * extents.z;
			float distance = Distance(planes[i], bounds.center);
			if (distance > reach)
				return IntersectResult.Out;
			if (distance > -reach)
				result = IntersectResult.Intersect;
		}
		return result;
	}
}
