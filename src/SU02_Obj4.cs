/*
 * Runs the fourth objective of SU02: destroying every obj4_airport group around L_Obj4_Airfield.
 * OnStart reveals those groups and two helper groups and starts a patrol. It also sends the
 * mission's supply car on a loop timed by OnServerUpdate in ticks of 20 server frames: in along
 * P_supplyIn, a 30-tick stop, out along P_supplyOut, a 10-tick gap, and in again. When the last
 * airport group is wiped out, success is set. The su02_cmdr17 line caught in OnChatterEnded then
 * brings reinforcements and opens SU02_Obj5.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class SU02_Obj4 : ObjectiveLogic
{
	private Marker airFieldMarker;

	private SU02 m;

	private List<UnitGroup> airFieldGroups;

	/// <summary>
	/// Is -1 while idle. It counts from 0 once the car has arrived and sends the car out at 30.
	/// </summary>
	private int supplyRefillTimer = -1;

	/// <summary>
	/// Is -1 while idle. It counts from 0 once the car has left and brings it back at 10.
	/// </summary>
	private int supplyOutOfMapTimer = -1;

	public override void OnStart()
	{
		this.m = (SU02)MonoBehaviourSingleton<Mission>.instance;
		this.airFieldGroups = new List<UnitGroup>();
		this.airFieldMarker = this.objective.AddMarker("L_Obj4_Airfield", MarkerType.Attack, MarkerSize.Large);
		this.IncreaseLevelLimits();
		this.GetUnitGroup("G_obj4_help_1").ShowUnitGroup(true);
		this.GetUnitGroup("G_obj4_help_2").ShowUnitGroup(true);
		foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
		{
			if (unitGroup.name.Contains("obj4_airport"))
			{
				this.airFieldGroups.Add(unitGroup);
				unitGroup.ShowUnitGroup(true);
			}
		}
		this.AttackMoveOnPath("G_patrol_5", "P_patrol_5", MoveMode.Patrol, null);
		// Every use of supplyCar here checks for null, so without a car the loop never starts.
		if (this.m.supplyCar != null)
		{
			this.MoveOnPath(this.m.supplyCar, "P_supplyIn", MoveMode.Normal, new UnitCommand.UnitCommandDelegate(this.supplyCarCameIn));
		}
	}

	private void supplyCarCameIn(ServerUnit unit, UnitCommand cmd)
	{
		// An abandoned car starts no timer, so the loop ends here.
		if (unit.IsAbandoned())
		{
			return;
		}
		this.supplyRefillTimer = 0;
		unit.state.resources.fuel = 1f;
		unit.ExecuteCommand(new UnitCommand(UnitCommandType.TurnToDir, this.GetLocation("L_supplyTurnTo").position, 0f), true);
	}

	private void supplyCarWentOut(ServerUnit unit, UnitCommand cmd)
	{
		if (unit.IsAbandoned())
		{
			return;
		}
		this.supplyOutOfMapTimer = 0;
	}

	public override void OnServerUpdate()
	{
		if (this.m.serverFrameCount % 20UL == 0UL)
		{
			if (this.supplyRefillTimer >= 0)
			{
				this.supplyRefillTimer++;
				if (this.supplyRefillTimer == 30)
				{
					// The timer is reset before the move, so the car is ordered out only once per
					// stop.
					this.supplyRefillTimer = -1;
					if (this.m.supplyCar != null)
					{
						this.MoveOnPath(this.m.supplyCar, "P_supplyOut", MoveMode.Normal, new UnitCommand.UnitCommandDelegate(this.supplyCarWentOut));
					}
				}
			}
			if (this.supplyOutOfMapTimer >= 0)
			{
				this.supplyOutOfMapTimer++;
				if (this.supplyOutOfMapTimer == 10)
				{
					this.supplyOutOfMapTimer = -1;
					if (this.m.supplyCar != null)
					{
						this.MoveOnPath(this.m.supplyCar, "P_supplyIn", MoveMode.Normal, new UnitCommand.UnitCommandDelegate(this.supplyCarCameIn));
					}
				}
			}
		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
	{
		if (this.airFieldGroups.Contains(unitGroup))
		{
			this.airFieldGroups.Remove(unitGroup);
			// Success fires when the last tracked group is gone. Three chatter lines follow, and
			// only su02_cmdr17 triggers the hand-off.
			if (this.airFieldGroups.Count == 0)
			{
				this.SetObjectiveSuccess();
				this.airFieldMarker.Destroy();
				this.MissionChatter(Portrait.SU_Commander, "su02_cmdr16", 0f, 2f, MissionVoiceMode.Normal);
				this.MissionChatter(Portrait.SU_Sergeant, "su02_srgnt02", 5f, 2f, MissionVoiceMode.Normal);
				this.MissionChatter(Portrait.SU_Commander, "su02_cmdr17", 0f, 2f, MissionVoiceMode.Normal);
			}
		}
	}

	public override void OnChatterEnded()
	{
		string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
		if (chatterCode == "su02_cmdr17")
		{
			this.CreateObjective<SU02_Obj5>("su02_obj05_starter", new object[0]);
			this.GetUnitGroup("G_player1_Reinforcement_2").ShowUnitGroup(true);
			this.MoveToLocation("G_player1_Reinforcement_2", "L_Reinforcement2", MoveMode.Directional | MoveMode.EdgeWalk, null, -1);
			this.DestroyObjective();
		}
	}

	public override void OnSkipObjective()
	{
		foreach (UnitGroup unitGroup in this.airFieldGroups)
		{
			foreach (ServerUnit serverUnit in unitGroup.units)
			{
				serverUnit.state.hp = 0f;
			}
		}
	}
}
