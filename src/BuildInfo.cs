using UnityEngine;

/// <summary>
/// This class contains a hard-coded build number. This number needs to be incremented before each launcher build.
/// </summary>
public static class BuildInfo
{
	/// <summary>
	/// Build number to identify later which version player is using.
	/// </summary>
	public static int buildNumber = 30043;
}
