using Kite;

/// <summary>
/// One shortest-turn path from a position and heading to a goal position and heading: an arc of
/// length1 to tangent1, then length2 (an arc or a straight line) to tangent2, then an arc of
/// length3 to the goal. Headings are in radians, measured from +z towards +x.
/// </summary>
public class OneDubinsPath
{
	public DubinsPathType pathType;
	public Vec2 startPos;
	public Vec2 goalPos;
	public float startHeading;
	public float goalHeading;
	public float turningRadius;
	public float length1;
	public float length2;
	public float length3;
	public Vec2 tangent1;
	public Vec2 tangent2;
	public bool segment1TurningRight;
	public bool segment2Turning;
	public bool segment2TurningRight;
	public bool segment3TurningRight;

	public float totalLength { get { return length1 + length2 + length3; } }
}
