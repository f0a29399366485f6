/*
 * Sets up the Tobruk mission and runs its mission-wide logic. OnStart assigns teams and nations,
 * resolves named units into arrays, loads infantry into trenches, a bunker and transports, and
 * hitches guns. It then hides the groups of later objectives, starts tank patrols and begins a
 * camera cutscene driven by chained timers. The chatter that closes the cutscene creates the first
 * objective in OnChatterEnded. OnServerUpdate works on a tick of every 20 updates; on each tick it
 * watches Player1's tactical bombers and recon planes, and when one nears its target, nearby
 * Player2 infantry are sent into free trenches.
 */
using UnityEngine;

public class Addon4_AX02_Tobruk : Mission
{
    /// <summary>
    /// Filled in OnStart from units named GB_ATGTow_1 to GB_ATGTow_8, stored at indices 0 to 7.
    /// </summary>
    internal ServerUnit[] unitATGTow = new ServerUnit[8];
    /// <summary>
    /// Filled from Trench1_4 to Trench1_12 into indices 0 to 8; subtracting 4 maps each name number
    /// to its index.
    /// </summary>
    internal ServerUnit[] unitTrench1 = new ServerUnit[10];
    /// <summary>
    /// Indices 0 to 3 hold GB_MGnest_0 to GB_MGnest_3.
    /// </summary>
    internal ServerUnit[] unitMGnest = new ServerUnit[4];
    /// <summary>
    /// Counts server updates and is reset to 0 on every 20th one. Obj1 reads it to run on the same
    /// cadence.
    /// </summary>
    internal ulong serverFrameCount = 0uL;
    /// <summary>
    /// Counts 20-update ticks; the fifth tick plays the opening commander line.
    /// </summary>
    internal ulong missionTimerSec = 0uL;
    internal bool defeatCheck = false;
    /// <summary>
    /// Set by Obj1 to 1, 2 or 3, depending on which trench group's wipe-out completed it.
    /// </summary>
    internal int obj1BreakPoint;
    /// <summary>
    /// Player1 bombers and recon planes that have not yet reached their target. Entries are added
    /// in OnAirCalled and removed on death or once AirBombersCheck has acted on them.
    /// </summary>
    internal System.Collections.Generic.List<ServerUnit> airBombers = new System.Collections.Generic.List<ServerUnit>();
    /// <summary>
    /// False until the first tick, which hands the reinforcement groups to Player3 and hides them.
    /// </summary>
    private bool firstFrame;
    /// <summary>
    /// Set by Obj1 after the first mine death so that its soldier line plays only once.
    /// </summary>
    internal bool firstMine;
    internal UnitGroup runningGroup1;
    internal UnitGroup runningGroup2;
    internal UnitGroup runningGroup3;
    internal UnitGroup attackerGroup;
    /// <summary>
    /// Every active building with "Trench" in its name at start; GetTrenchForCover uses these as
    /// cover candidates.
    /// </summary>
    internal System.Collections.Generic.List<ServerUnit> trenches = new System.Collections.Generic.List<ServerUnit>();
    internal override void OnStart()
    {
        // Defeat stays off through setup and the cutscene; Obj1's OnStart turns it back on.
        MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;
        secondStarThreshold = 41000;
        thirdStarThreshold = 46000;
        year = 1942;
        month = 6;
        // Players 1, 3 and 4 form the German Team1, against Player2 as the British Team2.
        this.SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        this.SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        this.SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
        this.SetPlayerTeam(PlayerId.Player4, TeamId.Team1);
        this.SetPlayerNation(PlayerId.Player1, Nation.German);
        this.SetPlayerNation(PlayerId.Player2, Nation.Allied);
        this.SetPlayerNation(PlayerId.Player3, Nation.German);
        this.SetPlayerNation(PlayerId.Player4, Nation.German);
        this.SetPlayerCountry(PlayerId.Player1, Country.Germany);
        this.SetPlayerCountry(PlayerId.Player2, Country.GreatBritain);
        this.SetPlayerCountry(PlayerId.Player3, Country.Germany);
        this.SetPlayerCountry(PlayerId.Player4, Country.Germany);
        MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();
        int serial;
        for (int i = 1; i < 9; i++)
        {
            serial = (i);
            this.unitATGTow[serial - 1] = this.GetUnitByName("GB_ATGTow_" + serial);
        }
        for (int i = 4; i < 13; i++)
        {
            serial = (i);
            this.unitTrench1[serial - 4] = this.GetUnitByName("Trench1_" + serial);
        }
        // The nests must be resolved here before the next loop, which reads unitMGnest by index to
        // load GB_rifle_desert_MG_0 to _3 into the matching nest.
        for (int i = 0; i < 4; i++)
        {
            serial = (i);
            this.unitMGnest[i] = this.GetUnitByName("GB_MGnest_" + serial);
        }
        for (int i = 0; i < 4; i++)
        {
            serial = (i);
            this.TeleportUnitInUnit(this.GetUnitByName("GB_rifle_desert_MG_" + serial), this.unitMGnest[serial], false);
        }



        // Except in the first challenge, the sixteen Bofors guns chm1 to chm16 are moved into
        // group G_P2_CHM and deactivated.
        if (GetCurrentChallenge() != ChallengeType.First)
        {
            for (int i = 1; i < 17; i++)
            {
                serial = (i);
                this.SetUnitGroup(GetUnitByName("GB_AA_40mm_Bofors_desert_chm" + serial), "G_P2_CHM");
                this.GetUnitByName("GB_AA_40mm_Bofors_desert_chm" + serial).SetActive(false);
            }
        }


        // Collected once at start, so trenches that appear later are not added.
        foreach (ServerUnit serverUnit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
        {
            if (serverUnit.prototype.IsBuilding() && serverUnit.name.Contains("Trench"))
            {
                this.trenches.Add(serverUnit);
            }
        }


        // Guns with Hitches
        this.Hitch(this.GetUnitByName("GE_transp_Opel_desert_TOW_1"), this.GetUnitByName("GE_AA_88mm_Flak36_desert_TOW_1"), HitchOptions.TeleportTrailer, (UnitCommand.UnitCommandDelegate)null);
        // Opel_desert_1 and Opel_desert_3 both tow a Flak gun here and also carry infantry groups
        // further down.
        this.Hitch(this.GetUnitByName("GE_transp_Opel_desert_1"), this.GetUnitByName("GE_AA_88mm_Flak36_desert_TOW_2"), HitchOptions.TeleportTrailer, (UnitCommand.UnitCommandDelegate)null);
        this.Hitch(this.GetUnitByName("GE_transp_Opel_desert_3"), this.GetUnitByName("GE_AA_88mm_Flak36_desert_TOW_3"), HitchOptions.TeleportTrailer, (UnitCommand.UnitCommandDelegate)null);

        //Objective 1 units
        this.TeleportUnitInUnit(this.GetUnitByName("GB_rifle_desert_1_1"), this.GetUnitByName("Trench1_5"), false);
        // Each Trench1 building from 4 to 12 is loaded with three named units, in blocks of three
        // lines per trench.
        this.TeleportUnitInUnit(this.GetUnitByName("GB_mg_desert_1_2"), this.GetUnitByName("Trench1_5"), false);
        this.TeleportUnitInUnit(this.GetUnitByName("GB_mg_desert_1_3"), this.GetUnitByName("Trench1_5"), false);

        this.TeleportUnitInUnit(this.GetUnitByName("GB_mg_desert_1_4"), this.GetUnitByName("Trench1_4"), false);
        this.TeleportUnitInUnit(this.GetUnitByName("GB_rifle_desert_1_2"), this.GetUnitByName("Trench1_4"), false);
        this.TeleportUnitInUnit(this.GetUnitByName("GB_mortar_desert_1_1"), this.GetUnitByName("Trench1_4"), false);

        this.TeleportUnitInUnit(this.GetUnitByName("GB_rifle_desert_1_6_3"), this.GetUnitByName("Trench1_6"), false);
        this.TeleportUnitInUnit(this.GetUnitByName("GB_rifle_desert_1_6_2"), this.GetUnitByName("Trench1_6"), false);
        this.TeleportUnitInUnit(this.GetUnitByName("GB_mg_desert_1_6_1"), this.GetUnitByName("Trench1_6"), false);

        this.TeleportUnitInUnit(this.GetUnitByName("GB_rifle_desert_1_5_3"), this.GetUnitByName("Trench1_7"), false);
        this.TeleportUnitInUnit(this.GetUnitByName("GB_rifle_desert_1_5_2"), this.GetUnitByName("Trench1_7"), false);
        this.TeleportUnitInUnit(this.GetUnitByName("GB_mg_desert_1_5_1"), this.GetUnitByName("Trench1_7"), false);

        this.TeleportUnitInUnit(this.GetUnitByName("GB_mg_desert_1_2_1"), this.GetUnitByName("Trench1_8"), false);
        this.TeleportUnitInUnit(this.GetUnitByName("GB_rifle_desert_1_2_1"), this.GetUnitByName("Trench1_8"), false);
        this.TeleportUnitInUnit(this.GetUnitByName("GB_mortar_desert_1_2_1"), this.GetUnitByName("Trench1_8"), false);

        this.TeleportUnitInUnit(this.GetUnitByName("GB_mg_desert_1_2_2"), this.GetUnitByName("Trench1_9"), false);
        this.TeleportUnitInUnit(this.GetUnitByName("GB_rifle_desert_1_2_2"), this.GetUnitByName("Trench1_9"), false);
        this.TeleportUnitInUnit(this.GetUnitByName("GB_rifle_desert_1_2_3"), this.GetUnitByName("Trench1_9"), false);

        this.TeleportUnitInUnit(this.GetUnitByName("GB_mg_desert_1_3_1"), this.GetUnitByName("Trench1_10"), false);
        this.TeleportUnitInUnit(this.GetUnitByName("GB_rifle_desert_1_3_1"), this.GetUnitByName("Trench1_10"), false);
        this.TeleportUnitInUnit(this.GetUnitByName("GB_rifle_desert_1_3_2"), this.GetUnitByName("Trench1_10"), false);

        this.TeleportUnitInUnit(this.GetUnitByName("GB_mg_desert_1_3_2"), this.GetUnitByName("Trench1_11"), false);
        this.TeleportUnitInUnit(this.GetUnitByName("GB_mortar_desert_1_3_1"), this.GetUnitByName("Trench1_11"), false);
        this.TeleportUnitInUnit(this.GetUnitByName("GB_rifle_desert_1_3_4"), this.GetUnitByName("Trench1_11"), false);

        this.TeleportUnitInUnit(this.GetUnitByName("GB_mg_desert_1_3_3"), this.GetUnitByName("Trench1_12"), false);
        this.TeleportUnitInUnit(this.GetUnitByName("GB_rifle_desert_1_3_5"), this.GetUnitByName("Trench1_12"), false);
        this.TeleportUnitInUnit(this.GetUnitByName("GB_rifle_desert_1_3_6"), this.GetUnitByName("Trench1_12"), false);

        //Objective 3 units
        this.TeleportGroupInUnit("G_P2_Obj3_Bunker2", this.GetUnitByName("Africa_Bunker_1"), false);

        // Trench3_11 and Trench3_2 each get three units, while the bunker group above is
        // teleported as a whole.
        this.TeleportUnitInUnit(this.GetUnitByName("GB_mg_desert_3_3_2"), this.GetUnitByName("Trench3_11"), false);
        this.TeleportUnitInUnit(this.GetUnitByName("GB_rifle_desert_3_3_3"), this.GetUnitByName("Trench3_11"), false);
        this.TeleportUnitInUnit(this.GetUnitByName("GB_rifle_desert_3_3_4"), this.GetUnitByName("Trench3_11"), false);

        this.TeleportUnitInUnit(this.GetUnitByName("GB_mg_desert_3_3_1"), this.GetUnitByName("Trench3_2"), false);
        this.TeleportUnitInUnit(this.GetUnitByName("GB_rifle_desert_3_3_1"), this.GetUnitByName("Trench3_2"), false);
        this.TeleportUnitInUnit(this.GetUnitByName("GB_rifle_desert_3_3_2"), this.GetUnitByName("Trench3_2"), false);

        //Objective 4 units
        this.TeleportGroupInUnit("G_player1_reinf1_inf", this.GetUnitByName("GE_transp_Opel_desert_1"), false);
        // Four Opel transports are loaded with whole infantry groups.
        this.TeleportGroupInUnit("G_player1_reinf1_inf_3", this.GetUnitByName("GE_transp_Opel_desert_3"), false);
        this.TeleportGroupInUnit("G_player1_reinf2_inf_2", this.GetUnitByName("GE_transp_Opel_desert_2"), false);
        this.TeleportGroupInUnit("G_player1_reinf2_inf_5", this.GetUnitByName("GE_transp_Opel_desert_5"), false);


        // Groups for objectives 2 to 4 are hidden from the start.
        this.ShowUnitGroup("G_P2_Obj2_1", false);
        this.ShowUnitGroup("G_P2_Obj2_2", false);
        this.ShowUnitGroup("G_P2_Obj2_trench1", false);
        this.ShowUnitGroup("G_P2_Obj2_trench2", false);
        this.ShowUnitGroup("G_P2_Obj2_trench3", false);
        this.ShowUnitGroup("G_P2_Obj2_trench4", false);
        this.ShowUnitGroup("G_P2_Obj2_trench5", false);
        this.ShowUnitGroup("G_P2_Obj3_1", false);
        this.ShowUnitGroup("G_P2_Obj3_2", false);
        this.ShowUnitGroup("G_P2_Obj3_sec_1", false);
        this.ShowUnitGroup("G_P2_Obj3_attacker", false);
        this.ShowUnitGroup("G_P2_Obj4_1", false);
        this.ShowUnitGroup("G_P2_Obj4_2", false);
        this.ShowUnitGroup("G_P2_Obj4_3", false);
        this.ShowUnitGroup("G_P2_Obj4_1B", false);
        this.ShowUnitGroup("G_P2_Obj4_2B", false);
        this.ShowUnitGroup("G_P2_Obj4_3B", false);

        // References are cached before the groups are hidden, so other code can reach them through
        // these fields.
        this.runningGroup1 = this.GetUnitGroup("G_P2_Obj4_running1");
        this.runningGroup2 = this.GetUnitGroup("G_P2_Obj4_running2");
        this.runningGroup3 = this.GetUnitGroup("G_P2_Obj4_running3");
        this.attackerGroup = this.GetUnitGroup("G_P2_Obj4_attacker");

        this.ShowUnitGroup("G_P2_Obj4_running1", false);
        this.ShowUnitGroup("G_P2_Obj4_running2", false);
        this.ShowUnitGroup("G_P2_Obj4_running3", false);
        this.ShowUnitGroup("G_P2_Obj4_attacker", false);

        this.ShowUnitGroup("G_P2_Obj3_freelancer", false);

        //pre-battle tank patrol
        this.MoveOnPath(this.GetUnitByName("GE_tank_PzII-D_desert_1"), "P_tank1", MoveMode.Patrol, (UnitCommand.UnitCommandDelegate)null);
        // Eight tanks and an assault gun each patrol their own P_tank path.
        this.MoveOnPath(this.GetUnitByName("GE_tank_PzII-D_desert_2"), "P_tank2", MoveMode.Patrol, (UnitCommand.UnitCommandDelegate)null);
        this.MoveOnPath(this.GetUnitByName("GE_PzIII-J_desert_3"), "P_tank3", MoveMode.Patrol, (UnitCommand.UnitCommandDelegate)null);
        this.MoveOnPath(this.GetUnitByName("GE_PzIII-J_desert_4"), "P_tank4", MoveMode.Patrol, (UnitCommand.UnitCommandDelegate)null);
        this.MoveOnPath(this.GetUnitByName("GE_tank_PzIV-F1_desert_5"), "P_tank5", MoveMode.Patrol, (UnitCommand.UnitCommandDelegate)null);
        this.MoveOnPath(this.GetUnitByName("GE_tank_PzIV-F1_desert_6"), "P_tank6", MoveMode.Patrol, (UnitCommand.UnitCommandDelegate)null);
        this.MoveOnPath(this.GetUnitByName("GE_tank_PzIV-F1_desert_7"), "P_tank7", MoveMode.Patrol, (UnitCommand.UnitCommandDelegate)null);
        this.MoveOnPath(this.GetUnitByName("GE_ArtSP_StugIII-B_desert_8"), "P_tank8", MoveMode.Patrol, (UnitCommand.UnitCommandDelegate)null);
        this.skipCutsceneInEditor = false;
        this.StartCutscene();
    }

    /// <summary>
    /// Puts the camera in cutscene mode and snaps its heading to 115 and its zoom to 0 with zero
    /// durations. It then moves the camera along P_cutscene_camera over 15 seconds, while the 0.1
    /// second timer continues the sequence in OnTimerEnded.
    /// </summary>
    private void StartCutscene()
    {
        this.EnableCameraCutsceneMode();
        this.cutsceneCamera.TurnTo(115f, 0.0f, null);
        this.cutsceneCamera.ZoomTo(0.0f, 0.0f, null);
        this.cutsceneCamera.MoveOnPath("P_cutscene_camera", 0.0f, 15f, null, null);
        this.StartTimer("t_CUTSCENE_PART1", 0.1f, null);
    }

    /// <summary>
    /// Plays the same commander line as the end of the cutscene, so OnChatterEnded still creates
    /// Obj1. It does not leave cutscene camera mode itself.
    /// </summary>
    private void SkipCutscene() {
        this.MissionChatter(Portrait.GE_Commander_desert, "A4_AX02_Cmdr_02", 0f, 2f, MissionVoiceMode.Normal);
    }

    /// <summary>
    /// Chains the cutscene. PART1, at 0.1 s, turns the camera back to 0 over 11 s and starts PART2
    /// (about 14.1 s in) and END (about 22.1 s in). PART2 zooms to 1 over 6 s, and END plays the
    /// commander line and restores the normal camera.
    /// </summary>
    internal override void OnTimerEnded(string timerName)
    {
        if (timerName == "t_CUTSCENE_PART1")
        {
            this.cutsceneCamera.TurnTo(0.0f, 11f, null);
            this.StartTimer("t_CUTSCENE_PART2", 14f, null);
            this.StartTimer("t_CUTSCENE_END", 22f, null);
        }
        if (timerName == "t_CUTSCENE_PART2")
        {
            this.cutsceneCamera.ZoomTo(1f, 6f, null);
        }
        if (timerName == "t_CUTSCENE_END")
        {
            this.MissionChatter(Portrait.GE_Commander_desert, "A4_AX02_Cmdr_02", 0f, 2f, MissionVoiceMode.Normal);
            this.DisableCameraCutsceneMode();
        }
    }

    /// <summary>
    /// Passes only on every 20th call. Because the counter is reset after the check,
    /// missionTimerSec advances once per 20 updates.
    /// </summary>
    protected override void OnServerUpdate()
    {
        this.serverFrameCount += 1uL;
        if (this.serverFrameCount % 20uL != 0uL)
        {
            return;
        }

        // firstFrame is set after this block, so the handover runs on the first tick only, which
        // is the 20th update and not the first.
        if (!this.firstFrame)
        {
            this.SetPlayerForUnitGroup("G_player1_reinf1", PlayerId.Player3);
            this.SetPlayerForUnitGroup("G_player1_reinf2", PlayerId.Player3);

            this.ShowUnitGroup("G_player1_reinf1", false);
            this.ShowUnitGroup("G_player1_reinf2", false);
        }
        this.firstFrame = true;
        this.serverFrameCount = 0uL;
        this.missionTimerSec += 1uL;

        if (this.missionTimerSec == 5uL)
        {
            this.MissionChatter(Portrait.GE_Commander_desert, "A4_AX02_Cmdr_01", 0.0f, 2f, MissionVoiceMode.Normal);
        }
        // 90 is the horizontal distance at which a bomber counts as near its target.
        this.AirBombersCheck(90);
    }
    /// <summary>
    /// For each infantry unit, scans the trenches from last to first. It keeps the nearest one that
    /// has a free crew or passenger slot, is abandoned or owned by the unit's own player, and lies
    /// within range and under the 999 cap. Example with range 40: free trenches at 35 and 25 give
    /// 25, while a single one at 45 gives none and the unit stays put. Slots are read again for
    /// each unit.
    /// </summary>
    void GetTrenchForCover(System.Collections.Generic.List<ServerUnit> infUnit, int range)
    {
        foreach (ServerUnit serverUnit in infUnit)
        {
            int listCount = this.trenches.Count;
            int trenchIndex = -1;
            float distance,
            distanceShortest = 999f; //kind of limit
            while (listCount > 0)
            {
                listCount--;
                if (this.trenches[listCount].crewManager.GetAvailableCrewAndPassangerSlots() > 0)
                {
                    if (this.trenches[listCount].IsAbandoned() || this.trenches[listCount].state.player == serverUnit.state.player)
                    {
                        distance = Vector3.Distance(serverUnit.ServerPosition, this.trenches[listCount].ServerPosition);
                        if (distance < range && distance < distanceShortest)
                        {
                            distanceShortest = distance;
                            trenchIndex = listCount;
                        }
                    }
                }
            }
            if (trenchIndex > -1)
            {
                this.LoadUnit(serverUnit, this.trenches[trenchIndex]);
                listCount = 0;
            }
        }
    }
    /// <summary>
    /// Builds a new list of Player2 infantry outside buildings within range of coord, measured by
    /// full 3D distance. An empty list means none qualified.
    /// </summary>
    void GetInfantryUnitsInRange(Vector3 coord, int range, out System.Collections.Generic.List<ServerUnit> infUnitsInRange)
    {
        infUnitsInRange = new System.Collections.Generic.List<ServerUnit>();
        foreach (ServerUnit serverUnit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
        {
            if (serverUnit.state.player == PlayerId.Player2 &&
                 serverUnit.prototype.IsInfantry() && !serverUnit.IsInBuilding() &&
                 Vector3.Distance(coord, serverUnit.ServerPosition) < range)
            {
                infUnitsInRange.Add(serverUnit);
            }
        }
    }

    /// <summary>
    /// Compares each bomber's position with its patrol position on the x/z plane only, so altitude
    /// is ignored. Once a bomber is within range, Player2 infantry within 50 of that point look for
    /// trenches within 40 of themselves, and the bomber is dropped so it triggers only once.
    /// Example with range 90: a bomber 80 away triggers, while one 95 away waits for a later tick.
    /// </summary>
    void AirBombersCheck(int range)
    {
        if (this.airBombers.Count == 0)
        {
            return;
        }
        // Walking backward keeps the remaining indices valid after the current entry is removed.
        for (int index = this.airBombers.Count - 1; index >= 0; index--) //go thorugh all bombers
        {
            Vector2 aircraftPos = new Vector2(this.airBombers[index].ServerPosition.x, this.airBombers[index].ServerPosition.z);
            Vector2 bombPos = new Vector2(this.airBombers[index].state.patrolPosition.x, this.airBombers[index].state.patrolPosition.z);

            if (Vector2.Distance(aircraftPos, bombPos) < range) // bomb target is in near
            {
                System.Collections.Generic.List<ServerUnit> infUnit = new System.Collections.Generic.List<ServerUnit>();
                this.GetInfantryUnitsInRange(this.airBombers[index].state.patrolPosition, 50, out infUnit);
                if (infUnit.Count > 0)
                {
                    this.GetTrenchForCover(infUnit, 40);
                }
                this.airBombers.Remove(this.airBombers[index]);
            }

        }
    }

    /// <summary>
    /// Only Player1's tactical bombers and recon planes are tracked; heavy bombers and other
    /// players' aircraft are ignored.
    /// </summary>
    internal override void OnAirCalled(ServerUnit unit)
    {
        if (unit.state.player == PlayerId.Player1)
        {
            if (unit.aircraftType == AircraftType.TacBomber || unit.aircraftType == AircraftType.Recon)
            {
                this.airBombers.Add(unit);
            }
        }
    }

    internal override void OnUnitDied(ServerUnit unit)
    {
        // Drops a tracked aircraft that dies before nearing its target; other deaths leave the
        // list unchanged.
        if (this.airBombers.Contains(unit))
        {
            this.airBombers.Remove(unit);
        }
    }

    internal override void OnChatterEnded()
    {
        // This commander line is played by the cutscene's end or by SkipCutscene, and when it
        // finishes Obj1 starts.
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "A4_AX02_Cmdr_02")
        {
            this.CreateObjective<Addon4_AX02_Tobruk_Obj1>("A4_AX02_Obj_01", new object[0]);
        }
    }
}
