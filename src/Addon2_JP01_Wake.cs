/*
 * Scripts a Wake Island attack mission that runs from server events. OnStart sets up teams, hidden
 * groups and buildings, then starts a timed opening cutscene. The cutscene's chatter chain ends in
 * EndCutscene, which creates the first objective, and that objective's first voice line creates
 * the second one when it ends. Addon2_JP01_Wake_Obj1 reports wiped target groups back through
 * CallInReinforcement and OnObjectiveCompleted. The handlers share one-shot flags, unload counters
 * and objective references, while DelayCall handles timing and AddCommand closures carry most unit
 * orders.
 */
using System.Collections.Generic;
using Kite;
using UnityEngine;
using UnityEngine.UI;

public class Addon2_JP01_Wake : Mission {
	
	/// <summary>
	/// Counts server updates and goes back to zero on every 20th one, so it stays in the range 0 to
	/// 19.
	/// </summary>
	private ulong serverFrameCount;
	
	/// <summary>
	/// Counts the 20-update ticks from mission start, and OnServerUpdate tests it to pace the
	/// artillery.
	/// </summary>
	private ulong missionTimerSec;
	
	internal Objective firstObjective;
	
	internal Objective secondObjective;
	
	/// <summary>
	/// Set when the matching wave is sent, so CallInReinforcement sends each wave at most once and
	/// then only logs.
	/// </summary>
	private bool firstReinfTrigger;
	
	private bool secondReinfTrigger;
	
	/// <summary>
	/// Set by the mortar group's first combat or by TriggerMortarTeam, and once set it blocks the
	/// scripted mortar barrage and smoke.
	/// </summary>
	private bool mortarTeamGotInCombat;
	
	/// <summary>
	/// One-shot flag, so only the first BoatCaller group to enter combat summons the enemy landing
	/// craft.
	/// </summary>
	private bool enemyReinfBoatTrigger;
	
	/// <summary>
	/// Must match the number of SpawnNextInfantryFromUnitGroup chains started at the 20 s mark
	/// (two). OnUnitGroupFullySpawned counts it down and finalises the landed units at zero.
	/// </summary>
	private int unitGroupsToSpawn = 2;
	
	/// <summary>
	/// The US prototype carries the enemy boat group, and the JP prototype carries both friendly
	/// reinforcement waves.
	/// </summary>
	public UnitPrototype LandingBoatUS;
	
	public UnitPrototype LandingBoatJP;
	
	/// <summary>
	/// The three garrison buildings are looked up once, and OnStart teleports a defender group into
	/// each of them.
	/// </summary>
	internal ServerUnit obj2HQ;
	
	internal ServerUnit obj2AirfieldControllHouse;
	
	internal ServerUnit obj2AirfieldBunker;
	
	/// <summary>
	/// Holds the same three groups that Addon2_JP01_Wake_Obj1 marks for destruction, and
	/// ShootWithArtillery fires from each group that still has active units.
	/// </summary>
	private System.Collections.Generic.List<UnitGroup> targetArtilleries;
	
	/// <summary>
	/// Each wave has two boats, and its Unloaded counter must reach this number before that wave is
	/// handed to Player1.
	/// </summary>
	private int firstReinforcementBoatsMax = 2;
	
	private int firstReinforcementUnloaded;
	
	private int secondReinforcementBoatsMax = 2;
	
	private int secondReinforcementUnloaded;
	
	/// <summary>
	/// Set on each completion and read by a callback 20 s later, so it hides whichever objective
	/// completed most recently.
	/// </summary>
	Objective objectiveToHide;
	
	/// <summary>
	/// Player1 and Player3 share Team1 and Japan, while Player2 is the United States on Team2.
	/// Setup order matters: SeparateStartingUnits runs before InitSkills, and the cutscene starts
	/// last.
	/// </summary>
	internal override void OnStart() {
		year = 1941;
		month = 12;
		secondStarThreshold = 9000;
		thirdStarThreshold = 12000;
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
		SetPlayerNation(PlayerId.Player1, Nation.German);
		SetPlayerNation(PlayerId.Player2, Nation.Allied);
		SetPlayerNation(PlayerId.Player3, Nation.German);
		SetPlayerCountry(PlayerId.Player1, Country.Japan);
		SetPlayerCountry(PlayerId.Player2, Country.UnitedStates);
		SetPlayerCountry(PlayerId.Player3, Country.Japan);
		targetArtilleries = new System.Collections.Generic.List<UnitGroup>();
		targetArtilleries.Add(GetUnitGroup("G_obj1_targetArtillery_1_Wake"));
		targetArtilleries.Add(GetUnitGroup("G_obj1_targetArtillery_2_Wilkes"));
		targetArtilleries.Add(GetUnitGroup("G_obj1_targetArtillery_3_Peale"));
		// Applies challenge-mode settings to enemy units using the flag and 0.75 factor shown.
		MonoBehaviourSingleton<MissionHelper>.instance.ApplyChallangeModeOnEnemyUnits(true, 0.75f, true);
		obj2HQ = GetUnitByName("obj2_HQ");
		obj2AirfieldControllHouse = GetUnitByName("obj2_TargetHouse_1");
		obj2AirfieldBunker = GetUnitByName("obj2_TargetHouse_2");
		TeleportGroupInUnit("G_obj1_North_Village_Defenders_3", GetUnitByName("WakeIsland_House01_NorthVillage_1"), false);
		TeleportGroupInUnit("G_obj1_North_Village_Defenders_4", GetUnitByName("WakeIsland_House01_NorthVillage_2"), false);
		TeleportGroupInUnit("G_obj2_Airport_HQ", obj2HQ, false);
		TeleportGroupInUnit("G_obj2_Airport_Bunker1", obj2AirfieldControllHouse, false);
		TeleportGroupInUnit("G_obj2_Airport_Bunker2", obj2AirfieldBunker, false);
		// Enemy boat groups stay hidden until CallEnemyBoatSupport shows the one it sends.
		foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values) {
			if (unitGroup.name.Contains("EnemyReinforcementBoat")) {
				unitGroup.ShowUnitGroup(false);
			}
		}
		SeparateStartingUnits(GetSelectedGeneral());
		MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();
		// The mortar team cannot be targeted until TriggerMortarTeam turns targeting back on.
		GetUnitGroup("G_obj1_mortar_1").EnableTargeting(false);
		GetUnitGroup("G_obj1_North_Village_Defenders_1").AddPartnerGroup(GetUnitGroup("G_obj1_North_Village_Defenders_2"));
		GetUnitGroup("G_obj1_North_Village_Defenders_1").AddPartnerGroup(GetUnitGroup("G_obj1_North_Village_Defenders_3"));
		GetUnitGroup("G_obj1_North_Village_Defenders_1").AddPartnerGroup(GetUnitGroup("G_obj1_North_Village_Defenders_4"));
		// Every Player1 group that has active units is handed to Player3 and hidden during the
		// cutscene. The landing infantry later gets Player1 back one unit at a time.
		foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values) {
			if (unitGroup.GetActiveUnitCount(true, false) <= 0) {
				continue;
			}
			if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Own) {
				continue;
			}
			SetPlayerForUnitGroup(unitGroup, PlayerId.Player3);
			unitGroup.ShowUnitGroup(false);
		}
		StartCutscene();
	}
	
	/// <summary>
	/// Example: updates 1 to 19 only count up. On update 20 the tick runs with missionTimerSec at
	/// 0, so the artillery fires and the timer becomes 1. It fires again on ticks 8, 16 and so on,
	/// which is every 160 updates.
	/// </summary>
	protected override void OnServerUpdate() {
		serverFrameCount++;
		if (serverFrameCount % 20uL == 0uL) {
			if (missionTimerSec % 8uL == 0uL) {
				ShootWithArtillery();
			}
			serverFrameCount = 0uL;
			missionTimerSec++;
		}
	}
	
	/// <summary>
	/// Each unit fires at a point 299 units along its facing, turned by a random angle between -45
	/// and 46 degrees. Refilling ammoHE to 1 before each shot means the volley never depends on
	/// stored ammunition.
	/// </summary>
	private void ShootWithArtillery() {
		foreach (UnitGroup unitGroup in targetArtilleries) {
			if (unitGroup.GetActiveUnitCount(true, false) <= 0) {
				continue;
			}
			for (int i = 0; i < unitGroup.units.Count; i++) {
				// The unit and command are declared inside the loop, so each deferred closure
				// keeps its own unit rather than the last one.
				ServerUnit unit = unitGroup.units[i];
				float distance = 299f;
				float angle = Kite.ServerRandom.Range(-45f, 46f);
				Vec2 shootPoint = (Vec2)unit.ServerPosition + Vec2.Rotate((Vec2)(unit.ServerRotation * (Vector3)Vec2.forward * distance), angle);
				UnitCommand ucmd = new UnitCommand(UnitCommandType.AttackGround);
				ucmd.targetPoint = (Vector3)shootPoint;
				unit.state.resources.ammoHE = 1f;
				AddCommand("StopAndAttackGround", () => {
					unit.ExecuteCommand(ucmd, true);
				});
			}
		}
	}
	
	/// <summary>
	/// Moves the chosen general's starting units, and Elite units if the WarVeterans skill is
	/// available, into the two Momi groups. Even indexes go to Momi1 and odd ones to Momi2, so 5
	/// units at indexes 4 down to 0 split 3 and 2.
	/// </summary>
	private void SeparateStartingUnits(GeneralType generalType) {
		UnitGroup player1StartingUnits;
		if (generalType == GeneralType.Support) {
			player1StartingUnits = GetUnitGroup("G_player1_Support");
		} else if (generalType == GeneralType.Tank) {
			player1StartingUnits = GetUnitGroup("G_player1_Tank");
		} else {
			player1StartingUnits = GetUnitGroup("G_player1_Infantry");
		}
		Debug.LogFormat(">>> SELECTED GENERAL: {0} <<<", GetSelectedGeneral().ToString());
		// The loop walks backward so the remaining indexes stay valid if SetUnitGroup removes the
		// unit from this list.
		for (int i = player1StartingUnits.units.Count - 1; i >= 0; i--) {
			ServerUnit unit = player1StartingUnits.units[i];
			int momiTeam = (i % 2) + 1;
			SetUnitGroup(unit, GetUnitGroup("G_player1_Momi" + momiTeam));
		}
		if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(PlayerId.Player1, SkillType.WarVeterans)) {
			UnitGroup eliteGroup = GetUnitGroup("G_player1_Elite");
			for (int i = eliteGroup.units.Count - 1; i >= 0; i--) {
				ServerUnit unit = eliteGroup.units[i];
				int momiTeam = (i % 2) + 1;
				SetUnitGroup(unit, GetUnitGroup("G_player1_Momi" + momiTeam));
			}
		}
	}
	
	/// <summary>
	/// Aims 15 units along the unit's facing and adds a random offset of up to 10.
	/// FindNearestValidPoint then moves the point off map edges, dynamic blocks and cells that
	/// restrict infantry.
	/// </summary>
	private Vec2 GetMoveTargetPoint(ServerUnit unit) {
		global::BlockMap.EBlockFlag blockFlags = BlockMap.EBlockFlag.MapEdge | BlockMap.EBlockFlag.Dynamic | BlockMap.EBlockFlag.RestrictInfantry;
		Vec2 pointToMove = unit.ServerYaw.ToDir() * 15f;
		Vec2 majorMovePoint = (Vec2)BlockMap.FindNearestValidPoint((Vector3)Kite.ServerRandom.PosAround((Vec2)unit.ServerPosition + pointToMove, 0f, 10f), 2f, blockFlags, MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap);
		return majorMovePoint;
	}
	
	/// <summary>
	/// Activates one inactive unit per call, starting from the end of the list. The unit is made
	/// invulnerable and ordered to move ahead, lie down and switch to Player1. The method then
	/// calls itself again after 0.3 to 1 s. Once no inactive unit is left, it reports the group as
	/// finished.
	/// </summary>
	private void SpawnNextInfantryFromUnitGroup(UnitGroup unitGroup) {
		bool anyActivation = false;
		for (int i = unitGroup.units.Count - 1; i >= 0; i--) {
			ServerUnit unit = unitGroup.units[i];
			if (!unit.isActive) {
				unit.SetActive(true);
				unit.state.isInvulnerable = true;
				AddCommand("MoveToPosition", () => {
					UnitCommand d1 = new UnitCommand(UnitCommandType.MoveToPoint);
					d1.targetPoint = (Vector3)GetMoveTargetPoint(unit);
					UnitCommand d2 = new UnitCommand(UnitCommandType.SetLay);
					unit.ExecuteCommand(d1, true);
					unit.QueueCommand(d2);
					unit.SetPlayer(PlayerId.Player1);
				});
				anyActivation = true;
				break;
			}
		}
		if (anyActivation) {
			DelayCall(Kite.ServerRandom.Range(0.3f, 1f), delegate() {
				SpawnNextInfantryFromUnitGroup(unitGroup);
			});
		} else {
			OnUnitGroupFullySpawned();
		}
	}
	
	/// <summary>
	/// After both chains finish, the landed Momi units get their AI back and are assigned control
	/// groups: mortars to 3, snipers to 2 and everything else to 1.
	/// </summary>
	private void OnUnitGroupFullySpawned() {
		unitGroupsToSpawn--;
		if (unitGroupsToSpawn <= 0) {
			List<ServerUnit> momi12Units = new System.Collections.Generic.List<ServerUnit>(GetUnitGroup("G_player1_Momi1").units);
			momi12Units.AddRange(GetUnitGroup("G_player1_Momi2").units);
			foreach (ServerUnit unit in momi12Units) {
				unit.state.isDumb = false;
				if (unit.prototype.subtype == Subtype.Mortar) {
					unit.state.controlGroupID = ControlGroupID.Group3;
				} else if (unit.prototype.subtype == Subtype.Sniper) {
					unit.state.controlGroupID = ControlGroupID.Group2;
				} else {
					unit.state.controlGroupID = ControlGroupID.Group1;
				}
			}
		}
	}
	
	private void SkipCutscene() {
	}
	
	/// <summary>
	/// Timeline: the camera follows its path for 28 s. It zooms to 1.1 over 15 s, waits 5 s, then
	/// settles at 1 over 10 s. At 10 s the Americans crawl forward, at 20 s the Momi landing
	/// starts, and at 28 s the Americans retreat. The cmdr04 line then leads to EndCutscene.
	/// </summary>
	private void StartCutscene() {
		EnableCameraCutsceneMode();
		cutsceneCamera.areUnitsVisibleOutsideOfLevelLimits = true;
		cutsceneCamera.isAllEnemyUnitVisible = true;
		cutsceneCamera.MoveOnPath("P_Cutscene_StartCameraMove", 0f, 28f, null, null);
		cutsceneCamera.ZoomTo(0, 0f, delegate() {
			cutsceneCamera.ZoomTo(1.1f, 15f, delegate() {
				DelayCall(5, delegate() {
					cutsceneCamera.ZoomTo(1f, 10f, null);
				});
			});
		});
		// The retreating Americans cannot be targeted until the 20 s step, so the player cannot
		// shoot them before the landing.
		GetUnitGroup("G_obj1_CutScene_RetreatintToForest").EnableTargeting(false);
		DelayCall(10f, delegate() {
			Debug.Log(">>> CRAWLING FORWARD WITH AMERICANS <<<");
			UnitGroup retreatingGroup = GetUnitGroup("G_obj1_CutScene_RetreatintToForest");
			for (int i = 0; i < retreatingGroup.units.Count; i++) {
				ServerUnit unit = retreatingGroup.units[i];
				AddCommand("MoveToPoint_" + i, () => {
					// Smoke throwers move exactly 20 units so they stay near their throw points,
					// and the other units move a random 22 to 28.
					float distanceToMove = unit.name.Contains("Smoke") ? 20f : Kite.ServerRandom.Range(22f, 28f);
					Vec2 pointToMove = (Vec2)(unit.ServerPosition + (Vector3)unit.ServerYaw.ToDir() * distanceToMove);
					UnitCommand moveToPointCmd = new UnitCommand(UnitCommandType.MoveToPoint);
					moveToPointCmd.targetPoint = (Vector3)pointToMove;
					unit.ExecuteCommand(moveToPointCmd, true);
					unit.state.isDumb = false;
				});
			}
			MissionChatter(Portrait.JP_Commander, "a2_jp01_cmdr01", 0f, 4f, MissionVoiceMode.Normal);
			MissionChatter(Portrait.JP_Commander, "a2_jp01_cmdr10", 0f, 2f, MissionVoiceMode.Normal);
		});
		DelayCall(20f, delegate() {
			UnitGroup retreatingGroup = GetUnitGroup("G_obj1_CutScene_RetreatintToForest");
			retreatingGroup.EnableTargeting(true);
			Debug.Log(">>> UNLOADING BIG BOATS <<<");
			SpawnNextInfantryFromUnitGroup(GetUnitGroup("G_player1_Momi1"));
			SpawnNextInfantryFromUnitGroup(GetUnitGroup("G_player1_Momi2"));
		});
		// Retreating turns the group into a Freelancer first. Its retreat later runs
		// TriggerSmokeAndRun through OnUnitGroupRetreated.
		DelayCall(28f, delegate() {
			UnitGroup cutsceneRetreatGroup = GetUnitGroup("G_obj1_CutScene_RetreatintToForest");
			// Invulnerability is removed 5 s after the retreat starts.
			DelayCall(5f, delegate() {
				foreach (ServerUnit unit in cutsceneRetreatGroup.units) {
					unit.state.isInvulnerable = false;
				}
			});
			cutsceneRetreatGroup.EnableTargeting(true);
			cutsceneRetreatGroup.ChangeType(UnitGroup.UnitGroupType.Freelancer);
			cutsceneRetreatGroup.Retreat();
			MissionChatter(Portrait.JP_Commander, "a2_jp01_cmdr04", 0f, 2f, MissionVoiceMode.Normal);
		});
	}
	
	/// <summary>
	/// Fires one artillery volley right away, outside the tick schedule, and creates the first
	/// objective 1.5 s later.
	/// </summary>
	private void EndCutscene() {
		DisableCameraCutsceneMode();
		ShootWithArtillery();
		DelayCall(1.5f, delegate() {
			CreateObjective<Addon2_JP01_Wake_Obj1>("a2_jp01_obj1");
		});
	}
	
	/// <summary>
	/// The BoatCaller group that entered combat picks either the UpperIsland or the IslandBelow
	/// path set. The boat delivers G_EnemyReinforcementBoat's units for Player2 and is destroyed
	/// when done.
	/// </summary>
	private void CallEnemyBoatSupport(bool upBoatTriggered) {
		string regionName = upBoatTriggered ? "UpperIsland" : "IslandBelow";
		string landingCraftPath_In = ("P_EnemyReinforcementBoat_1_" + regionName) + "_In";
		string landingCraftPath_Turn = ("P_EnemyReinforcementBoat_1_" + regionName) + "_Turn";
		string landingCraftPath_Out = ("P_EnemyReinforcementBoat_1_" + regionName) + "_Out";
		GetUnitGroup("G_EnemyReinforcementBoat").ShowUnitGroup(true);
		CallLandingCraft(LandingBoatUS, landingCraftPath_In, landingCraftPath_Turn, landingCraftPath_Out, PlayerId.Player2, GetUnitGroup("G_EnemyReinforcementBoat").units, Player.DeliveryFlags.DestroyOnDone, null, null);
	}
	
	/// <summary>
	/// Both boats carry Player3-owned units, and each boat reports to FirstLandingCraftUnloaded
	/// when it has unloaded.
	/// </summary>
	private void CallInFirstReinforcement() {
		firstReinfTrigger = true;
		string reinfPathPrefix = "first";
		UnitGroup boat1 = GetUnitGroup("G_player1_" + reinfPathPrefix + "Reinforcement_Boat1");
		UnitGroup boat2 = GetUnitGroup("G_player1_" + reinfPathPrefix + "Reinforcement_Boat2");
		boat1.ShowUnitGroup(true);
		boat2.ShowUnitGroup(true);
		string landingCraftPath1 = ("P_" + reinfPathPrefix) + "Reinforcement_Boat1_";
		string landingCraftPath2 = ("P_" + reinfPathPrefix) + "Reinforcement_Boat2_";
		CallLandingCraft(LandingBoatJP, landingCraftPath1 + "In", landingCraftPath1 + "Turn", landingCraftPath1 + "Out", PlayerId.Player3, boat1.units, Player.DeliveryFlags.DestroyOnDone, null, FirstLandingCraftUnloaded);
		CallLandingCraft(LandingBoatJP, landingCraftPath2 + "In", landingCraftPath2 + "Turn", landingCraftPath2 + "Out", PlayerId.Player3, boat2.units, Player.DeliveryFlags.DestroyOnDone, null, FirstLandingCraftUnloaded);
	}
	
	private void CallInSecondReinforcement() {
		secondReinfTrigger = true;
		string reinfPathPrefix = "second";
		UnitGroup boat1 = GetUnitGroup("G_player1_" + reinfPathPrefix + "Reinforcement_Boat1");
		UnitGroup boat2 = GetUnitGroup("G_player1_" + reinfPathPrefix + "Reinforcement_Boat2");
		boat1.ShowUnitGroup(true);
		boat2.ShowUnitGroup(true);
		string landingCraftPath1 = ("P_" + reinfPathPrefix) + "Reinforcement_Boat1_";
		string landingCraftPath2 = ("P_" + reinfPathPrefix) + "Reinforcement_Boat2_";
		CallLandingCraft(LandingBoatJP, landingCraftPath1 + "In", landingCraftPath1 + "Turn", landingCraftPath1 + "Out", PlayerId.Player3, boat1.units, Player.DeliveryFlags.DestroyOnDone, null, SecondLandingCraftUnloaded);
		CallLandingCraft(LandingBoatJP, landingCraftPath2 + "In", landingCraftPath2 + "Turn", landingCraftPath2 + "Out", PlayerId.Player3, boat2.units, Player.DeliveryFlags.DestroyOnDone, null, SecondLandingCraftUnloaded);
	}
	
	/// <summary>
	/// Three artillery wipes and the second objective can call this up to four times. Only the
	/// first two calls send a wave.
	/// </summary>
	internal void CallInReinforcement() {
		if (!firstReinfTrigger) {
			CallInFirstReinforcement();
		} else if (!secondReinfTrigger) {
			CallInSecondReinforcement();
		} else {
			Debug.Log("No more reinforcement to call!");
		}
	}
	
	/// <summary>
	/// The wave passes to Player1 only after both boats have reported. The minimap warning waits 5
	/// s, presumably so the units have moved off the shore, and is placed at the centre of both
	/// groups.
	/// </summary>
	private void FirstLandingCraftUnloaded(ServerUnit executor, UnitCommand ucmd) {
		firstReinforcementUnloaded++;
		if (firstReinforcementUnloaded >= firstReinforcementBoatsMax) {
			SetPlayerForUnitGroup("G_player1_firstReinforcement_Boat1", PlayerId.Player1);
			SetPlayerForUnitGroup("G_player1_firstReinforcement_Boat2", PlayerId.Player1);
			MissionChatter(Portrait.JP_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
			DelayCall(5f, delegate() {
				List<UnitGroup> reinfGroups = new List<UnitGroup> { GetUnitGroup("G_player1_firstReinforcement_Boat1"), GetUnitGroup("G_player1_firstReinforcement_Boat2") };
				Vec2 blinkCenter = (Vec2)MissionHelper.GetUnitGroupsCenter(reinfGroups);
				SendMinimapWarning(MinimapWarningType.Reinforcement, (Vector3)blinkCenter);
			});
		}
	}
	
	/// <summary>
	/// Works the same way as FirstLandingCraftUnloaded, but for the second wave's groups and
	/// counter.
	/// </summary>
	private void SecondLandingCraftUnloaded(ServerUnit executor, UnitCommand ucmd) {
		secondReinforcementUnloaded++;
		if (secondReinforcementUnloaded >= secondReinforcementBoatsMax) {
			SetPlayerForUnitGroup("G_player1_secondReinforcement_Boat1", PlayerId.Player1);
			SetPlayerForUnitGroup("G_player1_secondReinforcement_Boat2", PlayerId.Player1);
			MissionChatter(Portrait.JP_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
			DelayCall(5f, delegate() {
				List<UnitGroup> reinfGroups = new List<UnitGroup> { GetUnitGroup("G_player1_secondReinforcement_Boat1"), GetUnitGroup("G_player1_secondReinforcement_Boat2") };
				Vec2 blinkCenter = (Vec2)MissionHelper.GetUnitGroupsCenter(reinfGroups);
				SendMinimapWarning(MinimapWarningType.Reinforcement, (Vector3)blinkCenter);
			});
		}
	}
	
	/// <summary>
	/// Each bomber trigger fires once because its location is disabled. It only reacts to an
	/// airplane of the given player, Player4 for the first trigger and Player3 for the second.
	/// </summary>
	internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit) {
		if (unit.prototype.subtype == Subtype.Airplane && unit.state.player == PlayerId.Player4 && locationName == "L_obj1_cutscene_bomberTrigger_1") {
			DisableLocation(locationName);
			MoveToLocation("G_obj1_CutScene_Runningmen_1", "L_Cutscene_RunningMen_TargetLoc_1", MoveMode.Normal, null, -1);
		} else if (unit.prototype.subtype == Subtype.Airplane && unit.state.player == PlayerId.Player3 && locationName == "L_obj1_cutscene_bomberTrigger_2") {
			DisableLocation(locationName);
			MoveToLocation("G_obj1_CutScene_Runningmen_2", "L_Cutscene_RunningMen_TargetLoc_2", MoveMode.Normal, null, -1);
		}
	}
	
	/// <summary>
	/// The two branches are exclusive. While the boat trigger is unset, a BoatCaller unit sets it
	/// first and a mortar unit in the same call is not recorded.
	/// </summary>
	internal override void OnUnitGotInCombat(ServerUnit unit) {
		if (!enemyReinfBoatTrigger && unit.unitGroup && unit.unitGroup.name.Contains("BoatCaller")) {
			enemyReinfBoatTrigger = true;
			// Only this exact group name selects the UpperIsland paths, and any other BoatCaller
			// group uses IslandBelow.
			bool upBoatTriggered = unit.unitGroup.name == "G_obj1_BoatCaller_UpperIsland";
			DelayCall(5f, delegate() {
				CallEnemyBoatSupport(upBoatTriggered);
			});
		} else if (!mortarTeamGotInCombat && unit.unitGroup && unit.unitGroup.name == "G_obj1_mortar_1") {
			mortarTeamGotInCombat = true;
		}
	}
	
	/// <summary>
	/// Plays the commander's "other objective left" line (cmdr08 or cmdr09) if the other objective
	/// is still set, and otherwise plays cmdr07. When cmdr07 ends, OnChatterEnded starts victory.
	/// Clearing the field here is what lets the other objective pick cmdr07 later.
	/// </summary>
	internal void OnObjectiveCompleted(Objective objective) {
		SetObjectiveSuccess(objective);
		DestroyObjective(objective);
		if (objective == firstObjective) {
			if (secondObjective != null) {
				MissionChatter(Portrait.JP_Commander, "a2_jp01_cmdr08", 0f, 2f, MissionVoiceMode.Normal);
			} else {
				MissionChatter(Portrait.JP_Commander, "a2_jp01_cmdr07", 0f, 2f, MissionVoiceMode.Normal);
			}
			objectiveToHide = firstObjective;
			firstObjective = null;
		} else if (objective == secondObjective) {
			CallInReinforcement();
			if (firstObjective != null) {
				MissionChatter(Portrait.JP_Commander, "a2_jp01_cmdr09", 0f, 2f, MissionVoiceMode.Normal);
			} else {
				MissionChatter(Portrait.JP_Commander, "a2_jp01_cmdr07", 0f, 2f, MissionVoiceMode.Normal);
			}
			objectiveToHide = secondObjective;
			secondObjective = null;
		}
		DelayCall(20f, delegate() {
			if (objectiveToHide != null) {
				HideObjective(objectiveToHide);
			}
		});
	}
	
	/// <summary>
	/// Stops the mortar team's fire, makes it a Freelancer and sends it back to G_obj1_retreatTo_2.
	/// </summary>
	internal override void OnTimerEnded(string timer) {
		if (timer == "t_STOPMORTARCOVERINGFIRE") {
			UnitGroup mortarTeam = GetUnitGroup("G_obj1_mortar_1");
			foreach (ServerUnit unit in mortarTeam.units) {
				unit.ExecuteCommand(new UnitCommand(UnitCommandType.Stop), true);
			}
			mortarTeam.ChangeType(UnitGroup.UnitGroupType.Freelancer);
			mortarTeam.retreatGroup = GetUnitGroup("G_obj1_retreatTo_2");
			mortarTeam.Retreat();
		}
	}
	
	/// <summary>
	/// Runs only once, and only when G_obj1_infantry_1 retreats. Mortars shell a fixed location,
	/// and riflemen get one smoke grenade each to cover it. After 15 s the team turns Freelancer
	/// and retreats.
	/// </summary>
	private void TriggerMortarTeam(UnitGroup unitGroup) {
		if (mortarTeamGotInCombat || unitGroup.name != "G_obj1_infantry_1") {
			return;
		}
		mortarTeamGotInCombat = true;
		UnitGroup mortarTeam = GetUnitGroup("G_obj1_mortar_1");
		mortarTeam.EnableTargeting(true);
		for (int i = mortarTeam.units.Count - 1; i >= 0; i--) {
			ServerUnit unit = mortarTeam.units[i];
			switch (unit.prototype.subtype) {
			case Subtype.Mortar:
				AttackGroundToLocation(unit, "L_obj1_MortarFire_Loc");
				break;
			case Subtype.Rifle:
				AddCommand("SmokeThrow", delegate() {
					unit.state.resources.smokeGrenade = 1;
					UnitCommand ucmd = new UnitCommand(UnitCommandType.AttackGroundWithSmokeGrenade);
					// The smoke lands between 2 and 5 units from the covering-smoke location.
					ucmd.targetPoint = (Vector3)Kite.ServerRandom.PosAround((Vec2)GetLocation("L_obj1_CoveringSmoke_Loc").position, 2, 5);
					unit.ExecuteCommand(ucmd, true);
				});
				break;
			}
		}
		DelayCall(15f, delegate() {
			mortarTeam.ChangeType(UnitGroup.UnitGroupType.Freelancer);
			mortarTeam.Retreat();
		});
	}
	
	/// <summary>
	/// The unit is looked up when the deferred command runs, not when it is queued. The smoke throw
	/// runs at once, and the run to G_obj1_infantry_4's centre is queued after it.
	/// </summary>
	private void ThrowSmokeAndRun(string unitGroupName, string unitName, string locationName) {
		AddCommand("SmokeAndRun", delegate() {
			ServerUnit unit = GetUnitGroup(unitGroupName).GetUnitByName(unitName);
			Location loc = GetLocation(locationName);
			unit.state.resources.smokeGrenade = 1;
			UnitCommand ucmdSmoke = new UnitCommand(UnitCommandType.AttackGroundWithSmokeGrenade);
			ucmdSmoke.targetPoint = loc.position;
			unit.state.isDumb = false;
			unit.ExecuteCommand(ucmdSmoke, true);
			UnitCommand ucmdRun = new UnitCommand(UnitCommandType.MoveToPoint);
			ucmdRun.targetPoint = (Vector3)GetUnitGroup("G_obj1_infantry_4").center;
			unit.QueueCommand(ucmdRun);
		});
	}
	
	/// <summary>
	/// Reacts only to the cutscene group's retreat and makes its four named smoke throwers cover
	/// their own spots.
	/// </summary>
	private void TriggerSmokeAndRun(UnitGroup unitGroup) {
		if (unitGroup.name != "G_obj1_CutScene_RetreatintToForest") {
			return;
		}
		ThrowSmokeAndRun(unitGroup.name, "USMC_rifle_early_Smoke_1", "L_obj1_smoke_1");
		ThrowSmokeAndRun(unitGroup.name, "USMC_rifle_early_Smoke_2", "L_obj1_smoke_2");
		ThrowSmokeAndRun(unitGroup.name, "USMC_rifle_early_Smoke_3", "L_obj1_smoke_3");
		ThrowSmokeAndRun(unitGroup.name, "USMC_rifle_early_Smoke_4", "L_obj1_smoke_4");
	}
	
	internal override void OnUnitGroupRetreated(UnitGroup unitGroup) {
		TriggerMortarTeam(unitGroup);
		TriggerSmokeAndRun(unitGroup);
	}
	
	/// <summary>
	/// Chains the voice lines into game steps. cmdr03 creates the second objective and plays cmdr06
	/// 5 s later. Both cmdr06 and cmd_generic07 give Player1 one tactical bomber. cmdr07 ends the
	/// mission 5 s later, and cmdr04 closes the cutscene.
	/// </summary>
	internal override void OnChatterEnded() {
		string ChatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
		if (ChatterCode == "a2_jp01_cmdr03") {
			CreateObjective<Addon2_JP01_Wake_Obj2>("a2_jp01_obj2");
			DelayCall(5f, delegate() {
				MissionChatter(Portrait.JP_Commander, "a2_jp01_cmdr06", 0f, 2f, MissionVoiceMode.Normal);
			});
		} else if (ChatterCode == "a2_jp01_cmdr07") {
			DelayCall(5f, delegate() {
				MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
			});
		} else if (ChatterCode == "cmd_generic07") {
			AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 1, 1);
		} else if (ChatterCode == "a2_jp01_cmdr06") {
			AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 1, 1);
		} else if (ChatterCode == "a2_jp01_cmdr04") {
			DelayCall(2f, EndCutscene);
		}
	}
	
	/// <summary>
	/// Each wiped AntiAir group plays a random sergeant line made by appending the number to the
	/// code. It then plays cmd_generic07, which grants air support when it ends.
	/// </summary>
	internal override void OnUnitGroupWipedOut(UnitGroup unitGroup) {
		if (unitGroup.name.Contains("AntiAir")) {
			int chosenChatter = Kite.ServerRandom.Range(1, 4);
			MissionChatter(Portrait.JP_Sergeant, "a2_jp01_srgnt0" + chosenChatter, 0f, 2f, MissionVoiceMode.Normal);
			MissionChatter(Portrait.JP_Commander, "cmd_generic07", 0f, 2f, MissionVoiceMode.Normal);
		}
	}
}
/// <summary>
/// Completes when all three artillery groups are wiped out. Each wipe also calls in reinforcements.
/// It registers itself as the mission's firstObjective, and its cmdr03 line starts the second
/// objective.
/// </summary>
[System.Serializable]
public class Addon2_JP01_Wake_Obj1 : ObjectiveLogic {
	
	private Addon2_JP01_Wake m;
	
	/// <summary>
	/// Each target group maps to its Destroy marker, and removing an entry is what counts a group
	/// as done.
	/// </summary>
	private Dictionary<UnitGroup, Marker> objectiveMarkers = new System.Collections.Generic.Dictionary<UnitGroup, Marker>();
	
	private bool wilkesIslandTransportTriggered;
	
	private UnitGroup wilkesTransport;
	
	public override void OnStart() {
		// Undoes the landing setup by making the Momi units stand up and lose the invulnerability
		// they got when spawned.
		m = (Addon2_JP01_Wake)MonoBehaviourSingleton<Mission>.instance;
		m.firstObjective = objective;
		wilkesTransport = GetUnitGroup("G_obj1_mg_3");
		UnitGroup targetArtillery1 = GetUnitGroup("G_obj1_targetArtillery_1_Wake");
		UnitGroup targetArtillery2 = GetUnitGroup("G_obj1_targetArtillery_2_Wilkes");
		UnitGroup targetArtillery3 = GetUnitGroup("G_obj1_targetArtillery_3_Peale");
		objectiveMarkers.Add(targetArtillery1, objective.AddMarker(MissionHelper.GetUnitsCenter(targetArtillery1), MarkerType.Destroy, MarkerSize.Large));
		objectiveMarkers.Add(targetArtillery2, objective.AddMarker(MissionHelper.GetUnitsCenter(targetArtillery2), MarkerType.Destroy, MarkerSize.Large));
		objectiveMarkers.Add(targetArtillery3, objective.AddMarker(MissionHelper.GetUnitsCenter(targetArtillery3), MarkerType.Destroy, MarkerSize.Large));
		Debug.LogFormat(">>> {0} to complete the following unit group must wipe: <<<", objective.objectiveLogic.GetType());
		foreach (UnitGroup group in objectiveMarkers.Keys) {
			Debug.LogFormat(">>> <color=yellow>{0}</color> <<<<", group.name);
		}
		// The commander line plays 10 s later, and its end creates the second objective.
		DelayCall(10f, delegate() {
			MissionChatter(Portrait.JP_Commander, "a2_jp01_cmdr03", 0f, 2f, MissionVoiceMode.Normal);
		});
		foreach (ServerUnit unit in GetUnitGroup("G_player1_Momi1").units) {
			unit.ExecuteCommand(new UnitCommand(UnitCommandType.SetBaseStand), true);
			unit.state.isInvulnerable = false;
		}
		foreach (ServerUnit unit in GetUnitGroup("G_player1_Momi2").units) {
			unit.ExecuteCommand(new UnitCommand(UnitCommandType.SetBaseStand), true);
			unit.state.isInvulnerable = false;
		}
	}
	
	/// <summary>
	/// Runs at most once, triggered by the first combat of G_obj1_mg_3. The flag is set even if the
	/// transport is missing or has no passengers, so it is never retried. Otherwise the transport
	/// drives its path and unloads on arrival.
	/// </summary>
	private void TriggerWilkesTransportAction() {
		if (wilkesIslandTransportTriggered) {
			return;
		}
		wilkesIslandTransportTriggered = true;
		ServerUnit transport = GetUnitGroup("G_obj1_Wilkes_1").GetUnitByName("US_transport");
		if (transport != null) {
			if (transport.crewManager.HasPassengers()) {
				MoveOnPath(transport, "P_Wilkes_Jeep_1", MoveMode.Normal, delegate(ServerUnit executor, UnitCommand command) {
					UnloadPassengers(executor);
				});
			}
		}
	}
	
	public override void OnUnitGotInCombat(ServerUnit unit) {
		if (unit.unitGroup && unit.unitGroup == wilkesTransport) {
			TriggerWilkesTransportAction();
		}
	}
	
	/// <summary>
	/// Removing the entry means a group can never be counted twice. The objective completes when
	/// the dictionary is empty.
	/// </summary>
	public override void OnUnitGroupWipedOut(UnitGroup unitGroup) {
		if (objectiveMarkers.ContainsKey(unitGroup)) {
			objectiveMarkers[unitGroup].Destroy();
			objectiveMarkers.Remove(unitGroup);
			m.CallInReinforcement();
			if (objectiveMarkers.Count <= 0) {
				m.OnObjectiveCompleted(objective);
			}
		}
	}
	
	public override void OnChatterEnded() {
	}
	
	/// <summary>
	/// Wipes all three target groups to finish the objective without fighting.
	/// </summary>
	public override void OnSkipObjective() {
		MissionHelper.WipeUnitGroup(GetUnitGroup("G_obj1_targetArtillery_1_Wake"));
		MissionHelper.WipeUnitGroup(GetUnitGroup("G_obj1_targetArtillery_2_Wilkes"));
		MissionHelper.WipeUnitGroup(GetUnitGroup("G_obj1_targetArtillery_3_Peale"));
	}
}
