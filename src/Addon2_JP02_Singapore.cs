/*
 * Drives a four-player amphibious mission. OnStart sets the date, star thresholds and player
 * sides, garrisons enemy groups in trenches, hides later-objective enemies and every own group
 * under Player3, and starts an intro cutscene. Progress is a chain: the end of certain chatter
 * lines creates the next objective, and objectives report back through OnObjectiveCompleted, which
 * plays chatter, calls in landing craft or recon, and nulls the matching objective field. Landing
 * craft carry units in and hand them to Player1 once unloaded. OnServerUpdate sends emptied
 * reinforcement boats back out to sea.
 */
using Kite;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Addon2_JP02_Singapore : Mission
{
	/// <summary>
	/// Frame counter for OnServerUpdate; it is reset on every 20th frame, so it stays below 20.
	/// </summary>
	internal ulong serverFrameCount;

	// internals -----------------
	internal bool areBeachDefendersSpottedByPlayer = false;
	/// <summary>
	/// Both flags are read when the second objective completes: dead defenders bring the
	/// reinforcement in at once, while spotted or unknown defenders first get a recon flight.
	/// </summary>
	internal bool areBeachDefendersDead = false;

	/// <summary>
	/// Counts arrival callbacks from the second-reinforcement landing craft and is compared with
	/// secondReinforcementCount to decide when to hand the groups over.
	/// </summary>
	int secondReinforcementUnloaded = 0;
	/// <summary>
	/// Number of own or empty groups whose name contains player1_NorthWest, counted in OnStart;
	/// with four such groups the handover waits for the fourth arrival.
	/// </summary>
	int secondReinforcementCount = 0;

	/// <summary>
	/// Each field is compared by reference in OnObjectiveCompleted and set to null there once its
	/// objective finishes.
	/// </summary>
	internal Objective firstObjective;
	internal Objective secondObjective;
	internal Objective secondandhalfObjective;
	internal Objective thirdObjective;
	internal Objective fourthObjective;

	public UnitPrototype japanaseLandingBoat;

	/// <summary>
	/// Maps each watercraft to the units it carried; an entry is added when the craft reaches shore
	/// and removed when it has unloaded.
	/// </summary>
	private Dictionary<ServerUnit, List<ServerUnit>> landingUnits = new Dictionary<ServerUnit, List<ServerUnit>>();
	/// <summary>
	/// Filled only while an autotest runs with the matching test object, then passed to that
	/// object.
	/// </summary>
	private List<ServerUnit> landedMainForces = new List<ServerUnit>();

	/// <summary>
	/// Null when the MissionTest singleton is not of this test type, because of the as cast.
	/// </summary>
	internal Addon2_JP02_Singepore_MissionTest missionTest { get { return MonoBehaviourSingleton<MissionTest>.instance as Addon2_JP02_Singepore_MissionTest; } }

	internal override void OnStart()
	{
		year = 1942;
		month = 2;

		// Score thresholds for the second and third star.
		secondStarThreshold = 15000;
		thirdStarThreshold = 22000;

		// Players 1 and 3 share Team1 as Japan; players 2 and 4 share Team2 as Great Britain and
		// the United States.
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player4, TeamId.Team2);
		SetPlayerNation(PlayerId.Player1, Nation.German);
		SetPlayerNation(PlayerId.Player2, Nation.Allied);
		SetPlayerNation(PlayerId.Player3, Nation.German);
		SetPlayerNation(PlayerId.Player4, Nation.Allied);
		SetPlayerCountry(PlayerId.Player1, Country.Japan);
		SetPlayerCountry(PlayerId.Player2, Country.GreatBritain);
		SetPlayerCountry(PlayerId.Player3, Country.Japan);
		SetPlayerCountry(PlayerId.Player4, Country.UnitedStates);

		// Created here because OnServerUpdate walks this list whenever boatsMonitored is true.
		reinforcementBoats = new List<ServerUnit>();

		// enemy challange boost -----------
		MonoBehaviourSingleton<MissionHelper>.instance.ApplyChallangeModeOnEnemyUnits(true, 0.75f, true);

		// Port side ----------------
		TeleportGroupInUnit("G_obj1_beach_leftside_2_t", GetUnitByName("Trench_Obj1_Beach_1_left"), false);
		// Each garrison group goes inside one trench unit; here and below, group numbers 2 to 5
		// pair with trenches 1 to 4 on each beach side, and the airbase and third-beach groups
		// follow the same pattern.
		TeleportGroupInUnit("G_obj1_beach_leftside_3_t", GetUnitByName("Trench_Obj1_Beach_2_left"), false);
		TeleportGroupInUnit("G_obj1_beach_leftside_4_t", GetUnitByName("Trench_Obj1_Beach_3_left"), false);
		TeleportGroupInUnit("G_obj1_beach_leftside_5_t", GetUnitByName("Trench_Obj1_Beach_4_left"), false);

		// Starboard side -------------------
		TeleportGroupInUnit("G_obj1_beach_rightside_2_t", GetUnitByName("Trench_Obj1_Beach_5_right"), false);
		TeleportGroupInUnit("G_obj1_beach_rightside_3_t", GetUnitByName("Trench_Obj1_Beach_6_right"), false);
		TeleportGroupInUnit("G_obj1_beach_rightside_4_t", GetUnitByName("Trench_Obj1_Beach_7_right"), false);
		TeleportGroupInUnit("G_obj1_beach_rightside_5_t", GetUnitByName("Trench_Obj1_Beach_8_right"), false);

		// airbase -------------
		TeleportGroupInUnit("G_obj4_airbase_defenders_6_t", GetUnitByName("Trench_Obj4_AirBase_1"), false);
		TeleportGroupInUnit("G_obj4_airbase_defenders_7_t", GetUnitByName("Trench_Obj4_AirBase_2"), false);
		TeleportGroupInUnit("G_obj4_airbase_defenders_8_t", GetUnitByName("Trench_Obj4_AirBase_3"), false);
		TeleportGroupInUnit("G_obj4_airbase_defenders_9_t", GetUnitByName("Trench_Obj4_AirBase_4"), false);
		TeleportGroupInUnit("G_obj4_airbase_defenders_10_t", GetUnitByName("Trench_Obj4_AirBase_5"), false);

		// third objective beach -------------------
		TeleportGroupInUnit("G_obj3_beach_2_t", GetUnitByName("Trench_Obj3_Beach_1"), false);
		TeleportGroupInUnit("G_obj3_beach_3_t", GetUnitByName("Trench_Obj3_Beach_2"), false);
		TeleportGroupInUnit("G_obj3_beach_4_t", GetUnitByName("Trench_Obj3_Beach_3"), false);
		TeleportGroupInUnit("G_obj3_beach_5_t", GetUnitByName("Trench_Obj3_Beach_4"), false);
		TeleportGroupInUnit("G_obj3_beach_6_t", GetUnitByName("Trench_Obj3_Beach_5"), false);

		// war veteran skill: elite units join the starter team
		if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(PlayerId.Player1, SkillType.WarVeterans))
			MoveUnitsToAnotherGroup("G_player1_Elite", "G_player1_StarterTeam");

		// hide the enemy groups of the later objectives ------------------
		foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
		{
			// Short-circuit: a group with no active units passes without units[0] being read, so
			// empty groups of any side are checked by name as well. Enemy groups such as
			// G_obj3_beach_2_t, already placed in a trench, are hidden here too.
			if (unitGroup.GetActiveUnitCount(true, false) > 0
				&& unitGroup.units[0].GetUnitAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
				continue;

			// Each of the three name checks hides the group; a group matching none of obj2, obj3
			// or obj4 stays visible.
			if (unitGroup.name.Contains("obj2")) 
			{
				unitGroup.ShowUnitGroup(false);
			} 
			else if (unitGroup.name.Contains("obj3"))
			{
				unitGroup.ShowUnitGroup(false);
			}
			else if (unitGroup.name.Contains("obj4"))
			{
				unitGroup.ShowUnitGroup(false);
			} 
		}

		MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();

		foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
		{
			// Same filter with Own alignment: every own group, and every empty group, is given to
			// Player3 and hidden, including the starter team that StartCutscene shows again.
			if (unitGroup.GetActiveUnitCount(true, false) > 0
				&& unitGroup.units[0].GetUnitAlignment(PlayerId.Player1) != Unit.UnitAlignment.Own)
				continue;

			if (unitGroup.name.Contains("player1_NorthWest"))
			{
				secondReinforcementCount++;
			}

			SetPlayerForUnitGroup(unitGroup, PlayerId.Player3);
			unitGroup.ShowUnitGroup(false);
		}

		// Show pontoon bridge subgroups
		GetUnitGroup("G_PontoonBridge").ShowUnitGroup(true);

		// setup pontoon bridge subgroups
		DelayCallNextFrame(delegate()
		{
			// Runs one frame later and sets the first and last bridge sections intact at full hp;
			// middle sections keep their state, and a one-section bridge sets the same unit twice.
			// The bridge group was shown just above, after the loop hid it if it counted as own or
			// empty.
			var bridgeSection = GetUnitGroup("G_PontoonBridge").units;

			bridgeSection[0].state.structureState = UnitState.StructureState.Intact;
			bridgeSection[0].state.hp = 1f;

			bridgeSection[bridgeSection.Count - 1].state.structureState = UnitState.StructureState.Intact;
			bridgeSection[bridgeSection.Count - 1].state.hp = 1f;
		});

		// One slot per objective for OnObjectiveCompleted: 0 to 3 for the first to fourth
		// objective, 4 for the in-between one.
		objectiveToHide = new Objective[5];

		// Ends when chatter a2_jp02_cmdr02 finishes, which OnChatterEnded turns into EndCutscene
		// and then the first objective.
		StartCutscene();
	}

	// ------------------------------------------------------------------------------------
	private void OnWatercraftArrived(ServerUnit unit, UnitCommand ucmd)
	{
		// Passengers plus cargo make up what the craft carried; OnWatercraftUnloaded later gives
		// these units to Player1.
		var passengers = unit.crewManager.GetPassengers();
		passengers.AddRange(unit.cargoManager.units);

		// Add throws if the same craft reaches shore again before its unload callback removes it.
		landingUnits.Add(unit, passengers);
	}

	private void OnWatercraftUnloaded(ServerUnit unit, UnitCommand ucmd)
	{
		// Only crafts with a recorded arrival are handled; each unit they carried is given to
		// Player1.
		if (landingUnits.ContainsKey(unit))
		{
			foreach (var item in landingUnits[unit])
			{
				item.SetPlayer(PlayerId.Player1);
				if (MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled && missionTest)
					landedMainForces.Add(item);
			}

			landingUnits.Remove(unit);
		}

		// The test is told about the landing once no craft is waiting to unload.
		if (MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled && missionTest && landingUnits.Count <= 0)
			missionTest.OnPlayerMainForceUnloaded(landedMainForces);
	}

	private void CallInCoreGroup()
	{
		UnitGroup coreGroup = GetUnitGroup("G_player1_Core");
		// A copy to draw from at random; its count shrinks while last keeps the starting count, so
		// the loop runs once per craft.
		List<ServerUnit> tmp = new List<ServerUnit>(coreGroup.units);
		for (int last = tmp.Count - 1, i = 0; i <= last; i++)
		{
			ServerUnit watercraft = tmp[ServerRandom.Range(0, tmp.Count)];
			tmp.Remove(watercraft);

			// The path index comes from the craft's place in the group, not from the draw order:
			// the craft at index 0 always uses P_coreGroup_1_In, _Turn and _Out.
			int pathIdx = coreGroup.units.IndexOf(watercraft) + 1;

			Debug.LogFormat("Incoming path index: {0}", pathIdx);

			// The launch delay grows with draw order: the third draw (i = 2) waits 3 times 2 to 5
			// s, so 6 to 15 s. watercraft and pathIdx are declared inside the loop, so each
			// delegate keeps its own.
			DelayCall((i + 1) * ServerRandom.Range(2f, 5f), delegate
			{
				watercraft.SetActive(true);

				SplineData inSpline = MonoBehaviourSingleton<GameLogic>.instance.GetPath("P_coreGroup_" + pathIdx + "_In");
				SplineData turnSpline = MonoBehaviourSingleton<GameLogic>.instance.GetPath("P_coreGroup_" + pathIdx + "_Turn");
				SplineData outSpline = MonoBehaviourSingleton<GameLogic>.instance.GetPath("P_coreGroup_" + pathIdx + "_Out");

				// arrive & land
				UnitCommand cmd0 = new UnitCommand(UnitCommandType.FollowSpline);
				cmd0.spline = inSpline;
				cmd0.flags |= CommandFlags.Cruise;
				cmd0.CompletionDelegate = OnWatercraftArrived;
				// Runs at once; the commands after it are queued and run in order: land, unload,
				// reverse off the beach, leave, erase.
				watercraft.ExecuteCommand(cmd0, true);

				UnitCommand cmd1 = new UnitCommand(UnitCommandType.DeployCargo);
				cmd1.spline = inSpline;
				// Unloading hands the carried units to Player1 through OnWatercraftUnloaded.
				cmd1.CompletionDelegate += OnWatercraftUnloaded;
				watercraft.QueueCommand(cmd1);

				// reverse turn to butt back up to shore
				UnitCommand cmd2 = new UnitCommand(UnitCommandType.FollowSpline);
				cmd2.spline = turnSpline;
				cmd2.reverseMode = ReverseMode.ForceReverse;
				cmd2.flags = CommandFlags.Deploy;
				watercraft.QueueCommand(cmd2);

				// head out to sea
				UnitCommand cmd3 = new UnitCommand(UnitCommandType.FollowSpline);
				cmd3.spline = outSpline;
				watercraft.QueueCommand(cmd3);

				// dispose
				watercraft.QueueCommand(new UnitCommand(UnitCommandType.EraseSelf));
			});
		}
	}
	// ------------------------------------------------------------------------------------

	private void SkipCutscene()
	{
		// Places the core group straight at the cutscene destination and opens the first objective
		// after one second instead of playing the intro.
		TeleportGroupInFormation("G_player1_Core", "L_Obj1_CoreGroupMoveTo");
		MoveCameraToLocation("L_Obj1_CoreGroupMoveTo");

		DelayCall(1f, delegate()
		{
			CreateObjective<Addon2_JP02_Singapore_Obj1>("a2_jp02_obj1");
		});
	}

	private void StartCutscene()
	{
		// Setup camera
		EnableCameraCutsceneMode();
		// Lets the intro show units beyond the level limits and every enemy.
		cutsceneCamera.areUnitsVisibleOutsideOfLevelLimits = true;
		cutsceneCamera.isAllEnemyUnitVisible = true;

		// predefined view
		cutsceneCamera.ZoomTo(0f, 0f);
		cutsceneCamera.TurnTo(60f, 0f);

		// Move in Player1 marines
		StartTimer("t_DelayCall_Cutscene_Player1CoreMoveTo", 2f, delegate ()
		{
			// The starter team was hidden in OnStart; it appears two seconds in and walks to the
			// destination, using the _Elite location and camera path when WarVeterans is
			// available.
			GetUnitGroup("G_player1_StarterTeam").ShowUnitGroup(true);

			string path = "L_Obj1_CoreGroupMoveTo";
			if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(PlayerId.Player1, SkillType.WarVeterans))
				path += "_Elite";

			MoveToLocation("G_player1_StarterTeam", path, MoveMode.EdgeWalk);

			// Camera movement
			path = "P_Cutscene_CameraPath_01";
			if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(PlayerId.Player1, SkillType.WarVeterans))
				path += "_Elite";

			// The camera travel takes 17 s; two seconds after it starts, a 15 s turn and zoom run
			// alongside it.
			cutsceneCamera.MoveOnPath(path, 0f, 17f);

			// Pan back, Zoom-in
			DelayCall(2f, delegate ()
			{
				cutsceneCamera.TurnTo(0f, 15f);
				cutsceneCamera.ZoomTo(1f, 15f);
			});
		});

		// Chatter #1/#2
		StartTimer("t_DelayCall_StartChatters", 5f, delegate()
		{
			MissionChatter(Portrait.JP_Commander, "a2_jp02_cmdr01", 0f, 0.5f, MissionVoiceMode.Normal);
			// OnChatterEnded ends the cutscene when this second line finishes.
			MissionChatter(Portrait.JP_Commander, "a2_jp02_cmdr02", 0f, 3f, MissionVoiceMode.Normal);
		});

	}

	private void EndCutscene()
	{
		// Restores the normal camera and opens the first objective after 1.5 s.
		DisableCameraCutsceneMode();

		DelayCall(1.5f, delegate()
		{
			CreateObjective<Addon2_JP02_Singapore_Obj1>("a2_jp02_obj1");
		});
	}

	// ------------------------------------------------------------------------------------
	internal List<ServerUnit> reinforcementBoats;
	internal bool boatsMonitored = false;

	protected override void OnServerUpdate()
	{
		serverFrameCount++;

		// The boat check runs on every 20th server frame.
		if (serverFrameCount % 20 == 0)
		{
			serverFrameCount = 0;

			if (boatsMonitored)
			{
				if (reinforcementBoats.Count > 0)
				{
					// Iterates backwards so that removing the current boat does not skip the next
					// one.
					for (int i = reinforcementBoats.Count - 1; i >= 0; i--)
					{
						ServerUnit unit = reinforcementBoats[i];

						// A boat counts as emptied once it has no passengers: it goes back to
						// Player3, its hull and crew become invulnerable, and its exit point is
						// fixed now, before it moves.
						if (!unit.crewManager.HasPassengers())
						{
							unit.SetPlayer(PlayerId.Player3);

							unit.state.isInvulnerable = true;
							foreach (ServerUnit crew in unit.crewManager.units)
								crew.state.isInvulnerable = true;

							Vec2 targetPos = GetNearestExitPosition(unit);

							// Ten seconds later the boat drives to the exit, allowed through
							// LandingCraft blocking, and erases itself on arrival.
							DelayCall(10f, delegate 
							{ 
								AddCommand("MoveOutWithBoats", delegate {
									UnitCommand cmd = new UnitCommand(UnitCommandType.MoveToPoint);
									cmd.targetPoint = (Vector3)targetPos;
									cmd.blockOverride |= BlockMap.EBlockFlag.LandingCraft;
									unit.ExecuteCommand(cmd, true);

									unit.QueueCommand(new UnitCommand(UnitCommandType.EraseSelf));
								});
							});
							
							// Removed at once so that later passes do not schedule it again.
							reinforcementBoats.Remove(unit);
						}
					}
				}

				// Monitoring stops when the list is empty and must be switched on again for new
				// boats.
				if (reinforcementBoats.Count <= 0)
				{
					boatsMonitored = false;
				}
			}
		}
	}

	private Vec2 GetNearestExitPosition(ServerUnit unit)
	{
		// The exit is a 600-unit segment centred on L_landingBoatsExit and lying along its rotated
		// right axis; the result is the point on it nearest the boat. A boat 400 units along that
		// axis from the centre is sent to the end, 300 units out.
		Vec2 locationPosition = (Vec2)GetLocation("L_landingBoatsExit").position;
		Vec2 boundaryDelta = (Vec2)(GetLocation("L_landingBoatsExit").rotation * (Vector3)Vec2.right * 300f);
		Segment exitSegment = new Segment(locationPosition - boundaryDelta, locationPosition + boundaryDelta);

		// calculate closest point on map edge
		return exitSegment.ClosestPointOnSegment((Vec2)unit.ServerPosition);
	}
	
	private void SendInSecondReinforcement()
	{
		// command inbound reinforcements ------------------
		ShowUnitGroup("G_player1_NorthWest_1", true);
		ShowUnitGroup("G_player1_NorthWest_2", true);
		ShowUnitGroup("G_player1_NorthWest_3", true);
		ShowUnitGroup("G_player1_NorthWest_4", true);

		// Each NorthWest group rides its own craft on numbered in, turn and out paths under
		// Player3, and every arrival calls SecondReinforcementBoatArrived.
		CallLandingCraft(japanaseLandingBoat, "P_obj2_boatIn_1", "P_obj2_boatTurn_1", "P_obj2_boatOut_1", PlayerId.Player3, GetUnitGroup("G_player1_NorthWest_1").units, Player.DeliveryFlags.DestroyOnDone, null, SecondReinforcementBoatArrived);
		CallLandingCraft(japanaseLandingBoat, "P_obj2_boatIn_2", "P_obj2_boatTurn_2", "P_obj2_boatOut_2", PlayerId.Player3, GetUnitGroup("G_player1_NorthWest_2").units, Player.DeliveryFlags.DestroyOnDone, null, SecondReinforcementBoatArrived);
		CallLandingCraft(japanaseLandingBoat, "P_obj2_boatIn_3", "P_obj2_boatTurn_3", "P_obj2_boatOut_3", PlayerId.Player3, GetUnitGroup("G_player1_NorthWest_3").units, Player.DeliveryFlags.DestroyOnDone, null, SecondReinforcementBoatArrived);
		CallLandingCraft(japanaseLandingBoat, "P_obj2_boatIn_4", "P_obj2_boatTurn_4", "P_obj2_boatOut_4", PlayerId.Player3, GetUnitGroup("G_player1_NorthWest_4").units, Player.DeliveryFlags.DestroyOnDone, null, SecondReinforcementBoatArrived);

		// The cmd_reinf chatter lets OnChatterEnded pick the next objective chatter.
		StartTimer("Delay_WaitForSecondReinforcement", 10f, delegate
		{
			MissionChatter(Portrait.JP_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
		});
	}
	private void SecondReinforcementBoatArrived(ServerUnit executor, UnitCommand ucmd)
	{
		secondReinforcementUnloaded++;

		// With four NorthWest groups, the fourth arrival gives all of them to Player1 in one pass;
		// the counter is never reset.
		if (secondReinforcementCount <= secondReinforcementUnloaded)
		{
			foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
			{
				if (unitGroup.name.Contains("player1_NorthWest"))
				{
					SetPlayerForUnitGroup(unitGroup, PlayerId.Player1);
				}
			}
		}
	}
	/// <summary>
	/// Counts cmd_reinf chatter endings: the first leads to a2_jp02_cmdr04 and the second
	/// objective, the second to a2_jp02_cmdr13 and the third objective; later ones do nothing.
	/// </summary>
	int reinforcmentArrived = 0;

	// ------------------------------------------------------------------------------------
	internal override void OnChatterEnded()
	{
		string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;

		// Each chatter below starts the next step when it finishes, so objective creation waits
		// for the voice line.
		if (chatterCode == "a2_jp02_cmdr02")
		{
			EndCutscene();
		}
		// objective chatters
		else if (chatterCode == "a2_jp02_cmdr07")
		{
			CreateObjective<Addon2_JP02_Singapore_Obj4>("a2_jp02_obj4");
		}
		else if (chatterCode == "a2_jp02_cmdr28")
		{
			DelayCall(2f, delegate
			{
				MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
			});
		}
		else if (chatterCode == "a2_jp02_cmdr04")
		{
			CreateObjective<Addon2_JP02_Singapore_Obj2>("a2_jp02_obj2");
		}
		else if (chatterCode == "a2_jp02_cmdr25" || chatterCode == "a2_jp02_cmdr26")
		{
			// Either recon-branch line from the second objective's completion leads here; the
			// dead-defenders branch skips this objective and sends the reinforcement at once.
			CreateObjective<Addon2_JP02_Singapore_Obj2b>("a2_jp02_obj2b");
		}
		else if (chatterCode == "a2_jp02_cmdr13")
		{
			CreateObjective<Addon2_JP02_Singapore_Obj3>("a2_jp02_obj3");
		}
		// generic chatters
		else if (chatterCode == "cmd_reinf")
		{
			// An empty string means no further chatter; the value is captured by the timer below.
			string objectiveCreateChatter = string.Empty;

			if (reinforcmentArrived == 0)
			{
				UnitGroup unitGroup = GetUnitGroup("G_player1_Core");
				// The warning points at the centre of the core group's units.
				SendMinimapWarning(MinimapWarningType.Reinforcement, MissionHelper.GetUnitsCenter(unitGroup.units));

				objectiveCreateChatter = "a2_jp02_cmdr04";
				reinforcmentArrived++;
			}
			else if (reinforcmentArrived == 1)
			{
				objectiveCreateChatter = "a2_jp02_cmdr13";
				reinforcmentArrived++;
			}

			if (objectiveCreateChatter != string.Empty)
			{
				StartTimer("t_DelayCall_CreateNextObjective", 3f, delegate ()
				{
					MissionChatter(Portrait.JP_Commander, objectiveCreateChatter, 0f, 2f, MissionVoiceMode.Normal);
				});
			}
		}
	}

	internal void PlayRandomChatterFromDictionary(Dictionary<string, Portrait> chatterList)
	{
		// Picks a random key by its position; an empty dictionary makes ElementAt throw.
		int whichChatter = ServerRandom.Range(0, chatterList.Count);
		string chatterString = chatterList.Keys.ElementAt(whichChatter);
		Portrait portrait = chatterList[chatterString];

		MissionChatter(portrait, chatterString, 0f, 1f, MissionVoiceMode.Normal);
	}

	// ----------------------

	private void MissionCompletedChatters()
	{
		DelayCall(2f, delegate ()
		{
			MissionChatter(Portrait.JP_Commander, "a2_jp02_cmdr17", 0f, 0.5f, MissionVoiceMode.Normal);
			// When a2_jp02_cmdr28 finishes, OnChatterEnded triggers ratings and victory.
			MissionChatter(Portrait.JP_Commander, "a2_jp02_cmdr28", 0f, 5f, MissionVoiceMode.Normal);
		});
	}

	Objective[] objectiveToHide;

	internal void OnObjectiveCompleted(Objective objective)
	{
		// Marks success and destroys the objective before branching; the branches compare it by
		// reference against the stored fields.
		SetObjectiveSuccess(objective);

		DestroyObjective(objective);

		int objectiveToHideIdx = -1;

		// ---------------------------------
		if (objective == firstObjective)
		{
			CallInCoreGroup();

			StartTimer("Delay_WaitForFirstReinforcement", 6f, delegate
			{
				MissionChatter(Portrait.JP_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
			});

			firstObjective = null;
			objectiveToHideIdx = 0;

		}
		else if (objective == secondObjective)
		{
			MissionChatter(Portrait.JP_Commander, "a2_jp02_cmdr24", 0f, 0.5f, MissionVoiceMode.Normal);

			// Dead beach defenders skip the recon flights; otherwise Player3 gets two recon
			// aircraft, each flown from its start location to its beach location, and the chatter
			// that follows leads to the in-between objective.
			if (areBeachDefendersDead)
			{
				MissionChatter(Portrait.JP_Commander, "a2_jp02_cmdr27", 0f, 2f, MissionVoiceMode.Normal);

				SendInSecondReinforcement();
			}
			else if (areBeachDefendersSpottedByPlayer)
			{
				MissionChatter(Portrait.JP_Commander, "a2_jp02_cmdr26", 0f, 2f, MissionVoiceMode.Normal);

				AddAirSupport(PlayerId.Player3, AircraftType.Recon, 2, 2);
				CallAirStrike(AircraftType.Recon, "L_obj2_recon_beach_1", PlayerId.Player3, null, null, null, "L_obj2_recon_beach_1_start");
				CallAirStrike(AircraftType.Recon, "L_obj2_recon_beach_2", PlayerId.Player3, null, null, null, "L_obj2_recon_beach_2_start");
			}
			else
			{
				MissionChatter(Portrait.JP_Commander, "a2_jp02_cmdr25", 0f, 2f, MissionVoiceMode.Normal);

				AddAirSupport(PlayerId.Player3, AircraftType.Recon, 2, 2);
				CallAirStrike(AircraftType.Recon, "L_obj2_recon_beach_1", PlayerId.Player3, null, null, null, "L_obj2_recon_beach_1_start");
				CallAirStrike(AircraftType.Recon, "L_obj2_recon_beach_2", PlayerId.Player3, null, null, null, "L_obj2_recon_beach_2_start");
			}

			secondObjective = null;
			objectiveToHideIdx = 1;

		}
		else if (objective == secondandhalfObjective)
		{
			MissionChatter(Portrait.JP_Commander, "a2_jp02_cmdr29", 0f, 2f, MissionVoiceMode.Normal);

			SendInSecondReinforcement();

			secondandhalfObjective = null;
			objectiveToHideIdx = 4;

		}
		else if (objective == thirdObjective)
		{
			// check if other objective already completed
			if (fourthObjective == null)
			{
				// The third and fourth objectives can finish in either order; whichever finishes
				// last finds the other field already null and plays the closing chatters.
				MissionCompletedChatters();
			}
			else
			{
				MissionChatter(Portrait.JP_Commander, "cmd_generic02", 0f, 0.5f, MissionVoiceMode.Normal);
				MissionChatter(Portrait.JP_Commander, "a2_jp02_cmdr15", 0f, 2f, MissionVoiceMode.Normal);
			}

			thirdObjective = null;
			objectiveToHideIdx = 2;

		}
		else if (objective == fourthObjective)
		{
			// check if other objective already completed
			if (thirdObjective == null)
			{
				MissionCompletedChatters();
			}
			else
			{
				MissionChatter(Portrait.JP_Commander, "a2_jp02_cmdr16", 0f, 2f, MissionVoiceMode.Normal);
			}

			fourthObjective = null;
			objectiveToHideIdx = 3;

		}

		// ---- hide objective in HUD
		if (objectiveToHideIdx >= 0)
		{
			// The index is a local, so each delegate hides the objective of its own call 30 s
			// later and then clears that slot.
			objectiveToHide[objectiveToHideIdx] = objective;

			StartTimer("t_DelayCall_HideObjective", 30f, delegate()
			{
				HideObjective(objectiveToHide[objectiveToHideIdx]);

				Debug.Log($">>> HIDING OBJECTIVE: {objectiveToHide[objectiveToHideIdx].objectiveLogic.GetType()} <<<");
				objectiveToHide[objectiveToHideIdx] = null;
			});
		}
	}
}
