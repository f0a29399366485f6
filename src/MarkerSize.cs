/// <summary>
/// Two marker sizes: Large has value 0 and Small has value 1.
/// </summary>
public enum MarkerSize
{
	Large,
	Small,
}
