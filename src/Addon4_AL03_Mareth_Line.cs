/*
 * Runs a scripted mission. On start it assigns the four players to two sides, sorts buildings into
 * trench and bunker lists, puts named defenders into named structures, hides later unit groups and
 * plays an intro camera sequence driven by chained timers. When the commander line that ends the
 * intro finishes, OnChatterEnded creates the first objective. The objective classes read this
 * object's fields, such as serverFrameCount, snipers, bunkers, Morris1 and beachHeadPoint. Server
 * updates are throttled to one tick per 20 frames. On its first pass a tick hands reinforcement
 * groups to Player3, and on every pass it sends Player2 infantry into trenches when a tracked
 * Player1 air unit nears its target.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Addon4_AL03_Mareth_Line : Mission
{
	/// <summary>
	/// Counts server frames and is reset to 0 every 20th frame. The objective classes gate their
	/// own updates on this value being a multiple of 20, so this reset also sets their rhythm.
	/// </summary>
	internal ulong serverFrameCount;

	/// <summary>
	/// Counts 20-frame ticks since the mission started, not real seconds, so a value of 6 means 120
	/// server frames have passed.
	/// </summary>
	internal ulong missionTimerSec;

	internal bool defeatCheck;

	/// <summary>
	/// Index of the location where the last scripted charge went off. The first objective writes
	/// it, and the second objective reads it to place reinforcements before writing its own index.
	/// </summary>
	internal int beachHeadPoint;

	/// <summary>
	/// Becomes true after the first tick, so the group handover in OnServerUpdate runs once.
	/// </summary>
	private bool firstFrame;

	/// <summary>
	/// The transports are cached at start so the second objective can stop them by reference.
	/// </summary>
	internal ServerUnit Morris1;

	internal ServerUnit Morris2;

	/// <summary>
	/// Holds Player1 air units that were called in and have not yet reached their target.
	/// OnAirCalled fills it, and AirBombersCheck or OnUnitDied empties it.
	/// </summary>
	internal List<ServerUnit> airBombers = new List<ServerUnit>();

	/// <summary>
	/// Trenches must be buildings, while bunkers take any unit whose name contains _Moats_. The
	/// first objective fills bunkers in this list order.
	/// </summary>
	internal List<ServerUnit> trenches = new List<ServerUnit>();

	internal List<ServerUnit> bunkers = new List<ServerUnit>();

	internal List<ServerUnit> snipers = new List<ServerUnit>();

	internal override void OnStart()
	{
		// Defeat stays off during setup and the intro; the first objective turns it back on.
		MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;
		secondStarThreshold = 48000;
		thirdStarThreshold = 52000;
		year = 1943;
		month = 3;
		// Players 1, 3 and 4 share Team1 as British Allies, and Player2 alone is German. The cover
		// logic relies on this when it filters for Player2 infantry.
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player4, TeamId.Team1);
		SetPlayerNation(PlayerId.Player1, Nation.Allied);
		SetPlayerNation(PlayerId.Player2, Nation.German);
		SetPlayerNation(PlayerId.Player3, Nation.Allied);
		SetPlayerNation(PlayerId.Player4, Nation.Allied);
		SetPlayerCountry(PlayerId.Player1, Country.GreatBritain);
		SetPlayerCountry(PlayerId.Player2, Country.Germany);
		SetPlayerCountry(PlayerId.Player3, Country.GreatBritain);
		SetPlayerCountry(PlayerId.Player4, Country.GreatBritain);
		MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();
		// Both lists must be built before any objective runs, since the first objective indexes
		// bunkers and the cover check scans trenches.
		foreach (ServerUnit activeServerUnit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
		{
			if (activeServerUnit.prototype.IsBuilding() && activeServerUnit.name.Contains("Trench"))
			{
				trenches.Add(activeServerUnit);
			}
			if (activeServerUnit.name.Contains("_Moats_"))
			{
				bunkers.Add(activeServerUnit);
			}
		}
		// Each named defender is placed inside its named trench or bunker by exact name, so these
		// strings must match the unit names in the map.
		TeleportUnitInUnit(GetUnitByName("IT_mg_desert_4_1_1"), GetUnitByName("Trench4_1_1"));
		TeleportUnitInUnit(GetUnitByName("IT_rifleman_desert_4_1_2"), GetUnitByName("Trench4_1_1"));
		TeleportUnitInUnit(GetUnitByName("IT_rifleman_desert_4_1_3"), GetUnitByName("Trench4_1_1"));
		TeleportUnitInUnit(GetUnitByName("IT_rifleman_desert_4_1_4"), GetUnitByName("Trench4_1_1"));
		TeleportUnitInUnit(GetUnitByName("IT_mortar_desert_4_1_1"), GetUnitByName("Trench4_1_2"));
		TeleportUnitInUnit(GetUnitByName("IT_rifleman_desert_4_1_5"), GetUnitByName("Trench4_1_2"));
		TeleportUnitInUnit(GetUnitByName("IT_rifleman_desert_4_1_6"), GetUnitByName("Trench4_1_2"));
		TeleportUnitInUnit(GetUnitByName("IT_rifleman_desert_4_1_7"), GetUnitByName("Trench4_1_2"));
		TeleportUnitInUnit(GetUnitByName("IT_mg_desert_4_1_2"), GetUnitByName("Africa_Bunker_4_1_3"));
		TeleportUnitInUnit(GetUnitByName("IT_mg_desert_4_1_3"), GetUnitByName("Africa_Bunker_4_1_3"));
		TeleportUnitInUnit(GetUnitByName("IT_mg_desert_4_1_4"), GetUnitByName("Africa_Bunker_4_1_3"));
		TeleportUnitInUnit(GetUnitByName("IT_mg_desert_4_1_5"), GetUnitByName("Africa_Bunker_4_1_3"));
		TeleportUnitInUnit(GetUnitByName("IT_mg_desert_4_1_6"), GetUnitByName("Africa_Bunker_4_1_4"));
		TeleportUnitInUnit(GetUnitByName("IT_mg_desert_4_1_7"), GetUnitByName("Africa_Bunker_4_1_4"));
		TeleportUnitInUnit(GetUnitByName("IT_mg_desert_4_1_8"), GetUnitByName("Africa_Bunker_4_1_4"));
		TeleportUnitInUnit(GetUnitByName("IT_mg_desert_4_1_9"), GetUnitByName("Africa_Bunker_4_1_4"));
		TeleportUnitInUnit(GetUnitByName("IT_mg_desert_4_2_1"), GetUnitByName("Africa_Bunker_4_2_1"));
		TeleportUnitInUnit(GetUnitByName("IT_mg_desert_4_2_2"), GetUnitByName("Africa_Bunker_4_2_1"));
		TeleportUnitInUnit(GetUnitByName("IT_mg_desert_4_2_3"), GetUnitByName("Africa_Bunker_4_2_1"));
		TeleportUnitInUnit(GetUnitByName("IT_mg_desert_4_2_4"), GetUnitByName("Africa_Bunker_4_2_1"));
		TeleportUnitInUnit(GetUnitByName("IT_mortar_desert_4_2_1"), GetUnitByName("Trench4_2_1"));
		TeleportUnitInUnit(GetUnitByName("IT_rifleman_desert_4_2_1"), GetUnitByName("Trench4_2_1"));
		TeleportUnitInUnit(GetUnitByName("IT_rifleman_desert_4_2_2"), GetUnitByName("Trench4_2_1"));
		TeleportUnitInUnit(GetUnitByName("IT_rifleman_desert_4_2_3"), GetUnitByName("Trench4_2_1"));
		TeleportUnitInUnit(GetUnitByName("IT_mg_desert_5_1_1"), GetUnitByName("Trench5_1_1"));
		TeleportUnitInUnit(GetUnitByName("IT_rifleman_desert_5_1_1"), GetUnitByName("Trench5_1_1"));
		TeleportUnitInUnit(GetUnitByName("IT_medic_desert_5_1_1"), GetUnitByName("Trench5_1_1"));
		TeleportUnitInUnit(GetUnitByName("IT_mg_desert_5_1_2"), GetUnitByName("Trench5_1_2"));
		TeleportUnitInUnit(GetUnitByName("IT_rifleman_desert_5_1_2"), GetUnitByName("Trench5_1_2"));
		TeleportUnitInUnit(GetUnitByName("IT_mg_desert_5_1_3"), GetUnitByName("Trench5_1_2"));
		TeleportUnitInUnit(GetUnitByName("IT_rifleman_desert_5_1_3"), GetUnitByName("Trench5_1_2"));
		TeleportUnitInUnit(GetUnitByName("IT_mg_desert_5_1_4"), GetUnitByName("Trench5_1_3"));
		TeleportUnitInUnit(GetUnitByName("IT_rifleman_desert_5_1_4"), GetUnitByName("Trench5_1_3"));
		TeleportUnitInUnit(GetUnitByName("IT_mortar_desert_5_1_1"), GetUnitByName("Trench5_1_3"));
		TeleportUnitInUnit(GetUnitByName("IT_rifleman_desert_5_1_5"), GetUnitByName("Trench5_1_3"));
		TeleportUnitInUnit(GetUnitByName("IT_rifleman_desert_6_1_1"), GetUnitByName("Trench6_1_1"));
		TeleportUnitInUnit(GetUnitByName("IT_rifleman_desert_6_1_2"), GetUnitByName("Trench6_1_1"));
		TeleportUnitInUnit(GetUnitByName("IT_rifleman_desert_6_1_3"), GetUnitByName("Trench6_1_1"));
		TeleportUnitInUnit(GetUnitByName("IT_rifleman_desert_6_1_4"), GetUnitByName("Trench6_1_2"));
		TeleportUnitInUnit(GetUnitByName("IT_mg_desert_6_1_1"), GetUnitByName("Trench6_1_2"));
		TeleportUnitInUnit(GetUnitByName("IT_mg_desert_6_2_1"), GetUnitByName("Africa_Bunker_6_2_1"));
		TeleportUnitInUnit(GetUnitByName("IT_mg_desert_6_2_2"), GetUnitByName("Africa_Bunker_6_2_1"));
		TeleportUnitInUnit(GetUnitByName("IT_mg_desert_6_2_3"), GetUnitByName("Africa_Bunker_6_2_1"));
		TeleportUnitInUnit(GetUnitByName("IT_mg_desert_6_2_4"), GetUnitByName("Africa_Bunker_6_2_2"));
		TeleportUnitInUnit(GetUnitByName("IT_mg_desert_6_2_5"), GetUnitByName("Africa_Bunker_6_2_2"));
		TeleportUnitInUnit(GetUnitByName("IT_mg_desert_6_2_6"), GetUnitByName("Africa_Bunker_6_2_2"));
		TeleportUnitInUnit(GetUnitByName("IT_rifleman_desert_6_3_1"), GetUnitByName("Trench6_3_1"));
		TeleportUnitInUnit(GetUnitByName("IT_rifleman_desert_6_3_2"), GetUnitByName("Trench6_3_1"));
		TeleportUnitInUnit(GetUnitByName("IT_rifleman_desert_6_3_3"), GetUnitByName("Trench6_3_1"));
		TeleportUnitInUnit(GetUnitByName("IT_mortar_desert_6_3_1"), GetUnitByName("Trench6_3_1"));
		TeleportUnitInUnit(GetUnitByName("IT_rifleman_desert_6_3_4"), GetUnitByName("Trench6_3_2"));
		TeleportUnitInUnit(GetUnitByName("IT_rifleman_desert_6_3_5"), GetUnitByName("Trench6_3_2"));
		TeleportUnitInUnit(GetUnitByName("IT_rifleman_desert_6_3_6"), GetUnitByName("Trench6_3_2"));
		TeleportUnitInUnit(GetUnitByName("IT_mortar_desert_6_3_2"), GetUnitByName("Trench6_3_2"));
		// Each player group is loaded into its own transport before the intro starts.
		TeleportGroupInUnit("G_player1_transp_A", GetUnitByName("GB_transp_Morris_desert_A"));
		TeleportGroupInUnit("G_player1_transp_B", GetUnitByName("GB_transp_Morris_desert_B"));
		TeleportGroupInUnit("G_player1_transp_1", GetUnitByName("GB_transp_Morris_desert_1"));
		TeleportGroupInUnit("G_player1_transp_2", GetUnitByName("GB_transp_Morris_desert_2"));
		TeleportGroupInUnit("G_player1_transp_3", GetUnitByName("GB_transp_Morris_desert_3"));
		TeleportGroupInUnit("G_player1_transp_4", GetUnitByName("GB_transp_Morris_desert_4"));
		// These groups are hidden from the start of the mission.
		ShowUnitGroup("G_P2_Obj3_1", show: false);
		ShowUnitGroup("G_P2_Obj3_2", show: false);
		ShowUnitGroup("G_P2_Obj3_3", show: false);
		ShowUnitGroup("G_player1_reinf2", show: false);
		ShowUnitGroup("G_P2_Obj4_center", show: false);
		ShowUnitGroup("G_P2_Obj4_1", show: false);
		ShowUnitGroup("G_P2_Obj4_1_Support", show: false);
		ShowUnitGroup("G_P2_Obj4_2", show: false);
		ShowUnitGroup("G_P2_Obj4_2_Support", show: false);
		ShowUnitGroup("G_P2_Obj4_Flank", show: false);
		ShowUnitGroup("G_P2_Obj5", show: false);
		ShowUnitGroup("G_P2_Obj6_1", show: false);
		ShowUnitGroup("G_P2_Obj6_2", show: false);
		ShowUnitGroup("G_P2_Obj6_3", show: false);
		ShowUnitGroup("G_P2_Obj6_1_Support", show: false);
		ShowUnitGroup("G_P2_Obj6_2_Support", show: false);
		ShowUnitGroup("G_P2_Obj6_3_Support", show: false);
		ShowUnitGroup("G_P2_Obj6_Tiger_1", show: false);
		ShowUnitGroup("G_P2_Obj6_Tiger_2", show: false);
		Morris1 = GetUnitByName("GB_transp_Morris_desert_A");
		Morris2 = GetUnitByName("GB_transp_Morris_desert_B");
		skipCutsceneInEditor = true;
		StartCutscene();
	}

	private void StartCutscene()
	{
		// Sets the opening camera and starts the timer chain that OnTimerEnded continues.
		EnableCameraCutsceneMode();
		cutsceneCamera.TurnTo(75f);
		cutsceneCamera.ZoomTo(0f);
		cutsceneCamera.MoveOnPath("P_cutscene_camera", 0f, 15f);
		// PART1 fires after 0.1 and then starts PART2 at 10 and END at 18 from that point. As a
		// result, the zoom comes about 10.1 and the end about 18.1 after the intro starts.
		StartTimer("t_CUTSCENE_PART1", 0.1f);
	}

	private void SkipCutscene()
	{
		// Plays the same line as the end of the intro. Reaching this line therefore leads through
		// OnChatterEnded to the first objective, just as the full intro does.
		MissionChatter(Portrait.GB_Commander_desert, "A4_AL03_Cmdr_02");
	}

	/// <summary>
	/// Each timer name is matched separately, and any name not listed is ignored.
	/// </summary>
	internal override void OnTimerEnded(string timerName)
	{
		if (timerName == "t_CUTSCENE_PART1")
		{
			cutsceneCamera.TurnTo(0f, 12f);
			StartTimer("t_CUTSCENE_PART2", 10f);
			StartTimer("t_CUTSCENE_END", 18f);
		}
		if (timerName == "t_CUTSCENE_PART2")
		{
			cutsceneCamera.ZoomTo(1f, 7f);
		}
		if (timerName == "t_CUTSCENE_END")
		{
			// Camera control returns before the commander line, and the end of that line is what
			// starts the first objective.
			DisableCameraCutsceneMode();
			MissionChatter(Portrait.GB_Commander_desert, "A4_AL03_Cmdr_02");
		}
	}

	protected override void OnServerUpdate()
	{
		// Only every 20th call does work; every other call returns right after counting.
		serverFrameCount++;
		if (serverFrameCount % 20 != 0L)
		{
			return;
		}
		// After the reset the counter reads 0 on the working frame, and the objectives' modulo
		// check also accepts 0.
		serverFrameCount = 0uL;
		missionTimerSec++;
		if (!firstFrame)
		{
			// On the first tick, 20 frames in, these reinforcement groups are given to Player3.
			// This includes G_player1_reinf2, which is hidden at start.
			SetPlayerForUnitGroup("G_player1_reinf0", PlayerId.Player3);
			SetPlayerForUnitGroup("G_player1_reinf1A", PlayerId.Player3);
			SetPlayerForUnitGroup("G_player1_reinf1B", PlayerId.Player3);
			SetPlayerForUnitGroup("G_player1_reinfMorris", PlayerId.Player3);
			SetPlayerForUnitGroup("G_player1_reinf2", PlayerId.Player3);
		}
		firstFrame = true;
		// Fires on the sixth tick, after 120 server frames.
		if (missionTimerSec == 6)
		{
			MissionChatter(Portrait.GB_Commander_desert, "A4_AL03_Cmdr_01");
		}
		// Runs on every tick; 90 is the distance from a bomber to its patrol point that triggers
		// the cover reaction.
		AirBombersCheck(90);
	}

	/// <summary>
	/// For each unit, scans every trench for one that has a free crew or passenger slot and is
	/// either abandoned or owned by the unit's own player. The unit is loaded into the nearest such
	/// trench closer than range. 999 is only a starting best distance: with range 40, a trench 30
	/// away beats one 35 away, and one 45 away is never chosen. Units with no matching trench stay
	/// where they are.
	/// </summary>
	private void GetTrenchForCover(List<ServerUnit> infUnit, int range)
	{
		foreach (ServerUnit item in infUnit)
		{
			int trenchIdx = trenches.Count;
			int bestIdx = -1;
			float bestDist = 999f;
			while (trenchIdx > 0)
			{
				trenchIdx--;
				// Full trenches and trenches held by another player are skipped, while an
				// abandoned trench is open to any unit.
				if (trenches[trenchIdx].crewManager.GetAvailableCrewAndPassangerSlots() <= 0 || (!trenches[trenchIdx].IsAbandoned() && trenches[trenchIdx].state.player != item.state.player))
				{
					continue;
				}
				float dist = Vector3.Distance(item.ServerPosition, trenches[trenchIdx].ServerPosition);
				// The loop counts down from trenches.Count and the comparison is strict, so on an
				// equal distance the trench with the higher index wins.
				if (dist < range && dist < bestDist)
				{
					bestDist = dist;
					bestIdx = trenchIdx;
				}
			}
			if (bestIdx > -1)
			{
				LoadUnit(item, trenches[bestIdx]);
				trenchIdx = 0;
			}
		}
	}

	/// <summary>
	/// Collects Player2 infantry that is outside buildings and within range of coord, using full 3D
	/// distance. Units already inside a structure are left out, so only exposed infantry is
	/// gathered.
	/// </summary>
	private void GetInfantryUnitsInRange(Vector3 coord, int range, out List<ServerUnit> infUnitsInRange)
	{
		infUnitsInRange = new List<ServerUnit>();
		foreach (ServerUnit activeServerUnit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
		{
			if (activeServerUnit.state.player == PlayerId.Player2 && activeServerUnit.prototype.IsInfantry() && !activeServerUnit.IsInBuilding() && Vector3.Distance(coord, activeServerUnit.ServerPosition) < range)
			{
				infUnitsInRange.Add(activeServerUnit);
			}
		}
	}

	/// <summary>
	/// Walks the list backwards so that removing the current bomber does not shift the ones still
	/// to be visited. A bomber counts as arrived when its ground-plane distance to its patrol
	/// position, ignoring height, is under range. Player2 infantry within 50 of that patrol point
	/// then seeks a trench within 40 of itself, and the bomber is dropped so it triggers only once.
	/// Example: with range 90, a bomber at (0, 300, 0) heading for (60, 0, 60) is about 84.9 away
	/// on the ground plane, so it triggers.
	/// </summary>
	private void AirBombersCheck(int range)
	{
		if (airBombers.Count == 0)
		{
			return;
		}
		for (int bomberIdx = airBombers.Count - 1; bomberIdx >= 0; bomberIdx--)
		{
			Vector2 bomberPos = new Vector2(airBombers[bomberIdx].ServerPosition.x, airBombers[bomberIdx].ServerPosition.z);
			Vector2 patrolPos = new Vector2(airBombers[bomberIdx].state.patrolPosition.x, airBombers[bomberIdx].state.patrolPosition.z);
			if (!(Vector2.Distance(bomberPos, patrolPos) < range))
			{
				continue;
			}
			List<ServerUnit> infUnitsInRange = new List<ServerUnit>();
			GetInfantryUnitsInRange(airBombers[bomberIdx].state.patrolPosition, 50, out infUnitsInRange);
			if (infUnitsInRange.Count > 0)
			{
				GetTrenchForCover(infUnitsInRange, 40);
			}
			airBombers.Remove(airBombers[bomberIdx]);
		}
	}

	/// <summary>
	/// Only Player1's air units are tracked, so air calls by Player3 or Player4 get no cover
	/// reaction.
	/// </summary>
	internal override void OnAirCalled(ServerUnit unit)
	{
		if (unit.state.player == PlayerId.Player1)
		{
			airBombers.Add(unit);
		}
	}

	/// <summary>
	/// Removing a destroyed bomber keeps it from triggering the cover reaction later.
	/// </summary>
	internal override void OnUnitDied(ServerUnit unit)
	{
		if (airBombers.Contains(unit))
		{
			airBombers.Remove(unit);
		}
	}

	/// <summary>
	/// Starts the objective chain once the commander's opening line has finished playing.
	/// </summary>
	internal override void OnChatterEnded()
	{
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "A4_AL03_Cmdr_02")
		{
			CreateObjective<Addon4_AL03_Mareth_Line_Obj1>("A4_AL03_Obj_01");
		}
	}
}
