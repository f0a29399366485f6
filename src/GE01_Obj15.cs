/*
 * Final assault on the station. The first combat by a unit of G_p2_Station_Def queues a rifleman
 * line. When that line ends, the backstab tip starts, the start time is recorded and, 0.5 timer
 * units later, the sergeant line is queued. Wiping out that group marks success and queues a
 * commander line, whose end destroys the objective and calls RatingsAndVictory.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

[Serializable]
public class GE01_Obj15 : ObjectiveLogic
{
	GE01 m;
	bool dugInMessage = false;
	ulong tutorialStart = 0;
	bool tutorialDisable = false;

	Marker markerObj15 = new Marker ( );
	public GE01_Obj15 ( )
	{
	}

	public override void OnStart ( )
	{
		m = ( GE01 ) Mission.instance;
		m.objState = 3;

		markerObj15 = objective.AddMarker ( "L_Station", MarkerType.Normal, MarkerSize.Large );

		IncreaseLevelLimits ( );

		MissionHelper.instance.LockGameInput ( false );
	}

	public override void OnUnitGotInCombat ( ServerUnit unit )
	{
		// dugInMessage keeps the rifleman line to the first combat only.
		if ( ( dugInMessage == false ) && ( (UnityEngine.Object)unit.unitGroup != null ) && ( unit.unitGroup.name == "G_p2_Station_Def" ) )
		{
			dugInMessage = true;
			
			MissionChatter ( Portrait.GE_Rifleman, "ge01_sold07" );
		}
	}

	public override void OnTimerEnded ( string name )
	{
		if ( name == "ge01_sold07" )
		{
			MissionChatter ( Portrait.GE_Sergeant, "ge01_serg06" );
		}
	}

	public override void OnChatterEnded ( )
	{
		if ( MissionHelper.instance.lastChatter.chatterCode == "ge01_sold07" )
		{
			MissionHelper.instance.StartTutorial ( TutorialType.TipBackstabMidcore, true, 7f );
			// tutorialStart is 0 until it is set here, so the popup cannot fire before the
			// rifleman line ends.
			tutorialStart = m.missionTimerSec;

			StartTimer ( "ge01_sold07", 0.5f );
		}

		if ( MissionHelper.instance.lastChatter.chatterCode == "ge01_cmdr11" )
		{
			DestroyObjective ( );
			MissionHelper.instance.RatingsAndVictory ( );
		}
	}

	public override void OnServerUpdate ( )
	{
		// Example: if the tip started at 300, the popup shows once at 315 or later, unless the
		// group was wiped out first.
		if ( ( tutorialDisable == false ) && ( tutorialStart != 0 ) && ( ( tutorialStart + 15 ) <= m.missionTimerSec ) )
		{
			tutorialDisable = true;
			MissionHelper.instance.StartTutorialPopup ( "TipBackstabMidcore", "tut_attackfromback" );
		}
	}

	public override void OnUnitGroupWipedOut ( UnitGroup wipedGroup )
	{
		if ( wipedGroup.name == "G_p2_Station_Def" )
		{
			MissionChatter ( Portrait.GE_Commander, "ge01_cmdr11" );
			// Keeps the backstab popup from appearing if it has not shown yet.
			tutorialDisable = true;

			markerObj15.Destroy ( );
			SetObjectiveSuccess ( );
		}
	}
}
