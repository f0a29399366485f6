/*
 * Adds a map marker for an objective: the marker's position, type, size and mode are stored here
 * and, on dispatch, passed with the event's objective to ObjectiveUI.
 */
using UnityEngine;

internal class OnAddMarkerEvent : ServerObjectiveEvent
{
	private readonly Marker marker;
	private readonly Vector3 position;
	private readonly MarkerType type;
	private readonly MarkerSize size;
	private readonly MarkerMode mode;

	internal OnAddMarkerEvent(Marker marker, Vector3 position, MarkerType type, MarkerSize size, MarkerMode mode)
	{
		this.marker = marker;
		this.position = position;
		this.type = type;
		this.size = size;
		this.mode = mode;
	}

	internal override void Dispatch()
	{
		MonoBehaviourSingleton<ObjectiveUI>.instance.OnAddMarkerEvent(objective, marker, position, type, size, mode);
	}
}
