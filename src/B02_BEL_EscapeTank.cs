/*
 * Runs the escape tank objective. It watches the tank's fuel, switches the tank and its crew
 * between neutral and targetable depending on nearby combat, and reacts to the tank leaving the
 * road, units boarding it and its destruction. OnStart caches the mission, seeds the fuel flag
 * from the current fuel and collects the active road-section locations. Server updates with
 * m.serverFrameCount at zero check fuel, and re-evaluate neutrality on timer seconds divisible by
 * five. TankEnteringCutscene, OnCameraMovedToEscapeTank and OnChatterEnded together move the
 * cutscene camera to the tank, play four lines, and leave cutscene mode when the last line ends.
 */
using System;
using UnityEngine;
using Kite;
using System.Collections.Generic;

[Serializable]
public class B02_BEL_EscapeTank : ObjectiveLogic
{
    B02_BEL m;

    /// <summary>
    /// Last seen empty state, so fuel chatter fires only on a change between empty and refuelled.
    /// </summary>
    bool isTankDepleted;
    /// <summary>
    /// Combat state from the previous neutrality check. UpdateNeutralStatus compares it with the
    /// new one to detect changes.
    /// </summary>
    bool lastKnownCombatStatus;

    /// <summary>
    /// Locations whose names contain "roadSection" and that were active when OnStart ran. Sections
    /// inactive at that moment are never added.
    /// </summary>
    List<Location> roadSections = new List<Location>();

    public override void OnStart()
    {
        m = (B02_BEL)Mission.instance;
        m.escapeInTank = objective;
        // Fuel below 0.0001 counts as empty. Seeding the flag here means a tank that starts empty
        // plays no depletion lines on the first tick.
        isTankDepleted = m.escapeTank.state.resources.fuel < 0.0001f;

        foreach (Location loc in GameLogic.instance.locations.Values)
        {
            if (!loc.activeLocation)
            {
                continue;
            }

            if (loc.locationName.Contains("roadSection"))
            {
                roadSections.Add(loc);
            }
        }
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount == 0)
        {
            UpdateFuelStatus();

            if (m.missionTimerSec % 5 == 0)
            {
                UpdateNeutralStatus();
            }
        }
    }

    void OnCameraMovedToEscapeTank()
    {
        // The four lines are queued in order. OnChatterEnded waits for the last one,
        // b02_officer_01_it, before leaving cutscene mode.
        MissionChatter(Portrait.US_AirbSniper, "b02_sniper_01_it", 0f, 0.5f);
        MissionChatter(Portrait.US_AirbMedic, "b02_medic_01_it", 0f, 0.5f);
        MissionChatter(Portrait.US_AirbSniper, "b02_sniper_02_it", 0f, 0.5f);
        MissionChatter(Portrait.US_AirbSgt, "b02_officer_01_it", 0f, 0.5f);

        m.cutsceneCamera.TurnTo(0, 15.0f);
    }

    void TankEnteringCutscene()
    {
        // go to location tank, then once ended, force user him.
        m.EnableCameraCutsceneMode();

        DelayCall(1.5f, () =>
        {
            Vec2 tankPos = (Vec2)m.escapeTank.ServerPosition;

            // If the camera is more than 85 units from the tank it teleports. Closer in, it zooms,
            // turns and glides there over 1.5 seconds. Both paths end in
            // OnCameraMovedToEscapeTank.
            if (Vec2.Distance(MonoBehaviourSingleton<CameraControl>.instance.position, tankPos) > 85)
            {
                m.cutsceneCamera.TeleportTo(tankPos, 0, 0, OnCameraMovedToEscapeTank);
            }
            else
            {
                // zoom to 0, because there wont be a transition,
                // move to tank
                m.cutsceneCamera.ZoomTo(0, 1.5f);
                m.cutsceneCamera.TurnTo(-40, 1.5f);
                m.cutsceneCamera.MoveToPoint(tankPos, 1.5f, OnCameraMovedToEscapeTank);
            }
        });

    }

    void UpdateFuelStatus()
    {
        if (!isTankDepleted)
        {
            if (m.escapeTank.state.resources.fuel < 0.0001f)
            {
                isTankDepleted = true;

                // Sums the fuel carried by the supply vehicles that are still alive. If the total
                // stays below 0.0001, for example when both are dead, the objective fails. Any
                // fuel left, such as 0.3 in one vehicle, plays the medic line instead.
                float calib = 0;

                if (m.supplyVehicleNorth.IsAlive())
                {
                    calib += m.supplyVehicleNorth.state.resources.supply.fuel;
                }

                if (m.supplyVehicleSouth.IsAlive())
                {
                    calib += m.supplyVehicleSouth.state.resources.supply.fuel;
                }

                if (calib < 0.0001f)
                {
                    // not that it will work if player dies, but w/e
                    MissionChatter(Portrait.US_AirbSgt, "b02_officer_02_cc");
                    m.OnObjectiveFailed(objective);
                }
                else
                {
                    MissionChatter(Portrait.US_AirbMedic, "b02_medic_01_cc");
                }
            }
        }
        else
        {
            // Refuelling to 0.0001 or more clears the flag, so a later drain runs the supply check
            // again.
            if (m.escapeTank.state.resources.fuel >= 0.0001f)
            {
                isTankDepleted = false;
                MissionChatter(Portrait.US_AirbMedic, "b02_medic_02_cc");
            }
        }
    }

    void UpdateNeutralStatus()
    {
        // An abandoned tank only resets the remembered combat state and shows the plain text; its
        // neutrality is left unchanged.
        if (m.escapeTank.IsAbandoned())
        {
            // temporary fix: if tank is in combat, it may still have
            // target status because owner is not there.
            lastKnownCombatStatus = false;
            UpdateObjectiveText("b02_02");
            return;
        }

        bool inCombat = IsEscapeTankAreaInCombat();
        // Only changes of combat status, or a tank whose neutrality does not match it, touch the
        // text and neutrality, so the crew is not rewritten every five seconds.
        if (lastKnownCombatStatus != inCombat || m.escapeTank.state.isNeutralTarget == inCombat)
        {
            lastKnownCombatStatus = inCombat;
            // In combat, the text becomes b02_02_outofcombat and the tank stops being neutral. Out
            // of combat, the text becomes b02_02 and the tank is neutral again. For example,
            // inCombat true gives isNeutral false.
            string localization = lastKnownCombatStatus ? "b02_02_outofcombat" : "b02_02";

            UpdateObjectiveText(localization);
            ChangeNeutralTargetStatusTo(m.escapeTank, !lastKnownCombatStatus);
        }
    }

    bool IsEscapeTankAreaInCombat()
    {
        // if escape tank is in combat, return true
        bool isEscapeTankInCombat = !m.escapeTank.state.isOutOfCombat;

        // Other units are checked only when the tank itself is calm. Any Player1-owned unit within
        // 20 units of the tank that is in combat counts, and the first match ends the scan.
        if (isEscapeTankInCombat == false)
        {
            foreach (ServerUnit un in GameLogic.instance.activeServerUnits)
            {
                if (un.GetUnitAlignment(PlayerId.Player1) != Unit.UnitAlignment.Own)
                {
                    continue;
                }

                if (Vec2.Distance((Vec2)un.ServerPosition, (Vec2)m.escapeTank.ServerPosition) < 20
                    && !un.state.isOutOfCombat)
                {
                    isEscapeTankInCombat = true;
                    break;
                }
            }
        }

        return isEscapeTankInCombat;
    }

    public override void OnUnitLeftLocation(string locationName, ServerUnit unit)
    {
        // This fires for each road section the tank leaves. The shout plays only when the tank is
        // inside none of the collected sections, so moving between overlapping sections stays
        // silent.
        if (unit == m.escapeTank && locationName.Contains("roadSection"))
        {
            bool leftRoadSections = true;
            foreach (Location another in roadSections)
            {
                if (another.IsInLocation(unit))
                {
                    leftRoadSections = false;
                    break;
                }
            }

            if (leftRoadSections)
            {
                // The line code is built by inserting the number returned by ServerRandom.Range(3,
                // 5) into the officer code.
                string shout = "b02_officer_0" + ServerRandom.Range(3, 5) + "_cc";
                m.PlayMoodChatter(Portrait.US_AirbSgt, shout);
            }
        }
    }

    void ChangeNeutralTargetStatusTo(ServerUnit unit, bool isNeutral)
    {
        unit.state.isNeutralTarget = isNeutral;

        // Crew members are updated only when the crew manager reports active crew. Units that
        // board later get the status from OnUnitEnteredGroundVehicle.
        if (unit.crewManager.GetActiveCrewNumber() > 0)
        {
            foreach (var unitInCrew in unit.crewManager.units)
            {
                unitInCrew.state.isNeutralTarget = isNeutral;
            }
        }

        Debug.LogFormat(">>> Changing neutral target status of {0} to {1} <<<", unit.name, isNeutral.ToString());
    }

    public override void OnChatterEnded()
    {
        string chatterName = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
        // This ends the camera sequence started in TankEnteringCutscene and zooms back to 1 over
        // 1.5 seconds.
        if (chatterName == "b02_officer_01_it")
        {
            m.DisableCameraCutsceneMode();
            m.cutsceneCamera.ZoomTo(1, 1.5f);
        }
    }

    public override void OnUnitEnteredGroundVehicle(ServerUnit vehicleUnit, ServerUnit unit)
    {
        // handle tank vehicle
        if (vehicleUnit == m.escapeTank)
        {
            // crew members inherit the neutral target status of the tank
            unit.state.isNeutralTarget = vehicleUnit.state.isNeutralTarget;
        }
    }

    public override void OnUnitDied(ServerUnit unit)
    {
        // Destruction resets the text to the plain b02_02 before failing the objective.
        if (unit == m.escapeTank)
        {
            UpdateObjectiveText("b02_02");
            m.OnObjectiveFailed(objective);
        }
    }
}
