/*
 * Scripts player one's units through a mission for an automated test, reacting to reinforcement
 * arrivals, new objectives and destroyed markers. Arriving units are filed into shared control
 * groups, resupplied for a fixed time, then sent toward the next point. objState, set whenever an
 * objective is created, decides how a destroyed marker is read. Under the first objective,
 * counters move the force from the left front to the right front. Under the third, per-marker
 * flags feed a chain of Handle methods that picks the next marker to attack.
 */
using System.Collections.Generic;

public class SU02Test : MissionTest
{
	TestControlGroup player1CombatVehicles;
	TestControlGroup player1Infantry;
	TestControlGroup player1All;
	TestControlGroup player1Supply;

	/// <summary>
	/// Set only by OnObjectiveCreated. OnMarkerDestroyed reacts only while it is Objective1 or
	/// Objective3.
	/// </summary>
	enum ObjectiveState { Start, Objective1, Objective2, Objective3, Objective4, Objective5 }
	ObjectiveState objState;


	/// <summary>
	/// Flags for the objective-3 markers, set in OnMarkerDestroyed and read by the Handle chain to
	/// skip markers that are already gone. Nothing here resets them.
	/// </summary>
	bool leftMarkerDestroyed = false;
	bool middleMarkerDestroyed = false;
	bool rightMarkerDestroyed = false;
	bool backRightMarkerDestroyed = false;

	/// <summary>
	/// Counts of destroyed objective-1 markers. The left count reaching exactly 2 sends the force
	/// to the right front, and either count below 2 makes arriving infantry search their area.
	/// </summary>
	int obj1LeftMarkersDestroyed = 0;
	int obj1RightMarkersDestroyed = 0;

	/// <summary>
	/// Both are registered as grenade targets at start.
	/// </summary>
	public UnitPrototype pziiie;
	public UnitPrototype pziiij;


	//------------------------------ OVERRIDE ------------------------------


	protected override void OnServerStart()
	{
		player1CombatVehicles = CreateTestControlGroup();
		player1Infantry = CreateTestControlGroup();
		player1All = CreateTestControlGroup();
		player1Supply = CreateTestControlGroup();

		//Vehicle targets.
		AddGrenadeTargetPrototype(new List<UnitPrototype>() { pziiie, pziiij });
    }


	void SeparateUnitsToControlGroups(List<ServerUnit> reinforcementUnits, TestControlGroup infantryGroup = null,
	                                                                         TestControlGroup combatVehicleGroup = null, TestControlGroup tankGroup = null,
	                                                                         TestControlGroup spArtilleryGroup = null, TestControlGroup supplyGroup = null,
	                                                                         TestControlGroup allCombatGroup = null)
	{
		// Infantry also become medkit users each time they are filed.
		if (infantryGroup != null)
		{
			infantryGroup.AddUnits(GetInfantryFromList(reinforcementUnits));
			AddMedkitUsers(GetInfantryFromList(reinforcementUnits));
		}
		if (combatVehicleGroup != null)
		{
			// This uses the same flags as the all group below, so both groups take the same
			// vehicles.
			combatVehicleGroup.AddUnits(GetCombatVehiclesFromList(reinforcementUnits, true, true, true, true, false, false));
		}
		if (tankGroup != null)
			tankGroup.AddUnits(GetTanksFromList(reinforcementUnits));
		if (spArtilleryGroup != null)
			spArtilleryGroup.AddUnits(GetSPArtilleryFromList(reinforcementUnits));

		if (supplyGroup != null)
			supplyGroup.AddUnits(GetSupportFromList(reinforcementUnits, true, false, false));

		if (allCombatGroup != null)
		{
			allCombatGroup.AddUnits(GetCombatVehiclesFromList(reinforcementUnits, true, true, true, true, false, false));
			allCombatGroup.AddUnits(GetInfantryFromList(reinforcementUnits));
		}
	}


	/// <summary>
	/// HandleRight, HandleBackRight, HandleMiddle and HandleLeft each pass to the next when their
	/// marker is gone. A call to HandleRight therefore walks Right, BackRight, Middle, Left,
	/// BackLeft and attacks the first marker still standing. For example, with right and back-right
	/// destroyed, HandleRight passes to HandleBackRight, then to HandleMiddle, which moves everyone
	/// to L_autoTest_moveTo_4.
	/// </summary>
	void HandleRight()
	{
		if (rightMarkerDestroyed)
		{
			HandleBackRight();
		}
		else
		{
			AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_4").position, false);
		}
	}


	void HandleMiddle()
	{
		if (middleMarkerDestroyed)
		{
			HandleLeft();
		}
		else
		{
			// The middle is approached with a plain move. The vehicles are then resupplied for
			// sixty seconds before the attack move on to L_autoTest_moveTo_7.
			MoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_4").position, false, null, delegate (UnitGroup u)
					{
						StartSupplyOperation(player1CombatVehicles.units, player1Supply.units, true, true, 0.2f, 0.6f, 0.2f, 0.6f);

						DelayCall(60, delegate
								{
									StopAllSupplyOperations();
									AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_7").position, false);
								});
			}, 0f);
		}
	}


	void HandleLeft()
	{
		if (leftMarkerDestroyed)
		{
			HandleBackLeft();
		}
		else
		{
			AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_8").position, false);
		}
	}


	void HandleBackRight()
	{
		if (backRightMarkerDestroyed)
		{
			HandleMiddle();
		}
		else
		{
			AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_5").position, false);
		}
    }


	/// <summary>
	/// End of the chain: it checks no flag and always attacks L_autoTest_moveTo_6.
	/// </summary>
	void HandleBackLeft()
	{
		AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_6").position, false);
    }



	internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
	{
		if (reinforcementGroup.name == "G_player1_Core")
		{
			UnloadPassengers(reinforcementGroup.units, false);
			OpenHatches(reinforcementGroup.units);

			// After one second the units are filed and all of them attack-move to
			// L_autoTest_moveTo_1. On arrival the infantry search only while fewer than two
			// left-front markers are down.
			DelayCall(1f, delegate
				{
					SeparateUnitsToControlGroups(reinforcementGroup.units, player1Infantry, player1CombatVehicles, null, null, player1Supply, player1All);
					AddGrenadiers(player1Infantry.units);

					AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_1").position, false, null, delegate
							{
								if (obj1LeftMarkersDestroyed < 2)
								{
									SearchOnLocation(player1Infantry.units, GetLocation("L_autoTest_searchLoc_1"));
								}
							}, 20f);
				});
		}
		else if (reinforcementGroup.name == "G_player1_Reinforcement_1")
		{
			UnloadPassengers(reinforcementGroup.units, false);
			OpenHatches(reinforcementGroup.units);

			DelayCall(1f, delegate
				{
					MoveToPoint(player1Supply.units, GetLocation("L_autoTest_moveTo_3").position, false);

					MoveToPointWithFormation(reinforcementGroup.units, GetLocation("L_autoTest_moveTo_13"), 6, false, null, delegate
							{
								SeparateUnitsToControlGroups(reinforcementGroup.units, player1Infantry, player1CombatVehicles, null, null, player1Supply, player1All);
								AddGrenadiers(player1Infantry.units);

								// Resupply runs for sixty seconds, then the marker chain starts
								// from HandleRight.
								StartSupplyOperation(player1CombatVehicles.units, player1Supply.units, true, true, 0.7f, 0.95f, 0.7f, 0.95f);

								DelayCall(60, delegate
									{
										StopAllSupplyOperations();
										HandleRight();
									});
							}, 20);
				});
		}
		else if (reinforcementGroup.name == "G_player1_Reinforcement_3")
		{
			UnloadPassengers(reinforcementGroup.units, false);
			OpenHatches(reinforcementGroup.units);

			DelayCall(1f, delegate
				{
					MoveToPoint(GetUnitGroup(reinforcementGroup.name).units, GetLocation("L_autoTest_moveTo_14").position, false, null, delegate
						{
							SeparateUnitsToControlGroups(reinforcementGroup.units, player1Infantry, player1CombatVehicles, null, null, player1Supply, player1All);
							AddGrenadiers(player1Infantry.units);

							StartSupplyOperation(player1CombatVehicles.units, player1Supply.units, true, true, 0.7f, 0.95f, 0.7f, 0.95f);

							// Reinforcement 3 resupplies for 120 seconds, then attacks
							// L_autoTest_moveTo_10 and, on arrival, L_autoTest_moveTo_11.
							DelayCall(120, delegate
										{
											StopAllSupplyOperations();
											AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_10").position, false, null, delegate
													{
														AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_11").position, false);
													});
										});
						});
				});
		}
		else if (reinforcementGroup.name == "G_player1_Reinforcement_2")
		{
			// These units are never filed into a control group, so orders given to player1All do
			// not reach them.
			OpenHatches(reinforcementGroup.units);

			DelayCall(1f, delegate
				{
					AttackMoveToPoint(reinforcementGroup.units, GetLocation("L_autoTest_moveTo_15").position, false);
				});
        }
	}


	/// <summary>
	/// Attacks through L_autoTest_moveTo_17 to L_autoTest_moveTo_2. On arrival the infantry search
	/// only if fewer than two right-front markers are down.
	/// </summary>
	void HandleObj1RightFront()
	{
		AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_17").position, false, null, delegate
			{
				AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_2").position, false, null, delegate
					{
						if (obj1RightMarkersDestroyed < 2)
						{
							SearchOnLocation(player1Infantry.units, GetLocation("L_autoTest_searchLoc_2"));
						}
					}, 20f);
			});
	}


	internal override void OnObjectiveCreated(Objective obj)
	{
		// Calling ToString on a Type gives its namespace-qualified name, so each comparison
		// matches only an objective class declared outside any namespace.
		string objectiveName = obj.objectiveLogic.GetType().ToString();
		if (objectiveName == "SU02_Obj1")
		{
			objState = ObjectiveState.Objective1;
		}
		else if (objectiveName == "SU02_Obj2")
		{
			objState = ObjectiveState.Objective2;
			AttackMoveToPointWithFormation(player1All.units, GetLocation("L_autoTest_moveTo_3"), 6, false);
		}
		else if (objectiveName == "SU02_Obj3")
		{
			objState = ObjectiveState.Objective3;
		}
		else if (objectiveName == "SU02_Obj4")
		{
			objState = ObjectiveState.Objective4;
			MoveToPointWithFormation(player1All.units, GetLocation("L_autoTest_moveTo_9"), 6, false);
		}
		else if (objectiveName == "SU02_Obj5")
		{
			objState = ObjectiveState.Objective5;
			AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_12").position, false);
		}
	}


	internal override void OnMarkerDestroyed(Marker marker)
	{
		if (objState == ObjectiveState.Objective1)
		{
			// Either left-front location adds to one count, and the right-front locations add to
			// the other. The left pair triggers HandleObj1RightFront once, when the count first
			// reaches 2.
			if (GetLocation("L_obj1_LeftFront_2").IsInLocation(marker.position))
			{
				obj1LeftMarkersDestroyed++;
				if (obj1LeftMarkersDestroyed == 2)
				{
					HandleObj1RightFront();
				}
			}
			else if (GetLocation("L_obj1_LeftFront_1").IsInLocation(marker.position))
			{
				obj1LeftMarkersDestroyed++;
				if (obj1LeftMarkersDestroyed == 2)
				{
					HandleObj1RightFront();
				}
			}
			else if (GetLocation("L_obj1_RightFront_1").IsInLocation(marker.position))
			{
				obj1RightMarkersDestroyed++;
			}
			else if (GetLocation("L_obj1_RightFront_2").IsInLocation(marker.position))
			{
				obj1RightMarkersDestroyed++;
			}
		}
		else if (objState == ObjectiveState.Objective3)
		{
			// Each branch records its marker and restarts the chain. HandleRight walks past
			// destroyed markers, so it reaches the same target as the direct calls in the else
			// branches. A back-left marker sets no flag, and with the other four gone it issues no
			// order.
			if (GetLocation("L_NF_Right").IsInLocation(marker.position))
			{
				rightMarkerDestroyed = true;
				HandleBackRight();
			}
			else if (GetLocation("L_NF_BackRight").IsInLocation(marker.position))
			{
				backRightMarkerDestroyed = true;
				if (!rightMarkerDestroyed)
				{
					HandleRight();
				}
				else
				{
					HandleMiddle();
				}
			}
			else if (GetLocation("L_NF_Middle").IsInLocation(marker.position))
			{
				middleMarkerDestroyed = true;
				if (!rightMarkerDestroyed || !backRightMarkerDestroyed)
				{
					HandleRight();
				}
				else
				{
					HandleLeft();
				}
			}
			else if (GetLocation("L_NF_Left").IsInLocation(marker.position))
			{
				leftMarkerDestroyed = true;
				if (!rightMarkerDestroyed || !backRightMarkerDestroyed || !middleMarkerDestroyed)
				{
					HandleRight();
				}
				else
				{
					HandleBackLeft();
				}
			}
			else if (GetLocation("L_NF_BackLeft").IsInLocation(marker.position))
			{
				if (!rightMarkerDestroyed || !backRightMarkerDestroyed || !middleMarkerDestroyed || !leftMarkerDestroyed)
				{
					HandleRight();
				}
			}
		}
	}
}
