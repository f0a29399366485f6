/*
 * Tracks a mine-clearing objective over nine named mines in three groups of three. Each unit death
 * updates the per-group counts, removes a group's examine marker once all three of its mines are
 * gone, and recounts Player1 riflemen for a defeat check. OnServerUpdate runs on the mission's
 * timer ticks. It marks success at nine mines and, four ticks later, starts the third objective
 * and removes this one. After a failure it calls Defeat four ticks later.
 */
using UnityEngine;

[System.Serializable]
public class Addon3_SU01_Suomussalmi_Obj1 : ObjectiveLogic
{
    Addon3_SU01_Suomussalmi m;

    /// <summary>
    /// Counts every dead unit whose name contains Mine_, not only Mine_1 to Mine_9. Success needs
    /// exactly 9.
    /// </summary>
    int mineDied;
    int mineDiedGroup1;
    int mineDiedGroup2;
    int mineDiedGroup3;
	
    internal bool destroyedMineGroup1;
    internal bool destroyedMineGroup2;
    internal bool destroyedMineGroup3;

    int riflemanCount;
    ulong timerDefeat;
    ulong timerSuccess;

    bool obj1Defeat;
    bool obj1Success;

    Marker markerMineGroup1 = new Marker();
    Marker markerMineGroup2 = new Marker();
    Marker markerMineGroup3 = new Marker();
	
	public override void OnStart()
	{
		// Casts the running mission so its timer fields can be read.
		m = (Addon3_SU01_Suomussalmi)Mission.instance;

        markerMineGroup1 = objective.AddMarker("loc_mine_group1", MarkerType.Examine, MarkerSize.Small);
        markerMineGroup2 = objective.AddMarker("loc_mine_group2", MarkerType.Examine, MarkerSize.Small);
        markerMineGroup3 = objective.AddMarker("loc_mine_group3", MarkerType.Examine, MarkerSize.Small);

        SendMinimapWarning(MinimapWarningType.POI, "loc_mine_group1");
        SendMinimapWarning(MinimapWarningType.POI, "loc_mine_group2");
		SendMinimapWarning(MinimapWarningType.POI, "loc_mine_group3");
	}

	public override void OnServerUpdate()
	{
		if (m.serverFrameCount % 20 != 0 )
		{
			return;
		}

        // This increment runs before the success check. On the tick success is set the counter
        // stays 0, so the next objective starts on the fourth tick after.
        if (obj1Success) //after 4 second carry on
        {
           timerSuccess++;
        }

        if (mineDied == 9 && !obj1Success)
        {
            SetObjectiveSuccess();
            obj1Success = true;
        }

        if (timerSuccess == 4)
        {
            CreateObjective<Addon3_SU01_Suomussalmi_Obj3>("a3_su01_obj_03");
            HideObjective();
            DestroyObjective();
        }

        // Compares against the stored failure time: a failure at tick 120 calls Defeat on tick
        // 124.
        if (obj1Defeat && timerDefeat + 4 == m.missionTimerSec) //after 4 second show defeat screen
        {
            Defeat();
        }



	}
	public override void OnUnitDied(ServerUnit unit)
    {
        // Every death recounts living Player1 infantry whose names contain rifle. When none
        // remain, the objective fails.
        riflemanCount = 0; //SET DEFEAT CONDITION
        foreach (ServerUnit item in GameLogic.instance.activeServerUnits) //SET DEFEAT CONDITION
        {
            if (item.GetUnitType() == UnitType.Infantry && item.state.player == PlayerId.Player1 && item.name.Contains("rifle")) //SET DEFEAT CONDITION
            {
                riflemanCount++; //SET DEFEAT CONDITION
            }
        }
        if (riflemanCount == 0) //SET DEFEAT CONDITION
        {
            SetObjectiveFailed();
            timerDefeat = m.missionTimerSec; //SET DEFEAT TIME
            obj1Defeat = true; //SET DEFEAT CONDITION
        }


        if (unit.name.Contains("Mine_"))
        {
            mineDied += 1;
            // Names decide the group: Mine_1 to Mine_3, Mine_4 to Mine_6 and Mine_7 to Mine_9. The
            // third death in a group removes that group's marker.
            if (unit.name == "Mine_1" || unit.name == "Mine_2" || unit.name == "Mine_3")
            {
                mineDiedGroup1 += 1;
                if (mineDiedGroup1 == 3)
                {
                    markerMineGroup1.Destroy();
                }
            }
            if (unit.name == "Mine_4" || unit.name == "Mine_5" || unit.name == "Mine_6")
            {
                mineDiedGroup2 += 1;
                if (mineDiedGroup2 == 3)
                {
                    markerMineGroup2.Destroy();
                }
            }
            if (unit.name == "Mine_7" || unit.name == "Mine_8" || unit.name == "Mine_9")
            {
                mineDiedGroup3 += 1;
                if (mineDiedGroup3 == 3)
                {
                    markerMineGroup3.Destroy();
                }
            }
        }
    }
}
