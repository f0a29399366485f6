/*
 * Runs a defend objective around location L_obj3 against two enemy waves. OnStart sorts the living
 * groups whose names contain "obj7_wave" into first-wave and second-wave lists and collects their
 * armor units, and timers then release the first wave and an enemy air strike. When every
 * first-wave group is wiped out, obj7State becomes 1 and chatter plays; the end of that chatter
 * releases the rest of the second wave. Wiping out every second-wave group succeeds the objective.
 * Leaving L_obj3 with no Player1 or Player3 units while Player2 holds it fails the objective, and
 * the closing chatter codes trigger defeat or victory.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class GE06_Obj7 : ObjectiveLogic
{
	public override void OnStart()
	{
		// The explicit cast throws InvalidCastException if the mission singleton is not a GE06.
		m = (GE06)MonoBehaviourSingleton<Mission>.instance;
		firstWave = new List<UnitGroup>();
		secondWave = new List<UnitGroup>();
		armored = new List<ServerUnit>();
		markerObj7 = objective.AddMarker("L_obj3", MarkerType.Defend, MarkerSize.Large);
		// Only groups that are not wiped out and report a positive active unit count are
		// collected, so a group already destroyed at start never enters a list and cannot hold
		// back the empty-list checks later.
		foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
		{
			if (!unitGroup.isWipedOut && unitGroup.GetActiveUnitCount(true, false) > 0)
			{
				// Matching is by substring, so a group named with both "wave1" and "wave2" would
				// join both lists, and one with neither still adds its armor without joining a
				// wave list.
				if (unitGroup.name.Contains("obj7_wave"))
				{
					foreach (ServerUnit serverUnit in unitGroup.units)
					{
						if (serverUnit.GetUnitType() == UnitType.Armor)
						{
							armored.Add(serverUnit);
						}
					}
					if (unitGroup.name.Contains("wave1"))
					{
						firstWave.Add(unitGroup);
					}
					if (unitGroup.name.Contains("wave2"))
					{
						secondWave.Add(unitGroup);
					}
				}
			}
		}
		SendMinimapWarning(MinimapWarningType.Normal, "L_obj7_warning_1");
		SendMinimapWarning(MinimapWarningType.Normal, "L_obj7_warning_2");
		SendMinimapWarning(MinimapWarningType.Normal, "L_obj7_warning_3");
		// The first wave moves after 10 s and the air strike lands after 20 s; the "secondWave"
		// timer is started only later, from OnChatterEnded.
		StartTimer("firstWave", 10f, null);
		StartTimer("callAirStrike", 20f, null);
		// In any challenge other than First, extra Player1 air support is granted and announced
		// with the first wave, as it is again for the second.
		if (m.GetCurrentChallenge() != ChallengeType.First)
		{
			MissionChatter(Portrait.GE_Commander, "cmd_generic06", 2f, 2f, MissionVoiceMode.Normal);
			AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 2, 2);
			AddAirSupport(PlayerId.Player1, AircraftType.Recon, 1, 1);
		}
	}

	/// <summary>
	/// Completion callback for attack orders: it picks a random Player1 core unit in L_obj3 and
	/// re-issues the attack-move with itself as callback, so a group keeps hunting until no such
	/// unit is found and the chain stops.
	/// </summary>
	private void onWaveFinishedAttacking(UnitGroup unitGroup)
	{
		ServerUnit randomCoreUnit = MonoBehaviourSingleton<MissionHelper>.instance.GetRandomCoreUnit(PlayerId.Player1, "L_obj3");
		if (randomCoreUnit != null)
		{
			AttackMoveToPoint(unitGroup.name, randomCoreUnit.ServerPosition, MoveMode.Normal, new UnitGroup.CommandDelegate(onWaveFinishedAttacking));
		}
	}

	public override void OnServerUpdate()
	{
		// Throttled to frames where the frame count is a multiple of 20 and the mission second is
		// a multiple of 5, so the location counts are not taken every frame.
		if (m.serverFrameCount % 20UL == 0UL && m.missionTimerSec % 5UL == 0UL)
		{
			int playerUnitCount = GetPlayerUnitCount(PlayerId.Player1, "L_obj3") + GetPlayerUnitCount(PlayerId.Player3, "L_obj3");
			int playerUnitCount2 = GetPlayerUnitCount(PlayerId.Player2, "L_obj3");
			// Example: Player1 and Player3 have 0 units in L_obj3 and Player2 has 3, so the
			// objective fails; with Player2 at 0 as well, nothing happens. obj7State starts at 0,
			// and setting it to -1 stops this branch from firing again.
			if (obj7State >= 0 && playerUnitCount == 0 && 0 < playerUnitCount2)
			{
				markerObj7.Destroy();
				MissionChatter(Portrait.GE_Commander, "ge06_fail04", 0f, 2f, MissionVoiceMode.Normal);
				// Defeat itself waits for the "ge06_fail04" chatter to end in OnChatterEnded.
				SetObjectiveFailed();
				obj7State = -1;
			}
		}
	}

	public override void OnUnitDied(ServerUnit u)
	{
		// When the last collected armor unit dies, every second-wave group is set to coward
		// surrender courage. With three armor units, this happens on the third death.
		if (armored.Count > 0 && armored.Contains(u))
		{
			armored.Remove(u);
			if (armored.Count <= 0)
			{
				foreach (UnitGroup unitGroup in secondWave)
				{
					unitGroup.surrenderCourage = UnitGroup.CourageLevel.Coward;
				}
			}
		}
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		// This fires once, because the location is disabled. The end of the rifleman chatter sends
		// the flank warnings.
		if (unit.unitGroup && unit.unitGroup.name == "G_obj7_wave2_side_1" && locationName == "L_obj7_leftFlank")
		{
			MissionChatter(Portrait.GE_Rifleman, "ge06_rifle01", 0f, 2f, MissionVoiceMode.Normal);
			DisableLocation("L_obj7_leftFlank");
		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup unitgroup)
	{
		// The two lists are checked independently, so the second wave can empty, and the objective
		// can succeed, before the first wave is gone.
		if (firstWave.Count > 0 && firstWave.Contains(unitgroup))
		{
			firstWave.Remove(unitgroup);
			if (firstWave.Count <= 0)
			{
				// State 1 makes OnSkipObjective target the second wave, and the "ge06_cmdr07"
				// chatter end releases the remaining second-wave groups.
				obj7State = 1;
				MissionChatter(Portrait.GE_Commander, "ge06_cmdr07", 0f, 2f, MissionVoiceMode.Normal);
			}
		}
		if (secondWave.Count > 0 && secondWave.Contains(unitgroup))
		{
			secondWave.Remove(unitgroup);
			if (secondWave.Count <= 0)
			{
				markerObj7.Destroy();
				SetObjectiveSuccess();
				MissionChatter(Portrait.GE_Commander, "ge06_cmdr08", 0f, 2f, MissionVoiceMode.Normal);
			}
		}
	}

	public override void OnTimerEnded(string timer)
	{
		// The two second-wave side groups appear with the first wave but are sent to preparation
		// locations with no callback, so they hold there until given later orders.
		if (timer == "firstWave")
		{
			GetUnitGroup("G_obj7_wave1_1").ShowUnitGroup(true);
			GetUnitGroup("G_obj7_wave1_2").ShowUnitGroup(true);
			GetUnitGroup("G_obj7_wave1_3").ShowUnitGroup(true);
			GetUnitGroup("G_obj7_wave2_side_1").ShowUnitGroup(true);
			GetUnitGroup("G_obj7_wave2_side_2").ShowUnitGroup(true);
			AttackMoveToLocation("G_obj7_wave1_1", "L_attacker1Goal", MoveMode.EdgeWalk, new UnitGroup.CommandDelegate(onWaveFinishedAttacking));
			AttackMoveToLocation("G_obj7_wave1_2", "L_attacker2Goal", MoveMode.EdgeWalk, new UnitGroup.CommandDelegate(onWaveFinishedAttacking));
			AttackMoveToLocation("G_obj7_wave1_3", "L_attacker3Goal", MoveMode.EdgeWalk, new UnitGroup.CommandDelegate(onWaveFinishedAttacking));
			AttackMoveToLocation("G_obj7_wave2_side_2", "L_obj7_rightSide_prepare", MoveMode.EdgeWalk | MoveMode.Directional, null);
			AttackMoveToLocation("G_obj7_wave2_side_1", "L_obj7_leftSide_prepare", MoveMode.EdgeWalk | MoveMode.Directional, null);
		}
		// Started 35 s after the "ge06_cmdr07" chatter ends; side_2 now leaves its staging point
		// along the right-hand path.
		if (timer == "secondWave")
		{
			GetUnitGroup("G_obj7_wave2_4").ShowUnitGroup(true);
			GetUnitGroup("G_obj7_wave2_5").ShowUnitGroup(true);
			GetUnitGroup("G_obj7_wave2_6").ShowUnitGroup(true);
			AttackMoveToLocation("G_obj7_wave2_4", "L_attacker1Goal", MoveMode.EdgeWalk, new UnitGroup.CommandDelegate(onWaveFinishedAttacking));
			AttackMoveToLocation("G_obj7_wave2_5", "L_attacker2Goal", MoveMode.EdgeWalk, new UnitGroup.CommandDelegate(onWaveFinishedAttacking));
			AttackMoveToLocation("G_obj7_wave2_6", "L_attacker3Goal", MoveMode.EdgeWalk, new UnitGroup.CommandDelegate(onWaveFinishedAttacking));
			AttackMoveOnPath("G_obj7_wave2_side_2", "P_obj7_attackFromRight", MoveMode.Normal, new UnitGroup.CommandDelegate(onWaveFinishedAttacking));
		}
		if (timer == "callAirStrike")
		{
			// An enemy tactical bomber strike on the defended location, called as Player2.
			CallAirStrike(AircraftType.TacBomber, "L_obj3", PlayerId.Player2, null, null, null, null);
		}
	}

	public override void OnChatterEnded()
	{
		// The chatter code is read from the shared MissionHelper, and each branch is tested
		// independently.
		string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
		if (chatterCode == "ge06_fail04")
		{
			Defeat();
			DestroyObjective();
		}
		if (chatterCode == "ge06_rifle01")
		{
			SendMinimapWarning(MinimapWarningType.Normal, "L_obj7_leftFlank");
			SendMinimapWarning(MinimapWarningType.Normal, "L_obj7_rightFlank");
		}
		if (chatterCode == "ge06_cmdr07")
		{
			GetUnitGroup("G_obj7_wave2_1").ShowUnitGroup(true);
			GetUnitGroup("G_obj7_wave2_2").ShowUnitGroup(true);
			GetUnitGroup("G_obj7_wave2_3").ShowUnitGroup(true);
			AttackMoveToLocation("G_obj7_wave2_1", "L_attacker1Goal", MoveMode.EdgeWalk, new UnitGroup.CommandDelegate(onWaveFinishedAttacking));
			AttackMoveToLocation("G_obj7_wave2_2", "L_attacker2Goal", MoveMode.EdgeWalk, new UnitGroup.CommandDelegate(onWaveFinishedAttacking));
			AttackMoveToLocation("G_obj7_wave2_3", "L_attacker3Goal", MoveMode.EdgeWalk, new UnitGroup.CommandDelegate(onWaveFinishedAttacking));
			// side_1 leaves its left-side staging point here and heads straight for L_obj3.
			AttackMoveToLocation("G_obj7_wave2_side_1", "L_obj3", MoveMode.Normal, new UnitGroup.CommandDelegate(onWaveFinishedAttacking));
			StartTimer("secondWave", 35f, null);
			if (m.GetCurrentChallenge() != ChallengeType.First)
			{
				MissionChatter(Portrait.GE_Commander, "cmd_generic06", 2f, 2f, MissionVoiceMode.Normal);
				AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 2, 2);
				AddAirSupport(PlayerId.Player1, AircraftType.Recon, 1, 1);
				AddAirSupport(PlayerId.Player1, AircraftType.HeavyBomber, 1, 1);
			}
		}
		if (chatterCode == "ge06_cmdr08")
		{
			MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
			DestroyObjective();
		}
	}

	public override void OnSkipObjective()
	{
		// Skipping sets hp to zero on each unit of every not-yet-wiped-out group in the current
		// wave: the first wave in state 0, the second in state 1. In state -1 nothing is done.
		if (obj7State == 0)
		{
			foreach (UnitGroup unitGroup in firstWave)
			{
				if (!unitGroup.isWipedOut)
				{
					foreach (ServerUnit serverUnit in unitGroup.units)
					{
						serverUnit.state.hp = 0f;
					}
				}
			}
		}
		if (obj7State == 1)
		{
			foreach (UnitGroup unitGroup2 in secondWave)
			{
				if (!unitGroup2.isWipedOut)
				{
					foreach (ServerUnit serverUnit2 in unitGroup2.units)
					{
						serverUnit2.state.hp = 0f;
					}
				}
			}
		}
	}

	private Marker markerObj7;

	private GE06 m;

	private List<UnitGroup> firstWave;

	private List<UnitGroup> secondWave;

	private List<ServerUnit> armored;

	/// <summary>
	/// 0 while the first wave is active, 1 after it is wiped out, and -1 after failure.
	/// </summary>
	private int obj7State;
}
