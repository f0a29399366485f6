/*
 * Runs a move objective. OnStart marks L_obj5 and hands G_jp_front1a to Player1 as a Dumb group.
 * The first Player1 unit to enter L_obj5 completes it, and when the voice line ends the sixth
 * objective is created.
 */
using System;
using UnityEngine;

[Serializable]
public class Addon2_JP05_Okinawa_Obj5 : ObjectiveLogic {
	Addon2_JP05_Okinawa m;
	int stateObj5;

	Marker markerObj5;

	public override void OnStart() {
		stateObj5 = 1;
		m = MonoBehaviourSingleton<Mission>.instance as Addon2_JP05_Okinawa;

		markerObj5 = objective.AddMarker ("L_obj5", MarkerType.Move, MarkerSize.Large);

		SetPlayerForUnitGroup( "G_jp_front1a", PlayerId.Player1 );
		ChangeUnitGroupType( "G_jp_front1a", UnitGroup.UnitGroupType.Dumb );
	}

	public override void OnUnitEnteredLocation( string locationName, ServerUnit unit ) {
		if (stateObj5 == 1 && unit.state.player == PlayerId.Player1 && locationName == "L_obj5") {
			stateObj5 = 2;
			DisableLocation ("L_obj5");
			markerObj5.Destroy ();
			SetObjectiveSuccess ();
			MissionChatter (Portrait.JP_Commander, "a2_jp05_cmdr08", 0f, 2f, MissionVoiceMode.Radio);
		}
	}
		

	public override void OnChatterEnded() {
		if (stateObj5 == 2) {
			stateObj5 = 3;
			// The objective text gets m.obj6AttackDelay split into minutes and seconds; for
			// example, 125 gives 2 and 5. Obj6 counts down that same shared field.
			CreateObjective<Addon2_JP05_Okinawa_Obj6> ("a2_jp05_obj6pre", m.obj6AttackDelay / 60, m.obj6AttackDelay % 60);
			DestroyObjective ();
		}
	}
}
