/*
 * Scripts an automated playthrough by ordering the player's units around. OnServerStart takes the
 * G_player1_Core units. OnServerUpdate advances testTimerSec once every 20 frames and fires
 * one-off orders when it equals set values. Created objectives, destroyed markers and arriving
 * reinforcement groups issue further orders. The reinforcement lists and bridgeBuilder are filled
 * in OnUnitGroupReceivedForPlayer and read by the timer and marker handlers, so G_p1Reinf2 has to
 * arrive before the counter reaches 550, where bridgeBuilder is dereferenced.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class ralrera_testmapTEST : MissionTest
{
    /// <summary>
    /// Both reinforcement lists start empty in OnServerStart and are replaced by the group's own
    /// list when G_p1Reinf1 or G_p1Reinf2 arrives. Until then, the helpers are handed an empty list
    /// for them.
    /// </summary>
    List<ServerUnit> reinf1Units;
    List<ServerUnit> reinf2Units;
    List<ServerUnit> startingUnits;

    /// <summary>
    /// Counts sampled updates rather than elapsed time. It starts at zero and is only compared with
    /// ==, so each scheduled block fires once.
    /// </summary>
    UInt64 testTimerSec;

    /// <summary>
    /// Stays null until G_p1Reinf2 arrives, when it is looked up by the name US_repair_reinf.
    /// </summary>
    ServerUnit bridgeBuilder;

    protected override void OnServerStart()
    {
        reinf1Units = new List<ServerUnit>();
        reinf2Units = new List<ServerUnit>();
        startingUnits = new List<ServerUnit>();
        // Takes the group's units list directly, replacing the list created just above.
        startingUnits = this.GetUnitGroup("G_player1_Core").units;
    }

    protected override void OnServerUpdate()
    {
        // Only frames whose count is a multiple of 20 continue. Ticks 170 and 270 are therefore
        // 100 sampled calls apart, which is 2000 frames if this runs every frame.
        if (GameLogic.instance.frameCount % 20 != 0)
        {
            return;
        }

        testTimerSec++;

        
        if (testTimerSec == 170)
        {
            MoveToPoint(GetTanksFromList(startingUnits), GetLocation("L_obj_2_def_2").position);
        }


        if (testTimerSec == 270)
        {

            MoveToPoint(GetTanksFromList(startingUnits), GetLocation("L_obj_2_def_3").position);

        }

        if (testTimerSec == 390)
        {

            MoveToPoint(GetTanksFromList(startingUnits), GetLocation("L_obj_2_def_2").position);
            
            // Reinforcement vehicles join the tanks at def_2. If G_p1Reinf1 has not arrived yet,
            // this list is still empty.
            MoveToPoint(GetCombatVehiclesFromList(reinf1Units,
               true,
               true,
               true,
               true
               ), GetLocation("L_obj_2_def_2").position);
        }

        if (testTimerSec == 550)
        {
            AttackMoveToPoint(GetInfantryFromList(startingUnits), GetLocation("L_obj_3_artillery_2").position);

            AttackMoveToPoint(GetInfantryFromList(reinf1Units), GetLocation("L_obj_3_artillery_2").position);

            AttackMoveToPoint(GetInfantryFromList(reinf2Units), GetLocation("L_obj_3_artillery_2").position);
        }

        // Runs after the infantry block above in the same tick. The builder is stopped before the
        // DeployBridge command, which targets the first PontoonNorth unit, is added.
        if (testTimerSec == 550 && bridgeBuilder.IsAlive())
        {
            UnitCommand command = new UnitCommand(UnitCommandType.DeployBridge);
            StopUnit(bridgeBuilder);
            command.targetUnit = GetUnitGroup("PontoonNorth").units[0];
            AddTestCommand(bridgeBuilder, command);

            // The lambda reads the bridgeBuilder field when DelayCall invokes it, not when the
            // call is scheduled.
            DelayCall(60, () => AttackMoveToPoint(bridgeBuilder, GetLocation("L_obj_3_artillery_1").position));
        }

        if (testTimerSec == 640)
        {

            MoveToPoint(GetCombatVehiclesFromList(startingUnits,
                           true,
                           true,
                           true,
                           true
                           ), GetLocation("L_obj_3_artillery_1").position);

            MoveToPoint(GetCombatVehiclesFromList(reinf2Units,
                           true,
                           true,
                           true,
                           true
                           ), GetLocation("L_obj_3_artillery_1").position);

            MoveToPoint(GetCombatVehiclesFromList(reinf1Units,
                            true,
                            true,
                            true,
                            true
                            ), GetLocation("L_obj_3_artillery_1").position);

        }
    }

    internal override void OnObjectiveCreated(Objective obj)
    {
        // Type.ToString gives the namespace-qualified name, so a case matches only a logic class
        // with exactly that full name.
        string objName = obj.objectiveLogic.GetType().ToString();
        switch (objName)
        {
            case "ralrera_testmap_Obj2":
                MoveToPoint(GetTanksFromList(startingUnits), GetLocation("L_obj_2_def_1").position);
                MoveToPoint(GetSupportFromList(startingUnits, true, true, false), GetLocation("L_obj_2_attack1").position);
                MoveToPoint(GetInfantryFromList(startingUnits), GetLocation("L_obj_2_attack1").position);
                break;

            default:

                break;
        }


    }

    internal override void OnMarkerDestroyed(Marker marker)
    {

        
        // Each location is tested separately, so a marker inside overlapping locations sends
        // orders for each of them, in this order.
        if (GetLocation("L_obj_2_def_1").IsInLocation(marker.position))
        {
            MoveToPoint(GetSupportFromList(startingUnits, true, true, false), GetLocation("L_obj_2_attack2").position);
            MoveToPoint(GetInfantryFromList(startingUnits), GetLocation("L_obj_2_attack2").position);
        }
        if (GetLocation("L_obj_2_def_2").IsInLocation(marker.position))
        {
            MoveToPoint(GetSupportFromList(startingUnits, true, true, false), GetLocation("L_obj_2_attack3").position);
            MoveToPoint(GetInfantryFromList(startingUnits), GetLocation("L_obj_2_attack3").position);
            MoveToPoint(GetInfantryFromList(reinf1Units), GetLocation("L_obj_2_attack3").position);
        }
        if (GetLocation("L_obj_2_def_3").IsInLocation(marker.position))
        {
            MoveToPoint(GetSupportFromList(startingUnits, true, true, false), GetLocation("L_obj_2_attack2").position);
            MoveToPoint(GetInfantryFromList(startingUnits), GetLocation("L_obj_2_attack2").position);
            MoveToPoint(GetInfantryFromList(reinf1Units), GetLocation("L_obj_2_attack2").position);
        }
    }

    internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
    {
        if (reinforcementGroup.name == "G_p1Reinf1")
        {
            // Keeps the group's list so the timer and marker handlers can order these units later.
            this.reinf1Units = reinforcementGroup.units;
            MoveToPoint(GetInfantryFromList(reinf1Units), GetLocation("L_obj_2_attack2").position);
            MoveToPoint(GetCombatVehiclesFromList(reinf1Units,
                        true,
                        true,
                        true,
                        true
                        ), GetLocation("L_obj_2_def_3").position);

        }

        if (reinforcementGroup.name == "G_p1Reinf2")
        {

            // Assigned here, ahead of the tick 550 check that reads it.
            bridgeBuilder = this.GetUnitByName("US_repair_reinf");

            MoveToPoint(GetCombatVehiclesFromList(startingUnits,
                           true,
                           true,
                           true,
                           true
                           ), GetLocation("L_autotest_bridge").position);

            MoveToPoint(GetInfantryFromList(startingUnits), GetLocation("L_autotest_ford").position);
            MoveToPoint(GetInfantryFromList(reinf1Units), GetLocation("L_autotest_ford").position);

            MoveToPoint(GetCombatVehiclesFromList(reinf1Units,
                true,
                true,
                true,
                true
                ), GetLocation("L_autotest_bridge").position);

            
            // Stored so the tick 640 block can reach these units later.
            reinf2Units = reinforcementGroup.units;
            MoveToPoint(GetInfantryFromList(reinf2Units), GetLocation("L_autotest_ford").position);            
            
            MoveToPoint(GetCombatVehiclesFromList(reinf2Units,
                true,
                true,
                true,
                true
                ), GetLocation("L_autotest_bridge").position);

            // Looks the repair unit up by name again, rather than using bridgeBuilder, and sends
            // it to the pontoon location.
            MoveToPoint(this.GetUnitByName("US_repair_reinf"), GetLocation("L_autotest_ponton").position);

        }
        
       
    }

}
