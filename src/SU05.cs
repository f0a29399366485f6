/*
 * Drives a mission's setup and scripted events. OnStart sets teams, nations, star thresholds and
 * skills, garrisons German units inside named buildings, hides groups that appear later, and gives
 * the player's groups to Player3 for the intro. A tick taken every 20 server frames advances
 * missionTimerSec; at fixed offsets after the title delay it moves the core group to its start
 * point and begins a three-line commander chatter chain. OnChatterEnded walks that chain and, at
 * its end, creates SU05_Obj1, gives G_player1_Core to Player1 and re-enables player defeat.
 * Location, combat and death callbacks set internal flags for the bridge collapse, the ambush line
 * and the repair units' status.
 */
using System;
using System.Linq;
using UnityEngine;

public class SU05 : Mission
{
    /// <summary>
    /// Counts server frames and is reset to 0 on every 20th, so it stays between 0 and 19 between
    /// ticks.
    /// </summary>
    internal ulong serverFrameCount;
    /// <summary>
    /// Ticks since start, one per 20 server frames. The title timing and the bridge delays are
    /// compared against it.
    /// </summary>
    internal ulong missionTimerSec;

    const int OBJ1_START_SEC = 1;

    /// <summary>
    /// Incremented at start and on each intro chatter step; nothing in this class branches on it.
    /// </summary>
    int objState;

    /// <summary>
    /// Scratch references reused for every teleport in OnStart.
    /// </summary>
    ServerUnit unitToTeleport;
    ServerUnit buildingToTeleport;

    /// <summary>
    /// Set by the first ambush combat so the sergeant line plays only once.
    /// </summary>
    internal bool ambushHappened;

    internal ServerUnit bridgeEnd1;
    internal ServerUnit bridgeEnd2;

    internal bool skipObj2;
    internal bool obj3Started;

    /// <summary>
    /// Tick at which a Player0 unit entered L_BridgeSafety; 0 means the bridge sequence has not
    /// been triggered.
    /// </summary>
    internal ulong bridgeExplodeTime;
    internal ServerUnit dummy;

    /// <summary>
    /// Guard flags so the hp reset and the dummy deactivation each run once.
    /// </summary>
    bool bridgeExplodePrep;
    bool bridgeExploded;
    internal bool bridgeStarted;

    internal bool failedOnlyOnce;

    internal bool controlMethod;

    /// <summary>
    /// Each is cleared when the repair unit with the matching name dies. repair2Alive is also
    /// cleared in the First challenge, where that unit is deactivated instead.
    /// </summary>
    internal bool repair1Alive = true;
    internal bool repair2Alive = true;

    // GAME START
    internal override void OnStart()
    {
        year = 1943;
        month = 8;
        secondStarThreshold = 30000;
        thirdStarThreshold = 38000;

        // Player1 and Player3 share Team1 against Player2.
        SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);

        SetPlayerNation(PlayerId.Player1, Nation.Russian);
        SetPlayerNation(PlayerId.Player2, Nation.German);
        SetPlayerNation(PlayerId.Player3, Nation.Russian);

        MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();

        // Defeat stays off during the intro while Player3 holds the player's groups;
        // OnChatterEnded turns it back on.
        MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;

        // The player's groups start under Player3. G_player1_Core passes to Player1 when SU05_Obj1
        // is created, and G_p1_Reinf_Obj3 passes to Player1 when it reaches L_obj2b_2.
        SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player1_Tank", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player1_Support", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player1_Infantry", PlayerId.Player3);
        SetPlayerForUnitGroup("G_p1_Reinf_Obj3", PlayerId.Player3);
        SetPlayerForUnitGroup("G_p1_Reinf_Obj3b", PlayerId.Player3);
        
        // Each building lookup sets the target, and the named units of G_p2_Def_1 to G_p2_Def_3
        // that follow are placed inside that building until the next lookup.
        unitToTeleport = GetUnitGroup("G_p2_Def_1").GetUnitByName("GE_AT-rifle");
        buildingToTeleport = GetUnitByName("RH02_tv1_A1");
        TeleportUnitInUnit(unitToTeleport, buildingToTeleport, false);
        unitToTeleport = GetUnitGroup("G_p2_Def_1").GetUnitByName("GE_AT-rifle (1)");
        TeleportUnitInUnit(unitToTeleport, buildingToTeleport, false);
        unitToTeleport = GetUnitGroup("G_p2_Def_1").GetUnitByName("GE_AT-rifle (2)");
        TeleportUnitInUnit(unitToTeleport, buildingToTeleport, false);
        unitToTeleport = GetUnitGroup("G_p2_Def_1").GetUnitByName("GE_mg");
        TeleportUnitInUnit(unitToTeleport, buildingToTeleport, false);
        unitToTeleport = GetUnitGroup("G_p2_Def_1").GetUnitByName("GE_mg (1)");
        TeleportUnitInUnit(unitToTeleport, buildingToTeleport, false);
        
        unitToTeleport = GetUnitGroup("G_p2_Def_1").GetUnitByName("GE_AT-rifle (3)");
        buildingToTeleport = GetUnitByName("GE01_A2");
        TeleportUnitInUnit(unitToTeleport, buildingToTeleport, false);
        unitToTeleport = GetUnitGroup("G_p2_Def_1").GetUnitByName("GE_AT-rifle (4)");
        TeleportUnitInUnit(unitToTeleport, buildingToTeleport, false);
        unitToTeleport = GetUnitGroup("G_p2_Def_1").GetUnitByName("GE_AT-rifle (5)");
        TeleportUnitInUnit(unitToTeleport, buildingToTeleport, false);
        unitToTeleport = GetUnitGroup("G_p2_Def_1").GetUnitByName("GE_mg (2)");
        TeleportUnitInUnit(unitToTeleport, buildingToTeleport, false);
        unitToTeleport = GetUnitGroup("G_p2_Def_1").GetUnitByName("GE_mg (3)");
        TeleportUnitInUnit(unitToTeleport, buildingToTeleport, false);

        unitToTeleport = GetUnitGroup("G_p2_Def_2").GetUnitByName("GE_AT-rifle");
        buildingToTeleport = GetUnitByName("RH02_tv1_B1");
        TeleportUnitInUnit(unitToTeleport, buildingToTeleport, false);
        unitToTeleport = GetUnitGroup("G_p2_Def_2").GetUnitByName("GE_AT-rifle (1)");
        TeleportUnitInUnit(unitToTeleport, buildingToTeleport, false);
        unitToTeleport = GetUnitGroup("G_p2_Def_2").GetUnitByName("GE_AT-rifle (2)");
        TeleportUnitInUnit(unitToTeleport, buildingToTeleport, false);
        unitToTeleport = GetUnitGroup("G_p2_Def_2").GetUnitByName("GE_rifle");
        TeleportUnitInUnit(unitToTeleport, buildingToTeleport, false);
        unitToTeleport = GetUnitGroup("G_p2_Def_2").GetUnitByName("GE_rifle (1)");
        TeleportUnitInUnit(unitToTeleport, buildingToTeleport, false);

        unitToTeleport = GetUnitGroup("G_p2_Def_3").GetUnitByName("GE_AT-rifle");
        buildingToTeleport = GetUnitByName("RHCorner_D1");
        TeleportUnitInUnit(unitToTeleport, buildingToTeleport, false);
        unitToTeleport = GetUnitGroup("G_p2_Def_3").GetUnitByName("GE_AT-rifle (1)");
        TeleportUnitInUnit(unitToTeleport, buildingToTeleport, false);
        unitToTeleport = GetUnitGroup("G_p2_Def_3").GetUnitByName("GE_AT-rifle (2)");
        TeleportUnitInUnit(unitToTeleport, buildingToTeleport, false);

        unitToTeleport = GetUnitGroup("G_p2_Def_3").GetUnitByName("GE_AT-rifle (3)");
        buildingToTeleport = GetUnitByName("RHCorner02_D2");
        TeleportUnitInUnit(unitToTeleport, buildingToTeleport, false);
        unitToTeleport = GetUnitGroup("G_p2_Def_3").GetUnitByName("GE_AT-rifle (4)");
        TeleportUnitInUnit(unitToTeleport, buildingToTeleport, false);
        unitToTeleport = GetUnitGroup("G_p2_Def_3").GetUnitByName("GE_AT-rifle (5)");
        TeleportUnitInUnit(unitToTeleport, buildingToTeleport, false);

        // Groups that join later start hidden.
        ShowUnitGroup("G_p1_Reinf_Obj3", false);
        ShowUnitGroup("G_p1_Reinf_Obj3b", false);
        ShowUnitGroup("G_p2_Ambush1", false);
        ShowUnitGroup("G_p2_Attk_East_Armor", false);
        ShowUnitGroup("G_p2_Attk_West_Armor", false);
        ShowUnitGroup("G_p2_Attk_East_Art", false);
        ShowUnitGroup("G_p2_Def_4", false);
        ShowUnitGroup("G_p2_Def5", false);

        // In the First challenge, the supply unit marked NotInChallenge is deactivated.
        if (GetCurrentChallenge() == ChallengeType.First) {
            GetUnitByName("GE_supply_NotInChallenge").SetActive(false);
        }

        // BridgeDestroy:
        bridgeEnd1 = GetUnitByName("Pontoon1_End");
        // The dummy starts inactive; the bridge sequence in OnServerUpdate sets it inactive again
        // five ticks after the trigger.
        bridgeEnd2 = GetUnitByName("Pontoon2_End");
        dummy = GetUnitByName("BridgeDetectorDummy");
        dummy.SetActive(false);

        // initial chatter
        objState++;
    }

    internal override void OnSetControllerMode(bool state)
    {
        controlMethod = state;
    }

    internal override void OnChatterEnded()
    {
        // Dispatches on the code of the chatter that just ended. Lines outside the chain, such as
        // the ambush line, fall to the default and change nothing.
        switch (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode)
        {
            case "su05_cmdr01": //su05_cmdr01,su05_cmdr02,su05_cmdr03
                objState++;
                MissionChatter(Portrait.SU_Commander, "su05_cmdr02", 0, 2f, MissionVoiceMode.Normal);
                break;
            case "su05_cmdr02":
                objState++;
                MissionChatter(Portrait.SU_Commander, "su05_cmdr03", 0, 2f, MissionVoiceMode.Normal);
                break;
            case "su05_cmdr03":
                objState++;
                // Creating the objective, handing G_player1_Core to Player1 and re-enabling defeat
                // happen in the same step, ending the intro.
                CreateObjective<SU05_Obj1>("su05_obj1");
                SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
                MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = true;
                break;
            default: break;
        }
    }

    protected override void OnServerUpdate()
    {
        serverFrameCount++;


        if (serverFrameCount % 20 == 0) // Code below UPDATED @ 1 second
        {
            // After the reset the counter stays within 0 to 19, and the == 0 test above still
            // passes every 20th frame.
            serverFrameCount = 0;
            missionTimerSec++;


            // Each equality fires on exactly one tick because missionTimerSec rises by one per
            // tick. For example, with titleDelaySec at 3, this block runs at tick 5 and the
            // chatter below at tick 8.
            if (missionTimerSec == MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 2)
            {
                if (GetCurrentChallenge() == ChallengeType.First)
                {
                    UnitGroup playerGroup = GetUnitGroup("G_player1_Core");
                    foreach (ServerUnit unit in playerGroup.units)
                    {
                        // The core group's NotInChallenge units are deactivated, and repair2Alive
                        // is set false alongside them.
                        if (unit.name.Contains("NotInChallenge"))
                        {
                            unit.SetActive(false);
                        }
                    }
					repair2Alive = false;
                }
                MoveToLocation("G_player1_Core", "L_starter", MoveMode.EdgeWalk);
            }
            if (missionTimerSec == MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 5)
            {
                MissionChatter(Portrait.SU_Commander, "su05_cmdr01", 0, 2f, MissionVoiceMode.Normal);
            }

            // -----------------------------start bridge destructions:
            if (!bridgeExplodePrep)
            {
                // Worked example: a trigger at tick 120 zeroes the hp of every
                // StoneBridge_Destroyable unit at tick 122 and deactivates the dummy at tick 125.
                // The >= tests still fire if the exact tick is passed.
                if (bridgeExplodeTime != 0)
                {
                    if (missionTimerSec >= bridgeExplodeTime + 2)
                    {
                        UnitGroup destreyableUnits = GetUnitGroup("StoneBridge_Destroyable");
                        foreach (ServerUnit unit in destreyableUnits.units)
                        {
                            unit.state.hp = 0.0f;
                        }
                        bridgeExplodePrep = true;
                    }
                }
            }

            if (!bridgeExploded)
            {
                if (bridgeExplodeTime != 0)
                {
                    if (missionTimerSec >= bridgeExplodeTime + 5)
                    {
                        dummy.SetActive(false);
                        bridgeExploded = true;
                    }
                }
            }
            // -----------------------------end bridge destructions
        }

    }


    internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (locationName == "L_obj2b_2")
        {
            if (unit.unitGroup != null)
            {
                // Only G_p1_Reinf_Obj3 is handed to Player1 here. Disabling the location right
                // after makes the switch happen once.
                if (unit.unitGroup.name == "G_p1_Reinf_Obj3")
                {
                    unit.unitGroup.SetPlayer(PlayerId.Player1);
                    DisableLocation("L_obj2b_2");
                }
            }
        }
        else if (locationName == "L_BridgeSafety")
        {
            // Only Player0 units arm the bridge, and disabling the location keeps the first entry
            // time.
            if (unit.state.player == PlayerId.Player0)
            {
                bridgeExplodeTime = missionTimerSec;
                DisableLocation("L_BridgeSafety");
            }          
        }

    }

    internal override void OnUnitGotInCombat(ServerUnit unit)
    {
        if (!ambushHappened)
        {
            if (unit.unitGroup != null)
            {
                // The first combat by either ambush group plays the sergeant line; ambushHappened
                // blocks repeats from later units.
                if (unit.unitGroup.name == "G_p2_CrossAmbush" || unit.unitGroup.name == "G_p2_Ambush1")
                {
                    MissionChatter(Portrait.SU_Sergeant, "su05_serg03", 0, 2f, MissionVoiceMode.Normal);
                    ambushHappened = true;
                }
            }
        }
    }

    internal override void OnUnitDied(ServerUnit unit)
    {
        // Names are matched exactly, so each check matches only its own repair unit.
        if (unit.name == "SU_repair")
        {
            repair1Alive = false;
        }
		if (unit.name == "SU_repair_NotInChallenge")
        {
            repair2Alive = false;
        }
    }
}
