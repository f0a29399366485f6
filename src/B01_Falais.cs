/*
 * Runs the Falais mission as a whole. OnStart sets up teams, nations, the starting patrols and the
 * player squad's ring formation, then plays an opening camera cutscene whose steps are chained
 * through named timers in OnTimerEnded. The last step creates the first objective, and each
 * objective then creates the next. Fields such as playerGroup, pzIV, enemyTank, obj2RentCar and
 * serverFrameCount are shared state that the objective classes read through Mission.instance.
 * OnUnitEnteredLocation reroutes German patrols at fixed trigger locations, and a finished chatter
 * line can end the mission in defeat.
 */
using System;
using Kite;
using UnityEngine;

public class B01_Falais : Mission
{
    /// <summary>
    /// Incremented on every server update and reset to zero on each 20th; the objective classes
    /// read it so their own checks run only on those frames.
    /// </summary>
    internal ulong serverFrameCount = 0;
    /// <summary>
    /// Counts completed 20-frame blocks since the mission began; its only shown use fires the
    /// rifleman line once, at the value 7.
    /// </summary>
    internal ulong missionTimerSec = 0;

    internal UnitGroup playerGroup;

    internal ServerUnit pzIV;
    /// <summary>
    /// Set once the enemy tank reaches Loc_Obj_3_tank_arrived; gates the sergeant's reaction in
    /// OnUnitEnteredLocation.
    /// </summary>
    internal bool tankArrived = false;
    internal ServerUnit enemyTank;
    /// <summary>
    /// Spline name shared by every Player2 unit with _patrol1 in its name, overwritten by whichever
    /// end location was reached last.
    /// </summary>
    internal string path;
    /// <summary>
    /// Assigned in B01_Falais_Obj2.OnStart and null until then, so SetNeutralTargeting cannot run
    /// earlier.
    /// </summary>
    internal ServerUnit obj2RentCar;

    /// <summary>
    /// Movement mode for the randomly chosen patrol paths in OnUnitEnteredLocation; OnStart sets it
    /// to Patrol.
    /// </summary>
    internal MoveMode patrolMoveMode;

    /// <summary>
    /// Order matters here: playerGroup is fetched before MovePlayerUnitsInFormation, which reads
    /// it, and the cutscene starts last.
    /// </summary>
    internal override void OnStart()
    {
        // Mission Setting
        MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;
        // Star thresholds for the mission score. Player defeat stays disabled until
        // B01_Falais_Obj1 turns it back on.
        this.secondStarThreshold = 1000;
        this.thirdStarThreshold = 2000;
        this.year = 1944;
        this.month = 6;

        // Player Teams
        this.SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        this.SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        this.SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
        this.SetPlayerTeam(PlayerId.Player4, TeamId.Team1);

        // Player Nations
        this.SetPlayerNation(PlayerId.Player1, Nation.Allied);
        this.SetPlayerNation(PlayerId.Player2, Nation.German);
        this.SetPlayerNation(PlayerId.Player3, Nation.German);
        this.SetPlayerNation(PlayerId.Player4, Nation.German);

        // Player Countries
        this.SetPlayerCountry(PlayerId.Player1, Country.UnitedStates);
        this.SetPlayerCountry(PlayerId.Player2, Country.Germany);
        this.SetPlayerCountry(PlayerId.Player3, Country.Germany);
        this.SetPlayerCountry(PlayerId.Player4, Country.Germany);

        // Skill System
        MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();

        // Defender Movements
        this.AttackMoveOnPath("G_P2_patrolOutside_1", "P_patrol_1", MoveMode.Patrol); //Patroling behind at mission start
        this.AttackMoveOnPath("G_P2_patrolOutside_2", "P_patrol_1back", MoveMode.Patrol); //Patroling behind at mission start
        this.MoveOnPath("G_P2_convoy_1", "P_convoy_1", MoveMode.Normal);

        //Group reference
        enemyTank = this.GetUnitByName("GE_PzIII-J_arriver");
        pzIV = this.GetUnitByName("GE_PzIV-H_obj4");
        playerGroup = this.GetUnitGroup("G_player1_Core");
        // The units in the group stay defensive during briefing
        foreach (ServerUnit unit in playerGroup.units)
        {
            unit.state.behaviour = UnitState.Behaviour.Defensive;
        }
        // Gathers the squad in a ring around Loc_watching before the cutscene starts.
        this.MovePlayerUnitsInFormation(this.GetLocation("Loc_watching").position);
        patrolMoveMode = MoveMode.Patrol;
        skipCutsceneInEditor = false;
        this.StartCutscene();
    }

    /// <summary>
    /// The camera sweep is driven by timers: t_CUTSCENE_PART1 fires after 0.1 s and schedules the
    /// remaining steps in OnTimerEnded.
    /// </summary>
    private void StartCutscene()
    {
        EnableCameraCutsceneMode();
        cutsceneCamera.isAllEnemyUnitVisible = true; //See all German units
        cutsceneCamera.TurnTo(30f, 0f);
        cutsceneCamera.ZoomTo(0f, 0f);
        cutsceneCamera.MoveOnPath("P_cutscene_camera", 0f, 24f);
        StartTimer("t_CUTSCENE_PART1", 0.1f);
    }

    /// <summary>
    /// Creates the same first objective that t_CUTSCENE_END creates, without playing the camera
    /// sequence.
    /// </summary>
    private void SkipCutscene()
    {
        CreateObjective<B01_Falais_Obj1>("B01_Falais_Obj1");
    }

    /// <summary>
    /// Called by B01_Falais_Obj2 when the squad takes the car. The camera follows P_rentcar while
    /// zoom timers fire at 12, 23 and 58 s, and t_CUTSCENE_INGAME_END closes the sequence at 65 s.
    /// </summary>
    internal void InGameCutscene_1()
    {
        EnableCameraCutsceneMode();
        cutsceneCamera.MoveOnPath("P_rentcar", 0f, 65f);
        StartTimer("t_CUTSCENE_INGAME_END", 65f);
        StartTimer("t_CUTSCENE_INGAME_ZOOMOUT", 12f);
        StartTimer("t_CUTSCENE_INGAME_ZOOMIN", 23f);
        StartTimer("t_CUTSCENE_INGAME_ZOOMOUT_2", 58f);
        cutsceneCamera.ZoomTo(0f, 3f);
    }

    /// <summary>
    /// Each timer name matches at most one branch. Opening timing traced from StartCutscene: PART1
    /// fires at 0.1 s and schedules PART2 at 18.1 s and END at 25.1 s. END turns off the cutscene
    /// camera and creates B01_Falais_Obj1.
    /// </summary>
    internal override void OnTimerEnded(string timerName)
    {
        if (timerName == "t_CUTSCENE_PART1")
        {
            cutsceneCamera.TurnTo(0f, 24f);
            StartTimer("t_CUTSCENE_PART2", 18.0f);
            StartTimer("t_CUTSCENE_END", 25.0f);
        }
        if (timerName == "t_CUTSCENE_PART2")
        {
            cutsceneCamera.ZoomTo(1f, 2.0f);
            MissionChatter(Portrait.US_Sergeant, "B01_Falais_Sergeant_01");

        }
        if (timerName == "t_CUTSCENE_END")
        {
            DisableCameraCutsceneMode();
            CreateObjective<B01_Falais_Obj1>("B01_Falais_Obj1");
        }
        if (timerName == "t_CUTSCENE_INGAME_ZOOMOUT")
        {
            cutsceneCamera.ZoomTo(1f, 3f);
        }
        if (timerName == "t_CUTSCENE_INGAME_ZOOMIN")
        {
            cutsceneCamera.ZoomTo(0f, 3f);
        }
        if (timerName == "t_CUTSCENE_INGAME_ZOOMOUT_2")
        {
            cutsceneCamera.ZoomTo(1f, 5f);
        }
        if (timerName == "t_CUTSCENE_INGAME_END")
        {
            cutsceneCamera.isAllEnemyUnitVisible = false; // Be back to see visible enemy units
            DisableCameraCutsceneMode();
        }
    }

    protected override void OnServerUpdate()
    {
        serverFrameCount++;

        if (serverFrameCount % 20 == 0) // 1 second timers
        {
            // After the reset, the next modulo hit comes after another 20 increments, so each
            // block stays 20 frames long.
            serverFrameCount = 0;

            missionTimerSec++;

            // This is an equality test, so the line plays only once, when the counter reaches 7.
            if (missionTimerSec == 7)
            {
                MissionChatter(Portrait.US_Rifleman, "B01_Falais_Rifleman_01", 2f, 4f); // radio silence
            }
        }
    }

    // 원으로 배치해서 이동
    private void MovePlayerUnitsInFormation(Vec2 moveCenter)
    {
        // Angle step between neighbouring units, in radians. Example: 4 units give 90° steps,
        // which places them 3 units east, north, west and south of the center on the x and z axes.
        // With an empty group the loop body never runs.
        float angle = 360f / playerGroup.units.Count * Mathf.Deg2Rad;
        for (int i = 0; i < playerGroup.units.Count; i++)
        {
            ServerUnit unit = playerGroup.units[i];
            Vec2 movePoint = new Vec2(moveCenter.x + 3f * Mathf.Cos(angle * i),
                                       moveCenter.z + 3f * Mathf.Sin(angle * i));
            // Each unit faces the center, because the direction is taken from its own point toward
            // moveCenter.
            Angle dirAngle = Angle.FromDir(moveCenter - movePoint);

            UnitCommand mMove = new UnitCommand(UnitCommandType.MoveToPointWithDir);
            mMove.targetPoint = movePoint;
            mMove.direction = dirAngle.degrees;
            // The base-lay command runs at once and the move waits 2 s. Both locals are declared
            // inside the loop, so each delegate captures its own unit and command.
            UnitCommand mBaseLay = new UnitCommand(UnitCommandType.SetBaseLay);
            unit.ExecuteCommand(mBaseLay, true);
            DelayCall(2f, delegate
            {
                unit.ExecuteCommand(mMove, true);
            });
        }
    }

    //set to make unit get shot and drive, not kill enemies
    internal void SetNeutralTargeting(bool target)
    {
        // Applied to the car and to every crew unit. B01_Falais_Obj2 sets it true 0.1 s after the
        // car is taken, and B01_Falais_Obj3.LeaveCar sets it false.
        obj2RentCar.state.isNeutralTarget = target;
        foreach (ServerUnit crew in obj2RentCar.crewManager.units)
        {
            crew.state.isNeutralTarget = target;
        }
        cutsceneCamera.isAllEnemyUnitVisible = target; //Makes all enemy units visible, when kubelwagon gets shot
    }

    //Check if a suffering medic of the player group has no medkit left
    internal bool IsPlayerDied()
    {
        // The name test uses Contains, so any unit name holding medic counts. It returns true at
        // the first match and false for an empty group.
        foreach (ServerUnit group in playerGroup.units)
        {
            if (group.state.isSuffering && group.name.Contains("medic") && !group.state.resources.medkit)
            {
                return true;
            }
        }
        return false;
    }

    /////////////////////////////////////////////////////////////////////////
    // 미션 스크립트에서만 사용하는 함수
    /////////////////////////////////////////////////////////////////////////
    internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (unit.state.player == PlayerId.Player2)
        {
            // Only units with _patrol1 in their name shuttle between the two ends of P_patrol_1;
            // reaching either end selects the opposite spline.
            if (unit.name.Contains("_patrol1"))
            {
                if (locationName == "Loc_patrol_1")
                {
                    path = "P_patrol_1back";
                }

                if (locationName == "Loc_patrol_1back")
                {
                    path = "P_patrol_1";
                }
                // The delegate reads the shared path field when it fires, not at the moment of
                // entry. A unit entering some other location leaves path unchanged, and starts no
                // timer while neither end has set it.
                if (path != null)
                {
                    // After 3 s the unit's whole group gets an AI spline attack-move along the
                    // chosen path in Patrol mode.
                    this.StartTimer("DelayCall_X", 3f, delegate
                    {
                        MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(
                            MovementGroup.CreateAISplineMovement(
                                unit.unitGroup.units,
                                UnitCommandType.AttackMoveOnPath,
                                MonoBehaviourSingleton<GameLogic>.instance.splines[path],
                                MoveMode.Patrol));
                    });
                }

            }
        }

        // Junction locations Loc_patrol_x1 to x4 pick the next path at random for Player2 units
        // named with _patrol_. The order targets the unit's whole group, not just the unit.
        if (unit.state.player == PlayerId.Player2 && unit.name.Contains("_patrol_") && locationName.Contains("Loc_patrol_x"))
        {
            //Random patrolling for the defenders
            unit.state.resources.fuel = 1f;
            int rand;
            if (locationName == "Loc_patrol_x1")
            {
                rand = ServerRandom.Range(0, 2);
                if (rand == 0)
                {
                    this.AttackMoveOnPath(unit.unitGroup, "P_patrol_3", patrolMoveMode);
                }
                if (rand == 1)
                {
                    this.AttackMoveOnPath(unit.unitGroup, "P_patrol_4", patrolMoveMode);
                }
            }
            if (locationName == "Loc_patrol_x2")
            {
                rand = ServerRandom.Range(0, 2);
                if (rand == 0)
                {
                    this.AttackMoveOnPath(unit.unitGroup, "P_patrol_5", patrolMoveMode);
                }
                if (rand == 1)
                {
                    this.AttackMoveOnPath(unit.unitGroup, "P_patrol_7", patrolMoveMode);
                }
            }
            if (locationName == "Loc_patrol_x3")
            {
                // Only this junction offers three paths, so it draws from a range of three.
                rand = ServerRandom.Range(0, 3);
                if (rand == 0)
                {
                    this.AttackMoveOnPath(unit.unitGroup, "P_patrol_2", patrolMoveMode);
                }
                if (rand == 1)
                {
                    this.AttackMoveOnPath(unit.unitGroup, "P_patrol_9", patrolMoveMode);
                }
                if (rand == 2)
                {
                    this.AttackMoveOnPath(unit.unitGroup, "P_patrol_10", patrolMoveMode);
                }
            }
            if (locationName == "Loc_patrol_x4")
            {
                rand = ServerRandom.Range(0, 2);
                if (rand == 0)
                {
                    this.AttackMoveOnPath(unit.unitGroup, "P_patrol_8", patrolMoveMode);
                }
                if (rand == 1)
                {
                    this.AttackMoveOnPath(unit.unitGroup, "P_patrol_11", patrolMoveMode);
                }
            }
        }

        //Sergeant reaction to Tank seen
        if (tankArrived && unit.state.player == PlayerId.Player1
            && locationName == "Loc_Obj_3_tank_arrived")
        {
            // This check runs before the flag is set below, so the tank's own entry never triggers
            // the line; a later Player1 entry does. Turning the location off makes the line play
            // once.
            MissionChatter(Portrait.US_Sergeant, "B01_Falais_Sergeant_14");
            this.GetLocation(locationName).activeLocation = false;
        }

        //Trigger variable of sergeant reaction at Tank seen
        if (!tankArrived && locationName == "Loc_Obj_3_tank_arrived"
            && unit.state.player == PlayerId.Player2 && unit == enemyTank)
        {
            // Set only when enemyTank itself enters, and only once.
            tankArrived = true;
        }
    }

    internal override void OnChatterEnded()
    {
        //Player Defeat
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "B01_Falais_Sergeant_15")
        {
            // B01_Falais_Obj3 plays Sergeant_15 when TNT is destroyed outside Loc_Obj_3, so a
            // misplaced charge ends the mission once that line finishes.
            Defeat();
        }
    }
}
