/// <summary>
/// Values 0 to 2 in declaration order; None is the default.
/// </summary>
public enum TeamRequestType
{
	None,
	Minor,
	Major,
}
