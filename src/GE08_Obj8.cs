/*
 * Scripts a short interlude after the defence. Twenty ticks in (one tick per 20 server frames), a
 * group is shown and sent to a prepare point while three dialogue lines are queued. The end of the
 * first line flags the eastern observation house and resets its state. The end of the third
 * switches to a second phase with the tick counter reset to 0. Ten ticks later a commander line
 * plays and the objective is hidden. The end of that line creates GE08_Obj9 and marks it assigned
 * on the mission.
 */
using System;
using UnityEngine;

[Serializable]
public class GE08_Obj8 : ObjectiveLogic
{
	private GE08 m;

	int obj8timer;
	int obj8State;

	public override void OnStart()
	{
		this.m = (GE08)Mission.instance;
	}

	public override void OnServerUpdate()
	{
		if (this.m.serverFrameCount % 20UL == 0UL)
		{
			this.obj8timer++;

			if (obj8State == 0)
			{
				// The check is an exact match on the tick count, so this fires once even though
				// obj8State stays 0 until the third line ends.
				if (obj8timer == 20)
				{
					this.GetUnitGroup("G_obj9_fake_4").ShowUnitGroup(true);
					this.MoveToLocation("G_obj9_fake_4", "L_Obj5_prepare1", MoveMode.Directional | MoveMode.EdgeWalk);


					this.MissionChatter(Portrait.GE_Rifleman, "ge08_soldier03", 0.0f, 2f);
					this.MissionChatter(Portrait.GE_Sergeant, "ge08_srgnt01", 0.0f, 2f);
					this.MissionChatter(Portrait.GE_Rifleman, "ge08_soldier04", 0.0f, 2f);
				}
			}

			if (this.obj8State == 1)
			{
				if (obj8timer == 10)
				{
					this.MissionChatter(Portrait.GE_Commander, "ge08_cmdr26", 0.0f, 2f);
					this.HideObjective();
				}
			}
		}
	}


	public override void OnChatterEnded()
	{
		string chatterCode = MissionHelper.instance.lastChatter.chatterCode;

		if (chatterCode == "ge08_soldier03")
		{
			this.m.SendMinimapWarning(MinimapWarningType.Normal, "L_Obj3_observation");
			this.m.observationHouseEastState = 0;
		}

		if (chatterCode == "ge08_soldier04")
		{
			this.obj8State = 1;
			// The counter is reset so that phase 1 counts its 10 ticks from the end of this line.
			obj8timer = 0;
		}

		if (chatterCode == "ge08_cmdr26")
		{
			CreateObjective<GE08_Obj9>("ge08_obj09");
			this.m.obj9Assigned = true;
			DestroyObjective();
		}
	}
}
