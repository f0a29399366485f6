/// <summary>
/// Five values, Normal through StrictConditionalReverse, numbered 0 to 4 in order.
/// </summary>
public enum ReverseMode
{
	Normal,
	ForceReverse,
	ForceNoReverse,
	ForceReverseForEliteMembers,
	StrictConditionalReverse,
}
