/*
 * Runs the prisoner rescue objective. OnStart enables the rescue zone, marks the prisoners'
 * center, gives the prisoner group to Player1 and starts two guard patrols. The objective
 * completes in either of two ways. One is when no Player2 units remain in
 * L_Prisoners_Player2Count, checked on updates where m.serverFrameCount is zero. The other is when
 * one of m.playerUnits enters the rescue zone.
 */
using System;
using UnityEngine;
using Kite;

[Serializable]
public class B02_BEL_Prisoners : ObjectiveLogic
{
    B02_BEL m;

    Marker objectiveMarker;

    public override void OnStart()
    {
        m = (B02_BEL)Mission.instance;
        m.prisoners = objective;

        GetLocation("L_Prisoners_RescueZone").activeLocation = true;

        // The marker sits at the group center computed at start and does not follow the prisoners.
        objectiveMarker = objective.AddMarker(
                                      MissionHelper.GetUnitsCenter(GetUnitGroup("G_player1_AlliedPrisoners").units),
                                      MarkerType.Normal, MarkerSize.Small);

        // makes prisoens allies
        SetPlayerForUnitGroup("G_player1_AlliedPrisoners", PlayerId.Player1);

        AttackMoveOnPath("G_player2_PrisonGuard_2", "P_PrisonerGuard_PatrolPath_1", MoveMode.Patrol);
        AttackMoveOnPath("G_player2_PrisonGuard_3", "P_PrisonerGuard_PatrolPath_2", MoveMode.Patrol);
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount == 0)
        {
            // checks if all enemies in the prison are defeated.
            int cnt = GetPlayerUnitCount(PlayerId.Player2, "L_Prisoners_Player2Count");
            Debug.LogFormat(">>> {0} enemy unit remaining in the prisoner location! <<<", cnt);
            // A count of zero or below completes the objective. Both completion paths destroy the
            // same marker.
            if (cnt <= 0)
            {
                objectiveMarker.Destroy();
                m.OnObjectiveCompleted(objective);
            }
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // only the player's own units count for the rescue.
        if (unit.state.player == PlayerId.Player1 && m.playerUnits.Contains(unit))
        {
            if (locationName == "L_Prisoners_RescueZone")
            {
                objectiveMarker.Destroy();
                m.OnObjectiveCompleted(objective);
            }
        }
    }
}
