/// <summary>
/// One per nation campaign; PlayerProfile sizes per-nation arrays by the count.
/// </summary>
public enum Nation
{
	German,
	Allied,
	Russian,
}
