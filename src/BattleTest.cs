/*
 * Minimal battle that puts Player1 (German, Team1) against Player2 (Allied, Team2) and, at start,
 * sends both the Axis and Allied groups attack-moving to the same location, L_attack.
 */
using UnityEngine;

public class BattleTest : Mission
{
	internal override void OnStart()
	{
		Debug.Log("Mission: StartGame\n");
		
		SetPlayerTeam( PlayerId.Player1, TeamId.Team1 );
		SetPlayerTeam( PlayerId.Player2, TeamId.Team2 );
		
		SetPlayerNation( PlayerId.Player1, Nation.German );
		SetPlayerNation( PlayerId.Player2, Nation.Allied );
		
		AttackMoveToLocation("Axis", "L_attack");
		AttackMoveToLocation("Allied", "L_attack");
	}
	
	internal override void OnUnitGroupWipedOut(UnitGroup unitGroup)
	{
	}
	
	protected override void OnServerUpdate()
	{
	}
}
