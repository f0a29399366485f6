/*
 * Holds the forest-edge defence. In state 1 it waits for G_platoon1 to retreat or be wiped out,
 * and either event moves to state 2, plays a sergeant line and starts twoTankDelay. In state 2,
 * convoy member 10 entering L_armor1Spotted or getting into combat completes the objective,
 * creates AL06_Obj5 and writes 3 to hideObj so AL06_Obj3 deletes itself. On slow ticks,
 * OnServerUpdate advances the tank delay and removes this objective when hideObj reads 4.
 */
using UnityEngine;

[System.Serializable]
public class AL06_Obj4 : ObjectiveLogic
{
    Marker markerObj4;
    bool warnedObj4 = false;
    int stateObj4;
    /// <summary>
    /// 0 means idle, and setting it to 1 starts counting in slow ticks.
    /// </summary>
    uint twoTankDelay = 0;
    AL06 m;

    public override void OnStart()
    {
        stateObj4 = 1;

        markerObj4 = objective.AddMarker("L_forestEdge", MarkerType.Defend, MarkerSize.Large);
        m = (AL06)AL06.instance;
    }

    public override void OnUnitGroupRetreated(UnitGroup unitgroup)
    {
        // Retreat is matched by group object and wipe-out by name; both require state 1, so only
        // the first of the two events acts.
        if ((stateObj4 == 1) && (unitgroup == GetUnitGroup("G_platoon1")))
        {
            stateObj4 = 2;
            MissionChatter(Portrait.US_Sergeant, "al06_sgt04");
            twoTankDelay = 1;
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup unitgroup)
    {
        if ((stateObj4 == 1) && (unitgroup.name == "G_platoon1"))
        {
            stateObj4 = 2;
            MissionChatter(Portrait.US_Sergeant, "al06_sgt04");
            twoTankDelay = 1;
        }
    }
    public override void OnServerUpdate()
    {
        if (m.serverFrameCount % 20 == 0)
        {
            // Delete Objective
            if (m.hideObj == 4)
            {
                // Checked whatever the state, so cleanup still works after the objective has
                // completed with a negative state.
                m.hideObj = 0;
                DeleteObjective();
                DestroyObjective();
            }

            if (0 < stateObj4)
            {
                // Two Tank Delay
                if (twoTankDelay > 0u)
                {
                    // Incremented before the check: from 1 it reaches 7 on the sixth slow tick.
                    // Then both tank groups attack-move and the counter resets to 0, which stops
                    // it.
                    twoTankDelay++;
                }
                if (twoTankDelay > 6u)
                {
                    twoTankDelay = 0u;
                    AttackMoveToLocation("G_obj6_tank1", "L_armor1toRecon");
                    AttackMoveToLocation("G_obj6_tank2", "L_armor2toRecon");
                }
            }
        }
    }
    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (0 < stateObj4)
        {
            // ARMOR SPOTTED - COMPLETE OBJECTIVE
            if ((stateObj4 == 2) && (unit == m.convoyMember[10]) && (locationName == "L_armor1Spotted"))
            {
                // Same completion as OnUnitGotInCombat, and setting -1 keeps the two paths from
                // both firing.
                stateObj4 = -1;
                markerObj4.Destroy();
                SetObjectiveSuccess();
                MissionChatter(Portrait.US_Sergeant, "al06_sgt05");
                CreateObjective<AL06_Obj5>("al06_obj05");
                m.hideObj = 3;
            }

            // OBJECTIVE WARNING
            if ((warnedObj4) && (unit.state.player == PlayerId.Player1) && (locationName == "L_objWarn"))
            {
                warnedObj4 = false;
            }
        }
    }

    public override void OnUnitGotInCombat(ServerUnit unit)
    {
        // ARMOR SPOTTED - INSTANT COMPLETE OBJECTIVE
        if ((stateObj4 == 2) && (unit == m.convoyMember[10]))
        {
            stateObj4 = -1;
            markerObj4.Destroy();
            SetObjectiveSuccess();
            MissionChatter(Portrait.US_Sergeant, "al06_sgt05");
            CreateObjective<AL06_Obj5>("al06_obj05");
            m.hideObj = 3;
        }
    }

    public override void OnUnitLeftLocation(string locationName, ServerUnit unit)
    {
        if (0 < stateObj4)
        {
            // OBJECTIVE WARNING
            if ((!warnedObj4) && (unit.state.player == PlayerId.Player1)
                            && (locationName == "L_objWarn"))
            {
                warnedObj4 = true;
                MissionChatter(Portrait.US_Sergeant, "al06_sgt_warn");
            }

            // OBJECTIVE DISOBEY
            if ((unit.state.player == PlayerId.Player1)
                    && (locationName == "L_objFail"))
            {
                // The warning and this failure stay active in both state 1 and state 2.
                m.missionFailed = true;
                MissionChatter(Portrait.US_Sergeant, "al06_sgt_disobey");
            }
        }
    }
}
