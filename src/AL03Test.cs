/*
 * Scripted automated run of a mission that drives the player's side by reacting to server
 * callbacks: start, the first update, objective creation, a unit group handed to the player, and a
 * unit group wiped out. OnServerStart caches four player groups in fields that the other handlers
 * read and compare against, so it must run before them. OnObjectiveCreated records the current
 * objective number, and OnUnitGroupReceivedForPlayer uses that number to pick which scripted push
 * to start. Timed steps are scheduled with DelayCall. Every action is logged with the current
 * frame count.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class AL03Test : MissionTest
{
	/// <summary>
	/// Cached by OnServerStart. Compared by reference in OnUnitGroupReceivedForPlayer to recognise
	/// which group was just handed over.
	/// </summary>
	private UnitGroup coreGroup;
	private UnitGroup reinf1Group;
	private UnitGroup reinf2Group;
	private UnitGroup reinf3Group;
	/// <summary>
	/// Scratch list shared by every handler and delayed delegate. Each step refills it with a
	/// filtered copy of the core group right before issuing orders, so an order never relies on an
	/// earlier fill.
	/// </summary>
	private List<ServerUnit> tempUnitGroup;
	/// <summary>
	/// Stays 0 until the first recognised objective is created, then holds 1 to 6. The "&lt; 2"
	/// branch in OnUnitGroupReceivedForPlayer therefore covers both "no objective yet" and
	/// objective 1.
	/// </summary>
	private int currentObjective;
	/// <summary>
	/// Set by the first OnServerUpdate so the update log line is written only once.
	/// </summary>
	private bool wasUpdate;

	//-----------------------------------------------------------------------------
	protected override void OnServerStart()
	{
		// The core group is looked up here for the count before it is cached below.
		// DateTime.Now.Millisecond is only the 0–999 part of the wall clock, not elapsed time.
		Debug.Log("   >>> Frame: " + MonoBehaviourSingleton<GameLogic>.instance.frameCount + ", msec: " + System.DateTime.Now.Millisecond + ", AL03Test : MissionTest.OnServerStart, Core unit szám: " + GetUnitGroup("G_player1_Core").units.Count +"\n");
		coreGroup = GetUnitGroup("G_player1_Core");
		reinf1Group = GetUnitGroup("G_p1_reinf1");
		reinf2Group = GetUnitGroup("G_p1_reinf2");
		reinf3Group = GetUnitGroup("G_p1_reinf3");
	}

	//-----------------------------------------------------------------------------
	protected override void OnServerUpdate()
	{
		// Marks the first update. It logs the core unit count once more, so it can be compared
		// with the count at start.
		if (!wasUpdate)
		{
			wasUpdate = true;
			Debug.Log("   >>> Frame: " + MonoBehaviourSingleton<GameLogic>.instance.frameCount+", msec: "+ System.DateTime.Now.Millisecond +", AL03Test : MissionTest.OnServerUpdate, Core unit szám: "+GetUnitGroup("G_player1_Core").units.Count+ "\n");
		}
	}

	//-----------------------------------------------------------------------------
	internal override void OnObjectiveCreated(Objective obj)
	{
		// Objectives are told apart by the exact string from GetType().ToString(), which includes
		// any namespace. A name matching none of the six branches leaves currentObjective
		// unchanged and issues no orders.
		string name = obj.objectiveLogic.GetType().ToString();

		if (name == "AL03_Obj1")
		{
			currentObjective = 1;
			Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, obj-1 lett!-----------\n");
		}
		else if (name == "AL03_Obj2")
		{
			currentObjective = 2;
			Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, obj-2 lett!-----------\n");
		}
		else if (name == "AL03_Obj3")
		{
			currentObjective = 3;
			// Objective 3 calls a recon flight over L_obj3_2 at once, with a last argument of
			// 0.0f, before logging.
			CallAirStrike(AircraftType.Recon, GetLocation("L_obj3_2").position, 0.0f);
			Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, RECON call air1 -----------\n");
			Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, obj-3 lett!-----------\n");
		}
		else if (name == "AL03_Obj4")
		{
			currentObjective = 4;
            Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, obj-4 lett!-----------\n");
		}
		else if (name == "AL03_Obj5")
		{
			currentObjective = 5;
			Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, obj-5 lett!-----------\n");
		}
		else if (name == "AL03_Obj6")
		{
			currentObjective = 6;

			Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, obj-6 lett!-----------\n");

			//----------------- send reinf NOW!

			AttackMoveToPoint(reinf3Group.units, GetLocation("L_pzwfXR1").position);
			// The three reinforcement groups and the core group all march through the same three
			// points. Each group gets one call without the trailing true, then two calls with it.
			AttackMoveToPoint(reinf3Group.units, GetLocation("L_pzwfXR2").position, true);
			AttackMoveToPoint(reinf3Group.units, GetLocation("L_pzwfXR3").position, true);
			// reinf2Group takes the points in the same XR1, XR2, XR3 order as reinf3Group.
			AttackMoveToPoint(reinf2Group.units, GetLocation("L_pzwfXR1").position);
			AttackMoveToPoint(reinf2Group.units, GetLocation("L_pzwfXR2").position, true);
			AttackMoveToPoint(reinf2Group.units, GetLocation("L_pzwfXR3").position, true);
			// reinf1Group runs the opposite way, XR3, XR2, XR1, and so do the core vehicles and
			// infantry below.
			AttackMoveToPoint(reinf1Group.units, GetLocation("L_pzwfXR3").position);
			AttackMoveToPoint(reinf1Group.units, GetLocation("L_pzwfXR2").position, true);
			AttackMoveToPoint(reinf1Group.units, GetLocation("L_pzwfXR1").position, true);

			// The core group is split by unit kind so that vehicles and infantry each get their
			// own order chain.
			tempUnitGroup = GetCombatVehiclesFromList(coreGroup.units);
			AttackMoveToPoint(tempUnitGroup, GetLocation("L_pzwfXR3").position);
			AttackMoveToPoint(tempUnitGroup, GetLocation("L_pzwfXR2").position, true);
			AttackMoveToPoint(tempUnitGroup, GetLocation("L_pzwfXR1").position, true);

			tempUnitGroup = GetInfantryFromList(coreGroup.units);
			AttackMoveToPoint(tempUnitGroup, GetLocation("L_pzwfXR3").position);
			AttackMoveToPoint(tempUnitGroup, GetLocation("L_pzwfXR2").position, true);
			AttackMoveToPoint(tempUnitGroup, GetLocation("L_pzwfXR1").position, true);

			// Three tactical bomber strikes on crossroads 1, 2 and 3, scheduled at 1.0, 4.0 and
			// 7.0 after objective 6 is created.
			DelayCall(1.0f, delegate { 	//2nd air strike
				CallAirStrike(AircraftType.TacBomber, GetLocation("L_crossroad1").position, 0.0f);
				Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, TAC call air2 -----------\n");
			});

			DelayCall(4.0f, delegate { 	//3rd air strike
				CallAirStrike(AircraftType.TacBomber, GetLocation("L_crossroad2").position, 0.0f);
				Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, TAC call air3 -----------\n");
			});

			DelayCall(7.0f, delegate { 	//4th air strike
				CallAirStrike(AircraftType.TacBomber, GetLocation("L_crossroad3").position, 0.0f);
				Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, TAC call air4 -----------\n");
			});
		}
	}

	//-----------------------------------------------------------------------------
	internal override void OnUnitGroupReceivedForPlayer(UnitGroup changedToP1Group)
	{
		// Runs for any group handed to the player. Only the branch matching currentObjective, and
		// only the expected group within it, schedules further orders.
		Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, group p1 lett: " + changedToP1Group.name+"\n");


		// Passengers of every received group are unloaded first, whatever the objective.
		UnloadPassengers(changedToP1Group.units);

		// A group arriving during objective 6 falls into the empty final branch, so only the
		// unload above happens.
		if (currentObjective < 2)
		{
			// Infantry move out at 1.0 and vehicles at 4.0. Both pass L_obj1b, but on separate
			// start and end points (the _tank variants for vehicles).
			if (changedToP1Group == coreGroup)
			{
					DelayCall(1.0f, delegate { 
						tempUnitGroup = GetInfantryFromList(coreGroup.units);
						AttackMoveToPoint(tempUnitGroup, GetLocation("L_test_obj1c").position);
						AttackMoveToPoint(tempUnitGroup, GetLocation("L_obj1b").position, true);
						AttackMoveToPoint(tempUnitGroup, GetLocation("L_test_obj1a").position, true);
					});
					DelayCall(4.0f, delegate {
						tempUnitGroup = GetCombatVehiclesFromList(coreGroup.units);
						AttackMoveToPoint(tempUnitGroup, GetLocation("L_test_obj1c_tank").position);
						AttackMoveToPoint(tempUnitGroup, GetLocation("L_obj1b").position, true);
						AttackMoveToPoint(tempUnitGroup, GetLocation("L_test_obj1a_tank").position, true);
					});
			}
		}
		else if (currentObjective == 2)
		{
			// In objective 2, reinf1Group's arrival starts the core group at 1f. reinf1Group
			// itself follows at 6f toward L_obj2_1.
			if (changedToP1Group == reinf1Group)
			{
				DelayCall(1f, delegate {    
					tempUnitGroup = GetInfantryFromList(coreGroup.units);
					AttackMoveToPoint(tempUnitGroup, GetLocation("L_test_obj2_1_inf").position);
					tempUnitGroup = GetCombatVehiclesFromList(coreGroup.units);
					AttackMoveToPoint(tempUnitGroup, GetLocation("L_test_obj2_1_tank").position);
					Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, core indult\n");
				});
				DelayCall(6f, delegate {
					AttackMoveToPoint(reinf1Group.units, GetLocation("L_obj2_1").position);
					Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, reinf 1 indult\n");
				});
			}
		}
		else if (currentObjective == 3) {
			// In objective 3, reinf2Group's arrival starts a timeline. At 1f reinf1, reinf2 and
			// the core move out. At 8f core infantry are sent on toward L_obj3_2. At 12f recon is
			// called and core vehicles are sent to L_obj3_2. Bomber strikes follow at 18f on
			// L_obj3_2 and at 22f on L_obj3_1.
			if (changedToP1Group == reinf2Group)
			{
				DelayCall(1f, delegate {
					// reinf1Group moves without engaging through two points, then attack-moves the
					// rest of the way. reinf2Group below only moves.
					MoveToPoint(reinf1Group.units, GetLocation("L_test_obj3_reinf1a").position);
					MoveToPoint(reinf1Group.units, GetLocation("L_test_obj3_reinf1b").position, true);
					AttackMoveToPoint(reinf1Group.units, GetLocation("L_test_obj3_reinf1c").position, true);
					AttackMoveToPoint(reinf1Group.units, GetLocation("L_obj3_2").position, true);

					MoveToPoint(reinf2Group.units, GetLocation("L_test_obj3_reinf2a").position);
					MoveToPoint(reinf2Group.units, GetLocation("L_test_obj3_reinf2b").position, true);
					MoveToPoint(reinf2Group.units, GetLocation("L_test_obj3_reinf2c").position, true);

					tempUnitGroup = GetCombatVehiclesFromList(coreGroup.units);
					AttackMoveToPoint(tempUnitGroup, GetLocation("L_test_obj2_2_tank").position);
					tempUnitGroup = GetInfantryFromList(coreGroup.units);
					AttackMoveToPoint(tempUnitGroup, GetLocation("L_test_obj2_2_inf").position);
					// Support units are handled separately from vehicles and infantry, with their
					// own destination.
					tempUnitGroup = GetSupportFromList(coreGroup.units);
					AttackMoveToPoint(tempUnitGroup, GetLocation("L_test_obj2_support").position);

					Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, reinf 1 és 2 indult\n");
				});
				DelayCall(8f, delegate {
					tempUnitGroup = GetInfantryFromList(coreGroup.units);
					AttackMoveToPoint(tempUnitGroup, GetLocation("L_test_obj3_reinf1c").position, true);
					AttackMoveToPoint(tempUnitGroup, GetLocation("L_obj3_2").position, true);
				});
				DelayCall(12f, delegate {
					CallAirStrike(AircraftType.Recon, GetLocation("L_obj3_2").position, 0.0f);
					Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, RECON call air5 -----------\n");

					tempUnitGroup = GetCombatVehiclesFromList(coreGroup.units);
					AttackMoveToPoint(tempUnitGroup, GetLocation("L_obj3_2").position, true);
				});
				DelayCall(18f, delegate { 
					CallAirStrike(AircraftType.TacBomber, GetLocation("L_obj3_2").position, 0.0f);
					Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, TAC call air6 -----------\n");
				});
				DelayCall(22f, delegate { 
					CallAirStrike(AircraftType.TacBomber, GetLocation("L_obj3_1").position, 0.0f);
					Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, TAC call air7 -----------\n");
				});
			}
		}
		else if (currentObjective == 4 || currentObjective == 5) {
			// For objective 4 or 5, reinf3Group's arrival schedules six bomber strikes at 1, 12,
			// 14, 21, 24 and 27, cycling crossroads 1, 2, 3 twice, plus a ground push at 20.
			if (changedToP1Group == reinf3Group) //huge reinf arrived
			{
				DelayCall(1f, delegate { 
					CallAirStrike(AircraftType.TacBomber, GetLocation("L_crossroad1").position, 0f);
					Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, TAC call air8 -----------\n");
				});

				DelayCall(12f, delegate {
					CallAirStrike(AircraftType.TacBomber, GetLocation("L_crossroad2").position, 0f);
					Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, TAC call air9 -----------\n");
				});
				DelayCall(14f, delegate { 
					CallAirStrike(AircraftType.TacBomber, GetLocation("L_crossroad3").position, 0f);
					Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, TAC call air10 -----------\n");
				});

				DelayCall(21f, delegate { 
					CallAirStrike(AircraftType.TacBomber, GetLocation("L_crossroad1").position, 0f);
					Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, TAC call air11 -----------\n");
				});
				DelayCall(24f, delegate {
					CallAirStrike(AircraftType.TacBomber, GetLocation("L_crossroad2").position, 0f);
					Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, TAC call air12 -----------\n");
				});
				DelayCall(27f, delegate { 
					CallAirStrike(AircraftType.TacBomber, GetLocation("L_crossroad3").position, 0f);
					Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, TAC call air13 -----------\n");
				});


				// Registered after the strikes but due at 20.0, so it fires between air10 at 14
				// and air11 at 21.
				DelayCall(20.0f, delegate { 
					AttackMoveToPoint(reinf3Group.units, GetLocation("L_obj3_1").position);
					AttackMoveToPoint(reinf2Group.units, GetLocation("L_test_obj5_reinf2").position);

					tempUnitGroup = GetCombatVehiclesFromList(coreGroup.units);
					AttackMoveToPoint(tempUnitGroup, GetLocation("L_obj3_2").position);

					tempUnitGroup = GetInfantryFromList(coreGroup.units);
					AttackMoveToPoint(tempUnitGroup, GetLocation("L_obj3_2").position);

					// reinf1Group goes by the second bridge before heading for L_obj3_2, while the
					// other groups head straight for their targets.
					AttackMoveToPoint(reinf1Group.units, GetLocation("L_test_obj3_2ndBridge").position);
					AttackMoveToPoint(reinf1Group.units, GetLocation("L_obj3_2").position, true);
				});
			}
		}
		else if (currentObjective == 6) { }
	}

	//-----------------------------------------------------------------------------
	internal override void OnUnitGroupWipedOut(UnitGroup unitGroup)
	{
		// Wiped-out groups are matched by name string. Unlisted names do nothing.
		if (unitGroup.name == "G_bridgeDef1")
		{
			foreach (global::ServerUnit bridgeDefU in unitGroup.units)
			{
				// Only the first unit of the group with TNT left gets a LayTNT command aimed at
				// L_bridge1; the break stops the search. If no unit has TNT, or the list is empty,
				// nothing is issued.
				if (bridgeDefU.state.resources.tnt > 0)
				{
					UnitCommand tntCommand = new UnitCommand(UnitCommandType.LayTNT);
					tntCommand.targetPoint = GetLocation("L_bridge1").position;
					AddTestCommand(bridgeDefU, tntCommand);
					break;
				}
			}
		}
		else if (unitGroup.name == "G_ge_obj2_1")
		{
			// Ten units of delay after G_ge_obj2_1 falls, reinf1Group and the core vehicles and
			// infantry advance. The core's support units follow later at 20f.
			DelayCall(10f, delegate { 
				AttackMoveToPoint(reinf1Group.units, GetLocation("L_obj2_meet").position);
				tempUnitGroup = GetCombatVehiclesFromList(coreGroup.units);
				AttackMoveToPoint(tempUnitGroup, GetLocation("L_test_obj2_2_tank").position);
				tempUnitGroup = GetInfantryFromList(coreGroup.units);
				AttackMoveToPoint(tempUnitGroup, GetLocation("L_test_obj2_2_inf").position);
				Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, G_ge_obj2_1 wiped\n");
			});
			DelayCall(20f, delegate {
				tempUnitGroup = GetSupportFromList(coreGroup.units);
				AttackMoveToPoint(tempUnitGroup, GetLocation("L_test_obj2_support").position);
			});
		}
		else if (unitGroup.name == "G_ge_bridge1")
		{
			// When G_ge_bridge1 falls, orders go out at once with no delay. Support units only
			// move, while the other groups attack-move.
			tempUnitGroup = GetCombatVehiclesFromList(coreGroup.units);
			AttackMoveToPoint(tempUnitGroup, GetLocation("L_test_obj4_tank").position);
			tempUnitGroup = GetInfantryFromList(coreGroup.units);
			AttackMoveToPoint(tempUnitGroup, GetLocation("L_test_obj4_inf").position);
			AttackMoveToPoint(reinf1Group.units, GetLocation("L_test_obj4_reinf1").position);
			AttackMoveToPoint(reinf2Group.units, GetLocation("L_test_obj4_reinf2").position);
			tempUnitGroup = GetSupportFromList(coreGroup.units);
			MoveToPoint(tempUnitGroup, GetLocation("L_test_obj4_support").position);

			CallAirStrike(AircraftType.TacBomber, GetLocation("L_pzwfXR2").position, 0f);
			Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, TAC call air14 -----------\n");
		}
		else if (unitGroup.name == "G_ge_bridge2")
		{
			// When G_ge_bridge2 falls, recon goes out at once and a bomber follows at 3f. Another
			// recon, together with reinf2Group's advance on L_obj3_1, follows at 15f.
			CallAirStrike(AircraftType.Recon, GetLocation("L_obj3_1").position, 0.0f);
			Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, RECON call air15 -----------\n");
			DelayCall(3f, delegate { 
				CallAirStrike(AircraftType.TacBomber, GetLocation("L_pzwfXR3").position, 0.0f);
				Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, TAC call air16 -----------\n");
			});
			AttackMoveToPoint(reinf1Group.units, GetLocation("L_test_obj3_2ndBridge").position);

			tempUnitGroup = GetCombatVehiclesFromList(coreGroup.units);
			// Core vehicles move to the second bridge without engaging, while reinf1Group and core
			// infantry attack-move there.
			MoveToPoint(tempUnitGroup, GetLocation("L_test_obj3_2ndBridge").position);

			tempUnitGroup = GetInfantryFromList(coreGroup.units);
			AttackMoveToPoint(tempUnitGroup, GetLocation("L_test_obj3_2ndBridge").position);

			DelayCall(15f, delegate { 
				CallAirStrike(AircraftType.Recon, GetLocation("L_obj3_1").position, 0.0f);
				Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, RECON call air17 -----------\n");
				AttackMoveToPoint(reinf2Group.units, GetLocation("L_obj3_1").position);
			});

			// Written immediately, so it appears before the logs of the delayed air calls above.
			Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, G_ge_bridge2 wiped\n");
		}
	}
}
