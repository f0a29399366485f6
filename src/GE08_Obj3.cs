/*
 * Third objective: taking the east observation house. Starting sets the east house state to 1, so
 * from then on its death leads to defeat through GE08, and a move marker points at the house. The
 * first Player1 unit to enter hands the house and its crew to Player3, turns itself defensive and
 * completes the objective. When cmdr07 ends, GE08_Obj4 is created.
 */
using Kite;
using UnityEngine;

[System.Serializable]
public class GE08_Obj3 : ObjectiveLogic
{
	private GE08 m;
	Marker Obj3_observation;
	//0: in progress, -1: destroyed, 1: done
	private int obj3state = 0;

	public override void OnStart()
	{
		m = (GE08)Mission.instance;

		IncreaseLevelLimits();
		m.observationHouseEastState = 1;
		Obj3_observation = this.objective.AddMarker("L_Obj3_observation", MarkerType.Move, MarkerSize.Large);
	}
	public override void OnUnitEnteredBuilding(ServerUnit buildingUnit, ServerUnit unit)
	{
		if (obj3state < 0) //destroyed
		{
			return;
		}
		// obj3state becomes 1 here, so later entries do nothing.
		if (obj3state == 0 && buildingUnit == m.observationHouseEast && unit.state.player == PlayerId.Player1)
		{
			buildingUnit.state.player = PlayerId.Player3;
			unit.state.behaviour = UnitState.Behaviour.Defensive;
			foreach (ServerUnit crew in buildingUnit.crewManager.units)
			{
				crew.state.player = PlayerId.Player3;
			}
			SetObjectiveSuccess();
			Obj3_observation.Destroy();
			MissionChatter(Portrait.GE_Commander, "ge08_cmdr07");
			obj3state = 1;
		}
	}
	public override void OnChatterEnded()
	{
		string chatterCode = MissionHelper.instance.lastChatter.chatterCode;
		if (chatterCode == "ge08_cmdr07")
		{
			this.CreateObjective<GE08_Obj4>("ge08_obj04", m.obj3counter);
			DestroyObjective();
		}
	}
	public override void OnSkipObjective()
	{
		// Teleports only the first matching unit, then stops.
		foreach (ServerUnit unit in GameLogic.instance.activeServerUnits)
		{
			if (unit.state.player == 0 && unit.GetUnitType() == UnitType.Infantry && unit.IsNeutral() == false && unit.HasOwner() == false)
			{
				TeleportUnitInUnit(unit, m.observationHouseEast);
				break;
			}
		}
	}
}
