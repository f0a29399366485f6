/*
 * Runs the ambush setup as a chain of negative states driven by three events. When a Player1 unit
 * reaches L_forestEdge (1 to -1), the recon guy passes to Player3 in a defensive stance, the
 * objective succeeds and a Player2 platoon is spawned. The end of that chatter (-1 to -2) sends
 * G_alone toward the forest edge, and the next unit entering combat (-2 to -3) plays a sergeant
 * line. The end of that chatter (-3 to -4) gives the recon team back to Player1, creates AL06_Obj4
 * and writes 2 to hideObj so AL06_Obj2 deletes itself. This objective removes itself when hideObj
 * reads 3.
 */
using UnityEngine;

[System.Serializable]
public class AL06_Obj3 : ObjectiveLogic
{
    int stateObj3;
    bool warnedObj3 = false;
    Marker markerObj3;
    AL06 m;
    /// <summary>
    /// Holds the recon guy's behaviour from before it is forced to Defensive, so the end of the
    /// state -3 chatter can restore it.
    /// </summary>
    UnitState.Behaviour origBehaviour;

    public override void OnStart()
    {
        markerObj3 = objective.AddMarker("L_forestEdge", MarkerType.Move, MarkerSize.Large);
        m = (AL06)AL06.instance;
        stateObj3 = 1;
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (0 < stateObj3)
        {
            // OBJECTIVE WARNING
            if ((warnedObj3) && (unit.state.player == PlayerId.Player1) && (locationName == "L_objWarn"))
            {
                warnedObj3 = false;
            }

            // TALK TO SGT
            if ((stateObj3 == 1) && (unit.state.player == PlayerId.Player1) && (locationName == "L_forestEdge"))
            {
                // Leaving state 1 also turns off the warning and disobey checks, since both
                // require a positive state.
                stateObj3 = -1;

                // recon reclass
                m.reconGuy.state.player = PlayerId.Player3;
                StopUnit(m.reconGuy);
                origBehaviour = m.reconGuy.state.behaviour;
                m.reconGuy.state.behaviour = UnitState.Behaviour.Defensive;
                m.senseShots = false;

                markerObj3.Destroy();
                SetObjectiveSuccess();
                MissionChatter(Portrait.US_Sergeant, "al06_sgt02");

                // reinforcement creation
                CreateUnit(m.geOfficer, "L_truckParking1", PlayerId.Player2, "G_alone");
                // Slots 0 to 8 are always filled, while 9 to 13 are filled only when the matching
                // c2ToPark to c6ToPark count is positive. For example, with only c2ToPark and
                // c4ToPark positive, slots 9 and 11 are filled and 10, 12 and 13 stay null.
                ServerUnit[] geUnits = new ServerUnit[14];
                geUnits[0] = CreateUnit(m.geRifle, "L_unload1", PlayerId.Player2, "G_platoon1");
                geUnits[1] = CreateUnit(m.geRifle, "L_unload1", PlayerId.Player2);
                geUnits[2] = CreateUnit(m.geRifle, "L_unload1", PlayerId.Player2);
                geUnits[3] = CreateUnit(m.geSmg, "L_unload2", PlayerId.Player2);
                geUnits[4] = CreateUnit(m.geSmg, "L_unload2", PlayerId.Player2);
                geUnits[5] = CreateUnit(m.geMedic, "L_unload2", PlayerId.Player2);
                geUnits[6] = CreateUnit(m.geRocket, "L_unloadBack", PlayerId.Player2);
                geUnits[7] = CreateUnit(m.geSmg, "L_unloadBack", PlayerId.Player2);
                geUnits[8] = CreateUnit(m.geSmg, "L_unloadBack", PlayerId.Player2);
                if (0 < m.c2ToPark)
                {
                    geUnits[9] = CreateUnit(m.geSmg, "L_unloadBack", PlayerId.Player2);
                }
                if (0 < m.c3ToPark)
                {
                    geUnits[10] = CreateUnit(m.geSmg, "L_unloadBack", PlayerId.Player2);
                }
                if (0 < m.c4ToPark)
                {
                    geUnits[11] = CreateUnit(m.geSmg, "L_unloadBack", PlayerId.Player2);
                }
                if (0 < m.c5ToPark)
                {
                    geUnits[12] = CreateUnit(m.geSmg, "L_unloadBack", PlayerId.Player2);
                }
                if (0 < m.c6ToPark)
                {
                    geUnits[13] = CreateUnit(m.geSmg, "L_unloadBack", PlayerId.Player2);
                }

                // Starts at 1 because slot 0 was created straight into G_platoon1, and the null
                // check skips conditional slots that were left empty.
                for (int k = 1; k < 14; k++)
                {
                    if ((geUnits[k] != null) && (geUnits[k].IsAlive()))
                    {
                        geUnits[k].state.behaviour = UnitState.Behaviour.Offensive;
                        SetUnitGroup(geUnits[k], "G_platoon1");
                    }
                }
            }
        }
    }

    public override void OnChatterEnded()
    {
        if (stateObj3 == -1)
        {
            // IN POSITION
            stateObj3 = -2;
            MissionChatter(Portrait.US_Rifleman, "al06_rfl03");
            // The next combat event (state -2) depends on this move, since OnUnitGotInCombat only
            // acts in that state.
            AttackMoveToLocation("G_alone", "L_forestEdge");
        }
        else if (stateObj3 == -3)
        {
            // HIDE THE RECON
            stateObj3 = -4;
            // The recon team comes under Player1 control only here, after the second chatter, and
            // not when the forest edge is first reached.
            foreach (ServerUnit member in GetUnitGroup("G_recon_team").units)
            {
                member.state.player = PlayerId.Player1;
                member.state.behaviour = UnitState.Behaviour.Offensive;
                member.state.controlGroupID = ControlGroupID.Group1;
            }
            m.reconGuy.state.behaviour = origBehaviour;

            // ATTACK!
            CreateObjective<AL06_Obj4>("al06_obj04");
            m.hideObj = 2;

        }
    }

    public override void OnUnitGotInCombat(ServerUnit unit)
    {
        // Any unit entering combat counts, not only a Player1 unit, and the state check makes this
        // fire once.
        if (stateObj3 == -2)
        {
            stateObj3 = -3;
            MissionChatter(Portrait.US_Sergeant, "al06_sgt03");
        }
    }

    public override void OnUnitLeftLocation(string locationName, ServerUnit unit)
    {
        if (0 < stateObj3)
        {
            // OBJECTIVE WARNING
            if ((!warnedObj3) && (unit.state.player == PlayerId.Player1)
                            && (locationName == "L_objWarn"))
            {
                warnedObj3 = true;
                MissionChatter(Portrait.US_Sergeant, "al06_sgt_warn");
            }

            // OBJECTIVE DISOBEY
            if ((unit.state.player == PlayerId.Player1)
                    && (locationName == "L_objFail"))
            {
                // No flag guards this, so each Player1 unit leaving L_objFail repeats the failure.
                m.missionFailed = true;
                MissionChatter(Portrait.US_Sergeant, "al06_sgt_disobey");
            }
        }
    }

    public override void OnServerUpdate()
    {
        // Delete Objective
        if ((m.serverFrameCount % 20 == 0) && (3 == m.hideObj))
        {
            m.hideObj = 0;
            DeleteObjective();
            DestroyObjective();
        }
    }
}
