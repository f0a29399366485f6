/*
 * Runs the standard multiplayer match. At start it settles the game type, which the buying-logic
 * and skirmish auto tests can override. Unless the level is naval, it then initialises the game,
 * sets the unit cap and air support by game type and, in Classic, names reinforcement groups and
 * starts defeat timers for both teams. Each defeat timer stores its start frame in
 * teamDefeatTimers, with -1 meaning idle. Start and stop calls post events, and OnServerUpdate
 * ends the match once a timer has run maxDefeatTime frames.
 */
using Kite;
using UnityEngine;

public class MP : Mission
{
	public int missionState;
	internal ulong  serverFrameCount;
	internal ulong  missionTimerSec;
	
	public int numOfCapturerGroupsInClassic = 4;
	
	GameType gameType;
	/// <summary>
	/// Defeat delay in server frames, converted from the lobby's minutes at 20 frames per second.
	/// When it is 0, both stop methods do nothing.
	/// </summary>
	int maxDefeatTime;
	/// <summary>
	/// Start frame per team, indexed by (int)TeamId; -1 means no timer is running.
	/// </summary>
	int[] teamDefeatTimers = new int[] {-1,-1};
	
	internal override void    OnStart()
	{
		if(MissionHelper.IsDominationBuyingLogicTest())
		{
			 Multiplayer.instance.lobbySettings.gameType = GameType.Normal; 
		}
		
		if( MetaGame.instance.autoTestState == AutoTestState.SkirmishTest )
		{
			Multiplayer.instance.lobbySettings.gameType = SkirmishAutoTestManager.CurrentTest.GameType; 
		}
		
		// The game type is read after the test overrides above so that they take effect. A naval
		// level returns here and skips all remaining setup, including the defeat timers.
		gameType = Multiplayer.instance.lobbySettings.gameType;
		if (TerrainManager.Instance.isNavalLevel)
			return;
		
		if(gameType == GameType.Classic)
			InitZeppelinGroupNames();
		
		MissionHelper.instance.InitMultiplayerGame();
		GameLogic.instance.skirmishEventManager = new SkirmishEventManager();
		
		ClassicSkirmishAI.numberOfCapturerGroups = numOfCapturerGroupsInClassic;
		
		// Minutes become frames: for example, 5 minutes gives 5 × 60 × 20 = 6000 frames.
		maxDefeatTime = (int)(GameParams.multiplayerTimeUntilDefeat[Multiplayer.instance.lobbySettings.timeUntilDefeat] * 60f * 20f);
		
		if( gameType == GameType.Normal )
		{
			int playerCount = 0;
			for (int i = 0, playersCount = GameLogic.instance.players.Count; i < playersCount; i++)
			{
				if (GameLogic.instance.players[i] != null && GameLogic.instance.players[i].control != Player.ControlType.Neutral)
					playerCount++;
			}
			
			if(playerCount > 0)
			{
				// Splits 480 units across active players by integer division: 4 players get 120
				// each and 7 get 68. With no active players the limit is left as it was.
				GameLogic.instance.unitCountLimit = 480/playerCount;
			}
			
			// Normal mode removes every aircraft type for all eight slots.
			for( int i=0; i < 8; ++i )
			{
				SetAirSupport( (PlayerId)i, AircraftType.TacBomber, 0, 0 );
				SetAirSupport( (PlayerId)i, AircraftType.Recon, 0, 0 );
				SetAirSupport( (PlayerId)i, AircraftType.HeavyBomber, 0, 0 );
				SetAirSupport( (PlayerId)i, AircraftType.ParatrooperPlane, 0, 0 );
			}
		}
		else
		{
			for( int i=0; i < 8; ++i )
			{
				// Other modes give each occupied slot two recon planes and nothing else.
				if( Multiplayer.instance.lobbySettings.IsHuman(i) || Multiplayer.instance.lobbySettings.IsComputer(i) )
				{
					SetAirSupport( (PlayerId)i, AircraftType.TacBomber, 0, 0 );
					SetAirSupport( (PlayerId)i, AircraftType.Recon, 2, 2 );
					SetAirSupport( (PlayerId)i, AircraftType.HeavyBomber, 0, 0 );
					SetAirSupport( (PlayerId)i, AircraftType.ParatrooperPlane, 0, 0 );
				}
			}
		}
		
		if(gameType == GameType.Classic)
		{
			StartDefeatTimer(TeamId.Team1);
			StartDefeatTimer(TeamId.Team2);
		}
	}
	
	void InitZeppelinGroupNames()
	{
		// Only reinforcement groups are renamed. A reinforcementGroupIndex from 0 to 9 picks a
		// colour, and any other index leaves the name as ZeppelinGroup_ with no colour.
		foreach(var i in GameLogic.instance.unitGroups.Values)
		{
			if(i.reinforcement == ReinforcementType.None)
				continue;
			
			var colorName = string.Empty;
			switch(i.reinforcementGroupIndex)
			{
			case 0: colorName = "Red"; break;
			case 1: colorName = "Green"; break;
			case 2: colorName = "Blue"; break;
			case 3: colorName = "Yellow"; break;
			case 4: colorName = "Purple"; break;
			case 5: colorName = "Cyan"; break;
			case 6: colorName = "Orange"; break;
			case 7: colorName = "White"; break;
			case 8: colorName = "Black"; break;
			case 9: colorName = "Brown"; break;
			}
			
			i.name = "ZeppelinGroup_" + colorName;
			
			// Zeppelins are numbered from 1 within each group, and other unit types are skipped.
			// Group index 2 gives Zeppelin_Blue_1, Zeppelin_Blue_2 and so on.
			int zeppelinIndex = 1;
			foreach(var i2 in i.units)
			{
				if(i2.prototype.type != UnitType.ClassicZeppelin)
					continue;
				
				i2.name = "Zeppelin_" + colorName + "_" + zeppelinIndex;
				// The client-side unit gets the same name, so the server and client names match.
				i2.clientUnit.name = i2.name;
				zeppelinIndex++;
			}
		}
	}
	
	internal void StartDefeatTimer(TeamId id)
	{
		// No timer can start before the countdown has ended.
		if(!GameLogic.instance.countDownProecessEnded) 
			return;
			
		// In Normal mode each call restarts the timer from the current frame, even if it is
		// running, and posts a start event only when maxDefeatTime is above 0. In other modes a
		// running timer is left alone.
		if(gameType == GameType.Normal)
		{	
			teamDefeatTimers[(int)id] = GameLogic.instance.frameCount;
			
			if (maxDefeatTime > 0)
				GameLogic.instance.AddEvent(new OnGameEndTimerEvent(OnGameEndTimerEvent.TimerState.Start, id));
		}
		else if(maxDefeatTime > 0 && teamDefeatTimers[(int)id] == -1)
		{
			teamDefeatTimers[(int)id] = GameLogic.instance.frameCount;
			GameLogic.instance.AddEvent(new OnGameEndTimerEvent(OnGameEndTimerEvent.TimerState.Start, id));
		}
}
	
	internal void StopDefeatTimer()
	{
		if ( maxDefeatTime == 0 )
			return;
		
		// Only running timers are cleared, so each team gets at most one stop event per call.
		for (int i = 0, teamCount = teamDefeatTimers.Length; i < teamCount; i++)
		{
			if ( teamDefeatTimers[i] != -1 )
			{
				teamDefeatTimers[i] = -1;
				
				GameLogic.instance.AddEvent(new OnGameEndTimerEvent(OnGameEndTimerEvent.TimerState.Stop, (TeamId)i));
			}
		}
	}
	
	internal void StopDefeatTimer(TeamId id)
	{
		if ( maxDefeatTime == 0 )
			return;
		
		if ( teamDefeatTimers[(int)id] != -1 )
		{
			teamDefeatTimers[(int)id] = -1;
			GameLogic.instance.AddEvent(new OnGameEndTimerEvent(OnGameEndTimerEvent.TimerState.Stop, id));
		}
	}
	
	protected override void OnServerUpdate()
	{
		serverFrameCount++;
		if ( serverFrameCount %20 == 0 )
		{
			serverFrameCount = 0;
			missionTimerSec++;
		}
		
		bool team1Lost = false, team2Lost = false;
		
		// A team loses once the frames since its start reach maxDefeatTime: a timer started at
		// frame 1000 with 6000 loses at frame 7000. With maxDefeatTime 0, a timer set in Normal
		// mode counts as expired at the next check.
		if(teamDefeatTimers[0] >= 0)
		{
			var time = GameLogic.instance.frameCount - teamDefeatTimers[0];
			if(maxDefeatTime -  time <= 0) team1Lost = true;
		}
		
		if(teamDefeatTimers[1] >= 0)
		{
			var time = GameLogic.instance.frameCount - teamDefeatTimers[1];
			if(maxDefeatTime - time <= 0) team2Lost = true;
		}

		// If both teams expire in the same update, this reports MultiplayerGameEnd(Team1, true). A
		// single expiry passes the losing team with false.
		if(team1Lost && team2Lost)
		{
			MultiplayerGameEnd(TeamId.Team1, true);
		}
		else if(team1Lost)
		{
			MultiplayerGameEnd(TeamId.Team1, false);
		}
		else if(team2Lost)
		{
			MultiplayerGameEnd(TeamId.Team2, false);
		}
	}
}
