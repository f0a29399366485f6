/*
 * Scripts a test run over four objectives tracked in objState. Objective one calls recon flights
 * and collects point-of-interest markers into attackPositions. Objective two moves the combined
 * group forward and then loops through AttackNextMilitaryPosition, refilling between attacks while
 * objective three is current. When objective three succeeds, the run switches to frontTargetList:
 * sorted by z, its targets are attacked one by one through AttackNextFrontPosition, alongside air
 * strikes. Marker events keep both target lists in step with the map, adding weak-marker positions
 * and removing destroyed ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class GE04Test : MissionTest
{
	private enum ObjectiveState {Start, Objective1, Objective2, Objective3, Objective4};
	private TestControlGroup player1CombatVehicles,
							 player1Infantry,
							 player1All,
							 player1Support;

	public UnitPrototype t34;

	private ObjectiveState objState;

	/// <summary>
	/// Counts recon calls and also names the next location: L_rnd followed by the current count.
	/// </summary>
	private int reconPlanesCalled;
	public List<Vector3> attackPositions = new List<Vector3>();
	/// <summary>
	/// firstAttackPos is used once, by the first AttackNextMilitaryPosition call that finds at
	/// least eight positions.
	/// </summary>
	private Vector3 firstAttackPos;
	private bool firstAttackDone;
	public List<Vector3> frontTargetList;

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
	}

	void SeparateUnitsToControlGroups(List<ServerUnit> reinforcementUnits,
		TestControlGroup infantryGroup = null,
		TestControlGroup combatVehicleGroup = null,
		TestControlGroup tankGroup = null,
		TestControlGroup spArtilleryGroup = null,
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

		if (spArtilleryGroup != null) {
			spArtilleryGroup.AddUnits (GetSPArtilleryFromList (reinforcementUnits));
		}

		if (supplyGroup != null) {
			supplyGroup.AddUnits (GetSupportFromList (reinforcementUnits, true, true));	
		}

		if (allCombatGroup != null) {
			allCombatGroup.AddUnits (GetCombatVehiclesFromList (reinforcementUnits));
			allCombatGroup.AddUnits (GetInfantryFromList (reinforcementUnits));
		}
	}

	/// <summary>
	/// Calls 8 flights in all, 5 apart. The count runs from 0 to 7 for locations L_rnd0 to L_rnd7,
	/// and rescheduling stops once it reaches 8.
	/// </summary>
	void CallReconPlanes()
	{
		CallAirStrike (AircraftType.Recon, GetLocation ("L_rnd" + reconPlanesCalled));
		reconPlanesCalled++;

		if (reconPlanesCalled < 8) {
			DelayCall (5, CallReconPlanes);
		} 
	}

	internal override void OnObjectiveCreated(global::Objective obj)
	{
		string obj_name = obj.objectiveLogic.GetType().ToString();
		if (obj_name == "GE04_Obj1") {
			objState = ObjectiveState.Objective1;
			CallReconPlanes ();
		} else if (obj_name == "GE04_Obj2") {
			objState = ObjectiveState.Objective2;
			// Support follows to L_autoTest_moveTo_3 once the combined group reaches the first
			// point, and reaching the second point opens the attack loop.
			AttackMoveToPoint (player1All.units, GetLocation ("L_autoTest_moveTo_1").position, false, null, delegate(UnitGroup a) {
				MoveToPoint(player1Support.units, GetLocation("L_autoTest_moveTo_3").position);
				AttackMoveToPoint(player1All.units, GetLocation ("L_autoTest_moveTo_2").position, false, null, delegate (UnitGroup b) {
					AttackNextMilitaryPosition();
				}, 30);
			});
		} else if (obj_name == "GE04_Obj3") {
			objState = ObjectiveState.Objective3;

		}
	}
		
	internal override void OnObjectiveSucceeded(global::Objective obj)
	{
		string obj_name = obj.objectiveLogic.GetType().ToString();
		if (obj_name == "GE04_Obj3") {
			// Switching to Objective4 ends the military-position loop, whose arrival handler
			// continues only while objective three is current.
			objState = ObjectiveState.Objective4;
			AddGrenadiers (player1Infantry.units);
			AddGrenadeTargetPrototype (new List<UnitPrototype>{ t34 });


			// Sorted once, highest z first. Positions added later by OnMarkerCreated are appended
			// unsorted at the end.
			frontTargetList = frontTargetList.OrderByDescending (v => v.z).ToList ();

			StartSupplyOperation (player1CombatVehicles.units, player1Support.units, true, false, 0.2f, 0.6f, 0.5f, 0.9f);

			// The front attack starts after 60 of refilling, and supply stops at the same moment.
			DelayCall (60, delegate() {
				AttackNextFrontPosition ();
				StopAllSupplyOperations();
			});

			// The heavy bomber is called at once and the two tactical bombers 5 and 10 later.
			CallAirStrike (AircraftType.HeavyBomber, GetLocation ("L_autoTest_heavyBomberLoc_1"));
			DelayCall(5, delegate() {
				CallAirStrike(AircraftType.TacBomber, GetLocation("L_autoTest_tacBomberLoc_1"));
				DelayCall(5, delegate() {
					CallAirStrike(AircraftType.TacBomber, GetLocation("L_autoTest_tacBomberLoc_2"));
				});
			});
		}
	}

	internal override void OnMinimapMarkerOccured(MinimapWarningType type, Vector3 pos)
	{
		if(objState == ObjectiveState.Objective1 && type == MinimapWarningType.POI)
		{
			attackPositions.Add (pos);
			// Once six points are known, train and airfield are added, making eight, and the
			// lowest z point becomes the opening target; every further marker adds only itself.
			if (attackPositions.Count == 6) {
				attackPositions.Add (GetLocation ("L_train").position);
				attackPositions.Add (GetLocation ("L_airfield").position);
				firstAttackPos = attackPositions.OrderBy (v => v.z).First ();
			}
		}
	}

	Vector3 GetNearestTarget(List<Vector3> positions, Vector3 compareTo)
	{
		// A linear scan by distance; the list must not be empty. A tie keeps the earlier entry,
		// because only a strictly shorter distance replaces it. From (0,0,0), points (3,0,4) and
		// (0,0,5) are both 5 away, so the first is kept.
		Vector3 retVal = positions[0];
		foreach (var item in positions) 
		{
			if ((item - compareTo).magnitude < (retVal - compareTo).magnitude)
				retVal = item;
		}
		return retVal;
	}

	void AttackNextMilitaryPosition()
	{
		// Positions are not removed on arrival, only when their marker is destroyed, so the same
		// nearest point can be chosen again.
		if (attackPositions.Count <= 0)
			return;

		Vector3 nextTarget;
		// The stored first target is used once the count has reached eight. Before that, and after
		// it has been used, the position nearest the group centre is chosen.
		if (!firstAttackDone && attackPositions.Count >= 8) {
			nextTarget = firstAttackPos;
			firstAttackDone = true;
		} else {
			nextTarget = GetNearestTarget (attackPositions, GetUnitListCenter (player1All.units));
		}

		// On arrival the loop continues only during objective three: 60 of refilling, then the
		// next target. Arriving in any other state ends the chain.
		AttackMoveToPoint (player1All.units, nextTarget, false, null, delegate(UnitGroup a) {
			if(objState == ObjectiveState.Objective3)
			{
				StartSupplyOperation(player1CombatVehicles.units, player1Support.units, true, false, 0.2f, 0.6f, 0.5f, 0.9f);
				DelayCall(60, delegate() {
					StopAllSupplyOperations ();
					AttackNextMilitaryPosition();
				});
			}
		});
	}

	/// <summary>
	/// Attacks the head of the list, removes it on arrival and recurses until the list is empty. If
	/// its marker was already destroyed, OnMarkerDestroyed has removed it and this Remove finds
	/// nothing.
	/// </summary>
	void AttackNextFrontPosition()
	{
		if (frontTargetList.Count <= 0)
			return;
		
		if (frontTargetList.Count > 0) {
			var nextTarget = frontTargetList [0];
			AttackMoveToPoint (player1All.units, nextTarget, false, null, delegate(UnitGroup a) {
				frontTargetList.Remove (nextTarget);
				AttackNextFrontPosition ();
			}, 20);
		}
	}

	internal override void OnMarkerDestroyed (Marker marker)
	{
		// Matching is by position value, and only the first equal entry is removed. A position
		// found in both lists is removed from attackPositions only.
		if (attackPositions.Contains (marker.position)) {
			attackPositions.Remove (marker.position);
		} else if (frontTargetList.Contains (marker.position)) {
			frontTargetList.Remove (marker.position);
		}
	}

	internal override void OnMarkerCreated (Marker marker)
	{
		// A position is added once for every weakMarker location that contains it, so overlapping
		// locations add duplicates. Each duplicate is then attacked in turn.
		foreach (var item in MonoBehaviourSingleton<GameLogic>.instance.locations.Values) {
			if (item.locationName.Contains ("weakMarker") && item.IsInLocation (marker.position)) {
				frontTargetList.Add (marker.position);
			}
		}
	}

	internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
	{
		if (reinforcementGroup.name == "G_player1_Core") {
			// Unloads and opens the group, then has crews unload from transporters, then sorts the
			// units into groups after another 1. No movement starts here; that waits for objective
			// two.
			UnloadPassengers (reinforcementGroup.units, false);
			OpenHatches (reinforcementGroup.units);

			DelayCall (1f, () => {
				UnloadCrewFromTransporters (reinforcementGroup.units);
				DelayCall(1f, ()=>{
					SeparateUnitsToControlGroups(reinforcementGroup.units, 
						infantryGroup: player1Infantry,
						combatVehicleGroup: player1CombatVehicles,
						supplyGroup: player1Support,
						allCombatGroup: player1All);
				});
			});
		}
	}


}
