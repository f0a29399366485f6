/// <summary>
/// Ordered: NormalSkirmishAI keeps the highest refusal reason among its groups.
/// </summary>
public enum TeamRequestResponseType
{
	None,
	InvalidGroupType,
	NoUnits,
	InvalidRequestPosition,
	HasRecentRequest,
	UnitGroupSent,
	HelperGroupSent,
	Cancelled,
}
