/*
 * Runs the second AL03 objective on the mission's clock. Once per timer step, OnServerUpdate
 * advances stateObj2 through two wipe flags polled on AL03, plays allied moves 4, 12 and 16 steps
 * after the start, and checks the meeting area every third step. Reaching that area succeeds, and
 * three chatter ends then raise the state to 7 and create AL03_Obj3.
 */
using System;

[Serializable]
public class AL03_Obj2 : ObjectiveLogic {
	private int stateObj2;
	
	private AL03 m;
	
	private Marker markerObj21;
	
	private Marker markerObj22;
	
	private Marker markerObj23;
	
	private ulong startTimeObj2;
	
	public override void OnStart(){
		this.stateObj2 = 1;
		this.m = (AL03)MonoBehaviourSingleton<Mission>.instance;
		this.markerObj21 = this.objective.AddMarker("L_obj2_1", MarkerType.Attack, MarkerSize.Large);
		this.ShowUnitGroup("G_p1_reinf1", true);
		this.MoveToLocation("G_p1_reinf1", "L_p1_reinf_arrive", MoveMode.EdgeWalk, null, -1);
		this.startTimeObj2 = this.m.missionTimerSec;
	}
	
	public override void OnServerUpdate(){
		// This matches once per 20 updates, right after AL03 resets its frame counter, so each
		// timer equality below passes on a single step.
		if (this.m.serverFrameCount % 20UL == 0UL) {
			if (this.stateObj2 == 1 && this.m.wipedObj21) {
				this.stateObj2 = 2;
				this.markerObj21.Destroy();
				this.markerObj22 = this.objective.AddMarker("L_obj2_2", MarkerType.Attack, MarkerSize.Large);
				// Wiping the first position sets both outward groups driving as convoys along
				// their paths. The hatches of G_out3's units are closed first.
				this.ChangeUnitGroupType("G_out4", UnitGroup.UnitGroupType.Dumb);
				this.StartConvoyOnPath("G_out4", "Path_out4", MoveMode.EdgeWalk, ConvoyOptions.None, null);
				this.ChangeUnitGroupType("G_out3", UnitGroup.UnitGroupType.Dumb);
				foreach (ServerUnit current in this.GetUnitGroup("G_out3").units) {
					if (current != null) {
						current.state.hatchOpened = false;
					}
				}
				this.StartConvoyOnPath("G_out3", "Path_out3", MoveMode.EdgeWalk, ConvoyOptions.None, null);
			} else if(this.stateObj2 == 2 && this.m.wipedObj22) {
				this.stateObj2 = 3;
				this.markerObj22.Destroy();
				this.markerObj23 = this.objective.AddMarker("L_obj2_meet", MarkerType.Attack, MarkerSize.Large);
			}
			// Example: if the objective started at step 40, the GB line moves at 44, G_p3_US_2 is
			// redirected at 52, and the US line and extra recon come at 56.
			if (this.m.missionTimerSec == this.startTimeObj2 + 4UL) {
				this.ShowUnitGroup("G_p3_GBline", true);
				this.AttackMoveToLocation("G_p3_GBline", "L_p3_GBline", MoveMode.EdgeWalk | MoveMode.Directional, null);
			} else if(this.m.missionTimerSec == this.startTimeObj2 + 12UL) {
				this.AttackMoveToLocation("G_p3_US_2", "L_p3_US_target_2b", MoveMode.Directional, null);
			} else if(this.m.missionTimerSec == this.startTimeObj2 + 16UL) {
				this.ShowUnitGroup("G_p3_USline", true);
				this.AttackMoveToLocation("G_p3_USline", "L_p3_USline", MoveMode.EdgeWalk | MoveMode.Directional, null);
				if (this.m.GetCurrentChallenge() != ChallengeType.First) {
					this.AddAirSupport(PlayerId.Player1, AircraftType.Recon, 4, 4);
					this.MissionChatter(Portrait.US_Commander, "cmd_generic07", 0f, 2f, MissionVoiceMode.Normal);
				}
			}
			// The check runs on steps divisible by 3 and needs at least one Player1 unit in
			// L_obj2_meet. Success also sends a Player2 tactical bomber at L_p3_US_target_1b.
			if (this.stateObj2 == 3 && this.m.missionTimerSec % 3UL == 0UL && 0 < this.GetPlayerUnitCount(PlayerId.Player1, "L_obj2_meet")) {
				this.stateObj2 = 4;
				this.SetObjectiveSuccess();
				this.MissionChatter(Portrait.US_Sergeant, "al03_us_guy01", 0f, 2f, MissionVoiceMode.Normal);
				this.CallAirStrike(AircraftType.TacBomber, "L_p3_US_target_1b", PlayerId.Player2, null, null, null, null);
			}
		}
	}
	
	public override void OnChatterEnded(){
		if (this.stateObj2 == 4) {
			this.stateObj2 = 5;
			this.MissionChatter(Portrait.US_Commander, "al03_cad_cpt04", 0f, 2f, MissionVoiceMode.Normal);
			this.markerObj23.Destroy();
		} else if (this.stateObj2 == 5) {
			this.stateObj2 = 6;
			this.MissionChatter(Portrait.US_Commander, "al03_cad_cpt05", 0f, 2f, MissionVoiceMode.Normal);
		} else if (this.stateObj2 == 6) {
			this.stateObj2 = 7;
			this.CreateObjective<AL03_Obj3>("al03_obj03");
			this.DestroyObjective();
		}
	}
}
