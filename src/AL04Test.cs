/*
 * Runs an automated playthrough of the AL04 mission by answering objective creation and the
 * arrival of reinforcements with scripted unit orders. OnServerStart caches the core and
 * reinforcement groups, and the later handlers read those fields, so it must run first. Each new
 * objective is recognised by the class name of its logic and triggers delayed attack-moves. For
 * the fourth objective, five named buildings are filled from one shared pool of units instead. The
 * reinforcement group follows a four-leg route in which each ReinfInPosition method is the
 * callback that issues the next leg.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class AL04Test : MissionTest
{

    /// <summary>
    /// Looked up by name once at server start; every later handler and route leg reads these cached
    /// references rather than looking the groups up again.
    /// </summary>
    UnitGroup coreGroup;
    UnitGroup reinfGroup;
    /// <summary>
    /// Units still waiting to be garrisoned during the fourth objective; each loading step takes
    /// the unit at the end of this list.
    /// </summary>
    List<ServerUnit> tempUnitList;
    protected override void OnServerStart()
    {
        coreGroup = GetUnitGroup("G_player1_Core");
        reinfGroup = GetUnitGroup("G_P1reinf1");
    }

    internal override void OnObjectiveCreated(Objective obj)
    {
        // The objective is identified by the runtime type name of its logic object, so each branch
        // compares against a class name; a name that matches no branch does nothing.
        var scriptName = (obj.objectiveLogic.GetType()).ToString();

        if (scriptName == "AL04_Obj1")
        {
            Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, obj-1 lett!-----------\n");

            List<ServerUnit> unitList = new List<ServerUnit>(coreGroup.units); // copy needed, as the squad will be changed due to load/unload for test purposes!
            foreach (var unit in unitList)
            {
                // Only vehicle units are told to unload everything they carry; other units in the
                // copy are skipped.
                if(unit.prototype.type == UnitType.Vehicle)
                {
                    unit.crewManager.UnloadAllUnit();
                }
            }

            // coreGroup.units is read inside the lambda, when it runs one second later, so the
            // order covers the group's members at that time, not the copy taken above.
            DelayCall(1f, () =>
            {
                AttackMoveToPoint(coreGroup.units, GetLocation("L_railwayBridge").position, false);
            });
        }
        else if (scriptName == "AL04_Obj2")
        {
            Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, obj-2 lett!-----------\n");
            DelayCall(3f, () =>
            {
                // All three attack-moves are issued together after three seconds; only the first
                // passes false for the flag.
                AttackMoveToPoint(coreGroup.units, GetLocation("L_test_obj2a").position, false);
                AttackMoveToPoint(coreGroup.units, GetLocation("L_test_obj2b").position, true);
                AttackMoveToPoint(coreGroup.units, GetLocation("L_test_obj2c").position, true);
            });
        }
        else if (scriptName == "AL04_Obj3")
        {
            Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, obj-3 lett!-----------\n");
            DelayCall(20f, () =>
            {
                AttackMoveToPoint(coreGroup.units, GetLocation("L_test_core_obj3").position, false);
            });
        }
        else if (scriptName == "AL04_Obj4")
        {
            Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, obj-4 lett!-----------\n");

            // The pool starts with the core units followed by the reinforcement units, and units
            // are taken from the end, so reinforcements are garrisoned before core units.
            tempUnitList = new List<ServerUnit>(coreGroup.units);
            tempUnitList.AddRange(reinfGroup.units);
            ServerUnit house = GetUnitByName("DefHouse");
            // Each building takes up to its prototype's passenger count. Example: with 12 units
            // pooled and a count of 4, the loop loads the last 4 and leaves 8 for the next
            // building; with only 2 left, it loads both and then breaks on the empty pool.
            int passengerNum = GetUnitByName("DefHouse").prototype.passengerNumber;

            for (int i = 1; i <= passengerNum; i++)
            {
                if(0<tempUnitList.Count)
                {
                    Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, load unit ház1: " + tempUnitList[tempUnitList.Count - 1].name + "\n");
                    LoadUnitIntoUnit(tempUnitList[tempUnitList.Count - 1], house);
                    // Dropping the unit just loaded makes the next iteration pick a different unit
                    // from the end.
                    tempUnitList.Remove(tempUnitList[tempUnitList.Count - 1]);
                }
                else
                {
                    break;
                }
            }

            // Same fill pattern for the next building, continuing from whatever the previous
            // buildings left in the pool.
            house = GetUnitByName("DefRow_N");
            passengerNum = GetUnitByName("DefRow_N").prototype.passengerNumber;

            for (int i = 1; i <= passengerNum; i++)
            {
                if (0 < tempUnitList.Count)
                {
                    Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, load unit ház2: " + tempUnitList[tempUnitList.Count - 1].name + "\n");
                    LoadUnitIntoUnit(tempUnitList[tempUnitList.Count - 1], house);
                    tempUnitList.Remove(tempUnitList[tempUnitList.Count - 1]);
                }
                else
                {
                    break;
                }
            }

            house = GetUnitByName("DefRow_W");
            passengerNum = GetUnitByName("DefRow_W").prototype.passengerNumber;

            for (int i = 1; i <= passengerNum; i++)
            {
                if (0 < tempUnitList.Count)
                {
                    Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, load unit ház3: " + tempUnitList[tempUnitList.Count - 1].name + "\n");
                    LoadUnitIntoUnit(tempUnitList[tempUnitList.Count - 1], house);
                    tempUnitList.Remove(tempUnitList[tempUnitList.Count - 1]);
                }
                else
                {
                    break;
                }
            }

            house = GetUnitByName("DefCorner_N");
            passengerNum = GetUnitByName("DefCorner_N").prototype.passengerNumber;

            for (int i = 1; i <= passengerNum; i++)
            {
                if (0 < tempUnitList.Count)
                {
                    Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, load unit ház3: " + tempUnitList[tempUnitList.Count - 1].name + "\n");
                    LoadUnitIntoUnit(tempUnitList[tempUnitList.Count - 1], house);
                    tempUnitList.Remove(tempUnitList[tempUnitList.Count - 1]);
                }
                else
                {
                    break;
                }
            }

            // Last of the five buildings; any units still in the pool after this stay where they
            // are and receive no order here.
            house = GetUnitByName("DefCorner_W");
            passengerNum = GetUnitByName("DefCorner_W").prototype.passengerNumber;

            for (int i = 1; i <= passengerNum; i++)
            {
                if (0 < tempUnitList.Count)
                {
                    Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, load unit ház3: " + tempUnitList[tempUnitList.Count - 1].name + "\n");
                    LoadUnitIntoUnit(tempUnitList[tempUnitList.Count - 1], house);
                    tempUnitList.Remove(tempUnitList[tempUnitList.Count - 1]);
                }
                else
                {
                    break;
                }
            }
        }
        else if (scriptName == "AL04_Obj5")
        {
            Debug.Log(MonoBehaviourSingleton<GameLogic>.instance.frameCount + ". frame, AUTOTEST, obj-5 lett!-----------\n");
        }
    }



    /// <summary>
    /// Second leg of the reinforcement route. It is reached as the callback of the first
    /// attack-move and passes ReinfInPosition2 as the callback of its own, so the legs run strictly
    /// one after another.
    /// </summary>
    void ReinfInPosition1(UnitGroup ug)
    {
        AttackMoveToPoint(reinfGroup.units, GetLocation("L_test_reinf_2").position, false, null, ReinfInPosition2);
    }

    void ReinfInPosition2(UnitGroup ug)
    {
        AttackMoveToPoint(reinfGroup.units, GetLocation("L_test_reinf_3").position, false, null, ReinfInPosition3);
    }

    void ReinfInPosition3(UnitGroup ug)
    {
        AttackMoveToPoint(reinfGroup.units, GetLocation("L_test_reinf_4").position, false, null, ReinfInPosition4);
    }

    void ReinfInPosition4(UnitGroup ug)
    {
        // The last leg sends only the first unit of the group, with a plain move instead of an
        // attack-move, and relies on the group having at least one unit.
        MoveToPoint(reinfGroup.units[0], GetLocation("L_test_bridge_obj3").position, false);
    }

    internal override void OnUnitGroupReceivedForPlayer(UnitGroup receivedGroup)
    {
        // Compared by reference with the group cached at start; any other received group is
        // ignored.
        if(receivedGroup == reinfGroup)
        {
            AttackMoveToPoint(reinfGroup.units, GetLocation("L_test_reinf_1").position, false, null, ReinfInPosition1);
        }
    }
}
