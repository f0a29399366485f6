/*
 * Sets up the AL04 mission and keeps its clock. OnStart fixes teams, nations and countries, hides
 * groups revealed later, and on the First challenge hands grenades to the enemy waves.
 * OnServerUpdate turns frames into missionTimerSec and starts the opening briefing at a set
 * second; OnChatterEnded chains the briefing into the first objective. A Player3 unit reaching a
 * set location hands the reinforcement group to Player1.
 */
using UnityEngine;
using System.Xml.Serialization;
using System.IO;
using Path = System.IO.Path;

public class AL04 : Mission
{
    public UnitPrototype eye;
    internal ulong serverFrameCount;
    internal ulong missionTimerSec;
    internal ServerUnit defHouse;
    internal UnitGroup coreGroup;
    internal UnitGroup reinfGroup;
    private ulong obj1StartSec;
    private int startState;

    internal override void OnStart()
    {
        year = 1944;
        month = 9;
        secondStarThreshold = 8700;
        thirdStarThreshold = 10050;

        // The briefing starts 4 timer seconds after the title delay; with a delay of 3 it starts
        // at second 7.
        obj1StartSec = MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 4;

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

        // Each of the groups G_GEwave1 to G_GEwave4 must hold at least four units: the first two
        // get one grenade each and the next two one smoke grenade each.
        if (GetCurrentChallenge() == ChallengeType.First)
        {
            for (int i = 1; i <= 4; i++)
            {
                GetUnitGroup("G_GEwave" + i).units[0].state.resources.grenade = 1;
                GetUnitGroup("G_GEwave" + i).units[1].state.resources.grenade = 1;
                GetUnitGroup("G_GEwave" + i).units[2].state.resources.smokeGrenade = 1;
                GetUnitGroup("G_GEwave" + i).units[3].state.resources.smokeGrenade = 1;
            }
        }

        coreGroup = GetUnitGroup("G_player1_Core");
        reinfGroup = GetUnitGroup("G_P1reinf1");
        defHouse = GetUnitByName("DefHouse");

        defHouse.state.isInvulnerable = true;

        ShowUnitGroup("G_brit_units", false);
        ShowUnitGroup("G_german_units", false);
        ShowUnitGroup("G_GEscout1", false);
        ShowUnitGroup("G_GEvillDef", false);
        ShowUnitGroup("G_southAlly", false);
        ShowUnitGroup(reinfGroup, false);
    }

    protected override void OnServerUpdate()
    {
        // missionTimerSec counts blocks of 20 frames; the frame counter is reset to 0 at each
        // block, which keeps it below 20.
        serverFrameCount++;
        if (serverFrameCount % 20 == 0)
        {
            serverFrameCount = 0;
            missionTimerSec++;
            // startState makes the opening line start only once.
            if (missionTimerSec == obj1StartSec && startState == 0)
            {
                startState = 1;
                MissionChatter(Portrait.US_Commander, "al04_cmdr01", 0f, 2f, MissionVoiceMode.Normal);
                
            }
        }
    }

    internal override void OnChatterEnded()
    {
        if (startState == 1)
        {
            startState = 2;
            MissionChatter(Portrait.US_Commander, "al04_cmdr02", 0f, 2f, MissionVoiceMode.Normal);
        }
        else if (startState == 2)
        {
            startState = 3;
            MissionChatter(Portrait.GB_Captain, "al04_ltnt01", 0f, 2f, MissionVoiceMode.Normal);
            CreateObjective<AL04_Obj1>("al04_obj01");
        }

    }

    internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // Only Player3 units trigger the hand-over; the location is disabled first, and
        // reinfGroup, hidden in OnStart, is given to Player1.
        if (unit.state.player == PlayerId.Player3 && locationName == "L_P1reinf1")
        {
            DisableLocation("L_P1reinf1");
            SetPlayerForUnitGroup(reinfGroup, PlayerId.Player1);
            SendMinimapWarning(MinimapWarningType.Reinforcement, "L_P1reinf1");
            MissionChatter(Portrait.US_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
        }
    }
}
