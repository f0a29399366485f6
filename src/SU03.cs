/*
 * Scripts one mission on top of the Mission base class. OnStart sets the teams and nations and, on
 * the First challenge, hands sparse grenades back to German infantry. It also sorts named enemy
 * groups into lists, silences many of them with EnableTargeting(false), looks up key single units
 * into fields and places patrols and garrisons. After that the engine callbacks drive the mission.
 * OnUnitEnteredLocation wakes groups, moves scripted units and queues chatter as Player1 crosses
 * trigger locations, OnUnitGotInCombat reacts to fighting, and OnChatterEnded turns finished
 * chatter lines into objectives, tutorials and minimap warnings. The callbacks share one-shot bool
 * flags and the field units, and commands to those single units are guarded by IsUseableForEnemy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class SU03 : Mission
{

    //Dátum stuffok
    internal ulong serverFrameCount = 0;
    /// <summary>
    /// serverFrameCount counts server updates and is reset every 20. missionTimerSec advances once
    /// per 20-frame tick, but only after animationTimer has run down to zero.
    /// </summary>
    internal ulong missionTimerSec = 0;

    /// <summary>
    /// Enemy groups sorted by name substring in OnStart. Later code tests them with Contains in
    /// OnUnitGotInCombat or loops over them to re-enable targeting.
    /// </summary>
    internal List<UnitGroup> obj3Hall;
    internal List<UnitGroup> obj2FrontGroups;
    internal List<UnitGroup> obj3LeftGroups;
    internal List<UnitGroup> obj3RightGroups;
    /// <summary>
    /// obj3backRight and obj3backLeft are used only as membership tests. The first combat of any of
    /// their units sends the matching _4 group forward, once.
    /// </summary>
    internal List<UnitGroup> obj3backRight;
    internal List<UnitGroup> obj3backLeft;
    /// <summary>
    /// obj4hall1 and obj4hall2 start with targeting disabled. Combat involving any of their units
    /// assigns objective 4.
    /// </summary>
    internal List<UnitGroup> obj4hall1;
    internal List<UnitGroup> obj4hall2;

    //Küldetésen belüli taszk assignok
    internal bool obj1Complete = false;
    /// <summary>
    /// These completion flags are only read here: obj1Complete and obj2Complete gate chatter and
    /// the industry entrance event, obj2Complete gates the air tutorial cutoff, and obj3Complete
    /// gates the help group attack. Nothing in this class sets them true.
    /// </summary>
    internal bool obj2Complete = false;
    internal bool obj3Complete = false;
    internal bool obj4Complete = false;

    /// <summary>
    /// Cleared in OnAirCalled when a heavy bomber is called after objective 2 is done. Both air
    /// tutorial timers check it and do nothing once it is false.
    /// </summary>
    private bool airTutorialEnabled = true;

    /// <summary>
    /// One-shot guards for combat and location events. retreatSupplyTriggered is set only by
    /// L_retreatSupplyTrigger and makes the hall entries skip sending the supply units. The others
    /// keep each OnUnitGotInCombat reaction from repeating.
    /// </summary>
    private bool retreatSupplyTriggered         = false;
    private bool backRightTriggered             = false;
    private bool backLeftTriggered              = false;
    private bool infantryHallSentryFrontTriggered = false;
    private bool infantryHallSentryBackTriggered  = false;

    /// <summary>
    /// Scripted hall 2 riflemen from the welcome group. When Player1 enters hall 2 they throw at
    /// fixed ground locations and then walk to L_obj4_hall2_actionTrigger_2.
    /// </summary>
    internal ServerUnit smokeGrenade_1;
    internal ServerUnit grenadeGuy_1;
    internal ServerUnit grenadeGuy_2;
    internal ServerUnit hall1_smokeTank_1;
    /// <summary>
    /// Mirrors the value passed to OnSetControllerMode.
    /// </summary>
    internal bool isControllerUsed      = false;
    /// <summary>
    /// The reinforcement group whose arrival chatter is playing. It is set on arrival, then used
    /// for a minimap warning and cleared when su03_srgnt03 or cmd_reinf ends.
    /// </summary>
    internal UnitGroup actualReinforcement = null;

    internal ServerUnit captureTank;
    internal ServerUnit patrolSdkfz;
    internal ServerUnit factory2actionTank1;
    internal ServerUnit factory2actionTank2;
    internal ServerUnit obj2ActionTank;
    internal ServerUnit factory2towed;
    internal bool isFirstReinforcementSent = false;

    /// <summary>
    /// German supply units sent back along their P_retreatSupply paths. On arrival OnSupplyArrived
    /// unloads what they carry.
    /// </summary>
    private ServerUnit retreatSupply_1;
    private ServerUnit retreatSupply_2;
    private ServerUnit retreatSupply_3;

    /// <summary>
    /// Set once Player1 comes in through the hall 2 back door.
    /// </summary>
    internal bool factory2BackDoorTriggered     = false;

    /// <summary>
    /// Counts down the first 20-frame ticks before missionTimerSec starts. Starting at 5, the
    /// starter infantry move on the third tick and mission seconds begin on the sixth.
    /// </summary>
    private int animationTimer = 5;

    /// <summary>
    /// Compared with Snowy when su03_cmdr10c ends. It is switched to SunnyClear after the weather
    /// change so the change is not requested again.
    /// </summary>
    internal WeatherState weatherSetupState;

    /// <summary>
    /// Keep each objective from being created twice. obj1 and obj2 are set in OnChatterEnded, obj3
    /// on the assign locations, and obj4 whenever su03_cmdr10c is queued.
    /// </summary>
    internal bool obj1assigned = false;
    internal bool obj2assigned = false;
    internal bool obj3assigned = false;
    internal bool obj4assigned = false;

    internal override void OnSetControllerMode(bool state)
    {
        isControllerUsed = state;
    }

    /// <summary>
    /// Returns true only for a non-null Player2 unit that is neither dead nor destroyed and, if it
    /// is a ground vehicle, not abandoned. Every scripted command to a single enemy unit held in a
    /// field goes through this, so a field whose unit was killed or left behind is skipped.
    /// </summary>
    internal bool IsUseableForEnemy(ServerUnit unit)
    {
        if (unit == null || unit.state.player != PlayerId.Player2) return false;
        if (unit.isDead || unit.isDestroyed) return false;
        if (unit.IsGroundVehicle() && unit.IsAbandoned()) return false;
        return true;
    }

    /// <summary>
    /// Runs once at mission start. The lists are allocated before the group scan below fills them.
    /// The named group and unit lookups are used without null checks, so each name must exist in
    /// the scene.
    /// </summary>
    internal override void OnStart()
    {
        
        //Dátum beállítása
        year = 1943;
        month = 02;

        //Missionért kapható csillagok száma
        secondStarThreshold = 21000;
        thirdStarThreshold = 28000;

        obj2FrontGroups = new List<UnitGroup>();
        obj3Hall = new List<UnitGroup>();
        obj3LeftGroups = new List<UnitGroup>();
        obj3RightGroups = new List<UnitGroup>();
        obj3backRight = new List<UnitGroup>();
        obj3backLeft = new List<UnitGroup>();
        obj4hall1 = new List<UnitGroup>();
        obj4hall2 = new List<UnitGroup>();

        // Player1 and Player3 share Team1 and the Soviet side, and Player2 is the German opponent.
        // Player3 holds the starting and reinforcement groups until triggers hand some of them to
        // Player1.
        SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
        SetPlayerNation(PlayerId.Player1, Nation.Russian);
        SetPlayerNation(PlayerId.Player2, Nation.German);
        SetPlayerNation(PlayerId.Player3, Nation.Russian);
        SetPlayerCountry(PlayerId.Player1, Country.SovietUnion);
        SetPlayerCountry(PlayerId.Player2, Country.Germany);
        SetPlayerCountry(PlayerId.Player3, Country.SovietUnion); 

        // On the First challenge, German infantry that lack grenades get some back, sparsely.
        // Separate counters track riflemen with no grenade, SMG gunners with no AT grenade, and
        // any rifle, SMG, MG or AT rifle unit with no smoke grenade. When a counter reaches its
        // threshold it is reset and the current unit receives one.
        if (MonoBehaviourSingleton<Mission>.instance.GetCurrentChallenge() == ChallengeType.First)
        {
            // The ...Max variables are running counts and the ...Current ones fixed thresholds: 3
            // for rifle and SMG grenades, 20 for smoke. With seven riflemen lacking grenades, the
            // third and sixth get one. With 45 smoke-eligible units, the 20th and 40th get a smoke
            // grenade.
            int rifleGrenadeMax = 0, rifleGrenadeCurrent = 3, smgGrenadeMax = 0, smgGrenadeCurrent = 3, smokeGrenadeMax = 0, smokeGrenadeCurrent = 20;

            foreach (ServerUnit item in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
            {
                if (item.state.player == PlayerId.Player2 && item.GetUnitType() == UnitType.Infantry)
                {
                    if (item.prototype.subtype == Subtype.Rifle)
                    {
                        if (item.state.resources.grenade == 0)
                        {
                            rifleGrenadeMax++;
                        }
                        if (item.state.resources.smokeGrenade == 0)
                        {
                            smokeGrenadeMax++;
                        }

                    }
                    if (item.prototype.subtype == Subtype.SMG)
                    {
                        if (item.state.resources.grenadeAT == 0)
                        {
                            smgGrenadeMax++;
                        }
                        if (item.state.resources.smokeGrenade == 0)
                        {
                            smokeGrenadeMax++;
                        }
                    }
                    if (item.prototype.subtype == Subtype.MG && item.state.resources.smokeGrenade == 0)
                    {
                        smokeGrenadeMax++;
                    }
                    if (item.prototype.subtype == Subtype.ATRifle && item.state.resources.smokeGrenade == 0)
                    {
                        smokeGrenadeMax++;
                    }

                    // Checked for every infantry unit, but a counter can only equal its threshold
                    // right after it was incremented. So the grenade always goes to a unit that
                    // was just counted as eligible.
                    if (rifleGrenadeMax == rifleGrenadeCurrent)
                    {
                        rifleGrenadeMax = 0;
                        item.state.resources.grenade = 1;
                    }
                    if (smgGrenadeMax == smgGrenadeCurrent)
                    {
                        smgGrenadeMax = 0;
                        item.state.resources.grenadeAT = 1;
                    }
                    if (smokeGrenadeMax == smokeGrenadeCurrent)
                    {
                        smokeGrenadeMax = 0;
                        item.state.resources.smokeGrenade = 1;
                    }
                }
            }
        }

        // Each unit group goes to the first list whose substring matches in this else-if chain, so
        // a name matching two patterns lands only in the earlier list. Hall groups of objectives 3
        // and 4 are made non-targeting here and re-enabled by location triggers. For example,
        // G_obj4_hall2_WelcomeGroup_firstHalf goes to obj4hall2 with targeting off.
        foreach(UnitGroup groups in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            if(groups.name.Contains("obj2_front"))
            {
                obj2FrontGroups.Add(groups);
            }
            else if(groups.name.Contains("obj3_leftBank"))
            {
                obj3LeftGroups.Add(groups);
            }
            else if (groups.name.Contains("obj3_rightBank"))
            {
                obj3RightGroups.Add(groups);
            }
            else if (groups.name.Contains("obj3_hall"))
            {
                groups.EnableTargeting(false);
                obj3Hall.Add(groups);
            }
            else if (groups.name.Contains("obj3_rightBack"))
            {
                obj3backRight.Add(groups);
            }
            else if(groups.name.Contains("obj3_leftBack"))
            {
                obj3backLeft.Add(groups);
            }
            else if(groups.name.Contains("obj4_hall1"))
            {
                groups.EnableTargeting(false);
                obj4hall1.Add(groups);
            }
            else if(groups.name.Contains("obj4_hall2"))
            {
                groups.EnableTargeting(false);
                obj4hall2.Add(groups);
            }
        }

        //Missionstart bekapcsolt misszióspecifikus taszkok 
        GetUnitGroup("G_obj2_right_def_2").EnableTargeting(false);
        // These obj2 defenders start silent. The obj2 flak and right trigger locations turn them
        // back on.
        GetUnitGroup("G_obj2_right_def_4").EnableTargeting(false);
        GetUnitGroup("G_obj2_left_def_1").EnableTargeting(false);
        GetUnitGroup("G_obj2_left_def_2").EnableTargeting(false);
        EnableUnitGroupTargeting("G_obj2_rightTrigger", false);
        EnableUnitGroupTargeting("G_obj2_right_def_1", false);
        EnableUnitGroupTargeting("G_obj2_left_def_3", false);

        // Looks up the scripted single units once so later callbacks can command them directly.
        // The welcome group's named riflemen drive the hall 2 grenade sequence.
        UnitGroup unitGroup                = GetUnitGroup("G_obj4_hall2_WelcomeGroup_firstHalf");
        smokeGrenade_1                      = unitGroup.GetUnitByName("GE_rifle_SmokeGrenade_1");
        grenadeGuy_1                        = unitGroup.GetUnitByName("GE_rifle_GrenadeGuy_1");
        grenadeGuy_2                        = unitGroup.GetUnitByName("GE_rifle_GrenadeGuy_2");
        obj2ActionTank                      = GetUnitByName("GE_PzII-D_obj2");
        retreatSupply_1                     = GetUnitByName("GE_supply_1");
        retreatSupply_2                     = GetUnitByName("GE_supply_2");
        retreatSupply_3                     = GetUnitByName("GE_supply_3");
        factory2towed                       = GetUnitGroup("G_obj4_hall2_other_4_towed_secondHalf").GetUnitByName("GE_75mm_Pak40");
        hall1_smokeTank_1                   = GetUnitGroup("G_obj4_hall1_other_3_firstHalf").GetUnitByName("smokeAction");
        captureTank                         = GetUnitByName("captureTank1");
        patrolSdkfz                         = GetUnitGroup("G_obj2_patrol_1").GetUnitByName("GE_halftrack");
        factory2actionTank1                 = GetUnitGroup("G_obj4_hall2_other_3_fristHalf").GetUnitByName("factory2actionTank1");
        factory2actionTank2                 = GetUnitGroup("G_obj4_hall2_other_2_firstHalf").GetUnitByName("factory2actionTank2");
        MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();
        MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;


        // The starter infantry, core and first reinforcement groups start under Player3, which is
        // on Player1's team. Location triggers later hand the core group and the reinforcement to
        // Player1.
        SetPlayerForUnitGroup("G_player1_leftStarter_infantry", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player1_rightStarter_infantry", PlayerId.Player3);

        SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player1_Reinforcement_1", PlayerId.Player3);

        UnitGroup unitGroup2 =GetUnitGroup("G_player1_Core");
        // Hitches the core group's 122mm gun to its halftrack with TeleportTrailer, then hides the
        // whole core group and the first reinforcement.
        Hitch(unitGroup2.GetUnitByName("SU_halftrack_a"), unitGroup2.GetUnitByName("SU_122mm_M1938_a"), HitchOptions.TeleportTrailer, null);
        GetUnitGroup("G_player1_Core").ShowUnitGroup(false);

        GetUnitGroup("G_player1_Reinforcement_1").ShowUnitGroup(false);


        //Pozícionálások, kezdetleges pathing
        TeleportGroupInUnit("G_obj3_rightBank_other_2", GetUnitByName("Trench_rightBank_1"), false);

        // Garrisons each back group in a trench unit, with the numbering reversed: group 1 goes
        // into trench 3, and group 3 into trench 1.
        TeleportGroupInUnit("G_obj3_rightBack_1", GetUnitByName("Trench_Volga_Right_3"), false);
        TeleportGroupInUnit("G_obj3_rightBack_2", GetUnitByName("Trench_Volga_Right_2"), false);
        TeleportGroupInUnit("G_obj3_rightBack_3", GetUnitByName("Trench_Volga_Right_1"), false);

        TeleportGroupInUnit("G_obj3_leftBack_1", GetUnitByName("Trench_Volga_Left_3"), false);
        TeleportGroupInUnit("G_obj3_leftBack_2", GetUnitByName("Trench_Volga_Left_2"), false);
        TeleportGroupInUnit("G_obj3_leftBack_3", GetUnitByName("Trench_Volga_Left_1"), false);

        // Patrol groups loop their paths in Patrol mode. G_obj2_patrol_1 contains the halftrack
        // that the refuel timer keeps fuelled.
        AttackMoveOnPath("G_patrol_1",            "P_patrol_1",MoveMode.Patrol);
        AttackMoveOnPath("G_patrol_2",            "P_patrol_2",MoveMode.Patrol);
        AttackMoveOnPath("G_patrol_3",            "P_patrol_3",MoveMode.Patrol);
        AttackMoveOnPath("G_obj2_patrol_1", "P_obj2_patrol",MoveMode.Patrol);
        // Hidden until a hall 1 entrance trigger shows this group again.
        GetUnitGroup("G_obj4_hall1_other_2_firstHalf").ShowUnitGroup(false);


        GetUnitGroup("G_obj2_help_2").EnableTargeting(false);

        //Időzítők
        StartTimer("sdkfzPatrolRefuel", 60f);
    }

    /// <summary>
    /// Called every server frame, but does work only on every 20th. Trace with animationTimer 5:
    /// ticks 1 and 2 only count down, and tick 3 sends the starter infantry to their locations.
    /// Ticks 4 and 5 bring the timer to 0, tick 6 sets missionTimerSec to 1, and tick 7 sets it to
    /// 2, which queues the opening commander lines.
    /// </summary>
    protected override void OnServerUpdate()
    {
        serverFrameCount++; 
        if (serverFrameCount % 20ul == 0ul)
        {
            // Resetting after each tick keeps the counter between 0 and 20.
            serverFrameCount = 0ul;
            if (animationTimer > 0)
            {
                if (animationTimer == 3)
                {
                    MoveToLocation("G_player1_leftStarter_infantry", "L_leftStarter_infantry", MoveMode.EdgeWalk | MoveMode.Directional);
                    MoveToLocation("G_player1_rightStarter_infantry", "L_rightStarter_infantry", MoveMode.EdgeWalk | MoveMode.Directional);
                }
                animationTimer--;
            }
            else
            {
                missionTimerSec++;
            }
            // missionTimerSec only grows, so this equality holds on a single tick and the opening
            // chatter is queued once. The end of su03_cmdr02 then creates objective 1.
            if (missionTimerSec == 2ul)
            {
                MissionChatter(Portrait.SU_Commander, "su03_cmdr01");
                MissionChatter(Portrait.SU_Commander, "su03_cmdr02");
            }
        }

    }

    internal override void OnAirCalled(ServerUnit unit)
    {
        // Once objective 2 is complete, calling a heavy bomber stops both pending air tutorial
        // timers from doing anything.
        if (unit.aircraftType == AircraftType.HeavyBomber && obj2Complete)
            airTutorialEnabled = false;
    }

    //Utánpótlás
    private void OnSupplyArrived(ServerUnit unit, UnitCommand cmd)
    {
        // Callback handed to MoveOnPath for the retreat supply units. An abandoned unit keeps what
        // it carries. Otherwise everything it carries is unloaded standing.
        if (unit.IsAbandoned())
        {
            return;
        }
        unit.crewManager.UnloadAllUnit(null, UnitState.Stance.Standing);
    }

    /// <summary>
    /// Fires for any unit entering combat, of either side. Objective 4 is assigned the first time a
    /// unit of a hall group fights, even if Player1 never crossed a hall trigger. The back trench
    /// groups and the two sentries each react only once through their flags.
    /// </summary>
    internal override void OnUnitGotInCombat(ServerUnit unit)
    {
        if (!obj4assigned && unit.unitGroup != null)
        {
            if ((obj4hall1.Contains(unit.unitGroup) || obj4hall2.Contains((unit.unitGroup))))
            {
                obj4assigned = true;
                MissionChatter(Portrait.SU_Commander, "su03_cmdr10c");
            }
        }
        if (!backRightTriggered && unit.unitGroup != null && obj3backRight.Contains(unit.unitGroup))
        {
            AttackMoveToLocation("G_obj3_rightBack_4", "L_obj3_rightBack", MoveMode.Normal);
            backRightTriggered = true;
        }
        if (!backLeftTriggered && unit.unitGroup != null && obj3backLeft.Contains(unit.unitGroup))
        {
            AttackMoveToLocation("G_obj3_leftBack_4", "L_obj3_leftBack", MoveMode.Normal);
            backLeftTriggered = true;
        }

        // The implicit bool test on unitGroup skips ungrouped units before the name compare. A
        // sentry group retreats on its first combat, and the flag stops later combat from ordering
        // it again.
        if (!infantryHallSentryFrontTriggered && unit.state.player == PlayerId.Player2 && unit.unitGroup)
        {
            if (unit.unitGroup.name == "G_infantryHall_Sentry_1")
            {
                unit.unitGroup.Retreat();
                infantryHallSentryFrontTriggered = true;
            }

        }
        if (!infantryHallSentryBackTriggered && unit.state.player == PlayerId.Player2 && unit.unitGroup)
        {
            if (unit.unitGroup.name == "G_infantryHall_Sentry_2")
            {
                unit.unitGroup.Retreat();
                infantryHallSentryBackTriggered = true;
            }
        }
    }


    /// <summary>
    /// Each hardcore tutorial plays at most once. The first Player1 event of a type disables
    /// further events of that type, then starts the matching tutorial with the value 15f.
    /// </summary>
    internal override void OnTutorialServerEvent(TutorialServerEventType type, ServerUnit unit)
    {
        if (type == TutorialServerEventType.SufferingStarted && unit.state.player == PlayerId.Player1)
        {
            MissionHelper instance = MonoBehaviourSingleton<MissionHelper>.instance;
            instance.DisableServerEvent(TutorialServerEventType.SufferingStarted);
            instance.StartTutorial(TutorialType.SufferingHardcore, false, 15f);
        }
        if (type == TutorialServerEventType.AmmoLow && unit.state.player == PlayerId.Player1)
        {
            MissionHelper instance2 = MonoBehaviourSingleton<MissionHelper>.instance;
            instance2.DisableServerEvent(TutorialServerEventType.AmmoLow);
            instance2.StartTutorial(TutorialType.AmmoLowHardcore, false, 15f);
        }
        if (type == TutorialServerEventType.FuelLow && unit.state.player == PlayerId.Player1)
        {
            MissionHelper instance3 = MonoBehaviourSingleton<MissionHelper>.instance;
            instance3.DisableServerEvent(TutorialServerEventType.FuelLow);
            instance3.StartTutorial(TutorialType.FuelLowHardcore, false, 15f);
        }
    }

    //Időzítő megfigyelés
    internal override void OnTimerEnded(string name)
    {
        //SdKFZ tankolás
        if(name == "sdkfzPatrolRefuel")
        {
            // The timer re-arms itself every 60 while the patrol halftrack is usable, setting its
            // fuel to 1 each time. Once the halftrack is dead, destroyed, abandoned or no longer
            // Player2's, the timer is not restarted and refuelling ends. Each timer branch
            // returns, so at most one branch runs.
            if(IsUseableForEnemy(patrolSdkfz))
            {
                patrolSdkfz.state.resources.fuel = 1;
                StartTimer("sdkfzPatrolRefuel",60);
            }
            return;
        }

        if(name == "airTutorialVideoStart")
        {
            // Started with 20 when cmd_generic06 ends. It does nothing once airTutorialEnabled is
            // false.
            if(!airTutorialEnabled) return;
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("TipAirstrikeMidcore", "su03_bombing");
            return;
        }

        if(name == "useAirSupport")
        {
            if(!airTutorialEnabled) return;
            // Reads the first entry of players. The reminder plays only while its heavy bomber
            // reserve is above zero, for example when both bombers granted by SetAirSupport are
            // still unused.
            Player p = MonoBehaviourSingleton<GameLogic>.instance.players[0];
            if (p.aircraftReserve[(int)AircraftType.HeavyBomber] > 0)
            {
                MissionChatter(Portrait.SU_Commander, "cmd_generic11");
                MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipAirstrikeMidcore);
            }
        }
    }

    //Helyszínek elérésével kapcsolatos játékmenet elemek bekapcsolása
    internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        //Repülőknek lókurva mindegy, hogy merre fordulnak.
        if (unit.prototype.subtype == Subtype.Airplane) return;

        // Every block below is an independent if, so one entry can fire several of them. Most
        // blocks require a Player1 unit and disable their own location so they run once. Objective
        // 3 is assigned on any location whose name contains obj3Assign, and then both known assign
        // locations are disabled.
        if (!obj3assigned && unit.state.player == PlayerId.Player1 && locationName.Contains("obj3Assign"))
        {
            DisableLocation("L_obj3Assign_1");
            DisableLocation("L_obj3Assign_2");
            CreateObjective<SU03_Obj3>("su03_obj03");
            obj3assigned = true;
        }

        // The core group still belongs to Player3 when it arrives, so there is no player check. It
        // passes to Player1, and its two chatter lines lead, in OnChatterEnded, to a minimap
        // warning and then the heavy bomber grant.
        if(unit.unitGroup && unit.unitGroup.name == "G_player1_Core" && locationName == "L_obj3_reinforcement")
        {
            DisableLocation("L_obj3_reinforcement");
            SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
            MissionChatter(Portrait.SU_Sergeant, "su03_srgnt03");
            MissionChatter(Portrait.SU_Commander, "cmd_generic06");
            actualReinforcement = unit.unitGroup;
        }
        // Any grouped Player3 unit reaching this location completes the first reinforcement.
        // actualReinforcement holds that unit's group for the cmd_reinf warning.
        if (unit.state.player == PlayerId.Player3 && unit.unitGroup && locationName == "L_Reinforcement_1_targetLoc")
        {
            DisableLocation("L_Reinforcement_1_targetLoc");
            SetPlayerForUnitGroup("G_player1_Reinforcement_1", PlayerId.Player1);
            MissionChatter(Portrait.SU_Commander, "cmd_reinf");
            actualReinforcement = unit.unitGroup;
        }

        // Sends each still-usable supply unit along its path. The hall entries below repeat this
        // only while retreatSupplyTriggered is false.
        if (unit.state.player == PlayerId.Player1 && locationName == "L_retreatSupplyTrigger")
        {
            DisableLocation(locationName);
            if (IsUseableForEnemy(retreatSupply_1))
            {
                MoveOnPath(retreatSupply_1, "P_retreatSupply_1", MoveMode.Normal, OnSupplyArrived);
            }
            if (IsUseableForEnemy(retreatSupply_2))
            {
                MoveOnPath(retreatSupply_2, "P_retreatSupply_2", MoveMode.Normal, OnSupplyArrived);
            }
            if (IsUseableForEnemy(retreatSupply_3))
            {
                MoveOnPath(retreatSupply_3, "P_retreatSupply_3", MoveMode.Normal, OnSupplyArrived);
            }
            retreatSupplyTriggered = true;
        }

        // While objective 1 or 2 is still incomplete, the industry entrance ATG group reaching its
        // location triggers sergeant chatter and clears isDumb on every unit of that group.
        if (!obj1Complete || !obj2Complete)
        {
            // G_obj3_industryEntrance_atg_1 L_su03_srgnt02
            if (unit.unitGroup && unit.unitGroup.name == "G_obj3_industryEntrance_atg_1" && locationName == "L_su03_srgnt02")
            {
                MissionChatter(Portrait.SU_Sergeant, "su03_srgnt02");
                foreach (ServerUnit item in GetUnitGroup("G_obj3_industryEntrance_atg_1").units)
                {
                    if (item.state.isDumb)
                    {
                        item.state.isDumb = false;
                    }
                }
                DisableLocation(locationName);
            }

        }

        // The obj2 flank triggers wake the silent right groups and send defenders and the PzII
        // toward the entering unit's current position.
        if (unit.state.player == PlayerId.Player1 && locationName == "L_obj2_rightTrigger")
        {
            DisableLocation("L_obj2_rightTrigger");
            EnableUnitGroupTargeting("G_obj2_rightTrigger", true);
            EnableUnitGroupTargeting("G_obj2_right_def_1", true);
            AttackMoveToLocation("G_obj2_rightTrigger", "L_obj2_rightTrigger", MoveMode.Normal);
        }
        if (unit.state.player == PlayerId.Player1 && locationName == "L_obj2_leftTrigger_2")
        {
            DisableLocation("L_obj2_leftTrigger_2");
            AttackMoveToLocation("G_obj2_leftTrigger_1", "L_obj2_leftTrigger_2", MoveMode.Normal);
            AttackMoveToLocation("G_obj2_leftTrigger_2", "L_obj2_leftTrigger_2", MoveMode.Normal);
            if (IsUseableForEnemy(obj2ActionTank))
            {
                AttackMoveToPoint(obj2ActionTank, unit.ServerPosition);
            }
        }
        if (unit.state.player == PlayerId.Player1 && locationName == "L_obj2_rightTrigger_2")
        {
            DisableLocation("L_obj2_rightTrigger_2");
            if (IsUseableForEnemy(obj2ActionTank)) AttackMoveToPoint(obj2ActionTank, unit.ServerPosition);
        }

        if (unit.state.player == PlayerId.Player1)
        {
            // Both starter locations are disabled together, so su03_cmdr03 is queued once. Its end
            // creates objective 2.
            if(locationName == "L_rightStarter_obj2" || locationName == "L_leftStarter_obj2")
            {
                MissionChatter(Portrait.SU_Commander, "su03_cmdr03");
                DisableLocation("L_rightStarter_obj2");
                DisableLocation("L_leftStarter_obj2");
            }
        }


        if (unit.state.player == PlayerId.Player1 && locationName == "L_leftAttackTrigger")
        {
            AttackMoveToLocation("G_obj1_left_group2", "L_obj1_left_1", MoveMode.Normal);
            DisableLocation("L_leftAttackTrigger");
        }
        if (unit.state.player == PlayerId.Player1 && locationName == "L_rightAttackTrigger")
        {
            AttackMoveToLocation("G_obj1_right_group3", "L_obj1_right_2", MoveMode.Normal);
            DisableLocation("L_rightAttackTrigger");
        }

        // Queues su03_rifle01, whose end marks L_PzIV_take on the minimap. It also wakes hall 2
        // group 5 unless that group is already wiped out.
        if (unit.state.player == PlayerId.Player1 && locationName == "L_PzIV_take")
        {
            DisableLocation("L_PzIV_take");
            MissionChatter(Portrait.SU_Rifleman, "su03_rifle01");
            if (!GetUnitGroup("G_obj4_hall2_other_5_secondHalf").isWipedOut)
                GetUnitGroup("G_obj4_hall2_other_5_secondHalf").EnableTargeting(true);
        }

        if (unit.state.player == PlayerId.Player1 && locationName == "L_obj4_infantryHallActivate")
        {
            DisableLocation("L_obj4_infantryHallActivate");
            AttackMoveToLocation("G_hallActionTeam", "L_obj4_infantryHallActivate", MoveMode.Normal);
        }

        //OBJ3 RÉSZ ENTERHALL

        if (unit.state.player == PlayerId.Player1 && locationName == "L_obj3_enterHall")
        {
        // Player1 entering hall 3 re-enables targeting on every obj3 hall group silenced in
        // OnStart.
        foreach(UnitGroup hall in obj3Hall)
            {
                hall.EnableTargeting(true);
            }
        DisableLocation("L_obj3_enterHall");
        }

        //OBJ4 HALL RÉSZEK

        if (unit.state.player == PlayerId.Player1 && locationName == "L_obj4_hall1_actionTrigger_1")
        {
            // The first two action triggers exclude each other, because whichever is entered
            // disables the other. Trigger 1 wakes the second-half groups and trigger 2 the
            // first-half groups, and other_3 wakes in both cases.
            DisableLocation(locationName);
            DisableLocation("L_obj4_hall1_actionTrigger_2");
            EnableUnitGroupTargeting("G_obj4_hall1_other_3_firstHalf", true);
            EnableUnitGroupTargeting("G_obj4_hall1_other_1_secondHalf", true);
            EnableUnitGroupTargeting("G_obj4_hall1_trench_1_secondHalf", true);
            EnableUnitGroupTargeting("G_obj4_hall1_trench_2_secondHalf", true);
            EnableUnitGroupTargeting("G_obj4_hall1_other_5_secondHalf", true);
        }

        if (unit.state.player == PlayerId.Player1 && locationName == "L_obj4_hall1_actionTrigger_2")
        {
            DisableLocation(locationName);
            DisableLocation("L_obj4_hall1_actionTrigger_1");
            EnableUnitGroupTargeting("G_obj4_hall1_other_3_firstHalf", true);
            EnableUnitGroupTargeting("G_obj4_hall1_other_6_firstHalf", true);
            EnableUnitGroupTargeting("G_obj4_hall1_trench_3_firstHalf", true);
            EnableUnitGroupTargeting("G_obj4_hall1_trench_4_firstHalf", true);
            EnableUnitGroupTargeting("G_obj4_hall1_other_2_firstHalf", true);
        }

        if (unit.state.player == PlayerId.Player1 && locationName == "L_obj4_hall1_actionTrigger_3")
        {
            DisableLocation(locationName);
            EnableUnitGroupTargeting("G_obj4_hall1_other_4_secondHalf", true);
        }

        // Matches any of the four hall 1 entrances and disables all of them, so this block runs
        // once. It sends the supply units unless L_retreatSupplyTrigger already did, and wakes the
        // first-half groups for entrances 1 and 3 or the second-half groups for 2 and 4. While
        // objective 3 is open it sends G_obj3_help_5 at a random Player1 core unit. It then
        // assigns objective 4, garrisons the trench groups and shows other_2.
        if (unit.state.player == PlayerId.Player1 && locationName.Contains("obj4_hall1_enter"))
        {
            DisableLocation("L_obj4_hall1_enter_1");
            DisableLocation("L_obj4_hall1_enter_2");
            DisableLocation("L_obj4_hall1_enter_3");
            DisableLocation("L_obj4_hall1_enter_4");
            if (!retreatSupplyTriggered)
            {
                DisableLocation(locationName);
                if (IsUseableForEnemy(retreatSupply_1))
                {
                    MoveOnPath(retreatSupply_1, "P_retreatSupply_1", MoveMode.Normal, OnSupplyArrived);
                }
                if (IsUseableForEnemy(retreatSupply_2))
                {
                    MoveOnPath(retreatSupply_2, "P_retreatSupply_2", MoveMode.Normal, OnSupplyArrived);
                }
                if (IsUseableForEnemy(retreatSupply_3))
                {
                    MoveOnPath(retreatSupply_3, "P_retreatSupply_3", MoveMode.Normal, OnSupplyArrived);
                }
            }


            if(locationName == "L_obj4_hall1_enter_1" || locationName == "L_obj4_hall1_enter_3")
            { 
                if (IsUseableForEnemy(hall1_smokeTank_1))
                {
                    // The smoke is issued directly. The reverse move to the smoke target and the
                    // turn toward the rotate location carry QueueCommand so they follow it, and
                    // ForceReverse makes the tank back up.
                    hall1_smokeTank_1.ExecuteCommand(new UnitCommand(UnitCommandType.UseSmokeGrenade), true);

                    UnitCommand pngCmd = new UnitCommand(UnitCommandType.BackMoveToPoint, GetLocation("L_obj4_hall1_smokeTank_target").position);
                    pngCmd.reverseMode = ReverseMode.ForceReverse;
                    pngCmd.flags = CommandFlags.QueueCommand;
                    hall1_smokeTank_1.ExecuteCommand(pngCmd, false);

                    pngCmd = new UnitCommand(UnitCommandType.TurnToDir, GetLocation("L_obj4_hall1_smokeTank_rotateTo").position);
                    pngCmd.flags = CommandFlags.QueueCommand;
                    hall1_smokeTank_1.ExecuteCommand(pngCmd, false);
                }
                EnableUnitGroupTargeting("G_obj4_hall1_trench_3_firstHalf", true);
                EnableUnitGroupTargeting("G_obj4_hall1_trench_4_firstHalf", true);
                EnableUnitGroupTargeting("G_obj4_hall1_other_2_firstHalf", true);
                EnableUnitGroupTargeting("G_obj4_hall1_other_6_firstHalf", true);
            }
            if (locationName == "L_obj4_hall1_enter_2" || locationName == "L_obj4_hall1_enter_4")
            {
                EnableUnitGroupTargeting("G_obj4_hall1_other_1_secondHalf", true);
                EnableUnitGroupTargeting("G_obj4_hall1_trench_1_secondHalf", true);
                EnableUnitGroupTargeting("G_obj4_hall1_trench_2_secondHalf", true);
                EnableUnitGroupTargeting("G_obj4_hall1_other_5_secondHalf", true);
            }
            if (!obj3Complete)
            {
                AttackMoveToPoint("G_obj3_help_5", MonoBehaviourSingleton<MissionHelper>.instance.GetRandomCoreUnit(PlayerId.Player1).ServerPosition);
            }
            if (!obj4assigned)
            {
                MissionChatter(Portrait.SU_Commander, "su03_cmdr10c");
                obj4assigned = true;
            }

            TeleportGroupInUnit("G_obj4_hall1_trench_4_firstHalf", GetUnitByName("hall1_trench_d"), false);
            TeleportGroupInUnit("G_obj4_hall1_trench_3_firstHalf", GetUnitByName("hall1_trench_c"), false);
            TeleportGroupInUnit("G_obj4_hall1_trench_2_secondHalf", GetUnitByName("hall1_trench_b"), false);
            TeleportGroupInUnit("G_obj4_hall1_trench_1_secondHalf", GetUnitByName("hall1_trench_a"), false);
            GetUnitGroup("G_obj4_hall1_other_2_firstHalf").ShowUnitGroup(true);
        }

        // All three entrances are disabled, so this block runs on the first hall 2 entry only. It
        // wakes the two action tanks' groups and backs both tanks toward their locations, with
        // tank 2 smoking first. The smoke and grenade riflemen throw at fixed locations and then
        // walk to a shared point.
        if (unit.state.player == PlayerId.Player1 && locationName.Contains("obj4_hall2_enter"))
        {
            DisableLocation("L_obj4_hall2_enter_1");
            DisableLocation("L_obj4_hall2_enter_2");
            DisableLocation("L_obj4_hall2_enter_3");
            if (!retreatSupplyTriggered)
            {
                DisableLocation(locationName);
                if (IsUseableForEnemy(retreatSupply_1))
                {
                    MoveOnPath(retreatSupply_1, "P_retreatSupply_1", MoveMode.Normal, OnSupplyArrived);
                }
                if (IsUseableForEnemy(retreatSupply_2))
                {
                    MoveOnPath(retreatSupply_2, "P_retreatSupply_2", MoveMode.Normal, OnSupplyArrived);
                }
                if (IsUseableForEnemy(retreatSupply_3))
                {
                    MoveOnPath(retreatSupply_3, "P_retreatSupply_3", MoveMode.Normal, OnSupplyArrived);
                }
            }
            GetUnitGroup("G_obj4_hall2_other_2_firstHalf").EnableTargeting(true);
            GetUnitGroup("G_obj4_hall2_other_3_fristHalf").EnableTargeting(true);

            // pngCmd2 is reused for each step. Tank 1 is given a default-constructed UnitCommand
            // before its queued reverse move.
            UnitCommand pngCmd2 = new UnitCommand();

            if (IsUseableForEnemy(factory2actionTank1))
            {
                factory2actionTank1.ExecuteCommand(pngCmd2, true);
                pngCmd2 = new UnitCommand(UnitCommandType.BackMoveToPoint, GetLocation("L_factory2_actionTank1").position);
                pngCmd2.reverseMode = ReverseMode.ForceReverse;
                pngCmd2.flags = CommandFlags.QueueCommand;
                factory2actionTank1.ExecuteCommand(pngCmd2, false);
            }

            if (IsUseableForEnemy(factory2actionTank2))
            {
                pngCmd2 = new UnitCommand(UnitCommandType.UseSmokeGrenade);
                factory2actionTank2.ExecuteCommand(pngCmd2, true);
                pngCmd2 = new UnitCommand(UnitCommandType.BackMoveToPoint, GetLocation("L_factory2_actionTank2").position);
                pngCmd2.reverseMode = ReverseMode.ForceReverse;
                pngCmd2.flags = CommandFlags.QueueCommand;
                factory2actionTank2.ExecuteCommand(pngCmd2, false);
            }
            if (!obj3Complete)
            {
                AttackMoveToPoint("G_obj3_help_5", MonoBehaviourSingleton<MissionHelper>.instance.GetRandomCoreUnit(PlayerId.Player1).ServerPosition);
            }

            // Shared destination for all three riflemen after their throws.
            Vector3 targetPosition = GetLocation("L_obj4_hall2_actionTrigger_2").position;
            if (IsUseableForEnemy(smokeGrenade_1))
            {
                pngCmd2 = new UnitCommand(UnitCommandType.AttackGroundWithSmokeGrenade, GetLocation("L_obj4_hall2_smokeGrenade_1").position);
                smokeGrenade_1.ExecuteCommand(pngCmd2, true);

                pngCmd2 = new UnitCommand(UnitCommandType.MoveToPoint, targetPosition);
                pngCmd2.flags = CommandFlags.QueueCommand;
                smokeGrenade_1.ExecuteCommand(pngCmd2, false);
            }
            if (IsUseableForEnemy(grenadeGuy_1))
            {
                pngCmd2 = new UnitCommand(UnitCommandType.AttackGroundWithGrenade, GetLocation("L_obj4_hall2_GrenadeLoc_1").position);
                grenadeGuy_1.ExecuteCommand(pngCmd2, true);

                pngCmd2 = new UnitCommand(UnitCommandType.MoveToPoint, targetPosition);
                pngCmd2.flags = CommandFlags.QueueCommand;
                grenadeGuy_1.ExecuteCommand(pngCmd2, false);
            }
            if (IsUseableForEnemy(grenadeGuy_2))
            {
                pngCmd2 = new UnitCommand(UnitCommandType.AttackGroundWithGrenade, GetLocation("L_obj4_hall2_GrenadeLoc_2").position);
                grenadeGuy_2.ExecuteCommand(pngCmd2, true);

                pngCmd2 = new UnitCommand(UnitCommandType.MoveToPoint, targetPosition);
                pngCmd2.flags = CommandFlags.QueueCommand;
                grenadeGuy_2.ExecuteCommand(pngCmd2, false);
            }
            // Entering through entrance 3 runs the same steps as the actionTrigger_1 block at
            // once, and disables that location so those steps do not run a second time.
            if (locationName == "L_obj4_hall2_enter_3")
            {
                UnitGroup a = GetUnitGroup("G_obj4_hall2_other_1_a_firstHalf");
                UnitGroup b = GetUnitGroup("G_obj4_hall2_other_1_b_firstHalf");
                UnitGroup c = GetUnitGroup("G_obj4_hall2_WelcomeGroup_firstHalf");

                a.EnableTargeting(true);
                b.EnableTargeting(true);
                c.EnableTargeting(true);

                AttackMoveToLocation(a.name, "L_obj4_hall2_actionTrigger1_a");
                AttackMoveToLocation(b.name, "L_obj4_hall2_actionTrigger1_b");
                DisableLocation("L_obj4_hall2_actionTrigger_1");
            }
            
            if (!obj4assigned)
            {
                MissionChatter(Portrait.SU_Commander, "su03_cmdr10c");
                obj4assigned = true;
            }
        }

        // A back-door entry disables all front entrances and action triggers of hall 2, so their
        // scripted moves never start. Usable tanks and the towed gun are fortified, and all
        // obj4hall2 groups wake.
        if (unit.state.player == PlayerId.Player1 && locationName == "L_obj4_hall2_backDoor")
        {
            DisableLocation(locationName);
            DisableLocation("L_obj4_hall2_enter_1");
            DisableLocation("L_obj4_hall2_enter_2");
            DisableLocation("L_obj4_hall2_enter_3");
            DisableLocation("L_obj4_hall2_actionTrigger_1");
            DisableLocation("L_obj4_hall2_actionTrigger_2");
            DisableLocation("L_obj4_hall2_actionTrigger_3");
            if (IsUseableForEnemy(factory2actionTank1))
            {
                factory2actionTank1.state.isFortified = true;
            }
            if (IsUseableForEnemy(factory2actionTank2))
            {
                factory2actionTank2.state.isFortified = true;
            }
            if (IsUseableForEnemy(factory2towed))
            {
                factory2towed.state.isFortified = true;
            }

            foreach(UnitGroup item in obj4hall2)
            {
                item.EnableTargeting(true);
            }
            if (!obj4assigned)
            {
                MissionChatter(Portrait.SU_Commander, "su03_cmdr10c");
                obj4assigned = true;
            }
            factory2BackDoorTriggered = true;
        }

        // These checks compare against the field units instead of the player, since the tanks
        // belong to Player2. A still-usable tank that reaches its spot stops and is fortified. The
        // location is disabled even if the tank is no longer usable.
        if (unit == factory2actionTank1 && locationName == "L_factory2_actionTank1")
        {
            DisableLocation("L_factory2_actionTank1");
            if (IsUseableForEnemy(unit))
            {
                unit.ExecuteCommand(new UnitCommand(UnitCommandType.Stop), true);
                unit.state.isFortified = true;
            }
        }
        if (unit == factory2actionTank2 && locationName == "L_factory2_actionTank2")
        {
            DisableLocation("L_factory2_actionTank2");
            if (IsUseableForEnemy(unit))
            {
                unit.ExecuteCommand(new UnitCommand(UnitCommandType.Stop), true);
                unit.state.isFortified = true;
            }
        }

        if (unit.state.player == PlayerId.Player1 && locationName == "L_obj4_hall2_actionTrigger_1")
        {
            UnitGroup a = GetUnitGroup("G_obj4_hall2_other_1_a_firstHalf");
            UnitGroup b = GetUnitGroup("G_obj4_hall2_other_1_b_firstHalf");
            UnitGroup c= GetUnitGroup("G_obj4_hall2_WelcomeGroup_firstHalf");

            a.EnableTargeting(true);
            b.EnableTargeting(true);
            c.EnableTargeting(true);

            AttackMoveToLocation(a.name, "L_obj4_hall2_actionTrigger1_a");
            AttackMoveToLocation(b.name, "L_obj4_hall2_actionTrigger1_b");
            DisableLocation(locationName);
        }

        if (unit.state.player == PlayerId.Player1 && locationName == "L_obj4_hall2_actionTrigger_2")
        {
            // Wakes the towed gun and its infantry. The gun moves to its firing location, where
            // the block below stops and fortifies it, and the infantry attack-move to the
            // trigger's a point.
            UnitGroup a = GetUnitGroup("G_obj4_hall2_other_4_towed_secondHalf");
            UnitGroup b = GetUnitGroup("G_obj4_hall2_other_4_infantry_secondHalf");

            a.EnableTargeting(true);
            b.EnableTargeting(true);
            if (IsUseableForEnemy(factory2towed))
            {
                MoveToLocation(factory2towed, "L_factory2_towedGunLoc");
            }

            AttackMoveToLocation(b.name, "L_obj4_hall2_actionTrigger2_a");
            DisableLocation(locationName);
        }

        if (unit == factory2towed && locationName == "L_factory2_towedGunLoc")
        {
            DisableLocation(locationName);
            if (IsUseableForEnemy(unit))
            {
                unit.ExecuteCommand(new UnitCommand(UnitCommandType.Stop), true);
                unit.state.isFortified = true;
            }
        }

        if (unit.state.player == PlayerId.Player1 && locationName == "L_obj4_hall2_actionTrigger_3")
        {
            GetUnitGroup("G_obj4_hall2_other_5_secondHalf").EnableTargeting(true);
            DisableLocation(locationName);
        }

        //FLAK ENABLE RÉSZ

        if (unit.state.player == PlayerId.Player1 && locationName == "L_obj2_rightFlakTargetEnable")
        {
            // Flak groups silenced in OnStart wake when Player1 reaches either flank. The chatter
            // plays only while objective 1 is open.
            EnableUnitGroupTargeting("G_obj2_right_def_2", true);
            EnableUnitGroupTargeting("G_obj2_right_def_4", true);
            if(!obj1Complete)
            {
                MissionChatter(Portrait.SU_Commander, "su03_cmdr04");
            }
            DisableLocation("L_obj2_rightFlakTargetEnable");
        }
        if (unit.state.player == PlayerId.Player1 && locationName == "L_obj2_leftFlakTargetEnable")
        {
            EnableUnitGroupTargeting("G_obj2_left_def_1", true);
            EnableUnitGroupTargeting("G_obj2_left_def_2", true);        
            if (!obj1Complete)
            {
                MissionChatter(Portrait.SU_Rifleman, "su03_rifle02");
            }
            DisableLocation("L_obj2_leftFlakTargetEnable");
        }
    }

    internal override void OnUnitGroupSurrendered(UnitGroup surrenderedGroup)
    {
        // This group's surrender queues su03_srgnt01, whose end marks L_obj1_captureTank on the
        // minimap.
        if(surrenderedGroup.name == "G_obj1_captureRetreatTargetTo")
        {
            MissionChatter(Portrait.SU_Sergeant, "su03_srgnt01");
        }
    }

    //A sound eventek végeztével meghívandó dolgok
    internal override void OnChatterEnded()
    {
        // Dispatches on the code of the chatter that just ended, and each test is independent.
        // Several lines chain into objectives: su03_cmdr02 creates objective 1, su03_cmdr03
        // objective 2 with the smoke tutorial, and su03_cmdr10c objective 4.
        string a = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;

        if (a == "su03_srgnt03")
        {
            // The warning goes at the first unit's position, and only while the group has an
            // active unit. The field is cleared either way so a later line cannot reuse it.
            if (actualReinforcement != null && actualReinforcement.GetActiveUnitCount() > 0)
            {
                SendMinimapWarning(MinimapWarningType.Reinforcement, actualReinforcement.units[0].ServerPosition);
            }
            actualReinforcement = null;
        }
        if (a== "cmd_generic06")
        {
            // Grants Player1 heavy bombers with the values 2 and 2 and shows the airstrike tip. It
            // starts both air timers: the reminder after 10 and the popup after 20.
            SetAirSupport(PlayerId.Player1, AircraftType.HeavyBomber, 2, 2);
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipAirstrikeMidcore);
            StartTimer("airTutorialVideoStart", 20);
            StartTimer("useAirSupport", 10);
        }
        if (a == "su03_rifle01")
        {
            SendMinimapWarning(MinimapWarningType.POI, "L_PzIV_take");
        }
        if (!obj1assigned && a == "su03_cmdr02")
        {
            CreateObjective<SU03_Obj1>("su03_obj01");
            obj1assigned = true;
        }
        if (!obj2assigned && a == "su03_cmdr03")
        {
            CreateObjective<SU03_Obj2>("su03_obj02");
            obj2assigned = true;
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.SmokeGrenadeGameplay);
        }
        if (a == "su03_srgnt01")
        {
            SendMinimapWarning(MinimapWarningType.POI, "L_obj1_captureTank");
        }
        if (a == "su03_cmdr10c")
        {

            // Objective 4 is created when this chatter ends. Every place that queues su03_cmdr10c
            // sets obj4assigned as well, so the chatter and this objective come once.
            CreateObjective<SU03_Obj4>("su03_obj04");
            // Snowy weather starts a change to the next weather over 150f. Recording SunnyClear
            // stops a second change.
            if (weatherSetupState == WeatherState.Snowy)
            {
                ChangeToNextWeather(150f);
                weatherSetupState = WeatherState.SunnyClear;
            } 
        }
        if(a == "cmd_reinf")
        {
            // Marks the first reinforcement unit's position unless the group is wiped out, then
            // clears the field.
            if (actualReinforcement != null && !actualReinforcement.isWipedOut)
            {
                SendMinimapWarning(MinimapWarningType.Reinforcement, actualReinforcement.units[0].ServerPosition);
            }
            actualReinforcement = null;
        }

    }

}
