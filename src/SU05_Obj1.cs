/*
 * Runs the mission's first objective, which is to get a bridge built and drive off group
 * G_p2_Def_1, while timed tips prompt the player if no bridge has been started. A DeployBridge
 * skill use sets the shared bridgeStarted flag, which silences those tips. Success comes from the
 * group either retreating or being wiped out. The chatter that follows leads on to SU05_Obj2, or
 * to SU05_Obj2b if G_p2_Def_2 was already fighting. If both repair flags on the mission go false,
 * the failure chatter plays, and when it ends the mission is lost.
 */
using System;
using System.Xml.Serialization;
using UnityEngine;
[Serializable]
public class SU05_Obj1 : ObjectiveLogic
{
    /// <summary>
    /// Cached SU05 mission instance holding the flags shared with the later objectives; it is
    /// assigned in OnStart.
    /// </summary>
    private SU05 m;
    private bool alreadyDone;
    /// <summary>
    /// Goes 0 to 1 on success, then to 2 when the success chatter ends, so the hand-off to the next
    /// objective runs once.
    /// </summary>
    private int stateObj1;
    private bool bridgeCompleted;

    /// <summary>
    /// Only index 0 is filled and destroyed here.
    /// </summary>
    private Marker[] markerObj1 = new Marker[2];

    public override void OnStart()
    {
        this.markerObj1[0] = base.objective.AddMarker("L_obj1_1", MarkerType.Attack, MarkerSize.Large);
        this.m = (SU05)MonoBehaviourSingleton<Mission>.instance;
        // First showing of the bridge tip; after the tutorial popup closes it is shown again in
        // OnTutorialEvent with 30f instead of 7f.
        MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipBridgeBuildMidcore, false, 7f);
        // Arms the SkillUsed server event so skill commands reach
        // OnTutorialServerEventExecuteCommand.
        MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.SkillUsed);
        // Both timers are matched by name in OnTimerEnded.
        StartTimer("bridgeLocation", 30f);
        StartTimer("bridgeBuilding", 90f);
    }
    internal override void OnTutorialEvent(TutorialType type)
    {
        if (type == TutorialType.TutorialPopupEnded)
        {
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipBridgeBuildMidcore, false, 30f);
        }
    }

    public override void OnTimerEnded(string name)
    {
        // Each hint is skipped once a bridge deployment has been seen.
        if (name == "bridgeLocation" && !this.m.bridgeStarted)
        {
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.BridgeLocationMidcore, false, 15f);
        }
        if (name == "bridgeBuilding" && !this.m.bridgeStarted)
        {
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("TipBridgeBuildMidcore", "su05_bridge");
        }
    }
    internal override void OnTutorialServerEventExecuteCommand(TutorialServerEventType type, ServerUnit unit, UnitCommandType commandType)
    {
        if (type == TutorialServerEventType.SkillUsed)
        {
            if (commandType == UnitCommandType.DeployBridge)
            {
                this.m.bridgeStarted = true;
            }
            else
            {
                // A skill other than DeployBridge re-arms the event, so a later skill use can
                // still be checked for a bridge deployment.
                MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.SkillUsed);
            }
        }
    }
    public override void OnServerUpdate()
    {
        // The checks run on every 20th server frame only.
        if (this.m.serverFrameCount % 20UL == 0UL)
        {
            // An hp of exactly 1f on the first bridge end means fully built; bridgeCompleted keeps
            // the chatter to one play.
            if (!this.bridgeCompleted && this.m.bridgeEnd1.state.hp == 1f)
            {
                MissionChatter(Portrait.SU_Rifleman, "su05_soldier01");
                this.bridgeCompleted = true;
            }
            // failedOnlyOnce lives on the mission, so this failure fires once across SU05_Obj1,
            // SU05_Obj2 and SU05_Obj2b together.
            if (!this.m.failedOnlyOnce && !this.m.repair1Alive && !this.m.repair2Alive)
            {
                base.SetObjectiveFailed();
                MissionChatter(Portrait.SU_Commander, "ge02_cmdr07");
                this.m.failedOnlyOnce = true;
            }
        }
    }

    public override void OnUnitGroupRetreated(UnitGroup unitGroup)
    {
        // Retreat and wipe-out run the same success steps; alreadyDone makes whichever comes first
        // the only one.
        if (unitGroup.name == "G_p2_Def_1" && !this.alreadyDone)
        {
            base.SetObjectiveSuccess();
            this.markerObj1[0].Destroy();
            this.alreadyDone = true;
            this.stateObj1++;
            MissionChatter(Portrait.SU_Commander, "su05_cmdr04");
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        if (wipedGroup.name == "G_p2_Def_1" && !this.alreadyDone)
        {
            base.SetObjectiveSuccess();
            this.markerObj1[0].Destroy();
            this.alreadyDone = true;
            this.stateObj1++;
            MissionChatter(Portrait.SU_Commander, "su05_cmdr04");
        }
    }

    public override void OnUnitGotInCombat(ServerUnit unit)
    {
        // If G_p2_Def_2 engages now, the next objective is skipped, and its group is made to hold.
        // The same retreat-location, dummy and bridge-timer steps as SU05_Obj2's success run here.
        if (unit.unitGroup != null && unit.unitGroup.name == "G_p2_Def_2")
        {
            unit.unitGroup.courage = UnitGroup.CourageLevel.Fanatic;
            unit.unitGroup.surrenderCourage = UnitGroup.CourageLevel.Brave;
            this.m.skipObj2 = true;
            base.DisableLocation("L_obj2_Retreat");
            this.m.dummy.SetActive(true);
            this.m.bridgeExplodeTime = this.m.missionTimerSec;
        }
    }
    public override void OnChatterEnded()
    {
        // Only reached after the su05_cmdr04 success chatter ends, because stateObj1 becomes 1
        // only in the success handlers.
        if (this.stateObj1 == 1)
        {
            this.stateObj1++;
            if (!this.m.skipObj2)
            {
                base.CreateObjective<SU05_Obj2>("su05_obj02", new object[0]);
                base.DestroyObjective();
            }
            else
            {
                MissionChatter(Portrait.SU_Commander, "su05_cmdr06");
                MissionChatter(Portrait.SU_Commander, "su05_cmdr07");
                base.IncreaseLevelLimits();
                base.CreateObjective<SU05_Obj2b>("su05_obj02b", new object[0]);
                base.DestroyObjective();
            }
            base.DestroyObjective();
        }
        // Ends the mission once the failure chatter queued in OnServerUpdate has finished.
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "ge02_cmdr07")
        {
            base.Defeat();
            base.DestroyObjective();
        }
    }
}
