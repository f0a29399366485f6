public enum PlatformMode
{
	/// <summary>
	/// None is 0, so default(PlatformMode) is None.
	/// </summary>
	None,
	Always,
}
