using UnityEngine;

internal class OnMoveCameraToPosition : ServerEvent
{
	private readonly Vector3 position;

	internal OnMoveCameraToPosition(Vector3 position)
	{
		this.position = position;
	}

	internal override void Dispatch()
	{
		// Any unit follow is released before the position is set directly.
		MonoBehaviourSingleton<CameraControl>.instance.UnfollowUnits();
		MonoBehaviourSingleton<CameraControl>.instance.position = position;
	}
}
