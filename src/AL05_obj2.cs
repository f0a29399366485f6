/*
 * Requires destroying three bunker groups. objectivesCompleted counts the wiped groups up to 3.
 * objState goes from 0 to 1 on success and then to 3 in the chatter handler, when AL05_Obj3
 * replaces this objective. OnStart also reveals two hidden groups, raises level limits, plays a
 * commander line and moves the weather on.
 */
using System;
using UnityEngine;

[Serializable]
public class AL05_Obj2 : ObjectiveLogic
{
	private int objectivesCompleted;

	private int objState;

	private AL05 m;

	private Marker[] markerObj2 = new Marker[3];

	public override void OnStart()
	{
		m = (AL05)MonoBehaviourSingleton<Mission>.instance;
		// G_p2_Def2a may already be wiped when this objective starts. It then counts as done at
		// once, and markerObj2[0] stays null.
		if (!GetUnitGroup("G_p2_Def2a").isWipedOut)
		{
			markerObj2[0] = objective.AddMarker("L_obj2a", MarkerType.Attack, MarkerSize.Large);
		}
		else
		{
			objectivesCompleted++;
		}
		markerObj2[1] = objective.AddMarker("L_obj2b", MarkerType.Attack, MarkerSize.Large);
		markerObj2[2] = objective.AddMarker("L_obj2c", MarkerType.Attack, MarkerSize.Large);
		ShowUnitGroup("G_p2_Free6", true);
		ShowUnitGroup("G_p2_Ambush1", true);
		IncreaseLevelLimits();
		MissionChatter(Portrait.US_Commander, "cmd_generic25", 0f, 2f, MissionVoiceMode.Normal);
		m.ChangeToNextWeather(180f);
	}

	public override void OnUnitGotInCombat(ServerUnit unit)
	{
		if (unit.unitGroup != null && unit.unitGroup.name == "G_p2_Spotter2")
		{
			// The order is reissued on every combat event from a G_p2_Spotter2 unit.
			AttackMoveToLocation("G_p2_Ambush1", "L_Ambush_Loc", MoveMode.Normal, null);
		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		switch (wipedGroup.name)
		{
			case "G_p2_Def2a":
				objectivesCompleted++;
				markerObj2[0].Destroy();
				MissionChatter(Portrait.US_Sergeant, "al_srgnt_generic15", 0f, 2f, MissionVoiceMode.Normal);
				break;
			case "G_p2_Def2b":
				objectivesCompleted++;
				markerObj2[1].Destroy();
				break;
			case "G_p2_Def2c":
				objectivesCompleted++;
				markerObj2[2].Destroy();
				break;
		}
		// objState == 0 lets success and al05_cmdr05 fire only once.
		if (objectivesCompleted == 3 && objState == 0)
		{
			SetObjectiveSuccess();
			objState++;
			MissionChatter(Portrait.US_Commander, "al05_cmdr05", 0f, 2f, MissionVoiceMode.Normal);
		}
	}

	public override void OnChatterEnded()
	{
		// The two ifs are not chained. When objState goes from 1 to 2, the second if runs in the
		// same call, so al05_cmdr06 is requested and AL05_Obj3 is created together, and objState
		// ends at 3.
		if (objState == 1)
		{
			objState++;
			MissionChatter(Portrait.US_Commander, "al05_cmdr06", 0f, 2f, MissionVoiceMode.Normal);
		}
		if (objState == 2)
		{
			objState++;
			this.CreateObjective<AL05_Obj3>("al05_obj3", new object[0]);
			DestroyObjective();
		}
	}
}
