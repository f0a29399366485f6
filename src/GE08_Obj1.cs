using System.Collections.Generic;
using Kite;
using UnityEngine;

/// <summary>
/// Objective 1 is done when obj1counter reaches 2, once for each village.
/// </summary>
[System.Serializable]
public class GE08_Obj1 : ObjectiveLogic
{
	private GE08 m;

	//timer to track how long it's been since the objective was started
	int obj1Timer = 0;

	//markers for where mission objective is at
	Marker Obj1_left = null;
	Marker Obj1_right = null;

	//tracker for enemy groups for either village positioning
	List<UnitGroup> leftVillageGroups;
	List<UnitGroup> rightVillageGroups;
	public override void OnStart()
	{
		m = (GE08)Mission.instance;

		leftVillageGroups = new List<UnitGroup>();
		rightVillageGroups = new List<UnitGroup>();

		MissionHelper.instance.playerDefeatEnabled = true;

		//enemy defense groups around starting area
		foreach (UnitGroup group in GameLogic.instance.unitGroups.Values)
		{
			//in a group and not wiped out, grab groups with starting OBJ1
			if (group.isWipedOut == false && group.GetActiveUnitCount() > 0)
			{
				if (group.name.Contains("Obj1"))
				{
					//groups for either side of the village
					if (group.name.Contains("left"))
					{
						leftVillageGroups.Add(group);
					}
					if (group.name.Contains("right"))
					{
						rightVillageGroups.Add(group);
					}
				}
			}
		}

		//add markers on either side of the map if not cleared out.
		if (leftVillageGroups.Count == 0)
		{
			m.obj1counter++;
		}
		else
		{
			Obj1_left = this.objective.AddMarker("L_Village1_Obj1", MarkerType.Attack, MarkerSize.Large);
		}
		if (rightVillageGroups.Count == 0)
		{
			m.obj1counter++;
		}
		else
		{
			Obj1_right = this.objective.AddMarker("L_Village2_Obj1", MarkerType.Attack, MarkerSize.Large);
		}
		// The text shows obj1counter out of 2.
		UpdateObjectiveText(objective, "ge08_obj01", m.obj1counter); //objective update 0 out of 2.
		if (m.obj1counter == 2)
		{
			UpdateObjectiveText("ge08_obj01_final");
			SetObjectiveSuccess();
			MissionChatter(Portrait.GE_Commander, "ge08_cmdr06");
			MissionChatter(Portrait.GE_Commander, "ge08_cmdr15");
		}
	}

	public override void OnServerUpdate()
	{
		// This depends on GE08 having reset the frame counter, which happens at most once per 20
		// frames, so this reads as seconds.
		if (m.serverFrameCount % 20 == 0L)
		{
			obj1Timer++;
			//reminder after 20 seconds
			if (obj1Timer == 20)
			{
				MissionChatter(Portrait.GE_Commander, "ge08_cmdr03");
			}
		}
	}
	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		if (leftVillageGroups.Contains(wipedGroup))
		{
			//remove from array
			leftVillageGroups.Remove(wipedGroup);
			//array is empty
			if (leftVillageGroups.Count == 0)
			{
				// The marker exists here because a village whose list was empty at start never has
				// groups removed.
				Obj1_left.Destroy();
				m.obj1counter++;
				UpdateObjectiveText(objective, "ge08_obj01", m.obj1counter);
				MissionChatter(Portrait.GE_Commander, "cmd_generic01");
				//check if both are done
				if (m.obj1counter == 2)
				{
					UpdateObjectiveText("ge08_obj01_final");
					SetObjectiveSuccess();
					MissionChatter(Portrait.GE_Commander, "ge08_cmdr06");
					MissionChatter(Portrait.GE_Commander, "ge08_cmdr15");
				}
			}
		}
		//same thing but for the other village
		if (rightVillageGroups.Contains(wipedGroup))
		{
			rightVillageGroups.Remove(wipedGroup);
			if (rightVillageGroups.Count == 0)
			{
				Obj1_right.Destroy();
				m.obj1counter++;
				UpdateObjectiveText(objective, "ge08_obj01", m.obj1counter);
				MissionChatter(Portrait.GE_Commander, "cmd_generic02");
				if (m.obj1counter == 2)
				{
					UpdateObjectiveText("ge08_obj01_final");
					SetObjectiveSuccess();
					MissionChatter(Portrait.GE_Commander, "ge08_cmdr06");
					MissionChatter(Portrait.GE_Commander, "ge08_cmdr15");
				}
			}
		}
	}
	public override void OnChatterEnded()
	{
		string chatterCode = MissionHelper.instance.lastChatter.chatterCode;
		if (chatterCode == "ge08_cmdr06")
		{
			// The next objective is started only when this chatter ends, not at success, so
			// ge08_cmdr06 plays out first.
			this.CreateObjective<GE08_Obj2>("ge08_obj02");
			DestroyObjective();
		}
	}

	public override void OnSkipObjective()
	{
		//both villages
		foreach (UnitGroup group in leftVillageGroups)
		{
			// Units are walked from the end in case dying removes them from the list.
			for (int i = group.units.Count - 1; i >= 0; i--)
			{
				group.units[i].state.hp = 0;
			}
		}
		foreach (UnitGroup group in rightVillageGroups)
		{
			for (int i = group.units.Count - 1; i >= 0; i--)
			{
				group.units[i].state.hp = 0;
			}
		}
	}
}
