/*
 * Runs the defensive stage of the mission. Five enemy waves arrive on timers, and each one first
 * advances to a marked staging point and then pushes on to a destination. If any Player2 unit
 * reaches one of those destinations, the mission ends in defeat. Two of the waves also bring
 * reinforcement trains, whose units are handed to Player1 and split into two groups when they
 * arrive. The marker fields double as per-wave flags, and stateObj2 moves the flow from fighting
 * (1) through two chained commander lines (2, 3) to the handoff to the next objective (4), with 10
 * marking defeat.
 */
using System.Collections.Generic;
using UnityEngine;

public class Addon3_SU02_Salla_Obj2 : ObjectiveLogic
{
    /// <summary>
    /// Stage of this objective: 1 while the waves are active, 2 and 3 while the closing chatter
    /// plays, 4 after the handoff and 10 after defeat. Only state 1 lets an enemy arrival cause
    /// defeat.
    /// </summary>
    private int stateObj2;
    /// <summary>
    /// One Defend marker per wave. A non-null marker means the wave was sent and its group has not
    /// yet been wiped out or ordered to retreat.
    /// </summary>
    private Marker markerObj21;
    private Marker markerObj22;
    private Marker markerObj23;
    private Marker markerObj24;
    private Marker markerObj25;

    /// <summary>
    /// Cached mission instance. It supplies the reinforcement groups and the train setup, and it is
    /// written to for the train cooldown.
    /// </summary>
    private Addon3_SU02_Salla m;

    public override void OnStart()
    {
        stateObj2 = 1;
        m = (Addon3_SU02_Salla)Mission.instance;

        IncreaseLevelLimits();

        //	Villagers
        ShowUnitGroup("G_SU_N_front", true);
        SetPlayerForUnitGroup("G_SU_N_front", PlayerId.Player1);

        ShowUnitGroup("G_P3_guards", true);
        ShowUnitGroup("G_P3_patrol_1", true);
        ShowUnitGroup("G_P3_patrol_2", true);
        ShowUnitGroup("G_P3_patrol_3", true);
        ShowUnitGroup("G_P3_patrol_4", true);
        ShowUnitGroup("G_P3_patrol_round", true);

        AttackMoveOnPath("G_P3_patrol_1", "P_P3_patrol_1", MoveMode.Patrol);
        AttackMoveOnPath("G_P3_patrol_2", "P_P3_patrol_2", MoveMode.Patrol);
        AttackMoveOnPath("G_P3_patrol_3", "P_P3_patrol_3", MoveMode.Patrol);
        AttackMoveOnPath("G_P3_patrol_4", "P_P3_patrol_4", MoveMode.Patrol);
        AttackMoveOnPath("G_P3_patrol_round", "P_P3_patrol_round", MoveMode.Patrol);

        // The waves start 80 timer units apart, at 15, 95, 175, 255 and 335. OnTimerEnded matches
        // these exact names, so renaming one here silently drops that wave.
        StartTimer("sendAttack1_1", 15f);
        StartTimer("sendAttack1_2", 95f);
        StartTimer("sendAttack1_3", 175f);
        StartTimer("sendAttack1_4", 255f);
        StartTimer("sendAttack1_5", 335f);

        Addon3_SU02_Salla mission = (Addon3_SU02_Salla)Mission.instance;
        mission.ChangeToNextWeather(240f);
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // Only counts while the waves are being fought. Setting stateObj2 to 10 below makes the
        // defeat fire once, and after success (state 2 or later) enemy units that linger or
        // retreat no longer cause defeat.
        if (stateObj2 == 1)
        {
            if (unit.state.player == PlayerId.Player2)
            {
                if (locationName == "L_attackDest01" || locationName == "L_attackDest02" ||
                    locationName == "L_attackDest03" || locationName == "L_attackDest04" ||
                    locationName == "L_attackDest05")
                {
                    stateObj2 = 10;
                    SetObjectiveFailed();
                    Defeat();
                }
            }
        }
    }

    // виполнення атаки по епізодам
    private void Att1Done(UnitGroup ug)
    {
        // Called once the first wave reaches its staging point. It then pushes on to
        // L_attackDest01, where any arriving Player2 unit triggers defeat in
        // OnUnitEnteredLocation.
        AttackMoveToLocation("G_obj1_att01", "L_attackDest01", MoveMode.Normal);
    }

    private void Att2Done(UnitGroup ug)
    {
        AttackMoveToLocation("G_obj1_att02", "L_attackDest02", MoveMode.Normal);
    }
    
    private void Att3Done(UnitGroup ug)
    {
        AttackMoveToLocation("G_obj1_att03", "L_attackDest03", MoveMode.Normal);
    }

    private void Att4Done(UnitGroup ug)
    {
        AttackMoveToLocation("G_obj1_att04", "L_attackDest04", MoveMode.Normal);
    }

    private void Att5Done(UnitGroup ug)
    {
        AttackMoveToLocation("G_obj1_att05", "L_attackDest05", MoveMode.Normal);
    }


    public override void OnTimerEnded(string timerString)
    {
        // Every wave follows the same steps: place a Defend marker at its staging location, reveal
        // the group and edge-walk it there. The AttNDone callback then sends it on to its
        // destination. Waves 2 and 3 also call a reinforcement train.
        if (timerString == "sendAttack1_1") // виконання атаки по епізодам
        {
            markerObj21 = objective.AddMarker("L_attackMark01", MarkerType.Defend, MarkerSize.Large);

            ShowUnitGroup("G_obj1_att01", true);
            AttackMoveToLocation("G_obj1_att01", "L_attackMark01", MoveMode.EdgeWalk, Att1Done);
        }
        else if (timerString == "sendAttack1_2")
        {
            markerObj22 = objective.AddMarker("L_attackMark02", MarkerType.Defend, MarkerSize.Large);

            ShowUnitGroup("G_obj1_att02", true);
            AttackMoveToLocation("G_obj1_att02", "L_attackMark02", MoveMode.EdgeWalk, Att2Done);

            // reinforcement 1 (eastern side)
            ShowUnitGroup(m.reinfGroup1, true);
            // The train units belong to Player3 during delivery. Reinf1Unloaded continues the
            // chain, and ownership passes to Player1 only in Reinf1Arrived.
            CallTrain(m.trainSetup, "P_trainIn", "P_trainOut", PlayerId.Player3, m.reinfGroup1.units, Player.DeliveryFlags.DestroyOnDone, null, Reinf1Unloaded);
            // Shared cooldown on the mission object, set to 160 each time a train is called from
            // this objective.
            m.trainCoolDown = 160;
        }
        else if (timerString == "sendAttack1_3")
        {
            markerObj23 = objective.AddMarker("L_attackMark03", MarkerType.Defend, MarkerSize.Large);

            ShowUnitGroup("G_obj1_att03", true);
            AttackMoveToLocation("G_obj1_att03", "L_attackMark03", MoveMode.EdgeWalk, Att3Done);
         
            // reinforcement 2 (western side)
            ShowUnitGroup(m.reinfGroup2, true);
            // Same chain as wave 2, but for reinfGroup2, continuing in Reinf2Unloaded and
            // Reinf2Arrived.
            CallTrain(m.trainSetup, "P_trainIn", "P_trainOut", PlayerId.Player3, m.reinfGroup2.units, Player.DeliveryFlags.DestroyOnDone, null, Reinf2Unloaded);
            m.trainCoolDown = 160;
        }
        else if (timerString == "sendAttack1_4")
        {
            markerObj24 = objective.AddMarker("L_attackMark04", MarkerType.Defend, MarkerSize.Large);

            ShowUnitGroup("G_obj1_att04", true);
            AttackMoveToLocation("G_obj1_att04", "L_attackMark04", MoveMode.EdgeWalk, Att4Done);
        }
        else if (timerString == "sendAttack1_5")
        {
            markerObj25 = objective.AddMarker("L_attackMark05", MarkerType.Defend, MarkerSize.Large);

            ShowUnitGroup("G_obj1_att05", true);
            AttackMoveToLocation("G_obj1_att05", "L_attackMark05", MoveMode.EdgeWalk, Att5Done);
        }
    }

    void Reinf1Unloaded(ServerUnit su, UnitCommand uc)
    {
        // Train completion callback. It moves the whole reinforcement group to its first
        // destination and hands off to Reinf1Arrived when the group gets there.
        MoveToLocation(m.reinfGroup1, GetLocation("L_reinf_dest01"), MoveMode.Normal, Reinf1Arrived);
    }

    void Reinf1Arrived(UnitGroup ug)
    {
        // Iterates over a copy, so any change to the group's unit list while passengers get out
        // cannot invalidate the enumeration.
        List<ServerUnit> units = new List<ServerUnit>();
        units.AddRange(m.reinfGroup1.units);
        foreach (ServerUnit su in units)
        {
            if (su.GetUnitType() == UnitType.Vehicle)
                su.crewManager.UnloadPassengers();
        }
        // The group is handed to the player only now, after it has reached its destination and its
        // vehicles have unloaded.
        SetPlayerForUnitGroup(m.reinfGroup1, PlayerId.Player1);
        
        //  Soldiers down
        for (int i = m.reinfGroup1.units.Count - 1; 0 <= i; i--)
        {
            // The loop walks backwards, so if SetUnitGroup removes a unit from this list, the
            // indices of units not yet checked stay valid. Infantry, armor and SPAA move into a
            // separate group that advances to L_reinf_dest01inf, and all other units stay at
            // L_reinf_dest01.
            if (m.reinfGroup1.units[i].prototype.type == UnitType.Infantry || m.reinfGroup1.units[i].prototype.type == UnitType.Armor || m.reinfGroup1.units[i].prototype.subtype == Subtype.SPAA)
            {
                SetUnitGroup(m.reinfGroup1.units[i], "G_SU_reinf01inf");
            }
        }
        MoveToLocation("G_SU_reinf01inf", "L_reinf_dest01inf", MoveMode.Normal);
        MissionChatter(Portrait.SU_Commander, "cmd_reinf", 0, 2, MissionVoiceMode.Normal);
        SendMinimapWarning(MinimapWarningType.POI, "L_reinf_dest01");
    }

    void Reinf2Unloaded(ServerUnit su, UnitCommand uc)
    {
        MoveToLocation(m.reinfGroup2, GetLocation("L_reinf_dest02"), MoveMode.Normal, Reinf2Arrived);
    }

    /// <summary>
    /// Same sequence as Reinf1Arrived for the second reinforcement, ending with G_SU_reinf02inf at
    /// L_reinf_dest02inf.
    /// </summary>
    void Reinf2Arrived(UnitGroup ug)
    {
        List<ServerUnit> units = new List<ServerUnit>();
        units.AddRange(m.reinfGroup2.units);
        foreach (ServerUnit su in units)
        {
            if (su.GetUnitType() == UnitType.Vehicle)
                su.crewManager.UnloadPassengers();
        }
        SetPlayerForUnitGroup(m.reinfGroup2, PlayerId.Player1);

        //  Soldiers down
        for (int i = m.reinfGroup2.units.Count - 1; 0 <= i; i--)
        {
            if (m.reinfGroup2.units[i].prototype.type == UnitType.Infantry || m.reinfGroup2.units[i].prototype.type == UnitType.Armor || m.reinfGroup2.units[i].prototype.subtype == Subtype.SPAA)
            {
                SetUnitGroup(m.reinfGroup2.units[i], "G_SU_reinf02inf");
            }
        }
        MoveToLocation("G_SU_reinf02inf", "L_reinf_dest02inf", MoveMode.Normal);
        MissionChatter(Portrait.SU_Commander, "cmd_reinf", 0, 2, MissionVoiceMode.Normal);
        SendMinimapWarning(MinimapWarningType.POI, "L_reinf_dest02");
    }

    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        // The null checks make each block act at most once per wave and skip waves that were never
        // sent. They also keep a repeated event for the same name from touching a destroyed
        // marker.
        if (markerObj21 != null && wipedGroup.name == "G_obj1_att01")
        {
            markerObj21.Destroy();
            markerObj21 = null;
        }
        if (markerObj22 != null && wipedGroup.name == "G_obj1_att02")
        {        
            markerObj22.Destroy();
            markerObj22 = null;
        }
        if (markerObj23 != null && wipedGroup.name == "G_obj1_att03")
        {
            markerObj23.Destroy();
            markerObj23 = null;
        }
        if (markerObj24 != null && wipedGroup.name == "G_obj1_att04")
        {
            markerObj24.Destroy();
            markerObj24 = null;
        }
        // Only the fifth wave decides success. Once it is wiped out, the objective succeeds even
        // if earlier waves still have units, and those survivors are pulled back.
        if (markerObj25 != null && wipedGroup.name == "G_obj1_att05")
        {
            markerObj25.Destroy();
            markerObj25 = null;
            SetObjectiveSuccess();

            if (markerObj21 != null)
            {
                markerObj21.Destroy();
                markerObj21 = null;
                // Surviving earlier waves retreat instead of going on toward their destinations.
                // For example, if wave 2 still has units, its marker is removed and G_obj1_att02
                // moves to L_attackRetreat02.
                MoveToLocation("G_obj1_att01", "L_attackRetreat01", MoveMode.Normal);
            }
            if (markerObj22 != null)
            {
                markerObj22.Destroy();
                markerObj22 = null;
                MoveToLocation("G_obj1_att02", "L_attackRetreat02", MoveMode.Normal);
            }
            if (markerObj23 != null)
            {
                markerObj23.Destroy();
                markerObj23 = null;
                MoveToLocation("G_obj1_att03", "L_attackRetreat03", MoveMode.Normal);
            }
            if (markerObj24 != null)
            {
                markerObj24.Destroy();
                markerObj24 = null;
                MoveToLocation("G_obj1_att04", "L_attackRetreat04", MoveMode.Normal);
            }
            // Leaving state 1 turns off the defeat check, and the chatter started next drives the
            // rest of the flow through OnChatterEnded.
            stateObj2 = 2;

            MissionChatter(Portrait.SU_Commander, "cmd_generic03", 0, 2, MissionVoiceMode.Normal);
        }
    }

    public override void OnChatterEnded()
    {
        // Each finished commander line advances one step. The end of the success line (state 2)
        // plays the follow-up, and the end of that line (state 3) creates the next objective and
        // removes this one. Chatter that ends in any other state, such as reinforcement lines
        // during state 1, is ignored here.
        if (stateObj2 == 2)
        {
            stateObj2 = 3;
            MissionChatter(Portrait.SU_Commander, "a3_su02_cmdr05", 0, 2, MissionVoiceMode.Normal);
        }
        else if (stateObj2 == 3)
        {
            stateObj2 = 4;
            // The next objective is created before this one is destroyed, so the final stage
            // starts in the same call that ends this one.
            CreateObjective<Addon3_SU02_Salla_Obj3>("a3_su02_obj3");
            DestroyObjective();
        }
    }
}
