/*
 * Runs the final objective. It marks L_reserveBase for attack and succeeds once group G_reserve
 * has no units. OnServerUpdate acts every 20 server frames while stateObj10 is positive.
 * obj10Timer starts at 1, changes the weather at 2 and plays commander chatter at 12. The chatter
 * end after that grants TacBomber air support. On success stateObj10 becomes -1, and the next
 * chatter end sets it to -2 and calls RatingsAndVictory.
 */
using System;
using UnityEngine;

[Serializable]
public class AL06_Obj10 : ObjectiveLogic
{
	public override void OnStart()
	{
		this.markerObj10 = this.objective.AddMarker("L_reserveBase", MarkerType.Attack, MarkerSize.Large);
		this.m = (AL06)MonoBehaviourSingleton<Mission>.instance;
		this.stateObj10 = 1;
	}

	public override void OnServerUpdate()
	{
		if (this.m.serverFrameCount % 20UL == 0UL && 0 < this.stateObj10)
		{
			if (0U < this.obj10Timer)
			{
				this.obj10Timer += 1U;
				if (this.obj10Timer == 2U)
				{
					this.m.ChangeToNextWeather(180f);
				}
				if (this.obj10Timer == 12U)
				{
					this.stateObj10 = 2;
					this.MissionChatter(Portrait.US_Commander, "al06_cmdr04", 0f, 2f, MissionVoiceMode.Normal);
				}
			}
			// Polls the group alongside OnUnitGroupWipedOut. Both paths set stateObj10 to -1, so
			// whichever comes first blocks the other from succeeding again.
			if (this.m.missionTimerSec % 5UL == 0UL && this.GetUnitGroup("G_reserve").units.Count == 0)
			{
				this.stateObj10 = -1;
				this.markerObj10.Destroy();
				this.SetObjectiveSuccess();
				this.MissionChatter(Portrait.US_Commander, "al06_cmdr07", 0f, 2f, MissionVoiceMode.Normal);
			}
		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup unitgroup)
	{
		if (0 < this.stateObj10 && unitgroup.name == "G_reserve")
		{
			this.stateObj10 = -1;
			this.markerObj10.Destroy();
			this.SetObjectiveSuccess();
			this.MissionChatter(Portrait.US_Commander, "al06_cmdr07", 0f, 2f, MissionVoiceMode.Normal);
		}
	}

	public override void OnChatterEnded()
	{
		if (this.stateObj10 == 2)
		{
			this.stateObj10 = 3;
			this.MissionChatter(Portrait.US_Commander, "cmd_generic06", 0f, 2f, MissionVoiceMode.Normal);
			this.AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 3, 3);
		}
		if (this.stateObj10 == -1)
		{
			this.stateObj10 = -2;
			MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
		}
	}

	private Marker markerObj10;

	private int stateObj10;

	private AL06 m;

	private uint obj10Timer = 1U;
}
