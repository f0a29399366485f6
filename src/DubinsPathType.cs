/// <summary>
/// The shape of a Dubins path: turn right or left (R, L) or go straight (S) in three parts, or a
/// Drift that slides the short way to the goal.
/// </summary>
public enum DubinsPathType
{
	RSR,
	LSL,
	RSL,
	LSR,
	RLR,
	LRL,
	Drift
}
