/*
 * Runs a scripted mission. OnStart sets the date, star thresholds and teams. It reworks the
 * Player1 unit groups, hands them to Player3, puts Finnish snipers into the towers, builds the
 * cutscene train and starts the intro cutscene. The cutscene moves forward through location
 * triggers, timers and chatter endings. It ends when the locomotive reaches its stop, after which
 * the two objectives are created. Every frame drives the mine operations, and every 20 frames the
 * reserve manager. Unit and group events are passed to the reserve manager and mine operations,
 * and finishing both objectives leads through a final chatter to RatingsAndVictory.
 */
using System;
using System.Collections.Generic;
using Kite;
using UnityEngine;

public class Addon3_SU03_Mannerheim : Mission
{
	/// <summary>
	/// Reset to 0 whenever it reaches a multiple of 20, so the mine operations see a value that
	/// cycles from 1 to 20 instead of a growing total.
	/// </summary>
	internal ulong serverFrameCount = 0;
	/// <summary>
	/// Goes up by one every 20 server frames; each fifth step also refreshes reserve visibility.
	/// </summary>
	private ulong missionTimerSec = 0;


	public TrainSetup trainSetup;
	/// <summary>
	/// Ordered train segments with the locomotive at index 0, which is the only segment given
	/// orders; the conflats at indexes 3 and 5 carry cargo.
	/// </summary>
	private List<ServerUnit> trainUnits;
	/// <summary>
	/// Found by name in InitTrain; stays null if no spline is named P_Cutscene_TrainIn.
	/// </summary>
	private SplineData trainSplineData;

	 /// <summary>
	 /// Read once when the cmd_reinf chatter ends, which sends one minimap warning at the group's
	 /// centre and then clears the field, so each assignment gives at most one warning.
	 /// </summary>
	 internal UnitGroup actualReinforcementUnits = null;

	/// <summary>
	/// These prototypes are compared by reference in SetExtraEquipmentForUnitGroup to decide which
	/// extra item each Finnish unit gets.
	/// </summary>
	public UnitPrototype fin_elite_rifleman;
	public UnitPrototype fin_rifleman;
	public UnitPrototype fin_sniper;
	public UnitPrototype su_crewman;

	/// <summary>
	/// Every active unit built from either tower prototype gets a Finnish sniper loaded into it at
	/// start.
	/// </summary>
	public UnitPrototype tower_01;
	public UnitPrototype tower_02;

	/// <summary>
	/// Counts objective completions; the second one plays the ending chatter instead of the
	/// per-objective line.
	/// </summary>
	internal int objectivesCompleted;

	private Addon3_SU03_ReserveManager reserveManager;

	/// <summary>
	/// Both mine operations get every server frame and every unit death from the handlers below.
	/// </summary>
	internal MineOperation mineOperation1;
	internal MineOperation mineOperation2;

	internal override void OnStart()
	{
		year = 1944;
		month = 6;

		secondStarThreshold = 70000;
		thirdStarThreshold = 85000;

		reserveManager = new Addon3_SU03_ReserveManager();

        // The truck, miner and fallback location are looked up by name, so these map names must
        // match the map's units and locations.
        mineOperation1 = new MineOperation(GetUnitByName("MinerTruck_1"), GetUnitByName("Miner_1"),
        "P_minePath_1", 25, GetLocation("L_mineOperation_Fallback_1"));

		mineOperation2 = new MineOperation(GetUnitByName("MinerTruck_2"), GetUnitByName("Miner_2"),
        "P_minePath_2", 25, GetLocation("L_mineOperation_Fallback_2"));

		// Players 1, 3 and 4 form the Soviet side on Team1; Player2 alone is Finland on Team2.
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player4, TeamId.Team1);

		SetPlayerNation(PlayerId.Player1, Nation.Russian);
        SetPlayerNation(PlayerId.Player2, Nation.German);
        SetPlayerNation(PlayerId.Player3, Nation.Russian);
        SetPlayerNation(PlayerId.Player4, Nation.Russian);

        SetPlayerCountry(PlayerId.Player1, Country.SovietUnion);
        SetPlayerCountry(PlayerId.Player2, Country.Finland);
        SetPlayerCountry(PlayerId.Player3, Country.SovietUnion);
        SetPlayerCountry(PlayerId.Player4, Country.SovietUnion);


		reserveManager.OnStart();

		// Must run before the handover loop below: once groups pass to Player3 they no longer
		// match the Player1 test and would keep their vehicles.
		if (GetCurrentChallenge() == ChallengeType.First)
        {
            // replace ground units, making 1st troubles easier
            foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
            {
                if (unitGroup.GetActiveUnitCount() > 0 && unitGroup.GetPlayerID() == PlayerId.Player1 && !unitGroup.name.Contains("Cutscene"))
                {
                    ReplaceGroundVehciles(unitGroup);
                }
            }
        }

        MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();

		// Moves every non-empty, non-cutscene Player1 group to Player3; reinforcement groups are
		// also hidden.
		foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            if (unitGroup.GetActiveUnitCount() > 0 && unitGroup.GetPlayerID() == PlayerId.Player1 && !unitGroup.name.Contains("Cutscene"))
			{
                SetPlayerForUnitGroup(unitGroup, PlayerId.Player3);
                if (unitGroup.name.Contains("Reinforcement"))
                {
                    unitGroup.ShowUnitGroup(false);
                }
			}
        }

        // The start index is fixed from the count before the loop runs, so any units appended to
        // the list during it, such as the new snipers, are not visited.
        for (int i = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Count - 1; i >= 0; i--)
        {
            ServerUnit unit = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits[i];

            if (unit.prototype == tower_01 || unit.prototype == tower_02)
            {
                // The sniper is spawned 5 units along world x from the tower and then ordered to
                // load into it.
                ServerUnit sniper = CreateUnit(fin_sniper, unit.ServerPosition + new Vector3(5, 0f, 0), PlayerId.Player2);
                sniper.ExecuteCommand(new UnitCommand(UnitCommandType.LoadUnit) { targetUnit = unit });
            }
        }

		// Must come before StartCutscene, because the train-stop check in OnUnitEnteredLocation
		// reads trainUnits[0].
		InitTrain();

		StartCutscene();
	}

	/// <summary>
	/// Ground vehicles in G_player1_Other and reinforcement groups are swapped for up to four
	/// su_crewman each, with a per-group cap of 10 for reinforcements and 16 for the rest. Other
	/// groups simply lose their ground vehicles. Example: a non-reinforcement group with five
	/// vehicles gets 4+4+4+4 crewmen, and the fifth vehicle is removed with none. A reinforcement
	/// group gets 4, 4, 2 and then 0.
	/// </summary>
	private void ReplaceGroundVehciles(UnitGroup unitGroup)
    {
		if (unitGroup.name == "G_player1_Other" ||  unitGroup.name.Contains("Reinforcement"))
		{
			bool isReinf = unitGroup.name.Contains("Reinforcement");
			int maxInfantryCount = isReinf ? 10 : 16;
			int currentInfantryCount = 0;

            // Walks backwards from the starting count, so crewmen added to the group by
            // SetUnitGroup are not visited, provided they are appended.
            for (int i = unitGroup.units.Count - 1; i >= 0; i--)
            {
                ServerUnit unit = unitGroup.units[i];
				// The owner is copied from the vehicle, so the crewmen belong to the same player.
				PlayerId playerId = unit.state.player;
				Quaternion rot = unit.ServerRotation;

                if (unit.IsGroundVehicle())
                {
					Vector3 pos;
					if (currentInfantryCount < maxInfantryCount)
                    {
						// Subtracting (-0.75, 0, 1) puts the crewman at x+0.75, z-1. The four
						// blocks fill the world-axis corners (+0.75,-1), (-0.75,-1), (+0.75,+1)
						// and (-0.75,+1), without turning them by the vehicle's rotation.
						pos = unit.ServerPosition - new Vector3(-0.75f, 0, 1f);
                        SetUnitGroup(CreateUnit(su_crewman, pos, rot, playerId), unitGroup.name);
						currentInfantryCount++;
					}
					if (currentInfantryCount < maxInfantryCount)
                    {
						pos = unit.ServerPosition - new Vector3(0.75f, 0, 1f);
                        SetUnitGroup(CreateUnit(su_crewman, pos, rot, playerId), unitGroup.name);
						currentInfantryCount++;
					}
					if (currentInfantryCount < maxInfantryCount)
                    {
						pos = unit.ServerPosition - new Vector3(-0.75f, 0, -1f);
                        SetUnitGroup(CreateUnit(su_crewman, pos, rot, playerId), unitGroup.name);
						currentInfantryCount++;
					}
					if (currentInfantryCount < maxInfantryCount)
                    {
						pos = unit.ServerPosition - new Vector3(0.75f, 0, -1f);
                        SetUnitGroup(CreateUnit(su_crewman, pos, rot, playerId), unitGroup.name);
						currentInfantryCount++;
					}

                    // The vehicle is removed even when the cap left it no crewmen.
                    RemoveUnit(unit);
                }
            }
        }
		else
		{
            for (int i = unitGroup.units.Count - 1; i >= 0; i--)
            {
                ServerUnit unit = unitGroup.units[i];
                if (unit.IsGroundVehicle())
                {
                    RemoveUnit(unit);
                }
            }
		}
    }

    private void SkipCutscene()
    {
        Debug.Log("Skipping cutscene!");

        foreach (Location location in MonoBehaviourSingleton<GameLogic>.instance.locations.Values)
        {
            if (location.locationName.Contains("Cutscene"))
            {
                DisableLocation(location.locationName);
            }
        }

        foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            if (unitGroup.name.Contains("Cutscene"))
            {
                unitGroup.ShowUnitGroup(false);
            }
        }

        for (int i = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Count - 1; i >= 0; i--)
        {
            ServerUnit unit = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits[i];
            if (unit.name.Contains("Cutscene"))
            {
                RemoveUnit(unit);
            }
        }

        TeleportGroupInFormation("G_player1_Core", "L_obj1_starterLoc_Path");
        TeleportGroupInFormation("G_player1_Other", "L_obj1_starterLoc");

        MoveOnPath("G_obj2_trainStation_7", "P_patrolPath_2", MoveMode.Patrol);

        MissionChatter(Portrait.FIN_Commander, "addon3_su03_cmdr01_start");
        MissionChatter(Portrait.FIN_Commander, "addon3_su03_cmdr02_start");
        MissionChatter(Portrait.FIN_Commander, "addon3_su03_cmdr03_start");
    }

	/// <summary>
	/// Acts only on Player2 groups. Elite ground vehicles get one smoke grenade and a repair kit.
	/// Elite riflemen get one AT grenade, plain riflemen one grenade and SMG infantry one
	/// panzerfaust. Each count is set to 1, not added to.
	/// </summary>
	public void SetExtraEquipmentForUnitGroup(UnitGroup unitGroup)
    {
        if (unitGroup.GetPlayerID() != PlayerId.Player2)
        {
            return;
        }

		foreach (ServerUnit unit in unitGroup.units)
		{
            if (unit.IsGroundVehicle())
            {
				// Out group leaders have smoke grenades and repairkits
				if (unit.state.elite == true)
                {
					unit.state.resources.smokeGrenade = 1;
					unit.state.resources.repairkit = true;
                }
            }
            else if (unit.IsInfantry())
            {
				if (unit.prototype.subtype == Subtype.Rifle)
                {
                    if (unit.prototype == fin_elite_rifleman)
                    {
						unit.state.resources.grenadeAT = 1;
                    }
                    if (unit.prototype == fin_rifleman)
                    {
						unit.state.resources.grenade = 1;
                    }
				}
				else if (unit.prototype.subtype == Subtype.SMG)
                {
					unit.state.resources.panzerfaust = 1;
                }
            }
		}
		return;
	}

    private void StartCutscene()
    {
        Debug.Log("Starting cutscene!");

        EnableCameraCutsceneMode();

        // A zoom time of 0 makes this zoom immediate, before the cutscene moves start.
        cutsceneCamera.ZoomTo(0, 0);

        MoveToLocation("G_player1_Other", "L_obj1_starterLoc", MoveMode.EdgeWalk);
        // These groups now belong to Player3, which is the owner the L_Cutscene_StartingUnits
        // branch of OnUnitEnteredLocation waits for.
        MoveOnPath("G_player1_Core", "P_CorePath_In", MoveMode.EdgeWalk);
	}

    /// <summary>
    /// Returns false and issues nothing if either unit is null, dead or destroyed, or if the
    /// recovery unit is neutral. Otherwise it orders the tow request and then queues, in order, a
    /// drive to towTo, the un-tow and a drive to returnTo.
    /// </summary>
    private bool TowAndRescue(ServerUnit recoveryUnit, ServerUnit unitToRecover, Location towTo, Location returnTo)
    {
        if (recoveryUnit == null || recoveryUnit.isDead || recoveryUnit.IsNeutral() || recoveryUnit.isDestroyed)
		{
			return false;
        }
        if (unitToRecover == null || unitToRecover.isDead || unitToRecover.isDestroyed)
		{
			return false;
		}

        var request = new UnitCommand(UnitCommandType.RequestRescueTow) { targetUnit = unitToRecover };
		recoveryUnit.ExecuteCommand(request);

        var tow = new UnitCommand(UnitCommandType.MoveToPoint) { targetPoint = towTo.position };
		// QueueCommand makes the drive wait behind the tow request; the same flag on the next two
		// commands keeps the order tow, drive, release, return.
		tow.flags |= CommandFlags.QueueCommand;
        recoveryUnit.ExecuteCommand(tow, false);

        var unTow = new UnitCommand(UnitCommandType.RescueUnTow);
		unTow.flags |= CommandFlags.QueueCommand;
        recoveryUnit.ExecuteCommand(unTow, false);

        var returnCmd = new UnitCommand(UnitCommandType.MoveToPoint) { targetPoint = returnTo.position };
		returnCmd.flags |= CommandFlags.QueueCommand;
        recoveryUnit.ExecuteCommand(returnCmd, false);

        return true;
	}

    private void StartRecoveryOperation()
    {
		// Needs at least three units in G_recoveryTeam_1, because indexes 0 to 2 are read
		// directly; a shorter list throws.
		UnitGroup recoveryUnits = GetUnitGroup("G_recoveryTeam_1");
		AttackMoveToLocation("G_sentinelSwamp", "L_obj1_reconPlaneTo_1");

		bool recoveryStarted1 = TowAndRescue(recoveryUnits.units[0], GetUnitByName("towRequest_0"), GetLocation("L_obj1_recovery_towTo_0"), GetLocation("L_obj1_recovery_endLoc_0"));
		bool recoveryStarted2 = TowAndRescue(recoveryUnits.units[1], GetUnitByName("towRequest_1"), GetLocation("L_obj1_recovery_towTo_1"), GetLocation("L_obj1_recovery_endLoc_1"));
		bool recoveryStarted3 = TowAndRescue(recoveryUnits.units[2], GetUnitByName("towRequest_2"), GetLocation("L_obj1_recovery_towTo_2"), GetLocation("L_obj1_recovery_endLoc_2"));

		// The seeing points shown by the t_STARTRECOVERYOPERATION timer are hidden one second
		// later, whether or not any tow started.
		DelayCall(1f, delegate()
		{
            GetUnitGroup("G_seeingPointsForTowing").ShowUnitGroup(false);
		});

        // If no tow could start, no recon flights or tac bomber timer are set up.
        if ( !(recoveryStarted1 || recoveryStarted2 || recoveryStarted3))
		{
			return;
		}
        AddAirSupport(PlayerId.Player3, AircraftType.Recon, 1, 1);
        AddAirSupport(PlayerId.Player4, AircraftType.Recon, 1, 1);

		CallAirStrike(AircraftType.Recon, "L_obj1_reconPlaneTo_1", PlayerId.Player3);
		CallAirStrike(AircraftType.Recon, "L_obj1_reconPlaneTo_2", PlayerId.Player4);

        // Thirty seconds later OnTimerEnded gives Player4 a tac bomber and calls it on
        // L_obj1_reconPlaneTo_3.
        StartTimer("t_TACBOMBERCALL", 30f);
	}

	internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		// Aircraft never trigger locations here, so recon and bomber flights over a trigger cannot
		// fire it.
		if (unit.GetUnitType() == UnitType.Aircraft)
        {
            return;
        }
		if (unit.state.player == PlayerId.Player1 && locationName == "L_obj1_recoveryOperation")
		{
			// Each branch disables its own location first, so each trigger fires only once.
			DisableLocation("L_obj1_recoveryOperation");
			// Ten seconds later the seeing points are shown, and one second after that
			// StartRecoveryOperation runs.
			StartTimer("t_STARTRECOVERYOPERATION", 10f);

			MissionChatter(Portrait.SU_Sergeant, "addon3_su03_srgnt01");
			MissionChatter(Portrait.SU_Pilot, "addon3_su03_pilot01", 3f);
		}
		else if (unit.state.player == PlayerId.Player3 && locationName == "L_Cutscene_StartingUnits")
		{
			DisableLocation("L_Cutscene_StartingUnits");
			cutsceneCamera.MoveOnPath("P_Cutscene_FollowUnits_1", 0, 10);
            StartTimer("t_CUTSCENE_CHATTERS_1", 3f);
		}
		else if ( unit == trainUnits[0] && locationName == "L_Cutscene_TrainStop")
		{
			DisableLocation("L_Cutscene_TrainStop");
			// The locomotive reaching the stop ends the cutscene five seconds later through
			// OnCutsceneEnded.
			StartTimer("t_CUTSCENE_ENDCUTSCENE", 5);
		}
	}

    private void InitTrain()
    {
		trainUnits = new List<ServerUnit>();

		foreach (string splineName in MonoBehaviourSingleton<GameLogic>.instance.splines.Keys)
		{
			if (splineName == "P_Cutscene_TrainIn")
            {
                trainSplineData = MonoBehaviourSingleton<GameLogic>.instance.splines[splineName];
                break;
			}
		}

		trainUnits.Add(GetUnitByName("Cutscene_Train_Locomotive"));
		trainUnits.Add(GetUnitByName("Cutscene_Train_Coalcar"));
		trainUnits.Add(GetUnitByName("Cutscene_Train_Tanker_1"));
		trainUnits.Add(GetUnitByName("Cutscene_Train_Conflat_1"));
		trainUnits.Add(GetUnitByName("Cutscene_Train_Tanker_2"));
		trainUnits.Add(GetUnitByName("Cutscene_Train_Conflat_2"));

		// Each segment is attached to the one before it on the train spline, so six units need
		// five attachments, starting with the coal car on the locomotive.
		for (int i = 1; i < trainUnits.Count; ++i)
        {
            ServerUnit nextSegment = trainUnits[i];
            ServerUnit prevSegment = trainUnits[i - 1];

            Player.AttachTrainSegment(nextSegment, prevSegment, trainSplineData);
        }
        // The two conflats, indexes 3 and 5, each store one named unit as cargo.
        trainUnits[3].cargoManager.StoreUnit(GetUnitByName("Cutscene_Storeunit_1"), true);
        trainUnits[5].cargoManager.StoreUnit(GetUnitByName("Cutscene_Storeunit_2"), true);
	}

	private void CutsceneStartTrain()
    {
		UnitCommand followSpline = new UnitCommand(UnitCommandType.FollowSpline);
		followSpline.spline = trainSplineData;

        MoveOnPath("G_obj2_trainStation_7", "P_patrolPath_2", MoveMode.Patrol);
		MoveOnPath("G_Cutscene_5", "P_Cutscene_Transport_1", MoveMode.Normal);

		// Only the locomotive receives the spline command.
		trainUnits[0].ExecuteCommand(followSpline);
	}

	protected override void OnServerUpdate()
    {
		serverFrameCount += 1;

		// The mine operations are updated on every frame, before the counter is reset.
		mineOperation1.Update(serverFrameCount);
		mineOperation2.Update(serverFrameCount);

		// Example: frame 20 resets the counter and makes missionTimerSec 1. When missionTimerSec
		// reaches 5, 10 and so on, visibility is also updated.
		if (serverFrameCount % 20 == 0)
		{
			serverFrameCount = 0;

			missionTimerSec += 1;

			reserveManager.OnUpdate();

			if (missionTimerSec % 5 == 0)
			{
				reserveManager.UpdateVisibility();
			}
		}
	}

	internal override void OnUnitDied(ServerUnit unit)
    {
		// Every death goes to the reserve manager and to both mine operations, which each decide
		// whether the unit concerns them.
		reserveManager.OnUnitDied(unit);

		
		mineOperation1.OnUnitDied(unit);
		mineOperation2.OnUnitDied(unit);
	}

	internal override void OnUnitGroupFinishedHelping(UnitGroup helperGroup)
    {
		reserveManager.OnUnitGroupFinishedHelping(helperGroup);
	}

	internal override void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {
		reserveManager.OnUnitGroupWipedOut(unitGroup);
	}

	internal override void OnUnitGroupCalledAirSupport(UnitGroup callerGroup)
    {
        reserveManager.OnDefenseGroupCalledForAirSupport(callerGroup);
        Debug.Log(string.Format("{0} has called for air support!", callerGroup.name));
	}

	internal override void OnAirCalled(ServerUnit unit)
    {
		reserveManager.OnAirCalled(unit);
	}

    private void CutsceneCameraZoomOutAndIn(float transitionTime)
    {
        // Uses half the time for each leg: a value of 5 zooms out to 1 over 2.5 and, in the
        // callback, back in to 0 over 2.5.
        cutsceneCamera.ZoomTo(1, transitionTime/2, delegate ()
        {
            cutsceneCamera.ZoomTo(0, transitionTime/2);
        });
    }

	internal override void OnTimerEnded(string timerName)
	{
		if (timerName == "t_CUTSCENE_CHATTERS_1")
        {
			MissionChatter(Portrait.SU_Commander, "addon3_su03_cmdr01_start");
		}
		else if (timerName == "t_CUTSCENE_CHATTERS_2")
        {
			MissionChatter(Portrait.SU_Commander, "addon3_su03_cmdr03_start");
		}
		else if (timerName == "t_CUTSCENE_CHATTERS_3")
        {
			MissionChatter(Portrait.SU_Commander, "addon3_su03_cmdr02_start");
		}
		else if (timerName == "t_STARTRECOVERYOPERATION")
        {
			GetUnitGroup("G_seeingPointsForTowing").ShowUnitGroup(true);
			// The one-second delay gives the shown seeing points time to be in place before the
			// tows are ordered.
			DelayCall(1, StartRecoveryOperation);

		}
		else if (timerName == "t_TACBOMBERCALL")
		{
			AddAirSupport(PlayerId.Player4, AircraftType.TacBomber, 1, 1);
			CallAirStrike(AircraftType.TacBomber, "L_obj1_reconPlaneTo_3", PlayerId.Player4);
		}
		else if (timerName == "t_CUTSCENE_STARTMANNERHEIMLINE")
        {
			CutsceneCameraZoomOutAndIn(5);
			// Three seconds in, every unit of G_Cutscene_4 is fortified through the
			// t_CUTSCENE_FORFITYFRONT timer.
			StartTimer("t_CUTSCENE_FORFITYFRONT", 3);
			// Each next camera path is started from the second delegate of the previous MoveOnPath
			// call. This nests the sequence MannerheimLine_1, MannerheimLine_2, MannerheimLine_3,
			// GoToTrain and FollowTrain, with the train set moving as GoToTrain begins.
			cutsceneCamera.MoveOnPath("P_Cutscene_MannerheimLine_1", 5, 5, delegate() {

                StartTimer("t_CUTSCENE_CHATTERS_3", 2);
				cutsceneCamera.ZoomTo(1, 10);
				
				ServerUnit tower = GetUnitGroup("G_Cutscene_7").GetUnitByName("Cutscene_Tower");
				ServerUnit towed = GetUnitGroup("G_Cutscene_7").GetUnitByName("Cutscene_Towed");

                var rescue = new UnitCommand(UnitCommandType.RequestRescueTow) { targetUnit = towed };
				// Only after the tow request completes does the towing unit head for
				// L_Cutscene_RunningEnemyRemove_4.
				rescue.CompletionDelegate += delegate (ServerUnit u, UnitCommand y)
				{
                    MoveToLocation(tower, "L_Cutscene_RunningEnemyRemove_4");
				};
				tower.ExecuteCommand(rescue);

			}, delegate ()
			{
				MoveToLocation("G_Cutscene_1", "L_Cutscene_RunningEnemyRemove");
				MoveToLocation("G_Cutscene_2", "L_Cutscene_RunningEnemyRemove_2");

				cutsceneCamera.MoveOnPath("P_Cutscene_MannerheimLine_2", 0, 8, delegate ()
				{
					MoveToLocation("G_Cutscene_3", "L_Cutscene_RunningEnemyRemove_3");
				}, delegate ()
				{
					cutsceneCamera.MoveOnPath("P_Cutscene_MannerheimLine_3", 0, 2.5f, delegate ()
					{
						cutsceneCamera.TurnTo(-10, 2.5f);
					}, delegate ()
					{
						CutsceneStartTrain();

						cutsceneCamera.TurnTo(-50, 15f);
						cutsceneCamera.MoveOnPath("P_Cutscene_GoToTrain", 0, 5, delegate ()
						{
							cutsceneCamera.ZoomTo(0, 5);
						}, delegate ()
						{
							cutsceneCamera.MoveOnPath("P_Cutscene_FollowTrain", 0, 15);
							cutsceneCamera.ZoomTo(0.25f, 10);
							StartTimer("t_CUTSCENE_CHATTERS_2", 2);
						});
					});
				});
			});
		}
		else if (timerName == "t_CREATEOBJECTIVES")
        {
            // Completion of these two objectives is counted by OnObjectiveCompleted.
            CreateObjective<Addon3_SU03_Mannerheim_OBJ1>("addon3_su03_obj1");
            CreateObjective<Addon3_SU03_Mannerheim_OBJ2>("addon3_su03_obj2");
		}
		else if (timerName == "t_CUTSCENE_ENDCUTSCENE")
        {
			OnCutsceneEnded();
		}
		else if (timerName == "t_CUTSCENE_FORFITYFRONT")
		{
			foreach (ServerUnit unit in GetUnitGroup("G_Cutscene_4").units)
			{
				unit.state.isFortified = true;
			}
		}
	}

    private void OnCutsceneEnded()
    {
        float effectTime = 5;

        // Center "action" point
        List<ServerUnit> importantUnitsToCenterOver = new List<ServerUnit>(GetUnitGroup("G_player1_Core").units);
        importantUnitsToCenterOver.AddRange(GetUnitGroup("G_player1_Other").units);

        // The camera move, zoom and turn all run over the same five seconds. Clean-up waits for
        // the move's callback so the cutscene units vanish only once the camera sits over the
        // player's units.
        cutsceneCamera.MoveToPoint(MissionHelper.GetUnitsCenter(importantUnitsToCenterOver), effectTime, delegate ()
        {
            foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
            {
                if (unitGroup.name.Contains("Cutscene"))
                {
                    unitGroup.ShowUnitGroup(false);
                }
            }
            // Only the locomotive is erased here; the other train segments belong to the cutscene
            // groups hidden just above.
            trainUnits[0].ExecuteCommand(new UnitCommand(UnitCommandType.EraseSelf));

            DisableCameraCutsceneMode();

            StartTimer("t_CREATEOBJECTIVES", 1.5f);
        });
            

        cutsceneCamera.ZoomTo(1, effectTime);

        cutsceneCamera.TurnTo(0, effectTime);
    }

    internal void OnObjectiveCompleted(Objective objective)
    {
        objectivesCompleted += 1;
        // The second completion plays only the ending line and returns. When that chatter ends,
        // OnChatterEnded calls RatingsAndVictory. Any later completion falls through to the
        // per-objective lines.
        if (objectivesCompleted == 2)
        {
            MissionChatter(Portrait.SU_Commander, "addon3_su03_cmdr06_end");
            return;
        }

        // ToString of a runtime type gives its full name, so these comparisons match only if the
        // objective classes are declared without a namespace.
        string type = objective.objectiveLogic.GetType().ToString();

        if (type == "Addon3_SU03_Mannerheim_OBJ1")
        {
            MissionChatter(Portrait.SU_Commander, "addon3_su03_cmdr04");
        }
        else if (type == "Addon3_SU03_Mannerheim_OBJ2")
        {
            MissionChatter(Portrait.SU_Commander, "addon3_su03_cmdr05");
        }
    }

    internal override void OnChatterEnded()
    {
        // Dispatches on the code of the chatter that just finished, which is how several mission
        // steps wait for a voice line to end.
        string name = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
        if (name == "cmd_reinf")
        {
            if (actualReinforcementUnits != null)
            {
                SendMinimapWarning(MinimapWarningType.Reinforcement, MissionHelper.GetUnitsCenter(actualReinforcementUnits.units));
                actualReinforcementUnits = null;
            }
        }
        else if (name == "addon3_su03_cmdr06_end")
        {
            MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
        }
		else if (name == "addon3_su03_cmdr01_start")
        {
			// The end of this commander line moves the cutscene on to the Mannerheim line camera
			// sequence two seconds later.
			StartTimer("t_CUTSCENE_STARTMANNERHEIMLINE", 2f);
        }
    }
}
