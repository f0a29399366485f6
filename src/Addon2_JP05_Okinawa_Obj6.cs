/*
 * Runs the final defend objective in two phases, driven by OnServerUpdate on every 20th server
 * frame. In state 1 it counts down the mission's shared m.obj6AttackDelay and refreshes the
 * countdown text. At zero it switches to state 2 and starts an attack counter that releases six
 * waves. The loss area is checked only in state 2. When the voice line ends, RatingsAndVictory
 * follows success and Defeat follows failure.
 */
using System;
using UnityEngine;

[Serializable]
public class Addon2_JP05_Okinawa_Obj6 : ObjectiveLogic {
	Addon2_JP05_Okinawa m;
	int stateObj6;
	/// <summary>
	/// This is the number of counted updates between waves. With the schedule starting at 5, waves
	/// fall on 5, 85, 165, 245, 325 and 405.
	/// </summary>
	const int DelayAtom = 80;

	int minutesT;
	int secondsT;
	int attackTimer;

	Marker markerObj6;

	bool wipedWave1;
	bool wipedWave2;
	bool wipedWave3;
	bool wipedWave4;
	bool wipedWave5;
	bool wipedWave6;
	public override void OnStart() {
		stateObj6 = 1;
		m = MonoBehaviourSingleton<Mission>.instance as Addon2_JP05_Okinawa;
		markerObj6 = objective.AddMarker ("L_obj6", MarkerType.Defend,MarkerSize.Large);

		SetPlayerForUnitGroup ("G_allyObj6", PlayerId.Player1 );

		SetPlayerForUnitGroup( "G_jp_front1b", PlayerId.Player1 );
		ChangeUnitGroupType( "G_jp_front1b", UnitGroup.UnitGroupType.Dumb );	

		SetPlayerForUnitGroup( "G_jp_front1c", PlayerId.Player1 );
		ChangeUnitGroupType( "G_jp_front1c", UnitGroup.UnitGroupType.Dumb );	
	}


	public override void OnServerUpdate() {
		if (m.serverFrameCount % 20 == 0) {
			if (stateObj6 == 1) {
				// The value is decremented before the test, so a value of 1 switches to the attack
				// phase on the first counted update. For example, 125 becomes 124 and shows 2 and
				// 4.
				m.obj6AttackDelay--;
				if (m.obj6AttackDelay > 0) {
					minutesT = m.obj6AttackDelay / 60;
					secondsT = m.obj6AttackDelay % 60;
					UpdateObjectiveText ("a2_jp05_obj6pre", minutesT, secondsT);
				} else {
					stateObj6 = 2;
					UpdateObjectiveText ("a2_jp05_obj6");
					attackTimer = 1;
				}
			} else if (stateObj6 == 2) {
				if (attackTimer > 0) {
					attackTimer++;					
					if (attackTimer == 5) {
						ShowUnitGroup (m.gAttObj61);
						// Odd waves first go to L_onAlly1, and the callback then sends them on to
						// L_obj6_targetA; even waves go straight to L_obj6_targetB.
						AttackMoveToLocation (m.gAttObj61, "L_onAlly1", MoveMode.EdgeWalk,delegate( UnitGroup a) {
							AttackMoveToLocation (m.gAttObj61, "L_obj6_targetA");
						});
					}
					if (attackTimer == DelayAtom + 5f) {
						ShowUnitGroup (m.gAttObj62);
						AttackMoveToLocation (m.gAttObj62, "L_obj6_targetB", MoveMode.EdgeWalk);
					}
					if (attackTimer == 2*DelayAtom + 5f) {
						ShowUnitGroup (m.gAttObj63);
						AttackMoveToLocation (m.gAttObj63, "L_onAlly1", MoveMode.EdgeWalk,delegate( UnitGroup a) {
							AttackMoveToLocation (m.gAttObj63, "L_obj6_targetA");
						});
					}
					if (attackTimer == 3*DelayAtom + 5f) {
						ShowUnitGroup (m.gAttObj64);
						AttackMoveToLocation (m.gAttObj64, "L_obj6_targetB", MoveMode.EdgeWalk);
					}
					if (attackTimer == 4*DelayAtom + 5f) {
						ShowUnitGroup (m.gAttObj65);
						AttackMoveToLocation (m.gAttObj65, "L_onAlly1", MoveMode.EdgeWalk,delegate( UnitGroup a) {
							AttackMoveToLocation (m.gAttObj65, "L_obj6_targetA");
						});
					}
					if (attackTimer == 5*DelayAtom + 5f) {
						ShowUnitGroup (m.gAttObj66);
						AttackMoveToLocation (m.gAttObj66, "L_obj6_targetB", MoveMode.EdgeWalk);
						// Resetting to 0 stops the schedule after the sixth wave.
						attackTimer = 0;
					}
				}
			}
			// CHECK FAIL
			if (stateObj6 == 2 && 0 < GetPlayerUnitCount (PlayerId.Player2, "L_US_obj6_failed") && 0 == GetPlayerUnitCount (PlayerId.Player1, "L_US_obj6_failed")) {
				stateObj6 = 10;
				SetObjectiveFailed ();
				MissionChatter (Portrait.JP_Commander, "a2_cmd_generic19", 0f, 4f, MissionVoiceMode.Normal);
			}
		}
	}


	public override void OnUnitGroupWipedOut( UnitGroup wipedGroup ) {
		if (!wipedWave1 && wipedGroup == m.gAttObj61) {
			wipedWave1 = true;
		} else if (!wipedWave2 && wipedGroup == m.gAttObj62) {
			wipedWave2 = true;
		} else if (!wipedWave3 && wipedGroup == m.gAttObj63) {
			wipedWave3 = true;
		} else if (!wipedWave4 && wipedGroup == m.gAttObj64) {
			wipedWave4 = true;
		} else if (!wipedWave5 && wipedGroup == m.gAttObj65) {
			wipedWave5 = true;
		} else if (!wipedWave6 && wipedGroup == m.gAttObj66) {
			wipedWave6 = true;
		}
		// Only the sixth wave's flag is tested here; the other flags are recorded but not required
		// for success.
		if (stateObj6 == 2 && wipedWave6) {
			stateObj6 = 3;
			markerObj6.Destroy ();
			SetObjectiveSuccess ();
			DelayCall (4.0f, delegate () {
				MissionChatter (Portrait.JP_Commander, "a2_jp05_cmdr09", 0f, 2f, MissionVoiceMode.Radio);
			});	
		}
	}
	

	public override void OnChatterEnded() {
		if (stateObj6 == 3) {
			stateObj6 = 4;
			MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
		} else if (stateObj6 == 10) {
			stateObj6 = 11;
			Defeat ();
		}
	}
}
