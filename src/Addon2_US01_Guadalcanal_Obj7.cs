/*
 * Runs a five-wave defence objective followed by a scripted victory cutscene. OnServerUpdate
 * advances a wave clock every 20 server frames and releases paired enemy groups against shifting
 * defend markers. OnUnitGroupWipedOut tracks the five main groups; when all five are gone while
 * the objective is still active, the end sequence starts. From there, stateObj7 steps forward each
 * time a chatter line ends in OnChatterEnded, while named timers in OnTimerEnded drive the camera,
 * air strikes, plane take-offs and final victory. An enemy reaching the fail location instead sets
 * state 10, which becomes defeat when the next chatter line ends.
 */
using System.Collections.Generic;
using UnityEngine;

public class Addon2_US01_Guadalcanal_Obj7 : ObjectiveLogic
{
    /// <summary>
    /// The running mission, cast in OnStart. It supplies serverFrameCount for the wave clock, the
    /// cutscene camera and the spline commands the planes use to take off.
    /// </summary>
    private Addon2_US01_Guadalcanal m = null;

    /// <summary>
    /// Objective phase: 1 while defending, 2 to 7 through the end cutscene, 10 once the fail
    /// location is reached, and 11 after defeat. Most handlers act only in one specific phase.
    /// </summary>
    private int stateObj7;

    private Marker markerObj7 = null;

    private bool attack1Wiped = false;

    private bool attack2Wiped = false;

    private bool attack3Wiped = false;

    private bool attack4Wiped = false;

    private bool attack5Wiped = false;

    private int timerObj7 = 0;

    /// <summary>
    /// Number of wave-clock ticks between waves. Waves 3 to 5 fire at its multiples 140, 210 and
    /// 280, written out as literals.
    /// </summary>
    private const int WaitUnit = 70;

    /// <summary>
    /// Only the five groups without the "B" suffix are checked in OnUnitGroupWipedOut. The B groups
    /// attack alongside them but do not count toward success.
    /// </summary>
    private UnitGroup obj7Att1 = null;

    private UnitGroup obj7Att1B = null;

    private UnitGroup obj7Att2B = null;

    private UnitGroup obj7Att3B = null;

    private UnitGroup obj7Att4B = null;

    private UnitGroup obj7Att5B = null;

    private UnitGroup obj7Att2 = null;

    private UnitGroup obj7Att3 = null;

    private UnitGroup obj7Att4 = null;

    private UnitGroup obj7Att5 = null;

    /// <summary>
    /// The three planes are looked up when state 2's chatter ends. They are flown by the take-off
    /// timers and removed at "moveCamUp".
    /// </summary>
    private ServerUnit plane1 = null;

    private ServerUnit plane2 = null;

    private ServerUnit plane3 = null;

    public Addon2_US01_Guadalcanal_Obj7()
    {

    }

    public override void OnStart()
    {
        // Phase 1 is required both for the success check and for the fail trigger.
        stateObj7 = 1;
        m = ((Addon2_US01_Guadalcanal)MonoBehaviourSingleton<Mission>.instance);

        markerObj7 = this.objective.AddMarker("L_obj71mark", MarkerType.Defend, MarkerSize.Large);

        this.SetPlayerForUnitGroup("G_allyObj71", PlayerId.Player1);
        this.SetPlayerForUnitGroup("G_allyObj72", PlayerId.Player1);
        obj7Att1 = this.GetUnitGroup("G_JP_obj7_1");
        obj7Att1B = this.GetUnitGroup("G_JP_obj7_1b");
        obj7Att2 = this.GetUnitGroup("G_JP_obj7_2");
        obj7Att2B = this.GetUnitGroup("G_JP_obj7_2b");
        obj7Att3 = this.GetUnitGroup("G_JP_obj7_3");
        obj7Att3B = this.GetUnitGroup("G_JP_obj7_3b");
        obj7Att4 = this.GetUnitGroup("G_JP_obj7_4");
        obj7Att4B = this.GetUnitGroup("G_JP_obj7_4b");
        obj7Att5 = this.GetUnitGroup("G_JP_obj7_5");
        obj7Att5B = this.GetUnitGroup("G_JP_obj7_5b");
        // A positive value starts the wave clock. Zero keeps OnServerUpdate from ever advancing
        // it.
        this.timerObj7 = 1;
    }

    public override void OnServerUpdate()
    {
        // The clock advances once per 20 server frames. At 70 ticks per wave, waves are 1400
        // frames apart.
        if (m.serverFrameCount % 20uL == 0)
        {
            if (0 < this.timerObj7)
            {
                this.timerObj7++;
                // Starting at 1, the first tick makes the clock 2, so wave 1 appears on the second
                // tick. Waves 2 to 5 follow at 70, 140, 210 and 280.
                if (timerObj7 == 3)
                {
                    ShowUnitGroup(obj7Att1, true);
                    ShowUnitGroup(obj7Att1B, true);
                    AttackMoveToLocation(obj7Att1, "L_obj71", MoveMode.EdgeWalk, null);
                    AttackMoveToLocation(obj7Att1B, "L_obj71b", MoveMode.EdgeWalk, null);
                }
                else if (this.timerObj7 == Addon2_US01_Guadalcanal_Obj7.WaitUnit)
                {
                    ShowUnitGroup(obj7Att2, true);
                    ShowUnitGroup(obj7Att2B, true);
                    AttackMoveToLocation(obj7Att2, "L_obj71", MoveMode.EdgeWalk, null);
                    AttackMoveToLocation(obj7Att2B, "L_obj71b", MoveMode.EdgeWalk, null);
                }
                else if (this.timerObj7 == 140)
                {
                    ShowUnitGroup(obj7Att3, true);
                    ShowUnitGroup(obj7Att3B, true);
                    AttackMoveToLocation(obj7Att3, "L_obj72", MoveMode.EdgeWalk, null);
                    AttackMoveToLocation(obj7Att3B, "L_obj72b", MoveMode.EdgeWalk, null);
                    // From wave 3 on, the fight moves to a second position, so the defend marker
                    // is replaced rather than added.
                    markerObj7.Destroy();
                    markerObj7 = this.objective.AddMarker("L_obj72mark", MarkerType.Defend, MarkerSize.Large);
                }
                else if (this.timerObj7 == 210)
                {
                    ShowUnitGroup(obj7Att4, true);
                    ShowUnitGroup(obj7Att4B, true);
                    AttackMoveToLocation(obj7Att4, "L_obj72", MoveMode.EdgeWalk, null);
                    AttackMoveToLocation(obj7Att4B, "L_obj72b", MoveMode.EdgeWalk, null);
                }
                else if (this.timerObj7 == 280)
                {
                    // Resetting to 0 stops the clock for good after the fifth wave.
                    this.timerObj7 = 0;
                    markerObj7.Destroy();
                    markerObj7 = this.objective.AddMarker("L_obj73mark", MarkerType.Defend, MarkerSize.Large);
                    ShowUnitGroup(obj7Att5, true);
                    ShowUnitGroup(obj7Att5B, true);
                    AttackMoveToLocation(obj7Att5, "L_obj73", MoveMode.EdgeWalk, null);
                    AttackMoveToLocation(obj7Att5B, "L_obj73b", MoveMode.EdgeWalk, null);
                    // Both lines are queued back to back with the same delay arguments.
                    MissionChatter(Portrait.USMC_Rifle, "a2_us01_redneck_05", 0f, 2f, MissionVoiceMode.Normal);
                    MissionChatter(Portrait.USMC_Sergeant, "a2_us01_sgt08", 0f, 2f, MissionVoiceMode.Normal);
                }
            }
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // Only the first Player2 unit to arrive during phase 1 counts. Defeat waits until a
        // chatter line ends in phase 10.
        if (unit.state.player == PlayerId.Player2 && locationName == "L_obj7_fail" && this.stateObj7 == 1)
        {
            this.stateObj7 = 10;
            MissionChatter(Portrait.USMC_Commander, "a2_cmd_generic19", 0f, 2f, MissionVoiceMode.Radio);
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        // The else-if chain marks at most one wave per call. Each flag is set once, so a repeat
        // wipe report for the same group has no effect.
        if (!this.attack1Wiped && wipedGroup == this.obj7Att1)
        {
            this.attack1Wiped = true;
        }
        else if (!this.attack2Wiped && wipedGroup == this.obj7Att2)
        {
            this.attack2Wiped = true;
        }
        else if (!this.attack3Wiped && wipedGroup == this.obj7Att3)
        {
            this.attack3Wiped = true;
        }
        else if (!this.attack4Wiped && wipedGroup == this.obj7Att4)
        {
            this.attack4Wiped = true;
        }
        else if (!this.attack5Wiped && wipedGroup == this.obj7Att5)
        {
            this.attack5Wiped = true;
        }
        // The phase 1 check means success cannot fire after failure or a second time.
        if (this.stateObj7 == 1 && this.attack1Wiped && this.attack2Wiped && this.attack3Wiped && this.attack4Wiped && this.attack5Wiped)
        {
            this.StartingEndCutscene();
        }
    }

    /// <summary>
    /// Marks the objective done and hands the view to the cutscene camera, with all enemies and
    /// units beyond level limits visible. The camera moves begin two seconds later through the
    /// "startCamMoves" timer.
    /// </summary>
    private void StartingEndCutscene()
    {
        this.stateObj7 = 2;
        markerObj7.Destroy();
        this.SetObjectiveSuccess();
        MissionChatter(Portrait.USMC_Rifle, "a2_us01_redneck_06", 0f, 2f, MissionVoiceMode.Normal);
        this.m.EnableCameraCutsceneMode();
        this.m.cutsceneCamera.isAllEnemyUnitVisible = true;
        this.m.cutsceneCamera.areUnitsVisibleOutsideOfLevelLimits = true;
        this.StartTimer("startCamMoves", 2f, null);
    }

    /// <summary>
    /// Steps the end sequence forward one phase per finished chatter line. redneck_06 leads to
    /// phase 3 with sgt09, sgt09 leads to phase 4 with redneck_07, and redneck_07 leads to unit
    /// removal in phase 5. Phase 6 is set by the "victorySpeech" timer, so the commander's line
    /// ending leads to the victory timer.
    /// </summary>
    public override void OnChatterEnded()
    {
        if (this.stateObj7 == 2)
        {
            this.stateObj7 = 3;
            MissionChatter(Portrait.USMC_Sergeant, "a2_us01_sgt09", 0f, 2f, MissionVoiceMode.Normal);
            // The parked planes are revealed, and each is teleported onto its own current
            // position.
            this.ShowUnitGroup("G_airplanes_onGround", true);
            List<ServerUnit> list = this.GetUnitGroup("G_airplanes_onGround").units;
            foreach (ServerUnit serverUnit in list)
            {
                serverUnit.Teleport(serverUnit.ServerPosition, false);
            }
            // These must be set here because the take-off timers started in phase 4 read them.
            this.plane1 = this.GetUnitByName("US_SBD3_t1");
            this.plane2 = this.GetUnitByName("US_SBD3_t2");
            this.plane3 = this.GetUnitByName("US_SBD3_t3");
        }
        else if (this.stateObj7 == 3)
        {
            this.stateObj7 = 4;
            MissionChatter(Portrait.USMC_Rifle, "a2_us01_redneck_07", 0f, 2f, MissionVoiceMode.Normal);
            // Gives Player3 tactical bomber support, which the scripted air strikes in
            // OnTimerEnded call for.
            this.SetAirSupport(PlayerId.Player3, AircraftType.TacBomber, 30, 30);
        }
        else if (this.stateObj7 == 4)
        {
            this.stateObj7 = 5;
            Location location = this.GetLocation("L_endRemoveOthers");
            // Clears ground units inside L_endRemoveOthers before the bombing shots. Player4's
            // units, aircraft and sandbag installations are kept; other vehicles, infantry and
            // armour are removed. If the location is not found, nothing is removed.
            foreach (ServerUnit serverUnit2 in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
            {
                if (!(serverUnit2 == null) && serverUnit2.state.player != PlayerId.Player4)
                {
                    if (serverUnit2.prototype.type == UnitType.Vehicle || serverUnit2.prototype.type == UnitType.Infantry || (serverUnit2.prototype.type == UnitType.Armor && serverUnit2.prototype.subtype != Subtype.SandbagInstallation))
                    {
                        Vector3 serverPosition = serverUnit2.ServerPosition;
                        if (location && location.IsInLocation(serverPosition))
                        {
                            RemoveUnit(serverUnit2);
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else
                    {
                        continue;
                    }
                }
            }
            // Starts the bombing run. The first strike lands at 1.5 s, and the camera cut follows
            // at 2 s.
            this.StartTimer("tacbomb1", 1.5f, null);
            this.StartTimer("cutsceneEnabledWait", 2f, null);
        }
        else if (this.stateObj7 == 6)
        {
            this.stateObj7 = 7;
            this.StartTimer("victory", 3f, null);
        }
        else if (this.stateObj7 == 10)
        {
            this.stateObj7 = 11;
            // Reached only through the fail trigger: the commander's radio line ends, then the
            // objective fails.
            this.SetObjectiveFailed();
            Defeat();
        }
    }

    /// <summary>
    /// Timers chain from one another. From "cutsceneEnabledWait" at t=0: strikes at 2 s and 5 s,
    /// take-offs at 3.5 s, 7 s and 10.5 s, and the camera reaches the attackers at 4 s.
    /// "svenkEnded" fires at 14 s; from there the camera rises at 18 s, the enemy band withdraws at
    /// 25 s, and the victory speech starts at 31 s.
    /// </summary>
    public override void OnTimerEnded(string timerString)
    {
        if (timerString == "startCamMoves")
        {
            this.m.cutsceneCamera.TeleportTo(this.GetLocation("L_cam00").position, -15f, 1f, null);
            this.StartTimer("startTurn", 2.1f, null);
        }
        else if (timerString == "startTurn")
        {
            // Fires 2.1 s after the teleport so the camera has settled before turning.
            this.m.cutsceneCamera.TurnTo(15f, 9f, null);
        }
        else if (timerString == "tacbomb1")
        {
            CallAirStrike(AircraftType.TacBomber, this.GetLocation("L_tac_target3").position, -90f, PlayerId.Player3, null, null, null, null);
        }
        else if (timerString == "cutsceneEnabledWait")
        {
            this.m.cutsceneCamera.TeleportTo(this.GetLocation("L_endCam1").position, -25f, 0.5f, null);
            MissionChatter(Portrait.Narration, "a2_us01_narr01", 0f, 7f, MissionVoiceMode.Normal);
            this.StartTimer("tacbomb2", 2f, null);
            this.StartTimer("timer_takeoff1", 3.5f, null);
            this.StartTimer("toAttackers", 4f, null);
        }
        else if (timerString == "tacbomb2")
        {
            CallAirStrike(AircraftType.TacBomber, this.GetLocation("L_tac_target2").position, -90f, PlayerId.Player3, null, null, null, null);
        }
        else if (timerString == "timer_takeoff1")
        {
            // Each plane follows a spline command held on the mission object.
            this.plane1.ExecuteCommand(this.m.cmdFspline1, true);
        }
        else if (timerString == "toAttackers")
        {
            this.m.cutsceneCamera.MoveToPoint(this.GetLocation("L_endCam2").position, 10f, null);
            this.ShowUnitGroup("G_JP_endBand", true);
            this.MoveToLocation("G_JP_endBand", "L_endBandDest", MoveMode.EdgeWalk, null, -1);
            this.StartTimer("tacbomb3", 1f, null);
            this.StartTimer("timer_takeoff2", 3f, null);
            // The ten-second wait covers the later strike and both remaining take-offs before the
            // next camera cut.
            this.StartTimer("svenkEnded", 10f, null);
        }
        else if (timerString == "tacbomb3")
        {
            CallAirStrike(AircraftType.TacBomber, this.GetLocation("L_tac_target1").position, -90f, PlayerId.Player3, null, null, null, null);
        }
        else if (timerString == "timer_takeoff2")
        {
            this.plane2.ExecuteCommand(this.m.cmdFspline2, true);
            this.StartTimer("timer_takeoff3", 3.5f, null);
        }
        else if (timerString == "timer_takeoff3")
        {
            this.plane3.ExecuteCommand(this.m.cmdFspline3, true);
        }
        else if (timerString == "svenkEnded")
        {
            this.m.cutsceneCamera.TeleportTo(this.GetLocation("L_camStartMove").position, 0f, 1f, null);
            this.StartTimer("moveCamUp", 4f, null);
            this.StartTimer("japsOut", 11f, null);
            this.StartTimer("victorySpeech", 17f, null);
        }
        else if (timerString == "moveCamUp")
        {
            this.m.cutsceneCamera.MoveToPoint(this.GetLocation("L_camEndMove").position, 4f, null);
            // The planes are removed only after all three take-off timers have fired.
            this.RemoveUnit(this.plane1);
            this.RemoveUnit(this.plane2);
            this.RemoveUnit(this.plane3);
        }
        else if (timerString == "japsOut")
        {
            this.MoveToLocation("G_JP_endBand", "L_endBandDest2", MoveMode.EdgeWalk, null, -1);
        }
        else if (timerString == "victorySpeech")
        {
            // Setting phase 6 before the chatter makes OnChatterEnded start the victory timer when
            // this line finishes.
            this.stateObj7 = 6;
            MissionChatter(Portrait.USMC_Commander, "a2_us01_cmdr06", 0f, 2f, MissionVoiceMode.Radio);
        }
        else if (timerString == "victory")
        {
            // Ends the mission three seconds after the commander's closing line.
            MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
        }
    }
}
