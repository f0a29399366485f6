/*
 * Sets up and runs the opening of a six-player mission. OnStart assigns teams, nations and
 * countries and equips the Player2 armor. It also hides the scripted enemy groups, collecting the
 * obj2 and obj4 ones into lists, parks the mud-team tanks and hands every player1 group to Player3
 * so Player1 cannot command them yet. OnServerUpdate does its work on every 20th server frame and,
 * after a short fade, counts mission ticks; on the second tick it requests two commander lines.
 * When those lines end, OnChatterEnded gives Player1 its front-line groups and creates SU06_Obj1,
 * which reads the frame counter, tick counter, recon list and mud teams kept here.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class SU06 : Mission
{
    internal bool Obj1PrepTimerGo;

    internal bool controlMethod = false;

    /// <summary>
    /// Counts server frames from 0 to 19 and is reset on every 20th; SU06_Obj1 runs its own tick
    /// only when this reads 0, the value left right after that reset.
    /// </summary>
    internal ulong serverFrameCount = 0UL;

    /// <summary>
    /// Mission ticks counted after the fade; advances once per 20-frame tick, and SU06_Obj1 checks
    /// it modulo 5 to space out its front checks.
    /// </summary>
    internal ulong missionTimerSec = 0UL;

    /// <summary>
    /// Ticks to wait before missionTimerSec starts counting: with 5, ticks one to five only count
    /// this down, so missionTimerSec first becomes 1 on the sixth tick and 2 on the seventh.
    /// </summary>
    private int animationFadingTime = 5;

    /// <summary>
    /// Recon aircraft launched by SU06_Obj1, which adds each plane and removes it when it dies or
    /// ends its flight; the list becoming empty sends the first enemy waves off the map.
    /// </summary>
    internal List<ServerUnit> obj1Recon;

    internal List<ServerUnit> scoutHouses;

    /// <summary>
    /// Seven named enemy tanks, all deactivated in OnStart; SU06_Obj1 later activates some of them
    /// and drives them down mud-team paths.
    /// </summary>
    internal ServerUnit mudTeam1;

    internal ServerUnit mudTeam2;

    internal ServerUnit mudTeam3;

    internal ServerUnit mudTeam4;

    internal ServerUnit mudTeam5;

    internal ServerUnit mudTeam6;

    internal ServerUnit mudTeam7;

    internal ServerUnit rightTrench;

    /// <summary>
    /// Hidden groups collected by name in OnStart: the left and right obj2 waves here, and the obj4
    /// middleVillage and balatonBeach groups below.
    /// </summary>
    internal List<UnitGroup> obj2LeftWaves;

    internal List<UnitGroup> obj2RightWaves;

    internal List<UnitGroup> obj4middleVillage;

    internal List<UnitGroup> obj4balatonBeach;

    public UnitPrototype geSniper;

    /// <summary>
    /// Prototype compared by reference in OnStart to choose which units in the player1 front groups
    /// get fortified.
    /// </summary>
    public UnitPrototype suZis3;

    internal override void OnSetControllerMode(bool state)
    {
        this.controlMethod = state;
    }

    /// <summary>
    /// Callback for the mud-team path moves set up by SU06_Obj1: when the vehicle reaches the end
    /// of its path, any crew it carries gets out standing, and a vehicle with an empty crew list is
    /// left as it is.
    /// </summary>
    public void OnMudTeamFinishedMovement(ServerUnit unit, UnitCommand cmd)
    {
        if (unit.crewManager.units.Count > 0)
        {
            unit.crewManager.UnloadAllUnit(null, UnitState.Stance.Standing);
        }
    }

    internal override void OnStart()
    {
        this.year = 1945;
        this.month = 4;
        this.secondStarThreshold = 60000;
        this.thirdStarThreshold = 80000;
        // Players 1, 3, 4 and 5 form the Soviet Team1; players 2 and 6 form Team2, with Player6
        // given Hungary as its country under the German nation. The three allied Team1 players
        // each get one recon aircraft.
        this.SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        this.SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        this.SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
        this.SetPlayerTeam(PlayerId.Player4, TeamId.Team1);
        this.SetPlayerTeam(PlayerId.Player5, TeamId.Team1);
        this.SetPlayerTeam(PlayerId.Player6, TeamId.Team2);
        this.SetPlayerNation(PlayerId.Player1, Nation.Russian);
        this.SetPlayerNation(PlayerId.Player2, Nation.German);
        this.SetPlayerNation(PlayerId.Player3, Nation.Russian);
        this.SetPlayerNation(PlayerId.Player4, Nation.Russian);
        this.SetPlayerNation(PlayerId.Player5, Nation.Russian);
        this.SetPlayerNation(PlayerId.Player6, Nation.German);
        this.SetPlayerCountry(PlayerId.Player1, Country.SovietUnion);
        this.SetPlayerCountry(PlayerId.Player2, Country.Germany);
        this.SetPlayerCountry(PlayerId.Player3, Country.SovietUnion);
        this.SetPlayerCountry(PlayerId.Player4, Country.SovietUnion);
        this.SetPlayerCountry(PlayerId.Player5, Country.SovietUnion);
        this.SetPlayerCountry(PlayerId.Player6, Country.Hungary);
        this.SetAirSupport(PlayerId.Player3, AircraftType.Recon, 1, 1);
        this.SetAirSupport(PlayerId.Player4, AircraftType.Recon, 1, 1);
        this.SetAirSupport(PlayerId.Player5, AircraftType.Recon, 1, 1);
        // The lists must exist before the group scan below fills them and before SU06_Obj1 adds
        // recon planes to obj1Recon.
        this.obj1Recon = new List<ServerUnit>();
        this.scoutHouses = new List<ServerUnit>();
        this.obj4middleVillage = new List<UnitGroup>();
        this.obj4balatonBeach = new List<UnitGroup>();
        this.obj2LeftWaves = new List<UnitGroup>();
        this.obj2RightWaves = new List<UnitGroup>();
        // Both branches give every non-abandoned Player2 armor unit a repair kit; only the First
        // challenge also gives elite crews, and only to units whose prototype allows it.
        if (this.GetCurrentChallenge() == ChallengeType.First)
        {
            using (List<ServerUnit>.Enumerator enumerator = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    ServerUnit serverUnit = enumerator.Current;
                    if (serverUnit.GetUnitType() == UnitType.Armor && serverUnit.state.player == PlayerId.Player2 && !serverUnit.IsAbandoned())
                    {
                        serverUnit.state.resources.repairkit = true;
                        if (serverUnit.prototype.canBeElite)
                        {
                            serverUnit.crewManager.SetEliteCrew(true);
                        }
                    }
                }
            }
        }
        else
        {
            using (List<ServerUnit>.Enumerator enumerator = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    ServerUnit serverUnit = enumerator.Current;
                    if (serverUnit.GetUnitType() == UnitType.Armor && serverUnit.state.player == PlayerId.Player2)
                    {
                        if (!serverUnit.IsAbandoned())
                        {
                            serverUnit.state.resources.repairkit = true;
                        }
                    }
                }
            }
        }
        // Sorts every unit group by substrings of its name. The first test that matches wins
        // because of continue, so a group whose name holds both G_obj1 and obj4 is only hidden,
        // never listed.
        using (Dictionary<string, UnitGroup>.ValueCollection.Enumerator enumerator2 = MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.GetEnumerator())
        {
            while (enumerator2.MoveNext())
            {
                UnitGroup unitGroup = enumerator2.Current;
                if (unitGroup.name.Contains("G_obj1"))
                {
                    unitGroup.ShowUnitGroup(false);
                    continue;
                }
                if (unitGroup.name.Contains("obj2_leftWave"))
                {
                    this.obj2LeftWaves.Add(unitGroup);
                    unitGroup.ShowUnitGroup(false);
                    continue;
                }
                if (unitGroup.name.Contains("obj2_rightWave"))
                {
                    this.obj2RightWaves.Add(unitGroup);
                    unitGroup.ShowUnitGroup(false);
                    continue;
                }
                if (unitGroup.name.Contains("G_obj3"))
                {
                    unitGroup.ShowUnitGroup(false);
                    continue;
                }
                // An obj4 group joins both lists if its name holds both middleVillage and
                // balatonBeach, and it is hidden either way.
                if (unitGroup.name.Contains("obj4"))
                {
                    if (unitGroup.name.Contains("middleVillage"))
                    {
                        this.obj4middleVillage.Add(unitGroup);
                    }
                    if (unitGroup.name.Contains("balatonBeach"))
                    {
                        this.obj4balatonBeach.Add(unitGroup);
                    }
                    unitGroup.ShowUnitGroup(false);
                    continue;
                }
                // Player1 front groups stay visible. Their suZis3 units are dug in as bunkers when
                // Player1 has the SandbagBunker skill, and as plain fortifications otherwise.
                if (unitGroup.name.Contains("player1") && unitGroup.name.Contains("Front"))
                {
                    foreach (ServerUnit serverUnit in unitGroup.units)
                    {
                        if (serverUnit.prototype == this.suZis3)
                        {
                            if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(PlayerId.Player1, SkillType.SandbagBunker))
                            {
                                serverUnit.state.isFortifiedBunker = true;
                            }
                            else
                            {
                                serverUnit.state.isFortified = true;
                            }
                        }
                    }
                }
            }
        }
        // The seven mud-team tanks are fetched by name and deactivated until SU06_Obj1 sends them
        // in.
        this.mudTeam1 = base.GetUnitByName("MudTeam_1_Panther_A");
        this.mudTeam2 = base.GetUnitByName("MudTeam_2_PzIV-G");
        this.mudTeam3 = base.GetUnitByName("MudTeam_3_Panther_A");
        this.mudTeam4 = base.GetUnitByName("MudTeam_4_PzIV-H");
        this.mudTeam5 = base.GetUnitByName("MudTeam_5_TigerII");
        this.mudTeam6 = base.GetUnitByName("MudTeam_6_StugIII-G-late");
        this.mudTeam7 = base.GetUnitByName("MudTeam_7_Zrinyi");
        this.mudTeam1.SetActive(false);
        this.mudTeam2.SetActive(false);
        this.mudTeam3.SetActive(false);
        this.mudTeam4.SetActive(false);
        this.mudTeam5.SetActive(false);
        this.mudTeam6.SetActive(false);
        this.mudTeam7.SetActive(false);
        this.rightTrench = base.GetUnitByName("Trench_rightVillage");
        // Scout houses are kept in scoutHouses and made invulnerable.
        using (List<ServerUnit>.Enumerator enumerator = base.GetUnitGroup("G_scoutHouses").units.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                ServerUnit serverUnit = enumerator.Current;
                this.scoutHouses.Add(serverUnit);
                serverUnit.state.isInvulnerable = true;
            }
        }
        // Puts each of the three player1 trench groups into the trench unit named for it.
        base.TeleportGroupInUnit("G_player1_trench_3b", base.GetUnitByName("Trench_3b"), false);
        base.TeleportGroupInUnit("G_player1_trench_3a", base.GetUnitByName("Trench_3a"), false);
        base.TeleportGroupInUnit("G_player1_trench_rightVillage", base.GetUnitByName("Trench_rightVillage"), false);
        MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();
        // Hitches both tractor and trailer pairs in each of the two artillery reinforcement
        // groups, passing the TeleportTrailer option.
        UnitGroup unitGroup2 = base.GetUnitGroup("G_player1_artilleryReinforcement_1");
        base.Hitch(unitGroup2.GetUnitByName("SU_tractor_1"), unitGroup2.GetUnitByName("SU_trailer_1"), HitchOptions.TeleportTrailer, null);
        base.Hitch(unitGroup2.GetUnitByName("SU_tractor_2"), unitGroup2.GetUnitByName("SU_trailer_2"), HitchOptions.TeleportTrailer, null);
        unitGroup2 = base.GetUnitGroup("G_player1_artilleryReinforcement_2");
        base.Hitch(unitGroup2.GetUnitByName("SU_tractor_1"), unitGroup2.GetUnitByName("SU_trailer_1"), HitchOptions.TeleportTrailer, null);
        base.Hitch(unitGroup2.GetUnitByName("SU_tractor_2"), unitGroup2.GetUnitByName("SU_trailer_2"), HitchOptions.TeleportTrailer, null);
        // FirstFront_1 units are made dumb until the commander line su06_cmdr01 ends; units whose
        // name holds '!' also lose their whole crew.
        using (List<ServerUnit>.Enumerator enumerator3 = base.GetUnitGroup("G_player1_FirstFront_1").units.GetEnumerator())
        {
            while (enumerator3.MoveNext())
            {
                ServerUnit serverUnit = enumerator3.Current;
                serverUnit.state.isDumb = true;
                if (serverUnit.name.Contains("!"))
                {
                    // Counting down from the last index keeps the remaining indexes valid if each
                    // RemoveUnit call shrinks the crew list.
                    for (int num = serverUnit.crewManager.units.Count - 1; num >= 0; num--)
                    {
                        base.RemoveUnit(serverUnit.crewManager.units[num]);
                    }
                }
            }
        }
        // All player1 groups start under the allied Player3. OnChatterEnded later gives some of
        // them to Player1, and SU06_Obj1 hands over the reinforcement groups when they arrive.
        base.SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);
        base.SetPlayerForUnitGroup("G_player1_Support", PlayerId.Player3);
        base.SetPlayerForUnitGroup("G_player1_Tank", PlayerId.Player3);
        base.SetPlayerForUnitGroup("G_player1_Infantry", PlayerId.Player3);
        base.SetPlayerForUnitGroup("G_player1_FirstFront_1", PlayerId.Player3);
        base.SetPlayerForUnitGroup("G_player1_FirstFront_2", PlayerId.Player3);
        base.SetPlayerForUnitGroup("G_player1_FirstFront_3", PlayerId.Player3);
        base.SetPlayerForUnitGroup("G_player1_BackFront_1", PlayerId.Player3);
        base.SetPlayerForUnitGroup("G_player1_BackFront_2", PlayerId.Player3);
        base.SetPlayerForUnitGroup("G_player1_StartingBuildings", PlayerId.Player3);
        base.SetPlayerForUnitGroup("G_player1_Reinforcement_1", PlayerId.Player3);
        base.SetPlayerForUnitGroup("G_player1_Reinforcement_2", PlayerId.Player3);
        base.SetPlayerForUnitGroup("G_player1_artilleryReinforcement_1", PlayerId.Player3);
        base.SetPlayerForUnitGroup("G_player1_artilleryReinforcement_2", PlayerId.Player3);
        base.SetPlayerForUnitGroup("G_player1_trench_3b", PlayerId.Player3);
        base.SetPlayerForUnitGroup("G_player1_trench_3a", PlayerId.Player3);
        base.SetPlayerForUnitGroup("G_player1_trench_rightVillage", PlayerId.Player3);
        // The reinforcement groups stay hidden until SU06_Obj1 reaches its reinforcementTime.
        base.GetUnitGroup("G_player1_Reinforcement_1").ShowUnitGroup(false);
        base.GetUnitGroup("G_player1_Reinforcement_2").ShowUnitGroup(false);
        base.GetUnitGroup("G_player1_artilleryReinforcement_1").ShowUnitGroup(false);
        base.GetUnitGroup("G_player1_artilleryReinforcement_2").ShowUnitGroup(false);
    }

    protected override void OnServerUpdate()
    {
        this.serverFrameCount += 1UL;
        // Only every 20th frame does any work, and resetting to 0 keeps the counter between 0 and
        // 19.
        if (this.serverFrameCount % 20UL != 0UL)
        {
            return;
        }
        this.serverFrameCount = 0UL;
        // Example: animationFadingTime goes 5 to 0 over ticks one to five, and missionTimerSec
        // then counts 1 on tick six and 2 on tick seven.
        if (this.animationFadingTime <= 0)
        {
            this.missionTimerSec += 1UL;
        }
        else
        {
            this.animationFadingTime--;
        }
        // missionTimerSec holds 2 for exactly one tick, so each line is requested once;
        // su06_cmdr01 is requested first, and OnChatterEnded handles both endings.
        if (this.missionTimerSec == 2UL)
        {
            base.MissionChatter(Portrait.SU_Commander, "su06_cmdr01", 0f, 2f, MissionVoiceMode.Normal);
            base.MissionChatter(Portrait.SU_Commander, "su06_cmdr02", 0f, 2f, MissionVoiceMode.Normal);
        }
    }

    internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // When a unit whose player id has the numeric value 0 enters any location whose name holds
        // L_Mud_Tutorial, this shows the mud tip and then disables all seven of those locations.
        if ((int)unit.state.player == 0 && locationName.Contains("L_Mud_Tutorial"))
        {
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("TipMudMidcore", "su06_mud");
            base.DisableLocation("L_Mud_Tutorial1");
            base.DisableLocation("L_Mud_Tutorial2");
            base.DisableLocation("L_Mud_Tutorial3");
            base.DisableLocation("L_Mud_Tutorial4");
            base.DisableLocation("L_Mud_Tutorial5");
            base.DisableLocation("L_Mud_Tutorial6");
            base.DisableLocation("L_Mud_Tutorial7");
        }
    }

    /// <summary>
    /// The su06_cmdr01 handler gives Player1 its groups and wakes FirstFront_1; the su06_cmdr02
    /// handler creates the first objective.
    /// </summary>
    internal override void OnChatterEnded()
    {
        string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
        if (chatterCode == "su06_cmdr02")
        {
            this.CreateObjective<SU06_Obj1>("su06_obj01", new object[0]);
        }
        if (chatterCode == "su06_cmdr01")
        {
            // Only the core, first-front, starting-building and trench groups move to Player1.
            // Support, Tank, Infantry, BackFront and the reinforcement groups stay with Player3.
            base.SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
            base.SetPlayerForUnitGroup("G_player1_FirstFront_1", PlayerId.Player1);
            base.SetPlayerForUnitGroup("G_player1_FirstFront_2", PlayerId.Player1);
            base.SetPlayerForUnitGroup("G_player1_FirstFront_3", PlayerId.Player1);
            base.SetPlayerForUnitGroup("G_player1_StartingBuildings", PlayerId.Player1);
            base.SetPlayerForUnitGroup("G_player1_trench_3b", PlayerId.Player1);
            base.SetPlayerForUnitGroup("G_player1_trench_3a", PlayerId.Player1);
            base.SetPlayerForUnitGroup("G_player1_trench_rightVillage", PlayerId.Player1);
            // Undoes the isDumb flag set in OnStart, so these units respond again.
            using (List<ServerUnit>.Enumerator enumerator = base.GetUnitGroup("G_player1_FirstFront_1").units.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    ServerUnit serverUnit = enumerator.Current;
                    serverUnit.state.isDumb = false;
                }
            }
        }
    }
}
