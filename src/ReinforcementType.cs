/// <summary>
/// MultiplayerGeneral reads the classic reinforcement lists at (value - 1).
/// </summary>
public enum ReinforcementType
{
	None,
	ClassicEasy,
	ClassicMedium,
	ClassicHard,
}
