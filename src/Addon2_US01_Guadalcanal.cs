/*
 * Scripts the opening of the Guadalcanal landing mission. OnStart sets the date, star thresholds,
 * teams and unit handles, then opens an intro cutscene whose steps are chained through chatter
 * end, camera callbacks and named timers, ending with the first objective. OnServerUpdate groups
 * server frames into 20-frame ticks; on each tick it drives the P3 truck landing, sends emptied P1
 * landing boats off the map, and in autotest reports when the main force is ashore. The objective
 * classes read serverFrameCount and write p3LandingState and cdCanStart, so these fields are the
 * state the mission shares with them.
 */
using UnityEngine;
using System.Collections.Generic;

public class Addon2_US01_Guadalcanal : Mission
{
	/// <summary>
	/// Shared with the objectives. It is reset to 0 on every 20-frame tick, so it runs 1..19 and
	/// then 0, and an objective testing it modulo 20 sees a 0 once per tick.
	/// </summary>
	internal ulong serverFrameCount;
	/// <summary>
	/// Set by Obj3 as its last line starts and cleared by Obj4 when its countdown reaches zero.
	/// Obj4 counts down only while this is true.
	/// </summary>
	internal bool cdCanStart;
	internal UnitCommand cmdFspline1;
	internal UnitCommand cmdFspline2;
	internal UnitCommand cmdFspline3;
	/// <summary>
	/// Truck landing stage: 0 idle, 1 set by Obj3, 2 once unload orders are out, then one more per
	/// emptied boat up to 8 (2 + P3BoatNumber), where the landing block stops running.
	/// </summary>
	internal int p3LandingState;

	private SplineData runSpline1;
	private SplineData runSpline2;
	private SplineData runSpline3;
	private ulong missionTimerSec;
	private int startState;

	/// <summary>
	/// Number of P3 boat/truck pairs. boat, truck and stateTruck are all indexed 0..5 by it.
	/// </summary>
	private const int P3BoatNumber = 6;
	/// <summary>
	/// Eight off-map cannons, looked up as OffMapCannon0..7, that fire the three intro barrages.
	/// </summary>
	private readonly ServerUnit[] navalCannon = new ServerUnit[8];
	private readonly ServerUnit[] boat = new ServerUnit[6];
	private readonly ServerUnit[] truck = new ServerUnit[6];
	/// <summary>
	/// Per pair: 0 not started, 1 boat ordered to unload, 2 boat emptied and both units sent away.
	/// </summary>
	private readonly int[] stateTruck = new int[6];
	private ServerUnit coreBoatCam;
	private ServerUnit coreBoatR1;
	private ServerUnit coreBoatR2;
	private ServerUnit coreBoatL1;
	private ServerUnit coreBoatL2;
	private ServerUnit coreBoatBl;
	private ServerUnit commanderBoatInf;
	private ServerUnit commanderBoatTank;
	private ServerUnit commanderBoatSupp;
	private ServerUnit skillBoatElite;
	/// <summary>
	/// Filled only in autotest. Holds the boats that still carry passengers, and emptied boats are
	/// dropped from it until none remain.
	/// </summary>
	private List<ServerUnit> landingBoats;
    /// <summary>
    /// Passengers and cargo of those boats, captured at start and handed to the test once every
    /// tracked boat is empty.
    /// </summary>
    private List<ServerUnit> landingBoatsCargo;
    /// <summary>
    /// Latched so the test is notified only once.
    /// </summary>
    private bool mainForceArrivedAtBecah;

    /// <summary>
    /// The `as` cast yields null when the test singleton is of another type, and that keeps both
    /// autotest branches off.
    /// </summary>
    private Addon2_US01_Guadalcanal_MissionTest missionTest
    {
        get { return MonoBehaviourSingleton<MissionTest>.instance as Addon2_US01_Guadalcanal_MissionTest; }
    }

    internal override void OnStart()
    {
        year = 1942; //参照 mainmenu.cs  GetMissionYearMonth 函数
        month = 8;

        //评级
        secondStarThreshold = 20700;
        thirdStarThreshold = 23000;

        // startState drives the intro: 1 waiting for the title delay, 2 briefing line playing, 3
        // camera moved and barrages under way.
        startState = 1;

        // Players 1, 3 and 4 are US forces on Team1, and Player2 is the opposing side.
        SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player4, TeamId.Team1); //玩家队伍
        SetPlayerNation(PlayerId.Player1, Nation.Allied);
        SetPlayerNation(PlayerId.Player2, Nation.German);
        SetPlayerNation(PlayerId.Player3, Nation.Allied);
        SetPlayerNation(PlayerId.Player4, Nation.Allied); //玩家国家阵营
        SetPlayerCountry(PlayerId.Player1, Country.UnitedStates);
        SetPlayerCountry(PlayerId.Player2, Country.Germany);
        SetPlayerCountry(PlayerId.Player3, Country.UnitedStates);
        SetPlayerCountry(PlayerId.Player4, Country.UnitedStates); //玩家国家

        landingBoats = new List<ServerUnit>();
        landingBoatsCargo = new List<ServerUnit>();
        coreBoatCam = GetUnitByName("US_LCM3_pacific_cam");
        coreBoatR1 = GetUnitByName("US_LCVP_pacific_R1");
        coreBoatR2 = GetUnitByName("US_LCM3_pacific_R2");
        coreBoatL1 = GetUnitByName("US_LCVP_pacific_L1");
        coreBoatL2 = GetUnitByName("US_LCM3_pacific_L2");
        coreBoatBl = GetUnitByName("US_LCM3_pacific_BL");
        commanderBoatInf = GetUnitByName("US_LCVP_pacific_inf");
        commanderBoatTank = GetUnitByName("US_LCM3_pacific_tank");
        commanderBoatSupp = GetUnitByName("US_LCM3_pacific_support");
        skillBoatElite = GetUnitByName("US_LCVP_pacific_eliteSkill"); // init boats

        // Only eight boats are tracked for the test. commanderBoatTank and commanderBoatSupp are
        // not added.
        if (MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled && missionTest) //main boat force forcus the test case
        {
            AddCargoBoatToList(coreBoatCam);
            AddCargoBoatToList(coreBoatR1);
            AddCargoBoatToList(coreBoatR2);
            AddCargoBoatToList(coreBoatL1);
            AddCargoBoatToList(coreBoatL2);
            AddCargoBoatToList(coreBoatBl);
            AddCargoBoatToList(commanderBoatInf);
            AddCargoBoatToList(skillBoatElite);
        }

        // Every group here starts hidden. Objectives reveal some of them later: Obj3 shows
        // G_forwardRecon, Obj5 shows G_JP_obj5_1..4, and Obj6 shows G_allyObj71/72 and
        // G_obj6attackers.
        ShowUnitGroup("G_forwardRecon", false);
        ShowUnitGroup("G_JP_endBand", false);
        ShowUnitGroup("G_airplanes_onGround", false);
        ShowUnitGroup("G_volt_JP", false);
        ShowUnitGroup("G_volt_US", false);
        ShowUnitGroup("G_allyObj71", false);
        ShowUnitGroup("G_allyObj72", false);
        ShowUnitGroup("G_JP_obj5_1", false);
        ShowUnitGroup("G_JP_obj5_2", false);
        ShowUnitGroup("G_JP_obj5_3", false);
        ShowUnitGroup("G_JP_obj5_4", false);
        ShowUnitGroup("G_JP_obj5_banzai1", false);
        ShowUnitGroup("G_JP_obj5_banzai2", false);
        ShowUnitGroup("G_JP_obj5_banzai3", false);
        ShowUnitGroup("G_JP_obj5_banzai4", false);
        ShowUnitGroup("G_JP_obj7_1", false);
        ShowUnitGroup("G_JP_obj7_1b", false);
        ShowUnitGroup("G_JP_obj7_2", false);
        ShowUnitGroup("G_JP_obj7_2b", false);
        ShowUnitGroup("G_JP_obj7_3", false);
        ShowUnitGroup("G_JP_obj7_3b", false);
        ShowUnitGroup("G_JP_obj7_4", false);
        ShowUnitGroup("G_JP_obj7_4b", false);
        ShowUnitGroup("G_JP_obj7_5", false);
        ShowUnitGroup("G_JP_obj7_5b", false);
        ShowUnitGroup("G_JP_obj7_banzai1", false);
        ShowUnitGroup("G_JP_obj7_banzai2", false);
        ShowUnitGroup("G_JP_obj7_banzai3", false);
        ShowUnitGroup("G_JP_obj7_banzai4", false);
        ShowUnitGroup("G_JP_obj7_banzai5", false);
        ShowUnitGroup("G_obj6attackers", false);
        ShowUnitGroup("G_workaround", false);

        // Boat i and truck i are paired by their shared index suffix. stateTruck 0 keeps the
        // landing block off them until Obj3 starts the landing.
        for (int p3BoatIndex = 0; p3BoatIndex < P3BoatNumber; p3BoatIndex++)
        {
            boat[p3BoatIndex] = GetUnitByName("US_LCM3_pacificTruck" + p3BoatIndex);
            truck[p3BoatIndex] = GetUnitByName("US_transport_def" + p3BoatIndex);
            stateTruck[p3BoatIndex] = 0;
        }
		// The truck landing group stays hidden until Obj3 shows it.
		ShowUnitGroup("G_p3trucksLanding", false);

        // Looks up the three takeoff path objects by scene name and wraps each spline in a
        // FollowSpline command.
        runSpline1 = GameObject.Find("P_takeOff1").GetComponent<Spline>().data;
        runSpline2 = GameObject.Find("P_takeOff2").GetComponent<Spline>().data;
        runSpline3 = GameObject.Find("P_takeOff3").GetComponent<Spline>().data;
        cmdFspline1 = new UnitCommand(UnitCommandType.FollowSpline) { spline = runSpline1 };
        cmdFspline2 = new UnitCommand(UnitCommandType.FollowSpline) { spline = runSpline2 };
        cmdFspline3 = new UnitCommand(UnitCommandType.FollowSpline) { spline = runSpline3 };

        // Uses <= 7 to cover all eight cannon slots.
        for (int navalIndex = 0; navalIndex <= 7; navalIndex++)
        {
            navalCannon[navalIndex] = GetUnitByName("OffMapCannon" + navalIndex);
        }

        // The intro begins in cutscene mode with the camera following the camera boat. It stays in
        // this mode until endCutsceneTimer fires.
        EnableCameraCutsceneMode();
        cutsceneCamera.TurnTo(-60f, 0.5f, null);
        cutsceneCamera.FollowUnit(coreBoatCam, 0.5f, null);
    }

    /// <summary>
    /// Records a boat and everything it carries. Crew slots from index GetCrewNumber() onward hold
    /// carried units. For example, with a crew number of 2 and 8 crew units, indices 2..7 (six
    /// units) are collected, and all cargoManager units are added after them.
    /// </summary>
    private void AddCargoBoatToList(ServerUnit unit)
    {
        landingBoats.Add(unit);
        for (int i = unit.GetCrewNumber(); i < unit.crewManager.units.Count; i++)
        {
            landingBoatsCargo.Add(unit.crewManager.units[i]);
        }
        landingBoatsCargo.AddRange(unit.cargoManager.units);
    }

    protected override void OnServerUpdate()
    {
        serverFrameCount++;
		// Work runs only on every 20th frame. Resetting the counter at that point, instead of
		// letting it grow, is what the objectives' own modulo-20 test depends on.
		if (serverFrameCount % 20UL == 0UL)
		{
			serverFrameCount = 0UL;
            missionTimerSec++;

            // On the first tick only. In the First challenge the banzai groups are merged into the
            // obj5/obj7 attack groups. The core group is then handed to Player3 so it sails to
            // L_destLCM under AI control during the cutscene, and endCutsceneTimer gives it back
            // to Player1.
            if (missionTimerSec == 1UL)    // 1,MAPSCRIPT 配置P1单位到飞机场。P3单位分别自动开往卸货点
            {
                if (GetCurrentChallenge() == ChallengeType.First)
                {
                    MoveUnitsToAnotherGroup("G_JP_obj5_banzai1", "G_JP_obj5_1");
                    MoveUnitsToAnotherGroup("G_JP_obj5_banzai2", "G_JP_obj5_2");
                    MoveUnitsToAnotherGroup("G_JP_obj5_banzai3", "G_JP_obj5_3");
                    MoveUnitsToAnotherGroup("G_JP_obj5_banzai4", "G_JP_obj5_4");

                    MoveUnitsToAnotherGroup("G_JP_obj7_banzai1", "G_JP_obj7_1");
                    MoveUnitsToAnotherGroup("G_JP_obj7_banzai2", "G_JP_obj7_2");
                    MoveUnitsToAnotherGroup("G_JP_obj7_banzai3", "G_JP_obj7_3");
                    MoveUnitsToAnotherGroup("G_JP_obj7_banzai4", "G_JP_obj7_4");
                    MoveUnitsToAnotherGroup("G_JP_obj7_banzai5", "G_JP_obj7_5");
                }

                SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);  // change direction when landing
                MoveToLocation("G_player1_Core", "L_destLCM", MoveMode.EdgeWalk);
            }

            if (missionTimerSec == MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec)
            {

            }

            // Runs once, one tick after the title delay. Setting startState to 2 lets
            // OnChatterEnded act when the briefing line ends.
            if (missionTimerSec == MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 1UL && startState == 1)
            {
                startState = 2;
                cutsceneCamera.TurnTo(0f, 4f);
                MissionChatter(Portrait.USMC_Commander, "a2_us01_cmdr01", 0f, 2f, MissionVoiceMode.Radio);  // 1st cutscene: briefing
            }

            // Entered on the first tick after Obj3 sets the stage to 1. Moving to 2 first ensures
            // the unload orders are issued only once.
            if (p3LandingState == 1)      // 41,MAPSCRIPT 配置P3卡车出发，2/6秒。计时时间，通知卸货。
            {
                p3LandingState = 2;

                for (int i = 0; i < P3BoatNumber; i++)
                {
                    UnitCommand cmdUnload = new UnitCommand(UnitCommandType.UnloadToPoint)
                    {
                        targetPoint = GetLocation("L_p3truckLand" + i).position
                    };
                    boat[i].ExecuteCommand(cmdUnload, true);
                    stateTruck[i] = 1;
                }
            }

            // Runs while the stage is 2..7. Each emptied boat adds one, so the stage reaches 8
            // after all six and the block stops; with four boats emptied, for example, the stage
            // is 6.
            if (p3LandingState > 1 && p3LandingState < P3BoatNumber + 2)      // TRUCKL 到卡车空空跑出地图
            {
                for (int i = 0; i < P3BoatNumber; i++)
                {
                    // Moving stateTruck from 1 to 2 makes each pair count once.
                    if (stateTruck[i] == 1 && boat[i].cargoManager.units.Count == 0)
                    {
                        stateTruck[i] = 2;
                        p3LandingState++;

                        // Copied into locals so each completion callback removes its own truck and
                        // boat.
                        ServerUnit actTruck = truck[i];
                        ServerUnit actBoat = boat[i];
                        MoveOnPath(actTruck, "P_trucksIn", MoveMode.EdgeWalk, delegate
                        {
                            RemoveUnit(actTruck);
                        });

                        MoveToLocation(actBoat, "L_p3boatOut", MoveMode.EdgeWalk, delegate
                        {
                            RemoveUnit(actBoat);
                        });
                    }
                }
            }

            if (!mainForceArrivedAtBecah && MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled && missionTest)
            {
                // Walks backward so removing an entry does not skip the next one. The local named
                // boat hides the boat field inside this loop.
                for (int i = landingBoats.Count - 1; i >= 0; i--)
                {
                    ServerUnit boat = landingBoats[i];
                    if (!boat.crewManager.HasPassengers())
                    {
                        landingBoats.Remove(boat);
                    }
                }

                // Fires when every tracked boat has dropped its passengers. The latch above stops
                // repeat calls.
                if (landingBoats.Count <= 0)
                {
                    mainForceArrivedAtBecah = true;
                    missionTest.OnMainForceArrivedAtBeach(landingBoatsCargo);
                }
            }

            // A P1 boat is sent away once it has no cargo and no more crew than its prototype's
            // crew number, meaning all it carried has got off. Switching it to Player3 hands it to
            // AI and also makes this check false on later ticks, so the move is ordered once. The
            // same rule repeats for each of the nine boats below.
            if (coreBoatCam.state.player == PlayerId.Player1 && coreBoatCam.cargoManager.units.Count == 0 && coreBoatCam.crewManager.units.Count <= coreBoatCam.prototype.crewNumber)
            {
                coreBoatCam.state.player = PlayerId.Player3;
                MoveToLocation(coreBoatCam, "L_p1boatsMoveOut", MoveMode.EdgeWalk, delegate
                {
                    RemoveUnit(coreBoatCam);
                });
            }
            if (coreBoatR1.state.player == PlayerId.Player1 && coreBoatR1.cargoManager.units.Count == 0 && coreBoatR1.crewManager.units.Count <= coreBoatR1.prototype.crewNumber)
            {
                coreBoatR1.state.player = PlayerId.Player3;
                MoveToLocation(coreBoatR1, "L_p1boatsMoveOut", MoveMode.EdgeWalk, delegate
                {
                    RemoveUnit(coreBoatR1);
                });
            }
            if (coreBoatR2.state.player == PlayerId.Player1 && coreBoatR2.cargoManager.units.Count == 0 && coreBoatR2.crewManager.units.Count <= coreBoatR2.prototype.crewNumber)
            {
                coreBoatR2.state.player = PlayerId.Player3;
                MoveToLocation(coreBoatR2, "L_p1boatsMoveOut", MoveMode.EdgeWalk, delegate
                {
                    RemoveUnit(coreBoatR2);
                });
            }
            if (coreBoatL1.state.player == PlayerId.Player1 && coreBoatL1.cargoManager.units.Count == 0 && coreBoatL1.crewManager.units.Count <= coreBoatL1.prototype.crewNumber)
            {
                coreBoatL1.state.player = PlayerId.Player3;
                MoveToLocation(coreBoatL1, "L_p1boatsMoveOut", MoveMode.EdgeWalk, delegate
                {
                    RemoveUnit(coreBoatL1);
                });
            }
            if (coreBoatL2.state.player == PlayerId.Player1 && coreBoatL2.cargoManager.units.Count == 0 && coreBoatL2.crewManager.units.Count <= coreBoatL2.prototype.crewNumber)
            {
                coreBoatL2.state.player = PlayerId.Player3;
                MoveToLocation(coreBoatL2, "L_p1boatsMoveOut", MoveMode.EdgeWalk, delegate
                {
                    RemoveUnit(coreBoatL2);
                });
            }

            if (coreBoatBl.state.player == PlayerId.Player1 && coreBoatBl.cargoManager.units.Count == 0 && coreBoatBl.crewManager.units.Count <= coreBoatBl.prototype.crewNumber)
            {
                coreBoatBl.state.player = PlayerId.Player3;
                MoveToLocation(coreBoatBl, "L_p1boatsMoveOut", MoveMode.EdgeWalk, delegate
                {
                    RemoveUnit(coreBoatBl);
                });
            }
            

            if (commanderBoatInf.state.player == PlayerId.Player1 && commanderBoatInf.cargoManager.units.Count == 0 && commanderBoatInf.crewManager.units.Count <= commanderBoatInf.prototype.crewNumber)
            {
                commanderBoatInf.state.player = PlayerId.Player3;
                MoveToLocation(commanderBoatInf, "L_p1boatsMoveOut", MoveMode.EdgeWalk, delegate
                {
                    RemoveUnit(commanderBoatInf);
                });
            }
            if (commanderBoatTank.state.player == PlayerId.Player1 && commanderBoatTank.cargoManager.units.Count == 0 && commanderBoatTank.crewManager.units.Count <= commanderBoatTank.prototype.crewNumber)
            {
                commanderBoatTank.state.player = PlayerId.Player3;
                MoveToLocation(commanderBoatTank, "L_p1boatsMoveOut", MoveMode.EdgeWalk, delegate
                {
                    RemoveUnit(commanderBoatTank);
                });
            }
            if (commanderBoatSupp.state.player == PlayerId.Player1 && commanderBoatSupp.cargoManager.units.Count == 0 && commanderBoatSupp.crewManager.units.Count <= commanderBoatSupp.prototype.crewNumber)
            {
                commanderBoatSupp.state.player = PlayerId.Player3;
                MoveToLocation(commanderBoatSupp, "L_p1boatsMoveOut", MoveMode.EdgeWalk, delegate
                {
                    RemoveUnit(commanderBoatSupp);
                });
            }
            if (skillBoatElite.state.player == PlayerId.Player1 && skillBoatElite.cargoManager.units.Count == 0 && skillBoatElite.crewManager.units.Count <= skillBoatElite.prototype.crewNumber)
            {
                skillBoatElite.state.player = PlayerId.Player3;
                MoveToLocation(skillBoatElite, "L_p1boatsMoveOut", MoveMode.EdgeWalk, delegate
                {
                    RemoveUnit(skillBoatElite);
                });
            }

		}		// 1 second counting 

	}

	/// <summary>
	/// Called after any chatter line, but only the end of the briefing (startState 2) acts here.
	/// The cmdr02 line started in CamAtStart ends with no effect.
	/// </summary>
	internal override void OnChatterEnded()
	{
        if (startState == 2)      //1st and 2nd cutscene
        {
            startState = 3;
            cutsceneCamera.TeleportTo(GetLocation("L_camStart").position, 0f, 1f, CamAtStart);
        }
	}

	/// <summary>
	/// Callback after the camera teleport. It fires the first barrage at L_navarBombard0..7 and
	/// starts SecondBarrageTimer, which chains the rest of the intro.
	/// </summary>
	void CamAtStart()
	{
		cutsceneCamera.MoveToPoint(GetLocation("L_camToBeach").position, 11f);
        MissionChatter(Portrait.USMC_Commander, "a2_us01_cmdr02", 0f, 2f, MissionVoiceMode.Radio);
        StartTimer("SecondBarrageTimer", 4);
        for (int navalIndex = 0; navalIndex <= 7; navalIndex++)
        {
            AttackGroundToLocation(navalCannon[navalIndex], "L_navarBombard" + navalIndex);
        }

    }

	/// <summary>
	/// Intro timer chain: the second barrage moves cannon i to point i+8, the third to i+16 and
	/// also starts stopBarrageTimer and camCutTimer. Stop halts the cannons, and camCut returns the
	/// camera to the landing point. For example, cannon 3 fires at points 3, 11, then 19.
	/// </summary>
	internal override void OnTimerEnded(string timerString)
	{
        if (timerString == "SecondBarrageTimer")
        {
            for (int navalIndex = 0; navalIndex <= 7; navalIndex++)
            {
                int idx = navalIndex + 8;
                AttackGroundToLocation(navalCannon[navalIndex], "L_navarBombard" + idx);
            }
            StartTimer("ThirdBarrageTimer", 5);
        }
        else if (timerString == "ThirdBarrageTimer")
        {
            for (int navalIndex = 0; navalIndex <= 7; navalIndex++)
            {
                int idx = navalIndex + 16;
                AttackGroundToLocation(navalCannon[navalIndex], "L_navarBombard" + idx);
            }
            StartTimer("stopBarrageTimer", 3);
            StartTimer("camCutTimer", 8);
        }
        else if (timerString == "stopBarrageTimer")
        {
            for (int navalIndex = 0; navalIndex <= 7; navalIndex++)
            {
                StopUnit(navalCannon[navalIndex]);
            }
        }
        else if (timerString == "camCutTimer")
        {
            cutsceneCamera.TeleportTo(GetLocation("L_destLCM").position, 0f, 1f, CamBackAtP1);
        }
		else if (timerString == "endCutsceneTimer")
		{
            // Leaves cutscene mode, creates the first objective, and returns the core group to
            // Player1 after its AI-driven approach.
            DisableCameraCutsceneMode();
            CreateObjective<Addon2_US01_Guadalcanal_Obj1>("a2_us01_obj1");


            SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
        }
    }

	void CamBackAtP1()
	{
        StartTimer("endCutsceneTimer", 2);
    }

	/// <summary>
	/// When one of the three roller patrol groups retreats, its first unit unloads everyone still
	/// aboard, standing.
	/// </summary>
	internal override void OnUnitGroupRetreated(UnitGroup retreatedGroup)		// 轮椅队伍如果跑出，把下面还留在车里的步兵都放下来就行了（unit.ALL)
	{
		if (retreatedGroup.name == "G_rollerPatrol1" || retreatedGroup.name == "G_rollerPatrol2" || retreatedGroup.name == "G_rollerPatrol3")
		{
			if (retreatedGroup.units[0] != null)
			{
				retreatedGroup.units[0].crewManager.UnloadAllUnit(null, UnitState.Stance.Standing);
			}
		}
	}
}
