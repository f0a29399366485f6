/*
 * Runs the second objective at the first airport. At start it reveals hostile obj2 groups,
 * garrisons three buildings, creates three markers keyed by lists of unit groups, hands over
 * reinforcements with chatter and air support, and keeps the airport groups untargetable. A beach
 * group starts a banzai attack after 20 seconds. A Player1 unit reaching any airport entrance sets
 * off a charge and unlocks targeting. Each wiped group is passed to the mission's
 * HandleWipedUnitGroup, and the objective completes once the marker dictionary is empty.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Kite;

[Serializable]
public class Addon2_US05_IwoJima_Obj2 : ObjectiveLogic
{
	private Addon2_US05_IwoJima m;
	/// <summary>
	/// The keys also serve as the set of airport groups whose targeting is switched on and off.
	/// </summary>
	private Dictionary<List<UnitGroup>, Marker> objectiveMarkers = new Dictionary<List<UnitGroup>, Marker>();

	public override void OnStart()
	{
		m = (Addon2_US05_IwoJima)Mission.instance;
		m.secondObjective = this.objective;

		foreach (UnitGroup unitGroup in GameLogic.instance.unitGroups.Values)
		{
			if (unitGroup.GetActiveUnitCount(true) <= 0)
				continue;

			if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
				continue;

			if (unitGroup.name.Contains("obj2"))
				unitGroup.ShowUnitGroup(true);
		}

		TeleportGroupInUnit("G_obj2_Airport#1_8_house", GetUnitByName("obj2_Airport#1_House_2"));
		TeleportGroupInUnit("G_obj2_Airport#1_9_house", GetUnitByName("obj2_Airport#1_House_1"));
		TeleportGroupInUnit("G_obj2_Airport#1_10_house", GetUnitByName("obj2_Airport#1_Tower_1"));

		m.CreateObjectiveMarker(objectiveMarkers, objective, "Airport#1_Marker1");
		m.CreateObjectiveMarker(objectiveMarkers, objective, "Airport#1_Marker2");
		m.CreateObjectiveMarker(objectiveMarkers, objective, "Airport#1_Marker3");

		SetPlayerForUnitGroup("G_player1_Reinforcement_1", PlayerId.Player1);
		MissionChatter(Portrait.USMC_Commander, "cmd_reinf", 0.0f, 2.0f);

		AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 2, 2);
		AddAirSupport(PlayerId.Player1, AircraftType.Recon, 1, 1);

		// Targeting is switched back on in OnUnitEnteredLocation when an entrance is reached.
		EnableTargettingForAirportGroups(false);

		DelayCall(20.0f, delegate
		{
			m.EnableBanzaiChargeForUnitGroup("G_obj2_NothernBeach_Attack_1");
			AttackMoveOnPath("G_obj2_NothernBeach_Attack_1", "P_obj2_NothernBeach_Attack_1");
		});
	}

	public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
	{
		m.HandleWipedUnitGroup(objectiveMarkers, unitGroup);

		if (objectiveMarkers.Count <= 0)
			m.OnObjectiveCompleted(this.objective);
	}
	
	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit) 
	{
		if (unit.state.player != PlayerId.Player1)
			return;

		// A substring match, so all three entrance locations lead here.
		if (locationName.Contains("Airport#1_Entrance"))
		{
			// All three entrances are disabled, whichever one was entered, because each of them
			// starts the same sequence.
			DisableLocation("L_obj2_Airport#1_Entrance_1");
			DisableLocation("L_obj2_Airport#1_Entrance_2");
			DisableLocation("L_obj2_Airport#1_Entrance_3");

			m.EnableBanzaiChargeForUnitGroup("G_obj2_Airport#1_Banzai");
			// The banzai group charges the entrance that was actually entered.
			AttackMoveToLocation("G_obj2_Airport#1_Banzai", locationName);
			EnableTargettingForAirportGroups(true);
		}
	}

	private void EnableTargettingForAirportGroups(bool enable)
	{
		foreach (List<UnitGroup> unitGroups in objectiveMarkers.Keys)
		{
			foreach (UnitGroup unitGroup in unitGroups)
			{
				// A group can appear in more than one list. This check skips groups that are
				// already in the requested state.
				if (unitGroup.isTargetingEnabled != enable)
					unitGroup.EnableTargeting(enable);
			}
		}
	}

	public override void OnChatterEnded() 
	{
		string chatterCode = MissionHelper.instance.lastChatter.chatterCode;

		// Runs after the reinforcement line queued in OnStart and puts the minimap warning at the
		// centre of the reinforcement units.
		if (chatterCode == "cmd_reinf")
			SendMinimapWarning(MinimapWarningType.Reinforcement, MissionHelper.GetUnitsCenter(GetUnitGroup("G_player1_Reinforcement_1").units));
	}

	public override void OnSkipObjective()
	{
		foreach (UnitGroup unitGroup in GameLogic.instance.unitGroups.Values)
		{
			if (unitGroup.GetActiveUnitCount(true) <= 0)
				continue;

			if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
				continue;

			if (unitGroup.name.Contains("obj2"))
				MissionHelper.WipeUnitGroup(unitGroup);
		}
	}
}
