/*
 * Completes the repair objective once the escape tank no longer needs critical repair, and fails
 * it if the tank dies. OnStart records the objective as m.repairTank. It places a marker at the
 * tank's starting position, and the marker stays there even if the tank moves.
 */
using System;
using UnityEngine;

[Serializable]
public class B02_BEL_RepairTank : ObjectiveLogic
{
    Marker[] objectiveMarkers = new Marker[2];
    B02_BEL m;

    public override void OnStart()
    {
        m = (B02_BEL)Mission.instance;
        m.repairTank = objective;

        objectiveMarkers[0] = objective.AddMarker(m.escapeTank.ServerPosition,
                                                                                              MarkerType.Normal,
                                                                                              MarkerSize.Small);
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount == 0)
        {
            // Completion also sets isImmuneToCritical on the tank and removes the marker.
            if (!m.escapeTank.NeedCriticalRepair())
            {
                MissionChatter(Portrait.US_AirbSniper, "b02_sniper_04_cc");
                m.escapeTank.state.isImmuneToCritical = true;
                objectiveMarkers[0].Destroy();

                m.OnObjectiveCompleted(objective);
            }
        }
    }

    public override void OnUnitDied(ServerUnit unit)
    {
        if (unit == m.escapeTank)
        {
            m.OnObjectiveFailed(objective);
        }
    }
}
