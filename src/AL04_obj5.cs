/*
 * Defends building A against waves and then closes the mission after an encirclement.
 * OnUnitGotInCombat and OnChatterEnded share stateObj5. Combat by G_GEwave2, 3 and 4 moves it from
 * 1 to 4, and three chatter endings move it from 4 to 7 while releasing wave 5 and the trap
 * groups. Wave 5 in combat then gives state 8, and trap N in combat gives 9. OnServerUpdate checks
 * the defence area for defeat until state 9, and after that runs a timed ending keyed to
 * startTime.
 */
using System;
using UnityEngine;

[Serializable]
public class AL04_Obj5 : ObjectiveLogic
{
	private int stateObj5;

	private AL04 m;

	private Marker markerObj5;

	private ulong startTime;

	public override void OnStart()
	{
		stateObj5 = 1;
		m = (AL04)MonoBehaviourSingleton<Mission>.instance;
		markerObj5 = objective.AddMarker("L_buildingA", MarkerType.Defend, MarkerSize.Large);
	}

	public override void OnUnitGotInCombat(ServerUnit unitInCombat)
	{
		// The group name is read once and is null for a unit without a group; every branch also
		// requires hasGroup.
		bool hasGroup = unitInCombat.unitGroup != null;
		string groupName = hasGroup ? unitInCombat.unitGroup.name : null;

		if (stateObj5 == 1 && hasGroup && groupName == "G_GEwave2")
		{
			stateObj5 = 2;
			AttackMoveToLocation("G_GEwave3", "L_waveT_fromN", MoveMode.EdgeWalk, null);
			AttackMoveToLocation("G_GEwave3b", "L_waveT_fromE", MoveMode.EdgeWalk, null);
			AttackMoveToLocation("G_GEwave4", "L_WtrapPrepareBr", MoveMode.EdgeWalk, null);
		}
		else if (stateObj5 == 2 && hasGroup && groupName == "G_GEwave3")
		{
			stateObj5 = 3;
			MissionChatter(Portrait.GB_Captain, "al04_ltnt08", 0f, 2f, MissionVoiceMode.Normal);
			AttackMoveToLocation("G_GEwave4", "L_waveT_onBridge", MoveMode.EdgeWalk, null);
			AttackMoveToLocation("G_GEwave4b", "L_waveT_fromN", MoveMode.EdgeWalk, null);
		}
		else if (stateObj5 == 3 && hasGroup && groupName == "G_GEwave4")
		{
			stateObj5 = 4;
			MissionChatter(Portrait.GB_Captain, "al04_ltnt09", 0f, 2f, MissionVoiceMode.Normal);
		}
		else if (stateObj5 == 7 && hasGroup && groupName == "G_GEwave5")
		{
			stateObj5 = 8;
			// State 8 moves the four trap groups into their encircling positions, and the mission
			// waits for trap N to reach combat.
			MoveToLocation("G_GEtrapN", "L_encircle_squareN", MoveMode.Directional | MoveMode.EdgeWalk, null, -1);
			MoveToLocation("G_GEtrapE", "L_encircle_fromE", MoveMode.Directional | MoveMode.EdgeWalk, null, -1);
			MoveToLocation("G_GEtrapW", "L_encircle_squareW", MoveMode.Directional, null, -1);
			MoveToLocation("G_GEtrapS", "L_waveT_onBridge", MoveMode.Directional, null, -1);
		}
		else if (stateObj5 == 8 && hasGroup && groupName == "G_GEtrapN")
		{
			// State 9 ends the fight: the traps turn Dumb, six m.eye units are created for
			// Player1, and the core group goes to Player4 with each unit set Defensive and
			// stopped.
			MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;
			stateObj5 = 9;
			markerObj5.Destroy();
			SetObjectiveSuccess();
			ChangeUnitGroupType("G_GEtrapN", UnitGroup.UnitGroupType.Dumb);
			ChangeUnitGroupType("G_GEtrapW", UnitGroup.UnitGroupType.Dumb);
			ChangeUnitGroupType("G_GEtrapE", UnitGroup.UnitGroupType.Dumb);
			ChangeUnitGroupType("G_GEtrapS", UnitGroup.UnitGroupType.Dumb);
			CreateUnit(m.eye, "L_waveT_corner", PlayerId.Player1);
			CreateUnit(m.eye, "L_waveT_onBridge", PlayerId.Player1);
			CreateUnit(m.eye, "L_waveT_fromE", PlayerId.Player1);
			CreateUnit(m.eye, "L_waveT_fromN", PlayerId.Player1);
			CreateUnit(m.eye, "L_encircle_squareN", PlayerId.Player1);
			CreateUnit(m.eye, "L_encircle_squareW", PlayerId.Player1);
			SetPlayerForUnitGroup(m.coreGroup.name, PlayerId.Player4);
			for (int index = m.coreGroup.units.Count - 1; index >= 0; index--)
			{
				m.coreGroup.units[index].state.behaviour = UnitState.Behaviour.Defensive;
				StopUnit(m.coreGroup.units[index]);
			}
			MoveCameraToLocation("L_defArea");
			// startTime stays 0 until this point, and the timed ending in OnServerUpdate is armed
			// only when it is above 0.
			startTime = m.missionTimerSec;
		}
	}

	public override void OnServerUpdate()
	{
		if (m.serverFrameCount % 20 != 0)
		{
			return;
		}

		// Worked example: with startTime 100, at missionTimerSec 103 the core group becomes a
		// Defender with Coward courage, and at 116 RatingsAndVictory runs. Exact equality makes
		// each step match only its own second.
		if (startTime > 0)
		{
			if (startTime + 3 == m.missionTimerSec)
			{
				ChangeUnitGroupType(m.coreGroup.name, UnitGroup.UnitGroupType.Defender);
				m.coreGroup.surrenderCourage = UnitGroup.CourageLevel.Coward;
				Debug.Log("10: A core defender + coward lett\n");
			}
			else if (startTime + 16 == m.missionTimerSec)
			{
				MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
				Debug.Log("17: end\n");
			}
		}

		// This check runs only before state 9 and only on seconds divisible by 5. With 0 Player1
		// and 3 Player2 units in L_defArea the objective fails. With 2 and 5, or 0 and 0, the
		// defence goes on.
		if (stateObj5 < 9 && m.missionTimerSec % 5 == 0)
		{
			int playerUnits = GetPlayerUnitCount(PlayerId.Player1, "L_defArea");
			int enemyUnits = GetPlayerUnitCount(PlayerId.Player2, "L_defArea");
			if (playerUnits == 0 && enemyUnits > 0)
			{
				markerObj5.Destroy();
				SetObjectiveFailed();
				Defeat();
				// -1 matches no branch in OnUnitGotInCombat or OnChatterEnded, so the wave and
				// trap script stops.
				stateObj5 = -1;
			}
		}
	}

	public override void OnChatterEnded()
	{
		// The else-if chain moves at most one step per chatter ending, so states 4, 5 and 6 need
		// three separate endings.
		if (stateObj5 == 4)
		{
			stateObj5 = 5;
			MissionChatter(Portrait.GB_AirbSld, "al04_radioman02", 0f, 2f, MissionVoiceMode.Normal);
		}
		else if (stateObj5 == 5)
		{
			stateObj5 = 6;
			MissionChatter(Portrait.GB_Captain, "al04_ltnt10", 0f, 2f, MissionVoiceMode.Normal);
		}
		else if (stateObj5 == 6)
		{
			// State 7 sends wave 5 in and moves traps W and S to their preparation points; the
			// encirclement then waits for wave 5 to reach combat.
			stateObj5 = 7;
			MoveToLocation("G_GEwave5", "L_waveT_onBridge", MoveMode.EdgeWalk, null, -1);
			MoveToLocation("G_GEwave5b", "L_waveT_fromN", MoveMode.EdgeWalk, null, -1);
			AttackMoveToLocation("G_GEtrapW", "L_WtrapPrepare", MoveMode.Directional | MoveMode.EdgeWalk, null);
			AttackMoveToLocation("G_GEtrapS", "L_WtrapPrepareBr", MoveMode.Directional | MoveMode.EdgeWalk, null);
		}
	}
}
