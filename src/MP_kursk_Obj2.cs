/*
 * Runs a chain of mission objectives, each a small state machine driven by server updates and by
 * location, group-wipe, retreat and chatter-end callbacks. The second, third and fourth stages
 * share one timeline. A prep counter and then a wave counter advance only on every 20th server
 * frame, and fixed counter values show enemy groups, send them to destinations, bring in
 * reinforcements and move defend markers. Each stage hands over by creating the next objective
 * from OnChatterEnded once its success chatter has played, and its state field keeps earlier
 * chatter from triggering that handover. A Player2 unit reaching the stage's front location before
 * the stage succeeds loses the mission. The last two stages poll completion flags on the shared
 * MP_kursk instance, and the final one calls RatingsAndVictory on the MissionHelper singleton.
 */
using System;
using UnityEngine;

[Serializable]
public class MP_kursk_Obj2 : ObjectiveLogic
{
    /// <summary>
    /// Stage of this objective: 1 while defending, 2 after the timeline succeeds, 3 once the next
    /// objective has been created; the location and chatter callbacks act only in their own stage.
    /// </summary>
    int stateObj2;
    /// <summary>
    /// The three defend markers are shown one after another. Each is set to null once destroyed, so
    /// the timed removal and the wipe handler never destroy the same marker twice.
    /// </summary>
    Marker o2marker1;
    Marker o2marker2;
    Marker o2marker3;
    MP_kursk m;

    /// <summary>
    /// Wave counter: 0 while idle or finished, otherwise advanced by one on each counting tick and
    /// compared against the timeline values below.
    /// </summary>
    ulong waveTimerSec;
    /// <summary>
    /// Starts at 1 so the prep countdown runs from the first counting tick; 0 means the prep phase
    /// is over.
    /// </summary>
    ulong firstWaveTimerSec = 1ul;
    /// <summary>
    /// Timeline unit: every later step is DELAY times a factor, cast to ulong so any fraction is
    /// dropped. The first group leaves at counter 2 and the second at counter 100, which is 98
    /// counting ticks later.
    /// </summary>
    ulong DELAY = 100ul;
    ulong preptimeObj2 = 60ul;

    public override void OnStart() // obj2
    {
        stateObj2 = 1;
        // The cast throws InvalidCastException if the running mission is not an MP_kursk. The
        // instance supplies the frame count used for timing.
        m = (MP_kursk)MonoBehaviourSingleton<Mission>.instance;

        o2marker1 = objective.AddMarker("L_obj2_1", MarkerType.Defend, MarkerSize.Large);

        // Hands this sector's front-line defender groups to Player1 as the objective begins.
        SetPlayerForUnitGroup("G_su_front_AT (2)", PlayerId.Player1);
        SetPlayerForUnitGroup("G_su_front_inf (2)", PlayerId.Player1);
        SetPlayerForUnitGroup("G_su_front_ATrifle (2)", PlayerId.Player1);
        SetPlayerForUnitGroup("G_HQ_front2", PlayerId.Player1);
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit) // obj2
    {
        // Applies only while the objective is active: a Player2 unit reaching L_front2 in stage 1
        // loses the mission, while the same entry after success is ignored.
        if (stateObj2 == 1 && locationName == "L_front2" && unit.state.player == PlayerId.Player2)
        {
            SetObjectiveFailed();
            Defeat();
        }

    }

    public override void OnServerUpdate()
    {
        // The timers move only on frames whose count is a multiple of 20, so one counter step
        // spans twenty server frames rather than one update.
        if (m.serverFrameCount % 20 == 0)
        {
            // Prep phase example: the counter goes 1, 2, 3 and so on, and on the 59th counting
            // tick it reaches 60, switches itself off and starts the wave counter at 1.
            if (0 < firstWaveTimerSec)
            {
                firstWaveTimerSec += 1;

                if (firstWaveTimerSec == preptimeObj2)
                {
                    firstWaveTimerSec = 0;
                    waveTimerSec = 1;
                }
            }

            // The prep block can set the wave counter to 1 just above, so on that same tick it is
            // raised to 2 and the first group leaves without waiting another tick.
            if (0 < waveTimerSec)
            {
                waveTimerSec += 1;

                // At most one branch of this chain runs per tick. A branch fires only on the
                // single tick its value is matched exactly, because the counter only grows.
                if (waveTimerSec == 2)
                {
                    ShowUnitGroup("G_ge_o2attack1_2", true);
                    AttackMoveToLocation("G_ge_o2attack1_2", "L_ge_o2dest1");
                    Debug.Log("Timer: " + waveTimerSec + ". obj2, 1-2 indult\n");
                }
                else if (waveTimerSec == DELAY)
                {
                    ShowUnitGroup("G_ge_o2attack1_3", true);
                    AttackMoveToLocation("G_ge_o2attack1_3", "L_ge_o2dest1");
                    Debug.Log("Timer: " + waveTimerSec + ". obj2, 1-3 indult\n");
                }

                else if (waveTimerSec == (ulong)(1.8f * DELAY))
                {
                    // This is the timed end of the first defend point. If G_ge_o2attack1_3 was
                    // already wiped out, the marker is null here, and only the reinforcement and
                    // chatter still run.
                    if (o2marker1 != null)
                    {
                        o2marker1.Destroy();
                        o2marker1 = null;
                    }

                    ShowUnitGroup("G_o2reinf1", true);
                    AttackMoveToLocation("G_o2reinf1", "L_obj2reinfEnd", MoveMode.Directional);
                    MissionChatter(Portrait.SU_Commander, "cmd_reinf", 4f, 2f);
                    Debug.Log("Timer: " + waveTimerSec + ". bejött obj2 reinf1\n");

                }
                else if (waveTimerSec == (ulong)(2 * DELAY))//200
                {
                    // The defend point moves to L_obj2_2 after the first marker has been removed.
                    o2marker2 = objective.AddMarker("L_obj2_2", MarkerType.Defend, MarkerSize.Large);
                }

                else if (waveTimerSec == (ulong)(2.2f * DELAY))//220
                {
                    ShowUnitGroup("G_ge_o2attack2_1", true);
                    AttackMoveToLocation("G_ge_o2attack2_1", "L_ge_o2dest2");
                    Debug.Log("Timer: " + waveTimerSec + ". obj2, 2-1 indult\n");
                }
                else if (waveTimerSec == (ulong)(3.2f * DELAY))//320
                {
                    ShowUnitGroup("G_ge_o2attack2_2", true);
                    AttackMoveToLocation("G_ge_o2attack2_2", "L_ge_o2dest2");
                    Debug.Log("Timer: " + waveTimerSec + ". obj2, 2-2 indult\n");
                }

                //GE+SU Reinf
                else if (waveTimerSec == (ulong)(4 * DELAY))
                {
                    // The same null-guarded removal as for the first marker; the wipe handler may
                    // have done it already.
                    if (o2marker2 != null)
                    {
                        o2marker2.Destroy();
                        o2marker2 = null;
                    }

                    ShowUnitGroup("G_o2reinf2", true);
                    AttackMoveToLocation("G_o2reinf2", "L_obj2reinfEnd", MoveMode.Directional);
                    MissionChatter(Portrait.SU_Commander, "cmd_reinf", 4f, 2f);
                    Debug.Log("Timer: " + waveTimerSec + ". bejött obj2 reinf2\n");
                }
                else if (waveTimerSec == (ulong)(4.2f * DELAY))
                {
                    o2marker3 = objective.AddMarker("L_obj2_3", MarkerType.Defend, MarkerSize.Large);
                }

                else if (waveTimerSec == (ulong)(4.4f * DELAY))//440
                {
                    ShowUnitGroup("G_ge_o2attack3_end", true);
                    AttackMoveToLocation("G_ge_o2attack3_end", "L_ge_o2dest3");
                    Debug.Log("Timer: " + waveTimerSec + ". obj2, 3-3_end indult\n");
                }
                else if (waveTimerSec == (ulong)(5.2f * DELAY))//520
                {
                    if (o2marker3 != null)
                    {
                        o2marker3.Destroy();
                        o2marker3 = null;
                    }

                    // Zeroing the wave counter stops the timeline. The prep counter is already 0,
                    // so later counting ticks change nothing.
                    waveTimerSec = 0;
                    // Stage 2 lets OnChatterEnded hand over once su04_cmdr04 finishes. The earlier
                    // reinforcement chatter ends while still in stage 1 and is ignored.
                    stateObj2 = 2;
                    SetObjectiveSuccess();
                    IncreaseLevelLimits();
                    MissionChatter(Portrait.SU_Commander, "su04_cmdr04", 0f, 2f);
                }
            }
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup unitgroup)
    {
        // Wiping out a wave's last group ends that defend point early. The timeline later finds
        // the marker null and skips its removal.
        if (unitgroup.name == "G_ge_o2attack1_3")
        {
            if (o2marker1 != null)
            {
                o2marker1.Destroy();
                o2marker1 = null;
                Debug.Log("wipe tüntette el a mark1-et" + "\n");
            }
        }

        else if (unitgroup.name == "G_ge_o2attack2_3")
        {
            if (o2marker2 != null)
            {
                o2marker2.Destroy();
                o2marker2 = null;
                Debug.Log("wipe tüntette el a mark2-et" + "\n");
            }
        }

        else if (unitgroup.name == "G_ge_o2attack3_end") // 3. GE3-as group törlése
        {
            if (o2marker3 != null)
            {
                o2marker3.Destroy();
                o2marker3 = null;
                Debug.Log("wipe tüntette el a mark3-at" + "\n");
            }
        }
    }

    public override void OnChatterEnded() // obj2
    {
        // Only the chatter started at success moves on. MP_kursk_Obj3 is created before this
        // objective destroys itself.
        if (stateObj2 == 2)
        {
            stateObj2 = 3;
            CreateObjective<MP_kursk_Obj3>("su04_obj3");
            DestroyObjective();
        }
    }
}

[Serializable]
public class MP_kursk_Obj3 : ObjectiveLogic
{
    /// <summary>
    /// Stages: 1 while defending, 2 after success, 3 while the follow-up chatter plays, 4 once the
    /// next objective has been created.
    /// </summary>
    int stateObj3;
    Marker o3marker1;
    Marker o3marker2;
    Marker o3marker3;
    MP_kursk m;

    ulong waveTimerSec;
    ulong firstWaveTimerSec = 1ul;
    /// <summary>
    /// A shorter prep: starting from 1, the counter reaches 30 on the 29th counting tick, and the
    /// first group leaves on that tick.
    /// </summary>
    ulong preptimeObj3 = 30ul;
    ulong DELAY = 100ul;

    public override void OnStart() // obj3
    {
        stateObj3 = 1;
        m = (MP_kursk)MonoBehaviourSingleton<Mission>.instance;

        o3marker1 = objective.AddMarker("L_obj3_1", MarkerType.Defend, MarkerSize.Large);


        SetPlayerForUnitGroup("G_su_front_AT (3)", PlayerId.Player1);
        SetPlayerForUnitGroup("G_su_front_inf (3)", PlayerId.Player1);
        SetPlayerForUnitGroup("G_su_front_ATrifle (3)", PlayerId.Player1);
        SetPlayerForUnitGroup("G_HQ_front3", PlayerId.Player1);
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount % 20 == 0)
        {
            if (0 < firstWaveTimerSec)
            {
                firstWaveTimerSec += 1;

                if (firstWaveTimerSec == preptimeObj3)
                {
                    firstWaveTimerSec = 0;
                    waveTimerSec = 1;
                }
            }

            // The branch values here are not in ascending order. Each tests equality against a
            // distinct value, so their order in the chain does not change which tick fires which
            // branch.
            if (0 < waveTimerSec)
            {
                waveTimerSec += 1;

                if (waveTimerSec == 2)
                {
                    ShowUnitGroup("G_ge_o3attack1_2", true);
                    AttackMoveToLocation("G_ge_o3attack1_2", "L_ge_o3dest1");
                    Debug.Log("Timer: " + waveTimerSec + ". obj3, 1-2 indult\n");
                }
                else if (waveTimerSec == DELAY)
                {
                    ShowUnitGroup("G_ge_o3attack1_3", true);
                    AttackMoveToLocation("G_ge_o3attack1_3", "L_ge_o3dest1");
                    Debug.Log("Timer: " + waveTimerSec + ". obj3, 1-3 indult\n");
                }


                else if (waveTimerSec == (ulong)(2.3f * DELAY))
                {
                    // The timed end of the first defend point; the marker may already be null if
                    // G_ge_o3attack1_3 was wiped out.
                    if (o3marker1 != null)
                    {
                        o3marker1.Destroy();
                        o3marker1 = null;
                    }

                    ShowUnitGroup("G_o3reinf1", true);
                    AttackMoveToLocation("G_o3reinf1", "L_obj3reinfEnd", MoveMode.Directional);
                    MissionChatter(Portrait.SU_Commander, "cmd_reinf", 4f, 2f);
                    Debug.Log("Timer: " + waveTimerSec + ".bejött obj3 reinf1\n");
                }
                else if (waveTimerSec == (ulong)(2.5f * DELAY))
                {
                    o3marker2 = objective.AddMarker("L_obj3_2", MarkerType.Defend, MarkerSize.Large);
                }
                else if (waveTimerSec == (ulong)(2.2f * DELAY))//220
                {
                    ShowUnitGroup("G_ge_o3attack2_1", true);
                    AttackMoveToLocation("G_ge_o3attack2_1", "L_ge_o3dest2");
                    Debug.Log("Timer: " + waveTimerSec + ". obj3, 2-1 indult\n");
                }
                else if (waveTimerSec == (ulong)(3.2f * DELAY))//320
                {
                    ShowUnitGroup("G_ge_o3attack2_2", true);
                    AttackMoveToLocation("G_ge_o3attack2_2", "L_ge_o3dest2");
                    Debug.Log("Timer: " + waveTimerSec + ". obj3, 2-2 indult\n");
                }

                else if (waveTimerSec == (ulong)(4.2f * DELAY))//420
                {
                    // Along with the wave 2-3 group, a tactical bomber strike is called on
                    // L_obj3_tacB_target, with PlayerId.Player2 passed as its player.
                    CallAirStrike(AircraftType.TacBomber, "L_obj3_tacB_target", PlayerId.Player2);
                    ShowUnitGroup("G_ge_o3attack2_3", true);
                    AttackMoveToLocation("G_ge_o3attack2_3", "L_ge_o3dest2");
                    Debug.Log("Timer: " + waveTimerSec + ". obj3, 2-3 indult\n");
                }

                else if (waveTimerSec == (ulong)(5.5f * DELAY))//550
                {
                    if (o3marker2 != null)
                    {
                        o3marker2.Destroy();
                        o3marker2 = null;
                    }

                    ShowUnitGroup("G_o3reinf2", true);
                    AttackMoveToLocation("G_o3reinf2", "L_obj3reinfEnd", MoveMode.Directional);
                    MissionChatter(Portrait.SU_Commander, "cmd_reinf", 4f, 2f);
                    Debug.Log("Timer: " + waveTimerSec + ".bejött obj3  reinf2\n");
                }
                else if (waveTimerSec == (ulong)(5.7f * DELAY))//570
                {
                    o3marker3 = objective.AddMarker("L_obj3_3", MarkerType.Defend, MarkerSize.Large);
                }
                else if (waveTimerSec == (ulong)(5.4f * DELAY))//540
                {
                    ShowUnitGroup("G_ge_o3attack3_end", true);
                    AttackMoveToLocation("G_ge_o3attack3_end", "L_ge_o3dest3");
                    Debug.Log("Timer: " + waveTimerSec + ". obj3, 3-3_end indult\n");
                }

                else if (waveTimerSec == (ulong)(6.9f * DELAY))
                {
                    if (o3marker3 != null)
                    {
                        o3marker3.Destroy();
                        o3marker3 = null;
                    }

                    // Ends the timeline and moves to stage 2, so the end of su04_cmdr05 starts the
                    // two-step handover in OnChatterEnded.
                    waveTimerSec = 0;
                    stateObj3 = 2;
                    SetObjectiveSuccess();
                    IncreaseLevelLimits();
                    MissionChatter(Portrait.SU_Commander, "su04_cmdr05", 0f, 2f);
                }
            }
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup unitgroup)
    {
        if (unitgroup.name == "G_ge_o3attack1_3") // 3. GE2-es group indulta után
        {
            if (o3marker1 != null)
            {
                o3marker1.Destroy();
                o3marker1 = null;
                Debug.Log("wipe tüntette el a mark1-et" + "\n");
            }
        }

        else if (unitgroup.name == "G_ge_o3attack2_3") // 3. GE1-es group indulta után
        {
            if (o3marker2 != null)
            {
                o3marker2.Destroy();
                o3marker2 = null;
                Debug.Log("wipe tüntette el a mark2-et" + "\n");
            }
        }

        else if (unitgroup.name == "G_ge_o3attack3_end") // 3. GE3-as group törlése
        {
            if (o3marker3 != null)
            {
                o3marker3.Destroy();
                o3marker3 = null;
                Debug.Log("wipe tüntette el a mark3-at" + "\n");
            }
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // As in the previous stage, reaching the front loses the mission only before success.
        if (stateObj3 == 1 && locationName == "L_front3" && unit.state.player == PlayerId.Player2)
        {
            SetObjectiveFailed();
            Defeat();
        }
    }

    public override void OnChatterEnded()
    {

        // The handover uses two chatters in sequence: the end of su04_cmdr05 moves to stage 3 and
        // starts su04_cmdr06, and the end of that one creates the next objective.
        if (stateObj3 == 2)
        {
            stateObj3 = 3;
            MissionChatter(Portrait.SU_Commander, "su04_cmdr06", 0f, 2f);
        }
        else if (stateObj3 == 3)
        {
            stateObj3 = 4;
            CreateObjective<MP_kursk_Obj4>("su04_obj4");
            DestroyObjective();
        }
    }
}

[Serializable]
public class MP_kursk_Obj4 : ObjectiveLogic
{
    int stateObj4;
    Marker o4marker1;
    Marker o4marker2;
    Marker o4marker3;
    MP_kursk m;

    ulong waveTimerSec;
    ulong firstWaveTimerSec = 1ul;
    /// <summary>
    /// With a prep of 2, the first counting tick raises the prep counter from 1 to 2, so the wave
    /// counter starts and the first group leaves on that very tick.
    /// </summary>
    ulong preptimeObj4 = 2ul;
    ulong DELAY = 100ul;

    public override void OnStart() // obj4
    {
        stateObj4 = 1;
        m = (MP_kursk)MonoBehaviourSingleton<Mission>.instance;

        o4marker1 = objective.AddMarker("L_obj4_1", MarkerType.Defend, MarkerSize.Large);

        SetPlayerForUnitGroup("G_su_front_AT (4)", PlayerId.Player1);
        SetPlayerForUnitGroup("G_su_front_inf (4)", PlayerId.Player1);
        SetPlayerForUnitGroup("G_su_front_ATrifle (4)", PlayerId.Player1);
        SetPlayerForUnitGroup("G_HQ_front4", PlayerId.Player1);

        // Grants Player1 tactical bomber support; the two integer arguments are passed as given.
        AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 2, 4);

        // If these chatters end while the stage is still 1, OnChatterEnded ignores them.
        MissionChatter(Portrait.SU_Commander, "cmd_generic05", 0f, 2f);
        MissionChatter(Portrait.SU_Commander, "su04_cmdr05b", 4f, 2f);
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount % 20 == 0)
        {
            if (0 < firstWaveTimerSec)
            {
                firstWaveTimerSec += 1;

                if (firstWaveTimerSec == preptimeObj4)
                {
                    firstWaveTimerSec = 0;
                    waveTimerSec = 1;
                }
            }

            // Here the timeline does not decide success and keeps running after it. Beyond the
            // attack waves, it sends defender groups to L_obj5 and L_obj6a to L_obj6c for the
            // stages that follow.
            if (0 < waveTimerSec)
            {
                waveTimerSec += 1;

                if (waveTimerSec == 2)
                {
                    ShowUnitGroup("G_ge_o4attack1_2", true);
                    AttackMoveToLocation("G_ge_o4attack1_2", "L_ge_o4dest1");
                    Debug.Log("Timer: " + waveTimerSec + ". obj4, 1-2 indult\n");
                }
                else if (waveTimerSec == DELAY)
                {
                    ShowUnitGroup("G_ge_o4attack1_3", true);
                    AttackMoveToLocation("G_ge_o4attack1_3", "L_ge_o4dest1");
                    Debug.Log("Timer: " + waveTimerSec + ". obj4, 1-3 indult\n");
                }

                else if (waveTimerSec == (ulong)(2.8f * DELAY))
                {
                    if (o4marker1 != null)
                    {
                        o4marker1.Destroy();
                        o4marker1 = null;
                    }

                    ShowUnitGroup("G_o4reinf1", true);
                    AttackMoveToLocation("G_o4reinf1", "L_obj4reinfEnd", MoveMode.Directional);
                    MissionChatter(Portrait.SU_Commander, "cmd_reinf", 4f, 2f);
                    Debug.Log("Timer: " + waveTimerSec + ". bejött obj4 reinf1\n");
                }
                else if (waveTimerSec == (ulong)(3f * DELAY))
                {
                    o4marker2 = objective.AddMarker("L_obj4_2", MarkerType.Defend, MarkerSize.Large);
                }
                else if (waveTimerSec == (ulong)(2.2f * DELAY))//220
                {
                    ShowUnitGroup("G_ge_o4attack2_1", true);
                    AttackMoveToLocation("G_ge_o4attack2_1", "L_ge_o4dest2");
                    Debug.Log("Timer: " + waveTimerSec + ". obj4, 2-1 indult\n");
                }
                else if (waveTimerSec == (ulong)(3.2f * DELAY))//320
                {
                    ShowUnitGroup("G_ge_o4attack2_2", true);
                    AttackMoveToLocation("G_ge_o4attack2_2", "L_ge_o4dest2");
                    Debug.Log("Timer: " + waveTimerSec + ". obj4, 2-2 indult\n");
                }

                else if (waveTimerSec == (ulong)(4.2f * DELAY))//420
                {
                    ShowUnitGroup("G_ge_o4attack2_3", true);
                    AttackMoveToLocation("G_ge_o4attack2_3", "L_ge_o4dest2");
                    Debug.Log("Timer: " + waveTimerSec + ". obj4, 2-3 indult\n");
                }

                else if (waveTimerSec == (ulong)(6.2f * DELAY))
                {
                    if (o4marker2 != null)
                    {
                        o4marker2.Destroy();
                        o4marker2 = null;
                    }

                    ShowUnitGroup("G_o4reinf2", true);
                    AttackMoveToLocation("G_o4reinf2", "L_obj4reinfEnd", MoveMode.Directional);
                    MissionChatter(Portrait.SU_Commander, "cmd_reinf", 4f, 2f);
                    Debug.Log("Timer: " + waveTimerSec + ". bejött obj4 reinf2\n");
                }
                else if (waveTimerSec == (ulong)(6.3f * DELAY))
                {
                    o4marker3 = objective.AddMarker("L_obj4_3", MarkerType.Defend, MarkerSize.Large);
                }

                else if (waveTimerSec == (ulong)(5.4f * DELAY))//540
                {
                    ShowUnitGroup("G_ge_o4attack3_1", true);
                    AttackMoveToLocation("G_ge_o4attack3_1", "L_ge_o4dest3");
                    Debug.Log("Timer: " + waveTimerSec + ". obj4, 3-1 indult\n");
                }
                else if (waveTimerSec == (ulong)(6.4f * DELAY))
                {
                    ShowUnitGroup("G_ge_o4attack3_2", true);
                    AttackMoveToLocation("G_ge_o4attack3_2", "L_ge_o4dest3");
                    Debug.Log("Timer: " + waveTimerSec + ". obj4, 3-2 indult\n");
                }
                else if (waveTimerSec == (ulong)(7.4f * DELAY))
                {
                    ShowUnitGroup("G_ge_o4attack3_end", true);
                    AttackMoveToLocation("G_ge_o4attack3_end", "L_ge_o4dest3");
                    Debug.Log("Timer: " + waveTimerSec + ". obj4, 3-3_end indult\n");
                }

                else if (waveTimerSec == (ulong)(7.4f * DELAY + 15))//740+15sec
                {
                    // This step is fifteen counting ticks after the final attack group, and the
                    // next one comes fifteen ticks after that.
                    ShowUnitGroup("G_ge_def_obj5", true);
                    AttackMoveToLocation("G_ge_def_obj5", "L_obj5");
                    Debug.Log("Timer: " + waveTimerSec + ". obj4, obj5 előkészítés, def_obj5 indult\n");
                }
                else if (waveTimerSec == (ulong)(7.4f * DELAY + 30))
                {
                    ShowUnitGroup("G_ge_def_obj6a", true);
                    AttackMoveToLocation("G_ge_def_obj6a", "L_obj6a");
                    Debug.Log("Timer: " + waveTimerSec + ". obj4, obj6 előkészítés, def_obj6a indult\n");
                }
                else if (waveTimerSec == (ulong)(9 * DELAY))
                {
                    // This is the last step: the two remaining defender groups are sent and the
                    // wave counter is zeroed, which ends the timeline.
                    ShowUnitGroup("G_ge_def_obj6b", true);
                    AttackMoveToLocation("G_ge_def_obj6b", "L_obj6b");
                    ShowUnitGroup("G_ge_def_obj6c", true);
                    AttackMoveToLocation("G_ge_def_obj6c", "L_obj6c");
                    Debug.Log("Timer: " + waveTimerSec + ". obj4, obj6 előkészítés, def_obj6b és c indult\n");
                    waveTimerSec = 0;
                    //Timerek vége
                }
            }
            // The objective is destroyed only when both its success chatters have run (stage 4)
            // and its timeline has finished. This check runs after the timeline on every counting
            // tick, so either order works, and stage 4 cannot come before the timeline starts.
            if (waveTimerSec == 0 && stateObj4 == 4)
            {
                stateObj4 = 5;
                DestroyObjective();
            }
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // A Player2 unit reaching L_front4 in stage 1 loses the mission; the third marker is
        // destroyed first if it exists.
        if (stateObj4 == 1 && locationName == "L_front4" && unit.state.player == PlayerId.Player2)
        {
            if (o4marker3 != null)
            {
                o4marker3.Destroy();
            }
            SetObjectiveFailed();
            Defeat();
        }
    }

    public override void OnUnitGroupRetreated(UnitGroup unitGroup) // obj4
    {
        // Success comes from the final attack group retreating or being wiped out, whichever
        // happens first. The stage check keeps the second event from repeating the success.
        if (stateObj4 == 1 && unitGroup.name == "G_ge_o4attack3_end")
        {
            stateObj4 = 2;
            if (o4marker3 != null)
            {
                o4marker3.Destroy();
                o4marker3 = null;
                Debug.Log("retreat tüntette el a mark3-at" + "\n");
            }
            SetObjectiveSuccess();
            MissionChatter(Portrait.SU_Commander, "cmd_generic02", 0f, 2f);
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup unitgroup) //obj4
    {
        if (stateObj4 == 1 && unitgroup.name == "G_ge_o4attack3_end")
        {
            stateObj4 = 2;
            if (o4marker3 != null)
            {
                o4marker3.Destroy();
                o4marker3 = null;
                Debug.Log("wipe tüntette el a mark3-at" + "\n");
            }
            SetObjectiveSuccess();
            MissionChatter(Portrait.SU_Commander, "cmd_generic02", 0f, 2f);
        }

        // These marker removals are not gated by stage, so they still run after success.
        if (unitgroup.name == "G_ge_o4attack1_3")
        {
            if (o4marker1 != null)
            {
                o4marker1.Destroy();
                o4marker1 = null;
                Debug.Log("wipe tüntette el a mark1-et" + "\n");
            }
        }
        else if (unitgroup.name == "G_ge_o4attack2_3")
        {
            if (o4marker2 != null)
            {
                o4marker2.Destroy();
                o4marker2 = null;
                Debug.Log("wipe tüntette el a mark2-et" + "\n");
            }
        }
    }

    public override void OnChatterEnded() // obj4
    {
        // Stage 2 to 3 plays su04_cmdr07. Stage 3 to 4 creates the next objective but leaves this
        // one alive until OnServerUpdate sees the timeline finished.
        if (stateObj4 == 2)
        {
            stateObj4 = 3;
            MissionChatter(Portrait.SU_Commander, "su04_cmdr07", 0f, 2f);
        }
        else if (stateObj4 == 3)
        {
            stateObj4 = 4;
            CreateObjective<MP_kursk_Obj5>("su04_obj5");
        }
    }
}

[Serializable]
public class MP_kursk_Obj5 : ObjectiveLogic
{
    /// <summary>
    /// Stages: 1 while attacking, 2 after success, 3 once the next objective has been created.
    /// </summary>
    int stateObj5;
    Marker o5marker1;
    MP_kursk m;

    public override void OnStart() // obj5
    {
        stateObj5 = 1;
        m = (MP_kursk)MonoBehaviourSingleton<Mission>.instance;

        o5marker1 = objective.AddMarker("L_obj5", MarkerType.Attack, MarkerSize.Large);

        // Sends the reinforcement group toward L_obj4reinfEnd as the attack stage opens.
        AttackMoveToLocation("G_obj5_reinf", "L_obj4reinfEnd");
        MissionChatter(Portrait.SU_Commander, "cmd_reinf", 4f, 2f);
        Debug.Log("bejött obj5 reinf1\n");
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount % 20 == 0)
        {
            if (stateObj5 == 1)
            {
                // This class only reads obj5groupWiped from the mission instance. It checks the
                // flag on each counting tick while in stage 1, so success follows at most one
                // counting tick after the flag is set.
                if (m.obj5groupWiped == true)
                {
                    stateObj5 = 2;
                    SetObjectiveSuccess();
                    o5marker1.Destroy();
                    MissionChatter(Portrait.SU_Commander, "su04_cmdr08", 0f, 2f);
                }
            }
        }
    }

    public override void OnChatterEnded() // obj5
    {
        // When the success chatter ends, the last stage is created.
        if (stateObj5 == 2)
        {
            stateObj5 = 3;
            CreateObjective<MP_kursk_Obj6>("su04_obj6");
        }
    }
}

[Serializable]
public class MP_kursk_Obj6 : ObjectiveLogic
{
    int stateObj6;
    Marker o6marker1;
    Marker o6marker2;
    Marker o6marker3;
    MP_kursk m;

    public override void OnStart() // obj6
    {
        stateObj6 = 1;
        m = (MP_kursk)MonoBehaviourSingleton<Mission>.instance;

        // Three attack markers are placed, each tied to one of the obj6completed flags on the
        // mission instance.
        o6marker1 = objective.AddMarker("L_obj6a", MarkerType.Attack, MarkerSize.Large);
        o6marker2 = objective.AddMarker("L_obj6b", MarkerType.Attack, MarkerSize.Large);
        o6marker3 = objective.AddMarker("L_obj6c", MarkerType.Attack, MarkerSize.Large);
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount % 20 == 0)
        {
            // Each flag removes its own marker independently, and the null guard makes later ticks
            // with the same flag a no-op.
            if (m.obj6completedA == true)
            {
                if (o6marker1 != null)
                {
                    o6marker1.Destroy();
                    o6marker1 = null;
                    Debug.Log("o6 mark1 levéve" + "\n");
                }
            }

            if (m.obj6completedB == true)
            {
                if (o6marker2 != null)
                {
                    o6marker2.Destroy();
                    o6marker2 = null;
                    Debug.Log("o6 mark2 levéve" + "\n");
                }
            }

            if (m.obj6completedC == true)
            {
                if (o6marker3 != null)
                {
                    o6marker3.Destroy();
                    o6marker3 = null;
                    Debug.Log("o6 mark3 levéve" + "\n");
                }
            }

            // Success needs all three flags at once. The stage 1 check keeps it from firing again
            // on later ticks.
            if (stateObj6 == 1 && m.obj6completedA == true && m.obj6completedB == true && m.obj6completedC == true)
            {
                stateObj6 = 2;
                SetObjectiveSuccess();
                MissionChatter(Portrait.SU_Commander, "su04_cmdr09", 2f, 2f);
            }
        }
    }

    public override void OnChatterEnded() // obj6
    {
        // The end of su04_cmdr09 moves past stage 2, so RatingsAndVictory is called once.
        if (stateObj6 == 2)
        {
            stateObj6 = 3;
            MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
        }
    }
}
