/*
 * Runs the GE02 objectives as a chain of steps. GE02_Obj1b watches the two pontoon crossings. When
 * either side is done, it hands off to GE02_Obj1c_south or GE02_Obj1c_north, picked by the side
 * that finished. Each of those waits for its bunker to die and then creates GE02_Obj2. GE02_Obj2
 * tracks the three central bunkers and ends in ratings and victory. GE02_Obj3 runs alongside,
 * created from GE02_Obj1b's opening chatter. It succeeds when GE02_Obj1b sets the mission's
 * bridgeComplete flag and fails when every repair vehicle is lost. The objectives share state only
 * through the cast GE02 mission singleton, and each hand-off happens in OnChatterEnded once the
 * chatter queued on success finishes, so the chatter codes on both sides must match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Kite;

/// <summary>
/// Bridge step: opens with ford markers, the arrival of a reinforcement group and pontoon
/// tutorials, then polls both pontoon lists until one side is complete.
/// </summary>
[Serializable]
public class GE02_Obj1b : ObjectiveLogic
{
    private GE02            m;
    /// <summary>
    /// Set when a crossing is found complete; once either flag is true the polling stops, and
    /// OnChatterEnded reads both to pick the follow-up objective.
    /// </summary>
    private bool            southBridgeBuilt = false;
    private bool            northBridgeBuilt = false;
    private Marker          fordSouth;
    private Marker          fordNorth;
    private Marker          fordSouth2;
    private Marker          fordNorth2;
    /// <summary>
    /// Set by a Player1 DeployBridge command; it suppresses the bridgeBuilding tip popup.
    /// </summary>
    private bool            bridgeStarted;
    
    // Methods --------------------------------------------------------
    public override void OnStart ()
    {
        m = (GE02)MonoBehaviourSingleton<Mission>.instance;
        fordSouth   = objective.AddMarker ("L_FordSouth", MarkerType.Move);
        fordNorth   = objective.AddMarker ("L_FordNorth", MarkerType.Move);
        fordSouth2   = objective.AddMarker ("L_FordSouth2", MarkerType.Move);
        fordNorth2   = objective.AddMarker ("L_FordNorth2", MarkerType.Move);
        // GE02_Obj3 is created only when this chatter ends, in OnChatterEnded.
        MissionChatter (Portrait.GE_Commander, "ge02_cmdr08");

        // Intro Reinforcement
        GetUnitGroup ("G_player1_Reinforcement_1").ShowUnitGroup (true);
        MoveToLocation ("G_player1_Reinforcement_1", "L_Reinforcement_1", MoveMode.EdgeWalk);

        // Pontoons
        GetUnitGroup ("PontoonSouth").ShowUnitGroup (true);
        GetUnitGroup ("PontoonNorth").ShowUnitGroup (true);

        // Tutorial: bridge stuff
        MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent (TutorialServerEventType.SkillUsed);
        StartTimer ("HideDetectorDummies", 5f);
        // The PontoonBridgeLocation tip after 120 s is shown only if no Player1 unit has entered a
        // pontoonTutorial location by then.
        StartTimer ("PontoonBridgeLocation", 120f);

    }
    
    internal override void OnTutorialServerEventExecuteCommand (TutorialServerEventType type, ServerUnit unit, UnitCommandType commandType)
    {
        if (type == TutorialServerEventType.SkillUsed &&
            unit.state.player == PlayerId.Player1 &&
            commandType == UnitCommandType.DeployBridge)
        {
            // The event is not re-enabled on this branch, so reporting stops once the bridge
            // command is seen.
            bridgeStarted = true;
        }
        else
        {
            MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent (TutorialServerEventType.SkillUsed);
        }
    }

    public override void OnServerUpdate ()
    {
        // Polls on every 20th value of the mission's frame counter and only while no bridge is
        // recorded, so the success branch runs at most once.
        if (m.serverFrameCount% 20 == 0&&
        	!northBridgeBuilt && !southBridgeBuilt)
        {
	        // A side counts as complete when none of its pontoon units still reports a repairable
	        // bridge or a deployable pontoon; an empty list therefore counts as complete.
	        var southCompleted = true;
	        foreach (var u in m.pontoonSouth)
	        {
	            if (u.IsRepairableBridge () || u.IsDeployablePontoon ())
	                    southCompleted = false;
	        }
	        
	        var northCompleted = true;
	        foreach (var u in m.pontoonNorth)
	        {
	            if (u.IsRepairableBridge () || u.IsDeployablePontoon ())
	                    northCompleted = false;
	        }
	        
	        // Either crossing is enough: all four ford markers go, and bridgeComplete is published
	        // for GE02_Obj3, which succeeds as soon as it sees it.
	        if (northCompleted || southCompleted)
	        {
	            fordSouth.Destroy ();
	            fordNorth.Destroy ();
	            fordSouth2.Destroy ();
	            fordNorth2.Destroy ();
	            MissionChatter (Portrait.GE_Rifleman, "ge_rifle_generic11");
	            MissionChatter (Portrait.GE_Commander, "cmd_generic03", 1f);
	            MissionChatter (Portrait.GE_Commander, "ge02_cmdr06", 1f);
	            SetObjectiveSuccess ();
	            m.bridgeComplete = true;
	            // Both sides can complete in the same check, and then both flags are set.
	            if (northCompleted)
	            	northBridgeBuilt = true;
	            if (southCompleted)
	            	southBridgeBuilt = true;
	        }
	    }
    }

    public override void OnUnitEnteredLocation (string locationName, ServerUnit unit)
    {
        // The Contains match lets either the south or the north tutorial location trigger this.
        // Both are disabled together.
        if (unit.state.player == PlayerId.Player1 &&
            locationName.Contains ("pontoonTutorial"))
        {
            StartTimer ("bridgeBuilding", 60f);
            DisableLocation("L_pontoonTutorial_South");
            DisableLocation("L_pontoonTutorial_North");
            // Blocks the 120 s PontoonBridgeLocation tip in OnTimerEnded.
            m.tutorialPontoon = true;
        }
    }
    
    internal override void OnTutorialEvent (TutorialType type)
    {
        // TutorialType.BridgeLocationMidcore - wait for popup to finish 
        if (type == TutorialType.TutorialPopupEnded) {
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial (TutorialType.TipBridgeBuildMidcore, false, 30f);
        }

    }

    public override void OnTimerEnded (string timer)
    {
    	// The build tip appears only if no DeployBridge command came within 60 s of entering a
    	// pontoon tutorial location.
    	if (!bridgeStarted && timer == "bridgeBuilding")
    		MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("TipBridgeBuildMidcore", "ge02_bridge");
    	
    	if (timer == "HideDetectorDummies")
    		m.DeactivateBridgeDetectorDummies();
    	
    	if (!m.tutorialPontoon && timer== "PontoonBridgeLocation"){
    		MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial (TutorialType.BridgeLocationMidcore, false, 20f);
    		Debug.Log ( TutorialType.BridgeLocationMidcore.ToString() + " tutorial event happened.");

    	}
    }

    public override void OnChatterEnded ()
    {
        var code = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
        if (code== "ge02_cmdr06")
        {
        	// When both crossings completed in the same check, the south objective wins.
        	if (southBridgeBuilt)
            	CreateObjective<GE02_Obj1c_south> ("ge02_obj1c");
            else if (northBridgeBuilt)
            	CreateObjective<GE02_Obj1c_north> ("ge02_obj1c");
            	
        	DestroyObjective();
        }
        else if (code== "ge02_cmdr08")
        {
            // Starts the repair-vehicle objective at 0 of the mission's original count; GE02_Obj3
            // recounts the live vehicles in its own OnStart.
            CreateObjective<GE02_Obj3> ("ge02_obj_repairVehicle", 0, m.originalNumberOfRepairVehicles);
        }
    }

    // Skip objective
    public override void OnSkipObjective ()
    {
    	// Success is not set here; only the polling in OnServerUpdate can set it, once the south
    	// side reads as complete.
    	foreach (var u in m.pontoonSouth)
            u.state.hp = 1;
    }
}


/// <summary>
/// Follow-up when the south crossing was built. It raises level limits, starts three patrols,
/// brings in the second reinforcement group and waits for the mission's obj2BunkerSouth.
/// </summary>
[Serializable]
public class GE02_Obj1c_south : ObjectiveLogic
{
    private GE02                m;
    private Marker              bunkerSouth;
    /// <summary>
    /// 0 until the bunker dies, then 1. It keeps OnUnitDied and OnSkipObjective from repeating
    /// success.
    /// </summary>
    private int                 obj2c_south_State;

    // Methods --------------------------------------------------------
    public override void OnStart ()
    {
    	IncreaseLevelLimits();
    	AttackMoveOnPath ("G_patrol_2", "P_patrol_2", MoveMode.Patrol);
    	AttackMoveOnPath ("G_patrol_3", "P_patrol_6", MoveMode.Patrol);
    	AttackMoveOnPath ("G_patrol_4", "P_patrol_7", MoveMode.Patrol);
        m           = (GE02)MonoBehaviourSingleton<Mission>.instance;
    	bunkerSouth = objective.AddMarker ("L_SouthBunker", MarkerType.Destroy);

        GetUnitGroup ("G_player1_Reinforcement_2").ShowUnitGroup (true);
        MoveToLocation ("G_player1_Reinforcement_2", "L_Reinforcement_1",
                        MoveMode.Directional | MoveMode.EdgeWalk);
    }
    
    public override void OnServerUpdate ()
    {
        if (m.serverFrameCount% 20 == 0)
             {
            }
    }

    public override void OnUnitDied (ServerUnit unit)
    {
    	if (obj2c_south_State>0)
    		return;
    
        // Compared by reference against the unit the mission holds for this bunker.
        if (unit== m.obj2BunkerSouth)
        {
            SetObjectiveSuccess ();
            bunkerSouth.Destroy();
            obj2c_south_State = 1;
            MissionChatter (Portrait.GE_Commander, "ge02_cmdr05");
        }
    }

    public override void OnChatterEnded ()
    {
        var code = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
        // The bunker's death chatter leads on to GE02_Obj2 and ends this objective.
        if (code== "ge02_cmdr05")
        {
            CreateObjective<GE02_Obj2> ("ge02_obj02");
            DestroyObjective();
        }
    }
    
    // Skip objective
    public override void OnSkipObjective ()
    {
    	if (obj2c_south_State>0)
    		return;
    	
        // Success is not set here; only OnUnitDied sets it, once the bunker is reported dead.
        m.obj2BunkerSouth.state.hp = 0f;
    }
}

/// <summary>
/// North counterpart of GE02_Obj1c_south. It starts no patrols, marks L_NorthBunker and waits on
/// the mission's obj2BunkerNorth.
/// </summary>
[Serializable]
public class GE02_Obj1c_north : ObjectiveLogic
{
    private GE02                m;
    private Marker              bunkerNorth;
    private int                 obj2c_north_State;

    // Methods --------------------------------------------------------
    public override void OnStart ()
    {
    	IncreaseLevelLimits();
        m           = (GE02)MonoBehaviourSingleton<Mission>.instance;
    	bunkerNorth = objective.AddMarker ("L_NorthBunker", MarkerType.Destroy);

        GetUnitGroup ("G_player1_Reinforcement_2").ShowUnitGroup (true);
        MoveToLocation ("G_player1_Reinforcement_2", "L_Reinforcement_1",
                        MoveMode.Directional | MoveMode.EdgeWalk);
    }
    
    public override void OnServerUpdate ()
    {
        if (m.serverFrameCount% 20 == 0)
             {
            }
    }

    public override void OnUnitDied (ServerUnit unit)
    {
    	if (obj2c_north_State>0)
    		return;
    
        if (unit== m.obj2BunkerNorth)
        {
            SetObjectiveSuccess ();
            bunkerNorth.Destroy();
            MissionChatter (Portrait.GE_Commander, "ge02_cmdr05");
        }
    }

    public override void OnChatterEnded ()
    {
        var code = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
        // Same hand-off as the south variant: GE02_Obj2 is created and this objective ends.
        if (code== "ge02_cmdr05")
        {
            CreateObjective<GE02_Obj2> ("ge02_obj02");
            DestroyObjective();
        }
    }
    
    // Skip objective
    public override void OnSkipObjective ()
    {
    	if (obj2c_north_State>0)
    		return;
    
        m.obj2BunkerNorth.state.hp = 0f;
    }
}

/// <summary>
/// Central step. Marks the three central bunkers that still stand and sets success once all three
/// are dead. Every non-Dumb group is then made cowardly, and ratings and victory run after
/// ge02_cmdr02.
/// </summary>
[Serializable]
public class GE02_Obj2 : ObjectiveLogic
{
    private Marker          southBunker;
    private Marker          northBunker;
    private Marker          mainBunker;
    private GE02            m;
    private bool            everyBodyWiped;
    private int             obj2State;
    /// <summary>
    /// Holds the obj2_centralVillage groups that were alive at start; when the last one is wiped, a
    /// single commander line plays.
    /// </summary>
    private List<UnitGroup> centralVillageGroups;
    
    // Methods --------------------------------------------------------
    public override void OnStart ()
    {
        centralVillageGroups = new List<UnitGroup>();
        m = (GE02)MonoBehaviourSingleton<Mission>.instance;

        foreach (var pair in MonoBehaviourSingleton<GameLogic>.instance.unitGroups) {
	        var group = pair.Value;

	        // Only groups still holding active units at start are tracked.
	        if (group.isWipedOut || group.GetActiveUnitCount() == 0)
	            continue;
	        if (group.name.Contains("obj2_centralVillage"))
	            centralVillageGroups.Add(group);
	    }
    	
    	// A bunker already dead at start gets no marker.
    	if (m.obj3BunkerSouth != null && !m.obj3BunkerSouth.isDead)
    		southBunker = objective.AddMarker ("L_obj2_southBunker", MarkerType.Destroy);
    	if (m.obj3BunkerNorth != null && !m.obj3BunkerNorth.isDead)
    		northBunker = objective.AddMarker ("L_obj2_northBunker", MarkerType.Destroy);
    	if (m.obj3MainBunker != null && !m.obj3MainBunker.isDead)
    		mainBunker = objective.AddMarker ("L_obj2_mainBunker", MarkerType.Destroy, MarkerSize.Large);

        // Check if everything blown up
        isEveryBodyWiped ();

        //Tutorial
        MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent (TutorialServerEventType.AmmoLow);
        MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent (TutorialServerEventType.FuelLow);
    }
    
    public override void OnServerUpdate ()
    {
        if (m.serverFrameCount% 20 == 0)
             {
            }
    }

    public override void OnUnitDied (ServerUnit unit)
    {
    	if (obj2State>0)
    		return;
    
        // Three Bunkers in center of Texville
        if (unit == m.obj3BunkerSouth) {
            southBunker.Destroy ();
            isEveryBodyWiped ();
        }

        if (unit == m.obj3BunkerNorth) {
            northBunker.Destroy ();
            isEveryBodyWiped ();
        }

        if (unit == m.obj3MainBunker) {
            mainBunker.Destroy ();
	    	// Losing the main bunker makes the middle trench group surrender-prone even before the
	    	// other bunkers fall.
	    	GetUnitGroup ("G_obj2_trench_mid").surrenderCourage = UnitGroup.CourageLevel.Coward;
            isEveryBodyWiped ();
        }
    }

    private void isEveryBodyWiped ()
    {
        // The everyBodyWiped guard keeps the success, the chatter and the courage change to one
        // run.
        if (everyBodyWiped)
            return;

        if (m.obj3BunkerSouth.isDead && m.obj3BunkerNorth.isDead && m.obj3MainBunker.isDead) {
        	obj2State =1;
            SetObjectiveSuccess ();
            everyBodyWiped = true;
            MissionChatter (Portrait.GE_Commander, "ge02_cmdr02");
	        // Applies to every group except the Dumb type, whatever player owns it.
	        foreach (var pair in MonoBehaviourSingleton<GameLogic>.instance.unitGroups) {
		        var group = pair.Value;
				if (group.type != UnitGroup.UnitGroupType.Dumb)
					    group.surrenderCourage = UnitGroup.CourageLevel.Coward;
    		}
        }
    }

    public override void OnUnitGroupWipedOut (UnitGroup unitGroup)
    {
        // The Contains check ignores untracked groups, and Remove shrinks the list toward the
        // empty state that plays cmd_generic04.
        if (centralVillageGroups.Contains(unitGroup))
        {
            centralVillageGroups.Remove(unitGroup);
            if (centralVillageGroups.Count == 0)
            {
                MissionChatter(Portrait.GE_Commander, "cmd_generic04");
            }
        }
    }
    
    public override void OnChatterEnded ()
    {
        var code = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
        if (code== "ge02_cmdr02")
        {
            MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
            DestroyObjective();
        }
        // When ge02_srgnt03 ends, a point-of-interest warning marks L_village on the minimap.
        if (code == "ge02_srgnt03")
        {
        	SendMinimapWarning(MinimapWarningType.POI, "L_village");
        }
    }

    // Skip objective
    public override void OnSkipObjective ()
    {
    	if (obj2State>0)
    		return;
    	
        m.obj3BunkerSouth.state.hp = 0f;
        m.obj3BunkerNorth.state.hp = 0f;
        m.obj3MainBunker.state.hp = 0f;
    }
}

/// <summary>
/// Repair-vehicle objective. It counts live vehicles of the mission's repair prototype and shows
/// them against the original count. It warns through random sergeant lines about crewless vehicles,
/// fails 1.5 s after the last is lost, and succeeds once bridgeComplete turns true.
/// </summary>
[Serializable]
public class GE02_Obj3 : ObjectiveLogic
{
	private int                     numberOfRepairVehicles;
	/// <summary>
	/// Live repair vehicles; numberOfRepairVehicles moves with it, one decrement per removal.
	/// </summary>
	private List<ServerUnit>        repair;
	private GE02                    m;
	/// <summary>
	/// Armed by the repairVehicleCheck timer and cleared after a warning, so the first warning
	/// comes after 15 s and later ones at least 45 s apart.
	/// </summary>
	private bool                    repairWarning;

    // Methods --------------------------------------------------------
    public override void OnStart ()
    {
        repair = new List<ServerUnit>();
        m = (GE02)MonoBehaviourSingleton<Mission>.instance;

        // Counts only vehicles alive now, so the shown count can start below the original.
        foreach (var u in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
        {
            if (u.prototype == m.germanRepairVehicle && !u.isDead)
            {
                numberOfRepairVehicles++;
                repair.Add(u);
            }
        }

        StartTimer("repairVehicleCheck", 15f);

        UpdateObjectiveText ("ge02_obj_repairVehicle", numberOfRepairVehicles, m.originalNumberOfRepairVehicles);
    }
    
    public override void OnServerUpdate ()
    {
        // Checked on every server update, not only on polling frames.
        if (m.bridgeComplete)
        {
            SetObjectiveSuccess();
            UpdateObjectiveText ("ge02_obj_repairVehicle_final");
            DestroyObjective();
        }
        
        if (m.serverFrameCount% 20 == 0&& repairWarning)
        {
        	foreach (var u in repair){
        		// Stops at the first vehicle with no crew, so each check queues at most one line.
        		if (u.crewManager.units.Count<=0) {
        			// The suffix comes from ServerRandom.Range(0, 4); OnChatterEnded matches the
        			// shared prefix with Contains.
        			string msg = "ge02_srgnt_repairRand" + ServerRandom.Range (0, 4);
        			MissionChatter (Portrait.GE_Sergeant, msg);
        			repairWarning = false;
        			StartTimer("repairVehicleCheck", 45f);
        			break;
        		}
        	}
        }
    }

    public override void OnUnitDied (ServerUnit unit)
    {
        if (repair.Contains(unit))
        {
            repair.Remove(unit);
            // For example, with 2 of an original 3 alive, a loss passes 1 and 3 to the objective
            // text.
            numberOfRepairVehicles--;
            UpdateObjectiveText ("ge02_obj_repairVehicle", numberOfRepairVehicles, m.originalNumberOfRepairVehicles);
            if (repair.Count <= 0)
            {
                // Failure waits 1.5 s on the ObjectiveFailed timer instead of being set at once.
                StartTimer("ObjectiveFailed", 1.5f);
            }
        }
    }

    public override void OnTimerEnded (string timer)
    {
    	if (timer == "repairVehicleCheck") {
            repairWarning = true;
        }
        
    	if (timer == "ObjectiveFailed") {
            // Defeat itself comes only after this chatter ends, in OnChatterEnded.
            SetObjectiveFailed ();
            MissionChatter (Portrait.GE_Commander, "ge02_cmdr07");
        }
    }

    public override void OnChatterEnded ()
    {
        var code = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
        if (code== "ge02_cmdr07")
        {
            Defeat ();
            DestroyObjective ();
        }
        
        if (code.Contains ("ge02_srgnt_repairRand"))
        {
        	// Every crewless vehicle gets its own point-of-interest warning at its position.
        	foreach (var u in repair){
        		if (u.crewManager.units.Count<=0) {
					SendMinimapWarning (MinimapWarningType.POI, u.ServerPosition);
				}
			}
        }
    }
}
