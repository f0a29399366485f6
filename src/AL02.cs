/*
 * Scripts a mission on top of Mission's event hooks. OnStart sets teams, nations and tutorial
 * events, hides the reinforcement and enemy groups, and seats machine gunners in foxholes.
 * OnServerUpdate advances a tick counter once per 20 updates, queues the opening chatter, sends
 * the core group to L_starter and runs up to six enemy spawn points. A spawn point fires when the
 * counter equals its scheduled time, its safety location holds no Player1 unit and its defender
 * group is still alive; OnUnitGroupWipedOut stops spawn points or reschedules them. The end of
 * chatter al02_cmdr03 creates AL02_Obj1, which writes spawn1Enabled and spawn1Time and reads
 * reinf1Arrived here.
 */
using UnityEngine;

public class AL02 : Mission
{
	internal override void OnStart()
	{
		this.year = 1940;
		this.secondStarThreshold = 10000;
		this.thirdStarThreshold = 11500;
		// Player1, Player3 and Player4 share Team1 and the Allied nation. Player2 alone is German
		// on Team2, and every unit Spawn creates belongs to Player2.
		base.SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		base.SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		base.SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
		base.SetPlayerTeam(PlayerId.Player4, TeamId.Team1);
		base.SetPlayerNation(PlayerId.Player1, Nation.Allied);
		base.SetPlayerNation(PlayerId.Player2, Nation.German);
		base.SetPlayerNation(PlayerId.Player3, Nation.Allied);
		base.SetPlayerNation(PlayerId.Player4, Nation.Allied);
		MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();
		// Defeat stays off until the core group reaches L_starter and is handed to Player1 in
		// OnUnitEnteredLocation.
		MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;
		// All four Allied groups start under Player3, and each is passed to Player1 only when it
		// arrives at L_starter.
		this.SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);
		this.SetPlayerForUnitGroup("G_p1_Reinf1", PlayerId.Player3);
		this.SetPlayerForUnitGroup("G_p1_Reinf2", PlayerId.Player3);
		this.SetPlayerForUnitGroup("G_p1_Reinf3", PlayerId.Player3);
		// Both Shermans are looked up by name in the core group and moved into G_p1_Reinf2, so
		// they arrive with the second reinforcement and not with the core.
		this.eliteTank = base.GetUnitGroup("G_player1_Core").GetUnitByName("US_M4A4-Sherman_rhino");
		this.eliteTankChallenge = base.GetUnitGroup("G_player1_Core").GetUnitByName("US_M4A4-Sherman");
		base.GetUnitGroup("G_player1_Core").RemoveUnit(this.eliteTank);
		base.GetUnitGroup("G_p1_Reinf2").AddUnit(this.eliteTank, true);
		base.GetUnitGroup("G_player1_Core").RemoveUnit(this.eliteTankChallenge);
		base.GetUnitGroup("G_p1_Reinf2").AddUnit(this.eliteTankChallenge, true);
		// These groups stay hidden until other code shows them. AL02_Obj1 shows G_p1_Reinf1.
		base.ShowUnitGroup("G_p1_Reinf1", false);
		base.ShowUnitGroup("G_p1_Reinf2", false);
		base.ShowUnitGroup("G_p1_Reinf3", false);
		base.ShowUnitGroup("G_p2_Spawn2_Def", false);
		base.ShowUnitGroup("G_p2_Def2_2", false);
		base.ShowUnitGroup("G_p2_Spawn4_Def", false);
		base.ShowUnitGroup("G_p2_Def4Reinf", false);
		base.ShowUnitGroup("G_p3_Counter", false);
		base.ShowUnitGroup("G_p2_Def4", false);
		base.ShowUnitGroup("G_p2_Def3_1", false);
		base.ShowUnitGroup("G_p2_Def3_2", false);
		// unitToTeleport and buildingToTeleport are scratch fields reused for each of the four
		// pairs, and each machine gunner is placed inside its own foxhole.
		this.unitToTeleport = base.GetUnitByName("FOXHOLE_GE_mg");
		this.buildingToTeleport = base.GetUnitByName("Foxhole");
		base.TeleportUnitInUnit(this.unitToTeleport, this.buildingToTeleport, false);
		this.unitToTeleport = base.GetUnitByName("FOXHOLE_GE_mg (1)");
		this.buildingToTeleport = base.GetUnitByName("Foxhole_3");
		base.TeleportUnitInUnit(this.unitToTeleport, this.buildingToTeleport, false);
		this.unitToTeleport = base.GetUnitByName("FOXHOLE_GE_mg (2)");
		this.buildingToTeleport = base.GetUnitByName("Foxhole_4");
		base.TeleportUnitInUnit(this.unitToTeleport, this.buildingToTeleport, false);
		this.unitToTeleport = base.GetUnitByName("FOXHOLE_GE_mg (3)");
		this.buildingToTeleport = base.GetUnitByName("Foxhole_5");
		base.TeleportUnitInUnit(this.unitToTeleport, this.buildingToTeleport, false);
		// OnTutorialServerEvent disables each of these events after its first matching unit, so
		// each tutorial plays once.
		MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.SufferingStarted);
		MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.CriticalDamage);
		MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.Deflect);
		// Read once at start. The grenade popup in OnUnitGroupWipedOut runs only when this is
		// true.
		this.tutorialGrenadeEnabled = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(PlayerId.Player1, SkillType.HandGrenade);
	}

	/// <summary>
	/// Maps the end of a popup to its follow-up tutorial, using the flag set when that popup was
	/// started. The flag is cleared so the follow-up starts once.
	/// </summary>
	internal override void OnTutorialEvent(TutorialType type)
	{
		if (type == TutorialType.TutorialPopupEnded && this.hedgeTutorialStarted)
		{
			this.hedgeTutorialStarted = false;
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipHedgeBustingMidcore, false, 30f);
		}
		if (type == TutorialType.TutorialPopupEnded && this.grenadeTutorialStarted)
		{
			this.grenadeTutorialStarted = false;
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.SkillUse, false, 20f);
		}
	}

	/// <summary>
	/// Supply and damage tips match Player1 units. Deflect matches Player3, which owns the core
	/// group until the group reaches L_starter.
	/// </summary>
	internal override void OnTutorialServerEvent(TutorialServerEventType type, ServerUnit unit)
	{
		if (type == TutorialServerEventType.SufferingStarted && unit.state.player == PlayerId.Player1)
		{
			MonoBehaviourSingleton<MissionHelper>.instance.DisableServerEvent(TutorialServerEventType.SufferingStarted);
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.SufferingHardcore, false, 30f);
		}
		if (type == TutorialServerEventType.CriticalDamage && unit.state.player == PlayerId.Player1)
		{
			MonoBehaviourSingleton<MissionHelper>.instance.DisableServerEvent(TutorialServerEventType.CriticalDamage);
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.CriticalRepairUnitHardcore, false, 30f);
		}
		if (type == TutorialServerEventType.Deflect && unit.state.player == PlayerId.Player3)
		{
			MonoBehaviourSingleton<MissionHelper>.instance.DisableServerEvent(TutorialServerEventType.Deflect);
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipBackstabMidcore, false, 30f);
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipRotateHardcore, false, 30f);
		}
		if (type == TutorialServerEventType.AmmoLow && unit.state.player == PlayerId.Player1)
		{
			MonoBehaviourSingleton<MissionHelper>.instance.DisableServerEvent(TutorialServerEventType.AmmoLow);
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.AmmoLowHardcore, false, 30f);
		}
		if (type == TutorialServerEventType.FuelLow && unit.state.player == PlayerId.Player1)
		{
			MonoBehaviourSingleton<MissionHelper>.instance.DisableServerEvent(TutorialServerEventType.FuelLow);
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.FuelLowHardcore, false, 30f);
		}
	}

	internal override void OnSetControllerMode(bool state)
	{
		this.controlMethod = state;
	}

	/// <summary>
	/// Reroutes spawned enemy groups for spawn points 1, 2, 4 and 5. Entering L_spawnN gives route
	/// 1 and entering L_spawnN_Path_Return gives route 2, and each entry issues the order again.
	/// </summary>
	internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		// A unit with no group keeps the empty name and matches no branch.
		string text = string.Empty;
		if (unit.unitGroup != null)
		{
			text = unit.unitGroup.name;
		}
		if (locationName == "L_spawn1" && (text == "G_p2_spawn1_1" || text == "G_p2_spawn1_2" || text == "G_p2_spawn1_3" || text == "G_p2_spawn1_4" || text == "G_p2_spawn1_5"))
		{
			this.AttackMoveOnPath(text, "P_spawn1Route1", MoveMode.Normal, null);
		}
		if (locationName == "L_spawn2_Path_Return" && (text == "G_p2_spawn2_1" || text == "G_p2_spawn2_2" || text == "G_p2_spawn2_3" || text == "G_p2_spawn2_4" || text == "G_p2_spawn2_5"))
		{
			this.AttackMoveOnPath(text, "P_spawn2Route2", MoveMode.Normal, null);
		}
		if (locationName == "L_spawn2" && (text == "G_p2_spawn2_1" || text == "G_p2_spawn2_2" || text == "G_p2_spawn2_3" || text == "G_p2_spawn2_4" || text == "G_p2_spawn2_5"))
		{
			this.AttackMoveOnPath(text, "P_spawn2Route1", MoveMode.Normal, null);
		}
		if (locationName == "L_spawn4_Path_Return" && (text == "G_p2_spawn4_1" || text == "G_p2_spawn4_2" || text == "G_p2_spawn4_3" || text == "G_p2_spawn4_4" || text == "G_p2_spawn4_5"))
		{
			this.AttackMoveOnPath(text, "P_spawn4Route2", MoveMode.Normal, null);
		}
		if (locationName == "L_spawn4" && (text == "G_p2_spawn4_1" || text == "G_p2_spawn4_2" || text == "G_p2_spawn4_3" || text == "G_p2_spawn4_4" || text == "G_p2_spawn4_5"))
		{
			this.AttackMoveOnPath(text, "P_spawn4Route1", MoveMode.Normal, null);
		}
		if (locationName == "L_spawn5_Path_Return" && (text == "G_p2_spawn5_1" || text == "G_p2_spawn5_2" || text == "G_p2_spawn5_3" || text == "G_p2_spawn5_4" || text == "G_p2_spawn5_5"))
		{
			this.AttackMoveOnPath(text, "P_spawn5Route2", MoveMode.Normal, null);
		}
		if (locationName == "L_spawn5" && (text == "G_p2_spawn5_1" || text == "G_p2_spawn5_2" || text == "G_p2_spawn5_3" || text == "G_p2_spawn5_4" || text == "G_p2_spawn5_5"))
		{
			this.AttackMoveOnPath(text, "P_spawn5Route1", MoveMode.Normal, null);
		}
		// Each arrival flag makes its block run only once, even when more units of the same group
		// enter later.
		if (locationName == "L_starter" && !this.coreArrived && text == "G_player1_Core")
		{
			this.coreArrived = true;
			// Defeat is enabled in the same step that gives Player1 the core group.
			this.SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
			MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = true;
		}
		if (locationName == "L_starter" && !this.reinf1Arrived && text == "G_p1_Reinf1")
		{
			this.MissionChatter(Portrait.US_Commander, "cmd_generic10", 0f, 2f, MissionVoiceMode.Normal);
			this.reinf1Arrived = true;
			this.SendMinimapWarning(MinimapWarningType.Reinforcement, "L_starter");
			this.SetPlayerForUnitGroup("G_p1_Reinf1", PlayerId.Player1);
		}
		if (locationName == "L_starter" && !this.reinf2Arrived && text == "G_p1_Reinf2")
		{
			this.MissionChatter(Portrait.US_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
			this.reinf2Arrived = true;
			this.SendMinimapWarning(MinimapWarningType.Reinforcement, "L_starter");
			this.SetPlayerForUnitGroup("G_p1_Reinf2", PlayerId.Player1);
			// Arrival of the second reinforcement starts the hedgeBust timer with 60f.
			// OnTimerEnded reacts when it runs out.
			this.StartTimer("hedgeBust", 60f, null);
		}
		if (locationName == "L_starter" && !this.reinf3Arrived && text == "G_p1_Reinf3")
		{
			this.MissionChatter(Portrait.US_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
			this.reinf3Arrived = true;
			this.SendMinimapWarning(MinimapWarningType.Reinforcement, "L_starter");
			// L_starter is disabled once the third reinforcement has been handed over.
			this.DisableLocation("L_starter");
			this.SetPlayerForUnitGroup("G_p1_Reinf3", PlayerId.Player1);
		}
	}

	/// <summary>
	/// A Demolish skill sets hedgeBusted, which suppresses the hedge popup. A grenade attack by
	/// Player1 sets tutorialGrenadeUsed, which suppresses the grenade popup. Any other command
	/// enables SkillUsed again while the matching flag is still false.
	/// </summary>
	internal override void OnTutorialServerEventExecuteCommand(TutorialServerEventType type, ServerUnit unit, UnitCommandType commandType)
	{
		if (type == TutorialServerEventType.SkillUsed && commandType == UnitCommandType.Demolish)
		{
			this.hedgeBusted = true;
		}
		else if (!this.hedgeBusted)
		{
			MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.SkillUsed);
		}
		if (type == TutorialServerEventType.SkillUsed && unit.state.player == PlayerId.Player1 && (commandType == UnitCommandType.AttackGroundWithGrenade || commandType == UnitCommandType.AttackUnitWithGrenade))
		{
			this.tutorialGrenadeUsed = true;
		}
		else if (!this.tutorialGrenadeUsed)
		{
			MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.SkillUsed);
		}
	}

	/// <summary>
	/// Shows the hedge popup only if no Demolish was seen before the timer ended.
	/// hedgeTutorialStarted makes OnTutorialEvent start the follow-up when the popup closes.
	/// </summary>
	internal override void OnTimerEnded(string name)
	{
		if (name == "hedgeBust" && !this.hedgeBusted)
		{
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("TipHedgeBustingMidcore", "al02_destroyhedge");
			this.hedgeTutorialStarted = true;
		}
	}

	/// <summary>
	/// Runs every server update. missionTimerSec advances once per 20 updates, and all mission
	/// timing below is compared against it.
	/// </summary>
	protected override void OnServerUpdate()
	{
		this.serverFrameCount += 1UL;
		if (this.serverFrameCount % 20UL == 0UL)
		{
			// The reset keeps the modulo test exact. Clearing spawnAlreadyChecked lets the spawn
			// checks run on this update for the new tick value.
			this.serverFrameCount = 0UL;
			this.missionTimerSec += 1UL;
			this.spawnAlreadyChecked = false;
			// Example: if titleDelaySec is 3, the four commander lines queue at tick 4 and the
			// core group starts moving at tick 7.
			if (this.missionTimerSec == MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 1UL)
			{
				this.MissionChatter(Portrait.US_Commander, "al02_cmdr01", 0f, 2f, MissionVoiceMode.Normal);
				this.MissionChatter(Portrait.US_Commander, "al02_cmdr02", 0f, 2f, MissionVoiceMode.Normal);
				this.MissionChatter(Portrait.US_Commander, "al02_cmdr03", 0f, 2f, MissionVoiceMode.Normal);
				this.MissionChatter(Portrait.US_Commander, "al02_cmdr04", 0f, 2f, MissionVoiceMode.Normal);
			}
			if (this.missionTimerSec == MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 4UL)
			{
				this.MoveToLocation("G_player1_Core", "L_starter", MoveMode.EdgeWalk, null, -1);
			}
		}
		// Needs the tick to equal spawn1Time exactly, no Player1 unit in the safety location, the
		// defender group alive, spawn1Enabled set by AL02_Obj1, and at most five groups. Because
		// the test is equality, a spawn point that fails at that tick waits until its time is set
		// again.
		if (this.missionTimerSec == this.spawn1Time && !this.spawnAlreadyChecked && this.GetPlayerUnitCount(PlayerId.Player1, "L_spawn1_safety") == 0 && this.spawn1Alive && this.spawn1Enabled && this.spawn1Next <= 5)
		{
			// Group names run from G_p2_spawn1_1 to G_p2_spawn1_5. Once spawn1Next passes 5, this
			// point stops.
			this.groupToSpawn = "G_p2_spawn1_" + this.spawn1Next;
			this.Spawn(this.groupToSpawn, "L_spawn1", this.missionState, "P_spawn1Route1");
			this.spawn1Next++;
		}
		// Points 2, 3 and 5 also need missionState of at least 1, and point 6 needs at least 2. A
		// time of 0 means the point has not been scheduled.
		if (this.missionState >= 1 && this.spawn2Time != 0UL && this.missionTimerSec == this.spawn2Time && !this.spawnAlreadyChecked && this.GetPlayerUnitCount(PlayerId.Player1, "L_spawn2_safety") == 0 && this.spawn2Alive && this.spawn2Next <= 5)
		{
			this.groupToSpawn = "G_p2_spawn2_" + this.spawn2Next;
			this.Spawn(this.groupToSpawn, "L_spawn2", this.missionState, "P_spawn2Route1");
			this.spawn2Next++;
		}
		if (this.missionState >= 1 && this.spawn3Time != 0UL && this.missionTimerSec == this.spawn3Time && !this.spawnAlreadyChecked && this.GetPlayerUnitCount(PlayerId.Player1, "L_spawn3_safety") == 0 && this.spawn3Alive && this.spawn3Next <= 5)
		{
			this.groupToSpawn = "G_p2_spawn3_" + this.spawn3Next;
			this.Spawn(this.groupToSpawn, "L_spawn3", this.missionState, "P_spawn3Route1");
			this.spawn3Next++;
		}
		if (this.spawn4Time != 0UL && this.missionTimerSec == this.spawn4Time && !this.spawnAlreadyChecked && this.GetPlayerUnitCount(PlayerId.Player1, "L_spawn4_safety") == 0 && this.spawn4Alive && this.spawn4Next <= 5)
		{
			this.groupToSpawn = "G_p2_spawn4_" + this.spawn4Next;
			this.Spawn(this.groupToSpawn, "L_spawn4", this.missionState, "P_spawn4Route1");
			this.spawn4Next++;
		}
		if (this.missionState >= 1 && this.spawn5Time != 0UL && this.missionTimerSec == this.spawn5Time && !this.spawnAlreadyChecked && this.GetPlayerUnitCount(PlayerId.Player1, "L_spawn5_safety") == 0 && this.spawn5Alive && this.spawn5Next <= 5)
		{
			this.groupToSpawn = "G_p2_spawn5_" + this.spawn5Next;
			this.Spawn(this.groupToSpawn, "L_spawn5", this.missionState, "P_spawn5Route1");
			this.spawn5Next++;
		}
		if (this.missionState >= 2 && this.spawn6Time != 0UL && this.missionTimerSec == this.spawn6Time && !this.spawnAlreadyChecked && this.GetPlayerUnitCount(PlayerId.Player1, "L_spawn6_safety") == 0 && this.spawn6Alive && this.spawn6Next <= 5)
		{
			this.groupToSpawn = "G_p2_spawn6_" + this.spawn6Next;
			this.Spawn(this.groupToSpawn, "L_spawn6", this.missionState, "P_spawn6Route1");
			this.spawn6Next++;
		}
		// Set after the checks so the other 19 updates with the same tick value skip them. Without
		// it, a group would spawn on each of those updates.
		this.spawnAlreadyChecked = true;
	}

	/// <summary>
	/// Creates four Player2 infantry in the named group at the location, with spawnType choosing
	/// the mix. 0 gives rifle, MG and two SMG, 1 gives two rifle, MG and SMG, and 2 swaps one rifle
	/// for a rocket. Any other value creates nothing. The group then attack-moves along the path,
	/// and every member is set to Defensive.
	/// </summary>
	private void Spawn(string unitGroupToSpawn, string location, int spawnType, string path)
	{
		switch (spawnType)
		{
		case 0:
			base.CreateUnit(this.geRifle, location, PlayerId.Player2, unitGroupToSpawn, Mission.CreateUnitFlags.CompressedInfantryFormation);
			base.CreateUnit(this.geMG, location, PlayerId.Player2, unitGroupToSpawn, Mission.CreateUnitFlags.CompressedInfantryFormation);
			base.CreateUnit(this.geSMG, location, PlayerId.Player2, unitGroupToSpawn, Mission.CreateUnitFlags.CompressedInfantryFormation);
			base.CreateUnit(this.geSMG, location, PlayerId.Player2, unitGroupToSpawn, Mission.CreateUnitFlags.CompressedInfantryFormation);
			this.AttackMoveOnPath(unitGroupToSpawn, path, MoveMode.Normal, null);
			break;
		case 1:
			base.CreateUnit(this.geRifle, location, PlayerId.Player2, unitGroupToSpawn, Mission.CreateUnitFlags.CompressedInfantryFormation);
			base.CreateUnit(this.geRifle, location, PlayerId.Player2, unitGroupToSpawn, Mission.CreateUnitFlags.CompressedInfantryFormation);
			base.CreateUnit(this.geMG, location, PlayerId.Player2, unitGroupToSpawn, Mission.CreateUnitFlags.CompressedInfantryFormation);
			base.CreateUnit(this.geSMG, location, PlayerId.Player2, unitGroupToSpawn, Mission.CreateUnitFlags.CompressedInfantryFormation);
			this.AttackMoveOnPath(unitGroupToSpawn, path, MoveMode.Normal, null);
			break;
		case 2:
			base.CreateUnit(this.geRifle, location, PlayerId.Player2, unitGroupToSpawn, Mission.CreateUnitFlags.CompressedInfantryFormation);
			base.CreateUnit(this.geRocket, location, PlayerId.Player2, unitGroupToSpawn, Mission.CreateUnitFlags.CompressedInfantryFormation);
			base.CreateUnit(this.geMG, location, PlayerId.Player2, unitGroupToSpawn, Mission.CreateUnitFlags.CompressedInfantryFormation);
			base.CreateUnit(this.geSMG, location, PlayerId.Player2, unitGroupToSpawn, Mission.CreateUnitFlags.CompressedInfantryFormation);
			this.AttackMoveOnPath(unitGroupToSpawn, path, MoveMode.Normal, null);
			break;
		}
		foreach (ServerUnit serverUnit in this.GetUnitGroup(unitGroupToSpawn).units)
		{
			serverUnit.state.behaviour = UnitState.Behaviour.Defensive;
		}
	}

	/// <summary>
	/// Wiping a defender group shuts its spawn point down and disables its safety location. Wiping
	/// a spawned group schedules that point's next spawn 180 ticks later, so losing G_p2_spawn4_2
	/// at tick 500 sets spawn4Time to 680.
	/// </summary>
	internal override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		if (wipedGroup.name == "G_p2_Spawn1_Def")
		{
			this.spawn1Alive = false;
			this.DisableLocation("L_spawn1_safety");
		}
		if (wipedGroup.name == "G_p2_Spawn2_Def")
		{
			this.spawn2Alive = false;
			this.DisableLocation("L_spawn2_safety");
		}
		if (wipedGroup.name == "G_p2_Spawn3_Def")
		{
			this.spawn3Alive = false;
			this.DisableLocation("L_spawn3_safety");
		}
		if (wipedGroup.name == "G_p2_Spawn4_Def")
		{
			this.spawn4Alive = false;
			this.DisableLocation("L_spawn4_safety");
		}
		if (wipedGroup.name == "G_p2_Spawn5_Def")
		{
			this.spawn5Alive = false;
			this.DisableLocation("L_spawn5_safety");
		}
		if (wipedGroup.name == "G_p2_Spawn6_Def")
		{
			this.spawn6Alive = false;
			this.DisableLocation("L_spawn6_safety");
		}
		if (wipedGroup.name == "G_p2_spawn1_1" || wipedGroup.name == "G_p2_spawn1_2" || wipedGroup.name == "G_p2_spawn1_3" || wipedGroup.name == "G_p2_spawn1_4" || wipedGroup.name == "G_p2_spawn1_5")
		{
			this.spawn1Time = this.missionTimerSec + 180UL;
		}
		if (wipedGroup.name == "G_p2_spawn2_1" || wipedGroup.name == "G_p2_spawn2_2" || wipedGroup.name == "G_p2_spawn2_3" || wipedGroup.name == "G_p2_spawn2_4" || wipedGroup.name == "G_p2_spawn2_5")
		{
			this.spawn2Time = this.missionTimerSec + 180UL;
		}
		if (wipedGroup.name == "G_p2_spawn3_1" || wipedGroup.name == "G_p2_spawn3_2" || wipedGroup.name == "G_p2_spawn3_3" || wipedGroup.name == "G_p2_spawn3_4" || wipedGroup.name == "G_p2_spawn3_5")
		{
			this.spawn3Time = this.missionTimerSec + 180UL;
		}
		if (wipedGroup.name == "G_p2_spawn4_1" || wipedGroup.name == "G_p2_spawn4_2" || wipedGroup.name == "G_p2_spawn4_3" || wipedGroup.name == "G_p2_spawn4_4" || wipedGroup.name == "G_p2_spawn4_5")
		{
			this.spawn4Time = this.missionTimerSec + 180UL;
		}
		if (wipedGroup.name == "G_p2_spawn5_1" || wipedGroup.name == "G_p2_spawn5_2" || wipedGroup.name == "G_p2_spawn5_3" || wipedGroup.name == "G_p2_spawn5_4" || wipedGroup.name == "G_p2_spawn5_5")
		{
			this.spawn5Time = this.missionTimerSec + 180UL;
		}
		if (wipedGroup.name == "G_p2_spawn6_1" || wipedGroup.name == "G_p2_spawn6_2" || wipedGroup.name == "G_p2_spawn6_3" || wipedGroup.name == "G_p2_spawn6_4" || wipedGroup.name == "G_p2_spawn6_5")
		{
			this.spawn6Time = this.missionTimerSec + 180UL;
		}
		// Every wiped group counts, whichever side it belongs to. On the fourth, a Player1 with
		// the grenade skill and no grenade use yet gets the popup, and tutorialGrenadeUsed is set
		// so it shows once.
		this.tutorialWipedCount++;
		if (this.tutorialGrenadeEnabled && !this.tutorialGrenadeUsed && this.tutorialWipedCount == 4)
		{
			this.tutorialGrenadeUsed = true;
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("TipSkillHardcoreNoHatch", "gen_al_grenade");
			this.grenadeTutorialStarted = true;
		}
	}

	/// <summary>
	/// AL02_Obj1 is created when al02_cmdr03 finishes, so it already exists when al02_cmdr04 ends,
	/// which is the chatter it waits for before placing markers.
	/// </summary>
	internal override void OnChatterEnded()
	{
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "al02_cmdr03")
		{
			base.CreateObjective<AL02_Obj1>("al02_obj01", new object[0]);
		}
	}

	private const int OBJ1_START_SEC = 1;

	/// <summary>
	/// Counts server updates between increments of missionTimerSec and is reset each time the timer
	/// advances.
	/// </summary>
	internal ulong serverFrameCount;

	/// <summary>
	/// Mission tick counter that spawn times and chatter timing compare to. AL02_Obj1 reads it to
	/// schedule spawn1.
	/// </summary>
	internal ulong missionTimerSec;

	public UnitPrototype geRifle;

	public UnitPrototype geMG;

	public UnitPrototype geRocket;

	public UnitPrototype geSMG;

	internal bool controlMethod;

	/// <summary>
	/// Selects the spawn mix in Spawn and gates spawn points 2, 3, 5 and 6.
	/// </summary>
	public int missionState;

	/// <summary>
	/// True once the current tick value has had its spawn checks.
	/// </summary>
	private bool spawnAlreadyChecked;

	/// <summary>
	/// Set by AL02_Obj1 when G_p2_Def1_1 is wiped out, and spawn point 1 stays idle until then.
	/// </summary>
	internal bool spawn1Enabled;

	/// <summary>
	/// Tick at which each spawn point fires next. It is set to the current tick plus 180 whenever
	/// one of its groups is wiped out.
	/// </summary>
	internal ulong spawn1Time;

	internal ulong spawn2Time;

	internal ulong spawn3Time;

	internal ulong spawn4Time;

	internal ulong spawn5Time;

	internal ulong spawn6Time;

	/// <summary>
	/// Cleared when the point's G_p2_SpawnN_Def group is wiped out, which stops that point for
	/// good.
	/// </summary>
	private bool spawn1Alive = true;

	private bool spawn2Alive = true;

	private bool spawn3Alive = true;

	private bool spawn4Alive = true;

	private bool spawn5Alive = true;

	private bool spawn6Alive = true;

	/// <summary>
	/// Suffix of the next group name to spawn, from 1 to 5.
	/// </summary>
	private int spawn1Next = 1;

	private int spawn2Next = 1;

	private int spawn3Next = 1;

	private int spawn4Next = 1;

	private int spawn5Next = 1;

	private int spawn6Next = 1;

	private string groupToSpawn;

	/// <summary>
	/// AL02_Obj1 reads this so it does not send G_p1_Reinf1 again after the group has arrived.
	/// </summary>
	internal bool reinf1Arrived;

	private bool reinf2Arrived;

	private bool reinf3Arrived;

	private bool coreArrived;

	private bool hedgeBusted;

	private ServerUnit unitToTeleport;

	private ServerUnit buildingToTeleport;

	private ServerUnit eliteTank;

	private ServerUnit eliteTankChallenge;

	internal bool tutorialGrenadeEnabled;

	internal bool tutorialGrenadeUsed;

	/// <summary>
	/// Counts every wiped group and triggers the grenade popup at 4.
	/// </summary>
	internal int tutorialWipedCount;

	private bool hedgeTutorialStarted;

	private bool grenadeTutorialStarted;
}
