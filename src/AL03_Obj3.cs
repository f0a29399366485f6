/*
 * Drives the third AL03 stage. It places two attack markers and launches timed troop moves
 * measured from the mission timer value taken at start. It removes each marker once the shared
 * mission reports the matching defence wiped, and succeeds when both are gone. OnStart must run
 * first because it caches the AL03 mission in m and records startTimeObj3, which every timed check
 * offsets from. After success, OnChatterEnded steps stateObj3 through a chain of voice lines, each
 * started when the previous one ends, and finally hands over to AL03_Obj4.
 */
using UnityEngine;
using System;
using System.Xml.Serialization;
using System.IO;
using Path = System.IO.Path;

[System.Serializable]
public class AL03_Obj3 : ObjectiveLogic
{
    /// <summary>
    /// Stage counter: 1 while the markers are pending, 3 once succeeded, then 4 to 8 as each
    /// chatter line ends.
    /// </summary>
    private int stateObj3;
    private Marker markerObj31;
    private Marker markerObj32;
    private AL03 m;
    /// <summary>
    /// Timer value at OnStart; timed steps fire when the timer equals this plus an offset, so a
    /// start of 100 sends the second wave at 102.
    /// </summary>
    private ulong startTimeObj3;
    private bool reconStarted;
    private bool mark1Destroyed;
    private bool mark2Destroyed;


    public override void OnStart()
    {
        stateObj3 = 1;
        m = (AL03)MonoBehaviourSingleton<Mission>.instance;
        markerObj31 = objective.AddMarker("L_obj3_1", MarkerType.Attack, MarkerSize.Large);
        markerObj32 = objective.AddMarker("L_obj3_2", MarkerType.Attack, MarkerSize.Large);
        IncreaseLevelLimits();
        startTimeObj3 = m.missionTimerSec;
        
        MoveToLocation("G_pzwfr1", "L_pzwfXR1", MoveMode.Directional, null);
        AttackMoveToLocation("G_ge_strong1", "L_crossroad1", MoveMode.Directional, m.BreakDown1);
        m.ChangeToNextWeather(300);
    }

    public override void OnServerUpdate()
    {
        // All checks run only on updates where the shared frame counter is a multiple of 20.
        if (m.serverFrameCount % 20 == 0)
        {
            if (m.missionTimerSec == startTimeObj3 + 2)
            {
                MoveToLocation("G_pzwfr2", "L_pzwfXR2", MoveMode.Directional, null);
                AttackMoveToLocation("G_ge_strong2", "L_crossroad2", MoveMode.Directional, m.BreakDown2);
            }

            if (m.missionTimerSec == startTimeObj3 + 4)
            {
                ShowUnitGroup("G_p1_reinf2", true);
                AttackMoveToLocation("G_p1_reinf2", "L_p1_reinf_arrive", MoveMode.EdgeWalk);
            }

            // The +6, +16 and +20 steps share one if/else chain, while +2 and +4 are separate ifs.
            if (m.missionTimerSec == startTimeObj3 + 6)
            {
                MoveToLocation("G_pzwfr3", "L_pzwfXR3", MoveMode.Directional, null);
                AttackMoveToLocation("G_ge_strong3", "L_crossroad3", MoveMode.Directional, m.BreakDown3);
            }
            else if (m.missionTimerSec == startTimeObj3 + 16)
            {
                // Air support and its announcement are skipped on the First challenge.
                if (m.GetCurrentChallenge() != ChallengeType.First)
                {
                    AddAirSupport(PlayerId.Player1, AircraftType.Recon, 4, 4);
                    AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 4, 4);
                    MissionChatter(Portrait.US_Commander, "cmd_generic06", 0f, 2f, MissionVoiceMode.Normal);
                }
                
            }
            else if (m.missionTimerSec == startTimeObj3 + 20)
            {
                AttackMoveToLocation("G_p3_US_2", "L_p3_US2_attackform", MoveMode.Directional, CrossWaterUs2);
            }

            if (!mark1Destroyed)
            {
                // The strict comparison keeps the marker until the timer is past start+3, so with
                // a start of 100 an early wipe is not reflected before second 104.
                if (m.wipedBrDef1 && startTimeObj3 + 3 < m.missionTimerSec)
                {
                    mark1Destroyed = true;
                    markerObj31.Destroy();
                }
            }

            if (!mark2Destroyed)
            {
                if (m.wipedBrDef2 && startTimeObj3 + 4 < m.missionTimerSec)
                {
                    mark2Destroyed = true;
                    markerObj32.Destroy();
                }
            }

            // Runs once, as soon as either defence is wiped, and sends recon flights for players
            // 3, 4 and 5.
            if (!reconStarted)
            {
                if (m.wipedBrDef1 || m.wipedBrDef2)
                {
                    reconStarted = true;
                    CallAirStrike(AircraftType.Recon, "L_obj3roadMark11", PlayerId.Player3);
                    CallAirStrike(AircraftType.Recon, "L_obj3roadMark1", PlayerId.Player4);
                    CallAirStrike(AircraftType.Recon, "L_obj3roadMark7", PlayerId.Player5);
                }
            }

            // Guarded by stateObj3 == 1 so success and the chatter happen once; moving to 3 arms
            // the chain in OnChatterEnded.
            if (stateObj3 == 1 && mark1Destroyed && mark2Destroyed)
            {
                stateObj3 = 3;
                SetObjectiveSuccess();
                MissionChatter(Portrait.US_Commander, "cmd_generic01", 0f, 2f, MissionVoiceMode.Normal);
                
            }
        }
    }

    /// <summary>
    /// Passed as the callback of the +20 move; when invoked, it sends the same group on to a
    /// further target location.
    /// </summary>
    private void CrossWaterUs2(UnitGroup unitGroup)
    {
        AttackMoveToLocation("G_p3_US_2", "L_p3_US_target_2c", MoveMode.Directional);
    }

    public override void OnChatterEnded()
    {

        // Each ended line advances one state and queues the next; at 7 the next objective is
        // created before this one destroys itself.
        if (stateObj3 == 3)
        {
            stateObj3 = 4;
            MissionChatter(Portrait.GB_Pilot, "al03_us_pilot01", 4f, 0f, MissionVoiceMode.Radio);
        }
        else if (stateObj3 == 4)
        {
            stateObj3 = 5;
            MissionChatter(Portrait.US_Commander, "al03_cad_cpt06", 0f, 2f, MissionVoiceMode.Normal);
        }
        else if (stateObj3 == 5)
        {
            stateObj3 = 6;
            MissionChatter(Portrait.GB_Pilot, "al03_us_pilot02", 0f, 0f, MissionVoiceMode.Radio);
        }
        else if (stateObj3 == 6)
        {
            stateObj3 = 7;
            MissionChatter(Portrait.US_Commander, "al03_cad_cpt07", 0f, 2f, MissionVoiceMode.Normal);
        }
        else if (stateObj3 == 7)
        {
            stateObj3 = 8;
            CreateObjective<AL03_Obj4>("al03_obj04");
            DestroyObjective();
        }
    }
}
