/*
 * Aircraft test mission that puts Players 1 and 3 (German) on Team1 against British Player2,
 * initialises skills and fixes the server random seed at 0. One second in, Player2 gets a single
 * tactical bomber and sends it to L_Airstrike, and the returned aircraft's ammo is changed.
 */
using Kite;
using System;
using UnityEngine;

public class ZalsanexTest : Mission
{
	private ulong serverFrameCount;
	private ServerUnit monitoredAircraft;
	
	internal override void OnStart()
	{
		SetPlayerTeam (PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam (PlayerId.Player2, TeamId.Team2);
		SetPlayerTeam (PlayerId.Player3, TeamId.Team1);

		SetPlayerNation (PlayerId.Player1, Nation.German);
		SetPlayerNation (PlayerId.Player2, Nation.Allied);
		SetPlayerNation (PlayerId.Player3, Nation.German);

		SetPlayerCountry (PlayerId.Player1, Country.Germany);
		SetPlayerCountry (PlayerId.Player2, Country.GreatBritain);
		SetPlayerCountry (PlayerId.Player3, Country.Germany);
		
		SkillSystem.instance.InitSkills(); 
		
		// A fixed seed makes the server's random draws repeat from run to run.
		ServerRandom.SetSeed(0);
		
		// One bomber is granted right before the call. The unit returned is kept in
		// monitoredAircraft and left with no AP bombs and 0.05 HE ammo.
		DelayCall(1.0f, delegate {
			AddAirSupport(PlayerId.Player2, AircraftType.TacBomber, 1, 1);
			monitoredAircraft = CallAirStrike ( AircraftType.TacBomber, "L_Airstrike", PlayerId.Player2);
			monitoredAircraft.state.resources.ammoAPBomb = 0f;
			monitoredAircraft.state.resources.ammoHE = 0.05f;
		});
	}
	
	protected override void OnServerUpdate()
	{
		serverFrameCount++;
		if ( serverFrameCount % 20 == 0 )
		{
		}
	}
	
	internal override void OnUnitDied( ServerUnit unit )
	{
	}
	
	internal override void OnUnitGroupWipedOut( UnitGroup unitGroup )
	{
	}
	
	internal override void OnTimerEnded( String timerName )
	{
		
	}
	
	internal void OnObjectiveCompleted( Objective objective )
	{
	}
}
