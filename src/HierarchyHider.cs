using UnityEngine;

/// <summary>
/// Keeps the inner objects of an instantiated model out of the hierarchy view: every object below
/// the root is marked HideInHierarchy, the root itself stays visible.
/// </summary>
internal static class HierarchyHider
{
	internal static void SetupHideFlags(GameObject root)
	{
		if (!root)
			return;
		foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
		{
			if (child != root.transform)
				child.gameObject.hideFlags |= HideFlags.HideInHierarchy;
		}
	}
}
