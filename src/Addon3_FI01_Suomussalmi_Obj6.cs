/*
 * Runs the village-defence stage. It marks the village for defence, changes the weather and
 * schedules timed Player2 waves from obj6StartTime. Every 20th server frame it applies the shared
 * defeat rule, launches six reinforcement groups and a bomber at +20, sends a repair party to a
 * wrecked tank from +45 to +50, regroups landed paratroopers at +50, and at +70 orders the repair
 * and convoy groups to an exit, where they surrender on arrival. Once no Player2 units remain
 * after +50, success plays a commander line; OnChatterEnded records when it ends, and victory
 * follows five seconds later.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Kite;
using UnityEngine;

[Serializable]
public class Addon3_FI01_Suomussalmi_Obj6 : ObjectiveLogic
{
	public override void OnStart()
	{
		this.m = (Addon3_FI01_Suomussalmi)MonoBehaviourSingleton<Mission>.instance;
		this.markerObj = base.objective.AddMarker("L_obj_1_village", MarkerType.Defend, MarkerSize.Large);
		this.m.ChangeToNextWeather(60f);
		this.obj6StartTime = this.m.missionTimerSec;
	}

	public override void OnServerUpdate()
	{
		if (this.m.serverFrameCount % 20UL != 0UL)
		{
			return;
		}
		if (this.m.defeatCheck && this.m.missionTimerSec % 3UL == 0UL && this.GetLocation("L_defeat_area").GetPlayerUnitNum(PlayerId.Player1) == 0 && this.GetLocation("L_defeat_area").GetPlayerUnitNum(PlayerId.Player2) > 0)
		{
			this.SetObjectiveFailed();
			this.Defeat();
		}
		// Strict > keeps success from firing at +50, the second in which the paratroopers are
		// regrouped and sent; from +51 on, an empty Player2 count wins.
		if (this.m.missionTimerSec > 50UL + this.obj6StartTime && !this.obj6Successfull && this.m.GetPlayerUnitCount(PlayerId.Player2) == 0)
		{
			this.obj6Successfull = true;
			this.SetObjectiveSuccess();
			this.markerObj.Destroy();
			this.MissionChatter(Portrait.FIN_Commander, "a3_fin01_cmdr_06", 0f, 2f, MissionVoiceMode.Normal);
		}
		// victoryDelay is set when cmdr_06 finishes, e.g. at 812, so RatingsAndVictory runs at
		// 817; the victory flag limits it to one call.
		if (!this.victory && this.m.missionTimerSec == 5UL + this.victoryDelay)
		{
			MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
			this.victory = true;
		}
		// paratrooperSend limits the regrouping to one pass; units are split by z the same way
		// Obj5 does at its +107.
		if (!this.paratrooperSend && this.m.missionTimerSec == 50UL + this.obj6StartTime)
		{
			this.paratrooperSend = true;
			foreach (ServerUnit serverUnit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
			{
				if (serverUnit.state.player == PlayerId.Player2 && serverUnit.name.Contains("para"))
				{
					if (serverUnit.ServerPosition.z > 0f)
					{
						base.SetUnitGroup(serverUnit, "G_p2_paratrooper_2");
					}
					else
					{
						base.SetUnitGroup(serverUnit, "G_p2_paratrooper_1");
					}
				}
			}
			this.AttackMoveToLocation("G_p2_paratrooper_1", "L_obj_1_village", MoveMode.Normal, null);
			this.AttackMoveToLocation("G_p2_paratrooper_2", "L_obj_1_village", MoveMode.Normal, null);
		}
		if (this.m.missionTimerSec == 20UL + this.obj6StartTime)
		{
			this.ShowUnitGroup("G_p2_reinf_12", true);
			this.ShowUnitGroup("G_p2_reinf_13", true);
			this.ShowUnitGroup("G_p2_reinf_14", true);
			this.ShowUnitGroup("G_p2_reinf_15", true);
			this.ShowUnitGroup("G_p2_reinf_16", true);
			this.ShowUnitGroup("G_p2_reinf_17", true);
			this.AttackMoveOnPath("G_p2_reinf_12", "P_p2_reinf_2", MoveMode.Normal, null);
			this.AttackMoveOnPath("G_p2_reinf_13", "P_p2_reinf_1", MoveMode.Normal, null);
			this.AttackMoveOnPath("G_p2_reinf_14", "P_p2_reinf_3", MoveMode.Normal, null);
			this.AttackMoveOnPath("G_p2_reinf_15", "P_p2_reinf_2", MoveMode.Normal, null);
			this.AttackMoveOnPath("G_p2_reinf_16", "P_p2_reinf_3", MoveMode.Normal, null);
			this.AttackMoveOnPath("G_p2_reinf_17", "P_p2_reinf_1", MoveMode.Normal, null);
			this.m.AddAirSupport(PlayerId.Player2, AircraftType.HeavyBomber, 1, 1);
			this.CallAirStrike(AircraftType.HeavyBomber, "L_obj_1_village C", PlayerId.Player2, null, null, null, null);
		}
		// The repair sequence runs only while the wreck's death flag is unset and the wreck
		// belongs to a non-neutral player.
		if (!this.m.wreckedTank2Died && this.m.wreckTank_2.state.player != PlayerId.Neutral)
		{
			if (this.m.missionTimerSec == 45UL + this.obj6StartTime)
			{
				this.ShowUnitGroup("G_p2_repair_west", true);
			}
			if (this.m.missionTimerSec == 46UL + this.obj6StartTime)
			{
				this.MoveToLocation("G_p2_repair_west", "L_obj_6_repair", MoveMode.EdgeWalk, null, -1);
			}
			if (this.m.missionTimerSec == 50UL + this.obj6StartTime)
			{
				// Each of the three named crew units whose death flag on the mission is unset is
				// put inside the wreck.
				if (!this.m.wreckedTankDriver1Died)
				{
					this.TeleportUnitInUnit(this.GetUnitByName("SU_rifle_tank1"), this.m.wreckTank_2);
				}
				if (!this.m.wreckedTankDriver2Died)
				{
					this.TeleportUnitInUnit(this.GetUnitByName("SU_rifle_tank2"), this.m.wreckTank_2);
				}
				if (!this.m.wreckedTankDriver3Died)
				{
					this.TeleportUnitInUnit(this.GetUnitByName("SU_crewman"), this.m.wreckTank_2);
				}
			}
		}
		// The freelancer, convoy and repair groups all head for L_obj_6_repair_exit, where
		// OnUnitEnteredLocation makes them surrender.
		if (this.m.missionTimerSec == 70UL + this.obj6StartTime)
		{
			this.MoveToLocation("G_p2_freelancer1", "L_obj_6_repair_exit", MoveMode.EdgeWalk, null, -1);
			this.MoveToLocation("G_p2_convoy_west", "L_obj_6_repair_exit", MoveMode.EdgeWalk, null, -1);
			this.MoveToLocation("G_p2_repair_west", "L_obj_6_repair_exit", MoveMode.EdgeWalk, null, -1);
		}
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (unit.state.player == PlayerId.Player2)
		{
			// This method has no early return, so unitGroup is null-checked inline in each branch.
			if (locationName == "L_obj_2_convoy_spot" && unit.unitGroup != null && unit.unitGroup.name == "G_p2_reinf_12" && !this.spot)
			{
				// On challenges other than First, the pilot line plays and two recon planes are
				// granted; spot is set either way, so this is decided once.
				if (this.m.GetCurrentChallenge() != ChallengeType.First)
				{
					this.MissionChatter(Portrait.FIN_Pilot, "a3_fin01_pilot_02", 0f, 2f, MissionVoiceMode.Normal);
					this.AddAirSupport(PlayerId.Player1, AircraftType.Recon, 2, 2);
				}
				this.spot = true;
			}
			// The whole group surrenders when its first unit reaches the exit, provided the group
			// is not wiped out.
			if (locationName == "L_obj_6_repair_exit" && unit.unitGroup != null && !unit.unitGroup.isWipedOut)
			{
				this.GetUnitGroup(unit.unitGroup.name).Surrender();
			}
		}
	}

	public override void OnChatterEnded()
	{
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a3_fin01_cmdr_06")
		{
			this.victoryDelay = this.m.missionTimerSec;
		}
	}

	private Addon3_FI01_Suomussalmi m;

	private bool spot;

	private ulong victoryDelay;

	private ulong obj6StartTime;

	private Marker markerObj = new Marker();

	private bool victory;

	private bool obj6Successfull;

	private bool paratrooperSend;
}
