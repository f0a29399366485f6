/*
 * Drives an automated play-through of one mission by reacting to server start, objective creation
 * and success, marker destruction and the arrival of named unit groups, each time ordering units
 * to named locations. Arriving groups are sorted by unit type into control groups that persist
 * across callbacks, so later orders also reach units from earlier groups. The control groups are
 * created in OnServerStart and every other callback dereferences them, so that must run first. The
 * obj4Completed flag, set on success of the Obj4 objective, is read inside the delayed move chain
 * for G_jp_front2 to decide whether a search is still issued.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public class Addon2_JP05_Okinawa_MissionTest : MissionTest
{
	/// <summary>
	/// Units accumulate here from every group routed to it; nothing in this class removes them.
	/// </summary>
	TestControlGroup player1Infantry;
	TestControlGroup player1CombatVehicles;
	TestControlGroup player1TowedAntiTank;
	TestControlGroup player1Supply;
	TestControlGroup player1All;
	TestControlGroup player1NorthInfantry;

	/// <summary>
	/// Given to AddGrenadeTargetPrototype when the core group arrives.
	/// </summary>
	public UnitPrototype us_shermann;
	public UnitPrototype us_shermann_fire;

	/// <summary>
	/// Starts false; once set it suppresses the search step at the end of the G_jp_front2 move
	/// chain.
	/// </summary>
	bool obj4Completed;

	/// <summary>
	/// Splits the units with four category filters and appends each category to its matching group,
	/// skipping any group passed as null. The allUnits group receives all four categories even when
	/// the typed group is null; for G_jp_front2, combat vehicles and supply units reach player1All
	/// but not player1CombatVehicles or player1Supply. A unit matching none of the filters is added
	/// to no group.
	/// </summary>
	void SeparateUnitsToControlGroups( List<ServerUnit> reinforcementUnits, TestControlGroup infantryGroup = null, TestControlGroup combatVehicles = null, TestControlGroup towedAntiTank = null, TestControlGroup supplyVehicles = null, TestControlGroup allUnits = null)
	{
		List<ServerUnit> allInfantry = GetInfantryFromList(reinforcementUnits);
		List<ServerUnit> allCombatVehicles = GetCombatVehiclesFromList(reinforcementUnits);
		List<ServerUnit> allTowedAntitank = GetTowedAntiTankFromList(reinforcementUnits);
		List<ServerUnit> supplyUnits = GetSupportFromList(reinforcementUnits);

		if (infantryGroup != null)
			infantryGroup.AddUnits(allInfantry);

		if (combatVehicles != null)
			combatVehicles.AddUnits(allCombatVehicles);

		if (towedAntiTank != null)
			towedAntiTank.AddUnits(allTowedAntitank);

		if (supplyVehicles != null)
			supplyVehicles.AddUnits(supplyUnits);

		if (allUnits != null)
		{
			allUnits.AddUnits(allInfantry);
			allUnits.AddUnits(allCombatVehicles);
			allUnits.AddUnits(supplyUnits);
			allUnits.AddUnits(allTowedAntitank);
		}
	}

	protected override void OnServerStart()
	{
		// Each callback below uses these groups without a null check.
		player1Infantry = CreateTestControlGroup();
		player1CombatVehicles = CreateTestControlGroup();
		player1TowedAntiTank = CreateTestControlGroup();
		player1All = CreateTestControlGroup();
		player1Supply = CreateTestControlGroup();
		player1NorthInfantry = CreateTestControlGroup();
	}

	internal override void OnObjectiveSucceeded(Objective obj)
	{
		// Objectives are identified by the string form of their logic object's runtime type, so
		// the comparisons below match only that exact type name.
		var objectiveName = obj.objectiveLogic.GetType ().ToString ();
		// Obj4 success sends infantry and vehicles on to moveTo_8, the same point Obj5 creation
		// targets; Obj5 success then advances them to moveTo_9 and the supply units to moveTo_12.
		if (objectiveName == "Addon2_JP05_Okinawa_Obj4") {
			obj4Completed = true;
			MoveToPointWithFormation (player1Infantry.units, GetLocation ("L_autoTest_moveTo_8"), 6);
			MoveToPointWithFormation (player1CombatVehicles.units, GetLocation ("L_autoTest_moveTo_8"), 6);
		} else if (objectiveName == "Addon2_JP05_Okinawa_Obj5") {
			MoveToPointWithFormation (player1Infantry.units, GetLocation ("L_autoTest_moveTo_9"), 6);
			MoveToPointWithFormation (player1CombatVehicles.units, GetLocation ("L_autoTest_moveTo_9"), 6);
			MoveToPointWithFormation (player1Supply.units, GetLocation ("L_autoTest_moveTo_12"), 6);
		}
	}

	internal override void OnObjectiveCreated(Objective obj)
	{
		var objectiveName = obj.objectiveLogic.GetType ().ToString ();
		// Obj2 creation moves the fighting units to moveTo_4 and the supply units to the separate
		// point moveTo_5.
		if (objectiveName == "Addon2_JP05_Okinawa_Obj2") {
			MoveToPointWithFormation (player1Infantry.units, GetLocation ("L_autoTest_moveTo_4"), 6);
			MoveToPointWithFormation (player1CombatVehicles.units, GetLocation ("L_autoTest_moveTo_4"), 6);
			MoveToPointWithFormation (player1Supply.units, GetLocation ("L_autoTest_moveTo_5"), 6);
		} else if (objectiveName == "Addon2_JP05_Okinawa_Obj5") {
			MoveToPointWithFormation (player1Infantry.units, GetLocation ("L_autoTest_moveTo_8"), 6);
			MoveToPointWithFormation (player1CombatVehicles.units, GetLocation ("L_autoTest_moveTo_8"), 6);
		}
	}

	internal override void OnMarkerDestroyed(Marker marker)
	{
		// The destroyed marker is identified by its position matching a named location's position,
		// not by a name.
		if(marker.position == GetLocation ("L_obj1_def1").position)
		{
			MoveToPointWithFormation(player1TowedAntiTank.units, GetLocation("L_autoTest_moveTo_2"), 6, false); 
			MoveToPointWithFormation(player1Infantry.units, GetLocation("L_autoTest_moveTo_2"), 6, false); 
			MoveToPointWithFormation(player1CombatVehicles.units, GetLocation("L_autoTest_moveTo_2"), 6, false); 
		}
		else if(marker.position == GetLocation ("L_obj1_def2").position)
		{
			MoveToPointWithFormation(player1CombatVehicles.units, GetLocation("L_autoTest_moveTo_3"), 6, false); 
			MoveToPointWithFormation(player1Infantry.units, GetLocation("L_autoTest_moveTo_3"), 6, false); 
			// After the second defence point falls, the towed anti-tank guns go to moveTo_4 while
			// infantry and vehicles stop at moveTo_3.
			MoveToPointWithFormation(player1TowedAntiTank.units, GetLocation("L_autoTest_moveTo_4"), 6, false); 
		}
	}

	internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
	{
		// The core group needs several steps in order: passengers are unloaded and towed artillery
		// gets UnloadAllUnit now, crews are unloaded from transporters on the next frame, and only
		// one second after that are the units classified, given medkit and grenade roles, and sent
		// to moveTo_1.
		if(reinforcementGroup.name == "G_player1_Core")
		{
			UnloadPassengers (reinforcementGroup.units);

			foreach (var unit in reinforcementGroup.units) {
				// Only towed artillery gets the UnloadAllUnit command; other subtypes depend on
				// the UnloadPassengers call above.
				if (unit.prototype.subtype == Subtype.TowedArtillery) {
					var cmd = new UnitCommand (UnitCommandType.UnloadAllUnit);
					AddTestCommand(unit, cmd);
				}
			}

			DelayCallNextFrame (delegate {
				UnloadCrewFromTransporters(reinforcementGroup.units);
				DelayCall(1f, delegate {
					
					// create control groups and other things
					SeparateUnitsToControlGroups( reinforcementGroup.units, player1Infantry, player1CombatVehicles, player1TowedAntiTank, player1Supply, player1All);
					AddMedkitUsers(player1Infantry.units);
					AddGrenadiers(player1Infantry.units);
					AddGrenadeTargetPrototype(new List<UnitPrototype>{us_shermann, us_shermann_fire});
					MoveToPointWithFormation(player1TowedAntiTank.units, GetLocation("L_autoTest_moveTo_1"), 6, false); 
					MoveToPointWithFormation(player1Infantry.units, GetLocation("L_autoTest_moveTo_1"), 6, false); 
					MoveToPointWithFormation(player1CombatVehicles.units, GetLocation("L_autoTest_moveTo_1"), 6, false); 
						
				});
			});
		}
		else if(reinforcementGroup.name == "G_allyObj3")
		{
			// create control groups and other things
			SeparateUnitsToControlGroups( reinforcementGroup.units, player1Infantry, player1CombatVehicles, player1TowedAntiTank, player1Supply, player1All);
			AddMedkitUsers(player1Infantry.units);
			// Grenade target searching started for the core group is stopped once this group
			// arrives.
			StopGrenadeTargetSearch();
			DelayCall(1f, delegate {
				MoveToPointWithFormation(player1Infantry.units, GetLocation("L_autoTest_moveTo_4"), 6, false); 
				MoveToPointWithFormation(player1CombatVehicles.units, GetLocation("L_autoTest_moveTo_4"), 6, false); 
				MoveToPointWithFormation(player1TowedAntiTank.units, GetLocation("L_autoTest_moveTo_4"), 6, false); 
			});
		}
		else if(reinforcementGroup.name == "G_jp_front2")
		{
			// create control groups and other things
			SeparateUnitsToControlGroups( reinforcementGroup.units, player1Infantry, null, player1TowedAntiTank, null, player1All);
			AddMedkitUsers(player1Infantry.units);
			DelayCall(1f, delegate {
				MoveToPointWithFormation(player1TowedAntiTank.units, GetLocation("L_autoTest_moveTo_11"), 6, false); 
				// Copies the infantry list so that adding the vehicles does not change
				// player1Infantry.units; units that join either group later are not in this
				// snapshot.
				var movingUnits = new List<ServerUnit> (player1Infantry.units);
				movingUnits.AddRange (player1CombatVehicles.units);
				// Three-stage chain: move to moveTo_6, then attack-move to moveTo_7, then search
				// L_autoTest_search_1, but only if Obj4 has not succeeded by the time the attack
				// move's callback runs.
				MoveToPointWithFormation(movingUnits, GetLocation("L_autoTest_moveTo_6"), 6, false, null, delegate {
					// attack move
					AttackMoveToPointWithFormation(movingUnits, GetLocation("L_autoTest_moveTo_7"), 6, false, null, delegate {
						// search for enemies
						if (!obj4Completed) {
							SearchOnLocation(player1Infantry.units, GetLocation("L_autoTest_search_1"));
						}
					}, 20f);
				}, 20f);
			});
		}
		else if(reinforcementGroup.name == "G_jp_front1a")
		{
			// Only the infantry are kept in a control group; the towed anti-tank guns are picked
			// straight from the group by subtype and moved separately.
			SeparateUnitsToControlGroups (reinforcementGroup.units, player1NorthInfantry);
			AddMedkitUsers (player1NorthInfantry.units);
			var towedUnits = new List<ServerUnit>(from u in reinforcementGroup.units where u.prototype.subtype == Subtype.TowedAntiTank select u);
			MoveToPointWithFormation (towedUnits, GetLocation ("L_autoTest_moveTo_11"), 6);
			var northInfawaiting = new List<ServerUnit>(from u in reinforcementGroup.units where u.prototype.IsInfantry() select u);
			MoveToPointWithFormation(northInfawaiting, GetLocation("L_autoTest_moveTo_10"), 6);

		}
		else if(reinforcementGroup.name == "G_allyObj6")
		{
			foreach(var unit in reinforcementGroup.units)
			{
				// Only towed artillery whose name contains 105mm is unloaded; other towed
				// artillery in the group gets no unload command.
				if(unit.prototype.subtype == Subtype.TowedArtillery && unit.name.Contains ("105mm"))
				{
					UnitCommand cmd = new UnitCommand( UnitCommandType.UnloadAllUnit);
					AddTestCommand(unit, cmd);
				}
			}
			DelayCall(1f, delegate {
			// create control groups and other things
			SeparateUnitsToControlGroups( reinforcementGroup.units, null, player1CombatVehicles, player1TowedAntiTank, player1Supply, player1All);
			SeparateUnitsToControlGroups (reinforcementGroup.units, player1NorthInfantry);
			AddMedkitUsers (player1NorthInfantry.units);
			MoveToPointWithFormation(player1NorthInfantry.units, GetLocation("L_autoTest_moveTo_10"), 6);

			// Every unit of this group that is not in player1NorthInfantry, including towed
			// artillery and vehicles, is sent to moveTo_9.
			var northAid = new List<ServerUnit>(from u in reinforcementGroup.units where !player1NorthInfantry.units.Contains(u) select u).ToList ();
			MoveToPointWithFormation(northAid, GetLocation("L_autoTest_moveTo_9"), 6);

			// Towed artillery is also in northAid, so it receives this second order to moveTo_12
			// after the one to moveTo_9.
			var towedArtillery = new List<ServerUnit>(from u in reinforcementGroup.units where u.prototype.subtype ==  Subtype.TowedArtillery select u).ToList ();
			MoveToPointWithFormation(towedArtillery, GetLocation("L_autoTest_moveTo_12"), 6);


			// Filters the whole accumulated vehicle group, not just this arrival, keeping light
			// tanks whose name contains Soko-Sagyo-Ki; they drive to moveTo_14 and then on to
			// moveTo_13.
			var movingTanks = new List<ServerUnit>(from u in player1CombatVehicles.units where u.name.Contains ("Soko-Sagyo-Ki") && u.prototype.subtype == Subtype.LightTank select u).ToList ();

			MoveToPointWithFormation(movingTanks, GetLocation("L_autoTest_moveTo_14"), 6, false, null, delegate {
				MoveToPointWithFormation(movingTanks, GetLocation("L_autoTest_moveTo_13"), 6);
			});
			});
		}
		else if(reinforcementGroup.name == "G_jp_front1b")
		{
			// create control groups and other things
			SeparateUnitsToControlGroups( reinforcementGroup.units, player1NorthInfantry, null, null, null, null);
			AddMedkitUsers(player1NorthInfantry.units);

			// Only infantry is recorded, but the move order covers every unit in the group.
			MoveToPointWithFormation(reinforcementGroup.units, GetLocation("L_autoTest_moveTo_10"), 6);


		}
		else if(reinforcementGroup.name == "G_jp_front1c")
		{
			// create control groups and other things
			SeparateUnitsToControlGroups( reinforcementGroup.units, player1NorthInfantry, null, null, null, null);
			AddMedkitUsers(player1NorthInfantry.units);

			MoveToPointWithFormation(reinforcementGroup.units, GetLocation("L_autoTest_moveTo_10"), 6);


		}
		else if(reinforcementGroup.name.Contains ("G_reinfObj3"))
		{
			// create control groups and other things
			SeparateUnitsToControlGroups( reinforcementGroup.units, player1Infantry, player1CombatVehicles, player1TowedAntiTank, player1Supply, player1All);
			AddMedkitUsers(player1Infantry.units);

			MoveToPointWithFormation(reinforcementGroup.units, GetLocation("L_autoTest_moveTo_4"), 6);

		}

	}
}
