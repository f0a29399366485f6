/*
 * Runs a two-front defence in which the player must hold a left and a right front while enemy
 * waves attack on a fixed schedule. The waves are kept in the mission's shared obj2LeftWaves and
 * obj2RightWaves lists. OnStart computes four wave tick offsets, and OnServerUpdate counts ticks
 * every 20 server frames to reveal and stage the waves, launch each at its offset and bring
 * friendly defenders forward with the third and fourth waves. onWaveFinishedAttacking keeps
 * re-aiming each wave at Player1 core units. Wiping out every wave wins and, once the closing
 * chatter ends, starts SU06_Obj3; losing a front leads to defeat after its chatter.
 */
using UnityEngine;
using System.Collections.Generic;

[System.Serializable()]
public class SU06_Obj2 : ObjectiveLogic
{
	///////////////////////////////////////////////////////////////////////////////////////// Data vars	

	/// Internal
	SU06 m;

	Marker frontLeft;
	Marker frontRight;

	/// <summary>
	/// Both counters advance by one on each 20-frame tick and start together at zero, so the reveal
	/// at obj2Timer 120 always comes before the first wave at waveTimer 240.
	/// </summary>
	int obj2Timer;
	int waveTimer;
	int obj2State;

	/// <summary>
	/// These lengths only space the wave offsets in OnStart; prepareTime is the delay added in
	/// front of every wave.
	/// </summary>
	int rightTravelTime = 30;
	int middleTravelTime = 30;
	int fightTime = 75;
	int prepareTime = 240;

	/// <summary>
	/// Values of waveTimer at which each wave launches, filled in by OnStart.
	/// </summary>
	int wave1;
	int wave2;
	int wave3;
	int wave4;


	///////////////////////////////////////////////////////////////////////////////////////// Pure virtual functions

	public override void OnStart ()
	{
		// Shared mission state such as the wave lists, the trench, the mud teams and the frame
		// counters is read through this cast; a mission of another type throws
		// InvalidCastException here.
		m = (SU06)MonoBehaviourSingleton<Mission>.instance;

		frontLeft = objective.AddMarker( "L_obj2_frontLeft_def", MarkerType.Defend, MarkerSize.Large );
		frontRight = objective.AddMarker( "L_obj2_frontRight_def", MarkerType.Defend, MarkerSize.Large );

		// get players on board
		SetPlayerForUnitGroup( "G_player1_BackFront_1", PlayerId.Player1 );
		SetPlayerForUnitGroup( "G_player1_BackFront_2", PlayerId.Player1 );

		//waves
		wave1 = 0;
		// Each offset is the previous one plus a travel time and a fight time, minus the other
		// front's travel time. With the defaults, wave2 = 30 + 0 + 75 - 30 = 75, wave3 = 30 + 75 +
		// 75 - 30 = 150 and wave4 = 30 + 150 + 37 - 30 = 187, because 75/2 truncates to 37 in
		// integer division.
		wave2 = middleTravelTime + wave1 + fightTime - rightTravelTime;
		wave3 = rightTravelTime + wave2 + fightTime - middleTravelTime;
		wave4 = middleTravelTime + wave3 + fightTime/2 - rightTravelTime;

		// Shifting every offset by prepareTime gives launches at 240, 315, 390 and 427 ticks.
		wave1		+= prepareTime;
		wave2		+= prepareTime;
		wave3		+= prepareTime;
		wave4		+= prepareTime;
	}

	
	
	
	///////////////////////////////////////////////////////////////////////////////////////// Custom functions
	
	bool isThisFrontFailed ( string locationName )
	{
		// get the units count for the players
		int playerOneUnitCount = GetPlayerUnitCount( PlayerId.Player1, locationName );
		// A front counts as lost only when Player1 has no units in the location and Player2 has at
		// least one, so an empty location does not fail it.
		int playerTwoUnitCount = GetPlayerUnitCount( PlayerId.Player2, locationName );

		// check if we lost the main point
		if ( playerOneUnitCount <= 0 && playerTwoUnitCount > 0 )
		{
			return true;
		}

		return false;
	}

	void prepareRightDefenders ()
	{
		UnitGroup tankGroup = GetUnitGroup( "G_obj3_rightVillage_1" );
		tankGroup.ShowUnitGroup( true );
		// Each tank in the first group takes its own path chosen by index, P_tankPath_1,
		// P_tankPath_2 and so on, and OnTankMovementComplete runs as each one arrives.
		for ( int i = 0; i < tankGroup.units.Count; i++ )
		{
			MoveOnPath( tankGroup.units[i], "P_tankPath_"+(i+1), MoveMode.EdgeWalk, OnTankMovementComplete );
		}

		tankGroup = GetUnitGroup( "G_obj3_rightVillage_2" );
		tankGroup.ShowUnitGroup( true );
		// The second group garrisons the right trench only when the trench has no active crew;
		// otherwise it moves to the village defence location.
		if( m.rightTrench.crewManager.GetActiveCrewNumber() <= 0)
			LoadGroupIntoUnit( tankGroup.name, m.rightTrench );
		else
			MoveToLocation( tankGroup.name, "L_obj3_rightVillage_def", MoveMode.EdgeWalk,null,-1);

		tankGroup = GetUnitGroup( "G_obj3_rightVillage_3_artillery" );
		tankGroup.ShowUnitGroup( true );
		MoveToLocation( tankGroup.name, "L_obj3_rightVillage_artillery", MoveMode.Directional|MoveMode.EdgeWalk, null, -1 );

		tankGroup = GetUnitGroup( "G_obj3_rightVillage_4" );
		tankGroup.ShowUnitGroup( true );
		MoveToLocation( tankGroup.name, "L_obj3_rightVillage_def", MoveMode.Directional|MoveMode.EdgeWalk, null, -1 );
	}
	void prepareMiddleDefenders ()
	{
		UnitGroup tankGroup = GetUnitGroup( "G_obj3_midVillage_1" );
		tankGroup.ShowUnitGroup( true );
		for ( int i = 0; i < tankGroup.units.Count; i++ )
		{
			// Middle tanks number their paths from index 4 upward.
			MoveOnPath( tankGroup.units[i], "P_tankPath_"+(i+4), MoveMode.EdgeWalk, OnTankMovementComplete );
		}
		
		tankGroup = GetUnitGroup( "G_obj3_midVillage_2" );
		tankGroup.ShowUnitGroup( true );
		MoveToLocation( tankGroup.name, "L_obj3_midVillage_def", MoveMode.Directional|MoveMode.EdgeWalk, null, -1 );
		
		tankGroup = GetUnitGroup( "G_obj3_midVillage_3_artillery" );
		tankGroup.ShowUnitGroup( true );
		MoveToLocation( tankGroup.name, "L_obj3_midVillage_def_artillery", MoveMode.Directional|MoveMode.EdgeWalk, null, -1 );
	}

	void OnTankMovementComplete ( ServerUnit tank, UnitCommand cmd )
	{
		// Every arriving tank is fortified. Right-village tanks are then moved into
		// G_obj3_rightVillage_2, and a non-empty mid-village group is switched to the Defender
		// type.
		tank.state.isFortified = true;

		if ( tank.unitGroup && tank.unitGroup.name.Contains( "rightVillage" ) )
		{
			SetUnitGroup( tank, "G_obj3_rightVillage_2" );
		}		
		if ( tank.unitGroup && tank.unitGroup.name.Contains( "midVillage" ) && tank.unitGroup.units.Count > 0)
		{
			tank.unitGroup.type = UnitGroup.UnitGroupType.Defender;
		}
	}

	void mudTeamActivate()
	{
		m.mudTeam2.SetActive(true);
		m.mudTeam3.SetActive(true);
		m.mudTeam4.SetActive(true);
		m.mudTeam5.SetActive(true);

		MoveOnPath( m.mudTeam2, "P_mudTeam_2",MoveMode.EdgeWalk,m.OnMudTeamFinishedMovement);
		MoveOnPath( m.mudTeam3, "P_mudTeam_3",MoveMode.EdgeWalk,m.OnMudTeamFinishedMovement);
		MoveOnPath( m.mudTeam4, "P_mudTeam_4",MoveMode.EdgeWalk,m.OnMudTeamFinishedMovement);
		MoveOnPath( m.mudTeam5, "P_mudTeam_5",MoveMode.EdgeWalk,m.OnMudTeamFinishedMovement);

	}


	///////////////////////////////////////////////////////////////////////////////////////// Callbacks

	void onWaveFinishedAttacking ( UnitGroup unitGroup )
	{
		ServerUnit enemyBuilding;
		// The callback passes itself again, so a wave keeps attacking Player1 core units in its
		// own front one after another; when no core unit is found, the group gets no new order.
		if( m.obj2LeftWaves.Contains(unitGroup) )
		{
			enemyBuilding = MonoBehaviourSingleton<MissionHelper>.instance.GetRandomCoreUnit( PlayerId.Player1, "L_obj2_frontLeft" );
			if( enemyBuilding != null )
			{
				AttackMoveToPoint(unitGroup.name,enemyBuilding.ServerPosition,MoveMode.Normal,onWaveFinishedAttacking);
			}
			return;
		}
		if( m.obj2RightWaves.Contains(unitGroup) )
		{
			enemyBuilding = MonoBehaviourSingleton<MissionHelper>.instance.GetRandomCoreUnit( PlayerId.Player1, "L_obj2_frontRight" );
			if( enemyBuilding != null )
			{
				AttackMoveToPoint(unitGroup.name,enemyBuilding.ServerPosition,MoveMode.Normal,onWaveFinishedAttacking);
			}
			return;
		}



		// Groups in neither list fall back to any Player1 core unit, with no location filter.
		enemyBuilding = MonoBehaviourSingleton<MissionHelper>.instance.GetRandomCoreUnit( PlayerId.Player1 );
		if( enemyBuilding != null )
		{
			AttackMoveToPoint(unitGroup.name,enemyBuilding.ServerPosition,MoveMode.Normal,onWaveFinishedAttacking);
		}
	}


	///////////////////////////////////////////////////////////////////////////////////////// Overrides

	public override void OnServerUpdate ()
	{
		// update once every 20 frames
		if (m.serverFrameCount % 20 == 0)
		{
			//TIMERS
			obj2Timer++;
			if(waveTimer >= 0)
				waveTimer++;

			// At tick 120 the mud teams start moving, every wave group is revealed and the first
			// two groups on each side go to their staging points.
			if( obj2Timer == 120 )
			{	
				mudTeamActivate();

				foreach(UnitGroup group in m.obj2LeftWaves)
				{
					group.ShowUnitGroup(true);
				}
				foreach(UnitGroup group in m.obj2RightWaves)
				{
					group.ShowUnitGroup(true);
				}
				
				AttackMoveToLocation("G_obj2_leftWave_1",  	"L_obj2_leftWave_prepare_1",
				                     MoveMode.Directional | MoveMode.EdgeWalk, null);
				AttackMoveToLocation("G_obj2_leftWave_2",  	"L_obj2_leftWave_prepare_2",
				                     MoveMode.Directional | MoveMode.EdgeWalk, null);
				AttackMoveToLocation("G_obj2_rightWave_1",  "L_obj2_rightWave_prepare_1",
				                     MoveMode.Directional | MoveMode.EdgeWalk, null);
				AttackMoveToLocation("G_obj2_rightWave_2",  "L_obj2_rightWave_prepare_2",
				                     MoveMode.Directional | MoveMode.EdgeWalk, null);
			}

			// At tick 240, left group 1 attacks along the path while left group 2 moves up into
			// group 1's staging point.
			if( waveTimer == wave1 )
			{
				AttackMoveOnPath( "G_obj2_leftWave_1",  "P_leftAttack_obj2",
				                  MoveMode.Normal, onWaveFinishedAttacking );
				
				AttackMoveToLocation(  "G_obj2_leftWave_2", "L_obj2_leftWave_prepare_1",
				                       MoveMode.Directional ,null);
			}

			// At tick 315, right group 1 attacks the right front while right group 2 takes over
			// its staging point.
			if( waveTimer == wave2 )
			{
				AttackMoveToLocation(  "G_obj2_rightWave_1", "L_obj2_frontRight_target",
				                     MoveMode.Normal, onWaveFinishedAttacking);
				
				AttackMoveToLocation(  "G_obj2_rightWave_2", "L_obj2_rightWave_prepare_1",
				                       MoveMode.Directional ,null);
			}

			// At tick 390, left group 2 follows the same attack path, and the middle defenders are
			// brought forward.
			if( waveTimer == wave3 )
			{
				AttackMoveOnPath( "G_obj2_leftWave_2",  "P_leftAttack_obj2",
				                  MoveMode.Normal, onWaveFinishedAttacking );
				
				prepareMiddleDefenders();

				
				MissionChatter(Portrait.SU_Sergeant,"su_srgnt_generic14",	0.0f,	2.0f,MissionVoiceMode.Normal);
			}

			// At tick 427, the last right group attacks and the right defenders are brought
			// forward.
			if( waveTimer == wave4)
			{
				AttackMoveToLocation(  "G_obj2_rightWave_2", "L_obj2_frontRight_target",
				                     MoveMode.Directional, onWaveFinishedAttacking);
				
				prepareRightDefenders();
			}

			//CHECK FRONTS
			if( obj2State == 0 && m.missionTimerSec % 5 == 0 )
			{
				// Fronts are checked only while obj2State is 0. Setting it to -1 on failure stops
				// further checks and also blocks the success branch in OnUnitGroupWipedOut. Defeat
				// itself waits in OnChatterEnded until su06_cmdr08 ends.
				if ( isThisFrontFailed( "L_obj2_frontLeft" ) ||
				     isThisFrontFailed( "L_obj2_frontRight" ) )
				{
					
					obj2State = -1;
					
					SetObjectiveFailed();
					MissionChatter( Portrait.SU_Commander, "su06_cmdr08", 0.0f, 2.0f, MissionVoiceMode.Normal );
				}
			}
		}
	}

	public override void OnUnitGroupWipedOut (UnitGroup unitGroup)
	{
		// Each wiped-out wave is dropped from the shared list, and a front's marker is destroyed
		// once its list is empty.
		if(m.obj2LeftWaves.Contains(unitGroup))
		{
			m.obj2LeftWaves.Remove(unitGroup);
			if(m.obj2LeftWaves.Count == 0)
			{
				frontLeft.Destroy();
			}

		}
		if(m.obj2RightWaves.Contains(unitGroup))
		{
			m.obj2RightWaves.Remove(unitGroup);
			if(m.obj2RightWaves.Count == 0)
			{
				frontRight.Destroy();
			}
		}

		// The obj2State check lets success fire only once, and never after a failure.
		if(obj2State == 0 && m.obj2LeftWaves.Count == 0 && m.obj2RightWaves.Count == 0)
		{
			obj2State = 1;
			MissionChatter( Portrait.SU_Commander, "su06_cmdr09", 0.0f, 2.0f, MissionVoiceMode.Normal );
			MissionChatter( Portrait.SU_Commander, "su06_cmdr10", 3.0f, 2.0f, MissionVoiceMode.Normal );

			m.ChangeToNextWeather(10.0f);
			m.SetVehicleLights(true, 20.0f);

			SetObjectiveSuccess();

		}
	}

	public override void OnChatterEnded (  )
	{
		// The next objective starts and both front locations are disabled only after the second
		// victory line, su06_cmdr10, finishes.
		string chatter = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
		if ( chatter == "su06_cmdr10" )
		{
			CreateObjective< SU06_Obj3 >( "su06_obj03" );
			
			DisableLocation("L_obj2_frontLeft");
			DisableLocation("L_obj2_frontRight");
			
			DestroyObjective();
		}

		if( chatter == "su06_cmdr08" )
		{
			m.Defeat();			
			DestroyObjective();
		}
	}
	
}
