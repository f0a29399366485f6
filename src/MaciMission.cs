/*
 * Sets up a three-player match in which Player1 and Player3 are German on Team1 and Player2 is
 * Allied on Team2; each player gets tactical bombers with both limits at 10.
 */
using UnityEngine;

public class MaciMission : Mission
{
	internal override void OnStart()
	{
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player3, TeamId.Team1);

		SetPlayerNation(PlayerId.Player1, Nation.German);
		SetPlayerNation(PlayerId.Player2, Nation.Allied);
		SetPlayerNation(PlayerId.Player3, Nation.German);

		SetAirSupport(PlayerId.Player1, AircraftType.TacBomber, 10, 10);
		SetAirSupport(PlayerId.Player2, AircraftType.TacBomber, 10, 10);
		SetAirSupport(PlayerId.Player3, AircraftType.TacBomber, 10, 10);
	}

}
