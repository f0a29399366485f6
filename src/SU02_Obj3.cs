/*
 * Runs the third objective of SU02: clearing five enemy positions, each with its own attack marker
 * and list of groups. OnStart reveals the obj3 and klin groups, sorts them into the five lists
 * through initUnits, and starts patrols, a walker cycling between two paths and a supply unit
 * shuttling out and back. OnServerUpdate drives those cycles with counters in ticks of 20 server
 * frames, and the path-completion callbacks restart the counters. Once wipe-outs have emptied
 * every list, the objective succeeds. The su02_cmdr06 line caught in OnChatterEnded then sends
 * reinforcements and opens SU02_Obj4.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class SU02_Obj3 : ObjectiveLogic
{
	/// <summary>
	/// Wait counter for the walker. It is -1 while the walker is on a path. It counts up from 0
	/// after P_leftFront_1 ends and from 20 after P_leftFront_2 ends, and the start value selects
	/// which path comes next.
	/// </summary>
	private int leftFrontWalkerWaitTimer = -1;

	/// <summary>
	/// Uses the same scheme for the supply unit: 0 after P_supplyFieldOut ends, 20 after
	/// P_supplyFieldIn ends, and -1 while the unit is on a path.
	/// </summary>
	private int supplyGoingTimer = -1;

	private int obj3State;

	private SU02 m;

	/// <summary>
	/// Counts ticks toward a one-time fuel refill of Patrol4Vehicle, and is set to -1 once that
	/// group is wiped out.
	/// </summary>
	private int VehiclePatrolRefillCounter;

	private Marker leftNorthFront;

	private Marker middleNorthFront;

	private Marker rightNorthFront;

	private Marker backLeftNorthFront;

	private Marker backRightNorthFront;

	/// <summary>
	/// Each of the five flags is set by exactly one position list becoming empty, and success needs
	/// all five.
	/// </summary>
	private bool leftDone;

	private bool middleDone;

	private bool rightDone;

	private bool backLeftDone;

	private bool backRightDone;

	/// <summary>
	/// Holds the live groups for each position; entries are removed as each group is wiped out.
	/// </summary>
	private List<UnitGroup> leftGroups;

	private List<UnitGroup> rightGroups;

	private List<UnitGroup> middleGroups;

	private List<UnitGroup> backLeftGroups;

	private List<UnitGroup> backRightGroups;

	/// <summary>
	/// Sorts every unit group into a position list by name, and teleports each group whose name
	/// also contains trench into a trench unit. That unit's name is the side's prefix, a 0 and the
	/// group name's last character: a left group whose name ends in 3 goes into Trench_Left_03. The
	/// name checks are independent, and obj3_left does not match obj3_backLeft names, nor
	/// obj3_right obj3_backRight.
	/// </summary>
	private void initUnits()
	{
		foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
		{
			if (unitGroup.name.Contains("obj3_left"))
			{
				this.leftGroups.Add(unitGroup);
				if (unitGroup.name.Contains("trench"))
				{
					string unitName = unitGroup.name.Substring(unitGroup.name.Length - 1);
					ServerUnit unitByName = this.GetUnitByName("Trench_Left_0" + unitName);
					this.TeleportGroupInUnit(unitGroup.name, unitByName);
				}
			}
			if (unitGroup.name.Contains("obj3_backLeft"))
			{
				this.backLeftGroups.Add(unitGroup);
				if (unitGroup.name.Contains("trench"))
				{
					string unitName2 = unitGroup.name.Substring(unitGroup.name.Length - 1);
					ServerUnit unitByName2 = this.GetUnitByName("Trench_Left_back_0" + unitName2);
					this.TeleportGroupInUnit(unitGroup.name, unitByName2);
				}
			}
			if (unitGroup.name.Contains("obj3_right"))
			{
				this.rightGroups.Add(unitGroup);
				if (unitGroup.name.Contains("trench"))
				{
					string unitName3 = unitGroup.name.Substring(unitGroup.name.Length - 1);
					ServerUnit unitByName3 = this.GetUnitByName("Trench_Right_0" + unitName3);
					this.TeleportGroupInUnit(unitGroup.name, unitByName3);
				}
			}
			if (unitGroup.name.Contains("obj3_middle"))
			{
				this.middleGroups.Add(unitGroup);
				if (unitGroup.name.Contains("trench"))
				{
					string unitName4 = unitGroup.name.Substring(unitGroup.name.Length - 1);
					ServerUnit unitByName4 = this.GetUnitByName("Trench_Middle_0" + unitName4);
					this.TeleportGroupInUnit(unitGroup.name, unitByName4);
				}
			}
			if (unitGroup.name.Contains("obj3_backRight"))
			{
				this.backRightGroups.Add(unitGroup);
				if (unitGroup.name.Contains("trench"))
				{
					string unitName5 = unitGroup.name.Substring(unitGroup.name.Length - 1);
					ServerUnit unitByName5 = this.GetUnitByName("Trench_Right_back_0" + unitName5);
					this.TeleportGroupInUnit(unitGroup.name, unitByName5);
				}
			}
		}
	}

	public override void OnStart()
	{
		this.leftNorthFront = this.objective.AddMarker("L_NF_Left", MarkerType.Attack, MarkerSize.Large);
		this.middleNorthFront = this.objective.AddMarker("L_NF_Middle", MarkerType.Attack, MarkerSize.Large);
		this.rightNorthFront = this.objective.AddMarker("L_NF_Right", MarkerType.Attack, MarkerSize.Large);
		this.backLeftNorthFront = this.objective.AddMarker("L_NF_BackLeft", MarkerType.Attack, MarkerSize.Large);
		this.backRightNorthFront = this.objective.AddMarker("L_NF_BackRight", MarkerType.Attack, MarkerSize.Large);
		this.leftGroups = new List<UnitGroup>();
		this.rightGroups = new List<UnitGroup>();
		this.middleGroups = new List<UnitGroup>();
		this.backLeftGroups = new List<UnitGroup>();
		this.backRightGroups = new List<UnitGroup>();
		this.m = (SU02)MonoBehaviourSingleton<Mission>.instance;
		foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
		{
			if (unitGroup.name.Contains("obj3"))
			{
				unitGroup.ShowUnitGroup(true);
			}
			if (unitGroup.name.Contains("klin"))
			{
				unitGroup.ShowUnitGroup(true);
			}
		}
		// initUnits adds to the five lists, so it must run after they are created above.
		this.initUnits();
		this.m.supplyCar.SetActive(true);
		this.AttackMoveOnPath("G_patrol_4", "P_patrol_4", MoveMode.Patrol, null);
		this.AttackMoveOnPath("G_patrol_6", "P_patrol_6", MoveMode.Patrol, null);
		// The walker cycle starts on P_leftFront_1. Its callback doneWalkingRight starts the wait
		// before P_leftFront_2.
		this.AttackMoveOnPath(this.m.leftFrontWalker, "P_leftFront_1", MoveMode.Patrol, new UnitCommand.UnitCommandDelegate(this.doneWalkingRight));
		// The supply shuttle starts outward, and doneSupplyOut then starts its wait.
		this.MoveOnPath(this.m.obj3supply, "P_supplyFieldOut", MoveMode.Normal, new UnitCommand.UnitCommandDelegate(this.doneSupplyOut));
		MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.AmmoLow);
		MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.FuelLow);
		MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.Deflect);
	}

	public override void OnServerUpdate()
	{
		if (this.m.serverFrameCount % 20UL == 0UL)
		{
			// At tick 60, only Armor units of Patrol4Vehicle get full fuel. The counter keeps
			// climbing past 60 afterwards, so the refill happens once.
			if (this.VehiclePatrolRefillCounter >= 0)
			{
				this.VehiclePatrolRefillCounter++;
				if (this.VehiclePatrolRefillCounter == 60)
				{
					foreach (ServerUnit serverUnit in this.m.Patrol4Vehicle.units)
					{
						if (serverUnit.GetUnitType() == UnitType.Armor)
						{
							serverUnit.state.resources.fuel = 1f;
						}
					}
				}
			}
			// Ten ticks after P_leftFront_1 ends, the walker goes out on P_leftFront_2. Resetting
			// to -1 stops the counting until that path ends.
			if (this.leftFrontWalkerWaitTimer >= 0)
			{
				this.leftFrontWalkerWaitTimer++;
				if (this.leftFrontWalkerWaitTimer == 10)
				{
					this.AttackMoveOnPath(this.m.leftFrontWalker, "P_leftFront_2", MoveMode.Patrol, new UnitCommand.UnitCommandDelegate(this.doneWalkingLeft));
					this.leftFrontWalkerWaitTimer = -1;
				}
			}
			// A value of 20 also passes the >= 0 test above, so in this phase the counter rises by
			// two per tick: to 21 and 22 in the first tick, reaching 30 in the fifth. The walker
			// then returns to P_leftFront_1.
			if (this.leftFrontWalkerWaitTimer >= 20)
			{
				this.leftFrontWalkerWaitTimer++;
				if (this.leftFrontWalkerWaitTimer == 30)
				{
					this.AttackMoveOnPath(this.m.leftFrontWalker, "P_leftFront_1", MoveMode.Patrol, new UnitCommand.UnitCommandDelegate(this.doneWalkingRight));
					this.leftFrontWalkerWaitTimer = -1;
				}
			}
			// Ten ticks after P_supplyFieldOut ends, the unit heads back in along P_supplyFieldIn.
			if (this.supplyGoingTimer >= 0)
			{
				this.supplyGoingTimer++;
				if (this.supplyGoingTimer == 10)
				{
					this.MoveOnPath(this.m.obj3supply, "P_supplyFieldIn", MoveMode.Normal, new UnitCommand.UnitCommandDelegate(this.doneSupplyIn));
					this.supplyGoingTimer = -1;
				}
			}
			// As with the walker, values from 20 pass both blocks and rise by two per tick. So 40
			// is reached ten ticks after P_supplyFieldIn ends.
			if (this.supplyGoingTimer >= 20)
			{
				this.supplyGoingTimer++;
				if (this.supplyGoingTimer == 40)
				{
					this.MoveOnPath(this.m.obj3supply, "P_supplyFieldOut", MoveMode.Normal, new UnitCommand.UnitCommandDelegate(this.doneSupplyOut));
					this.supplyGoingTimer = -1;
				}
			}
		}
	}

	/// <summary>
	/// If the unit is abandoned, the counter stays at -1, which ends the shuttle. Otherwise the
	/// unit is refuelled and the 10-tick wait begins.
	/// </summary>
	private void doneSupplyOut(ServerUnit unit, UnitCommand cmd)
	{
		if (unit.IsAbandoned())
		{
			return;
		}
		this.supplyGoingTimer = 0;
		unit.state.resources.fuel = 1f;
	}

	/// <summary>
	/// Turns the unit toward L_obj3_supplyTurnTo and starts the wait from 20, the value that
	/// selects P_supplyFieldOut next.
	/// </summary>
	private void doneSupplyIn(ServerUnit unit, UnitCommand cmd)
	{
		if (unit.IsAbandoned())
		{
			return;
		}
		unit.ExecuteCommand(new UnitCommand(UnitCommandType.TurnToDir, this.GetLocation("L_obj3_supplyTurnTo").position, 0f), true);
		this.supplyGoingTimer = 20;
	}

	private void doneWalkingLeft(ServerUnit unit, UnitCommand cmd)
	{
		// Starting at 20 selects the return along P_leftFront_1.
		this.leftFrontWalkerWaitTimer = 20;
	}

	private void doneWalkingRight(ServerUnit unit, UnitCommand cmd)
	{
		// Starting at 0 selects the trip along P_leftFront_2.
		this.leftFrontWalkerWaitTimer = 0;
	}

	public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
	{
		if (unitGroup == this.m.Patrol4Vehicle)
		{
			// Stops the fuel counter, since the patrol it refills is gone.
			this.VehiclePatrolRefillCounter = -1;
		}
		if (this.leftGroups.Contains(unitGroup))
		{
			this.leftGroups.Remove(unitGroup);
			if (this.leftGroups.Count == 0)
			{
				this.leftNorthFront.Destroy();
				this.leftDone = true;
			}
		}
		if (this.rightGroups.Contains(unitGroup))
		{
			this.rightGroups.Remove(unitGroup);
			if (this.rightGroups.Count == 0)
			{
				this.rightNorthFront.Destroy();
				this.backLeftDone = true;
			}
		}
		if (this.middleGroups.Contains(unitGroup))
		{
			this.middleGroups.Remove(unitGroup);
			if (this.middleGroups.Count == 0)
			{
				this.middleNorthFront.Destroy();
				this.rightDone = true;
			}
		}
		if (this.backLeftGroups.Contains(unitGroup))
		{
			this.backLeftGroups.Remove(unitGroup);
			if (this.backLeftGroups.Count == 0)
			{
				this.backLeftNorthFront.Destroy();
				this.middleDone = true;
			}
		}
		if (this.backRightGroups.Contains(unitGroup))
		{
			this.backRightGroups.Remove(unitGroup);
			if (this.backRightGroups.Count == 0)
			{
				this.backRightNorthFront.Destroy();
				this.backRightDone = true;
			}
		}
		// obj3State keeps success and its chatter from repeating on later wipe-outs. Only
		// su02_cmdr06 triggers the hand-off in OnChatterEnded.
		if (this.obj3State == 0 && this.leftDone && this.middleDone && this.rightDone && this.backLeftDone && this.backRightDone)
		{
			this.obj3State = 1;
			this.SetObjectiveSuccess();
			this.MissionChatter(Portrait.SU_Commander, "cmd_generic01", 0f, 2f, MissionVoiceMode.Normal);
			this.MissionChatter(Portrait.SU_Commander, "su02_cmdr06", 2f, 2f, MissionVoiceMode.Normal);
		}
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (unit.state.player == PlayerId.Player1 && locationName == "L_tutorial_Artillery")
		{
			this.DisableLocation("L_tutorial_Artillery");
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.ArtilleryShootRangeGameplay, false, 15f);
		}
	}

	public override void OnChatterEnded()
	{
		string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
		if (chatterCode == "su02_cmdr06")
		{
			// The reinforcements are sent along P_reinf3 before SU02_Obj4 is created and this
			// objective is destroyed.
			this.GetUnitGroup("G_player1_Reinforcement_3").ShowUnitGroup(true);
			this.MoveOnPath("G_player1_Reinforcement_3", "P_reinf3", MoveMode.EdgeWalk, null);
			this.CreateObjective<SU02_Obj4>("su02_obj04", new object[0]);
			this.DestroyObjective();
		}
	}

	public override void OnSkipObjective()
	{
		// Scans all groups but kills only those still in one of the five lists, so groups already
		// wiped out are skipped.
		foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
		{
			if (this.leftGroups.Contains(unitGroup))
			{
				foreach (ServerUnit serverUnit in unitGroup.units)
				{
					serverUnit.state.hp = 0f;
				}
			}
			if (this.rightGroups.Contains(unitGroup))
			{
				foreach (ServerUnit serverUnit2 in unitGroup.units)
				{
					serverUnit2.state.hp = 0f;
				}
			}
			if (this.middleGroups.Contains(unitGroup))
			{
				foreach (ServerUnit serverUnit3 in unitGroup.units)
				{
					serverUnit3.state.hp = 0f;
				}
			}
			if (this.backLeftGroups.Contains(unitGroup))
			{
				foreach (ServerUnit serverUnit4 in unitGroup.units)
				{
					serverUnit4.state.hp = 0f;
				}
			}
			if (this.backRightGroups.Contains(unitGroup))
			{
				foreach (ServerUnit serverUnit5 in unitGroup.units)
				{
					serverUnit5.state.hp = 0f;
				}
			}
		}
	}
}
