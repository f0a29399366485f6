/*
 * Drives Player1's forces along a scripted route of test locations on the server, for an automated
 * run of the mission. Setup caches the core, infantry and two reinforcement unit lists and
 * switches on Loc_Test_1 through Loc_Test_19. Objective creation starts the two legs of the route.
 * Each reinforcement arrival unloads its transports and sends that group to a meeting point. Each
 * entry into a location switches that location off and orders the next waypoint, sometimes with
 * air strikes called ahead of the units. The mineAttack flag, checked every 20th frame, keeps
 * infantry shooting visible mines until the column reaches Loc_Test_4.
 */
using System.Collections.Generic;
using UnityEngine;

public class Addon4_AX02_TobrukTest : MissionTest
{
	/// <summary>
	/// Unit lists read once at server start; every later order for a group goes through these
	/// references, and testInfantryUnits holds the infantry share of the core list.
	/// </summary>
	List<ServerUnit> testCoreUnits;
	List<ServerUnit> testInfantryUnits;
	List<ServerUnit> testReinf1Units;
	List<ServerUnit> testReinf2Units;

	/// <summary>
	/// Stays true from start until any Player1 ground unit enters Loc_Test_4; after that the update
	/// loop stops ordering mine attacks.
	/// </summary>
	bool mineAttack = true;

	protected override void OnServerStart()
	{
		testCoreUnits = GetUnitGroup("G_player1_Core").units;
		testInfantryUnits = GetInfantryFromList(testCoreUnits);
		testReinf1Units = GetUnitGroup("G_player1_reinf1").units;
		testReinf2Units = GetUnitGroup("G_player1_reinf2").units;

		// Only locations 1 to 19 are switched on; Loc_Test_20 is used solely as the last
		// destination and has no entry branch below.
		GetLocation("Loc_Test_1").activeLocation = true;
		GetLocation("Loc_Test_2").activeLocation = true;
		GetLocation("Loc_Test_3").activeLocation = true;
		GetLocation("Loc_Test_4").activeLocation = true;
		GetLocation("Loc_Test_5").activeLocation = true;
		GetLocation("Loc_Test_6").activeLocation = true;
		GetLocation("Loc_Test_7").activeLocation = true;
		GetLocation("Loc_Test_8").activeLocation = true;
		GetLocation("Loc_Test_9").activeLocation = true;
		GetLocation("Loc_Test_10").activeLocation = true;
		GetLocation("Loc_Test_11").activeLocation = true;
		GetLocation("Loc_Test_12").activeLocation = true;
		GetLocation("Loc_Test_13").activeLocation = true;
		GetLocation("Loc_Test_14").activeLocation = true;
		GetLocation("Loc_Test_15").activeLocation = true;
		GetLocation("Loc_Test_16").activeLocation = true;
		GetLocation("Loc_Test_17").activeLocation = true;
		GetLocation("Loc_Test_18").activeLocation = true;
		GetLocation("Loc_Test_19").activeLocation = true;
	}

	protected override void OnServerUpdate()
	{
		// Limits the mine sweep to one frame in twenty, e.g. frames 0, 20 and 40, rather than
		// running it on every update.
		if (MonoBehaviourSingleton<GameLogic>.instance.frameCount % 20 != 0)
		{
			return;
		}

		if (mineAttack)
		{
			AttackVisibleMinesInRange(testInfantryUnits);
		}
	}

	internal override void OnObjectiveCreated(Objective obj)
	{
		// Objectives are told apart by their runtime type name; Type.ToString gives the
		// namespace-qualified name, so these literals match only classes declared outside any
		// namespace.
		var classTypeName = obj.objectiveLogic.GetType().ToString();

		if (classTypeName == "Addon4_AX02_Tobruk_Obj1")
		{
			// First leg: the core heads for Loc_Test_1, whose entry branch then chains the rest of
			// the route.
			AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_1").position);
		}

		if (classTypeName == "Addon4_AX02_Tobruk_Obj4")
		{
			// Second leg: all three groups converge on Loc_Test_15, which starts the chain from 15
			// through 19 to 20.
			AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_15").position);
			AttackMoveToPoint(testReinf1Units, GetLocation("Loc_Test_15").position);
			AttackMoveToPoint(testReinf2Units, GetLocation("Loc_Test_15").position);
		}
	}

	// Server-only, called when a unit has entered an location
	internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		// Only count ground unit, skip airplanes
		if (unit.unitGroup == null)
		{
			return;
		}

		// Entries by any other player's units are ignored, so only Player1's own units advance the
		// script.
		if (unit.state.player != PlayerId.Player1)
		{
			return;
		}

		// Each branch below matches one location name; most of them turn the location off and
		// issue the next waypoint.
		if (locationName == "Loc_Test_1")
		{
			GetLocation(locationName).activeLocation = false;
			AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_2").position);
		}

		if (locationName == "Loc_Test_2")
		{
			// Loc_Test_2 is a meeting point: only an entry by a reinf1 unit turns it off and sends
			// core and reinf1 on to Loc_Test_4, with a recon flight at 1 s and a tactical bomber
			// at 6 s over Loc_Obj2_1.
			if (unit.unitGroup.name == "G_player1_reinf1")
			{
				GetLocation(locationName).activeLocation = false;
				AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_4").position);
				AttackMoveToPoint(testReinf1Units, GetLocation("Loc_Test_4").position);
				DelayCall(1f, () => {
					CallAirStrike(AircraftType.Recon, GetLocation("Loc_Obj2_1"));
				});
				DelayCall(6f, () => {
					CallAirStrike(AircraftType.TacBomber, GetLocation("Loc_Obj2_1"));
				});
			}
			else
			{
				// Until reinf1 arrives the location stays on, so core entries keep sending the
				// core on to the holding point at Loc_Test_3.
				AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_3").position);
			}
		}

		if (locationName == "Loc_Test_3")
		{
			GetLocation(locationName).activeLocation = false;
		}

		if (locationName == "Loc_Test_4")
		{
			// Reaching Loc_Test_4 ends the periodic mine sweep run from OnServerUpdate.
			mineAttack = false;
			GetLocation(locationName).activeLocation = false;
			AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_5").position);
			AttackMoveToPoint(testReinf1Units, GetLocation("Loc_Test_5").position);
		}

		if (locationName == "Loc_Test_4")
		{
			GetLocation(locationName).activeLocation = false;
		}

		if (locationName == "Loc_Test_5")
		{
			GetLocation(locationName).activeLocation = false;
			AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_6").position);
			AttackMoveToPoint(testReinf1Units, GetLocation("Loc_Test_6").position);

			// Recon first and the tactical bomber five seconds later, both over Loc_Obj2_2, while
			// the units move to Loc_Test_6.
			DelayCall(1f, () => {
				CallAirStrike(AircraftType.Recon, GetLocation("Loc_Obj2_2"));
			});
			DelayCall(6f, () => {
				CallAirStrike(AircraftType.TacBomber, GetLocation("Loc_Obj2_2"));
			});
		}

		if (locationName == "Loc_Test_6")
		{
			GetLocation(locationName).activeLocation = false;
			AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_7").position);
			AttackMoveToPoint(testReinf1Units, GetLocation("Loc_Test_7").position);
		}

		if (locationName == "Loc_Test_7")
		{
			// Second meeting point: while Loc_Test_7 stays on, entries by core or reinf1 send them
			// to Loc_Test_8 and then Loc_Test_9. The first reinf2 entry turns it off and sends all
			// three groups to Loc_Test_10.
			if (unit.unitGroup.name == "G_player1_reinf2")
			{
				GetLocation(locationName).activeLocation = false;
				AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_10").position);
				AttackMoveToPoint(testReinf1Units, GetLocation("Loc_Test_10").position);
				AttackMoveToPoint(testReinf2Units, GetLocation("Loc_Test_10").position);
			}
			else
			{
				AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_8").position);
				AttackMoveToPoint(testReinf1Units, GetLocation("Loc_Test_8").position);
			}
		}

		if (locationName == "Loc_Test_8")
		{
			GetLocation(locationName).activeLocation = false;
			AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_9").position);
			AttackMoveToPoint(testReinf1Units, GetLocation("Loc_Test_9").position);
		}

		if (locationName == "Loc_Test_9")
		{
			GetLocation(locationName).activeLocation = false;
		}

		if (locationName == "Loc_Test_10")
		{
			GetLocation(locationName).activeLocation = false;
			AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_11").position);
			AttackMoveToPoint(testReinf1Units, GetLocation("Loc_Test_11").position);
			AttackMoveToPoint(testReinf2Units, GetLocation("Loc_Test_11").position);
		}

		if (locationName == "Loc_Test_11")
		{
			GetLocation(locationName).activeLocation = false;
			AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_12").position);
			AttackMoveToPoint(testReinf1Units, GetLocation("Loc_Test_12").position);
			AttackMoveToPoint(testReinf2Units, GetLocation("Loc_Test_12").position);

			// Two recon-then-bomber pairs strike the next waypoints ahead of the column:
			// Loc_Test_13 at 1 s and 7 s, and Loc_Test_14 at 20 s and 27 s after this entry.
			DelayCall(1f, () => {
				CallAirStrike(AircraftType.Recon, GetLocation("Loc_Test_13"));
			});
			DelayCall(7f, () => {
				CallAirStrike(AircraftType.TacBomber, GetLocation("Loc_Test_13"));
			});
			DelayCall(20f, () => {
				CallAirStrike(AircraftType.Recon, GetLocation("Loc_Test_14"));
			});
			DelayCall(27f, () => {
				CallAirStrike(AircraftType.TacBomber, GetLocation("Loc_Test_14"));
			});
		}

		if (locationName == "Loc_Test_12")
		{
			GetLocation(locationName).activeLocation = false;
			AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_13").position);
			AttackMoveToPoint(testReinf1Units, GetLocation("Loc_Test_13").position);
			AttackMoveToPoint(testReinf2Units, GetLocation("Loc_Test_13").position);
		}

		if (locationName == "Loc_Test_13")
		{
			GetLocation(locationName).activeLocation = false;
			AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_14").position);
			AttackMoveToPoint(testReinf1Units, GetLocation("Loc_Test_14").position);
			AttackMoveToPoint(testReinf2Units, GetLocation("Loc_Test_14").position);
		}

		// Loc_Test_14 ends the first leg; nothing moves on until the objective handler starts the
		// Loc_Test_15 leg.
		if (locationName == "Loc_Test_14")
		{
			GetLocation(locationName).activeLocation = false;
		}

		if (locationName == "Loc_Test_15")
		{
			GetLocation(locationName).activeLocation = false;
			AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_16").position);
			AttackMoveToPoint(testReinf1Units, GetLocation("Loc_Test_16").position);
			AttackMoveToPoint(testReinf2Units, GetLocation("Loc_Test_16").position);
		}

		if (locationName == "Loc_Test_16")
		{
			GetLocation(locationName).activeLocation = false;
			AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_17").position);
			AttackMoveToPoint(testReinf1Units, GetLocation("Loc_Test_17").position);
			AttackMoveToPoint(testReinf2Units, GetLocation("Loc_Test_17").position);
		}

		if (locationName == "Loc_Test_17")
		{
			GetLocation(locationName).activeLocation = false;
			AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_18").position);
			AttackMoveToPoint(testReinf1Units, GetLocation("Loc_Test_18").position);
			AttackMoveToPoint(testReinf2Units, GetLocation("Loc_Test_18").position);
		}

		if (locationName == "Loc_Test_18")
		{
			GetLocation(locationName).activeLocation = false;
			AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_19").position);
			AttackMoveToPoint(testReinf1Units, GetLocation("Loc_Test_19").position);
			AttackMoveToPoint(testReinf2Units, GetLocation("Loc_Test_19").position);
			// The heavy bomber is called at once, with no delay, on Loc_Test_19, the waypoint the
			// groups were just sent to.
			CallAirStrike(AircraftType.HeavyBomber, GetLocation("Loc_Test_19"));
		}

		if (locationName == "Loc_Test_19")
		{
			GetLocation(locationName).activeLocation = false;
			AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_20").position);
			AttackMoveToPoint(testReinf1Units, GetLocation("Loc_Test_20").position);
			AttackMoveToPoint(testReinf2Units, GetLocation("Loc_Test_20").position);
		}
	}

	// Server-only, called when a reinforcement unitGroup is assigned to this player
	internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
	{
		// The crews of two named transports are unloaded, then reinf1 is sent to Loc_Test_2, where
		// its arrival releases the core from the first meeting point.
		if (reinforcementGroup.name == "G_player1_reinf1")
		{
			GetUnitByName("GE_transp_Opel_desert_1").crewManager.UnloadAllUnit();
			GetUnitByName("GE_transp_Opel_desert_3").crewManager.UnloadAllUnit();
			AttackMoveToPoint(testReinf1Units, GetLocation("Loc_Test_2").position);
		}

		if (reinforcementGroup.name == "G_player1_reinf2")
		{
			GetUnitByName("GE_transp_Opel_desert_2").crewManager.UnloadAllUnit();
			GetUnitByName("GE_transp_Opel_desert_5").crewManager.UnloadAllUnit();
			// reinf2 goes to Loc_Test_7, the second meeting point, whose branch waits for this
			// group before advancing everyone to Loc_Test_10.
			AttackMoveToPoint(testReinf2Units, GetLocation("Loc_Test_7").position);
		}
	}
}
