internal class OnRemoveMarker : ServerObjectiveEvent
{
	private readonly Marker marker;

	internal OnRemoveMarker(Marker marker)
	{
		this.marker = marker;
	}

	internal override void Dispatch()
	{
		// Pairs with OnAddMarkerEvent; the same Marker identifies what is removed.
		MonoBehaviourSingleton<ObjectiveUI>.instance.OnRemoveMarker(objective, marker);
	}
}
