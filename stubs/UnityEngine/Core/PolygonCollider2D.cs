// Stand-in for the Unity engine: PolygonCollider2D; keeps its paths and answers OverlapPoint for real (even-odd rule, in the transform's XY plane).
using System.Collections.Generic;

namespace UnityEngine
{
	public class PolygonCollider2D : Collider2D
	{
		/// <summary>
		/// Starts with one empty path, so no point overlaps until a path is set; Unity gives a new
		/// collider a default five-point shape.
		/// </summary>
		readonly List<Vector2[]> paths = new List<Vector2[]> { new Vector2[0] };
		public int pathCount { get => paths.Count; set { while (paths.Count < value) paths.Add(new Vector2[0]); if (value >= 0 && paths.Count > value) paths.RemoveRange(value, paths.Count - value); } }
		public Vector2[] points { get => GetPath(0); set => SetPath(0, value); }
		public Vector2[] GetPath(int index) => (Vector2[])paths[index].Clone();
		public void SetPath(int index, Vector2[] points)
		{
			if (index >= pathCount) pathCount = index + 1;
			paths[index] = points != null ? (Vector2[])points.Clone() : new Vector2[0];
		}
		public override bool OverlapPoint(Vector2 point)
		{
			Vector3 l = transform.InverseTransformPoint(new Vector3(point.x, point.y, 0f));
			Vector2 q = new Vector2(l.x, l.y) - offset;
			bool inside = false;
			foreach (var p in paths)
				for (int i = 0, j = p.Length - 1; i < p.Length; j = i++)
					if ((p[i].y > q.y) != (p[j].y > q.y) && q.x < (p[j].x - p[i].x) * (q.y - p[i].y) / (p[j].y - p[i].y) + p[i].x)
						inside = !inside;
			return inside;
		}
	}
}
