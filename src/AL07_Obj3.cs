/*
 * Runs the mission objective to knock out three flak guns, while the player's core forces are held
 * back until a pontoon bridge is finished. OnStart brings in a reinforcement group and gives the
 * core and first reinforcement groups to Player3 as defenders; OnUnitEnteredLocation hands the new
 * group to Player1 when it arrives. OnServerUpdate polls the two repair units and the bridge ramp
 * every 20th frame. Bridge completion returns the held groups to Player1 as attackers and reveals
 * enemy groups. Flak losses update the shared m.aaAlive count, and at zero a chain of chatter ends
 * in OnChatterEnded, which creates AL07_Obj4; losing both repair units plays a chatter whose end
 * triggers Defeat.
 */
using System;
using UnityEngine;

[Serializable]
public class AL07_Obj3 : ObjectiveLogic
{
    /// <summary>
    /// One flag per flak gun, so a gun that is both abandoned and killed lowers m.aaAlive only
    /// once; OnUnitDied and OnUnitAbandoned both route into CheckFlakDisabled.
    /// </summary>
    private bool flak1Dead;
    private bool flak2Dead;
    private bool flak3Dead;
    /// <summary>
    /// Set when m.aaAlive reaches 0, so the success, marker removal and chatter in
    /// CheckFlakDisabled run once.
    /// </summary>
    private bool proceedChecked;
    private bool bridgeCompleted;
    private bool retreated;
    private bool repair1Sinked;
    private bool repair2Sinked;
    /// <summary>
    /// Keeps SetObjectiveFailed and its chatter from repeating on later polls while repairAlive
    /// stays at 0.
    /// </summary>
    private bool failedOnlyOnce;
    private bool stopped;

    private ServerUnit retreatingTank1;
    private ServerUnit retreatingTank2;
    private ServerUnit repair1;
    private ServerUnit repair2;

    /// <summary>
    /// Mission timer value recorded in OnStart; the one-time stop in OnServerUpdate fires once the
    /// timer is at least one past it.
    /// </summary>
    private ulong controlLostTime;
    private bool bridgeStarted;

    /// <summary>
    /// Cast from Mission.instance in OnStart, so every handler that reads m depends on OnStart
    /// having run first.
    /// </summary>
    AL07 m;

    /// <summary>
    /// Index 0 is the attack marker, destroyed when the last flak falls; index 1 is the move
    /// marker, destroyed when the bridge ramp is complete.
    /// </summary>
    private Marker[] markerObj3 = new Marker[2];

    /// <summary>
    /// Starts at 2 for the two repair units. Sinking is counted in OnServerUpdate and death in
    /// OnUnitDied, and the objective fails at 0. A unit that sinks and later dies before the bridge
    /// is complete is counted only once.
    /// </summary>
    private int repairAlive = 2;

    /// <summary>
    /// Lets the mud popup in OnUnitEnteredLocation show only the first time a Player1 unit enters
    /// L_Mud_Tutorial.
    /// </summary>
    private bool tutorialEnabled = true;

    public override void OnStart()
    {
        IncreaseLevelLimits();

        markerObj3[0] = objective.AddMarker("L_Obj3", MarkerType.Attack, MarkerSize.Large);
        markerObj3[1] = objective.AddMarker("L_Obj3_1", MarkerType.Move, MarkerSize.Large);
        ShowUnitGroup("G_p1_Reinf2");

        //show reinforcements
        MoveToLocation("G_p1_Reinf2", "L_Reinf2_Arrived", MoveMode.EdgeWalk);
        m = (AL07)Mission.instance;

        // Stays off until G_p1_Reinf2 reaches L_Reinf2_Arrived, where OnUnitEnteredLocation turns
        // it back on after handing that group to Player1.
        MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;

        // These two groups stay with Player3 until the bridge ramp reaches full hp, when
        // OnServerUpdate gives them back to Player1.
        SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);
        SetPlayerForUnitGroup("G_p1_Reinf1", PlayerId.Player3);

        controlLostTime = m.missionTimerSec;

        MoveCameraToLocation("L_Reinf2_Arrived");

        // Both tanks are looked up once here, and OnUnitGotInCombat later orders them to reverse.
        retreatingTank1 = GetUnitGroup("G_p2_Riverside_Coward1").GetUnitByName("tankToRetreat1");
        retreatingTank2 = GetUnitGroup("G_p2_Riverside_Coward1").GetUnitByName("tankToRetreat2");

        // OnServerUpdate reads the state of these two units directly on every poll, and OnUnitDied
        // matches deaths against the same two names.
        repair1 = GetUnitGroup("G_p1_Reinf2").GetUnitByName("US_repair");
        repair2 = GetUnitGroup("G_p1_Reinf2").GetUnitByName("US_repair (1)");

        // Each group lookup is checked for null before its units are set to Defensive, so a
        // missing group is skipped.
        if (GetUnitGroup("G_player1_Core") != null)
        {
            foreach (ServerUnit unit in GetUnitGroup("G_player1_Core").units)
            {
                unit.state.behaviour = UnitState.Behaviour.Defensive;
            }
        }

        if (GetUnitGroup("G_p1_Reinf1") != null)
        {
            foreach (ServerUnit unit in GetUnitGroup("G_p1_Reinf1").units)
            {
                unit.state.behaviour = UnitState.Behaviour.Defensive;
            }

        }
    }

    public override void OnUnitGotInCombat(ServerUnit unit)
    {
        // Only the first combat event from any unit in the riverside group counts; retreated makes
        // later events do nothing.
        if (!retreated && unit.unitGroup != null && unit.unitGroup.name == "G_p2_Riverside_Coward1")
        {
            retreated = true;
            // One command object goes to both tanks, and ForceReverse makes them back away to
            // L_Retreat.
            UnitCommand com = new UnitCommand(UnitCommandType.BackMoveToPoint, GetLocation("L_Retreat").position, 0f);
            com.reverseMode = ReverseMode.ForceReverse;
            retreatingTank1.ExecuteCommand(com);
            retreatingTank2.ExecuteCommand(com);
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        //storm zwei tanks, die die straße kontrollieren-> timer start
        if (wipedGroup.name == "G_p2_Riverside_FinalStand")
        {
            // Destroying this group starts a 60 second "buildBridge" timer and arms the SkillUsed
            // event, so a bridge deployment can be caught before OnTimerEnded shows the tip.
            MissionChatter(Portrait.US_Commander, "al07_cmdr11", 0, 2, MissionVoiceMode.Normal);
            StartTimer("buildBridge", 60);

            MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.SkillUsed);
        }

        if (wipedGroup.name == "G_p2_Riverside_Artillery")
        {
            // Wiping the riverside artillery reveals G_p1_Reinf4 and sends it in;
            // OnUnitEnteredLocation hands it to Player1 when it arrives.
            ShowUnitGroup("G_p1_Reinf4");
            MoveToLocation("G_p1_Reinf4", "L_Reinf4_Arrived", MoveMode.EdgeWalk);
        }

    }

    internal override void OnTutorialServerEventExecuteCommand(TutorialServerEventType type, ServerUnit unit, UnitCommandType commandType)
    {
        if (type == TutorialServerEventType.SkillUsed)
        {
            // Only DeployBridge sets bridgeStarted; any other skill re-arms SkillUsed, so
            // listening goes on until a bridge is deployed.
            if (commandType == UnitCommandType.DeployBridge)
            {
                bridgeStarted = true;
            }
            else
            {
                MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.SkillUsed);
            }
        }
    }

    internal override void OnTutorialEvent(TutorialType type)
    {
        // Any popup that ends starts the timed bridge tip, including the mud popup shown in
        // OnUnitEnteredLocation.
        if (type == TutorialType.TutorialPopupEnded)
        {
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipBridgeBuildMidcore, false, 30f);
        }
    }

    public override void OnTimerEnded(string name)
    {
        // Once the 60 second timer ends, the popup appears only if no DeployBridge command has
        // been seen yet.
        if (name == "buildBridge" && !bridgeStarted)
        {
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("TipBridgeBuildMidcore", "al07_bridge");
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        //messge and reinf
        if (locationName == "L_Reinf2_Arrived" && unit.unitGroup != null && unit.unitGroup.name == "G_p1_Reinf2")
        {
            // Arrival of any G_p1_Reinf2 unit hands the whole group to Player1 and re-enables
            // player defeat; disabling the location keeps this from running again.
            MissionChatter(Portrait.US_Commander, "cmd_reinf", 0, 2, MissionVoiceMode.Normal);
            SendMinimapWarning(MinimapWarningType.Reinforcement, "L_Reinf2_Arrived");
            SetPlayerForUnitGroup("G_p1_Reinf2", PlayerId.Player1);
            MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = true;
            DisableLocation("L_Reinf2_Arrived");
        }
        if (locationName == "L_Reinf4_Arrived" && unit.unitGroup != null && unit.unitGroup.name == "G_p1_Reinf4")
        {
            MissionChatter(Portrait.US_Commander, "cmd_reinf", 0, 2, MissionVoiceMode.Normal);
            SendMinimapWarning(MinimapWarningType.Reinforcement, "L_Reinf4_Arrived");
            SetPlayerForUnitGroup("G_p1_Reinf4", PlayerId.Player1);
            DisableLocation("L_Reinf4_Arrived");
        }

        // Only a unit of player 0 triggers the popup, and tutorialEnabled keeps it to one showing.
        if (locationName == "L_Mud_Tutorial" && tutorialEnabled && unit.state.player == 0)
        {
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("TipMudMidcore", "al07_mud");
            tutorialEnabled = false;
        }
    }

    public override void OnServerUpdate()
    {

        // All checks below run on every 20th server frame, using the frame count that AL07 keeps.
        if (m.serverFrameCount % 20 == 0)
        {
            //check if repair tanks are sinked
            if (!repair1Sinked && repair1.state.sinkState == UnitState.SinkState.Immerse)
            {
                repair1Sinked = true;
                repairAlive--;
            }
            if (!repair2Sinked && repair2.state.sinkState == UnitState.SinkState.Immerse)
            {
                repair2Sinked = true;
                repairAlive--;
            }
            //fail if both repair tanks are sinked
            if (!failedOnlyOnce && repairAlive == 0)
            {
                SetObjectiveFailed();
                MissionChatter(Portrait.US_Commander, "ge02_cmdr07", 0, 2, MissionVoiceMode.Normal);
                failedOnlyOnce = true;
            }
            //check if bridge is completed
            if (!bridgeCompleted && GetUnitByName("PontoonBridge_Ramp (1)").state.hp == 1f)
            {
                bridgeCompleted = true;
                MissionChatter(Portrait.US_Rifleman, "al07_engineer01", 0, 2, MissionVoiceMode.Normal);
                MissionChatter(Portrait.US_Commander, "al07_cmdr6", 0, 2, MissionVoiceMode.Normal);
                markerObj3[1].Destroy();

                //spawn enemy reinforcements
                ShowUnitGroup("G_p2_Def3");
                ShowUnitGroup("G_p2_Free3_1");
                ShowUnitGroup("G_p2_Free3_2");

                // This undoes the Player3 handover from OnStart, and the loops below turn both
                // groups from Defensive to Offensive.
                SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
                SetPlayerForUnitGroup("G_p1_Reinf1", PlayerId.Player1);

                if (GetUnitGroup("G_player1_Core") != null)
                {
                    foreach (ServerUnit unit in GetUnitGroup("G_player1_Core").units)
                    {
                        unit.state.behaviour = UnitState.Behaviour.Offensive;
                    }
                }

                if (GetUnitGroup("G_p1_Reinf1") != null)
                {
                    foreach (ServerUnit unit in GetUnitGroup("G_p1_Reinf1").units)
                    {
                        unit.state.behaviour = UnitState.Behaviour.Offensive;
                    }

                }
            }

            //stop all units, for veteran mission
            if (!stopped && m.missionTimerSec >= (controlLostTime + (ulong)1))
            {
                stopped = true;
                foreach (ServerUnit item in GetUnitGroup("G_player1_Core").units)
                {
                    StopUnit(item);
                }
                foreach (ServerUnit item in GetUnitGroup("G_p1_Reinf1").units)
                {
                    StopUnit(item);
                }
            }
        }
    }

    public override void OnUnitDied(ServerUnit unit)
    {
        CheckFlakDisabled(unit);
        if (unit.name == "US_repair" || unit.name == "US_repair (1)")
        {
            // A repair unit's death lowers repairAlive only before the bridge is complete, and
            // only if that unit was not already counted as sunk.
            if (!bridgeCompleted && !(unit.name == "US_repair" ? repair1Sinked : repair2Sinked))
            {
                repairAlive--;
            }
        }
    }

    public override void OnUnitAbandoned(ServerUnit unit)
    {
        CheckFlakDisabled(unit);
    }

    /// <summary>
    /// Each flak name lowers m.aaAlive once, guarded by its own flag, and refreshes the objective
    /// text with the new count. Only the first gun also changes the weather. When m.aaAlive reaches
    /// 0, the attack marker is removed, the objective succeeds and two chatters are queued.
    /// </summary>
    protected void CheckFlakDisabled(ServerUnit unit)
    {
        if (unit.name == "GE_Flakvierling38" && !flak1Dead)
        {
            m.aaAlive--;
            flak1Dead = true;
            UpdateObjectiveText(objective, "al07_obj03", m.aaAlive);
            m.ChangeToNextWeather(300f);

        }
        if (unit.name == "GE_Flakvierling38 (1)" && !flak2Dead)
        {
            m.aaAlive--;
            flak2Dead = true;
            UpdateObjectiveText(objective, "al07_obj03", m.aaAlive);
        }
        if (unit.name == "GE_Flakvierling38 (2)" && !flak3Dead)
        {
            m.aaAlive--;
            flak3Dead = true;
            UpdateObjectiveText(objective, "al07_obj03", m.aaAlive);
        }
        if (m.aaAlive == 0 && !proceedChecked)
        {
            markerObj3[0].Destroy();
            proceedChecked = true;
            SetObjectiveSuccess();
            MissionChatter(Portrait.US_Commander, "al07_cmdr7", 0, 2, MissionVoiceMode.Normal);
            MissionChatter(Portrait.US_Commander, "al07_cmdr8", 0, 2, MissionVoiceMode.Normal);

        }
    }

    public override void OnChatterEnded()
    {
        // "ge02_cmdr07" is queued only by the failure branch in OnServerUpdate, so defeat waits
        // until that line has played.
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "ge02_cmdr07")
        {
            Defeat();
            DestroyObjective();
        }
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "al07_cmdr7")
        {
            // Air support is added only when the current challenge is not First.
            if (Mission.instance.GetCurrentChallenge() != ChallengeType.First)
            {
                AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 2, 2);
                AddAirSupport(PlayerId.Player1, AircraftType.ParatrooperPlane, 2, 2);
            }
        }
        // "al07_cmdr8" is queued right after "al07_cmdr7" in CheckFlakDisabled, so the next
        // objective is created after both lines have played.
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "al07_cmdr8")
        {
            CreateObjective<AL07_Obj4>("al07_obj04");
            DestroyObjective();
        }
    }
}
