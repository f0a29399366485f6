/*
 * Runs the second objective. It reveals G_2ndPzDiv and sends it to its target, marks nine
 * road-defence locations, and succeeds once all nine G_RoadDef groups are wiped out. On each
 * mission second it releases G_reinf1 five seconds after the start, and every other second it
 * repairs one Panzer-division unit in round-robin order. The success chatter is followed by a
 * second chatter, whose end creates GE07_Obj3 with convoy figures copied from the mission.
 */
using System;
using UnityEngine;

[Serializable]
public class GE07_Obj2 : ObjectiveLogic
{
	public override void OnStart()
	{
		this.stateObj2 = 1;
		this.PzDivGroup = GetUnitGroup("G_2ndPzDiv");
		this.m = (GE07)MonoBehaviourSingleton<Mission>.instance;
		IncreaseLevelLimits();
		// Slot 0 is left empty, so marker index n matches group G_RoadDefn and location L_obj2_n.
		this.markerObj2[1] = objective.AddMarker("L_obj2_1", MarkerType.Normal, MarkerSize.Large);
		this.markerObj2[2] = objective.AddMarker("L_obj2_2", MarkerType.Normal, MarkerSize.Large);
		this.markerObj2[3] = objective.AddMarker("L_obj2_3", MarkerType.Normal, MarkerSize.Large);
		this.markerObj2[4] = objective.AddMarker("L_obj2_4", MarkerType.Normal, MarkerSize.Large);
		this.markerObj2[5] = objective.AddMarker("L_obj2_5", MarkerType.Normal, MarkerSize.Large);
		this.markerObj2[6] = objective.AddMarker("L_obj2_6", MarkerType.Normal, MarkerSize.Large);
		this.markerObj2[7] = objective.AddMarker("L_obj2_7", MarkerType.Normal, MarkerSize.Large);
		this.markerObj2[8] = objective.AddMarker("L_obj2_8", MarkerType.Normal, MarkerSize.Large);
		this.markerObj2[9] = objective.AddMarker("L_obj2_9", MarkerType.Normal, MarkerSize.Large);
		ShowUnitGroup("G_2ndPzDiv", true);
		AttackMoveToLocation("G_2ndPzDiv", "L_2ndPzDiv_target", MoveMode.EdgeWalk, null);
		this.obj2startSec = this.m.missionTimerSec;
		this.m.ChangeToNextWeather(30f);
	}

	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		// Each road-defence group is handled in its own branch, which destroys that group's marker
		// and counts one wipe.
		if (this.markerObj2[1] != null && wipedGroup.name == "G_RoadDef1")
		{
			this.markerObj2[1].Destroy();
			this.numRoadDefGroupsWiped++;
			return;
		}
		if (this.markerObj2[2] != null && wipedGroup.name == "G_RoadDef2")
		{
			this.markerObj2[2].Destroy();
			this.numRoadDefGroupsWiped++;
			return;
		}
		if (this.markerObj2[3] != null && wipedGroup.name == "G_RoadDef3")
		{
			this.markerObj2[3].Destroy();
			this.numRoadDefGroupsWiped++;
			return;
		}
		if (this.markerObj2[4] != null && wipedGroup.name == "G_RoadDef4")
		{
			this.markerObj2[4].Destroy();
			this.numRoadDefGroupsWiped++;
			return;
		}
		if (this.markerObj2[5] != null && wipedGroup.name == "G_RoadDef5")
		{
			this.markerObj2[5].Destroy();
			this.numRoadDefGroupsWiped++;
			return;
		}
		if (this.markerObj2[6] != null && wipedGroup.name == "G_RoadDef6")
		{
			this.markerObj2[6].Destroy();
			this.numRoadDefGroupsWiped++;
			return;
		}
		if (this.markerObj2[7] != null && wipedGroup.name == "G_RoadDef7")
		{
			this.markerObj2[7].Destroy();
			this.numRoadDefGroupsWiped++;
			return;
		}
		if (this.markerObj2[8] != null && wipedGroup.name == "G_RoadDef8")
		{
			this.markerObj2[8].Destroy();
			this.numRoadDefGroupsWiped++;
			return;
		}
		if (this.markerObj2[9] != null && wipedGroup.name == "G_RoadDef9")
		{
			this.markerObj2[9].Destroy();
			this.numRoadDefGroupsWiped++;
		}
	}

	public override void OnServerUpdate()
	{
		if (this.m.serverFrameCount % 20UL == 0UL)
		{
			// Equality fires on the single second five seconds after OnStart.
			if (this.m.missionTimerSec == this.obj2startSec + 5UL)
			{
				ShowUnitGroup("G_reinf1", true);
				AttackMoveToLocation("G_reinf1", "L_reinf1_dest", MoveMode.EdgeWalk, null);
			}
			// More than 8 wipes means all nine road-defence groups are gone.
			if (this.stateObj2 == 1 && 8 < this.numRoadDefGroupsWiped)
			{
				this.stateObj2 = -1;
				SetObjectiveSuccess();
				MissionChatter(Portrait.GE_Commander, "cmd_generic01", 0f, 2f, MissionVoiceMode.Normal);
			}
			// On every even second one unit is serviced. The index wraps once it reaches Count,
			// which also covers a shrinking list. With 4 units the order is indices 0,1,2,3, then
			// back to 0, so each unit is visited every 8 seconds.
			if (this.m.missionTimerSec % 2UL == 0UL)
			{
				if (0 < this.PzDivGroup.units.Count)
				{
					if (this.PzDivGroup.units.Count <= this.currentIndex)
					{
						this.currentIndex = 0;
					}
					if (!this.PzDivGroup.units[this.currentIndex].isDead)
					{
						this.PzDivGroup.units[this.currentIndex].state.engineDamaged = false;
						// Clearing track damage is followed by re-issuing that unit's move to
						// L_2ndPzDiv_target.
						if (this.PzDivGroup.units[this.currentIndex].state.trackDamaged)
						{
							this.PzDivGroup.units[this.currentIndex].state.trackDamaged = false;
							AttackMoveToLocation(this.PzDivGroup.units[this.currentIndex], "L_2ndPzDiv_target", MoveMode.Normal, null);
						}
					}
					this.currentIndex++;
				}
			}
		}
	}

	public override void OnChatterEnded()
	{
		// Two chatter ends are chained: success leads to "ge07_cmdr04", and the end of that
		// creates Obj3.
		if (this.stateObj2 == -1)
		{
			this.stateObj2 = -2;
			MissionChatter(Portrait.GE_Commander, "ge07_cmdr04", 0f, 2f, MissionVoiceMode.Normal);
			return;
		}
		if (this.stateObj2 == -2)
		{
			this.stateObj2 = -3;
			// The four ints are boxed into the array, so Obj3 gets their values as they are at
			// this moment.
			this.CreateObjective<GE07_Obj3>("ge07_obj03", new object[]
			{
				this.m.mustSurviveNumber,
				this.m.convoyMembers,
				this.m.convoyTruckDied,
				this.m.convoyTruckSaved
			});
			DestroyObjective();
		}
	}

	private int stateObj2;

	private GE07 m;

	private Marker[] markerObj2 = new Marker[10];

	private UnitGroup PzDivGroup;

	/// <summary>
	/// The round-robin position in PzDivGroup.units, wrapped back to 0 in OnServerUpdate.
	/// </summary>
	private int currentIndex;

	private int numRoadDefGroupsWiped;

	private ulong obj2startSec;
}
