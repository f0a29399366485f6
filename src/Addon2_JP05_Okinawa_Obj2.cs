/*
 * Runs the hill-capture objective. OnStart places a move marker on the hill, gives Player2 heavy
 * bomber support and schedules three named timers whose ends call bomber strikes. It also sends
 * three front groups forward two seconds apart. The first Player1 unit to enter the hill location
 * completes the objective, and when the resulting voice line ends the third objective replaces
 * this one.
 */
using System;
using UnityEngine;

[Serializable]
public class Addon2_JP05_Okinawa_Obj2 : ObjectiveLogic {
	Addon2_JP05_Okinawa m;
	int stateObj2;

	Marker markerObj2;

	public override void OnStart() {
		stateObj2 = 1;
		m = MonoBehaviourSingleton<Mission>.instance as Addon2_JP05_Okinawa;

		markerObj2 = objective.AddMarker (m.hillLoc.position, MarkerType.Move, MarkerSize.Large);

		SetAirSupport (PlayerId.Player2, AircraftType.HeavyBomber, 3, 3);

		// Bombing
		StartTimer("bombing1", 35.0f );
		// The three timers end 4 seconds apart, at 35, 39 and 43 seconds, and OnTimerEnded matches
		// each name to its own bombing location.
		StartTimer("bombing2", 39.0f );
		StartTimer("bombing3", 43.0f );

		MoveToLocation ("G_jp_front1a", "L_fronta", MoveMode.Directional, null,4);
		DelayCall (2, () => {
			MoveToLocation ("G_jp_front1b", "L_frontb", MoveMode.Directional, null,4);
		});
		DelayCall (4, () => {
			MoveToLocation ("G_jp_front1c", "L_frontc", MoveMode.Directional, null,4);
		});
	}

	public override void OnTimerEnded( string timerString ) {
		if (timerString == "bombing1") {
			CallAirStrike (AircraftType.HeavyBomber, GetLocation("L_bombing1").position, 120f, PlayerId.Player2);
		} else if (timerString == "bombing2") {
			CallAirStrike (AircraftType.HeavyBomber, GetLocation("L_bombing2").position, 120f, PlayerId.Player2);
		} else if (timerString == "bombing3") {
			CallAirStrike (AircraftType.HeavyBomber, GetLocation("L_bombing3").position, 120f, PlayerId.Player2);
		}
	}

	public override void OnUnitEnteredLocation( string locationName, ServerUnit unit ) {
		// The stateObj2 == 1 guard lets only the first qualifying entry count.
		if (stateObj2 == 1 && unit.state.player == PlayerId.Player1 && locationName == "L_obj2_hill") {
			stateObj2 = 2;
			DisableLocation ("L_obj2_hill");
			markerObj2.Destroy ();
			SetObjectiveSuccess ();
			MissionChatter (Portrait.JP_Commander, "a2_jp05_cmdr05", 0f, 2f, MissionVoiceMode.Radio);
		}
	}
		

	public override void OnChatterEnded() {
		if (stateObj2 == 2) {
			stateObj2 = 3;
			CreateObjective<Addon2_JP05_Okinawa_Obj3> ("a2_jp05_obj3");
			DestroyObjective ();
		}
	}
}
