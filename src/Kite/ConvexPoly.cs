using System.Collections.Generic;
using UnityEngine;

namespace Kite
{
	/// <summary>
	/// A convex collision mesh as the planes of its triangles, with outward normals, placed by
	/// rotation and position in the owner's space.
	/// </summary>
	public class ConvexPoly : HitProxy
	{
		Vector3[] normals;
		float[] distances;

		ConvexPoly()
		{
		}

		public ConvexPoly(Mesh mesh, Quaternion rotation, Vector3 position)
		{
			var planeNormals = new List<Vector3>();
			var planeDistances = new List<float>();
			if (mesh != null)
			{
				Vector3[] vertices = mesh.vertices;
				int[] triangles = mesh.triangles;
				for (int i = 0; i + 2 < triangles.Length; i += 3)
				{
					Vector3 p0 = rotation * vertices[triangles[i]] + position;
					Vector3 p1 = rotation * vertices[triangles[i + 1]] + position;
					Vector3 p2 = rotation * vertices[triangles[i + 2]] + position;
					Vector3 normal = Vector3.Cross(p1 - p0, p2 - p0);
					if (normal.sqrMagnitude < 1e-12f)
						continue;
					normal.Normalize();
					planeNormals.Add(normal);
					planeDistances.Add(Vector3.Dot(normal, p0));
				}
			}
			normals = planeNormals.ToArray();
			distances = planeDistances.ToArray();
		}

		public override Vector3? IntersectLine(Vector3 a, Vector3 b)
		{
			if (normals.Length == 0)
				return null;
			Vector3 dir = b - a;
			float tEnter = 0f, tExit = 1f;
			// Clips the segment by each plane's inner half-space.
			for (int i = 0; i < normals.Length; i++)
			{
				float startDistance = Vector3.Dot(normals[i], a) - distances[i];
				float rate = Vector3.Dot(normals[i], dir);
				if (Mathf.Abs(rate) < 1e-8f)
				{
					if (startDistance > 0f)
						return null;
					continue;
				}
				float t = -startDistance / rate;
				if (rate < 0f)
					tEnter = Mathf.Max(tEnter, t);
				else
					tExit = Mathf.Min(tExit, t);
				if (tEnter > tExit)
					return null;
			}
			return a + dir * tEnter;
		}

		/// <summary>
		/// The distance is the largest distance to any face plane: exact in front of a face,
		/// slightly short beside an edge or a corner.
		/// </summary>
		public override float? IntersectSphere(Vector3 center, float range)
		{
			if (normals.Length == 0)
				return null;
			float distance = 0f;
			for (int i = 0; i < normals.Length; i++)
				distance = Mathf.Max(distance, Vector3.Dot(normals[i], center) - distances[i]);
			return distance <= range ? distance : (float?)null;
		}
	}
}
