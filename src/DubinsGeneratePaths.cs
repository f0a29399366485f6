/*
 * Builds candidate paths from the turning circles that DubinsMath places right and left of the
 * start and goal poses, and keeps no state between calls. AddCsc joins two circles by a tangent
 * line and AddCcc joins them by a third circle. Each adds a path only when the geometry allows it,
 * so RSR and LSL are always present while the other four may be missing.
 */
using System.Collections.Generic;
using Kite;
using UnityEngine;

/// <summary>
/// Builds the Dubins paths (RSR, LSL, RSL, LSR, RLR, LRL) that exist between two poses, shortest
/// first. A goal nearer than two turning radii also gets a Drift path, which is put first.
/// </summary>
public class DubinsGeneratePaths
{
	public List<OneDubinsPath> GetAllDubinsPaths(Vec2 startPos, Angle startAngle, Vec2 goalPos, Angle goalAngle, float radius)
	{
		var paths = new List<OneDubinsPath>();
		// DubinsMath works in radians measured from +z towards +x.
		float h0 = startAngle.radian, hg = goalAngle.radian;
		// A zero or negative radius becomes 0.01, which keeps AddCcc's division by 4r finite.
		radius = Mathf.Max(radius, 0.01f);
		Vec2 startRight = DubinsMath.GetRightCircleCenterPos(startPos, h0, radius), startLeft = DubinsMath.GetLeftCircleCenterPos(startPos, h0, radius);
		Vec2 goalRight = DubinsMath.GetRightCircleCenterPos(goalPos, hg, radius), goalLeft = DubinsMath.GetLeftCircleCenterPos(goalPos, hg, radius);

		AddCsc(paths, DubinsPathType.RSR, startRight, goalRight, true, true, startPos, goalPos, h0, hg, radius);
		AddCsc(paths, DubinsPathType.LSL, startLeft, goalLeft, false, false, startPos, goalPos, h0, hg, radius);
		AddCsc(paths, DubinsPathType.RSL, startRight, goalLeft, true, false, startPos, goalPos, h0, hg, radius);
		AddCsc(paths, DubinsPathType.LSR, startLeft, goalRight, false, true, startPos, goalPos, h0, hg, radius);
		AddCcc(paths, DubinsPathType.RLR, startRight, goalRight, true, startPos, goalPos, h0, hg, radius);
		AddCcc(paths, DubinsPathType.LRL, startLeft, goalLeft, false, startPos, goalPos, h0, hg, radius);
		// Sorting comes before the Drift insert, so the Drift stays first even when it is longer.
		paths.Sort((a, b) => a.totalLength.CompareTo(b.totalLength));

		float distance = (goalPos - startPos).magnitude;
		// Example: with radius 5 and the goal 8 away, 8 < 10 holds, so a Drift of length1 8 goes
		// to index 0.
		if (distance < 2f * radius)
		{
			paths.Insert(0, new OneDubinsPath
			{
				pathType = DubinsPathType.Drift, startPos = startPos, goalPos = goalPos, startHeading = h0, goalHeading = hg,
				turningRadius = radius, length1 = distance, tangent1 = startPos, tangent2 = goalPos
			});
		}
		return paths;
	}

	static OneDubinsPath NewPath(DubinsPathType type, Vec2 startPos, Vec2 goalPos, float h0, float hg, float radius)
	{
		return new OneDubinsPath { pathType = type, startPos = startPos, goalPos = goalPos, startHeading = h0, goalHeading = hg, turningRadius = radius };
	}

	static void AddCsc(List<OneDubinsPath> paths, DubinsPathType type, Vec2 c1, Vec2 c2, bool right1, bool right2, Vec2 startPos, Vec2 goalPos, float h0, float hg, float radius)
	{
		Vec2 between = c2 - c1;
		float distance = between.magnitude;
		float heading = Mathf.Atan2(between.x, between.z);
		float straight = distance;
		// Same-direction circles join by a line parallel to the centre line and as long as it.
		if (right1 != right2)
		{
			// Crossing tangent: only where the circles do not overlap.
			if (distance < 2f * radius)
				return;
			// E.g. centres 10 apart with radius 3 give sqrt(100 - 36) = 8.
			straight = Mathf.Sqrt(distance * distance - 4f * radius * radius);
			// Tilts the heading by atan2(2r, straight), which is 0.6435 rad in the example; the
			// heading grows for a right first turn.
			heading += (right1 ? 1f : -1f) * Mathf.Atan2(2f * radius, straight);
		}
		var path = NewPath(type, startPos, goalPos, h0, hg, radius);
		path.tangent1 = DubinsMath.PointOnCircle(c1, heading, radius, right1);
		path.tangent2 = DubinsMath.PointOnCircle(c2, heading, radius, right2);
		// TurnAngle gives 0 to 2 pi, so this is an arc length; a right quarter turn with radius 3
		// is about 4.71.
		path.length1 = DubinsMath.TurnAngle(h0, heading, right1) * radius;
		path.length2 = straight;
		path.length3 = DubinsMath.TurnAngle(heading, hg, right2) * radius;
		path.segment1TurningRight = right1;
		path.segment3TurningRight = right2;
		paths.Add(path);
	}

	static void AddCcc(List<OneDubinsPath> paths, DubinsPathType type, Vec2 c1, Vec2 c2, bool right, Vec2 startPos, Vec2 goalPos, float h0, float hg, float radius)
	{
		Vec2 between = c2 - c1;
		float distance = between.magnitude;
		// The middle circle touches both end circles, so centres more than 4r apart cannot be
		// bridged.
		if (distance > 4f * radius || distance < 1e-4f)
			return;
		float heading = Mathf.Atan2(between.x, between.z);
		// Sides 2r, 2r and distance give cos theta = distance / 4r; radius 2 and distance 4 give
		// 60 degrees.
		float theta = Mathf.Acos(distance / (4f * radius));
		// The middle circle turns the other way and lies on the inner side of the first turn.
		float toMiddle = right ? heading - theta : heading + theta;
		Vec2 c3 = c1 + DubinsMath.HeadingDir(toMiddle) * (2f * radius);
		var path = NewPath(type, startPos, goalPos, h0, hg, radius);
		// Equal circles touch halfway between their centres.
		path.tangent1 = (c1 + c3) * 0.5f;
		path.tangent2 = (c3 + c2) * 0.5f;
		float heading1 = DubinsMath.HeadingOnCircle(c1, path.tangent1, right);
		float heading2 = DubinsMath.HeadingOnCircle(c2, path.tangent2, right);
		path.length1 = DubinsMath.TurnAngle(h0, heading1, right) * radius;
		path.length2 = DubinsMath.TurnAngle(heading1, heading2, !right) * radius;
		path.length3 = DubinsMath.TurnAngle(heading2, hg, right) * radius;
		path.segment1TurningRight = right;
		// AddCsc never sets this flag.
		path.segment2Turning = true;
		path.segment2TurningRight = !right;
		path.segment3TurningRight = right;
		paths.Add(path);
	}
}
