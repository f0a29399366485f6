using System;
using UnityEngine;

/// <summary>
/// An effect or decal prefab a prop plays at one integrity level; attachPoint names the child it
/// attaches to, and the decal size is scale * scaleFactor.
/// </summary>
[Serializable]
public struct PropEffect
{
	public GameObject effect;
	public PropDamageModel.EffectOrientation orientation;
	public string attachPoint;
	public float scale;
	public float scaleFactor;
}
