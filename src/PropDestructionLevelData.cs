using System;

/// <summary>
/// One integrity level of a destructible prop, from intact to ruin.
/// </summary>
[Serializable]
public struct PropDestructionLevelData
{
	public PropEffect transitionEffect;
	public PropEffect continuousEffect;
	public PropEffect decal;
	public PropHitBox collisionProxy;
}
