/*
 * Runs the first defend objective as a small state machine. OnStart places the first defend marker
 * and starts a wave counter. OnServerUpdate advances that counter on every 20th server frame to
 * release three attack waves and checks three loss areas. OnUnitGroupWipedOut records destroyed
 * waves, and OnChatterEnded acts when the voice line queued by success or failure ends. stateObj1
 * is 1 while active, 2 after success, 3 once the next objective exists, and 10 then 11 on failure;
 * each branch tests it so every outcome fires once.
 */
using System;
using UnityEngine;

[Serializable]
public class Addon2_JP05_Okinawa_Obj1 : ObjectiveLogic {
	Addon2_JP05_Okinawa m;
	int stateObj1;
	/// <summary>
	/// Starts at 1 so the counter runs; it is never cleared here, so the checks for 20, 100 and 180
	/// each match exactly once.
	/// </summary>
	int timerObj1;

	Marker markerObj11;
	Marker markerObj12;
	Marker markerObj13;

	bool wipedWave1;
	bool wipedWave2;
	bool wipedWave3;

	public override void OnStart() {

		stateObj1 = 1;
		m = MonoBehaviourSingleton<Mission>.instance as Addon2_JP05_Okinawa;

		markerObj11 = objective.AddMarker ("L_obj1_def1", MarkerType.Defend, MarkerSize.Small);
		timerObj1 = 1;
	}


	public override void OnServerUpdate() {
		if (m.serverFrameCount % 20 == 0) {
			if (timerObj1 > 0) {
				timerObj1++;
				// From a start of 1, the counter reaches 20 on the 19th counted update, 100 on the
				// 99th and 180 on the 179th.
				if (timerObj1 == 20) { // START WAVE 1
					AttackMoveToLocation ("G_US_vanguard", "L_obj1_att1", MoveMode.EdgeWalk);
				}
				if (timerObj1 == 100) {
					ShowUnitGroup (m.add1Group);
					AttackMoveToLocation ("G_US_OBJ1_add1", "L_obj1_att2");
					markerObj12 = objective.AddMarker ("L_obj1_def2", MarkerType.Defend, MarkerSize.Small);
					ShowUnitGroup (m.attOnAlliesGroup1);
					AttackMoveToLocation (m.attOnAlliesGroup1.name, "L_onAlly1", MoveMode.EdgeWalk);
				}
				if (timerObj1 == 180) {
					ShowUnitGroup (m.add2Group);
					AttackMoveToLocation ("G_US_OBJ1_add2", "L_obj1_att3");
					markerObj13 = objective.AddMarker ("L_obj1_def3", MarkerType.Defend, MarkerSize.Small);
					ShowUnitGroup (m.attOnAlliesGroup2);
					AttackMoveToLocation (m.attOnAlliesGroup2.name, "L_onAlly2", MoveMode.EdgeWalk);
				}
			}
			// CHECK FAIL
			if (stateObj1 == 1 && 0 < GetPlayerUnitCount (PlayerId.Player2, "L_US_obj1_failed1") && 0 == GetPlayerUnitCount (PlayerId.Player1, "L_US_obj1_failed1")) {
				stateObj1 = 10;
				SetObjectiveFailed ();
				MissionChatter (Portrait.JP_Commander, "a2_cmd_generic19", 0f, 4f, MissionVoiceMode.Normal);
			}         
			// Each loss area fails the objective when Player2 has units in it and Player1 has
			// none; the stateObj1 == 1 guard keeps a later area from failing it again in the same
			// update.
			if (stateObj1 == 1 && 0 < GetPlayerUnitCount (PlayerId.Player2, "L_US_obj1_failed2") && 0 == GetPlayerUnitCount (PlayerId.Player1, "L_US_obj1_failed2")) {
				stateObj1 = 10;
				SetObjectiveFailed ();
				MissionChatter (Portrait.JP_Commander, "a2_cmd_generic19", 0f, 4f, MissionVoiceMode.Normal);
			}         
			if (stateObj1 == 1 && 0 < GetPlayerUnitCount (PlayerId.Player2, "L_US_obj1_failed3") && 0 == GetPlayerUnitCount (PlayerId.Player1, "L_US_obj1_failed3")) {
				stateObj1 = 10;
				SetObjectiveFailed ();
				MissionChatter (Portrait.JP_Commander, "a2_cmd_generic19", 0f, 4f, MissionVoiceMode.Normal);
			}
		}
	}

	public override void OnUnitGroupWipedOut( UnitGroup wipedGroup ) {
		if (!wipedWave1 && wipedGroup == m.usVanguardGroup) {
			wipedWave1 = true;
			markerObj11.Destroy ();
		}
		if (!wipedWave2 && wipedGroup == m.add1Group) {
			wipedWave2 = true;
			markerObj12.Destroy ();
		}
		if (!wipedWave3 && wipedGroup == m.add2Group) {
			wipedWave3 = true;
			markerObj13.Destroy ();
		}
		// The flags persist, so the waves may fall in any order, and the state test keeps success
		// from firing twice.
		if (stateObj1 == 1 && wipedWave1 && wipedWave2 && wipedWave3) {
			stateObj1 = 2;

			SetObjectiveSuccess ();

			// After the 3 second delay, the end of this line reaches OnChatterEnded with state 2.
			DelayCall (3.0f, delegate () {
				MissionChatter (Portrait.JP_Commander, "a2_jp05_cmdr04", 0f, 2f, MissionVoiceMode.Radio);
			});	

		}
	}

	public override void OnChatterEnded() {
		// State 2 hands over to the second objective before destroying this one; state 10 comes
		// only from a loss check and ends in defeat.
		if (stateObj1 == 2) {
			stateObj1 = 3;
			CreateObjective<Addon2_JP05_Okinawa_Obj2> ("a2_jp05_obj2");
			DestroyObjective ();
		}
		else if (stateObj1 == 10) {
			stateObj1 = 11;
			Defeat ();
		}
	}
}
