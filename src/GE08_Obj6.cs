/*
 * Stages the wait before the village attack. On start, a gather marker is placed, a reinforcement
 * group is shown and sent forward, and a 50-second timer is started. When the timer ends, two
 * enemy wave groups appear and move to prepare points beside the villages. The first of two
 * triggers moves obj6State from 0 to 1 and queues the "ge08_cmdr23" line: the right wave reaching
 * its prepare point, or either wave getting into combat. When that line ends, both observation
 * houses and their crews go back to Player1 and GE08_Obj7 takes over.
 */
using System;  
using UnityEngine;

[Serializable]
public class GE08_Obj6 : ObjectiveLogic
{
	private GE08 m;

	/// <summary>
	/// 0 while waiting for the enemy; 1 once a trigger has fired, so only the first trigger plays
	/// chatter.
	/// </summary>
	private int obj6State;

	private Marker gatherForces;

	public override void OnStart()
	{
		this.m = (GE08)Mission.instance;

		this.gatherForces = this.objective.AddMarker("L_obj4", MarkerType.Normal, MarkerSize.Large);
		this.GetUnitGroup("G_Reinforcement_3").ShowUnitGroup(true);
		this.MoveToLocation("G_Reinforcement_3", "L_Reinforcement_Sensor_2", MoveMode.Directional | MoveMode.EdgeWalk);
		this.StartTimer("prepareAttack", 50f);
	}


	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{

		if (this.obj6State == 0)
		{

			// The unit must belong to Player2 and to the right wave group, and it must be in the
			// right prepare location. Units without a group are rejected first.
			if (unit.unitGroup && unit.state.player == PlayerId.Player2 && unit.unitGroup.name == "G_obj7_wave_1_right" && locationName == "L_Obj4_right_prepare")
			{
				this.obj6State = 1;
				this.MissionChatter(Portrait.GE_Rifleman, "ge08_soldier01", 0.0f, 2f);
				this.MissionChatter(Portrait.GE_Commander, "ge08_cmdr23", 0.0f, 2f);
				this.DisableLocation(locationName);
			}
		}

	}


	public override void OnUnitGotInCombat(ServerUnit unit)
	{
		if (this.obj6State == 0)
		{
			if (unit.unitGroup)
			{
				// A combat start by either wave also ends the wait. It plays a different rifleman
				// line, so no minimap warning follows, because that is tied to "ge08_soldier01".
				if (unit.unitGroup.name == "G_obj7_wave_1_left" || unit.unitGroup.name == "G_obj7_wave_1_right")
				{
					this.obj6State = 1;
					this.MissionChatter(Portrait.GE_Rifleman, "ge_rifle_generic16", 0.0f, 2f);
					this.MissionChatter(Portrait.GE_Commander, "ge08_cmdr23", 0.0f, 2f);
					this.DisableLocation("L_Obj4_right_prepare");

				}
			}
		}
	}





	public override void OnTimerEnded(string timer)
	{
		//enter groups 
		if (timer == "prepareAttack")
		{
			this.GetUnitGroup("G_obj7_wave_1_left").ShowUnitGroup(true);
			this.GetUnitGroup("G_obj7_wave_1_right").ShowUnitGroup(true);

			this.MoveToLocation("G_obj7_wave_1_left", "L_Obj4_left_prepare", MoveMode.Directional | MoveMode.EdgeWalk);
			this.MoveToLocation("G_obj7_wave_1_right", "L_Obj4_right_prepare", MoveMode.Directional | MoveMode.EdgeWalk);
		}

	}

	public override void OnChatterEnded()
	{
		string chatterCode = MissionHelper.instance.lastChatter.chatterCode;

		if (chatterCode == "ge08_cmdr23")
		{

			// The house states go back to 0, undoing the 1 that GE08_Obj5 set. Ownership returns
			// to Player1, reversing the Player3 handover made when the houses were manned.
			this.m.observationHouseNorth1State = 0;
			this.m.observationHouseNorth2State = 0;

			foreach (ServerUnit unit in this.m.observationHouseNorth1.crewManager.units)
			{
				unit.state.player = PlayerId.Player1;
			}
			this.m.observationHouseNorth1.state.player = PlayerId.Player1;

			foreach (ServerUnit unit in this.m.observationHouseNorth2.crewManager.units)
			{
				unit.state.player = PlayerId.Player1;
			}
			this.m.observationHouseNorth2.state.player = PlayerId.Player1;


			gatherForces.Destroy();
			this.HideObjective();
			CreateObjective<GE08_Obj7>("ge08_obj07");
			DestroyObjective();
		}

		// This line is played only by the location trigger. When it ends, both prepare points are
		// flagged on the minimap.
		if (chatterCode == "ge08_soldier01")
		{

			this.m.SendMinimapWarning(MinimapWarningType.Normal, "L_Obj4_right_prepare");
			this.m.SendMinimapWarning(MinimapWarningType.Normal, "L_Obj4_left_prepare");
		}

	}
}
