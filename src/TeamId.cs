/// <summary>
/// Callers name the two sides several ways (Team1/A/AXIS/Axis, Team2/B/ALLIES); COUNT stands for
/// no team yet.
/// </summary>
public enum TeamId
{
	Team1,
	A = Team1,
	AXIS = Team1,
	Axis = Team1,
	Team2,
	B = Team2,
	ALLIES = Team2,
	COUNT,
}
