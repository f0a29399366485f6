/*
 * Scripts a four-player mission in which the German side (players 1 and 3) advances against Allied
 * defenders (players 2 and 4) through three objectives. OnStart sets up teams, the challenge-mode
 * naval gun, the AI and building garrisons and the player groups, then starts an opening cutscene;
 * the first objective is created once the cutscene camera finishes its last turn. The rest is
 * driven by named timers handled in OnTimerEnded and by location enter/leave events. A recurring
 * naval strike ("IVANHOE") marks a visible Player1 unit, fires at that point after a delay and
 * then reschedules itself. A separate timer chain flies friendly aircraft across the map for
 * Player3.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Events;
using System;
using Kite;


public class Addon1_GE02 : Mission
{
    public Unit[] navalCannons;
    public Unit[] navalCannonsChallangeMode;
    internal float firstObjReshotTime = 180.0f;
    internal float secondObjReshotTime = 150.0f;
    internal float thirdObjReshotTime = 120.0f;
    internal bool victoryScene = false;
    /// <summary>
    /// Delay before the next IVANHOE timer, used both after a strike's marker is removed and for
    /// the first timer started when a Player1 unit leaves the starter zone.
    /// </summary>
    internal float ivanhoeReshootTime;
    /// <summary>
    /// Set by OnObjectiveActivated; AddArtilleryMarker can only draw markers while this is
    /// non-null, because the markers are created through the objective.
    /// </summary>
    internal Objective actualObjective = null;
    /// <summary>
    /// Markers returned by the active objective for the current naval target; RemoveArtilleryMarker
    /// destroys them and sets this back to null.
    /// </summary>
    Marker[] navalCannonTargetMarkers = null;
    /// <summary>
    /// Kept after the markers are removed so that OnObjectiveActivated can redraw the marker on a
    /// new objective, and read again when the strike fires.
    /// </summary>
    Vector3 navalTargetPoint = Vector3.zero;
    float navalTargetOrientation = 0f;
    /// <summary>
    /// Makes StartingCutSceneTriggerFinalCameraTurn run only once, although a chatter ending and a
    /// location entry can both call it.
    /// </summary>
    private bool cutSceneStartingTurnTriggered = false;

    /// <summary>
    /// Seconds to wait before trying IVANHOE again when no valid target was visible.
    /// </summary>
    private float tryAgainTimer = 1f;
    private bool ivanhoeFirstShootWarningSaid = false;
    /// <summary>
    /// The strike fires this many seconds after the marker appears, plus learningPlusTime.
    /// </summary>
    private float timeBeforeIvanhoeShoots = 15.0f;
    /// <summary>
    /// Extra warning time that IvanhoeShoot lowers by 2 after each marked shot until it reaches 0,
    /// so the delays are 21, 19, 17 and then 15 seconds from then on.
    /// </summary>
    private float learningPlusTime = 6.0f;
    bool artilleryMarkerSet = false;
    public ServerUnit building;

    internal ServerUnit[] obj1_buildings;
    internal ServerUnit[] obj2_buildings;
    internal ServerUnit[] obj3_buildings;

    /// <summary>
    /// Counts server updates and is reset every 20 updates; OnServerUpdate uses it to tick the two
    /// counters below.
    /// </summary>
    internal ulong serverFrameCount;
    /// <summary>
    /// Starts counting only once animationFadingTime has run down to zero.
    /// </summary>
    internal ulong missionTimerSec;
    /// <summary>
    /// Gates the randomAirCraftEvent handler; while false, that timer's handler does nothing and
    /// does not reschedule itself, which ends the chain.
    /// </summary>
    internal bool airCraftNeeded = true;

    internal List<UnitGroup> obj1LeftSide;
    internal List<UnitGroup> obj1RightSide;

    internal List<UnitGroup> obj2LeftSide;
    internal List<UnitGroup> obj2Middle;
    internal List<UnitGroup> obj2RightSide;

    internal List<UnitGroup> obj3Park;
    internal List<UnitGroup> obj3Temple;

    /// <summary>
    /// Player artillery group found by name in InitPlayerUnitGroups; its units are the keys of the
    /// two retreat dictionaries.
    /// </summary>
    internal UnitGroup superArtillery;

    /// <summary>
    /// Groups listed here lose units as those units enter any location whose name contains
    /// "retreatLoc", and each group is dropped from the list once it has no units left.
    /// </summary>
    internal List<UnitGroup> retreatingTeams;

    public UnitPrototype germanTacbomber;
    public UnitPrototype germanBomber;

    public UnitPrototype GB_Rifle;
    public UnitPrototype FR_Rifle;

    public UnitPrototype GB_SMG;
    public UnitPrototype FR_SMG;

    /// <summary>
    /// Reinforcement group that arrived most recently, held until the "cmd_reinf" chatter ends so
    /// that a minimap warning can point at it.
    /// </summary>
    UnitGroup actualReinforcement = null;
    /// <summary>
    /// Zero means the opening formation has not flown yet; the aircraft timer uses this to choose
    /// between the formation and a single plane.
    /// </summary>
    private int planeSent = 0;

    /// <summary>
    /// Number of 20-update ticks that must pass before missionTimerSec starts counting.
    /// </summary>
    private int animationFadingTime = 5;

    /// <summary>
    /// Map each artillery unit to the name of a retreat location for the first and second phase.
    /// </summary>
    internal Dictionary<ServerUnit, string> artilleryFisrtPhase;
    internal Dictionary<ServerUnit, string> artillerySecondPhase;

    /// <summary>
    /// Gives grenades to a group's riflemen and SMG gunners by counting them in list order, so
    /// spacing depends on unit order and not on unit type alone.
    /// </summary>
    private void AddGrenadeToGroup(UnitGroup unitGroup)
    {
        int rifleOrSmgCount = 0;
        int smgCount = 0; 

        for (int i = 0; i < unitGroup.units.Count; i++)
        {
            ServerUnit unit = unitGroup.units[i];

            if (unit.prototype.subtype == Subtype.SMG || unit.prototype.subtype == Subtype.Rifle)
            {
                rifleOrSmgCount++;
                
                // Every third rifle or SMG unit counted gets a grenade. For the order SMG, Rifle,
                // SMG, SMG, the counts run 1 to 4, so only the third unit gets one.
                if(rifleOrSmgCount%3 == 0)
                {
                    unit.state.resources.grenade = 1;
                }

                if (unit.prototype.subtype == Subtype.SMG)
                {
                    smgCount++;
                    
                    // Every second SMG unit gets an anti-tank grenade. With the same order the SMG
                    // count reaches 2 on the third unit, so it gets both kinds.
                    if(smgCount%2 == 0)
                    {
                        unit.state.resources.grenadeAT = 1;
                    }
                }
            }
        }  
    }

    internal override void OnStart()
    {
        // Players 1 and 3 share Team1 and are German, while 2 and 4 share Team2 and are Allied.
        // Player3 holds groups and aircraft that are later handed to Player1.
        SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player4, TeamId.Team2);


        SetPlayerNation(PlayerId.Player1, Nation.German);
        SetPlayerNation(PlayerId.Player2, Nation.Allied);
        SetPlayerNation(PlayerId.Player3, Nation.German);
        SetPlayerNation(PlayerId.Player4, Nation.Allied);

        SetPlayerCountry(PlayerId.Player1, Country.Germany);
        SetPlayerCountry(PlayerId.Player2, Country.France);
        SetPlayerCountry(PlayerId.Player3, Country.Germany);
        SetPlayerCountry(PlayerId.Player4, Country.GreatBritain);

        year = 1940;
        month = 5;

        secondStarThreshold = 50000;
        thirdStarThreshold = 70000;

        // Turns off the helper's automatic player defeat.
        MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;

        InitChallangeMode();
        InitAIUnitGroups();
        InitBuildings();
        InitPlayerUnitGroups();

        // Only starts the opening cutscene; the first objective is created later, through the
        // cutscene's final camera turn and the "CreateFirstObjective" timer.
        CreateNextObjective();

        // Starts the aircraft chain. The first time it fires, planeSent is 0, so the three-plane
        // formation flies first.
        StartTimer("randomAirCraftEvent", 10f);
        StartTimer("a1_ge02_srgnt07", Kite.ServerRandom.Range( 75f, 90f ));

        
    }

    /// <summary>
    /// Sorts every group that has active units into per-objective lists by substrings of the group
    /// name, gives grenades to each group whose name does not contain "mine", and hides the groups
    /// that should not appear yet.
    /// </summary>
    private void InitAIUnitGroups()
    {
        obj1LeftSide = new List<UnitGroup>();
        obj1RightSide = new List<UnitGroup>();

        obj2LeftSide = new List<UnitGroup>();
        obj2Middle = new List<UnitGroup>();
        obj2RightSide = new List<UnitGroup>();

        obj3Park = new List<UnitGroup>();
        obj3Temple = new List<UnitGroup>();

        retreatingTeams = new List<UnitGroup>();

        foreach (UnitGroup group in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            if (group.GetActiveUnitCount(true, false) > 0)
            {
                // The order of the checks matters: a name with both "obj1" and "obj2" goes into
                // the obj1 branch, and a name with both "left" and "right" counts as left.
                if (group.name.Contains("obj1"))
                {
                    if(!group.name.Contains("mine"))
                    {
                        AddGrenadeToGroup(group);
                    }

                    // obj1 groups stay visible except those named "heavyTeam", while every obj2
                    // and obj3 group is hidden whatever its side.
                    if (group.name.Contains("left"))
                    {
                        obj1LeftSide.Add(group);
                    }
                    else if (group.name.Contains("right"))
                    {
                        obj1RightSide.Add(group);
                    }
                    else if (group.name.Contains("heavyTeam"))
                    {
                        group.ShowUnitGroup(false);
                    }
                }
                else if (group.name.Contains("obj2"))
                {
                    if (!group.name.Contains("mine"))
                    {
                        AddGrenadeToGroup(group);
                    }

                    if (group.name.Contains("left"))
                    {
                        obj2LeftSide.Add(group);
                    }
                    else if (group.name.Contains("middle"))
                    {
                        obj2Middle.Add(group);
                    }
                    else if (group.name.Contains("right"))
                    {
                        obj2RightSide.Add(group);
                    }
                    group.ShowUnitGroup(false);
                }
                else if (group.name.Contains("obj3"))
                {
                    if (!group.name.Contains("mine"))
                    {
                        AddGrenadeToGroup(group);
                    }

                    if (group.name.Contains("park"))
                    {
                        obj3Park.Add(group);
                    }
                    else if (group.name.Contains("temple"))
                    {
                        obj3Temple.Add(group);
                    }
                    group.ShowUnitGroup(false);
                }
                else if (group.name.Contains("surrendering"))
                {
                    group.ShowUnitGroup(false);
                }
                else if (group.name.Contains("ship"))
                {
                    group.ShowUnitGroup(false);
                }
            }
        }
    }

    /// <summary>
    /// For each of the three objectives, copies the helper's building server units into an array,
    /// then garrisons each non-null building with three Player2 units: rifle, SMG with an anti-tank
    /// grenade, and rifle. Each unit is created at the building's position and then teleported
    /// inside it.
    /// </summary>
    private void InitBuildings()
    {
        obj1_buildings = new ServerUnit[MonoBehaviourSingleton<Addon1_GE02_Helper>.instance.obj1Buildings.Length];

        for (int i = 0, c = MonoBehaviourSingleton<Addon1_GE02_Helper>.instance.obj1Buildings.Length; i < c; i++)
        {
            obj1_buildings[i] = MonoBehaviourSingleton<Addon1_GE02_Helper>.instance.obj1Buildings[i].serverUnit;
        }

        for (int i = 0, c = obj1_buildings.Length; i < c; i++)
        {
            if (obj1_buildings[i] != null)
            {
                // Index 1 is the SMG, and indices 0 and 2 are rifles, so each building holds two
                // riflemen and one SMG.
                for (int j = 0; j < 3; j++)
                {
                    if (j == 1)
                    {
                        ServerUnit smgUnit = CreateUnit(GB_SMG, obj1_buildings[i].ServerPosition, PlayerId.Player2);
                        smgUnit.state.resources.grenadeAT = 1;
                        TeleportUnitInUnit(smgUnit, obj1_buildings[i]);
                    }
                    else
                    {
                        TeleportUnitInUnit(CreateUnit(GB_Rifle, obj1_buildings[i].ServerPosition, PlayerId.Player2), obj1_buildings[i]);
                    } 
                }
            }
        }

        obj2_buildings = new ServerUnit[MonoBehaviourSingleton<Addon1_GE02_Helper>.instance.obj2Buildings.Length];

        for (int i = 0, c = MonoBehaviourSingleton<Addon1_GE02_Helper>.instance.obj2Buildings.Length; i < c; i++)
        {
            obj2_buildings[i] = MonoBehaviourSingleton<Addon1_GE02_Helper>.instance.obj2Buildings[i].serverUnit;
        }

        for (int i = 0, c = obj2_buildings.Length; i < c; i++)
        {
            if (obj2_buildings[i] != null)
            {
                for (int j = 0; j < 3; j++)
                {
                    if (j == 1)
                    {
                        ServerUnit smgUnit = CreateUnit(GB_SMG, obj2_buildings[i].ServerPosition, PlayerId.Player2);
                        smgUnit.state.resources.grenadeAT = 1;
                        TeleportUnitInUnit(smgUnit, obj2_buildings[i]);
                    }
                    else
                    {
                        TeleportUnitInUnit(CreateUnit(GB_Rifle, obj2_buildings[i].ServerPosition, PlayerId.Player2), obj2_buildings[i]);
                    }
                }
            }
        }

        obj3_buildings = new ServerUnit[MonoBehaviourSingleton<Addon1_GE02_Helper>.instance.obj3Buildings.Length];

        for (int i = 0, c = MonoBehaviourSingleton<Addon1_GE02_Helper>.instance.obj3Buildings.Length; i < c; i++)
        {
            obj3_buildings[i] = MonoBehaviourSingleton<Addon1_GE02_Helper>.instance.obj3Buildings[i].serverUnit;
        }

        for (int i = 0, c = obj3_buildings.Length; i < c; i++)
        {
            if (obj3_buildings[i] != null)
            {
                for (int j = 0; j < 3; j++)
                {
                    if (j == 1)
                    {
                        ServerUnit smgUnit = CreateUnit(GB_SMG, obj3_buildings[i].ServerPosition, PlayerId.Player2);
                        smgUnit.state.resources.grenadeAT = 1;
                        TeleportUnitInUnit(smgUnit, obj3_buildings[i]);
                    }
                    else
                    {
                        TeleportUnitInUnit(CreateUnit(GB_Rifle, obj3_buildings[i].ServerPosition, PlayerId.Player2), obj3_buildings[i]);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Records the retreat destinations of the artillery units, initialises skills, hands the
    /// player groups to Player3 for the cutscene, and hides the reinforcement and detector dummy
    /// groups until they are needed.
    /// </summary>
    private void InitPlayerUnitGroups()
    {
        artilleryFisrtPhase = new Dictionary<ServerUnit, string>();
        artillerySecondPhase = new Dictionary<ServerUnit, string>();

        superArtillery = GetUnitGroup("German_Zeroing_Artillery");

        // The unit at index i is paired with location suffix i + 1, and only when that location
        // exists. With three units and only retreat locations 1 and 2 present, unit 2 gets no
        // entry. Each unit is visited once per loop, so Add never meets a duplicate key.
        for (int i = superArtillery.units.Count - 1; i >= 0; i--)
        {
            if (GetLocation("L_obj1_retreatArtillery_" + (i + 1).ToString()) != null)
            {
                artilleryFisrtPhase.Add(superArtillery.units[i], "L_obj1_retreatArtillery_" + (i + 1).ToString());
            }
        }

        for (int i = superArtillery.units.Count - 1; i >= 0; i--)
        {
            if (GetLocation("L_obj2_retreatArtillery_" + (i + 1).ToString()) != null)
            {
                artillerySecondPhase.Add(superArtillery.units[i], "L_obj2_retreatArtillery_" + (i + 1).ToString());
            }
        }

        MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();

        // Core goes to Player3 for now; StartingCutSceneTriggerFinalCameraTurn later gives it to
        // Player1, and each reinforcement group changes hands when it reaches the starter
        // location.
        SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player1_Tank", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player1_Infantry", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player1_Support", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player1_Reinforcement_1", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player1_Reinforcement_2", PlayerId.Player3);

        GetUnitGroup("G_player1_Reinforcement_1").ShowUnitGroup(false);
        GetUnitGroup("G_player1_Reinforcement_2").ShowUnitGroup(false);

        GetUnitGroup("G_detectorDummies_firstRetreat").ShowUnitGroup(false);
        GetUnitGroup("G_detectorDummies_secondRetreat").ShowUnitGroup(false);
        GetUnitGroup("G_detectorDummies_victoryScene").ShowUnitGroup(false);
        GetUnitGroup("G_detectorDummies_Ivanhoe").ShowUnitGroup(false);
    }

    /// <summary>
    /// Keeps only one of the two Ivanhoe ship units and configures Player2's artillery support with
    /// the matching cannon array: the challenge-mode pair when the current challenge is
    /// ChallengeType.First, and the normal pair otherwise.
    /// </summary>
    private void InitChallangeMode()
    {
        SetArtillerySupport(PlayerId.Player2, 100);

        UnitGroup ivanhoeGroup = GetUnitGroup("G_Ivanhoe");

        if (GetCurrentChallenge() == ChallengeType.First)
        {
            RemoveUnit(ivanhoeGroup.GetUnitByName("Hms_Ivanhoe"));
            ConfigureArtillerySupport(PlayerId.Player2, 1000, 2, navalCannonsChallangeMode);

        }
        else
        {
            RemoveUnit(ivanhoeGroup.GetUnitByName("Hms_Ivanhoe_ChallangeMode"));
            ConfigureArtillerySupport(PlayerId.Player2, 1000, 2, navalCannons);
        }
    }

    /// <summary>
    /// Starts the opening cutscene: the camera follows the core units whose names contain
    /// "CameraSnap", then timers start the unit movement after 4 seconds and the commander chatter
    /// after 10.
    /// </summary>
    private void InitStartingCutScene()
    {
        EnableCameraCutsceneMode();

        cutsceneCamera.ZoomTo(0.0f, 0.0f);
        cutsceneCamera.TurnTo(-100.0f, 0.0f);

        List<ServerUnit> cameraSnapUnits = new List<ServerUnit>();

        foreach(ServerUnit unit in GetUnitGroup("G_player1_Core").units )
        {
            if(unit.name.Contains("CameraSnap"))
            {
               cameraSnapUnits.Add(unit);
            }
        }

        cutsceneCamera.FollowUnits(cameraSnapUnits, 0.0f);

        StartTimer("StartingCutScene_MoveUnits", 4.0f);
        StartTimer("StartingCutScene_StartingChatters", 10f);
    }

    /// <summary>
    /// Counts server updates in blocks of 20. Each full block first uses up animationFadingTime,
    /// five blocks at the start, and after that adds one to missionTimerSec.
    /// </summary>
    protected override void OnServerUpdate()
    {
        serverFrameCount++;

        if (serverFrameCount % 20ul == 0)
        {
            serverFrameCount = 0;

            if(animationFadingTime > 0)
            {
                animationFadingTime--;
            }
            else
            {
                missionTimerSec++;
            }
            
        }
    }

    private void CreateNextObjective()
    {
        InitStartingCutScene();
    }

    /// <summary>
    /// Ends the opening cutscene: zooms and turns the camera over 10 seconds and gives the core
    /// group to Player1. When the zoom completes it leaves cutscene mode and starts
    /// "CreateFirstObjective" 1.5 seconds later.
    /// </summary>
    private void StartingCutSceneTriggerFinalCameraTurn()
    {
        if(cutSceneStartingTurnTriggered)
        {
            return;
        }

        cutSceneStartingTurnTriggered = true;
        float turnTime = 10f; 

        cutsceneCamera.ZoomTo(1.0f, turnTime, delegate
        {
            DisableCameraCutsceneMode();
            StartTimer("CreateFirstObjective", 1.5f);
            return;
        });

        cutsceneCamera.TurnTo(0, turnTime);

        SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
    }

    /// <summary>
    /// Central timer dispatch. The naval strike runs as the cycle IVANHOE, then
    /// IVANHOE_ACTUAL_SHOOT, then IVANHOE_MARKER_DESTROY, then IVANHOE again. Both IVANHOE and
    /// IVANHOE_ACTUAL_SHOOT are ignored once victoryScene is set, which stops the cycle.
    /// </summary>
    internal override void OnTimerEnded(string timer)
    {
        if (timer == "IVANHOE" && !victoryScene)
        {
            // No visible target means IvanhoeShoot set no marker, so it tries again after
            // tryAgainTimer instead of waiting the full reshoot time.
            if (!IvanhoeShoot())
            {
                StartTimer("IVANHOE", tryAgainTimer);
            }
        }
        else if(timer == "IVANHOE_SHOOT_WARNINGCHATTER")
        {
            MissionChatter(Portrait.GE_Commander, "a1_ge02_cmdr09", 0f, 2.0f);
        }
        else if (timer == "IVANHOE_ACTUAL_SHOOT" && !victoryScene)
        {
            // Fires at the stored point and not at the unit's current position, so a unit that
            // moved away from the marker during the warning delay escapes the strike.
            CallArtilleryStrike(navalTargetPoint, navalTargetOrientation, PlayerId.Player2);
            StartTimer("IVANHOE_MARKER_DESTROY", 10);
        }
        else if (timer == "IVANHOE_MARKER_DESTROY")
        {
            RemoveArtilleryMarker();
            StartTimer("IVANHOE", ivanhoeReshootTime);
        }
        else if (timer == "disableObj1RetreatLoc")
        {
            DisableLocation("L_obj1_retreatLoc");
        }
        else if (timer == "disableObj2RetreatLoc")
        {
            DisableLocation("L_obj2_retreatLoc");
        }
        else if (timer == "a1_ge02_srgnt07")
        {
            MissionChatter(Portrait.GE_Sergeant, "a1_ge02_srgnt07");
        }
        else if (timer == "randomAirCraftEvent" && airCraftNeeded)
        {
            if (planeSent != 0)
            {
                // Values above 30 pick the tactical bomber and values up to 30 pick the bomber.
                // The switch only ever receives 0 or 1.
                int randomDeciderFighter = Kite.ServerRandom.Range(0, 101);

                ServerUnit plane;
                int routeIndex = 0;
                UnitPrototype planePrototype;

                switch (randomDeciderFighter > 30 ? 0 : 1)
                {
                    case 0:
                        planePrototype = germanTacbomber;
                        break;

                    case 1:
                        planePrototype = germanBomber;
                        break;

                    default:
                        planePrototype = germanTacbomber;
                        break;
                }

                routeIndex = Kite.ServerRandom.Range(1, 6);

                // The same route index picks both the spawn location and the matching "airEnd"
                // location. OnUnitEnteredLocation removes Player3 units that reach an "airEnd"
                // location.
                plane = CreateUnit(planePrototype, "L_player3_airCreation_" + routeIndex.ToString(), PlayerId.Player3);

                // A failure to look up the end location or to issue the move is only logged, so
                // the timer below is still restarted and the chain goes on.
                try
                {
                    Location loc = MonoBehaviourSingleton<GameLogic>.instance.GetLocation("L_player3_airEnd_" + routeIndex.ToString());

                    UnitCommand command = new UnitCommand(UnitCommandType.MoveToPoint);
                    command.targetPoint = loc.position;
                    command.flags = CommandFlags.Internal;
                    plane.ExecuteCommand(command);
                }
                catch (Exception e)
                {
                    Debug.LogError("Invalid parameters: CallAirStrike() " + e);
                }

                planeSent++;

                StartTimer("randomAirCraftEvent", Kite.ServerRandom.Range(30, 50));
            }
            else
            {
                StartAirPlaneFormation();
            }
        }
        else if (timer == "CreateFirstObjective")
        {
            CreateObjective<Addon1_GE02_OBJ1>("a1_ge02_obj01");
        }
        else if (timer == "CreateThirdObjective")
        {
            CreateObjective<Addon1_GE02_OBJ3>("a1_ge02_obj03");
        }
        else if(timer == "StartingCutScene_MoveUnits")
        {
            // Moves the core toward the starter location while the camera runs the first path and
            // then the second. The core arriving at L_obj1_CutScene_UnitsArrived can end the
            // cutscene.
            MoveToLocation("G_player1_Core", "L_player1_StarterLoc");
            cutsceneCamera.MoveOnPath("P_StartCamera_1", 1f, 4.0f, null, delegate
            {
                cutsceneCamera.MoveOnPath("P_StartCamera_2", 0f, 6.0f);
                return;
            });
        }
        else if (timer=="StartingCutScene_StartingChatters")
        {
            MissionChatter(Portrait.GE_Commander, "a1_ge02_cmdr01", 0f, 2.0f);
            MissionChatter(Portrait.GE_Commander, "a1_ge02_cmdr02", 0f, 0f);
        }
    }

    /// <summary>
    /// Sends three tactical bombers from start points 1 to 3, each flying to its matching end
    /// location. planeSent rises to 3, so later aircraft timers send single planes instead.
    /// </summary>
    private void StartAirPlaneFormation()
    {
        ServerUnit plane = null;

        for (int i = 1; i < 4; i++ )
        {
            plane = CreateUnit(germanTacbomber, "L_player3_startStuka_" + i.ToString(), PlayerId.Player3);

            try
            {
                Location loc = GetLocation("L_player3_startStuka_airEnd_" + i.ToString());

                UnitCommand command = new UnitCommand(UnitCommandType.MoveToPoint);
                command.targetPoint = loc.position;
                command.flags = CommandFlags.Internal;
                plane.ExecuteCommand(command);
            }
            catch (Exception e)
            {
                Debug.LogError("Invalid parameters: CallAirStrike() " + e);
            }
            planeSent++;
        }
        StartTimer("randomAirCraftEvent", Kite.ServerRandom.Range(30, 50));
    }

    /// <summary>
    /// The first Player1 unit to leave the starter zone disables the zone, so this runs once, and
    /// starts the first naval strike timer.
    /// </summary>
    internal override void OnUnitLeftLocation(string locationName, ServerUnit unit)
    {
        if (unit.state.player == PlayerId.Player1 && locationName == "L_player1_StarterZone")
        {
            DisableLocation("L_player1_StarterZone");
            StartTimer("IVANHOE", ivanhoeReshootTime);
        }
    }

    /// <summary>
    /// Only the first matching branch runs, so a retreating unit is never treated as a
    /// reinforcement or aircraft in the same call.
    /// </summary>
    internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (unit.unitGroup && retreatingTeams.Contains(unit.unitGroup) && locationName.Contains("retreatLoc"))
        {
            RemoveUnit(unit);
            if (unit.unitGroup.units.Count == 0)
            {
                retreatingTeams.Remove(unit.unitGroup);
            }
        }
        else if (unit.state.player == PlayerId.Player3 && locationName.Contains("airEnd"))
        {
            RemoveUnit(unit);
        }
        else if (unit.state.player == PlayerId.Player3 && unit.unitGroup && unit.unitGroup.name.Contains("Reinforcement") && locationName == "L_player1_StarterLoc")
        {
            // Hands a Player3 reinforcement group to Player1 when one of its units reaches the
            // starter location, and keeps the group so that the chatter's end can point the
            // minimap at it.
            SetPlayerForUnitGroup(unit.unitGroup.name, PlayerId.Player1);
            MissionChatter(Portrait.GE_Commander, "cmd_reinf");
            actualReinforcement = unit.unitGroup;
        }
        else if (MonoBehaviourSingleton<CameraControl>.instance.isInCutsceneMode && unit.unitGroup && unit.unitGroup.name == "G_player1_Core" && locationName == "L_obj1_CutScene_UnitsArrived")
        {
            DisableLocation(locationName);
            StartingCutSceneTriggerFinalCameraTurn();
        }
    }

    internal override void OnChatterEnded()
    {
        string currentChatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;

        // Marks the reinforcement on the minimap only if it still has active units when its
        // announcement ends, and clears it either way after marking.
        if (currentChatterCode == "cmd_reinf" && actualReinforcement != null && actualReinforcement.GetActiveUnitCount() > 0)
        {
            SendMinimapWarning(MinimapWarningType.POI, actualReinforcement.units[0].ServerPosition);
            actualReinforcement = null;
        }
        // The end of the second opening chatter is the other way to end the cutscene, besides the
        // core group arriving. The flag makes whichever comes first the only one that counts.
        if (currentChatterCode == "a1_ge02_cmdr02")
        {
            StartingCutSceneTriggerFinalCameraTurn();
        }
    }

    /// <summary>
    /// Removes any earlier marker before drawing a new one, so at most one naval target marker set
    /// exists. The target point and flag are stored even when no objective is active, so the marker
    /// can be drawn later.
    /// </summary>
    internal void AddArtilleryMarker(Vector3 position)
    {
        RemoveArtilleryMarker();
        artilleryMarkerSet = true;
        navalTargetPoint = position;

        if (actualObjective != null)
        {
            navalCannonTargetMarkers = actualObjective.AddArtilleryMarker((position), 0.0f, PlayerId.Player2, MarkerType.SkullRed, MarkerSize.Large, MarkerType.SkullRed, MarkerSize.Small, true);
        }
        else
        {
            Debug.LogError("There is no objective active at the moment.");
        }
    }

    /// <summary>
    /// Does nothing unless a marker was set. Otherwise it destroys every non-null marker and clears
    /// both the array and the flag.
    /// </summary>
    internal void RemoveArtilleryMarker()
    {
        if (artilleryMarkerSet)
        {
            if (navalCannonTargetMarkers != null && navalCannonTargetMarkers.Length > 0)
            {
                for (int c = navalCannonTargetMarkers.Length - 1; c >= 0; c--)
                {
                    if (navalCannonTargetMarkers[c] != null)
                    {
                        navalCannonTargetMarkers[c].Destroy();
                    }
                }
                navalCannonTargetMarkers = null;
            }
            artilleryMarkerSet = false;
        }
    }

    /// <summary>
    /// Redraws an existing naval marker on the newly activated objective. AddArtilleryMarker first
    /// destroys the markers that belonged to the previous one.
    /// </summary>
    internal void OnObjectiveActivated(Objective objective)
    {
        actualObjective = objective;

        if (artilleryMarkerSet)
        {
            AddArtilleryMarker(navalTargetPoint);
        }
    }

    /// <summary>
    /// Sorts naval strike candidates so the most valuable targets come first.
    /// </summary>
    private class UnitComparer : IComparer<ServerUnit>
    {
        public UnitComparer()
        {
        }

        /// <summary>
        /// Ordering rule: armor first, then vehicles, then higher front armor, then lower hp. Each
        /// check is applied in both directions, so Compare(a, b) and Compare(b, a) agree.
        /// </summary>
        public int Compare(ServerUnit unit, ServerUnit otherUnit)
        {
            if (unit.prototype.type == UnitType.Armor && otherUnit.prototype.type != UnitType.Armor)
            {
                return -1;
            }

            if (otherUnit.prototype.type == UnitType.Armor && unit.prototype.type != UnitType.Armor)
            {
                return 1;
            }

            if (unit.prototype.type == UnitType.Vehicle && otherUnit.prototype.type != UnitType.Vehicle)
            {
                return -1;
            }

            if (otherUnit.prototype.type == UnitType.Vehicle && unit.prototype.type != UnitType.Vehicle)
            {
                return 1;
            }

            if (unit.prototype.frontArmor > otherUnit.prototype.frontArmor)
            {
                return -1;
            }

            if (unit.prototype.frontArmor < otherUnit.prototype.frontArmor)
            {
                return 1;
            }

            // The final tie-break is ascending hp, so with equal type and front armor a unit with
            // 40 hp comes before one with 90.
            return unit.state.hp.CompareTo(otherUnit.state.hp);
        }
    }

    /// <summary>
    /// Collects living units of the given player that Player2 can see and that are infantry or
    /// ground vehicles, excluding neutral targets and supply depots. It sorts them with
    /// UnitComparer and picks randomly among the first few. Returns null when there are none.
    /// </summary>
    private ServerUnit GetRandomVisibleCoreUnit(PlayerId player)
    {
        List<ServerUnit> candidates = new List<ServerUnit>();

        foreach (ServerUnit current in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
        {
            if (!current.isDead)
            {
                if (current.state.player == player)
                {
                    if (!current.IsNeutralTarget())
                    {
                        if (!current.IsSupplyDepot())
                        {
                            if (current.IsVisible(PlayerId.Player2))
                            {
                                if (current.IsInfantry() || current.IsGroundVehicle())
                                {
                                    candidates.Add(current);
                                }
                            }
                        }
                    }
                }
            }
        }

        IComparer<ServerUnit> comparer = new UnitComparer();
        candidates.Sort(comparer);

        if (candidates.Count == 0)
        {
            return null;
        }

        // The upper bound is capped at 3, so the pick stays among the top of the sorted list. With
        // a single candidate the range is (0, 1).
        int pick = Kite.ServerRandom.Range(0, Mathf.Min(3, candidates.Count));

        return candidates[pick];
    }

    /// <summary>
    /// Marks a target and schedules the strike, returning false when nothing is visible so that the
    /// caller can retry. The first call that finds a target also schedules the one-time warning
    /// chatter 9 seconds later.
    /// </summary>
    private bool IvanhoeShoot()
    {
        ServerUnit unit = GetRandomVisibleCoreUnit(PlayerId.Player1);

        if (unit != null)
        {
            AddArtilleryMarker(unit.ServerPosition);
            PlayMissionSound(0);
            // The delay uses learningPlusTime before it is reduced, so the first strike comes 21
            // seconds after its marker.
            StartTimer("IVANHOE_ACTUAL_SHOOT", timeBeforeIvanhoeShoots + learningPlusTime);
            
            if (learningPlusTime > 0.0f)
            {
                learningPlusTime -= 2f;
            }

            if (!ivanhoeFirstShootWarningSaid)
            {
                StartTimer("IVANHOE_SHOOT_WARNINGCHATTER", 9f);
                ivanhoeFirstShootWarningSaid = true;
            }
            return true;
        }
        return false;
    }
}
