/*
 * Runs the first objective, with three attack markers over the enemy groups in the mission's obj1
 * lists. Each wipe-out removes the group from its lists. When a list empties, its marker is
 * destroyed and an allied following group is revealed and sent forward. The first time all three
 * lists are empty, the objective succeeds and the second reinforcement group heads for its sensor.
 * When the resulting chatter ends, Addon1_GE01_Obj2 replaces this objective.
 */
using System;
using System.Collections.Generic;

[System.Serializable]
public class Addon1_GE01_Obj1 : ObjectiveLogic
{
    /// <summary>
    /// Mission instance, cast once in OnStart; the handlers below read and shrink its lists.
    /// </summary>
    private Addon1_GE01 m;
    /// <summary>
    /// Stays 0 until success is set, so the success block runs only once.
    /// </summary>
    int obj1State;
    /// <summary>
    /// Makes sure the a1_ge01_cmdr02 line plays at most once.
    /// </summary>
    bool alliesAreJoiningChatter = false;

    Marker firstPoint;
    Marker secondPoint;
    Marker thirdPoint;

    public override void OnStart()
    {
        this.m = (Addon1_GE01)Mission.instance;

        foreach (var unit in this.GetUnitGroup("G_player1_Core").units)
        {
            // Bison units in the core group are set to defensive behaviour.
            if(unit.prototype == m.bison)
            {
                unit.state.behaviour = UnitState.Behaviour.Defensive;
            }
        }
        
        firstPoint = objective.AddMarker("L_obj1_marker_1", MarkerType.Attack, MarkerSize.Small);
        secondPoint = objective.AddMarker("L_obj1_marker_2", MarkerType.Attack, MarkerSize.Small);
        thirdPoint = objective.AddMarker("L_obj1_marker_3", MarkerType.Attack, MarkerSize.Small);

        SetAirSupport(PlayerId.Player1, AircraftType.Recon, 2, 2);
    }

    public override void OnUnitGotInCombat(ServerUnit unit)
    {
        // Any unit of G_obj1_help_5 that enters combat makes its whole group retreat.
        if(unit.unitGroup && unit.unitGroup.name == "G_obj1_help_5")
        {
            unit.unitGroup.Retreat();
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {
        if (m.obj1_firstPoint.Contains(unitGroup))
        {
            m.obj1_firstPoint.Remove(unitGroup);
            if (m.obj1_firstPoint.Count <= 0)
            {
                this.GetUnitGroup("G_player3_followingGroups_1").ShowUnitGroup(true);
                this.MoveToLocation("G_player3_followingGroups_1", "L_obj1_goTo_2_allied", MoveMode.Directional | MoveMode.EdgeWalk, null, -1);
                // G_player3_followingGroups_2 needs both the first and second points cleared. This
                // check and the matching one under the second point release it whichever list
                // empties last.
                if (m.obj1_secondPoint.Count <= 0)
                {
                    this.GetUnitGroup("G_player3_followingGroups_2").ShowUnitGroup(true);
                    this.MoveToLocation("G_player3_followingGroups_2", "L_obj1_goTo_3_allied", MoveMode.Directional | MoveMode.EdgeWalk, null, -1);
                }
                firstPoint.Destroy();

                if (!alliesAreJoiningChatter)
                {
                    MissionChatter(Portrait.GE_Commander, "a1_ge01_cmdr02", 0f, 2f, MissionVoiceMode.Normal);
                    alliesAreJoiningChatter = true;
                }
            }
        }
        if (m.obj1_secondPoint.Contains(unitGroup))
        {
            m.obj1_secondPoint.Remove(unitGroup);
            if (m.obj1_secondPoint.Count <= 0)
            {

                if (m.obj1_firstPoint.Count <= 0)
                {
                    this.GetUnitGroup("G_player3_followingGroups_2").ShowUnitGroup(true);
                    this.MoveToLocation("G_player3_followingGroups_2", "L_obj1_goTo_3_allied", MoveMode.Directional | MoveMode.EdgeWalk, null, -1);
                }

                secondPoint.Destroy();
            }
        }
        if (m.obj1_thirdPoint.Contains(unitGroup))
        {
            m.obj1_thirdPoint.Remove(unitGroup);
            if (m.obj1_thirdPoint.Count <= 0)
            {
                thirdPoint.Destroy();
                this.GetUnitGroup("G_player3_followingGroups_3").ShowUnitGroup(true);
                this.MoveToLocation("G_player3_followingGroups_3", "L_obj1_goTo_4_allied", MoveMode.Directional | MoveMode.EdgeWalk, null, -1);
            }

            // This chatter check runs on every third-point wipe-out, not only when the list
            // empties.
            if (!alliesAreJoiningChatter)
            {
                MissionChatter(Portrait.GE_Commander, "a1_ge01_cmdr02", 0f, 2f, MissionVoiceMode.Normal);
                alliesAreJoiningChatter = true;
            }
        }

        if (obj1State == 0 && m.obj1_firstPoint.Count <= 0 && m.obj1_secondPoint.Count <= 0 && m.obj1_thirdPoint.Count <= 0)
        {
            obj1State = 1;
            SetObjectiveSuccess();
            MissionChatter(Portrait.GE_Commander, "a1_ge01_cmdr03", 0f, 2f, MissionVoiceMode.Normal);

            // Reinforcement_2 is revealed and sent to L_ReinforcementSensor_2, where the mission's
            // OnUnitEnteredLocation hands it to Player1.
            GetUnitGroup("G_player1_Reinforcement_2").ShowUnitGroup(true);
            this.MoveToLocation("G_player1_Reinforcement_2", "L_ReinforcementSensor_2", MoveMode.EdgeWalk, null, -1);
        }
    }

    public override void OnChatterEnded()
    {
        string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
        if (chatterCode == "a1_ge01_cmdr03")
        {
            this.CreateObjective<Addon1_GE01_Obj2>("a1_ge01_obj02");
            this.DestroyObjective();
        }
    }

    public override void OnSkipObjective()
    {
        foreach(var unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            if (unitGroup.GetActiveUnitCount(true, false) <= 0)
            {
                continue;
            }

            if (unitGroup.name.Contains("obj1"))
            {
                foreach(var unit in unitGroup.units)
                {
                    // Zeroes hp on every unit of obj1 groups that still have active units.
                    unit.state.hp = 0;
                }
            }
        }
        this.GetUnitGroup("G_player3_followingGroups_1").ShowUnitGroup(true);
        this.GetUnitGroup("G_player3_followingGroups_2").ShowUnitGroup(true);
        this.GetUnitGroup("G_player3_followingGroups_3").ShowUnitGroup(true);
    }
}
