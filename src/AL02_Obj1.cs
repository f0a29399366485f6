/*
 * Runs the first objective of AL02 as an ObjectiveLogic. After chatter al02_cmdr04 it marks three
 * enemy positions, and wiping each marked group clears its marker and drives the mission through
 * shared AL02 fields. When all three are gone it succeeds and calls two recon flights, and the
 * first plane to die starts AL02_Obj2 and destroys this objective.
 */
using System;
using UnityEngine;

[Serializable]
public class AL02_Obj1 : ObjectiveLogic
{
	public override void OnStart()
	{
		// Caches the running mission as AL02 so the handlers can write spawn1Enabled and
		// spawn1Time and read reinf1Arrived.
		this.m = (AL02)MonoBehaviourSingleton<Mission>.instance;
	}

	public override void OnChatterEnded()
	{
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "al02_cmdr04")
		{
			this.markerObj1[0] = this.objective.AddMarker("L_obj1_1", MarkerType.Attack, MarkerSize.Large);
			this.markerObj1[1] = this.objective.AddMarker("L_obj1_2", MarkerType.Attack, MarkerSize.Large);
			this.markerObj1[2] = this.objective.AddMarker("L_obj1_3", MarkerType.Attack, MarkerSize.Large);
		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		switch (wipedGroup.name)
		{
		case "G_p2_Def1_1":
			this.wipedCount++;
			this.markerObj1[0].Destroy();
			this.m.spawn1Enabled = true;
			// Example: if this group is wiped at tick 200, the first spawn1 group is due at tick
			// 230.
			this.m.spawn1Time = this.m.missionTimerSec + 30UL;
			break;
		case "G_p2_Def1_2":
			this.wipedCount++;
			this.markerObj1[1].Destroy();
			// Either of the other two defender groups brings G_p1_Reinf1 in, as long as it has not
			// yet reached L_starter.
			if (!this.m.reinf1Arrived)
			{
				base.ShowUnitGroup("G_p1_Reinf1", true);
				this.MoveToLocation("G_p1_Reinf1", "L_starter", MoveMode.EdgeWalk, null, -1);
			}
			break;
		case "G_p2_Def1_3":
			this.wipedCount++;
			this.markerObj1[2].Destroy();
			if (!this.m.reinf1Arrived)
			{
				base.ShowUnitGroup("G_p1_Reinf1", true);
				this.MoveToLocation("G_p1_Reinf1", "L_starter", MoveMode.EdgeWalk, null, -1);
			}
			break;
		}
		// reconSpawned limits the success block to one run even if more groups are wiped later.
		if (this.wipedCount == 3 && !this.reconSpawned)
		{
			base.SetObjectiveSuccess();
			base.IncreaseLevelLimits();
			this.MissionChatter(Portrait.US_Commander, "al02_cmdr10", 0f, 2f, MissionVoiceMode.Normal);
			this.MissionChatter(Portrait.US_Commander, "cmd_generic25", 0f, 2f, MissionVoiceMode.Normal);
			this.AddAirSupport(PlayerId.Player3, AircraftType.Recon, 1, 1);
			this.AddAirSupport(PlayerId.Player4, AircraftType.Recon, 1, 1);
			this.reconPlane1 = this.CallAirStrike(AircraftType.Recon, "L_obj2_1", PlayerId.Player3, null, null, null, null);
			this.reconPlane2 = this.CallAirStrike(AircraftType.Recon, "L_obj2_2", PlayerId.Player4, null, null, null, null);
			this.reconSpawned = true;
		}
	}

	public override void OnUnitGotInCombat(ServerUnit unit)
	{
		// Shows the building tip once, for the first G_p2_Def1_1 unit that enters combat.
		if (!this.buildingTip && unit.unitGroup != null && unit.unitGroup.name == "G_p2_Def1_1")
		{
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.SendSoldierIntoHouseMidcore, false, 7f);
			this.buildingTip = true;
		}
	}

	public override void OnUnitDied(ServerUnit unit)
	{
		// reconShotDown stops a second plane's death from repeating this block. AL02_Obj2 is
		// created before this objective is destroyed.
		if (!this.reconShotDown && (object.ReferenceEquals(unit, this.reconPlane1) || object.ReferenceEquals(unit, this.reconPlane2)))
		{
			this.reconShotDown = true;
			this.MissionChatter(Portrait.US_Commander, "al02_cmdr05", 0f, 2f, MissionVoiceMode.Normal);
			this.CreateObjective<AL02_Obj2>("al02_obj02", new object[0]);
			this.DestroyObjective();
		}
	}

	private AL02 m;

	private Marker[] markerObj1 = new Marker[4];

	private int wipedCount;

	private ServerUnit reconPlane1;

	private ServerUnit reconPlane2;

	private bool reconSpawned;

	private bool reconShotDown;

	private bool buildingTip;
}
