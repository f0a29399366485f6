/*
 * Runs the bridge-demolition objective of the AL01 mission, tracking progress in stateObj2.
 * OnStart hands the paratroop groups and officer to the player, adds a destroy marker for each
 * bridge and enables the TNT-placed event. OnUnitDied counts bridge kills and, once both are down,
 * sets success and starts commander chatter; each OnChatterEnded then advances the state until
 * AL01_Obj3 is created. OnServerUpdate compares the player's TNT with the bridges still standing,
 * and a shortage warning leads to defeat.
 */
using UnityEngine;
using System;



[Serializable]
public class AL01_Obj2 : ObjectiveLogic
{

	/// <summary>
	/// 1 while bridges stand, 2 after success, 3 once the follow-up chatter starts, 4 once the next
	/// objective is created.
	/// </summary>
	private int		stateObj2;

	private Marker  markerObj2A;
	private Marker  markerObj2B;

	private bool	bridge1Done;
	private bool	bridge2Done;

	/// <summary>
	/// Bridges destroyed so far, from 0 to 2, shown in the objective text as bCount of 2.
	/// </summary>
	private int		bCount;

	private bool	justEnoughChatterTold;
	private bool	notEnoughTold;

	AL01 	m;

    public override void OnStart()
    {
		m = (AL01)MonoBehaviourSingleton<Mission>.instance;
	
		// state/progress of objective 2
		stateObj2 = 1;

		// increase level limits
		IncreaseLevelLimits();


		// add markers
		markerObj2A = objective.AddMarker("L_bridge1", MarkerType.Destroy, MarkerSize.Small);
		markerObj2B = objective.AddMarker("L_bridge2", MarkerType.Destroy, MarkerSize.Small);

		// remove paras from enemy
		for (int i=1 ; i<7 ; i++) 
		{
			// Covers groups G_f1 to G_f6, and m.paraGr is indexed with the same i, so its entries
			// 1 to 6 must exist.
			SetPlayerForUnitGroup("G_f"+i, PlayerId.Player1);

			// assign control group and stop
			foreach (ServerUnit unit in m.paraGr[i].units)
			{
				unit.state.controlGroupID = ControlGroupID.Group1;
				StopUnit(unit);
			}
		}

		// player gets officer previously assigned to enemy
		SetPlayerForUnitGroup("G_officer", PlayerId.Player1);
		m.officerP1.state.controlGroupID = ControlGroupID.Group1;


		// enable servers events
		MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.TNTPlaced);

		// clear
		m.ChangeToNextWeather(100f);

    }


	// death of unit, check for the bridges' destruction
    public override void OnUnitDied(ServerUnit  unit)
	{

	    // The done flags count each bridge once, so a second death with the same prototype cannot
	    // push bCount past 2.
	    if (!bridge1Done && unit.prototype == m.bridge1Proto)
	    {
			markerObj2A.Destroy();
			bridge1Done = true;

			bCount++;
			UpdateObjectiveText("al01_obj2b", bCount, 2);
			ShowUnitGroup("G_comeIn1", true);
			MoveOnPath("G_comeIn1", "P_comeIn1", MoveMode.EdgeWalk);
	    }

	    if (!bridge2Done && unit.prototype == m.bridge2Proto)
	    {
			markerObj2B.Destroy();
			bridge2Done = true;

			bCount++;
			UpdateObjectiveText("al01_obj2b", bCount, 2);
			ShowUnitGroup("G_comeIn2", true);
			MoveOnPath("G_comeIn2", "P_comeIn2", MoveMode.EdgeWalk);
	    }

	    if (stateObj2 == 1 && bridge1Done && bridge2Done) 
	    {
		
			// change state/progress
			stateObj2 = 2;				

			// set as done
			SetObjectiveSuccess();
	
			// tell player to continue
			MissionChatter(Portrait.US_Commander, "al01_cmdr02", 0f, 2f, MissionVoiceMode.Normal);
	    }

	}


	// wipeout
	public override void OnUnitGroupWipedOut(UnitGroup  unitgroup)
	{

		// bridge squad 1
	    if (!bridge1Done && unitgroup.name == "G_bridgeDef1") 
		{
	
			MissionChatter(Portrait.US_AirbSld, "al01_soldier03", 0f, 2f, MissionVoiceMode.Normal);

			// Only moves firstWipeProgress from 0 to 1, so a higher value set elsewhere is kept.
			if (m.firstWipeProgress == 0)
				m.firstWipeProgress = 1;

	    }

		// bridge squad 2
	    else if (!bridge2Done && unitgroup.name == "G_bridgeDef2") 
		{
	

			MissionChatter(Portrait.US_AirbSld, "al01_soldier04", 0f, 2f, MissionVoiceMode.Normal);

			if (m.firstWipeProgress == 0)
				m.firstWipeProgress = 1;

	    }

	}


	// chatter ended
    public override void OnChatterEnded()
    {

		// The if/else-if advances one step per finished chatter: al01_cmdr02 ending moves 2 to 3,
		// and al01_cmdr02a ending moves 3 to 4.
		if (stateObj2 == 2)
		{
			stateObj2 = 3;
			MissionChatter(Portrait.US_Commander, "al01_cmdr02a", 0f, 2f, MissionVoiceMode.Normal);
		}
		else if (stateObj2 == 3)
		{
			stateObj2 = 4;

			// start new objective
			CreateObjective<AL01_Obj3>("al01_obj3");

			// objective done
			DestroyObjective();
		}


		// After the no-TNT warning, any chatter that ends while the bridges remain, including that
		// warning itself, fails the mission.
		if (stateObj2 == 1 && notEnoughTold)
		{
			SetObjectiveFailed();
			Defeat();
		}

    }


    public override void OnServerUpdate() 
    {

		// Runs on every 20th server frame, and only while the bridges are the active task.
		if ((m.serverFrameCount % 20 == 0) && stateObj2 == 1)
		{
			int		countNeeded = 2;
			int		countTNT = 0;
			int		countCarriers = 0;


			if (bridge1Done)
				countNeeded--;

			if (bridge2Done)
				countNeeded--;

            // get every unit
			for(int i = 0, count = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Count; i < count; ++i) 
            {
					    ServerUnit	unit = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits[i];

                        // do not count dead or destroyed units
                        if (unit.state.player == PlayerId.Player1 && !unit.isDead && !unit.isDestroyed)
						{

						    countTNT += unit.state.resources.tnt;

							if (unit.prototype == m.tntProto)
								countCarriers++;
						}

            }


			// Each carrier adds one on top of the TNT held. Example: with one bridge down,
			// countNeeded is 1; with no TNT and no carriers, sum is 0 and the warning plays.
			int		sum = countTNT + countCarriers;

	        if (sum < countNeeded && !notEnoughTold)  
			{
		        notEnoughTold = true;
				MissionChatter(Portrait.US_AirbSld, "al01_soldier_noTNT", 0f, 2f, MissionVoiceMode.Normal);
			}
	        else if (sum == countNeeded && !justEnoughChatterTold)  
			{
				justEnoughChatterTold = true;

				MissionChatter(Portrait.US_AirbSld, "al01_soldier_justEnoughTNT", 0f, 2f, MissionVoiceMode.Normal);
			}
        }


    }

}
