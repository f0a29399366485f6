/// <summary>
/// Holds the visited-node buffer shared by the block maps of the largest size (2048 x 2048
/// cells), so those maps do not each allocate their own.
/// </summary>
internal static class PathManager
{
	const int sharedMapSize = 2048 * 2048;

	internal static Path.VisitedNode[] VisitedNodes { get; private set; }

	internal static void Initialize()
	{
		if (VisitedNodes == null)
			VisitedNodes = new Path.VisitedNode[sharedMapSize];
	}
}
