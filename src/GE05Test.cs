/*
 * Runs an automated playthrough of one mission by reacting to server callbacks. As each named
 * reinforcement group arrives, its units are unloaded, sorted into shared control groups and sent
 * along chains of move and attack-move orders, where each leg starts from the previous order's
 * completion callback. Objective callbacks advance objState and redirect the groups. Marker
 * destruction inside two named locations sets flags that later callbacks check before searching
 * there. Every handler reads the control groups created in OnServerStart, and heavy bomber support
 * is spent on two strike locations ten seconds apart.
 */
using System.Collections.Generic;
using UnityEngine;

public class GE05Test : MissionTest
{
	/// <summary>
	/// Records how far the mission has progressed; Start is the default until an objective is
	/// created, and OnMarkerDestroyed acts only in Objective3.
	/// </summary>
	private enum ObjectiveState
	{
		Start,
		Objective1,
		Objective2,
		Objective3
	}

	/// <summary>
	/// These control groups build up units from several reinforcement groups over the mission, so
	/// later orders also reach units that arrived earlier.
	/// </summary>
	private MissionTest.TestControlGroup player1CombatVehicles;

	private MissionTest.TestControlGroup player1Infantry;

	private MissionTest.TestControlGroup player1Tanks;

	/// <summary>
	/// Holds combat vehicles and infantry together but not support units, which player1Support
	/// keeps apart.
	/// </summary>
	private MissionTest.TestControlGroup player1All;

	private MissionTest.TestControlGroup player1Support;

	public UnitPrototype t34;

	public UnitPrototype kv1;

	public UnitPrototype bt7Bunker;

	public UnitPrototype t34Bunker;

	/// <summary>
	/// Set by OnMarkerDestroyed and read in order callbacks so that infantry skip searching a
	/// location whose marker is already destroyed.
	/// </summary>
	private bool volgaRightMarkerDestroyed;

	private bool volgaLeftMarkerDestroyed;

	private ObjectiveState objState;

	protected override void OnServerStart()
	{
		player1Infantry = base.CreateTestControlGroup();
		player1CombatVehicles = base.CreateTestControlGroup();
		player1Tanks = base.CreateTestControlGroup();
		player1Support = base.CreateTestControlGroup();
		player1All = base.CreateTestControlGroup();
		// Registers all four prototypes as grenade targets for the test's grenadiers.
		AddGrenadeTargetPrototype(new List<UnitPrototype>
		{
			t34,
			kv1,
			bt7Bunker,
			t34Bunker
		});
	}

	/// <summary>
	/// Each non-null group receives the matching subset of the incoming units, and a null group is
	/// skipped. The combat-vehicle filter used for combatVehicleGroup is repeated for
	/// allCombatGroup, so those units end up in both groups.
	/// </summary>
	private void SeparateUnitsToControlGroups(List<ServerUnit> reinforcementUnits, MissionTest.TestControlGroup infantryGroup = null, MissionTest.TestControlGroup combatVehicleGroup = null, MissionTest.TestControlGroup tankGroup = null, MissionTest.TestControlGroup spArtilleryGroup = null, MissionTest.TestControlGroup supplyGroup = null, MissionTest.TestControlGroup allCombatGroup = null)
	{
		if (infantryGroup != null)
		{
			infantryGroup.AddUnits(GetInfantryFromList(reinforcementUnits));
		}
		if (combatVehicleGroup != null)
		{
			combatVehicleGroup.AddUnits(GetCombatVehiclesFromList(reinforcementUnits, true, true, true, true, false, false));
		}
		if (tankGroup != null)
		{
			tankGroup.AddUnits(GetTanksFromList(reinforcementUnits));
		}
		if (spArtilleryGroup != null)
		{
			spArtilleryGroup.AddUnits(GetSPArtilleryFromList(reinforcementUnits));
		}
		if (supplyGroup != null)
		{
			supplyGroup.AddUnits(GetSupportFromList(reinforcementUnits, true, false, false));
		}
		if (allCombatGroup != null)
		{
			allCombatGroup.AddUnits(GetCombatVehiclesFromList(reinforcementUnits, true, true, true, true, false, false));
			allCombatGroup.AddUnits(GetInfantryFromList(reinforcementUnits));
		}
	}

	internal override void OnObjectiveCreated(Objective obj)
	{
		// Objectives are matched by the runtime type name of their logic, and Type.ToString
		// returns the namespace-qualified name. A logic type declared inside a namespace would
		// therefore match none of these branches.
		string logicName = obj.objectiveLogic.GetType().ToString();
		if (logicName == "GE05_Obj1")
		{
			objState = ObjectiveState.Objective1;
		}
		else if (logicName == "GE05_Obj2")
		{
			objState = ObjectiveState.Objective2;
			// Combat units attack-move to point 11 and then 12, while support units move
			// separately to point 3 and then 10.
			AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_AttackMoveTo_11").position, false, null, delegate
			{
				AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_AttackMoveTo_12").position);
			});
			MoveToPoint(player1Support.units, GetLocation("L_autoTest_AttackMoveTo_3").position, false, null, delegate
			{
				MoveToPoint(player1Support.units, GetLocation("L_autoTest_AttackMoveTo_10").position);
			});
		}
		else if (logicName == "GE05_Obj4")
		{
			AttackMoveToPoint(player1Infantry.units, GetLocation("L_autoTest_AttackMoveTo_13").position);
		}
	}

	internal override void OnObjectiveDestroyed(Objective obj)
	{
		string logicName = obj.objectiveLogic.GetType().ToString();
		if (logicName == "GE05_Obj2")
		{
			// Entering Objective3 is what enables OnMarkerDestroyed.
			objState = ObjectiveState.Objective3;
			MoveToPoint(player1All.units, GetLocation("L_autoTest_AttackMoveTo_11").position);
		}
	}

	internal override void OnMarkerDestroyed(Marker marker)
	{
		// Markers destroyed before objective 2 is gone leave both flags false.
		if (objState != ObjectiveState.Objective3)
		{
			return;
		}
		if (GetLocation("L_Volga_Right").IsInLocation(marker.position))
		{
			volgaRightMarkerDestroyed = true;
			// Once the right marker falls, every combat unit heads for the left marker, and
			// infantry search there only if that marker still stands when they arrive.
			AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_AttackMoveTo_16_obj3MarkerLeft").position, false, null, delegate
			{
				if (!volgaLeftMarkerDestroyed)
				{
					SearchOnLocation(player1Infantry.units, GetLocation("L_autoTest_AttackMoveTo_16_obj3MarkerLeft"));
				}
			}, 60f);
		}
		else if (GetLocation("L_Volga_Left").IsInLocation(marker.position))
		{
			volgaLeftMarkerDestroyed = true;
		}
	}

	internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
	{
		if (reinforcementGroup.name == "G_player1_Core")
		{
			// Sorting waits a second after unloading, so that dismounted passengers are counted
			// with this group's infantry.
			UnloadPassengers(reinforcementGroup.units, false);
			OpenHatches(reinforcementGroup.units);
			DelayCall(1f, delegate
			{
				SeparateUnitsToControlGroups(reinforcementGroup.units, player1Infantry, player1CombatVehicles, player1Tanks, null, player1Support, player1All);
				AddGrenadiers(player1Infantry.units);
				// After reaching point 1, tanks go to point 8 and back to point 1 before the
				// combat vehicles push to point 4, while infantry go on to point 3 in parallel.
				AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_AttackMoveTo_1").position, false, null, delegate
				{
					AttackMoveToPoint(player1Tanks.units, GetLocation("L_autoTest_AttackMoveTo_8").position, false, null, delegate
					{
						MoveToPoint(player1Tanks.units, GetLocation("L_autoTest_AttackMoveTo_1").position, false, null, delegate
						{
							AttackMoveToPoint(player1CombatVehicles.units, GetLocation("L_autoTest_AttackMoveTo_4").position);
						});
					});
					AttackMoveToPoint(player1Infantry.units, GetLocation("L_autoTest_AttackMoveTo_3").position);
				}, 30f);
			});
		}
		else if (reinforcementGroup.name == "G_player1_Reinforcement_Infantry_1")
		{
			// The group walks points 1, 2 and 3 on its own and joins the control groups only at
			// the end, so orders given to player1Infantry before then skip it.
			MoveToPoint(reinforcementGroup.units, GetLocation("L_autoTest_AttackMoveTo_1").position, false, null, delegate
			{
				MoveToPoint(reinforcementGroup.units, GetLocation("L_autoTest_AttackMoveTo_2").position, false, null, delegate
				{
					MoveToPoint(reinforcementGroup.units, GetLocation("L_autoTest_AttackMoveTo_3").position, false, null, delegate
					{
						SeparateUnitsToControlGroups(reinforcementGroup.units, player1Infantry, null, null, null, null, player1All);
						AddGrenadiers(player1Infantry.units);
						SearchOnLocation(player1Infantry.units, GetLocation("L_autoTest_AttackMoveTo_9"));
						// Infantry search for 15 seconds and then fire on visible mines. Five
						// seconds later they advance through points 5, 6 and 7 while the combat
						// vehicles move to point 3.
						DelayCall(15f, delegate
						{
							AttackVisibleMinesInRange(player1Infantry.units);
							DelayCall(5f, delegate
							{
								MoveToPoint(player1CombatVehicles.units, GetLocation("L_autoTest_AttackMoveTo_3").position);
								AttackMoveToPoint(player1Infantry.units, GetLocation("L_autoTest_AttackMoveTo_5").position, false, null, delegate
								{
									MoveToPoint(player1Infantry.units, GetLocation("L_autoTest_MoveTo_6").position, false, null, delegate
									{
										AttackMoveToPoint(player1Infantry.units, GetLocation("L_autoTest_AttackMoveTo_7").position);
									});
								});
							});
						});
					});
				});
			});
		}
		else if (reinforcementGroup.name == "G_player1_Reinforcement_Armoured_1")
		{
			OpenHatches(reinforcementGroup.units);
			UnloadPassengers(reinforcementGroup.units, false);
			DelayCall(1f, delegate
			{
				// tmg is a separate list, so the AddRange calls below change neither the control
				// groups nor reinforcementGroup.units.
				List<ServerUnit> tmg = new List<ServerUnit>(GetCombatVehiclesFromList(reinforcementGroup.units, true, true, true, true, false, false));
				tmg.AddRange(GetInfantryFromList(reinforcementGroup.units));
				MoveToPoint(tmg, GetLocation("L_autoTest_AttackMoveTo_3").position, false, null, delegate
				{
					// At point 3, combat vehicles from earlier groups join the new arrivals, and
					// all of them move to point 7 together.
					tmg.AddRange(player1CombatVehicles.units);
					MoveToPoint(tmg, GetLocation("L_autoTest_AttackMoveTo_7").position, false, null, delegate
					{
						// The new units enter the control groups only after reaching point 7.
						SeparateUnitsToControlGroups(reinforcementGroup.units, player1Infantry, player1CombatVehicles, player1Tanks, null, player1Support, player1All);
						AddGrenadiers(player1Infantry.units);
						AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_AttackMoveTo_10").position);
					}, 30f);
				});
			});
		}
		else if (reinforcementGroup.name == "G_German_Reserve")
		{
			// The reserve is sorted immediately, and its infantry go into player1Infantry and
			// player1All only.
			SeparateUnitsToControlGroups(reinforcementGroup.units, player1Infantry, null, null, null, null, player1All);
			AddGrenadiers(player1Infantry.units);
			MoveToPoint(player1Infantry.units, GetLocation("L_autoTest_AttackMoveTo_12").position, false, null, delegate
			{
				AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_AttackMoveTo_14").position);
			});
		}
		else if (reinforcementGroup.name == "G_player1_Reinforcement_Armoured_2_left")
		{
			UnloadPassengers(reinforcementGroup.units, false);
			OpenHatches(reinforcementGroup.units);
			DelayCall(1f, delegate
			{
				MoveToPoint(reinforcementGroup.units, GetLocation("L_autoTest_AttackMoveTo_11").position, false, null, delegate
				{
					SeparateUnitsToControlGroups(reinforcementGroup.units, player1Infantry, player1CombatVehicles, player1Tanks, null, player1Support, player1All);
					// Support units begin supplying the combat vehicles, and the 120-second delay
					// that follows leaves time for this before the attack on the right marker.
					StartSupplyOperation(player1CombatVehicles.units, player1Support.units, true, true, 0.5f, 0.8f, 0.6f, 0.9f, null);
					DelayCall(120f, delegate
					{
						AddGrenadiers(player1Infantry.units);
						AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_AttackMoveTo_15_obj3MarkerRight").position, false, null, delegate
						{
							// Infantry search the area only if the right marker survived the
							// attack-move.
							if (!volgaRightMarkerDestroyed)
							{
								SearchOnLocation(player1Infantry.units, GetLocation("L_autoTest_AttackMoveTo_15_obj3MarkerRight"));
							}
						}, 30f);
					});
				});
			});
		}
	}

	internal override void OnAirSupportRecievedForPlayer(AircraftType type, int reserve, int supply)
	{
		// Only heavy bomber support triggers strikes; any other aircraft type is ignored.
		if (type == AircraftType.HeavyBomber)
		{
			CallAirStrike(AircraftType.HeavyBomber, GetLocation("L_autoTest_AirStrike_2"));
			DelayCall(10f, delegate
			{
				CallAirStrike(AircraftType.HeavyBomber, GetLocation("L_autoTest_AirStrike_1"));
			});
		}
	}
}
