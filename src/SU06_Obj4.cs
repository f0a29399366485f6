/*
 * Final attack objective, in which the enemy groups in the mission's obj4balatonBeach and
 * obj4middleVillage lists must all be wiped out. OnStart raises the level limits, starts a weather
 * change, reveals the enemy and helper groups and places two attack markers. OnServerUpdate counts
 * 20-frame ticks to change the weather again and then grant Player1 air support. Emptying both
 * lists succeeds, and the end of su06_cmdr12 calls RatingsAndVictory.
 */
using UnityEngine;
using System.Collections.Generic;

[System.Serializable()]
public class SU06_Obj4 : ObjectiveLogic
{
	///////////////////////////////////////////////////////////////////////////////////////// Data vars	
	
	/// Internal
	Marker middleVillage;
	Marker balatonBeach;

	int obj4state;
	int weatherTimer;
	/// <summary>
	/// Besides being passed to ChangeToNextWeather, these values are compared against the integer
	/// weatherTimer, so tick 90 triggers the second weather change and tick 90 + 60 = 150 grants
	/// the air support.
	/// </summary>
	float backToLightRain = 90.0f;
	float backToSunShine = 60.0f;
	bool balatonDefendersGotInAction;
	
	SU06 m;
	
	///////////////////////////////////////////////////////////////////////////////////////// Pure virtual functions
	
	public override void OnStart ()
	{
		m = (SU06)MonoBehaviourSingleton<Mission>.instance;

		IncreaseLevelLimits();
		m.ChangeToNextWeather( backToLightRain );
		m.SetVehicleLights( false, 75.0f );
		for( int i = 0; i < m.obj4balatonBeach.Count; ++i )
		{
			m.obj4balatonBeach[ i ].ShowUnitGroup( true );
		}
		for( int i = 0; i < m.obj4middleVillage.Count; ++i )
		{
			m.obj4middleVillage[ i ].ShowUnitGroup( true );
		}
		GetUnitGroup( "G_obj4_help_1" ).ShowUnitGroup( true );
		GetUnitGroup( "G_obj4_help_2" ).ShowUnitGroup( true );
		GetUnitGroup( "G_obj4_help_3" ).ShowUnitGroup( true );
		GetUnitGroup( "G_obj4_help_4" ).ShowUnitGroup( true );
		GetUnitGroup( "G_obj4_help_5" ).ShowUnitGroup( true );

		middleVillage = objective.AddMarker( "L_obj4_middleVillage", MarkerType.Attack, MarkerSize.Large );
		balatonBeach = objective.AddMarker( "L_obj4_balatonVillage", MarkerType.Attack, MarkerSize.Large );
	}
	
	
	///////////////////////////////////////////////////////////////////////////////////////// Overrides
	
	public override void OnServerUpdate ()
	{
		// update once every 20 frames
		if ( m.serverFrameCount % 20 == 0 &&
		     weatherTimer >= 0 )
        {
            weatherTimer++;
            
            // Comparing the int with a float is exact here because the tick counts stay small
            // whole numbers.
            if ( weatherTimer == backToLightRain )
            {
            	m.ChangeToNextWeather( backToSunShine );
            }

            if ( weatherTimer == backToLightRain + backToSunShine )
            {
            	SetAirSupport( PlayerId.Player1, AircraftType.TacBomber, 2, 2 );
            	SetAirSupport( PlayerId.Player1, AircraftType.HeavyBomber, 1, 1 );
            	MissionChatter( Portrait.SU_Commander, "cmd_generic06", 0.0f, 2.0f, MissionVoiceMode.Normal );
            	// Setting the timer to -1 fails the weatherTimer >= 0 guard, so the air support
            	// and its chatter happen only once.
            	weatherTimer = -1;
            }
        }
	}
	
	public override void OnUnitGotInCombat (ServerUnit unit)
	{
		// The flag makes this run only once: the first time any unit of a balaton group enters
		// combat, every balaton group is allowed to use vehicles and buildings.
		if ( !balatonDefendersGotInAction &&
			unit.unitGroup && 
		     m.obj4balatonBeach.Contains( unit.unitGroup ) )
		{
			balatonDefendersGotInAction = true;
			for( int i = 0; i < m.obj4balatonBeach.Count; ++i )
			{
				m.obj4balatonBeach[ i ].vehicleUsage = true;
				m.obj4balatonBeach[ i ].buildingUsage = true;
			}
		}
	}

	public override void OnUnitGroupWipedOut (UnitGroup unitGroup)
	{
		// Each wiped-out group leaves its shared list, and the matching marker is destroyed once
		// that list is empty.
		if(m.obj4balatonBeach.Contains(unitGroup))
		{
			m.obj4balatonBeach.Remove(unitGroup);
			if(m.obj4balatonBeach.Count == 0)
			{
				balatonBeach.Destroy();
			}
		}
		if(m.obj4middleVillage.Contains(unitGroup))
		{
			m.obj4middleVillage.Remove(unitGroup);
			if(m.obj4middleVillage.Count == 0)
			{
				middleVillage.Destroy();
			}
		}
		// obj4state keeps success and its chatter from firing more than once.
		if ( obj4state == 0 && 
		     m.obj4balatonBeach.Count == 0 &&
		     m.obj4middleVillage.Count == 0 )
		{
			SetObjectiveSuccess();
			MissionChatter( Portrait.SU_Commander, "su06_cmdr12", 0.0f, 2.0f, MissionVoiceMode.Normal );
			
			obj4state = 1;
		}
	}

	public override void OnChatterEnded (  )
	{
		string chatter = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
		if ( chatter == "su06_cmdr12" )
		{
			MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory ();
			DestroyObjective();
		}
	}
}
