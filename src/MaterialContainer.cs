using UnityEngine;

/// <summary>
/// Holds the decal material of an effect; PropDamageModel draws a ruined prop's decal with it.
/// </summary>
public class MaterialContainer : MonoBehaviour
{
	public Material material;
}
