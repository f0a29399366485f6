/*
 * Scripts a four-player winter mission. Finland (Players 1, 3 and 4) faces the Soviet Union
 * (Player 2). OnStart sets up the sides, hitches guns to trucks, garrisons trenches, hands
 * reinforcement groups to Player 3 and hides them, builds the patrol graph and starts the intro
 * cutscene. From there, control moves through chained timers and chatter callbacks, and
 * lastObjectiveName chooses which cutscene branch runs. Player 3 groups pass to Player 1 when they
 * enter sensor locations. Once enough towed guns arrive during the second objective, a timer loop
 * sends Soviet attack waves while attackersNeeded stays set.
 */
using System.Collections.Generic;
using UnityEngine;

public class Addon3_FI02_Mannerheim : Mission
{
	public UnitPrototype fn_officer;

	/// <summary>
	/// The rifleman prototype that replaces medics, both on the ground and inside transports, in
	/// the first challenge.
	/// </summary>
	public UnitPrototype fn_rifle;

	public UnitPrototype fn_sniper;

	public UnitPrototype fn_medic;

	public UnitPrototype fn_mg;

	/// <summary>
	/// The su_ prototypes make up each generic attack wave, with the per-prototype counts set in
	/// OnStart.
	/// </summary>
	public UnitPrototype su_halftrack;

	public UnitPrototype su_conscript;

	public UnitPrototype su_bt7;

	public UnitPrototype su_t20;

	public UnitPrototype su_ba20;

	/// <summary>
	/// Counts server frames so the suffering group is polled every 20th frame; it is reset to 0 at
	/// each poll.
	/// </summary>
	internal ulong serverFrameCount;

	/// <summary>
	/// The twelve nodes a to l form the patrol graph built by InitPatrolGraph; every PatrolGroup in
	/// patrols refers to them.
	/// </summary>
	private PatrolGraphNode a;

	private PatrolGraphNode b;

	private PatrolGraphNode c;

	private PatrolGraphNode d;

	private PatrolGraphNode e;

	private PatrolGraphNode f;

	private PatrolGraphNode g;

	private PatrolGraphNode h;

	private PatrolGraphNode i;

	private PatrolGraphNode j;

	private PatrolGraphNode k;

	private PatrolGraphNode l;

	private List<PatrolGroup> patrols;

	/// <summary>
	/// Number of units of each prototype spawned per wave: 4 conscripts plus one each of four
	/// vehicle types, 8 units in all.
	/// </summary>
	private Dictionary<UnitPrototype, int> genericAttackerPrototypes;

	/// <summary>
	/// Gate for the wave loop; CreateGenericAttackers stops rescheduling itself once this is false.
	/// </summary>
	private bool attackersNeeded;

	/// <summary>
	/// Number of towed guns that must arrive before waves start; OnStart sets it to 6, matching the
	/// three trucks hitched on each front.
	/// </summary>
	private int towedDefenseNumber;

	private int arrivedTowedDefense;

	private GenericAttack genericAttack;

	internal Objective activeObjective;

	internal bool obj1RightSideFailed;

	internal bool obj1LeftSideFailed;

	internal bool obj1RightSideCompleted;

	internal bool obj1LeftSideCompleted;

	/// <summary>
	/// Group whose arrival was just announced; held until the "cmd_reinf" chatter ends, then used
	/// for the minimap warning and cleared.
	/// </summary>
	private UnitGroup reinforcementGroup;

	/// <summary>
	/// Units in this group are handed to Player 1 one by one as their isSuffering flag clears.
	/// </summary>
	private UnitGroup sufferingGroup;

	/// <summary>
	/// Toggles between 0 and 1 so recovered units alternate between two trenches.
	/// </summary>
	private int sendToTrench;

	private ServerUnit reinforcement_osga;

	/// <summary>
	/// Starts as "None"; StartCutscene, SkipCutscene and OnTimerEnded compare it with
	/// "Addon3_FI02_Mannerheim_OBJ1" to pick a branch.
	/// </summary>
	internal string lastObjectiveName = "None";

	internal List<ServerUnit> playerUnits;

	/// <summary>
	/// Maps each transport that carried a medic passenger to the passengers unloaded from it. It is
	/// filled in the first challenge, consumed by two timers, and then cleared.
	/// </summary>
	private Dictionary<ServerUnit, List<ServerUnit>> medicContainingTransports;

	internal override void OnStart()
	{
		this.year = 1939;
		this.month = 12;
		this.secondStarThreshold = 55000;
		this.thirdStarThreshold = 85000;
		// Players 1, 3 and 4 share Team1 as Finland, using the German nation entry; Player 2 is
		// the Soviet side alone.
		this.SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		this.SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		this.SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
		this.SetPlayerTeam(PlayerId.Player4, TeamId.Team1);
		this.SetPlayerNation(PlayerId.Player1, Nation.German);
		this.SetPlayerNation(PlayerId.Player2, Nation.Russian);
		this.SetPlayerNation(PlayerId.Player3, Nation.German);
		this.SetPlayerNation(PlayerId.Player4, Nation.German);
		this.SetPlayerCountry(PlayerId.Player1, Country.Finland);
		this.SetPlayerCountry(PlayerId.Player2, Country.SovietUnion);
		this.SetPlayerCountry(PlayerId.Player3, Country.Finland);
		this.SetPlayerCountry(PlayerId.Player4, Country.Finland);
		this.genericAttackerPrototypes = new Dictionary<UnitPrototype, int>();
		this.genericAttackerPrototypes.Add(this.su_conscript, 4);
		this.genericAttackerPrototypes.Add(this.su_ba20, 1);
		this.genericAttackerPrototypes.Add(this.su_bt7, 1);
		this.genericAttackerPrototypes.Add(this.su_t20, 1);
		this.genericAttackerPrototypes.Add(this.su_halftrack, 1);
		this.SetVehicleLights(true, 0f);
		this.medicContainingTransports = new Dictionary<ServerUnit, List<ServerUnit>>();
		this.playerUnits = new List<ServerUnit>();
		// Cached before the group is handed to Player 3 so that OnServerUpdate can poll it every
		// 20 frames.
		this.sufferingGroup = this.GetUnitGroup("G_obj1_player1_resupplyArea_1_3_suffering");
		// Keeps the cutscene unit idle until the intro chatter timer or SkipCutscene clears
		// isDumb.
		this.GetUnitGroup("G_player1_Cutscene_2").units[0].state.isDumb = true;
		this.genericAttack = new GenericAttack();
		this.genericAttack.AddAvailableAttackSide(new AttackSide("P_genericAttack_Left", "L_obj1_attackLoc_left"));
		this.genericAttack.AddAvailableAttackSide(new AttackSide("P_genericAttack_Right", "L_obj1_attackLoc_right"));
		// Each Bofors is teleported onto its truck's hitch. These six truck-and-gun pairs are the
		// towed defenses counted in FrontReinforcementArrived.
		UnitGroup unitGroup = this.GetUnitGroup("G_obj2_leftFront_Reinforcement");
		this.Hitch(unitGroup.GetUnitByName("FIN_Latil_truck_1"), unitGroup.GetUnitByName("FIN_40mm_Bofors_1"), HitchOptions.TeleportTrailer, null);
		this.Hitch(unitGroup.GetUnitByName("FIN_Latil_truck_2"), unitGroup.GetUnitByName("FIN_40mm_Bofors_2"), HitchOptions.TeleportTrailer, null);
		this.Hitch(unitGroup.GetUnitByName("FIN_Latil_truck_3"), unitGroup.GetUnitByName("FIN_40mm_Bofors_3"), HitchOptions.TeleportTrailer, null);
		unitGroup = this.GetUnitGroup("G_obj2_rightFront_Reinforcement");
		this.Hitch(unitGroup.GetUnitByName("FIN_Latil_truck_1"), unitGroup.GetUnitByName("FIN_40mm_Bofors_1"), HitchOptions.TeleportTrailer, null);
		this.Hitch(unitGroup.GetUnitByName("FIN_Latil_truck_2"), unitGroup.GetUnitByName("FIN_40mm_Bofors_2"), HitchOptions.TeleportTrailer, null);
		this.Hitch(unitGroup.GetUnitByName("FIN_Latil_truck_3"), unitGroup.GetUnitByName("FIN_40mm_Bofors_3"), HitchOptions.TeleportTrailer, null);
		this.towedDefenseNumber = 6;
		SkillSystem.instance.InitSkills();
		this.TeleportGroupInUnit("G_obj1_player1_resupplyArea_1_4", this.GetUnitByName("Trench_obj1_resupplyArea_1_1"), false);
		this.TeleportGroupInUnit("G_obj1_player1_resupplyArea_1_5", this.GetUnitByName("Trench_obj1_resupplyArea_1_3"), false);
		this.TeleportGroupInUnit("G_obj1_player1_resupplyArea_1_6", this.GetUnitByName("Trench_obj1_resupplyArea_1_5"), false);
		this.TeleportGroupInUnit("G_obj1_player1_resupplyArea_2_4", this.GetUnitByName("Trench_obj1_resupplyArea_2_1"), false);
		this.TeleportGroupInUnit("G_obj1_player1_resupplyArea_2_5", this.GetUnitByName("Trench_obj1_resupplyArea_2_2"), false);
		this.TeleportGroupInUnit("G_obj1_player1_resupplyArea_2_2", this.GetUnitByName("Bunker3_resupplyArea_2_1"), false);
		this.TeleportGroupInUnit("G_obj1_player1_resupplyArea_2_3", this.GetUnitByName("Bunker3_resupplyArea_2_2"), false);
		this.TeleportGroupInUnit("G_obj2_player3_sj6_1", this.GetUnitByName("Trench_obj2_sj6_1"), false);
		this.TeleportGroupInUnit("G_obj2_player3_sj6_2", this.GetUnitByName("Trench_obj2_sj6_2"), false);
		// The graph must exist before InitPatrols, because each PatrolGroup is built from node
		// references.
		this.InitPatrolGraph();
		this.InitPatrols();
		foreach (UnitGroup group in GameLogic.instance.unitGroups.Values)
		{
			// The count test comes first, so units[0] is read only for non-empty groups. Empty
			// groups and unowned groups whose name contains "Reinforcement" go to Player 3.
			if (group.GetActiveUnitCount(true, false) <= 0 || group.units[0].state.player == default(PlayerId))
			{
				if (group.name.Contains("Reinforcement"))
				{
					this.SetPlayerForUnitGroup(group, PlayerId.Player3);
				}
			}
		}
		this.Hitch(this.GetUnitGroup("G_player1_Supply").GetUnitByName("FIN_Latil_truck"), this.GetUnitGroup("G_player1_Supply").GetUnitByName("FIN_76mm_M1927"), HitchOptions.TeleportTrailer, null);
		// Player 1's named groups start under Player 3 and are later handed to Player 1 by sensors
		// or recovery.
		this.SetPlayerForUnitGroup("G_player1_Starter", PlayerId.Player3);
		this.SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);
		this.SetPlayerForUnitGroup("G_player1_Supply", PlayerId.Player3);
		this.SetPlayerForUnitGroup("G_player1_Tank", PlayerId.Player3);
		this.SetPlayerForUnitGroup("G_player1_Infantry", PlayerId.Player3);
		this.SetPlayerForUnitGroup("G_player1_Cutscene_1", PlayerId.Player3);
		this.SetPlayerForUnitGroup("G_obj1_player1_resupplyArea_1_3_suffering", PlayerId.Player3);
		foreach (UnitGroup group in GameLogic.instance.unitGroups.Values)
		{
			// Objective groups that are empty or hostile to Player 1 start hidden, so enemies are
			// not revealed before their objective.
			if ((group.GetActiveUnitCount(true, false) <= 0 || group.units[0].GetUnitAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy) && (group.name.Contains("obj1") || group.name.Contains("obj2") || group.name.Contains("obj3")))
			{
				base.ShowUnitGroup(group, false);
			}
		}
		// Snipers take a base lay and are made idle so they hold their position.
		foreach (ServerUnit sniper in this.GetUnitGroup("G_obj1_player3_sniperGroup").units)
		{
			sniper.ExecuteCommand(new UnitCommand(UnitCommandType.SetBaseLay), true);
			sniper.state.isDumb = true;
		}
		// In the first challenge, every medic not owned by Player 2 becomes a rifleman at the same
		// position, in the same group. Loops run backwards so removals do not shift the indexes
		// still to be visited.
		if (this.GetCurrentChallenge() == ChallengeType.First)
		{
			foreach (UnitGroup group in GameLogic.instance.unitGroups.Values)
			{
				if (group.GetActiveUnitCount(true, false) <= 0 || group.units[0].state.player != PlayerId.Player2)
				{
					for (int unitIndex = group.units.Count - 1; unitIndex >= 0; unitIndex--)
					{
						ServerUnit unit = group.units[unitIndex];
						if (unit.prototype.subtype == Subtype.Medic)
						{
							this.SetUnitGroup(this.CreateUnit(this.fn_rifle, unit.ServerPosition, unit.ServerRotation, unit.state.player), unit.unitGroup);
							this.RemoveUnit(unit);
						}
						if (unit.IsGroundVehicle() && unit.crewManager.HasPassengers())
						{
							// Crew slots come first, so passenger indexes start at crewNumber. The
							// first medic found makes the whole transport unload into a list
							// recorded for the timer, and the loop then stops for that vehicle.
							for (int crewIndex = unit.crewManager.units.Count - 1; crewIndex >= unit.prototype.crewNumber; crewIndex--)
							{
								ServerUnit passenger = unit.crewManager.units[crewIndex];
								if (passenger.prototype.subtype == Subtype.Medic)
								{
									List<ServerUnit> passengers = new List<ServerUnit>
									{

									};
									unit.crewManager.UnloadPassengers(passengers);
									this.medicContainingTransports.Add(unit, passengers);
									break;
								}
							}
						}
					}
				}
			}
			// Passenger replacement is deferred by 0.1 s; HidePlayerGroups then runs after the
			// passengers are loaded back, not here.
			base.StartTimer("t_REPLACE_MEDIC_PASSENGERS", 0.1f, null);
		}
		else
		{
			this.HidePlayerGroups();
		}
		this.StartCutscene();
	}

	/// <summary>
	/// Hides Player 1's core groups and Player 3's reinforcement groups until cutscenes or sensors
	/// reveal them. The count test again guards the units[0] read.
	/// </summary>
	private void HidePlayerGroups()
	{
		this.GetUnitGroup("G_player1_Core").ShowUnitGroup(false);
		this.GetUnitGroup("G_player1_Supply").ShowUnitGroup(false);
		this.GetUnitGroup("G_player1_Tank").ShowUnitGroup(false);
		this.GetUnitGroup("G_player1_Infantry").ShowUnitGroup(false);
		foreach (UnitGroup group in GameLogic.instance.unitGroups.Values)
		{
			if (group.GetActiveUnitCount(true, false) <= 0 || group.units[0].state.player == PlayerId.Player3)
			{
				if (group.name.Contains("Reinforcement"))
				{
					group.ShowUnitGroup(false);
				}
			}
		}
	}

	/// <summary>
	/// "None" plays the intro camera sweep, continued by the t_CUTSCENE_1_ZOOMOUT_START timer.
	/// After the first objective, it raises level limits and disables player defeat until
	/// t_HANDLE_OBJ2_REINFORCEMENT turns it back on. Any other value does nothing.
	/// </summary>
	private void StartCutscene()
	{
		if (this.lastObjectiveName == "None")
		{
			this.EnableCameraCutsceneMode();
			this.cutsceneCamera.TurnTo(125f, 0f, null);
			this.cutsceneCamera.ZoomTo(0f, 0f, null);
			this.cutsceneCamera.MoveOnPath("P_cutscene_1_strafe", 0f, 10f, null, null);
			base.StartTimer("t_CUTSCENE_1_ZOOMOUT_START", 3f, null);
			return;
		}
		if (!(this.lastObjectiveName == "Addon3_FI02_Mannerheim_OBJ1"))
		{
			return;
		}
		this.EnableCameraCutsceneMode();
		this.IncreaseLevelLimits();
		MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;
		base.StartTimer("t_OBJ1CUTSCENE_CUTSCENEMODEENABLED", 1.5f, null);
	}

	/// <summary>
	/// Puts the game straight into each cutscene's end state: teleports instead of walking, moves
	/// the camera instead of panning, and plays the same chatter lines.
	/// </summary>
	private void SkipCutscene()
	{
		if (this.lastObjectiveName == "None")
		{
			this.TeleportGroupInUnit("G_player1_Cutscene_1", this.GetUnitByName("Trench_obj1_resupplyArea_1_2"), false);
			this.TeleportGroupInFormation("G_player1_Starter", "L_Cutscene_Starter");
			this.GetUnitGroup("G_player1_Cutscene_2").units[0].state.isDumb = false;
			base.MissionChatter(Portrait.FIN_Commander, "addon3_fi02_cmdr04_start", 0f, 2f, MissionVoiceMode.Normal);
			base.MissionChatter(Portrait.FIN_Commander, "addon3_fi02_cmdr09_start", 0f, 2f, MissionVoiceMode.Normal);
			return;
		}
		if (!(this.lastObjectiveName == "Addon3_FI02_Mannerheim_OBJ1"))
		{
			return;
		}
		this.IncreaseLevelLimits();
		base.MoveCameraToLocation("L_obj2_cameraMoveTo");
		this.GetUnitGroup("G_player1_obj2_Reinforcement_1").ShowUnitGroup(true);
		base.MoveOnPath("G_player1_obj2_Reinforcement_1", "P_cutscene_4_osga_in", MoveMode.EdgeWalk, (UnitGroup.CommandDelegate)null);
		base.MissionChatter(Portrait.FIN_Commander, "addon3_fi02_cmdr01", 0f, 2f, MissionVoiceMode.Normal);
		base.MissionChatter(Portrait.FIN_Commander, "addon3_fi02_cmdr02", 0f, 2f, MissionVoiceMode.Normal);
	}

	protected override void OnServerUpdate()
	{
		this.serverFrameCount += 1uL;
		// Resetting the counter at each poll keeps the modulo check firing every 20 frames without
		// the counter growing.
		if (this.serverFrameCount % 20uL == 0uL)
		{
			this.serverFrameCount = 0uL;
			if (this.sufferingGroup.units.Count > 0)
			{
				// Iterates backwards because SetUnitGroup moves recovered units out of this group.
				for (int unitIndex = this.sufferingGroup.units.Count - 1; unitIndex >= 0; unitIndex--)
				{
					ServerUnit serverUnit = this.sufferingGroup.units[unitIndex];
					if (!serverUnit.state.isSuffering)
					{
						// When the last remaining unit recovers, the rifleman line plays once.
						if (this.sufferingGroup.units.Count == 1)
						{
							base.MissionChatter(Portrait.FIN_Rifleman, "addon3_fi02_rifle02", 0f, 2f, MissionVoiceMode.Normal);
						}
						serverUnit.SetPlayer(PlayerId.Player1);
						// Example: the first recovered unit goes to trench 1_1 and sets the flag
						// to 1; the next goes to trench 1_3 and sets it back to 0.
						if (this.sendToTrench == 0)
						{
							this.sendToTrench = 1;
							this.SetUnitGroup(serverUnit, "G_obj1_player1_resupplyArea_1_4");
							UnitCommand unitCommand = new UnitCommand(UnitCommandType.LoadUnit);
							unitCommand.targetUnit = this.GetUnitByName("Trench_obj1_resupplyArea_1_1");
							serverUnit.ExecuteCommand(unitCommand, true);
						}
						else if (this.sendToTrench == 1)
						{
							this.sendToTrench = 0;
							this.SetUnitGroup(serverUnit, "G_obj1_player1_resupplyArea_1_5");
							UnitCommand unitCommand = new UnitCommand(UnitCommandType.LoadUnit);
							unitCommand.targetUnit = this.GetUnitByName("Trench_obj1_resupplyArea_1_3");
							serverUnit.ExecuteCommand(unitCommand, true);
						}
					}
				}
			}
		}
	}

	internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		// Patrol units report node arrivals here, and PatrolReachedANode decides whether the node
		// is the one they were heading for.
		if (this.IsPatrolUnit(unit) && locationName.Contains("patrolNode"))
		{
			PatrolGroup patrolGroupForUnit = this.GetPatrolGroupForUnit(unit);
			this.PatrolReachedANode(patrolGroupForUnit, locationName);
		}
		if (unit.state.player == PlayerId.Player3 && unit.unitGroup != null)
		{
			// Each sensor is disabled once matched so the hand-over to Player 1 happens only once.
			// The "cmd_reinf" chatter's end then places the minimap warning.
			if (unit.unitGroup.name == "G_player1_Core" && locationName == "L_reinforcementSensor_1")
			{
				this.reinforcementGroup = unit.unitGroup;
				this.DisableLocation("L_reinforcementSensor_1");
				this.SetPlayerForUnitGroup(this.reinforcementGroup, PlayerId.Player1);
				base.MissionChatter(Portrait.FIN_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
				return;
			}
			if (unit.unitGroup.name == "G_player1_obj1_Reinforcement_1" && locationName == "L_obj1_left_reinforcementSensor")
			{
				this.reinforcementGroup = unit.unitGroup;
				this.DisableLocation("L_obj1_left_reinforcementSensor");
				this.SetPlayerForUnitGroup(this.reinforcementGroup, PlayerId.Player1);
				base.MissionChatter(Portrait.FIN_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
				return;
			}
			if (unit.unitGroup.name == "G_player1_obj1_Reinforcement_2" && locationName == "L_obj1_right_reinforcementSensor")
			{
				this.reinforcementGroup = unit.unitGroup;
				this.DisableLocation("L_obj1_right_reinforcementSensor");
				this.SetPlayerForUnitGroup(this.reinforcementGroup, PlayerId.Player1);
				base.MissionChatter(Portrait.FIN_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
				return;
			}
			if (unit.unitGroup.name == "G_player1_obj2_Reinforcement_1" && locationName == "L_reinforcementSensor_2")
			{
				// The osga unit drops its passengers here; 2 s later the timer hands the group to
				// Player 1 and sends the vehicle out.
				this.DisableLocation("L_reinforcementSensor_2");
				this.reinforcement_osga = unit;
				this.reinforcement_osga.crewManager.UnloadPassengers((List<ServerUnit>)null);
				base.StartTimer("t_HANDLE_OBJ2_REINFORCEMENT", 2f, null);
			}
		}
	}

	internal override void OnTimerEnded(string timerName)
	{
		if (timerName == "t_REPLACE_MEDIC_PASSENGERS")
		{
			// Example: passengers [rifle, medic] at index 1 gains a replacement, giving [rifle,
			// medic, repl], then loses the medic, giving [rifle, repl]. The new unit lies past the
			// index being walked, so it is not revisited.
			foreach (ServerUnit transport in this.medicContainingTransports.Keys)
			{
				List<ServerUnit> passengers = this.medicContainingTransports[transport];
				for (int passengerIndex = passengers.Count - 1; passengerIndex >= 0; passengerIndex--)
				{
					ServerUnit passenger = passengers[passengerIndex];
					if (passenger.prototype.subtype == Subtype.Medic)
					{
						ServerUnit replacement = this.CreateUnit(this.fn_rifle, passenger.ServerPosition, passenger.ServerRotation, passenger.state.player);
						this.SetUnitGroup(replacement, passenger.unitGroup);
						passengers.Add(replacement);
						passengers.Remove(passenger);
						this.RemoveUnit(passenger);
					}
				}
			}
			// A further 0.1 s delay comes before the replacements are loaded back into their
			// transports.
			base.StartTimer("t_TELEPORT_REPLACEMENTS_BACK", 0.1f, null);
		}
		else if (timerName == "t_TELEPORT_REPLACEMENTS_BACK")
		{
			foreach (ServerUnit transport in this.medicContainingTransports.Keys)
			{
				foreach (ServerUnit passenger in this.medicContainingTransports[transport])
				{
					this.TeleportUnitInUnit(passenger, transport, false);
				}
				Debug.Log(string.Format("Transporter has been refilled with no medic passengers: {0}", transport.name));
			}
			// Player groups are hidden only after the transports are refilled, and the map is
			// cleared so the teleport runs once.
			this.HidePlayerGroups();
			this.medicContainingTransports.Clear();
		}
		// The two medic timers above fall through to here; none of the later names match them.
		if (timerName == "CreateGenericAttack")
		{
			this.CreateGenericAttackers(this.genericAttack);
			return;
		}
		if (timerName == "t_CHALLANGEMODE_ARMOREDGLORY_DEFEAT")
		{
			this.Defeat();
			return;
		}
		if (timerName == "t_CUTSCENE_1_ZOOMOUT_START")
		{
			this.cutsceneCamera.ZoomTo(1f, 8f, null);
			this.cutsceneCamera.TurnTo(100f, 8f, null);
			base.StartTimer("t_CUTSCENE_2_STARTING_CHATTER", 2f, null);
			return;
		}
		if (timerName == "t_CUTSCENE_2_STARTING_CHATTER")
		{
			this.GetUnitGroup("G_player1_Cutscene_2").units[0].state.isDumb = false;
			base.MissionChatter(Portrait.FIN_Commander, "addon3_fi02_cmdr04_start", 0f, 3f, MissionVoiceMode.Normal);
			return;
		}
		if (timerName == "t_CUTSCENE_3_CREATEOBJECTIVE")
		{
			base.CreateObjective<Addon3_FI02_Mannerheim_OBJ1>("addon3_fi02_obj1_creation", new object[0]);
			return;
		}
		// Timers containing "_OBJ1CUTSCENE_" are handled below only after the first objective.
		// Every other timer reaching this point acts only if it is t_HANDLE_OBJ2_REINFORCEMENT.
		if (!(this.lastObjectiveName == "Addon3_FI02_Mannerheim_OBJ1") || !timerName.Contains("_OBJ1CUTSCENE_"))
		{
			if (timerName == "t_HANDLE_OBJ2_REINFORCEMENT")
			{
				// The osga unit leaves the reinforcement group before that group goes to Player 1,
				// so the unit is not handed over. Defeat checks resume, and the unit drives off
				// and is hidden on arrival.
				base.SetUnitGroup(this.reinforcement_osga, "G_player1_obj2_osga_out");
				this.SetPlayerForUnitGroup("G_player1_obj2_Reinforcement_1", PlayerId.Player1);
				this.playerUnits = new List<ServerUnit>(this.GetUnitGroup("G_player1_obj2_Reinforcement_1").units);
				MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = true;
				base.MoveOnPath("G_player1_obj2_osga_out", "P_cutscene_4_osga_out", MoveMode.EdgeWalk, delegate(UnitGroup m)
				{
					base.ShowUnitGroup("G_player1_obj2_osga_out", false);
				});
			}
			return;
		}
		if (timerName == "t_OBJ1CUTSCENE_FIRSTOBJECTIVEDONE")
		{
			this.StartCutscene();
			return;
		}
		if (timerName == "t_OBJ1CUTSCENE_CUTSCENEMODEENABLED")
		{
			base.MissionChatter(Portrait.FIN_Commander, "addon3_fi02_cmdr01", 0f, 2f, MissionVoiceMode.Normal);
			return;
		}
		if (timerName == "t_OBJ1CUTSCENE_STARTENDING")
		{
			this.DisableCameraCutsceneMode();
			base.StartTimer("t_OBJ1CUTSCENE_ENDED", 1.5f, null);
			return;
		}
		if (timerName == "t_OBJ1CUTSCENE_ENDED")
		{
			base.CreateObjective<Addon3_FI02_Mannerheim_OBJ2>("addon3_fi02_obj2", new object[]
			{
				0,
				4
			});
			return;
		}
	}

	internal override void OnChatterEnded()
	{
		// Dispatches on the code of the chatter that just finished, so chatter lines drive the
		// cutscene sequence.
		string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
		// The null check skips the warning when no reinforcement arrival is pending.
		if (chatterCode == "cmd_reinf" && this.reinforcementGroup != null)
		{
			base.SendMinimapWarning(MinimapWarningType.Reinforcement, MissionHelper.GetUnitsCenter(this.reinforcementGroup.units));
			this.reinforcementGroup = null;
			return;
		}
		if (chatterCode == "addon3_fi02_cmdr04_start")
		{
			// The intro chain runs in order: a camera path, the "cmdr09" line, an end path,
			// leaving cutscene mode, and then OBJ1 is created 1.5 s later. The starter group walks
			// into place meanwhile.
			this.cutsceneCamera.TurnTo(0f, 16f, null);
			this.cutsceneCamera.MoveOnPath("P_cutscene_2_gotostart", 0f, 8f, null, delegate
			{
				base.MissionChatter(Portrait.FIN_Commander, "addon3_fi02_cmdr09_start", 0f, 2f, MissionVoiceMode.Normal);
				this.cutsceneCamera.MoveOnPath("P_cutscene_3_end", 0f, 8f, null, delegate
				{
					this.DisableCameraCutsceneMode();
					base.StartTimer("t_CUTSCENE_3_CREATEOBJECTIVE", 1.5f, null);
				});
				base.MoveToLocation("G_player1_Starter", "L_Cutscene_Starter", MoveMode.Normal, (UnitGroup.CommandDelegate)null, -1);
			});
			base.LoadGroupIntoUnit("G_player1_Cutscene_1", this.GetUnitByName("Trench_obj1_resupplyArea_1_2"));
			return;
		}
		if (chatterCode == "addon3_fi02_cmdr01")
		{
			// Duration scales with distance at 100 units per second; a camera 1500 units away
			// takes 15 s, followed by a fixed 6 s move and zoom.
			float speed = 100f;
			float magnitude = (this.cutsceneCamera.position - this.GetLocation("L_obj2_cameraMoveTo").position).magnitude;
			float duration = magnitude / speed;
			this.cutsceneCamera.ZoomTo(0.5f, duration, null);
			this.cutsceneCamera.MoveToPoint(this.GetLocation("L_obj2_cameraMoveTo").position, duration, delegate
			{
				this.cutsceneCamera.MoveToPoint(this.GetLocation("L_obj2_cameraMoveTo_2").position, 6f, null);
				this.cutsceneCamera.ZoomTo(1f, 6f, null);
				base.MissionChatter(Portrait.FIN_Commander, "addon3_fi02_cmdr02", 0f, 2f, MissionVoiceMode.Normal);
			});
			this.GetUnitGroup("G_player1_obj2_Reinforcement_1").ShowUnitGroup(true);
			base.MoveOnPath("G_player1_obj2_Reinforcement_1", "P_cutscene_4_osga_in", MoveMode.EdgeWalk, (UnitGroup.CommandDelegate)null);
			return;
		}
		if (!(chatterCode == "addon3_fi02_cmdr02"))
		{
			return;
		}
		// The end of the second line starts the closing of the OBJ1 cutscene, which leads to OBJ2
		// being created.
		base.StartTimer("t_OBJ1CUTSCENE_STARTENDING", 1.5f, null);
	}

	/// <summary>
	/// Handles a towing truck on a front. The gun is unhitched and fortified, and the truck leaves
	/// through its side's exit and is destroyed. The sixth arrival during OBJ2 starts the attack
	/// waves.
	/// </summary>
	public void FrontReinforcementArrived(ServerUnit executor, UnitCommand ucmd)
	{
		// The trailer reference is taken while the truck is still hitched, before the UnTow
		// command.
		ServerUnit slaveUnit = null;
		if (executor.HasSlaveUnit())
		{
			slaveUnit = executor.state.slaveUnit;
		}
		UnitCommand unitCommand = new UnitCommand(UnitCommandType.UnTow);
		executor.ExecuteCommand(unitCommand, true);
		if (slaveUnit != null)
		{
			slaveUnit.state.isFortified = true;
		}
		// A truck inside L_obj2_leftDefenders uses the left exit; any other position uses the
		// right exit.
		Location location = (!this.GetLocation("L_obj2_leftDefenders").IsInLocation(executor.ServerPosition)) ? this.GetLocation("L_obj2_rightDefenders_exit") : this.GetLocation("L_obj2_leftDefenders_exit");
		base.MoveToLocation(executor, location.locationName, MoveMode.EdgeWalk, delegate(ServerUnit unit, UnitCommand command)
		{
			unit.DestroyUnit(false);
		});
		this.arrivedTowedDefense++;
		// The objective is matched by the type name of its logic object, so arrivals during any
		// other objective only add to the count.
		if (this.arrivedTowedDefense >= this.towedDefenseNumber && this.activeObjective != null && this.activeObjective.objectiveLogic.GetType().ToString() == "Addon3_FI02_Mannerheim_OBJ2")
		{
			this.StartCreatingGenericAttackers();
			Debug.Log("Start to create attacking waves.");
		}
	}

	private void StartCreatingGenericAttackers()
	{
		// The first wave check runs 1 s after the flag is set.
		base.StartTimer("CreateGenericAttack", 1f, null);
		this.attackersNeeded = true;
	}

	public void StopCreatingGenericAttackers()
	{
		// Clearing the flag ends the loop at the next scheduled check, which then returns without
		// rescheduling.
		this.attackersNeeded = false;
		Debug.Log("Stop sending generic attackers");
	}

	private void CreateGenericAttackers(GenericAttack currentAttack)
	{
		if (!this.attackersNeeded)
		{
			return;
		}
		UnitGroup unitGroup = this.GetUnitGroup("G_genericAttackers");
		// While the previous wave still has active units, the check repeats every second. Waves
		// therefore follow one another, each at least 60 s apart.
		if (unitGroup.GetActiveUnitCount(true, false) > 0)
		{
			base.StartTimer("CreateGenericAttack", 1f, null);
			return;
		}
		AttackSide nextAttackSide = currentAttack.GetNextAttackSide();
		// A null side ends the loop for good by clearing attackersNeeded.
		if (nextAttackSide != null)
		{
			foreach (KeyValuePair<UnitPrototype, int> entry in this.genericAttackerPrototypes)
			{
				UnitPrototype prototype = entry.Key;
				int count = entry.Value;
				for (int attackerIndex = 0; attackerIndex < count; attackerIndex++)
				{
					// Each attacker appears 2 to 8 units from the creation location; the units and
					// their crews are marked as granting score.
					ServerUnit attacker = this.CreateUnit(prototype, Kite.ServerRandom.PosAround(this.GetLocation("L_obj2_genericAttackerCreation").position, 2f, 8f), PlayerId.Player2);
					attacker.scoreGranted = true;
					foreach (ServerUnit crewMember in attacker.crewManager.units)
					{
						crewMember.scoreGranted = true;
					}
					this.SetUnitGroup(attacker, unitGroup);
				}
			}
			this.AttackMoveOnPath(unitGroup.name, nextAttackSide.attackPathName, MoveMode.EdgeWalk, (UnitGroup.CommandDelegate)null);
			base.StartTimer("CreateGenericAttack", 60f, null);
			return;
		}
		this.attackersNeeded = false;
	}

	private void InitPatrolGraph()
	{
		this.a = new PatrolGraphNode("A");
		this.b = new PatrolGraphNode("B");
		this.c = new PatrolGraphNode("C");
		this.d = new PatrolGraphNode("D");
		this.e = new PatrolGraphNode("E");
		this.f = new PatrolGraphNode("F");
		this.g = new PatrolGraphNode("G");
		this.h = new PatrolGraphNode("H");
		this.i = new PatrolGraphNode("I");
		this.j = new PatrolGraphNode("J");
		this.k = new PatrolGraphNode("K");
		this.l = new PatrolGraphNode("L");
		this.a.AddAvailableNode(new List<PatrolGraphNode>
		{
			this.b,
			this.f,
			this.l
		});
		this.b.AddAvailableNode(new List<PatrolGraphNode>
		{
			this.a,
			this.c,
			this.d
		});
		this.c.AddAvailableNode(new List<PatrolGraphNode>
		{
			this.b,
			this.c,
			this.j
		});
		this.d.AddAvailableNode(new List<PatrolGraphNode>
		{
			this.b,
			this.e,
			this.i
		});
		this.e.AddAvailableNode(new List<PatrolGraphNode>
		{
			this.d,
			this.f,
			this.g
		});
		this.f.AddAvailableNode(new List<PatrolGraphNode>
		{
			this.a,
			this.e,
			this.g
		});
		this.g.AddAvailableNode(new List<PatrolGraphNode>
		{
			this.e,
			this.f,
			this.h
		});
		this.h.AddAvailableNode(new List<PatrolGraphNode>
		{
			this.g,
			this.i
		});
		this.i.AddAvailableNode(new List<PatrolGraphNode>
		{
			this.d,
			this.h,
			this.j,
			this.k
		});
		this.j.AddAvailableNode(new List<PatrolGraphNode>
		{
			this.c,
			this.i,
			this.k
		});
		this.k.AddAvailableNode(new List<PatrolGraphNode>
		{
			this.i,
			this.j
		});
		this.l.AddAvailableNode(new List<PatrolGraphNode>
		{
			this.a
		});
	}

	/// <summary>
	/// Each patrol starts with a pair of nodes adjacent in the graph, such as A then B for the
	/// first.
	/// </summary>
	private void InitPatrols()
	{
		this.patrols = new List<PatrolGroup>
		{
			new PatrolGroup(this.GetUnitGroup("G_obj2_patrol_1"), this.a, this.b),
			new PatrolGroup(this.GetUnitGroup("G_obj2_patrol_2"), this.b, this.c),
			new PatrolGroup(this.GetUnitGroup("G_obj2_patrol_3"), this.e, this.d),
			new PatrolGroup(this.GetUnitGroup("G_obj2_patrol_4"), this.d, this.b),
			new PatrolGroup(this.GetUnitGroup("G_obj2_patrol_5"), this.j, this.k),
			new PatrolGroup(this.GetUnitGroup("G_obj2_patrol_6"), this.c, this.j),
			new PatrolGroup(this.GetUnitGroup("G_obj2_patrol_7"), this.j, this.i),
			new PatrolGroup(this.GetUnitGroup("G_obj2_patrol_8"), this.i, this.j),
			new PatrolGroup(this.GetUnitGroup("G_obj2_patrol_9"), this.a, this.f),
			new PatrolGroup(this.GetUnitGroup("G_obj2_patrol_10"), this.f, this.e),
			new PatrolGroup(this.GetUnitGroup("G_obj2_patrol_11"), this.e, this.g),
			new PatrolGroup(this.GetUnitGroup("G_obj2_patrol_12"), this.h, this.i),
			new PatrolGroup(this.GetUnitGroup("G_obj2_patrol_13"), this.f, this.g),
			new PatrolGroup(this.GetUnitGroup("G_obj2_patrol_14"), this.a, this.l),
			new PatrolGroup(this.GetUnitGroup("G_obj2_patrol_15"), this.b, this.a),
			new PatrolGroup(this.GetUnitGroup("G_obj2_patrol_16"), this.b, this.d),
			new PatrolGroup(this.GetUnitGroup("G_obj2_patrol_17"), this.k, this.j),
			new PatrolGroup(this.GetUnitGroup("G_obj2_patrol_18"), this.k, this.i),
			new PatrolGroup(this.GetUnitGroup("G_obj2_patrol_19"), this.h, this.g),
			new PatrolGroup(this.GetUnitGroup("G_obj2_patrol_20"), this.g, this.f)
		};
	}

	/// <summary>
	/// Starts every inactive patrol whose centre lies within 100 units of any given unit. The break
	/// stops the unit scan once that patrol has started.
	/// </summary>
	public void UpdatePatrolActivity(List<ServerUnit> units)
	{
		foreach (PatrolGroup patrol in this.patrols)
		{
			if (!patrol.isActive)
			{
				foreach (ServerUnit unit in units)
				{
					if ((unit.ServerPosition - patrol.GetCenter()).magnitude < 100f)
					{
						patrol.StartPatrol();
						break;
					}
				}
			}
		}
	}

	public void StartInactivePatrols()
	{
		foreach (PatrolGroup patrol in this.patrols)
		{
			if (!patrol.isActive)
			{
				patrol.StartPatrol();
			}
		}
	}

	private bool IsPatrolUnit(ServerUnit unit)
	{
		foreach (PatrolGroup patrol in this.patrols)
		{
			if (patrol.ContainsUnit(unit))
			{
				return true;
			}
		}
		return false;
	}

	private void PatrolReachedANode(PatrolGroup patrolGroup, string locationName)
	{
		// Locations other than the patrol's current target are ignored, so passing another node
		// does not advance it.
		if (patrolGroup.IsCurrentNodeReached(locationName))
		{
			patrolGroup.UpdatePatrolGroupNodes();
			patrolGroup.SendPatrolOnNextPath();
		}
	}

	/// <summary>
	/// Returns the first patrol containing the unit, or null. OnUnitEnteredLocation checks
	/// IsPatrolUnit first, so no null result reaches PatrolReachedANode there.
	/// </summary>
	private PatrolGroup GetPatrolGroupForUnit(ServerUnit unit)
	{
		foreach (PatrolGroup patrol in this.patrols)
		{
			if (patrol.ContainsUnit(unit))
			{
				return patrol;
			}
		}
		return null;
	}
}
