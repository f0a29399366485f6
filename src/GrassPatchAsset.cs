using UnityEngine;

/// <summary>
/// The authored settings of a grass patch that the game reads.
/// </summary>
public class GrassPatchAsset : ScriptableObject
{
	public bool isTrampleable = true;
}
