using UnityEngine;

internal class OnAreaDamageEvent : ServerEvent
{
	private readonly Vector3 position;
	private readonly float radius;
	private readonly bool heavy;

	internal OnAreaDamageEvent(Vector3 position, float radius, bool heavy)
	{
		this.position = position;
		this.radius = radius;
		this.heavy = heavy;
	}

	internal override void Dispatch()
	{
		// An explosion knocks down trees in its radius (impact > 0 picks them by distance); heavy hits fell heavy trees too.
		MonoBehaviourSingletonEditMode<TerrainManager>.Instance.Trample(position, radius, true, 1f, heavy);
	}
}
