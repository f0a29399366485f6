/*
 * Runs one scripted mission. OnStart sets teams, nations and optional air support, moves units
 * between groups, puts units inside buildings, hitches a gun and hides groups for later stages.
 * OnServerUpdate turns server frames into mission seconds and queues the opening briefing once.
 * Objectives are chained through OnChatterEnded: the end of "al07_cmdr2" creates AL07_Obj1, the
 * end of "al07_cmdr4" replaces it with AL07_Obj2, and the end of "al07_cmdr5" replaces that with
 * AL07_Obj3. The objectives cast the Mission singleton to AL07 to read GetCurrentChallenge and
 * aaAlive.
 */
using System;
using UnityEngine;

public class AL07 : Mission {

    private const int OBJ1_START_SEC = 1;

    /// <summary>
    /// Counts server updates since the last whole mission second. It is reset to 0 on every 20th
    /// update, so it stays between 0 and 19 after each update.
    /// </summary>
    internal UInt64 serverFrameCount;
    /// <summary>
    /// Mission seconds, one per 20 server updates. The briefing trigger in OnServerUpdate compares
    /// against this value.
    /// </summary>
    internal UInt64 missionTimerSec;

    /// <summary>
    /// unitToTeleport and buildingToTeleport are reused for every teleport in OnStart. eliteTank
    /// keeps the tank that is moved into a reinforcement group.
    /// </summary>
    ServerUnit unitToTeleport, buildingToTeleport, eliteTank;
    /// <summary>
    /// Holds the last state passed to OnSetControllerMode.
    /// </summary>
    internal bool controlMethod;
    /// <summary>
    /// Starts at 3 and is passed to AL07_Obj3 when AL07_Obj2 completes.
    /// </summary>
    internal int aaAlive = 3;

    internal override void OnStart()
    {
        year = 1945;
        month = 3;

        // Score thresholds for the second and third star.
        secondStarThreshold = 47000;
        thirdStarThreshold = 59000;

        // Player1 and Player3 share Team1 and are both Allied, while Player2 is alone on Team2 as
        // German.
        SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);

        SetPlayerNation(PlayerId.Player1, Nation.Allied);
        SetPlayerNation(PlayerId.Player2, Nation.German);
        SetPlayerNation(PlayerId.Player3, Nation.Allied);

        // Bomber support is granted to Player1 only when the current challenge is not
        // ChallengeType.First.
        if (GetCurrentChallenge() != ChallengeType.First)
        {
            SetAirSupport(PlayerId.Player1, AircraftType.TacBomber, 2, 2);
            SetAirSupport(PlayerId.Player1, AircraftType.HeavyBomber, 2, 2);
        }

        MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();

        //colectar reforços de Player 1
        SetPlayerForUnitGroup("G_p1_Reinf1", PlayerId.Player3);
        // The four reinforcement groups start under Player3. Only G_p1_Reinf1 is handed to Player1
        // here, by AL07_Obj1.ParatroopersLanded.
        SetPlayerForUnitGroup("G_p1_Reinf2", PlayerId.Player3);
        SetPlayerForUnitGroup("G_p1_Reinf3", PlayerId.Player3);
        SetPlayerForUnitGroup("G_p1_Reinf4", PlayerId.Player3);

		//deixar o tanque no G_p1_Reinf2 
        eliteTank = GetUnitGroup("G_player1_Core").GetUnitByName("US_M26-Pershing");
        GetUnitGroup("G_player1_Core").RemoveUnit(eliteTank);
        GetUnitGroup("G_p1_Reinf2").AddUnit(eliteTank, true);

        // Each pair looks up a unit and a building by name, and TeleportUnitInUnit places the unit
        // inside the building.
        unitToTeleport = GetUnitByName("GE_sniper_InRiverside");
        buildingToTeleport = GetUnitByName("Tower_01_RiwerSide");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitByName("GE_sniper_InRiverside2");
        buildingToTeleport = GetUnitByName("Tower_03_Sniper");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);



        // All three machine guns have the same name "GE_mg", so each lookup goes through its own
        // group to find the right one.
        unitToTeleport = GetUnitGroup("G_p2_Def1_4").GetUnitByName("GE_mg");
        buildingToTeleport = GetUnitByName("Foxhole");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def1_2").GetUnitByName("GE_mg");
        buildingToTeleport = GetUnitByName("Foxhole2");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def1_1").GetUnitByName("GE_mg");
        buildingToTeleport = GetUnitByName("Foxhole3");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);


        //Schloss Lembeck

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_rifle_D1");
        // buildingToTeleport is only reassigned when the target building changes, and the units
        // that follow reuse it. Each schloss_lembeck_D building gets four units (rifle, rifle1,
        // rifle2, mg), while G, H and L get five each. Moving these lines changes which building a
        // unit ends up in.
        buildingToTeleport = GetUnitByName("schloss_lembeck_D");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_rifle1_D1");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_rifle2_D1");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_mg_D1");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_rifle_D2");
        buildingToTeleport = GetUnitByName("schloss_lembeck_D (1)");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_rifle1_D2");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_rifle2_D2");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_mg_D2");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_rifle_D3");
        buildingToTeleport = GetUnitByName("schloss_lembeck_D (2)");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_rifle1_D3");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_rifle2_D3");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_mg_D3");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_rifle_D4");
        buildingToTeleport = GetUnitByName("schloss_lembeck_D (3)");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_rifle1_D4");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_rifle2_D4");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_mg_D4");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_rifle_D5");
        buildingToTeleport = GetUnitByName("schloss_lembeck_D (4)");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_rifle1_D5");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_rifle2_D5");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_mg_D5");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_rifle_D6");
        buildingToTeleport = GetUnitByName("schloss_lembeck_D (5)");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_rifle1_D6");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_rifle2_D6");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_mg_D6");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_rifle_G");
        buildingToTeleport = GetUnitByName("schloss_lembeck_G");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_rifle1_G");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_rifle2_G");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_rifle3_G");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_mg_G");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_rifle_H");
        buildingToTeleport = GetUnitByName("schloss_lembeck_H");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_rifle1_H");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_rifle2_H");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_rifle3_H");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_mg_H");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_rifle_L");
        buildingToTeleport = GetUnitByName("schloss_lembeck_L");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_rifle1_L");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_rifle2_L");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_rifle3_L");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);

        unitToTeleport = GetUnitGroup("G_p2_Def5").GetUnitByName("GE_mg_L");

        TeleportUnitInUnit(unitToTeleport, buildingToTeleport);





        // The transport and the 173mm gun come from the same group. Hitch attaches the gun with
        // TeleportTrailer, and HideAfterTow is called back when that step finishes.
        UnitGroup unitGrp = GetUnitGroup("G_p2_Art4_1");
        ServerUnit unitMove = unitGrp.GetUnitByName("GE_transport");
        ServerUnit unitToHitch = unitGrp.GetUnitByName("GE_173mm_K18");

        Hitch(unitMove, unitToHitch, HitchOptions.TeleportTrailer, HideAfterTow);

        // Hidden groups stay off the map until a later stage calls ShowUnitGroup with true.
        // AL07_Obj1 reveals G_p1_Reinf1, and AL07_Obj2 reveals G_p2_Def2_1, G_p2_Def2_2,
        // G_p2_Free9 and G_p2_Free10.
        ShowUnitGroup("G_p1_Reinf1", false);
        ShowUnitGroup("G_p1_Reinf2", false);
        ShowUnitGroup("G_p1_Reinf3", false);


        ShowUnitGroup("G_p2_Def2_1", false);
        ShowUnitGroup("G_p2_Def2_2", false);
        ShowUnitGroup("G_p2_Free9", false);
        ShowUnitGroup("G_p2_Free10", false);


        ShowUnitGroup("G_p2_Def3", false);
        ShowUnitGroup("G_p2_Free3_1", false);
        ShowUnitGroup("G_p2_Free3_2", false);
        ShowUnitGroup("G_p1_Reinf4", false);

        ShowUnitGroup("G_p2_Def4_1", false);
        ShowUnitGroup("G_p2_Def4_2", false);
        ShowUnitGroup("G_Ambush4_1", false);

        ShowUnitGroup("G_p2_Def5", false);

        ShowUnitGroup("G_p2_FreeDef5_1", false);
        ShowUnitGroup("G_p2_FreeDef5_2", false);
        ShowUnitGroup("G_p2_FreeDef5_3", false);
        ShowUnitGroup("G_p2_FreeDef5_4", false);

        ShowUnitGroup("G_p2_ReliveForcesStandby", false);

        ShowUnitGroup("G_p3_AlliedScout", false);

        // Sends G_p2_Patrol1 along P_Patrol_Path in Patrol mode from the start of the mission.
        AttackMoveOnPath("G_p2_Patrol1", "P_Patrol_Path", MoveMode.Patrol, null);
    }

    internal override void OnSetControllerMode(bool state)
    {
        // Stores the state as given.
        controlMethod = state;
    }

    void HideAfterTow(ServerUnit unit, UnitCommand cmd)
    {
        // Hides the whole unit group of the unit passed in, not only that unit.
        unit.unitGroup.ShowUnitGroup(false);
    }

    internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {

    }

    protected override void OnServerUpdate()
    {
        // Increments happen on every update before the check, so the counter reaches 20 and is
        // reset on the same call.
        serverFrameCount++;
        if (serverFrameCount % 20 == 0)
        {
            serverFrameCount = 0;
            // The timer only ever grows by one, so the equality test below matches on exactly one
            // tick and the briefing is queued once. For example, a titleDelaySec of 3 fires at
            // second 8.
            missionTimerSec++;
            //inicio da missão com mensagens do comandante
            if (missionTimerSec == MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 5)
            {
                MissionChatter(Portrait.US_Commander, "al07_cmdr1", 0, 2);
                MissionChatter(Portrait.US_Commander, "al07_cmdr2", 0, 2);
                MissionChatter(Portrait.US_Commander, "al07_cmdr3", 0, 2);
            }
        }
    }

    internal override void OnChatterEnded()
    {
        // Keyed to the second of the three briefing lines, so AL07_Obj1 is created before
        // "al07_cmdr3" has ended.
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "al07_cmdr2")
        {
            CreateObjective<AL07_Obj1>("al07_obj01");
        }
       
    }

}


[Serializable]
public class AL07_Obj1 : ObjectiveLogic
{

    /// <summary>
    /// Success needs 4 dense and 3 light clearances. Dense comes from wiping G_p2_Def1_1,
    /// G_p2_Def1_2 and G_p2_Def1_4, plus a Player1 unit entering L_Obj1_3. Light comes from wiping
    /// G_p2_Def1_5 and G_p2_Def1_7, plus entering L_Obj1_6.
    /// </summary>
    int denseCleared, lightCleared;

    AL07 m;
    /// <summary>
    /// Guards ParatroopersLanded so its body runs at most once.
    /// </summary>
    bool onlyOnce;

    /// <summary>
    /// Indexes 0 to 3 are the dense positions and 4 to 6 the light ones. Each is destroyed by the
    /// event that clears its position.
    /// </summary>
    Marker[] markerObj1 = new Marker[7];

    public override void OnStart()
    {
        //inimigos pesados
        markerObj1[0] = objective.AddMarker("L_Obj1_1", MarkerType.Attack, MarkerSize.Small);
        markerObj1[1] = objective.AddMarker("L_Obj1_2", MarkerType.Attack, MarkerSize.Small);
        markerObj1[2] = objective.AddMarker("L_Obj1_3", MarkerType.Attack, MarkerSize.Small);
        markerObj1[3] = objective.AddMarker("L_Obj1_4", MarkerType.Attack, MarkerSize.Small);
        //inimigos leves
        markerObj1[4] = objective.AddMarker("L_Obj1_5", MarkerType.Attack, MarkerSize.Small);
        markerObj1[5] = objective.AddMarker("L_Obj1_6", MarkerType.Attack, MarkerSize.Small);
        markerObj1[6] = objective.AddMarker("L_Obj1_7", MarkerType.Attack, MarkerSize.Small);

        // Assumes the Mission singleton is an AL07; any other mission type makes this cast throw.
        m = (AL07)MonoBehaviourSingleton<Mission>.instance;

    }

    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        // Set only for groups that belong to this objective, so unrelated wipes trigger neither
        // the success check nor the soldier line.
        bool a = false;
        switch (wipedGroup.name)
        {
            case "G_p2_Def1_1":
                denseCleared++;
                markerObj1[0].Destroy();
                a = true;

                break;

            case "G_p2_Def1_2":
                denseCleared++;
                markerObj1[1].Destroy();
                a = true;

                break;

            case "G_p2_Def1_4":
                denseCleared++;
                markerObj1[3].Destroy();
                a = true;

                break;

            case "G_p2_Def1_5":
                lightCleared++;
                markerObj1[4].Destroy();
                a = true;

                break;

            case "G_p2_Def1_7":
                lightCleared++;
                markerObj1[6].Destroy();
                a = true;

                break;


            default:

                break;
        }

        if (a)
        {
            // Exact equality is checked after every counted clearance. For example, after 3 dense
            // and 2 light the soldier line plays, and the seventh clearance instead triggers
            // success and the paratrooper drop.
            if (denseCleared == 4 && lightCleared == 3)
            {
                SetObjectiveSuccess();
                MissionChatter(Portrait.US_Sergeant, "al07_serg03", 0, 2);
                MissionChatter(Portrait.US_Commander, "al07_cmdr4", 0, 2);

                ShowUnitGroup("G_p1_Reinf1", true);

                // Unlike the location path below, this path grants paratrooper support without
                // checking the challenge.
                SetAirSupport(PlayerId.Player3, AircraftType.ParatrooperPlane, 1, 1);

                // The plane drops the units of G_p1_Reinf1 at L_reinf1, and ParatroopersLanded is
                // passed as the callback.
                CallAirStrike(AircraftType.ParatrooperPlane, "L_reinf1", PlayerId.Player3, null, ParatroopersLanded, GetUnitGroup("G_p1_Reinf1").units, null);

            }
            else
            {
                MissionChatter(Portrait.US_Rifleman, "al07_soldier01", 0, 2);
            }

        }
    }

    /// <summary>
    /// The onlyOnce flag keeps the handover, the location disable and the chatter to one time,
    /// however many times this callback is invoked.
    /// </summary>
    void ParatroopersLanded(ServerUnit executor, UnitCommand command)
    {
        if (!onlyOnce)
        {
            // Gives the revealed reinforcements from Player3 to Player1.
            SetPlayerForUnitGroup("G_p1_Reinf1", PlayerId.Player1);
            DisableLocation("L_reinf1");
            SendMinimapWarning(MinimapWarningType.Reinforcement, "L_reinf1");
            MissionChatter(Portrait.US_Commander, "cmd_reinf", 0, 2);
            onlyOnce = true;
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        bool a = false;

        // Only Player1 units count, so Player3's allied units entering these locations do not
        // advance the objective.
        if (unit.state.player == PlayerId.Player1)
        {
            switch (locationName)
            {
                case "L_Obj1_3":
                    denseCleared++;
                    markerObj1[2].Destroy();
                    // Disabling the location after the first entry stops later entries from
                    // counting it again.
                    DisableLocation("L_Obj1_3");
                    a = true;
                    break;

                case "L_Obj1_6":
                    lightCleared++;
                    markerObj1[5].Destroy();
                    DisableLocation("L_Obj1_6");
                    a = true;
                    break;

                default:

                    break;
            }
        }

        if (a)
        {
            if (denseCleared == 4 && lightCleared == 3)
            {
                SetObjectiveSuccess();
                MissionChatter(Portrait.US_Sergeant, "al07_serg03", 0, 2);
                MissionChatter(Portrait.US_Commander, "al07_cmdr4", 0, 2);

                ShowUnitGroup("G_p1_Reinf1", true);

                // On ChallengeType.First no paratrooper support is granted before the drop is
                // called.
                if (m.GetCurrentChallenge() != ChallengeType.First)
                {
                    SetAirSupport(PlayerId.Player3, AircraftType.ParatrooperPlane, 1, 1);
                }

                CallAirStrike(AircraftType.ParatrooperPlane, "L_reinf1", PlayerId.Player3, null, ParatroopersLanded, GetUnitGroup("G_p1_Reinf1").units, null);

            }
            else
            {
                MissionChatter(Portrait.US_Rifleman, "al07_soldier01", 0, 2);
            }

        }

    }

    public override void OnChatterEnded()
    {
        // Creates the next objective first, then destroys this one, once "al07_cmdr4" has
        // finished.
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "al07_cmdr4")
        {
            CreateObjective<AL07_Obj2>("al07_obj02");
            DestroyObjective();
        }
    }

}

[Serializable]
public class AL07_Obj2 : ObjectiveLogic
{

    Marker[] markerObj2 = new Marker[2];

    AL07 m;

    public override void OnStart()
    {
        // Only one large attack marker is placed, at slot 1, over L_Obj2_2.
        markerObj2[1] = objective.AddMarker("L_Obj2_2", MarkerType.Attack, MarkerSize.Large);

        // Reveals the groups that OnStart hid for this stage.
        ShowUnitGroup("G_p2_Def2_1", true);
        ShowUnitGroup("G_p2_Def2_2", true);
        ShowUnitGroup("G_p2_Free9", true);
        ShowUnitGroup("G_p2_Free10", true);

        IncreaseLevelLimits();

        // Cached so that OnChatterEnded can pass aaAlive to the next objective.
        m = (AL07)MonoBehaviourSingleton<Mission>.instance;
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {

    }

    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {


        // Only wiping out G_p2_Def2_2 completes this objective; the other groups revealed in
        // OnStart do not affect it.
        if (wipedGroup.name == "G_p2_Def2_2")
        {
            //desativa o marcador
            markerObj2[1].Destroy();

            SetObjectiveSuccess();
            MissionChatter(Portrait.US_Commander, "al07_cmdr5", 0, 2);
            // Both lines are queued, but the next objective waits only for "al07_cmdr5" to end.
            MissionChatter(Portrait.US_Commander, "ge02_cmdr08", 0, 2);
        }

    }

    public override void OnChatterEnded()
    {
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "al07_cmdr5")
        {
            // Passes the mission's current aaAlive value when creating AL07_Obj3, then destroys
            // this objective.
            CreateObjective<AL07_Obj3>("al07_obj03", m.aaAlive);
            DestroyObjective();
        }
    }

}
