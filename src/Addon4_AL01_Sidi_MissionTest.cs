/*
 * Sorts the units of the "G_player1_Core" group into infantry, combat vehicle, supply and combined
 * test control groups when the server starts. Ten seconds later the combined group attack-moves
 * through eight fortification locations in a fixed order, each leg started from the previous leg's
 * callback. The update hook is empty, and the objective hook only matches one objective type name
 * without acting on it.
 */
using Kite;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public class Addon4_AL01_Sidi_MissionTest : MissionTest
{
	MissionTest.TestControlGroup player1AllInfantry;
	MissionTest.TestControlGroup player1AllCombatVehicles;
	MissionTest.TestControlGroup player1AllSupply;
	/// <summary>
	/// Receives the supply, combat vehicle and infantry lists together, so it holds every unit that
	/// the other three groups hold.
	/// </summary>
	MissionTest.TestControlGroup player1All;

	/////////////////////////////////////////
	/// VOID ASSIGNATIONS
	/////////////////////////////////////////

	void SeparateUnitsToControlGroups(List<ServerUnit> reinforcementUnits,
		MissionTest.TestControlGroup infantryGroup = null, MissionTest.TestControlGroup combatVehicleGroup = null,
		MissionTest.TestControlGroup supplyGroup = null, MissionTest.TestControlGroup allCombatGroup = null)
	{
		// The three lists come from the same source list and are computed even when no group will
		// receive them.
		List<ServerUnit> supportUnitsList = GetSupportFromList(reinforcementUnits);
		List<ServerUnit> combatVehicleList = GetCombatVehiclesFromList(reinforcementUnits);
		List<ServerUnit> infantryList = GetInfantryFromList(reinforcementUnits);

		// A null group is skipped, so a caller can fill any subset of the four groups.
		if (infantryGroup != null)
		{
			infantryGroup.AddUnits(infantryList);
		}

		if (combatVehicleGroup != null)
		{
			combatVehicleGroup.AddUnits(combatVehicleList);
		}

		if (supplyGroup != null)
		{
			supplyGroup.AddUnits(supportUnitsList);
		}

		if (allCombatGroup != null)
		{
			// Adds in the order supply, vehicles, infantry, which fixes the order of the units in
			// the combined group.
			allCombatGroup.AddUnits(supportUnitsList);
			allCombatGroup.AddUnits(combatVehicleList);
			allCombatGroup.AddUnits(infantryList);
		}
	}

	//Called when the mission starts - ONLY SERVER
	protected override void OnServerStart()
    {
			//Create test groups for player1 allies
		player1AllInfantry = CreateTestControlGroup();
		player1AllCombatVehicles = CreateTestControlGroup();
		player1AllSupply = CreateTestControlGroup();
		player1All = CreateTestControlGroup();

		//Add units to created test groups
		SeparateUnitsToControlGroups(GetUnitGroup("G_player1_Core").units, player1AllInfantry,
			player1AllCombatVehicles, player1AllSupply, player1All);

		/* Mass Attack test */
		DelayCall(10, () => //10 seconds later from the mission start!
        {
            // Each leg reads player1All.units when it starts, so a later leg uses the group's
            // membership at that moment.
            AttackMoveToPoint(player1All.units, GetLocation("L_Fortification2").position, false, null, (a) =>
            {
                AttackMoveToPoint(player1All.units, GetLocation("L_Fortification7").position, false, null, (h) =>
                {
                    AttackMoveToPoint(player1All.units, GetLocation("L_Fortification1").position, false, null, (g) =>
                    {
                        AttackMoveToPoint(player1All.units, GetLocation("L_Fortification3").position, false, null, (f) =>
                        {
                            AttackMoveToPoint(player1All.units, GetLocation("L_Fortification4").position, false, null, (e) =>
                            {
                                AttackMoveToPoint(player1All.units, GetLocation("L_Fortification5").position, false, null, (d) =>
                                {
                                    AttackMoveToPoint(player1All.units, GetLocation("L_Fortification6").position, false, null, (c) =>
                                    {
                                        // The last leg's callback is empty, so the chain stops
                                        // after the eighth location.
                                        AttackMoveToPoint(player1All.units, GetLocation("L_Fortification8").position, false, null, (b) =>
                                        {
                                        });
                                    });
                                });
                            });
                        });
                    });
                });
            });
        });
    }

	//Called at any 40 FPS update
	protected override void OnServerUpdate()
	{

	}

	//Called when an objective is being generated via objectives for better management
	internal override void OnObjectiveCreated(Objective obj)
	{
		// Type.ToString gives the namespace-qualified name, so this comparison works only for a
		// class declared outside any namespace.
		string objectiveName = obj.objectiveLogic.GetType().ToString();

		// 1st objective of the mission that shows how to use which icons.
		if (objectiveName == "Addon4_AL01_Sidi_Obj1")
		{

		}
	}
}
