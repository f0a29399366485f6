/*
 * Three chained mission objectives, in order: hold a defend location against three enemy groups,
 * destroy three attack positions, then clear six groups to win. Each objective runs its update
 * only on every 20th server frame, counting those steps in a timer field, and otherwise reacts to
 * group wipe-outs, location entries and chatter endings. Success and failure first start a chatter
 * line. OnChatterEnded then matches that chatter code to create the next objective and destroy the
 * current one, to call defeat, or to run ratings and victory. State shared between objectives
 * lives on the mission instance m: beachHeadPoint, bunkers, the Morris units and serverFrameCount.
 */
using System.Linq;
using UnityEngine;

/// <summary>
/// Defend objective: it succeeds when all three G_P2_Obj3 groups are wiped out, and fails after
/// four presence checks in a row find no Player1 unit in the defend location.
/// </summary>
[System.Serializable]
public class Addon4_AL03_Mareth_Line_Obj3 : ObjectiveLogic
{
    #region Variables
    Addon4_AL03_Mareth_Line m;
    private Marker obj3Marker = new Marker();
    /// <summary>
    /// Counts throttled update ticks, one per 20 server frames, so tick 100 falls at server frame
    /// 2000.
    /// </summary>
    ulong obj3TimerSec = 0;
    /// <summary>
    /// The attacking groups still alive; OnUnitGroupWipedOut removes them, and an empty list is the
    /// success condition.
    /// </summary>
    internal System.Collections.Generic.List<UnitGroup> obj3DefendGroups = new System.Collections.Generic.List<UnitGroup>();
    /// <summary>
    /// List position matters: CounterAttackStart sends the group at position n to
    /// Loc_Obj4_retreat_n.
    /// </summary>
    internal System.Collections.Generic.List<UnitGroup> obj3BunkerGroups = new System.Collections.Generic.List<UnitGroup>();
    /// <summary>
    /// Lets CounterAttackStart run once, whether tick 100 or the first defend-group wipe-out
    /// triggers it.
    /// </summary>
    bool obj3CcounterAttack = false;
    /// <summary>
    /// Number of consecutive presence checks that found no Player1 unit in the defend area. It
    /// resets to 0 when any unit is found, and a value of 4 fails the objective.
    /// </summary>
    int obj3Warning = 0;
    /// <summary>
    /// obj3Warning stays at 4 for 20 ticks until the next check, so without this flag failure would
    /// be set on each of those ticks.
    /// </summary>
    bool obj3Failed;
    #endregion
    #region OnStart
    public override void OnStart()
    {
        m = (Addon4_AL03_Mareth_Line)Mission.instance;

        ShowUnitGroup("G_P2_Obj3_1", true);
        ShowUnitGroup("G_P2_Obj3_2", true);
        ShowUnitGroup("G_P2_Obj3_3", true);

        // i runs from 1 to 7, so seven groups, G_P2_Obj1_1 to G_P2_Obj1_7, are collected in order.
        for (int i = 1; i < 8; i++)
        {
            obj3BunkerGroups.Add(GetUnitGroup("G_P2_Obj1_" + i));
        }

        // The name depends on m.beachHeadPoint; for a value of 2 it is "Loc_Obj2_2_DEF". The same
        // string is built for the marker, the attack-moves and the presence check.
        GetLocation("Loc_Obj2_" + m.beachHeadPoint + "_DEF").activeLocation = true;
        obj3Marker = objective.AddMarker("Loc_Obj2_" + m.beachHeadPoint + "_DEF", MarkerType.Defend, MarkerSize.Large);

        //Weather
        m.ChangeToWeather(1, 120f);

        // Hands the reinforcement groups to Player1 and points the minimap warning at Morris1's
        // position.
        SetPlayerForUnitGroup("G_player1_reinf1A", PlayerId.Player1);
        SetPlayerForUnitGroup("G_player1_reinf1B", PlayerId.Player1);
        SetPlayerForUnitGroup("G_player1_reinfMorris", PlayerId.Player1);
        SendMinimapWarning(MinimapWarningType.Reinforcement, m.Morris1.ServerPosition);

        obj3DefendGroups.Add(GetUnitGroup("G_P2_Obj3_1"));
        obj3DefendGroups.Add(GetUnitGroup("G_P2_Obj3_2"));
        obj3DefendGroups.Add(GetUnitGroup("G_P2_Obj3_3"));

        // Loc_Reinf1 is the location where OnUnitEnteredLocation reacts to Morris2.
        GetLocation("Loc_Reinf1").activeLocation = true;
    }
    #endregion
    #region OnServerUpdate
    public override void OnServerUpdate()
    {
        // Throttle: the rest of the method runs only on frames divisible by 20.
        if (this.m.serverFrameCount % 20 != 0) return;

        obj3TimerSec++;

        // Every 5 ticks all three groups get a fresh attack-move order to the defend location.
        if (obj3TimerSec % 5 == 0)
        {
            AttackMoveToLocation("G_P2_Obj3_1", "Loc_Obj2_" + m.beachHeadPoint + "_DEF", MoveMode.Normal, (UnitGroup.CommandDelegate)null);
            AttackMoveToLocation("G_P2_Obj3_2", "Loc_Obj2_" + m.beachHeadPoint + "_DEF", MoveMode.Normal, (UnitGroup.CommandDelegate)null);
            AttackMoveToLocation("G_P2_Obj3_3", "Loc_Obj2_" + m.beachHeadPoint + "_DEF", MoveMode.Normal, (UnitGroup.CommandDelegate)null);
        }

        // At tick 100 the counterattack starts, unless a wipe-out has already started it.
        if (obj3TimerSec == 100 && !obj3CcounterAttack)
        {
            CounterAttackStart();
        }

        // Presence is checked every 20 ticks. If the area is empty at ticks 20, 40, 60 and 80,
        // obj3Warning reaches 4 at tick 80, and the check below fails the objective in that same
        // tick.
        if (obj3TimerSec % 20 == 0)
        {
            getPlayerUnitCountInTheDefendArea();
        }

        if (obj3Warning == 4 && !obj3Failed)
        {
            // Defeat does not happen here; it happens in OnChatterEnded once A4_AL03_Cmdr_08
            // finishes.
            MissionChatter(Portrait.GB_Commander_desert, "A4_AL03_Cmdr_08", 0, 2, MissionVoiceMode.Normal);
            obj3Failed = true;
            SetObjectiveFailed();
        }
    }

    /// <summary>
    /// Unloads standing every bunker whose first crew member belongs to Player2, then moves each
    /// surviving bunker group to its numbered retreat location.
    /// </summary>
    private void CounterAttackStart()
    {
        obj3CcounterAttack = true;

        foreach (ServerUnit bunker in m.bunkers)
        {
            if (bunker.crewManager.units.Count > 0 && bunker.crewManager.units[0].state.player == PlayerId.Player2)
            {
                bunker.crewManager.UnloadAllUnit(null, UnitState.Stance.Standing);
            }
        }
        int i = 0;
        foreach (UnitGroup group in obj3BunkerGroups)
        {
            // i is incremented before the wipe check, so numbering follows list position even when
            // groups are skipped; the third group always maps to Loc_Obj4_retreat_3.
            i++;
            if (!group.IsWipedOut)
            {
                MoveToLocation(group.name, "Loc_Obj4_retreat_" + i, MoveMode.EdgeWalk, null);
            }
        }
    }

    /// <summary>
    /// An empty area raises obj3Warning; values 1 to 3 play escalating soldier lines, and value 4
    /// is handled by OnServerUpdate.
    /// </summary>
    internal void getPlayerUnitCountInTheDefendArea()
    {
        if (GetPlayerUnitCount(PlayerId.Player1, "Loc_Obj2_" + m.beachHeadPoint + "_DEF") > 0)
        {
            obj3Warning = 0;
        }
        else
        {
            obj3Warning++;

            if (obj3Warning == 1)
                MissionChatter(Portrait.GB_Soldier, "A4_AL03_Soldier_05", 0, 2, MissionVoiceMode.Normal);

            if (obj3Warning == 2)
                MissionChatter(Portrait.GB_Soldier, "A4_AL03_Soldier_06", 0, 2, MissionVoiceMode.Normal);

            if (obj3Warning == 3)
                MissionChatter(Portrait.GB_Soldier, "A4_AL03_Soldier_07", 0, 2, MissionVoiceMode.Normal);
        }
    }
    #endregion
    #region UnitCallback

    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {

        // Wipe-outs of groups not in the defend list are ignored.
        if (obj3DefendGroups.Contains(wipedGroup))
        {
            obj3DefendGroups.Remove(wipedGroup);
            if (obj3DefendGroups.Count <= 0)
            {
                // Marks success and plays the commander line; the next objective is only created
                // when this chatter ends.
                MissionChatter(Portrait.GB_Commander_desert, "A4_AL03_Cmdr_05", 2f, 2);
                obj3Marker.Destroy();
                SetObjectiveSuccess();
            }
            else
            {
                // Any defend-group loss before the last one triggers the counterattack if tick 100
                // has not already done so.
                if (!obj3CcounterAttack)
                {
                    CounterAttackStart();
                }
            }
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // Units without a group are ignored.
        if (unit.unitGroup == null) return;
        // Because of grouping, Morris1 entering any active location triggers this, while Morris2
        // triggers it only in Loc_Reinf1. Either way, both named transports are stopped.
        if (unit == m.Morris1 || (unit == m.Morris2 && locationName == "Loc_Reinf1"))
        {
            StopUnit(GetUnitByName("GB_transp_Morris_desert_A"));
            StopUnit(GetUnitByName("GB_transp_Morris_desert_B"));

            // Passengers are unloaded in a DelayCall of 1 after the stop orders, not in the same
            // call.
            DelayCall(1, delegate
            {
                UnloadPassengers(GetUnitByName("GB_transp_Morris_desert_A"));
                UnloadPassengers(GetUnitByName("GB_transp_Morris_desert_B"));
            });
        }
    }

    public override void OnChatterEnded()
    {
        // Cmdr_05 marks success: the Obj4 objective is created before this one is destroyed.
        if (MissionHelper.instance.lastChatter.chatterCode == "A4_AL03_Cmdr_05")
        {
            HideObjective();
            CreateObjective<Addon4_AL03_Mareth_Line_Obj4>("A4_AL03_Obj_04");
            DestroyObjective();
        }
        if (MissionHelper.instance.lastChatter.chatterCode == "A4_AL03_Cmdr_08")
        {
            m.Defeat();
        }
    }
    #endregion
}
/// <summary>
/// Attack objective: it succeeds once G_P2_Obj4_1, G_P2_Obj4_2 and G_P2_Obj4_center have each been
/// wiped out, and each wipe-out removes its marker.
/// </summary>
[System.Serializable]
public class Addon4_AL03_Mareth_Line_Obj4 : ObjectiveLogic
{
    #region Variables
    Addon4_AL03_Mareth_Line m;
    ulong obj4TimerSec = 0;
    bool obj4Success;
    /// <summary>
    /// Each of the three target names adds one, so 3 means all targets are gone.
    /// </summary>
    int obj4WipedOut = 0;
    private Marker obj4Marker1 = new Marker();
    private Marker obj4Marker2 = new Marker();
    private Marker obj4MarkerCenter = new Marker();
    private Vector3 obj4ReinfCoord = new Vector3(0, 0, 0);
    #endregion
    #region OnStart
    public override void OnStart()
    {
        m = (Addon4_AL03_Mareth_Line)Mission.instance;
        IncreaseLevelLimits();
        ShowUnitGroup("G_P2_Obj4_center", true);
        ShowUnitGroup("G_P2_Obj4_1", true);
        ShowUnitGroup("G_P2_Obj4_2", true);
        ShowUnitGroup("G_P2_Obj4_1_Support", true);
        ShowUnitGroup("G_P2_Obj4_2_Support", true);
        ShowUnitGroup("G_P2_Obj4_Flank", true);

        obj4Marker1 = objective.AddMarker("Loc_Obj4_1", MarkerType.Attack, MarkerSize.Large);
        obj4Marker2 = objective.AddMarker("Loc_Obj4_2", MarkerType.Attack, MarkerSize.Large);
        obj4MarkerCenter = objective.AddMarker("Loc_Obj4_center", MarkerType.Attack, MarkerSize.Large);

        SetPlayerForUnitGroup("G_player1_reinf0", PlayerId.Player1);

        // The reinforcement goes to a point 30 units below the defend location on x; a location at
        // x = 500 gives x = 470.
        obj4ReinfCoord = GetLocation("Loc_Obj2_" + m.beachHeadPoint + "_DEF").position;
        obj4ReinfCoord.x = obj4ReinfCoord.x - 30f;
        MoveToPoint("G_player1_reinf0", obj4ReinfCoord, MoveMode.Normal, null);
        SendMinimapWarning(MinimapWarningType.Reinforcement, GetLocation("Loc_Start_1").position);

        GetLocation("Loc_Obj4_Flank_1").activeLocation = true;
        GetLocation("Loc_Obj4_Flank_2").activeLocation = true;
        GetLocation("Loc_Obj4_Flank_3").activeLocation = true;

    }
    #endregion
    #region OnServerUpdate
    public override void OnServerUpdate()
    {
        if (this.m.serverFrameCount % 20 != 0) return;

        obj4TimerSec++;

        // At tick 15, unless the challenge is First, the pilot line plays; the air support arrives
        // when it ends.
        if (obj4TimerSec == 15 && m.GetCurrentChallenge() != ChallengeType.First)
        {
            MissionChatter(Portrait.GB_Pilot, "A4_AL03_Pilot_01", 2f, 2);
        }
    }
    #endregion
    #region UnitCallback

    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        // Once success is set, further wipe-outs are ignored so success and its chatter are not
        // repeated.
        if (obj4Success) return;

        if (wipedGroup.name == "G_P2_Obj4_1")
        {
            obj4WipedOut += 1;
            obj4Marker1.Destroy();
            if (obj4WipedOut == 3)
            {
                obj4Success = true;
            }
        }
        if (wipedGroup.name == "G_P2_Obj4_2")
        {
            obj4WipedOut += 1;
            obj4Marker2.Destroy();
            if (obj4WipedOut == 3)
            {
                obj4Success = true;
            }
        }
        if (wipedGroup.name == "G_P2_Obj4_center")
        {
            obj4WipedOut += 1;
            obj4MarkerCenter.Destroy();
            if (obj4WipedOut == 3)
            {
                obj4Success = true;
            }
        }
        if (obj4Success)
        {
            MissionChatter(Portrait.GB_Commander_desert, "A4_AL03_Cmdr_06", 2f, 2);
            SetObjectiveSuccess();
        }

    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (unit.unitGroup == null) return;

        // Any Player1 unit entering a location whose name contains "Flank" sends G_P2_Obj4_Flank
        // on the matching spline as an attack-move. All three flank locations are then disabled,
        // so the flank attack starts once.
        if (unit.state.player == PlayerId.Player1 && (locationName.Contains("Flank")))
        {
            if (locationName.Contains("Flank_1"))
            {
                MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAISplineMovement(GetUnitGroup("G_P2_Obj4_Flank").units, UnitCommandType.AttackMoveOnPath, MonoBehaviourSingleton<GameLogic>.instance.splines["P_P2_Flank_1"], MoveMode.Normal, null, null));
            }
            if (locationName.Contains("Flank_2"))
            {
                MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAISplineMovement(GetUnitGroup("G_P2_Obj4_Flank").units, UnitCommandType.AttackMoveOnPath, MonoBehaviourSingleton<GameLogic>.instance.splines["P_P2_Flank_2"], MoveMode.Normal, null, null));
            }
            if (locationName.Contains("Flank_3"))
            {
                MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAISplineMovement(GetUnitGroup("G_P2_Obj4_Flank").units, UnitCommandType.AttackMoveOnPath, MonoBehaviourSingleton<GameLogic>.instance.splines["P_P2_Flank_3"], MoveMode.Normal, null, null));
            }
            GetLocation("Loc_Obj4_Flank_1").activeLocation = false;
            GetLocation("Loc_Obj4_Flank_2").activeLocation = false;
            GetLocation("Loc_Obj4_Flank_3").activeLocation = false;
        }
    }

    public override void OnChatterEnded()
    {
        // Cmdr_06 moves on to Obj5. Pilot_01 grants Player1 recon and tactical bomber support.
        if (MissionHelper.instance.lastChatter.chatterCode == "A4_AL03_Cmdr_06")
        {
            HideObjective();
            CreateObjective<Addon4_AL03_Mareth_Line_Obj5>("A4_AL03_Obj_05");
            DestroyObjective();
        }
        if (MissionHelper.instance.lastChatter.chatterCode == "A4_AL03_Pilot_01")
        {
            AddAirSupport(PlayerId.Player1, AircraftType.Recon, 4, 4);
            AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 3, 3);
        }
    }

    #endregion
}
/// <summary>
/// Final objective: it plays the victory chatter once all six groups in obj5CheckGroups are wiped
/// out, and removes each of the four markers as its group falls.
/// </summary>
[System.Serializable]
public class Addon4_AL03_Mareth_Line_Obj5 : ObjectiveLogic
{
    #region Variables
    Addon4_AL03_Mareth_Line m;
    ulong obj5TimerSec = 0;
    bool victory;
    private Marker obj5Marker1 = new Marker();
    private Marker obj5Marker2 = new Marker();
    private Marker obj5Marker3 = new Marker();
    private Marker obj5Marker4 = new Marker();
    /// <summary>
    /// The win condition: once all six groups are removed the objective succeeds, and the Tiger
    /// groups count as well as the marked ones.
    /// </summary>
    System.Collections.Generic.List<UnitGroup> obj5CheckGroups = new System.Collections.Generic.List<UnitGroup>();
    #endregion
    #region OnStart
    public override void OnStart()
    {
        m = (Addon4_AL03_Mareth_Line)Mission.instance;

        IncreaseLevelLimits();

        ShowUnitGroup("G_P2_Obj5", true);
        ShowUnitGroup("G_P2_Obj6_1", true);
        ShowUnitGroup("G_P2_Obj6_2", true);
        ShowUnitGroup("G_P2_Obj6_3", true);
        // G_player1_reinf2 is shown and moved here, but OnUnitEnteredLocation hands it to Player1
        // only when a Player3 unit enters a location.
        ShowUnitGroup("G_player1_reinf2", true);
        ShowUnitGroup("G_P2_Obj6_1_Support", true);
        ShowUnitGroup("G_P2_Obj6_2_Support", true);
        ShowUnitGroup("G_P2_Obj6_3_Support", true);
        ShowUnitGroup("G_P2_Obj6_Tiger_1", true);
        ShowUnitGroup("G_P2_Obj6_Tiger_2", true);

        obj5CheckGroups.Add(GetUnitGroup("G_P2_Obj5"));
        obj5CheckGroups.Add(GetUnitGroup("G_P2_Obj6_1"));
        obj5CheckGroups.Add(GetUnitGroup("G_P2_Obj6_2"));
        obj5CheckGroups.Add(GetUnitGroup("G_P2_Obj6_3"));
        obj5CheckGroups.Add(GetUnitGroup("G_P2_Obj6_Tiger_1"));
        obj5CheckGroups.Add(GetUnitGroup("G_P2_Obj6_Tiger_2"));

        MoveToLocation("G_player1_reinf2", "Loc_Reinf2", MoveMode.EdgeWalk, null);

        obj5Marker1 = objective.AddMarker("Loc_Obj5", MarkerType.Attack, MarkerSize.Large);
        obj5Marker2 = objective.AddMarker("Loc_Obj6_1", MarkerType.Attack, MarkerSize.Large);
        obj5Marker3 = objective.AddMarker("Loc_Obj6_2", MarkerType.Attack, MarkerSize.Large);
        obj5Marker4 = objective.AddMarker("Loc_Obj6_3", MarkerType.Attack, MarkerSize.Large);

        GetLocation("Loc_Obj4_TigerFlank_1").activeLocation = true;
        GetLocation("Loc_Obj4_TigerFlank_2").activeLocation = true;
        GetLocation("Loc_Obj4_TigerFlank_3").activeLocation = true;
        GetLocation("Loc_Obj4_TigerFlank_4").activeLocation = true;

        // Unloads the crew of the unit named GE_AA_88mm_empty, standing.
        GetUnitByName("GE_AA_88mm_empty").crewManager.UnloadAllUnit(null, UnitState.Stance.Standing);
    }
    #endregion
    #region OnServerUpdate
    public override void OnServerUpdate()
    {
        if (this.m.serverFrameCount % 20 != 0) return;

        obj5TimerSec++;

        // At tick 10, unless the challenge is First, the pilot line plays; the bomber support
        // arrives when it ends.
        if (obj5TimerSec == 10 && m.GetCurrentChallenge() != ChallengeType.First)
        {
            MissionChatter(Portrait.GB_Pilot, "A4_AL03_Pilot_04", 2f, 2);
        }
    }
    #endregion
    #region UnitCallback
    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (unit.unitGroup == null) return;

        if (unit.state.player == PlayerId.Player1)
        {
                // Entering either TigerFlank_1 or TigerFlank_2 disables both locations and sends
                // G_P2_Obj6_Tiger_1 along P_P2_TigerFlank_1, so this runs once.
                if (locationName == "Loc_Obj4_TigerFlank_1" || locationName == "Loc_Obj4_TigerFlank_2")
                {
                    GetLocation("Loc_Obj4_TigerFlank_1").activeLocation = false;
                    GetLocation("Loc_Obj4_TigerFlank_2").activeLocation = false;
                    MoveOnPath("G_P2_Obj6_Tiger_1", "P_P2_TigerFlank_1", MoveMode.Normal, null);
                }
        }
        // TigerFlank_3 and TigerFlank_4 each disable only themselves. Both send G_P2_Obj6_Tiger_2,
        // on splines 3 and 2, so that group can receive two movement orders.
        if (unit.state.player == PlayerId.Player1 && locationName == "Loc_Obj4_TigerFlank_3")
        {
            GetLocation("Loc_Obj4_TigerFlank_3").activeLocation = false;
            MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAISplineMovement(GetUnitGroup("G_P2_Obj6_Tiger_2").units, UnitCommandType.AttackMoveOnPath, MonoBehaviourSingleton<GameLogic>.instance.splines["P_P2_TigerFlank_3"], MoveMode.Normal, null, null));
        }
        if (unit.state.player == PlayerId.Player1 && locationName == "Loc_Obj4_TigerFlank_4")
        {
            GetLocation("Loc_Obj4_TigerFlank_4").activeLocation = false;
            MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAISplineMovement(GetUnitGroup("G_P2_Obj6_Tiger_2").units, UnitCommandType.AttackMoveOnPath, MonoBehaviourSingleton<GameLogic>.instance.splines["P_P2_TigerFlank_2"], MoveMode.Normal, null, null));
        }
        // A Player3 unit entering any active location hands reinf2 to Player1, warns at that
        // location and disables it.
        if (unit.state.player == PlayerId.Player3)
        {
            SetPlayerForUnitGroup("G_player1_reinf2", PlayerId.Player1);
            SendMinimapWarning(MinimapWarningType.Reinforcement, locationName);
            DisableLocation(locationName);
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        // After victory, further wipe-outs are ignored.
        if(victory) return;

        if (obj5CheckGroups.Contains(wipedGroup))
        {
            obj5CheckGroups.Remove(wipedGroup);
        }

        if (wipedGroup.name == "G_P2_Obj6_1")
        {
            obj5Marker2.Destroy();
        }

        if (wipedGroup.name == "G_P2_Obj6_2")
        {
            obj5Marker3.Destroy();
        }

        if (wipedGroup.name == "G_P2_Obj6_3")
        {
            obj5Marker4.Destroy();
        }

        if (wipedGroup.name == "G_P2_Obj5")
        {
            obj5Marker1.Destroy();
        }

        // The count is checked on every wipe-out; success fires on the wipe-out that removes the
        // sixth group.
        if (obj5CheckGroups.Count <= 0)
        {
            MissionChatter(Portrait.GB_Commander_desert, "A4_AL03_Cmdr_07", 2f, 2);
            SetObjectiveSuccess();
            victory = true;
        }
    }

    public override void OnChatterEnded()
    {
        if (MissionHelper.instance.lastChatter.chatterCode == "A4_AL03_Cmdr_07")
        {
            // When Cmdr_07 ends, ratings and victory run after a DelayCall of 5, followed by
            // destroying the objective.
            DelayCall(5, delegate
            {
                MissionHelper.instance.RatingsAndVictory();
                DestroyObjective();
            });

        }
        // Pilot_04 grants Player1 recon and heavy bomber support.
        if (MissionHelper.instance.lastChatter.chatterCode == "A4_AL03_Pilot_04")
        {
            AddAirSupport(PlayerId.Player1, AircraftType.Recon, 4, 4);
            AddAirSupport(PlayerId.Player1, AircraftType.HeavyBomber, 1, 1);
        }
    }
    #endregion
}
