/*
 * Scripts a minefield-and-repair tutorial. When an armored unit with player 0 enters L_Minefield,
 * a mine is spawned and the unit's track is damaged. The next update that finds a damaged track in
 * the reinforcement group stops that group, gives it to Player3, locks input and starts a sergeant
 * line. Ended chatter lines and 0.5-unit timers then chain through the dialogue, the select-repair
 * tip and the repair tip. The RepairFinished event frees the enemy tanks and marks success, and
 * the last sergeant line hands over to GE01_Obj14.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

[Serializable]
public class GE01_Obj13 : ObjectiveLogic
{
	GE01 m;

	bool trackDamaged = false;
	bool triggerCompleted = false;

	ServerUnit surpriseMine;
	ServerUnit trackedTank;

	Marker markerObj13 = new Marker ( );
	Marker markerObj13b = new Marker ( );
	Marker markerObj13c = new Marker ( );
	public GE01_Obj13 ( )
	{
	}

	public override void OnStart ( )
	{
		m = ( GE01 ) Mission.instance;
		m.objState = 2;

		markerObj13 = objective.AddMarker ( "L_Station", MarkerType.Normal, MarkerSize.Large );

		IncreaseLevelLimits ( );

		ShowUnitGroup ( "Minefield", true );

		// Enemy tanks stay dumb until the repair finishes, when they are switched back to
		// freelancer.
		GetUnitGroup ( "G_p2_TankAttack" ).type = UnitGroup.UnitGroupType.Dumb;
		foreach ( ServerUnit unit in GetUnitGroup ( "G_p2_TankAttack" ).units )
			unit.state.isDumb = true;

		MissionHelper.instance.LockGameInput ( false );
	}

	public override void OnUnitEnteredLocation ( string locationName, ServerUnit unit )
	{
		// Runs only before the trigger completes; a later qualifying unit replaces surpriseMine
		// and trackedTank.
		if ( ( triggerCompleted == false ) && ( locationName == "L_Minefield" ) && ( unit.GetUnitType ( ) == UnitType.Armor ) && ( unit.state.player == 0 ) )
		{
			// The mine belongs to Player2, and OnServerUpdate forces its hp to 0 from the next
			// update on.
			surpriseMine = CreateUnit ( m.mine, unit.ServerPosition, PlayerId.Player2 );
			unit.state.trackDamaged = true;
			trackedTank = unit;
		}

		if ( ( triggerCompleted == true ) && ( locationName == "L_RepairTutorial" ) )
			MissionHelper.instance.StartTutorialPopup ( "CriticalRepairUnitHardcore", "tut_repair" );

		if ( ( locationName == "L_Retreat" ) && ( (UnityEngine.Object)unit.unitGroup != null ) && ( unit.unitGroup.name == "G_p2_TankAttack" ) )
		{
			unit.SetActive ( false );
		}
	}

	public override void OnServerUpdate ( )
	{
		// Runs on every update while surpriseMine is set.
		if ( surpriseMine != null )
			surpriseMine.state.hp = 0;

		if ( trackDamaged == false)
		{
			// The scan stops at the first damaged track, and it is skipped entirely once one has
			// been seen.
			foreach ( ServerUnit unit in GetUnitGroup ( "G_p1_Reinf1" ).units )
			{
				if ( unit.state.trackDamaged == true )
				{
					trackDamaged = true;
					break;
				};
			}
			// triggerCompleted limits this hand-over to a single run.
			if ( ( triggerCompleted == false ) && ( trackDamaged == true ) )
			{
				markerObj13.Destroy ( );

				foreach ( ServerUnit unit in GetUnitGroup ( "G_p1_Reinf1" ).units )
				{
					StopUnit ( unit );
					unit.state.player = PlayerId.Player3;
				}

				MissionHelper.instance.LockGameInput ( true );
				MissionChatter ( Portrait.GE_Sergeant, "ge01_serg04" );

				SetPlayerForUnitGroup ( "G_p1_Repair", PlayerId.Player1 );

				triggerCompleted = true;

				DisableLocation ( "L_Minefield" );
			}
		}
	}

	internal override void OnTutorialServerEvent ( TutorialServerEventType type, ServerUnit unit )
	{
		// Reached only after OnTutorialEvent has enabled this event, which is disabled again here
		// after its first handling.
		if ( type == TutorialServerEventType.RepairFinished )
		{
			MissionChatter ( Portrait.GE_Commander, "ge01_cmdr10" );

			SetPlayerForUnitGroup ( "G_p1_Reinf1", PlayerId.Player1 );

			MissionHelper.instance.StopTutorial ( );
			MissionHelper.instance.DisableServerEvent ( TutorialServerEventType.RepairFinished );

			foreach ( ServerUnit tt in GetUnitGroup ( "G_p2_TankAttack" ).units )
				tt.state.isDumb = false;

			GetUnitGroup ( "G_p2_TankAttack" ).type = UnitGroup.UnitGroupType.Freelancer;

			markerObj13c.Destroy ( );

			SetObjectiveSuccess ( );

			MissionHelper.instance.LockGameInput ( true );
		}
	}

	internal override void OnTutorialEvent ( TutorialType type )
	{
		if ( type == TutorialType.TipSelectRepairHardcore )
		{
			MissionHelper.instance.StartTutorial ( TutorialType.TipRepairMidcore, true, 7f );
			MissionHelper.instance.EnableServerEvent ( TutorialServerEventType.RepairFinished );

			markerObj13c = objective.AddMarker ( "L_Minefield", MarkerType.Move, MarkerSize.Large );
			markerObj13b.Destroy ( );

			UpdateObjectiveText ( "ge01_obj14" );

			// The tank whose track was damaged goes back to Player1 for the repair.
			if ( trackedTank != null )
				trackedTank.state.player = PlayerId.Player1;
		}
	}

	public override void OnTimerEnded ( string name )
	{
		// Each timer carries the name of the line that just ended, so the next line follows 0.5
		// units later: serg04 leads to cmdr09, and cmdr10 leads to sold06 and then serg05.
		if ( name == "ge01_serg04" )
			MissionChatter ( Portrait.GE_Commander, "ge01_cmdr09");
		if ( name == "ge01_cmdr10" )
			MissionChatter ( Portrait.GE_Rifleman, "ge01_sold06" );
		if ( name == "ge01_sold06" )
			MissionChatter ( Portrait.GE_Sergeant, "ge01_serg05" );
	}

	public override void OnChatterEnded ( )
	{
		if ( MissionHelper.instance.lastChatter.chatterCode == "ge01_serg04" )
		{
			StartTimer ( "ge01_serg04", 0.5f );
		}
		if ( MissionHelper.instance.lastChatter.chatterCode == "ge01_cmdr10" )
		{
			StartTimer ( "ge01_cmdr10", 0.5f );
		}
		if ( MissionHelper.instance.lastChatter.chatterCode == "ge01_sold06" )
		{
			StartTimer ( "ge01_sold06", 0.5f );
		}
		if ( MissionHelper.instance.lastChatter.chatterCode == "ge01_cmdr09" )
		{
			// Once the commander's line ends, the player is pointed at the repair group by a tip,
			// a marker, new text, the camera and unlocked input.
			MissionHelper.instance.StartTutorial ( TutorialType.TipSelectRepairHardcore, true, 7f );
		
			markerObj13b = objective.AddMarker ( "L_Observe", MarkerType.Move, MarkerSize.Small );
			UpdateObjectiveText ( "ge01_obj13" );
			MissionHelper.instance.LockGameInput ( false );

			MoveCameraToLocation ( "L_Observe" );
		}
		if ( MissionHelper.instance.lastChatter.chatterCode == "ge01_serg05")
		{
			HideObjective();
			CreateObjective<GE01_Obj14> ( "ge01_obj15" );
			DestroyObjective ( );
		}
	}
}
