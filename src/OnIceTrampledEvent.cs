using UnityEngine;

internal class OnIceTrampledEvent : ServerEvent
{
	private readonly Vector3 position;
	private readonly float radius;
	private readonly bool impact;
	private readonly bool forceNoSound;

	internal OnIceTrampledEvent(Vector3 position, float radius, bool impact, bool forceNoSound)
	{
		this.position = position;
		this.radius = radius;
		this.impact = impact;
		this.forceNoSound = forceNoSound;
	}

	internal override void Dispatch()
	{
		// One hole at a single point; OnIceAreaTrampledEvent covers a Rect with many points
		// sharing a radius.
		MonoBehaviourSingletonEditMode<TerrainManager>.Instance.CreateHoleOnIce(position, radius, impact, forceNoSound);
	}
}
