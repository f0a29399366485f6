/*
 * Runs the AL03 convoy stage. It marks fourteen road points, pulls two allied groups back,
 * schedules recon flights at fixed seconds after start, and spawns three enemy convoys unit by
 * unit into arrays held by the shared AL03 mission. Once convoy C has finished spawning, it counts
 * survivors across all three convoys on every tenth timer second and succeeds when fewer than
 * eight remain. OnChatterEnded runs two independent sequences: an air-reinforcement step counter
 * and the hand-over to AL03_Obj5. Both can act in the same call.
 */
using UnityEngine;
using System;
using System.Xml.Serialization;
using System.IO;
using Path = System.IO.Path;

[System.Serializable]
public class AL03_Obj4 : ObjectiveLogic
{
    private int stateObj4;
    private AL03 m;
    private int convoyACreateTimer;
    private int convoyBCreateTimer;
    private int convoyCCreateTimer;
    private int indexA;
    private int indexB;
    private int indexC;
    private int aliveA;
    private int aliveB;
    private int aliveC;
    /// <summary>
    /// Sized 25, but only slots 1 to 14 are filled and destroyed; slot 0 and slots 15 to 24 stay
    /// null.
    /// </summary>
    private readonly Marker[] markerObj4 = new Marker[25];
    /// <summary>
    /// Spawn spacing in checked updates: a create timer starts at 1, rises by one each checked
    /// update and spawns a unit once it exceeds 7. It then restarts at 1, so each convoy gains a
    /// unit every 7 checked updates.
    /// </summary>
    private const int CreateDelay = 7;
    private ulong startTimeObj4;
    /// <summary>
    /// Seconds since OnStart; every recon and convoy start time below is compared against it
    /// exactly.
    /// </summary>
    private ulong passedSec;
    private int airReinfState;


    public override void OnStart()
    {
        stateObj4 = 1;
        m = (AL03)MonoBehaviourSingleton<Mission>.instance;
        // Markers are indexed 1 to 14 to match the location suffix, and the success branch
        // destroys the same range.
        for (int i = 1; i <= 14; i++)
        {
            markerObj4[i] = objective.AddMarker("L_obj3roadMark" + i, MarkerType.Skull, MarkerSize.Small);
        }
        MoveToLocation("G_p3_USline", "L_p3_USline_retreat", MoveMode.Directional);
        MoveToLocation("G_p3_US_2", "L_US2retreat", MoveMode.Directional);
        startTimeObj4 = m.missionTimerSec;
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount % 20 == 0)
        {
            passedSec = m.missionTimerSec - startTimeObj4;
            // Convoys are armed in the order B, A, C, one second apart; arming sets the timer to
            // 1, and the convoy block below increments it in the same update.
            if (passedSec == 4)
                convoyBCreateTimer = 1;
            else if (passedSec == 5)
                convoyACreateTimer = 1;
            else if (passedSec == 6)
                convoyCCreateTimer = 1;

            // Three independent chains schedule recon flights: B at 1, 21 and 41 seconds, A at 2,
            // 42 and 62, and C at 3, 13 and 23.
            if (passedSec == 1)
            {
                CallAirStrike(AircraftType.Recon, "L_p3_reconB1", PlayerId.Player3);
            }
            else if (passedSec == 21)
            {
                CallAirStrike(AircraftType.Recon, "L_p3_reconB3", PlayerId.Player5);
            }
            else if (passedSec == 41)
            {
                CallAirStrike(AircraftType.Recon, "L_p3_reconB4", PlayerId.Player6);
            }

            if (passedSec == 2)
            {
                CallAirStrike(AircraftType.Recon, "L_p3_reconA1", PlayerId.Player3);
            }
            else if (passedSec == 42)
            {
                CallAirStrike(AircraftType.Recon, "L_p3_reconA3", PlayerId.Player5);
            }
            else if (passedSec == 62)
            {
                CallAirStrike(AircraftType.Recon, "L_p3_reconA4", PlayerId.Player6);
            }

            if (passedSec == 3)
            {
                CallAirStrike(AircraftType.Recon, "L_p3_reconC1", PlayerId.Player3);
            }
            else if (passedSec == 13)
            {
                CallAirStrike(AircraftType.Recon, "L_p3_reconC2", PlayerId.Player4);
            }
            else if (passedSec == 23)
            {
                CallAirStrike(AircraftType.Recon, "L_p3_reconC3", PlayerId.Player5);
            }

            #region Convoy

            if (0 < convoyACreateTimer)
            {
                convoyACreateTimer++;
                // Trace: armed at 1, bumped to 2 in the same update, the timer reaches 8 on the
                // seventh checked update and spawns the unit at indexA.
                if (CreateDelay < convoyACreateTimer)
                {
                    m.convoyA[indexA] = CreateUnit(m.convoyAprotoArray[indexA], "L_GEspawnA", PlayerId.Player2);
                    m.convoyA[indexA].state.behaviour = UnitState.Behaviour.Defensive;
                    SetUnitGroup(m.convoyA[indexA], "G_convoyA");

                    // start convoy movement
                    if (indexA == 0)
                    {
                        // Only the lead unit gets an elite crew, and the path move is issued once,
                        // for the group; later units are only added to G_convoyA.
                        m.convoyA[0].crewManager.SetEliteCrew(true);
                        StartConvoyOnPath("G_convoyA", "Path_convoyA", 20f, MoveMode.EdgeWalk, ConvoyOptions.None);
                    }

                    convoyACreateTimer = 1;
                    indexA++;
                    // Spawning stops once indexA reaches membersA, filling slots 0 to membersA-1;
                    // with zero members one unit is still spawned before this check.
                    if (m.membersA <= indexA)
                    {
                        // end unit creation
                        convoyACreateTimer = 0;
                    }
                }
            }

            if (0 < convoyBCreateTimer)
            {
                convoyBCreateTimer++;
                if (CreateDelay < convoyBCreateTimer)
                {
                    m.convoyB[indexB] = CreateUnit(m.convoyBprotoArray[indexB], "L_GEspawnB", PlayerId.Player2);
                    m.convoyB[indexB].state.behaviour = UnitState.Behaviour.Defensive;
                    SetUnitGroup(m.convoyB[indexB], "G_convoyB");

                    // start convoy movement
                    if (indexB == 0)
                    {
                        m.convoyB[0].crewManager.SetEliteCrew(true);
                        StartConvoyOnPath("G_convoyB", "Path_convoyB", 20f, MoveMode.EdgeWalk, ConvoyOptions.None);
                    }

                    convoyBCreateTimer = 1;
                    indexB++;
                    if (m.membersB <= indexB)
                    {
                        // end unit creation
                        convoyBCreateTimer = 0;
                    }
                }
            }

            if (0 < convoyCCreateTimer)
            {
                convoyCCreateTimer++;
                if (CreateDelay < convoyCCreateTimer)
                {
                    m.convoyC[indexC] = CreateUnit(m.convoyCprotoArray[indexC], "L_GEspawnC", PlayerId.Player2);
                    m.convoyC[indexC].state.behaviour = UnitState.Behaviour.Defensive;
                    SetUnitGroup(m.convoyC[indexC], "G_convoyC");

                    // start convoy movement
                    if (indexC == 0)
                    {
                        m.convoyC[0].crewManager.SetEliteCrew(true);
                        StartConvoyOnPath("G_convoyC", "Path_convoyC", 20f, MoveMode.EdgeWalk, ConvoyOptions.None);
                    }

                    convoyCCreateTimer = 1;
                    indexC++;
                    if (m.membersC <= indexC)
                    {
                        // end unit creation
                        convoyCCreateTimer = 0;
                        // Only convoy C finishing moves to the counting state; convoys A and B are
                        // not waited for.
                        stateObj4 = 2;
                    }
                }
            }
            #endregion


            // Counting runs on checked updates where the timer is a multiple of 10; null slots and
            // destroyed or dead units are not counted.
            if (stateObj4 == 2 && m.missionTimerSec % 10 == 0)
            {
                aliveA = aliveB = aliveC = 0;

                foreach (ServerUnit unit in m.convoyA)
                {
                    if (unit != null && !unit.isDestroyed && !unit.isDead)
                        aliveA++;
                }

                foreach (ServerUnit unit in m.convoyB)
                {
                    if (unit != null && !unit.isDestroyed && !unit.isDead)
                        aliveB++;
                }

                foreach (ServerUnit unit in m.convoyC)
                {
                    if (unit != null && !unit.isDestroyed && !unit.isDead)
                        aliveC++;
                }

                // Survivors across all three convoys must fall below 8: with 20 convoy units in
                // total, at least 13 must be knocked out.
                if (aliveA + aliveB + aliveC < 8)
                {
                    for (int j = 1; j <= 14; j++)
                    {
                        markerObj4[j].Destroy();
                    }
                
                    SetObjectiveSuccess();
                    ShowUnitGroup("G_p1_reinf3", true);
                    AttackMoveToLocation("G_p1_reinf3", "L_p1_reinf_arrive", MoveMode.EdgeWalk);
                    // State 3 lets the next ended chatter create AL03_Obj5.
                    stateObj4 = 3;
                }
            }
        }
    }

    public override void OnChatterEnded()
    {
        // The first ended line grants tactical bombers unless the challenge is First; on First it
        // only advances airReinfState, with no chatter.
        if (airReinfState == 0)
        {
            airReinfState = 1;
            if (m.GetCurrentChallenge() != ChallengeType.First)
            {
                AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 10, 10);
                MissionChatter(Portrait.US_Commander, "cmd_generic06", 2f, 2f, MissionVoiceMode.Normal);
            }
            
        }
        else if (airReinfState == 1)
        {
            airReinfState = 2;
            MissionChatter(Portrait.US_Commander, "al03_cad_cpt07b", 2f, 2f, MissionVoiceMode.Normal);
        }

        // This is checked independently of airReinfState, so one ended line can both advance the
        // air sequence and start the closing line and the hand-over.
        if (stateObj4 == 3)
        {
            stateObj4 = 4;
            MissionChatter(Portrait.US_Commander, "al03_cad_cpt08", 2f, 2f, MissionVoiceMode.Normal);
            CreateObjective<AL03_Obj5>("al03_obj05");
            DestroyObjective();
        }
    }
}
