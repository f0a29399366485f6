using UnityEngine;

/// <summary>
/// Visual feedback of an aircraft: a vehicle with a beacon over its patrol area, shown while the
/// aircraft patrols there and hidden while a strike marker is placed. Once called back it leaves
/// for good and its beacon stays hidden.
/// </summary>
public class AircraftFeedback : VehicleFeedback
{
	public GameObject beacon;

	internal bool beaconShown;
	internal bool calledBack;

	internal void ShowBeacon(bool show)
	{
		beaconShown = show && !calledBack;
		if (beacon)
			beacon.SetActive(beaconShown);
	}

	internal void SetCalledBack(bool calledBack)
	{
		this.calledBack = calledBack;
		if (calledBack)
			ShowBeacon(false);
	}
}
