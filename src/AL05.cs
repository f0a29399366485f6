/*
 * Sets up a mission with teams, nations, garrisoned buildings and hidden groups, then runs a clock
 * from server updates. OnServerUpdate turns every 20 server frames into one tick of
 * missionTimerSec and schedules the intro from MissionHelper's titleDelaySec. During the intro the
 * core group belongs to Player3. The end of chatter al05_cmdr02 gives the core back to Player1,
 * enables player defeat and starts AL05_Obj1. Other handlers add one-time flavour chatter, a timed
 * gate attack, and on the First challenge they zero the hp of abandoned German units.
 */
using UnityEngine;

public class AL05 : Mission
{
	private const int OBJ1_START_SEC = 1;

	internal ulong serverFrameCount;

	internal ulong missionTimerSec;

	private ServerUnit unitToTeleport;

	private ServerUnit buildingToTeleport;

	private ServerUnit eliteTank;

	internal ulong ambushTimer;

	private int objState;

	private bool artilleryFlavour;

	internal bool coreArrived;

	internal override void OnStart()
	{
		year = 1945;
		month = 2;
		secondStarThreshold = 16500;
		thirdStarThreshold = 21000;

		// Player1 and Player3 share Team1 and the Allied nation, and Player2 is German on Team2.
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
		SetPlayerNation(PlayerId.Player1, Nation.Allied);
		SetPlayerNation(PlayerId.Player2, Nation.German);
		SetPlayerNation(PlayerId.Player3, Nation.Allied);

		MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();
		MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;

		// Player3 holds these groups until OnChatterEnded returns the core to Player1; within this
		// class the reinforcement groups stay with Player3.
		SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);
		SetPlayerForUnitGroup("G_p1Reinf1", PlayerId.Player3);
		SetPlayerForUnitGroup("G_p1Reinf2", PlayerId.Player3);

		// The Pershing leaves the core group and joins G_p1Reinf2, which is hidden below, so it is
		// not part of the starting force.
		eliteTank = GetUnitGroup("G_player1_Core").GetUnitByName("US_M26-Pershing");
		GetUnitGroup("G_player1_Core").RemoveUnit(eliteTank);
		GetUnitGroup("G_p1Reinf2").AddUnit(eliteTank, true);

		unitToTeleport = GetUnitByName("GE_sniper");
		buildingToTeleport = GetUnitByName("Tower_03_Sniper");
		TeleportUnitInUnit(unitToTeleport, buildingToTeleport, false);

		// Units are looked up by name within the given group, so a repeated name such as "GE_mg
		// (6)" in different groups refers to different units. G_p2_Def3 is spread over three
		// buildings.
		GarrisonBuilding("Foxhole1", "G_p2_Def1a", "GE_mg");
		GarrisonBuilding("Obj1_Bunker2", "G_p2_Def1b", "GE_mg (2)");
		GarrisonBuilding("Obj2a_Bunker", "G_p2_Def2a", "GE_mg (4)", "GE_mg (5)", "GE_mg (6)");
		GarrisonBuilding("Obj2b_Bunker", "G_p2_Def2b", "GE_mg (8)", "GE_mg (9)", "GE_mg (10)");
		GarrisonBuilding("Obj2c_Bunker", "G_p2_Def2c", "GE_mg (6)", "GE_mg (7)", "GE_mg (8)");
		GarrisonBuilding("FreeDef1_Bunker", "G_p2_FreeDef1", "GE_mg", "GE_mg (1)", "GE_mg (2)");
		GarrisonBuilding("FreeDef2_Bunker", "G_p2_FreeDef2", "GE_mg (3)", "GE_mg (4)", "GE_mg (5)", "GE_mg (6)", "GE_rocket", "GE_rocket (1)");
		GarrisonBuilding("FreeDef3_Bunker", "G_p2_FreeDef3", "GE_mg (3)", "GE_mg (4)", "GE_mg (5)", "GE_mg (6)", "GE_rocket (2)", "GE_rocket (3)");
		GarrisonBuilding("Def3_Tower", "G_p2_Def3", "GE_mg", "GE_mg (1)", "GE_mg (2)", "GE_rocket");
		GarrisonBuilding("Def3_Tower_1", "G_p2_Def3", "GE_mg (4)", "GE_mg (5)", "GE_rocket (1)", "GE_mg (7)");
		GarrisonBuilding("Block_House_01", "G_p2_Def3", "GE_mg (6)", "GE_mg (8)", "GE_rifle", "GE_rifle (1)", "GE_rocket (2)");

		// Groups hidden at start; AL05_Obj2 later reveals G_p2_Free6 and G_p2_Ambush1.
		string[] hiddenGroups =
		{
			"G_p1Reinf1",
			"G_p1Reinf2",
			"G_p2_RidgeArt1",
			"G_p2_RidgeArt2",
			"G_p2_RidgeArt3",
			"G_p2_Free6",
			"G_p2_Ambush1",
			"G_p2_Spotter3"
		};
		foreach (string groupName in hiddenGroups)
		{
			ShowUnitGroup(groupName, false);
		}

		objState++;
	}

	/// <summary>
	/// This reuses buildingToTeleport and unitToTeleport as scratch fields, so after each call they
	/// hold the last building and unit handled.
	/// </summary>
	private void GarrisonBuilding(string buildingName, string groupName, params string[] unitNames)
	{
		buildingToTeleport = GetUnitByName(buildingName);
		foreach (string unitName in unitNames)
		{
			unitToTeleport = GetUnitGroup(groupName).GetUnitByName(unitName);
			TeleportUnitInUnit(unitToTeleport, buildingToTeleport, false);
		}
	}

	internal override void OnUnitAbandoned(ServerUnit unit)
	{
		if (GetCurrentChallenge() == ChallengeType.First && unit.state.player == PlayerId.Player2)
		{
			unit.state.hp = 0f;
		}
	}

	internal override void OnChatterEnded()
	{
		// Only the end of al05_cmdr02 triggers the handover; the endings of cmdr01 and cmdr03 pass
		// through.
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "al05_cmdr02")
		{
			this.CreateObjective<AL05_Obj1>("al05_obj1", new object[0]);
			SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
			MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = true;
		}
	}

	internal override void OnUnitGotInCombat(ServerUnit unit)
	{
		// artilleryFlavour limits the sergeant line to the first combat event from G_p2_RidgeArt1.
		if (!artilleryFlavour && unit.unitGroup != null && unit.unitGroup.name == "G_p2_RidgeArt1")
		{
			MissionChatter(Portrait.US_Sergeant, "al05_serg03", 0f, 2f, MissionVoiceMode.Normal);
			artilleryFlavour = true;
		}
	}

	protected override void OnServerUpdate()
	{
		// serverFrameCount runs from 1 to 20 and is reset at 20, so missionTimerSec advances once
		// every 20 updates.
		serverFrameCount++;
		if (serverFrameCount % 20 != 0)
		{
			return;
		}

		serverFrameCount = 0;
		missionTimerSec++;

		ulong titleDelaySec = MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec;
		// Worked example: with titleDelaySec 3, the core moves to L_starter at second 5 and the
		// three commander lines are requested at second 8.
		if (missionTimerSec == titleDelaySec + 2)
		{
			MoveToLocation("G_player1_Core", "L_starter", MoveMode.EdgeWalk, null, -1);
		}
		if (missionTimerSec == titleDelaySec + 5)
		{
			MissionChatter(Portrait.US_Commander, "al05_cmdr01", 0f, 2f, MissionVoiceMode.Normal);
			MissionChatter(Portrait.US_Commander, "al05_cmdr02", 0f, 2f, MissionVoiceMode.Normal);
			MissionChatter(Portrait.US_Commander, "al05_cmdr03", 0f, 2f, MissionVoiceMode.Normal);
		}
		// An ambushTimer of 0 never fires. Any other value sends G_p2_FreeDef1 against the gate
		// when the clock reaches it.
		if (missionTimerSec != 0 && missionTimerSec == ambushTimer)
		{
			AttackMoveToLocation("G_p2_FreeDef1", "L_obj3_Gate", MoveMode.Normal, null);
		}
	}
}
