/// <summary>
/// Four values; None is zero, the default of an unset field.
/// </summary>
public enum TeamRequestAction
{
	None,
	AttackAtLocation,
	CaptureLocation,
	DefendLocation,
}
