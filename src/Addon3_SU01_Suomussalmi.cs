/*
 * Sets up and drives the mission. OnStart assigns teams, nations and unit groups, puts enemy
 * groups inside trenches, houses and nests, hides groups meant for later stages and starts a
 * camera cutscene. A chain of timers steps through the cutscene and ends by handing the core group
 * to Player1. OnServerUpdate turns server frames into a seconds counter that the objective classes
 * read through internal fields. When the core group reaches loc_PlayerStart, defeat is enabled and
 * the first objective is created ten timer ticks later. Reinforcement groups held by Player3 are
 * handed to Player1 as they reach their entry locations.
 */
using UnityEngine;


public class Addon3_SU01_Suomussalmi : global::Mission
{
	/// <summary>
	/// Counts server updates and is reset to 0 on every twentieth, so it stays between 0 and 19.
	/// Objectives that test % 20 == 0 act only when it is 0.
	/// </summary>
	internal ulong serverFrameCount;

	/// <summary>
	/// Incremented once per 20 server updates. Objectives compare against it for their delays.
	/// </summary>
	internal ulong missionTimerSec;
	/// <summary>
	/// Timer value at which the first objective starts; 0 means no start is pending.
	/// </summary>
	internal ulong missionStartDelay;

	internal int wipedOutRoadBlock1;
	internal int wipedOutRoadBlock2;
	internal int wipedOutRoadBlock3;

	/// <summary>
	/// Two cutscene riflemen, ordered to disarm mines when the core group arrives.
	/// </summary>
	internal ServerUnit cutsceneRifleM1;
	internal ServerUnit cutsceneRifleM2;

	/// <summary>
	/// Trench units cached for the third objective, which unloads their crews to release the
	/// roadblock groups.
	/// </summary>
	internal ServerUnit unitTrench1;
	internal ServerUnit unitTrench2;
	internal ServerUnit unitTrench3;
	internal ServerUnit unitTrench4;
	internal ServerUnit unitTrench5;
    internal ServerUnit unitTrench6;

    internal override void OnStart()
	{
        // Score thresholds for the second and third star.
        secondStarThreshold = 6500;
        thirdStarThreshold = 8500;

		// Defeat stays off until the core group reaches loc_PlayerStart, where it is switched on.
		MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;

		//Players
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		// Player3 shares Player1's team, nation and country, and holds the reinforcement groups
		// until they arrive.
		SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player4, TeamId.Team1);

		SetPlayerNation(PlayerId.Player1, Nation.Russian);
		SetPlayerNation(PlayerId.Player2, Nation.German);
		SetPlayerNation(PlayerId.Player3, Nation.Russian);
		SetPlayerNation(PlayerId.Player4, Nation.German);

		SetPlayerCountry(PlayerId.Player1, Country.SovietUnion);
		SetPlayerCountry(PlayerId.Player2, Country.Finland);
		SetPlayerCountry(PlayerId.Player3, Country.SovietUnion);
		SetPlayerCountry(PlayerId.Player4, Country.Finland);

		// Reinforcement groups are first given to Player1 and InitSkills is called. The same
		// groups are then moved to Player3 below, and the arrival handlers give each one back to
		// Player1.
		SetPlayerForUnitGroup("G_player1_Core",PlayerId.Player1);
		SetPlayerForUnitGroup("G_player1_reinf1",PlayerId.Player1);
		SetPlayerForUnitGroup("G_player1_reinf2",PlayerId.Player1);
		SetPlayerForUnitGroup("G_player1_reinf1_a",PlayerId.Player1);
		SetPlayerForUnitGroup("G_player1_reinf2_a",PlayerId.Player1);
		MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();
		
        SetPlayerForUnitGroup("G_player1_Core",PlayerId.Player3);
		SetPlayerForUnitGroup("G_player1_reinf1",PlayerId.Player3);
		SetPlayerForUnitGroup("G_player1_reinf2",PlayerId.Player3);
		SetPlayerForUnitGroup("G_player1_reinf1_a",PlayerId.Player3);
		SetPlayerForUnitGroup("G_player1_reinf2_a",PlayerId.Player3);

		// The core group walks to loc_PlayerStart during the cutscene; its arrival there starts
		// the mission proper.
		MoveToLocation("G_player1_Core", "loc_PlayerStart", MoveMode.EdgeWalk);	

		// Puts each of nine riflemen, FIN_rifleman_nest_0 to _8, into the nest with the same
		// suffix.
		for (int i = 0; i < 9; i++)
		{

			TeleportUnitInUnit(GetUnitByName("FIN_rifleman_nest_" + i), GetUnitByName("Finn_MGnest_" + i));
		    
		}
		unitTrench1 = GetUnitByName("Trench1");
		unitTrench2 = GetUnitByName("Trench2");
		unitTrench3 = GetUnitByName("Trench3");
		unitTrench4 = GetUnitByName("Trench4");
		unitTrench5 = GetUnitByName("Trench5");
		unitTrench6 = GetUnitByName("Trench6");
		
		// Each roadblock group starts inside a trench. The third objective unloads Trench1 to
		// Trench6 to release them; Trench7 to Trench9 are not cached.
		TeleportGroupInUnit("G_p2_roadblock1", GetUnitByName("Trench2"));
			
		TeleportGroupInUnit("G_p2_roadblock1b", GetUnitByName("Trench1"));
		
		TeleportGroupInUnit("G_p2_roadblock2", GetUnitByName("Trench4"));
		
		TeleportGroupInUnit("G_p2_roadblock2b", GetUnitByName("Trench3"));
		
		TeleportGroupInUnit("G_p2_roadblock3", GetUnitByName("Trench6"));
		
		TeleportGroupInUnit("G_p2_roadblock3b", GetUnitByName("Trench5"));
		
		TeleportGroupInUnit("G_p2_roadblock4", GetUnitByName("Trench7"));
		
		TeleportGroupInUnit("G_p2_roadblock4a", GetUnitByName("Trench8"));
		
		TeleportGroupInUnit("G_p2_roadblock4b", GetUnitByName("Trench9"));

		// All four riflemen are loaded into the same vehicle.
		TeleportUnitInUnit(GetUnitByName("SU_rifle_koms1"), GetUnitByName("SU_T-20_Komsomolets"));
		TeleportUnitInUnit(GetUnitByName("SU_rifle_koms2"), GetUnitByName("SU_T-20_Komsomolets"));
		TeleportUnitInUnit(GetUnitByName("SU_rifle_koms3"), GetUnitByName("SU_T-20_Komsomolets"));
		TeleportUnitInUnit(GetUnitByName("SU_rifle_koms4"), GetUnitByName("SU_T-20_Komsomolets"));

		TeleportGroupInUnit("G_p2_village_def1", GetUnitByName("Trench12"));
		TeleportGroupInUnit("G_p2_village_def2", GetUnitByName("Trench11"));
		TeleportGroupInUnit("G_p2_village_def9", GetUnitByName("Finn_House02"));
		TeleportGroupInUnit("G_p2_village_def3", GetUnitByName("Trench10"));
		TeleportGroupInUnit("G_p2_village_def4", GetUnitByName("Trench15"));
		TeleportGroupInUnit("G_p2_village_def5", GetUnitByName("Trench14"));
		TeleportGroupInUnit("G_p2_village_def6", GetUnitByName("Trench13"));
		TeleportGroupInUnit("G_p2_village_def7", GetUnitByName("Finn_House01"));
		TeleportGroupInUnit("G_p2_village_def8", GetUnitByName("Finn_House02_tv1"));
		
		// Groups hidden here are revealed later; for example, the third objective shows the
		// roadblock4 groups and G_player1_reinf1.
		ShowUnitGroup("G_player1_reinf1", false);
		ShowUnitGroup("G_player1_reinf2", false);
		ShowUnitGroup("G_player1_reinf1_a", false);
		ShowUnitGroup("G_player1_reinf2_a", false);
		ShowUnitGroup("G_p2_roadblock4", false);
		ShowUnitGroup("G_p2_roadblock4a", false);
		ShowUnitGroup("G_p2_roadblock4b", false);
		ShowUnitGroup("G_p2_obj4_def1", false);
		ShowUnitGroup("G_p2_obj4_def2", false);
		ShowUnitGroup("G_p2_obj4_def3", false);	
		ShowUnitGroup("G_p2_village_reinf2", false);
		ShowUnitGroup("G_p2_village_reinf3", false);
		ShowUnitGroup("G_p2_artillery", false);
		
		ShowUnitGroup("G_p2_village_def1", false);
		ShowUnitGroup("G_p2_village_def2", false);
		ShowUnitGroup("G_p2_village_def3", false);
		ShowUnitGroup("G_p2_village_def4", false);
		ShowUnitGroup("G_p2_village_def5", false);
		ShowUnitGroup("G_p2_village_def6", false);
		ShowUnitGroup("G_p2_village_def7", false);
		ShowUnitGroup("G_p2_village_def8", false);
		ShowUnitGroup("G_p2_village_def9", false);
		ShowUnitGroup("G_p2_village_freelancer", false);
		
		// Challenge groups start hidden. Only the first challenge shows group 1 here, and the
		// third objective shows group 2.
		ShowUnitGroup("G_challenge_mode_1", false);
		ShowUnitGroup("G_challenge_mode_2", false);
		ShowUnitGroup("G_challenge_mode_3", false);
		ShowUnitGroup("G_challenge_mode_4", false);
		ShowUnitGroup("G_challenge_mode_5", false);

		cutsceneRifleM1 = GetUnitByName("SU_rifle_m1");
		cutsceneRifleM2 = GetUnitByName("SU_rifle_m2");

		if (GetCurrentChallenge() == ChallengeType.First)
			ShowUnitGroup("G_challenge_mode_1", true);

		skipCutsceneInEditor = false;
		StartCutscene();
	}

	/// <summary>
	/// Enters camera cutscene mode. The 0.1-second timer starts the chain handled in OnTimerEnded.
	/// </summary>
	void StartCutscene()
	{
		EnableCameraCutsceneMode();

		cutsceneCamera.TurnTo(125.0f);
		cutsceneCamera.ZoomTo(0.0f);

		cutsceneCamera.MoveOnPath("P_cutscene_camera", 0.0f, 14.0f);
		StartTimer("t_CUTSCENE_PART1", 0.1f);
	}

	/// <summary>
	/// Places the core group at L_start in formation and hands it to Player1.
	/// </summary>
	void SkipCutscene()
	{
		MoveToLocation("G_player1_Core", "L_start");
		TeleportGroupInFormation("G_player1_Core", "L_start");

		SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
	}

    /// <summary>
    /// Cutscene timeline, measured from StartCutscene: part 1 at 0.1 s starts the turn, part 2 at
    /// 9.1 s zooms, and the end at 14.1 s returns control.
    /// </summary>
    internal override void OnTimerEnded(string timerName)
	{
		if (timerName == "t_CUTSCENE_PART1")
		{
			cutsceneCamera.TurnTo(0.0f, 11.0f);

			StartTimer("t_CUTSCENE_PART2", 9.0f);
			StartTimer("t_CUTSCENE_END", 14.0f);
		}

		if (timerName == "t_CUTSCENE_PART2")
		{

			cutsceneCamera.ZoomTo(1.0f, 5);
		}

		if (timerName == "t_CUTSCENE_END")
		{
			// Hands the core group to Player1 and leaves cutscene camera mode.
			SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);

			DisableCameraCutsceneMode();
		}
	}

	protected override void OnServerUpdate()
	{
		// One update in twenty counts as a timer tick; the other nineteen return early.
		this.serverFrameCount++;

		if (this.serverFrameCount % 20 != 0 )
		{
			return;
		}

		this.serverFrameCount = 0;

		this.missionTimerSec++;

		// Once the start delay is set, the first objective begins on the tick whose timer equals
		// it. Resetting the delay to 0 makes this fire only once.
		if (this.missionStartDelay > 0)
		{
			if (this.missionStartDelay == this.missionTimerSec)
			{
				this.missionStartDelay = 0;
				CreateObjective<Addon3_SU01_Suomussalmi_Obj1>("a3_su01_obj_01");
				MissionChatter(Portrait.SU_Commander, "a3_su01_cmdr_01");
			}
		}
	}

    internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		//******* PLAYER ARRIVES *********

		if (unit.unitGroup != null && locationName == "loc_PlayerStart" && unit.unitGroup.name == "G_player1_Core")
		{
			// Only the core group reaching loc_PlayerStart gets here. The location is deactivated
			// and disabled, so this block runs once.
			GetLocation(locationName).activeLocation = false;
			
			
			// The first objective starts ten ticks from now. For example, arrival at timer 37
			// gives 47, which OnServerUpdate then matches.
			this.missionStartDelay = this.missionTimerSec + 10;
			MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = true;

			// Each cutscene rifleman is ordered to disarm one mine.
			UnitCommand command = new UnitCommand(UnitCommandType.DisarmMine);
			command.targetUnit = GetUnitByName("Mine_cutscene2");
			cutsceneRifleM1.ExecuteCommand(command);

			command = new UnitCommand(UnitCommandType.DisarmMine);
			command.targetUnit = GetUnitByName("Mine_cutscene1");
			cutsceneRifleM2.ExecuteCommand(command);
			
			SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);

			
			DisableLocation(locationName);
		}


		//******** PLAYER REINFORCEMENTS ARRIVES ********

		if (unit.state.player == PlayerId.Player3)
		{
			// Only units held by Player3 are checked. The first group to reach each entry location
			// leaves it enabled, so the matching _a group can arrive there later; the _a arrivals
			// disable the location.
			if (locationName == "loc_PlayerReinf1" && unit.unitGroup.name == "G_player1_reinf1")
			{
				GetLocation(locationName).activeLocation = false;
				
				// Ownership goes back to Player1 on arrival.
				SetPlayerForUnitGroup(unit.unitGroup.name, PlayerId.Player1);
				SendMinimapWarning(MinimapWarningType.Reinforcement, locationName);
				MissionChatter(Portrait.SU_Sergeant, "a3_su01_srgnt_05");
			}

			if (locationName == "loc_PlayerReinf2" && unit.unitGroup.name == "G_player1_reinf2")
			{
				GetLocation(locationName).activeLocation = false;
				
				SetPlayerForUnitGroup(unit.unitGroup.name, PlayerId.Player1);
				SendMinimapWarning(MinimapWarningType.Reinforcement, locationName);

				MissionChatter(Portrait.SU_Sergeant, "a3_su01_srgnt_06");
			}

			if (locationName == "loc_PlayerReinf1" && unit.unitGroup.name == "G_player1_reinf1_a")
			{
				GetLocation(locationName).activeLocation = false;
				
				SetPlayerForUnitGroup(unit.unitGroup.name, PlayerId.Player1);
				SendMinimapWarning(MinimapWarningType.Reinforcement, locationName);

				MissionChatter(Portrait.SU_Sergeant, "a3_su01_srgnt_07");
				
				DisableLocation(locationName);
			}

			if (locationName == "loc_PlayerReinf2" && unit.unitGroup.name == "G_player1_reinf2_a")
			{
				GetLocation(locationName).activeLocation = false;
				
				SetPlayerForUnitGroup(unit.unitGroup.name, PlayerId.Player1);
				SendMinimapWarning(MinimapWarningType.Reinforcement, locationName);

				MissionChatter(Portrait.SU_Sergeant, "a3_su01_srgnt_08");
				
				DisableLocation(locationName);
			}
		}
	}
}
