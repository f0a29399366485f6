/*
 * Runs the fourth objective: clearing four cave systems. At start it sorts hostile groups into
 * four cave lists and a patrol list, creates a marker for each cave, and starts a loop that keeps
 * patrols fuelled. Player1 ground units passing entrance and corridor triggers open the caves step
 * by step. Each trigger disables itself and any alternates, then enables hidden groups, detonates
 * TNT after a delay, throws smoke or starts a banzai charge. Wiped groups go to the mission's
 * HandleWipedUnitGroup, and the objective completes once the marker dictionary is empty.
 */
using System;
using System.Collections.Generic;
using Kite;
using UnityEngine;

[Serializable]
public class Addon2_US05_IwoJima_Obj4 : ObjectiveLogic
{
	private Addon2_US05_IwoJima m;

	private Dictionary<List<UnitGroup>, Marker> objectiveMarkers = new Dictionary<List<UnitGroup>, Marker>();
	/// <summary>
	/// Each cave list holds the groups whose targeting is switched on together by a single trigger.
	/// </summary>
	private List<UnitGroup> obj4Cave1 = new List<UnitGroup>();
	private List<UnitGroup> obj4Cave2 = new List<UnitGroup>();
	private List<UnitGroup> obj4Cave3 = new List<UnitGroup>();
	private List<UnitGroup> obj4Cave4 = new List<UnitGroup>();
	/// <summary>
	/// Holds units, not groups. OnUnitDied trims it, so refuelling stops once every patrol unit is
	/// dead.
	/// </summary>
	private List<ServerUnit> patrolUnits = new List<ServerUnit>();

	/// <summary>
	/// Shared by the 12/13 and 14 corridor triggers so that the Other_12_Room charge happens only
	/// once.
	/// </summary>
	private bool caveBanzaiCharge_1_Done = false;

	public override void OnStart()
	{
		m = (Addon2_US05_IwoJima)Mission.instance;
		m.fourthObjective = this.objective;

		foreach (UnitGroup unitGroup in GameLogic.instance.unitGroups.Values)
		{
			if (unitGroup.GetActiveUnitCount(true) <= 0)
				continue;

			if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
				continue;

			// This check does not exclude the cave checks, so a group matching both lands in
			// patrolUnits and in a cave list.
			if (unitGroup.name.Contains("Patrol"))
				patrolUnits.AddRange(unitGroup.units);
			
			// The first match wins. Because this is a Contains test, any name that includes
			// obj4_Cave1, followed by further digits or not, goes into the Cave1 list.
			if (unitGroup.name.Contains("obj4_Cave1"))
				obj4Cave1.Add(unitGroup);
			else if (unitGroup.name.Contains("obj4_Cave2"))
				obj4Cave2.Add(unitGroup);
			else if (unitGroup.name.Contains("obj4_Cave3"))
				obj4Cave3.Add(unitGroup);
			else if (unitGroup.name.Contains("obj4_Cave4"))
				obj4Cave4.Add(unitGroup);
		}

		m.CreateObjectiveMarker(objectiveMarkers, objective, "obj4_Cave1");
		m.CreateObjectiveMarker(objectiveMarkers, objective, "obj4_Cave2");
		m.CreateObjectiveMarker(objectiveMarkers, objective, "obj4_Cave3");
		m.CreateObjectiveMarker(objectiveMarkers, objective, "obj4_Cave4");

		RefuelPatrolUnits();
	}

	private void RefuelPatrolUnits()
	{
		// Returning without rescheduling ends the 60-second loop for good, because in this code
		// only OnStart starts it.
		if (patrolUnits.Count <= 0)
			return;

		foreach (ServerUnit unit in patrolUnits)
		{
			// Fuel is set back to 1.0 on every pass.
			unit.state.resources.fuel = 1.0f;
		}

		DelayCall(60.0f, RefuelPatrolUnits);
	}

	public override void OnUnitDied(ServerUnit unit)
	{
		if (patrolUnits.Contains(unit))
			patrolUnits.Remove(unit);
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

		if (unit.GetUnitType() == UnitType.Aircraft)
			return;

		if (locationName == "L_obj4_Cave_Entrance_1")
		{
			DisableLocation("L_obj4_Cave_Entrance_1");

			// The first entrance unlocks the Cave4 groups and detonates the TNT in the Other_7
			// corridor 5 seconds later.
			EnableTargetingForUnitGroups(obj4Cave4);
			DetonateTNTInUnitGroup(GetUnitGroup("G_obj4_Cave_Other_7_Corridor"), 5.0f);
		}
		else if (locationName == "L_obj4_Cave_Entrance_2" || locationName == "L_obj4_Cave_Entrance_3")
		{
			// Either entrance 2 or 3 fires this branch once and disables both.
			DisableLocation("L_obj4_Cave_Entrance_2");
			DisableLocation("L_obj4_Cave_Entrance_3");

			EnableTargetingForUnitGroups(new List<UnitGroup>() { GetUnitGroup("G_obj4_Cave_Other_1_Room") });
		}
		else if (locationName == "L_obj4_Cave_Entrance_4")
		{
			DisableLocation("L_obj4_Cave_Entrance_4");

			DetonateTNTInUnitGroup(GetUnitGroup("G_obj4_Cave_Other_2_Corridor"), 5.0f);
			EnableTargetingForUnitGroups(new List<UnitGroup>() { GetUnitGroup("G_obj4_Cave_Other_3_Room") });
		}
		else if (locationName == "L_obj4_Cave_Entrance_5")
		{
			DisableLocation("L_obj4_Cave_Entrance_5");

			// Units in Other_3_Room that still carry grenades throw smoke around the entrance the
			// player has just crossed.
			ThrowSmokeAroundPos(GetUnitGroup("G_obj4_Cave_Other_3_Room"), GetLocation("L_obj4_Cave_Entrance_5").position);
		}
		else if (locationName == "L_obj4_Cave_Entrance_6")
		{
			DisableLocation("L_obj4_Cave_Entrance_6");

			DetonateTNTInUnitGroup(GetUnitGroup("G_obj4_Cave_Other_4_Corridor"), 10.0f);
			EnableTargetingForUnitGroups(new List<UnitGroup>() { GetUnitGroup("G_obj4_Cave_Other_6_Room") });
		}
		else if (locationName == "L_obj4_Cave_Entrance_7")
		{
			DisableLocation("L_obj4_Cave_Entrance_7");

			EnableTargetingForUnitGroups(obj4Cave3);
		}
		else if (locationName == "L_obj4_Cave_Entrance_8_CorridorTrigger")
		{
			DisableLocation("L_obj4_Cave_Entrance_8_CorridorTrigger");

			DetonateTNTInUnitGroup(GetUnitGroup("G_obj4_Cave_Other_9_Corridor"), 10.0f);
		}
		else if (locationName == "L_obj4_Cave_Entrance_9_RoomTrigger" || locationName == "L_obj4_Cave_Entrance_11_RoomTrigger")
		{
			// Entrances 9 and 11 both unlock Cave1, so both are disabled together.
			DisableLocation("L_obj4_Cave_Entrance_9_RoomTrigger");
			DisableLocation("L_obj4_Cave_Entrance_11_RoomTrigger");

			EnableTargetingForUnitGroups(obj4Cave1);
		}
		else if (locationName == "L_obj4_Cave_Entrance_10_RoomTrigger")
		{
			DisableLocation("L_obj4_Cave_Entrance_10_RoomTrigger");

			GetUnitGroup("G_obj4_Cave_Other_13_Room").EnableTargeting(true);
			GetUnitGroup("G_obj4_Cave_Other_10_Room").EnableTargeting(true);

			// Room 10 charges the flamethrower location, while room 13 only becomes targetable.
			m.EnableBanzaiChargeForUnitGroup("G_obj4_Cave_Other_10_Room");
			AttackMoveToLocation("G_obj4_Cave_Other_10_Room", "L_obj4_Cave_Flamethrower_Atk");
		}
		else if (locationName == "L_obj4_Cave_Entrance_12_CorridorTrigger" || locationName == "L_obj4_Cave_Entrance_13_CorridorTrigger")
		{
			DisableLocation("L_obj4_Cave_Entrance_12_CorridorTrigger");
			DisableLocation("L_obj4_Cave_Entrance_13_CorridorTrigger");

			DetonateTNTInUnitGroup(GetUnitGroup("G_obj4_Cave_Other_15_Corridor"), 15.0f);

			// Whichever of the 12/13 or 14 triggers fires first starts the charge. The 12/13
			// branch sends it to trigger 13 and the 14 branch sends it to trigger 9. The branch
			// that fires second only detonates its own TNT.
			if (!caveBanzaiCharge_1_Done)
			{
				GetUnitGroup("G_obj4_Cave_Other_12_Room").EnableTargeting(true);

				caveBanzaiCharge_1_Done = true;
				m.EnableBanzaiChargeForUnitGroup("G_obj4_Cave_Other_12_Room");
				AttackMoveToLocation("G_obj4_Cave_Other_12_Room", "L_obj4_Cave_Entrance_13_CorridorTrigger");
			}
		}
		else if (locationName == "L_obj4_Cave_Entrance_14_CorridorTrigger")
		{
			DisableLocation("L_obj4_Cave_Entrance_14_CorridorTrigger");

			DetonateTNTInUnitGroup(GetUnitGroup("G_obj4_Cave_Other_14_Corridor"), 20.0f);

			if (!caveBanzaiCharge_1_Done)
			{
				GetUnitGroup("G_obj4_Cave_Other_12_Room").EnableTargeting(true);

				caveBanzaiCharge_1_Done = true;
				m.EnableBanzaiChargeForUnitGroup("G_obj4_Cave_Other_12_Room");
				AttackMoveToLocation("G_obj4_Cave_Other_12_Room", "L_obj4_Cave_Entrance_9_RoomTrigger");
			}
		}
		else if (locationName == "L_obj4_Cave_Entrance_15_RoomTrigger")
		{
			DisableLocation("L_obj4_Cave_Entrance_15_RoomTrigger");

			EnableTargetingForUnitGroups(obj4Cave2);
		}
	}

	private void EnableTargetingForUnitGroups(List<UnitGroup> unitGroups)
	{
		// Unlike the airport version in the second objective, this enables every group without
		// checking its current state.
		foreach (UnitGroup unitGroup in unitGroups)
		{
			unitGroup.EnableTargeting(true);
		}
	}

	private void ThrowSmokeAroundPos(UnitGroup unitGroup, Vec2 targetPos)
	{
		foreach (ServerUnit unit in unitGroup.units)
		{
			// Units without smoke grenades are skipped.
			if (unit.state.resources.smokeGrenade > 0)
			{
				UnitCommand smokeAttackCommand = new UnitCommand(UnitCommandType.AttackGroundWithSmokeGrenade);
				// Each unit gets its own point from ServerRandom.PosAround, so the grenades spread
				// around the position instead of landing on one spot.
				smokeAttackCommand.targetPoint = ServerRandom.PosAround(targetPos, 0.0f, 3.0f);

				unit.ExecuteCommand(smokeAttackCommand, true);
			}
		}
	}

	private void DetonateTNTInUnitGroup(UnitGroup unitGroup, float delay)
	{
		// The group's units are read when the delay ends, so any TNT unit present at that moment
		// is detonated.
		DelayCall(delay, delegate
		{
			foreach (ServerUnit unit in unitGroup.units)
			{
				if (unit.prototype == m.TNT)
					DetonateTNT(unit);
			}
		});
	}

	private void DetonateTNT(ServerUnit unit)
	{
		// This adds a stagger of 0 to 2 seconds per charge. With a delay of 10, charges go off 10
		// to 12 seconds after the trigger, plus whatever time the queued command takes to run.
		DelayCall(ServerRandom.Range(0.0f, 2.0f), delegate
		{
			// Checked again after the wait, because the charge may have been destroyed in the
			// meantime.
			if (!unit.isDead && !unit.isDestroyed)
			{
				m.AddCommand("DetonateTNT", () =>
				{
					UnitCommand tntDetonate = new UnitCommand(UnitCommandType.DetonateTNT);
					unit.ExecuteCommand(tntDetonate, true);
				});
			}
		});
	}
	
	public override void OnSkipObjective()
	{
		// The wipe happens only when the mission's thirdObjective reference is null. Otherwise
		// skipping does nothing here.
		if (m.thirdObjective != null)
			return;

		foreach (List<UnitGroup> unitGroups in objectiveMarkers.Keys)
		{
			// Wipes each group list used as a key in the marker dictionary.
			MissionHelper.WipeUnitGroups(unitGroups);
		}
	}
}
