/*
 * Runs an attack objective against the support marines. OnStart marks and reveals them and hands
 * the G_jp_front2 group to Player1 as a Dumb group. Wiping the marines succeeds and plays a voice
 * line. The end of that line plays a second one (state 2 to 3), and the end of the second line
 * creates the fifth objective (state 3 to 4).
 */
using System;
using UnityEngine;

[Serializable]
public class Addon2_JP05_Okinawa_Obj4 : ObjectiveLogic {
	Addon2_JP05_Okinawa m;
	int stateObj4;

	Marker markerObj4;

	public override void OnStart() {
		stateObj4 = 1;
		m = MonoBehaviourSingleton<Mission>.instance as Addon2_JP05_Okinawa;

		markerObj4 = objective.AddMarker (m.supportLoc.position, MarkerType.Attack, MarkerSize.Large);

		ShowUnitGroup (m.supportMarines);
		ChangeUnitGroupType( "G_jp_front2", UnitGroup.UnitGroupType.Dumb );
		SetPlayerForUnitGroup( "G_jp_front2", PlayerId.Player1 );
	}

	public override void OnUnitGroupWipedOut( UnitGroup wipedGroup ) {
		if (stateObj4 == 1 && wipedGroup == m.supportMarines) {
			stateObj4 = 2;
			markerObj4.Destroy ();
			SetObjectiveSuccess ();
			MissionChatter (Portrait.JP_Commander, "a2_cmd_generic20", 0f, 2f, MissionVoiceMode.Radio);
		}
	}

	public override void OnChatterEnded() {
		if (stateObj4 == 2) {
			stateObj4 = 3;
			MissionChatter (Portrait.JP_Commander, "a2_jp05_cmdr07", 0f, 2f, MissionVoiceMode.Radio);
		} else if (stateObj4 == 3) {
			stateObj4 = 4;
			CreateObjective<Addon2_JP05_Okinawa_Obj5> ("a2_jp05_obj5");
			DestroyObjective ();
		}
	}
}
