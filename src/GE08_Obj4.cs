/*
 * Runs the village-clearing objective: it collects the still-active enemy groups whose names
 * contain "Obj4", sorts them into a left and a right village by name, and puts an attack marker on
 * each village that still has enemies. The mission-wide obj3counter counts cleared villages, and a
 * village that is already empty at start counts at once. Each wipe-out removes its group from its
 * list, and the last group of a village removes that marker and advances the counter. At 2 the
 * objective succeeds and queues two commander lines. When the "ge08_cmdr20" line ends, the next
 * objective is created and this one is destroyed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class GE08_Obj4 : ObjectiveLogic
{
	private GE08 m;

	private Marker Village_left_obj3;
	private Marker Village_right_obj3;

	/// <summary>
	/// Only groups that are alive when OnStart runs are listed, so a list is empty exactly when its
	/// village has been cleared.
	/// </summary>
	List<UnitGroup> leftVillageGroups;
	List<UnitGroup> rightVillageGroups;

	public override void OnStart()
	{
		this.m = (GE08)Mission.instance;

		this.leftVillageGroups = new List<UnitGroup>();
		this.rightVillageGroups = new List<UnitGroup>();

		foreach (UnitGroup group in GameLogic.instance.unitGroups.Values)
		{
			if (group.isWipedOut || group.GetActiveUnitCount() <= 0)
				continue;

			if (group.name.Contains("Obj4"))
			{
				// A name containing both "left" and "right" goes to the left list only.
				if (group.name.Contains("left"))
					this.leftVillageGroups.Add(group);
				else if (group.name.Contains("right"))
					this.rightVillageGroups.Add(group);
			}
		}

		// An already-empty village gets no marker and is counted straight away. If both are empty,
		// the counter reaches 2 below and the objective succeeds during OnStart.
		if (this.leftVillageGroups.Count == 0)
			this.m.obj3counter++;
		else
			this.Village_left_obj3 = this.objective.AddMarker("L_Obj4_village_left", MarkerType.Attack, MarkerSize.Large);

		if (this.rightVillageGroups.Count == 0)
			this.m.obj3counter++;
		else
			this.Village_right_obj3 = this.objective.AddMarker("L_Obj4_village_right", MarkerType.Attack, MarkerSize.Large);

		UpdateObjectiveText(objective, "ge08_obj04", m.obj3counter);

		if (this.m.obj3counter == 2)
		{
			this.MissionChatter(Portrait.GE_Commander, "ge08_cmdr08", 0.0f, 2f);
			this.MissionChatter(Portrait.GE_Commander, "ge08_cmdr20", 0.0f, 2f);

			UpdateObjectiveText("ge08_obj04_final");
			this.SetObjectiveSuccess();
		}

		// The reinforcement convoy is released whether or not the objective has already succeeded.
		this.GetUnitGroup("G_reinforcementConvoy_2").ShowUnitGroup(true);
		this.StartConvoyOnPath("G_reinforcementConvoy_2", "P_Reinforcement_1", MoveMode.EdgeWalk);
	}

	public override void OnServerUpdate()
	{
		if (this.m.serverFrameCount % 20UL == 0UL)
		{

		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		if (this.leftVillageGroups.Contains(wipedGroup))
		{
			this.leftVillageGroups.Remove(wipedGroup);

			// The marker is sure to exist here: it was created because this list was non-empty at
			// start, and it is only destroyed when the list first becomes empty.
			if (this.leftVillageGroups.Count == 0)
			{
				this.Village_left_obj3.Destroy();
				this.m.obj3counter++;

				UpdateObjectiveText(objective, "ge08_obj04", m.obj3counter);

				// Either village can be cleared last. Whichever branch raises the counter to 2
				// ends the objective; for example, left cleared (1) and then right cleared (2).
				if (this.m.obj3counter == 2)
				{
					UpdateObjectiveText("ge08_obj04_final");
					this.SetObjectiveSuccess();

					this.MissionChatter(Portrait.GE_Commander, "ge08_cmdr08", 0.0f, 2f);
					this.MissionChatter(Portrait.GE_Commander, "ge08_cmdr20", 0.0f, 2f);
				}
			}
		}

		if (this.rightVillageGroups.Contains(wipedGroup))
		{
			this.rightVillageGroups.Remove(wipedGroup);

			if (this.rightVillageGroups.Count == 0)
			{
				this.Village_right_obj3.Destroy();
				this.m.obj3counter++;

				UpdateObjectiveText(objective, "ge08_obj04", m.obj3counter);

				if (this.m.obj3counter == 2)
				{
					UpdateObjectiveText("ge08_obj04_final");
					this.SetObjectiveSuccess();

					this.MissionChatter(Portrait.GE_Commander, "ge08_cmdr08", 0.0f, 2f);
					this.MissionChatter(Portrait.GE_Commander, "ge08_cmdr20", 0.0f, 2f);
				}
			}
		}
	}

	public override void OnChatterEnded()
	{
		string chatterCode = MissionHelper.instance.lastChatter.chatterCode;

		// Only the end of the second queued line hands over to GE08_Obj5, so both lines play
		// before the switch.
		if (chatterCode == "ge08_cmdr20") {
			CreateObjective<GE08_Obj5>("ge08_obj05");
			DestroyObjective();
		}
	}

	public override void OnSkipObjective()
	{
		// Kill all enemies
		foreach (UnitGroup group in this.leftVillageGroups)
		{
			// Indexes are walked downward, so if a unit leaves group.units while it is being
			// processed, the lower indexes still point at units not yet visited.
			for (int i = group.units.Count - 1; i >= 0; i--)
				group.units[i].state.hp = 0.0f;
		}

		foreach (UnitGroup group in this.rightVillageGroups)
		{
			for (int i = group.units.Count - 1; i >= 0; i--)
				group.units[i].state.hp = 0.0f;
		}
	}
}
