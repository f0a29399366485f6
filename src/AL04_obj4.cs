/*
 * Tracks Player1 taking m.defHouse and then launches the first German waves. stateObj4 moves from
 * 1 (waiting for the capture) to 2 (countdown), then 3 (waves sent), then 4 (handed to AL04_Obj5).
 * If the building already belongs to Player1 and is not abandoned when the objective starts,
 * OnStart skips the capture wait.
 */
using System;
using UnityEngine;

[Serializable]
public class AL04_Obj4 : ObjectiveLogic
{
	private int stateObj4;

	private int delay;

	private Marker markerObj4;

	private AL04 m;

	public override void OnStart()
	{
		stateObj4 = 1;
		m = (AL04)MonoBehaviourSingleton<Mission>.instance;
		markerObj4 = objective.AddMarker("L_buildingA", MarkerType.Move, MarkerSize.Large);
		if (!m.defHouse.IsAbandoned() && m.defHouse.state.player == PlayerId.Player1)
		{
			stateObj4 = 2;
			// Only this path sets delay; a capture reported later leaves it at its default of 0.
			delay = 4;
		}
	}

	public override void OnUnitCapturedUnit(ServerUnit capturer, ServerUnit captured)
	{
		if (stateObj4 == 1 && capturer.state.player == PlayerId.Player1 && ReferenceEquals(captured, m.defHouse))
		{
			stateObj4 = 2;
		}
	}

	public override void OnServerUpdate()
	{
		// Worked example: with delay 4, the first four ticks where m.serverFrameCount is a
		// multiple of 20 count it down to 0, and the fifth tick succeeds. After a capture, delay
		// is 0, so success comes on the first tick.
		if (m.serverFrameCount % 20 == 0 && stateObj4 == 2)
		{
			if (delay > 0)
			{
				delay--;
			}
			else
			{
				stateObj4 = 3;
				SetObjectiveSuccess();
				markerObj4.Destroy();
				m.defHouse.state.isInvulnerable = false;
				MissionChatter(Portrait.GB_Captain, "al04_ltnt06", 0f, 2f, MissionVoiceMode.Normal);
				AttackMoveToLocation("G_GEwave1", "L_waveT_fromE", MoveMode.EdgeWalk, null);
				AttackMoveToLocation("G_GEwave1b", "L_waveT_onBridge", MoveMode.EdgeWalk, null);
				AttackMoveToLocation("G_GEwave2", "L_WtrapPrepareInf", MoveMode.EdgeWalk, null);
			}
		}
	}

	public override void OnUnitGotInCombat(ServerUnit unit)
	{
		// The next stage starts only once G_GEwave1, sent out at success, actually enters combat.
		if (stateObj4 == 3 && unit.unitGroup != null && unit.unitGroup.name == "G_GEwave1")
		{
			stateObj4 = 4;
			MissionChatter(Portrait.GB_Captain, "al04_ltnt07", 0f, 2f, MissionVoiceMode.Normal);
			AttackMoveToLocation("G_GEwave2", "L_waveT_corner", MoveMode.EdgeWalk, null);
			AttackMoveToLocation("G_GEwave2b", "L_waveT_onBridge", MoveMode.EdgeWalk, null);
			this.CreateObjective<AL04_Obj5>("al04_obj05", new object[0]);
			DestroyObjective();
		}
	}
}
