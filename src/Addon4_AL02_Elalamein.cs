/*
 * Sets up a desert mission with four players on two teams, hides reinforcement, counterattack and
 * support groups, stores many groups in internal fields, and starts tank convoys and infantry
 * guard patrols. OnServerUpdate counts 20-frame cycles: on the first it hands the core and lure
 * groups to Player3 and hides them, after the title delay it starts the briefing and a chained
 * camera move, and on every cycle it can refuel the tank patrols. A startState value from 1 to 4
 * links the briefing lines, and each chatter end advances it until the cutscene ends and the first
 * objective is created.
 */
using UnityEngine;

public class Addon4_AL02_Elalamein : Mission
{
	/// <summary>
	/// Wrapped back to 0 every 20 frames, with missionTimerSec counting the completed cycles.
	/// </summary>
	internal ulong serverFrameCount;
	internal UnitGroup groupStrongPanzer;
	internal UnitGroup groupFolgore;
	internal UnitGroup counterAttack01Group;
	internal UnitGroup counterAttack02Group;
	internal UnitGroup counterAttack03Group;
	internal UnitGroup counterAttackStrGroup;
	internal UnitGroup groupCore;
	internal UnitGroup groupMines;
	internal UnitGroup groupP3AtRailway;

	internal UnitGroup groupTankPat1;
	internal UnitGroup groupTankPat2;
	internal UnitGroup groupTankPat3;
	internal UnitGroup defTank1;
	internal UnitGroup defTank2;
	internal UnitGroup defTank3;
	internal UnitGroup groupInfPat11;
	internal UnitGroup groupInfPat12;
	internal UnitGroup groupInfPat21;
	internal UnitGroup groupInfPat22;
	internal UnitGroup groupInfPat31;
	internal UnitGroup groupInfPat32;
	internal UnitGroup groupLuring;
	internal UnitGroup groupP3Luring;
	internal UnitGroup groupGEfront1;
	internal UnitGroup groupGEfront2;
	internal UnitGroup groupP3Patrol1;
	internal UnitGroup groupP3Patrol2;
	internal UnitGroup groupP3Patrol3;
	/// <summary>
	/// Compared by reference in OnUnitGroupWipedOut to set obj5GroupWiped once.
	/// </summary>
	UnitGroup obj5Group;
	internal bool obj5GroupWiped;
	internal ServerUnit hqUnit;
	/// <summary>
	/// While true, all three tank patrol groups are refueled on every 20-frame cycle, with no
	/// unit-type filter.
	/// </summary>
	internal bool refillTankFuel = true;

	private ulong missionTimerSec;

	/// <summary>
	/// Briefing stage: 1 before the first line, 2 and 3 while the two commander lines play, 4 once
	/// the objective exists.
	/// </summary>
	private int startState;
	public Unit[] navalTurrets;
	private static ServerCamera.ServerCameraDelegate arb;


	// Use this for initialization
	internal override void OnStart()
	{
		Debug.Log(string.Format("<color=white>Script: '{0}', General: {1}, Challenge: {2}, Easy mode: {3}.</color>\n",
		this, MetaGameSingleton<PlayerProfile>.instance.GetSelectedGeneral(), MetaGameSingleton<MetaGame>.instance.currentChallenge,
		MonoBehaviourSingleton<GameLogic>.instance.isEasyMode));

		// Setting mission date
		year = 1942;
		month = 10;

		// Setting victory time durations
		secondStarThreshold = 60000;
		thirdStarThreshold = 70000;

		startState = 1;

		// Diplomacy
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player4, TeamId.Team2);
		SetPlayerNation(PlayerId.Player1, Nation.Allied);
		SetPlayerNation(PlayerId.Player2, Nation.German);
		SetPlayerNation(PlayerId.Player3, Nation.Allied);
		SetPlayerNation(PlayerId.Player4, Nation.German);

		SetPlayerCountry(PlayerId.Player1, Country.GreatBritain);
		SetPlayerCountry(PlayerId.Player2, Country.Germany);
		SetPlayerCountry(PlayerId.Player3, Country.GreatBritain);
		SetPlayerCountry(PlayerId.Player4, Country.Italy);

		// Get default artillery
		ConfigureArtilleryBarrage(PlayerId.Player1, 50, 1, navalTurrets);

		// Hide units initially
		groupMines = GetUnitGroup("G_mines");
		ShowUnitGroup(groupMines, false);

		groupGEfront1 = GetUnitGroup("G_GE_front1");
		ShowUnitGroup(groupGEfront1, false);

		groupGEfront2 = GetUnitGroup("G_GE_front2");
		ShowUnitGroup(groupGEfront2, false);

		groupP3AtRailway = GetUnitGroup("G_p3atRailway");
		ShowUnitGroup(groupP3AtRailway, false);

		groupP3Patrol1 = GetUnitGroup("G_p3patrol1");
		ShowUnitGroup(groupP3Patrol1, false);

		groupP3Patrol2 = GetUnitGroup("G_p3patrol2");
		ShowUnitGroup(groupP3Patrol2, false);

		groupP3Patrol3 = GetUnitGroup("G_p3patrol3");
		ShowUnitGroup(groupP3Patrol3, false);

		// Get units
		groupTankPat1 = GetUnitGroup("G_TankPatrol-1");
		groupTankPat2 = GetUnitGroup("G_TankPatrol-2");
		groupTankPat3 = GetUnitGroup("G_TankPatrol-3");

		defTank1 = GetUnitGroup("G_defTank1");
		defTank2 = GetUnitGroup("G_defTank2");
		defTank3 = GetUnitGroup("G_defTank3");

		groupInfPat11 = GetUnitGroup("G_guard1-1");
		groupInfPat12 = GetUnitGroup("G_guard1-2");
		groupInfPat21 = GetUnitGroup("G_guard2-1");
		groupInfPat22 = GetUnitGroup("G_guard2-2");
		groupInfPat31 = GetUnitGroup("G_guard3-1");
		groupInfPat32 = GetUnitGroup("G_guard3-2");


		ShowUnitGroup("G_FolgoreChallenge", false);
		ShowUnitGroup("G_GreenDevilChallenge", false);

		groupStrongPanzer = GetUnitGroup("G_strongPanzers");
		ShowUnitGroup(groupStrongPanzer, false);

		groupP3Luring = GetUnitGroup("G_player3squad");
		ShowUnitGroup(groupP3Luring, false);

		groupLuring = GetUnitGroup("G_player_lure_squad");

		groupFolgore = GetUnitGroup("G_FolgoreSquad");
		// Folgore squad units and the HQ tent start invulnerable.
		foreach (ServerUnit unit in groupFolgore.units)
		{
			unit.state.isInvulnerable = true;
		}

		hqUnit = GetUnitByName("Field_HQ_tent_only_desertObj2");
		hqUnit.state.isInvulnerable = true;

		groupCore = GetUnitGroup("G_player1_Core");

		counterAttack01Group = GetUnitGroup("G_obj4Attack01");
		counterAttack02Group = GetUnitGroup("G_obj4Attack02");
		counterAttack03Group = GetUnitGroup("G_obj4Attack03");
		counterAttackStrGroup = GetUnitGroup("G_obj4AttackStrong");

		ShowUnitGroup(counterAttack01Group, false);
		ShowUnitGroup(counterAttack02Group, false);
		ShowUnitGroup(counterAttack03Group, false);
		ShowUnitGroup(counterAttackStrGroup, false);

		obj5Group = GetUnitGroup("G_obj5");

		// Each tank patrol convoy is paired with two infantry guard groups on their own patrol
		// paths.
		StartConvoyOnPath("G_TankPatrol-1", "P_TankPatrol1", 3f, 2f, MoveMode.Patrol, ConvoyOptions.FollowSpline);
		AttackMoveOnPath("G_guard1-1", "P_obj1guard1-1", MoveMode.Patrol);
		AttackMoveOnPath("G_guard1-2", "P_obj1guard1-2", MoveMode.Patrol);

		StartConvoyOnPath("G_TankPatrol-2", "P_TankPatrol2", 3f, 2f, MoveMode.Patrol, ConvoyOptions.FollowSpline);
		AttackMoveOnPath("G_guard2-1", "P_obj1guard2-1", MoveMode.Patrol);
		AttackMoveOnPath("G_guard2-2", "P_obj1guard2-2", MoveMode.Patrol);

		StartConvoyOnPath("G_TankPatrol-3", "P_TankPatrol3", 3f, 2f, MoveMode.Patrol, ConvoyOptions.FollowSpline);
		AttackMoveOnPath("G_guard3-1", "P_obj1guard3-1", MoveMode.Patrol);
		AttackMoveOnPath("G_guard3-2", "P_obj1guard3-2", MoveMode.Patrol);


		// Camera
		EnableCameraCutsceneMode();

		// Cutscene mode begins here and is turned off in OnChatterEnded at stage 3.
		cutsceneCamera.TurnTo(-45, 0.3f);
		cutsceneCamera.ZoomTo(0.3f, 0.3f);
		cutsceneCamera.isAllEnemyUnitVisible = true;
	}



	protected override void OnServerUpdate()
	{
		serverFrameCount++;
		if (serverFrameCount % 20 == 0)
		{
			serverFrameCount = 0;
			missionTimerSec++;
			// On the first cycle the core and lure groups are given to Player3 and hidden.
			if (missionTimerSec == 1)
			{

				SetPlayerForUnitGroup(groupCore, PlayerId.Player3);
				ShowUnitGroup(groupCore, false);

				SetPlayerForUnitGroup(groupLuring, PlayerId.Player3);
				ShowUnitGroup(groupLuring, false);

			}

			// startState makes the briefing start only once; with a titleDelaySec of 2 it fires on
			// cycle 5.
			if (startState == 1 && missionTimerSec == MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 3)
			{
				startState = 2;
				MissionChatter(Portrait.GB_Commander_desert, "a4al02commander01");

				// Zooming out starts a chain: CamZoomOutEnded moves to L_cameraMove1, then
				// CamMoveEnded turns the camera, ending in the empty CamTurnEnded.
				cutsceneCamera.ZoomTo(1, 3f, CamZoomOutEnded);

			}

			if (refillTankFuel)
			{
				foreach (ServerUnit unit in groupTankPat1.units)
				{
					unit.state.resources.fuel = 1f;
				}

				foreach (ServerUnit unit in groupTankPat2.units)
				{
					unit.state.resources.fuel = 1f;
				}

				foreach (ServerUnit unit in groupTankPat3.units)
				{
					unit.state.resources.fuel = 1f;
				}
			}
		}
	}


	private void CamZoomOutEnded()
	{
		cutsceneCamera.MoveToPoint(GetLocation("L_cameraMove1").position, 4, CamMoveEnded);
	}

	private void CamMoveEnded()
	{
		cutsceneCamera.TurnTo(1, 4, CamTurnEnded);
	}

	private static void CamTurnEnded()
	{
	}


	internal override void OnChatterEnded()
	{
		// Any chatter end advances the stage, whatever its code: stage 2 queues the second line,
		// and stage 3 removes the two detector dummies, leaves cutscene mode and creates the first
		// objective; stages 1 and 4 do nothing.
		if (startState == 2)
		{
			startState = 3;
			MissionChatter(Portrait.GB_Commander_desert, "a4al02commander02");
		}

		else if (startState == 3)
		{
			startState = 4;
			RemoveUnit(GetUnitByName("DetectorDummy3e1"));
			RemoveUnit(GetUnitByName("DetectorDummy3e2"));

			DisableCameraCutsceneMode();

			CreateObjective<Addon4_AL02_Elalamein_Obj1>("a4_al02_obj1", 0, 2);
		}
	}

	internal override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		//Obj5 win consequence
		if (!obj5GroupWiped && wipedGroup == obj5Group)
		{
			// Set only once, the first time the stored G_obj5 group itself is wiped out.
			obj5GroupWiped = true;
			Debug.Log("<color=yellow>Obj5 group wiped!</color>\n");
		}
	}

	/// <summary>
	/// Both overloads set hp to 0 on every unit in the group rather than removing the units; the
	/// string form looks the group up by name first.
	/// </summary>
	private static void KillGroup(UnitGroup ug)
	{
		foreach (ServerUnit unit in ug.units)
		{
			unit.state.hp = 0f;
		}
	}

	private void KillGroup(string groupName)
	{
		foreach (ServerUnit unit in GetUnitGroup(groupName).units)
		{
			unit.state.hp = 0f;
		}
	}
}
