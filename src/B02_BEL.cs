using System;
using System.Collections.Generic;
using System.Linq;
using Kite;
using UnityEngine;

public class B02_BEL : Mission {

	// the total seconds passed since the mission start
	internal ulong serverFrameCount;
	/// <summary>
	/// Advanced once per 20 server frames in OnServerUpdate, so a tick rate other than 20 per
	/// second makes this drift from real seconds.
	/// </summary>
	internal ulong missionTimerSec;

	#region Player2 fields

	// the tank which the player should escape with
	internal ServerUnit escapeTank;

	#endregion

	#region Player1 fields

	// the core group of the Player1
	internal List<ServerUnit> playerUnits;
	private UnitGroup playerGroup;

	// unique player1 units that we can identify from the units groups
	private ServerUnit sniper;
	private ServerUnit officer;
	internal ServerUnit medic;

	// the supply and repair vehicle outside the second cabin
	internal ServerUnit supplyVehicleNorth;
	internal ServerUnit repairVehicleSouth;
	internal ServerUnit supplyVehicleSouth;

	// warehouses to blow up
	internal ServerUnit mainWarehouse;
	private ServerUnit left_Warehouse;
	private ServerUnit right_Warehouse;

	// main warehouse barrel, this will be blown up first
	private ServerUnit warehouse_barrel;

	#endregion

	#region Objectives

	// main objectives
	internal Objective allMenMustSurvive;

	// objective chains
	internal Objective repairTank;
	internal Objective escapeInTank;
	internal Objective crossTheRiver;

	// side objectives
	internal Objective prisoners;
	internal Objective escapeInBoat;
	internal Objective blowUpWarehouse;
	internal Objective lureOutGermans;

	#endregion

	#region Prototypes

	// paratrooper plane prototype
	public UnitPrototype skytrain;

	// warehouse main barrel "tnt" prototype
	public UnitPrototype tnt;

	// "ge_halftrack" prototype
	public UnitPrototype ge_halftrack;

	#endregion

	#region Patrol variables

	// all patrol group objects, with all necessary data
	List<Patrol> patrols;

	// for special chatter when the patrol halftrack is near
	private List<ServerUnit> halftrack_patrols;

	// all enemy ground vehicles, because they cannot repair, so they need to be removed from the mission when critically injured
	private List<ServerUnit> enemyGroundVehicles;

	// all enemy unit groups on which the player can get a rating objective
	private List<UnitGroup> enemyUnitGroups;

	#endregion

	#region Mood chatter variables

	// all mood chatter keys that can be played
	private string[] moodChatterCodes;
	// axis with length of chatters, 
	// values corresponding to chatter types:
	// 0 --> npc portrait got wipe out
	// 1 --> sniper spotted enemies
	// 2 --> halftrack near
	// 3 --> distracted enemies opening fire
	private int[] moodChatterType;
	// axis with length of chatter types, values:
	// index 0 --> npc portrait got wipe out
	// index 1 --> sniper spotted enemies
	// index 2 --> halftrack near
	// index 3 --> distracted enemies opening fire
	private bool[] moodChatterTypeEnabled;
	// special boolean for halftrack chatter
	private bool halftrack_chatter;

	#endregion

	// variables
	internal bool repairVehcileFound;

	// after gettin this close to the dead body positions, the chatter will play
	private Vec2 deadSoldiersPosition;
	private Vec2 deadSoldiersPosition2;

	private int paratroopersJumped;
	private bool cutsceneEnded;

	// because we iterate over "playerUnits", for delayfunctions they need to be check only once
	private bool deadSoldiersTriggered;
	private bool deadSoldiersTriggered2;
	private bool escapeTankTriggered;

	internal override void OnStart() {
		// init player teams and player nations
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player3, TeamId.Team1);

		SetPlayerNation(PlayerId.Player1, Nation.Allied);
		SetPlayerNation(PlayerId.Player2, Nation.German);
		SetPlayerNation(PlayerId.Player3, Nation.Allied);

		SetPlayerCountry(PlayerId.Player1, Country.UnitedStates);
		SetPlayerCountry(PlayerId.Player2, Country.Germany);
		SetPlayerCountry(PlayerId.Player3, Country.UnitedStates);


		// Player2 units
		escapeTank = GetUnitByName("EscapeTank");
		escapeTank.state.isNeutralTarget = true;


		// Player1 units
		playerGroup = GetUnitGroup("G_player1_Core");
		playerUnits = new List<ServerUnit>();
		playerUnits.AddRange(playerGroup.units);

		officer = playerGroup.GetUnitByName("US_para_officer_bm");
		medic = playerGroup.GetUnitByName("US_para_medic_bm");
		sniper = playerGroup.GetUnitByName("US_para_sniper");

		mainWarehouse = MonoBehaviourSingleton<B02_BEL_Helper>.instance.wareHouseBuildings[0].serverUnit;
		left_Warehouse = MonoBehaviourSingleton<B02_BEL_Helper>.instance.wareHouseBuildings[1].serverUnit;
		right_Warehouse = MonoBehaviourSingleton<B02_BEL_Helper>.instance.wareHouseBuildings[2].serverUnit;

		warehouse_barrel = GetUnitByName("ExplosiveBarrel1_cutscene");

		supplyVehicleNorth = GetUnitByName("GE_supply_north");
		supplyVehicleSouth = GetUnitByName("GE_supply_south");
		repairVehicleSouth = GetUnitByName("GE_repair_south");

		GetUnitGroup("G_player1_AlliedPrisoners_Dummy").ShowUnitGroup(false);
		GetUnitGroup("G_player1_BoatHouse_Dummy").ShowUnitGroup(false);
		GetUnitGroup("G_player1_CabinAllies").ShowUnitGroup(false);
		GetUnitGroup("G_player2_cabin2_ambush").ShowUnitGroup(false);

		// mood chatters
		moodChatterCodes = new[]{
			"b02_sniper_01_cc", "b02_officer_01_cc", 
			"b02_sniper_02_cc", "b02_sniper_03_cc", "b02_medic_05_cc",
			"b02_officer_03_cc", "b02_officer_04_cc"
		};

		moodChatterType = new[]{0,0,1,1,2,3,3};
		moodChatterTypeEnabled = new[]{true,true,true,true};

		// this is for init unit levels
		MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();

		// save all enemy unit groups into lists
		halftrack_patrols = new List<ServerUnit>();
		enemyGroundVehicles = new List<ServerUnit>();

		foreach (ServerUnit serverUnit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits) {
			if (serverUnit.GetUnitAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy) {
				continue;
			}

			// needs to be removed if it gets critically injured
			if (serverUnit.IsGroundVehicle()) {
				enemyGroundVehicles.Add(serverUnit);
				if (serverUnit.prototype == ge_halftrack && serverUnit.unitGroup && serverUnit.unitGroup.name.Contains("Patrol")) {
					halftrack_patrols.Add(serverUnit);
				}
			}
		}

		enemyUnitGroups = new List<UnitGroup>();

		foreach (var unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values) {
			if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy) {
				continue;
			}
			enemyUnitGroups.Add(unitGroup);
		}

		// initialize patrol data
		AssemblePatrolGraph();

		// for dead soldiers cutscene
		deadSoldiersPosition = MissionHelper.GetUnitsCenter(GetUnitGroup("G_player1_AlliedPrisoners_Dead").units);
		deadSoldiersPosition2 = MissionHelper.GetUnitsCenter(GetUnitGroup("G_player1_AlliedPrisoners_Dead_2").units);

		// the player1 core must be invisible so they dont show in the cutscene
		SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);

		// disable targetting of these units in the cutscene
		GetUnitGroup("G_warehouse_1").EnableTargeting(false);
		// hide the prisoner group because they should fight in the cutscene
		GetUnitGroup("G_player1_AlliedPrisoners").ShowUnitGroup(false);
		// start firing at the allies
		AttackMoveOnPath("G_warehouse_3", "P_warehouse_patrol_1", MoveMode.Patrol, null);
		AttackMoveOnPath("G_warehouse_4", "P_warehouse_patrol_1", MoveMode.Patrol, null);

		// cutscene vehicles need headlights
		SetVehicleLights(true, 0f);

		StartCutscene();
	}

	private void StartCutscene() {
		EnableCameraCutsceneMode();

		SendCutscenePatartooperPlanes();
		// so we can see the ally paratroopers
		cutsceneCamera.areUnitsVisibleOutsideOfLevelLimits = true;
		cutsceneCamera.isAllEnemyUnitVisible = true;

		DelayCall(6f, () => {
			// allow the paratroopers to fire at the allies
			GetUnitGroup("G_warehouse_1").EnableTargeting(true);
		});

		DelayCall(16f, () => {
			AddAirSupport(PlayerId.Player3, AircraftType.ParatrooperPlane);

			// The landing callback fires per paratrooper. OnParatrooperLanded reacts once, on the
			// third landing.
			var po = CallAirStrike(AircraftType.ParatrooperPlane, "L_para_targetLoc", PlayerId.Player3, null, OnParatrooperLanded, GetUnitGroup("G_player1_Core").units, "L_para_5");
			po.state.hp = 0.3f;
		});

		cutsceneCamera.MoveOnPath("P_Cutscene_Paratrooper_1", 0f, 17f);

		DelayCall(18f, () => {
			cutsceneCamera.TeleportTo(MonoBehaviourSingleton<GameLogic>.instance.GetPath("P_Cutscene_Paratrooper_2").spine[0].point, 0f, null, () => {
				cutsceneCamera.MoveOnPath("P_Cutscene_Paratrooper_2", 0f, 9f, null, () => {
					cutsceneCamera.MoveOnPath("P_Cutscene_Paratrooper_3", 0f, 4f);
				});
				cutsceneCamera.TurnTo(20f, 60f);

				GetUnitGroup("G_detectorDummies").ShowUnitGroup(false);
				GetUnitGroup("G_warehouse_5").ShowUnitGroup(false);
			});
		});

		cutsceneCamera.TurnTo(20f, 0f);
		cutsceneCamera.ZoomTo(1.6f, 0f);

		DelayCall(1f, () => {
			cutsceneCamera.TurnTo(0f, 15f);
		});
	}

	private void SkipCutscene() {
		CreateObjective<B02_BEL_ExtractionPoint>("b02_07");
		CreateObjective<B02_BEL_AllMenMustSurvive>("b02_01");
	}

	internal void PlayMoodChatter(Portrait portrait, string chatterCode, float onHoldTiimer = 60f) {
		// If a code appears more than once, the last match wins because the loop does not break.
		int index = -1;
		for (int i = 0; i < moodChatterCodes.Length; i++) {
			string chatter = moodChatterCodes[i];
			if (chatter == chatterCode) {
				index = i;
			}
		}
		// out of range
		if (index < 0) {
			Debug.LogFormat("Mood chatter key not found: {0}", chatterCode);
			return;
		}
		if (MonoBehaviourSingleton<MissionHelper>.instance.missionChatterUsed) {
			Debug.Log("Could not play mood chatter because other chatter was used!");
			return;
		}
		// moodChatterType maps each entry of moodChatterCodes to a slot in moodChatterTypeEnabled,
		// so the three arrays must be edited together. For example, index 4 ("b02_medic_05_cc")
		// maps to type 2.
		int chatterTypeIndex = moodChatterType[index];
		if (chatterTypeIndex >= moodChatterTypeEnabled.Length) {
			Debug.Log("Something went wrong with mood chatter indices!");
			return;
		}
		if (moodChatterTypeEnabled[chatterTypeIndex] == false) {
			Debug.LogFormat("Mood chatter is on hold: {0}", chatterCode);
			return;
		}
		// chatter is on hold until timer overrides current value
		moodChatterTypeEnabled[chatterTypeIndex] = false;
		DelayCall(onHoldTiimer, () => {
			moodChatterTypeEnabled[chatterTypeIndex] = true;
		});

		MissionChatter(portrait, moodChatterCodes[index], 0f, 0f, MissionVoiceMode.Normal);
	}

	internal override void OnUnitGroupWipedOut(UnitGroup unitGroup) {
		if (enemyUnitGroups.Contains(unitGroup)) {
			enemyUnitGroups.Remove(unitGroup);

			// Chatter plays only when the wiped-out group's center is not fully inside the camera
			// frustum, so it is heard for kills the player cannot see.
			if (MonoBehaviourSingleton<CameraControl>.instance.mainCameraFrustum.CheckSphere(unitGroup.center, 1f) < 1) {
				// ServerRandom.Range(2,4) yields 2 or 3 if the upper bound is exclusive, which
				// gives the keys b02_sniper_02_cc and b02_sniper_03_cc. Both keys are in
				// moodChatterCodes with type 1.
				string chatter = "b02_sniper_0" + ServerRandom.Range(2,4) + "_cc";
				PlayMoodChatter(Portrait.US_AirbSniper, chatter, 60f);
			}
		}
	}

	private void SendCutscenePatartooperPlanes() {
		DelayCall(5f, () => {
			Play3DMissionSound("bomb_alarm");
		});

		// Five planes are spawned, from L_para_0 through L_para_4. The real drop plane is launched
		// from L_para_5 in StartCutscene.
		for (int i = 0; i <= 4; i++) {
			Location c = GetLocation("L_para_" + i);

			// Each plane flies 350 units straight ahead along its location's yaw and is removed
			// when it arrives.
			Vec2 targetPosition = c.position + Vec2.Rotate(Vec2.forward * 350f, c.rotation.eulerAngles.y);
			ServerUnit airCraft = CreateUnit(skytrain, c.position, c.rotation, PlayerId.Player3);
			// Only the last plane becomes a neutral target.
			airCraft.state.hp = 0.3f;
			if (i == 4) {
				airCraft.state.isNeutralTarget = true;
			}

			AddCommand("MoveAircraft", () => {
				UnitCommand moveToTargetCommand = new UnitCommand(UnitCommandType.MoveToPoint);
				moveToTargetCommand.targetPoint = targetPosition;
				moveToTargetCommand.flags |= CommandFlags.Internal;
				moveToTargetCommand.CompletionDelegate += (executor, command) => {
					RemoveUnit(executor);
				};
				airCraft.ExecuteCommand(moveToTargetCommand, true);
			});
		}
	}

	private void OnParatrooperLanded(ServerUnit unit, UnitCommand ucmd) {
		if (cutsceneEnded) {
			return;
		}
		paratroopersJumped++;
		// cutsceneEnded keeps later landings from re-teleporting the camera or reissuing the
		// formation move.
		if (paratroopersJumped >= 3) {
			cutsceneEnded = true;
			cutsceneCamera.TeleportTo(GetLocation("L_para_targetLoc").position, 30, 0, () => {
				cutsceneCamera.TurnTo(0, 10);

				MovePlayerUnitsInFormation(playerUnits, GetLocation("L_para_targetLoc").position);

				// i have no idea why but if you combine these two voice lines it cuts off, hence this dumb delay
				MissionChatter(Portrait.US_AirbSgt, "b02_officer_07_cutscene", 0f, 0.5f);
				// The second line is queued with a larger delay so the two voice lines do not run
				// together.
				MissionChatter(Portrait.US_AirbSgt, "b02_officer_08_cutscene", 0f, 1f);
			});
		}
	}

	private void TriggerAmmoWarehouse() {
		DisableLocation("L_AmmoWareHouseTriggerZone_1");

		MissionChatter(Portrait.US_AirbSniper, "b02_sniper_01_aw", 0f, 2f);
		MissionChatter(Portrait.US_AirbSniper, "b02_sniper_02_aw", 0f, 2f);

		Debug.Log(">>> Ammo warehouse chain triggered <<<");
		DisableLocation("L_TownTriggerZone_1");
		DisableLocation("L_TownTriggerZone_2");
	}

	private void TriggerBoatHouse() {
		DisableLocation("L_BoatHouseTriggerZone_1");
		DisableLocation("L_BoatHouseTriggerZone_2");
		DisableLocation("L_BoatHouseTriggerZone_3");

		MissionChatter(Portrait.US_AirbMedic, "b02_medic_01_b", 0f, 2f);
		MissionChatter(Portrait.US_AirbSniper, "b02_sniper_03_b", 0f, 2f);
	}

	protected override void OnServerUpdate() {
		serverFrameCount++;

		// check unit critical damage
		for (int i = enemyGroundVehicles.Count - 1; i >= 0; i--) {
			ServerUnit tmpUnit = enemyGroundVehicles[i];
			if (tmpUnit.isActive) {
				if (tmpUnit.NeedCriticalRepair()) {
					tmpUnit.state.hp = 0f;
					enemyGroundVehicles.Remove(tmpUnit);
				}
			}
		}

		// Every 20th frame counts as one mission second, so the frame counter is reset here and
		// never grows without bound.
		if (serverFrameCount % 20 == 0) {
			missionTimerSec++;
			serverFrameCount = 0;

			// soldiers could spawn near dead soldiers
			CheckHalftrackChatter();
			CheckDeadSoldiersNearby();

			// A core unit with no owner that is still a neutral target loses that flag here, and
			// the log line prints only once per unit.
			foreach (ServerUnit pu in playerUnits) {
				if (!pu.HasOwner() && pu.state.isNeutralTarget) {
					pu.state.isNeutralTarget = false;
					Debug.LogFormat(">>> {0} is no longer a neutral target! <<<", pu.name);
				}
			}

			// Patrols are checked every 5 mission seconds, which is every 100 server frames.
			if (missionTimerSec % 5 == 0) {
				foreach (Patrol patrol in patrols) {

					// check whether to start the patrol
					patrol.Update(playerUnits);
				}
			}
		}
	}


	#region chatter and cutscene triggers

	private void CheckHalftrackChatter() {
		if (halftrack_chatter == false) {
			foreach (var item in halftrack_patrols) {
				if (item.IsVisible(PlayerId.Player1)) {
					MissionChatter(Portrait.US_AirbMedic, "b02_medic_06_cc", 0f, 0.5f);
					MissionChatter(Portrait.US_AirbSniper, "b02_sniper_05_cc", 0f, 0.5f);
					halftrack_chatter = true;
					return;
				}
			}
		}
	}

	private void CheckDeadSoldiersNearby() {
		// Each flag makes its trigger fire once, even though several player units can pass the
		// distance check in the same tick.
		foreach (ServerUnit pu in playerUnits) {
			// MinimapWarnings need to be sent at the exact location --> cannot use a spawned group from the GUI editor (in this case, the dead soldier group)
			if (!deadSoldiersTriggered && Vec2.Distance(pu.ServerPosition, deadSoldiersPosition) < 80) {
				deadSoldiersTriggered = true;

				UnitGroup deadGroup = GetUnitGroup("G_player1_AlliedPrisoners_Dead");
				foreach (ServerUnit du in deadGroup.units) {
					du.state.hp = 0f;
				}

				Debug.Log(">>> Dead parachutes triggered <<<");
			}
			if (!deadSoldiersTriggered2 && Vec2.Distance(pu.ServerPosition, deadSoldiersPosition2) < 80) {
				deadSoldiersTriggered2 = true;

				UnitGroup deadGroup = GetUnitGroup("G_player1_AlliedPrisoners_Dead_2");
				foreach (ServerUnit du in deadGroup.units) {
					du.state.hp = 0f;
				}

				Debug.Log(">>> Dead parachutes triggered <<<");
			}

			// start escape cutscene
			if (!escapeTankTriggered && escapeTank.IsVisible(PlayerId.Player1)) {
				escapeTankTriggered = true;
				TriggerEscapeTankObjective();
			}
		}
	}

	private void StartEndingCutscene() {
		// turn on all player1 units for the endingcutscene
		foreach (ServerUnit pu in playerUnits) {
			// me-CCU
			if (pu.HasOwner() && pu.ownerUnit.state.player != PlayerId.Player3) {
				pu.ownerUnit.SetPlayer(PlayerId.Player3);
			} // infantry
			else {
				pu.SetPlayer(PlayerId.Player3);
			}
		}

		MissionChatter(Portrait.US_AirbSgt, "b02_officer_01_ec", 0f, 0.5f);
		MissionChatter(Portrait.US_AirbSgt, "b02_officer_02_ec", 0f, 1f);
		MissionChatter(Portrait.US_AirbMedic, "b02_medic_01_ec", 0f, 2f);
	}

	private void TriggerEscapeTankObjective() {
		// If the repair vehicle is already gone, the repair and escape chain never starts, because
		// RepairTank is created only after "b02_sniper_03_t" ends.
		if (repairVehicleSouth.isDead || repairVehicleSouth.isDestroyed) {
			MissionChatter(Portrait.US_AirbSniper, "b02_sniper_01_t", 0f, 2f);
			MissionChatter(Portrait.US_AirbSniper, "b02_sniper_03_r", 0f, 2f);

			Debug.Log(">>> Escape tank chain did not trigger because repair vehicle is destroyed <<<");
		} else {
			DelayCall(3f, () => {
				SendMinimapWarning(MinimapWarningType.POI, escapeTank.ServerPosition);
			});

			MissionChatter(Portrait.US_AirbSniper, "b02_sniper_03_t", 0f, 0.5f);
			MissionChatter(Portrait.US_AirbSgt, "b02_officer_04_t", 0f, 2f);

			Debug.Log(">>> Escape tank chain triggered <<<");
		}
	}

	private void FirstCabinCutscene() {
		Vec2 cabinCenter = GetUnitByName("cabin1").ServerPosition;

		cutsceneCamera.MoveToPoint(cabinCenter, 4f, () => {
			cutsceneCamera.TurnTo(-60, 20);

			DelayCall(1.5f, () => {
				MissionChatter(Portrait.US_AirbSniper, "b02_sniper_01_fc", 0, 1f);
				MissionChatter(Portrait.US_AirbMedic, "b02_medic_01_fc", 0, .2f);
				MissionChatter(Portrait.US_AirbSniper, "b02_sniper_02_fc", 0, .2f);
				MissionChatter(Portrait.US_AirbMedic, "b02_medic_02_fc", 0, 0);
			});
		});

		// The core group was handed to Player3 in OnStart to hide it during the cutscene. Control
		// returns to Player1 here.
		SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
		GetLocation("L_Cabin1_FinalTrigger").activeLocation = true;
	}

	#endregion

	internal void OnObjectiveCompleted(Objective objective) {
		DestroyObjective(objective);
		SetObjectiveSuccess(objective);

		// Once crossTheRiver is null, completed objectives are still destroyed and marked as
		// successes, but no follow-up logic runs.
		if (crossTheRiver == null) return;

		if (objective == crossTheRiver) {
			// This recursive call is reached while crossTheRiver is still set, so the
			// allMenMustSurvive branch runs and clears that field before crossTheRiver itself is
			// cleared.
			OnObjectiveCompleted(allMenMustSurvive);
			crossTheRiver = null;

			HideAllUncompletedObjectives();
			StartEndingCutscene();
		} else if (objective == allMenMustSurvive) {
			allMenMustSurvive = null;
		} else if (objective == repairTank) {
			// The escape tank's fuel picks which follow-up line plays. Either line later creates
			// EscapeTank in OnChatterEnded.
			string chatter = escapeTank.state.resources.fuel > 0 ? "b02_officer_02_t" : "b02_officer_03_t";

			MissionChatter(Portrait.US_AirbSgt, chatter, 0f, 2f);
		} else if (objective == prisoners) {
			prisoners = null;

			// persuade chatter
			MissionChatter(Portrait.US_AirbSld, "b02_smg_01_p", 0f, 0.2f);
			MissionChatter(Portrait.US_AirbSgt, "b02_officer_02_p", 0f, 2f);

			// free from prisoners state
			UnitGroup prisonerGroup = GetUnitGroup("G_player1_AlliedPrisoners");
			foreach (ServerUnit au in prisonerGroup.units) {
				au.state.isPrisoner = false;
			}

			// Freed prisoners join playerUnits, so they count toward formations, the boat counter
			// and the ending move.
			playerUnits.AddRange(prisonerGroup.units);

			DisableLocation("L_Prisoners_Player2Count");
			DisableLocation("L_Prisoners_RescueZone");

			// The owner change is deferred by one frame, after the isPrisoner flags have been
			// cleared.
			DelayCallNextFrame(() => {
				SetPlayerForUnitGroup(prisonerGroup, PlayerId.Player1);
			});
			ShowUnitGroup("G_player1_AlliedPrisoners_Dummy", false);
		} else if (objective == blowUpWarehouse) {
			blowUpWarehouse = null;

			StartWareHouseCutscene();
		} else if (objective == escapeInBoat) {
			escapeInBoat = null;

			GetUnitGroup("G_player1_BoatHouse_Dummy").ShowUnitGroup(false);

			UpdateObjectiveText(objective, "b02_06_final");
			TriggerRiverCrossing();
		} else if (objective == escapeInTank) {
			escapeInTank = null;
		} else if (objective == lureOutGermans) {
			lureOutGermans = null;
			// cutscene allies help
			MoveOnPath("G_help_3", "P_townToWarehouse_1");
			MoveOnPath("G_help_4", "P_townToWarehouse_2");
			Debug.Log(">>> Nazis has been lured out from the town! <<<");

			DelayCall(7f, () => {
				MissionChatter(Portrait.US_AirbSgt, "b02_officer_02_aw", 0f, 2f);
			});
		}
	}

	private void HideAllUncompletedObjectives() {
		// If the tank has already reached the exit when the river is crossed, it counts as
		// completed instead of being hidden.
		if (escapeTank.IsInLocation("L_ExitLoc")) {
			OnObjectiveCompleted(escapeInTank);
		} else if (escapeInTank != null) {
			HideObjective(escapeInTank);
		}

		if (lureOutGermans != null) {
			HideObjective(lureOutGermans);
		}
		if (blowUpWarehouse != null) {
			HideObjective(blowUpWarehouse);
		}
		if (repairTank != null) {
			HideObjective(repairTank);
		}
		if (prisoners != null) {
			HideObjective(prisoners);
		}
		if (escapeInBoat != null) {
			HideObjective(escapeInBoat);
		}
	}

	private void StartWareHouseCutscene() {
		EnableCameraCutsceneMode();

		DisableLocation("L_AmmoWareHouse_Explosion");
		GetUnitGroup("G_detectorDummies").ShowUnitGroup(true);

		// player units cannot move away from tp position and destroy the detector
		foreach (ServerUnit pu in playerUnits) {
			pu.state.isInvulnerable = true;
			pu.state.isDumb = true;

			pu.ExecuteCommand(new UnitCommand(UnitCommandType.Stop), true);
		}

		// the warehouse is between player and left/right warehouse
		Vec2 playerCenter = MissionHelper.GetUnitsCenter(playerGroup);

		// choose the closest warehouse to player
		Vec2 teleportTo = GetLocation("L_AmmoWareHouse_TeleportTo_1").position;
		// The teleport target is whichever of the two locations lies nearer the player group's
		// center.
		if (Vec2.Distance(playerCenter, teleportTo) > Vec2.Distance(playerCenter, GetLocation("L_AmmoWareHouse_TeleportTo_2").position)) {
			teleportTo = GetLocation("L_AmmoWareHouse_TeleportTo_2").position;
		}

		DelayCallNextFrame(() => {
			TeleportPlayerUnitsInFormation(teleportTo);
		});

		cutsceneCamera.TeleportTo(MonoBehaviourSingleton<GameLogic>.instance.GetPath("P_Cutscene_WareHouse").spine[0].point, 0, 1, () => {
			cutsceneCamera.MoveOnPath("P_Cutscene_WareHouse", 0f, 10f, null, () => {
				// move to teleport position with new fov, looks better
				cutsceneCamera.TeleportTo(teleportTo, null, null, () => {
					GetUnitGroup("G_detectorDummies").ShowUnitGroup(false);

					// player units can move and get vulnerable again and destroy left/right warehouse soon after
					foreach (ServerUnit pu in playerUnits) {
						pu.state.isInvulnerable = false;
						pu.state.isDumb = false;
					}

					DisableCameraCutsceneMode();
				});
			});

			// The staggered delays of 2.8, 3.2 and 3.5 seconds make the side warehouses and the
			// barrel go off one after another.
			if (left_Warehouse.IsAlive()) {
				DelayCall(2.8f, () => {
					DestroyWareHouse(left_Warehouse);
				});
			}
			if (right_Warehouse.IsAlive()) {
				DelayCall(3.2f, () => {
					DestroyWareHouse(right_Warehouse);
				});
			}

			DelayCall(3.5f, () => {
				if (warehouse_barrel.IsAlive()) {
					warehouse_barrel.state.hp = 0f;
				}
			});
		});

		// can happen that this is still on by the player so we need to turn this off
		if (lureOutGermans != null) {
			OnObjectiveCompleted(lureOutGermans);
		}
	}

	// "unit", one of the left/right warehouses
	private void DestroyWareHouse(ServerUnit unit) {
		// The hp read here is the base value. Damage is applied in steps of 70%, then 40%, then 0.
		// For example, hp 1.0 becomes 0.7, then 0.4 after about one second, then 0 after about one
		// more.
		float hp = unit.state.hp;

		unit.state.hp = hp * 0.7f;

		DelayCall(ServerRandom.Range(0.8f, 1.2f), () => {
			unit.state.hp = hp * 0.4f;

			DelayCall(ServerRandom.Range(0.8f, 1.2f), () => {
				unit.state.hp = 0f;
			});
		});
	}

	private void TriggerRiverCrossing() {
		EnableCameraCutsceneMode();

		cutsceneCamera.MoveToPoint(GetLocation("L_BoatHouse_TeleportTrigger").position, 2f, () => {
			ServerUnit escapeBoat = GetUnitByName("US_escapeBoat");
			// all player units will move to boathouse

			Vec2 runPos = GetLocation("L_BoatHouse_TeleportTrigger").position;

			for (int i = 0; i < playerUnits.Count; i++) {
				ServerUnit unit = playerUnits[i];
				// Units are sent half a second apart. With 6 units, the sends happen at 1.0, 1.5,
				// and so on up to 3.5 seconds.
				DelayCall(1f + (0.5f * i), () => {
					AddCommand("TeleportInBoat", () => {
						UnitCommand cmd = new UnitCommand(UnitCommandType.MoveToPoint);
						cmd.targetPoint = runPos;
						cmd.CompletionDelegate += (executor, command) => {
							escapeBoat.crewManager.LoadUnit(unit, -1, false, true);
						};
						unit.ExecuteCommand(cmd, true);
					});
				});
			}

			// The boat leaves after 1 + unit count + 5 seconds, which for 6 units is 12 seconds.
			// The boarding delays need at most 1 + 0.5 × (count − 1) seconds, so this leaves slack
			// for the walk to the boathouse.
			cutsceneCamera.TurnTo(-60, 1f + playerUnits.Count + 5f);
			cutsceneCamera.MoveToPoint(MonoBehaviourSingleton<GameLogic>.instance.GetPath("P_boatCross").spine[0].point, 1f + playerUnits.Count + 5f);

			DelayCall(1f + playerUnits.Count + 5f, () => {
				UnitCommand moveCmd = new UnitCommand(UnitCommandType.FollowSpline);
				moveCmd.spline = MonoBehaviourSingleton<GameLogic>.instance.GetPath("P_boatCross");
				escapeBoat.ExecuteCommand(moveCmd, true);

				// disembark path & cutscene
				UnitCommand deployCmd = new UnitCommand(UnitCommandType.DeployCargo);
				deployCmd.spline = MonoBehaviourSingleton<GameLogic>.instance.GetPath("P_boatCross");
				deployCmd.CompletionDelegate += OnLandingBoatArrived;
				// The deploy command is queued after the spline move, so unloading and releasing
				// the camera happen only after the crossing.
				escapeBoat.QueueCommand(deployCmd);

				cutsceneCamera.MoveOnPath("P_boatCross_cutscene", 0, 17);
			});
		});
	}

	private void OnLandingBoatArrived(ServerUnit unit, UnitCommand ucmd) {

		ServerUnit escapeBoat = GetUnitByName("US_escapeBoat");
		escapeBoat.CrewManager.UnloadAllUnit(GetLocation("L_BoatHouse_UnloadTo").position, null, UnitState.Stance.Standing);

		DisableCameraCutsceneMode();
	}

	internal void OnObjectiveFailed(Objective objective) {
		SetObjectiveFailed(objective);
		DestroyObjective(objective);

		if (objective == allMenMustSurvive) {
			// Losing a key man also fails the final objective, which prevents victory.
			SetObjectiveFailed(crossTheRiver);
			DestroyObjective(crossTheRiver);

			// Only the first surviving key man speaks, and his line's end then triggers Defeat. If
			// all three are dead, no line plays and this path never reaches Defeat.
			if (officer.IsAlive()) {
				MissionChatter(Portrait.US_AirbSgt, "b02_officer_01_d", 0f, 2f);
			} else if (sniper.IsAlive()) {
				MissionChatter(Portrait.US_AirbSgt, "b02_sniper_01_d", 0f, 2f);
			} else if (medic.IsAlive()) {
				MissionChatter(Portrait.US_AirbSgt, "b02_medic_01_d", 0f, 2f);
			}
		} else if (objective == repairTank) {
			MissionChatter(Portrait.US_AirbSniper, "b02_sniper_03_r", 0f, 2f);
		}
	}

	internal void TeleportPlayerUnitsInFormation(Vec2 teleportCenter) {
		// the angle between two neighbouring units on the circle
		float distanceBetweenUnits = 360f / playerUnits.Count * Mathf.Deg2Rad;
		// the deployment has radius of 3 meters, logic of measurement: the unit positions are by a unit's feet
		for (int i = 0; i < playerUnits.Count; i++) {
			ServerUnit unit = playerUnits[i];

			// Units are spread on a circle of radius 3 around the center. The Vec2's second
			// component is taken from z.
			Vec2 pos = new Vec2(teleportCenter.x + 3f * Mathf.Cos(distanceBetweenUnits * i), teleportCenter.z + 3f * Mathf.Sin(distanceBetweenUnits * i));
			// storing units faces towards the unit center
			Angle dir = Angle.FromDir(teleportCenter - pos);

			unit.Teleport(pos, dir, true);
		}
	}

	internal void MovePlayerUnitsInFormation(List<ServerUnit> units, Vec2 moveCenter) {
		// the angle between two neighbouring units on the circle
		float distanceBetweenUnits = 360f / units.Count * Mathf.Deg2Rad;
		// the deployment has radius of 3 meters, logic of measurement: the unit positions are by a unit's feet
		for (int i = 0; i < units.Count; i++) {
			ServerUnit unit = units[i];

			Vec2 pos = new Vec2(moveCenter.x + 3f * Mathf.Cos(distanceBetweenUnits * i), moveCenter.z + 3f * Mathf.Sin(distanceBetweenUnits * i));
			// storing units faces towards the unit center
			Angle dir = Angle.FromDir(moveCenter - pos);

			UnitCommand cmd = new UnitCommand(UnitCommandType.MoveToPointWithDir);
			cmd.targetPoint = pos;
			cmd.direction = dir.degrees;
			unit.ExecuteCommand(cmd, true);
		}
	}

	internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit) {
		if (unit.GetUnitAlignment(PlayerId.Player1) == Unit.UnitAlignment.Own) {
			foreach (Patrol patrol in patrols) {
				// Active patrols are skipped, so a trigger zone is disabled only after it has
				// woken an inactive patrol.
				if (patrol.isActive) {
					continue;
				}
				if (patrol.triggerLocationName == locationName) {
					patrol.OnPlayerEnteredTriggerLocation();

					DisableLocation(locationName);
				}
			}

			if (locationName.Contains("PrisonersTriggerZone")) {
				TriggerPrisoners();
			} else if (locationName.Contains("AmmoWareHouseTriggerZone")) {
				TriggerAmmoWarehouse();
			} else if (locationName.Contains("TownTriggerZone") && unit.IsInfantry()) {
				TriggerTown();
			} else if (locationName.Contains("BoatHouseTriggerZone")) {
				TriggerBoatHouse();
			}
		} else if (unit.state.player == PlayerId.Player2 && unit.unitGroup && unit.unitGroup.name.Contains("Patrol")) {
			for (int i = patrols.Count - 1; i >= 0; i--) {
				Patrol patrol = patrols[i];
				// A patrol reaches a node when a location whose name contains "_" plus the node
				// name is entered by one of its own units.
				if (patrol.patrolGroup == unit.unitGroup && locationName.Contains("_" + patrol.currentNode.nodeName)) {
					patrol.OnPatrolReachedNode();
					break;
				}
			}
		}
	}

	private void AssemblePatrolGraph() {
		PatrolGraphNode A = new PatrolGraphNode() {
			nodeName = "A",
		};
		PatrolGraphNode B = new PatrolGraphNode() {
			nodeName = "B",
		};
		PatrolGraphNode C = new PatrolGraphNode() {
			nodeName = "C",
		};
		PatrolGraphNode D = new PatrolGraphNode() {
			nodeName = "D",
		};
		PatrolGraphNode E = new PatrolGraphNode() {
			nodeName = "E",
		};
		PatrolGraphNode F = new PatrolGraphNode() {
			nodeName = "F",
		};
		PatrolGraphNode H = new PatrolGraphNode() {
			nodeName = "H",
		};
		PatrolGraphNode I = new PatrolGraphNode() {
			nodeName = "I",
		};
		PatrolGraphNode J = new PatrolGraphNode() {
			nodeName = "J",
		};
		PatrolGraphNode K = new PatrolGraphNode() {
			nodeName = "K",
		};
		PatrolGraphNode L = new PatrolGraphNode() {
			nodeName = "L",
		};
		PatrolGraphNode M = new PatrolGraphNode() {
			nodeName = "M",
		};

		// A value of true marks an edge that vehicles may use. Infantry may use any edge. Every
		// path named P_{from}_out_{to} has to exist in the level for the edges listed here.
		A.AddNeighbourNodes(new Dictionary<PatrolGraphNode, bool>() {{B, true}, {D, true}});
		B.AddNeighbourNodes(new Dictionary<PatrolGraphNode, bool>() {{A, true}, {C, false}});
		C.AddNeighbourNodes(new Dictionary<PatrolGraphNode, bool>() {{B, false}, {E, true}, {M, false}});
		D.AddNeighbourNodes(new Dictionary<PatrolGraphNode, bool>() {{A, true}, {E, true}, {F, false}});
		E.AddNeighbourNodes(new Dictionary<PatrolGraphNode, bool>() {{C, true}, {D, true}, {F, true}});
		F.AddNeighbourNodes(new Dictionary<PatrolGraphNode, bool>() {{D, false}, {E, true}, {M, false}, {H, true}, {L, true}});
		H.AddNeighbourNodes(new Dictionary<PatrolGraphNode, bool>() {{F, false}, {J, true}, {I, false}});
		I.AddNeighbourNodes(new Dictionary<PatrolGraphNode, bool>() {{H, true}});
		J.AddNeighbourNodes(new Dictionary<PatrolGraphNode, bool>() {{H, false}, {K, true}, {L, true}});
		K.AddNeighbourNodes(new Dictionary<PatrolGraphNode, bool>() {{J, true}, {L, true}});
		L.AddNeighbourNodes(new Dictionary<PatrolGraphNode, bool>() {{K, true}, {J, true}, {F, true}, {M, false}});
		M.AddNeighbourNodes(new Dictionary<PatrolGraphNode, bool>() {{C, false}, {F, false}, {L, false}});

		patrols = new List<Patrol>();

		// The two node arguments are (previous, current). The first path walked is therefore
		// P_previous_out_current, for example P_A_out_D.
		patrols.Add(new Patrol(GetUnitGroup("G_Patrol_1"), A, D));
		patrols.Add(new Patrol(GetUnitGroup("G_Patrol_2"), A, B));
		patrols.Add(new Patrol(GetUnitGroup("G_Patrol_3"), E, D));
		patrols.Add(new Patrol(GetUnitGroup("G_Patrol_4"), F, E));
		patrols.Add(new Patrol(GetUnitGroup("G_Patrol_5"), E, C));
		patrols.Add(new Patrol(GetUnitGroup("G_Patrol_6"), F, H));
		patrols.Add(new Patrol(GetUnitGroup("G_Patrol_7"), J, H));
		patrols.Add(new Patrol(GetUnitGroup("G_Patrol_8"), J, K, "L_SouthEast_Region_Trigger"));
		patrols.Add(new Patrol(GetUnitGroup("G_Patrol_9"), K, L, "L_SouthEast_Region_Trigger"));
		patrols.Add(new Patrol(GetUnitGroup("G_Patrol_10"), J, L, "L_SouthEast_Region_Trigger"));
		patrols.Add(new Patrol(GetUnitGroup("G_Patrol_11"), D, F));
		patrols.Add(new Patrol(GetUnitGroup("G_Patrol_12"), C, B));
		patrols.Add(new Patrol(GetUnitGroup("G_Patrol_13"), B, C));
		patrols.Add(new Patrol(GetUnitGroup("G_Patrol_14"), C, M));
		patrols.Add(new Patrol(GetUnitGroup("G_Patrol_15"), H, F));
		patrols.Add(new Patrol(GetUnitGroup("G_Patrol_16"), I, H));
		patrols.Add(new Patrol(GetUnitGroup("G_Patrol_17"), L, J, "L_SouthEast_Region_Trigger"));
		patrols.Add(new Patrol(GetUnitGroup("G_Patrol_18"), A, D));
		patrols.Add(new Patrol(GetUnitGroup("G_Patrol_19"), D, E));
		patrols.Add(new Patrol(GetUnitGroup("G_Patrol_20"), D, A));
		patrols.Add(new Patrol(GetUnitGroup("G_Patrol_21"), B, A));
		patrols.Add(new Patrol(GetUnitGroup("G_Patrol_22"), E, F));
		patrols.Add(new Patrol(GetUnitGroup("G_Patrol_23"), L, J, "L_SouthEast_Region_Trigger"));
		patrols.Add(new Patrol(GetUnitGroup("G_Patrol_24"), K, L, "L_SouthEast_Region_Trigger"));
		patrols.Add(new Patrol(GetUnitGroup("G_Patrol_25"), H, J, "L_SouthEast_Region_Trigger"));
		patrols.Add(new Patrol(GetUnitGroup("G_Patrol_26"), I, H, ""));
		patrols.Add(new Patrol(GetUnitGroup("G_Patrol_27"), H, I, ""));

		foreach (Patrol p in patrols) {
			// Patrols stay hidden until a player comes within 100 units of them or enters their
			// trigger location.
			p.patrolGroup.ShowUnitGroup(false);
		}
	}

	private void TriggerTown() {
		MissionChatter(Portrait.US_AirbMedic, "b02_medic_01_et", 0f, 0.5f);
		MissionChatter(Portrait.US_AirbSgt, "b02_officer_03_et", 0f, 2f);

		DisableLocation("L_TownTriggerZone_1");
		DisableLocation("L_TownTriggerZone_2");
	}

	internal override void OnUnitDied(ServerUnit unit) {
		if (unit.GetUnitAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy) {
			// i want the traffic to blow up without any survivors if player is to far away from these units
			if (unit.HasOwner() && unit.ownerUnit.crewManager.GetActiveCrewNumber() < 1) {
				unit.ownerUnit.selfDestructionCountdown = 0.1f;
			}
		}
	}

	private void TriggerPrisoners() {
		MissionChatter(Portrait.US_AirbSniper, "b02_sniper_01_p", 0f, 2f);
		MissionChatter(Portrait.US_AirbSgt, "b02_officer_01_p", 0f, 2f);

		// played when the object gets discovered by the human player
		DelayCall(3f, () => {
			SendMinimapWarning(MinimapWarningType.POI, MissionHelper.GetUnitsCenter(GetUnitGroup("G_player1_AlliedPrisoners").units));
		});

		// show dummies as civilians --> when player comes close they show up in game graphics
		GetUnitGroup("G_player1_AlliedPrisoners_Dummy").ShowUnitGroup(true);
		GetUnitGroup("G_player1_AlliedPrisoners").ShowUnitGroup(true);

		DisableLocation("L_PrisonersTriggerZone_1");
		DisableLocation("L_PrisonersTriggerZone_2");
		DisableLocation("L_PrisonersTriggerZone_3");

		Debug.Log(">>> Prisoners chain triggered <<<");
	}

	// lot of chatter ends included
	internal override void OnChatterEnded() {
		string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
		// begin start mission chatter
		if (chatterCode == "b02_medic_02_fc") {
			cutsceneCamera.TeleportTo(MissionHelper.GetUnitsCenter(playerUnits), 0f, 1f, () => {
				// paratrooper planes usually spawn further away, so it will be really ugly if i allow it to show units during gameplay
				cutsceneCamera.areUnitsVisibleOutsideOfLevelLimits = false;
				cutsceneCamera.isAllEnemyUnitVisible = false;

				DisableCameraCutsceneMode();

				// allow managing during the mission
				DelayCall(1.5f, () => {
					// SkipCutscene creates the same two objectives, so changes here should be
					// mirrored there.
					CreateObjective<B02_BEL_ExtractionPoint>("b02_07");
					CreateObjective<B02_BEL_AllMenMustSurvive>("b02_01");
				});
			});
		} else if (chatterCode.Contains("01_d")) {
			DelayCall(2f, Defeat);
		} else if (chatterCode == "b02_sniper_03_t") {
			DelayCall(2f, () => {
				string objectiveCode = repairVehcileFound ? "b02_03" : "b02_03_findrepair";
				CreateObjective<B02_BEL_RepairTank>(objectiveCode);
			});
		} else if (chatterCode == "b02_medic_01_et") {
			DelayCall(2f, () => {
				CreateObjective<B02_BEL_LureTheGermansOut>("b02_09");
			});
		} else if (chatterCode == "b02_officer_02_t" || chatterCode == "b02_officer_03_t") {
			DelayCall(2f, () => {
				CreateObjective<B02_BEL_EscapeTank>("b02_02");
				HideObjective(repairTank);

				repairTank = null;
			});
		} else if (chatterCode == "b02_sniper_01_p") {
			CreateObjective<B02_BEL_Prisoners>("b02_08");
		} else if (chatterCode == "b02_medic_01_b") {
			DelayCall(2f, () => {
				GetUnitGroup("G_player1_BoatHouse_Dummy").ShowUnitGroup(true);
				// The counter runs from 0 up to the player unit count at the moment this is
				// created.
				CreateObjective<B02_BEL_BoatEscape>("b02_06_counter", 0, playerUnits.Count);
			});
		} else if (chatterCode == "b02_sniper_01_aw") {
			DelayCall(2f, () => {
				CreateObjective<B02_BEL_AmmoWarehouse>("b02_10_tnt");
				if (lureOutGermans == null) {
					CreateObjective<B02_BEL_LureTheGermansOut>("b02_09");
				}
			});
		} else if (chatterCode == "b02_medic_01_ec") {
			List<ServerUnit> me = new List<ServerUnit>();
			foreach (ServerUnit pu in playerUnits) {
				me.Add(pu.HasOwner() ? pu.ownerUnit : pu);
			}

			UnitCommand cmd = new UnitCommand(UnitCommandType.MoveToPoint);
			cmd.targetPoint = GetLocation("L_ExitPos").position;
			// disable faction target AI
			cmd.blockOverride |= BlockMap.EBlockFlag.Dynamic;

			MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAIMovement(me, cmd, null));

			// Ratings are collected first, and RatingsAndVictory then ends the mission.
			DelayCall(4f, () => {
				// get ratings before game switches to victory --> can get ratings not only on victory
				MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
			});
		} else if (chatterCode == "b02_officer_08_cutscene") {
			// This chatter ends the landing scene and starts the first cabin scene.
			DelayCall(1f, FirstCabinCutscene);
		}
	}

	private enum PatrolType {
		VehiclePatrol,
		InfantryPatrol
	}

	private class PatrolGraphNode {

		public Dictionary<PatrolGraphNode, bool> availableNodes = new Dictionary<PatrolGraphNode, bool>();
		public string nodeName = string.Empty;

		public PatrolGraphNode() {}

		public void AddNeighbourNodes(Dictionary<PatrolGraphNode, bool> _availableNodes) {
			foreach (KeyValuePair<PatrolGraphNode, bool> kvp in _availableNodes) {
				// Dictionary.Add throws if a neighbour is added twice to the same node.
				availableNodes.Add(kvp.Key, kvp.Value);
			}
		}
	}

	private class Patrol {

		// data
		public UnitGroup patrolGroup;
		public PatrolGraphNode currentNode;
		public string triggerLocationName;
		public bool isActive;

		private PatrolGraphNode previousNode;
		private PatrolType patrolType;

		private bool isPatrolGroupCompacting;

		// units should reach this position and move to a new patrol path only when they are already moved off from helping the other group --> fixes ignoring commands while helping
		private bool patrolNodeReachedDuringHelping;

		// center of this patrol to determine whether all player units are far away from this patrol
		private Vec2 center;

		public Patrol() {}

		public Patrol(UnitGroup patrolGroup, PatrolGraphNode previousNode, PatrolGraphNode currentNode, string triggerLocationName = "") {
			this.patrolGroup = patrolGroup;
			this.previousNode = previousNode;
			this.currentNode = currentNode;
			this.triggerLocationName = triggerLocationName;

			center = MissionHelper.GetUnitsCenter(patrolGroup.units);
		}

		/// <summary>
		/// A single ground vehicle makes the whole group a vehicle patrol, which limits it to
		/// vehicle edges.
		/// </summary>
		private void UpdatePatrolType() {
			foreach (ServerUnit unit in patrolGroup.units) {
				if (unit.IsGroundVehicle()) {
					patrolType = PatrolType.VehiclePatrol;
					return;
				}
			}
			patrolType = PatrolType.InfantryPatrol;
		}

		public void Update(List<ServerUnit> playerUnits) {
			UpdateActiveStatus(playerUnits);
			if (!isActive) {
				return;
			}

			// units need to be at the current node
			if (patrolNodeReachedDuringHelping) {
				// the helped group is not dead (e.g halftrack group)
				if (patrolGroup.helpedGroup != null) {
					return;
				}
				// the helped group is dead (e.g squad group)

				patrolNodeReachedDuringHelping = false;
				Debug.LogFormat(">>> {0} returned on it's patrol path after helping another group and reaching a patrol node in the meantime", patrolGroup.name);
				OnPatrolReachedNode();
			}

			if (IsPatrolGroupTooSpread()) {
				CompactPatrolGroup();
			}
		}

		private void UpdateActiveStatus(List<ServerUnit> playerUnits) {
			if (isActive) {
				return;
			}

			foreach (ServerUnit pu in playerUnits) {
				Vec2 pos = pu.HasOwner() ? pu.ownerUnit.ServerPosition : pu.ServerPosition;
				// The owner's position is used so that crewed units are measured where their
				// vehicle is. The patrol center is fixed when the patrol is constructed.
				if (Vec2.Distance(pos, center) < 100) {
					isActive = true;

					patrolGroup.ShowUnitGroup(true);

					StartPatrol();
					return;
				}
			}
		}

		public void OnPlayerEnteredTriggerLocation() {
			if (isActive) {
				return;
			}

			isActive = true;

			patrolGroup.ShowUnitGroup(true);

			Debug.LogFormat(">>> {0} patrol group is triggered by location! <<<", patrolGroup.name);
			StartPatrol();
		}

		private bool IsPatrolGroupTooSpread() {
			SplineData path = MonoBehaviourSingleton<GameLogic>.instance.GetPath(string.Format("P_{0}_out_{1}", previousNode.nodeName, currentNode.nodeName));

			if (isPatrolGroupCompacting) {
				return false;
			}

			// dont check the group compact whilst the group is in combat to not disturb the player
			if (patrolGroup.isGroupInCombat) {
				return false;
			}

			// units always stay in form while helping another group
			if (patrolGroup.helpedGroup != null) {
				return false;
			}

			Vec2 closestPosition = path.GetClosestPoint2D(MissionHelper.GetUnitsCenter(patrolGroup.units));

			// dist betwen unit and spline node is not to great?
			foreach (ServerUnit unit in patrolGroup.units) {
				if (Vec2.Distance(closestPosition, unit.ServerPosition) > 20f) {
					return true;
				}
			}

			return false;
		}

		private void CompactPatrolGroup() {
			SplineData path = MonoBehaviourSingleton<GameLogic>.instance.GetPath(string.Format("P_{0}_out_{1}", previousNode.nodeName, currentNode.nodeName));

			Vector3 closestPosition;
			Vector3 closestDir;
			float distance;
			float progress;
			path.GetClosestNode(MissionHelper.GetUnitsCenter(patrolGroup.units), out closestPosition, out closestDir, out distance, out progress);

			// set unit group to "dumb" because outside influences like "placed explosives" trigger the group to cross it's spline
			MonoBehaviourSingleton<Mission>.instance.ChangeUnitGroupType(patrolGroup, UnitGroup.UnitGroupType.Dumb);

			// set all units to stationary mode so they wont cross their spline
			foreach (ServerUnit unit in patrolGroup.units) {
				unit.state.behaviour = UnitState.Behaviour.Defensive;
			}

			// add a short delay so the path wont get new units on it
			MonoBehaviourSingleton<Mission>.instance.AddCommand("PatrolToFormation", () => {
				UnitCommand cmd = new UnitCommand(UnitCommandType.MoveToPointWithDir);
				cmd.targetPoint = closestPosition;
				cmd.direction = Vec2.DirToAngle((Vec2)closestDir);
				// Compacting holds the group in the Dumb type with Defensive behaviour until the
				// movement completes. The callback then restarts the patrol and sets the group
				// type to Freelancer.
				cmd.intParam = 2;

				MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAIMovement(patrolGroup.units, cmd, 
					(g) => {
						StartPatrol();

						isPatrolGroupCompacting = false;

						MonoBehaviourSingleton<Mission>.instance.ChangeUnitGroupType(patrolGroup, UnitGroup.UnitGroupType.Freelancer);
					}, patrolGroup)
				);

				isPatrolGroupCompacting = true;

				Debug.Log($"{patrolGroup.name} is compacting on the position: {cmd.targetPoint} with an angle of {cmd.direction}");
			});
		}

		public void OnPatrolReachedNode() {
			// units cannot get or enter new patrol path while performing helping mission task
			if (patrolGroup.helpedGroup != null) {
				patrolNodeReachedDuringHelping = true;
				return;
			}

			UpdatePatrolType();
			UpdatePatrolDestination();

			StartPatrol();
		}

		private void UpdatePatrolDestination() {
			// choose patrol direction
			List<PatrolGraphNode> tmpNodeList = new List<PatrolGraphNode>();
			foreach (KeyValuePair<PatrolGraphNode, bool> kvp in currentNode.availableNodes) {
				// patrol vehicle cannot get on infantry infantry paths if it is a vehicle patrol!
				if (patrolType == PatrolType.VehiclePatrol) {
					if (kvp.Value) {
						tmpNodeList.Add(kvp.Key);
					}
				} else {
					tmpNodeList.Add(kvp.Key);
				}
			}

			// we dont want any back and forth movement from the same unit but something like this is still possible from friends:
			// #01 -> #02 -> #01
			// decreased this behavior by telling that the previous node needs to be removed from the destination list
			if (tmpNodeList.Count > 1) {
				tmpNodeList.Remove(previousNode);
			}

			// need to check whether index is not out of range (if player destroyed all options how to go)
			if (tmpNodeList.Count > 0) {
				previousNode = currentNode;
				currentNode = tmpNodeList[ServerRandom.Range(0, tmpNodeList.Count)];
			} else {
				Debug.LogFormat("<color=red>>>> PATROL INFO: ERROR --> {0} did not find any valid paths from {1} <<<</color>", patrolGroup.name, currentNode.nodeName);
			}
		}

		private void StartPatrol() {
			// activate fuel on all ground vehicles of the group
			if (patrolType == PatrolType.VehiclePatrol) {
				foreach (ServerUnit unit in patrolGroup.units) {
					// Fuel is refilled only for prototypes that use fuel, so that other units are
					// left as they are.
					if (unit.prototype.fuel > 0)
						unit.state.resources.fuel = 1f;
				}
			}

			// get the corresponding spline
			string targetSplineName = "P_" + previousNode.nodeName + "_out_" + currentNode.nodeName;
			// A missing path leaves the group where it is, and the log records which group
			// stopped.
			if (MonoBehaviourSingleton<GameLogic>.instance.GetPath(targetSplineName) != null) {
				MonoBehaviourSingleton<Mission>.instance.AttackMoveOnPath(patrolGroup.name, targetSplineName, MoveMode.Patrol);
				Debug.LogFormat(">>> PATROL INFO: The new path for {0} - {1} <<<", patrolGroup.name, targetSplineName);
			} else {
				Debug.LogFormat("<color=red>>>> PATROL INFO: There is no such path as {0} - {1} has stopped <<<</color>", targetSplineName, patrolGroup.name);
			}
		}
	}
}
