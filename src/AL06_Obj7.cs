/*
 * Sends Player1 to L_mainForce. The first Player1 entry completes the objective and plays
 * commander chatter. When that chatter ends, AL06_Obj8 is created and hideObj is set to 6 so
 * AL06_Obj6 deletes itself. On slow ticks, this objective removes itself once hideObj reads 7.
 */
using UnityEngine;

[System.Serializable]
public class AL06_Obj7 : ObjectiveLogic
{
    Marker markerObj7;
    int stateObj7;
    AL06 m;

    public override void OnStart()
    {
        stateObj7 = 1;
        IncreaseLevelLimits();

        markerObj7 = objective.AddMarker("L_mainForce", MarkerType.Move, MarkerSize.Large);
        m = (AL06)AL06.instance;
    }
    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if ((stateObj7 == 1) && (unit.state.player == PlayerId.Player1) && (locationName == "L_mainForce"))
        {
            stateObj7 = -1;

            markerObj7.Destroy();
            SetObjectiveSuccess();
            MissionChatter(Portrait.US_Commander, "al06_cmdr02");
        }
    }

    public override void OnChatterEnded()
    {
        if (stateObj7 == -1)
        {
            // NEW OBJECTIVE
            stateObj7 = -2;
            CreateObjective<AL06_Obj8>("al06_obj08a");
            m.hideObj = 6;
        }
    }
    public override void OnServerUpdate()
    {
        // Delete Objective
        if ((m.serverFrameCount % 20 == 0) && (7 == m.hideObj))
        {
            m.hideObj = 0;
            DeleteObjective();
            DestroyObjective();
        }
    }
}
