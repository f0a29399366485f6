/*
 * Runs a mission objective in which the player searches marked spots on the map for missing
 * friendly squads. On start it prepares the map. It reveals and weakens Player2 patrols,
 * unfortifies friendly light tanks so a timer can later drive armor off the map, and loads
 * friendly infantry into buildings. It also dispatches reinforcement trucks and spawns four hidden
 * Player3 squads at some of the Examine markers. Every 20 server frames each player unit is
 * checked against the markers: within 50 units a squad is revealed, and within 15 the marker is
 * consumed and any squad there is handed to Player1. spawnDictionary holds the squads still
 * unfound, and when it empties the objective succeeds and a chatter sequence leads into the next
 * objective.
 */
using UnityEngine;
using Kite;
using System.Collections.Generic;
using System.Linq;

[System.Serializable]
public class Addon3_FI02_Mannerheim_OBJ2 : ObjectiveLogic
{
	/// <summary>
	/// Squads not yet found, each mapped to the location it spawned at; entries are removed as
	/// squads are found, and an empty dictionary completes the objective.
	/// </summary>
	Dictionary<UnitGroup, Location> spawnDictionary;
	UnitGroup officerGroup;
	/// <summary>
	/// Set once to the number of squads created and used as the total in the objective text.
	/// </summary>
	int missingSquadsNumber;
	/// <summary>
	/// Location suffixes for the small groups, paired by position: entry i goes to group i+1, so
	/// group 1 spawns at _1, group 2 at _7 and group 3 at _9.
	/// </summary>
	int[] smallGroupSpawnIdices = { 1, 7, 9 };
	int officerGroupSpawnIndex = 6;
	int squadsFound;
	/// <summary>
	/// Filled in OnStart, which must happen before InitSpawnLocations reads them to create units.
	/// </summary>
	List<UnitPrototype> genericSmallGroup;
	List<UnitPrototype> genericGroupWithOfficer;
	Addon3_FI02_Mannerheim m;
	/// <summary>
	/// Chatter codes are drawn at random and removed once played, so each line plays at most once
	/// and nothing plays after the list empties.
	/// </summary>
	List<string> smallGroupFoundChatters;
	List<string> notHereChatters;

	/// <summary>
	/// Each unit gets full fuel and working tracks so it can drive, then edge-walks to the exit
	/// location and is destroyed on arrival, which removes it from the map.
	/// </summary>
	void SendUnitsOut(List<ServerUnit> unitsToSendOut, string locationName)
	{
		foreach (ServerUnit unit in unitsToSendOut)
		{
			unit.state.resources.fuel = 1f;
			unit.state.trackDamaged = false;
			MoveToLocation(unit, locationName, MoveMode.EdgeWalk, (executor, command) =>
			{
				UnityEngine.Debug.Log(string.Format("{0} has finished {1} and destroyed at: {2}", executor.name, command.commandType.ToString(), locationName));
				executor.DestroyUnit(false);
			});
		}
	}

	/// <summary>
	/// Only living light tanks that are Player1's own or allied and currently fortified are
	/// unfortified.
	/// </summary>
	void ClearFortificationAndSendOutArmor()
	{
		bool wasUnitFortified = false;
		foreach (ServerUnit unit in GameLogic.instance.activeServerUnits)
		{
			if (unit.GetUnitType() == UnitType.Armor && unit.prototype.subtype != Subtype.TowedAntiTank && unit.prototype.subtype == Subtype.LightTank)
			{
				if (unit.state.isFortified && unit.IsAlive() && !unit.isDestroyed && !unit.isDead)
				{
					if (unit.GetUnitAlignment(PlayerId.Player1) == Unit.UnitAlignment.Own || unit.GetUnitAlignment(PlayerId.Player1) == Unit.UnitAlignment.Allied)
					{
						wasUnitFortified = true;
						unit.state.isFortified = false;
					}
				}
			}
		}

		// If any tank was unfortified the send-out waits 15 instead of 1 before OnTimerEnded moves
		// armor out.
		StartTimer("t_SENDOUTARMOR", wasUnitFortified == true ? 15f : 1f, null);
	}

	/// <summary>
	/// Returns buildings inside the location that still have a free crew slot, each mapped to its
	/// current active crew; that count is the occupancy tally GetBuildingWithSpace raises.
	/// </summary>
	Dictionary<ServerUnit, int> GetBuildingsInLocation(string locationName)
	{
		Dictionary<ServerUnit, int> buildings = new Dictionary<ServerUnit, int>();
		Location buildingLocation = GetLocation(locationName);
		foreach (ServerUnit unit in GameLogic.instance.activeServerUnits)
			if (unit.IsBuilding() && unit.crewManager.GetActiveCrewNumber() < unit.GetCrewNumber() && buildingLocation.IsInLocation(unit.ServerPosition))
				buildings.Add(unit, unit.crewManager.GetActiveCrewNumber());

		Debug.Log(string.Format("There are {0} usable buildings in location: {1}.", buildings.Count, locationName));

		return buildings;
	}

	/// <summary>
	/// Units go in list order to the first building with room; once no building has space the loop
	/// stops, and the remaining units stay where they are.
	/// </summary>
	void StoreInfantryInsideBuildings(List<ServerUnit> infantryList, Dictionary<ServerUnit, int> buildingList)
	{
		foreach (ServerUnit inf in infantryList)
		{
			ServerUnit buildingWithSpace = GetBuildingWithSpace(buildingList);
			if (buildingWithSpace != null)
			{
				UnitCommand command = new UnitCommand(UnitCommandType.LoadUnit);
				command.targetUnit = buildingWithSpace;
				inf.ExecuteCommand(command, true);

				Debug.Log(string.Format("{1} --- sent to ---> {0}", buildingWithSpace.name, inf.name));
			}
			else
			{
				Debug.Log("There is no more buildigns for the infantry to get in.");
				break;
			}
		}
	}

	void SendInfantryInBuildings()
	{
		Location rightDefenderLoc = GetLocation("L_obj2_rightDefenders");
		Location leftDefenderLoc = GetLocation("L_obj2_leftDefenders");

		Dictionary<ServerUnit, int> rightBuildings = GetBuildingsInLocation("L_obj2_rightSideBuildings");
		Dictionary<ServerUnit, int> leftBuildings = GetBuildingsInLocation("L_obj2_leftSideBuildings");

		// Total free capacity is each building's crew capacity minus its current occupancy,
		// summed. Units beyond it spill to the right side.
		int leftBuildingCapacity = 0;
		foreach (KeyValuePair<ServerUnit, int> pair in leftBuildings)
		{
			leftBuildingCapacity += pair.Key.GetCrewNumber() - pair.Value;
		}

		// Left-side infantry are kept only up to the left capacity and the rest overflow to the
		// right list; for example, capacity 5 with 7 eligible units gives 5 left and 2 right.
		List<ServerUnit> leftSideUnits = new List<ServerUnit>();
		List<ServerUnit> rightSideUnits = new List<ServerUnit>();
		foreach (ServerUnit infantry in GameLogic.instance.activeServerUnits)
		{
			if (infantry.IsAlive() && !infantry.isDestroyed && !infantry.isDead && !infantry.state.isSuffering && infantry.IsInfantry())
				if (infantry.GetUnitAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
				{
					if (leftDefenderLoc.IsInLocation(infantry.ServerPosition))
					{
						if (leftSideUnits.Count < leftBuildingCapacity)
							leftSideUnits.Add(infantry);
						else
							rightSideUnits.Add(infantry);
					}
				}
		}

		// Right-side infantry are appended after the overflow, so overflowed left units get the
		// first right-side slots.
		foreach (ServerUnit infantry in GameLogic.instance.activeServerUnits)
		{
			if (infantry.IsAlive() && !infantry.isDestroyed && !infantry.isDead && !infantry.state.isSuffering && infantry.IsInfantry())
				if (infantry.GetUnitAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
				{
					if (rightDefenderLoc.IsInLocation(infantry.ServerPosition))
						rightSideUnits.Add(infantry);
				}
		}

		Debug.Log(string.Format("There are {0} infantry on the left side.", leftSideUnits.Count));
		Debug.Log(string.Format("There are {0} infantry on the right side.", rightSideUnits.Count));

		// The left dictionary tallies were not changed by the capacity sum, so
		// StoreInfantryInsideBuildings fills the same free slots that were counted.
		StoreInfantryInsideBuildings(leftSideUnits, leftBuildings);
		StoreInfantryInsideBuildings(rightSideUnits, rightBuildings);
	}

	public override void OnStart()
	{
		// The cast throws if the running mission is not Addon3_FI02_Mannerheim.
		m = (Addon3_FI02_Mannerheim)Mission.instance;
		m.activeObjective = objective;
		m.lastObjectiveName = objective.objectiveLogic.GetType().ToString();

		smallGroupFoundChatters = new List<string>() 
		{
			"addon3_fi02_rifle08",
			"addon3_fi02_rifle09",
			"addon3_fi02_rifle10"
		};

		notHereChatters = new List<string>()
		{
			"addon3_fi02_rifle03",
			"addon3_fi02_rifle05",
			"addon3_fi02_rifle06",
			"addon3_fi02_rifle07"
		};

		// The fourth member is a rifleman on the First challenge and a medic on any other.
		genericSmallGroup = new List<UnitPrototype>() 
		{
			m.fn_mg,
			m.fn_rifle,
			m.fn_rifle,
			m.GetCurrentChallenge() == ChallengeType.First ? m.fn_rifle : m.fn_medic
		};

		genericGroupWithOfficer = new List<UnitPrototype>()
		{
			m.fn_rifle,
			m.fn_officer,
			m.fn_sniper,
			m.fn_mg,
			m.fn_rifle,
			m.fn_rifle
		};

		spawnDictionary = new Dictionary<UnitGroup, Location>();

		// Fixing the seed makes the random rolls that follow repeat on every run.
		ServerRandom.SetSeed (0);
		foreach (UnitGroup unitGroup in GameLogic.instance.unitGroups.Values)
		{
			// Only Player2 groups with active units are touched; obj2 groups are revealed, and in
			// patrol groups hatches open where there is a commander seat and ground vehicles drop
			// to 50–80% health with low ammunition.
			if (unitGroup.GetActiveUnitCount(true, false) > 0)
				if (unitGroup.GetPlayerID() == PlayerId.Player2)
				{
					if (unitGroup.name.Contains("obj2"))
					{
						unitGroup.ShowUnitGroup(true);
						if (unitGroup.name.Contains("patrol"))
						{
							foreach (ServerUnit patrol in unitGroup.units)
							{
								if (patrol.crewManager.HasCommanderSeat())
									patrol.state.hatchOpened = true;

								if (patrol.IsGroundVehicle())
								{
									patrol.state.hp = ServerRandom.Range(0.5f, 0.8f);
									if (patrol.prototype.ammoAP > 0) patrol.state.resources.ammoAP = ServerRandom.Range(0.1f, 0.2f);
									if (patrol.prototype.ammoHE > 0) patrol.state.resources.ammoHE = ServerRandom.Range(0.1f, 0.2f);
									if (patrol.prototype.ammoBullet > 0) patrol.state.resources.ammoBullet = ServerRandom.Range(0.01f, 0.05f);
								}
							}
						}
					}
					else if (unitGroup.name.Contains("obj3_LeftBunker"))
					{
						unitGroup.ShowUnitGroup(true);
					}
				}
		}

		foreach(ServerUnit sniper in GetUnitGroup("G_obj1_player3_sniperGroup").units)
		{
			if (sniper.state.stance == UnitState.Stance.Lying)
				sniper.ExecuteCommand(new UnitCommand(UnitCommandType.SetBaseStand), true);
			sniper.state.isDumb = false;
		}

		// Neutral units outside the player list are given to Player3, the owner also used for the
		// hidden squads.
		foreach (ServerUnit u in GameLogic.instance.activeServerUnits)
		{
			if (u.state.player == PlayerId.Neutral && !m.playerUnits.Contains(u))
				u.SetPlayer(PlayerId.Player3);
		}

		// Armor is unfortified first so its send-out timer starts before the infantry are loaded
		// into buildings.
		ClearFortificationAndSendOutArmor();
		SendInfantryInBuildings();

		UnitGroup reinforcements = GetUnitGroup("G_obj2_leftFront_Reinforcement");
		reinforcements.ShowUnitGroup(true);
		// Each truck drives to its own target location and reports arrival through
		// FrontReinforcementArrived on the mission.
		MoveToLocation(reinforcements.GetUnitByName("FIN_Latil_truck_1"), "L_obj2_boforsTargetLeft_1", MoveMode.EdgeWalk, m.FrontReinforcementArrived);
		MoveToLocation(reinforcements.GetUnitByName("FIN_Latil_truck_2"), "L_obj2_boforsTargetLeft_2", MoveMode.EdgeWalk, m.FrontReinforcementArrived);
		MoveToLocation(reinforcements.GetUnitByName("FIN_Latil_truck_3"), "L_obj2_boforsTargetLeft_3", MoveMode.EdgeWalk, m.FrontReinforcementArrived);
		
		reinforcements = GetUnitGroup("G_obj2_rightFront_Reinforcement");
		reinforcements.ShowUnitGroup(true);
		MoveToLocation(reinforcements.GetUnitByName("FIN_Latil_truck_1"), "L_obj2_boforsTargetRight_1", MoveMode.EdgeWalk, m.FrontReinforcementArrived);
		MoveToLocation(reinforcements.GetUnitByName("FIN_Latil_truck_2"), "L_obj2_boforsTargetRight_2", MoveMode.EdgeWalk, m.FrontReinforcementArrived);
		MoveToLocation(reinforcements.GetUnitByName("FIN_Latil_truck_3"), "L_obj2_boforsTargetRight_3", MoveMode.EdgeWalk, m.FrontReinforcementArrived);

		// Needs the unit compositions and the empty spawnDictionary created above.
		InitSpawnLocations();

		AttackMoveOnPath("G_obj2_patrolOnPath_1", "P_obj2_infantryPatrolPath_1", MoveMode.Patrol, null);
		AttackMoveOnPath("G_obj2_patrolOnPath_2", "P_obj2_infantryPatrolPath_2", MoveMode.Patrol, null);
		AttackMoveOnPath("G_obj2_patrolOnPath_3", "P_obj2_infantryPatrolPath_3", MoveMode.Patrol, null);
		AttackMoveOnPath("G_obj2_patrolOnPath_4", "P_obj2_infantryPatrolPath_4", MoveMode.Patrol, null);
		AttackMoveOnPath("G_obj2_patrolOnPath_5", "P_obj2_infantryPatrolPath_5", MoveMode.Patrol, null);
		AttackMoveOnPath("G_obj2_patrolOnPath_6", "P_obj2_infantryPatrolPath_6", MoveMode.Patrol, null);

		TeleportGroupInUnit("G_obj3_LeftBunker_2", GetUnitByName("B_obj3_LeftBunker_1"));
	}

	/// <summary>
	/// Takes the first building whose tally is below its crew capacity and raises that tally by
	/// one, so repeated calls fill a building slot by slot; returns null when none has room.
	/// </summary>
	ServerUnit GetBuildingWithSpace(Dictionary<ServerUnit, int> buildingDictionary)
	{
		ServerUnit serverUnit = null;
		int buildingCrewNumber = 0;
		foreach (KeyValuePair<ServerUnit, int> pair in buildingDictionary)
		{
			if (pair.Value < pair.Key.GetCrewNumber())
			{
				serverUnit = pair.Key;
				buildingCrewNumber = pair.Value;
				break;
			}
		}
		if (serverUnit != null)
		{
			buildingDictionary.Remove(serverUnit);
			buildingCrewNumber++;
			buildingDictionary.Add(serverUnit, buildingCrewNumber);
		}
		return serverUnit;
	}

	/// <summary>
	/// Every possible squad location gets an Examine marker, but only suffixes 1, 7, 9 and 6
	/// receive a squad, so the rest are empty.
	/// </summary>
	void InitSpawnLocations()
	{
		foreach (KeyValuePair<string, Location> pair in GameLogic.instance.locations)
		{
			Location location = pair.Value;
			if (location.locationName.Contains("L_obj2_possibleMissingSquadLoc"))
			{
				objective.AddMarker(location.position, MarkerType.Examine, MarkerSize.Large);
			}
		}

		for (int i = 0; i < smallGroupSpawnIdices.Length; i++)
		{
			Location loc = GetLocation("L_obj2_possibleMissingSquadLoc_" + smallGroupSpawnIdices[i]);
			UnitGroup group = GetUnitGroup("G_obj2_player3_smallGroup_" + (i + 1));
			foreach (UnitPrototype prot in genericSmallGroup)
			{
				// Units are placed 2 to 8 units from the location, and riflemen carry 2 mines and
				// 1 grenade.
				ServerUnit unit = CreateUnit(prot, ServerRandom.PosAround(loc.position, 2f, 8f), PlayerId.Player3);
				if (unit.prototype == m.fn_rifle)
				{
					unit.state.resources.mine = 2;
					unit.state.resources.grenade = 1;
				}
				SetUnitGroup(unit, group);
			}
			// The group stays hidden until a player unit comes within 50 units of its marker.
			group.ShowUnitGroup(false);
			spawnDictionary.Add(group, loc);
		}

		Location officer_loc = GetLocation("L_obj2_possibleMissingSquadLoc_" + officerGroupSpawnIndex);
		officerGroup = GetUnitGroup("G_obj2_player3_officerGroup");
		foreach (UnitPrototype prot in genericGroupWithOfficer)
		{
			ServerUnit unit = CreateUnit(prot, ServerRandom.PosAround(officer_loc.position, 2f, 8f), PlayerId.Player3);
			if (unit.prototype == m.fn_rifle)
			{
				unit.state.resources.mine = 2;
				unit.state.resources.grenade = 1;
			}
			SetUnitGroup(unit, officerGroup);
		}
		officerGroup.ShowUnitGroup(false);
		spawnDictionary.Add(officerGroup, officer_loc);

		// With three small groups and the officer group this gives 4.
		missingSquadsNumber = spawnDictionary.Count;

		UpdateObjectiveText("addon3_fi02_obj2", squadsFound, missingSquadsNumber);
	}

	/// <summary>
	/// Matches by exact position equality, which works because each marker was created at its
	/// location's position.
	/// </summary>
	bool IsItSpawningPoint(Marker marker)
	{
		foreach (KeyValuePair<UnitGroup, Location> pair in spawnDictionary)
		{
			Location loc = pair.Value;
			if (loc.position == marker.position)
			{
				return true;
			}
		}
		return false;
	}

	UnitGroup GetSpawningGroup(Marker marker)
	{
		foreach (KeyValuePair<UnitGroup, Location> pair in spawnDictionary)
		{
			Location loc = pair.Value;
			if (loc.position == marker.position)
			{
				return pair.Key;
			}
		}
		return null;
	}

	/// <summary>
	/// The squad becomes visible with targeting disabled until TakeControl enables it; the officer
	/// group always says one fixed line, while small groups draw a random unused line, and each
	/// unit is set to 50–80% health.
	/// </summary>
	void SpawnGroup(UnitGroup unitGroup)
	{
		unitGroup.ShowUnitGroup(true);
		unitGroup.EnableTargeting(false);
		Debug.Log(string.Format("Group spawned: <color=green>{0}</color>", unitGroup.name));
		if (unitGroup == officerGroup)
			MissionChatter(Portrait.FIN_Officer, "addon03_fin_officer01", 0f, 2f, MissionVoiceMode.Normal);
		else if (smallGroupFoundChatters.Count > 0)
		{
			string chatter = smallGroupFoundChatters[ServerRandom.Range(0, smallGroupFoundChatters.Count)];
			MissionChatter(Portrait.FIN_Rifleman, chatter, 0f, 2f, MissionVoiceMode.Normal);
			smallGroupFoundChatters.Remove(chatter);
		}
		foreach (ServerUnit unit in unitGroup.units)
			unit.state.hp = ServerRandom.Range(0.5f, 0.8f);
	}

	/// <summary>
	/// Hands the squad to Player1 and advances the found counter shown in the objective text.
	/// </summary>
	void TakeControl(UnitGroup unitGroup)
	{
		unitGroup.ShowUnitGroup(true);
		unitGroup.EnableTargeting(true);
		SetPlayerForUnitGroup(unitGroup, PlayerId.Player1);
		squadsFound++;
		UpdateObjectiveText("addon3_fi02_obj2", squadsFound, missingSquadsNumber);

		Debug.Log(string.Format("Group rescued: <color=magenta>{0}</color>", unitGroup.name));
	}

	/// <summary>
	/// The Examine marker is replaced by a Move marker at the same spot, so the 15-unit check still
	/// finds this location later.
	/// </summary>
	void UpdateSpawnGroupVisibility(Marker marker)
	{
		if (IsItSpawningPoint(marker))
		{
			UnitGroup spawningGroup = GetSpawningGroup(marker);
			if (spawningGroup != null)
			{
				SpawnGroup(spawningGroup);
				objective.AddMarker(marker.position, MarkerType.Move, MarkerSize.Large);
				marker.Destroy();
			}
		}
	}

	/// <summary>
	/// A marker on a spawn point hands its group over; any other marker plays an unused "not here"
	/// line while one remains. The marker is destroyed either way, and found groups are collected
	/// for removal after the scan.
	/// </summary>
	void UpdateMarkerDestroy(Marker marker, ref List<UnitGroup> foundGroups)
	{
		if (IsItSpawningPoint(marker))
		{
			UnitGroup spawningGroup = GetSpawningGroup(marker);
			if (spawningGroup != null)
			{
				TakeControl(spawningGroup);
				foundGroups.Add(spawningGroup);
			}
		}
		else if (notHereChatters.Count > 0)
		{
			string chatter = notHereChatters[ServerRandom.Range(0, notHereChatters.Count)];
			MissionChatter(Portrait.FIN_Rifleman, chatter, 0f, 2f, MissionVoiceMode.Normal);
			notHereChatters.Remove(chatter);
		}

		marker.Destroy();
	}

	public override void OnServerUpdate()
	{
		// The scan runs only every 20 server frames.
		if (m.serverFrameCount % 20 == 0)
		{
			m.UpdatePatrolActivity(m.playerUnits);
			List<UnitGroup> foundGroups = new List<UnitGroup>();

			if (objective.markerList.Count > 0 && m.playerUnits.Count > 0 && spawnDictionary.Count > 0)
			{
				for (int i = m.playerUnits.Count - 1; i >= 0; i--)
				{
					ServerUnit unit = m.playerUnits[i];
					for (int j = objective.markerList.Count - 1; j >= 0; j--)
					{
						Marker marker = objective.markerList[j];

						float distance = (unit.ServerPosition - marker.position).magnitude;
						if (distance < 15f)
						{
							UpdateMarkerDestroy(marker, ref foundGroups);
						}
						else if (distance < 50f)
						{
							if (marker.type == MarkerType.Examine)
							{
								UpdateSpawnGroupVisibility(marker);
							}
						}
					}
				}

				// Found groups leave spawnDictionary, and their units join playerUnits so they can
				// uncover markers on later passes.
				foreach (UnitGroup group in foundGroups)
				{
					if (spawnDictionary.ContainsKey(group))
					{
						spawnDictionary.Remove(group);
					}
					m.playerUnits.AddRange(group.units);
				}

				if (spawnDictionary.Count <= 0)
					OnObjectiveCompleted();
			}
		}
	}

	/// <summary>
	/// Keeps dead units out of playerUnits so only live units take part in the marker scan.
	/// </summary>
	public override void OnUnitDied(ServerUnit unit)
	{
		if (m.playerUnits.Contains(unit))
		{
			m.playerUnits.Remove(unit);
		}
	}

	/// <summary>
	/// Marks success, destroys all remaining markers and queues two commander lines; the end of the
	/// second is caught in OnChatterEnded.
	/// </summary>
	private void OnObjectiveCompleted()
	{
		UpdateObjectiveText("addon3_fi02_obj2_final");
		SetObjectiveSuccess();

		if (objective.markerList.Count > 0)
		{
			for (int i = objective.markerList.Count - 1; i >= 0; i--)
			{
				objective.markerList[i].Destroy();
			}
		}

		MissionChatter(Portrait.FIN_Commander, "addon3_fi02_cmdr07", 0f, 2f, MissionVoiceMode.Normal);
		MissionChatter(Portrait.FIN_Commander, "addon3_fi02_cmdr08", 0f, 2f, MissionVoiceMode.Normal);
	}

	public override void OnChatterEnded()
	{
		string ended = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
		// The next objective is created only after the second commander line ends, and this
		// objective is then destroyed.
		if (ended == "addon3_fi02_cmdr08")
		{
			CreateObjective<Addon3_FI02_Mannerheim_OBJ3>("addon3_fi02_obj3");
			DestroyObjective();
		}
	}

	public override void OnTimerEnded(string timerName)
	{
		// Selects living, non-abandoned, non-towed armor in each defender area with no alignment
		// check, so any owner's armor there is sent out.
		if (timerName == "t_SENDOUTARMOR")
		{
			Location rightDefenderLoc = GetLocation("L_obj2_rightDefenders");
			Location leftDefenderLoc = GetLocation("L_obj2_leftDefenders");
			List<ServerUnit> leftSideUnits = GameLogic.instance.activeServerUnits.Where(u => u.IsAlive() && !u.IsAbandoned() && !u.isDestroyed && !u.isDead && leftDefenderLoc.IsInLocation(u.ServerPosition) && u.GetUnitType() == UnitType.Armor && u.prototype.subtype != Subtype.TowedAntiTank).ToList();
			List<ServerUnit> rightSideUnits = GameLogic.instance.activeServerUnits.Where(u => u.IsAlive() && !u.IsAbandoned() && !u.isDestroyed && !u.isDead && rightDefenderLoc.IsInLocation(u.ServerPosition) && u.GetUnitType() == UnitType.Armor && u.prototype.subtype != Subtype.TowedAntiTank).ToList();
			SendUnitsOut(leftSideUnits, "L_obj2_leftDefenders_exit");
			SendUnitsOut(rightSideUnits, "L_obj2_rightDefenders_exit");
		}
	}

	/// <summary>
	/// Skipping hands every squad still unfound to Player1 without raising squadsFound; the final
	/// objective text then replaces the counter.
	/// </summary>
	public override void OnSkipObjective()
	{
		foreach (KeyValuePair<UnitGroup, Location> pair in spawnDictionary)
		{
			UnitGroup group = pair.Key;
			group.ShowUnitGroup(true);
			SetPlayerForUnitGroup(group, PlayerId.Player1);
		}
		OnObjectiveCompleted();
	}
}
