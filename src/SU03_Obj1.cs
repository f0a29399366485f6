/*
 * Runs the first SU03 objective, which is reaching an entrance location. On start it marks the
 * entrance, gives two starter infantry groups to Player1 and enables player defeat. A Player1 unit
 * that is not an airplane reaching the entrance completes the objective and queues commander
 * chatter chosen from completion flags shared on the SU03 mission object. OnChatterEnded then acts
 * on the line that finished: it destroys this objective, creates objective three, or calls ratings
 * and victory.
 */
using System;
using UnityEngine;

[Serializable]
public class SU03_Obj1 : ObjectiveLogic
{
    public override void OnStart()
    {
        // The cast throws if the running mission is not SU03.
        this.m = (SU03)MonoBehaviourSingleton<Mission>.instance;
        this.entrance = base.objective.AddMarker("L_entranceMarker", MarkerType.Move, MarkerSize.Large);
        base.SetPlayerForUnitGroup("G_player1_leftStarter_infantry", PlayerId.Player1);
        base.SetPlayerForUnitGroup("G_player1_rightStarter_infantry", PlayerId.Player1);
        MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = true;
        // Reads units[0], so this group needs at least one unit at start.
        base.SendMinimapWarning(MinimapWarningType.POI, base.GetUnitGroup("G_player1_rightStarter_infantry").units[0].ServerPosition);
        MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.SufferingStarted);
    }

    public override void OnServerUpdate()
    {
    }

    public override void OnUnitGotInCombat(ServerUnit unit)
    {
        // Each flag lets its timer start only once, on the first unit of that group to enter
        // combat.
        if (!this.rightGroup2Triggered && unit.unitGroup && unit.unitGroup.name == "G_obj1_right_group2")
        {
            base.StartTimer("rightGroup2Timer", 15f, null);
            this.rightGroup2Triggered = true;
        }
        if (!this.leftGroup2Triggered && unit.unitGroup && unit.unitGroup.name == "G_obj1_left_group2")
        {
            base.StartTimer("leftGroup2Timer", 15f, null);
            this.leftGroup2Triggered = true;
        }
        // This has no flag, so targeting is enabled again for every unit of this group that enters
        // combat.
        if (unit.unitGroup && unit.unitGroup.name == "G_obj2_front_1")
        {
            base.GetUnitGroup("G_obj2_help_2").EnableTargeting(true);
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // Airplanes flying over locations are ignored.
        if (unit.prototype.subtype == Subtype.Airplane)
        {
            return;
        }
        if (unit.state.player == PlayerId.Player1 && locationName == "L_entranceMarker")
        {
            // Disabling the location and removing the marker stops a second completion.
            base.DisableLocation("L_entranceMarker");
            this.entrance.Destroy();

            this.m.obj1Complete = true;
            // Only when objectives two to four are already done does su03_cmdr16 play, and its end
            // triggers victory.
            if (this.m.obj2Complete && this.m.obj3Complete && this.m.obj4Complete)
            {
                base.MissionChatter(Portrait.SU_Commander, "su03_cmdr16", 0f, 2f, MissionVoiceMode.Normal);
            }
            else
            {
                base.MissionChatter(Portrait.SU_Commander, "cmd_generic03", 0f, 2f, MissionVoiceMode.Normal);
            }
            // If obj2 is done and obj3 is already assigned, no follow-up line is queued.
            if (!this.m.obj2Complete)
            {
                base.MissionChatter(Portrait.SU_Commander, "su03_cmdr08", 0f, 2f, MissionVoiceMode.Normal);
            }
            else if (this.m.obj2Complete && !this.m.obj3assigned)
            {
                base.MissionChatter(Portrait.SU_Commander, "su03_cmdr09", 0f, 2f, MissionVoiceMode.Normal);
                // Marking obj3 as assigned and disabling both assign locations keeps objective
                // three from being assigned a second time.
                this.m.obj3assigned = true;
                base.DisableLocation("L_obj3Assign_1");
                base.DisableLocation("L_obj3Assign_2");
            }
            base.SetObjectiveSuccess();
            // Weather only advances from Clear, and recording Snowy keeps it from advancing again.
            if (this.m.weatherSetupState == WeatherState.Clear)
            {
                this.m.ChangeToNextWeather(150f);
                this.m.weatherSetupState = WeatherState.Snowy;
            }
        }
    }

    public override void OnTimerEnded(string timer)
    {
        if (timer == "rightGroup2Timer")
        {
            // Runs 15 seconds after this group first entered combat.
            base.GetUnitGroup("G_obj1_right_group2").courage = UnitGroup.CourageLevel.Brave;
        }
        if (timer == "leftGroup2Timer")
        {
            base.GetUnitGroup("G_obj1_left_group2").courage = UnitGroup.CourageLevel.Brave;
        }
    }

    public override void OnChatterEnded()
    {
        string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
        if (chatterCode == "su03_cmdr08")
        {
            DestroyObjective();
        }
        // Objective three is created only once obj1Complete is set.
        if (chatterCode == "su03_cmdr09" && this.m.obj1Complete)
        {
            base.CreateObjective<SU03_Obj3>("su03_obj03", new object[0]);
            DestroyObjective();
        }
        // These chatter codes are not queued here. The handler reacts to whichever chatter ended
        // last.
        if (chatterCode == "su03_cmdr04")
        {
            base.SendMinimapWarning(MinimapWarningType.Normal, "L_obj2_rightFlakTargetEnable");
        }
        if (chatterCode == "su03_rifle02")
        {
            base.SendMinimapWarning(MinimapWarningType.Normal, "L_obj2_leftFlakTargetEnable");
        }
        if (chatterCode == "su03_cmdr16")
        {
            MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
            DestroyObjective();
        }
    }

    /// <summary>
    /// Shared mission state holding the objective flags and weather state.
    /// </summary>
    private SU03 m;
    private Marker entrance;
    /// <summary>
    /// These flags stop the courage timers from restarting.
    /// </summary>
    private bool rightGroup2Triggered;
    private bool leftGroup2Triggered;
}
