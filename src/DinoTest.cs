/*
 * Test mission that makes Player1 Allied with tactical bomber support of 10 and 20 and logs at
 * start. OnAirstrikeComplete only logs, and every other handler is empty.
 */
using UnityEngine;

public class DinoTest : Mission
{
	internal override void OnStart()
	{
		Debug.Log("Mission: StartGame\n");
		
		SetPlayerNation( PlayerId.Player1, Nation.Allied );
		
		SetAirSupport( PlayerId.Player1, AircraftType.TacBomber, 10, 20 );
	}
	
	internal override void OnUnitDied( ServerUnit unit )
	{
	}
	
	internal override void OnUnitEnteredLocation( string locationName, ServerUnit unit )
	{
	}
	
	internal override void OnUnitGroupWipedOut( UnitGroup unitGroup )
	{
	}
	
	internal override void OnUnitLeftLocation( string locationName, ServerUnit unit )
	{
	}
	
	protected override void OnServerUpdate()
	{
	}
	
	protected void OnAirstrikeComplete( ServerUnit executor, UnitCommand cmd )
	{
		Debug.Log("Mission: Airstrike Complete\n");
	}
}
