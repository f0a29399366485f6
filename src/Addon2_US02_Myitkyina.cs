/*
 * Sets up the mission: teams, nations and countries for four players, challenge-mode regrouping,
 * hidden enemy groups, nine hidden caves and an opening camera cutscene. OnServerUpdate turns
 * server frames into a mission clock that plays the briefing once the title delay has passed. It
 * also plays one line when any cave is first seen by Player1. The end of the last briefing line
 * creates the first objective. Later objectives read hiddenCaveList and serverFrameCount from this
 * object.
 */
using System.Collections.Generic;

using UnityEngine;

public class Addon2_US02_Myitkyina : Mission
{
    /// <summary>
    /// Counts frames and is reset to 0 every 20th frame, so it stays within 0 to 19 between
    /// updates.
    /// </summary>
    internal ulong serverFrameCount;

    /// <summary>
    /// Increases by one for every 20 server frames. Compared against the title delay to schedule
    /// the briefing.
    /// </summary>
    internal ulong missionTimerSec = 0;

    private bool caveFoundVo;

    private int caveCount = 9;

    /// <summary>
    /// Indexed by cave number: entry i is unit "JP_HiddenCave_i". Obj1 unloads caves 0, 1, 2, 7 and
    /// 8, and Obj3 unloads caves 4, 5 and 6.
    /// </summary>
    internal List<ServerUnit> hiddenCaveList = new List<ServerUnit>();

    internal override void OnStart()
    {
        // Defeat stays off through the intro. Obj1 turns it back on when it starts.
        MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;
        this.secondStarThreshold = 13000;
        this.thirdStarThreshold = 15000;
        this.year = 1944;
        this.month = 4;
        // Players 1, 3 and 4 share Team1 and the Allied side, with Player2 alone on Team2.
        SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player4, TeamId.Team1);
        SetPlayerNation(PlayerId.Player1, Nation.Allied);
        SetPlayerNation(PlayerId.Player2, Nation.German);
        SetPlayerNation(PlayerId.Player3, Nation.Allied);
        SetPlayerNation(PlayerId.Player4, Nation.Allied);
        SetPlayerCountry(PlayerId.Player1, Country.UnitedStates);
        SetPlayerCountry(PlayerId.Player2, Country.Japan);
        SetPlayerCountry(PlayerId.Player3, Country.UnitedStates);
        SetPlayerCountry(PlayerId.Player4, Country.UnitedStates);
        // The reinforcement group starts under Player3. Obj2 hands it to Player1 when it arrives.
        SetPlayerForUnitGroup("G_player1_Reinf_1", PlayerId.Player3);
        MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();
        List<ServerUnit> activeCHList = new List<ServerUnit>();
        // Outside the first challenge, Player2 infantry whose names contain "_CHM" are collected
        // first. A second pass moves them into G_P2_CHM and deactivates them, outside the
        // enumeration of the active-unit collection.
        if (this.GetCurrentChallenge() != ChallengeType.First)
        {
            Debug.Log("CHALLENGE MODE");
            foreach (ServerUnit active in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
            {
                if (active != null && active.isActive && active.GetUnitType() == UnitType.Infantry && active.state.player == PlayerId.Player2 && active.name.Contains("_CHM"))
                {
                    activeCHList.Add(active);
                }
            }

            foreach (ServerUnit unitCH in activeCHList)
            {
                SetUnitGroup(unitCH, "G_P2_CHM");
                unitCH.SetActive(false);
            }
        }

        // These groups stay hidden until Obj2 and Obj3 reveal them.
        this.ShowUnitGroup("G_P2_Obj2_ValleyFort", false);
        this.ShowUnitGroup("G_P2_Obj2_TownDefenses", false);
        this.ShowUnitGroup("G_P2_Obj2_TownHelper", false);
        this.ShowUnitGroup("G_P2_Obj2_TownHelper_2", false);
        this.ShowUnitGroup("G_P2_Obj3_AirportHelper", false);
        this.ShowUnitGroup("G_P2_Obj3_AirportDefenses", false);
        MoveToLocation("G_player1_Core", "Loc_starter");
        // add secret caves
        for (int hiddenCaveNumber = 0; hiddenCaveNumber < this.caveCount; hiddenCaveNumber++)
        {
            this.hiddenCaveList.Add(GetUnitByName("JP_HiddenCave_" + hiddenCaveNumber));
        }

        // The cutscene starts last, after all units and caves are in place.
        StartCutscene();
    }

    private void StartCutscene()
    {
        this.EnableCameraCutsceneMode();
        this.cutsceneCamera.TurnTo(115f, 0f);
        this.cutsceneCamera.ZoomTo(0f, 0f);
        this.cutsceneCamera.MoveOnPath("P_cutscene_camera", 0f, 15f);
        // The camera path runs 15 s. The follow-up timers fire 14 s and 22 s after this 0.1 s
        // timer, so the view is released roughly 22 s into the cutscene.
        this.StartTimer("t_CUTSCENE_PART1", 0.1f);
    }

    internal override void OnTimerEnded(string timerName)
    {
        if (timerName == "t_CUTSCENE_PART1")
        {
            this.cutsceneCamera.TurnTo(0f, 11f);
            this.StartTimer("t_CUTSCENE_PART2", 14f);
            this.StartTimer("t_CUTSCENE_END", 22f);
        }

        if (timerName == "t_CUTSCENE_PART2")
        {
            this.cutsceneCamera.ZoomTo(1f, 6f);
        }

        if (timerName == "t_CUTSCENE_END")
        {
            this.DisableCameraCutsceneMode();
        }
    }

    protected override void OnServerUpdate()
    {
        // Example: frames 1 to 19 return early. Frame 20 resets the counter to 0 and raises
        // missionTimerSec by one.
        this.serverFrameCount++;
        if (this.serverFrameCount % 20ul != 0ul)
        {
            return;
        }
        else
        {
            this.serverFrameCount = 0ul;
            this.missionTimerSec += 1ul;
        }

        // missionTimerSec only grows, so this equality is true on exactly one tick. With a title
        // delay of 3 s, the briefing starts at mission second 4.
        if (MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 1ul == this.missionTimerSec)
        {
            MissionChatter(Portrait.USMC_Commander, "a2_us02_cmdr01");
            MissionChatter(Portrait.USMC_Commander, "a2_us02_cmdr02");
            MissionChatter(Portrait.USMC_Commander, "a2_us02_cmdr03");
            MissionChatter(Portrait.USMC_Commander, "a2_us02_cmdr04");
        }

        // The flag is checked again inside the loop so that two caves seen in the same pass
        // trigger only one pair of lines.
        if (!this.caveFoundVo)
        {
            foreach (var cave in this.hiddenCaveList)
            {
                if (cave.IsVisible(PlayerId.Player1) && !this.caveFoundVo)
                {
                    this.caveFoundVo = true;
                    this.MissionChatter(Portrait.USMC_Rifle,
                        "a2_us02_soldier01");
                    this.MissionChatter(Portrait.USMC_Sergeant,
                        "a2_us02_sergeant01");
                }
            }
        }
    }

    internal override void OnChatterEnded()
    {
        // Only the last of the four briefing lines starts Obj1.
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a2_us02_cmdr04")
        {
            CreateObjective<Addon2_US02_Myitkyina_Obj1>("a2_us02_obj1");
        }
    }
}
