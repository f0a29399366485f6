/*
 * Mission with Players 1 and 3 on Team1 against Players 2 and 4. At start it hides four Player1
 * command groups, marks objective 1 active and records Player1's starting unit count. Player1 is
 * defeated when group G_p1_HQ is wiped out, or when its unit count reads zero after one of its
 * units dies.
 */
using Kite;
using UnityEngine;

public class nation_xx : Mission
{
	internal ulong  serverFrameCount;
	internal ulong  missionTimerSec;
	
	internal uint        obj1_state;
	internal uint        obj2_state;
	internal uint        obj3_state;
	internal uint        obj4_state;
	
	/// <summary>
	/// Baseline unit count taken at start; p1_lostUnits counts Player1 deaths since then.
	/// </summary>
	internal int p1_receivedUnits;
	internal int p1_lostUnits;
	
	/// <summary>
	/// Objective 1 starts with three empty marker slots, and objective 2 with one Marker not yet
	/// registered with any objective.
	/// </summary>
	internal Marker[] obj1_marker = new Marker[3];
	internal Marker obj2_marker   = new Marker();
	
	internal override void OnStart()
	{
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player4, TeamId.Team2);
		
		ShowUnitGroup("G_p1_cmdi", false);
		ShowUnitGroup("G_p1_cmdi_stg44", false);
		ShowUnitGroup("G_p1_cmdt", false);
		ShowUnitGroup("G_p1_cmdt_ace", false);
		
		obj1_state = 1;
		
		p1_receivedUnits = GetPlayerUnitCount(PlayerId.Player1);
	}
	
	internal override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{            
		if(wipedGroup.name == "G_p1_HQ") { Defeat(); }
	}
	
	internal override void OnUnitDied(ServerUnit unit)
	{
		if ( unit.state.player == PlayerId.Player1 )
		{
			++p1_lostUnits;
			if(GetPlayerUnitCount(PlayerId.Player1) == 0)
				Defeat();
		}
	}

	internal override void OnUnitEnteredLocation( string locationName, ServerUnit unit )
	{
	}

	internal override void OnUnitLeftLocation( string locationName, ServerUnit unit )
	{
	}
	
	protected override void OnServerUpdate()
	{
		serverFrameCount++;
		if ( serverFrameCount %20 == 0 )
		{
			serverFrameCount = 0;
			missionTimerSec++;
		}
	}
}
