/*
 * Marks the child transforms that SurfaceArea uses as outline nodes.
 */
using UnityEngine;

[ExecuteInEditMode]
public class SurfaceAreaNode : MonoBehaviour
{
	[HideInInspector]
	public SurfaceArea owner;
}
