/*
 * Runs the opening beach landing: it tracks the starter landing boats until each has unloaded or
 * been lost, and it tracks the enemy groups on the left and right beaches until all are wiped out.
 * When a boat empties, the code may play a landing chatter line and, at random, call an enemy
 * bomber on the troops it carried. OnStart fills the boat dictionary, the two beach lists and the
 * chatter table that the server update and wipe-out handlers then drain. Bomber calls share a
 * 45-second cooldown and a cap of three. Each sent bomber is watched until its HE ammo is spent,
 * and then it is ordered away.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[System.Serializable]
public class Addon2_JP02_Singapore_Obj1 : ObjectiveLogic
{
    Addon2_JP02_Singapore m;

    /// <summary>
    /// Index 0 marks the left beach and index 1 the right beach; each is destroyed when its side's
    /// list empties.
    /// </summary>
    Marker[] objectiveMarkers = new Marker[2];
    List<UnitGroup> obj1LeftBeachGroups = new List<UnitGroup>();
    List<UnitGroup> obj1RightBeachGroups = new List<UnitGroup>();

    /// <summary>
    /// Counts successful bomber calls made from wipe-outs on each side; each side allows one.
    /// </summary>
    int leftAirplaneSent;
    int rightAirplaneSent;

    /// <summary>
    /// Maps each starter boat to the passengers it carried at start, which are its crew units whose
    /// name does not contain "crewman". An entry is removed once the boat is dead, destroyed or has
    /// no passengers left.
    /// </summary>
    Dictionary<ServerUnit, List<ServerUnit>> landingBoatsDictionary = new Dictionary<ServerUnit, List<ServerUnit>>();
    bool monitorLandingBoats = true;

    Dictionary<string, Portrait> landingChatters = new Dictionary<string, Portrait>();
    bool landingChattersEnabled = true;

    /// <summary>
    /// Total bomber calls made on landing troops, from boats and beach wipe-outs together;
    /// SendAircraftOnLandingPeople stops at 3.
    /// </summary>
    int aircraftCalledOnLandingUnits;
    List<ServerUnit> monitoredAircrafts = new List<ServerUnit>();
    bool enemyAirStrikeAvailable = true;

    public override void OnStart()
    {
        // m must be set before anything else, because SendAircraftOnLandingPeople reads
        // m.firstObjective, which is assigned on the next line.
        m = (Addon2_JP02_Singapore)Mission.instance;
        m.firstObjective = objective;

        SetPlayerForUnitGroup("G_player1_StarterTeam", PlayerId.Player1);

        foreach (var unit in GetUnitGroup("G_player1_StarterTeam").units)
        {
            landingBoatsDictionary.Add(unit, unit.crewManager.units.Where(u => !u.name.Contains("crewman")).ToList());
        }

        // The same boats are handed to the mission's shared reinforcement boat list, and the
        // mission flag marks them as monitored.
        m.reinforcementBoats.AddRange(GetUnitGroup("G_player1_StarterTeam").units);
        m.boatsMonitored = true;

        // Only enemy groups that still have active units are sorted, by name, into the left or
        // right beach list; a name matching neither is ignored.
        foreach (UnitGroup unitGroup in GameLogic.instance.unitGroups.Values)
        {
            // Skip unit groups with zero active units
            if (unitGroup.GetActiveUnitCount(true) <= 0) continue;

            // Skip unit groups NOT for player1 - enemy only assets
            if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy) continue;

            if (unitGroup.name.Contains("obj1_beach_leftside"))
            {
                obj1LeftBeachGroups.Add(unitGroup);
            }
            else if (unitGroup.name.Contains("obj1_beach_rightside"))
            {
                obj1RightBeachGroups.Add(unitGroup);
            }
        }

        Debug.LogFormat(">>> {0} to complete the following unit group must wipe: <<<", objective.objectiveLogic.GetType());

        foreach (var u in obj1LeftBeachGroups)
        {
            Debug.LogFormat(">>> <color=yellow>{0}</color> <<<<", u.name);
        }

        foreach (var u in obj1RightBeachGroups)
        {
            Debug.LogFormat(">>> <color=yellow>{0}</color> <<<<", u.name);
        }

        // Add markers
        objectiveMarkers[0] = objective.AddMarker(MissionHelper.GetUnitGroupsCenter(obj1LeftBeachGroups), MarkerType.Attack, MarkerSize.Large);
        // Each marker sits at the centre of its side's groups, so the lists must be filled before
        // this point.
        objectiveMarkers[1] = objective.AddMarker(MissionHelper.GetUnitGroupsCenter(obj1RightBeachGroups), MarkerType.Attack, MarkerSize.Large);

        // Setup chatters
        landingChatters.Add("a2_jp02_srgnt13", Portrait.JP_Sergeant);
        // Keys are chatter line ids played at random by m.PlayRandomChatterFromDictionary when a
        // boat empties.
        landingChatters.Add("a2_jp02_srgnt14", Portrait.JP_Sergeant);
        landingChatters.Add("a2_jp02_srgnt15", Portrait.JP_Sergeant);
    }

    public override void OnServerUpdate()
    {
        // Landing and bomber checks run only on updates where the mission's shared frame counter
        // reads zero.
        if (m.serverFrameCount == 0)
        {
            MonitorLandingBoats();

            MonitorSentAircrafts();
        }
    }

    /// <summary>
    /// Picks the first unit in preferedUnits, or in all active server units when none are given,
    /// that belongs to Player1, is infantry, is in searchLocationName if one is given, and has no
    /// owner. It then calls one bomber for Player4 on that unit. Returns false, and changes
    /// nothing, when the first objective is unset, the cooldown is running, three calls were
    /// already made or no unit qualifies.
    /// </summary>
    bool SendAircraftOnLandingPeople(List<ServerUnit> preferedUnits = null, string searchLocationName = null)
    {
        // Return fail if first objective is not set
        if (m.firstObjective == null) return false;

        // Return fail if enemy air strike is not available
        if (!enemyAirStrikeAvailable) return false;

        // Return fail if max aircraft called on landing units is reached
        if (aircraftCalledOnLandingUnits >= 3) return false;

        // Update preferedUnits if not set
        if (preferedUnits == null)
        {
            preferedUnits = GameLogic.instance.activeServerUnits;
        }

        ServerUnit targetUnit = null;

        // Find our infantry unit in list
        foreach (var unit in preferedUnits)
        {
            if (unit.GetUnitAlignment(PlayerId.Player1) != Unit.UnitAlignment.Own) continue;

            if (!unit.IsInfantry()) continue;

            if (searchLocationName != null)
            {
                if (!unit.IsInLocation(searchLocationName)) continue;
            }

            if (unit.HasOwner()) continue;

            // Assign target unit set
            targetUnit = unit;
            break;
        }

        if (targetUnit == null)
        {
            Debug.Log(">>> No target found for aircraft! <<<");
            return false;
        }

        // Create new add-air-support command
        AddAirSupport(PlayerId.Player4, AircraftType.TacBomber, 1, 1);

        var targetPosition = targetUnit.ServerPosition;
        var locationPosition = GetLocation("P4_AirStartLocation").position;
        Vector3 direction = targetPosition - locationPosition;
        // The strike heading runs from P4_AirStartLocation toward the target, so the bomber
        // arrives from that side of the map.
        float dirAngle = Kite.Vec2.DirToAngle(direction);

        var aircraftUnit = CallAirStrike(AircraftType.TacBomber, targetUnit.ServerPosition, dirAngle, PlayerId.Player4);
        // The bomber keeps only a small HE load (0.11), so MonitorSentAircrafts can tell when it
        // has dropped its payload.
        aircraftUnit.state.resources.ammoAPBomb = 0;
        aircraftUnit.state.resources.ammoAP = 0;
        aircraftUnit.state.resources.ammoHE = 0.11f;

        Debug.Log($">>> Aircraft has been called on unit: {targetUnit.name} <<<");

        aircraftCalledOnLandingUnits += 1;

        monitoredAircrafts.Add(aircraftUnit);

        enemyAirStrikeAvailable = false;
        // Blocks further calls for 45 seconds; the cap of 3 still applies after the cooldown ends.
        DelayCall(45f, () =>
        {
            enemyAirStrikeAvailable = true;
        });

        return true;
    }

    void MonitorSentAircrafts()
    {
        if (monitoredAircrafts.Count <= 0) return;

        // The loop runs backwards so that removing the current entry does not skip the next one.
        for (int i = monitoredAircrafts.Count - 1; i >= 0; i--)
        {
            var unit = monitoredAircrafts[i];

            // An HE load under 0.005 counts as spent. The aircraft is dropped from the list at
            // once, so the return is scheduled only once.
            if (unit.state.resources.ammoHE < 0.005f)
            {
                DelayCall(2f, () =>
                {
                    m.AddCommand("AircraftReturn", () =>
                    {
                        var command = new UnitCommand(UnitCommandType.MoveToPoint);
                        // The move target is the aircraft's heading direction scaled by 200, sent
                        // with the Internal and Rush flags.
                        command.targetPoint = unit.ServerYaw.ToDir() * 200f;
                        command.flags = CommandFlags.Internal | CommandFlags.Rush;
                        command.CompletionDelegate += Player.OnAirstrikeComplete;
                        unit.ExecuteCommand(command);
                    });
                });

                monitoredAircrafts.Remove(unit);
            }
        }
    }

    void MonitorLandingBoats()
    {
        if (!monitorLandingBoats) return;

        // Boats to drop are gathered here and removed after the loop, because a dictionary cannot
        // be changed while it is enumerated.
        List<ServerUnit> list = new List<ServerUnit>();

        foreach (var boat in landingBoatsDictionary.Keys)
        {
            if (boat.isDead || boat.isDestroyed)
            {
                list.Add(boat);
                continue;
            }

            if (!boat.crewManager.HasPassengers())
            {
                // Landing chatter has a 5-second cooldown, so boats that unload together produce
                // one line.
                if (landingChattersEnabled)
                {
                    m.PlayRandomChatterFromDictionary(landingChatters);

                    landingChattersEnabled = false;
                    DelayCall(5f, () =>
                    {
                        landingChattersEnabled = true;
                    });
                }

                list.Add(boat);

                // The count is read before this pass's removals. For example, with three boats,
                // one already removed and one now empty, the count is 2 and the sergeant line is
                // scheduled 45 seconds later.
                if (landingBoatsDictionary.Count == 2)
                {
                    DelayCall(45f, () =>
                    {
                        MissionChatter(Portrait.JP_Sergeant, "a2_jp02_srgnt01");
                    });
                }

                // Roughly a one-in-three chance to call a bomber on this boat's own passengers
                // inside L_LandingAirStrikeLoc; the call can still fail its own checks.
                if (Kite.ServerRandom.Range(0, 99) < 33)
                {
                    SendAircraftOnLandingPeople(landingBoatsDictionary[boat], "L_LandingAirStrikeLoc");
                }
            }
        }

        foreach (var boat in list)
        {
            if (landingBoatsDictionary.ContainsKey(boat))
            {
                landingBoatsDictionary.Remove(boat);
            }
        }

        list.Clear();

        // Once no boats are left, monitoring stops for good. In autotest, all living Player1
        // infantry are reported as unloaded.
        if (landingBoatsDictionary.Count <= 0)
        {
            monitorLandingBoats = false;

            // Auto-test unloading infantry player units
            if (GameLogic.instance.autotestEnabled && m.missionTest)
            {
                List<ServerUnit> unitsUnloaded = new List<ServerUnit>();

                foreach (var unit in GameLogic.instance.activeServerUnits)
                {
                    if (unit.state.player != PlayerId.Player1)
                        continue;

                    if (!unit.IsInfantry() || !unit.IsAlive())
                        continue;

                    unitsUnloaded.Add(unit);
                }

                m.missionTest.OnPlayerUnitsUnloaded(unitsUnloaded);
            }
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {
        if (obj1LeftBeachGroups.Contains(unitGroup))
        {
            // About an even chance per wiped left group. The counter rises only when the call
            // succeeds, so a failed call leaves the next left wipe-out free to try again.
            if (leftAirplaneSent < 1)
            {
                if (Kite.ServerRandom.Range(0, 2) < 1)
                {
                    var called = SendAircraftOnLandingPeople();

                    if (called)
                    {
                        leftAirplaneSent += 1;
                    }
                }
            }

            obj1LeftBeachGroups.Remove(unitGroup);

            if (obj1LeftBeachGroups.Count <= 0)
            {
                objectiveMarkers[0].Destroy();
            }

        }
        else if (obj1RightBeachGroups.Contains(unitGroup))
        {
            if (rightAirplaneSent < 1)
            {
                if (Kite.ServerRandom.Range(0, 2) < 1)
                {
                    var called = SendAircraftOnLandingPeople();

                    if (called)
                    {
                        rightAirplaneSent += 1;
                    }
                }
            }

            obj1RightBeachGroups.Remove(unitGroup);

            if (obj1RightBeachGroups.Count <= 0)
            {
                objectiveMarkers[1].Destroy();
            }
        }

        // Completion is checked after every wipe-out. It requires both beach lists to be empty.
        if (obj1LeftBeachGroups.Count <= 0 && obj1RightBeachGroups.Count <= 0)
        {
            m.OnObjectiveCompleted(objective);
        }
    }

    public override void OnSkipObjective()
    {
        // Only the beach groups still in the lists are wiped.
        MissionHelper.WipeUnitGroups(obj1LeftBeachGroups);
        MissionHelper.WipeUnitGroups(obj1RightBeachGroups);
    }
}
