using UnityEngine;

namespace Kite
{
	/// <summary>
	/// An oriented box: bounds in the box's own space, placed at offset and turned by rotation in
	/// the owner's space.
	/// </summary>
	public class HitBox : HitProxy
	{
		public Bounds bounds;
		public Vector3 offset;
		public Quaternion rotation = Quaternion.identity;

		Vector3 ToLocal(Vector3 p)
		{
			return Quaternion.Inverse(rotation) * (p - offset);
		}

		public override Vector3? IntersectLine(Vector3 a, Vector3 b)
		{
			Vector3 la = ToLocal(a);
			Vector3 dir = ToLocal(b) - la;
			Vector3 min = bounds.min, max = bounds.max;
			float tEnter = 0f, tExit = 1f;
			// Slab test, one axis at a time, keeping the part of the segment inside all three.
			for (int axis = 0; axis < 3; axis++)
			{
				if (Mathf.Abs(dir[axis]) < 1e-8f)
				{
					if (la[axis] < min[axis] || la[axis] > max[axis])
						return null;
					continue;
				}
				float t1 = (min[axis] - la[axis]) / dir[axis];
				float t2 = (max[axis] - la[axis]) / dir[axis];
				if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
				tEnter = Mathf.Max(tEnter, t1);
				tExit = Mathf.Min(tExit, t2);
				if (tEnter > tExit)
					return null;
			}
			return a + (b - a) * tEnter;
		}

		public override float? IntersectSphere(Vector3 center, float range)
		{
			Vector3 local = ToLocal(center);
			float distance = Vector3.Distance(local, bounds.ClosestPoint(local));
			return distance <= range ? distance : (float?)null;
		}
	}
}
