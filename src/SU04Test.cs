/*
 * Plays the SU04 mission as a scripted player for automated testing. On server start the core
 * group is fetched by name, unloaded, sorted into control groups and put on a supply operation.
 * Later unit groups either join the main force directly or go through HandleFrontReinforcement,
 * depending on their name and the current objective. objState advances only when objectives are
 * created and selects how marker callbacks respond: during objectives 1 to 3 a new marker's
 * location picks a left, middle or right flank, while objectives 4 and 6 react to specific
 * locations, and the obj6 flags decide whether delayed searches still run.
 */
using UnityEngine;
using System.Linq;
using System.Collections.Generic;


// Artificial Player script for Development tool , it is used to simulate player commands for testing specific mission
public class SU04Test : MissionTest
{
	// Define some Control Groups that we will fill up with units that we select at some certain condition
	private TestControlGroup player1CombatVehicles;
	private TestControlGroup player1Infantry;
	private TestControlGroup player1All;
	/// <summary>
	/// Receives support units chosen with flags (true, true, false) and feeds the supply
	/// operations; it is never added to player1All.
	/// </summary>
	private TestControlGroup player1Support;

	/// <summary>
	/// Set only in OnObjectiveCreated; nothing moves it back or forward when an objective is
	/// destroyed.
	/// </summary>
	private enum ObjectiveState
	{
		Start,
		Objective1,
		Objective2,
		Objective3,
		Objective4,
		Objective5,
		Objective6
	}
	private ObjectiveState objState = ObjectiveState.Start;

	/// <summary>
	/// Public fields Unity serializes; together they form the grenade target list registered when
	/// objective 1 starts.
	/// </summary>
	public UnitPrototype ge_pzivg;
	public UnitPrototype ge_tiger;
	public UnitPrototype ge_pziiim;
	public UnitPrototype ge_panther;
	public UnitPrototype ge_pzivd;
	public UnitPrototype ge_ferdinand;

	/// <summary>
	/// The three lists share no names, so a location maps to at most one flank in OnMarkerCreated.
	/// </summary>
	List<string> leftAttackLocationNames = new List<string>() { "L_obj1_2", "L_obj2_1" };
	List<string> middleAttackLocationNames = new List<string>() { "L_obj1_3", "L_obj2_3", "L_obj3_1" };
	/// <summary>
	/// Consulted only during objectives 1 to 3; L_obj4_1 is handled separately once objective 4 is
	/// active.
	/// </summary>
	List<string> righttackLocationNames = new List<string>() { "L_obj1_1", "L_obj2_2", "L_obj3_2", "L_obj4_1" };

	private void InitControlGroups()
	{
		// Create Control Groups as we need them
		player1CombatVehicles = this.CreateTestControlGroup();
		player1Infantry = this.CreateTestControlGroup();
		player1Support = this.CreateTestControlGroup();
		player1All = this.CreateTestControlGroup();
	}

	protected override void OnServerStart()
	{
		// Init Control Groups
		InitControlGroups();
		// Waits a frame and fetches the core group by name instead of waiting for a group
		// callback, then sorts 1 s after unloading so the passengers are in the list.
		DelayCallNextFrame(delegate ()
		{
			UnitGroup reinforcementGroup = GetUnitGroup("G_player1_Core");

			UnloadPassengers(reinforcementGroup.units);
			OpenHatches(reinforcementGroup.units);
			DelayCall(1f, delegate ()
			{
				List<ServerUnit> reinforcementUnits = reinforcementGroup.units;
				SeparateUnitsToControlGroups(reinforcementUnits, player1Infantry, player1CombatVehicles, null, player1Support, player1All);
				AddGrenadiers(player1Infantry.units);
				StartSupplyOperation(player1CombatVehicles.units, player1Support.units, true, true, 0.8f, 0.9f, 0.8f, 0.9f);
			});
		});
	}

	/// <summary>
	/// Same sorting as the per-group routine elsewhere, plus an optional tank group; every call in
	/// this class passes null for tankGroup, so tanks are only reached through the combat vehicle
	/// and all groups.
	/// </summary>
	private void SeparateUnitsToControlGroups(List<ServerUnit> reinforcementUnits, TestControlGroup infantryGroup = null, TestControlGroup combatVehicleGroup = null, TestControlGroup tankGroup = null, TestControlGroup supplyGroup = null, TestControlGroup allCombatGroup = null)
	{
		if (infantryGroup != null)
		{			
			infantryGroup.AddUnits(GetInfantryFromList(reinforcementUnits));
			AddMedkitUsers(GetInfantryFromList(reinforcementUnits));
		}

		if (combatVehicleGroup != null)
		{
			combatVehicleGroup.AddUnits(GetCombatVehiclesFromList(reinforcementUnits));
		}

		if (tankGroup != null)
		{
			tankGroup.AddUnits(GetTanksFromList(reinforcementUnits));
		}

		if(supplyGroup != null)
			supplyGroup.AddUnits(GetSupportFromList(reinforcementUnits, true, true, false));

		if (allCombatGroup != null)
		{
			allCombatGroup.AddUnits(GetCombatVehiclesFromList(reinforcementUnits));
			allCombatGroup.AddUnits(GetInfantryFromList(reinforcementUnits));
		}
	}

	internal override void OnObjectiveCreated(Objective obj)
	{
		string objName = obj.objectiveLogic.GetType().ToString();

		if (objName == "SU04_Obj1")
		{
			objState = ObjectiveState.Objective1;
			// Grenade targets are registered once, at objective 1, and kept for the rest of the
			// run.
			AddGrenadeTargetPrototype(new List<UnitPrototype>() { ge_pziiim, ge_pzivg, ge_panther, ge_tiger, ge_pzivd, ge_ferdinand });
		}

		else if (objName == "SU04_Obj2")
		{
			objState = ObjectiveState.Objective2;
		}

		else if (objName == "SU04_Obj3")
		{
			objState = ObjectiveState.Objective3;
		}

		else if (objName == "SU04_Obj4")
		{
			objState = ObjectiveState.Objective4;
		}

		else if (objName == "SU04_Obj5")
		{
			objState = ObjectiveState.Objective5;
		}

		else if (objName == "SU04_Obj6")
		{
			objState = ObjectiveState.Objective6;
			// On arriving at L_obj6a, infantry search searchLoc_3 unless the first objective 6
			// marker has already been destroyed.
			AttackMoveToPoint(player1All.units, GetLocation("L_obj6a").position, false, null, delegate (UnitGroup a)
			{
				if(!obj6firstMarkerDestroyed)
				{
					SearchOnLocation(player1Infantry.units, GetLocation("L_autoTest_searchLoc_3"));
				}
			}, 30f);
		}
	}

	/// <summary>
	/// Before objective 2 only the group's infantry move, twice toward the main force's center, and
	/// are sorted into infantry and all groups without medkit-free categories; later, the whole
	/// group unloads, drops towed anti-tank and AA units, moves twice and is fully sorted.
	/// </summary>
	private void HandleFrontReinforcement(UnitGroup reinforcementGroup)
	{
		if(objState == ObjectiveState.Objective1 || objState == ObjectiveState.Start)
		{
			// GetUnitListCenter is evaluated when each MoveToPoint is issued, so the second move
			// re-targets wherever the main force has got to by the time the first arrives.
			MoveToPoint(GetInfantryFromList(reinforcementGroup.units), GetUnitListCenter(player1All.units), false, null, delegate (UnitGroup a)
			{
				MoveToPoint(GetInfantryFromList(reinforcementGroup.units), GetUnitListCenter(player1All.units), false, null, delegate (UnitGroup b)
				{
					List<ServerUnit> reinforcementUnits = reinforcementGroup.units;
					SeparateUnitsToControlGroups(reinforcementUnits, player1Infantry, null, null, null, player1All);
					AddGrenadiers(player1Infantry.units);
				});
			});
		}

		else
		{
			UnloadPassengers(reinforcementGroup.units);
			OpenHatches(reinforcementGroup.units);
			DelayCall(1f, delegate ()
			{
				// Units of subtype TowedAntiTank or AA get an UnloadAllUnit command 1 s after the
				// general unload.
				var lowMaxWeight = reinforcementGroup.units.Where((u) => u.prototype.subtype == Subtype.TowedAntiTank || u.prototype.subtype == Subtype.AA).ToList();
				AddTestCommand(lowMaxWeight, new UnitCommand(UnitCommandType.UnloadAllUnit), false);
				DelayCall(1f, delegate ()
				{
					MoveToPoint(reinforcementGroup.units, GetUnitListCenter(player1All.units), false, null, delegate (UnitGroup a)
					{
						MoveToPoint(reinforcementGroup.units, GetUnitListCenter(player1All.units), false, null, delegate (UnitGroup b)
						{
							List<ServerUnit> reinforcementUnits = reinforcementGroup.units;
							SeparateUnitsToControlGroups(reinforcementUnits, player1Infantry, player1CombatVehicles, null, player1Support, player1All);
							AddGrenadiers(player1Infantry.units);
							// The running operation is stopped and restarted so the new one is
							// built from the enlarged vehicle and support groups.
							StopAllSupplyOperations();
							StartSupplyOperation(player1CombatVehicles.units, player1Support.units, true, true, 0.8f, 0.9f, 0.8f, 0.9f);
						});
					});
				});
			});
		}
	}

	internal override void OnMarkerCreated(Marker marker)
	{
		if (objState == ObjectiveState.Objective1 || objState == ObjectiveState.Objective2 || objState == ObjectiveState.Objective3)
		{
			// Not necessary but improves accuracy of location.IsInLocation() calls
			DelayCallNextFrame(delegate ()
			{
				// Scans every location known to GameLogic; the first location containing the
				// marker whose name appears in a flank list decides the orders and ends the loop,
				// and locations in no list are passed over.
				foreach (Location loc in MonoBehaviourSingleton<GameLogic>.instance.locations.Values)
				{
					if (loc.IsInLocation(marker.position))
					{
						if (leftAttackLocationNames.Contains(loc.locationName))
						{
							AttackMoveToPointWithFormation(player1Infantry.units, GetLocation("L_autoTest_moveTo_left_infantry"), 6, false);
							AttackMoveToPointWithFormation(player1CombatVehicles.units, GetLocation("L_autoTest_moveTo_left_tanks"), 6, false); break;
						}
						else if (middleAttackLocationNames.Contains(loc.locationName))
						{
							AttackMoveToPointWithFormation(player1Infantry.units, GetLocation("L_autoTest_moveTo_middle_infantry"), 6, false);
							AttackMoveToPointWithFormation(player1CombatVehicles.units, GetLocation("L_autoTest_moveTo_middle_tanks"), 6, false); break;
						}
						else if (righttackLocationNames.Contains(loc.locationName))
						{
							AttackMoveToPointWithFormation(player1Infantry.units, GetLocation("L_autoTest_moveTo_right_infantry"), 6, false);
							AttackMoveToPointWithFormation(player1CombatVehicles.units, GetLocation("L_autoTest_moveTo_right_tanks"), 6, false); break;
						}
					}
				}
			});
		}

		else if (objState == ObjectiveState.Objective4)
		{
			// During objective 4 a new marker at L_obj4_1 sends both groups to the right flank.
			if (GetLocation("L_obj4_1").IsInLocation(marker.position))
			{
				AttackMoveToPointWithFormation(player1Infantry.units, GetLocation("L_autoTest_moveTo_right_infantry"), 6, false);
				AttackMoveToPointWithFormation(player1CombatVehicles.units, GetLocation("L_autoTest_moveTo_right_tanks"), 6, false);
			}
		}		
	}

	internal override void OnMarkerDestroyed(Marker marker)
	{
		if (objState == ObjectiveState.Objective3)
		{
			// During objective 3 losing the L_obj3_2 marker swings both groups to the left flank.
			if (GetLocation("L_obj3_2").IsInLocation(marker.position))
			{
				AttackMoveToPointWithFormation(player1Infantry.units, GetLocation("L_autoTest_moveTo_left_infantry"), 6, false);
				AttackMoveToPointWithFormation(player1CombatVehicles.units, GetLocation("L_autoTest_moveTo_left_tanks"), 6, false);
			}
		}

		else if (objState == ObjectiveState.Objective4)
		{
			// During objective 4 a destroyed L_obj4_1 marker sends the force left and an L_obj4_2
			// marker sends it to the middle.
			if (GetLocation("L_obj4_1").IsInLocation(marker.position))
			{
				AttackMoveToPointWithFormation(player1Infantry.units, GetLocation("L_autoTest_moveTo_left_infantry"), 6, false);
				AttackMoveToPointWithFormation(player1CombatVehicles.units, GetLocation("L_autoTest_moveTo_left_tanks"), 6, false);
			}
			else if (GetLocation("L_obj4_2").IsInLocation(marker.position))
			{
				AttackMoveToPointWithFormation(player1Infantry.units, GetLocation("L_autoTest_moveTo_middle_infantry"), 6, false);
				AttackMoveToPointWithFormation(player1CombatVehicles.units, GetLocation("L_autoTest_moveTo_middle_tanks"), 6, false);
			}
		}

		else if (objState == ObjectiveState.Objective6)
		{
			// Objective 6 markers fall in order a, b, c; each destruction sets its flag and
			// advances to the next location, queuing a search that runs only if the next marker
			// still stands on arrival.
			if (GetLocation("L_obj6a").IsInLocation(marker.position))
			{
				obj6firstMarkerDestroyed = true;
				AttackMoveToPoint(player1All.units, GetLocation("L_obj6b").position, false, null, delegate (UnitGroup a)
				{
					if (!obj6secondMarkerDestroyed)
					{
						SearchOnLocation(player1Infantry.units, GetLocation("L_autoTest_searchLoc_1"));
					}
				}, 30f);
			}

			else if(GetLocation("L_obj6b").IsInLocation(marker.position))
			{
				obj6secondMarkerDestroyed = true;
				AttackMoveToPoint(player1All.units, GetLocation("L_obj6c").position, false, null, delegate (UnitGroup a)
				{
					if (!obj6thirdMarkerDestroyed)
					{
						SearchOnLocation(player1Infantry.units, GetLocation("L_autoTest_searchLoc_2"));
					}
				}, 30f);
			}
			
			else if (GetLocation("L_obj6c").IsInLocation(marker.position))
			{
				obj6thirdMarkerDestroyed = true;
			}
			
		}
	}
	
	internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
	{
		// Case-sensitive substring match: any name containing "reinf" joins the main force after
		// one move to its center, without restarting the supply operation; all other groups go
		// through HandleFrontReinforcement.
		if(reinforcementGroup.name.Contains("reinf"))
		{
			UnloadPassengers(reinforcementGroup.units);
			OpenHatches(reinforcementGroup.units);
			DelayCall(1f, delegate ()
			{
				MoveToPoint(reinforcementGroup.units, GetUnitListCenter(player1All.units), false, null, delegate (UnitGroup a)
				{
					List<ServerUnit> reinforcementUnits = reinforcementGroup.units;
					SeparateUnitsToControlGroups(reinforcementUnits, player1Infantry, player1CombatVehicles, null, player1Support, player1All);
					AddGrenadiers(player1Infantry.units);
				});
			});
		}
		else
		{
			HandleFrontReinforcement(reinforcementGroup);
		}
	}

	/// <summary>
	/// Default to false; set in the objective 6 branch of OnMarkerDestroyed and read by the delayed
	/// search callbacks.
	/// </summary>
	bool obj6firstMarkerDestroyed;
	bool obj6secondMarkerDestroyed;
	bool obj6thirdMarkerDestroyed;

}
