/*
 * Runs the mission as a set of engine callbacks. OnStart places and garrisons units, hitches a
 * gun, stores the pontoon units, cuts resources in the First challenge, and starts patrols, a
 * tractor loop and two timers. OnServerUpdate counts frames and, every 20th frame, steps an intro
 * countdown and then a mission tick counter, which starts the briefing chatter. When that chatter
 * ends, OnChatterEnded creates GE02_Obj1 and hands the core group to Player1. The other callbacks
 * fire one-shot tutorials, hand reinforcements from Player3 to Player1 and script the French smoke
 * retreats, while GE02_Obj1 reads and sets the bridge detector dummy state here.
 */
using UnityEngine;
using System.Collections.Generic;
using Kite;

public class GE02 : Mission
{
	/////////////////////////////////////////////////////////////////////////////
	//
	// ENUMS
	//

	/////////////////////////////////////////////////////////////////////////////
	//
	// STRUCTS
	//

	/////////////////////////////////////////////////////////////////////////////
	//
	// VARIABLES
	//
	
	internal ulong serverFrameCount = 0;
	/// <summary>
	/// Counts 20-frame ticks, but only after animationFadingTime reaches zero; the briefing starts
	/// at 3, and reinforcement 2 copies it into tutorialTowArrived.
	/// </summary>
	internal ulong missionTimerSec = 0;

	internal bool bridgeComplete = false;

	/// <summary>
	/// Intro countdown in 20-frame ticks: the pontoons hide when it drops to 4, the core group
	/// moves at 3, and missionTimerSec only runs once it is 0.
	/// </summary>
	int animationFadingTime = 5;
	/// <summary>
	/// Lets ActivateBridgeDetectorDummies and DeactivateBridgeDetectorDummies act only on a change
	/// of state; GE02_Obj1 reads it through IsDetectorDummiesActivated.
	/// </summary>
	private bool bridgeDetectorDummiesActivated = false;

	/// <summary>
	/// Reinforcement group whose arrival chatter is still pending: set on entering
	/// L_Reinforcement_1, used and cleared to null in OnChatterEnded.
	/// </summary>
	internal UnitGroup actualReinforcement = null;

	/// <summary>
	/// Each access looks up the singleton again rather than caching it.
	/// </summary>
	GameLogic Game => MonoBehaviourSingleton<GameLogic>.instance;
	MissionHelper missionHelper => MonoBehaviourSingleton<MissionHelper>.instance;
	SkillSystem skillSystem => MonoBehaviourSingleton<SkillSystem>.instance;
	MissionTest missionTest => MonoBehaviourSingleton<MissionTest>.instance;


	// Europe Allies units
	public UnitPrototype germanRepairVehicle;

	// units
	ServerUnit TractorGuy;

	/// <summary>
	/// Filled in OnStart from the PontoonSouth and PontoonNorth groups.
	/// </summary>
	internal List<ServerUnit> pontoonSouth;
	internal List<ServerUnit> pontoonNorth;

	// Smokes
	internal ServerUnit obj2RetreatSmoke_1;
	internal ServerUnit obj2RetreatSmoke_2;
	/// <summary>
	/// One-shot guards so each smoke retreat script in OnUnitGotInCombat runs only once.
	/// </summary>
	bool obj2Smoke_1_Triggered = false;
	bool obj2Smoke_2_Triggered = false;

	internal ServerUnit obj2BunkerSouth;
	internal ServerUnit obj2BunkerNorth;

	internal ServerUnit obj3BunkerSouth;
	internal ServerUnit obj3BunkerNorth;
	internal ServerUnit obj3MainBunker;

	// repair
	internal ServerUnit retreatTank;

	/// <summary>
	/// Mirrors the last value passed to OnSetControllerMode.
	/// </summary>
	internal bool isControllerUsed = false;
	internal bool tutorialTowing = false;
	internal bool tutorialPontoon = false;
	internal bool tutorialTrench = false;
	internal bool tutorialEnteringBuilding = false;
	/// <summary>
	/// Number of active units at start whose prototype is germanRepairVehicle.
	/// </summary>
	internal int originalNumberOfRepairVehicles = 0;

	// Tractor guy
	public UnitPrototype tractor;
	public UnitPrototype fr_crew;

	// formation
	internal bool formationUsed = false;

	// towing
	internal ulong tutorialTowArrived = 0;

	// aircraft
	int aircraftSent = 0;
	public UnitPrototype germanTacBomber;

	// ammo & fuel
	bool ammoTutorialStarted = false;
	bool fuelTutorialStarted = false;

	/////////////////////////////////////////////////////////////////////////////
	//
	// FUNCTIONS
	//

	void reduceAmmoForUnit(ServerUnit unit)
	{
		// Each ammo kind the prototype has capacity for gets its own random value between 0.15 and
		// 0.2; kinds with zero capacity keep their value.
		float min = 0.15f;
		float max = 0.2f;
		// A value is drawn before every check, so each unit advances the seeded sequence four
		// times whatever ammo it carries.
		float resAmmo = ServerRandom.Range(min, max);
		if (unit.prototype.ammoAP > 0) unit.state.resources.ammoAP = resAmmo;
		resAmmo = ServerRandom.Range(min, max);
		if (unit.prototype.ammoHE > 0) unit.state.resources.ammoHE = resAmmo;
		resAmmo = ServerRandom.Range(min, max);
		if (unit.prototype.ammoBullet > 0) unit.state.resources.ammoBullet = resAmmo;

		resAmmo = ServerRandom.Range(min, max);
		if (unit.prototype.supply.ammo > 0) unit.state.resources.supply.ammo = resAmmo;
	}

	internal override void OnStart()
	{
		year = 1940;
		month = 4;

		secondStarThreshold = 8000;
		thirdStarThreshold = 12000;

		// The lists must exist before the pontoon loops below add to them.
		pontoonNorth = new List<ServerUnit>();
		pontoonSouth = new List<ServerUnit>();
	
		// Switched back on in OnChatterEnded when the briefing chatter ends.
		missionHelper.playerDefeatEnabled = false;

		// Player3 shares Team1 with Player1; the core, support, tank and reinforcement groups
		// start under Player3 and are passed to Player1 later.
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1); // german
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2); // allied
		SetPlayerTeam(PlayerId.Player3, TeamId.Team1); // german

		SetPlayerNation(PlayerId.Player1, Nation.German); // german
		SetPlayerNation(PlayerId.Player2, Nation.Allied); // allied
		SetPlayerNation(PlayerId.Player3, Nation.German); // german

		SetPlayerCountry(PlayerId.Player1, Country.Germany);
		SetPlayerCountry(PlayerId.Player2, Country.France);
		SetPlayerCountry(PlayerId.Player3, Country.Germany);

		TractorGuy = GetUnitByName("TractorGuy");
		retreatTank = GetUnitGroup("G_obj1_mainRoad_1").GetUnitByName("retreatTank");
	
		UnitGroup unitGroup = GetUnitGroup("G_obj1_mainRoad_1");
		// TeleportTrailer places the gun on the tractor; GE02_Obj1 unhitches it when this group
		// retreats.
		Hitch(unitGroup.GetUnitByName("Tractor"), unitGroup.GetUnitByName("FR_75mm_CanoneDe75"), HitchOptions.TeleportTrailer);

		obj2RetreatSmoke_1 = GetUnitGroup("G_obj2_retreatGroup").GetUnitByName("FR_retreatSmoke_1");
		obj2RetreatSmoke_2 = GetUnitGroup("G_obj2_retreatGroup_2").GetUnitByName("FR_smokeGuy_1");

		obj2BunkerSouth = GetUnitGroup("G_obj1c_southBunker").GetUnitByName("obj2BunkerSouth");
		obj2BunkerNorth = GetUnitGroup("G_obj1c_northBunker").GetUnitByName("obj2BunkerNorth");

		obj3BunkerSouth = GetUnitGroup("G_obj2_southbunker_1").GetUnitByName("obj3SouthBunker");
		obj3BunkerNorth = GetUnitGroup("G_obj2_northbunker_2").GetUnitByName("obj3NorthBunker");
		obj3MainBunker = GetUnitByName("obj3MainBunker");

		// Places groups inside trenches and village houses so these start garrisoned.
		TeleportGroupInUnit("G_obj2_trench_mid", GetUnitByName("Trench_obj2_middle"));

		TeleportGroupInUnit("G_obj2_centralVillage_house_1", GetUnitByName("obj2_targetHouse_1"));
		TeleportGroupInUnit("G_obj2_centralVillage_house_2", GetUnitByName("obj2_targetHouse_2"));
		TeleportGroupInUnit("G_obj2_centralVillage_house_3", GetUnitByName("obj2_targetHouse_3"));

		TeleportGroupInUnit("G_obj2_trench_south_1", GetUnitByName("Trench_obj2_south_1"));

		foreach (ServerUnit unit in GetUnitGroup("PontoonSouth").units)
		{
			pontoonSouth.Add(unit);
		}

		foreach (ServerUnit unit in GetUnitGroup("PontoonNorth").units)
		{
			pontoonNorth.Add(unit);
		}

		// Hardcore
		// Decrease ammo, supply
		if (GetCurrentChallenge() == ChallengeType.First)
		{
			// A fixed seed makes the challenge-mode ammo cuts the same on every run.
			ServerRandom.SetSeed(0);
			foreach (ServerUnit unit in Game.activeServerUnits)
			{
				// German units
				if (unit.state.player == PlayerId.Player1 && !unit.IsNeutralTarget())
				{
					reduceAmmoForUnit(unit);
					if (unit.IsGroundVehicle())
					{
						foreach (ServerUnit crew in unit.crewManager.units)
						{
							reduceAmmoForUnit(crew);
						}
					}
				}
			}
		}
		// Outside the First challenge, groups whose name contains "challangeMode" (spelled as it
		// stands) are hidden.
		if (GetCurrentChallenge() != ChallengeType.First)
		{
			foreach (UnitGroup group in Game.unitGroups.Values)
			{
				if (group.name.Contains("challangeMode")) group.ShowUnitGroup(false);
			}
		}



		// The retreat-bridge group stays untargetable and invulnerable until
		// ActivateBridgeDetectorDummies or the ge02_cmdr04 chatter in GE02_Obj1 releases it.
		GetUnitGroup("G_obj2_retreatBridge").EnableTargeting(false);
		foreach (ServerUnit unit in GetUnitGroup("G_obj2_retreatBridge").units)
		{
			unit.state.isInvulnerable = true;
		}
		
		foreach (ServerUnit sUnit in Game.activeServerUnits)
		{
			if (sUnit.prototype == germanRepairVehicle)
			{
				originalNumberOfRepairVehicles++;
			}
		}

		// Game logic
		skillSystem.InitSkills();

		// These groups start under Player3; the core goes to Player1 after the briefing, and
		// reinforcements go when they reach L_Reinforcement_1.
		SetPlayerForUnitGroup("G_player1_Reinforcement_1", PlayerId.Player3);
		SetPlayerForUnitGroup("G_player1_Reinforcement_2", PlayerId.Player3);
		SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);
		SetPlayerForUnitGroup("G_player1_Support", PlayerId.Player3);
		SetPlayerForUnitGroup("G_player1_Tank", PlayerId.Player3);

		GetUnitGroup("G_player1_Reinforcement_1").ShowUnitGroup(false);
		GetUnitGroup("G_player1_Reinforcement_2").ShowUnitGroup(false);

		if (GetCurrentChallenge() == ChallengeType.First)
		{
			ServerUnit supplyDepo = GetUnitByName("Supply_depo_1");
			// Scales the depot's current ammo, e.g. 1000 becomes 50 here and 200 for the second
			// depot.
			supplyDepo.state.resources.supply.ammo *= 0.05f;
			supplyDepo = GetUnitByName("Supply_depo_2");
			supplyDepo.state.resources.supply.ammo *= 0.20f;
		}

		AttackMoveOnPath("G_obj1_patrol_1", "P_obj1_patrol_1", MoveMode.Patrol);
		AttackMoveOnPath("G_obj1_patrol_2", "P_patrol_3", MoveMode.Patrol);
		AttackMoveOnPath("G_obj1_patrol_3", "P_patrol_4", MoveMode.Patrol);
		AttackMoveOnPath("G_obj1_patrol_4", "P_patrol_5", MoveMode.Patrol);

		// OnTractorMoveDone respawns the tractor and restarts this path each time it finishes,
		// forming an endless loop.
		MoveOnPath(TractorGuy, "P_tractorPath", MoveMode.Normal, OnTractorMoveDone);

		GetUnitGroup("G_seeingPoint").ShowUnitGroup(false);

		// Hardcore-level formation tutorial - and KEB
		missionHelper.EnableServerEvent(TutorialServerEventType.FormationUsed);
		// The formation popup appears after 60 s unless a FormationUsed event arrives first; the
		// first bomber run comes after 15 s.
		StartTimer("formation", 60f);
		StartTimer("sendRandomAircraft", 15f);
	}

	override internal void OnTimerEnded(string name)
	{
		// Hardcore-level formation tutorial
		if (!formationUsed && name == "formation")
		{
			missionHelper.StartTutorialPopup("FormationMidcore", "ge02_formation");
		}
		// KEB
		if (name == "sendRandomAircraft")
		{
			// The first firing sends the three-plane formation; after that, aircraftSent is
			// nonzero, so later firings send one bomber across the map.
			if (aircraftSent == 0)
			{
				SendAircraftFormation();
			}
			else
			{
				// The spawn point (x 445) and target (x -460) share one random y, so the bomber
				// flies straight along x.
				int yPos = ServerRandom.Range(-180, 175);
				Vec2 dir = new Vec2(445, yPos);
				Vec2 target = new Vec2(-460, yPos);
				Quaternion formationBomberRotation = GetLocation("L_AircraftRotation").rotation;

				// Spawn bomber and send it to a target
				ServerUnit aircraft = CreateUnit(germanTacBomber, dir, formationBomberRotation, PlayerId.Player3);
				SendBomberToPos(aircraft, target);

			}
			// Time before next bomber attack can be played
			StartTimer("sendRandomAircraft", 75f);
		}
	}

	/// <summary>
	/// Issues an internal move; its completion delegate removes the aircraft, so each bomber leaves
	/// the game once it reaches targetPos.
	/// </summary>
	void SendBomberToPos(ServerUnit aircraft, Vec2 targetPos)
	{
		UnitCommand command = new UnitCommand(UnitCommandType.MoveToPoint);
		command.targetPoint = targetPos;
		command.flags = CommandFlags.Internal;
		command.CompletionDelegate += (executor, command2) => { RemoveUnit(executor); };
		aircraft.ExecuteCommand(command, true);
		aircraftSent++;
	}

	void SendAircraftFormation()
	{
		// Spawns at L_formationAircraftLoc_1 to _3; an exception for one plane is logged and the
		// loop goes on to the next.
		for (int i = 1; i <= 3; ++i)
		{
			try
			{
				// Spawn aircraft and send it to target
				ServerUnit aircraft = CreateUnit(germanTacBomber, "L_formationAircraftLoc_" + i, PlayerId.Player3);
				Location targetLoc = GetLocation("L_formationAircraftTargetLoc_" + i);
				SendBomberToPos(aircraft, targetLoc.position);
			}
			catch (System.Exception e)
			{
				Debug.LogError("Invalid parameters: CallAirStrike() " + e);
			}
			// Counts on top of the count in SendBomberToPos, and also for a plane that failed to
			// spawn.
			aircraftSent++;
		}
	}

	void OnTractorMoveDone(ServerUnit unit, UnitCommand cmd)
	{
		// An abandoned tractor stops the loop; otherwise a new tractor and crew for Player2
		// replace it and drive the same path with this same callback.
		if (unit.IsAbandoned()) return;
		RemoveUnit(unit);
		ServerUnit newTractor = CreateUnit(tractor, "L_TractorStart", PlayerId.Player2);
		ServerUnit crew = CreateUnit(fr_crew, "L_TractorStart", PlayerId.Player2);
		TeleportUnitInUnit(crew, newTractor);

		MoveOnPath(newTractor, "P_tractorPath", MoveMode.Normal, OnTractorMoveDone);
	}

	protected override void OnServerUpdate()
	{
		// The counter is reset to 0 whenever it hits a multiple of 20, so it cycles from 0 to 19.
		serverFrameCount++;

		if (serverFrameCount % 20 == 0)
		{
			serverFrameCount = 0;

			// Trace: ticks 1 to 5 take the countdown from 5 to 0 (hiding pontoons at 4, moving the
			// core at 3); ticks 6, 7 and 8 raise missionTimerSec to 1, 2 and 3.
			if (animationFadingTime > 0)
			{
				animationFadingTime--;

				if (animationFadingTime == 4)
				{
					GetUnitGroup("PontoonSouth").ShowUnitGroup(false);
					GetUnitGroup("PontoonNorth").ShowUnitGroup(false);
				}

				if (animationFadingTime == 3)
				{
					MoveToLocation("G_player1_Core", "L_PlayerStartZone_target", MoveMode.Directional | MoveMode.EdgeWalk, null, -1);
				}
			}
			else
			{
				missionTimerSec++;
			}

			// missionTimerSec rises every tick after the countdown, so it equals 3 for one tick
			// only and the briefing plays once.
			if (missionTimerSec == 3)
			{
				MissionChatter(Portrait.GE_Commander, "GE02_BriefingObj01", 0f, 2.0f);
			}
		}
	}

	/// <summary>
	/// Ammo and fuel tutorials run in two steps: the server event shows a popup and sets a flag,
	/// and the next popup end starts the tutorial and clears the flag.
	/// </summary>
	internal override void OnTutorialEvent(TutorialType type)
	{
		if (type == TutorialType.TutorialPopupEnded && ammoTutorialStarted)
		{
			ammoTutorialStarted = false;
			missionHelper.StartTutorial(TutorialType.AmmoLowHardcore);
		}

		if (type == TutorialType.TutorialPopupEnded && fuelTutorialStarted)
		{
			fuelTutorialStarted = false;
			missionHelper.StartTutorial(TutorialType.FuelLowHardcore);
		}
	}

	/// <summary>
	/// Each matched event is disabled at once so its tutorial fires once. Suffering, ammo and fuel
	/// events match only Player1 units, help projectiles only Player2 units, and FormationUsed
	/// matches for any unit.
	/// </summary>
	internal override void OnTutorialServerEvent(TutorialServerEventType type, ServerUnit unit)
	{
		if (type == TutorialServerEventType.SufferingStarted && unit.state.player == PlayerId.Player1)
		{
			missionHelper.DisableServerEvent(TutorialServerEventType.SufferingStarted);
			missionHelper.StartTutorial(TutorialType.SufferingHardcore);
		}

		if (type == TutorialServerEventType.HelpProjectileShot && unit.state.player == PlayerId.Player2)
		{
			missionHelper.DisableServerEvent(TutorialServerEventType.HelpProjectileShot);
			missionHelper.StartTutorial(TutorialType.RedFlairWarningGameplay);
		}

		if (type == TutorialServerEventType.AmmoLow && unit.state.player == PlayerId.Player1)
		{
			missionHelper.DisableServerEvent(TutorialServerEventType.AmmoLow);
			missionHelper.StartTutorialPopup("AmmoLowHardcore", "gen_ge_resource");
			ammoTutorialStarted = true;
		}

		if (type == TutorialServerEventType.FuelLow && unit.state.player == PlayerId.Player1)
		{
			missionHelper.DisableServerEvent(TutorialServerEventType.FuelLow);
			missionHelper.StartTutorialPopup("FuelLowHardcore", "gen_ge_resource");
			fuelTutorialStarted = true;
		}
		// Hardcore-level formation tutorial
		if (type == TutorialServerEventType.FormationUsed)
		{
			formationUsed = true;
		}

	}

	internal override void OnSetControllerMode(bool state)
	{
		isControllerUsed = state;
	}

	

	internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (locationName == "L_HouseTutorial" && unit.state.player == PlayerId.Player1)
		{
			DisableLocation("L_HouseTutorial");
			missionHelper.StartTutorial(TutorialType.SendSoldierIntoHouseMidcore);
		}

		// Any location whose name contains "denseForestTutorial" starts the tutorial; afterwards
		// _2 and _3 are disabled.
		if (unit.state.player == PlayerId.Player1 && locationName.Contains("denseForestTutorial"))
		{
			missionHelper.StartTutorial(TutorialType.DenseForestHardcore);
			// Disable other Location
			DisableLocation("L_denseForestTutorial_2");
			DisableLocation("L_denseForestTutorial_3");
		}
		// The whole group moves to Player1 here, so later members entering no longer pass the
		// Player3 test; the chatter code chosen selects the branch in OnChatterEnded.
		if (unit.state.player == PlayerId.Player3 && 
			unit.unitGroup && 
			unit.unitGroup.name == "G_player1_Reinforcement_1" &&
			locationName == "L_Reinforcement_1")
		{
			SetPlayerForUnitGroup(unit.unitGroup.name, PlayerId.Player1);
			MissionChatter(Portrait.GE_Commander, "cmd_reinf");
			actualReinforcement = unit.unitGroup;
		}
		if (unit.state.player == PlayerId.Player3 && 
			unit.unitGroup && 
			unit.unitGroup.name == "G_player1_Reinforcement_2" &&
			locationName == "L_Reinforcement_1")
		{
			SetPlayerForUnitGroup(unit.unitGroup.name, PlayerId.Player1);
			MissionChatter(Portrait.GE_Commander, "ge02_cmdr03");
			actualReinforcement = unit.unitGroup;
			tutorialTowArrived = missionTimerSec;
		}
	}

	internal override void OnUnitEnteredBuilding(ServerUnit buildingUnit, ServerUnit enteringUnit)
	{
		// tutorial
		if (tutorialEnteringBuilding == false && enteringUnit.state.player == PlayerId.Player1)
		{
			tutorialEnteringBuilding = true;
			missionHelper.StartTutorial(TutorialType.ExitBuildingMidcore);
		}
	}

	internal override void OnUnitGotInCombat(ServerUnit unit)
	{
		// tutorials
		if (tutorialTrench == false && unit.ownerUnit != null && unit.ownerUnit.GetUnitType() == UnitType.Trench)
		{
			tutorialTrench = true;
			missionHelper.StartTutorial(TutorialType.TrenchMidcore);
		}


		// The first Player2 member of this group in combat loads the others into
		// Trench_obj2_south_2. The smoke unit queues a smoke grenade at L_obj2_smokeTarget_1, then
		// loads into the same trench.
		if (!obj2Smoke_1_Triggered &&  unit.unitGroup && unit.state.player == PlayerId.Player2 && unit.unitGroup.name == "G_obj2_retreatGroup")
		{
			obj2Smoke_1_Triggered = true;
			// Load units into trench
			ServerUnit trenchToEnter = GetUnitByName("Trench_obj2_south_2");
			foreach (ServerUnit sUnit in unit.unitGroup.units)
			{
				if (sUnit != obj2RetreatSmoke_1) LoadUnit(sUnit, trenchToEnter);
			}
			// Make CS-G07 smoke.
			UnitCommand aCmd = new UnitCommand(UnitCommandType.AttackGroundWithSmokeGrenade, GetLocation("L_obj2_smokeTarget_1").position, 0f);
			aCmd.flags = CommandFlags.QueueCommand;
			obj2RetreatSmoke_1.ExecuteCommand(aCmd);
			// Enter trench.
			aCmd = new UnitCommand(UnitCommandType.LoadUnit, trenchToEnter);
			aCmd.flags = CommandFlags.QueueCommand;
			obj2RetreatSmoke_1.ExecuteCommand(aCmd);
		}

		if (!obj2Smoke_2_Triggered &&  unit.unitGroup && unit.state.player == PlayerId.Player2 && unit.unitGroup.name == "G_obj2_retreatGroup_2")
		{
			obj2Smoke_2_Triggered = true;
			// Load units into house
			ServerUnit smokeHouse = GetUnitByName("FrenchHouse01_SmokeRetreat_2");
			// If the house is missing, nobody is loaded, but the smoke grenade is still thrown.
			if (smokeHouse != null)
			{
				foreach (ServerUnit sUnit in unit.unitGroup.units)
				{
					if (sUnit != obj2RetreatSmoke_2) LoadUnit(sUnit, smokeHouse);
				}
			}
			// Make CS-G07 smoke.
			UnitCommand aCmd = new UnitCommand(UnitCommandType.AttackGroundWithSmokeGrenade, GetLocation("L_obj2_smokeTarget_2").position, 0f);
			aCmd.flags = CommandFlags.QueueCommand;
			obj2RetreatSmoke_2.ExecuteCommand(aCmd);

			// Enter smoke house if created
			if (smokeHouse != null)
			{
				aCmd = new UnitCommand(UnitCommandType.LoadUnit, smokeHouse);
				aCmd.flags = CommandFlags.QueueCommand;
				obj2RetreatSmoke_2.ExecuteCommand(aCmd);
			}
		}
	}

	/// <summary>
	/// The first call shows G_seeingPoint and makes the retreat-bridge units vulnerable; later
	/// calls do nothing until a deactivation.
	/// </summary>
	internal void ActivateBridgeDetectorDummies()
	{
		if (bridgeDetectorDummiesActivated == false)
		{
			GetUnitGroup("G_seeingPoint").ShowUnitGroup(true);
			bridgeDetectorDummiesActivated = true;

			UnitGroup unitGroup = GetUnitGroup("G_obj2_retreatBridge");
			if (unitGroup != null)
			{
				foreach (ServerUnit sUnit in unitGroup.units)
				{
					sUnit.state.isInvulnerable = false;
				}
			}
		}
	}

	internal void DeactivateBridgeDetectorDummies()
	{
		if (bridgeDetectorDummiesActivated == true)
		{
			UnitGroup unitGroup = GetUnitGroup("G_seeingPoint");
			// Removes from the end backwards, so that removals shortening units do not skip
			// entries.
			for (int i = unitGroup.units.Count - 1; i >= 0; --i)
			{
				RemoveUnit(unitGroup.units[i]);
			}
			bridgeDetectorDummiesActivated = false;
		}
	}

	internal bool IsDetectorDummiesActivated()
	{
		return bridgeDetectorDummiesActivated;
	}

	internal override void OnChatterEnded()
	{
		string chatterCode = missionHelper.lastChatter.chatterCode;
		
		// Briefing end: creates the first objective, gives the core to Player1 and re-enables
		// defeat; with the Support general it also starts the towing tutorial.
		if (chatterCode == "GE02_BriefingObj01")
		{
			CreateObjective<GE02_Obj1>("ge02_obj01");
			SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
			missionHelper.playerDefeatEnabled = true;

			if (MetaGameSingleton<PlayerProfile>.instance.GetSelectedGeneral() == GeneralType.Support)
			{
				missionHelper.StartTutorial(TutorialType.TowingMidcore, false, 20.0f);
				tutorialTowing = true;
			}
		}
		if (chatterCode == "cmd_reinf")
		{
			if (actualReinforcement != null && !actualReinforcement.isWipedOut)
			{
				// Points the warning at the first remaining unit; this is guarded by the
				// not-wiped-out check.
				SendMinimapWarning(MinimapWarningType.Reinforcement, actualReinforcement.units[0].ServerPosition);
			}
			// Mission test
			if (Game.autotestEnabled)
			{
				missionTest.OnReinforcementArrived(actualReinforcement);
			}
			// Cleared so the next reinforcement chatter starts from a fresh group.
			actualReinforcement = null;
		}
		if (chatterCode == "ge02_cmdr03")
		{
			if (actualReinforcement != null && !actualReinforcement.isWipedOut)
			{
				SendMinimapWarning(MinimapWarningType.Reinforcement, actualReinforcement.units[0].ServerPosition);
			}
			// Mission test
			if (Game.autotestEnabled)
			{
				missionTest.OnReinforcementArrived(actualReinforcement);
			}
			actualReinforcement = null;
		}
	}
}
