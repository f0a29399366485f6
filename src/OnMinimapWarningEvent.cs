using UnityEngine;

internal class OnMinimapWarningEvent : ServerEvent
{
	private readonly MinimapWarningType type;
	private readonly Vector3 position;

	internal OnMinimapWarningEvent(MinimapWarningType type, Vector3 position)
	{
		this.type = type;
		this.position = position;
	}

	internal override void Dispatch()
	{
		// Type and position go to MiniMap unchanged at dispatch.
		MonoBehaviourSingleton<MiniMap>.instance.RegisterWarning(type, position);
	}
}
