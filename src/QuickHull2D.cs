using System.Collections.Generic;
using Kite;

/// <summary>
/// Convex hull of points in the ground plane (x, z), built with the quickhull method. GetPoints
/// returns the hull corners counterclockwise, starting at the leftmost point; points on an edge
/// are left out.
/// </summary>
internal class QuickHull2D
{
	private readonly Vec2[] hull;

	internal QuickHull2D(Vec2[] points)
	{
		hull = Build(points);
	}

	internal Vec2[] GetPoints()
	{
		return hull;
	}

	// Positive when q lies left of the line a->b.
	private static double Cross(Vec2 a, Vec2 b, Vec2 q)
	{
		return ((double)b.x - a.x) * ((double)q.z - a.z) - ((double)b.z - a.z) * ((double)q.x - a.x);
	}

	private static Vec2[] Build(Vec2[] points)
	{
		var result = new List<Vec2>();
		if (points == null || points.Length == 0)
			return result.ToArray();

		int left = 0, right = 0;
		for (int i = 1; i < points.Length; i++)
		{
			Vec2 p = points[i];
			if (p.x < points[left].x || (p.x == points[left].x && p.z < points[left].z))
				left = i;
			if (p.x > points[right].x || (p.x == points[right].x && p.z > points[right].z))
				right = i;
		}
		Vec2 a = points[left], b = points[right];
		result.Add(a);
		if (left == right || (a.x == b.x && a.z == b.z))
			return result.ToArray();

		var below = new List<Vec2>();
		var above = new List<Vec2>();
		foreach (Vec2 q in points)
		{
			double c = Cross(a, b, q);
			if (c < 0)
				below.Add(q);
			else if (c > 0)
				above.Add(q);
		}
		AddSide(a, b, below, result);
		result.Add(b);
		AddSide(b, a, above, result);
		return result.ToArray();
	}

	// Adds, in order, the hull corners between a and b among points that all lie right of a->b.
	private static void AddSide(Vec2 a, Vec2 b, List<Vec2> points, List<Vec2> result)
	{
		if (points.Count == 0)
			return;

		Vec2 far = points[0];
		double farDistance = -Cross(a, b, far);
		for (int i = 1; i < points.Count; i++)
		{
			double d = -Cross(a, b, points[i]);
			if (d > farDistance)
			{
				far = points[i];
				farDistance = d;
			}
		}

		var first = new List<Vec2>();
		var second = new List<Vec2>();
		foreach (Vec2 q in points)
		{
			if (Cross(a, far, q) < 0)
				first.Add(q);
			else if (Cross(far, b, q) < 0)
				second.Add(q);
		}
		AddSide(a, far, first, result);
		result.Add(far);
		AddSide(far, b, second, result);
	}
}
