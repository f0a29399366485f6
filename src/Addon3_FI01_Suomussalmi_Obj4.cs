/*
 * Drives one stage of the mission. On start it reveals four Player2 reinforcement groups and sends
 * them along attack paths. Every 20th server frame it applies the shared defeat rule, releases a
 * tank group 65 seconds in, and succeeds once five listed Player2 groups have been reported wiped
 * out. Player2 units entering locations trigger radio lines, recon and bomber support, and the
 * tank group's turn toward the village. Success plays a commander line, and only when that line
 * ends does OnChatterEnded start the next objective and remove this one.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Kite;
using UnityEngine;

[Serializable]
public class Addon3_FI01_Suomussalmi_Obj4 : ObjectiveLogic
{
	public override void OnStart()
	{
		this.m = (Addon3_FI01_Suomussalmi)MonoBehaviourSingleton<Mission>.instance;
		this.ShowUnitGroup("G_p2_reinf_5", true);
		this.ShowUnitGroup("G_p2_reinf_6", true);
		this.ShowUnitGroup("G_p2_reinf_7", true);
		this.ShowUnitGroup("G_p2_reinf_8", true);
		this.AttackMoveOnPath("G_p2_reinf_5", "P_p2_reinf_3", MoveMode.Normal, null);
		this.AttackMoveOnPath("G_p2_reinf_6", "P_p2_reinf_2", MoveMode.Normal, null);
		this.AttackMoveOnPath("G_p2_reinf_7", "P_p2_reinf_1", MoveMode.Normal, null);
		this.AttackMoveOnPath("G_p2_reinf_8", "P_p2_reinf_2", MoveMode.Normal, null);
		this.MissionChatter(Portrait.FIN_Rifleman, "a3_fin01_soldier_04", 4f, 2f, MissionVoiceMode.Normal);
		this.m.destroyObj2 = true;
		// Later timings are measured from this value; a value of 0 makes the tank release below
		// never fire.
		this.objectiveStartTime = this.m.missionTimerSec;
	}

	public override void OnServerUpdate()
	{
		if (this.m.serverFrameCount % 20UL != 0UL)
		{
			return;
		}
		// Checked only on seconds divisible by 3 while the mission's defeatCheck flag is set:
		// defeat comes when L_defeat_area holds no Player1 unit but at least one Player2 unit.
		if (this.m.defeatCheck && this.m.missionTimerSec % 3UL == 0UL && this.GetLocation("L_defeat_area").GetPlayerUnitNum(PlayerId.Player1) == 0 && this.GetLocation("L_defeat_area").GetPlayerUnitNum(PlayerId.Player2) > 0)
		{
			this.SetObjectiveFailed();
			this.Defeat();
		}
		// Equality targets one mission second, e.g. a start at 240 releases the tanks at 305.
		if (this.objectiveStartTime != 0UL && this.m.missionTimerSec == 65UL + this.objectiveStartTime)
		{
			this.ShowUnitGroup("G_p2_tanks", true);
			this.AttackMoveOnPath("G_p2_tanks", "P_p2_tanks", MoveMode.Normal, null);
		}
		// Five matches the five group names counted in OnUnitGroupWipedOut; missionEnd keeps
		// success and the commander line from repeating.
		if (!this.missionEnd && this.wipedOutCountEnemy == 5)
		{
			this.missionEnd = true;
			this.SetObjectiveSuccess();
			this.MissionChatter(Portrait.FIN_Commander, "a3_fin01_cmdr_04", 0f, 2f, MissionVoiceMode.Normal);
		}
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (unit.unitGroup == null)
		{
			return;
		}
		if (unit.state.player == PlayerId.Player2)
		{
			// The spot flag ties this alert to the first unit of G_p2_reinf_5 that reaches the
			// convoy spot.
			if (locationName == "L_obj_2_convoy_spot" && unit.unitGroup.name == "G_p2_reinf_5" && !this.spot)
			{
				this.MissionChatter(Portrait.FIN_Rifleman, "a3_fin01_soldier_05", 0f, 2f, MissionVoiceMode.Normal);
				// Outside the First challenge the player also gets a minimap ping and one recon
				// plane.
				if (this.m.GetCurrentChallenge() != ChallengeType.First)
				{
					this.SendMinimapWarning(MinimapWarningType.POI, "L_obj_2_convoy_spot");
					this.AddAirSupport(PlayerId.Player1, AircraftType.Recon, 1, 1);
				}
				this.spot = true;
			}
			if (locationName == "L_obj_2_tanks_spot")
			{
				this.MissionChatter(Portrait.FIN_Rifleman, "a3_fin01_soldier_06", 0f, 2f, MissionVoiceMode.Normal);
				this.m.markerObjAirplaneSpot_2 = base.objective.AddMarker("L_obj_2_airplane_spot_2", MarkerType.Examine, MarkerSize.Large);
				this.DisableLocation(locationName);
				this.SendMinimapWarning(MinimapWarningType.POI, "L_obj_2_tanks_spot");
				if (this.m.GetCurrentChallenge() != ChallengeType.First)
				{
					this.AddAirSupport(PlayerId.Player1, AircraftType.Recon, 1, 1);
				}
				// Heavy bombers are granted on every challenge, recon only when the challenge is
				// not First.
				this.AddAirSupport(PlayerId.Player1, AircraftType.HeavyBomber, 2, 2);
				this.AttackMoveToLocation("G_p2_tanks", "L_obj_2_tanks_attack", MoveMode.Normal, null);
			}
			if (locationName == "L_obj_2_tanks_attack")
			{
				this.AttackMoveToLocation("G_p2_tanks", "L_obj_1_village", MoveMode.Normal, null);
				this.DisableLocation(locationName);
				// airplaneSpotPosDone2 lives on the mission and is also checked in OnChatterEnded,
				// so the examine marker added above is destroyed at most once across both paths.
				if (!this.m.airplaneSpotPosDone2)
				{
					this.m.markerObjAirplaneSpot_2.Destroy();
					this.m.airplaneSpotPosDone2 = true;
				}
			}
		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		// Only these five Player2 groups count toward success; any other wiped group is ignored.
		if (wipedGroup.name == "G_p2_tanks" || wipedGroup.name == "G_p2_reinf_5" || wipedGroup.name == "G_p2_reinf_6" || wipedGroup.name == "G_p2_reinf_7" || wipedGroup.name == "G_p2_reinf_8")
		{
			this.wipedOutCountEnemy++;
		}
	}

	public override void OnChatterEnded()
	{
		// The handover waits until the success line has finished, so the next objective starts
		// after the commander's speech.
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a3_fin01_cmdr_04")
		{
			base.CreateObjective<Addon3_FI01_Suomussalmi_Obj5>("a3_fin01_obj_05", new object[0]);
			if (!this.m.airplaneSpotPosDone2)
			{
				this.m.markerObjAirplaneSpot_2.Destroy();
				this.m.airplaneSpotPosDone2 = true;
			}
			this.HideObjective();
			this.DestroyObjective();
		}
		// When the tank-spot line ends, a second line follows it.
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a3_fin01_soldier_06")
		{
			this.MissionChatter(Portrait.FIN_Rifleman, "a3_fin01_cmdr_07", 0f, 2f, MissionVoiceMode.Normal);
		}
	}

	private Addon3_FI01_Suomussalmi m;

	private ulong objectiveStartTime;

	private bool spot;

	private bool missionEnd;

	private int wipedOutCountEnemy;
}
