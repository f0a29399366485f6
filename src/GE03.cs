/*
 * Sets up the GE03 mission and drives its intro, convoys and tutorials. At start it sets teams,
 * nations and countries, then runs a one-second clock from the server update. Early ticks hide the
 * core and the three convoy groups under Player3, hitch each convoy's trucks to their towed units,
 * and at obj1StartSec start a chatter chain. OnChatterEnded walks startState through that chain,
 * returns the core to Player1 and creates GE03_Obj1. Convoys reaching L_convoy_sensor pass to
 * Player1. Wipe-out and death events set the flags GE03_Obj1 polls and release G_fuelReinf.
 */
using UnityEngine;
using Kite;
using System.Linq;

public class GE03 : Mission
{
    /// <summary>
    /// The prototype GE03_Obj1 uses to find Player1 supply trucks to top up with fuel.
    /// </summary>
    public UnitPrototype        supplyTruck;
    internal UnitGroup          towed1Group;
    internal UnitGroup          towed2Group;
    internal UnitGroup          towed3Group;
    /// <summary>
    /// Incremented on each server update and reset on every 20th, so it rests between 0 and 19;
    /// missionTimerSec counts those 20-frame steps as seconds.
    /// </summary>
    internal ulong              serverFrameCount = 0;
    internal ulong              missionTimerSec = 0;
    internal UnitGroup          firstMatildaGroup;
    internal bool               singleMatildaDied = false;
    /// <summary>
    /// The wipe flags below are read by GE03_Obj1 to decide its success.
    /// </summary>
    internal bool               convoy1Arrived = false;
    internal bool               fuelReinfWiped = false;
    internal bool               fuelDefWiped = false;

    private UnitGroup           fuelDefGroup;
    private UnitGroup           arrivedGroup;
    private UnitGroup           coreGroup;
    private ServerUnit          tempTruck;
    private ServerUnit          tempTowed;
    private bool                convoy2Arrived = false;
    private bool                convoy3Arrived = false;
    private bool                fuelReinfSent = false;
    private bool                tutorialTowing = false;
    /// <summary>
    /// Starting fuel defender count, kept at least 1 so the ratio in OnUnitDied never divides by
    /// zero.
    /// </summary>
    private int                 origFuelDefNum = 0;
    
    /// <summary>
    /// 0 before the intro, 1 to 3 during the chatter chain, 4 once GE03_Obj1 exists.
    /// </summary>
    private int                 startState = 0;
    /// <summary>
    /// missionTimerSec when the first convoy arrived; 0 means it has not arrived yet.
    /// </summary>
    private ulong               tutorialTowedArrived = 0;
    private ulong               obj1StartSec;

    private bool                tutorialGrenadeEnabled = false;
    private bool                tutorialGrenadeUsed = false;

    private bool                towTutorialStarted = false;
    private bool                grenadeTutorialStarted = false;
    private int                 tutorialWipedCount = 0;
    // Methods --------------------------------------------------------
    internal override void OnStart ()
    {
        // Time
        year = 1940;
        month = 5;	// May 1940

        // Thresholds
        secondStarThreshold = 5000;
        thirdStarThreshold  = 10000;
        
        // Time
        obj1StartSec = MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 4;

        // Player 1 team 
        SetPlayerTeam (PlayerId.Player1, TeamId.Team1);
        SetPlayerTeam (PlayerId.Player2, TeamId.Team2);
        SetPlayerTeam (PlayerId.Player3, TeamId.Team1);
        SetPlayerTeam (PlayerId.Player4, TeamId.Team2);

        // Nation (for medal ratings)
        SetPlayerNation (PlayerId.Player1, Nation.German);
        SetPlayerNation (PlayerId.Player2, Nation.Allied);
        SetPlayerNation (PlayerId.Player3, Nation.German);
        SetPlayerNation (PlayerId.Player4, Nation.Allied);

        SetPlayerCountry (PlayerId.Player1, Country.Germany);
        SetPlayerCountry (PlayerId.Player2, Country.France);
        SetPlayerCountry (PlayerId.Player3, Country.Germany);
        SetPlayerCountry (PlayerId.Player4, Country.GreatBritain);

        // Groups
        coreGroup        = GetUnitGroup ("G_player1_Core");
        fuelDefGroup     = GetUnitGroup ("G_fuelDefenders");
        firstMatildaGroup= GetUnitGroup ("G_1st_matII");
        towed1Group      = GetUnitGroup ("G_towedReinf1");
        towed2Group      = GetUnitGroup ("G_towedReinf2");
        towed3Group      = GetUnitGroup ("G_towedReinf3");
        arrivedGroup     = GetUnitGroup ("G_arrived");

        // Tutorial
        MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent (TutorialServerEventType.SkillUsed);
        // Tutorial - Grenade (2.5.3)
        tutorialGrenadeEnabled = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable (PlayerId.Player1,SkillType.HandGrenade);

        // GB attackers
        for (int i=1; i<=10;i++)
        	ShowUnitGroup ("G_gb_attack"+i, false);

        // == Fuel
        origFuelDefNum = fuelDefGroup.GetActiveUnitCount();
        // If the group starts empty, the ratio is 0 over 1, so the first unit death anywhere
        // releases the fuel reinforcements.
        if (origFuelDefNum==0)
            origFuelDefNum = 1;
        
        // Challenge - elite
		if (GetCurrentChallenge ()==ChallengeType.First)
		{
			// Requires each G_gb_attack group to hold at least one unit; only its first unit gets
			// an elite crew.
			GetUnitGroup ("G_gb_attack1").units[0].crewManager.SetEliteCrew(true);
			GetUnitGroup ("G_gb_attack2").units[0].crewManager.SetEliteCrew(true);
			GetUnitGroup ("G_gb_attack3").units[0].crewManager.SetEliteCrew(true);
			GetUnitGroup ("G_gb_attack4").units[0].crewManager.SetEliteCrew(true);
			GetUnitGroup ("G_gb_attack5").units[0].crewManager.SetEliteCrew(true);
			GetUnitGroup ("G_gb_attack6").units[0].crewManager.SetEliteCrew(true);
			GetUnitGroup ("G_gb_attack7").units[0].crewManager.SetEliteCrew(true);
			GetUnitGroup ("G_gb_attack8").units[0].crewManager.SetEliteCrew(true);
			GetUnitGroup ("G_gb_attack9").units[0].crewManager.SetEliteCrew(true);
			GetUnitGroup ("G_gb_attack10").units[0].crewManager.SetEliteCrew(true);
		}
		
        // Stays hidden until OnUnitDied sees the fuel defenders fall below 80 percent.
        ShowUnitGroup ("G_fuelReinf", false);
    }
    
    protected override void OnServerUpdate ()
    {
        serverFrameCount++;
        
        // For example, frames 1 to 19 only count up; on frame 20 the counter returns to 0 and one
        // second is added.
        if (serverFrameCount % 20 == 0)
        {
            serverFrameCount = 0;
            missionTimerSec++;
            
            // The first second hides the groups; hitching waits for the second tick.
            if (missionTimerSec==1)
            {
                // Hide towed group as towed because of the unhitched carrier
                SetPlayerForUnitGroup (towed1Group, PlayerId.Player3); // Player3 = Hidden player
                SetPlayerForUnitGroup (towed2Group, PlayerId.Player3); // Player3 = Hidden player
                SetPlayerForUnitGroup (towed3Group, PlayerId.Player3); // Player3 = Hidden player
                
                if (startState ==0)
                    SetPlayerForUnitGroup (coreGroup, PlayerId.Player3); // Player3 = Hidden player
            }
            else if (missionTimerSec == 2 )
            {
                // Recall units from start
				if (startState ==0)
					MoveToLocation ("G_player1_Core", "L_start", MoveMode.Directional | MoveMode.EdgeWalk);
                // Hitch towed group
				// Convoy 1
				for (int i=1; i<6; i++)
				{
					tempTruck = towed1Group.GetUnitByName ("ge_truck1" + i);   // name string is equal in all matchX-es
					tempTowed = towed1Group.GetUnitByName ("ge_towed1" + i);
					Hitch (tempTruck, tempTowed, HitchOptions.TeleportTrailer);
				}
				// Convoy 2
				for (int i=1; i<4; i++)
				{
					tempTruck = towed2Group.GetUnitByName ("ge_truck2" + i);   // name string is equal in all matchX-es
					tempTowed = towed2Group.GetUnitByName ("ge_towed2" + i);
					Hitch (tempTruck, tempTowed, HitchOptions.TeleportTrailer);
				}
				// Convoy 3
				for (int i=1; i<4; i++)
				{
					tempTruck = towed3Group.GetUnitByName ("ge_truck3" + i);   // name string is equal in all matchX-es
					tempTowed = towed3Group.GetUnitByName ("ge_towed3" + i);
					Hitch (tempTruck, tempTowed, HitchOptions.TeleportTrailer);
				}
            }
            
            // Exact equality, so the intro starts on one tick only; startState 1 also keeps it
            // from restarting.
            if (startState==0 && missionTimerSec == obj1StartSec)
            {
                startState = 1;
                MissionChatter (Portrait.GE_Commander, "ge03_cmdr01");
            }
			// need delay so towed do not arrive at same frame
			if (tutorialTowedArrived != 0 && !tutorialTowing && tutorialTowedArrived+60 <= missionTimerSec){
					tutorialTowing = true;
					MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("TowRelease", "ge03_towing");
					towTutorialStarted = true;
			}
        }
    }
    
    /// <summary>
    /// Moves on at every chatter end while startState is 1 to 3, without checking the chatter code.
    /// </summary>
    internal override void OnChatterEnded ()
    {
        if (startState == 1)
        {
            startState = 2;
            MissionChatter (Portrait.GE_TkCmdr, "ge03_tkcmdr01");
        }
        else if (startState == 2)
        {
            startState = 3;
			// Hands the core group back to Player1 after the Player3 hold from the first second.
			SetPlayerForUnitGroup (coreGroup, PlayerId.Player1);
            MissionChatter (Portrait.GE_Commander, "ge03_cmdr02");
        }
        else if (startState == 3)
        {
            startState = 4;
            CreateObjective<GE03_Obj1> ("ge03_obj01");
        }
    }

	internal override void OnTutorialServerEventExecuteCommand (TutorialServerEventType type, ServerUnit unit, UnitCommandType commandType)
	{
		// Tow or unhitch order used
		if (type == TutorialServerEventType.SkillUsed && unit.state.player==PlayerId.Player1 &&
			(commandType == UnitCommandType.UnTow || commandType == UnitCommandType.Tow))
			tutorialTowing = true;

		// Tutorial - Grenade
		else if (type == TutorialServerEventType.SkillUsed && unit.state.player==PlayerId.Player1 &&
			(commandType == UnitCommandType.AttackGroundWithGrenade || commandType == UnitCommandType.AttackUnitWithGrenade))
			tutorialGrenadeUsed = true;

		// eveything else: wait for another event
		else
			MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent (TutorialServerEventType.SkillUsed);

	}


	// Tutorial - Grenade
	internal override void OnTutorialEvent(TutorialType type)
	{
		// Grenade - check popup is finished
		if (type == TutorialType.TutorialPopupEnded && towTutorialStarted) {
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TowRelease, false, 20f);
			towTutorialStarted = false;
		}

		if (type == TutorialType.TutorialPopupEnded && grenadeTutorialStarted) {
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipSkillHardcoreNoHatch, false, 20f);
			grenadeTutorialStarted = false;
		}
	}

	internal override void OnUnitGroupWipedOut (UnitGroup unitgroup)
	{
		// Check for the defenders outside and the single Matilda unit
		if (!fuelDefWiped && unitgroup == fuelDefGroup) {
			fuelDefWiped = true;
		}
		
		// This group is matched by name, since no field holds it.
		if (!fuelReinfWiped && unitgroup.name == "G_fuelReinf")
			fuelReinfWiped = true;

		if (!singleMatildaDied && unitgroup == firstMatildaGroup)
			singleMatildaDied = true;

		// Tutorial - Grenade
		tutorialWipedCount ++;

		if (tutorialGrenadeEnabled && !tutorialGrenadeUsed && tutorialWipedCount == 2) {
			tutorialGrenadeUsed = true;

			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("TipSkillHardcoreNoHatch", "gen_ge_grenade");
			grenadeTutorialStarted = true;
		}
	}
	
	internal override void OnUnitEnteredLocation (string locationName, ServerUnit unit)
	{
		if (unit.state.player==PlayerId.Player1 && locationName=="L_backStab")
		{
	        // The backstab ambush is launched at most once.
	        DisableLocation ("L_backStab");
			AttackMoveToLocation ("G_backStabber", "L_backStab", MoveMode.Normal);
		}
		if (unit.unitGroup && locationName == "L_convoy_sensor"){
			// Each convoy is taken over once, guarded by its arrived flag, and only while Player3
			// still owns it.
			if (unit.state.player==PlayerId.Player3 && unit.unitGroup == towed1Group)
			{
				if (!convoy1Arrived)
				{
					convoy1Arrived = true;
					foreach(var u in towed1Group.units)
					{
						// Arrival clears critical-hit immunity and the auto-unload block on every
						// convoy unit before Player1 takes it and it merges into G_arrived.
						u.state.isImmuneToCritical = false;
						u.state.blockedAutoUnload = false;
					}
					SetPlayerForUnitGroup (towed1Group, PlayerId.Player1);
					MoveUnitsToAnotherGroup (towed1Group, arrivedGroup);
					MissionChatter (Portrait.GE_Commander, "cmd_reinf");
					SendMinimapWarning (MinimapWarningType.Reinforcement,"L_convoy_sensor");
					// Only the first convoy's arrival starts the tow tutorial delay.
					tutorialTowedArrived = missionTimerSec;
				}
			}
			else if (unit.state.player==PlayerId.Player3 && unit.unitGroup == towed2Group)
			{
				if (!convoy2Arrived)
				{
					convoy2Arrived = true;
					foreach(var u in towed2Group.units)
					{
						u.state.isImmuneToCritical = false;
						u.state.blockedAutoUnload = false;
					}
					SetPlayerForUnitGroup (towed2Group, PlayerId.Player1);
					MoveUnitsToAnotherGroup (towed2Group, arrivedGroup);
					MissionChatter (Portrait.GE_Commander, "cmd_reinf");
					SendMinimapWarning (MinimapWarningType.Reinforcement,"L_convoy_sensor");
				}
			}
			else if (unit.state.player==PlayerId.Player3 && unit.unitGroup == towed3Group)
			{
				if (!convoy3Arrived)
				{
					convoy3Arrived = true;
					foreach(var u in towed3Group.units)
					{
						u.state.isImmuneToCritical = false;
						u.state.blockedAutoUnload = false;
					}
					SetPlayerForUnitGroup (towed3Group, PlayerId.Player1);
					MoveUnitsToAnotherGroup (towed3Group, arrivedGroup);
					MissionChatter (Portrait.GE_Commander, "cmd_reinf");
					SendMinimapWarning (MinimapWarningType.Reinforcement,"L_convoy_sensor");
				}

			}
		}

	}

	internal override void OnUnitDied (ServerUnit unit)
	{
		// Fuel defenders reduced to 80% => send reinf
		if (!fuelReinfSent && ((float)fuelDefGroup.GetActiveUnitCount() / (float)origFuelDefNum < 0.8f)) {
			fuelReinfSent = true;
			ShowUnitGroup ("G_fuelReinf", true);
			AttackMoveToLocation ("G_fuelReinf", "L_fuelReinf", MoveMode.EdgeWalk);
		}
	}
}
