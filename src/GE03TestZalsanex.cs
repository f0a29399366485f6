/*
 * Scripts a test run through control groups instead of named units. When the core group arrives,
 * OnUnitGroupReceivedForPlayer unloads it and sorts its units into infantry, combat-vehicle,
 * support and combined groups. It then walks them along a chain of locations, and the last arrival
 * starts HandleRefillUnits. OnObjectiveCreated records the current objective in objState, which
 * SendInfantryToExamineMarker reads to decide whether to repeat. Towed reinforcement groups are
 * moved to their positions and unhitched. Every handler that touches a control group relies on
 * OnServerStart having created it.
 */
using System.Collections.Generic;
using System.Linq;

public class GE03TestZalsanex : MissionTest
{
	/// <summary>
	/// Only the current objective is tracked. It is set when an objective is created, never when
	/// one succeeds, and Start holds until the first objective appears.
	/// </summary>
	private enum ObjectiveState {Start, Objective1, Objective2, Objective3, Objective4, Objective5, Objective6};
	private TestControlGroup player1CombatVehicles,
							 player1Infantry,
							 player1All,
							 player1Support;

	private ServerUnit supplyDepo_1, supplyDepo_2;

	private ObjectiveState objState;

	public UnitPrototype matildaii, hotchkiss, matildai;

	private void InitControlGroups()
	{
		player1CombatVehicles = CreateTestControlGroup ();
		player1Infantry = CreateTestControlGroup ();
		player1Support = CreateTestControlGroup ();
		player1All = CreateTestControlGroup ();

	}

	protected override void OnServerStart()
	{
		InitControlGroups ();

		supplyDepo_1 = GetUnitByName ("Supply_depot1");
		supplyDepo_2 = GetUnitByName ("Supply_depot2");
	}

	/// <summary>
	/// Each group passed in is filled with its matching subset, and null groups are skipped.
	/// Infantry are also registered as medkit users. allCombatGroup receives combat vehicles and
	/// infantry but no support units.
	/// </summary>
	void SeparateUnitsToControlGroups(List<ServerUnit> reinforcementUnits,
		TestControlGroup infantryGroup = null,
		TestControlGroup combatVehicleGroup = null,
		TestControlGroup tankGroup = null,
		TestControlGroup supplyGroup = null,
		TestControlGroup allCombatGroup = null)
	{
		if (infantryGroup != null) {
			infantryGroup.AddUnits (GetInfantryFromList (reinforcementUnits));
			AddMedkitUsers (GetInfantryFromList (reinforcementUnits));
		}

		if (combatVehicleGroup != null) {
			combatVehicleGroup.AddUnits (GetCombatVehiclesFromList (reinforcementUnits));
		}

		if (tankGroup != null) {
			tankGroup.AddUnits (GetTanksFromList (reinforcementUnits));
		}

		if (supplyGroup != null) {
			supplyGroup.AddUnits (GetSupportFromList (reinforcementUnits));	
		}

		if (allCombatGroup != null) {
			allCombatGroup.AddUnits (GetCombatVehiclesFromList (reinforcementUnits));
			allCombatGroup.AddUnits (GetInfantryFromList (reinforcementUnits));
		}
	}

	/// <summary>
	/// Sends only one infantry unit, the first that is not neutral, dead or destroyed. If no unit
	/// qualifies, no move is issued.
	/// </summary>
	void SendInfantryToExamineMarker()
	{
		foreach (ServerUnit unit in player1Infantry.units) {
			if (unit.IsNeutral () || unit.isDead || unit.isDestroyed)
				continue;

			MoveToPoint (unit, GetLocation ("L_autoTest_moveTo_8").position);
			break;
		}

		// Repeats every 60 while objective four is current. Once objState moves on, the pending
		// call finds a different state and the repetition ends.
		DelayCall (60, delegate() {
			if(objState == ObjectiveState.Objective4)
				SendInfantryToExamineMarker();
		});
	}

	internal override void OnObjectiveCreated(global::Objective obj)
	{
		string obj_name = obj.objectiveLogic.GetType().ToString();
		if (obj_name == "GE03_Obj1") {
			objState = ObjectiveState.Objective1;
			// Grenade targeting by prototype runs from objective one until objective four stops
			// it.
			AddGrenadeTargetPrototype (new List<UnitPrototype>{ matildai, matildaii, hotchkiss });
		} else if (obj_name == "GE03_Obj2") {
			objState = ObjectiveState.Objective2;
		} else if (obj_name == "GE03_Obj3") {
			objState = ObjectiveState.Objective3;
		} else if (obj_name == "GE03_Obj4") {
			objState = ObjectiveState.Objective4;
			SendInfantryToExamineMarker ();
			StopGrenadeTargetSearch ();
		} else if (obj_name == "GE03_Obj5") {
			objState = ObjectiveState.Objective5;

			MoveToPointWithFormation (player1Infantry.units, GetLocation ("L_autoTest_moveTo_6_infantry"), 6);
		} else if (obj_name == "GE03_Obj6") {
			objState = ObjectiveState.Objective6;
		}
	}

	void HandleRefillUnits()
	{
		const float refillWaitTime = 60;
		// Slots 0 and 1 are read directly. The null checks skip a null slot, but fewer than two
		// entries makes the index read fail.
		if (player1Support.units [0] != null) {
			MoveToPoint (player1Support.units [0], GetLocation ("L_autoTest_moveTo_12").position);
			// The slot is read again when the delay fires, so the transfer targets whatever unit
			// holds slot 0 at that moment.
			DelayCall (refillWaitTime, delegate() {
				UnitCommand transfer = new UnitCommand (UnitCommandType.TransferSupply);
				transfer.targetUnit = player1Support.units [0];
				AddTestCommand (supplyDepo_1, transfer);
			});
		}

		if (player1Support.units [1] != null) {
			MoveToPoint (player1Support.units [1], GetLocation ("L_autoTest_moveTo_13").position);
			DelayCall (refillWaitTime, delegate() {
				UnitCommand transfer = new UnitCommand (UnitCommandType.TransferSupply);
				transfer.targetUnit = player1Support.units [1];
				AddTestCommand (supplyDepo_2, transfer);
			});
		}

		// Timeline from this call: the trucks move at 0 and the depots transfer at 60. The refill
		// operation, grenadiers and medkit users start at 120, and at 240 supply stops and the
		// groups advance.
		DelayCall (refillWaitTime + 60, delegate() {
			StartSupplyOperation (player1CombatVehicles.units, player1Support.units, true, true, 0.8f, 0.95f, 0.8f, 0.95f);
			AddGrenadiers (player1Infantry.units);
			AddMedkitUsers (player1Infantry.units);

			DelayCall (120, delegate() {
				StopAllSupplyOperations ();
				AttackMoveToPointWithFormation (player1CombatVehicles.units, GetLocation ("L_autoTest_moveTo_5_tank"), 6);
				// Infantry go to L_autoTest_moveTo_14 first and, on arrival there, on to
				// L_autoTest_moveTo_7, while the combat vehicles head for the tank point.
				AttackMoveToPoint (player1Infantry.units, GetLocation ("L_autoTest_moveTo_14").position, false, null, delegate(UnitGroup a) {
					AttackMoveToPoint (player1Infantry.units, GetLocation ("L_autoTest_moveTo_7").position);
				}, 40);
			});
		});
			
	}

	internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
	{
		if (reinforcementGroup.name == "G_player1_Core") {
			// The group is unloaded and its hatches opened first. Two steps 1 apart follow:
			// transporters and repair units unload all, then the units are sorted into control
			// groups.
			UnloadPassengers (reinforcementGroup.units, false);
			OpenHatches (reinforcementGroup.units);

			DelayCall (1f, () => {
				AddTestCommand(reinforcementGroup.units.Where(u => u.prototype.subtype == Subtype.Transporter || u.prototype.subtype == Subtype.Repair).ToList(), new UnitCommand(UnitCommandType.UnloadAllUnit));
				DelayCall(1f, ()=> {
					SeparateUnitsToControlGroups(reinforcementGroup.units, 
						infantryGroup: player1Infantry,
						combatVehicleGroup: player1CombatVehicles,
						supplyGroup: player1Support,
						allCombatGroup: player1All);

					// Support trails one step behind: each time the combined group reaches a
					// point, support is sent to that point while the group moves on. The last
					// arrival, at L_autoTest_moveTo_3, starts HandleRefillUnits.
					AttackMoveToPoint (player1All.units, GetLocation ("L_autoTest_moveTo_1").position, false, null, delegate(UnitGroup a) {
						MoveToPoint(player1Support.units, GetLocation("L_autoTest_moveTo_1").position);
						AttackMoveToPoint(player1All.units, GetLocation ("L_autoTest_moveTo_2").position, false, null, delegate (UnitGroup b) {
							MoveToPoint(player1Support.units, GetLocation("L_autoTest_moveTo_2").position);
							AttackMoveToPointWithFormation(player1All.units, GetLocation ("L_autoTest_moveTo_3"), 6, false, null, delegate (UnitGroup c) {
								HandleRefillUnits();
							});
						}, 20);
					});
				});
			});
		}
		else if(reinforcementGroup.name == "G_towedReinf1")
		{
			// A copy of the unit list is taken, so the arrival callback unhitches the units
			// present now even if the group's own list changes during the move.
			var actualReinforcementUnits = new List<ServerUnit> (reinforcementGroup.units);
			MoveToPointWithFormation (actualReinforcementUnits, GetLocation ("L_autoTest_moveTo_9_88"), 6, false, null, delegate(UnitGroup a) {
				UnHitchTowedUnits(actualReinforcementUnits);
			}, 30);
		}
		else if(reinforcementGroup.name == "G_towedReinf2")
		{
			var actualReinforcementUnits = new List<ServerUnit> (reinforcementGroup.units);
			MoveToPointWithFormation (actualReinforcementUnits, GetLocation ("L_autoTest_moveTo_10_88"), 6, false, null, delegate(UnitGroup a) {
				UnHitchTowedUnits(actualReinforcementUnits);
			}, 30);
		}
		else if(reinforcementGroup.name == "G_towedReinf3")
		{
			var actualReinforcementUnits = new List<ServerUnit> (reinforcementGroup.units);
			MoveToPointWithFormation (actualReinforcementUnits, GetLocation ("L_autoTest_moveTo_11_88"), 6, false, null, delegate(UnitGroup a) {
				UnHitchTowedUnits(actualReinforcementUnits);
			}, 30);
		}
	}
		
}
