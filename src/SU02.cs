/*
 * Drives mission SU02, a 1941 Soviet assault against German forces. Player3 is a Soviet ally on
 * Player1's team. On start it hides the later-stage groups, parks every player1 group under
 * Player3 and starts the enemy patrols. A frame counter paces a short intro, after which the
 * commander's opening chatters play. Core control passes to Player1 when su02_cmdr01 ends, and the
 * first objective is created when su02_cmdr03 ends. Reinforcement groups change owner as they
 * reach their arrival locations. The remaining handlers each fire a gameplay tip once, either on a
 * tutorial server event or when a unit enters a tutorial location.
 */
using System;
using System.Linq;
using UnityEngine;

public class SU02 : Mission
{
    /// <summary>
    /// Counts server frames but is reset to 0 each time it reaches a multiple of 20, so it only
    /// ever runs from 0 to 19.
    /// </summary>
    internal UInt64 serverFrameCount;
    internal UInt64 missionTimerSec;
    /// <summary>
    /// Intro countdown, in 20-frame ticks. After 5 ticks the core group is moved in, and only then
    /// does missionTimerSec start counting.
    /// </summary>
    private int animationFadingTimer = 5;

    internal int objstate;
    internal bool isControllerUsed;

    private bool tutorialTrench;
    
    public UnitPrototype pzIID;
    public UnitPrototype pzIIIJ;
    public UnitPrototype pzIVD;
    public UnitPrototype transporter;
    public UnitPrototype sdkfz251;
	public UnitPrototype bm13;
	
	internal UnitGroup Patrol1;
	internal UnitGroup Patrol2;
	internal UnitGroup Patrol3;
	internal UnitGroup Patrol4Vehicle;
	internal ServerUnit supplyCar;
	
	internal ServerUnit leftFrontWalker;
	internal ServerUnit obj3supply;

    internal UnitGroup actualReinforcement;

    internal bool formationUsed;
    internal bool tutorialGrenadeEnabled;
    internal bool tutorialGrenadeUsed;

    /// <summary>
    /// Counts every wiped group of any side. The grenade tip fires on exactly the second one.
    /// </summary>
    internal int tutorialWipedCount;

    internal override void OnStart()
    {
        year = 1941;
        month = 2;

		secondStarThreshold = 22500;
		thirdStarThreshold = 28000;
        SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
		
        SetPlayerNation(PlayerId.Player1, Nation.Russian);
        SetPlayerNation(PlayerId.Player2, Nation.German);
        SetPlayerNation(PlayerId.Player3, Nation.Russian);
		
        SetPlayerCountry(PlayerId.Player1, Country.SovietUnion);
        SetPlayerCountry(PlayerId.Player2, Country.Germany);
        SetPlayerCountry(PlayerId.Player3, Country.SovietUnion);

        // A name can match several of these substrings; it is then simply hidden more than once.
        foreach (var group in GameLogic.instance.unitGroups.Values)
        {
            if (group.name.Contains("obj2"))
            {
                group.ShowUnitGroup(false);
            }

            if (group.name.Contains("obj3"))
            {
                group.ShowUnitGroup(false);
            }

            if (group.name.Contains("klin"))
            {
                group.ShowUnitGroup(false);
            }

            if (group.name.Contains("obj4"))
            {
                group.ShowUnitGroup(false);
            }

            if (group.name.Contains("obj5"))
            {
                group.ShowUnitGroup(false);
            }
        }

        supplyCar = GetUnitByName("GE_supplyCar");
        // The supply car is deactivated at start, before any objective references it.
        supplyCar.SetActive(false);

		TeleportGroupInUnit("G_obj1_right_2_house", GetUnitByName("rightHouse_1"), false);
		
		UnitGroup requisitionGroup = GetUnitGroup("G_player1_Support");
        // The TeleportTrailer option places the 122mm gun behind its transport so the two start
        // hitched together.
        Hitch(requisitionGroup.GetUnitByName("SU_transport_T"), requisitionGroup.GetUnitByName("SU_122mm_M1938_T"), HitchOptions.TeleportTrailer);

        SkillSystem.instance.InitSkills();

        // All player1 groups start under the allied Player3 and are handed to Player1 later: the
        // core after su02_cmdr01, and each reinforcement on reaching a Reinforcement location.
        SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player1_Tank", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player1_Infantry", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player1_Support", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player1_Reinforcement_1", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player1_Reinforcement_2", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player1_Reinforcement_3", PlayerId.Player3);

        // Under the First challenge, BM-13 prototypes are stripped from every group whose name
        // contains "player1".
        if (GetCurrentChallenge() == ChallengeType.First)
        {
            foreach (var group in GameLogic.instance.unitGroups.Values)
            {
                if (group.name.Contains("player1"))
                {
                    challangeMadeOnGroup(group);
                }
            }
        }
        

        GetUnitGroup("G_player1_Reinforcement_1").ShowUnitGroup(false);
        GetUnitGroup("G_player1_Reinforcement_2").ShowUnitGroup(false);
        GetUnitGroup("G_player1_Reinforcement_3").ShowUnitGroup(false);

        Patrol1 = GetUnitGroup("G_patrol_1");
        Patrol2 = GetUnitGroup("G_patrol_2");
        Patrol3 = GetUnitGroup("G_patrol_3");
        Patrol4Vehicle = GetUnitGroup("G_patrol_4");

        leftFrontWalker = GetUnitByName("leftFrontWalker");
        obj3supply = GetUnitByName("obj3Supply");

        AttackMoveOnPath("G_patrol_1", "P_patrol_1", MoveMode.Patrol);
        AttackMoveOnPath("G_patrol_2", "P_patrol_2", MoveMode.Patrol);
        AttackMoveOnPath("G_patrol_3", "P_patrol_3", MoveMode.Patrol);

        MissionHelper.instance.EnableServerEvent(TutorialServerEventType.HelpProjectileShot);
        MissionHelper.instance.EnableServerEvent(TutorialServerEventType.FormationUsed);
        MissionHelper.instance.EnableServerEvent(TutorialServerEventType.SkillUsed);

        // The grenade tip is armed only if Player1's profile has the hand grenade skill.
        tutorialGrenadeEnabled = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(PlayerId.Player1, SkillType.HandGrenade);
    }

    protected override void OnServerUpdate()
    {
        serverFrameCount++;
        if (serverFrameCount % 20 == 0)
        {
            // Resetting here keeps the counter at 0 on every tick that SU02_Obj1 sees as a
            // multiple of 20.
            serverFrameCount = 0;

            if (animationFadingTimer > 0)
            {
                animationFadingTimer -= 1;
                if (animationFadingTimer == 0)
                {
                    // Trace: ticks 1 to 5 count the timer down from 5 to 0, and the fifth tick
                    // moves the core group.
                    MoveToLocation("G_player1_Core", "L_player1_Core", MoveMode.EdgeWalk);
                }
            }
            else
            {
                // Counting starts on tick 6, so missionTimerSec reaches 2 on tick 7.
                missionTimerSec++;
            }
            // The value stays at 2 for only one tick, so the three opening chatters are queued
            // once.
            if (missionTimerSec == 2)
            {
                MissionChatter(Portrait.SU_Commander, "su02_cmdr01", 0f, 2f, MissionVoiceMode.Normal);
                MissionChatter(Portrait.SU_Commander, "su02_cmdr02", 0f, 2f, MissionVoiceMode.Normal);
                MissionChatter(Portrait.SU_Commander, "su02_cmdr03", 0f, 2f, MissionVoiceMode.Normal);
            }
        }
    }

    internal override void OnTutorialServerEventExecuteCommand(TutorialServerEventType type, ServerUnit unit, UnitCommandType commandType)
    {
        // A grenade command by Player1 marks the grenade as used and returns early, skipping the
        // re-enable below.
        if (type == TutorialServerEventType.SkillUsed && (int)unit.state.player == (int)PlayerId.Player1)
        {
            if (commandType == UnitCommandType.AttackGroundWithGrenade || commandType == UnitCommandType.AttackUnitWithGrenade)
            {
                tutorialGrenadeUsed = true;
                return;
            }
        }

        // Any other event, player or command re-enables the SkillUsed server event.
        MissionHelper.instance.EnableServerEvent(TutorialServerEventType.SkillUsed);
    }

    internal override void OnTutorialEvent(TutorialType type)
    {
        if (type == TutorialType.TutorialPopupEnded)
        {
            // The hardcore hatch tip follows directly after any tutorial popup ends.
            MissionHelper.instance.StartTutorial(TutorialType.TipSkillHardcoreNoHatch, false, 20f);
        }
    }

    internal override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        tutorialWipedCount++;

        if (tutorialGrenadeEnabled && !tutorialGrenadeUsed && tutorialWipedCount == 2)
        {
            // Setting tutorialGrenadeUsed stops a repeat. The count also moves past 2, so this
            // branch cannot match again.
            tutorialGrenadeUsed = true;
            MissionHelper.instance.StartTutorialPopup("TipSkillHardcoreNoHatch", "gen_su_grenade");
        }
    }

	internal void challangeMadeOnGroup(UnitGroup unitGroup)
	{
		if (Mission.instance.GetCurrentChallenge() == ChallengeType.First)
		{
			// Walks the list from the end, so the indexes still to be visited stay valid if
			// removing a unit shrinks the list.
			for (int i = unitGroup.units.Count - 1; i >= 0; i--)
			{
                if (unitGroup.units[i].prototype == bm13)
                {
                    RemoveUnit(unitGroup.units[i]);
                }
			}
		}
	}
	
	internal override void OnSetControllerMode(bool state)
	{
		isControllerUsed = state;
	}

	internal override void OnUnitGotInCombat(ServerUnit unit)
	{
        // Fires once, for the first unit that fights from inside a trench (its ownerUnit is a
        // Trench).
        if (!tutorialTrench && unit.ownerUnit != null && unit.ownerUnit.GetUnitType() == UnitType.Trench)
        {
            tutorialTrench = true;
            MissionHelper.instance.StartTutorial(TutorialType.TrenchMidcore, false, 15f);
        }
    }

    internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (unit.state.player == PlayerId.Player3)
        {
            // The group must be a player1_Reinforcement group held by Player3, and the location
            // name must contain "Reinforcement". If two groups arrive before cmd_reinf ends, the
            // later one replaces actualReinforcement.
            if (unit.unitGroup && unit.unitGroup.name.Contains("player1_Reinforcement") && locationName.Contains("Reinforcement"))
            {
                SetPlayerForUnitGroup(unit.unitGroup.name, PlayerId.Player1);
                actualReinforcement = unit.unitGroup;
                MissionChatter(Portrait.SU_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
            }
        }

        if ((int)unit.state.player == (int)PlayerId.Player1 && locationName == "L_tutorial_enterBuilding")
        {
            MissionHelper.instance.StartTutorial(TutorialType.SendSoldierIntoHouseMidcore, false, 15f);
            // Disabling the location means the house tip is shown only once.
            DisableLocation("L_tutorial_enterBuilding");
        }
        if ((int)unit.state.player == (int)PlayerId.Player1 && locationName.Contains("denseForest"))
        {

            // All six dense forest trigger locations are disabled together, so entering any one of
            // them shows the tip a single time.
            DisableLocation("L_tutorial_denseForest_1");
            DisableLocation("L_tutorial_denseForest_2");
            DisableLocation("L_tutorial_denseForest_3");
            DisableLocation("L_tutorial_denseForest_4");
            DisableLocation("L_tutorial_denseForest_5");
            DisableLocation("L_tutorial_denseForest_6");
            MissionHelper.instance.StartTutorial(TutorialType.DenseForestHardcore, false, 15f);
        }

        if ((int)unit.state.player == (int)PlayerId.Player1 && locationName.Contains("FrontLineCombat"))
        {
            MissionHelper.instance.StartTutorial(TutorialType.FrontlineCombatGameplay, false, 15f);
            // SU02_Obj1 also disables these two locations once the matching enemy front is wiped
            // out.
            DisableLocation("L_tutorial_FrontLineCombat_1");
            DisableLocation("L_tutorial_FrontLineCombat_2");
        }

        if ((int)unit.state.player == (int)PlayerId.Player1 && locationName.Contains("LightForest"))
        {
            DisableLocation("L_tutorial_LightForest_1");
            DisableLocation("L_tutorial_LightForest_2");
            DisableLocation("L_tutorial_LightForest_3");
            DisableLocation("L_tutorial_LightForest_4");
            DisableLocation("L_tutorial_LightForest_5");
            MissionHelper.instance.StartTutorial(TutorialType.LightVegetationMidcore, false, 15f);
        }
    }

    internal override void OnTutorialServerEvent(TutorialServerEventType type, ServerUnit unit)
    {
        // The red flare tip reacts to a shot by the enemy Player2, not by Player1.
        if (type == TutorialServerEventType.HelpProjectileShot && unit.state.player == PlayerId.Player2)
        {
            MissionHelper.instance.DisableServerEvent(TutorialServerEventType.HelpProjectileShot);
            MissionHelper.instance.StartTutorial(TutorialType.RedFlairWarningGameplay, false, 15f);
        }

        if (type == TutorialServerEventType.AmmoLow && (int)unit.state.player == (int)PlayerId.Player1)
        {
            MissionHelper.instance.DisableServerEvent(TutorialServerEventType.AmmoLow);
            MissionHelper.instance.StartTutorial(TutorialType.AmmoLowHardcore, false, 15f);
        }
        if (type == TutorialServerEventType.FuelLow && unit.state.player == PlayerId.Player2)
        {
            MissionHelper.instance.DisableServerEvent(TutorialServerEventType.FuelLow);
            MissionHelper.instance.StartTutorial(TutorialType.FuelLowHardcore, false, 15f);
        }
        // The deflect tip fires for any player, without checking ownership.
        if (type == TutorialServerEventType.Deflect)
        {
            MissionHelper.instance.DisableServerEvent(TutorialServerEventType.Deflect);
            MissionHelper.instance.StartTutorial(TutorialType.DeflectHardcore, false, 15f);
        }
        if (type == TutorialServerEventType.FormationUsed)
        {
            // Read by SU02_Obj1 when its 60 timer ends, to decide whether the formation popup is
            // still needed.
            this.formationUsed = true;
        }
    }

    internal override void OnChatterEnded()
    {
        // Each branch reacts to the chatter that just finished, which chains the intro and
        // objective steps in playback order.
        string chatter = MissionHelper.instance.lastChatter.chatterCode;

        if (chatter == "su02_cmdr01")
        {
            SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
        }

        if (chatter == "su02_cmdr03")
        {
            CreateObjective<SU02_Obj1>("su02_obj01");
        }       
         
        if (chatter == "cmd_reinf")
        {
            // The warning points at the first unit's position, and only while the group still has
            // active units. Clearing actualReinforcement stops it from being sent again.
            if (actualReinforcement != null && actualReinforcement.GetActiveUnitCount(true, false) > 0)
            {
                SendMinimapWarning(MinimapWarningType.Reinforcement, actualReinforcement.units[0].ServerPosition);
                actualReinforcement = null;
            }
        }
    }
}
