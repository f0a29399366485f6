/*
 * Drives a player-side test run of a convoy mission through game callbacks. Each arriving
 * reinforcement group is sorted into cumulative control groups for infantry, combat vehicles,
 * supply and all units. Orders are then given to those groups or to the convoy's supply vehicle.
 * objectiveState follows objective creation and destruction, and it gates the air-strike and
 * marker reactions. Entry triggers respond only to the supply vehicle, whose location entries move
 * the vehicle and infantry groups forward.
 */
using System.Collections.Generic;
using System.Linq;

public class Addon4_AX01_Sidi_MissionTest : MissionTest
{
	/// <summary>
	/// These groups are created empty at server start, and every arrival adds units to them. Later
	/// orders therefore reach every unit gathered so far, not just the group that has just arrived.
	/// </summary>
	MissionTest.TestControlGroup player1AllInfantry;
	MissionTest.TestControlGroup player1AllCombatVehicles;
	MissionTest.TestControlGroup player1AllSupply;
	MissionTest.TestControlGroup player1All;

	/// <summary>
	/// This is the first unit of G_supplyConvoy. The infantry follow it, and it is the only unit
	/// whose location entries trigger orders.
	/// </summary>
	ServerUnit supplyVehicle;
	/// <summary>
	/// Moves from Start through Objective_1 and Objective_2 to End.
	/// </summary>
	ObjectiveState objectiveState = ObjectiveState.Start;

	public UnitPrototype matilda_i;
	public UnitPrototype gb_cruiser;

	/// <summary>
	/// Splits the units into support, combat-vehicle and infantry lists and adds each list to the
	/// matching group if that group is non-null. allCombatGroup gets all three lists, support
	/// first. Infantry-only arrivals, for example, pass null for the vehicle and supply groups.
	/// </summary>
	void SeparateUnitsToControlGroups(List<ServerUnit> reinforcementUnits,
		TestControlGroup infantryGroup = null, TestControlGroup combatVehicleGroup = null, TestControlGroup supplyGroup = null, TestControlGroup allCombatGroup = null)
	{
		List<ServerUnit> sortedSupport = GetSupportFromList (reinforcementUnits);
		List<ServerUnit> sortedCombat = GetCombatVehiclesFromList (reinforcementUnits, true);
		List<ServerUnit> sortedInfantry = GetInfantryFromList (reinforcementUnits);

		if (infantryGroup != null)
		{
			infantryGroup.AddUnits (sortedInfantry);
		}
		if (combatVehicleGroup != null)
		{
			combatVehicleGroup.AddUnits (sortedCombat);
		}
		if (supplyGroup != null)
		{
			supplyGroup.AddUnits (sortedSupport);
		}
		if (allCombatGroup != null)
		{
			allCombatGroup.AddUnits (sortedSupport);
			allCombatGroup.AddUnits (sortedCombat);
			allCombatGroup.AddUnits (sortedInfantry);
		}
	}

	protected override void OnServerStart()
	{
		player1AllInfantry = CreateTestControlGroup ();
		player1AllCombatVehicles = CreateTestControlGroup ();
		player1AllSupply = CreateTestControlGroup ();
		player1All = CreateTestControlGroup ();
		// G_supplyConvoy must hold at least one unit when the server starts, because [0] on an
		// empty list throws.
		supplyVehicle = GetUnitGroup ("G_supplyConvoy").units [0];
	}

	protected override void OnServerUpdate()
	{
	}
		
	internal override void OnObjectiveCreated(Objective obj)
	{
		string objName = obj.objectiveLogic.GetType().ToString();
		if (objName == "Addon4_AX01_Sidi_OBJ1")
		{
			objectiveState = ObjectiveState.Objective_1;
		}
		else if (objName == "Addon4_AX01_Sidi_OBJ2")
		{
			objectiveState = ObjectiveState.Objective_2;
		}
	}

	internal override void OnObjectiveDestroyed(Objective obj)
	{
		string objName = obj.objectiveLogic.GetType().ToString();
		if (objName == "Addon4_AX01_Sidi_OBJ2")
		{
			// Only the destruction of OBJ2 ends the run, and destroying any other objective leaves
			// the state unchanged.
			objectiveState = ObjectiveState.End;
		}
	}

	internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
	{
		if (reinforcementGroup.name == "G_player1_Starter")
		{
			List<ServerUnit> reinforcementUnits = reinforcementGroup.units;
			SeparateUnitsToControlGroups (reinforcementUnits, player1AllInfantry, null, null, player1All);
			// The starting infantry are told to follow the supply vehicle.
			UnitCommand followCommand = new UnitCommand (UnitCommandType.FollowUnit);
			followCommand.targetUnit = supplyVehicle;
			AddTestCommand (player1AllInfantry.units, followCommand);
		}
		else if (reinforcementGroup.name == "G_player1_supplyDepo_1_Infantry")
		{
			List<ServerUnit> reinforcementUnits = reinforcementGroup.units;
			SeparateUnitsToControlGroups (reinforcementUnits, player1AllInfantry, null, null, player1All);
			foreach (ServerUnit unit in reinforcementGroup.units)
			{
				// Infantry from the depots are put into control group 1 as well as the test
				// groups.
				unit.state.controlGroupID = ControlGroupID.Group1;
			}
		}
		else if (reinforcementGroup.name == "G_player1_supplyDepo_1")
		{
			UnitCommand loadCommand = new UnitCommand (UnitCommandType.LoadUnit);
			loadCommand.targetUnit = GetUnitByName ("IT_SPAA_SPA35_desert_supplyPoint_1");
			// Tank crew are first ordered to load into the named depot unit. The whole group is
			// sorted 5 s later, and the move orders then go to all accumulated infantry and
			// vehicles.
			IEnumerable<ServerUnit> engiUnits = (from u in reinforcementGroup.units where u.prototype.subtype == Subtype.TankCrew select u);
			AddTestCommand (engiUnits.ToList(), loadCommand);

			DelayCall (5f, delegate()
			{
				SeparateUnitsToControlGroups(reinforcementGroup.units, 
					player1AllInfantry, player1AllCombatVehicles, player1AllSupply, player1All);
					
				MoveToPointWithFormation(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_1"), 6);
				MoveToPointWithFormation(player1AllCombatVehicles.units, GetLocation("L_autoTest_moveTo_2"), 6);
			});
		}
		else if (reinforcementGroup.name == "G_player1_supplyDepo_2")
		{
			SeparateUnitsToControlGroups (reinforcementGroup.units, player1AllInfantry, player1AllCombatVehicles, player1AllSupply, player1All);
		}
		else if (reinforcementGroup.name == "G_player1_supplyDepo_2_Infantry")
		{
			List<ServerUnit> reinforcementUnits = reinforcementGroup.units;
			SeparateUnitsToControlGroups (reinforcementUnits, player1AllInfantry, null, null, player1All);
			foreach (ServerUnit unit in reinforcementGroup.units)
			{
				unit.state.controlGroupID = ControlGroupID.Group1;
			}

			// These orders also move infantry and vehicles that arrived earlier, because the
			// groups accumulate units.
			MoveToPointWithFormation(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_3"), 6);
			MoveToPointWithFormation(player1AllCombatVehicles.units, GetLocation("L_autoTest_moveTo_4"), 6);
		}
		else if (reinforcementGroup.name == "G_player1_Core")
		{
			SeparateUnitsToControlGroups (reinforcementGroup.units, player1AllInfantry, player1AllCombatVehicles, player1AllSupply, player1All);
			AttackMoveToPointWithFormation (player1All.units, GetLocation ("L_autoTest_moveTo_11"), 6);
			// 45 s after the core arrives, everything attack-moves to moveTo_9 with a callback
			// that makes the infantry search a location. A heavy bomber strike follows, and the
			// infantry gain grenadiers aimed at the two tank prototypes.
			DelayCall (45f, delegate() {
				AttackMoveToPoint (player1All.units, GetLocation ("L_autoTest_moveTo_9").position, 
					false, null, delegate(UnitGroup uGroup) {
					SearchOnLocation (player1AllInfantry.units, GetLocation ("L_autoTest_searchLoc_1"));
				}, 30f);
				CallAirStrike (AircraftType.HeavyBomber, GetLocation ("L_autoTest_airStrike_2"));
				AddGrenadiers(player1AllInfantry.units);
				AddGrenadeTargetPrototype(new List<UnitPrototype>() { gb_cruiser, matilda_i });
			});
		}
		else if (reinforcementGroup.name == "G_player1_RefillGroup")
		{
			SeparateUnitsToControlGroups (reinforcementGroup.units, player1AllInfantry, player1AllCombatVehicles, player1AllSupply, player1All);
		}
	}

	internal override void OnAirSupportRecievedForPlayer(AircraftType type, int reserve, int supply)
	{
		// Tactical bombers are used automatically only while Objective_1 is active.
		if (objectiveState == ObjectiveState.Objective_1 && type == AircraftType.TacBomber)
		{
			CallAirStrike (type, GetLocation ("L_autoTest_airStrike_1"));
		}
	}

	internal override void OnMarkerCreated(Marker marker)
	{
		if (objectiveState == ObjectiveState.Objective_1)
		{
			// The branches are tested in order, so a size-0 Defend marker stops the infantry. The
			// resupply branch is reached only by a Defend marker of non-zero size placed at
			// L_unitsToResupply.
			if (marker.type == MarkerType.Move && marker.size == 0)
			{
				UnitCommand followCommand = new UnitCommand (UnitCommandType.FollowUnit);
				followCommand.targetUnit = supplyVehicle;
				AddTestCommand (player1AllInfantry.units, followCommand);
			}
			else if (marker.type == MarkerType.Defend && marker.size == 0)
			{
				StopUnits (player1AllInfantry.units);
			}
			else if (marker.type == MarkerType.Defend && marker.position == GetLocation ("L_unitsToResupply").position)
			{
				MoveToPointWithFormation (player1AllInfantry.units, GetLocation ("L_autoTest_moveTo_7"), 6);
				MoveToPointWithFormation (player1AllCombatVehicles.units, GetLocation ("L_autoTest_moveTo_8"), 6);
			}
		}
	}

	internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		// This compares the entering unit with the reference stored at start, so entries by any
		// other unit are ignored.
		if (unit == supplyVehicle)
		{
			if (locationName == "L_Convoy_AttackTrigger_2")
			{
				MoveToPointWithFormation (player1AllCombatVehicles.units, GetLocation ("L_autoTest_moveTo_5"), 6);
				MoveToPointWithFormation (player1AllInfantry.units, GetLocation ("L_autoTest_moveTo_5"), 6);
			}
			else if (locationName == "L_Convoy_AttackTrigger_3")
			{
				MoveToPointWithFormation (player1AllCombatVehicles.units, GetLocation ("L_autoTest_moveTo_10"), 6);
			}
			else if (locationName == "L_Convoy_AttackTrigger_5")
			{
				MoveToPointWithFormation (player1AllCombatVehicles.units, GetLocation ("L_autoTest_moveTo_6"), 6);
			}
		}
	}


	/// <summary>
	/// The objective stages the test advances through, starting at Start.
	/// </summary>
	enum ObjectiveState {Start, Objective_1, Objective_2, End};
}
