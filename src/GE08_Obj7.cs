/*
 * Runs the defence of both villages against scripted enemy waves. On start, every active group
 * with "obj7" in its name is sorted into a left or right list, and a defend marker is placed on
 * each village. A tick counter rises once every 20 server frames, and fixed tick values show new
 * waves, stage them at prepare points and order their attacks. The objective fails if a village
 * holds enemies but no Player1 units. It succeeds when both wave lists have been wiped out. The
 * end of the "ge08_cmdr30" line creates GE08_Obj8.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class GE08_Obj7 : ObjectiveLogic
{
	private GE08 m;

	private Marker defenseLeft;
	private Marker defenseRight;

	private bool hitThemChatter;
	private bool flankingChatter;

	/// <summary>
	/// These lists decide both the retargeting side in onWaveCompleatedAttacking and the success
	/// check. Only groups that are active when OnStart runs are included.
	/// </summary>
	List<UnitGroup> leftWaveGroups;
	List<UnitGroup> rightWaveGroups;

	/// <summary>
	/// Ticks, one per 20 server frames. For example, tick 60 comes about 1200 frames after the
	/// start.
	/// </summary>
	int obj7timer;
	/// <summary>
	/// 0 while the defence runs; -1 after a loss, which stops further checks and wave orders.
	/// </summary>
	int obj7State;

	public override void OnStart()
	{
		this.m = (GE08)Mission.instance;

		this.leftWaveGroups = new List<UnitGroup>();
		this.rightWaveGroups = new List<UnitGroup>();

		this.defenseLeft = objective.AddMarker("L_Obj4_village_left", MarkerType.Defend, MarkerSize.Large);
		this.defenseRight = objective.AddMarker("L_Obj4_village_right", MarkerType.Defend, MarkerSize.Large);

		foreach (UnitGroup group in GameLogic.instance.unitGroups.Values)
		{
			if (group.isWipedOut || group.GetActiveUnitCount() <= 0)
				continue;

			if (group.name.Contains("obj7"))
			{
				if (group.name.Contains("left"))
					this.leftWaveGroups.Add(group);
				// These are separate ifs, so a name containing both words lands in both lists.
				if (group.name.Contains("right"))
					this.rightWaveGroups.Add(group);
			}
		}
	}

	/// <summary>
	/// Runs when a group finishes an attack move. It picks a random Player1 core unit in the
	/// group's own village and attack-moves there again, passing itself as the callback. This keeps
	/// the group hunting until no target is found, and then the chain stops. A group in neither
	/// list picks from all Player1 core units.
	/// </summary>
	private void onWaveCompleatedAttacking(UnitGroup unitGroup)
	{
		if (leftWaveGroups.Contains(unitGroup))
		{
			ServerUnit targetUnit = MissionHelper.instance.GetRandomCoreUnit(PlayerId.Player1, "L_obj4_left");	
			if (targetUnit != null)
				this.AttackMoveToPoint(unitGroup.name, targetUnit.ServerPosition, MoveMode.Normal, onWaveCompleatedAttacking);
		}
		else if (rightWaveGroups.Contains(unitGroup))
		{
			ServerUnit targetUnit = MissionHelper.instance.GetRandomCoreUnit(PlayerId.Player1, "L_obj4_right");
			if (targetUnit != null)
				this.AttackMoveToPoint(unitGroup.name, targetUnit.ServerPosition, MoveMode.Normal, onWaveCompleatedAttacking);
		}
		else
		{
			ServerUnit targetUnit = MissionHelper.instance.GetRandomCoreUnit(PlayerId.Player1);
			if (targetUnit != null)
				this.AttackMoveToPoint(unitGroup.name, targetUnit.ServerPosition, MoveMode.Normal, onWaveCompleatedAttacking);
		}
	}

	public override void OnServerUpdate()
	{
		if (this.m.serverFrameCount % 20UL == 0UL)
		{
			obj7timer++;

			if (obj7State == 0)
			{
				// Several ticks can fall in the same mission second, so this check may run more
				// than once in that second. It is harmless because a loss sets obj7State to -1.
				if (this.m.missionTimerSec % 5UL == 0UL)
				{
					int friendlyCountRightVillage = this.GetPlayerUnitCount(PlayerId.Player1, "L_obj4_right");
					int friendlyCountLeftVillage = this.GetPlayerUnitCount(PlayerId.Player1, "L_obj4_left");

					int enemyCountRightVillage = this.GetPlayerUnitCount(PlayerId.Player2, "L_obj4_right");
					int enemyCountLeftVillage = this.GetPlayerUnitCount(PlayerId.Player2, "L_obj4_left");

					//lose condition
					if (obj7State >= 0 && friendlyCountLeftVillage <= 0 && enemyCountLeftVillage > 0)
					{
						this.MissionChatter(Portrait.GE_Commander, "ge08_cmdr25", 0.0f, 2f);
						this.SetObjectiveFailed();
						this.obj7State = -1;
						this.DestroyObjective();
					}

					// The obj7State >= 0 test stops a second failure and a second DestroyObjective
					// in the same tick if both villages fall together.
					if (obj7State >= 0 && friendlyCountRightVillage <= 0 && enemyCountRightVillage > 0)
					{
						this.MissionChatter(Portrait.GE_Commander, "ge08_cmdr25", 0.0f, 2f);
						this.SetObjectiveFailed();
						this.obj7State = -1;
						this.DestroyObjective();
					}
				}

				// The timeline runs as follows: infantry appears at 30. The right side attacks at
				// 60 and the left at 85, with each side's next wave brought to its prepare point
				// at the same time. Wave 2 attacks at 110 (right) and 130 (left), and wave 3
				// attacks at 170. Each value is an exact match, so each step fires once.
				if (obj7timer == 30)
				{
					this.GetUnitGroup("G_obj7_wave_1_left_infantry").ShowUnitGroup(true);
					this.GetUnitGroup("G_obj7_wave_1_right_infantry").ShowUnitGroup(true);

					this.MoveToLocation("G_obj7_wave_1_left_infantry", "L_Obj4_left_prepare", MoveMode.Directional | MoveMode.EdgeWalk);
					this.MoveToLocation("G_obj7_wave_1_right_infantry", "L_Obj4_right_prepare", MoveMode.Directional | MoveMode.EdgeWalk);
				}

				if (obj7timer == 60)
				{
					this.AttackMoveToLocation("G_obj7_wave_1_right_infantry", "L_Obj4_village_right", MoveMode.Normal, onWaveCompleatedAttacking);
					this.AttackMoveToLocation("G_obj7_wave_1_right", "L_Obj4_village_right", MoveMode.Normal, onWaveCompleatedAttacking);
					this.UpdateObjectiveText("ge08_obj07b");

					this.GetUnitGroup("G_obj7_wave_2_right").ShowUnitGroup(true);
					this.MoveToLocation("G_obj7_wave_2_right", "L_Obj4_right_prepare", MoveMode.Directional | MoveMode.EdgeWalk);
				}

				if (obj7timer == 85)
				{
					this.AttackMoveToLocation("G_obj7_wave_1_left_infantry", "L_Obj4_village_left", MoveMode.Normal, onWaveCompleatedAttacking);
					this.AttackMoveToLocation("G_obj7_wave_1_left", "L_Obj4_village_left", MoveMode.Normal, onWaveCompleatedAttacking);

					this.GetUnitGroup("G_obj7_wave_2_left").ShowUnitGroup(true);
					this.GetUnitGroup("G_obj7_wave_2_left_2").ShowUnitGroup(true);
					this.MoveToLocation("G_obj7_wave_2_left", "L_Obj4_left_prepare", MoveMode.Directional | MoveMode.EdgeWalk);
				}

				if (obj7timer == 110)
				{
					this.AttackMoveToLocation("G_obj7_wave_2_right", "L_Obj4_village_right", MoveMode.Normal, onWaveCompleatedAttacking);

					this.GetUnitGroup("G_obj7_wave_3_right").ShowUnitGroup(true);
					this.MoveToLocation("G_obj7_wave_3_right", "L_Obj4_right_prepare", MoveMode.Directional | MoveMode.EdgeWalk);
				}

				if (obj7timer == 130)
				{
					this.AttackMoveToLocation("G_obj7_wave_2_left", "L_Obj4_village_left", MoveMode.Normal, onWaveCompleatedAttacking);
					// This group and G_obj7_wave_3_left_2 below attack with no callback, so they
					// do not retarget after reaching the village.
					this.AttackMoveToLocation("G_obj7_wave_2_left_2", "L_Obj4_village_left", MoveMode.Normal);

					this.GetUnitGroup("G_obj7_wave_3_left").ShowUnitGroup(true);
					this.MoveToLocation("G_obj7_wave_3_left", "L_Obj4_left_prepare", MoveMode.Directional | MoveMode.EdgeWalk);
				}

				if (obj7timer == 170)
				{
					this.AttackMoveToLocation("G_obj7_wave_3_left", "L_Obj4_village_left", MoveMode.Normal, onWaveCompleatedAttacking);
					this.AttackMoveToLocation("G_obj7_wave_3_right", "L_Obj4_village_right", MoveMode.Normal, onWaveCompleatedAttacking);

					this.GetUnitGroup("G_obj7_wave_3_left_2").ShowUnitGroup(true);
					this.AttackMoveToLocation("G_obj7_wave_3_left_2", "L_Obj4_village_left", MoveMode.Normal);
				}
			}
		}
	}

	/// <summary>
	/// Each line plays once, on the first combat by its group, and is guarded by its own flag.
	/// </summary>
	public override void OnUnitGotInCombat(ServerUnit unit)
	{
		if (!this.hitThemChatter)
		{
			if (unit.unitGroup && unit.unitGroup.name == "G_obj7_wave_2_left")
			{
				this.hitThemChatter = true;
				this.MissionChatter(Portrait.GE_Rifleman, "ge05_soldier07", 0.0f, 2f);
			}
		}

		if (!this.flankingChatter)
		{
			if (unit.unitGroup && unit.unitGroup.name == "G_obj7_wave_3_left_2")
			{
				this.flankingChatter = true;
				this.MissionChatter(Portrait.GE_Rifleman, "ge05_soldier13", 0.0f, 2f);
			}
		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		if (this.leftWaveGroups.Contains(wipedGroup))
		{
			this.leftWaveGroups.Remove(wipedGroup);

			// A side's marker goes when its list empties. Success needs both lists empty, so the
			// check is made from whichever side finishes last.
			if (this.leftWaveGroups.Count == 0)
			{
				this.defenseLeft.Destroy();
				if (this.rightWaveGroups.Count == 0)
				{
					this.MissionChatter(Portrait.GE_Commander, "ge08_cmdr29", 0.0f, 2f);
					this.MissionChatter(Portrait.GE_Commander, "ge08_cmdr30", 0.0f, 2f);
					this.SetObjectiveSuccess();
				}
			}
		}

		if (this.rightWaveGroups.Contains(wipedGroup))
		{
			this.rightWaveGroups.Remove(wipedGroup);

			if (this.rightWaveGroups.Count == 0)
			{
				this.defenseRight.Destroy();
				if (this.leftWaveGroups.Count == 0)
				{
					this.MissionChatter(Portrait.GE_Commander, "ge08_cmdr29", 0.0f, 2f);
					this.MissionChatter(Portrait.GE_Commander, "ge08_cmdr30", 0.0f, 2f);
					this.SetObjectiveSuccess();
				}
			}
		}
	}

	public override void OnChatterEnded()
	{
		string chatterCode = MissionHelper.instance.lastChatter.chatterCode;

		// The village locations are disabled before the next objective starts.
		if (chatterCode == "ge08_cmdr30") {
			this.DisableLocation("L_obj4_left");
			this.DisableLocation("L_obj4_right");
			CreateObjective<GE08_Obj8>("ge08_obj08");
			DestroyObjective();
		}
	}

	public override void OnSkipObjective()
	{
		foreach (UnitGroup group in this.leftWaveGroups)
		{
			// Groups are shown before their units' hp is set to zero, which includes waves that
			// have not yet been revealed on the timeline.
			group.ShowUnitGroup(true);

			foreach (ServerUnit unit in group.units)
				unit.state.hp = 0.0f;
		}

		foreach (UnitGroup group in this.rightWaveGroups)
		{
			group.ShowUnitGroup(true);

			foreach (ServerUnit unit in group.units)
				unit.state.hp = 0.0f;
		}
	}
}
