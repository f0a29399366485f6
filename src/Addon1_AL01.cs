/*
 * Scripts one mission with two Allied players on Team1 and one German player on Team2. Addon1_AL01
 * sets up buildings, AI groups and player groups at start, then runs an opening cutscene as a
 * chain of named timers, path callbacks and chatter-end callbacks. The cutscene ends by creating
 * Addon1_AL01_Obj1, which creates Obj2 and Obj3 together; whichever of those two finishes second
 * creates Obj4. Objectives reach the mission through the Mission singleton and share its internal
 * fields: completion flags, cached target units and serverFrameCount. Separately, two evacuation
 * supply trucks shuttle in and out, each driven by a two-state cycle of timers, path arrivals and
 * deaths.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Addon1_AL01 : Mission
{
	/// <summary>
	/// Incremented once per server update and reset to 0 on every 20th, so between updates it stays
	/// in 0..19; objectives test it with % 20 == 0.
	/// </summary>
	internal ulong serverFrameCount;
	/// <summary>
	/// Advances by one per 20-update tick, but only after animationTimer has counted down to 0.
	/// </summary>
	internal ulong missionTimerSec;

	public UnitPrototype sdkfz251;
	public UnitPrototype TNT;
	public UnitPrototype gb_supplyUnit;
	public UnitPrototype gb_repairUnit;
	public UnitPrototype motorCycle;
	public UnitPrototype gb_rifle;
	public UnitPrototype gb_transport;
	public UnitPrototype gb_officer;

	internal ServerUnit radioStation;
	internal ServerUnit ammunationWarehouse;
	internal ServerUnit repairStation;
	internal ServerUnit FieldHQ_north;
	internal ServerUnit FieldHQ_south;

	private ServerUnit evacSupply_1;
	private ServerUnit evacSupply_2;
	/// <summary>
	/// 0 means the truck is driving in or waiting at the drop point; 1 means it is driving out, or
	/// is dead and waiting for a replacement.
	/// </summary>
	private int evacSupply_1_state = 0;
	private int evacSupply_2_state = 0;

	internal UnitGroup actualReinforcement;

	internal UnitGroup pontoonBridge;

	internal List<UnitGroup> obj5AttackerUp;
	internal List<UnitGroup> obj5AttackerDown;

	internal List<UnitGroup> obj7firstGroup;
	internal List<UnitGroup> obj7secondGroup;

	internal List<ServerUnit> southDefTeam;
	internal ServerUnit obj1HelperPak;

	/// <summary>
	/// Read and set by the objective classes; obj4Assigned stops both Obj2 and Obj3 from starting
	/// the Obj4 chatter.
	/// </summary>
	internal bool obj1Complete = false;
	internal bool obj2Complete = false;
	internal bool obj3Complete = false;
	internal bool obj4Assigned = false;
	/// <summary>
	/// 0 means no evacuation is scheduled; otherwise it is the missionTimerSec tick at which the
	/// first truck spawns.
	/// </summary>
	internal ulong evacuateStartTime = 0;

	private ServerUnit starterOfficer;
	/// <summary>
	/// Ticks to skip before missionTimerSec starts counting: 5 ticks of 20 updates, so 100 updates.
	/// </summary>
	private int animationTimer = 5;
	private bool getBackFromThereChatter = true;

	/// <summary>
	/// Only ground vehicles are affected, and their current hp is halved, e.g. 400 becomes 200;
	/// infantry keep full hp.
	/// </summary>
	private void ApplyChallangeModeOnUnitGroup(UnitGroup unitGroup) {
		foreach(ServerUnit su in unitGroup.units) {
			if (su.IsGroundVehicle()) {
				su.state.hp = su.state.hp * 0.5f;
			}
		}
	}

	/// <summary>
	/// Rifles and SMGs share one counter and every third gets one grenade; SMGs also have their own
	/// counter and every second gets one AT grenade. For SMG, Rifle, SMG, SMG: the shared count
	/// reaches 3 on the second SMG, which gets a grenade, and the SMG count reaches 2 on that same
	/// unit, so it also gets an AT grenade. Values are set to 1, not added.
	/// </summary>
	private void AddGrenadeToGroup(UnitGroup unitGroup) {
		int smgCounter = 0;
		int rifleCounter = 0;
		int atCounter = 0;
		for (int i = 0; i < unitGroup.units.Count; i++) {
			ServerUnit su = unitGroup.units[i];

			if (su.prototype.subtype == Subtype.SMG || su.prototype.subtype == Subtype.Rifle) {
				rifleCounter++;
				if (rifleCounter % 3 == 0) {
					su.state.resources.grenade = 1;
				}
				if (su.prototype.subtype == Subtype.SMG) {
					atCounter++;
					if (atCounter % 2 == 0) {
						su.state.resources.grenadeAT = 1;
					}
				}
			}
		}
	}

	/// <summary>
	/// Challenge mode runs before any groups are hidden or reassigned, so it halves every matching
	/// group. The cutscene starts last, after the starter group has been moved to Player3.
	/// </summary>
	internal override void OnStart() {
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player3, TeamId.Team1);

		SetPlayerNation(PlayerId.Player1, Nation.Allied);
		SetPlayerNation(PlayerId.Player2, Nation.German);
		SetPlayerNation(PlayerId.Player3, Nation.Allied);

		SetPlayerCountry(PlayerId.Player1, Country.GreatBritain);
		SetPlayerCountry(PlayerId.Player2, Country.Germany);
		SetPlayerCountry(PlayerId.Player3, Country.GreatBritain);

		secondStarThreshold = 15000;
		thirdStarThreshold = 20000;
		InitChallangeMode();
		InitBuildigns();
		InitAIUnitGroups();
		InitPlayerUnitGroups();
		CreateNextObjective();
	}

	/// <summary>
	/// The cutscene chain runs: 3 s timer, officer runs its path, OfficerTurn, 1 s timer, two
	/// captain lines, the end of cpt01, 2 s zoom-out timer, then the zoom callback creates the
	/// first objective.
	/// </summary>
	private void InitStartingCutscene() {
		EnableCameraCutsceneMode();
		cutsceneCamera.ZoomTo(0, 0);
		starterOfficer = GetUnitGroup("G_player1_Starter").GetUnitByName("GB_officer_Starter");
		cutsceneCamera.FollowUnit(starterOfficer);
		StartTimer("StartingCutScene_OfficerStartsToRun", 3);
		// Addon1_AL01_Obj1.OnStart sets this back to true.
		MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;
	}
	
	/// <summary>
	/// Creates no objective itself; the first objective appears only when the cutscene's last timer
	/// fires.
	/// </summary>
	private void CreateNextObjective() {
		InitStartingCutscene();
	}

	/// <summary>
	/// The four bridge groups become invulnerable. pontoonBridge is cached here so Obj1 can hide
	/// it.
	/// </summary>
	private void InitBuildigns() {
		pontoonBridge = GetUnitGroup("G_pontoonBridge");
		
		foreach (ServerUnit su in GetUnitGroup("G_bridgeSouth_1").units) {
			su.state.isInvulnerable = true;
		}

		foreach (ServerUnit su in GetUnitGroup("G_bridgeSouth_2").units) {
			su.state.isInvulnerable = true;
		}

		foreach (ServerUnit su in GetUnitGroup("G_bridgeNorth_1").units) {
			su.state.isInvulnerable = true;
		}

		foreach (ServerUnit su in GetUnitGroup("G_bridgeNorth_2").units) {
			su.state.isInvulnerable = true;
		}
		
	}
	
	private void InitAIUnitGroups() {
		obj5AttackerUp = new List<UnitGroup>();
		obj5AttackerDown = new List<UnitGroup>();
		obj7firstGroup = new List<UnitGroup>();
		obj7secondGroup = new List<UnitGroup>();
		southDefTeam = new List<ServerUnit>();

		// Gives Player2 heavy bomber air support with the two counts given here.
		SetAirSupport(PlayerId.Player2, AircraftType.HeavyBomber, 10, 10);

		UnitGroup southDefTeams = GetUnitGroup("G_obj4_southDef_towing");
		foreach (ServerUnit su in southDefTeams.units) {
			if (su.name.Contains("GE_halftrack")) {
				// Pairs halftracks and guns by the last character of the name, e.g.
				// "GE_halftrack_2" with "GE_88mm_Flak36_2"; the pairing relies on that single
				// trailing character.
				string num = su.name.Substring(su.name.Length - 1);
				southDefTeam.Add(su);
				Hitch(su, southDefTeams.GetUnitByName("GE_88mm_Flak36_" + num), HitchOptions.TeleportTrailer);
			}
		}

		// Groups with no active units are skipped. Name tests run in order and each match ends
		// with continue, so a name holding two keys is handled by the first. Groups matching no
		// key keep their visibility.
		foreach (UnitGroup ug in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values) {
			if (ug.GetActiveUnitCount() <= 0) {
				continue;
			};

			if (ug.name.Contains("obj1")) { 
				ug.ShowUnitGroup(false);
				AddGrenadeToGroup(ug);
				continue;
			}

			if (ug.name.Contains("obj2")) { 
				ug.ShowUnitGroup(false);
				AddGrenadeToGroup(ug);
				continue;
			} 
			if (ug.name.Contains("obj3")) { 
				ug.ShowUnitGroup(false);
				AddGrenadeToGroup(ug);
				continue;
			} 
			if (ug.name.Contains("obj4")) { 
				ug.ShowUnitGroup(false);
				AddGrenadeToGroup(ug);
				continue;
			} 
			// obj5 and obj7 groups are also sorted into the up/down and first/second lists.
			if (ug.name.Contains("obj5")) { 
				AddGrenadeToGroup(ug);
				if (ug.name.Contains("attacker_up")) {
					obj5AttackerUp.Add(ug);
				}
				if (ug.name.Contains("attacker_down")) {
					obj5AttackerDown.Add(ug);
				}
				ug.ShowUnitGroup(false); 
				continue;
			} 
			if (ug.name.Contains("obj7")) {
				AddGrenadeToGroup(ug);
				if (ug.name.Contains("firstGroup")) {
					obj7firstGroup.Add(ug);
				}
				if (ug.name.Contains("secondGroup")) {
					obj7secondGroup.Add(ug);
				}
				ug.ShowUnitGroup(false); 
				continue;
			} 
			if (ug.name.Contains("villageArtillery")) { 
				ug.ShowUnitGroup(false); 
				continue;
			} 
			if (ug.name.Contains("forestStuff")) { 
				ug.ShowUnitGroup(false); 
				continue;
			}
			if (ug.name.Contains("villageDef")) { 
				AddGrenadeToGroup(ug);
				ug.ShowUnitGroup(false); 
				continue;
			}
			// Evacuation infantry are hidden and cannot be targeted.
			if (ug.name.Contains("evacInfantry")) { 
				ug.EnableTargeting(false);
				ug.ShowUnitGroup(false); 
				continue;
			}	
		}
	}

	/// <summary>
	/// Runs only for ChallengeType.First and matches every group whose name contains "player1",
	/// including the reinforcement groups.
	/// </summary>
	private void InitChallangeMode() {
		if (GetCurrentChallenge() == ChallengeType.First) {
			foreach (UnitGroup ug in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values) {
				if (ug.name.Contains("player1")) {
					ApplyChallangeModeOnUnitGroup(ug);
				}
			}
		}
	}

	/// <summary>
	/// The cached buildings are the targets the objectives compare against in OnUnitDied.
	/// </summary>
	private void InitPlayerUnitGroups() {
		MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();
		radioStation = GetUnitByName("Radio_Tower_Dest");
		ammunationWarehouse = GetUnitByName("GranaryWest01_obj2Target");
		repairStation = GetUnitByName("GranaryWest01_obj3Target");
		FieldHQ_south = GetUnitByName("Field_HQ_south");
		FieldHQ_north = GetUnitByName("Field_HQ_north");
		obj1HelperPak = GetUnitByName("obj1_HelperPack");

		// Only units of the TNT prototype become invulnerable; other units in these groups can
		// still be harmed.
		foreach (ServerUnit su in GetUnitGroup("G_player3_TNT_1").units) {
			if (su.prototype == TNT) {
				su.state.isInvulnerable = true;
			}
		}

		foreach (ServerUnit su in GetUnitGroup("G_player3_TNT_2").units) {
			if (su.prototype == TNT) {
				su.state.isInvulnerable = true;
			}
		}

		UnitGroup support = GetUnitGroup("G_player1_Support");
		// Each carrier takes one 2-pounder gun in tow, and the gun is teleported onto the hitch.
		Hitch(support.GetUnitByName("GB_UC_MG_1"), support.GetUnitByName("GB_qf_2pdr_40mm_1"), HitchOptions.TeleportTrailer);
		Hitch(support.GetUnitByName("GB_UC_MG_2"), support.GetUnitByName("GB_qf_2pdr_40mm_2"), HitchOptions.TeleportTrailer);

		// HOLD PLAYERS NEEDED UNIT GROUPS UNTIL MISSION STARTS
		SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);
		SetPlayerForUnitGroup("G_player1_Starter", PlayerId.Player3);
		SetPlayerForUnitGroup("G_player1_Support", PlayerId.Player3);
		SetPlayerForUnitGroup("G_player1_Tank", PlayerId.Player3);
		SetPlayerForUnitGroup("G_player1_Infantry", PlayerId.Player3);
		SetPlayerForUnitGroup("G_player1_Village", PlayerId.Player3);
		SetPlayerForUnitGroup("G_player1_Reinforcement_1", PlayerId.Player3);

		foreach (ServerUnit su in GetUnitGroup("G_player1_Village").units) {
			if (su.prototype.subtype == Subtype.TowedAntiTank) {
				// Village towed AT guns become sandbag bunkers if Player1 has the SandbagBunker
				// skill, otherwise plain fortified.
				if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(PlayerId.Player1, SkillType.SandbagBunker)) {
					su.state.isFortifiedBunker = true;
				} else {
					su.state.isFortified = true;
				}
				if (su.name.Contains("!"))
				{
					// Guns whose name contains "!" lose all their crew. Iterating from the end
					// keeps indices valid if RemoveUnit takes the unit out of this list.
					for (int i = su.crewManager.units.Count - 1; i >= 0; i--)
					{
						RemoveUnit(su.crewManager.units[i]);
					}
				}
			}
		}

		// G_player1_Starter is left visible because the cutscene camera follows its officer.
		GetUnitGroup("G_player1_Core").ShowUnitGroup(false);
		GetUnitGroup("G_player1_Support").ShowUnitGroup(false);
		GetUnitGroup("G_player1_Tank").ShowUnitGroup(false);
		GetUnitGroup("G_player1_Infantry").ShowUnitGroup(false);
		GetUnitGroup("G_player1_Village").ShowUnitGroup(false);
		GetUnitGroup("G_player1_Reinforcement_1").ShowUnitGroup(false);
	}

	/// <summary>
	/// Path-completion callback for the officer. It turns him toward the camera-turn location, then
	/// starts the speech timer.
	/// </summary>
	private void OfficerTurn(ServerUnit executor, UnitCommand ucmd)
	{
		UnitCommand cmd = new UnitCommand(UnitCommandType.TurnToDir);
		cmd.targetPoint = GetLocation("L_obj1_CameraTurn").position;
		executor.ExecuteCommand(cmd, true);
		StartTimer("StartingCutscene_OfficerStartsToSpeak", 1);
	}

	/// <summary>
	/// For example, with evacuateStartTime 30 the first truck spawns on the tick where
	/// missionTimerSec becomes 30 and the second at 40. Both checks use equality, and
	/// missionTimerSec rises by one per tick, so each spawn happens once.
	/// </summary>
	protected override void OnServerUpdate() {
		serverFrameCount += 1;

		if(serverFrameCount % 20 == 0) {
			serverFrameCount = 0;
			if (animationTimer > 0) {
				animationTimer--;
			} else {
				missionTimerSec++;
			}

			if (evacuateStartTime > 0) {
				if (evacuateStartTime == missionTimerSec) {
					evacSupply_1 = CreateUnit(gb_supplyUnit, "L_evacuateSupply", PlayerId.Player3);
					MoveOnPath(evacSupply_1, "P_evacuate_supplyIn_1", MoveMode.EdgeWalk, OnSupply1Arrived);
				}
				if (evacuateStartTime + 10 == missionTimerSec) {
					evacSupply_2 = CreateUnit(gb_supplyUnit, "L_evacuateSupply", PlayerId.Player3);
					MoveOnPath(evacSupply_2, "P_evacuate_supplyIn_2", MoveMode.EdgeWalk, OnSupply2Arrived);
				}
			}
		}
	}

	/// <summary>
	/// Each branch returns, so a single entry triggers at most one reaction.
	/// </summary>
	internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit) {
		// The warning plays once, then stays silent until the 90 s getBackChatterTimer sets the
		// flag again.
		if (unit.state.player == PlayerId.Player1 && locationName == "L_obj5_getBackHere" && getBackFromThereChatter) {
			MissionChatter(Portrait.GB_Captain, "a1_al01_cpt05", 0f, 1f);
			getBackFromThereChatter = false;
			StartTimer("getBackChatterTimer", 90);
			return;
		}
		// Any Player3 unit in a group, other than the officer, that enters a reinforcement sensor
		// hands its whole group to Player1. The group then belongs to Player1, so its other
		// members do not trigger this again. It is remembered so the minimap ping can follow the
		// chatter.
		if (unit != starterOfficer && unit.state.player == PlayerId.Player3 && unit.unitGroup && locationName.Contains("reinforcementSensor")) {
			actualReinforcement = unit.unitGroup;
			SetPlayerForUnitGroup(unit.unitGroup.name, PlayerId.Player1);
			MissionChatter(Portrait.GB_Captain, "cmd_reinf", 0f, 2f);
			return;
		}
		// Each halftrack reaching the prepare point goes on to its numbered AT gun spot and leaves
		// the list; the location is disabled when the list is empty.
		if (unit.state.player == PlayerId.Player2 && southDefTeam.Contains(unit) && locationName == "L_obj4_southDefTeamPrepareLoc_1") {
			string num = unit.name.Substring(unit.name.Length - 1);
			MoveToLocation(unit, "L_southDef_ATG_" + num, MoveMode.Normal, OnSouthDefFinished);
			southDefTeam.Remove(unit);
			if (southDefTeam.Count <= 0) {
				DisableLocation("L_obj4_southDefTeamPrepareLoc_1");
			}
			return;
		}

		// TNT team units leaving through the exit location are removed; the location is disabled
		// once their group has no active units.
		if (unit.state.player == PlayerId.Player3 && unit.unitGroup && unit.unitGroup.name.Contains("player3_TNT") && locationName.Contains("TNTteams_MovingOut")) {
			UnitGroup ug = unit.unitGroup;
			RemoveUnit(unit);
			if (ug.GetActiveUnitCount() <= 0) {
				DisableLocation(locationName);
			}
			return;
		}

		if (unit == starterOfficer && locationName == "L_obj1_CameraTurn") {
			DisableLocation("L_obj1_CameraTurn");
			cutsceneCamera.MoveToPoint(GetLocation("L_obj1_CameraStop").position, 3);
		}
	}

	/// <summary>
	/// The result is the mean of the server positions. With an empty list it divides by 0 and gives
	/// NaN components.
	/// </summary>
	internal Vector3 GetUnitsCenter(List<ServerUnit> unitList) {
		Vector3 unitsCenter = Vector3.zero;
		foreach (ServerUnit su in unitList) {
			unitsCenter += su.ServerPosition;
		}
		unitsCenter = unitsCenter / unitList.Count;
		return unitsCenter;
	}

	/// <summary>
	/// The gun is read from slaveUnit before UnHitch, then fortified where it was dropped.
	/// </summary>
	private void OnSouthDefFinished(ServerUnit unit, UnitCommand cmd) {
		if (unit.HasSlaveUnit()) {
			ServerUnit gun = unit.state.slaveUnit;
			UnHitch(unit);
			gun.state.isFortified = true;
		}
	}

	/// <summary>
	/// In state 0 this is arrival at the drop point: wait 20 before the OnTimerEnded switch sends
	/// the truck out. In state 1 it is arrival at the exit: remove the truck and start a 30 timer
	/// to spawn the next one.
	/// </summary>
	private void OnSupply1Arrived(ServerUnit unit, UnitCommand cmd) {
		if (evacSupply_1_state == 0 ) {
			StartTimer("supplyArrived_1", 20);
		}
		if (evacSupply_1_state == 1) {
			RemoveUnit(unit);
			StartTimer("supplyArrived_1", 30);
		}
	}

	/// <summary>
	/// Same cycle as truck 1, with a 10 wait at the drop and 40 before respawning.
	/// </summary>
	private void OnSupply2Arrived(ServerUnit unit, UnitCommand cmd) {
		if (evacSupply_2_state == 0 ) {
			StartTimer("supplyArrived_2", 10);
		}
		if (evacSupply_2_state == 1) {
			RemoveUnit(unit);
			StartTimer("supplyArrived_2", 40);
		}
	}

	internal override void OnChatterEnded()
	{
		string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
		if (chatterCode == "cmd_reinf") {
			if (actualReinforcement != null) {
				if (actualReinforcement.GetActiveUnitCount() > 0) {
					// Pings the first unit of the group that was just handed over, if any of its
					// units are still active.
					SendMinimapWarning(MinimapWarningType.POI, actualReinforcement.units[0].ServerPosition);
				}
			}
		}
		// The end of chatter cpt04 loses the mission.
		if (chatterCode == "a1_al01_cpt04") {
			Defeat();
		}
		if (chatterCode == "a1_al01_cpt01") {
			StartTimer("StartingCutScene_FinalCameraZoomOut", 2);
		}
	}

	internal override void OnTimerEnded(string timer)
	{
		if (timer == "southDefTeam") {
			GetUnitGroup("G_obj4_southDef_1").ShowUnitGroup(true);
			GetUnitGroup("G_obj4_southDef_2").ShowUnitGroup(true);
			AttackMoveToLocation("G_obj4_southDef_1", "L_obj4_southDefTeamPrepareLoc_1", MoveMode.Normal);
			AttackMoveOnPath("G_obj4_southDef_2", "P_obj4_defTeam_path", MoveMode.Normal);
		}

		if (timer == "supplyArrived_1") {
			switch(evacSupply_1_state) {
				case 0: 
					// A dead truck is not moved, but the state still becomes 1, so the next
					// supplyArrived_1 spawns a replacement.
					if (!evacSupply_1.isDead && !evacSupply_1.isDestroyed){
						MoveOnPath(evacSupply_1, "P_evacuate_supplyOut_1", MoveMode.EdgeWalk, OnSupply1Arrived);
					}
					evacSupply_1_state = 1;
					break;
				case 1:
					evacSupply_1 = CreateUnit(gb_supplyUnit, "L_evacuateSupply", PlayerId.Player3);
					MoveOnPath(evacSupply_1, "P_evacuate_supplyIn_1", MoveMode.EdgeWalk, OnSupply1Arrived);
					evacSupply_1_state = 0;
					break;
				default:
					Debug.Log("evacSupply_1_state has a wrong value: " + evacSupply_1_state);
					break;
			}
		}

		if (timer == "supplyArrived_2") {
			switch(evacSupply_2_state) {
				case 0: 
					if (!evacSupply_2.isDead && !evacSupply_2.isDestroyed){
						MoveOnPath(evacSupply_2, "P_evacuate_supplyOut_2", MoveMode.EdgeWalk, OnSupply2Arrived);
					}
					evacSupply_2_state = 1;
					break;
				case 1:
					evacSupply_2 = CreateUnit(gb_supplyUnit, "L_evacuateSupply", PlayerId.Player3);
					MoveOnPath(evacSupply_2, "P_evacuate_supplyIn_2", MoveMode.EdgeWalk, OnSupply2Arrived);
					evacSupply_2_state = 0;
					break;
				default:
					Debug.Log("evacSupply_2_state has a wrong value: " + evacSupply_2_state);
					break;
			}
		}

		if (timer == "getBackChatterTimer") {
			getBackFromThereChatter = true;
		}

		if (timer == "StartingCutScene_FistObjectiveCreateTimer") {
			CreateObjective<Addon1_AL01_Obj1>("a1_al01_obj1");
		}

		if (timer == "StartingCutscene_OfficerStartsToSpeak") {
			MissionChatter(Portrait.GB_Captain, "a1_al01_cpt01", 0f, 0.5f);
			MissionChatter(Portrait.GB_Captain, "a1_al01_cpt02", 0f, 1f);
		}

		if (timer == "StartingCutScene_OfficerStartsToRun") {
			MoveOnPath(starterOfficer, "P_obj1_OfficerPath", MoveMode.Normal, OfficerTurn);
		}

		if (timer == "StartingCutScene_FinalCameraZoomOut") {
			// In the zoom callback, level limits rise, the starter group goes to Player1, the
			// camera is released, and Obj1 is created 1.5 later.
			cutsceneCamera.ZoomTo(1, 8, delegate {
				IncreaseLevelLimits();
				SetPlayerForUnitGroup("G_player1_Starter", PlayerId.Player1);
				DisableCameraCutsceneMode();
				StartTimer("StartingCutScene_FistObjectiveCreateTimer", 1.5f);
			});
		}
	}

	/// <summary>
	/// A destroyed truck enters state 1 and a replacement spawns 10 later through the same timer.
	/// </summary>
	internal override void OnUnitDied(ServerUnit unit)
	{
		if (unit == evacSupply_1) {
			evacSupply_1_state = 1;
			StartTimer("supplyArrived_1", 10);
		}
		if (unit == evacSupply_2) {
			evacSupply_2_state = 1;
			StartTimer("supplyArrived_2", 10);
		}
	}
}

/// <summary>
/// Destroy-the-radio objective. It also shows a helper gun marker when Player1 reaches a trigger
/// and removes it once the gun is captured, destroyed or towed. A German halftrack patrol respawns
/// until the objective ends. On success, the end of chatter cpt07 starts Obj2 and Obj3 together.
/// </summary>
[Serializable]
public class Addon1_AL01_Obj1 : ObjectiveLogic
{
	private Addon1_AL01 m;
	private Marker radioCenter;
	private Marker helperPakMarker;
	/// <summary>
	/// The marker exists only while pakMarkerActivated is true. Any of the three helper-gun flags
	/// makes the gun dirty, and a dirty gun never gets a marker again.
	/// </summary>
	private bool pakMarkerActivated = false;
	private bool helperPakDestroyed = false;
	private bool helperPakCaptured = false;
	private bool helperPakTowed = false;
	private ServerUnit SdkfzPatrol;

	public override void OnStart()
	{
		// The cast requires the running mission to be Addon1_AL01.
		m = (Addon1_AL01)MonoBehaviourSingleton<Mission>.instance;

		m.pontoonBridge.ShowUnitGroup(false);
		MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = true;

		radioCenter = objective.AddMarker("L_obj1_radioStation", MarkerType.Destroy, MarkerSize.Small);

		SdkfzPatrol = CreateUnit(m.sdkfz251, "L_obj1_patrolSdkfz_spawn_1", PlayerId.Player2);
		AttackMoveOnPath(SdkfzPatrol, "P_obj1_patrol_1", MoveMode.EdgeWalk | MoveMode.Patrol, OnPatrolCompleatedMovement);

		foreach (UnitGroup ug in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values) {
			if (ug.GetActiveUnitCount() <= 0) {
				continue;
			};

			if (ug.name.Contains("obj1")) {
				ug.ShowUnitGroup(true);
				continue;
			}
		}
	}

	private bool HelperPakDirty() { return (helperPakCaptured || helperPakDestroyed || helperPakTowed);}

	private void PakMarkerActivated() {
		if (!HelperPakDirty() && !pakMarkerActivated) {
			pakMarkerActivated = true;
			helperPakMarker = objective.AddMarker("L_obj1_HelperPak_Location", MarkerType.Normal, MarkerSize.Small);
		}
	}
	private void PakMarkerDestroy() {
		if(pakMarkerActivated) {
			helperPakMarker.Destroy();
			pakMarkerActivated = false;
		}
	}

	/// <summary>
	/// Runs when the patrol finishes its path. An abandoned halftrack is left in place. Otherwise
	/// it is removed and a new one starts the loop, unless obj1Complete is set.
	/// </summary>
	private void OnPatrolCompleatedMovement(ServerUnit unit, UnitCommand cmd) {
		if (unit == SdkfzPatrol) {
			if (unit.IsAbandoned()) {
				return;
			}
			RemoveUnit(unit);
			if (m.obj1Complete) {
				return;
			}
			SdkfzPatrol = CreateUnit(m.sdkfz251, "L_obj1_patrolSdkfz_spawn_1", PlayerId.Player2);
			AttackMoveOnPath(SdkfzPatrol, "P_obj1_patrol_1", MoveMode.EdgeWalk | MoveMode.Patrol, OnPatrolCompleatedMovement);
		}
	}

	/// <summary>
	/// Every 20th frame, while the marker is shown, scans all active units for a Player1 ground
	/// vehicle towing the helper gun.
	/// </summary>
	public override void OnServerUpdate()
	{
		if (m.serverFrameCount % 20 == 0) {
			if (!HelperPakDirty() && pakMarkerActivated) {
				foreach (ServerUnit su in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits) {
					if (su.state.player == PlayerId.Player1 && su.IsGroundVehicle() && su.HasSlaveUnit() && su.state.slaveUnit == m.obj1HelperPak) {
						helperPakTowed = true;
						PakMarkerDestroy();
						break;
					}
				}
			}
		}
	}

	public override void OnUnitCapturedUnit(ServerUnit capturer, ServerUnit captured)
	{
		if (!HelperPakDirty() && captured == m.obj1HelperPak && capturer.state.player == PlayerId.Player1) {
			helperPakCaptured = true;
			PakMarkerDestroy();
		}
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (!HelperPakDirty() && unit.state.player == PlayerId.Player1 && locationName == "L_obj1_HelperPak_Trigger") {
			DisableLocation("L_obj1_HelperPak_Trigger");
			PakMarkerActivated();
		}
	}

	public override void OnUnitDied(ServerUnit unit)
	{
		// Success also disables the helper trigger, so the marker can no longer appear after the
		// radio is gone.
		if (unit == m.radioStation) {
			SetObjectiveSuccess();
			radioCenter.Destroy();
			DisableLocation("L_obj1_HelperPak_Trigger");
			MissionChatter(Portrait.GB_Soldier, "a1_al01_sld02", 0f, 0.5f);
			MissionChatter(Portrait.GB_Captain, "a1_al01_cpt07", 0f, 1f);
			m.obj1Complete = true;
		}
		if (unit == m.obj1HelperPak) {
			helperPakDestroyed = true;
			PakMarkerDestroy();
		}
	}
	public override void OnChatterEnded()
	{
		string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
		if (chatterCode == "a1_al01_cpt07") {
			CreateObjective<Addon1_AL01_Obj2>("a1_al01_obj2");
			CreateObjective<Addon1_AL01_Obj3>("a1_al01_obj3");
		}
	}

	/// <summary>
	/// Skipping sets the radio station's hp to 0 rather than calling SetObjectiveSuccess directly.
	/// </summary>
	public override void OnSkipObjective() {
		m.radioStation.state.hp = 0;
	}
}

/// <summary>
/// Destroy-the-ammunition-warehouse objective with its own respawning patrol. Its completion
/// chatter decides, together with Obj3's flag, which objective gets to start Obj4.
/// </summary>
[Serializable]
public class Addon1_AL01_Obj2 : ObjectiveLogic
{
	private Addon1_AL01 m;
	Marker ammunationSupplies;
	ServerUnit sdkfzPatrol;

	public override void OnStart()
	{
		// Only Obj2 raises level limits, so this happens once when Obj2 and Obj3 start together.
		IncreaseLevelLimits();
		m = (Addon1_AL01)MonoBehaviourSingleton<Mission>.instance;

		ammunationSupplies = objective.AddMarker("L_obj2_ammunationWarehouse", MarkerType.Destroy, MarkerSize.Large);

		sdkfzPatrol = CreateUnit(m.sdkfz251, "L_obj2_patrolSdkfz_spawn_1", PlayerId.Player2);
		AttackMoveOnPath(sdkfzPatrol, "P_obj2_patrol_1", MoveMode.EdgeWalk | MoveMode.Patrol, OnPatrolCompleatedMovement);

		foreach (UnitGroup ug in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values) {
			if (ug.GetActiveUnitCount() <= 0) {
				continue;
			};

			if (ug.name.Contains("obj2")) {
				ug.ShowUnitGroup(true);
				continue;
			} 	

		}
	}

	private void OnPatrolCompleatedMovement(ServerUnit unit, UnitCommand cmd) {
		if (unit == sdkfzPatrol) {
			if (unit.IsAbandoned()) {
				return;
			}
			RemoveUnit(unit);
			if (m.obj2Complete) {
				return;
			}
			sdkfzPatrol = CreateUnit(m.sdkfz251, "L_obj2_patrolSdkfz_spawn_1", PlayerId.Player2);
			AttackMoveOnPath(sdkfzPatrol, "P_obj2_patrol_1", MoveMode.EdgeWalk | MoveMode.Patrol, OnPatrolCompleatedMovement);
		}
	}

	public override void OnServerUpdate()
	{
		if(m.serverFrameCount % 20 == 0) {
		}
	}

	public override void OnUnitDied(ServerUnit unit)
	{
		if (unit == m.ammunationWarehouse) {
			// The flag makes success, marker removal and chatter happen only once.
			if (m.obj2Complete) {
				return;
			}
			m.obj2Complete = true;
			SetObjectiveSuccess();
			ammunationSupplies.Destroy();
			MissionChatter(Portrait.GB_Captain, "a1_al01_cpt08", 0f, 2f);
		}
	}

	public override void OnSkipObjective() {
		m.ammunationWarehouse.state.hp = 0;
	}

	public override void OnChatterEnded()
	{
		string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
		if (chatterCode == "a1_al01_cpt08") {
			// The first of Obj2/Obj3 to finish plays a wait line and closes. The second plays
			// cpt09 and sets obj4Assigned. For example, if Obj3 ends first it plays cpt12; when
			// the warehouse falls later, obj3Complete is true and obj4Assigned false, so cpt09
			// plays and its end creates Obj4.
			if(m.obj3Complete && !m.obj4Assigned) {
				MissionChatter(Portrait.GB_Captain, "a1_al01_cpt09", 0f, 2f);
				m.obj4Assigned = true;
			} else if(!m.obj3Complete){
				MissionChatter(Portrait.GB_Captain, "a1_al01_cpt10", 0f, 2f);
			} else {
				DestroyObjective();
			}
		}

		if (chatterCode == "a1_al01_cpt09") {
			CreateObjective<Addon1_AL01_Obj4>("a1_al01_obj4");
			DestroyObjective();
		}
		if (chatterCode == "a1_al01_cpt10") {
			DestroyObjective();
		}
	}
}

/// <summary>
/// Destroy-the-repair-station objective, mirroring Obj2's chatter handshake with the roles swapped.
/// </summary>
[Serializable]
public class Addon1_AL01_Obj3 : ObjectiveLogic
{
	private Addon1_AL01 m;
	Marker repairStation;

	public override void OnStart()
	{
		m = (Addon1_AL01)MonoBehaviourSingleton<Mission>.instance;

		repairStation = objective.AddMarker("L_obj3_repairStation", MarkerType.Destroy, MarkerSize.Large);

		foreach (UnitGroup ug in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values) {
			if (ug.GetActiveUnitCount() <= 0) {
				continue;
			};

			if (ug.name.Contains("obj3")) {
				ug.ShowUnitGroup(true);
				continue;
			} 	

		}
	}

	public override void OnServerUpdate()
	{
		if(m.serverFrameCount % 20 == 0) {
		}
	}

	public override void OnUnitDied(ServerUnit unit)
	{
		if (unit == m.repairStation) {
			if (m.obj3Complete) {
				return;
			}
			// The flag makes success, marker removal and chatter happen only once.
			m.obj3Complete = true;
			SetObjectiveSuccess();
			repairStation.Destroy();
			MissionChatter(Portrait.GB_Captain, "a1_al01_cpt11", 0f, 2f);
		}
	}

	public override void OnSkipObjective() {
		m.repairStation.state.hp = 0;
	}

	public override void OnChatterEnded()
	{
		string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
		if (chatterCode == "a1_al01_cpt11") {
			// Obj2 is checked here with the same pattern as in Addon1_AL01_Obj2.
			if(m.obj2Complete && !m.obj4Assigned) {
				MissionChatter(Portrait.GB_Captain, "a1_al01_cpt09", 0f, 2f);
				m.obj4Assigned = true;
			} else if(!m.obj2Complete){
				MissionChatter(Portrait.GB_Captain, "a1_al01_cpt12", 0f, 2f);
			} else {
				DestroyObjective();
			}
		}

		if (chatterCode == "a1_al01_cpt09") {
			CreateObjective<Addon1_AL01_Obj4>("a1_al01_obj4");
			DestroyObjective();
		}

		if (chatterCode == "a1_al01_cpt12") {
			DestroyObjective();
		}
	}
}
