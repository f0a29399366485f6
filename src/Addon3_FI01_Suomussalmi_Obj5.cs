/*
 * Runs the paratrooper-helper stage on a timeline measured from objectiveStartTime. On start it
 * reveals two Player2 helper groups heading for two landing targets, marks both targets for attack
 * and brings in a friendly reinforcement group. Every 20th server frame it fires timed events:
 * snipers stand and move at +15, a recon group passes to Player1 at +30, a paratrooper plane flies
 * to each target whose helper group still lives at +70, and at +107 the landed paratroopers are
 * split into two groups and sent at the village. Destroying both helper groups between +10 and
 * +105 succeeds; otherwise a different sergeant line plays after +105. Either line, once finished,
 * starts the next objective.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Kite;
using UnityEngine;

[Serializable]
public class Addon3_FI01_Suomussalmi_Obj5 : ObjectiveLogic
{
	public override void OnStart()
	{
		this.m = (Addon3_FI01_Suomussalmi)MonoBehaviourSingleton<Mission>.instance;
		this.objectiveStartTime = this.m.missionTimerSec;
		this.ShowUnitGroup("G_p2_paratrooper_helper_1", true);
		this.ShowUnitGroup("G_p2_paratrooper_helper_2", true);
		// Cached so OnServerUpdate can test IsWipedOut and OnUnitGroupWipedOut can compare by
		// reference without lookups by name.
		this.paratrooperHelperGroup_1 = this.GetUnitGroup("G_p2_paratrooper_helper_1");
		this.paratrooperHelperGroup_2 = this.GetUnitGroup("G_p2_paratrooper_helper_2");
		this.MoveToLocation("G_p2_paratrooper_helper_1", "L_paratrooper_target_1", MoveMode.Normal, null, -1);
		this.MoveToLocation("G_p2_paratrooper_helper_2", "L_paratrooper_target_2", MoveMode.Normal, null, -1);
		this.markerObjParaTrooper_1 = base.objective.AddMarker("L_paratrooper_target_1", MarkerType.Attack, MarkerSize.Large);
		this.markerObjParaTrooper_2 = base.objective.AddMarker("L_paratrooper_target_2", MarkerType.Attack, MarkerSize.Large);
		this.SendMinimapWarning(MinimapWarningType.POI, "L_paratrooper_target_1");
		this.SendMinimapWarning(MinimapWarningType.POI, "L_paratrooper_target_2");
		this.MissionChatter(Portrait.FIN_Commander, "a3_fin01_cmdr_05", 0f, 2f, MissionVoiceMode.Normal);
		this.ShowUnitGroup("G_player_reinf_3", true);
		this.MoveToLocation("G_player_reinf_3", "L_reinf", MoveMode.EdgeWalk, null, -1);
	}

	public override void OnServerUpdate()
	{
		if (this.m.serverFrameCount % 20UL != 0UL)
		{
			return;
		}
		if (this.m.missionTimerSec == 15UL + this.objectiveStartTime)
		{
			this.MissionChatter(Portrait.FIN_Rifleman, "a3_fin01_soldier_08", 0f, 2f, MissionVoiceMode.Normal);
			// i runs from 1 to 4, so FIN_sniper1 through FIN_sniper4 are handled; the null check
			// skips any that are missing.
			for (int i = 1; i < 5; i++)
			{
				if (this.GetUnitByName("FIN_sniper" + i) != null)
				{
					// Both stance commands are sent to each sniper found, before its move order.
					this.ucmd = new UnitCommand(UnitCommandType.SetBaseStand);
					this.GetUnitByName("FIN_sniper" + i).ExecuteCommand(this.ucmd, true);
					this.ucmd = new UnitCommand(UnitCommandType.SetStand);
					this.GetUnitByName("FIN_sniper" + i).ExecuteCommand(this.ucmd, true);
					this.MoveToLocation(this.GetUnitByName("FIN_sniper" + i), "L_obj_6_recon", MoveMode.Normal, null);
				}
			}
		}
		if (this.m.missionTimerSec == 30UL + this.objectiveStartTime)
		{
			this.SetPlayerForUnitGroup("G_p3_recon", PlayerId.Player1);
		}
		// Each target gets its own plane only if its helper group is still alive at +70; a wiped
		// helper group cancels that drop.
		if (this.m.missionTimerSec == 70UL + this.objectiveStartTime && !this.paratrooperHelperGroup_1.IsWipedOut)
		{
			this.m.AddAirSupport(PlayerId.Player2, AircraftType.ParatrooperPlane, 1, 1);
			this.CallAirStrike(AircraftType.ParatrooperPlane, "L_paratrooper_target_1", PlayerId.Player2, null, null, null, null);
		}
		if (this.m.missionTimerSec == 70UL + this.objectiveStartTime && !this.paratrooperHelperGroup_2.IsWipedOut)
		{
			this.m.AddAirSupport(PlayerId.Player2, AircraftType.ParatrooperPlane, 1, 1);
			this.CallAirStrike(AircraftType.ParatrooperPlane, "L_paratrooper_target_2", PlayerId.Player2, null, null, null, null);
		}
		// Two seconds after the +105 deadline, every active Player2 unit whose name contains para
		// is regrouped by map side and sent to L_obj_1_village, while the helper groups go to
		// L_obj_1_village B.
		if (this.m.missionTimerSec == 107UL + this.objectiveStartTime)
		{
			foreach (ServerUnit serverUnit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
			{
				if (serverUnit.state.player == PlayerId.Player2 && serverUnit.name.Contains("para"))
				{
					// Split on world z: a unit at z 12.5 joins G_p2_paratrooper_2, and one at z 0
					// or below joins G_p2_paratrooper_1.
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
			this.AttackMoveToLocation("G_p2_paratrooper_helper_1", "L_obj_1_village B", MoveMode.Normal, null);
			this.AttackMoveToLocation("G_p2_paratrooper_helper_2", "L_obj_1_village B", MoveMode.Normal, null);
		}
		// A start time of 0 turns off both outcome checks.
		if (this.objectiveStartTime > 0UL)
		{
			// The success window lies strictly between +10 and +105, e.g. a start at 600 allows
			// success from 611 to 704.
			if (!this.missionEnd && this.paratrooperHelperGroup_1.IsWipedOut && this.paratrooperHelperGroup_2.IsWipedOut && this.m.missionTimerSec > 10UL + this.objectiveStartTime && this.m.missionTimerSec < 105UL + this.objectiveStartTime)
			{
				this.missionEnd = true;
				this.SetObjectiveSuccess();
				this.MissionChatter(Portrait.FIN_Sergeant, "a3_fin01_srgnt_04", 0f, 2f, MissionVoiceMode.Normal);
			}
			// After +105 with either helper group alive, only the failure line plays and no
			// success is set; missionEnd stops both branches from repeating.
			if (!this.missionEnd && this.m.missionTimerSec > 105UL + this.objectiveStartTime && (!this.paratrooperHelperGroup_1.IsWipedOut || !this.paratrooperHelperGroup_2.IsWipedOut))
			{
				this.missionEnd = true;
				this.MissionChatter(Portrait.FIN_Sergeant, "a3_fin01_srgnt_05", 0f, 2f, MissionVoiceMode.Normal);
			}
		}
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (unit.unitGroup == null)
		{
			return;
		}
		// Announces the friendly reinforcement when a Player3 unit that has a group reaches
		// L_reinf.
		if (locationName == "L_reinf" && unit.state.player == PlayerId.Player3)
		{
			this.SendMinimapWarning(MinimapWarningType.POI, "L_reinf");
			this.MissionChatter(Portrait.FIN_Sergeant, "a3_fin01_srgnt_03", 0f, 2f, MissionVoiceMode.Normal);
		}
		if (unit.state.player == PlayerId.Player2)
		{
			if (locationName == "L_obj_2_convoy_spot" && unit.unitGroup.name == "G_p2_reinf_9" && !this.spot)
			{
				this.MissionChatter(Portrait.FIN_Rifleman, "a3_fin01_soldier_07", 0f, 2f, MissionVoiceMode.Normal);
				if (this.m.GetCurrentChallenge() != ChallengeType.First)
				{
					this.SendMinimapWarning(MinimapWarningType.POI, "L_obj_2_convoy_spot");
					this.AddAirSupport(PlayerId.Player1, AircraftType.Recon, 1, 1);
				}
				this.spot = true;
			}
			// The group of the Player2 unit that reaches a landing target is passed to the
			// mission's SetLayGroup, and the location is then disabled.
			if (locationName == "L_paratrooper_target_1")
			{
				this.m.SetLayGroup(unit.unitGroup);
				this.DisableLocation(locationName);
			}
			if (locationName == "L_paratrooper_target_2")
			{
				this.m.SetLayGroup(unit.unitGroup);
				this.DisableLocation(locationName);
			}
		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		// Removing the marker of a destroyed helper group leaves only the target still to attack
		// marked.
		if (wipedGroup == this.paratrooperHelperGroup_1)
		{
			this.markerObjParaTrooper_1.Destroy();
		}
		if (wipedGroup == this.paratrooperHelperGroup_2)
		{
			this.markerObjParaTrooper_2.Destroy();
		}
	}

	public override void OnChatterEnded()
	{
		// The success line and the failure line both lead here, so the next objective starts
		// whatever the outcome; both markers are cleared and this objective is hidden.
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a3_fin01_srgnt_04" || MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a3_fin01_srgnt_05")
		{
			base.CreateObjective<Addon3_FI01_Suomussalmi_Obj6>("a3_fin01_obj_06", new object[0]);
			this.markerObjParaTrooper_1.Destroy();
			this.markerObjParaTrooper_2.Destroy();
			this.HideObjective();
		}
	}

	private Addon3_FI01_Suomussalmi m;

	private UnitGroup paratrooperHelperGroup_1;

	private UnitGroup paratrooperHelperGroup_2;

	private bool missionEnd;

	private bool spot;

	private UnitCommand ucmd;

	private ulong objectiveStartTime;

	private Marker markerObjParaTrooper_1 = new Marker();

	private Marker markerObjParaTrooper_2 = new Marker();
}
