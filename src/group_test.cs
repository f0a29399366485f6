/*
 * Test mission with Allied Player1 and Player3 on Team1 against German Player2; it counts one tick
 * per 20 server updates and creates group_test_Obj1 on the first tick.
 */
using UnityEngine;
using System.Linq;

public class group_test : Mission
{
	private const int OBJ1_START_SEC = 1;

	internal ulong serverFrameCount = 0;
	internal ulong missionTimerSec = 0;
	
	public UnitPrototype reinf;

	public group_test()
	{
	}

	internal override void OnStart()
	{
		year = 1940;

		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
				
		SetPlayerNation(PlayerId.Player1, Nation.Allied);
		SetPlayerNation(PlayerId.Player2, Nation.German);
		SetPlayerNation(PlayerId.Player3, Nation.Allied);

		SetAirSupport(PlayerId.Player1, AircraftType.TacBomber, 10, 10);

		if (GetCurrentChallenge () != ChallengeType.First) {
				}
	}

	protected override void OnServerUpdate()
	{		
		serverFrameCount++;

		if (serverFrameCount % 20 == 0)
		{
						serverFrameCount = 0;
						missionTimerSec++;

						// The first tick arrives after 20 updates, and this matches only once
						// because the counter keeps rising.
						if(missionTimerSec == 1){
								this.CreateObjective<group_test_Obj1>("obj1 kiiras", new object[0]);
						}
		}
		
	}
}
