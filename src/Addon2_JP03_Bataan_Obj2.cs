/*
 * Drives the second objective, in which the player must clear the west village. On start it brings
 * in the player's core group, reveals every active enemy group with "obj2" in its name, and keeps
 * those that also contain "village" as the groups that must be wiped out. It also schedules the
 * hill artillery to open fire, pairs and relocates the village groups, and starts rain and vehicle
 * lights. The engine's event callbacks then do the rest: a charge trigger sends one village group
 * forward, that group's first retreat is covered by a smoke sequence, and wiping out the last
 * listed group completes the objective. Skipping the objective wipes the remaining groups and
 * forces the weather and lights with a zero second argument.
 */
using Kite;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[System.Serializable]
public class Addon2_JP03_Bataan_Obj2 : ObjectiveLogic
{
    /// <summary>
    /// Filled once in OnStart and only ever shrinks after that; the objective completes only when
    /// OnUnitGroupWipedOut removes its last entry.
    /// </summary>
    private List<UnitGroup> westVillageGroups = new List<UnitGroup>();
    /// <summary>
    /// Set in OnStart and used by every other handler, so OnStart must run before any event
    /// arrives.
    /// </summary>
    Addon2_JP03_Bataan m;
    /// <summary>
    /// Makes the smoke sequence run at most once, even though that sequence itself ends by ordering
    /// another retreat.
    /// </summary>
    bool smokeScriptTriggered = false;

    public override void OnStart()
    {
        m = (Addon2_JP03_Bataan)Mission.instance;
        // Publishes this objective on the mission so other mission code can reach it through
        // secondObjective.
        m.secondObjective = this.objective;

        IncreaseLevelLimits();

        GetUnitGroup("G_player1_Core").ShowUnitGroup(true);
        MoveToLocation("G_player1_Core", "L_ReinforcementSensor", MoveMode.EdgeWalk);

        // Reveal obj2 enemies and collect the west village groups
        foreach (UnitGroup ug in GameLogic.instance.unitGroups.Values)
        {
            // Only groups that still have active units and are hostile to Player1 are revealed or
            // counted, so groups that are already dead never become required.
            if (ug.GetActiveUnitCount() <= 0 || ug.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
                continue;

            if (ug.name.Contains("obj2"))
            {
                ug.ShowUnitGroup(true);

                // Get villager groups only
                if (ug.name.Contains("village"))
                    westVillageGroups.Add(ug);
            }
        }

        // Logs the required groups to help with debugging; this has no effect on gameplay.
        Debug.LogFormat(">>> {0} to complete the following unit group must wipe: <<<", this.objective.objectiveLogic.GetType());
        foreach (UnitGroup ug in westVillageGroups)
            Debug.LogFormat(">>> <color=yellow>{0}</color> <<<<", ug.name);

        // The hill artillery holds fire for the first minute
        GetUnitGroup("G_obj2_help_2_a").EnableTargeting(false);
        // Re-enables targeting on the same group that was disabled just above, 60 seconds later.
        StartTimer("DelayCall_EnableHillArtillery", 60f, delegate { GetUnitGroup("G_obj2_help_2_a").EnableTargeting(true); });

        // Pair the trench groups with their partner groups
        m.InitPartnerGroups("G_obj2_village_5_t", new string[] { "G_obj2_village_3_h", "G_obj2_village_6_t" });
        m.InitPartnerGroups("G_obj2_village_7_t", new string[] { "G_obj2_village_4_h" });

        // move UG from original concept art unit location into unique chosen buildings
        TeleportGroupInUnit("G_obj2_village_3_h", GetUnitByName("LeftVillage_obj2_House_2"));
        TeleportGroupInUnit("G_obj2_village_4_h", GetUnitByName("LeftVillage_obj2_House_1"));
        TeleportGroupInUnit("G_obj2_village_5_t", GetUnitByName("LeftVillage_obj2_Trench_1"));
        TeleportGroupInUnit("G_obj2_village_6_t", GetUnitByName("LeftVillage_obj2_Trench_2"));
        TeleportGroupInUnit("G_obj2_village_7_t", GetUnitByName("LeftVillage_obj2_Trench_3"));

        objective.AddMarker("L_obj2_LeftVillage", MarkerType.Attack, MarkerSize.Large);

        AttackMoveToLocation("G_obj2_help_9", "L_obj2_HillGroupAttackTo", MoveMode.Normal);

        SetAirSupport(PlayerId.Player1, AircraftType.TacBomber, 2, 2);

        MissionChatter(Portrait.JP_Commander, "cmd_generic06");
        m.HandleWeatherChange(Addon2_JP03_Bataan.WeatherState.HeavyRain, 300);

        // Switches the vehicle lights on 200 seconds into the objective, while the 300-second
        // weather change is still running.
        DelayCall(200f, () => m.SetVehicleLights(true, 100));
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // The name check matches either trigger location; both are disabled right away, so the
        // charge by G_obj2_village_2 happens only once, toward whichever trigger the player
        // entered first.
        if (unit.state.player == PlayerId.Player1 && locationName.Contains("LeftInfantryChargeTrigger"))
        {
            DisableLocation("L_obj2_LeftInfantryChargeTrigger_1");
            DisableLocation("L_obj2_LeftInfantryChargeTrigger_2");
            AttackMoveToLocation("G_obj2_village_2", locationName, MoveMode.Normal);
            GetUnitGroup("G_obj2_village_2").courage = UnitGroup.CourageLevel.Normal;
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {
        // The left village groups are the only ones required to wipe out
        if (westVillageGroups.Contains(unitGroup))
        {
            // Groups that are not in the list are ignored, so a wipe-out of a non-village obj2
            // group never affects completion.
            westVillageGroups.Remove(unitGroup);

            if (westVillageGroups.Count <= 0)
                m.OnObjectiveCompleted(objective);
        }
    }

    public override void OnUnitGroupRetreated(UnitGroup unitGroup)
    {
        // The village group covers its retreat with smoke
        if (!smokeScriptTriggered && unitGroup.name == "G_obj2_village_2")
        {
            // The flag is set before the sequence starts because the sequence calls Retreat on
            // this same group, which could raise this event again.
            smokeScriptTriggered = true;
            ThrowSmokeWithUnitGroup(unitGroup);
        }
    }

    public override void OnSkipObjective()
    {
        // Destroy all remaining obj2 enemy groups
        List<UnitGroup> obj2Groups = GameLogic.instance.unitGroups.Values.Where(u => u.GetActiveUnitCount() > 0 && u.GetUnitGroupAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy && (u.name.Contains("obj2"))).ToList();

        // Weather interpolation is stopped first so that the zero-argument weather call below is
        // not overridden by a change that is still running.
        MonoBehaviourSingletonEditMode<WeatherControl>.Instance.StopInterpolating();
        m.HandleWeatherChange(Addon2_JP03_Bataan.WeatherState.HeavyRain, 0);
        m.SetVehicleLights(true, 0f);
        // The list is built before the weather calls and only includes groups that were still
        // active and hostile at that moment.
        MissionHelper.WipeUnitGroups(obj2Groups);
    }

    private void ThrowSmokeWithUnitGroup(UnitGroup unitGroup)
    {
        // The group stays Dumb during the scripted stop and smoke throw, and is set back to
        // Freelancer by the retreat timer.
        ChangeUnitGroupType(unitGroup, UnitGroup.UnitGroupType.Dumb);

        // Stop all the units first
        foreach (ServerUnit u in unitGroup.units)
            StopUnit(u);

        // The one-second delay gives the stop commands time to take effect before the grenades are
        // queued.
        StartTimer("DelayCall_SmokeThrow", 1.0f, delegate
        {
            // Up to four riflemen throw smoke, starting from the end of the group
            int count = 0;
            // Walks the group from its last unit to its first. The count check comes after each
            // queued throw: after the fourth throw count is 4, so 4 > 3 and the loop stops, which
            // caps the throwers at four living riflemen.
            for (int i = unitGroup.units.Count - 1; i >= 0; i--)
            {
                ServerUnit unit = unitGroup.units[i];

                // Skip dead units
                if (unit.isDead || unit.isDestroyed)
                    continue;

                // Do not give smoke to units that cannot throw them
                if (unit.prototype.subtype != Subtype.Rifle)
                    continue;

                // unit is declared inside the loop body, so each queued delegate keeps its own
                // rifleman and not the last unit visited.
                m.AddCommand("SmokeGrenade", delegate
                {
                    // Gives the unit exactly one smoke grenade so the command below can be carried
                    // out.
                    unit.state.resources.smokeGrenade = 1;
                    // Aims 7 units straight ahead along the unit's current facing.
                    Kite.Vec2 targetPoint = (Kite.Vec2)unit.ServerPosition + (unit.ServerYaw.ToDir() * 7.0f);
                    UnitCommand unitCommand = new UnitCommand(UnitCommandType.AttackGroundWithSmokeGrenade);
                    unitCommand.targetPoint = (UnityEngine.Vector3)targetPoint;
                    unit.ExecuteCommand(unitCommand, true);
                });

                count++;
                if (count > 3)
                    break;
            }

            // The retreat comes 5 seconds after the throws are queued, which is 6 seconds after
            // the retreat event.
            StartTimer("DelayCall_Retreat", 5.0f, delegate
            {
                // Retreat with the rest of the unit group
                ChangeUnitGroupType(unitGroup, UnitGroup.UnitGroupType.Freelancer);
                unitGroup.Retreat();
            });
        });
    }
}
