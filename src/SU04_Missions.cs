/*
 * Scripts a chain of mission objectives as ObjectiveLogic classes. Each class is a small state
 * machine driven by engine callbacks. Each reads the frame counter and shared flags from the SU04
 * mission singleton and does its timed work on a tick taken every 20th server frame. When its
 * closing chatter lines finish, it hands over to the next class through CreateObjective. The two
 * defend objectives release enemy waves and friendly reinforcements on a fixed tick schedule and
 * move the defend marker back as each wave lands, the two attack objectives wait for mission flags
 * set outside these classes, and the last one calls the mission's ratings and victory.
 */
using System;
using UnityEngine;

/// <summary>
/// First defend objective in the chain. Enemy waves are released from a tick schedule, and success
/// comes when that schedule runs out without a Player2 unit reaching L_front3.
/// </summary>
[Serializable]
public class SU04_Obj3 : ObjectiveLogic
{
    /// <summary>
    /// 1 while defending, 2 after success while the first closing line plays, 3 while the second
    /// plays, 4 once SU04_Obj4 has been created.
    /// </summary>
    int stateObj3;
    Marker o3marker1;
    Marker o3marker2;
    Marker o3marker3;

    SU04 m;

    /// <summary>
    /// Preparation clock. It starts at 1 so it runs at once, and it is set to 0 when it reaches
    /// preptimeObj3, which hands control to waveTimerSec.
    /// </summary>
    ulong firstWaveTimerSec = 1;
    /// <summary>
    /// Wave clock in ticks, where 0 means stopped. Every scheduled event compares it with ==, so
    /// each event fires on exactly one tick.
    /// </summary>
    ulong waveTimerSec;
    /// <summary>
    /// Counting from 1 up to 30 takes 29 ticks before the first wave.
    /// </summary>
    ulong preptimeObj3 = 30;
    /// <summary>
    /// Spacing unit of the wave schedule: events fire at DELAY times a factor, with the float
    /// product truncated to a whole tick.
    /// </summary>
    ulong DELAY = 100;

    public override void OnStart()
    {
        stateObj3 = 1;
        // This cast works only while the running mission is SU04. The frame counter and the shared
        // flags are read from it.
        m = (SU04)MonoBehaviourSingleton<Mission>.instance;
        // First defend point. The schedule later replaces it with o3marker2 and then o3marker3 as
        // the line falls back.
        o3marker1 = objective.AddMarker("L_obj3_1", MarkerType.Defend, MarkerSize.Large);

        // Gives control of the third front's groups and HQ to Player1 for this objective.
        SetPlayerForUnitGroup("G_su_front_AT (3)", PlayerId.Player1);
        SetPlayerForUnitGroup("G_su_front_inf (3)", PlayerId.Player1);
        SetPlayerForUnitGroup("G_su_front_ATrifle (3)", PlayerId.Player1);
        SetPlayerForUnitGroup("G_HQ_front3", PlayerId.Player1);
    }

    public override void OnServerUpdate()
    {
        // One tick per 20 server frames; both clocks below count in these ticks.
        if (m.serverFrameCount % 20 == 0)
        {
            if (firstWaveTimerSec > 0)
            {
                firstWaveTimerSec++;
                // On the tick the prep clock reaches 30, the wave clock is set to 1 and the block
                // below raises it to 2 in the same tick, so the first wave leaves at once.
                if (firstWaveTimerSec == preptimeObj3)
                {
                    firstWaveTimerSec = 0;
                    waveTimerSec = 1;
                }
            }

            if (waveTimerSec > 0)
            {
                waveTimerSec++;

                // The branch order is not the time order (the 2.2 factor is tested after 2.3).
                // Because waveTimerSec rises by one per tick and each threshold is matched with
                // ==, every distinct value fires once wherever it sits in the chain. If two
                // factors truncated to the same tick, only the earlier branch would run.
                if (waveTimerSec == 2)
                {
                    ShowUnitGroup("G_ge_o3attack1_2", true);
                    AttackMoveToLocation("G_ge_o3attack1_2", "L_ge_o3dest1", MoveMode.EdgeWalk);
                }
                else if (waveTimerSec == DELAY)
                {
                    ShowUnitGroup("G_ge_o3attack1_3", true);
                    AttackMoveToLocation("G_ge_o3attack1_3", "L_ge_o3dest1", MoveMode.EdgeWalk);
                }
                else if (waveTimerSec == (ulong)(DELAY*2.3f))
                {
                    // The marker may already be gone because OnUnitGroupWipedOut clears it when
                    // G_ge_o3attack1_3 is wiped out. The null check keeps Destroy from running
                    // twice.
                    if (o3marker1 != null)
                    {
                        o3marker1.Destroy();
                        o3marker1 = null;
                    }
                    ShowUnitGroup("G_o3reinf1", true);
                    AttackMoveToLocation("G_o3reinf1", "L_obj3reinfEnd", MoveMode.Directional | MoveMode.EdgeWalk);
                }
                else if (waveTimerSec == (ulong)(DELAY * 2.5f))
                {
                    // 100 * 2.5f is exactly 250, so the second defend point appears shortly after
                    // the first marker is removed near tick 230.
                    o3marker2 = objective.AddMarker("L_obj3_2", MarkerType.Defend, MarkerSize.Large);
                }
                else if (waveTimerSec == (ulong)(DELAY * 2.2f))
                {
                    ShowUnitGroup("G_ge_o3attack2_1", true);
                    AttackMoveToLocation("G_ge_o3attack2_1", "L_ge_o3dest2", MoveMode.EdgeWalk);
                }
                else if (waveTimerSec == (ulong)(DELAY * 3.2f))
                {
                    ShowUnitGroup("G_ge_o3attack2_2", true);
                    AttackMoveToLocation("G_ge_o3attack2_2", "L_ge_o3dest2", MoveMode.EdgeWalk);
                }
                else if (waveTimerSec == (ulong)(DELAY * 4.2f))
                {
                    // The tactical bomber strike is called for Player4 and goes in alongside the
                    // last group of the second wave.
                    CallAirStrike(AircraftType.TacBomber, "L_obj3_tacB_target", PlayerId.Player4, null);
                    ShowUnitGroup("G_ge_o3attack2_3", true);
                    AttackMoveToLocation("G_ge_o3attack2_3", "L_ge_o3dest2", MoveMode.EdgeWalk);
                    
                }
                else if (waveTimerSec == (ulong)(DELAY * 5.5f))
                {
                    // At tick 550 (100 * 5.5f) the second marker is cleared and the second
                    // reinforcement group is sent, just after the final enemy group leaves near
                    // tick 540.
                    if (o3marker2 != null)
                    {
                        o3marker2.Destroy();
                        o3marker2 = null;
                    }
                    ShowUnitGroup("G_o3reinf2", true);
                    AttackMoveToLocation("G_o3reinf2", "L_obj3reinfEnd", MoveMode.Directional | MoveMode.EdgeWalk);
                }
                else if (waveTimerSec == (ulong)(DELAY * 5.7f))
                {
                    o3marker3 = objective.AddMarker("L_obj3_3", MarkerType.Defend, MarkerSize.Large);
                }
                else if (waveTimerSec == (ulong)(DELAY * 5.4f))
                {
                    ShowUnitGroup("G_ge_o3attack3_end", true);
                    AttackMoveToLocation("G_ge_o3attack3_end", "L_ge_o3dest3", MoveMode.EdgeWalk);
                }
                else if (waveTimerSec == (ulong)(DELAY * 6.9f))
                {
                    if (o3marker3 != null)
                    {
                        o3marker3.Destroy();
                        o3marker3 = null;
                    }

                    // Stopping the wave clock keeps this closing block from running again.
                    // Everything after this happens through OnChatterEnded.
                    waveTimerSec = 0;
                    
                    stateObj3 = 2;
                    SetObjectiveSuccess();
                    IncreaseLevelLimits();
                    // Besides the state change above, disabling L_front3 stops further entry
                    // events at the front after success.
                    DisableLocation("L_front3");

                    // When this line ends, OnChatterEnded advances from state 2.
                    MissionChatter(Portrait.SU_Commander, "su04_cmdr05", 0, 2f, MissionVoiceMode.Normal);
                }
                
            }
        }
    }

    /// <summary>
    /// Wiping out a wave's last group clears that wave's defend marker ahead of the schedule, and
    /// the schedule later finds the field null and skips its own Destroy. There is no state check
    /// here, so this also runs after success.
    /// </summary>
    public override void OnUnitGroupWipedOut(UnitGroup unitgroup)
    {
        if (unitgroup.name == "G_ge_o3attack1_3")
        {
            if (o3marker1 != null)
            {
                o3marker1.Destroy();
                o3marker1 = null;
            }
        }
        else if (unitgroup.name == "G_ge_o3attack2_3")
        {
            if (o3marker2 != null)
            {
                o3marker2.Destroy();
                o3marker2 = null;
            }
        }
        else if (unitgroup.name == "G_ge_o3attack3_end")
        {
            if (o3marker3 != null)
            {
                o3marker3.Destroy();
                o3marker3 = null;
            }
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // Only while defending: a Player2 unit reaching L_front3 fails the objective and ends the
        // mission in defeat.
        if (stateObj3 == 1)
        {
            if (locationName == "L_front3")
            {
                if (unit.state.player == PlayerId.Player2)
                {
                    SetObjectiveFailed();
                    Defeat();
                }
            }
        }
    }

    /// <summary>
    /// Two chatter endings are needed after success. The first starts su04_cmdr06; the second
    /// creates SU04_Obj4 and destroys this objective, which stops its updates. In state 1 any
    /// ending chatter is ignored.
    /// </summary>
    public override void OnChatterEnded()
    {
        switch (stateObj3)
        {
            case 2:
                stateObj3 = 3;
                MissionChatter(Portrait.SU_Commander, "su04_cmdr06", 0, 2f, MissionVoiceMode.Normal);
                break;
            case 3:
                stateObj3 = 4;
                CreateObjective<SU04_Obj4>("su04_obj4");
                DestroyObjective();
                break;
            default:
                break;
        }
    }

}

/// <summary>
/// Second defend objective with the same clock design as SU04_Obj3. It keeps running after success
/// so it can still release the enemy defenders that the later objectives must attack.
/// </summary>
[Serializable]
public class SU04_Obj4 : ObjectiveLogic
{
    /// <summary>
    /// 1 while defending, 2 and 3 while the closing lines play, 4 after SU04_Obj5 is created, 5
    /// once this objective has destroyed itself.
    /// </summary>
    int stateObj4;
    Marker o4marker1;
    Marker o4marker2;
    Marker o4marker3;

    SU04 m;

    ulong firstWaveTimerSec = 1;
    ulong waveTimerSec;
    /// <summary>
    /// Counting from 1 to 2 takes one tick, so the first wave is released on the first counted
    /// tick.
    /// </summary>
    ulong preptimeObj4 = 2;
    ulong DELAY = 100;

    public override void OnStart()
    {
        stateObj4 = 1;
        m = (SU04)MonoBehaviourSingleton<Mission>.instance;
        o4marker1 = objective.AddMarker("L_obj4_1", MarkerType.Defend, MarkerSize.Large);

        SetPlayerForUnitGroup("G_su_front_AT (4)", PlayerId.Player1);
        SetPlayerForUnitGroup("G_su_front_inf (4)", PlayerId.Player1);
        SetPlayerForUnitGroup("G_su_front_ATrifle (4)", PlayerId.Player1);
        SetPlayerForUnitGroup("G_HQ_front4", PlayerId.Player1);

        // Grants Player1 tactical bomber support when this objective starts.
        AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 4, 4);

        MissionChatter(Portrait.SU_Commander, "cmd_generic05", 0, 2f, MissionVoiceMode.Normal);
        MissionChatter(Portrait.SU_Commander, "su04_cmdr05b", 4f, 2f, MissionVoiceMode.Normal);
        
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount % 20 == 0)
        {
            if (firstWaveTimerSec > 0)
            {
                firstWaveTimerSec++;
                if (firstWaveTimerSec == preptimeObj4)
                {
                    firstWaveTimerSec = 0;
                    waveTimerSec = 1;
                }
            }

            if (waveTimerSec > 0)
            {
                waveTimerSec++;

                // In rough tick order the events fall at about 2, 100, 220, 280, 300, 320, 420,
                // 540, 620, 630, 640, 740, then 755 and 770 (DELAY*7.4f plus 15 and 30), and
                // finally 900. As in SU04_Obj3, the chain order does not matter because each value
                // is matched with ==.
                if (waveTimerSec == 2)
                {
                    ShowUnitGroup("G_ge_o4attack1_2", true);
                    AttackMoveToLocation("G_ge_o4attack1_2", "L_ge_o4dest1", MoveMode.EdgeWalk);
                }
                else if (waveTimerSec == DELAY)
                {
                    ShowUnitGroup("G_ge_o4attack1_3", true);
                    AttackMoveToLocation("G_ge_o4attack1_3", "L_ge_o4dest1", MoveMode.EdgeWalk);
                }
                else if (waveTimerSec == (ulong)(DELAY * 2.8f))
                {
                    // The first marker may already have been cleared by OnUnitGroupWipedOut, hence
                    // the null check.
                    if (o4marker1 != null)
                    {
                        o4marker1.Destroy();
                        o4marker1 = null;
                    }
                    ShowUnitGroup("G_o4reinf1", true);
                    AttackMoveToLocation("G_o4reinf1", "L_obj4reinfEnd", MoveMode.Directional | MoveMode.EdgeWalk);
                }
                else if (waveTimerSec == (ulong)(DELAY * 3f))
                {
                    o4marker2 = objective.AddMarker("L_obj4_2", MarkerType.Defend, MarkerSize.Large);
                }
                else if (waveTimerSec == (ulong)(DELAY * 2.2f))
                {
                    ShowUnitGroup("G_ge_o4attack2_1", true);
                    AttackMoveToLocation("G_ge_o4attack2_1", "L_ge_o4dest2", MoveMode.EdgeWalk);
                }
                else if (waveTimerSec == (ulong)(DELAY * 3.2f))
                {
                    ShowUnitGroup("G_ge_o4attack2_2", true);
                    AttackMoveToLocation("G_ge_o4attack2_2", "L_ge_o4dest2", MoveMode.EdgeWalk);
                }
                else if (waveTimerSec == (ulong)(DELAY * 4.2f))
                {
                    ShowUnitGroup("G_ge_o4attack2_3", true);
                    AttackMoveToLocation("G_ge_o4attack2_3", "L_ge_o4dest2", MoveMode.EdgeWalk);

                }
                else if (waveTimerSec == (ulong)(DELAY * 6.2f))
                {
                    if (o4marker2 != null)
                    {
                        o4marker2.Destroy();
                        o4marker2 = null;
                    }
                    ShowUnitGroup("G_o4reinf2", true);
                    AttackMoveToLocation("G_o4reinf2", "L_obj4reinfEnd", MoveMode.Directional | MoveMode.EdgeWalk);
                }
                else if (waveTimerSec == (ulong)(DELAY * 6.3f))
                {
                    o4marker3 = objective.AddMarker("L_obj4_3", MarkerType.Defend, MarkerSize.Large);
                }
                else if (waveTimerSec == (ulong)(DELAY * 5.4f))
                {
                    ShowUnitGroup("G_ge_o4attack3_1", true);
                    AttackMoveToLocation("G_ge_o4attack3_1", "L_ge_o4dest3", MoveMode.EdgeWalk);
                }
                else if (waveTimerSec == (ulong)(DELAY * 6.4f))
                {
                    ShowUnitGroup("G_ge_o4attack3_2", true);
                    AttackMoveToLocation("G_ge_o4attack3_2", "L_ge_o4dest3", MoveMode.EdgeWalk);
                }
                else if (waveTimerSec == (ulong)(DELAY * 7.4f))
                {
                    ShowUnitGroup("G_ge_o4attack3_end", true);
                    AttackMoveToLocation("G_ge_o4attack3_end", "L_ge_o4dest3", MoveMode.EdgeWalk);
                }
                else if (waveTimerSec == (ulong)(DELAY * 7.4f + 15))
                {
                    // From here on the groups move to L_obj5 and the L_obj6 points, the targets of
                    // SU04_Obj5 and SU04_Obj6. This objective may already have succeeded by now.
                    ShowUnitGroup("G_ge_def_obj5", true);
					AttackMoveToLocation("G_ge_def_obj5", "L_obj5", MoveMode.EdgeWalk);
                }
                else if (waveTimerSec == (ulong)(DELAY * 7.4f + 30))
                {
                    ShowUnitGroup("G_ge_def_obj6a", true);
                    // Passes the mission's ArrivedDefA as the command delegate for this move;
                    // ArrivedDefB, ArrivedDefC and ArrivedDefC_free below are passed the same way.
                    AttackMoveToLocation("G_ge_def_obj6a", "L_obj6a", MoveMode.EdgeWalk, new UnitGroup.CommandDelegate(m.ArrivedDefA));
                }
                else if (waveTimerSec == (ulong)(DELAY * 9))
                {
                    ShowUnitGroup("G_ge_def_obj6b", true);
                    AttackMoveToLocation("G_ge_def_obj6b", "L_obj6b", MoveMode.EdgeWalk, new UnitGroup.CommandDelegate(m.ArrivedDefB));

                    ShowUnitGroup("G_ge_def_obj6c", true);
                    // This group uses a plain move with Directional, unlike its _free partner,
                    // which attack-moves to its own point.
                    MoveToLocation("G_ge_def_obj6c", "L_obj6c", MoveMode.Directional | MoveMode.EdgeWalk, new UnitGroup.CommandDelegate(m.ArrivedDefC));
                    ShowUnitGroup("G_ge_def_obj6c_free", true);
                    AttackMoveToLocation("G_ge_def_obj6c_free", "L_obj6c_free", MoveMode.Directional | MoveMode.EdgeWalk, new UnitGroup.CommandDelegate(m.ArrivedDefC_free));
                    // Last scheduled event. Stopping the wave clock ends the schedule and lets the
                    // check below run.
                    waveTimerSec = 0;
                }
            }
            // Self-destruction waits for both the closing chatter chain (state 4) and the end of
            // the schedule, so the later objectives' defenders are still released even when
            // success came early. Before tick 900, a state of 4 simply waits here.
            if (waveTimerSec == 0)
            {
                if (stateObj4 == 4)
                {
                    stateObj4 = 5;
					DestroyObjective();
                }
            }
        }
    }

    /// <summary>
    /// The final enemy group retreating counts as success, and so does wiping it out in
    /// OnUnitGroupWipedOut. The state check lets only the first of the two take effect, and only
    /// this path also disables L_front4.
    /// </summary>
    public override void OnUnitGroupRetreated(UnitGroup unitGroup)
    {
        if (stateObj4 == 1)
        {
            if (unitGroup.name == "G_ge_o4attack3_end")
            {
                stateObj4 = 2;
                if (o4marker3 != null)
                {
                    o4marker3.Destroy();
                    o4marker3 = null;
                }
                DisableLocation("L_front4");
                SetObjectiveSuccess();
                MissionChatter(Portrait.SU_Commander, "cmd_generic02", 0, 2f, MissionVoiceMode.Normal);  
            }
        }
    }

    /// <summary>
    /// Only while defending: a Player2 unit at L_front4 clears the last marker, fails the objective
    /// and calls Defeat.
    /// </summary>
    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (stateObj4 == 1)
        {
            if (locationName == "L_front4")
            {
                if (unit.state.player == PlayerId.Player2)
                {
                    if (o4marker3 != null)
                    {
                        o4marker3.Destroy();
                        o4marker3 = null;
                    }
                    SetObjectiveFailed();
                    Defeat();
                }
            }
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup unitgroup)
    {
        // This is the state-guarded success path. The marker cleanup below runs in any state.
        if (stateObj4 == 1)
        {
            if (unitgroup.name == "G_ge_o4attack3_end")
            {
                stateObj4 = 2;
                if (o4marker3 != null)
                {
                    o4marker3.Destroy();
                    o4marker3 = null;
                }
                SetObjectiveSuccess();
                MissionChatter(Portrait.SU_Commander, "cmd_generic02", 0, 2f, MissionVoiceMode.Normal);
            }
        }
        // This chain is separate from the block above, so G_ge_o4attack3_end is handled only
        // there.
        if (unitgroup.name == "G_ge_o4attack1_3")
        {
            if (o4marker1 != null)
            {
                o4marker1.Destroy();
                o4marker1 = null;
            }
        }
        else if (unitgroup.name == "G_ge_o4attack2_3")
        {
            if (o4marker2 != null)
            {
                o4marker2.Destroy();
                o4marker2 = null;
            }
        }
    }

    /// <summary>
    /// Unlike SU04_Obj3, state 3 creates SU04_Obj5 without destroying this objective;
    /// OnServerUpdate does that once the schedule has finished.
    /// </summary>
    public override void OnChatterEnded()
    {
        switch (stateObj4)
        {
            case 2:
                stateObj4 = 3;
                MissionChatter(Portrait.SU_Commander, "su04_cmdr07", 0, 2f, MissionVoiceMode.Normal);
                break;
            case 3:
                stateObj4 = 4;
                CreateObjective<SU04_Obj5>("su04_obj5");
                break;
            default:
                break;
        }
    }

}

/// <summary>
/// Attack objective that succeeds once the mission's obj5groupWiped flag is set. It sends one
/// reinforcement group at start and creates SU04_Obj6 when its success line ends.
/// </summary>
[Serializable]
public class SU04_Obj5 : ObjectiveLogic
{
    SU04 m;

    int stateObj5;

    Marker o5marker1;
    
    public override void OnStart()
    {
        stateObj5 = 1;
        m = (SU04)MonoBehaviourSingleton<Mission>.instance;

        o5marker1 = objective.AddMarker("L_obj5", MarkerType.Attack, MarkerSize.Large);

        ShowUnitGroup("G_o5reinf", true);
        // The reinforcement group attack-moves to L_obj4reinfEnd, the same end point used by
        // SU04_Obj4's reinforcements.
        AttackMoveToLocation("G_o5reinf", "L_obj4reinfEnd", MoveMode.Directional | MoveMode.EdgeWalk);
        
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount % 20 == 0)
        {
            if (stateObj5 == 1)
            {
                // obj5groupWiped is set outside this class and polled once per tick. Moving to
                // state 2 ensures the marker is destroyed only once, even though the field is not
                // cleared.
                if (m.obj5groupWiped)
                {
                    stateObj5 = 2;
                    SetObjectiveSuccess();
                    o5marker1.Destroy();

                    MissionChatter(Portrait.SU_Commander, "su04_cmdr08", 0, 2f, MissionVoiceMode.Normal);
                }
            }
        }
    }

    public override void OnChatterEnded()
    {
        // Only the ending of su04_cmdr08 advances from state 2, so SU04_Obj6 is created once. This
        // objective is not destroyed here.
        if (stateObj5 == 2)
        {
            stateObj5 = 3;
            CreateObjective<SU04_Obj6>("su04_obj6");   
        }
    }
}

/// <summary>
/// Final attack objective with three markers, one for each of the mission flags obj6completedA,
/// obj6completedB and obj6completedC. Each marker goes when its flag is set, and success needs all
/// three.
/// </summary>
[Serializable]
public class SU04_Obj6 : ObjectiveLogic
{
    SU04 m;

    int stateObj6;

    Marker o6marker1;
    Marker o6marker2;
    Marker o6marker3;

    public override void OnStart()
    {
        stateObj6 = 1;
        m = (SU04)MonoBehaviourSingleton<Mission>.instance;

        o6marker1 = objective.AddMarker("L_obj6a", MarkerType.Attack, MarkerSize.Large);
        o6marker2 = objective.AddMarker("L_obj6b", MarkerType.Attack, MarkerSize.Large);
        o6marker3 = objective.AddMarker("L_obj6c", MarkerType.Attack, MarkerSize.Large);
        
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount % 20 == 0)
        {
            // Markers are removed independently of the state and nulled afterwards, so each is
            // destroyed once in whatever order the flags arrive.
            if (m.obj6completedA)
            {
                if (o6marker1 != null)
                {
                    o6marker1.Destroy();
                    o6marker1 = null;
                }
            }
            if (m.obj6completedB)
            {
                if (o6marker2 != null)
                {
                    o6marker2.Destroy();
                    o6marker2 = null;
                }
            }
            if (m.obj6completedC)
            {
                if (o6marker3 != null)
                {
                    o6marker3.Destroy();
                    o6marker3 = null;
                }
            }

            if (stateObj6 == 1)
            {
                // The flags are read from the mission and never cleared here, so the state check
                // is what makes success and its chatter run once.
                if (m.obj6completedA && m.obj6completedB && m.obj6completedC)
                {
                    stateObj6 = 2;

                    SetObjectiveSuccess();
                    
                    MissionChatter(Portrait.SU_Commander, "su04_cmdr09", 2f, 2f, MissionVoiceMode.Normal);
                    
                }
            }
        }

    }

    public override void OnChatterEnded()
    {
        // After the success line ends, hands over to MissionHelper for ratings and victory. Moving
        // to state 3 keeps this from running again.
        if (stateObj6 == 2)
        {
            stateObj6 = 3;
            MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();          
        }
    }

}
