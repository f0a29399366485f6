/*
 * Drives a defend-the-gun step that ends in a scripted enemy retreat. OnStart garrisons the core
 * group in the house, sends the reinforcements and repair group off, looks up three enemy tanks
 * and drops the gun from the core group. When the reinforcements reach L_ATGun, they are released
 * to Player1 and the tank attack starts. Enemy combat starts a 15-unit timer whose end sets
 * retreatNow; the 20-frame poll turns that flag into a forced reverse, success and locked input.
 * The commander line that follows hands over to GE01_Obj13.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

[Serializable]
public class GE01_Obj12 : ObjectiveLogic
{
	GE01 m;
	ServerUnit retreat1;
	ServerUnit retreat2;
	ServerUnit retreat3;
	bool tanksToPlayer = false;
	bool retreated = false;
	bool retreatNow = false;

	ServerUnit house;

	Marker markerObj12 = new Marker ( );
	public GE01_Obj12 ( )
	{
	}

	public override void OnStart ( )
	{
		m = ( GE01 ) Mission.instance;
		m.objState = 1;

		ShowUnitGroup ( "G_p1_Repair", true );
		SetPlayerForUnitGroup ( "G_player_Core", PlayerId.Player3 );
		MoveToLocation ( "G_p1_Reinf1", "L_ATGun" );
		MoveToLocation ( "G_p1_Repair", "L_Observe" );

		house = GetUnitByName ( "PolishHouse01" );

		// Each core unit is set to defensive before it is loaded into the house.
		foreach ( ServerUnit unit in GetUnitGroup ( "G_player_Core" ).units )
		{
			unit.state.behaviour = UnitState.Behaviour.Defensive;
			LoadUnit ( unit, house );
		}

		markerObj12 = objective.AddMarker ( "L_ATGun", MarkerType.Defend, MarkerSize.Large );

		// Each lookup is guarded on its own, so a missing tank leaves only its own field null, and
		// the retreat code skips null fields.
		try
		{
			retreat1 = GetUnitGroup	( "G_p2_TankAttack" ).GetUnitByName ( "PL_7TP" );
		}
		catch (Exception e )
		{
			retreat1 = null;
		}
		try
		{
			retreat2 = GetUnitGroup	( "G_p2_TankAttack" ).GetUnitByName ( "PL_7TP (1)" );
		}
		catch (Exception e )
		{
			retreat2 = null;
		}
		try
		{
			retreat3 = GetUnitGroup	( "G_p2_TankAttack" ).GetUnitByName ( "PL_7TP (2)" );
		}
		catch (Exception e )
		{
			retreat3 = null;
		}

		// Detaches the gun, so operations on G_player_Core no longer include it.
		GetUnitGroup ( "G_player_Core" ).RemoveUnit ( GetUnitByName ( "PL_75mm_CanonDe75" ) );
	}

	public override void OnUnitEnteredLocation ( string locationName, ServerUnit unit )
	{
		// tanksToPlayer makes this run once, for the first reinforcement unit to arrive. The cast
		// to UnityEngine.Object makes the null test use Unity's equality, which also counts a
		// destroyed group as null, before its name is read.
		if ( ( tanksToPlayer == false ) && ( locationName == "L_ATGun" ) && ( (UnityEngine.Object)unit.unitGroup != null) && ( unit.unitGroup.name == "G_p1_Reinf1" ) )
		{
			tanksToPlayer = true;

			SetPlayerForUnitGroup ( "G_p1_Reinf1", PlayerId.Player1 );
			AttackMoveOnPath ( "G_p2_TankAttack", "P_attackPath" );
		}

		// Enemy tanks reaching L_Retreat are deactivated, which takes them out of play.
		if ( ( locationName == "L_Retreat" ) && ( (UnityEngine.Object)unit.unitGroup != null ) && ( unit.unitGroup.name == "G_p2_TankAttack" ) )
		{
			unit.SetActive ( false );
		}
	}

	public override void OnUnitGotInCombat ( ServerUnit unit )
	{
		// Every combat entry by an attacking tank calls StartTimer again under the same name.
		if ( ( (UnityEngine.Object)unit.unitGroup != null ) && ( unit.unitGroup.name == "G_p2_TankAttack" ) )
			StartTimer ( "retreat", 15f );
	}

	public override void OnTimerEnded ( string name )
	{
		// Any timer end sets the flag whatever its name; "retreat" is the only timer this
		// objective starts.
		retreatNow = true;
	}

	public override void OnServerUpdate ( )
	{
		// retreated makes the retreat run once. Because retreatNow is set in a callback, the
		// orders wait for the next 20th frame.
		if ( ( ( m.serverFrameCount % 20 ) == 0 ) && ( retreated == false ) )
		{
			if ( retreatNow == true )
			{
				GetUnitGroup ( "G_p2_TankAttack" ).type = UnitGroup.UnitGroupType.Dumb;

				// One command is built and issued to all three tanks: a forced reverse to
				// L_Retreat2 with edge-walk blocking.
				UnitCommand command = new UnitCommand ( UnitCommandType.BackMoveToPoint, GetLocation ( "L_Retreat2" ).position );
				command.reverseMode = ReverseMode.ForceReverse;
				command.blockOverride = UnitGroup.GetBlockOverride ( MoveMode.EdgeWalk );

				if ( retreat1 != null )
				{
					retreat1.ExecuteCommand ( command, true );
					retreat1.state.isDumb = true;
				}
				if ( retreat2 != null )
				{
					retreat2.ExecuteCommand ( command, true );
					retreat2.state.isDumb = true;
				}
				if ( retreat3 != null )
				{
					retreat3.ExecuteCommand ( command, true );
					retreat3.state.isDumb = true;
				}

				retreated = true;

				foreach ( ServerUnit t in GetUnitGroup ( "G_p1_Reinf1" ).units )
					StopUnit ( t );

				MissionChatter ( Portrait.GE_Commander, "ge01_cmdr10" );

				markerObj12.Destroy ( );
				SetObjectiveSuccess ( );

				MissionHelper.instance.LockGameInput ( true );
			}
		}
	}

	public override void OnChatterEnded ( )
	{
		// This objective only queues ge01_cmdr10, and it does so in the retreat block, so that
		// line is what advances the mission.
		if ( MissionHelper.instance.lastChatter.chatterCode == "ge01_cmdr10" )
		{
			HideObjective();
			CreateObjective<GE01_Obj13> ( "ge01_obj16" );
			DestroyObjective ( );
		}
	}

	internal override void OnTutorialEvent ( TutorialType type )
	{
	}
}
