/*
 * Runs an airfield-assault objective: OnStart registers it as the mission's second objective,
 * marks three mission-held units and two transport units as attack targets, and lists every living
 * enemy group whose name contains obj2_Airport. Wiping out the last listed group removes the large
 * airfield marker and reports completion to the mission. Each small marker goes when its unit dies
 * or is abandoned. The transport group's first combat sends two vehicles from another group along
 * paths, only once.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class Addon2_JP01_Wake_Obj2 : ObjectiveLogic
{
	Addon2_JP01_Wake m;
	Marker airfieldMarker;
	
	private Dictionary<ServerUnit, Marker> airfieldTargets = new Dictionary<ServerUnit, Marker>();
	
	private List<UnitGroup> airfieldDefense = new List<UnitGroup>();

	private bool airfieldTransportTriggered = false;

	private UnitGroup airfieldTransport;

	public override void OnStart()
	{
		m = (Addon2_JP01_Wake)MonoBehaviourSingleton<Mission>.instance;
		m.secondObjective = this.objective;
		airfieldTransport = GetUnitGroup("G_obj2_Airport_1");

		// add markers
		airfieldTargets.Add(m.obj2HQ, objective.AddMarker(m.obj2HQ.ServerPosition, MarkerType.Attack, MarkerSize.Small));
		airfieldTargets.Add(m.obj2AirfieldControllHouse, objective.AddMarker(m.obj2AirfieldControllHouse.ServerPosition, MarkerType.Attack, MarkerSize.Small));
		airfieldTargets.Add(m.obj2AirfieldBunker, objective.AddMarker(m.obj2AirfieldBunker.ServerPosition, MarkerType.Attack, MarkerSize.Small));
		// Needs at least two units in the transport group; Dictionary.Add throws if a unit is
		// already a key.
		airfieldTargets.Add(airfieldTransport.units[0], objective.AddMarker(airfieldTransport.units[0].ServerPosition, MarkerType.Attack, MarkerSize.Small));
		airfieldTargets.Add(airfieldTransport.units[1], objective.AddMarker(airfieldTransport.units[1].ServerPosition, MarkerType.Attack, MarkerSize.Small));

		airfieldMarker = objective.AddMarker("L_obj2_Airport", MarkerType.Attack, MarkerSize.Large);
	
		// find airfield defense groups
		foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
		{
			if (unitGroup.GetActiveUnitCount(true, false) <= 0)
				continue;
			
			if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
				continue;
			
			// This is a substring match, so G_obj2_Airport_1 and G_obj2_Airport_5 are listed too
			// when they are alive and hostile, and they must also be wiped.
			if (unitGroup.name.Contains("obj2_Airport"))
				airfieldDefense.Add(unitGroup);
		}

		Debug.LogFormat(">>> {0} to complete the following unit group must wipe: <<<", objective.objectiveLogic.GetType());
		foreach (var item in airfieldDefense)
		{
			Debug.LogFormat(">>> <color=yellow>{0}</color> <<<<", item.name);
		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
	{
		// all airfield defenders must go
		if (airfieldDefense.Contains(unitGroup))
		{
			airfieldDefense.Remove(unitGroup);
			
			// we have cleared the airbase
			if (airfieldDefense.Count <= 0)
			{
				airfieldMarker.Destroy();
				
				m.OnObjectiveCompleted(objective);
			}
		}
	}

	private void TriggerAirportTransports()
	{
		// Every unit of the transport group that enters combat calls this; the flag lets the
		// vehicles leave only on the first call.
		if (airfieldTransportTriggered)
			return;

		airfieldTransportTriggered = true;

		// initial transport
		ServerUnit transportVehicle = GetUnitGroup("G_obj2_Airport_5").GetUnitByName("US_transport");
		
		// A missing or empty vehicle stays where it is; for one that leaves, the delegate at the
		// end of the path unloads its passengers.
		if (transportVehicle != null && transportVehicle.crewManager.HasPassengers())
		{
			MoveOnPath(transportVehicle, "P_Airport_Transport_1", MoveMode.Normal, delegate(ServerUnit executor, UnitCommand command)
			{
				UnloadPassengers(executor);
			});
		}

		transportVehicle = GetUnitGroup("G_obj2_Airport_5").GetUnitByName("US_Jeep");
		if (transportVehicle != null && transportVehicle.crewManager.HasPassengers())
		{
			MoveOnPath(transportVehicle, "P_Airport_Jeep_2", MoveMode.Normal, delegate(ServerUnit executor, UnitCommand command)
			{
				UnloadAllUnit(executor);
			});
		}
	}

	public override void OnUnitGotInCombat(ServerUnit unit)
	{
		// trigger 
		if (unit.unitGroup && unit.unitGroup == airfieldTransport)
		{
			TriggerAirportTransports();
		}
	}

	private void HandleAirportHouseMarkers(ServerUnit unit)
	{
		// Shared by death and abandonment; removing the key stops a second Destroy when an
		// abandoned unit later dies.
		if (airfieldTargets.ContainsKey(unit))
		{
			airfieldTargets[unit].Destroy();
			airfieldTargets.Remove(unit);
		}
	}

	public override void OnUnitDied(ServerUnit unit)
	{
		HandleAirportHouseMarkers(unit);
	}

	public override void OnUnitAbandoned(ServerUnit unit)
	{
		HandleAirportHouseMarkers(unit);
	}

	public override void OnSkipObjective()
	{
		// Wipes the remaining defenders only once the mission's firstObjective field has been
		// cleared.
		if (m.firstObjective != null) 
			return; 
		
		MissionHelper.WipeUnitGroups(airfieldDefense);
	}
}
