/*
 * Runs a gun-rotation tutorial step. OnStart moves three unit groups, starts the rotate tip, marks
 * the target and records the start time. OnServerUpdate polls the gun's yaw and, once it is in
 * range, hands over to GE01_Obj12; otherwise it shows a popup hint once after 20 timer units.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

[Serializable]
public class GE01_Obj11 : ObjectiveLogic
{
	GE01 m;
	ServerUnit ATG;
	ulong tutorialStart = 0;

	bool tutorialDisable = false;

	Marker markerObj11 = new Marker ( );
	public GE01_Obj11 ( )
	{
	}

	public override void OnStart ( )
	{
		m = ( GE01 ) Mission.instance;

		MoveToLocation ( "G_p2_TankAttack", "L_Aproach", MoveMode.EdgeWalk );
		MoveToLocation ( "G_p1_Reinf1", "L_Pursuit", MoveMode.Normal );
		MoveToLocation ( "G_player_Core", "L_RepairTutorial", MoveMode.Normal );

		MissionHelper.instance.StartTutorial ( TutorialType.TipRotateHardcore, true, 7f );

		ATG = GetUnitByName ( "PL_75mm_CanonDe75" );

		markerObj11 = objective.AddMarker ( "L_RotateTarget" );

		// Read by OnServerUpdate for the delayed popup; if the timer reads 0 here, the popup never
		// fires.
		tutorialStart = m.missionTimerSec;

		MissionHelper.instance.LockGameInput ( false );
	}

	public override void OnServerUpdate ( )
	{
		// The yaw window is inclusive: 95 passes, while 79.9 and 110.5 fail. It is only checked on
		// frames 0, 20, 40 and so on.
		if ( ( ( m.serverFrameCount % 20 ) == 0 ) && ( ATG.state.serverState.yaw.degrees >= 80f ) && ( ATG.state.serverState.yaw.degrees <= 110f ) )
		{
			ATG.state.player = PlayerId.Player3;
			
			SetPlayerForUnitGroup ( "G_player_Core", PlayerId.Player3 );
			markerObj11.Destroy ( );

			MissionHelper.instance.StopTutorial ( );
			SetObjectiveSuccess ( );
			HideObjective();
			CreateObjective<GE01_Obj12> ( "ge01_obj12" );
			DestroyObjective ( );

			// Also keeps the hint popup below from appearing once the gun is aimed.
			tutorialDisable = true;
		}

		// Example: if the step started at 100, the hint shows once, on the first update at 120 or
		// later.
		if ( ( tutorialDisable == false ) && ( tutorialStart != 0 ) && ( ( tutorialStart + 20 ) <= m.missionTimerSec ) )
		{
			tutorialDisable = true;
			MissionHelper.instance.StartTutorialPopup ( "TipRotateHardcore", "tut_rotategun" );
		}
	}
}
