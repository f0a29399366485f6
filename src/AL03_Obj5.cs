/*
 * Runs the AL03 crossroad-capture stage. After timed attack orders to enemy and allied groups, it
 * checks two locations on every fifth timer second. A location counts as held when Player1 has
 * units there and Player2 has none. A held location loses its attack marker, which is re-added if
 * the hold is lost, and success needs both locations held in the same check. The ending chatter
 * then hands over to AL03_Obj6.
 */
using UnityEngine;
using System;
using System.Xml.Serialization;
using System.IO;
using Path = System.IO.Path;

[System.Serializable]
public class AL03_Obj5 : ObjectiveLogic
{
    private int stateObj5;
    private Marker markerObj51;
    private Marker markerObj52;
    private AL03 m;
    private ulong startTimeObj5;
    private ulong timePassedObj5;
    private bool foothold1;
    private bool foothold2;


    public override void OnStart()
    {
        stateObj5 = 1;
        m = (AL03)MonoBehaviourSingleton<Mission>.instance;
        markerObj51 = objective.AddMarker("L_obj3_1", MarkerType.Attack, MarkerSize.Large);
        markerObj52 = objective.AddMarker("L_obj3_2", MarkerType.Attack, MarkerSize.Large);
        startTimeObj5 = m.missionTimerSec;
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount % 20 == 0)
        {
            // Seconds since OnStart; the moves at 2, 4, 6 and 35 seconds form one chain compared
            // exactly.
            timePassedObj5 = m.missionTimerSec - startTimeObj5;
            if (timePassedObj5 == 2)
            {
                AttackMoveToLocation("G_ge_crossroad1", "L_obj3_1", MoveMode.Normal);
            }
            else if (timePassedObj5 == 4)
            {
                AttackMoveToLocation("G_ge_crossroad2", "L_obj3_2", MoveMode.Normal);
            }
            else if (timePassedObj5 == 6)
            {
                AttackMoveToLocation("G_ge_crossroad3", "L_p3_US_target_2c", MoveMode.Normal);
            }
            else if (timePassedObj5 == 35)
            {
                AttackMoveToLocation("G_p3_US_2", "L_p3_US_target_2c", MoveMode.Directional);
            }

            if (stateObj5 == 1)
            {
                // Holds are re-evaluated only in state 1 and only on timer values divisible by 5.
                if (m.missionTimerSec % 5 == 0)
                {
                    int frd = GetPlayerUnitCount(PlayerId.Player1, "L_obj3_1");
                    int ard = GetPlayerUnitCount(PlayerId.Player2, "L_obj3_1");
                    // Example: 3 Player1 units and 1 Player2 unit give no hold, so the marker
                    // stays or is recreated.
                    if (0 < frd && ard == 0)
                    {
                        foothold1 = true;
                        // The null check and reset keep at most one marker per location across
                        // repeated checks.
                        if (markerObj51 != null)
                        {
                            markerObj51.Destroy();
                            markerObj51 = null;
                        }
                    }
                    else
                    {
                        foothold1 = false;
                        if (markerObj51 == null)
                            markerObj51 = objective.AddMarker("L_obj3_1", MarkerType.Attack, MarkerSize.Large);
                    }

                    frd = GetPlayerUnitCount(PlayerId.Player1, "L_obj3_2");
                    ard = GetPlayerUnitCount(PlayerId.Player2, "L_obj3_2");
                    if (0 < frd && ard == 0)
                    {
                        foothold2 = true;
                        if (markerObj52 != null)
                        {
                            markerObj52.Destroy();
                            markerObj52 = null;
                        }
                    }
                    else
                    {
                        foothold2 = false;
                        if (markerObj52 == null)
                            markerObj52 = objective.AddMarker("L_obj3_2", MarkerType.Attack, MarkerSize.Large);
                    }

                    // Both flags come from the same check, so losing either location resets its
                    // flag before success can fire.
                    if (foothold1 && foothold2)
                    {
                        stateObj5 = 2;
                        SetObjectiveSuccess();
                        AttackMoveToLocation("G_p3_US_2", "L_crossroad3", MoveMode.Normal);
                        MissionChatter(Portrait.US_Commander, "al03_cad_cpt09", 0f, 2f, MissionVoiceMode.Normal);
                    }
                }
            }
        }
    }

    public override void OnChatterEnded()
    {
        // Runs once, because state 2 is set only on success and is left here at once.
        if (stateObj5 == 2)
        {
            stateObj5 = 3;
            CreateObjective<AL03_Obj6>("al03_obj06");
            DestroyObjective();
        }
    }
}
