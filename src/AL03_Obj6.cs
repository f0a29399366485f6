/*
 * Runs the final AL03 stage. It marks three crossroads, sets the surrender courage of three groups
 * to Normal, and succeeds once the AL03 mission flags all three strongpoints as wiped.
 * Independently of that state, it releases paired groups every three seconds from 3 to 21 seconds
 * after start, sending one of each pair along each convoy path. The success chatter, once ended,
 * triggers ratings and victory through MissionHelper.
 */
using UnityEngine;
using System;
using System.Xml.Serialization;
using System.IO;
using Path = System.IO.Path;

[System.Serializable]
public class AL03_Obj6 : ObjectiveLogic
{
    private int stateObj6;
    private Marker marker1;
    private Marker marker2;
    private Marker marker3;
    private AL03 m;
    private ulong startTimeObj6;
    private ulong timePassedObj6;


    public override void OnStart()
    {
        stateObj6 = 1;
        m = (AL03)MonoBehaviourSingleton<Mission>.instance;
        marker1 = objective.AddMarker("L_crossroad1", MarkerType.Attack, MarkerSize.Large);
        marker2 = objective.AddMarker("L_crossroad2", MarkerType.Attack, MarkerSize.Large);
        marker3 = objective.AddMarker("L_crossroad3", MarkerType.Attack, MarkerSize.Large);
        GetUnitGroup("G_pzwfr1").surrenderCourage = UnitGroup.CourageLevel.Normal;
        GetUnitGroup("G_pzwfr2").surrenderCourage = UnitGroup.CourageLevel.Normal;
        GetUnitGroup("G_pzwfr3").surrenderCourage = UnitGroup.CourageLevel.Normal;
        startTimeObj6 = m.missionTimerSec;
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount % 20 == 0)
        {
            // Each marker is checked against its own flag on every checked update, so it goes away
            // as its strongpoint falls rather than at success.
            if (m.strongWiped1 && marker1 != null)
                marker1.Destroy();
            if (m.strongWiped2 && marker2 != null)
                marker2.Destroy();
            if (m.strongWiped3 && marker3 != null)
                marker3.Destroy();

            if (stateObj6 == 1)
            {
                // All three flags must be set together; moving stateObj6 to 2 makes success and
                // the chatter happen once.
                if (m.strongWiped1 && m.strongWiped2 && m.strongWiped3)
                {
                    stateObj6 = 2;
                    SetObjectiveSuccess();
                    MissionChatter(Portrait.US_Commander, "al03_cad_cpt10", 5f, 2f, MissionVoiceMode.Normal);
                }
            }

            // This is computed after the success check and regardless of stateObj6, so the waves
            // still release after success.
            timePassedObj6 = m.missionTimerSec - startTimeObj6;
            // Seven waves, a to g, come at 3, 6, 9, 12, 15, 18 and 21 seconds; each shows one
            // group for Path_convoyA and one for Path_convoyB.
            if (timePassedObj6 == 3)
            {
                ShowUnitGroup("G_fleeForward1a", true);
                AttackMoveOnPath("G_fleeForward1a", "Path_convoyA", MoveMode.EdgeWalk);
                ShowUnitGroup("G_fleeForward2a", true);
                AttackMoveOnPath("G_fleeForward2a", "Path_convoyB", MoveMode.EdgeWalk);
            }
            else if (timePassedObj6 == 6)
            {
                ShowUnitGroup("G_fleeForward1b", true);
                AttackMoveOnPath("G_fleeForward1b", "Path_convoyA", MoveMode.EdgeWalk);
                ShowUnitGroup("G_fleeForward2b", true);
                AttackMoveOnPath("G_fleeForward2b", "Path_convoyB", MoveMode.EdgeWalk);
            }
            else if (timePassedObj6 == 9)
            {
                ShowUnitGroup("G_fleeForward1c", true);
                AttackMoveOnPath("G_fleeForward1c", "Path_convoyA", MoveMode.EdgeWalk);
                ShowUnitGroup("G_fleeForward2c", true);
                AttackMoveOnPath("G_fleeForward2c", "Path_convoyB", MoveMode.EdgeWalk);
            }
            else if (timePassedObj6 == 12)
            {
                ShowUnitGroup("G_fleeForward1d", true);
                AttackMoveOnPath("G_fleeForward1d", "Path_convoyA", MoveMode.EdgeWalk);
                ShowUnitGroup("G_fleeForward2d", true);
                AttackMoveOnPath("G_fleeForward2d", "Path_convoyB", MoveMode.EdgeWalk);
            }
            else if (timePassedObj6 == 15)
            {
                ShowUnitGroup("G_fleeForward1e", true);
                AttackMoveOnPath("G_fleeForward1e", "Path_convoyA", MoveMode.EdgeWalk);
                ShowUnitGroup("G_fleeForward2e", true);
                AttackMoveOnPath("G_fleeForward2e", "Path_convoyB", MoveMode.EdgeWalk);
            }
            else if (timePassedObj6 == 18)
            {
                ShowUnitGroup("G_fleeForward1f", true);
                AttackMoveOnPath("G_fleeForward1f", "Path_convoyA", MoveMode.EdgeWalk);
                ShowUnitGroup("G_fleeForward2f", true);
                AttackMoveOnPath("G_fleeForward2f", "Path_convoyB", MoveMode.EdgeWalk);
            }
            else if (timePassedObj6 == 21)
            {
                ShowUnitGroup("G_fleeForward1g", true);
                AttackMoveOnPath("G_fleeForward1g", "Path_convoyA", MoveMode.EdgeWalk);
                ShowUnitGroup("G_fleeForward2g", true);
                AttackMoveOnPath("G_fleeForward2g", "Path_convoyB", MoveMode.EdgeWalk);
            }
        }
    }

    public override void OnChatterEnded()
    {
        // Only the chatter started at success, which sets state 2, leads to ratings and victory,
        // and state 3 stops a second call.
        if (stateObj6 == 2)
        {
            stateObj6 = 3;
            MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
        }
    }
}
