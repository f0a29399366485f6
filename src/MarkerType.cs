/// <summary>
/// InGameUI.GetObjectiveMarkerMaterial indexes its materials by these values (0-7).
/// </summary>
public enum MarkerType
{
	Normal,
	Attack,
	Defend,
	Move,
	Destroy,
	Examine,
	Skull,
	SkullRed,
}
