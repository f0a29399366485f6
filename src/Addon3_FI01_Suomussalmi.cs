/*
 * Runs a mission in which Player1, Player3 and Player4 on Team1 (Finland) fight Player2 on Team2
 * (Soviet Union), as a chain of objective classes that each create the next. The mission class
 * places and hides units in OnStart, plays an intro camera cutscene on timers, keeps a shared
 * seconds counter and reacts to location entries and unit deaths. Objectives reach the mission's
 * fields through Mission.instance and use them both as shared state and as the clock. Obj1 wipes
 * out the village defenders and leads to Obj2, which is about holding off Player2 reinforcement
 * groups. Obj3 needs the first wrecked tank owned by Player1 with its track repaired, and Obj4
 * follows it or the tank's early death. Player groups start owned by Player3 and pass to Player1
 * when they reach L_start or L_reinf.
 */
using UnityEngine;
using System;

[System.Serializable]
public class Addon3_FI01_Suomussalmi : Mission {

    /// <summary>
    /// Looked up once in OnStart. Obj3 reads wreckTank_1's position, track state and owner, and
    /// unloads supplyCar's crew if it is still alive.
    /// </summary>
    internal ServerUnit wreckTank_1 = null;
    internal ServerUnit wreckTank_2 = null;
    internal ServerUnit supplyCar = null;

    /// <summary>
    /// Kept on the mission so Obj2 can add the spot marker at one time and destroy it 30 seconds
    /// later.
    /// </summary>
    internal Marker markerObjAirplaneSpot_1 = new Marker();
    internal Marker markerObjAirplaneSpot_2 = new Marker();
    internal bool airplaneSpotPosDone1 = false;
    internal bool airplaneSpotPosDone2 = false;

    /// <summary>
    /// Counts server updates and is reset to 0 every 20th update, so it only ever holds 0 to 19.
    /// Objectives test m.serverFrameCount % 20 == 0 to run their once-per-second work while it sits
    /// at 0.
    /// </summary>
    internal ulong serverFrameCount = 0;
    /// <summary>
    /// Whole seconds since the mission started, counted from the 20-update cycles. Objectives
    /// compare it with stored start times to schedule events.
    /// </summary>
    internal ulong missionTimerSec = 0;
    /// <summary>
    /// Read by Obj2 on each of its one-second ticks; while it is true, Obj2 hides and destroys
    /// itself.
    /// </summary>
    internal bool destroyObj2 = false;

    /// <summary>
    /// Set by Obj3.OnStart. It stops the mission from opening Obj3 twice and from opening Obj4
    /// early when the first wreck dies.
    /// </summary>
    internal bool obj3started = false;
    internal bool obj3TankDied = false;

    internal bool wreckedTank2Died = false;
    internal bool wreckedTankDriver1Died = false;
    internal bool wreckedTankDriver2Died = false;
    internal bool wreckedTankDriver3Died = false;

    /// <summary>
    /// Set to true by Obj2.OnStart. From then on Player2 groups that reach the village idle go on
    /// the hunt, and Obj2 checks for defeat.
    /// </summary>
    internal bool defeatCheck = false;

    /// <summary>
    /// Reused for the runners: SetBaseLay at start, then SetBaseStand when the core reaches
    /// L_start.
    /// </summary>
    private UnitCommand ucmd;

    internal override void OnStart()
    {
        // Defeat stays off until the core group reaches L_start and is handed to Player1.
        MissionHelper.instance.playerDefeatEnabled = false;
        //------------add new criterias for stars-----------------------
        secondStarThreshold = 21000;
        thirdStarThreshold = 24000;
        SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player4, TeamId.Team1);

        SetPlayerNation(PlayerId.Player1, Nation.German);
        SetPlayerNation(PlayerId.Player2, Nation.Russian);
        SetPlayerNation(PlayerId.Player3, Nation.German);
        SetPlayerNation(PlayerId.Player4, Nation.German);

        SetPlayerCountry(PlayerId.Player1, Country.Finland);
        SetPlayerCountry(PlayerId.Player2, Country.SovietUnion);
        SetPlayerCountry(PlayerId.Player3, Country.Finland);
        SetPlayerCountry(PlayerId.Player4, Country.Finland);

        // Skills
        SkillSystem.instance.InitSkills();


        wreckTank_1 = GetUnitByName("SU_T-26_wreck_1");
        wreckTank_2 = GetUnitByName("SU_T-26_wreck_2");
        supplyCar = GetUnitByName("SU_supply_empty");

        SetPlayerForUnitGroup("G_p3_recon", PlayerId.Player3);

        // Puts SU_rifle_nest_0 to _6 into Finn_MGnest_0 to _6. These are the seven nest units that
        // Obj1 counts with wipedOutCountNest >= 7.
        for (int i = 0; i < 7; i++)
        {
            TeleportUnitInUnit(GetUnitByName("SU_rifle_nest_" + i), GetUnitByName("Finn_MGnest_" + i));
        }

        TeleportGroupInUnit("G_p2_village_def0", GetUnitByName("Trench12"));
        TeleportGroupInUnit("G_p2_village_def1", GetUnitByName("Trench13"));
        TeleportGroupInUnit("G_p2_village_def4", GetUnitByName("Trench14"));
        TeleportGroupInUnit("G_p2_village_def5", GetUnitByName("Trench15"));
        TeleportGroupInUnit("G_p2_village_def6", GetUnitByName("Trench10"));
        TeleportGroupInUnit("G_p2_village_def7", GetUnitByName("Trench11"));

        TeleportUnitInUnit(GetUnitByName("FIN_rifleman_M27_inCar1"), GetUnitByName("FIN_Latil_truck"));
        TeleportUnitInUnit(GetUnitByName("FIN_rifleman_M27_inCar2"), GetUnitByName("FIN_Latil_truck"));
        TeleportUnitInUnit(GetUnitByName("FIN_rifleman_M27_inCar3"), GetUnitByName("FIN_Latil_truck"));
        TeleportUnitInUnit(GetUnitByName("FIN_rifleman_M27_inCar4"), GetUnitByName("FIN_Latil_truck"));
        TeleportUnitInUnit(GetUnitByName("FIN_rifleman_M27_inCar5"), GetUnitByName("FIN_Latil_truck"));

        TeleportUnitInUnit(GetUnitByName("SU_rifle_koms1"), GetUnitByName("SU_T-20_Komsomolets"));
        TeleportUnitInUnit(GetUnitByName("SU_rifle_koms2"), GetUnitByName("SU_T-20_Komsomolets"));
        TeleportUnitInUnit(GetUnitByName("SU_rifle_koms3"), GetUnitByName("SU_T-20_Komsomolets"));
        TeleportUnitInUnit(GetUnitByName("SU_rifle_koms4"), GetUnitByName("SU_T-20_Komsomolets"));

        TeleportGroupInUnit("G_p2_OSGA_patrol1", GetUnitByName("SU_OSGA-6_aerosled 1"));
        TeleportGroupInUnit("G_p2_OSGA_patrol2", GetUnitByName("SU_OSGA-6_aerosled 2"));


        // Hides reinforcement, patrol and helper groups so objectives can reveal them later. Obj1
        // reveals G_player_reinf_1; Obj2 reveals the OSGA groups, reinf_1 to 4a, reinf_north and
        // G_player_reinf_2.
        ShowUnitGroup("G_p2_OSGA 1", false);
        ShowUnitGroup("G_p2_OSGA 2", false);
        ShowUnitGroup("G_p2_reinf_1", false);
        ShowUnitGroup("G_p2_reinf_2", false);
        ShowUnitGroup("G_p2_reinf_3", false);
        ShowUnitGroup("G_p2_reinf_4", false);
        ShowUnitGroup("G_p2_reinf_4a", false);
        ShowUnitGroup("G_p2_reinf_5", false);
        ShowUnitGroup("G_p2_reinf_6", false);
        ShowUnitGroup("G_p2_reinf_7", false);
        ShowUnitGroup("G_p2_reinf_8", false);
        ShowUnitGroup("G_p2_reinf_9", false);
        ShowUnitGroup("G_p2_reinf_10", false);
        ShowUnitGroup("G_p2_reinf_11", false);
        ShowUnitGroup("G_p2_reinf_12", false);
        ShowUnitGroup("G_p2_reinf_13", false);
        ShowUnitGroup("G_p2_reinf_14", false);
        ShowUnitGroup("G_p2_reinf_15", false);
        ShowUnitGroup("G_p2_reinf_16", false);
        ShowUnitGroup("G_p2_reinf_17", false);
        ShowUnitGroup("G_p2_repair_west", false);

        ShowUnitGroup("G_p2_reinf_north", false);
        ShowUnitGroup("G_p2_tanks", false);

        ShowUnitGroup("G_p2_paratrooper_helper_1", false);
        ShowUnitGroup("G_p2_paratrooper_helper_2", false);

        ShowUnitGroup("G_p3_recon", false);
        // The core and reinforcement groups belong to Player3 while they drive in.
        // OnUnitEnteredLocation hands them to Player1 at L_start or L_reinf.
        SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);

        SetPlayerForUnitGroup("G_player_reinf_1", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player_reinf_2", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player_reinf_3", PlayerId.Player3);
        

        // TeleportTrailer moves each gun to its tractor so the pair starts out already hitched.
        Hitch(GetUnitByName("FIN_Latil"), GetUnitByName("FIN_37mm_PstK-36"),
            HitchOptions.TeleportTrailer, null);

        Hitch(GetUnitByName("FIN_Latil 2"), GetUnitByName("FIN_37mm_PstK-36 2"),
            HitchOptions.TeleportTrailer, null);

        ShowUnitGroup("G_player_reinf_1", false);
        ShowUnitGroup("G_player_reinf_2", false);
        ShowUnitGroup("G_player_reinf_3", false);

        // Marks the second wreck as track-damaged and unloads its crew, so it starts out immobile
        // and empty, as Obj3 later does for the first wreck.
        wreckTank_2.state.trackDamaged = true;
        wreckTank_2.crewManager.UnloadAllUnit(null, UnitState.Stance.Standing);

        ucmd = new UnitCommand(UnitCommandType.SetBaseLay);
        // Keeps both runners lying down until the core reaches L_start, when they stand and run to
        // the village.
        GetUnitByName("SU_rifle_runner1").ExecuteCommand(ucmd);
        GetUnitByName("SU_rifle_runner2").ExecuteCommand(ucmd);

        AttackMoveOnPath("G_player1_Core", "P_core", MoveMode.EdgeWalk);

        //---------intro camera path------------
        skipCutsceneInEditor = false;
        StartCutscene();
        
    }

    /// <summary>
    /// Faces the camera with TurnTo, sets the zoom with ZoomTo and sends it along
    /// P_cutscene_camera. The first of the chained timers handled in OnTimerEnded ends the
    /// sequence.
    /// </summary>
    private void StartCutscene()
    {      
        EnableCameraCutsceneMode();

        cutsceneCamera.TurnTo(115, 0);
        cutsceneCamera.ZoomTo(0, 0);
        cutsceneCamera.MoveOnPath("P_cutscene_camera", 0, 15);
        StartTimer("t_CUTSCENE_PART1", 0.1f);

    }

    /// <summary>
    /// Ends the intro right away: breaks the core convoy, places it in formation at L_start and
    /// opens Obj1 directly rather than waiting for second 18.
    /// </summary>
    private void SkipCutscene()
    {
        DisbandConvoy("G_player1_Core");
        MoveToLocation("G_player1_Core", "L_start", MoveMode.Normal);
        TeleportGroupInFormation("G_player1_Core", "L_start");

        this.CreateObjective<Addon3_FI01_Suomussalmi_Obj1>("a3_fin01_obj_01");
    }


    /// <summary>
    /// Chains the intro. PART1 fires at 0.1 s, then starts PART2 at 7 s (zoom in) and END at 15 s
    /// (leave cutscene mode), so the cutscene lasts about 15.1 s.
    /// </summary>
    internal override void OnTimerEnded(string timerName)
    {
        if (timerName == "t_CUTSCENE_PART1")
        {
            
            cutsceneCamera.TurnTo(0, 9);
            StartTimer("t_CUTSCENE_PART2", 7f);          
            StartTimer("t_CUTSCENE_END", 15f);
        }

        if (timerName == "t_CUTSCENE_PART2")
        {
            cutsceneCamera.ZoomTo(1, 4);
        }

        if (timerName == "t_CUTSCENE_END")
        {
            DisableCameraCutsceneMode();
        }

        
    }

    protected override void OnServerUpdate()
    {
        serverFrameCount++;

        //---------every second-------------
        if (serverFrameCount % 20 == 0)
        {            
            // Resetting to 0 keeps the counter small and makes 0 the one value on which the
            // per-second work in the objectives runs.
            serverFrameCount = 0;

            missionTimerSec++;

            // Uses == so Obj1 is created exactly once, on the tick where the counter passes 18.
            if(missionTimerSec == 18 && skipCutsceneInEditor == false)
            {
                this.CreateObjective<Addon3_FI01_Suomussalmi_Obj1>("a3_fin01_obj_01");
            }
        }
    }

    /// <summary>
    /// Sends the group at a random Player1 core unit inside L_defeat_area. Because it passes itself
    /// as the callback, each time that callback runs the group gets a fresh target. The chain stops
    /// once GetRandomCoreUnit returns null.
    /// </summary>
    internal void CleanTheVillage(UnitGroup unitGroup)
    {
       ServerUnit targetUnit = MissionHelper.instance.GetRandomCoreUnit(PlayerId.Player1, "L_defeat_area");
        if (targetUnit != null)
        {
            AttackMoveToPoint(unitGroup.name, targetUnit.ServerPosition, MoveMode.Normal, CleanTheVillage);
        }
    }

    internal void SetLayGroup(UnitGroup group)
    {
        foreach (ServerUnit unit in group.units)
        {
            UnitCommand ucmd = new UnitCommand(UnitCommandType.SetLay);
            unit.ExecuteCommand(ucmd);
        }
    } 

    //Called when an unit enters a location.
    internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // Units without a group are ignored, because every branch below either orders
        // unitGroup.name or reads it.
        if (unit.unitGroup == null)
        {
            return;
        }
        //---------------do something--------------
        if (unit.state.player == PlayerId.Player2 && unit.name.Contains("reinf"))
        {
            if (locationName == "L_obj_2_convoy_rush")
            {
                AttackMoveToLocation(unit.unitGroup.name, "L_obj_1_village", MoveMode.Normal);
            }
            if (locationName == "L_obj_2_convoy_rush_1")
            {
                AttackMoveToLocation(unit.unitGroup.name, "L_obj_1_village B", MoveMode.Normal);
            }
            if (locationName == "L_obj_2_convoy_rush_2")
            {
                AttackMoveToLocation(unit.unitGroup.name, "L_obj_1_village C", MoveMode.Normal);
            }
        }

        if (unit.state.player == PlayerId.Player2)
        {
            // Entering the north area starts objective 3 only if it has not begun (Obj3.OnStart
            // sets obj3started) and the first wreck has not died, which opens objective 4 instead.
            if (locationName == "L_obj_3_north" && obj3started == false && obj3TankDied == false)
            {
                DisableLocation(locationName);
                this.CreateObjective<Addon3_FI01_Suomussalmi_Obj3>("a3_fin01_obj_03");
            }

            if (locationName == "L_obj_2_OSGA_attack" && unit.name.Contains("OSGA"))
            {
                // Clears isDumb so the OSGA units can fight while attack-moving to the village.
                // Obj3 disables this location when it starts.
                unit.state.isDumb = false;
                AttackMoveToLocation(unit.unitGroup.name, "L_obj_1_village", MoveMode.Normal);
            }

            // Only idle groups are sent hunting. Groups already in combat keep their current
            // fight.
            if (locationName == "L_obj_1_village" && defeatCheck == true && unit.unitGroup.isGroupInCombat == false)
            {
                CleanTheVillage(unit.unitGroup);
            }
        }

        // Everything below applies only to Player3 units.
        if (unit.state.player != PlayerId.Player3)
        {
            return;
        }

        if (locationName == "L_recon_1" || locationName == "L_recon_2" || locationName == "L_recon_3" || locationName == "L_recon_4")
        {
            // Each recon spot fires once. The sniper stops and stays prone there.
            DisableLocation(locationName);

            UnitCommand unitCmd = new UnitCommand(UnitCommandType.Stop);
            unit.ExecuteCommand(unitCmd);

            unitCmd = new UnitCommand(UnitCommandType.SetLay);
            unit.ExecuteCommand(unitCmd);

            unitCmd = new UnitCommand(UnitCommandType.SetBaseLay);
            unit.ExecuteCommand(unitCmd);
        }

        if (locationName == "L_start" && unit.state.player == PlayerId.Player3)
        {
            // The core's arrival hands it to Player1 and turns on defeat, which OnStart had
            // switched off.
            DisableLocation(locationName);
            SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
            MissionHelper.instance.playerDefeatEnabled = true;

            ucmd = new UnitCommand(UnitCommandType.SetBaseStand);
            // Each runner is checked for null first, because it may already be dead by now.
            if (GetUnitByName("SU_rifle_runner1") != null)
            {
                GetUnitByName("SU_rifle_runner1").ExecuteCommand(ucmd);
                MoveToLocation(GetUnitByName("SU_rifle_runner1"), "L_obj_1_village", MoveMode.Normal);
              
            }

            if (GetUnitByName("SU_rifle_runner2") != null)
            {
                GetUnitByName("SU_rifle_runner2").ExecuteCommand(ucmd);
                MoveToLocation(GetUnitByName("SU_rifle_runner2"), "L_obj_1_village", MoveMode.Normal);
            }

        }

        // Any Player3 group other than the core gets the chatter and the minimap warning here.
        // Only the three named reinforcement groups change owner.
        if (locationName == "L_reinf" && unit.unitGroup.name != "G_player1_Core")
        {
            if(unit.unitGroup.name == "G_player_reinf_1")
            {
                SetPlayerForUnitGroup("G_player_reinf_1", PlayerId.Player1);
            }
            if (unit.unitGroup.name == "G_player_reinf_2")
            {
                SetPlayerForUnitGroup("G_player_reinf_2", PlayerId.Player1);
            }

            if (unit.unitGroup.name == "G_player_reinf_3")
            {
                SetPlayerForUnitGroup("G_player_reinf_3", PlayerId.Player1);
            }

            MissionChatter(Portrait.FIN_Sergeant, "a3_fin01_srgnt_03", 0, 2, MissionVoiceMode.Normal);
            SendMinimapWarning(MinimapWarningType.Reinforcement, "L_reinf");
        }
        
    }

    internal override void OnUnitDied(ServerUnit unit)
    {
        // The first wreck dying before Obj3 starts skips Obj3 and opens Obj4 directly.
        // obj3TankDied then blocks both ways of starting Obj3.
        if (unit.name == "SU_T-26_wreck_1" && obj3started == false)
        {
            obj3TankDied = true;
            this.CreateObjective<Addon3_FI01_Suomussalmi_Obj4>("a3_fin01_obj_04");
        }

        // Units whose name contains "north_obj3" dying opens Obj3 the same way entering
        // L_obj_3_north does. The location is switched off so it cannot open Obj3 again.
        if (unit.name.Contains("north_obj3") && obj3started == false && obj3TankDied == false)
        {
            GetLocation("L_obj_3_north").activeLocation = false;
            this.CreateObjective<Addon3_FI01_Suomussalmi_Obj3>("a3_fin01_obj_03");
        }

        // These flags only record the deaths of the second wreck and its three crew names.
        if (unit.name == "SU_T-26_wreck_2")
        {
            wreckedTank2Died = true;
        }

        if (unit.name == "SU_rifle_tank1")
        {
            wreckedTankDriver1Died = true;
        }

        if (unit.name == "SU_rifle_tank2")
        {
            wreckedTankDriver2Died = true;
        }

        if (unit.name == "SU_crewman")
        {
            wreckedTankDriver3Died = true;
        }
    }
}

[System.Serializable]
public class Addon3_FI01_Suomussalmi_Obj1 : ObjectiveLogic
{
    /// <summary>
    /// The running mission, cast from Mission.instance in OnStart. Every later override relies on
    /// it being set.
    /// </summary>
    Addon3_FI01_Suomussalmi m;

    /// <summary>
    /// Number of wiped groups named G_p2_village_def0 to def7. Success requires exactly 8, and the
    /// counter is then pushed to 9.
    /// </summary>
    private int wipedOutCountDef = 0;
    private int wipedOutCountNest = 0;
    /// <summary>
    /// Deaths of units whose name contains "trench". The second one makes G_p2_village_def1
    /// cowardly.
    /// </summary>
    private int unitDiedInTrenchCount = 0;

    /// <summary>
    /// Starts as an empty Marker. The attack marker replaces it once the opening chatter ends, and
    /// success destroys it.
    /// </summary>
    Marker markerObj = new Marker();


    public override void OnStart()
    {
        m = (Addon3_FI01_Suomussalmi)Mission.instance;
        MissionChatter(Portrait.FIN_Commander, "a3_fin01_cmdr_01", 0, 2, MissionVoiceMode.Normal);
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount % 20 == 0)
        {
            // Checked once per second. For example, with all 8 defender groups wiped and 7 nests
            // dead, it succeeds. Raising wipedOutCountDef to 9 afterwards makes the == 8 test
            // fail, so this block runs only once.
            if (wipedOutCountDef == 8 && wipedOutCountNest >= 7)
            {
                // G_player_reinf_1 is revealed here, but it is still Player3's and only moves when
                // Obj2 orders it to L_reinf.
                ShowUnitGroup("G_player_reinf_1", true);
                markerObj.Destroy();
                MissionChatter(Portrait.FIN_Commander, "a3_fin01_cmdr_02", 0, 2, MissionVoiceMode.Normal);
                SetObjectiveSuccess();
                wipedOutCountDef++;
            }
        }
    }

    public override void OnChatterEnded()
    {
        
        // The attack marker appears only after the commander's briefing has finished.
        if (MissionHelper.instance.lastChatter.chatterCode == "a3_fin01_cmdr_01")
        {            
            markerObj = objective.AddMarker("L_obj_1_village", MarkerType.Attack, MarkerSize.Large);
        }

        // Obj2 is created only after the success chatter ends; then this objective hides and
        // removes itself.
        if (MissionHelper.instance.lastChatter.chatterCode == "a3_fin01_cmdr_02")
        {
            this.CreateObjective<Addon3_FI01_Suomussalmi_Obj2>("a3_fin01_obj_02");
            HideObjective();
            DestroyObjective();
        }
    }

    public override void OnUnitDied(ServerUnit unit)
    {       
        
        if (unit.name.Contains("trench"))
        {
            unitDiedInTrenchCount++;

            // Uses >= so every trench death from the second one on sets Coward again.
            if (unitDiedInTrenchCount >= 2)
            {
                GetUnitGroup("G_p2_village_def1").courage = UnitGroup.CourageLevel.Coward;
            }
        }

        if (!unit.name.Contains("nest"))
            return;

        // Only Player2 units whose name contains "nest" count toward the seven nests.
        if (unit.state.player != PlayerId.Player2)
            return;

        wipedOutCountNest++;
    }

    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        // Compares the wiped name against def0 to def7, so one wiped group can add at most 1.
        for (int i = 0; i < 8; i++)
        {
            if(wipedGroup.name == "G_p2_village_def" + i)
            {
                wipedOutCountDef++;
            }
        }
    }

    
}

[System.Serializable]
public class Addon3_FI01_Suomussalmi_Obj2 : ObjectiveLogic
{
    Addon3_FI01_Suomussalmi m;
    private int wipedOutCountEnemyReinf = 0;

    /// <summary>
    /// Both times are in missionTimerSec. A value of 0 means "not set", which is why the schedules
    /// in OnServerUpdate check for nonzero first.
    /// </summary>
    private ulong enemySpotTime;
    private ulong objectiveStartTime;

    /// <summary>
    /// Only slots 0 to 3 are filled, with FIN_sniper1 to 4.
    /// </summary>
    private ServerUnit[] unitReconList = new ServerUnit[6];
    private UnitGroup reconGroup;

    private int j;

    private bool spot = false;
    

    public override void OnStart()
    {
        m = (Addon3_FI01_Suomussalmi)Mission.instance;
        objectiveStartTime = m.missionTimerSec;

        // Turning on defeatCheck also enables the mission's hunting of the village and this
        // objective's defeat check.
        IncreaseLevelLimits();
        m.ChangeToNextWeather(30);
        m.defeatCheck = true;

        reconGroup = GetUnitGroup("G_p3_recon");
        ShowUnitGroup(reconGroup.name, true);
        // The recon group is shown with targeting off.
        reconGroup.EnableTargeting(false);

        ShowUnitGroup("G_p2_OSGA 1", true);
        this.MoveOnPath("G_p2_OSGA 1", "P_p2_osga", MoveMode.Normal);
        ShowUnitGroup("G_p2_OSGA 2", true);
        this.MoveOnPath("G_p2_OSGA 2", "P_p2_osga", MoveMode.Normal);


        ShowUnitGroup("G_p2_reinf_1", true);
        ShowUnitGroup("G_p2_reinf_2", true);
        ShowUnitGroup("G_p2_reinf_3", true);
        ShowUnitGroup("G_p2_reinf_4", true);
        ShowUnitGroup("G_p2_reinf_4a", true);

        AttackMoveOnPath("G_p2_reinf_1", "P_p2_reinf_1", MoveMode.Patrol);
        AttackMoveOnPath("G_p2_reinf_2", "P_p2_reinf_1", MoveMode.Patrol);
        AttackMoveOnPath("G_p2_reinf_3", "P_p2_reinf_1", MoveMode.Patrol);
        AttackMoveOnPath("G_p2_reinf_4", "P_p2_reinf_1", MoveMode.Patrol);
        AttackMoveOnPath("G_p2_reinf_4a", "P_p2_reinf_1", MoveMode.Patrol);
        // For i = 0 to 3, j = i + 1 pairs FIN_snipern with L_recon_n. The mission stops each
        // sniper and lays it down on arrival.
        for (int i = 0; i < 4; i++)
        {
            j = i + 1;
            unitReconList[i] = GetUnitByName("FIN_sniper" + j);
            MoveToLocation(unitReconList[i], "L_recon_" + j, MoveMode.Normal);
        }
    }
    
    public override void OnServerUpdate()
    {
        #region 
        //---------every second-------------
        if (m.serverFrameCount % 20 == 0)
        {

            // Runs on every third second, for example at seconds 30, 33 and 36. The mission is
            // lost when L_defeat_area holds no Player1 units and at least one Player2 unit.
            if (m.defeatCheck == true && m.missionTimerSec % 3 == 0 && GetLocation("L_defeat_area").GetPlayerUnitNum(PlayerId.Player1) == 0 && GetLocation("L_defeat_area").GetPlayerUnitNum(PlayerId.Player2) > 0)
            {
                SetObjectiveFailed();
                Defeat();
            }

            if (m.destroyObj2 == true)
            {
                HideObjective();
                DestroyObjective();
            }


            // If Obj2 starts at second 100, this fires at 104 and sends G_player_reinf_1 to
            // L_reinf, where the mission gives it to Player1. Since the test is ==, it fires once.
            if (objectiveStartTime != 0 && m.missionTimerSec == 4 + objectiveStartTime)
            {
                MoveToLocation("G_player_reinf_1", "L_reinf", MoveMode.EdgeWalk);
                MissionChatter(Portrait.FIN_Commander, "a3_fin01_cmdr_03", 0, 2, MissionVoiceMode.Normal);
            }

            // Twenty seconds after the convoy is spotted, the pilot chatter, the spot marker and
            // two recon air supports are added, except in the First challenge.
            if (enemySpotTime != 0 && m.missionTimerSec == 20 + enemySpotTime && m.GetCurrentChallenge() != ChallengeType.First)
            {
                MissionChatter(Portrait.FIN_Pilot, "a3_fin01_pilot_01", 0, 2, MissionVoiceMode.Normal);
                m.markerObjAirplaneSpot_1 = objective.AddMarker("L_obj_2_airplane_spot_1", MarkerType.Examine, MarkerSize.Large);
                AddAirSupport(PlayerId.Player1, AircraftType.Recon, 2, 2);               
            }


            // At 50 seconds after the spot, the spot marker is replaced by a defend marker. In the
            // First challenge the 20-second step is skipped, so this destroys whatever
            // markerObjAirplaneSpot_1 still holds from the mission.
            if (enemySpotTime != 0 && m.missionTimerSec == 50 + enemySpotTime)
            {
                MissionChatter(Portrait.FIN_Sergeant, "a3_fin01_srgnt_01", 0, 2, MissionVoiceMode.Normal);
                objective.AddMarker("L_obj_2_defend_1", MarkerType.Defend, MarkerSize.Large);
                m.markerObjAirplaneSpot_1.Destroy();
            }
        }
        #endregion 
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (unit.unitGroup == null)
        {
            return;
        }

        // The spot flag makes this fire only for the first G_p2_reinf_1 unit that enters, which
        // starts the 20 s and 50 s schedules.
        if (unit.state.player == PlayerId.Player2 && locationName == "L_obj_2_convoy_spot" && unit.unitGroup.name == "G_p2_reinf_1" && spot == false)
        {            
            MissionChatter(Portrait.FIN_Sergeant, "a3_fin01_soldier_01", 0, 2, MissionVoiceMode.Normal);
            enemySpotTime = m.missionTimerSec;
            SendMinimapWarning(MinimapWarningType.POI, "L_obj_2_convoy_spot");
            spot = true;
        }

        // Only Player3 arrivals are handled past this point.
        if (unit.state.player != PlayerId.Player3)
        {
            return;
        }

        if (locationName == "L_reinf")
        {
            SendMinimapWarning(MinimapWarningType.Reinforcement, "L_reinf");            
            MissionChatter(Portrait.FIN_Sergeant, "a3_fin01_srgnt_03", 0, 2, MissionVoiceMode.Normal);
        }



    }

    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {        
        // Counts only the five reinforcement groups that OnStart revealed.
        if (wipedGroup.name == "G_p2_reinf_1" || wipedGroup.name == "G_p2_reinf_2" 
         || wipedGroup.name == "G_p2_reinf_3" || wipedGroup.name == "G_p2_reinf_4" || wipedGroup.name == "G_p2_reinf_4a")
        {
            wipedOutCountEnemyReinf = wipedOutCountEnemyReinf + 1;
        }

        // After the second of those groups is wiped out, the north reinforcement appears and
        // patrols.
        if(wipedOutCountEnemyReinf == 2)
        {
            ShowUnitGroup("G_p2_reinf_north", true);
            AttackMoveOnPath("G_p2_reinf_north", "P_p2_reinf_north", MoveMode.Patrol);
        }

        // Success comes when all five groups are gone. The sergeant's chatter then brings
        // G_player_reinf_2 in OnChatterEnded.
        if (wipedOutCountEnemyReinf == 5)
        {
            SetObjectiveSuccess();
            MissionChatter(Portrait.FIN_Sergeant, "a3_fin01_srgnt_02", 0, 2, MissionVoiceMode.Normal);            
        }

    }
    //---------------------------------CHATTERS-------------------------------------------

    public override void OnChatterEnded()
    {
        // After the success chatter, reveals G_player_reinf_2 and sends it to L_reinf to be handed
        // to Player1, then removes this objective.
        if (MissionHelper.instance.lastChatter.chatterCode == "a3_fin01_srgnt_02")
        {
            ShowUnitGroup("G_player_reinf_2", true);
            MoveToLocation("G_player_reinf_2", "L_reinf", MoveMode.EdgeWalk);
            HideObjective();
            DestroyObjective();
        }
    }

}

[Serializable]
    public class Addon3_FI01_Suomussalmi_Obj3 : ObjectiveLogic
    {
    
    Addon3_FI01_Suomussalmi m;
    
    /// <summary>
    /// Keeps the success block in OnServerUpdate from running again.
    /// </summary>
    private bool objectiveEnd = false;
    /// <summary>
    /// Set by the first repair chatter. After that, losing the tank or the repair truck no longer
    /// opens Obj4.
    /// </summary>
    private bool repairChatter = false;

    private Vector3 tankPos = new Vector3(0, 0, 0);
    
    public override void OnStart()
    {

        m = (Addon3_FI01_Suomussalmi)Mission.instance;
        // Blocks the mission's other ways of opening Obj3 and its early Obj4 on the wreck's death.
        m.obj3started = true;

        // Taken once, so the marker and the warning stay where the wreck was at the start.
        tankPos = m.wreckTank_1.ServerPosition;

        objective.AddMarker(tankPos, MarkerType.Attack, MarkerSize.Small);

        SendMinimapWarning(MinimapWarningType.POI, tankPos);
        MissionChatter(Portrait.FIN_Rifleman, "a3_fin01_soldier_02", 0, 2, MissionVoiceMode.Normal);

        // The wreck starts immobile and empty, and the supply car's crew is put out only if the
        // car is still alive.
        m.wreckTank_1.state.trackDamaged = true;
        m.wreckTank_1.crewManager.UnloadAllUnit(null, UnitState.Stance.Standing);

        if (!m.supplyCar.isDead)
        {
            m.supplyCar.crewManager.UnloadAllUnit(null, UnitState.Stance.Standing);
        }

        // Disabling this location stops the mission's trigger there that sends OSGA units at the
        // village.
        DisableLocation("L_obj_2_OSGA_attack");

    }

    public override void OnServerUpdate()
    {
        
        //---------every second-------------
        if (m.serverFrameCount % 20 == 0)
        {           
           
            // Fires once, on the first tick where Player1 owns the still-damaged wreck.
            if (m.wreckTank_1.state.player == PlayerId.Player1 && m.wreckTank_1.state.trackDamaged && repairChatter == false)
            {                
                MissionChatter(Portrait.FIN_Rifleman, "a3_fin01_soldier_03", 0, 2, MissionVoiceMode.Normal);
                repairChatter = true;
            }
            
            // Success needs Player1 ownership and a repaired track. Obj4 is opened when the
            // follow-up chatter ends.
            if (m.wreckTank_1.state.player == PlayerId.Player1 && objectiveEnd == false && m.wreckTank_1.state.trackDamaged == false)
            {               
                SetObjectiveSuccess();                
                objectiveEnd = true;
                MissionChatter(Portrait.FIN_Rifleman, "a3_fin01_soldier_09", 0, 2, MissionVoiceMode.Normal);
            }

        }
    }

    public override void OnChatterEnded()
    {
        if (MissionHelper.instance.lastChatter.chatterCode == "a3_fin01_soldier_09")
        {
            this.CreateObjective<Addon3_FI01_Suomussalmi_Obj4>("a3_fin01_obj_04");
            HideObjective();
            DestroyObjective();
        }
    }

    //	when a unit dies
    public override void OnUnitDied(ServerUnit unit)
    {
        // Losing the wreck or the repair truck fails Obj3. Obj4 is opened here only if the repair
        // chatter never played.
        if (unit.name == "SU_T-26_wreck_1")
        {
            SetObjectiveFailed();
            if (repairChatter == false)
            {
                this.CreateObjective<Addon3_FI01_Suomussalmi_Obj4>("a3_fin01_obj_04");
            }

            HideObjective();
            DestroyObjective();
        }
        if (unit.name == "FIN_Latil_repair")
        {
            SetObjectiveFailed();
            if (repairChatter == false)
            {
                this.CreateObjective<Addon3_FI01_Suomussalmi_Obj4>("a3_fin01_obj_04");
            }

            HideObjective();
            DestroyObjective();
        }

    }
}
