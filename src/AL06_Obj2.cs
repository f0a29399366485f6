/*
 * Scripts the convoy-detour step as a small state machine. OnStart sets stateObj2 to 1. It becomes
 * -1 when convoy member 3 trips L_detourSensor1, and -2 when the next chatter ends, which marks
 * success and creates AL06_Obj3. The location handlers only act while the state is positive, so
 * once the sensor trips, the reroute, the warning and the disobey failure all stop. OnServerUpdate
 * runs on slow ticks, when serverFrameCount is a multiple of 20, and removes this objective once
 * the shared AL06 instance reads 2 in hideObj, which AL06_Obj3 writes.
 */
using UnityEngine;

[System.Serializable]
public class AL06_Obj2 : ObjectiveLogic
{
    int stateObj2;
    bool warnedObj2 = false;
    AL06 m;

    public override void OnStart()
    {
        // Every handler reads m, so they all depend on OnStart having run first.
        m = (AL06)AL06.instance;
        stateObj2 = 1;
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (0 < stateObj2)
        {
            // MAIN CONVOY MOVEMENT
            if ((locationName == "L_fixDetour") && (unit == m.convoyMember[2]))
            {
                // Disabling the location makes the reroute of convoy member 2 happen only once.
                DisableLocation("L_fixDetour");
                MoveToLocation(unit, "L_truckParking2", MoveMode.Normal);
            }

            // WHAT'S THAT NOISE?
            if ((stateObj2 == 1) && (unit == m.convoyMember[0]) && (locationName == "L_whatsThatNoise"))
            {
                MissionChatter(Portrait.US_Rifleman, "al06_rfl01");
            }

            // RADIO: FIX DETOUR
            if ((stateObj2 == 1) && (locationName == "L_detourSensor1") && (unit == m.convoyMember[3]))
            {
                // Leaving state 1 shuts off every branch of both location handlers and arms
                // OnChatterEnded, so the next chatter to end completes the objective.
                stateObj2 = -1;
                MissionChatter(Portrait.US_Rifleman, "al06_rfl02");
            }

            // OBSERVER HOUSE WARNING
            if ((warnedObj2) && (unit.state.player == PlayerId.Player1) && (locationName == "L_observerHouse"))
            {
                // Re-entering the house re-arms the warning, so each fresh departure warns again.
                warnedObj2 = false;
            }
        }
    }

    public override void OnChatterEnded()
    {
        if (stateObj2 == -1)
        {
            // WATCH THE HOUSE!
            stateObj2 = -2;
            SetObjectiveSuccess();
            CreateObjective<AL06_Obj3>("al06_obj03");
            m.hideObj = 1;
        }
    }

    public override void OnUnitLeftLocation(string locationName, ServerUnit unit)
    {
        if (0 < stateObj2)
        {
            // OBSERVER HOUSE WARNING
            if ((!warnedObj2) && (unit.state.player == PlayerId.Player1)
                                && (locationName == "L_observerHouse"))
            {
                warnedObj2 = true;
                MissionChatter(Portrait.US_Sergeant, "al06_sgt_warn");
            }

            // OBSERVER HOUSE DISOBEY
            if ((unit.state.player == PlayerId.Player1) && (locationName == "L_observerHouse_farFail"))
            {
                // No flag guards this, so each Player1 unit leaving the far zone repeats the
                // failure and the chatter.
                m.missionFailed = true;
                MissionChatter(Portrait.US_Sergeant, "al06_sgt_disobey");
            }
        }
    }
    public override void OnServerUpdate()
    {
        // Delete Objective
        if ((m.serverFrameCount % 20 == 0) && ( 2 == m.hideObj))
        {
            m.hideObj = 0;
            DeleteObjective();
            DestroyObjective();
        }
    } 
}
