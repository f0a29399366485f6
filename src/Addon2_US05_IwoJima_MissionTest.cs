/*
 * Drives an automated run of a mission by reacting to game events (server start, player
 * reinforcement groups arriving, objectives created or succeeded, markers destroyed, enemy groups
 * wiped out) with move, attack-move, unload, search and air strike orders. Three control groups
 * made at server start hold infantry, combat vehicles and all combat units; reinforcement handlers
 * fill them through SeparateUnitsToControlGroups, and later steps order whatever units those
 * groups hold at that moment. Steps are chained through completion callbacks and DelayCall timers.
 * After the third objective succeeds, the cave phase runs first to fourth cave, each later cave
 * started from OnMarkerDestroyed, with flags recording which cave markers have fallen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kite;
using UnityEngine;


public class Addon2_US05_IwoJima_MissionTest : MissionTest
{
	protected override void OnServerStart()
	{
		// Every handler below dereferences these groups without a null check, so they rely on this
		// having run first.
		infantryGroup = CreateTestControlGroup();
		combatVehicleGroup = CreateTestControlGroup();
		allCombatUnits = CreateTestControlGroup();
	}


	internal override void OnObjectiveCreated(Objective obj)
	{
		// Type.ToString yields the namespace-qualified name, so the comparison matches only a type
		// declared outside any namespace.
		string text = obj.objectiveLogic.GetType().ToString();


		if (text == "Addon2_US05_IwoJima_Obj3") {
			MoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_10"), 6, false, null, delegate(UnitGroup a)
			{
				AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_12"), 6, false, null, null, 0f);
			}, 20f);
			return;
		}
	}


	private void InvadeSecondCave()
	{
		// Only the nearest infantry (at most three) are sent to the corridor point first; the
		// whole infantry group follows 25 seconds later.
		TriggerCorridorTNT("L_autoTest_moveTo_26");
		DelayCall(25f, delegate
		{
			MoveToPoint(infantryGroup.units, GetLocation("L_autoTest_moveTo_26").position, false, null, delegate(UnitGroup a)
			{
				MoveToPoint(infantryGroup.units, GetLocation("L_autoTest_moveTo_21").position, false, null, delegate(UnitGroup b)
				{
					// If this marker was destroyed while the group was moving, OnMarkerDestroyed
					// has already started InvadeThirdCave, so the search is skipped.
					if (!leftCaveSecondMarkerDestroyed)
					{
						SearchOnLocation(infantryGroup.units, GetLocation("L_autoTest_search_2"));
					}
				}, 20f);
			}, 20f);
		});
	}


	private void InvadeThirdCave()
	{
		MoveToPoint(infantryGroup.units, GetLocation("L_autoTest_moveTo_20").position, false, null, delegate(UnitGroup a)
		{
			MoveToPointWithFormation(infantryGroup.units, GetLocation("L_autoTest_moveTo_22"), 6, false, null, delegate(UnitGroup c)
			{
				TriggerCorridorTNT("L_autoTest_moveTo_23");
				DelayCall(10f, delegate
				{
					MoveToPoint(infantryGroup.units, GetLocation("L_autoTest_moveTo_23").position, false, null, delegate(UnitGroup b)
					{
						if (!rightCaveFirstMarkerDestroyed)
						{
							SearchOnLocation(infantryGroup.units, GetLocation("L_autoTest_search_3"));
						}
					}, 20f);
				});
			}, 20f);
		}, 20f);
	}


	private void InvadeFourthCave()
	{
		MoveToPoint(infantryGroup.units, GetLocation("L_autoTest_moveTo_24").position, false, null, delegate(UnitGroup a)
		{
			TriggerCorridorTNT("L_autoTest_moveTo_27");
			DelayCall(15f, delegate
			{
				MoveToPoint(infantryGroup.units, GetLocation("L_autoTest_moveTo_27").position, false, null, delegate(UnitGroup b)
				{
					MoveToPoint(infantryGroup.units, GetLocation("L_autoTest_moveTo_25").position, false, null, null, 0f);
				}, 20f);
			});
		}, 40f);
	}


	internal override void OnMarkerDestroyed(Marker marker)
	{
		// Each destroyed marker is matched to a cave by lying within 50 units of a search
		// location, checked in this order, so a marker near two locations only advances the first.
		// Example: a marker 30 units from search_1 sets the first flag and sends infantry to
		// moveTo_20 before the second cave.
		if (Vec2.Distance(GetLocation("L_autoTest_search_1").position, marker.position) < 50f)
		{
			leftCaveFirstMarkerDestroyed = true;
			MoveToPoint(infantryGroup.units, GetLocation("L_autoTest_moveTo_20").position, false, null, delegate(UnitGroup a)
			{
				InvadeSecondCave();
			}, 20f);
			return;
		}
		if (Vec2.Distance(GetLocation("L_autoTest_search_2").position, marker.position) < 50f)
		{
			leftCaveSecondMarkerDestroyed = true;
			InvadeThirdCave();
			return;
		}
		if (Vec2.Distance(GetLocation("L_autoTest_search_3").position, marker.position) < 50f)
		{
			rightCaveFirstMarkerDestroyed = true;
			InvadeFourthCave();
		}
	}


	internal override void OnObjectiveSucceeded(Objective obj)
	{
		string text = obj.objectiveLogic.GetType().ToString();
		if (text == "Addon2_US05_IwoJima_Obj3")
		{
			AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_19"), 6, false, null, delegate(UnitGroup a)
			{
				StopGrenadeTargetSearch();
				// Crew lists are read from each vehicle in the same pass that queues its
				// UnloadAllUnit order; they join the infantry and all-combat groups one second
				// later, and the first cave starts two seconds after that.
				List<ServerUnit> crewUnits = new List<ServerUnit>();
				using (List<ServerUnit>.Enumerator enumerator = combatVehicleGroup.units.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						ServerUnit serverUnit = enumerator.Current;
						crewUnits.AddRange(serverUnit.crewManager.units);
						UnitCommand c = new UnitCommand(UnitCommandType.UnloadAllUnit);
						AddTestCommand(serverUnit, c, false);
					}
				}
				DelayCall(1f, delegate
				{
					infantryGroup.AddUnits(crewUnits);
					allCombatUnits.AddUnits(crewUnits);
					DelayCall(2f, new Mission.TimeEvent.EndDelegate(this.InvadeFirstCave));
				});
			}, 40f);
			return;
		}
	}


	private List<ServerUnit> GetVolunteersForTNTTrigger(Location location)
	{
		// Infantry are sorted nearest-first and the first min(3, count) are taken: five infantry
		// give the three closest, two give both, an empty group gives an empty list.
		List<ServerUnit> byDistance = infantryGroup.units.OrderBy((ServerUnit u) => Vec2.Distance(location.position, u.ServerPosition)).ToList<ServerUnit>();
		List<ServerUnit> sappers = new List<ServerUnit>();
		int count = 3;
		if (byDistance.Count < count)
		{
			count = byDistance.Count;
		}
		for (int i = 0; i < count; i++)
		{
			sappers.Add(byDistance[i]);
		}
		return sappers;
	}


	private void TriggerCorridorTNT(string locationName)
	{
		Location location = GetLocation(locationName);
		// One MoveToPoint command goes to the volunteers only; the rest of the infantry group
		// stays where it is until the caller issues its own move.
		UnitCommand c = new UnitCommand(UnitCommandType.MoveToPoint);
		c.targetPoint = location.position;
		AddTestCommand(GetVolunteersForTNTTrigger(location), c, false);
	}


	private void InvadeFirstCave()
	{
		// Mortar-subtype units and units whose name contains "flamethrower" leave only
		// infantryGroup; they remain in allCombatUnits.
		RemoveUnnecessaryInfantryForCaveFight();
		TriggerCorridorTNT("L_autoTest_moveTo_20");
		DelayCall(15f, delegate
		{
			MoveToPoint(infantryGroup.units, GetLocation("L_autoTest_moveTo_20").position, false, null, delegate(UnitGroup a)
			{
				if (!leftCaveFirstMarkerDestroyed)
				{
					SearchOnLocation(infantryGroup.units, GetLocation("L_autoTest_search_1"));
				}
			}, 20f);
		});
	}


	internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
	{
		if (reinforcementGroup.name == "G_player1_Core")
		{
			// Sorting into control groups waits one second after the unload order, then the
			// infantry advance to moveTo_1 and attack visible mines.
			UnloadCrewFromTransporters(reinforcementGroup.units, false);
			DelayCall(1f, delegate
			{
				SeparateUnitsToControlGroups(reinforcementGroup.units, this.infantryGroup, this.combatVehicleGroup, this.allCombatUnits);
				this.MoveToPointWithFormation(this.infantryGroup.units, this.GetLocation("L_autoTest_moveTo_1"), 6, false, null, delegate(UnitGroup a)
				{
					this.AttackVisibleMinesInRange(this.infantryGroup.units);
					// Four seconds are allowed for the mine attack before the infantry continue
					// along the OnMinesDestroyed route.
					this.DelayCall(4f, new Mission.TimeEvent.EndDelegate(this.OnMinesDestroyed));
				}, 5f);
			});
			return;
		}
		if (reinforcementGroup.name == "G_player1_Reinforcement_1")
		{
			// Three timers run side by side: passengers unload at 15 s and crews at 16 s, vehicles
			// already held in combatVehicleGroup move at 10 s, and existing infantry attack-move
			// at once.
			DelayCall(15f, delegate
			{
				this.UnloadPassengers(reinforcementGroup.units, false);
				this.DelayCall(1f, delegate
				{
					this.UnloadCrewFromTransporters(reinforcementGroup.units, false);
				});
			});
			DelayCall(10f, delegate
			{
				this.MoveToPointWithFormation(this.combatVehicleGroup.units, this.GetLocation("L_autoTest_moveTo_6"), 6, false, null, null, 0f);
			});
			AttackMoveToPointWithFormation(infantryGroup.units, GetLocation("L_autoTest_moveTo_6"), 6, false, null, delegate(UnitGroup a)
			{
				AttackVisibleMinesInRange(infantryGroup.units);
				DelayCall(4f, delegate
				{
					MoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_13"), 6, false, null, delegate(UnitGroup c)
					{
						MoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_7"), 6, false, null, delegate(UnitGroup b)
						{
							// These reinforcement units join the control groups only here at
							// moveTo_7, so the earlier orders to allCombatUnits did not include
							// them.
							SeparateUnitsToControlGroups(reinforcementGroup.units, infantryGroup, combatVehicleGroup, allCombatUnits);
							AddGrenadiers(infantryGroup.units);
							AddMedkitUsers(infantryGroup.units);
							// Registers these prototypes as grenade targets;
							// StopGrenadeTargetSearch ends this search once the third objective's
							// route is done.
							AddGrenadeTargetPrototype(new List<UnitPrototype>
							{
								jp_type_97,
								jp_type_97_shinto,
								soko
							});
							OnMainForcesAssembled();
						}, 20f);
					}, 20f);
				});
			}, 10f);
			return;
		}
		if (reinforcementGroup.name == "G_player1_Reinforcement_2")
		{
			DelayCall(15f, delegate
			{
				this.UnloadPassengers(reinforcementGroup.units, false);
				this.DelayCall(1f, delegate
				{
					this.UnloadCrewFromTransporters(reinforcementGroup.units, false);
					this.DelayCall(1f, delegate
					{
						// This group travels as its own unit list to moveTo_14 and moveTo_15
						// before it is merged into the shared control groups.
						MoveToPointWithFormation(reinforcementGroup.units, GetLocation("L_autoTest_moveTo_14"), 6, false, null, delegate(UnitGroup a)
						{
							AttackMoveToPointWithFormation(reinforcementGroup.units, GetLocation("L_autoTest_moveTo_15"), 6, false, null, delegate(UnitGroup b)
							{
								SeparateUnitsToControlGroups(reinforcementGroup.units, infantryGroup, combatVehicleGroup, allCombatUnits);
								AddMedkitUsers(infantryGroup.units);
								AddGrenadiers(infantryGroup.units);
								OnSecondReinforcementJoinedToMainForce();
							}, 20f);
						}, 30f);
					});
				});
			});
			return;
		}
	}


	private void OnMinesDestroyed()
	{
		MoveToPoint(infantryGroup.units, GetLocation("L_autoTest_moveTo_2").position, false, null, delegate(UnitGroup a)
		{
			AttackMoveToPointWithFormation(infantryGroup.units, GetLocation("L_autoTest_moveTo_3"), 6, false, null, delegate(UnitGroup c)
			{
				AttackMoveToPointWithFormation(infantryGroup.units, GetLocation("L_autoTest_moveTo_4"), 6, false, null, delegate(UnitGroup b)
				{
					AttackMoveToPointWithFormation(infantryGroup.units, GetLocation("L_autoTest_moveTo_5"), 6, false, null, null, 0f);
				}, 5f);
			}, 5f);
		}, 0f);
	}


	internal override void OnUnitGroupWipedOut(UnitGroup unitGroup)
	{
		if (unitGroup.name == "G_obj2_Airport#1_Marker1_1_AntiAir")
		{
			CallAirStrike(AircraftType.Recon, GetLocation("L_autoTest_recon_1"));
			DelayCall(5f, delegate
			{
				CallAirStrike(AircraftType.TacBomber, GetLocation("L_autoTest_airStrike_1"));
				DelayCall(5f, delegate
				{
					CallAirStrike(AircraftType.TacBomber, GetLocation("L_autoTest_airStrike_2"));
				});
			});
			return;
		}
		if (unitGroup.name == "G_obj3_Airport#2_Marker2_1_AntiAir" || unitGroup.name == "G_obj3_Airport#2_Marker1_1_AntiAir")
		{
			this.secondAntiAirDefeated++;
			// The strike fires once, when the count reaches exactly 2, so it needs wipe-outs of
			// both second-airport anti-air groups in either order.
			if (this.secondAntiAirDefeated == 2)
			{
				CallAirStrike(AircraftType.TacBomber, GetLocation("L_autoTest_airStrike_3"));
				DelayCall(5f, delegate
				{
					CallAirStrike(AircraftType.Recon, GetLocation("L_autoTest_recon_3"));
				});
			}
		}
	}


	private void OnMainForcesAssembled()
	{
		// Attack-moves through moveTo_8, moveTo_9 and moveTo_11, each leg ordered only when the
		// previous one completes.
		AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_8"), 6, false, null, delegate(UnitGroup a)
		{
			AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_9"), 6, false, null, delegate(UnitGroup b)
			{
				AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_11"), 6, false, null, null, 0f);
			}, 40f);
		}, 20f);
	}


	private void OnSecondReinforcementJoinedToMainForce()
	{
		AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_16"), 6, false, null, delegate(UnitGroup a)
		{
			AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_17"), 6, false, null, delegate(UnitGroup b)
			{
				AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_18"), 6, false, null, null, 0f);
			}, 20f);
		}, 20f);
	}


	private void RemoveUnnecessaryInfantryForCaveFight()
	{
		// Walks from the end so that, if RemoveUnits shrinks this list, the indices not yet
		// visited stay valid.
		for (int i = infantryGroup.units.Count - 1; i >= 0; i--)
		{
			ServerUnit serverUnit = infantryGroup.units[i];
			if (serverUnit.prototype.subtype == Subtype.Mortar || serverUnit.name.Contains("flamethrower"))
			{
				infantryGroup.RemoveUnits(serverUnit);
			}
		}
	}


	private void SeparateUnitsToControlGroups(List<ServerUnit> reinforcementUnits, MissionTest.TestControlGroup infantryGroup = null, MissionTest.TestControlGroup combatVehicleGroup = null, MissionTest.TestControlGroup allCombatGroup = null)
	{
		// Any group passed as null is skipped; allCombatGroup receives both the vehicles and the
		// infantry found in the list.
		List<ServerUnit> combatVehiclesFromList = GetCombatVehiclesFromList(reinforcementUnits, true, true, false, true, false, true);
		List<ServerUnit> infantryFromList = GetInfantryFromList(reinforcementUnits);
		if (infantryGroup != null)
		{
			infantryGroup.AddUnits(infantryFromList);
		}
		if (combatVehicleGroup != null)
		{
			combatVehicleGroup.AddUnits(combatVehiclesFromList);
		}
		if (allCombatGroup != null)
		{
			allCombatGroup.AddUnits(combatVehiclesFromList);
			allCombatGroup.AddUnits(infantryFromList);
		}
	}


	/// <summary>
	/// Receives units through SeparateUnitsToControlGroups and vehicle crews;
	/// RemoveUnnecessaryInfantryForCaveFight prunes it before the caves.
	/// </summary>
	private MissionTest.TestControlGroup infantryGroup;


	private MissionTest.TestControlGroup combatVehicleGroup;


	/// <summary>
	/// Superset used for whole-force movement; cave pruning does not remove units from it.
	/// </summary>
	private MissionTest.TestControlGroup allCombatUnits;


	/// <summary>
	/// Public and not assigned in this class; these three prototypes are used only as the grenade
	/// target list.
	/// </summary>
	public UnitPrototype jp_type_97;


	public UnitPrototype jp_type_97_shinto;


	public UnitPrototype soko;


	/// <summary>
	/// Set only in OnMarkerDestroyed and read by the cave steps to skip a search for a marker
	/// already destroyed.
	/// </summary>
	private bool leftCaveFirstMarkerDestroyed;


	private bool leftCaveSecondMarkerDestroyed;


	private bool rightCaveFirstMarkerDestroyed;


	/// <summary>
	/// Counts wipe-outs of the two second-airport anti-air groups.
	/// </summary>
	private int secondAntiAirDefeated;
}
