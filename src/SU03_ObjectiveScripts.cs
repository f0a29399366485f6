/*
 * Objective scripts for the mission. The first objective gathers enemy unit groups into seven
 * camps by name, marks each camp, and as camps fall it updates a counter, hands out air support
 * and sends reinforcements, completing when no camp is left. Reinforcement groups are given to
 * Player1 when their Player3 units enter a sensor location. The second objective tracks the train
 * station groups, calls in a train once after sustained combat or heavy losses, and completes when
 * every station group is wiped out. Both objectives reach shared mission state through the cast
 * Mission.instance.
 */
using Kite;
using System;
using System.Collections.Generic;
using System.Linq;

[Serializable]
public class Addon3_SU03_Mannerheim_OBJ1 : ObjectiveLogic
{
    /// <summary>
    /// Set once in OnStart and used as the fixed baseline for how many camps remain.
    /// </summary>
    private int numberOfCamps;

    private Addon3_SU03_Mannerheim m;
    /// <summary>
    /// Keys are lists compared by reference, so a lookup works only with the same list instance;
    /// GetDefenseGroupOfWipedGroup returns that instance, and removing members from it in place
    /// keeps the key valid.
    /// </summary>
    private Dictionary<List<UnitGroup>, Marker> defenseGroups;

    public override void OnStart()
    {
        m = (Addon3_SU03_Mannerheim)Mission.instance;

        // Contains is a substring match, so a name holding "DefenseGroup_1" followed by more
        // digits would also land in camp 1.
        List<UnitGroup> waypoint1 = new List<UnitGroup>(GameLogic.instance.unitGroups.Values.Where(u => u.name.Contains("DefenseGroup_1")).ToList());
        List<UnitGroup> waypoint2 = new List<UnitGroup>(GameLogic.instance.unitGroups.Values.Where(u => u.name.Contains("DefenseGroup_2")).ToList());
        List<UnitGroup> waypoint3 = new List<UnitGroup>(GameLogic.instance.unitGroups.Values.Where(u => u.name.Contains("DefenseGroup_3")).ToList());
        List<UnitGroup> waypoint4 = new List<UnitGroup>(GameLogic.instance.unitGroups.Values.Where(u => u.name.Contains("DefenseGroup_4")).ToList());
        List<UnitGroup> waypoint5 = new List<UnitGroup>(GameLogic.instance.unitGroups.Values.Where(u => u.name.Contains("DefenseGroup_5")).ToList());
        List<UnitGroup> waypoint6 = new List<UnitGroup>(GameLogic.instance.unitGroups.Values.Where(u => u.name.Contains("DefenseGroup_6")).ToList());
        List<UnitGroup> waypoint7 = new List<UnitGroup>(GameLogic.instance.unitGroups.Values.Where(u => u.name.Contains("DefenseGroup_7")).ToList());

        // Camps 4 to 7 and every group whose name holds "trainStation" get extra equipment; the
        // train station groups are the second objective's targets.
        foreach (var u in waypoint4) { m.SetExtraEquipmentForUnitGroup(u); }
        foreach (var u in waypoint5) { m.SetExtraEquipmentForUnitGroup(u); }
        foreach (var u in waypoint6) { m.SetExtraEquipmentForUnitGroup(u); }
        foreach (var u in waypoint7) { m.SetExtraEquipmentForUnitGroup(u); }
        foreach (var u in GameLogic.instance.unitGroups.Values)
        {
            if (u.name.Contains("trainStation"))
            {
                m.SetExtraEquipmentForUnitGroup(u);
            }
        }

        // Each marker is placed once at the centre the camp's groups have now, and it does not
        // follow them.
        defenseGroups = new Dictionary<List<UnitGroup>, Marker>()
        {
            { waypoint1, objective.AddMarker(MissionHelper.GetUnitGroupsCenter(waypoint1), MarkerType.Attack, MarkerSize.Large)},
            { waypoint2, objective.AddMarker(MissionHelper.GetUnitGroupsCenter(waypoint2), MarkerType.Attack, MarkerSize.Large)},
            { waypoint3, objective.AddMarker(MissionHelper.GetUnitGroupsCenter(waypoint3), MarkerType.Attack, MarkerSize.Large)},
            { waypoint4, objective.AddMarker(MissionHelper.GetUnitGroupsCenter(waypoint4), MarkerType.Attack, MarkerSize.Large)},
            { waypoint5, objective.AddMarker(MissionHelper.GetUnitGroupsCenter(waypoint5), MarkerType.Attack, MarkerSize.Large)},
            { waypoint6, objective.AddMarker(MissionHelper.GetUnitGroupsCenter(waypoint6), MarkerType.Attack, MarkerSize.Large)},
            { waypoint7, objective.AddMarker(MissionHelper.GetUnitGroupsCenter(waypoint7), MarkerType.Attack, MarkerSize.Large)}
        };

        numberOfCamps = defenseGroups.Count;

        // Nothing has been removed yet, so with seven camps the counter starts at 7 using the
        // plural key; the singular key is used only when 0 or 1 remain.
        int numberOfRemovedCamps = numberOfCamps - defenseGroups.Count;
        UpdateObjectiveText(((defenseGroups.Count - numberOfRemovedCamps) < 2) ? "addon3_su03_obj1_counter_singular" : "addon3_su03_obj1_counter_plural", (defenseGroups.Count - numberOfRemovedCamps));

        SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
        SetPlayerForUnitGroup("G_player1_Other", PlayerId.Player1);

        AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 2, 2);
        AddAirSupport(PlayerId.Player1, AircraftType.Recon, 2, 2);

        // Two patrol groups start walking their paths in patrol mode when the objective begins.
        AttackMoveOnPath("G_forestPatrol_1", "P_patrolPath_1", MoveMode.Patrol);
        AttackMoveOnPath("G_forestPatrol_2", "P_patrolPath_3", MoveMode.Patrol);

        // Both mine operations start together with this objective.
        m.mineOperation1.StartMineOperation();
        m.mineOperation2.StartMineOperation();
    }

    List<UnitGroup> GetDefenseGroupOfWipedGroup(UnitGroup wipedGroup)
    {
        // Linear search that returns the first camp list holding the group, or null for a group
        // that belongs to no camp.
        foreach (var group in defenseGroups)
        {
            var key = group.Key;
            if (key.Contains(wipedGroup))
            {
                return key;
            }
        }

        return null;
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // Only units owned by Player3 that enter the reinforcement sensor count, and only for the
        // two named reinforcement groups.
        if (unit.unitGroup && (unit.state.player == PlayerId.Player3) && locationName == "L_obj1_reinforcementSensor")
        {
            if (unit.unitGroup.name == "G_player1_Reinforcement_1")
            {
                SetPlayerForUnitGroup(unit.unitGroup, PlayerId.Player1);
                // Overwritten by whichever reinforcement arrived last.
                m.actualReinforcementUnits = unit.unitGroup;

                AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 1, 1);
                AddAirSupport(PlayerId.Player1, AircraftType.ParatrooperPlane, 1, 1);

                MissionChatter(Portrait.SU_Commander, "cmd_reinf", 0, 2, MissionVoiceMode.Normal);
            }
            else if (unit.unitGroup.name == "G_player1_Reinforcement_2")
            {
                SetPlayerForUnitGroup(unit.unitGroup, PlayerId.Player1);
                m.actualReinforcementUnits = unit.unitGroup;

                AddAirSupport(PlayerId.Player1, AircraftType.ParatrooperPlane, 2, 2);

                MissionChatter(Portrait.SU_Commander, "cmd_reinf", 0, 2, MissionVoiceMode.Normal);
            }
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {
        List<UnitGroup> defenseGroup = GetDefenseGroupOfWipedGroup(unitGroup);
        if (defenseGroup != null)
        {
            // A camp only falls once its list is empty, so every group in it must be wiped.
            defenseGroup.Remove(unitGroup);
            if (defenseGroup.Count <= 0)
            {
                Marker wipedGroupMarker = defenseGroups[defenseGroup];
                wipedGroupMarker.Destroy();
                defenseGroups.Remove(defenseGroup);

                // Tests the name of the group wiped last, which by then is the last member of the
                // fallen camp.
                if (unitGroup.name.Contains("DefenseGroup_1"))
                {
                    DisableLocation("L_obj1_recoveryOperation");
                }

                // Remaining equals defenseGroups.Count; with 7 camps and 2 destroyed, removed is 2
                // and the counter shows 5 with the plural key.
                int numberOfRemovedCamps = numberOfCamps - defenseGroups.Count;
                UpdateObjectiveText(((numberOfCamps - numberOfRemovedCamps) < 2) ? "addon3_su03_obj1_counter_singular" : "addon3_su03_obj1_counter_plural", (numberOfCamps - numberOfRemovedCamps));

                // Counts fall by one per camp, so each step fires once: after the 2nd fallen camp
                // (5 left), the 4th (3 left) and the 5th (2 left).
                if (defenseGroups.Count == numberOfCamps - 2)
                {
                    MissionChatter(Portrait.SU_Sergeant, "addon3_su03_srgnt03", 0, 2, MissionVoiceMode.Normal);

                    AddAirSupport(PlayerId.Player2, AircraftType.TacBomber, 2, 2);

                    UnitGroup reinforcementGroup1 = GetUnitGroup("G_player1_Reinforcement_1");
                    reinforcementGroup1.ShowUnitGroup(true);
                    // Reveals the reinforcement and moves it to the starter location; it is handed
                    // to Player1 in OnUnitEnteredLocation.
                    MoveToLocation(reinforcementGroup1.name, "L_obj1_starterLoc", MoveMode.Directional | MoveMode.EdgeWalk);
                }
                else if (defenseGroups.Count == numberOfCamps - 4)
                {
                    AddAirSupport(PlayerId.Player2, AircraftType.TacBomber, 2, 2);
                }
                else if (defenseGroups.Count == numberOfCamps - 5)
                {
                    AddAirSupport(PlayerId.Player2, AircraftType.TacBomber, 3, 3);

                    UnitGroup reinforcementGroup2 = GetUnitGroup("G_player1_Reinforcement_2");
                    reinforcementGroup2.ShowUnitGroup(true);
                    MoveToLocation(reinforcementGroup2.name, "L_obj1_starterLoc", MoveMode.Directional | MoveMode.EdgeWalk);
                }

                // Checked after the escalation steps, so the last camp falling still updates the
                // counter first.
                if (defenseGroups.Count <= 0)
                {
                    OnObjectiveCompleted();
                }
            }
        }
    }

    private void OnObjectiveCompleted()
    {
        // Sets the final text, marks success, tells the mission, and then destroys the objective,
        // in that order.
        UpdateObjectiveText("addon3_su03_obj1");
        SetObjectiveSuccess();
        m.OnObjectiveCompleted(objective);
        DestroyObjective();
    }

    public override void OnSkipObjective()
    {
        // Acts only when no objective has been completed yet; it reveals and wipes every group
        // left in the camps.
        if (m.objectivesCompleted == 0)
        {
            foreach (List<UnitGroup> unitGroupList in defenseGroups.Keys)
            {
                foreach (UnitGroup unitGroup in unitGroupList)
                {
                    unitGroup.ShowUnitGroup(true);
                    MissionHelper.WipeUnitGroup(unitGroup);
                }
            }
        }
    }
}

[Serializable]
public class Addon3_SU03_Mannerheim_OBJ2 : ObjectiveLogic
{
    private Marker railWayMarker;
    /// <summary>
    /// Every group whose name holds "trainStation", including the hidden train group, so that group
    /// also has to be wiped to complete.
    /// </summary>
    private List<UnitGroup> trainStationGroups;

    private Addon3_SU03_Mannerheim m;
    /// <summary>
    /// Set only in CallInTrainSupport; the callers check it, so the train comes once.
    /// </summary>
    private bool trainCalled;

    private bool trainStationGotInCombat;
    /// <summary>
    /// Counts 20-frame checks in a row during which a station group was in combat, not frames.
    /// </summary>
    private int trainStationInCombatTimer;
    private int airSupportCounter;

    public override void OnStart()
    {
        m = (Addon3_SU03_Mannerheim)Mission.instance;

        trainStationGroups = new List<UnitGroup>();
        trainStationGroups.AddRange(GameLogic.instance.unitGroups.Values.Where(u => u.name.Contains("trainStation")));

        railWayMarker = objective.AddMarker("L_obj2_trainStation", MarkerType.Attack, MarkerSize.Large);

        // The train group stays hidden until the train is called.
        UnitGroup trainGroup = GetUnitGroup("G_obj2_trainStation_4");
        trainGroup.ShowUnitGroup(false);
    }

    public override void OnUnitGroupCalledAirSupport(UnitGroup callerGroup)
    {
        // The counter stops at 2: after the second call, air support is removed from the help
        // types every station group may request, leaving only the artillery flag set
        // here.
        if (airSupportCounter < 2 && trainStationGroups.Contains(callerGroup)) // Prevent spam of calling in air support
        {
            // Only calls from station groups count.
            airSupportCounter++;
            if (airSupportCounter == 2)
            {
                foreach (UnitGroup u in trainStationGroups)
                {
                    u.possibleHelpTypes = UnitGroup.HelpType.Artillery;
                }
                UnityEngine.Debug.Log("Calling airsupport has been disabled for the train station");
            }
        }
    }

    public override void OnServerUpdate()
    {
        // Checks every 20th server frame, so 15 checks in a row in combat means about 300 server
        // frames before the train comes.
        if (m.serverFrameCount % 20 == 0)
        {
            if (trainStationGotInCombat && !trainCalled)
            {
                bool isInCombat = false;
                foreach (UnitGroup group in trainStationGroups)
                {
                    if (group.isGroupInCombat)
                    {
                        isInCombat = true;
                        break;
                    }
                }

                if (isInCombat)
                {
                    trainStationInCombatTimer += 1;

                    // Equality fires only once, and trainCalled then stops this branch.
                    if (trainStationInCombatTimer == 15)
                    {
                        CallInTrainSupport();
                    }
                }
                else
                {
                    // If combat stops before 15 checks, the timer resets and a new
                    // OnUnitGotInCombat is needed to start counting again.
                    trainStationGotInCombat = false;
                    trainStationInCombatTimer = 0;
                }
            }
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {
        if (trainStationGroups.Contains(unitGroup))
        {
            trainStationGroups.Remove(unitGroup);
            // Once 3 or fewer station groups remain, the train is called if it has not come yet;
            // if the count falls straight to 0, it is still called just before completion.
            if (trainStationGroups.Count <= 3 && !trainCalled)
            {
                CallInTrainSupport();
            }
            if (trainStationGroups.Count <= 0)
            {
                railWayMarker.Destroy();
                OnObjectiveCompleted();
            }
        }
    }

    private void OnObjectiveCompleted()
    {
        SetObjectiveSuccess();
        m.OnObjectiveCompleted(objective);
        DestroyObjective();
    }

    private void CallInTrainSupport()
    {
        UnityEngine.Debug.Log("Train support has been called in!");

        // Set before CallTrain so later checks already see the train as called.
        trainCalled = true;
        UnitGroup trainGroup = GetUnitGroup("G_obj2_trainStation_4");
        trainGroup.ShowUnitGroup(true);
        // The delivery carries the train group's own units for Player2; once delivery is done, the
        // callback makes the group a defender and sends it on an attack move to the team position.
        CallTrain(m.trainSetup, "P_trainIn", "P_trainOut", PlayerId.Player2, trainGroup.units, Player.DeliveryFlags.DestroyOnDone, null, delegate
        {
            trainGroup.type = UnitGroup.UnitGroupType.Defender;
            AttackMoveToLocation(trainGroup.name, "L_obj2_trainTeamPos");
        });
    }

    public override void OnUnitGotInCombat(ServerUnit unit)
    {
        // Matches "obj2_trainStation" in the name, which is narrower than the "trainStation"
        // filter in OnStart; it only starts the timer, which OnServerUpdate then runs.
        if (!trainCalled && !trainStationGotInCombat && unit.unitGroup && unit.unitGroup.name.Contains("obj2_trainStation"))
        {
            trainStationGotInCombat = true;
        }
    }

    public override void OnSkipObjective()
    {
        // Acts only when exactly one objective has been completed; it reveals and wipes all
        // station groups that are left.
        if (m.objectivesCompleted == 1)
        {
            foreach (UnitGroup unitGroup in trainStationGroups)
            {
                unitGroup.ShowUnitGroup(true);
            }
            MissionHelper.WipeUnitGroups(trainStationGroups);
        }
    }
}
