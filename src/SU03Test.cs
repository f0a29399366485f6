/*
 * Plays the SU03 mission as a scripted player for automated testing, reacting to engine callbacks:
 * unit groups arriving, air support becoming available, objectives being created or destroyed, and
 * markers appearing or disappearing. Arriving units are sorted into test control groups, and each
 * callback issues move, attack-move, supply or search orders, often chained through arrival
 * callbacks and DelayCall timers. objState is set by the objective callbacks and gates the marker
 * reactions in OnMarkerDestroyed. The obj4Marker flags let a pending delayed search be skipped
 * once the next hall marker has already fallen. OnServerStart must create the control groups
 * before any other callback uses them.
 */
using UnityEngine;
using System.Linq;
using System.Collections.Generic;


// Artificial Player script for Development tool , it is used to simulate player commands for testing specific mission
public class SU03Test : MissionTest
{
	// Define some Control Groups that we will fill up with units that we select at some certain condition
	private TestControlGroup player1SouthAll;
	/// <summary>
	/// The south and north groups only hold the two starter infantry groups; when SU03_Obj1 is
	/// destroyed their units are merged into the main groups below and the three groups are
	/// disbanded.
	/// </summary>
	private TestControlGroup player1SouthInfantry;
	private TestControlGroup player1NorthAll;

	/// <summary>
	/// Long-lived groups fed by the core group, Reinforcement 1 and the starter merge; most later
	/// orders target player1All, which never receives supply units.
	/// </summary>
	private TestControlGroup player1All;
	private TestControlGroup player1Infantry;
	private TestControlGroup player1CombatVehicles;
	private TestControlGroup player1Supply;

	/// <summary>
	/// Only Objective3 and Objective4 are read, in OnMarkerDestroyed; the other values are only
	/// recorded.
	/// </summary>
	private enum ObjectiveState
	{
		Start,
		Objective1,
		Objective2,
		Objective3,
		Objective4
	}
	private ObjectiveState objState = ObjectiveState.Start;
	/// <summary>
	/// Set on the first air support notification, so exactly one heavy bomber strike is called for
	/// the whole run however often support arrives.
	/// </summary>
	private bool bombersSent = false;

	private void InitControlGroups()
	{
		// Create Control Groups as we need them
		player1SouthAll = this.CreateTestControlGroup();
		player1SouthInfantry = this.CreateTestControlGroup();
		player1NorthAll = this.CreateTestControlGroup();

		player1All = this.CreateTestControlGroup();
		player1Infantry = this.CreateTestControlGroup();
		player1CombatVehicles = this.CreateTestControlGroup();
		player1Supply = this.CreateTestControlGroup();
	}

	/// <summary>
	/// Adds units from the list to each non-null group: infantry (also registered as medkit users),
	/// combat vehicles, supply units chosen with flags (true, false, false), and, for
	/// allCombatGroup, combat vehicles plus infantry. Passing null skips that category, and supply
	/// units never reach allCombatGroup.
	/// </summary>
	private void SeparateUnitsToControlGroups(List<ServerUnit> reinforcementUnits, TestControlGroup infantryGroup = null, TestControlGroup combatVehicleGroup = null, TestControlGroup supplyGroup = null, TestControlGroup allCombatGroup = null)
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

		if (supplyGroup != null)
			supplyGroup.AddUnits(GetSupportFromList(reinforcementUnits, true, false, false));

		if (allCombatGroup != null)
		{
			allCombatGroup.AddUnits(GetCombatVehiclesFromList(reinforcementUnits));
			allCombatGroup.AddUnits(GetInfantryFromList(reinforcementUnits));
		}
	}

	protected override void OnServerStart()
	{
		// Init Control Groups
		InitControlGroups();
	}

	/// <summary>
	/// Dispatches on the exact group name; groups with any other name get no orders.
	/// </summary>
	internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
	{
		if(reinforcementGroup.name == "G_player1_leftStarter_infantry")
		{
			List<ServerUnit> reinforcementUnits = reinforcementGroup.units;
			// Left starter infantry go into both south groups; only the infantry group moves
			// first, and 20 s after it arrives at moveTo_1 the whole south group attack-moves to
			// moveTo_2.
			SeparateUnitsToControlGroups(reinforcementUnits, player1SouthInfantry, null, null, player1SouthAll);
			MoveToPoint(player1SouthInfantry.units, GetLocation("L_autoTest_moveTo_1").position, false, null, (UnitGroup a) =>
			{
				DelayCall(20f, delegate()
				{
					AttackMoveToPoint(player1SouthAll.units, GetLocation("L_autoTest_moveTo_2").position, false);
				}									);
			});
		}
		
		else if (reinforcementGroup.name == "G_player1_rightStarter_infantry")
		{
			List<ServerUnit> reinforcementUnits = reinforcementGroup.units;
			SeparateUnitsToControlGroups(reinforcementUnits, null, null, null, player1NorthAll);
			// North starter infantry become grenadiers aimed at the bunker prototype, then
			// attack-move through moveTo_16 to the shared rally point moveTo_2.
			AddGrenadiers(player1NorthAll.units);
			AddGrenadeTargetPrototype(new List<UnitPrototype>() { pziiibunker });
			AttackMoveToPoint(player1NorthAll.units, GetLocation("L_autoTest_moveTo_16").position, false, null, delegate (UnitGroup a)
			{
				AttackMoveToPoint(player1NorthAll.units, GetLocation("L_autoTest_moveTo_2").position, false);
			});
		}
		
		// Core player
		else if (reinforcementGroup.name == "G_player1_Core")
		{
			// The core group unloads and opens hatches, unhitches towed units a frame later, and
			// only after a further 1 s reads reinforcementGroup.units for sorting, so the list is
			// taken after those commands have had time to act.
			UnloadPassengers(reinforcementGroup.units);
			OpenHatches(reinforcementGroup.units);
			DelayCallNextFrame(delegate ()
			{
				UnHitchTowedUnits(reinforcementGroup.units);

				DelayCall(1f, delegate ()
				{
					List<ServerUnit> reinforcementUnits = reinforcementGroup.units;
					SeparateUnitsToControlGroups(reinforcementUnits, player1Infantry, player1CombatVehicles, player1Supply, player1All);
					// Infantry clear visible mines during the 10 s before the main advance starts.
					AttackVisibleMinesInRange(player1Infantry.units);
					DelayCall(10f, delegate ()
					{
						// After the formation attack-move reaches moveTo_2 and 40 s pass, supply
						// units follow through moveTo_2 to moveTo_5 while the combat force goes
						// straight to moveTo_5.
						AttackMoveToPointWithFormation(player1All.units, GetLocation("L_autoTest_moveTo_2"), 6, false, null, delegate (UnitGroup a)
						{
							DelayCall(40f, delegate ()
							{
								MoveToPoint(player1Supply.units, GetLocation("L_autoTest_moveTo_2").position, false, null, delegate (UnitGroup b)
								{
									MoveToPoint(player1Supply.units, GetLocation("L_autoTest_moveTo_5").position, false);
								});

								MoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_5").position, false, null, delegate (UnitGroup c)
								{
									// 30 s after reaching moveTo_5, infantry turn grenadier
									// against the bunker and both tank prototypes and the whole
									// force attack-moves to moveTo_6.
									DelayCall(30f, delegate ()
									{
										AddGrenadiers(player1Infantry.units);
										AddGrenadeTargetPrototype(new List<UnitPrototype>() { pziiibunker, pzivd, pzivg });
										AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_6").position, false);
									});
								});
							});
						});
					});
				});
			});
		}
		
		// Reinforcement 1
		else if (reinforcementGroup.name == "G_player1_Reinforcement_1")
		{
			// Reinforcement 1 walks as one group through moveTo_2 to moveTo_5 and is sorted only
			// 20 s after arriving, so until then orders to the main groups do not include it.
			UnloadPassengers(reinforcementGroup.units);
			OpenHatches(reinforcementGroup.units);
			DelayCall(1f, delegate ()
			{
				MoveToPoint(reinforcementGroup.units, GetLocation("L_autoTest_moveTo_2").position, false, null, delegate (UnitGroup a)
				{
					MoveToPoint(reinforcementGroup.units, GetLocation("L_autoTest_moveTo_5").position, false, null, delegate (UnitGroup b)
					{
						DelayCall(20f, delegate ()
						{
							List<ServerUnit> reinforcementUnits = reinforcementGroup.units;
							SeparateUnitsToControlGroups(reinforcementUnits, player1Infantry, player1CombatVehicles, player1Supply, player1All);
							// Resupplies combat vehicles from supply units for 120 s; the four
							// fractional arguments are passed through unchanged.
							StartSupplyOperation(player1CombatVehicles.units, player1Supply.units, true, true, 0.2f, 0.6f, 0.2f, 0.6f);
							DelayCall(120f, delegate ()
							{
								// Stops every running supply operation, not only the one started
								// above, before the push to moveTo_12.
								StopAllSupplyOperations();
								AddGrenadiers(player1Infantry.units);
								AddGrenadeTargetPrototype(new List<UnitPrototype>() { pziiibunker, pzivd, pzivg });
								AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_12").position, false, null, delegate (UnitGroup h)
								{
									DelayCall(20f, delegate ()
									{
										// Infantry search searchLoc_2 only if the first hall
										// marker is still standing 20 s after arrival; otherwise
										// the hall marker chain has taken over.
										if (!obj4Marker1Destroyed)
										{
											SearchOnLocation(player1Infantry.units, GetLocation("L_autoTest_searchLoc_2"));
										}
									});
								});
							});
						});
					});
				});
			});
		}
	}

	internal override void OnAirSupportRecievedForPlayer(AircraftType type, int reserve, int supply)
	{
		if(!bombersSent)
		{
			bombersSent = true;
			CallAirStrike(AircraftType.HeavyBomber, GetLocation("L_autoTest_HeavyBomber_1"));
		}
	}

	internal override void OnObjectiveDestroyed(Objective obj)
	{
		// Objectives are matched by the runtime type name of their logic object; Type.ToString
		// returns the namespace-qualified name, so these comparisons only match types with no
		// namespace.
		string objName = obj.objectiveLogic.GetType().ToString();

		if (objName == "SU03_Obj1")
		{
			//Continue to objective 2			
			DelayCall(20f, delegate ()
			{
				// The state change and the merge happen 20 s after Obj1 falls, not at once.
				objState = ObjectiveState.Objective2;

				// Starter units are copied into the main infantry, vehicle and all groups before
				// their own groups are disbanded; their infantry are registered as medkit users
				// again.
				SeparateUnitsToControlGroups(player1SouthAll.units, player1Infantry, player1CombatVehicles, null, player1All);
				SeparateUnitsToControlGroups(player1NorthAll.units, player1Infantry, player1CombatVehicles, null, player1All);
				DisbandTestControlGroup(player1SouthAll);
				DisbandTestControlGroup(player1SouthInfantry);
				DisbandTestControlGroup(player1NorthAll);
				// Ends the bunker grenade targeting set up for the north starter group.
				StopGrenadeTargetSearch();

				AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_3").position, false, null,
					delegate (UnitGroup a)
					{
						DelayCall(10f, delegate ()
						{
							AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_4").position, false);
						});
					});
			});
		}

		else if (objName == "SU03_Obj3")
		{
			//Continue to objective 4
			objState = ObjectiveState.Objective4;
		}
	}

	internal override void OnObjectiveCreated(Objective obj)
	{
		string objName = obj.objectiveLogic.GetType().ToString();

		if (objName == "SU03_Obj1")
		{
			objState = ObjectiveState.Objective1;
			// Enemy attacking from the right -> no action needed.	
		}

		else if (objName == "SU03_Obj3")
		{
			// Entering Objective3 turns on the marker reactions in OnMarkerDestroyed.
			objState = ObjectiveState.Objective3;
		}
	}

	/// <summary>
	/// Becomes true the first time a marker appears inside hall 1's first location and is never
	/// reset; it gates the hall branch of OnMarkerDestroyed.
	/// </summary>
	private bool hallMarkersCreated = false;

	internal override void OnMarkerCreated(Marker marker)
	{
		if (GetLocation("L_obj4_hall1_1").IsInLocation(marker.position))
		{
			hallMarkersCreated = true;
		}
	}

	/// <summary>
	/// Each flag is set when its hall marker is destroyed and read by the delayed search queued
	/// after the previous marker; for example, after marker 1 falls, searchLoc_1 is searched 20 s
	/// after reaching moveTo_13 unless marker 2 is already down.
	/// </summary>
	private bool obj4Marker1Destroyed = false;
	private bool obj4Marker2Destroyed = false;
	private bool obj4Marker3Destroyed = false;
	private bool obj4Marker4Destroyed = false;
	/// <summary>
	/// Public fields Unity serializes, so they can be set on the component; they supply the grenade
	/// target lists.
	/// </summary>
	public UnitPrototype pzivd;
	public UnitPrototype pzivg;
	public UnitPrototype pziiibunker;

	internal override void OnMarkerDestroyed(Marker marker)
	{ 
		// Marker destruction is ignored outside Objective3 and Objective4.
		if(objState == ObjectiveState.Objective3 || objState == ObjectiveState.Objective4)
		{
			// An else-if chain, so a marker lying in several locations triggers only the first
			// match in this order.
			if(GetLocation("L_obj3_rightBank").IsInLocation(marker.position))		// S11
			{
				AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_7").position, false);
			}

			else if(GetLocation("L_obj3_rightBack").IsInLocation(marker.position))	// S12
			{
				AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_8").position, false);
			}

			else if (GetLocation("L_obj3_leftBack").IsInLocation(marker.position))	// S13
			{
				AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_9").position, false);
			}

			else if (GetLocation("L_obj3_leftBank").IsInLocation(marker.position))	// S14
			{
				// At the left bank, vehicles pull back in formation to moveTo_5 while infantry
				// drop grenade targeting and attack-move alone to moveTo_10.
				MoveToPointWithFormation(player1CombatVehicles.units, GetLocation("L_autoTest_moveTo_5"), 4, false);
				StopGrenadeTargetSearch();
				AttackMoveToPoint(player1Infantry.units, GetLocation("L_autoTest_moveTo_10").position, false);
			}

			else if (GetLocation("L_obj3_enterHall").IsInLocation(marker.position))	// S15
			{
				MoveToPoint(player1Infantry.units, GetLocation("L_autoTest_moveTo_5").position, false);
			}

			// hall 1 and 2
			else if(hallMarkersCreated)
			{
				// Reached only for markers outside all five Objective3 locations, and only once a
				// hall marker has been seen.
				if(GetLocation("L_obj4_hall1_1").IsInLocation(marker.position))			// S20
				{
					obj4Marker1Destroyed = true;
					AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_13").position, false, null, delegate (UnitGroup a)
					{
						DelayCall(20f, delegate ()
						{
							if (!obj4Marker2Destroyed)
							{
								SearchOnLocation(player1Infantry.units, GetLocation("L_autoTest_searchLoc_1"));
							}
						});
					});
				}

				else if (GetLocation("L_obj4_hall1_2").IsInLocation(marker.position))	// S21
				{
					obj4Marker2Destroyed = true;
					AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_14").position, false, null, delegate (UnitGroup a)
					{
						DelayCall(20f, delegate ()
						{
							if (!obj4Marker3Destroyed)
							{
								SearchOnLocation(player1Infantry.units, GetLocation("L_autoTest_searchLoc_3"));
							}
						});
					}); 
				}

				else if (GetLocation("L_obj4_hall2_1").IsInLocation(marker.position))	// S22
				{
					obj4Marker3Destroyed = true;
					AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_15").position, false, null, delegate (UnitGroup a) 
					{
						DelayCall(20f, delegate ()
						{
							if (!obj4Marker4Destroyed)
							{
								SearchOnLocation(player1Infantry.units, GetLocation("L_autoTest_searchLoc_4"));
							}
						});
					});
				}
				
				else if (GetLocation("L_obj4_hall2_2").IsInLocation(marker.position))	// S23
				{
					// The last hall marker only sets its flag, cancelling the pending searchLoc_4
					// search.
					obj4Marker4Destroyed = true;
				}
			}
		}
	}
}
