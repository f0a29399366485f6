using System.Collections.Generic;
using UnityEngine;

namespace Kite
{
	/// <summary>
	/// A shape that projectiles and splash hit, in the space of the unit that owns it. Proxies add
	/// up with +, so a model made of several collision meshes is hit where any of its parts is.
	/// </summary>
	public abstract class HitProxy
	{
		/// <summary>
		/// The first point on the segment from a to b that lies on or in the shape, or null.
		/// </summary>
		public abstract Vector3? IntersectLine(Vector3 a, Vector3 b);

		/// <summary>
		/// The distance from center to the shape (0 inside) when it is within range, or null.
		/// </summary>
		public abstract float? IntersectSphere(Vector3 center, float range);

		public static HitProxy operator +(HitProxy a, HitProxy b)
		{
			if (a == null) return b;
			if (b == null) return a;
			var group = new Group();
			group.Add(a);
			group.Add(b);
			return group;
		}

		sealed class Group : HitProxy
		{
			readonly List<HitProxy> parts = new List<HitProxy>();

			internal void Add(HitProxy proxy)
			{
				var group = proxy as Group;
				if (group != null)
					parts.AddRange(group.parts);
				else
					parts.Add(proxy);
			}

			public override Vector3? IntersectLine(Vector3 a, Vector3 b)
			{
				Vector3? nearest = null;
				float nearestDistance = float.MaxValue;
				foreach (var part in parts)
				{
					var hit = part.IntersectLine(a, b);
					if (hit.HasValue && (hit.Value - a).sqrMagnitude < nearestDistance)
					{
						nearestDistance = (hit.Value - a).sqrMagnitude;
						nearest = hit;
					}
				}
				return nearest;
			}

			public override float? IntersectSphere(Vector3 center, float range)
			{
				float? nearest = null;
				foreach (var part in parts)
				{
					var distance = part.IntersectSphere(center, range);
					if (distance.HasValue && (!nearest.HasValue || distance.Value < nearest.Value))
						nearest = distance;
				}
				return nearest;
			}
		}
	}
}
