/*
 * Scripts player one's units through a mission for an automated test, reacting to reinforcement
 * arrivals and to markers being created or destroyed. Arriving units are sorted into four shared
 * control groups by SeparateUnitsToControlGroups, often only once a move finishes. Later marker
 * events order whatever units each group holds at that moment, so a unit still on the road is not
 * moved. When one objective marker appears, riflemen are also sent to crew abandoned guns found
 * near the front.
 */
using System.Linq;
using System.Collections.Generic;

public class SU01Test : MissionTest
{
	/// <summary>
	/// The control groups are created in OnServerStart before any reinforcement or marker callback
	/// uses them. They fill up only through SeparateUnitsToControlGroups.
	/// </summary>
	TestControlGroup player1CombatVehicles;
	TestControlGroup player1Infantry;
	TestControlGroup player1AntiAir;
	TestControlGroup player1All;

	/// <summary>
	/// Compared by reference with each active unit's prototype in FindAndUseArtillery to pick out
	/// the guns to crew.
	/// </summary>
	public UnitPrototype M1927m;


	//------------------------------ LOGIC ------------------------------

	void SeparateUnitsToControlGroups(List<ServerUnit> reinforcementUnits, TestControlGroup infantryGroup = null,
												 TestControlGroup combatVehicleGroup = null, TestControlGroup antiAirGroup = null, TestControlGroup allCombatGroup = null)
	{
		// A null group is skipped, so a caller files only the kinds it names. Reinforcement 3 uses
		// this to file each kind only when its own move finishes.
		if (infantryGroup != null)
			infantryGroup.AddUnits(GetInfantryFromList(reinforcementUnits));
		if (combatVehicleGroup != null)
		{
			// The all-group pick below passes true for the fourth flag where this one passes
			// false, so the all group can take vehicle kinds that this group leaves out.
			combatVehicleGroup.AddUnits(GetCombatVehiclesFromList(reinforcementUnits, true, true, true, false, false, false));
		}
		if (antiAirGroup != null)
			antiAirGroup.AddUnits(GetSPAntiAirFromList(reinforcementUnits));
		if (allCombatGroup != null)
		{
			allCombatGroup.AddUnits(GetCombatVehiclesFromList(reinforcementUnits, true, true, true, true, false, false));
			allCombatGroup.AddUnits(GetInfantryFromList(reinforcementUnits));
		}
	}



	//------------------------------ OVERRIDE ------------------------------


	protected override void OnServerStart()
	{
		player1CombatVehicles = CreateTestControlGroup();
		player1Infantry = CreateTestControlGroup();
		player1AntiAir = CreateTestControlGroup();
		player1All = CreateTestControlGroup();
	}


	internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
	{
		if (reinforcementGroup.name == "G_player1_Core")
		{
			OpenHatches(reinforcementGroup.units);
			UnloadPassengers(reinforcementGroup.units, false);

			// Sorting waits one second after the hatch and unload orders, and the moves wait one
			// frame more, so both move orders read groups that have already been filled.
			DelayCall(1f, delegate
				{
					SeparateUnitsToControlGroups(reinforcementGroup.units, player1Infantry, player1CombatVehicles, player1AntiAir, player1All);

					DelayCallNextFrame(delegate
						{
							MoveToPointWithFormation(player1CombatVehicles.units, GetLocation("L_autoTest_moveLoc_0"), 6,
							                         false, null, delegate(UnitGroup a)
									{
										FortifyUnits(player1CombatVehicles.units, false);
									}, 10);

							MoveToPointWithFormation(player1Infantry.units, GetLocation("L_autoTest_moveLoc_4"), 6,
													 false, null, delegate(UnitGroup a)
									{
										LayDownUnits(player1Infantry.units, false);
									}, 10);
						});
				});
		}
		else if (reinforcementGroup.name == "G_p1Reinforcement_1")
		{
			// Only infantry and self-propelled anti-air get orders here. When the infantry arrive,
			// the whole group, vehicles included, is filed. Reinforcement 2 follows the same
			// steps.
			MoveToPoint(GetInfantryFromList(reinforcementGroup.units), GetLocation("L_autoTest_moveLoc_1").position, false, null, delegate(UnitGroup a)
					{
						SeparateUnitsToControlGroups(reinforcementGroup.units, player1Infantry, player1CombatVehicles, player1AntiAir, player1All);
					});

			MoveToPoint(GetSPAntiAirFromList(reinforcementGroup.units), GetLocation("L_autoTest_antiAir_0").position, false);
		}
		else if (reinforcementGroup.name == "G_p1Reinforcement_2")
		{
			MoveToPoint(GetInfantryFromList(reinforcementGroup.units), GetLocation("L_autoTest_moveLoc_1").position, false, null, delegate(UnitGroup a)
					{
						SeparateUnitsToControlGroups(reinforcementGroup.units, player1Infantry, player1CombatVehicles, player1AntiAir, player1All);
					});

			MoveToPoint(GetSPAntiAirFromList(reinforcementGroup.units), GetLocation("L_autoTest_antiAir_0").position, false);
        }
		else if (reinforcementGroup.name == "G_p1Reinforcement_3")
		{
			// Each kind is filed only when its own move ends, so a kind still travelling is
			// missing from its group if a marker event orders that group meanwhile.
			MoveToPoint(GetInfantryFromList(reinforcementGroup.units), GetLocation("L_autoTest_moveLoc_6").position, false, null, delegate(UnitGroup a)
					{
						SeparateUnitsToControlGroups(reinforcementGroup.units, player1Infantry, null, null, player1All);
					});

			MoveToPoint(GetTanksFromList(reinforcementGroup.units), GetLocation("L_autoTest_moveLoc_2").position, false, null, delegate(UnitGroup a)
					{
						SeparateUnitsToControlGroups(reinforcementGroup.units, null, player1CombatVehicles, null, player1All);
					});

			MoveToPoint(GetSPAntiAirFromList(reinforcementGroup.units), GetLocation("L_autoTest_antiAir_1").position, false, null, delegate(UnitGroup a)
					{
						SeparateUnitsToControlGroups(reinforcementGroup.units, null, null, player1AntiAir, player1All);
					});
        }
		else if (reinforcementGroup.name == "G_p1Reinforcement_4")
		{
			// Non-mortar infantry are told not to hold fire and are sent ahead to lie down, while
			// the mortar teams travel with the tanks instead.
			List<ServerUnit> sentinelGroup = new List<ServerUnit>(GetInfantryFromList(reinforcementGroup.units).Where(u => u.prototype.subtype != Subtype.Mortar).ToList());
			SetHoldFire(sentinelGroup, false);
			MoveToPoint(sentinelGroup, GetLocation("L_autoTest_moveLoc_7").position, false, null, delegate(UnitGroup a)
					{
						SeparateUnitsToControlGroups(sentinelGroup, player1Infantry, null, null, player1All);
						LayDownUnits(sentinelGroup, false);
					});

			List<ServerUnit> tmg = new List<ServerUnit>(GetInfantryFromList(reinforcementGroup.units).Where(u => u.prototype.subtype == Subtype.Mortar).ToList());
			tmg.AddRange(GetTanksFromList(reinforcementGroup.units));
			MoveToPoint(tmg, GetLocation("L_autoTest_moveLoc_8").position, false, null, delegate(UnitGroup a)
					{
						SeparateUnitsToControlGroups(tmg, player1Infantry, player1CombatVehicles, null, player1All);
					});

			// On arrival the anti-air are filed from the whole reinforcement list, with only the
			// anti-air and all groups named.
			MoveToPoint(GetSPAntiAirFromList(reinforcementGroup.units), GetLocation("L_autoTest_antiAir_1").position, false, null, delegate(UnitGroup a)
					{
						SeparateUnitsToControlGroups(reinforcementGroup.units, null, null, player1AntiAir, player1All);
					});
		}
	}


	internal override void OnMarkerDestroyed(Marker marker)
	{
		// Only a marker inside L_obj2_1 moves the force on. Vehicles leave fortify and infantry
		// stand up, then after ten seconds both advance and settle again on arrival.
		if (GetLocation("L_obj2_1").IsInLocation(marker.position))
		{
			ClearFortify(player1CombatVehicles.units, false);
			StandUpUnits(player1Infantry.units, false);

			DelayCall(10, delegate
				{
					MoveToPointWithFormation(player1CombatVehicles.units, GetLocation("L_autoTest_moveLoc_1"), 6,
					                         false, null, delegate(UnitGroup a)
							{
								FortifyUnits(player1CombatVehicles.units, false);
							}, 10);
					MoveToPointWithFormation(player1Infantry.units, GetLocation("L_autoTest_moveLoc_5"), 6,
											 false, null, delegate(UnitGroup a)
							{
								LayDownUnits(player1Infantry.units, false);
							}, 10);
				});
		}
	}


	/// <summary>
	/// Crews abandoned M1927m guns inside L_autoTest_artilleryFind with up to two riflemen each.
	/// The counter restarts for every gun, and usedUnits keeps one rifleman from being sent to two
	/// guns. With three guns and five riflemen, the first two guns get two each and the third gets
	/// one. Any guns beyond the available riflemen get none.
	/// </summary>
	void FindAndUseArtillery()
	{
		Location searchArea = GetLocation("L_autoTest_artilleryFind");
		List<ServerUnit> foundM1927mUnits = new List<ServerUnit>();
		foreach (ServerUnit u in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
		{
			if (u.prototype == M1927m)
			{
				if (u.IsAbandoned())
				{
					if (searchArea.IsInLocation(u))
					{
						foundM1927mUnits.Add(u);
					}
				}
			}
		}

		List<ServerUnit> usedUnits = new List<ServerUnit>();
		foreach (ServerUnit m in foundM1927mUnits)
		{
			int maxRifleUnitsPerM1927m = 0;
			foreach (ServerUnit u in player1Infantry.units)
			{
				if (u.prototype.subtype == Subtype.Rifle && !usedUnits.Contains(u))
				{
					usedUnits.Add(u);
					UnitCommand comm = new UnitCommand(UnitCommandType.LoadUnit);
					comm.targetUnit = m;
					AddTestCommand(u, comm, false);

					maxRifleUnitsPerM1927m++;
					if (maxRifleUnitsPerM1927m == 2)
					{
						break;
					}
				}
			}
		}
	}


	internal override void OnMarkerCreated(Marker marker)
	{
		// L_obj2_5 moves only the vehicles. L_obj2_4 moves infantry and vehicles after ten
		// seconds, and the infantry look for artillery once they lie down.
		if (GetLocation("L_obj2_5").IsInLocation(marker.position))
		{
			ClearFortify(player1CombatVehicles.units, false);
			DelayCall(10, delegate
				{
					MoveToPointWithFormation(player1CombatVehicles.units, GetLocation("L_autoTest_moveLoc_3"), 6,
					                         false, null, delegate(UnitGroup a)
							{
								FortifyUnits(player1CombatVehicles.units, false);
							}, 20);
				});
		}
		else if (GetLocation("L_obj2_4").IsInLocation(marker.position))
		{
			ClearFortify(player1CombatVehicles.units, false);
			StandUpUnits(player1Infantry.units, false);
			DelayCall(10, delegate
				{
					MoveToPointWithFormation(player1Infantry.units, GetLocation("L_autoTest_moveLoc_6"), 6,
					                         false, null, delegate(UnitGroup a)
							{
								LayDownUnits(player1Infantry.units, false);

								FindAndUseArtillery();
							}, 20);
					MoveToPointWithFormation(player1CombatVehicles.units, GetLocation("L_autoTest_moveLoc_2"), 6, 
											 false, null, delegate(UnitGroup a)
									{
										FortifyUnits(player1CombatVehicles.units, false);
							}, 20);
				});

			// This move is not inside the delay, so the anti-air leave ten seconds ahead of the
			// others.
			MoveToPointWithFormation(player1AntiAir.units, GetLocation("L_autoTest_antiAir_1"), 6, false);
		}
	}
}
