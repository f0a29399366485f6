/*
 * Runs the hill-defence objective. Five attack waves are released on a counter advanced every 20th
 * server frame, and four reinforcement groups march toward the loss area along with waves two to
 * five. Reinforcements that reach that area before failure switch to Player1. The objective
 * succeeds once all five attack groups are wiped and fails if Player2 holds the loss area with no
 * Player1 units there. When the voice line ends, it either creates the fourth objective or
 * triggers defeat.
 */
using System;
using UnityEngine;

[Serializable]
public class Addon2_JP05_Okinawa_Obj3 : ObjectiveLogic {
	Addon2_JP05_Okinawa m;
	int stateObj3;
	int timerObj3;
	Marker markerObj3;

	bool wipedWave1;
	bool wipedWave2;
	bool wipedWave3;
	bool wipedWave4;
	bool wipedWave5;

	/// <summary>
	/// This is the spacing, in counted updates, between waves. Only the second wave uses it; the
	/// later waves use the literal multiples 140, 210 and 280.
	/// </summary>
	const int DelayAtom = 70;

	public override void OnStart() {
		stateObj3 = 1;
		m = MonoBehaviourSingleton<Mission>.instance as Addon2_JP05_Okinawa;

		markerObj3 = objective.AddMarker (m.hillLoc.position, MarkerType.Defend, MarkerSize.Large);
		timerObj3 = 1;
		SetPlayerForUnitGroup ("G_allyObj3", PlayerId.Player1);
	}


	public override void OnServerUpdate() {
		if (m.serverFrameCount % 20 == 0) {
			if (0 < timerObj3) {
				timerObj3++;
				// The counter starts at 1, so the first counted update raises it to 2 and releases
				// wave one at once.
				if (timerObj3 == 2) {
					ShowUnitGroup (m.attGroupObj31);
					AttackMoveToLocation ("G_attObj3_1","L_obj3_target", MoveMode.EdgeWalk);
				}
				if (timerObj3 == DelayAtom) {
					ShowUnitGroup (m.attGroupObj32);
					AttackMoveToLocation ("G_attObj3_2","L_obj3_target", MoveMode.EdgeWalk);
					ShowUnitGroup (m.groupObj3Reinf[0]);
					AttackMoveToLocation (m.groupObj3Reinf[0], "L_US_obj3_failed", MoveMode.EdgeWalk);
				} else if (timerObj3 == 140) {
					ShowUnitGroup (m.attGroupObj33);
					AttackMoveToLocation ("G_attObj3_3","L_obj3_target", MoveMode.EdgeWalk);
					ShowUnitGroup (m.groupObj3Reinf[1]);
					AttackMoveToLocation (m.groupObj3Reinf[1], "L_US_obj3_failed", MoveMode.EdgeWalk);
				} else if (timerObj3 == 210) {
					ShowUnitGroup (m.attGroupObj34);
					AttackMoveToLocation ("G_attObj3_4","L_obj3_target", MoveMode.EdgeWalk);
					ShowUnitGroup (m.groupObj3Reinf[2]);
					AttackMoveToLocation (m.groupObj3Reinf[2], "L_US_obj3_failed", MoveMode.EdgeWalk);
				} else if (timerObj3 == 280) {
					ShowUnitGroup (m.attGroupObj35);
					AttackMoveToLocation ("G_attObj3_5","L_obj3_target", MoveMode.EdgeWalk);
					ShowUnitGroup (m.groupObj3Reinf[3]);
					AttackMoveToLocation (m.groupObj3Reinf[3], "L_US_obj3_failed", MoveMode.EdgeWalk);		
					// Clearing the counter to 0 stops the schedule after the fifth wave.
					timerObj3 = 0;
				}
			}
			// CHECK FAIL
			if (stateObj3 == 1 && 0 < GetPlayerUnitCount (PlayerId.Player2, "L_US_obj3_failed") && 0 == GetPlayerUnitCount (PlayerId.Player1, "L_US_obj3_failed")) {
				stateObj3 = 10;
				SetObjectiveFailed ();
				MissionChatter (Portrait.JP_Commander, "a2_cmd_generic19", 0f, 4f, MissionVoiceMode.Normal);
			}
		}
	}


	public override void OnUnitEnteredLocation(string loc, ServerUnit unit) {
		// Only Player3 units that belong to a group count. The loop compares that group with the
		// four reinforcement groups. On a match it hands the whole group to Player1, plays a voice
		// line and sends a minimap alert.
		if (stateObj3 < 10 && unit.state.player == PlayerId.Player3 && loc == "L_US_obj3_failed" && unit.unitGroup) {
			for ( var idx=0; idx < 4; ++idx ) {
				if (unit.unitGroup == m.groupObj3Reinf[idx]) {
					SetPlayerForUnitGroup (m.groupObj3Reinf[idx], PlayerId.Player1);
					MissionChatter (Portrait.JP_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
					SendMinimapWarning( MinimapWarningType.POI, "L_US_obj3_failed" );
				}
			}
		}
	}

	public override void OnUnitGroupWipedOut( UnitGroup wipedGroup ) {
		// The else-if chain sets at most one flag per call, and success below needs all five.
		if (!wipedWave1 && wipedGroup == m.attGroupObj31) {
			wipedWave1 = true;
		} else if (!wipedWave2 && wipedGroup == m.attGroupObj32) {
			wipedWave2 = true;
		} else if (!wipedWave3 && wipedGroup == m.attGroupObj33) {
			wipedWave3 = true;
		} else if (!wipedWave4 && wipedGroup == m.attGroupObj34) {
			wipedWave4 = true;
		} else if (!wipedWave5 && wipedGroup == m.attGroupObj35) {
			wipedWave5 = true;
		}
		if (stateObj3 == 1 && wipedWave1 && wipedWave2 && wipedWave3 && wipedWave4 && wipedWave5) {
			stateObj3 = 2;
			markerObj3.Destroy ();
			SetObjectiveSuccess ();
			DelayCall (3.0f, delegate () {
				MissionChatter (Portrait.JP_Commander, "a2_jp05_cmdr06", 0f, 2f, MissionVoiceMode.Radio);
			});	
		}
	}

	public override void OnChatterEnded() {
		if (stateObj3 == 2) {
			stateObj3 = 3;
			CreateObjective<Addon2_JP05_Okinawa_Obj4> ("a2_jp05_obj4");
			DestroyObjective ();
		} else if (stateObj3 == 10) {
			stateObj3 = 11;
			Defeat ();
		}
	}
}
