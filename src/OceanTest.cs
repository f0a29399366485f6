/*
 * Test mission that gives German Player2 1000 tactical bombers plus other aircraft and invokes
 * CallAirStrike five times at start. It invokes CallAirStrike again after each completed airstrike
 * and after each death of an airborne aircraft.
 */
using UnityEngine;

public class OceanTest : Mission
{
	internal override void OnStart()
	{
		SetPlayerNation( PlayerId.Player2, Nation.German );
					
		SetAirSupport( PlayerId.Player2, AircraftType.TacBomber, 1000, 1000 );
		SetAirSupport( PlayerId.Player2, AircraftType.Recon, 10, 20 );
		SetAirSupport( PlayerId.Player2, AircraftType.HeavyBomber, 10, 20 );
		SetAirSupport( PlayerId.Player2, AircraftType.ParatrooperPlane, 10, 20 );
		
		CallAirStrike();
		CallAirStrike();
		CallAirStrike();
		CallAirStrike();
		CallAirStrike();
	}
	
	protected override void OnServerUpdate()
	{
		
	}
	
	protected void OnAirstrikeComplete( ServerUnit executor, UnitCommand cmd )
	{
		CallAirStrike();
	}
	
	internal override void OnUnitDied( ServerUnit unit )
	{
		if ( unit.IsAirborneAircraft() )
		{
			CallAirStrike();
		}
	}
	
	void CallAirStrike()
	{
	}
}
