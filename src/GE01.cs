/*
 * Sets up and drives the mission: teams, nations and a Polish country for Player2, hidden groups,
 * locked input and a low-fuel tutorial event. OnServerUpdate turns server frames into a seconds
 * counter that shows a tip at 2 and, at 15, moves the core group and queues chatter; the end of
 * "ge01_cmdr14" creates GE01_Obj1. While objState is 1, 2 or 3, OnUnitDied replaces each lost
 * Player1 medium tank, alternating between two spawn points.
 */
using UnityEngine;

public class GE01 : Mission
{

    internal bool controlMethod;
    /// <summary>
    /// Runs from 1 to 20 and is reset on reaching 20, so missionTimerSec goes up once every 20
    /// server frames.
    /// </summary>
    internal ulong serverFrameCount = 0;
    internal ulong missionTimerSec;

    public UnitPrototype GeTank;
    public UnitPrototype mine;
    public ServerUnit TutorialDummy;

    /// <summary>
    /// Alternates the spawn point for replacement tanks; it starts false, so the first spawns at
    /// L_ReinfSpawn2, the next at L_ReinfSpawn, and so on.
    /// </summary>
    public bool spawnLocation;

    /// <summary>
    /// Only the values 1, 2 and 3 make OnUnitDied spawn replacement tanks; each value sends them to
    /// a different location.
    /// </summary>
    internal int objState = 0;

    internal override void OnStart()
    {
        //base
        SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        // Player3 is on the same team and nation as Player1.
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
        SetPlayerNation(PlayerId.Player1, Nation.German);
        SetPlayerNation(PlayerId.Player2, Nation.Allied);
        SetPlayerNation(PlayerId.Player3, Nation.German);
        SetPlayerCountry(PlayerId.Player2, Country.Poland);

        //hide squads
        ShowUnitGroup("G_p1_Repair", false);
        ShowUnitGroup("Minefield", false);
        ShowUnitGroup("G_p1_Reinf1", false);
        ShowUnitGroup("G_p3_Infantry", false);

        //camera + input
        MonoBehaviourSingleton<MissionHelper>.instance.LockCameraInput(true);
        MonoBehaviourSingleton<MissionHelper>.instance.LockGameInput(true);
        MetaGameSingleton<MetaGame>.instance.currentMission = Missions.GE01;
        MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;

        //tutorial
        MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.FuelLow);

        // The unit named TutorialDetector is kept in a field and deactivated at the start.
        TutorialDummy = GetUnitByName("TutorialDetector");
        TutorialDummy.SetActive(false);
    }

    protected override void OnServerUpdate()
    {
        serverFrameCount++;

        // Because the counter is reset here, the check is true once every 20 frames; for example,
        // frames 1 to 20 give missionTimerSec 1 and frames 21 to 40 give 2.
        if (serverFrameCount % 20 == 0)
        {
            serverFrameCount = 0;
            missionTimerSec++;

            if (missionTimerSec == 2)
            {
                MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TutorialTipMidcore, true, 7f);
            }

            // At 15 the core group moves to L_Starter and two chatters are queued; OnChatterEnded
            // creates the first objective after the second one, "ge01_cmdr14", finishes.
            if (missionTimerSec == 15)
            {
                MoveToLocation("G_player_Core", "L_Starter", MoveMode.Normal, null);
                MissionChatter(Portrait.GE_Commander, "ge01_cmdr01", 0f, 2f, MissionVoiceMode.Normal);
                MissionChatter(Portrait.GE_Commander, "ge01_cmdr14", 0f, 2f, MissionVoiceMode.Normal);

                MonoBehaviourSingleton<MissionHelper>.instance.StopTutorial();
            }

        }
    }

    internal override void OnUnitDied(ServerUnit unit)
    {
        ServerUnit newTank = null;

        switch (objState)
        {
            case 1:
                // Replacements are made only for Player1 medium tanks; other deaths are ignored.
                if (unit.state.player == PlayerId.Player1 && unit.prototype.subtype == Subtype.MediumTank)
                {
                    if (spawnLocation == true)
                    {
                        spawnLocation = false;
                        newTank = CreateUnit(GeTank, "L_ReinfSpawn", PlayerId.Player1);
                    }
                    else
                    {
                        spawnLocation = true;
                        newTank = CreateUnit(GeTank, "L_ReinfSpawn2", PlayerId.Player1);
                    }
                    // Each replacement has auto-unload blocked, is moved to its location and is
                    // added to G_p1_Reinf1, the group that OnStart hides.
                    newTank.state.blockedAutoUnload = true;
                    MoveToLocation(newTank, "L_ATGun", MoveMode.EdgeWalk, null);
                    GetUnitGroup("G_p1_Reinf1").AddUnit(newTank);

                    MissionChatter(Portrait.GE_Commander, "ge01_cmdr12", 0, 2, MissionVoiceMode.Normal);
                }
                break;
            case 2:
                if (unit.state.player == PlayerId.Player1 && unit.prototype.subtype == Subtype.MediumTank)
                {
                    if (spawnLocation == true)
                    {
                        spawnLocation = false;
                        newTank = CreateUnit(GeTank, "L_ReinfSpawn", PlayerId.Player1);
                    }
                    else
                    {
                        spawnLocation = true;
                        newTank = CreateUnit(GeTank, "L_ReinfSpawn2", PlayerId.Player1);
                    }
                    newTank.state.blockedAutoUnload = true;
                    // Same replacement as case 1, but the tank is sent to L_RotateTarget.
                    MoveToLocation(newTank, "L_RotateTarget", MoveMode.EdgeWalk, null);
                    GetUnitGroup("G_p1_Reinf1").AddUnit(newTank);

                    MissionChatter(Portrait.GE_Commander, "ge01_cmdr12", 0, 2, MissionVoiceMode.Normal);
                }
                break;
            case 3:
                if (unit.state.player == PlayerId.Player1 && unit.prototype.subtype == Subtype.MediumTank)
                {
                    if (spawnLocation == true)
                    {
                        spawnLocation = false;
                        newTank = CreateUnit(GeTank, "L_ReinfSpawn", PlayerId.Player1);
                    }
                    else
                    {
                        spawnLocation = true;
                        newTank = CreateUnit(GeTank, "L_ReinfSpawn2", PlayerId.Player1);
                    }
                    newTank.state.blockedAutoUnload = true;
                    // Same replacement again, this time sent to L_Aproach.
                    MoveToLocation(newTank, "L_Aproach", MoveMode.EdgeWalk, null);
                    GetUnitGroup("G_p1_Reinf1").AddUnit(newTank);

                    MissionChatter(Portrait.GE_Commander, "ge01_cmdr12", 0, 2, MissionVoiceMode.Normal);
                }
                break;
            default:
                break;
        }
    }

    internal override void OnSetControllerMode(bool state)
    {
        // Only stores the mode; nothing else in this class reads controlMethod.
        controlMethod = state;
    }

    internal override void OnChatterEnded()
    {
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "ge01_cmdr14")
        {
            CreateObjective<GE01_Obj1>("ge01_obj01");
        }
    }

    internal override void OnTutorialServerEvent(TutorialServerEventType type, ServerUnit unit)
    {
        if (type == TutorialServerEventType.FuelLow)
        {
            // The FuelLow event is re-armed each time it fires, and the reporting unit's fuel is
            // set to 0.11.
            MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.FuelLow);
            unit.state.resources.fuel = 0.11f; //low on fuel
        }

    }
}
