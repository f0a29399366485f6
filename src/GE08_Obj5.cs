/*
 * Sends the player to man two observation houses. On start, every active group from the Obj2 and
 * Obj4 areas surrenders, except groups named "mine". The level limits are raised, the next weather
 * change is started, and a move marker is placed on each house. The first time a Player1 unit
 * enters a house, that house's marker is removed. The house, its crew and the entering unit are
 * handed to Player3 on defensive behaviour. After two such entries the objective succeeds. The end
 * of the "ge08_cmdr24" line creates GE08_Obj6.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class GE08_Obj5 : ObjectiveLogic
{
	private GE08 m;

	private Marker leftObservation;
	private Marker rightObservation;
	/// <summary>
	/// Counts Player1 entries into either house; success fires when it equals 2.
	/// </summary>
	int observationPostSet;
	int obj4state;

	public override void OnStart()
	{
		// Make all active enemy groups in village area surrender

		foreach (UnitGroup group in GameLogic.instance.unitGroups.Values)
		{
			if (group.isWipedOut || group.GetActiveUnitCount() <= 0)
				continue;

			if (group.name.Contains("Obj2") || group.name.Contains("Obj4"))
			{
				// Groups with "mine" in the name are skipped and keep fighting.
				if (group.name.Contains("mine"))
					continue;

				// Dumb groups are turned into Freelancer groups before Surrender is called on
				// them.
				if (group.type == UnitGroup.UnitGroupType.Dumb)
					this.ChangeUnitGroupType(group.name, UnitGroup.UnitGroupType.Freelancer);

				group.Surrender();
			}
		}

		this.m = (GE08)Mission.instance;
		this.IncreaseLevelLimits();
		this.m.ChangeToNextWeather(300f);
		// The house state flags live on the mission object. GE08_Obj6 sets them back to 0 when it
		// returns the houses to Player1.
		this.m.observationHouseNorth1State = 1;
		this.m.observationHouseNorth2State = 1;
		this.rightObservation = objective.AddMarker("L_Obj4_observation_right", MarkerType.Move, MarkerSize.Large);
		this.leftObservation = objective.AddMarker("L_Obj4_observation_left", MarkerType.Move, MarkerSize.Large);

		if (this.obj4state == 0 && this.observationPostSet == 2)
		{
			this.MissionChatter(Portrait.GE_Rifleman, "ge08_soldier02", 0.0f, 2f);
			this.MissionChatter(Portrait.GE_Commander, "ge08_cmdr24", 0.0f, 2f);
			this.SetObjectiveSuccess();
			obj4state = 1;
		}
	}

	public override void OnUnitEnteredBuilding(ServerUnit buildingUnit, ServerUnit unit)
	{
		if (this.obj4state < 0)
			return;

		if (this.obj4state == 0)
		{
			if (buildingUnit == this.m.observationHouseNorth1 || buildingUnit == this.m.observationHouseNorth2)
			{
				if (unit.state.player == PlayerId.Player1)
				{
					this.observationPostSet++;

					if (buildingUnit == this.m.observationHouseNorth1)
						this.rightObservation.Destroy();
					if (buildingUnit == this.m.observationHouseNorth2)
						this.leftObservation.Destroy();

					// The building changes owner as soon as a Player1 unit enters. The entering
					// unit itself keeps its owner and only becomes defensive.
					buildingUnit.state.player = PlayerId.Player3;
					buildingUnit.state.behaviour = UnitState.Behaviour.Defensive;

					unit.state.behaviour = UnitState.Behaviour.Defensive;

					foreach (ServerUnit servingUnit in buildingUnit.crewManager.units)
					{
						servingUnit.state.player = PlayerId.Player3;
						servingUnit.state.behaviour = UnitState.Behaviour.Defensive;
					}
				}
			}
		}

		// This check runs after every building entry, so the second qualifying entry completes the
		// objective. Setting obj4state to 1 blocks both further entries and a repeat success.
		if (this.obj4state == 0 && this.observationPostSet == 2)
		{
			this.MissionChatter(Portrait.GE_Rifleman, "ge08_soldier02", 0.0f, 2f);
			this.MissionChatter(Portrait.GE_Commander, "ge08_cmdr24", 0.0f, 2f);
			this.SetObjectiveSuccess();
			obj4state = 1;
		}
	}

	public override void OnChatterEnded()
	{
		string chatterCode = MissionHelper.instance.lastChatter.chatterCode;

		if (chatterCode == "ge08_cmdr24") {
			CreateObjective<GE08_Obj6>("ge08_obj06");
			DestroyObjective();
		}
	}

	public override void OnSkipObjective()
	{
		// Teleport infantry into the observation posts, one per post

		List<ServerUnit> availablePosts = new List<ServerUnit>();
		// Each house can be used once: a post is taken from the front of the list per teleport, so
		// at most two units are moved. Any units left over after that are ignored.
		availablePosts.Add(this.m.observationHouseNorth1);
		availablePosts.Add(this.m.observationHouseNorth2);

		foreach (ServerUnit unit in GameLogic.instance.activeServerUnits)
		{
			// Only Player1 infantry that is not neutral and has no owner qualifies.
			if (unit.state.player == PlayerId.Player1 && unit.GetUnitType() == UnitType.Infantry && !unit.IsNeutral() && !unit.HasOwner())
			{
				if (availablePosts.Count > 0)
				{
					this.TeleportUnitInUnit(unit, availablePosts[0]);
					availablePosts.RemoveAt(0);
				}
			}
		}
	}
}
