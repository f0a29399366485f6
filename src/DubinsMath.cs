using System.Collections.Generic;
using Kite;
using UnityEngine;

/// <summary>
/// Geometry of Dubins paths. Headings are radians from +z towards +x, so a right turn makes the
/// heading grow.
/// </summary>
public static class DubinsMath
{
	public static Vec2 HeadingDir(float heading)
	{
		return new Vec2(Mathf.Sin(heading), Mathf.Cos(heading));
	}

	public static Vec2 GetRightCircleCenterPos(Vec2 pos, float heading, float radius)
	{
		return pos + new Vec2(Mathf.Cos(heading), -Mathf.Sin(heading)) * radius;
	}

	public static Vec2 GetLeftCircleCenterPos(Vec2 pos, float heading, float radius)
	{
		return pos + new Vec2(-Mathf.Cos(heading), Mathf.Sin(heading)) * radius;
	}

	/// <summary>
	/// The point of a turning circle where the heading is heading.
	/// </summary>
	public static Vec2 PointOnCircle(Vec2 center, float heading, float radius, bool right)
	{
		return right ? center - new Vec2(Mathf.Cos(heading), -Mathf.Sin(heading)) * radius : center - new Vec2(-Mathf.Cos(heading), Mathf.Sin(heading)) * radius;
	}

	/// <summary>
	/// The heading at a point of a turning circle.
	/// </summary>
	public static float HeadingOnCircle(Vec2 center, Vec2 point, bool right)
	{
		Vec2 u = point - center;
		float angle = Mathf.Atan2(u.x, u.z);
		return right ? angle + Mathf.PI * 0.5f : angle - Mathf.PI * 0.5f;
	}

	/// <summary>
	/// How far (0 to 2 pi) a turn in the given direction goes from one heading to another.
	/// </summary>
	public static float TurnAngle(float from, float to, bool right)
	{
		float angle = right ? to - from : from - to;
		angle %= 2f * Mathf.PI;
		return angle < 0f ? angle + 2f * Mathf.PI : angle;
	}

	/// <summary>
	/// Adds count vertices along one part of a path, each dLength apart, moving pos, distance and
	/// heading along. Parts before the current maneuver, and the done share of it, add no vertices.
	/// </summary>
	public static void AddCoordinatesToPath(ref Vec2 pos, ref float distance, ref float heading, float radius, List<Vector3> vertices, List<Vector2> uvs,
		float dLength, int count, int maneuverIndex, int currentManeuver, float currentManeuverParameter, bool turning, bool turningRight)
	{
		for (int i = 0; i < count; i++)
		{
			bool done = maneuverIndex < currentManeuver || (maneuverIndex == currentManeuver && (float)i / count < currentManeuverParameter);
			if (!done)
			{
				vertices.Add((Vector3)pos);
				uvs.Add(new Vector2(0.5f, distance));
			}
			if (turning && radius > 0f)
			{
				Vec2 center = turningRight ? GetRightCircleCenterPos(pos, heading, radius) : GetLeftCircleCenterPos(pos, heading, radius);
				heading += (turningRight ? 1f : -1f) * dLength / radius;
				pos = PointOnCircle(center, heading, radius, turningRight);
			}
			else
			{
				pos += HeadingDir(heading) * dLength;
			}
			distance += dLength;
		}
	}
}
