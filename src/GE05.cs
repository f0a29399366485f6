/*
 * Scripts a single mission as engine callbacks on a Mission subclass. OnStart sets up players and
 * teams, hides and disables staged groups, and sorts the factory and Volga defenders into lists.
 * OnServerUpdate turns every twentieth server frame into one tick, which drives countdowns for the
 * opening, a retreating tank, the weather, delayed chatter and a delayed attack.
 * OnUnitEnteredLocation, OnUnitDied and OnUnitGroupWipedOut react to units reaching named
 * locations and to losses, sharing state through the flags, counters and lists held in fields.
 * OnChatterEnded moves the story forward when a given voice line finishes, by creating objectives
 * or handing groups to Player1.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class GE05 : Mission
{
	/// <summary>
	/// Number of ticks before missionTimerSec starts to count. While this counts down from 5, the
	/// core group is ordered forward once, on the tick that brings it to 1.
	/// </summary>
	int animationFadingTime = 5;
	/// <summary>
	/// Raw server frame counter. OnServerUpdate resets it to 0 every 20 frames, so it stays between
	/// 0 and 19 between ticks.
	/// </summary>
	internal ulong serverFrameCount = 0;
	/// <summary>
	/// Tick count that starts only after animationFadingTime reaches 0. Chatter timing reads it,
	/// for example the opening commander line at 3.
	/// </summary>
	internal ulong missionTimerSec;
	
	internal bool obj2Done;
	internal bool obj3Done;
	internal int infantryHallDead;
	/// <summary>
	/// Set in OnStart to the combined unit counts of the German reserve and fighting hall groups.
	/// After the cmdr16 line, it becomes the starting figure passed to objective 4.
	/// </summary>
	internal int infantryHallMax;
	internal bool leftPuzzleDone;
	internal bool rightPuzzleDone;
	internal int firstWeatherChangeTime = 10;
	internal int secondWeatherChangeTime = 10;
	
	/// <summary>
	/// Weather stage number. This class acts on stage 3 (a counted wait ending in a change to 4)
	/// and on stage 5 (the Volga trigger moves it to 6). Other stages pass through untouched here.
	/// </summary>
	internal int weatherState = 0;
	/// <summary>
	/// Ticks spent in weather stage 3. It is never reset in this class.
	/// </summary>
	internal int weatherCounter = 0;
	internal bool factoryWarning;
	
	internal bool weatherDidNotGoAsPlanned;
	bool behemothChatterSaid;
	bool bt7_move_triggered;
	
	/// <summary>
	/// A value of -1 means idle. Entering an Ask_Go_Around location sets it to 0, and each tick
	/// then raises it until 5 plays the go-around chatter and returns it to -1.
	/// </summary>
	int goAroundCounter = -1; 

	internal ServerUnit x1_house;
	internal ServerUnit x3_house;
	internal ServerUnit t1_transporter;
	internal ServerUnit t2_transporter;
	internal ServerUnit bt7_move;
	
	ServerUnit behemoth_kv_1;
	internal ServerUnit infantryHallTrenchA;
	internal ServerUnit infantryHallTrenchB;
	
	internal UnitGroup infantry_reserve_german;
	internal UnitGroup infantry_reserve_russian;
	internal UnitGroup infantry_fighting_german;
	internal UnitGroup infantry_fighting_russian;
	
	bool infantryHallTriggered;
	bool factory1Action_1_Triggered;
	bool factory1Action_2_Triggered;
	bool factory1Action_3_Triggered;
	bool factory1Action_4_Triggered;
	
	/// <summary>
	/// A value of -1 means idle. Trigger 3 sets it to 0, and the next tick raises it to 1, which
	/// launches the action 3 attack paths one tick after the TNT detonates.
	/// </summary>
	int action3Timer = -1;

	/// <summary>
	/// Raised once per factory whose first and second halves are both fully wiped out. Factory 1
	/// and factory 2 can each add one.
	/// </summary>
	internal int factoriesCleared;

	internal bool factory_1_Triggered;
	internal bool factory_2_Triggered;
	internal bool volga_Triggered;
	internal bool rescueChatter;
	internal bool russianReserveAction;
	/// <summary>
	/// Counts deaths inside trench A. At exactly 8, the Russian reserve gets grenades and attacks.
	/// </summary>
	internal int diedFriendlyGuys;
	internal bool playerSavedAllies;

	/// <summary>
	/// The factory and Volga lists are filled by name matching in OnStart. OnUnitGroupWipedOut
	/// removes groups from them, so an empty list means every listed group has been destroyed.
	/// </summary>
	internal List<UnitGroup> factory1FirstHalf;
	internal List<UnitGroup> factory1SecondHalf;
	
	internal List<UnitGroup> factory2FirstHalf;
	internal List<UnitGroup> factory2SecondHalf;
	
	internal List<UnitGroup> volgaRight;
	internal List<UnitGroup> volgaLeft;
	
	public UnitPrototype pzIV;
	public UnitPrototype tnt;
	public UnitPrototype suRifle;
	public UnitPrototype geRifle;
	public UnitPrototype stugIIIB;
	
	/// <summary>
	/// Reinforcement group currently arriving. The L_Player1_Reinforcement branch assigns it, the
	/// Reinforcement_2 branch hands it to Player1, and OnChatterEnded uses it for a minimap warning
	/// and then clears it to null.
	/// </summary>
	internal UnitGroup actualReinforcement;

	internal override void OnStart()
	{
		year = 1942;
		
		secondStarThreshold = 20000;
		thirdStarThreshold = 25000;
		
		// The lists must exist before OnUnitGroupWipedOut runs, because that method calls Contains
		// on every one of them.
		factory1FirstHalf = new List<UnitGroup>();
		factory1SecondHalf = new List<UnitGroup>();
		factory2FirstHalf = new List<UnitGroup>();
		factory2SecondHalf = new List<UnitGroup>();
		volgaRight = new List<UnitGroup>();
		volgaLeft = new List<UnitGroup>();
		
		// Each group is checked against every pattern, so a name that matched two patterns would
		// land in two lists. The factory 1 halves are split by action number: actions 1 and 2 go
		// in the first half, 3 and 4 in the second.
		foreach (var ug in MonoBehaviourSingleton<GameLogic>.instance.unitGroups)
		{
			if (ug.Value.name.Contains("Factory_Action_1") || ug.Value.name.Contains("Factory_Action_2"))
				factory1FirstHalf.Add(ug.Value);
			if (ug.Value.name.Contains("Factory_Action_3") || ug.Value.name.Contains("Factory_Action_4"))
				factory1SecondHalf.Add(ug.Value);
			if (ug.Value.name.Contains("factory2_firstHalf"))
				factory2FirstHalf.Add(ug.Value);
			if(ug.Value.name.Contains("factory2_secondHalf"))
				factory2SecondHalf.Add(ug.Value);
			if (ug.Value.name.Contains("Volga_Right"))
				volgaRight.Add(ug.Value);
			if (ug.Value.name.Contains("Volga_Left"))
				volgaLeft.Add(ug.Value);
		}
		
		// The first challenge spreads extra grenades across Player2 infantry. Each counter tallies
		// units that lack an item, and the unit that brings a counter to its limit gets one of
		// that item and resets the counter.
		if (MonoBehaviourSingleton<Mission>.instance.GetCurrentChallenge() == ChallengeType.First)
		{
			int sG = 0; //counted units without smoke grenade
			int mS = 0; //counted units without AT grenade
			int mA = 0; //counted units without grenade
			int maT = 2; //every n-th unit gets an AT grenade
			int maA = 2; //every n-th unit gets a grenade
			int maG = 20; //every n-th unit gets a smoke grenade
			
			// Worked example for plain grenades with maA = 2. A first rifleman without a grenade
			// sets mA to 1. A second sets it to 2, so that second rifleman gets grenade = 1 and mA
			// goes back to 0. The smoke counter sG is shared by rifle, SMG, MG and AT-rifle units,
			// so every 20th unit without smoke, of any of those four kinds, receives one.
			foreach (var unit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
			{
				if (unit.state.player == PlayerId.Player2 && unit.GetUnitType() == UnitType.Infantry)
				{
					if (unit.prototype.subtype == Subtype.Rifle )
					{
						if (unit.state.resources.smokeGrenade == 0)
							sG++;
						if (unit.state.resources.grenade == 0)
							mA++;
					}
					if (unit.prototype.subtype == Subtype.SMG)
					{
						if (unit.state.resources.grenadeAT == 0)
							mS++;
						if (unit.state.resources.smokeGrenade == 0)
							sG++;
					}
					if (unit.prototype.subtype == Subtype.MG && unit.state.resources.smokeGrenade == 0)
						sG++;

					if (unit.prototype.subtype == Subtype.ATRifle && unit.state.resources.smokeGrenade == 0)
						sG++;


					// The checks run for every Player2 infantry unit, but a counter only reaches
					// its limit on the unit that just raised it. That is always a unit of the
					// subtype that increments it.
					if (mA == maA)
					{
						mA = 0;
						unit.state.resources.grenade = 1;
					}
					if (mS == maT)
					{
						mS = 0;
						unit.state.resources.grenadeAT = 1;
					}
					if (sG == maG)
					{
						sG = 0;
						unit.state.resources.smokeGrenade = 1;
					}
				}
			}
		}
		
		infantry_reserve_german = GetUnitGroup("G_German_Reserve");
		infantry_reserve_russian = GetUnitGroup("G_Russian_Reserve");
		infantry_fighting_russian = GetUnitGroup("G_Russian_Fighting");
		infantry_fighting_german  = GetUnitGroup("G_German_Fighting");
		// Computed before the hall groups are hidden or changed. Later reloading moves units
		// between groups, so this is a snapshot of the German hall strength at start.
		infantryHallMax = infantry_reserve_german.units.Count + infantry_fighting_german.units.Count;
		
		// Both hall fighting groups start untargetable, and the German hall groups are also hidden
		// below. triggerInfantryHall reverses both settings.
		EnableUnitGroupTargeting(infantry_fighting_german.name, false);
		EnableUnitGroupTargeting(infantry_fighting_russian.name, false);
		

		x1_house = GetUnitByName("x1");
		x3_house = GetUnitByName("x3");

		t1_transporter = GetUnitByName("t1");
		t2_transporter = GetUnitByName("t2");

		bt7_move = GetUnitByName("bt7_move");
		
		behemoth_kv_1 = GetUnitGroup("G_Def_Obj1_IndustrialAreaEntrance").GetUnitByName("Behemoth");
		infantryHallTrenchA = GetUnitByName("Trench test a");
		infantryHallTrenchB = GetUnitByName("Trench test b");

		// Player3 shares Player1's team, nation and country. Player1's starting groups are parked
		// under Player3 below and handed over later: by the cmdr02 chatter, or when reinforcements
		// reach their locations.
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player3, TeamId.Team1);

		SetPlayerNation(PlayerId.Player1, Nation.German);
		SetPlayerNation(PlayerId.Player2, Nation.Russian);
		SetPlayerNation(PlayerId.Player3, Nation.German);

		SetPlayerCountry(PlayerId.Player1, Country.Germany);
		SetPlayerCountry(PlayerId.Player2, Country.SovietUnion);
		SetPlayerCountry(PlayerId.Player3, Country.Germany);
		
		//Hide soviet attack squads and open prisoners
		GetUnitGroup("G_Russian_Swarm_1_a").ShowUnitGroup(false);
		GetUnitGroup("G_Russian_Swarm_1_b").ShowUnitGroup(false);
		GetUnitGroup("G_Russian_Swarm_1_c").ShowUnitGroup(false);
		GetUnitGroup("G_Russian_Swarm_1_d").ShowUnitGroup(false);
		
		GetUnitGroup("G_Free_Obj1_AttackTrigger_2").ShowUnitGroup(false);
		GetUnitGroup("G_Free_Obj1_AttackTrigger_1").ShowUnitGroup(false);
		GetUnitGroup("G_German_Suffering").ShowUnitGroup(false);
		GetUnitGroup("G_Russian_Suffering").ShowUnitGroup(false);
		
		//Hide and disable infantry defending the Hall
		infantry_fighting_german.ShowUnitGroup(false);
		infantry_reserve_german.ShowUnitGroup(false);
		
		
		// The factory 1 action groups stay untargetable until their trigger location, an entrance
		// location or the 4_b activation location turns targeting back on.
		EnableUnitGroupTargeting("G_Factory_Action_1_a", false);
		EnableUnitGroupTargeting("G_Factory_Action_1_b", false);
		EnableUnitGroupTargeting("G_Factory_Action_2_a", false);
		EnableUnitGroupTargeting("G_Factory_Action_2_b", false);
		EnableUnitGroupTargeting("G_Factory_Action_3_a", false);
		EnableUnitGroupTargeting("G_Factory_Action_3_b", false);
		EnableUnitGroupTargeting("G_Factory_Action_4_a", false);
		EnableUnitGroupTargeting("G_Factory_Action_4_b", false);

		
		// The tower and trailer names are looked up inside each group. TeleportTrailer is passed
		// so each trailer is attached at the tower's position.
		UnitGroup towGroup = GetUnitGroup("G_player1_Support");
		ServerUnit towingTower = towGroup.GetUnitByName("support_general_transport");
		ServerUnit towedTrailer = towGroup.GetUnitByName("support_general_leFH18");
		Hitch(towingTower, towedTrailer, HitchOptions.TeleportTrailer);



		towGroup = GetUnitGroup("G_player1_Reinforcement_Armoured_2_left");
		towingTower = towGroup.GetUnitByName("tower");
		towedTrailer = towGroup.GetUnitByName("towed");
		Hitch(towingTower, towedTrailer, HitchOptions.TeleportTrailer);

		towGroup = GetUnitGroup("G_player1_Reinforcement_Armoured_2_right");
		towingTower = towGroup.GetUnitByName("tower");
		towedTrailer = towGroup.GetUnitByName("towed");
		Hitch(towingTower, towedTrailer, HitchOptions.TeleportTrailer);


		// The Volga trench groups are placed inside their trench units at start.
		// OnUnitGroupWipedOut unloads them when the matching side's defenders are all gone.
		TeleportGroupInUnit("G_T_L_1", GetUnitByName("Trench_Volga_Left_1"));
		TeleportGroupInUnit("G_T_L_2", GetUnitByName("Trench_Volga_Left_2"));
		TeleportGroupInUnit("G_T_L_3", GetUnitByName("Trench_Volga_Left_3"));

		TeleportGroupInUnit("G_T_R_1", GetUnitByName("Trench_Volga_Right_1"));
		TeleportGroupInUnit("G_T_R_2", GetUnitByName("Trench_Volga_Right_2"));
		TeleportGroupInUnit("G_T_R_3", GetUnitByName("Trench_Volga_Right_3"));
		
		// Defeat stays off until the cmdr02 chatter ends, which is when the core group passes from
		// Player3 to Player1.
		MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;
		MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();
		
		SetPlayerForUnitGroup("G_player1_Tank", PlayerId.Player3);
		SetPlayerForUnitGroup("G_player1_Infantry", PlayerId.Player3);
		SetPlayerForUnitGroup("G_player1_Support", PlayerId.Player3);
		
		SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);
		SetPlayerForUnitGroup("G_player1_Reinforcement_Armoured_1", PlayerId.Player3);
		SetPlayerForUnitGroup("G_player1_Reinforcement_Infantry_1", PlayerId.Player3);
		SetPlayerForUnitGroup("G_player1_Reinforcement_Armoured_2_left", PlayerId.Player3);
		SetPlayerForUnitGroup("G_player1_Reinforcement_Armoured_2_right", PlayerId.Player3);
		
		GetUnitGroup("G_player1_Reinforcement_Armoured_1").ShowUnitGroup(false);
		GetUnitGroup("G_player1_Reinforcement_Infantry_1").ShowUnitGroup(false);
		GetUnitGroup("G_player1_Reinforcement_Armoured_2_left").ShowUnitGroup(false);
		GetUnitGroup("G_player1_Reinforcement_Armoured_2_right").ShowUnitGroup(false);

	}

	/// <summary>
	/// Opens the infantry hall fight, at most once. Its callers are combat involving the Russian
	/// reserve, three trigger locations and factory 1 being cleared. It shows the hall groups,
	/// makes both fighting groups targetable and puts them in opposite trenches, so OnUnitDied can
	/// refill each trench from its reserve. The cmdr16 line it queues leads, in OnChatterEnded, to
	/// objective 4.
	/// </summary>
	public void triggerInfantryHall()
	{
		if (infantryHallTriggered)
			return;
		
		MissionChatter(Portrait.GE_Rifleman, "ge05_soldier21", 0, 2, MissionVoiceMode.Normal);
		MissionChatter(Portrait.GE_Commander, "ge05_cmdr16", 0, 2, MissionVoiceMode.Normal);
		infantryHallTriggered = true;
		infantry_fighting_german.ShowUnitGroup(true);
		infantry_reserve_german.ShowUnitGroup(true);
		
		GetUnitGroup("G_German_Suffering").ShowUnitGroup(true);
		GetUnitGroup("G_Russian_Suffering").ShowUnitGroup(true);
		
		EnableUnitGroupTargeting(infantry_fighting_german.name, true);
		EnableUnitGroupTargeting(infantry_fighting_russian.name, true);
		
		TeleportGroupInUnit(infantry_fighting_german.name, infantryHallTrenchA);
		TeleportGroupInUnit(infantry_fighting_russian.name, infantryHallTrenchB);
	}	

	/// <summary>
	/// Combat involving any member of the Russian reserve group also opens the hall fight. The
	/// group null check keeps ungrouped units from being compared by name.
	/// </summary>
	internal override void OnUnitGotInCombat(ServerUnit unit)
	{
		if (!infantryHallTriggered)
			if (unit.unitGroup && unit.unitGroup.name == infantry_reserve_russian.name)
				triggerInfantryHall();
				
	}

	protected override void OnServerUpdate()
	{
		serverFrameCount++;
		
		// Everything below runs once per 20 server frames. Example: frames 1 to 19 only count,
		// frame 20 runs one tick and resets the counter, so the next tick comes after 20 more
		// frames.
		if (serverFrameCount % 20 == 0)
		{ 
			serverFrameCount = 0;
			// The first five ticks only decrement animationFadingTime (5 to 4 to 3 to 2 to 1 to
			// 0). missionTimerSec starts rising on the sixth tick.
			if (animationFadingTime > 0)
				animationFadingTime--;
			else
				missionTimerSec++;
			
			if (animationFadingTime == 1)
				MoveToLocation("G_player1_Core", "L_Player1_Starter", MoveMode.EdgeWalk);
			
			// Fires once, when the tank named bt7_move drops below 0.9 health. It reverses to
			// L_bt7_move_4, and the turn toward L_bt7_move_rotateTo is queued to run after the
			// reverse move.
			if (!bt7_move_triggered && bt7_move.state.hp < 0.9)
			{
				bt7_move_triggered = true;
				UnitCommand uc = new UnitCommand(UnitCommandType.BackMoveToPoint, GetLocation("L_bt7_move_4").position);
				uc.reverseMode = ReverseMode.ForceReverse;
				bt7_move.ExecuteCommand(uc);
				uc = new UnitCommand(UnitCommandType.TurnToDir, GetLocation("L_bt7_move_rotateTo").position);
				uc.flags = CommandFlags.QueueCommand;
				bt7_move.ExecuteCommand(uc, false);
			}

			if (goAroundCounter >= 0)
			{
				goAroundCounter++;
				if (goAroundCounter == 5)
				{
					goAroundCounter = -1;
					MissionChatter(Portrait.GE_Rifleman, "ge05_soldier01", 0, 2, MissionVoiceMode.Normal);
					MissionChatter(Portrait.GE_Commander, "ge05_cmdr03", 0, 2, MissionVoiceMode.Normal);
				}
			}
			
			// With normal weather the soldier line plays at tick 7 and the change comes at tick
			// 20. When weatherDidNotGoAsPlanned is set, only the change happens, at tick 5. Moving
			// weatherState to 4 stops this counter.
			if (weatherState == 3)
			{
				weatherCounter++;

				if(!weatherDidNotGoAsPlanned)
				{
					if(weatherCounter == 7)
					{
						MissionChatter(Portrait.GE_Rifleman, "ge05_soldier09", 0, 2, MissionVoiceMode.Normal);
					}
				
					if(weatherCounter == 20)
					{
						weatherState = 4;
						ChangeToNextWeather(10);
					}
				}
				else
				{
					if(weatherCounter == 5)
					{
						weatherState = 4;
						ChangeToNextWeather(10);
					}
				}
			}
			

			
			// During the fade ticks missionTimerSec stays 0, which passes the modulo test, so the
			// damage check runs then too. After that it runs every fifth tick. Above 0.4 health
			// both soldier lines play; below 0.4 only soldier06 plays. Either way it happens once.
			if (missionTimerSec % 5 == 0 && !behemothChatterSaid && behemoth_kv_1.state.hp < 0.8)
			{
				if (behemoth_kv_1.state.hp < 0.4)
					MissionChatter(Portrait.GE_Rifleman, "ge05_soldier06", 0, 2, MissionVoiceMode.Normal);
				else
				{
					MissionChatter(Portrait.GE_Rifleman, "ge05_soldier05", 0, 2, MissionVoiceMode.Normal);
					MissionChatter(Portrait.GE_Rifleman, "ge05_soldier06", 0, 2, MissionVoiceMode.Normal);
				}
				behemothChatterSaid = true;
			}
			
			// This line's end in OnChatterEnded creates objective 1 and gives the core group to
			// Player1.
			if (missionTimerSec == 3)
				MissionChatter(Portrait.GE_Commander, "ge05_cmdr02", 0, 2, MissionVoiceMode.Normal);
				
			
			if (action3Timer >= 0)		//Attack MoveOnPath inside !! 
			{
				action3Timer++;
				if (action3Timer == 1)		//Delay
				{
					action3Timer = -1;
					AttackMoveOnPath("G_Factory_Action_3_a", "P_action3_a");
					AttackMoveOnPath("G_Factory_Action_3_b", "P_action3_b");
				}
			}
		}
	}

	/// <summary>
	/// Refills the hall trenches: each death inside a trench moves the last unit of the matching
	/// reserve into that trench and into the fighting group. The German side also counts its
	/// deaths.
	/// </summary>
	internal override void OnUnitDied(ServerUnit unit)														//LOADING AND ASSIGM GROUP IN INFANTRY HALL
	{
		if (unit.ownerUnit != null)
		{
			if (unit.ownerUnit == infantryHallTrenchA)
			{
				Debug.Log("Meghaltak a " + unit.ownerUnit.name + " járműben");
					diedFriendlyGuys++;
				// When the German reserve is empty, the method returns before the eighth-death
				// check, so that check only runs while a reserve unit is still left to load.
				var count = infantry_reserve_german.units.Count;
				if (count >0)
				{
					LoadUnit(infantry_reserve_german.units[count-1], infantryHallTrenchA);
					SetUnitGroup(infantry_reserve_german.units[count-1], infantry_fighting_german.name);
					
				}
				else
					return;
				
				// The russianReserveAction flag is shared with the L_RescueTeamCount branch, so
				// whichever happens first sends the Russian reserve to L_Prisoners and blocks the
				// other. j counts 1, 2, 3 and then resets, so the 3rd, 6th, 9th and later units
				// are checked, and those that are suRifle get one grenade.
				if (diedFriendlyGuys == 8 && !russianReserveAction)
				{
					russianReserveAction = true;
					int j = 0;
					foreach (var unitor in infantry_reserve_russian.units)
					{
						j++;
						if (j >= 3)
						{
							if (unitor.prototype == suRifle)
								unitor.state.resources.grenade = 1;
							j = 0;
						}
					}
					
					AttackMoveToLocation(infantry_reserve_russian.name, "L_Prisoners");
				}
			}
			
			if (unit.ownerUnit == infantryHallTrenchB)
			{
				Debug.Log("Meghaltak a " + unit.ownerUnit.name + " járműben");
				var count = infantry_reserve_russian.units.Count;
				if (count >0)
				{
					LoadUnit(infantry_reserve_russian.units[count-1], infantryHallTrenchB);
					SetUnitGroup(infantry_reserve_russian.units[count-1], infantry_fighting_russian.name);
				}
			}
		}
	}

	internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)										//LOADING AND ASSIGM GROUP IN INFANTRY HALL
	{																															//LOADING AND ASSIGM GROUP IN INFANTRY HALL
		// Each check below tests the location name and usually the owner, and many disable their
		// location once handled. Several independent checks can fire for the same entry.
		if (unit.state.player == PlayerId.Player1 && locationName == "L_ge05_soldier18_chatter")
		{
			MissionChatter(Portrait.GE_Rifleman, "ge05_soldier18", 0, 2, MissionVoiceMode.Normal);
			DisableLocation(locationName);
		}
		
		if (unit.state.player == PlayerId.Player1 && locationName == "L_Factory_Action_4_b_activate")
		{
			EnableUnitGroupTargeting("G_Factory_Action_4_b", true);
		}
		
		if (!infantryHallTriggered)
			if (unit.state.player == PlayerId.Player1 && locationName == "L_Factory_InfantryTrigger")//Factory3
				triggerInfantryHall();
		
		
		if (unit.unitGroup)
		{
			if (unit.state.player == PlayerId.Player3)
			{
				// A Player3 unit of any group reaching either second reinforcement location hands
				// actualReinforcement to Player1 and stops the entering unit's whole group. pzIV
				// tanks in that group drop their passengers. Both locations are then disabled, so
				// this happens once.
				if(locationName == "L_Player1_Reinforcement_2_left" || locationName == "L_Player1_Reinforcement_2_right")
				{
					SetPlayerForUnitGroup(actualReinforcement.name, PlayerId.Player1);
					foreach (var u in unit.unitGroup.units)
						u.ExecuteCommand(new UnitCommand(UnitCommandType.Stop));
					// The loop runs from the end of the list down to index 0.
					for (int i = unit.unitGroup.units.Count - 1; i >= 0; i--)
					{
						if (unit.unitGroup.units[i].prototype == pzIV)
							unit.unitGroup.units[i].crewManager.UnloadPassengers(null);
					}
					MissionChatter(Portrait.GE_Commander, "ge05_cmdr04", 0, 2, MissionVoiceMode.Normal);
					DisableLocation("L_Player1_Reinforcement_2_left");
					DisableLocation("L_Player1_Reinforcement_2_right");
				}
			}
		}

		if (unit.unitGroup)
		{
			// Only the two named reinforcement groups are handled here. Each is recorded as
			// actualReinforcement and handed to Player1, and the line that plays here lets
			// OnChatterEnded place a minimap marker on its first unit.
			if (unit.state.player == PlayerId.Player3
			    && locationName == "L_Player1_Reinforcement")
	        {
	            if (unit.unitGroup.name == "G_player1_Reinforcement_Infantry_1")
	            {
	            	actualReinforcement = unit.unitGroup;
	                MissionChatter(Portrait.GE_Commander, "ge05_cmdr05", 0, 2, MissionVoiceMode.Normal);
				    SetPlayerForUnitGroup("G_player1_Reinforcement_Infantry_1", PlayerId.Player1);
	            }   
	            if (unit.unitGroup.name == "G_player1_Reinforcement_Armoured_1")
	            {
	            	actualReinforcement = unit.unitGroup;
	                MissionChatter(Portrait.GE_Commander, "ge05_cmdr04", 0, 2, MissionVoiceMode.Normal);
	 				SetPlayerForUnitGroup("G_player1_Reinforcement_Armoured_1", PlayerId.Player1);
	            }
	        }
        }
		
        
		// Asking for artillery support closes off the three go-around locations, so the go-around
		// chatter can no longer be started.
		if (locationName == "L_Ask_Artillery_Support_1" && unit.state.player == PlayerId.Player1)
		{
			MissionChatter(Portrait.GE_Rifleman, "ge05_soldier04", 0, 2, MissionVoiceMode.Normal);
			DisableLocation(locationName);
			
			DisableLocation("L_Ask_Go_Around_1");
			DisableLocation("L_Ask_Go_Around_2");
			DisableLocation("L_GoneAround");
		}
		
		if (locationName == "L_GoneAround" && unit.state.player == PlayerId.Player1)
		{
			DisableLocation("L_Ask_Go_Around_1");
			DisableLocation("L_Ask_Go_Around_2");
			DisableLocation("L_GoneAround");
		}
		
		// Matches both Ask_Go_Around locations by substring. Starting goAroundCounter at 0 makes
		// the chatter play five ticks later.
		if(locationName.Contains("Ask_Go_Around") && unit.state.player == PlayerId.Player1)
		{
			DisableLocation("L_Ask_Go_Around_1");
			DisableLocation("L_Ask_Go_Around_2");
			DisableLocation("L_GoneAround");
			
			goAroundCounter = 0; 
		}
		
		if (locationName == "L_MineField_Warning_1" && unit.state.player == PlayerId.Player1)
		{
			DisableLocation(locationName);
			// The warning is only spoken while the minefield group still has active units. The
			// location is disabled either way, so a cleared field stays silent.
			if (GetUnitGroup("G_Mines_Obj1_Left").GetActiveUnitCount() > 0)
				MissionChatter(Portrait.GE_Rifleman, "ge05_soldier02", 0, 2, MissionVoiceMode.Normal);
		}
		
		if (locationName == "L_MineField_Warning_2" && unit.state.player == PlayerId.Player1)
		{
			DisableLocation(locationName);
			if (GetUnitGroup("G_Mines_Obj1_Right").GetActiveUnitCount() > 0)
				MissionChatter(Portrait.GE_Rifleman, "ge05_soldier03", 0, 2, MissionVoiceMode.Normal);
		}

		// The first Player1 entry into any Factory_2_SpawnTrigger location makes both factory 2
		// halves targetable and widens the entrance defence to a radius of 100. factoryWarning
		// makes the commander's factory warning play only for whichever factory is reached first.
		if (!factory_2_Triggered)
			if(unit.state.player == PlayerId.Player1 && locationName.Contains("Factory_2_SpawnTrigger") )
			{
				factory_2_Triggered = true;
				if (!factoryWarning)
				{
					factoryWarning = true;
					MissionChatter(Portrait.GE_Commander, "ge05_cmdr10",0,2, MissionVoiceMode.Normal);
				} 		
				foreach (UnitGroup ug in factory2FirstHalf)
					ug.EnableTargeting(true);
				
				foreach (UnitGroup ug in factory2SecondHalf)
					ug.EnableTargeting(true);
				
				DisableLocation("L_Factory_2_SpawnTrigger_1");
				DisableLocation("L_Factory_2_SpawnTrigger_2");
				DisableLocation("L_Factory_2_SpawnTrigger_3");
	
				GetUnitGroup("G_Def_Obj1_IndustrialAreaEntrance").defenseRadius = 100;
			}

		if (!factory_1_Triggered)
			if (unit.state.player == PlayerId.Player1 && locationName.Contains("Factory_1_Entrance") )
			{
				factory_1_Triggered = true;
				if (!factoryWarning)
				{
					factoryWarning = true;
					MissionChatter(Portrait.GE_Commander, "ge05_cmdr10",0,2, MissionVoiceMode.Normal);
				} 		
			}

		if (unit.state.player == PlayerId.Player1)
			if (locationName == "L_Volga_Trigger")
			{
				if (!volga_Triggered)
				{
					volga_Triggered = true;
					MissionChatter(Portrait.GE_Rifleman, "ge05_soldier17", 0, 2, MissionVoiceMode.Normal);
				}
				// The soldier line plays once, on the first entry. Only in weather stage 5 does
				// the location also move to stage 6 and switch itself off, so earlier entries
				// leave it active.
				if (weatherState == 5)
				{
					weatherState = 6;
					ChangeToNextWeather(40);
					DisableLocation(locationName);
				}
			}



		if (!factory1Action_1_Triggered)
			if (unit.state.player == PlayerId.Player1 && locationName == "L_Factory_1_ActionTrigger_1")
			{
				factory1Action_1_Triggered = true;
				
				EnableUnitGroupTargeting("G_Factory_Action_1_a", true);
				EnableUnitGroupTargeting("G_Factory_Action_1_b", true);

				AttackMoveToLocation("G_Factory_Action_1_a", "L_Action_1_Target");
				AttackMoveToLocation("G_Factory_Action_1_b", "L_Action_1_Target");
				DisableLocation(locationName);
			}
		
		if (!factory1Action_2_Triggered)
			if (unit.state.player == PlayerId.Player1 && locationName == "L_Factory_1_ActionTrigger_2")
			{
				factory1Action_2_Triggered = true;
				
				EnableUnitGroupTargeting("G_Factory_Action_2_a", true);
				EnableUnitGroupTargeting("G_Factory_Action_2_b", true);

				AttackMoveToLocation("G_Factory_Action_2_a", "L_Action_2_Target");
				AttackMoveToLocation("G_Factory_Action_2_b", "L_Action_2_Target");
				DisableLocation(locationName);
			}

		// Unlike actions 1 and 2, these branches do not check their flag first. The location is
		// still disabled after the first run.
		if (unit.state.player == PlayerId.Player1)
			if (locationName == "L_Factory_1_ActionTrigger_3")
			{
				factory1Action_3_Triggered = true;
				
				EnableUnitGroupTargeting("G_Factory_Action_3_a", true);
				EnableUnitGroupTargeting("G_Factory_Action_3_b", true);

				var ug = GetUnitGroup("G_TNT");
				// Only units with the tnt prototype in G_TNT are detonated. action3Timer = 0 then
				// starts the attack paths on the next tick.
				for (int i = ug.units.Count-1; i >= 0; i--)
				{
					if (ug.units[i].prototype == tnt)
						ug.units[i].ExecuteCommand(new UnitCommand(UnitCommandType.DetonateTNT));
				}
				action3Timer = 0;
				DisableLocation(locationName);
			}
			
		if (unit.state.player == PlayerId.Player1)
			if (locationName == "L_Factory_1_ActionTrigger_4")
			{
				factory1Action_4_Triggered = true;
				
				EnableUnitGroupTargeting("G_Factory_Action_4_a", true);
				EnableUnitGroupTargeting("G_Factory_Action_4_b", true);

				AttackMoveToLocation("G_Factory_Action_4_a", "L_Action_4_Target");
				AttackMoveToLocation("G_Factory_Action_4_b", "L_Action_4_Target");
				DisableLocation(locationName);
			}

		// Widening the entrance defence is skipped once that group is wiped out.
		if (unit.state.player == PlayerId.Player1 && locationName == "L_Factory_1_Entrance_a")
		{
			factory_1_Triggered = true;
			var def = GetUnitGroup("G_Def_Obj1_IndustrialAreaEntrance");
			if (!def.isWipedOut)
				def.defenseRadius = 100;
			DisableLocation(locationName);
		}
		
		// Entering through entrance b starts actions 1 and 2 together. Action 1 attacks toward the
		// entrance itself rather than its usual target.
		if (unit.state.player == PlayerId.Player1 && locationName == "L_Factory_1_Entrance_b")
		{
			factory_1_Triggered = true;
			factory1Action_1_Triggered = true;
			EnableUnitGroupTargeting("G_Factory_Action_1_a", true);
			EnableUnitGroupTargeting("G_Factory_Action_1_b", true);
			AttackMoveToLocation("G_Factory_Action_1_a", "L_Factory_1_Entrance_b");
			AttackMoveToLocation("G_Factory_Action_1_b", "L_Factory_1_Entrance_b");
			factory1Action_2_Triggered = true;
			EnableUnitGroupTargeting("G_Factory_Action_2_a", true);
			EnableUnitGroupTargeting("G_Factory_Action_2_b", true);
			AttackMoveToLocation("G_Factory_Action_2_a", "L_Action_2_Target");
			AttackMoveToLocation("G_Factory_Action_2_b", "L_Action_2_Target");
			var def = GetUnitGroup("G_Def_Obj1_IndustrialAreaEntrance");
			if (!def.isWipedOut)
				def.defenseRadius = 100;
			DisableLocation(locationName);
		}

		// This always opens the hall fight first, so the disable test here depends only on action
		// 4. On an entry made before action 4 has started, the location stays active and the later
		// block starts action 4; the next entry then disables it.
		if (unit.state.player == PlayerId.Player1 && locationName == "L_Factory_1_Entrance_d")
		{
			triggerInfantryHall();
			if(factory1Action_4_Triggered && infantryHallTriggered)
				DisableLocation("L_Factory_1_Entrance_d");
		}
			
		// Entrance c starts actions 3 and 4 without the TNT or the attack paths. It also raises
		// maxHelpToCall on group 3_a to 2 and gives each of its suRifle units one extra grenade.
		if (!factory1Action_3_Triggered)
			if (unit.state.player == PlayerId.Player1 && locationName == "L_Factory_1_Entrance_c")
			{
				factory_1_Triggered = true;
				
				factory1Action_3_Triggered = true;
				var unitGroupFirst = GetUnitGroup("G_Factory_Action_3_a");
				var unitGroupSecond = GetUnitGroup("G_Factory_Action_3_b");
				
				unitGroupFirst.EnableTargeting(true);
				unitGroupSecond.EnableTargeting(true);
				
				unitGroupFirst.maxHelpToCall = 2;
				foreach (var unit2 in unitGroupFirst.units)
					if (unit2.prototype == suRifle)
						unit2.state.resources.grenade++;
				
				factory1Action_4_Triggered = true;
				EnableUnitGroupTargeting("G_Factory_Action_4_a", true);
				EnableUnitGroupTargeting("G_Factory_Action_4_b", true);
				
				DisableLocation("L_Factory_1_Entrance_c");
				
			}

		// Runs only if action 4 has not started yet. That includes the first entry handled just
		// above, which cannot set the flag.
		if (!factory1Action_4_Triggered)
			if (unit.state.player == PlayerId.Player1 && locationName == "L_Factory_1_Entrance_d")
			{
				factory_1_Triggered = true;
				
				factory1Action_3_Triggered = true;
				EnableUnitGroupTargeting("G_Factory_Action_3_a", true);
				EnableUnitGroupTargeting("G_Factory_Action_3_b", true);
				
				factory1Action_4_Triggered = true;
				var unitGroupFirst = GetUnitGroup("G_Factory_Action_3_a");
				unitGroupFirst.maxHelpToCall = 3;
				unitGroupFirst.EnableTargeting(true);
				EnableUnitGroupTargeting("G_Factory_Action_4_b", true);
				
				DisableLocation("L_Factory_1_Entrance_c");
				
			}

		// When more than three Player1 units stand in L_RescueTeamCount, every Russian reserve
		// unit's health is set to 0.6. That reserve then moves on the prisoners, and the German
		// reserve moves to the warning location. Once russianReserveAction is set, this branch is
		// skipped.
		if (!rescueChatter && !russianReserveAction)
		{
			if (unit.state.player == PlayerId.Player1 && locationName == "L_RescueTeamCount")
			{
				int a = GetPlayerUnitCount(PlayerId.Player1, "L_RescueTeamCount");
				if (a > 3)
				{
					MissionChatter(Portrait.GE_Rifleman, "ge05_soldier14", 0, 2, MissionVoiceMode.Normal);
					rescueChatter = true;
					foreach(var unitik in infantry_reserve_russian.units)
					{
						unitik.state.hp = 0.6f;
					}
					AttackMoveToLocation(infantry_reserve_russian.name, "L_Prisoners");
					AttackMoveToLocation(infantry_reserve_german.name, "L_Prisoners_warning");
					russianReserveAction = true;
				}	
			}
		}
	}

	/// <summary>
	/// Each wiped group is removed from the list that holds it. Emptying both halves of a factory
	/// adds one to factoriesCleared, whichever half loses its last group. Example: factory 2 with
	/// two groups in each half adds 1 on the fourth wipe.
	/// </summary>
	internal override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		// Clearing factory 1 through its first half also opens the hall fight if needed and
		// disables factory 1's entry and activation locations. Clearing it through the second half
		// only opens the hall fight.
		if (factory1FirstHalf.Contains(wipedGroup))
		{
			factory1FirstHalf.Remove(wipedGroup);
			if (factory1FirstHalf.Count <= 0 && factory1SecondHalf.Count <= 0)
			{
				factoriesCleared++;
				if (!infantryHallTriggered)
					triggerInfantryHall();
				DisableLocation("L_Factory_Action_4_b_activate");
				DisableLocation("L_Factory_1_Entrance_a");
				DisableLocation("L_Factory_1_Entrance_b");
				DisableLocation("L_Factory_1_Entrance_c");
				DisableLocation("L_Factory_1_Entrance_d");
			}
		}
		
		if (factory1SecondHalf.Contains(wipedGroup))
		{
			factory1SecondHalf.Remove(wipedGroup);
			if (factory1FirstHalf.Count <= 0 && factory1SecondHalf.Count <= 0)
			{
				factoriesCleared++;
				if (!infantryHallTriggered)
					triggerInfantryHall();
			}	
		}
		
		
		if (factory2FirstHalf.Contains(wipedGroup))
		{
			factory2FirstHalf.Remove(wipedGroup);
			if (factory2FirstHalf.Count <= 0 && factory2SecondHalf.Count <= 0)
			{
				factoriesCleared++;
			}
		}
		
		if (factory2SecondHalf.Contains(wipedGroup))
		{
			factory2SecondHalf.Remove(wipedGroup);
			if (factory2FirstHalf.Count <= 0 && factory2SecondHalf.Count <= 0)
			{
				factoriesCleared++;
			}	
		}
		
		// Losing Right_1 sends Right_3 to L_Volga_Right. Once every right-side group is gone, the
		// right trench groups are set to Coward surrender courage and unloaded standing. The left
		// side does the same for its trenches, without the extra move.
		if (volgaRight.Contains(wipedGroup))
		{
			if (wipedGroup.name == "G_Def_Volga_Right_1")
			{
				AttackMoveToLocation("G_Def_Volga_Right_3", "L_Volga_Right");	
			}

			
			volgaRight.Remove(wipedGroup);
			if (volgaRight.Count <= 0)
			{
				GetUnitGroup("G_T_R_1").surrenderCourage = UnitGroup.CourageLevel.Coward;
				GetUnitGroup("G_T_R_2").surrenderCourage = UnitGroup.CourageLevel.Coward;
				GetUnitGroup("G_T_R_3").surrenderCourage = UnitGroup.CourageLevel.Coward;
				
				GetUnitByName("Trench_Volga_Right_1").crewManager.UnloadAllUnit(null, UnitState.Stance.Standing);
				GetUnitByName("Trench_Volga_Right_2").crewManager.UnloadAllUnit(null, UnitState.Stance.Standing);
				GetUnitByName("Trench_Volga_Right_3").crewManager.UnloadAllUnit(null, UnitState.Stance.Standing);

			}
		}
		
		if (volgaLeft.Contains(wipedGroup))
		{
			volgaLeft.Remove(wipedGroup);
			if (volgaLeft.Count <= 0)
			{
				GetUnitGroup("G_T_L_1").surrenderCourage = UnitGroup.CourageLevel.Coward;
				GetUnitGroup("G_T_L_2").surrenderCourage = UnitGroup.CourageLevel.Coward;
				GetUnitGroup("G_T_L_3").surrenderCourage = UnitGroup.CourageLevel.Coward;
				
				GetUnitByName("Trench_Volga_Left_1").crewManager.UnloadAllUnit(null, UnitState.Stance.Standing);
				GetUnitByName("Trench_Volga_Left_2").crewManager.UnloadAllUnit(null, UnitState.Stance.Standing);
				GetUnitByName("Trench_Volga_Left_3").crewManager.UnloadAllUnit(null, UnitState.Stance.Standing);
			}
		}
	}

	internal override void OnChatterEnded()
	{
		// Reacts to whichever line finished last. Several lines played earlier in this class lead
		// here, for example cmdr02 from the tick counter, cmdr04 and cmdr05 from reinforcements,
		// and cmdr16 from triggerInfantryHall.
		string lastChatter = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
		if (lastChatter == "ge05_cmdr02")
		{
			CreateObjective<GE05_Obj1>("ge05_obj01");
			// StuG IIIB units in the core group are switched to defensive behaviour after being
			// handed to Player1.
			SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
			MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = true;
			
			foreach (var unit in GetUnitGroup("G_player1_Core").units)
				if (unit.prototype == stugIIIB)
					unit.state.behaviour = UnitState.Behaviour.Defensive;
		}
		if (lastChatter == "ge05_cmdr04")
		{
			// The marker goes on the first unit of the group, and only while the group still has
			// active units. Clearing actualReinforcement afterwards means a repeated cmdr04 or
			// cmdr05 line places no second marker.
			if (actualReinforcement != null && actualReinforcement.GetActiveUnitCount() > 0)
			{
				SendMinimapWarning(MinimapWarningType.Reinforcement, actualReinforcement.units[0].ServerPosition);
				actualReinforcement = null;
			}
		}
		if (lastChatter == "ge05_cmdr05")
		{
			if (actualReinforcement != null && actualReinforcement.GetActiveUnitCount() > 0)
			{
				SendMinimapWarning(MinimapWarningType.Reinforcement, actualReinforcement.units[0].ServerPosition);
				actualReinforcement = null;
			}
		}
		if (lastChatter == "ge05_soldier02")
		{
			SendMinimapWarning(MinimapWarningType.Normal, "L_MineField_Warning_1");
		}
		if (lastChatter == "ge05_soldier03")
		{
			SendMinimapWarning(MinimapWarningType.Normal, "L_MineField_Warning_2");
		}
		if (lastChatter == "ge05_cmdr09")
		{
			CreateObjective<GE05_Obj2>("ge05_obj02");
			CreateObjective<GE05_Obj3>("ge05_obj03");
		}
		if (lastChatter == "ge05_cmdr14")
		{
			MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
		}
		if (lastChatter == "ge05_cmdr16")
		{
			// Objective 4 receives the German hall strength from OnStart minus infantryHallDead.
			CreateObjective<GE05_Obj4>("ge05_obj04", infantryHallMax - infantryHallDead);
		}
		if (lastChatter == "cmd_generic06")
		{
			SetAirSupport(PlayerId.Player1, AircraftType.HeavyBomber, 2, 2);
		}
		if (lastChatter == "ge05_cmdr17")
		{
			Defeat();
		}
		if (lastChatter == "ge05_soldier08")
		{
			// Once soldier08 ends, all three German hall groups pass to Player1 and
			// playerSavedAllies is set.
			SetPlayerForUnitGroup(infantry_reserve_german.name, PlayerId.Player1);
			SetPlayerForUnitGroup(infantry_fighting_german.name, PlayerId.Player1);
			SetPlayerForUnitGroup("G_German_Suffering", PlayerId.Player1);
			playerSavedAllies = true;
		}
	}
}
