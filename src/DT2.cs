/*
 * Puts Players 1 and 3 (German) on Team1 against Allied Player2, gives each of them four tactical
 * bombers, and registers one objective driven by DT2_Obj1.
 */
using System;
using Kite;
using UnityEngine;


public class DT2 : Mission
{
	internal override void OnStart()
	{
		SetPlayerTeam( PlayerId.Player1, TeamId.Team1 );
		SetPlayerTeam( PlayerId.Player2, TeamId.Team2 );
		
		SetPlayerTeam( PlayerId.Player3, TeamId.Team1 );
		
		SetPlayerNation( PlayerId.Player1, Nation.German );
		SetPlayerNation( PlayerId.Player2, Nation.Allied );
		
		SetPlayerNation( PlayerId.Player3, Nation.German );
		
		
		SetAirSupport( PlayerId.Player1, AircraftType.TacBomber, 4, 4 );
		SetAirSupport( PlayerId.Player2, AircraftType.TacBomber, 4, 4 );
		
		SetAirSupport( PlayerId.Player3, AircraftType.TacBomber, 4, 4 );
		
		
		// The objective is created from the logic type and the literal text given here.
		CreateObjective<DT2_Obj1>("obj1 szövege");
	}
}

/// <summary>
/// Objective logic with no effects: its handlers are empty, and OnUnitEnteredLocation only tests
/// whether the unit belongs to Player1.
/// </summary>
[Serializable]
public class DT2_Obj1 : ObjectiveLogic
{
	public override void OnStart()
	{
	}
	
	public override void OnUnitEnteredLocation( string locationName, ServerUnit unit )
	{
		if ( unit.state.player == PlayerId.Player1 )
		{
			
		}
	}
	
	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
	}
}
