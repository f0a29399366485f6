/*
 * Requires destroying two German defence groups. A wipe of G_p2_Def1a or G_p2_Def1b raises
 * wipedCount and removes that group's marker. At a count of 2 the objective succeeds and objState
 * becomes 1. The next chatter ending moves it to 2 and replaces this objective with AL05_Obj2.
 * Player1 entering either flavour location plays a sergeant line.
 */
using System;
using UnityEngine;

[Serializable]
public class AL05_Obj1 : ObjectiveLogic
{
	private int objState;

	private int wipedCount;

	private Marker[] markerObj1 = new Marker[2];

	public override void OnStart()
	{
		markerObj1[0] = objective.AddMarker("L_obj1a", MarkerType.Attack, MarkerSize.Large);
		markerObj1[1] = objective.AddMarker("L_obj1b", MarkerType.Attack, MarkerSize.Large);
	}

	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		if (wipedGroup.name == "G_p2_Def1a")
		{
			wipedCount++;
			markerObj1[0].Destroy();
		}
		if (wipedGroup.name == "G_p2_Def1b")
		{
			wipedCount++;
			markerObj1[1].Destroy();
		}
		if (wipedCount == 2 && objState != 1)
		{
			SetObjectiveSuccess();
			objState++;
			MissionChatter(Portrait.US_Commander, "al05_cmdr04", 0f, 2f, MissionVoiceMode.Normal);
		}
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (locationName == "L_GettingCloseFlavour" && unit.state.player == PlayerId.Player1)
		{
			MissionChatter(Portrait.US_Sergeant, "al05_serg02", 0f, 2f, MissionVoiceMode.Normal);
			// Disabling the location stops the line from playing again.
			DisableLocation("L_GettingCloseFlavour");
		}
		if (locationName == "L_WeatherFlavour" && unit.state.player == PlayerId.Player1)
		{
			MissionChatter(Portrait.US_Sergeant, "al_srgnt_generic05", 0f, 2f, MissionVoiceMode.Normal);
			DisableLocation("L_WeatherFlavour");
		}
	}

	public override void OnChatterEnded()
	{
		// Any chatter ending counts here; normally it is the end of al05_cmdr04, requested at
		// success.
		if (objState == 1)
		{
			objState++;
			this.CreateObjective<AL05_Obj2>("al05_obj2", new object[0]);
			DestroyObjective();
		}
	}
}
