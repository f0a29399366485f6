using UnityEngine;

/// <summary>
/// Map marker on an objective. It is a class so the mission test can keep a reference and see later
/// changes.
/// </summary>
public class Marker
{
	internal Objective objective;
	internal MarkerType type;
	internal MarkerSize size;
	internal MarkerMode mode;
	internal Vector3 position;
	
	/// <summary>
	/// Remove this marker from the levels and destroy it.
	/// </summary>
	public void Destroy()
	{
		// Objective.RemoveMarker sends the removal event and takes the marker out of the
		// objective's list.
		if (objective != null)
			objective.RemoveMarker(this);
		
		if (GameLogic.instance.autotestEnabled)
			MissionTest.instance.OnMarkerDestroyed(this);
	}
}
