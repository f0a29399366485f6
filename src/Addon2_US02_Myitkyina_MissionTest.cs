/*
 * Walks player 0's core and reinforcement units through a chain of named test locations. Objective
 * creation starts each leg, and each time a grouped player 0 unit enters an active checkpoint,
 * that checkpoint is deactivated and the units are sent on to the next one. The core path runs
 * Loc_Test_1, 2, 2a, 2b, 3 and 3a; from Loc_Test_4 and again from Loc_Test_6 to 9, the
 * reinforcement units follow the same orders. The unit lists are taken from the two named groups
 * once at server start.
 */
using UnityEngine;
using System.Collections.Generic;

public class Addon2_US02_Myitkyina_MissionTest : MissionTest
{
	List<ServerUnit> testCoreUnits;
	List<ServerUnit> testReinfUnits;

	protected override void OnServerStart()
	{
		// Both groups are looked up by name at start, so orders below go to these lists rather
		// than to whatever group triggered a callback.
		testCoreUnits = GetUnitGroup("G_player1_Core").units;
		testReinfUnits = GetUnitGroup("G_player1_Reinf_1").units;

		// Loc_Test_3a is never activated here; it serves only as a destination.
		GetLocation("Loc_Test_1").activeLocation = true;
		GetLocation("Loc_Test_2").activeLocation = true;
		GetLocation("Loc_Test_2a").activeLocation = true;
		GetLocation("Loc_Test_2b").activeLocation = true;
		GetLocation("Loc_Test_3").activeLocation = true;
		GetLocation("Loc_Test_4").activeLocation = true;
		GetLocation("Loc_Test_5").activeLocation = true;
		GetLocation("Loc_Test_6").activeLocation = true;
		GetLocation("Loc_Test_7").activeLocation = true;
		GetLocation("Loc_Test_8").activeLocation = true;
		GetLocation("Loc_Test_9").activeLocation = true;
	}

	protected override void OnServerUpdate ()
	{
		if (MonoBehaviourSingleton<GameLogic>.instance.frameCount % 20 != 0) {
			return;
		}
	}

	internal override void OnObjectiveCreated(Objective obj)
	{
		System.String objectiveName = obj.objectiveLogic.GetType ().ToString ();
		// The objective names differ, so at most one of these independent checks matches.
		if (objectiveName == "Addon2_US02_Myitkyina_Obj1") {
			AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_1").position);
		} 
		if (objectiveName == "Addon2_US02_Myitkyina_Obj2") {
			AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_4").position);
		} 
		if (objectiveName == "Addon2_US02_Myitkyina_Obj3") {
			AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_6").position);
			AttackMoveToPoint(testReinfUnits, GetLocation("Loc_Test_6").position);
		} 

	}
	internal override void OnUnitEnteredLocation (string locationName, global::ServerUnit unit)
	{
		// Units outside any group and units of other players are ignored, so a checkpoint triggers
		// on any grouped player 0 unit, core or reinforcement.
		if (unit.unitGroup == null) {
			return;
		}
		if (unit.state.player != 0) {
			return;
		}
		if (locationName == "Loc_Test_1")
		{
			GetLocation(locationName).activeLocation = false; // Once only
			AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_2").position);

		}
		if (locationName == "Loc_Test_2")
		{
			GetLocation(locationName).activeLocation = false; // Once only
			AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_2a").position);
		}
		if (locationName == "Loc_Test_2a")
		{
			GetLocation(locationName).activeLocation = false; // Once only
			AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_2b").position);
		}
		if (locationName == "Loc_Test_2b")
		{
			GetLocation(locationName).activeLocation = false; // Once only
			AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_3").position);
		}
		if (locationName == "Loc_Test_3")
		{
			GetLocation(locationName).activeLocation = false; // Once only
			AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_3a").position);
		}
		if (locationName == "Loc_Test_4")
		{
			GetLocation(locationName).activeLocation = false; // Once only
			AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_5").position);

			AttackMoveToPoint(testReinfUnits, GetLocation("Loc_Test_5").position);
		}
		if (locationName == "Loc_Test_6")
		{
			GetLocation(locationName).activeLocation = false; // Once only
			AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_7").position);
			AttackMoveToPoint(testReinfUnits, GetLocation("Loc_Test_7").position);
		}
		if (locationName == "Loc_Test_7")
		{
			GetLocation(locationName).activeLocation = false; // Once only
			AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_8").position);
			AttackMoveToPoint(testReinfUnits, GetLocation("Loc_Test_8").position);
		}
		if (locationName == "Loc_Test_8")
		{
			GetLocation(locationName).activeLocation = false; // Once only
			AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_9").position);
			AttackMoveToPoint(testReinfUnits, GetLocation("Loc_Test_9").position);
		}

	}

	internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
	{
		// Orders testReinfUnits, captured at start, not the units of the arriving group, to
		// Loc_Test_4.
		if (reinforcementGroup.name == "G_player1_Reinf_1")
		{
			AttackMoveToPoint(testReinfUnits, GetLocation("Loc_Test_4").position);

		}

	}
}
