/*
 * Scripts a mission in which Player2 is the only German player and the others are Allied, then
 * feeds German convoys in on a fixed tick schedule. OnServerUpdate turns every 20 server updates
 * into one mission tick and spawns units from four prototype arrays, each array gated by its own
 * countdown. The first objective starts the main convoy through createTimer, and finishing the
 * tank convoy starts the west one. OnUnitEnteredLocation and OnUnitGotInCombat recognise those
 * spawned units by array index and send them to parking spots or positions, while OnChatterEnded
 * opens the first objective and applies defeat.
 */
using UnityEngine;

public class AL06 : Mission
{
	public UnitPrototype geRifle;

	public UnitPrototype geSmg;

	public UnitPrototype geMg;

	public UnitPrototype geRocket;

	public UnitPrototype geMedic;

	public UnitPrototype geOfficer;

	public UnitPrototype usRifle;

	public UnitPrototype usMg;

	public UnitPrototype usRocket;

	public UnitPrototype usMedic;

	public UnitPrototype[] convoy;

	public UnitPrototype[] tankConvoy;

	public UnitPrototype[] westConvoy;

	public UnitPrototype[] eastConvoy;

	/// <summary>
	/// OnServerUpdate fills these slot by slot from the matching prototype array, so entries past
	/// the current index are still null. The handlers compare a unit against fixed indices, and a
	/// unit that matches none is tested against every index in its chain. That means convoy needs
	/// at least 16 entries, tankConvoy 7, westConvoy 12 and eastConvoy 11.
	/// </summary>
	internal ServerUnit[] convoyMember;

	internal ServerUnit[] tankConvoyMember;

	internal ServerUnit[] westConvoyMember;

	internal ServerUnit[] eastConvoyMember;

	internal int armorAlive = 6;

	internal ServerUnit reconGuy;

	internal ServerUnit eastHq;

	/// <summary>
	/// Set to 1 to make AL06_Obj1 delete itself on its next check; that objective puts it back to
	/// 0.
	/// </summary>
	internal int hideObj;

	/// <summary>
	/// Spawn countdown for the main convoy, with tankCreateTimer and eastCreateTimer below and the
	/// private westCreateTimer working the same way. At 0 it is idle. A positive value grows by one
	/// per tick, and a unit spawns once it passes 5 (8 for west and east). It then restarts at 1,
	/// or drops to 0 when the array is used up.
	/// </summary>
	internal int createTimer;

	internal int tankCreateTimer;

	internal int eastCreateTimer;

	internal bool senseShots = true;

	internal bool senseWest = true;

	internal bool senseEast = true;

	internal int eastToWipe = 1;

	internal int westToWipe = 1;

	internal ulong serverFrameCount;

	internal ulong missionTimerSec;

	internal int armorDead;

	/// <summary>
	/// Per-truck parking state for convoy trucks 0 to 6, with c0 and c1 among the private fields
	/// below. 0 means not yet triggered, 1 means ordered to its L_truckParking spot after combat,
	/// and 2 means arrived and unloaded. Each step happens once.
	/// </summary>
	internal int c2ToPark;

	internal int c3ToPark;

	internal int c4ToPark;

	internal int c5ToPark;

	internal int c6ToPark;

	internal bool missionFailed;

	internal const int CreateDelay = 5;

	/// <summary>
	/// 0 before the sergeant's opening line, 1 once it has been started, 2 after AL06_Obj1 has been
	/// created in OnChatterEnded.
	/// </summary>
	private int startState;

	private const int LongCreateDelay = 8;

	/// <summary>
	/// Ensures GE_towingTruck is unhitched only once, on its first arrival at L_reserveBase.
	/// </summary>
	private bool unhitched;

	/// <summary>
	/// Set by whichever retreat or wipe-out event for G_alone comes first, so G_platoon1 is
	/// released only once.
	/// </summary>
	private bool aloneGroupRepelled;

	private int westCreateTimer;

	private int c0ToPark;

	private int c1ToPark;

	/// <summary>
	/// Next prototype to spawn in each array; each index only grows, by one per spawn.
	/// </summary>
	private int convoyIndex;

	private int tcIndex;

	private int westIndex;

	private int eastIndex;

	private ulong obj1StartSec;

	internal override void OnStart()
	{
		year = 1944;
		month = 12;
		secondStarThreshold = 20800;
		thirdStarThreshold = 24600;
		// Counted in mission ticks, and missionTimerSec is already 1 after the first tick. With a
		// titleDelaySec of 6, the opening chatter fires on tick 10.
		obj1StartSec = MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 4;
		// Every convoy unit below is created for Player2, the German Team2 player.
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player4, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player5, TeamId.Team1);
		SetPlayerNation(PlayerId.Player1, Nation.Allied);
		SetPlayerNation(PlayerId.Player2, Nation.German);
		SetPlayerNation(PlayerId.Player3, Nation.Allied);
		SetPlayerNation(PlayerId.Player4, Nation.Allied);
		SetPlayerNation(PlayerId.Player5, Nation.Allied);
		// Member arrays get the same lengths as the prototype arrays, so index i always refers to
		// the unit built from prototype i.
		convoyMember = new ServerUnit[convoy.Length];
		tankConvoyMember = new ServerUnit[tankConvoy.Length];
		westConvoyMember = new ServerUnit[westConvoy.Length];
		eastConvoyMember = new ServerUnit[eastConvoy.Length];
		SetAirSupport(PlayerId.Player3, AircraftType.Recon, 10, 10);
		SetAirSupport(PlayerId.Player4, AircraftType.Recon, 10, 10);
		SetAirSupport(PlayerId.Player5, AircraftType.Recon, 10, 10);
		reconGuy = GetUnitByName("US_reconSoldier");
		eastHq = GetUnitByName("Field_HQ_east");
		MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();
		// Every listed group goes to Player3, and G_reserve starts hidden.
		SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);
		SetPlayerForUnitGroup("G_rightMain", PlayerId.Player3);
		SetPlayerForUnitGroup("G_rightTanks", PlayerId.Player3);
		SetPlayerForUnitGroup("G_rightInfantry", PlayerId.Player3);
		SetPlayerForUnitGroup("G_main_left", PlayerId.Player3);
		SetPlayerForUnitGroup("G_leftTanks", PlayerId.Player3);
		SetPlayerForUnitGroup("G_leftInfantry", PlayerId.Player3);
		ShowUnitGroup("G_reserve", show: false);
	}

	protected override void OnServerUpdate()
	{
		// Every 20th call advances the mission clock by one tick. The counter is then reset to 0,
		// which AL06_Obj1 relies on in its own modulo test.
		serverFrameCount++;
		if (serverFrameCount % 20 != 0L)
		{
			return;
		}
		serverFrameCount = 0uL;
		missionTimerSec++;
		// Tested for equality, not >=, so the opening chatter fires exactly once.
		if (missionTimerSec == obj1StartSec)
		{
			startState = 1;
			MissionChatter(Portrait.US_Sergeant, "al06_sgt01", 0f, 2f, MissionVoiceMode.Normal);
		}
		// Starting from 1, createTimer runs 2, 3, 4, 5, 6 over five ticks and spawns at 6, giving
		// one unit every five ticks. AL06_Obj1 sets it to 5, so the first unit appears on the very
		// next tick.
		if (0 < createTimer)
		{
			createTimer++;
		}
		if (5 < createTimer)
		{
			convoyMember[convoyIndex] = CreateUnit(convoy[convoyIndex], "L_outerStart", PlayerId.Player2);
			convoyMember[convoyIndex].state.behaviour = UnitState.Behaviour.Defensive;
			// Trucks 0 to 6 each get a Defensive rifleman; these are the same indices the parking
			// logic in OnUnitGotInCombat and OnUnitEnteredLocation handles.
			if (convoyIndex <= 6)
			{
				ServerUnit serverUnit = CreateUnit(geRifle, "L_outerStart", PlayerId.Player2);
				serverUnit.state.behaviour = UnitState.Behaviour.Defensive;
				LoadUnit(serverUnit, convoyMember[convoyIndex]);
			}
			// Vehicles 10 to 15 are the ones later split into their own G_obj6 groups at the
			// detour sensors.
			if (10 <= convoyIndex && convoyIndex <= 15)
			{
				convoyMember[convoyIndex].state.isImmuneToCritical = true;
			}
			if (convoyIndex == 11 && GetCurrentChallenge() == ChallengeType.First)
			{
				convoyMember[11].crewManager.SetEliteCrew(elite: true);
				convoyMember[11].state.resources.repairkit = true;
			}
			if (convoyIndex == 13 && GetCurrentChallenge() == ChallengeType.First)
			{
				convoyMember[13].crewManager.SetEliteCrew(elite: true);
				convoyMember[13].state.resources.repairkit = true;
			}
			// Vehicle 15 carries four infantry whose behaviour, unlike the trucks' riflemen, is
			// left unchanged.
			if (convoyIndex == 15)
			{
				ServerUnit serverUnit = CreateUnit(geRifle, "L_outerStart", PlayerId.Player2);
				LoadUnit(serverUnit, convoyMember[15]);
				serverUnit = CreateUnit(geRifle, "L_outerStart", PlayerId.Player2);
				LoadUnit(serverUnit, convoyMember[15]);
				serverUnit = CreateUnit(geSmg, "L_outerStart", PlayerId.Player2);
				LoadUnit(serverUnit, convoyMember[15]);
				serverUnit = CreateUnit(geRocket, "L_outerStart", PlayerId.Player2);
				LoadUnit(serverUnit, convoyMember[15]);
			}
			MoveOnPath(convoyMember[convoyIndex], "PathMain", MoveMode.EdgeWalk);
			convoyIndex++;
			// Dropping to 0 after the last prototype halts the main convoy for good.
			createTimer = ((convoyIndex < convoy.Length) ? 1 : 0);
		}
		// The tank column uses the same five-tick cadence while tankCreateTimer is positive.
		if (0 < tankCreateTimer)
		{
			tankCreateTimer++;
		}
		if (5 < tankCreateTimer)
		{
			tankConvoyMember[tcIndex] = CreateUnit(tankConvoy[tcIndex], "L_outerStart", PlayerId.Player2);
			tankConvoyMember[tcIndex].state.behaviour = UnitState.Behaviour.Defensive;
			// Tank-column units are invulnerable and belong to G_wave1, and the first five spawn
			// with hatches open.
			tankConvoyMember[tcIndex].state.isInvulnerable = true;
			SetUnitGroup(tankConvoyMember[tcIndex], "G_wave1");
			if (tcIndex <= 4)
			{
				tankConvoyMember[tcIndex].state.hatchOpened = true;
			}
			if (tcIndex == 0 && GetCurrentChallenge() == ChallengeType.First)
			{
				tankConvoyMember[0].crewManager.SetEliteCrew(elite: true);
				tankConvoyMember[0].state.resources.repairkit = true;
			}
			if (tcIndex == 1 && GetCurrentChallenge() == ChallengeType.First)
			{
				tankConvoyMember[1].crewManager.SetEliteCrew(elite: true);
				tankConvoyMember[1].state.resources.repairkit = true;
			}
			// Vehicle 5 carries a six-man squad, and each rider is also put in G_wave1 so the
			// whole load belongs to the wave.
			if (tcIndex == 5)
			{
				ServerUnit serverUnit = CreateUnit(geOfficer, "L_outerStart", PlayerId.Player2);
				SetUnitGroup(serverUnit, "G_wave1");
				LoadUnit(serverUnit, tankConvoyMember[5]);
				serverUnit = CreateUnit(geSmg, "L_outerStart", PlayerId.Player2);
				SetUnitGroup(serverUnit, "G_wave1");
				LoadUnit(serverUnit, tankConvoyMember[5]);
				serverUnit = CreateUnit(geMg, "L_outerStart", PlayerId.Player2);
				SetUnitGroup(serverUnit, "G_wave1");
				LoadUnit(serverUnit, tankConvoyMember[5]);
				serverUnit = CreateUnit(geSmg, "L_outerStart", PlayerId.Player2);
				SetUnitGroup(serverUnit, "G_wave1");
				LoadUnit(serverUnit, tankConvoyMember[5]);
				serverUnit = CreateUnit(geRocket, "L_outerStart", PlayerId.Player2);
				SetUnitGroup(serverUnit, "G_wave1");
				LoadUnit(serverUnit, tankConvoyMember[5]);
				serverUnit = CreateUnit(geMedic, "L_outerStart", PlayerId.Player2);
				SetUnitGroup(serverUnit, "G_wave1");
				LoadUnit(serverUnit, tankConvoyMember[5]);
			}
			MoveOnPath(tankConvoyMember[tcIndex], "PathTankConvoy", MoveMode.EdgeWalk);
			tcIndex++;
			// Finishing the tank column starts the west column. westCreateTimer is set to 1, and
			// because the west increment below runs in this same tick it reaches 2 at once. The
			// first west unit therefore spawns seven ticks later, and the rest every eight.
			if (tcIndex < tankConvoy.Length)
			{
				tankCreateTimer = 1;
			}
			else
			{
				tankCreateTimer = 0;
				westCreateTimer = 1;
			}
		}
		if (0 < westCreateTimer)
		{
			westCreateTimer++;
		}
		if (8 < westCreateTimer)
		{
			westConvoyMember[westIndex] = CreateUnit(westConvoy[westIndex], "L_outerStart", PlayerId.Player2);
			westConvoyMember[westIndex].state.behaviour = UnitState.Behaviour.Defensive;
			westConvoyMember[westIndex].state.isInvulnerable = true;
			SetUnitGroup(westConvoyMember[westIndex], "G_obj9wStart");
			// StartConvoyOnPath is issued only once, when the first unit exists. Later units are
			// just added to G_obj9wStart and get no path order here.
			if (westIndex == 0)
			{
				StartConvoyOnPath("G_obj9wStart", "PathWest", 6f, MoveMode.EdgeWalk, ConvoyOptions.ValidateContainerGroup);
				if (GetCurrentChallenge() == ChallengeType.First)
				{
					westConvoyMember[0].crewManager.SetEliteCrew(elite: true);
					westConvoyMember[0].state.resources.repairkit = true;
				}
			}
			if (westIndex == 1 && GetCurrentChallenge() == ChallengeType.First)
			{
				westConvoyMember[1].crewManager.SetEliteCrew(elite: true);
				westConvoyMember[1].state.resources.repairkit = true;
			}
			if (westIndex == 2 && GetCurrentChallenge() == ChallengeType.First)
			{
				westConvoyMember[2].crewManager.SetEliteCrew(elite: true);
				westConvoyMember[2].state.resources.repairkit = true;
			}
			westIndex++;
			westCreateTimer = ((westIndex < westConvoy.Length) ? 1 : 0);
		}
		if (0 < eastCreateTimer)
		{
			eastCreateTimer++;
		}
		if (8 < eastCreateTimer)
		{
			eastConvoyMember[eastIndex] = CreateUnit(eastConvoy[eastIndex], "L_outerStart", PlayerId.Player2);
			eastConvoyMember[eastIndex].state.behaviour = UnitState.Behaviour.Defensive;
			eastConvoyMember[eastIndex].state.isInvulnerable = true;
			SetUnitGroup(eastConvoyMember[eastIndex], "G_obj9eStart");
			// As in the west column, only the first unit starts the group convoy, here on
			// PathEast. Under ChallengeType.First, units 0, 2, 3 and 6 get elite crews.
			if (eastIndex == 0)
			{
				StartConvoyOnPath("G_obj9eStart", "PathEast", 6f, MoveMode.EdgeWalk, ConvoyOptions.ValidateContainerGroup);
				if (GetCurrentChallenge() == ChallengeType.First)
				{
					eastConvoyMember[0].crewManager.SetEliteCrew(elite: true);
					eastConvoyMember[0].state.resources.repairkit = true;
				}
			}
			if (eastIndex == 2 && GetCurrentChallenge() == ChallengeType.First)
			{
				eastConvoyMember[2].crewManager.SetEliteCrew(elite: true);
				eastConvoyMember[2].state.resources.repairkit = true;
			}
			if (eastIndex == 3 && GetCurrentChallenge() == ChallengeType.First)
			{
				eastConvoyMember[3].crewManager.SetEliteCrew(elite: true);
				eastConvoyMember[3].state.resources.repairkit = true;
			}
			if (eastIndex == 6 && GetCurrentChallenge() == ChallengeType.First)
			{
				eastConvoyMember[6].crewManager.SetEliteCrew(elite: true);
				eastConvoyMember[6].state.resources.repairkit = true;
			}
			eastIndex++;
			eastCreateTimer = ((eastIndex < eastConvoy.Length) ? 1 : 0);
		}
	}

	internal override void OnUnitEnteredLocation(string location, ServerUnit unit)
	{
		// The detour sensors split vehicles 10 to 15 out of the main convoy, each into its own
		// G_obj6 group with its own parking base location. Only the first call passes
		// MoveMode.Normal explicitly.
		if (location == "L_detourSensor2")
		{
			if (unit == convoyMember[10])
			{
				SetUnitGroup(unit, "G_obj6_tank1");
				SetBaseLocation("G_obj6_tank1", "L_armorParking1", MoveMode.Normal);
			}
			else if (unit == convoyMember[11])
			{
				SetUnitGroup(unit, "G_obj6_tank2");
				SetBaseLocation("G_obj6_tank2", "L_armorParking2");
			}
			else if (unit == convoyMember[12])
			{
				SetUnitGroup(unit, "G_obj6_tank3");
				SetBaseLocation("G_obj6_tank3", "L_armorParking3");
			}
		}
		else if (location == "L_detourSensor3")
		{
			if (unit == convoyMember[13])
			{
				SetUnitGroup(unit, "G_obj6_tank4");
				SetBaseLocation("G_obj6_tank4", "L_armorParking4");
			}
			else if (unit == convoyMember[14])
			{
				SetUnitGroup(unit, "G_obj6_tank5");
				SetBaseLocation("G_obj6_tank5", "L_armorParking5");
			}
			else if (unit == convoyMember[15])
			{
				SetUnitGroup(unit, "G_obj6_tank6");
				SetBaseLocation("G_obj6_tank6", "L_armorParking6");
			}
		}
		else if (location == "L_tcSensor")
		{
			if (unit == tankConvoyMember[0])
			{
				MoveToLocation(unit, "L_tcTigerII");
			}
			else if (unit == tankConvoyMember[1])
			{
				MoveToLocation(unit, "L_tcVehicle1");
			}
			else if (unit == tankConvoyMember[2])
			{
				MoveToLocation(unit, "L_tcVehicle2");
			}
			else if (unit == tankConvoyMember[3])
			{
				MoveToLocation(unit, "L_tcVehicle3");
			}
			else if (unit == tankConvoyMember[4])
			{
				MoveToLocation(unit, "L_tcVehicle4");
			}
			else if (unit == tankConvoyMember[5])
			{
				MoveToLocation(unit, "L_tcVehicle5");
			}
			else if (unit == tankConvoyMember[6])
			{
				MoveToLocation(unit, "L_tcVehicle6");
			}
		}
		else if (location == "L_convoyEnd")
		{
			// Any Player2 unit reaching the end of the route is removed, whichever convoy it came
			// from.
			if (unit.state.player == PlayerId.Player2)
			{
				RemoveUnit(unit);
			}
		}
		else if (location == "L_westSensor")
		{
			// Clearing senseWest turns the whole west sensor off. While it is on, each west unit
			// moves from G_obj9wStart to G_obj9west and goes to its own slot, and the lead unit
			// also calls a recon flight for Player4.
			if (!senseWest)
			{
				return;
			}
			if (unit == westConvoyMember[0])
			{
				SetUnitGroup(unit, "G_obj9west");
				MoveToLocation(unit, "L_wcTigerII");
				CallAirStrike(AircraftType.Recon, "L_west_air_recon", PlayerId.Player4);
			}
			else if (unit == westConvoyMember[1])
			{
				SetUnitGroup(unit, "G_obj9west");
				MoveToLocation(unit, "L_wcPanther1");
			}
			else if (unit == westConvoyMember[2])
			{
				SetUnitGroup(unit, "G_obj9west");
				MoveToLocation(unit, "L_wcPanther2");
			}
			else if (unit == westConvoyMember[3])
			{
				SetUnitGroup(unit, "G_obj9west");
				MoveToLocation(unit, "L_wcVehicleID3");
			}
			else if (unit == westConvoyMember[4])
			{
				SetUnitGroup(unit, "G_obj9west");
				MoveToLocation(unit, "L_wcVehicleID4");
			}
			else if (unit == westConvoyMember[5])
			{
				SetUnitGroup(unit, "G_obj9west");
				MoveToLocation(unit, "L_wcVehicleID5");
			}
			else if (unit == westConvoyMember[6])
			{
				SetUnitGroup(unit, "G_obj9west");
				MoveToLocation(unit, "L_wcVehicleID6");
			}
			else if (unit == westConvoyMember[7])
			{
				SetUnitGroup(unit, "G_obj9west");
				MoveToLocation(unit, "L_wcVehicleID7");
			}
			else if (unit == westConvoyMember[8])
			{
				SetUnitGroup(unit, "G_obj9west");
				MoveToLocation(unit, "L_wcVehicleID8");
			}
			else if (unit == westConvoyMember[9])
			{
				SetUnitGroup(unit, "G_obj9west");
				MoveToLocation(unit, "L_wcVehicleID9");
			}
			else if (unit == westConvoyMember[10])
			{
				SetUnitGroup(unit, "G_obj9west");
				MoveToLocation(unit, "L_wcVehicleID10");
			}
			else if (unit == westConvoyMember[11])
			{
				SetUnitGroup(unit, "G_obj9west");
				MoveToLocation(unit, "L_wcVehicleID11");
			}
		}
		else if (location == "L_eastSensor")
		{
			// Besides senseEast, the unit must still be in G_obj9eStart. A match moves it to
			// G_obj9east, so each east unit is handled at most once even if it re-enters the
			// sensor. The lead unit calls recon for Player3.
			if (!senseEast || !(unit.unitGroup != null) || !(unit.unitGroup.name == "G_obj9eStart"))
			{
				return;
			}
			if (unit == eastConvoyMember[0])
			{
				SetUnitGroup(unit, "G_obj9east");
				MoveToLocation(unit, "L_ecTigerII");
				CallAirStrike(AircraftType.Recon, "L_east_air_recon", PlayerId.Player3);
			}
			else if (unit == eastConvoyMember[1])
			{
				SetUnitGroup(unit, "G_obj9east");
				MoveToLocation(unit, "L_ecUnitID1");
			}
			else if (unit == eastConvoyMember[2])
			{
				SetUnitGroup(unit, "G_obj9east");
				MoveToLocation(unit, "L_ecUnitID2");
			}
			else if (unit == eastConvoyMember[3])
			{
				SetUnitGroup(unit, "G_obj9east");
				MoveToLocation(unit, "L_ecUnitID3");
			}
			else if (unit == eastConvoyMember[4])
			{
				SetUnitGroup(unit, "G_obj9east");
				MoveToLocation(unit, "L_ecUnitID4");
			}
			else if (unit == eastConvoyMember[5])
			{
				SetUnitGroup(unit, "G_obj9east");
				MoveToLocation(unit, "L_ecUnitID5");
			}
			else if (unit == eastConvoyMember[6])
			{
				SetUnitGroup(unit, "G_obj9east");
				MoveToLocation(unit, "L_ecUnitID6");
			}
			else if (unit == eastConvoyMember[7])
			{
				SetUnitGroup(unit, "G_obj9east");
				MoveToLocation(unit, "L_ecUnitID7");
			}
			else if (unit == eastConvoyMember[8])
			{
				SetUnitGroup(unit, "G_obj9east");
				MoveToLocation(unit, "L_ecUnitID8");
			}
			else if (unit == eastConvoyMember[9])
			{
				SetUnitGroup(unit, "G_obj9east");
				MoveToLocation(unit, "L_ecUnitID9");
			}
			else if (unit == eastConvoyMember[10])
			{
				SetUnitGroup(unit, "G_obj9east");
				MoveToLocation(unit, "L_ecUnitID10");
			}
		}
		else if (location == "L_truckParking0" && c0ToPark == 1 && unit == convoyMember[0])
		{
			c0ToPark = 2;
			UnloadPassengers(convoyMember[0]);
		}
		else if (location == "L_truckParking1" && c1ToPark == 1 && unit == convoyMember[1])
		{
			c1ToPark = 2;
			UnloadPassengers(convoyMember[1]);
		}
		else if (location == "L_truckParking2" && c2ToPark == 1 && unit == convoyMember[2])
		{
			c2ToPark = 2;
			UnloadPassengers(convoyMember[2]);
		}
		else if (location == "L_truckParking3" && c3ToPark == 1 && unit == convoyMember[3])
		{
			c3ToPark = 2;
			UnloadPassengers(convoyMember[3]);
		}
		else if (location == "L_truckParking4" && c4ToPark == 1 && unit == convoyMember[4])
		{
			c4ToPark = 2;
			UnloadPassengers(convoyMember[4]);
		}
		else if (location == "L_truckParking5" && c5ToPark == 1 && unit == convoyMember[5])
		{
			c5ToPark = 2;
			UnloadPassengers(convoyMember[5]);
		}
		else if (location == "L_truckParking6" && c6ToPark == 1 && unit == convoyMember[6])
		{
			c6ToPark = 2;
			UnloadPassengers(convoyMember[6]);
		}
		else if (!unhitched && location == "L_reserveBase" && unit.name == "GE_towingTruck")
		{
			unhitched = true;
			UnHitch(GetUnitByName("GE_towingTruck"));
		}
	}

	internal override void OnUnitGotInCombat(ServerUnit unit)
	{
		// Only combat by a unit whose ownerUnit is one of convoy trucks 0 to 6 counts, and only
		// while senseShots is on.
		if (!senseShots || unit.ownerUnit == null)
		{
			return;
		}
		// First parking step: a truck still at state 0 is marked 1 and sent to its own parking
		// spot. The else-if chain handles at most one truck per event and skips trucks already
		// past state 0.
		if (c0ToPark == 0 && unit.ownerUnit == convoyMember[0])
		{
			c0ToPark = 1;
			MoveToLocation(unit.ownerUnit, "L_truckParking0");
		}
		else if (c1ToPark == 0 && unit.ownerUnit == convoyMember[1])
		{
			c1ToPark = 1;
			MoveToLocation(unit.ownerUnit, "L_truckParking1");
		}
		else if (c2ToPark == 0 && unit.ownerUnit == convoyMember[2])
		{
			c2ToPark = 1;
			MoveToLocation(unit.ownerUnit, "L_truckParking2");
		}
		else if (c3ToPark == 0 && unit.ownerUnit == convoyMember[3])
		{
			c3ToPark = 1;
			MoveToLocation(unit.ownerUnit, "L_truckParking3");
		}
		else if (c4ToPark == 0 && unit.ownerUnit == convoyMember[4])
		{
			c4ToPark = 1;
			MoveToLocation(unit.ownerUnit, "L_truckParking4");
		}
		else if (c5ToPark == 0 && unit.ownerUnit == convoyMember[5])
		{
			c5ToPark = 1;
			MoveToLocation(unit.ownerUnit, "L_truckParking5");
		}
		else if (c6ToPark == 0 && unit.ownerUnit == convoyMember[6])
		{
			c6ToPark = 1;
			MoveToLocation(unit.ownerUnit, "L_truckParking6");
		}
	}

	/// <summary>
	/// Retreat and wipe-out of G_alone run identical code. The shared flag makes whichever event
	/// comes first release G_platoon1 as a freelancer toward L_forestEdge, and turns the other into
	/// a no-op.
	/// </summary>
	internal override void OnUnitGroupRetreated(UnitGroup eventGroup)
	{
		if (!aloneGroupRepelled && eventGroup == GetUnitGroup("G_alone"))
		{
			aloneGroupRepelled = true;
			ChangeUnitGroupType("G_platoon1", UnitGroup.UnitGroupType.Freelancer);
			AttackMoveToLocation("G_platoon1", "L_forestEdge");
		}
	}

	internal override void OnUnitGroupWipedOut(UnitGroup eventGroup)
	{
		if (!aloneGroupRepelled && eventGroup == GetUnitGroup("G_alone"))
		{
			aloneGroupRepelled = true;
			ChangeUnitGroupType("G_platoon1", UnitGroup.UnitGroupType.Freelancer);
			AttackMoveToLocation("G_platoon1", "L_forestEdge");
		}
	}

	/// <summary>
	/// Runs when any chatter ends. The first end after the opening line creates AL06_Obj1. Defeat
	/// is applied only when a chatter ends while missionFailed is set.
	/// </summary>
	internal override void OnChatterEnded()
	{
		if (startState == 1)
		{
			startState = 2;
			CreateObjective<AL06_Obj1>("al06_obj01");
		}
		if (missionFailed)
		{
			Defeat();
		}
	}
}
