/*
 * Completes the boat escape once every player unit stands in L_BoatHouse_TriggerLoc and none is in
 * combat. OnStart places a move marker there. Each server update with m.serverFrameCount at zero
 * recounts the units inside and refreshes the counter text. On success it removes the marker and
 * reports completion. Separately, the first unit of a G_boatHouse group to enter combat triggers a
 * single officer line.
 */
using System;
using UnityEngine;

[Serializable]
public class B02_BEL_BoatEscape : ObjectiveLogic
{
    B02_BEL m;

    Marker objectiveMarker;

    // counter for updating men who are on location
    int menInPosition;
    /// <summary>
    /// Latch so the boathouse combat line plays only once per mission.
    /// </summary>
    bool boatHouseChatter;

    public override void OnStart()
    {
        m = (B02_BEL)Mission.instance;
        m.escapeInBoat = objective;

        objectiveMarker = objective.AddMarker(GetLocation("L_BoatHouse_TriggerLoc").position,
                                              MarkerType.Move, MarkerSize.Small);
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount == 0)
        {
            if (AreAllMenPresentAndNotInCombat())
            {
                objectiveMarker.Destroy();
                m.OnObjectiveCompleted(objective);
            }
        }
    }

    public override void OnUnitGotInCombat(ServerUnit unit)
    {
        // checks if units are inside "G_boatHouse" group then shout chatter.
        if (!boatHouseChatter && unit.unitGroup && unit.unitGroup.name.Contains("G_boatHouse"))
        {
            boatHouseChatter = true;

            // the officer line depends on whether more than five men are left.
            string chatter = m.playerUnits.Count > 5 ? "b02_officer_02_b" : "b02_officer_03_b";

            MissionChatter(Portrait.US_AirbSgt, chatter);
        }
    }

    bool AreAllMenPresentAndNotInCombat()
    {
        // Reset on every check, so the counter shows the current count. For example, 4 of 6 units
        // inside passes 4 and 6 to the counter text.
        menInPosition = 0;
        bool allInCombat = false;

        foreach (ServerUnit su in m.playerUnits)
        {
            if (su.IsInLocation("L_BoatHouse_TriggerLoc"))
            {
                menInPosition++;
            }

            // Despite its name, allInCombat becomes true as soon as any single unit is in combat,
            // and that alone blocks completion.
            if (!su.state.isOutOfCombat && !allInCombat)
            {
                allInCombat = true;
            }
        }

        UpdateObjectiveText("b02_06_counter", menInPosition, m.playerUnits.Count);

        // With an empty playerUnits list this yields 0 == 0 with no combat, which counts as
        // complete.
        return menInPosition == m.playerUnits.Count && !allInCombat;
    }
}
