using UnityEngine;

internal class OnPositionChangedEvent : ServerUnitEvent
{
	private readonly Vector3 position;
	private readonly Quaternion rotation;

	internal OnPositionChangedEvent(Vector3 position, Quaternion rotation)
	{
		this.position = position;
		this.rotation = rotation;
	}

	internal override void Dispatch()
	{
		// Dropped when the unit has no client counterpart; position and rotation go together.
		if (unit.clientUnit)
			unit.clientUnit.feedback.OnPositionChanged(position, rotation);
	}
}
