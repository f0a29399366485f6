/*
 * Configures a campaign mission in which Player1 (German, Italy) shares Team1 with five Soviet
 * players (Players 3 to 7) against Player2 (Allied, United States), and gives Players 1 and 2 all
 * four aircraft types. OnServerUpdate turns server updates into a seconds counter. One second in,
 * it orders the group G_jp_szuronyosok to attack-move to L_dest.
 */
using Kite;
using UnityEngine;

public class Addon4_ibr : Mission
{
	/// <summary>
	/// Counts server updates within the current second and is reset to 0 every 20 updates.
	/// </summary>
	ulong  serverFrameCount;
	/// <summary>
	/// Whole seconds since start, advanced once per 20 updates.
	/// </summary>
	ulong  missionTimerSec;
	
	internal override void OnStart()
	{
		// Tags the metagame with the Addon4 pack before the rest of the setup.
		MetaGame.instance.campaignPack = CampaignPack.Addon4;
		Debug.Log(string.Format("<color=white>Script: '{0}', General: {1}, Challenge: {2}, Easy mode: {3}.</color>\n", this, PlayerProfile.instance.GetSelectedGeneral(), MetaGame.instance.currentChallenge, GameLogic.instance.isEasyMode));
		
		SetPlayerTeam( PlayerId.Player1, TeamId.Team1 );
		
		SetPlayerTeam( PlayerId.Player2, TeamId.Team2 );
		SetPlayerTeam( PlayerId.Player3, TeamId.Team1 );
		SetPlayerTeam( PlayerId.Player4, TeamId.Team1 );
		SetPlayerTeam( PlayerId.Player5, TeamId.Team1 );
		SetPlayerTeam( PlayerId.Player6, TeamId.Team1 );
		SetPlayerTeam( PlayerId.Player7, TeamId.Team1 );
		
		SetPlayerNation( PlayerId.Player1, Nation.German );
		
		SetPlayerNation( PlayerId.Player2, Nation.Allied );
		SetPlayerNation( PlayerId.Player3, Nation.Russian );
		SetPlayerNation( PlayerId.Player4, Nation.Russian );
		SetPlayerNation( PlayerId.Player5, Nation.Russian );
		SetPlayerNation( PlayerId.Player6, Nation.Russian );
		SetPlayerNation( PlayerId.Player7, Nation.Russian );
		
		SetPlayerCountry( PlayerId.Player1, Country.Italy );
		
		SetPlayerCountry( PlayerId.Player2, Country.UnitedStates );
		SetPlayerCountry( PlayerId.Player3, Country.SovietUnion );
		SetPlayerCountry( PlayerId.Player4, Country.SovietUnion );
		SetPlayerCountry( PlayerId.Player5, Country.SovietUnion );
		SetPlayerCountry( PlayerId.Player6, Country.SovietUnion );
		SetPlayerCountry( PlayerId.Player7, Country.SovietUnion );
		
		SetAirSupport( PlayerId.Player1, AircraftType.Recon, 10, 10 );
		SetAirSupport( PlayerId.Player1, AircraftType.TacBomber, 10, 10 );
		SetAirSupport( PlayerId.Player1, AircraftType.HeavyBomber, 10, 10 );
		SetAirSupport( PlayerId.Player1, AircraftType.ParatrooperPlane, 10, 10 );
		
		SetAirSupport( PlayerId.Player2, AircraftType.Recon, 10, 10 );
		SetAirSupport( PlayerId.Player2, AircraftType.TacBomber, 10, 10 );
		SetAirSupport( PlayerId.Player2, AircraftType.HeavyBomber, 10, 10 );
		SetAirSupport( PlayerId.Player2, AircraftType.ParatrooperPlane, 10, 10 );
	}
	
	protected override void OnServerUpdate()
	{
		serverFrameCount++;
		if ( serverFrameCount %20 == 0 )
		{
			serverFrameCount = 0;
			missionTimerSec++;
			
			// missionTimerSec only increases, so this matches once. On update 20 the frame count
			// wraps to 0 and the timer becomes 1, which issues the order a single time.
			if(missionTimerSec == 1)
			{
				AttackMoveToLocation( "G_jp_szuronyosok", "L_dest");
			}	
		}
	}
}
