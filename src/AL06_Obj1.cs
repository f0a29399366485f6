/*
 * Runs the first objective: it hands the recon soldier to Player1, blinks a marker on him, then
 * waits for a Player1 unit to enter the observation post. Success starts AL06's main convoy
 * through createTimer and opens AL06_Obj2.
 */
using System;

[Serializable]
public class AL06_Obj1 : ObjectiveLogic
{
	private int stateObj1;

	private Marker soldierMarker;

	private Marker markerObj1;

	private AL06 m;

	public override void OnStart()
	{
		stateObj1 = 1;
		m = (AL06)MonoBehaviourSingleton<Mission>.instance;
		m.reconGuy.state.controlGroupID = ControlGroupID.Group1;
		m.reconGuy.state.player = PlayerId.Player1;
		soldierMarker = objective.AddMarker("L_startingSoldier", MarkerType.Normal, MarkerSize.Small);
		StartTimer("SoldierMarkerOff1", 0.4f);
	}

	/// <summary>
	/// Timer names chain the blink: the marker shows three times for 0.4, hidden for 1 between
	/// showings, then the Move marker appears at L_observerHouse.
	/// </summary>
	public override void OnTimerEnded(string name)
	{
		if (name == "SoldierMarkerOff1")
		{
			soldierMarker.Destroy();
			StartTimer("SoldierMarkerOn1", 1f);
		}
		else if (name == "SoldierMarkerOn1")
		{
			soldierMarker = objective.AddMarker("L_startingSoldier", MarkerType.Normal, MarkerSize.Small);
			StartTimer("SoldierMarkerOff2", 0.4f);
		}
		else if (name == "SoldierMarkerOff2")
		{
			soldierMarker.Destroy();
			StartTimer("SoldierMarkerOn2", 1f);
		}
		else if (name == "SoldierMarkerOn2")
		{
			soldierMarker = objective.AddMarker("L_startingSoldier", MarkerType.Normal, MarkerSize.Small);
			StartTimer("SoldierMarkerOff3", 0.4f);
		}
		else if (name == "SoldierMarkerOff3")
		{
			soldierMarker.Destroy();
			markerObj1 = objective.AddMarker("L_observerHouse", MarkerType.Move, MarkerSize.Large);
		}
	}

	public override void OnUnitEnteredBuilding(ServerUnit usedBuilding, ServerUnit unit)
	{
		if (stateObj1 == 1 && unit.state.player == PlayerId.Player1 && usedBuilding.name == "observationpost")
		{
			stateObj1 = -1;
			UnloadAllUnit(GetUnitByName("US_MGnestAtStart"));
			// A value of 5 makes the convoy's first unit spawn on AL06's next tick.
			m.createTimer = 5;
			markerObj1.Destroy();
			SetObjectiveSuccess();
			CreateObjective<AL06_Obj2>("al06_obj02");
		}
	}

	public override void OnServerUpdate()
	{
		// AL06 resets serverFrameCount to 0 on each tick, so this test is true only while it is 0.
		// Clearing hideObj makes the removal happen once.
		if (m.serverFrameCount % 20 == 0L && m.hideObj == 1)
		{
			m.hideObj = 0;
			DeleteObjective();
			DestroyObjective();
		}
	}
}
