/*
 * Runs an automated play-through of a beach-landing mission, ordering player units by objective
 * creation, objective success and marker creation. The landing itself is handled by
 * OnMainForceArrivedAtBeach, which after delays unloads the force, sorts it into persistent
 * infantry, vehicle and all-unit control groups, and sends it inland. Later objectives and markers
 * reuse those groups for attack moves, so they must already be filled when those events arrive.
 * The airfieldOccupied flag, set when Obj2 succeeds, decides whether the Obj2 attack move ends
 * with a search.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public class Addon2_US01_Guadalcanal_MissionTest : MissionTest
{
	TestControlGroup player1Infantry;
	TestControlGroup player1CombatVehicles;
	TestControlGroup player1All;

	public UnitPrototype type97;
	public UnitPrototype type95;

	/// <summary>
	/// Read in the completion callback of the Obj2 attack move to skip the search if the objective
	/// is already done.
	/// </summary>
	bool airfieldOccupied;

	/// <summary>
	/// Units that are neither infantry nor combat vehicles are added to no group, not even
	/// allUnits.
	/// </summary>
	void SeparateUnitsToControlGroups( List<ServerUnit> reinforcementUnits,
	                                   TestControlGroup infantryGroup = null,
	                                   TestControlGroup combatVehicles = null,
	                                   TestControlGroup allUnits = null)
	{
		List<ServerUnit> allInfantry = GetInfantryFromList(reinforcementUnits);
		List<ServerUnit> allCombatVehicles = GetCombatVehiclesFromList(reinforcementUnits);

		if (infantryGroup != null)
			infantryGroup.AddUnits(allInfantry);

		if (combatVehicles != null)
			combatVehicles.AddUnits(allCombatVehicles);

		if (allUnits != null)
		{
			allUnits.AddUnits( allInfantry);
			allUnits.AddUnits( allCombatVehicles);
		}
	}

	protected override void OnServerStart()
	{
		player1Infantry = CreateTestControlGroup();
		player1CombatVehicles = CreateTestControlGroup();
		player1All = CreateTestControlGroup();
	}

	internal override void OnObjectiveSucceeded(Objective obj)
	{
		var objectiveName = obj.objectiveLogic.GetType ().ToString ();
		if (objectiveName == "Addon2_US01_Guadalcanal_Obj2") {
			airfieldOccupied = true;
		}
	}

	internal override void OnObjectiveCreated(Objective obj)
	{
		var objectiveName = obj.objectiveLogic.GetType ().ToString ();
		// Sorts the core units by x position and gives the i-th unit an UnloadToPoint at
		// L_autoTest_unloadTo_i, facing that location's yaw in degrees; with four units, locations
		// 0 to 3 are needed and the unit with the smallest x uses location 0.
		if (objectiveName == "Addon2_US01_Guadalcanal_Obj1") {
			var group = GetUnitGroup ("G_player1_Core");
			var units = group.units.OrderBy (u => u.ServerPosition.x).ToList ();
			for (int i = 0; i < units.Count; i++) {
				var unit = units [i];
				var pos = GetLocation ("L_autoTest_unloadTo_" + i);
				var cmd = new UnitCommand (UnitCommandType.UnloadToPoint);
				cmd.targetPoint = pos.position;
				cmd.direction = pos.rotation.eulerAngles.y;
				AddTestCommand (unit, cmd);
			}
		} else if (objectiveName == "Addon2_US01_Guadalcanal_Obj2") {
			AttackMoveToPointWithFormation( player1All.units, GetLocation ("L_autoTest_moveTo_1"), 6, false, null, delegate {
				if (!airfieldOccupied) {
					SearchOnLocation (player1Infantry.units, GetLocation ("L_autoTest_search_0"));
				}
			}, 40f);
		} else if (objectiveName == "Addon2_US01_Guadalcanal_Obj3") {
			AttackMoveToPointWithFormation( player1All.units, GetLocation ("L_autoTest_moveTo_2"), 6);
		} else if (objectiveName == "Addon2_US01_Guadalcanal_Obj4") {
			// Takes indices from the end down to Count/2 for the north party; with 7 infantry, 7/2
			// is 3, so indices 6, 5, 4 and 3 go north and 0 to 2 stay, giving the larger half to
			// the north when the count is odd.
			var units = new List<ServerUnit> (player1Infantry.units);
			List<ServerUnit> northUnits = new List<ServerUnit> ();
			for (int i = player1Infantry.units.Count - 1; i >= player1Infantry.units.Count / 2; i--) {
				var unit = player1Infantry.units [i];
				northUnits.Add (unit);
				units.Remove (unit);
			}
			MoveToPointWithFormation (units, GetLocation ("L_autoTest_moveTo_5"), 6);
			MoveToPointWithFormation (northUnits, GetLocation ("L_autoTest_moveTo_9"), 6);
			MoveToPointWithFormation (player1CombatVehicles.units, GetLocation ("L_autoTest_moveTo_3"), 6);
		} else if (objectiveName == "Addon2_US01_Guadalcanal_Obj6") {
			MoveToPointWithFormation (player1All.units, GetLocation ("L_autoTest_moveTo_4"), 6);
		} else if (objectiveName == "Addon2_US01_Guadalcanal_Obj7") {
			// Grenade target searching set up at landing is stopped from Obj7 onward.
			StopGrenadeTargetSearch ();
		}
	}

	internal override void OnMarkerCreated(Marker marker)
	{
		// Each marker is identified by its position matching a named location and sends infantry
		// and vehicles on an attack move toward a different point.
		if(marker.position == GetLocation ("L_obj71mark").position)
		{
			AttackMoveToPointWithFormation(player1Infantry.units, GetLocation("L_autoTest_moveTo_6"), 6, false); 
			AttackMoveToPointWithFormation(player1CombatVehicles.units, GetLocation("L_autoTest_moveTo_6"), 6, false); 
		}
		else if(marker.position == GetLocation ("L_obj72mark").position)
		{
			AttackMoveToPointWithFormation(player1Infantry.units, GetLocation("L_autoTest_moveTo_7"), 6, false); 
			AttackMoveToPointWithFormation(player1CombatVehicles.units, GetLocation("L_autoTest_moveTo_7"), 6, false); 
		}
		else if(marker.position == GetLocation ("L_obj73mark").position)
		{
			AttackMoveToPointWithFormation(player1Infantry.units, GetLocation("L_autoTest_moveTo_8"), 6, false); 
			AttackMoveToPointWithFormation(player1CombatVehicles.units, GetLocation("L_autoTest_moveTo_8"), 6, false); 
		}
	}

	/// <summary>
	/// Waits five seconds, unloads passengers, unloads crews on the following frame, then one
	/// second later files units into control groups, sets medkit and grenade roles and the grenade
	/// target prototypes, and moves everything to moveTo_0.
	/// </summary>
	internal void OnMainForceArrivedAtBeach(List<ServerUnit> reinforcementUnits)
	{
		DelayCall (5f, delegate {
			UnloadPassengers (reinforcementUnits);		

			DelayCallNextFrame (delegate {
				UnloadCrewFromTransporters(reinforcementUnits);
				DelayCall(1f, delegate {
					// create control groups and other things
					SeparateUnitsToControlGroups( reinforcementUnits, player1Infantry, player1CombatVehicles, player1All);
					AddMedkitUsers(player1Infantry.units);
					AddGrenadiers(player1Infantry.units);
					AddGrenadeTargetPrototype( new List<UnitPrototype>{type95, type97});
					MoveToPointWithFormation(player1All.units, GetLocation("L_autoTest_moveTo_0"), 6); 
				});
			});
		});
	}
}
