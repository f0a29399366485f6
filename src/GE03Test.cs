/*
 * Drives the core group through a scripted test run, with one branch for each objective as it is
 * created. The type name of the objective's logic picks the branch. Each branch issues moves,
 * unload commands and supply transfers, then chains further steps through DelayCall or through
 * arrival handlers such as FirstArrivedAt1A, each of which hands off to the next. All branches
 * share the unit references looked up in OnServerStart, so that method has to run before any
 * objective appears. SeparateInfArmor fills armorList and infList, and StartMatildaAttack later
 * reads armorList.
 */
using System.Collections.Generic;
using UnityEngine;

public class GE03Test : MissionTest
{
	UnitGroup coreGroup;
	ServerUnit halftrackPzGrs, opelTruck, kubel, supplyTruck1, supplyTruck2, supplyDepo1, supplyDepo2;
	/// <summary>
	/// Filled by SeparateInfArmor and split in two by StartMatildaAttack; neither list is cleared
	/// anywhere.
	/// </summary>
	List<ServerUnit> armorList = new List<ServerUnit>();
	List<ServerUnit> infList = new List<ServerUnit>();

	/// <summary>
	/// One command instance is reused for every passenger unload of the halftrack, both here and in
	/// the arrival handlers.
	/// </summary>
	UnitCommand unloadBack = new UnitCommand(UnitCommandType.UnloadPassengers);

	UnitCommand unloadAll = new UnitCommand(UnitCommandType.UnloadAllUnit);

	protected override void OnServerStart ()
	{
		coreGroup = GetUnitGroup("G_player1_Core");
		halftrackPzGrs = GetUnitByName("GE_halftrack_PzGrs");
		opelTruck = GetUnitByName ("GE_opelTruck");
		kubel = GetUnitByName ("GE_Kubel");
		supplyTruck1 = GetUnitByName ("GE_supTruck1");
		supplyTruck2 = GetUnitByName ("GE_supTruck2");
		supplyDepo1 = GetUnitByName ("Supply_depot1");
		supplyDepo2 = GetUnitByName ("Supply_depot2");
	}

	internal override void OnObjectiveCreated(global::Objective obj)
	{
		// Matching uses the runtime type name of the objective logic, so an objective whose logic
		// type matches none of the names below does nothing here.
		string obj_name = obj.objectiveLogic.GetType().ToString();
		if(obj_name == "GE03_Obj1")
		{
			Debug.Log (MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, obj-1 lett!-----------\n");

			AttackMoveToPointWithFormation (coreGroup.units, GetLocation ("L_test_obj1a"), 5, false, null, FirstArrivedAt1A, 8f);

		}
		else if(obj_name == "GE03_Obj2")
		{
			Debug.Log (MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, obj-2 lett!-----------\n");

			MonoBehaviourSingleton<Mission>.instance.MoveCameraToLocation ("L_test_obj2_refill");

			// All four delayed blocks are scheduled from this one call, so their delays count from
			// the same moment. The trucks leave at 1 and the depots transfer at 30. The supply
			// operation runs from 100 until it is stopped at 220, a window of 120.
			DelayCall (1f, () => {
				AttackMoveToPointWithFormation (coreGroup.units, GetLocation ("L_test_obj2_refill"), 4, false);
				MoveToPoint (supplyTruck1, supplyDepo1.ServerPosition);
				MoveToPoint (supplyTruck2, supplyDepo2.ServerPosition);
				Debug.Log (MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, supplytruck indultak a depókhoz\n");
			});

			//a láda transfert nem tudjuk feltétlenül a commandszöveghez kötni, mivel ha a truck már a ládánál volt
			//mielőtt a kézzel mozgatás elkészült volna, akkor nem küld commandszöveget, ezért 30 mp-es delayt hozunk létre
			DelayCall (30f, () => {
				UnitCommand transfer = new UnitCommand (UnitCommandType.TransferSupply) {
					targetUnit = supplyTruck1
				};

				AddTestCommand (supplyDepo1, transfer);
				transfer.targetUnit = supplyTruck2;
				AddTestCommand (supplyDepo2, transfer);
				Debug.Log (MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, supplyDepók transferje indult\n");
			});
				
			DelayCall (100f, () => {
				AddTestCommand (halftrackPzGrs, unloadBack);
				// The halftrack unloads first, and then the core group's combat vehicles are
				// refilled from the two trucks.
				StartSupplyOperation(GetCombatVehiclesFromList(coreGroup.units), new List<ServerUnit>{ supplyTruck1, supplyTruck2 }, true, true, 0.6f, 0.9f, 0.6f, 0.9f);
				Debug.Log (MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, supplyOperation indult\n");
			});


			DelayCall (220f, () => {
				// Stopping the supply operation closes the window opened at 100 before the group
				// heads for L_test_obj2a. Arrival there continues in FirstArrivedAt2A.
				StopAllSupplyOperations ();
				AttackMoveToPointWithFormation (coreGroup.units, GetLocation ("L_test_obj2a"), 4, false, null, FirstArrivedAt2A, 15f);
				Debug.Log (MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, supplyOperation vége, csoport elindul\n");
			});
		}
		else if(obj_name == "GE03_Obj3")
		{
			Debug.Log (MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, obj-3 lett!-----------\n");

			// Both transports and the halftrack are told to unload before the camera moves, and
			// the group move follows 2 later.
			AddTestCommand (opelTruck, unloadAll);
			AddTestCommand (kubel, unloadAll);
			AddTestCommand (halftrackPzGrs, unloadBack);

			MonoBehaviourSingleton<Mission>.instance.MoveCameraToLocation ("L_test_obj2_end");

			DelayCall (2f, () => {
				AttackMoveToPointWithFormation (coreGroup.units, GetLocation ("L_test_obj2_end"), 5, false, null, SeparateInfArmor, 5f);
			});
		}
		else if(obj_name == "GE03_Obj4")
		{
			Debug.Log (MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, obj-4 lett!-----------\n");
		}
		else if(obj_name == "GE03_Obj5")
		{
			Debug.Log (MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, obj-5 lett!-----------\n");
		}
		else if(obj_name == "GE03_Obj6")
		{
			Debug.Log (MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, obj-6 lett!-----------\n");
		}


	}

	/// <summary>
	/// The group has reached L_test_obj1a. It goes on to L_test_obj1b, while the halftrack alone is
	/// sent to its own point, where HalftrackArrived unloads it.
	/// </summary>
	void FirstArrivedAt1A(UnitGroup ug)
	{
		AttackMoveToPointWithFormation (coreGroup.units, GetLocation ("L_test_obj1b"), 3, false, FirstArrivedAt1B);
		MoveToPoint (halftrackPzGrs, GetLocation ("L_test_obj1b_pzGrd").position, false, HalftrackArrived);

	}

	void HalftrackArrived(ServerUnit executor, UnitCommand command)
	{
		AddTestCommand (halftrackPzGrs, unloadBack);
	}

	/// <summary>
	/// The halftrack is told to unload again here, and the group waits 20 before moving on to
	/// L_test_obj1c.
	/// </summary>
	void FirstArrivedAt1B(UnitGroup ug)
	{
		AddTestCommand (halftrackPzGrs, unloadBack);
			
		DelayCall (20f, () => {
			AttackMoveToPointWithFormation (coreGroup.units, GetLocation ("L_test_obj1c"), 3, false, FirstArrivedAt1C);
		});
	}

	/// <summary>
	/// Ends the first objective's chain at L_test_obj2_refill, the same point the second
	/// objective's branch sends the group to.
	/// </summary>
	void FirstArrivedAt1C(UnitGroup ug)
	{
		AttackMoveToPointWithFormation (coreGroup.units, GetLocation ("L_test_obj2_refill"), 4, false);
	}

	/// <summary>
	/// The transports unload, then after 2 the group moves on to L_test_obj2b with FirstArrivedAt2B
	/// as its arrival handler.
	/// </summary>
	void FirstArrivedAt2A(UnitGroup ug)
	{
		AddTestCommand (opelTruck, unloadAll);
		AddTestCommand (kubel, unloadAll);
		AddTestCommand (halftrackPzGrs, unloadBack);
		DelayCall (2f, () => {
			AttackMoveToPointWithFormation (coreGroup.units, GetLocation ("L_test_obj2b"), 5, false, null, FirstArrivedAt2B, 20f);

		});
	}

	void FirstArrivedAt2B(UnitGroup ug)
	{
		AttackMoveToPointWithFormation (coreGroup.units, GetLocation ("L_test_obj2_end"), 5, false);

		// Falls back to the first unit when the group has no infantry, so the group needs at least
		// one unit or this index read fails.
		ServerUnit first = coreGroup.units[0];
		foreach (ServerUnit unit in coreGroup.units) 
		{
			if(unit.prototype.type == UnitType.Infantry)
			{
				first = unit;
				break;
			}
		}
		// This single unit gets its own order, issued after the group order, toward L_obj2advance.
		AttackMoveToPoint (first, GetLocation ("L_obj2advance").position);
	}

	/// <summary>
	/// Units that are neither infantry nor armor go into neither list. Because the lists are
	/// fields, a second call would append the same units again.
	/// </summary>
	void SeparateInfArmor(UnitGroup ug)
	{
		foreach (ServerUnit unit in coreGroup.units) 
		{
			if(unit.prototype.type == UnitType.Infantry)
			{
				infList.Add (unit);
			}
			else if(unit.prototype.type == UnitType.Armor)
			{
				armorList.Add (unit);
			}
		}

		AttackMoveToPointWithFormation (armorList, GetLocation ("L_test_obj3_armor"), 5, false);
		AttackMoveToPointWithFormation (infList, GetLocation ("L_test_obj3_inf"), 10, false, null, StartMatildaAttack, 10f);
	}

	void StartMatildaAttack(UnitGroup ug)
	{
		List<ServerUnit> westList = new List<ServerUnit> ();
		List<ServerUnit> eastList = new List<ServerUnit> ();
		int counter = 0;
		// The first four armor units in list order go west and the rest go east. Six tanks give 4
		// west and 2 east; three tanks give 3 west and an empty east list.
		foreach (ServerUnit armor in armorList) 
		{
			if(counter < 4)
			{
				westList.Add (armor);
			}
			else
			{
				eastList.Add (armor);
			}
			counter++;
		}

		MoveToPointWithFormation (westList, GetLocation ("L_test_mat2west"), 4);
		MoveToPointWithFormation (eastList, GetLocation ("L_test_mat2east"), 4);
	}
}
