/*
 * Runs the roadblock assault objective. On start it reveals three roadblock4 groups under an
 * attack marker, sends reinforcements toward their entry point, and releases the first three
 * roadblock groups from their trenches to attack-move on loc_RoadBlock4. Timer ticks then release
 * the remaining trench groups in stages. Once all three roadblock4 groups are wiped out, the next
 * objective follows.
 */
using UnityEngine;

[System.Serializable]
public class Addon3_SU01_Suomussalmi_Obj3 : ObjectiveLogic
{
    Addon3_SU01_Suomussalmi m;

    /// <summary>
    /// Counts wipe-out events for the three roadblock4 groups; a count of 3 means success.
    /// </summary>
    int wipedOutRoadBlock4;

    /// <summary>
    /// Ticks since this objective started, counted on the mission's 20-frame boundaries.
    /// </summary>
    ulong obj3Timer;

    ulong timerSuccess;

    bool obj3Success;

    Marker markerRoadBlock4 = new Marker();

	public override void OnStart()
	{
        m = (Addon3_SU01_Suomussalmi)Mission.instance;

        ShowUnitGroup("G_p2_roadblock4", true);
		ShowUnitGroup("G_p2_roadblock4a", true);
		ShowUnitGroup("G_p2_roadblock4b", true);

        MissionChatter(Portrait.SU_Commander, "a3_su01_cmdr_03");

        IncreaseLevelLimits();
        markerRoadBlock4 = objective.AddMarker("loc_RoadBlock4", MarkerType.Attack, MarkerSize.Large);

        ShowUnitGroup("G_player1_reinf1",true);
        // This group is held by Player3; the mission hands it to Player1 when it reaches
        // loc_PlayerReinf1.
        MoveToLocation("G_player1_reinf1","loc_PlayerReinf1", MoveMode.EdgeWalk);
		
		if (m.GetCurrentChallenge() == ChallengeType.First)
			ShowUnitGroup("G_challenge_mode_2", true);
        
		// Unloading a trench releases its group so it can be ordered to attack-move.
		m.unitTrench1.crewManager.UnloadAllUnit();
		m.unitTrench4.crewManager.UnloadAllUnit();
		m.unitTrench6.crewManager.UnloadAllUnit();

        AttackMoveToLocation("G_p2_roadblock1", "loc_RoadBlock4");
        AttackMoveToLocation("G_p2_roadblock2", "loc_RoadBlock4");
        AttackMoveToLocation("G_p2_roadblock3", "loc_RoadBlock4");

    }

	public override void OnServerUpdate()
	{
        if (m.serverFrameCount % 20 != 0 )
		{
			return;
		}

        obj3Timer++;

        // The second-wave releases are staggered by tick, not by their order in the code: Trench3
        // on tick 4, Trench5 on tick 6, Trench2 on tick 8.
        if (obj3Timer == 8)
        {
			m.unitTrench2.crewManager.UnloadAllUnit();
			AttackMoveToLocation("G_p2_roadblock1b", "loc_RoadBlock4");
        }

        if (obj3Timer == 4)
        {
			m.unitTrench3.crewManager.UnloadAllUnit();
			AttackMoveToLocation("G_p2_roadblock2b", "loc_RoadBlock4");
        }

        if (obj3Timer == 6)
        {
			m.unitTrench5.crewManager.UnloadAllUnit();
			AttackMoveToLocation("G_p2_roadblock3b", "loc_RoadBlock4");
        }

        if (wipedOutRoadBlock4 == 3 && !obj3Success)
        {
            SetObjectiveSuccess();
            markerRoadBlock4.Destroy();
            obj3Success = true;
        }

        // Here the increment follows the success check. The counter is 1 on the success tick, so
        // the next objective starts three ticks later.
        if (obj3Success) //after 4 second carry on
        {
            timerSuccess++;
        }

        if (timerSuccess == 4)
        {
            CreateObjective<Addon3_SU01_Suomussalmi_Obj4>("a3_su01_obj_04");
            HideObjective();
            DestroyObjective();
        }
    }


    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        // Any of the three roadblock4 group names adds one.
        if (wipedGroup.name == "G_p2_roadblock4" || wipedGroup.name == "G_p2_roadblock4a" || wipedGroup.name == "G_p2_roadblock4b")
        {
            wipedOutRoadBlock4++;
        }

    }

}
