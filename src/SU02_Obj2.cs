/*
 * Runs the second objective of the SU02 mission: holding the area at L_Obj2_Def against timed
 * attack waves. OnServerUpdate counts ticks of 20 server frames to launch two attacker groups, and
 * onWaveFinishedAttacking keeps each group re-attacking Player1 units there. Wiping out every
 * obj2_attacker group releases the retreat group, and the objective succeeds when that group is
 * wiped out or retreats. It fails if Player1 has no units left in the area while Player2 does.
 * obj2State is shared by the handlers: 0 while open, 1 after success, -1 after failure, and the
 * closing chatter caught in OnChatterEnded starts SU02_Obj3 or calls Defeat.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class SU02_Obj2 : ObjectiveLogic
{
	private SU02 m;

	private Marker defend;

	private int obj2State;

	/// <summary>
	/// Counts ticks since start. The waves launch at 30, and the counter keeps rising afterwards,
	/// so the launch happens once.
	/// </summary>
	private int obj2Timer;

	private bool retreatTimerGo;

	/// <summary>
	/// Counts ticks only while retreatTimerGo is set; success follows when it reaches 5.
	/// </summary>
	private int retreatTimer;

	private UnitGroup retreatGroup;

	/// <summary>
	/// Groups whose names contain obj2_attacker that have not yet been wiped out; each is removed
	/// as it is destroyed.
	/// </summary>
	private List<UnitGroup> attackerGroups;

	public override void OnStart()
	{
		this.m = (SU02)MonoBehaviourSingleton<Mission>.instance;
		this.defend = this.objective.AddMarker("L_Obj2_Def", MarkerType.Defend, MarkerSize.Large);
		this.retreatGroup = this.GetUnitGroup("G_obj2_retreat_1");
		this.attackerGroups = new List<UnitGroup>();
		foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
		{
			if (unitGroup.name.Contains("obj2_attacker"))
			{
				this.attackerGroups.Add(unitGroup);
			}
		}
		this.IncreaseLevelLimits();
		// Defeat stays off until the waves launch at tick 30, so the failure check in
		// OnServerUpdate cannot fire before the attack starts.
		MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;
	}

	/// <summary>
	/// Completion callback for each wave's attack-move. It asks GetRandomCoreUnit for a Player1
	/// unit within L_Obj2_Def and attack-moves the group to that unit's position, with itself as
	/// the callback again. The group keeps hunting this way until no unit is returned, and then it
	/// gets no further order.
	/// </summary>
	private void onWaveFinishedAttacking(UnitGroup unitGroup)
	{
		ServerUnit randomCoreUnit = MonoBehaviourSingleton<MissionHelper>.instance.GetRandomCoreUnit(PlayerId.Player1, "L_Obj2_Def");
		if (randomCoreUnit != null)
		{
			this.AttackMoveToPoint(unitGroup.name, randomCoreUnit.ServerPosition, MoveMode.Normal, new UnitGroup.CommandDelegate(this.onWaveFinishedAttacking));
		}
	}

	public override void OnServerUpdate()
	{
		// All timing in this objective counts ticks, each one call in 20 server frames, not
		// seconds.
		if (this.m.serverFrameCount % 20UL == 0UL)
		{
			this.obj2Timer++;
			if (this.obj2Timer == 30)
			{
				this.GetUnitGroup("G_obj2_attacker_1").ShowUnitGroup(true);
				this.AttackMoveToLocation("G_obj2_attacker_1", "L_Obj2_Def_target", MoveMode.Normal, new UnitGroup.CommandDelegate(this.onWaveFinishedAttacking));
				this.GetUnitGroup("G_obj2_attacker_2").ShowUnitGroup(true);
				this.AttackMoveToLocation("G_obj2_attacker_2", "L_Obj2_Def_target", MoveMode.Normal, new UnitGroup.CommandDelegate(this.onWaveFinishedAttacking));
				MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = true;
			}
			if (this.retreatTimerGo)
			{
				this.retreatTimer++;
				// Five ticks after the retreat, success is set. The su02_cmdr14 line started here
				// is the one OnChatterEnded waits for before opening SU02_Obj3.
				if (this.retreatTimer == 5)
				{
					this.retreatTimerGo = false;
					this.IncreaseLevelLimits();
					this.MissionChatter(Portrait.SU_Commander, "su02_cmdr14", 0f, 2f, MissionVoiceMode.Normal);
					this.SetObjectiveSuccess();
					this.retreatGroup.retreatGroup = this.GetUnitGroup("G_obj2_retreat_target_2");
					this.retreatGroup.Retreat();
					this.retreatGroup.courage = UnitGroup.CourageLevel.Fanatic;
					this.defend.Destroy();
					this.GetUnitGroup("G_player1_Reinforcement_1").ShowUnitGroup(true);
					this.MoveToLocation("G_player1_Reinforcement_1", "L_Reinforcement", MoveMode.Directional | MoveMode.EdgeWalk, null, -1);
				}
			}
			if (this.m.missionTimerSec % 5UL == 0UL)
			{
				int playerUnitCount = this.GetPlayerUnitCount(PlayerId.Player1, "L_Obj2_Def");
				int playerUnitCount2 = this.GetPlayerUnitCount(PlayerId.Player2, "L_Obj2_Def");
				// The obj2State == 0 check keeps the failure from firing twice or after a win. After the first
				// failure obj2State is -1.
				if (this.obj2State == 0 && MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled && playerUnitCount == 0 && playerUnitCount2 > 0)
				{
					this.MissionChatter(Portrait.SU_Commander, "su02_cmdr18", 0f, 2f, MissionVoiceMode.Normal);
					this.SetObjectiveFailed();
					this.obj2State = -1;
				}
			}
		}
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (unit.state.player == PlayerId.Player2 && locationName == "L_tutorial_hearingGameplay")
		{
			this.DisableLocation("L_tutorial_hearingGameplay");
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.HearingGameplay, false, 15f);
		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup group)
	{
		// The list can only shrink, so it reaches zero exactly once. That is the moment the
		// retreat group is revealed and sent in.
		if (this.attackerGroups.Contains(group))
		{
			this.attackerGroups.Remove(group);
			if (this.attackerGroups.Count == 0)
			{
				this.GetUnitGroup("G_obj2_retreat_1").ShowUnitGroup(true);
				this.AttackMoveToLocation("G_obj2_retreat_1", "L_Obj2_Def_target", MoveMode.EdgeWalk, new UnitGroup.CommandDelegate(this.onWaveFinishedAttacking));
			}
		}
		// The wipe-out only counts while obj2State is 0, so it is ignored after a retreat (state
		// 1) or a failure (-1). Setting state 1 here keeps any other success path from following.
		if (this.obj2State == 0 && group == this.retreatGroup && this.attackerGroups.Count == 0)
		{
			this.IncreaseLevelLimits();
			this.MissionChatter(Portrait.SU_Commander, "su02_cmdr13", 0f, 2f, MissionVoiceMode.Normal);
			this.defend.Destroy();
			this.SetObjectiveSuccess();
			this.GetUnitGroup("G_player1_Reinforcement_1").ShowUnitGroup(true);
			this.MoveToLocation("G_player1_Reinforcement_1", "L_Reinforcement", MoveMode.Directional | MoveMode.EdgeWalk, null, -1);
			this.obj2State = 1;
		}
	}

	public override void OnUnitGroupRetreated(UnitGroup unitGroup)
	{
		// A retreat only starts the 5-tick countdown, and success is declared later in
		// OnServerUpdate. Setting state 1 blocks both the failure check and the wipe-out success
		// in the meantime.
		if (this.obj2State == 0 && unitGroup == this.retreatGroup)
		{
			this.obj2State = 1;
			this.retreatTimerGo = true;
		}
	}

	public override void OnChatterEnded()
	{
		string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
		// Both success lines lead to the same hand-off: start SU02_Obj3, disable the defend
		// location and remove this objective.
		if (chatterCode == "su02_cmdr14")
		{
			this.CreateObjective<SU02_Obj3>("su02_obj03", new object[0]);
			this.DisableLocation("L_Obj2_Def");
			this.DestroyObjective();
		}
		if (chatterCode == "su02_cmdr13")
		{
			this.CreateObjective<SU02_Obj3>("su02_obj03", new object[0]);
			this.DisableLocation("L_Obj2_Def");
			this.DestroyObjective();
		}
		if (chatterCode == "su02_cmdr18")
		{
			this.Defeat();
			this.DestroyObjective();
		}
	}

	public override void OnSkipObjective()
	{
		// Only groups still in attackerGroups are touched, because wiped groups were already
		// removed from the list.
		foreach (UnitGroup unitGroup in this.attackerGroups)
		{
			foreach (ServerUnit serverUnit in unitGroup.units)
			{
				serverUnit.state.hp = 0f;
			}
		}
		foreach (ServerUnit serverUnit2 in this.retreatGroup.units)
		{
			serverUnit2.state.hp = 0f;
		}
	}
}
