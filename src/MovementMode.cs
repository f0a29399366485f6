/// <summary>
/// Three modes that exclude each other, not flags: Normal, TurnOnly or Stationary.
/// </summary>
public enum MovementMode
{
	Normal,
	TurnOnly,
	Stationary,
}
