/*
 * Runs the opening of a land mission. OnStart sets the date, score thresholds, teams and nations,
 * loads named unit groups and locations into fields for later objectives, hides most of them, and
 * switches the camera to cutscene mode. On the first 20-frame tick, the allied groups and the
 * player's core group pass to Player3. From then on, a startState counter from 1 to 7 is advanced
 * in turn by OnServerUpdate, OnChatterEnded and OnTimerEnded to play a scripted cutscene. At state
 * 7 the cutscene ends, the core group returns to Player1 and the first objective begins.
 */
using UnityEngine;

public class Addon2_JP05_Okinawa : Mission
{
    internal ulong serverFrameCount;

    internal UnitGroup usVanguardGroup;
    internal UnitGroup add1Group;
    internal UnitGroup add2Group;

    internal UnitGroup attGroupObj31;
    internal UnitGroup attGroupObj32;
    internal UnitGroup attGroupObj33;
    internal UnitGroup attGroupObj34;
    internal UnitGroup attGroupObj35;

    internal UnitGroup attOnAlliesGroup1;
    internal UnitGroup attOnAlliesGroup2;

    internal Location hillLoc;

    internal UnitGroup supportMarines;
    internal Location supportLoc;

    internal UnitGroup gAttObj61;
    internal UnitGroup gAttObj62;
    internal UnitGroup gAttObj63;
    internal UnitGroup gAttObj64;
    internal UnitGroup gAttObj65;
    internal UnitGroup gAttObj66;

    /// <summary>
    /// The reinforcement groups are loaded by name as G_reinfObj30 to G_reinfObj33, because the
    /// index is appended to "G_reinfObj3".
    /// </summary>
    internal readonly UnitGroup[] groupObj3Reinf = new UnitGroup[4];

    internal int obj6AttackDelay = 40;

    private ulong missionTimerSec;

    private UnitGroup coreGroup;
    /// <summary>
    /// startState steps from 1 to 7. The chatter-end and timer callbacks each act only in their own
    /// state, so the cutscene steps cannot run out of order.
    /// </summary>
    private int startState;

    internal override void OnStart()
    {
        year = 1945;
        month = 4;
        secondStarThreshold = 22800;
        thirdStarThreshold = 28500;

        startState = 1;

        // Team and Nation Changes
        SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);

        SetPlayerNation(PlayerId.Player1, Nation.German);
        SetPlayerNation(PlayerId.Player2, Nation.Allied);
        SetPlayerNation(PlayerId.Player3, Nation.German);

        SetPlayerCountry(PlayerId.Player1, Country.Japan);
        SetPlayerCountry(PlayerId.Player2, Country.UnitedStates);
        SetPlayerCountry(PlayerId.Player3, Country.Japan);

        //init op player stuff
        coreGroup = GetUnitGroup("G_player1_Core");
        //init US stuff
        usVanguardGroup = GetUnitGroup("G_US_vanguard");
        add1Group = GetUnitGroup("G_US_OBJ1_add1");
        add2Group = GetUnitGroup("G_US_OBJ1_add2");
        // The extra US, follow-up attack, support and objective 6 groups start hidden.
        ShowUnitGroup(add1Group, false);
        ShowUnitGroup(add2Group, false);
        attOnAlliesGroup1 = GetUnitGroup("G_att_on_allies1");
        attOnAlliesGroup2 = GetUnitGroup("G_att_on_allies2");
        ShowUnitGroup(attOnAlliesGroup1, false);
        ShowUnitGroup(attOnAlliesGroup2, false);
        //obj3 stuff
        hillLoc = GetLocation("L_obj2_hill");
        attGroupObj31 = GetUnitGroup("G_attObj3_1");
        attGroupObj32 = GetUnitGroup("G_attObj3_2");
        attGroupObj33 = GetUnitGroup("G_attObj3_3");
        attGroupObj34 = GetUnitGroup("G_attObj3_4");
        attGroupObj35 = GetUnitGroup("G_attObj3_5");
        ShowUnitGroup(attGroupObj31, false);
        ShowUnitGroup(attGroupObj32, false);
        ShowUnitGroup(attGroupObj33, false);
        ShowUnitGroup(attGroupObj34, false);
        ShowUnitGroup(attGroupObj35, false);

        //obj4 stuff
        supportLoc = GetLocation("L_US_support");
        supportMarines = GetUnitGroup("G_USsupports");
        ShowUnitGroup(supportMarines, false);

        //obj6 stuff
        gAttObj61 = GetUnitGroup("G_attObj6_1");
        gAttObj62 = GetUnitGroup("G_attObj6_2");
        gAttObj63 = GetUnitGroup("G_attObj6_3");
        gAttObj64 = GetUnitGroup("G_attObj6_4");
        gAttObj65 = GetUnitGroup("G_attObj6_5");
        gAttObj66 = GetUnitGroup("G_attObj6_6");
        ShowUnitGroup(gAttObj61, false);
        ShowUnitGroup(gAttObj62, false);
        ShowUnitGroup(gAttObj63, false);
        ShowUnitGroup(gAttObj64, false);
        ShowUnitGroup(gAttObj65, false);
        ShowUnitGroup(gAttObj66, false);

        ShowUnitGroup("G_attObj6shotgunners1", false);
        ShowUnitGroup("G_attObj6shotgunners3", false);
        ShowUnitGroup("G_attObj6shotgunners5", false);

        for (int i = 0; i < 4; i++)
        {
            groupObj3Reinf[i] = GetUnitGroup("G_reinfObj3" + i);
        }

        //CINEMATICS
        EnableCameraCutsceneMode();
        cutsceneCamera.isAllEnemyUnitVisible = true;
        cutsceneCamera.areUnitsVisibleOutsideOfLevelLimits = true;
        cutsceneCamera.TeleportTo(GetLocation("L_camPlayerUnits").position, 0f, 0.2f);

    }

    protected override void OnServerUpdate()
    {
        serverFrameCount++;
        // This uses the same 20-frame tick as a counter of mission time.
        if (serverFrameCount % 20 == 0)
        {
            serverFrameCount = 0;
            missionTimerSec++;

            // On the first tick, the first challenge merges the three shotgun squads into attack
            // groups 1, 3 and 5. The allied, front and reinforcement groups all pass to Player3,
            // and the reinforcements stay hidden.
            if (missionTimerSec == 1)
            {
                if (GetCurrentChallenge() == ChallengeType.First)
                {
                    MoveUnitsToAnotherGroup("G_attObj6shotgunners1", "G_attObj6_1");
                    MoveUnitsToAnotherGroup("G_attObj6shotgunners3", "G_attObj6_3");
                    MoveUnitsToAnotherGroup("G_attObj6shotgunners5", "G_attObj6_5");
                }

                SetPlayerForUnitGroup("G_allyObj3", PlayerId.Player3);
                SetPlayerForUnitGroup("G_allyObj6", PlayerId.Player3);
                SetPlayerForUnitGroup("G_jp_front1a", PlayerId.Player3);
                SetPlayerForUnitGroup("G_jp_front1b", PlayerId.Player3);
                SetPlayerForUnitGroup("G_jp_front1c", PlayerId.Player3);
                SetPlayerForUnitGroup("G_jp_front2", PlayerId.Player3);

                for (int i = 0; i < 4; i++)
                {
                    SetPlayerForUnitGroup(groupObj3Reinf[i], PlayerId.Player3);
                    ShowUnitGroup(groupObj3Reinf[i], false);
                }

                // The core group also goes to Player3 while startState is 1. OnChatterEnded
                // returns it to Player1 at state 7.
                if (startState == 1)
                {
                    SetPlayerForUnitGroup(coreGroup, PlayerId.Player3);
                }


            }

            // One tick after the title delay, the first commander line plays, the camera zooms,
            // the US vanguard moves in, and state 2 begins.
            if (missionTimerSec == MissionHelper.instance.titleDelaySec + 1)
            {
                if (startState == 1)
                {
                    startState = 2;

                    MissionChatter(Portrait.JP_Commander, "a2_jp05_cmdr01", 0f, 2f, MissionVoiceMode.Radio);

                    cutsceneCamera.ZoomTo(1, 9);
                    MoveToLocation("G_US_vanguard", "L_US_in", MoveMode.EdgeWalk);
                }
            }
        }
    }

    internal override void OnChatterEnded()
    {
        // In state 2, the end of the first line queues the second. In state 3, the camera moves to
        // the US landing and a 3-second timer starts.
        if (startState == 2)
        {
            startState = 3;
            MissionChatter(Portrait.JP_Commander, "a2_jp05_cmdr02", 0f, 2f, MissionVoiceMode.Radio);
        }
        else if (startState == 3)
        {
            startState = 4;
            cutsceneCamera.TeleportTo(GetLocation("L_US_in").position, -15, 1);
            StartTimer("usStartsTalking", 3f);
        }
        else if (startState == 4)
        {
            startState = 5;
            MissionChatter(Portrait.USMC_Rifle, "a2_jp05_GI_B", 0f, 2f, MissionVoiceMode.Normal);
            StartTimer("usTalkOver", 5f);
        }
        else if (startState == 6)
        {
            startState = 7;
            DisableCameraCutsceneMode();
            SetPlayerForUnitGroup(coreGroup, PlayerId.Player1);
            CreateObjective<Addon2_JP05_Okinawa_Obj1>("a2_jp05_obj1");
        }
    }

    internal override void OnTimerEnded(string timerString)
    {
        // Each timer continues the chain: usStartsTalking plays the sergeant's line, and
        // usTalkOver returns the camera to the player's units and waits three more seconds.
        if (timerString == "usStartsTalking")
        {
            cutsceneCamera.ZoomTo(0.3f, 8);
            MissionChatter(Portrait.USMC_Sergeant, "a2_jp05_GI_A", 3f, 2f, MissionVoiceMode.Normal);
        }
        else if (timerString == "usTalkOver")
        {
            cutsceneCamera.TeleportTo(GetLocation("L_camPlayerUnits").position, -15, 0.2f);
            StartTimer("lastInstructions", 3f);
        }
        else if (timerString == "lastInstructions")
        {
            // lastInstructions moves to state 6 before its chatter line, so OnChatterEnded
            // finishes the cutscene when that line ends.
            startState = 6;
            MissionChatter(Portrait.JP_Commander, "a2_jp05_cmdr03", 0f, 2f, MissionVoiceMode.Radio);
            cutsceneCamera.ZoomTo(1, 5);
        }
    }
}
