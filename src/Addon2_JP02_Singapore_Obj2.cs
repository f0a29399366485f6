/*
 * Runs the village objective. Enemy groups tagged obj2 are revealed and sorted into south village,
 * north village and northwest beach lists. Village defenders start untargetable and become
 * targetable when a Player1 unit enters the matching enable location. Every 20th update, the code
 * checks whether Player1 has spotted the beach defenders; if so, it plays a line and posts minimap
 * warnings. The first north village or forest unit seen in combat sends a transport help group
 * along a path. The objective completes when both village lists are empty. Beach defenders only
 * set the mission's shared dead flag.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class Addon2_JP02_Singapore_Obj2 : ObjectiveLogic
{
    Addon2_JP02_Singapore m;

    Marker[] objectiveMarkers = new Marker[2];
    List<UnitGroup> obj2SouthVillageDefenders = new List<UnitGroup>();
    List<UnitGroup> obj2NorthVillageDefenders = new List<UnitGroup>();
    List<UnitGroup> obj2BeachDefenders = new List<UnitGroup>();
    /// <summary>
    /// Set once the northern help group has been sent; it is never cleared, so help is sent at most
    /// once.
    /// </summary>
    bool nothernHelpTriggered;

    public override void OnStart()
    {
        m = (Addon2_JP02_Singapore)Mission.instance;
        m.secondObjective = objective;

        IncreaseLevelLimits();

        foreach (UnitGroup unitGroup in GameLogic.instance.unitGroups.Values)
        {
            // Skip unit groups with zero active units
            if (unitGroup.GetActiveUnitCount(true) <= 0) continue;

            // Skip unit groups NOT for player1 - enemy only assets
            if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy) continue;

            if (unitGroup.name.Contains("obj2"))
            {
                unitGroup.ShowUnitGroup(true);

                // Order matters: a name is tested for southvillage, then northvillage, then
                // northwest, and goes into the first list it matches.
                if (unitGroup.name.Contains("southvillage"))
                {
                    obj2SouthVillageDefenders.Add(unitGroup);
                }
                else if (unitGroup.name.Contains("northvillage"))
                {
                    obj2NorthVillageDefenders.Add(unitGroup);
                }
                else if (unitGroup.name.Contains("northwest"))
                {
                    obj2BeachDefenders.Add(unitGroup);
                }
            }
        }

        Debug.LogFormat(">>> {0} to complete the following unit group must wipe: <<<", objective.objectiveLogic.GetType());

        foreach (var u in obj2SouthVillageDefenders)
        {
            Debug.LogFormat(">>> <color=yellow>{0}</color> <<<<", u.name);
        }

        foreach (var u in obj2NorthVillageDefenders)
        {
            Debug.LogFormat(">>> <color=yellow>{0}</color> <<<<", u.name);
        }

        // Disable targeting for villages until recon complete
        foreach (var unitGroup in obj2SouthVillageDefenders)
        {
            unitGroup.EnableTargeting(false);
            Debug.Log($">>> Disable targetting on unitGroup: {unitGroup.name} <<<");
        }

        foreach (var unitGroup in obj2NorthVillageDefenders)
        {
            unitGroup.EnableTargeting(false);
            Debug.Log($">>> Disable targetting on unitGroup: {unitGroup.name} <<<");
        }


        // Add markers
        objectiveMarkers[0] = objective.AddMarker("L_obj2_village_south_markerLoc", MarkerType.Attack, MarkerSize.Large);
        objectiveMarkers[1] = objective.AddMarker("L_obj2_village_north_markerLoc", MarkerType.Attack, MarkerSize.Large);
    }

    public override void OnServerUpdate()
    {
        // Using slow update to conserve performance
        if (m.serverFrameCount % 20 == 0)
        {
            BeachDefendersSpottedByPlayerTrigger();
        }
    }

    void BeachDefendersSpottedByPlayerTrigger()
    {
        // Both mission flags end the check for good: one is set here when the beach defenders are
        // spotted, the other by OnUnitGroupWipedOut when the last beach group is wiped.
        if (m.areBeachDefendersSpottedByPlayer || m.areBeachDefendersDead) return;

        bool isSpotted = false;

        // Stops at the first beach unit Player1 can see; the flags below then fire only once.
        foreach (var unitGroup in obj2BeachDefenders)
        {
            foreach (var unit in unitGroup.units)
            {
                if (unit.IsVisible(PlayerId.Player1))
                {
                    isSpotted = true;
                    break;
                }
            }

            if (isSpotted) break;
        }

        if (isSpotted)
        {
            m.areBeachDefendersSpottedByPlayer = true;

            MissionChatter(Portrait.JP_Rifle, "a2_jp02_rifle01");

            foreach (var unitGroup in obj2BeachDefenders)
            {
                SendMinimapWarning(MinimapWarningType.Normal, MissionHelper.GetUnitsCenter(unitGroup));
            }
        }
    }

    void HandleNothernHelpTrigger(ServerUnit unit)
    {
        // A unit counts only if it is in a north village group or G_obj2_forest_2 and Player1 can
        // see it at the moment it enters combat.
        if (nothernHelpTriggered) return;

        foreach (var unitGroup in obj2NorthVillageDefenders)
        {
            if (unitGroup.units.Contains(unit) && unit.IsVisible(PlayerId.Player1))
            {
                TriggerNothernHelp(unitGroup);
                return;
            }
        }

        var unitGroupForest2 = GetUnitGroup("G_obj2_forest_2");
        if (unitGroupForest2.units.Contains(unit) && unit.IsVisible(PlayerId.Player1))
        {
            TriggerNothernHelp(unitGroupForest2);
        }
    }

    void TriggerNothernHelp(UnitGroup callerGroup)
    {
        // Help from the forest group follows the artillery path; help from any north village group
        // follows the village path.
        string helperPath = callerGroup.name == "G_obj2_forest_2" ? "P_nothernArtilleryHelp" : "P_nothernVillageHelp";
        GetUnitGroup("G_obj2_nothernTransportHelp").ShowUnitGroup(true);
        AttackMoveOnPath("G_obj2_nothernTransportHelp", helperPath, MoveMode.Normal);
        nothernHelpTriggered = true;
    }

    public override void OnUnitGotInCombat(ServerUnit unit)
    {
        HandleNothernHelpTrigger(unit);
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (unit.state.player == PlayerId.Player1)
        {
            // Enable targeting for north village if recon spotted
            if (locationName == "L_Obj2_NorthVillage_TargetEnable")
            {
                // The location is disabled on first entry, so targeting is re-enabled only once.
                DisableLocation(locationName);
                foreach (var unitGroup in obj2NorthVillageDefenders)
                {
                    unitGroup.EnableTargeting(true);
                }

            }
            // Enable targeting for south village if recon spotted
            else if (locationName == "L_Obj2_SouthVillage_TargetEnable")
            {
                DisableLocation(locationName);
                foreach (var unitGroup in obj2SouthVillageDefenders)
                {
                    unitGroup.EnableTargeting(true);
                }
            }
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {
        if (obj2SouthVillageDefenders.Contains(unitGroup))
        {
            obj2SouthVillageDefenders.Remove(unitGroup);

            if (obj2SouthVillageDefenders.Count <= 0)
            {
                objectiveMarkers[0].Destroy();
            }

        }
        else if (obj2NorthVillageDefenders.Contains(unitGroup))
        {
            obj2NorthVillageDefenders.Remove(unitGroup);

            if (obj2NorthVillageDefenders.Count <= 0)
            {
                objectiveMarkers[1].Destroy();
            }
        }
        else if (obj2BeachDefenders.Contains(unitGroup))
        {
            obj2BeachDefenders.Remove(unitGroup);

            if (obj2BeachDefenders.Count <= 0)
            {
                m.areBeachDefendersDead = true;
            }
        }

        // Only the two village lists decide completion; a beach wipe-out also reaches this check.
        if (obj2SouthVillageDefenders.Count <= 0 && obj2NorthVillageDefenders.Count <= 0)
        {
            m.OnObjectiveCompleted(objective);
        }
    }


    public override void OnSkipObjective()
    {
        MissionHelper.WipeUnitGroups(obj2SouthVillageDefenders);
        MissionHelper.WipeUnitGroups(obj2NorthVillageDefenders);
    }
}
