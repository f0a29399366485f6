/*
 * Runs a chain of mission objectives for one map. Obj4, Obj5 and Obj6 each wait for a chosen
 * chatter line to finish, then create the next objective and destroy themselves; Obj7 instead
 * calls RatingsAndVictory. Every class casts the shared Mission singleton to Addon1_AL01 in
 * OnStart, so OnStart must run before the other handlers, which read that field for frame and
 * timer counters, unit prototypes and shared group lists. Polling in OnServerUpdate runs only on
 * every 20th server frame, and some checks are further limited by missionTimerSec modulo values.
 * On the failure paths a captain line plays, and Defeat is called when that line ends.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Handles the retreat home. Player1 units that reach the home locations join G_player1_cameHome
/// and pass to Player3. The objective succeeds once at least one unit got back and no Player1 unit
/// is left in L_obj4_isAnyOneLeft.
/// </summary>
[Serializable]
public class Addon1_AL01_Obj4 : ObjectiveLogic
{
	private Addon1_AL01 m;


	public override void OnStart()
	{
		this.m = (Addon1_AL01)MonoBehaviourSingleton<Mission>.instance;


		this.moveNorth = base.objective.AddMarker("L_obj4_moveMarker_2", MarkerType.Move, MarkerSize.Small);
		this.moveSouth = base.objective.AddMarker("L_obj4_moveMarker_1", MarkerType.Move, MarkerSize.Small);

		// Check if any player units are already in the locations
		Location safeLoc = base.GetLocation("L_obj4_alreadyBack");
		// Units already standing in L_obj4_alreadyBack at start get the same treatment as units
		// that enter the home locations later, but they are stopped in place instead of being
		// moved.
		foreach (ServerUnit serverUnit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits) {
			if (serverUnit.state.player == PlayerId.Player1 && !serverUnit.IsAbandoned() && !serverUnit.IsNeutral() && !serverUnit.IsBridge() && safeLoc.IsInLocation(serverUnit)) {

				// The first unit to come home turns off player defeat, and the flag keeps this to
				// one time. The flag is also required by the success branch in OnServerUpdate.
				if (!this.atLeastOneGotBack) {
					this.atLeastOneGotBack = true;
					MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;
				}

				// Once Player3 owns the unit, it no longer counts as Player1 in the location
				// count. Obj5 later gives the whole G_player1_cameHome group back to Player1.
				serverUnit.SetPlayer(PlayerId.Player3);
				serverUnit.state.behaviour = UnitState.Behaviour.Defensive;
				serverUnit.ExecuteCommand(new UnitCommand(UnitCommandType.Stop), true);
				base.SetUnitGroup(serverUnit, "G_player1_cameHome");
			}
		}

		base.StartTimer("southDefTeam", 30f);
	}

	public override void OnServerUpdate()
	{
		// Status check
		if (this.m.serverFrameCount % 20ul != 0ul) return;
		// After success, obj4State is 1 and all polling stops, so the success steps run only once.
		if (this.obj4State != 0) return;

		if(base.GetPlayerUnitCount(PlayerId.Player1, "L_obj4_isAnyOneLeft") > 0) {
			if(this.m.missionTimerSec % 60ul == 0ul) {
				MissionChatter(Portrait.GB_Sergeant, "a1_al01_srgnt01", 0f, 1f, MissionVoiceMode.Normal);
			}
		}
		else {
			// If no unit ever got back, this branch never fires, even when the location is empty.
			if(this.m.missionTimerSec % 5ul == 0ul && atLeastOneGotBack) {
				DisableLocation("L_obj4_cameHome_1");
				DisableLocation("L_obj4_cameHome_2");
				DisableLocation("L_obj4_isAnyOneLeft");

				SetObjectiveSuccess();
				this.moveNorth.Destroy();
				this.moveSouth.Destroy();
				// When this line ends, OnChatterEnded blows the southern bridges and starts the
				// reinforcement timer.
				MissionChatter(Portrait.GB_Captain, "a1_al01_cpt14", 0f, 1f, MissionVoiceMode.Normal);

				this.obj4State = 1;
			}
		}
	}

	/// <summary>
	/// Each home location groups the unit, sends it to its own target location and hands it to
	/// Player3, mirroring what OnStart does for units already home.
	/// </summary>
	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (unit.state.player == PlayerId.Player1) {
			if (locationName.Equals("L_obj4_cameHome_1")) {

				if (!this.atLeastOneGotBack) {
					this.atLeastOneGotBack = true;
					MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;
				}

				base.SetUnitGroup(unit, "G_player1_cameHome");
				base.MoveToLocation(unit, "L_obj4_comeHome_1_targetLoc", MoveMode.Normal, null);
				unit.SetPlayer(PlayerId.Player3);
			}

			if (locationName.Equals("L_obj4_cameHome_2")) {

				if (!this.atLeastOneGotBack) {
					this.atLeastOneGotBack = true;
					MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;
				}

				base.SetUnitGroup(unit, "G_player1_cameHome");
				base.MoveToLocation(unit, "L_obj4_comeHome_2_targetLoc", MoveMode.Normal, null);
				unit.SetPlayer(PlayerId.Player3);
				unit.HasSlaveUnit();
			}
		}
	}

	/// <summary>
	/// reinforcementSend is started 6 seconds after cpt14 ends. Its cpt15 line then leads into
	/// Obj5.
	/// </summary>
	public override void OnTimerEnded(string timer)
	{
		if (timer.Equals("reinforcementSend")) {
			MissionChatter(Portrait.GB_Captain, "a1_al01_cpt15", 0f, 2f, MissionVoiceMode.Normal);
			base.GetUnitGroup("G_player1_Core").ShowUnitGroup(true);
			base.MoveToLocation("G_player1_Core", "L_reinforcementSensor_1", MoveMode.EdgeWalk, null, -1);
		}
	}


	public override void OnChatterEnded()
	{
		string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;

		if (chatterCode.Equals("a1_al01_cpt14")){
			// Invulnerability is cleared on both southern bridge groups and on the TNT units
			// before the charges detonate.
			foreach (ServerUnit serverUnit in base.GetUnitGroup("G_bridgeSouth_1").units) {
				serverUnit.state.isInvulnerable = false;
			}
			foreach (ServerUnit serverUnit2 in base.GetUnitGroup("G_bridgeSouth_2").units) {
				serverUnit2.state.isInvulnerable = false;
			}

			foreach (ServerUnit serverUnit3 in base.GetUnitGroup("G_player3_TNT_1").units) {
				// Only units with the mission's TNT prototype are detonated. Obj5 later moves both
				// TNT groups out.
				if(serverUnit3.prototype == this.m.TNT) {
					serverUnit3.state.isInvulnerable = false;
					serverUnit3.ExecuteCommand(new UnitCommand(UnitCommandType.DetonateTNT), true);
				}
			}
			foreach (ServerUnit serverUnit4 in base.GetUnitGroup("G_player3_TNT_2").units) {
				if(serverUnit4.prototype == this.m.TNT) {
					serverUnit4.state.isInvulnerable = false;
					serverUnit4.ExecuteCommand(new UnitCommand(UnitCommandType.DetonateTNT), true);
				}
			}

			base.StartTimer("reinforcementSend", 6f);

			base.GetUnitGroup("G_obj4_southDef_towing").ShowUnitGroup(true);
			base.MoveToLocation("G_obj4_southDef_towing", "L_obj4_southDefTeamPrepareLoc_1", MoveMode.Normal, null, -1);
		}

		if (chatterCode.Equals("a1_al01_cpt15")){
			// Obj5 is created before this objective destroys itself.
			base.CreateObjective<Addon1_AL01_Obj5>("a1_al01_obj5");
			base.DestroyObjective();
		}
	}

	private Marker moveNorth;
	private Marker moveSouth;

	private int obj4State; // 0 = normal, 1 = success
	private bool atLeastOneGotBack;
}

/// <summary>
/// A defence phase. A countdown of baseDelay ticks runs, then four timed attack waves come from two
/// sides. The objective succeeds when every group in the mission's obj5AttackerUp and
/// obj5AttackerDown lists is wiped out, and fails when both field HQs die.
/// </summary>
[Serializable]
public class Addon1_AL01_Obj5 : ObjectiveLogic
{
	private Addon1_AL01 m;


	public override void OnStart()
	{
		IncreaseLevelLimits();


		this.m = (Addon1_AL01)MonoBehaviourSingleton<Mission>.instance;

		//Timing
		this.attackDelay_1_up = 0;
		// The offsets are counted in OnServerUpdate ticks and shifted by baseDelay. With baseDelay
		// 180 the waves come at 180 (up 1), 220 (down 1), 240 (up 2) and 270 (down 2).
		this.attackDelay_1_down = 40;
		this.attackDelay_2_up = 60;
		this.attackDelay_2_down = 90;

		this.attackDelay_1_up += this.baseDelay;
		this.attackDelay_1_down += this.baseDelay;
		this.attackDelay_2_up += this.baseDelay;
		this.attackDelay_2_down += this.baseDelay;



		//Player
		base.SetPlayerForUnitGroup("G_player1_cameHome", PlayerId.Player1);
		// Defeat is turned back on now that the units that came home belong to Player1 again.
		MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = true;

		//Markers
		this.defMarker_south = base.objective.AddMarker("L_obj5_defendSouth",MarkerType.Defend, MarkerSize.Small);
		this.defMarker_north = base.objective.AddMarker("L_obj5_defendNorth",MarkerType.Defend, MarkerSize.Small);

		// Teams from mine
		base.MoveToLocation("G_player3_TNT_1", "L_obj5_TNTteams_MovingOut_1", MoveMode.EdgeWalk, null, -1);
		base.MoveToLocation("G_player3_TNT_2", "L_obj5_TNTteams_MovingOut_2", MoveMode.EdgeWalk, null, -1);

		// Building the battlefield
		foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values) {
			if (unitGroup.GetActiveUnitCount(true, false) > 0) {
				if (unitGroup.name.Contains("obj5")) {
					unitGroup.ShowUnitGroup(true);
				} else if (unitGroup.name.Contains("obj7")) {
					unitGroup.ShowUnitGroup(true);
				} else if (unitGroup.name.Contains("villageArtillery")) {
					unitGroup.ShowUnitGroup(true);
				} else if (unitGroup.name.Contains("villageDef")) {
					unitGroup.ShowUnitGroup(true);
				} else if (unitGroup.name.Contains("forestStuff")) {
					unitGroup.ShowUnitGroup(true);
				}
			}
		}

		base.GetUnitGroup("G_player1_Village").ShowUnitGroup(true);
		base.SetPlayerForUnitGroup("G_player1_Village", PlayerId.Player1);

		this.m.evacuateStartTime = this.m.missionTimerSec + 5ul;

		// Because of the break, the soldier line plays at most once, and only if some living
		// Player1 infantry unit carries mines.
		foreach (ServerUnit serverUnit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits) {
			if (serverUnit.state.player == PlayerId.Player1 && serverUnit.IsInfantry() && !serverUnit.isDead && serverUnit.state.resources.mine > 0) {
				MissionChatter(Portrait.GB_Soldier, "a1_al01_sld01", 0f, 2f, MissionVoiceMode.Normal);
				break;
			}
		}
	}

	/// <summary>
	/// A callback that runs after a first-leg attack-move. It sends the group to the opposite
	/// target: "down" groups go north and "up" groups go south. No callback is passed for this
	/// second leg, so the group gets no further orders after it.
	/// </summary>
	private void OnFinishedAttacking(UnitGroup unitGroup)
	{
		if (unitGroup.name.Contains("down")) {
			base.AttackMoveToLocation(unitGroup.name, "L_obj5_attackNorthTarget", MoveMode.Normal, null);
		}
		if (unitGroup.name.Contains("up")) {
			base.AttackMoveToLocation(unitGroup.name, "L_obj5_attackSouthTarget", MoveMode.Normal, null);
		}
	}

	public override void OnServerUpdate()
	{
		if (this.m.serverFrameCount % 20ul == 0ul) {
			if (this.obj5State != 0) {
				return;
			}

			// Remaining ticks are split into minutes and seconds for the text. For example,
			// obj5Timer 55 leaves 125, which gives min 2 and sec 5; seconds below 10 use the
			// separate _10s text key.
			if(obj5Timer < this.baseDelay) {
				int sec = (this.baseDelay - this.obj5Timer) % 60; // seconds
				int min = (this.baseDelay - this.obj5Timer)/60;
				if(sec >= 10) {
					UpdateObjectiveText("a1_al01_obj5_timer", new object[]{min,sec});
				}
				else {
					UpdateObjectiveText("a1_al01_obj5_timer_10s", new object[]{min,sec});
				}

			}

			// When cpt17 ends, the base artillery position is flagged on the minimap.
			if (this.obj5Timer == 60) {
				MissionChatter(Portrait.GB_Captain, "a1_al01_cpt17", 0f, 2f, MissionVoiceMode.Normal);
			}

			// The first north wave shares this tick, because attackDelay_1_up equals baseDelay.
			if (this.obj5Timer == this.baseDelay) {
				UpdateObjectiveText("a1_al01_obj5b", new object[0]);
				MissionChatter(Portrait.GB_Captain, "a1_al01_cpt18", 0f, 2f, MissionVoiceMode.Normal);
			}

			if (this.obj5Timer == this.attackDelay_1_up) {
				base.AttackMoveToLocation("G_obj5_attacker_up_1", "L_obj5_attackNorthTarget", MoveMode.Normal, new UnitGroup.CommandDelegate(this.OnFinishedAttacking));
				// The second group of each side first moves to a prepare location and attacks at
				// its own later tick.
				base.MoveToLocation("G_obj5_attacker_up_2", "L_obj5_prepareNorth", MoveMode.Normal, null, -1);
			}

			if (this.obj5Timer == this.attackDelay_2_up) {
				base.AttackMoveToLocation("G_obj5_attacker_up_2", "L_obj5_attackNorthTarget", MoveMode.Normal, new UnitGroup.CommandDelegate(this.OnFinishedAttacking));
			}

			if (this.obj5Timer == this.attackDelay_1_down) {
				base.AttackMoveToLocation("G_obj5_attacker_down_1", "L_obj5_attackSouthTarget", MoveMode.Normal, new UnitGroup.CommandDelegate(this.OnFinishedAttacking));
				base.MoveToLocation("G_obj5_attacker_down_2", "L_obj5_prepareSouth", MoveMode.Normal, null, -1);
			}

			if (this.obj5Timer == this.attackDelay_2_down) {
				base.AttackMoveToLocation("G_obj5_attacker_down_2", "L_obj5_attackSouthTarget", MoveMode.Normal, new UnitGroup.CommandDelegate(this.OnFinishedAttacking));
			}

			// The counter goes up after all the checks, so the checks against tick 0 run on the
			// first gated frame.
			this.obj5Timer++;
		}
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		// Only Player2 aircraft entering L_obj5_bomberInRange trigger this. The location is
		// disabled before the 10-second strategy timer starts.
		if (unit.state.player == PlayerId.Player2 && unit.GetUnitType() == UnitType.Aircraft && locationName.Equals("L_obj5_bomberInRange")) {
			MissionChatter(Portrait.GB_Sergeant, "a1_al01_srgnt02", 0f, 2f, MissionVoiceMode.Normal);
			base.DisableLocation(locationName);

			base.StartTimer("comeUpWithStrategy",10f);
		}
	}

	public override void OnUnitDied(ServerUnit unit)
	{
		// Each HQ death adds one. The failure check sits inside the guard, so it fires only on the
		// death that brings the count to 2, and any later death is ignored.
		if (this.targetsLost < 2) {
			if (unit == this.m.FieldHQ_north) {
				this.targetsLost++;
				MissionChatter(Portrait.GB_Captain, "a1_al01_cpt20", 0f, 2f, MissionVoiceMode.Normal);
			}
			if (unit == this.m.FieldHQ_south) {
				this.targetsLost++;
				MissionChatter(Portrait.GB_Captain, "a1_al01_cpt20", 0f, 2f, MissionVoiceMode.Normal);
			}
			if (this.targetsLost == 2) {
				base.SetObjectiveFailed();
				MissionChatter(Portrait.GB_Captain, "a1_al01_cpt21", 0f, 2f, MissionVoiceMode.Normal);
			}
		}
	}

	/// <summary>
	/// Wiped groups are removed from the shared lists. When a list empties, its defend marker is
	/// destroyed. When both lists are empty, obj5State makes success happen only once and stops the
	/// countdown and waves.
	/// </summary>
	public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
	{
		if (this.m.obj5AttackerUp.Contains(unitGroup)) {
			this.m.obj5AttackerUp.Remove(unitGroup);
			if (this.m.obj5AttackerUp.Count <= 0) {
				this.defMarker_north.Destroy();
			}
		}		
		if (this.m.obj5AttackerDown.Contains(unitGroup)) {
			this.m.obj5AttackerDown.Remove(unitGroup);
			if (this.m.obj5AttackerDown.Count <= 0) {
				this.defMarker_south.Destroy();
			}
		}

		if (this.obj5State == 0 && this.m.obj5AttackerDown.Count <= 0 && this.m.obj5AttackerUp.Count <= 0) {
			this.obj5State = 1;
			// success
			UpdateObjectiveText("a1_al01_obj5b", new object[0]);
			base.SetObjectiveSuccess();

			// If the base artillery is already gone, the three strategy lines play right away.
			// Otherwise the bomber is called after 2 seconds, and when it reaches range the same
			// lines follow through the comeUpWithStrategy timer.
			if (GetUnitGroup("G_player3_baseArtillery").isWipedOut) {
				// Optional bomber
				MissionChatter(Portrait.GB_Captain, "a1_al01_cpt23", 0f, 3f, MissionVoiceMode.Normal);
				MissionChatter(Portrait.GB_Sergeant, "a1_al01_srgnt03", 0f, 1f, MissionVoiceMode.Normal);
				MissionChatter(Portrait.GB_Captain, "a1_al01_cpt25", 0f, 1f, MissionVoiceMode.Normal);
			}
			else {
				// Needed bomber
				MissionChatter(Portrait.GB_Captain, "a1_al01_cpt22", 0f, 2f, MissionVoiceMode.Normal);
				base.StartTimer("BomberTimer",2f);
			}
		}
	}

	public override void OnTimerEnded(string timer)
	{

		if (timer.Equals("BomberTimer")) {
			base.CallAirStrike(AircraftType.HeavyBomber, "L_obj5_bomberTarget", PlayerId.Player2, null, null, null, null);
		}

		if (timer.Equals("comeUpWithStrategy")) {
			MissionChatter(Portrait.GB_Captain, "a1_al01_cpt23", 0f, 3f, MissionVoiceMode.Normal);
			MissionChatter(Portrait.GB_Sergeant, "a1_al01_srgnt03", 0f, 1f, MissionVoiceMode.Normal);
			MissionChatter(Portrait.GB_Captain, "a1_al01_cpt25", 0f, 1f, MissionVoiceMode.Normal);
		}
	}

	public override void OnChatterEnded()
	{
		string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;

		// When srgnt03 ends, reinforcements are released, and when cpt25 ends, Obj6 starts.
		if (chatterCode.Equals("a1_al01_srgnt03")){
			base.GetUnitGroup("G_player1_Reinforcement_1").ShowUnitGroup(true);
			base.MoveToLocation("G_player1_Reinforcement_1", "L_reinforcementSensor_2", MoveMode.EdgeWalk, null, -1);
		}

		if (chatterCode.Equals("a1_al01_cpt21")){
			base.Defeat();
			base.DestroyObjective();
		}

		if (chatterCode.Equals("a1_al01_cpt17")){
			if(this.GetUnitGroup("G_player3_baseArtillery").GetActiveUnitCount(true, false) > 0) {
				SendMinimapWarning(MinimapWarningType.POI, this.GetUnitGroup("G_player3_baseArtillery").units[0].ServerPosition);
			}
		}

		if (chatterCode.Equals("a1_al01_cpt25")){
			base.CreateObjective<Addon1_AL01_Obj6>("a1_al01_obj6");
			base.DestroyObjective();
		}
	}

	private Marker defMarker_north;
	private Marker defMarker_south;

	/// <summary>
	/// 3 * 60 = 180 ticks. Field initialisers run before OnStart adds this value to the attack
	/// offsets.
	/// </summary>
	private int baseDelay = 3 * 60; // 3 min initial defense 
	private int obj5Timer;
	private int obj5State; // 0 = stand, 1= success;

	private int attackDelay_1_up;
	private int attackDelay_2_up;
	private int attackDelay_1_down;
	private int attackDelay_2_down;

	private int targetsLost;
}

/// <summary>
/// The pontoon bridge must be built. The objective succeeds when no unit in the mission's
/// pontoonBridge group is still repairable or an undeployed pontoon, and fails when Player1 has no
/// living repair unit left.
/// </summary>
[Serializable]
public class Addon1_AL01_Obj6 : ObjectiveLogic
{
	private Addon1_AL01 m;


	public override void OnStart()
	{
		this.m = (Addon1_AL01)MonoBehaviourSingleton<Mission>.instance;

		this.m.pontoonBridge.ShowUnitGroup(true);

		this.m.ChangeToNextWeather(300f);

		this.oneSide = base.objective.AddMarker("L_obj6_oneSide", MarkerType.Move, MarkerSize.Small);
		this.otherSide = base.objective.AddMarker("L_obj6_otherSide", MarkerType.Move, MarkerSize.Small);
		base.GetUnitGroup("G_villageDef_DetectorDummies").ShowUnitGroup(false);
	}

	public override void OnServerUpdate()
	{
		if (this.m.serverFrameCount % 20ul == 0ul) {

			// bridgeDone starts true, and any unfinished part clears it, so an empty bridge group
			// counts as done. On a mission second divisible by 30, this check runs before the
			// repair check; if it succeeds, obj6State 1 skips the repair check.
			if (this.m.missionTimerSec % 3ul == 0ul && this.obj6State == 0) {
				bool bridgeDone = true;
				foreach (ServerUnit serverUnit in this.m.pontoonBridge.units) {
					if (serverUnit.IsRepairableBridge() || serverUnit.IsDeployablePontoon()) {
						bridgeDone = false;
					}
				}
				if (bridgeDone) {
					base.SetObjectiveSuccess();
					this.oneSide.Destroy();
					this.otherSide.Destroy();
					// Parts are made invulnerable after completion, so a finished bridge stays
					// finished.
					foreach (ServerUnit bridgePart in this.m.pontoonBridge.units) {
						bridgePart.state.isInvulnerable = true;
					}
					this.obj6State = 1;

					MissionChatter(Portrait.GB_Soldier, "a1_al01_sld04", 0f, 0.5f, MissionVoiceMode.Normal);
					MissionChatter(Portrait.GB_Captain, "a1_al01_cpt27", 0f, 1f, MissionVoiceMode.Normal);
				}
			}

			if (this.m.missionTimerSec % 10ul == 0ul && this.obj6State == 0) {
				int repairUnitsLeft = 0;
				foreach (ServerUnit candidate in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits) {
					if (candidate.state.player == PlayerId.Player1 && candidate.prototype == this.m.gb_repairUnit && !candidate.isDead) {
						repairUnitsLeft++;
					}
				}
				// The warning plays only once, and only when exactly one repair unit is left.
				if (repairUnitsLeft == 1 && !this.repairWarningTold) {
					MissionChatter(Portrait.GB_Captain, "a1_al01_cpt28", 0f, 2f, MissionVoiceMode.Normal); // warning
					this.repairWarningTold = true;
				}
				if (repairUnitsLeft == 0) {
					MissionChatter(Portrait.GB_Captain, "a1_al01_cpt29", 0f, 2f, MissionVoiceMode.Normal);
					// A state of -1 stops both checks. The cpt29 line then leads to Defeat in
					// OnChatterEnded.
					this.obj6State = -1;
					base.SetObjectiveFailed();
				}
			}
		}
	}

	// Continue the scene / Complete the objective
	public override void OnChatterEnded()
	{
		string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;

		if(chatterCode.Equals("a1_al01_cpt27")) {
			this.CreateObjective<Addon1_AL01_Obj7>("a1_al01_obj7");
			base.DestroyObjective();
		}

		if(chatterCode.Equals("a1_al01_cpt29")) {
			base.Defeat();
			DestroyObjective();
		}
	}

	private Marker oneSide;
	private Marker otherSide;
	private bool repairWarningTold;

	private int obj6State; // 0 = normal, 1 = success, -1 = failed
}

/// <summary>
/// The final assault. Every group in the mission's obj7firstGroup and obj7secondGroup lists must be
/// wiped out, and each list has its own attack marker. The cpt30 line then hands over to
/// RatingsAndVictory.
/// </summary>
[Serializable]
public class Addon1_AL01_Obj7 : ObjectiveLogic
{
	private Addon1_AL01 m;


	public override void OnStart()
	{
		this.m = (Addon1_AL01)MonoBehaviourSingleton<Mission>.instance;

		this.firstMarker = base.objective.AddMarker("L_obj7_attackLoc_1",MarkerType.Attack, MarkerSize.Large);
		this.secondMarker = base.objective.AddMarker("L_obj7_attackLoc_2",MarkerType.Attack, MarkerSize.Large);

		//no backdoors
		base.DisableLocation("L_obj5_getBackHere");
	}

	public override void OnServerUpdate()
	{
		if (this.m.serverFrameCount % 20ul == 0ul) {	}
	}

	/// <summary>
	/// Each group is removed from the shared lists, and a list's marker is destroyed when that list
	/// empties.
	/// </summary>
	public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
	{
		if (this.m.obj7firstGroup.Contains(unitGroup)) {
			this.m.obj7firstGroup.Remove(unitGroup);
			if (this.m.obj7firstGroup.Count <= 0) {
				this.firstMarker.Destroy();
			}
		}		
		if (this.m.obj7secondGroup.Contains(unitGroup)) {
			this.m.obj7secondGroup.Remove(unitGroup);
			if (this.m.obj7secondGroup.Count <= 0) {
				this.secondMarker.Destroy();
			}
		}

		// obj7State makes sure the closing line and success fire only once, even if more group
		// wipe-outs are reported after both lists are empty.
		if (this.obj7State == 0 && this.m.obj7firstGroup.Count <= 0 && this.m.obj7secondGroup.Count <= 0) {
			this.obj7State = 1;
			MissionChatter(Portrait.GB_Captain, "a1_al01_cpt30", 0f, 2f, MissionVoiceMode.Normal);
			base.SetObjectiveSuccess();
		}
	}

	// Continue the scene / Complete the objective
	public override void OnChatterEnded()
	{
		string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;

		if(chatterCode.Equals("a1_al01_cpt30")) {
			MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
			base.DestroyObjective();
		}
	}

	private Marker firstMarker;
	private Marker secondMarker;

	private int obj7State;
}
