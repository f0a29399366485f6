/// <summary>
/// Scripts the AL03 mission on the server. OnStart sets the star thresholds, teams, nations and air
/// support, sizes the three convoy arrays to their prototype arrays and hides the groups that enter
/// later. OnServerUpdate turns every 20 updates into one step of missionTimerSec and drives timed
/// moves from it. At obj1StartSec it starts an intro that OnChatterEnded advances through
/// startState, handing G_player1_Core back to Player1 and finally creating AL03_Obj1. AL03_Obj2
/// reads the wipe flags and both counters, and the hand-grenade tip comes from wipe counts and
/// skill events.
/// </summary>
public class AL03 : Mission {
	/// <summary>
	/// OnStart sizes each convoy array to its prototype array and leaves the entries null.
	/// </summary>
	internal ServerUnit[] convoyA;
	
	internal ServerUnit[] convoyB;
	
	internal ServerUnit[] convoyC;
	
	internal int membersA;
	
	internal int membersB;
	
	internal int membersC;
	
	public UnitPrototype tiger_II;
	
	public UnitPrototype tiger_I;
	
	public UnitPrototype[] convoyAprotoArray;
	
	public UnitPrototype[] convoyBprotoArray;
	
	public UnitPrototype[] convoyCprotoArray;
	
	/// <summary>
	/// OnServerUpdate raises this to 20 and then resets it to 0, so between calls it stays in
	/// 0..19. A reader testing % 20 == 0, as AL03_Obj2 does, therefore matches once per 20 updates.
	/// </summary>
	internal ulong serverFrameCount;
	
	internal ulong missionTimerSec;
	
	/// <summary>
	/// Each flag is set the first time its named group is wiped. AL03_Obj2 polls wipedObj21 and
	/// wipedObj22 to advance its markers.
	/// </summary>
	internal bool wipedObj21;
	
	internal bool wipedObj22;
	
	internal bool wipedBrDef1;
	
	internal bool wipedBrDef2;
	
	internal bool strongWiped1;
	
	internal bool strongWiped2;
	
	internal bool strongWiped3;
	
	/// <summary>
	/// This is true only if the profile gives Player1 the hand grenade skill. Without the skill,
	/// the grenade popup never shows.
	/// </summary>
	private bool tutorialGrenadeEnabled;
	
	private bool tutorialGrenadeUsed;
	
	private int tutorialWipedCount;
	
	/// <summary>
	/// The intro state is 0 before the first line, 1 to 3 while the intro lines play, and 4 once
	/// AL03_Obj1 has been created.
	/// </summary>
	private int startState;
	
	private bool p3HQbuilt;
	
	private bool wasUpdate;
	
	private ulong obj1StartSec;
	
	internal override void OnStart(){
		this.year = 1944;
		this.month = 8;
		this.secondStarThreshold = 34500;
		this.thirdStarThreshold = 47900;
		// Example: with a title delay of 3, the intro chatter starts when missionTimerSec reaches
		// 7.
		this.obj1StartSec = MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 4UL;
		this.SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		this.SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		this.SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
		this.SetPlayerTeam(PlayerId.Player4, TeamId.Team1);
		this.SetPlayerTeam(PlayerId.Player5, TeamId.Team1);
		this.SetPlayerTeam(PlayerId.Player6, TeamId.Team1);
		this.SetPlayerTeam(PlayerId.Player7, TeamId.Team2);
		this.SetPlayerTeam(PlayerId.Player8, TeamId.Team1);
		this.SetPlayerNation(PlayerId.Player1, Nation.Allied);
		this.SetPlayerNation(PlayerId.Player2, Nation.German);
		this.SetPlayerNation(PlayerId.Player3, Nation.Allied);
		this.SetPlayerNation(PlayerId.Player4, Nation.Allied);
		this.SetPlayerNation(PlayerId.Player5, Nation.Allied);
		this.SetPlayerNation(PlayerId.Player6, Nation.Allied);
		this.SetPlayerNation(PlayerId.Player7, Nation.German);
		this.SetPlayerNation(PlayerId.Player8, Nation.Allied);
		this.SetPlayerCountry(PlayerId.Player1, Country.GreatBritain);
		this.SetPlayerCountry(PlayerId.Player3, Country.UnitedStates);
		this.SetPlayerCountry(PlayerId.Player8, Country.GreatBritain);
		// Player1 gets recon only outside the first challenge. AL03_Obj2 adds four more under the
		// same condition.
		if (this.GetCurrentChallenge() != ChallengeType.First) {
			this.SetAirSupport(PlayerId.Player1, AircraftType.Recon, 4, 4);
		}
		this.SetAirSupport(PlayerId.Player2, AircraftType.TacBomber, 10, 10);
		this.SetAirSupport(PlayerId.Player3, AircraftType.Recon, 10, 10);
		this.SetAirSupport(PlayerId.Player4, AircraftType.Recon, 10, 10);
		this.SetAirSupport(PlayerId.Player5, AircraftType.Recon, 10, 10);
		this.SetAirSupport(PlayerId.Player6, AircraftType.Recon, 10, 10);
		this.membersA = this.convoyAprotoArray.Length;
		this.membersB = this.convoyBprotoArray.Length;
		this.membersC = this.convoyCprotoArray.Length;
		this.convoyA = new ServerUnit[this.membersA];
		this.convoyB = new ServerUnit[this.membersB];
		this.convoyC = new ServerUnit[this.membersC];
		this.ShowUnitGroup("G_p1_reinf1", false);
		this.ShowUnitGroup("G_p1_reinf2", false);
		this.ShowUnitGroup("G_p1_reinf3", false);
		this.ShowUnitGroup("G_p3_gb_HQ", false);
		this.ShowUnitGroup("G_p3_GBline", false);
		this.ShowUnitGroup("G_p3_USline", false);
		this.ShowUnitGroup("G_p3_gbRoadAttack1", false);
		this.ShowUnitGroup("G_p3_gbRoadAttack2", false);
		this.ShowUnitGroup("G_ge_2ndPzDiv", false);
		this.ShowUnitGroup("G_p3_US_CoOp1", false);
		this.ShowUnitGroup("G_fleeForward1a", false);
		this.ShowUnitGroup("G_fleeForward1b", false);
		this.ShowUnitGroup("G_fleeForward1c", false);
		this.ShowUnitGroup("G_fleeForward1d", false);
		this.ShowUnitGroup("G_fleeForward1e", false);
		this.ShowUnitGroup("G_fleeForward1f", false);
		this.ShowUnitGroup("G_fleeForward1g", false);
		this.ShowUnitGroup("G_fleeForward2a", false);
		this.ShowUnitGroup("G_fleeForward2b", false);
		this.ShowUnitGroup("G_fleeForward2c", false);
		this.ShowUnitGroup("G_fleeForward2d", false);
		this.ShowUnitGroup("G_fleeForward2e", false);
		this.ShowUnitGroup("G_fleeForward2f", false);
		this.ShowUnitGroup("G_fleeForward2g", false);
		this.ShowUnitGroup("G_p3_US_1", false);
		this.ShowUnitGroup("G_p3_US_2", false);
		this.ShowUnitGroup("G_p3_GB_W", false);
		MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.SkillUsed);
		this.tutorialGrenadeEnabled = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(PlayerId.Player1, SkillType.HandGrenade);
	}
	
	protected override void OnServerUpdate(){
		if (!this.wasUpdate) {
			this.wasUpdate = true;
		}
		this.serverFrameCount += 1UL;
		// The counter is cleared and the timer advanced before the checks below, so each timed
		// event matches on exactly one step.
		if (this.serverFrameCount % 20UL == 0UL) {
			this.serverFrameCount = 0UL;
			this.missionTimerSec += 1UL;
			if (this.missionTimerSec == 1UL) {
				// The core group belongs to Player3 from step 1 until startState 3 returns it to
				// Player1.
				this.SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);
			} else if(this.missionTimerSec == 2UL && this.startState == 0) {
				this.TeleportGroupInFormation("G_player1_Core", "L_CoreTeleport");
			} else if(this.missionTimerSec == 3UL && this.startState == 0) {
				this.MoveToLocation("G_player1_Core", "L_p1_E_main_arrive", MoveMode.EdgeWalk | MoveMode.Directional, null, -1);
			} else if(this.missionTimerSec == 5UL) {
				this.ShowUnitGroup("G_p3_US_2", true);
				this.AttackMoveToLocation("G_p3_US_2", "L_p3_US_target_2", MoveMode.EdgeWalk | MoveMode.Directional, null);
			} else if(this.missionTimerSec == 60UL) {
				this.ShowUnitGroup("G_p3_GB_W", true);
				this.AttackMoveToLocation("G_p3_GB_W", "L_p3_W_target", MoveMode.EdgeWalk | MoveMode.Directional, null);
			}
			// This is a separate if from the chain above, so the intro can begin on the same step
			// as a timed move.
			if (this.missionTimerSec == this.obj1StartSec && this.startState == 0) {
				this.startState = 1;
				this.MissionChatter(Portrait.US_Commander, "al03_cad_cpt01", 0f, 2f, MissionVoiceMode.Normal);
			}
		}
	}
	
	/// <summary>
	/// Each chatter end advances startState by one, so the three intro lines play in order and the
	/// objective is created only after the third ends. At state 4 nothing happens.
	/// </summary>
	internal override void OnChatterEnded(){
		if (this.startState == 1) {
			this.startState = 2;
			this.MissionChatter(Portrait.US_Commander, "al03_cad_cpt02", 2f, 0f, MissionVoiceMode.Normal);
		} else if (this.startState == 2) {
			this.startState = 3;
			this.SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
			this.MissionChatter(Portrait.GB_Captain, "al03_captain01", 0f, 2f, MissionVoiceMode.Normal);
		} else if (this.startState == 3) {
			this.startState = 4;
			this.CreateObjective<AL03_Obj1>("al03_obj01");
		}
	}
	
	internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit){
		// The implicit bool test skips units without a group. Reinforcement groups arriving under
		// Player3 pass to Player1 at L_p1_reinf_arrive, and the location is disabled after the
		// third group.
		if (unit.state.player == PlayerId.Player3 && unit.unitGroup) {
			string name = unit.unitGroup.name;
			if (name == "G_p1_reinf1" && locationName == "L_p1_reinf_arrive") {
				this.SetPlayerForUnitGroup("G_p1_reinf1", PlayerId.Player1);
				this.SendMinimapWarning(MinimapWarningType.Reinforcement, "L_p1_reinf_arrive");
				this.MissionChatter(Portrait.US_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
			} else if (name == "G_p1_reinf2" && locationName == "L_p1_reinf_arrive") {
				this.SetPlayerForUnitGroup("G_p1_reinf2", PlayerId.Player1);
				this.SendMinimapWarning(MinimapWarningType.Reinforcement, "L_p1_reinf_arrive");
				this.MissionChatter(Portrait.US_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
			} else if (name == "G_p1_reinf3" && locationName == "L_p1_reinf_arrive") {
				this.SetPlayerForUnitGroup("G_p1_reinf3", PlayerId.Player1);
				this.SendMinimapWarning(MinimapWarningType.Reinforcement, "L_p1_reinf_arrive");
				this.MissionChatter(Portrait.US_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
				this.DisableLocation("L_p1_reinf_arrive");
			}
		}
		// Player2 units reaching any of the three exit locations are stopped and removed.
		if (unit.state.player == PlayerId.Player2) {
			if (locationName == "L_out_remove" || locationName == "L_out_removeEast" || locationName == "L_out_remove2") {
				this.StopUnit(unit);
				this.RemoveUnit(unit);
			}
		} else if (unit.state.player == PlayerId.Player8 && !this.p3HQbuilt && locationName == "L_p3_W_target") {
			this.p3HQbuilt = true;
			this.ShowUnitGroup("G_p3_gb_HQ", true);
		}
	}
	
	internal override void OnTutorialServerEventExecuteCommand(TutorialServerEventType type, ServerUnit unit, UnitCommandType commandType){
		// A grenade command from Player1 marks the tip as used and returns without re-enabling the
		// event. Any other reported command re-enables SkillUsed.
		if (type == TutorialServerEventType.SkillUsed && unit.state.player == PlayerId.Player1) {
			if (commandType == UnitCommandType.AttackGroundWithGrenade || commandType == UnitCommandType.AttackUnitWithGrenade) {
				this.tutorialGrenadeUsed = true;
				return;
			}
		}
		MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.SkillUsed);
	}
	
	internal override void OnTutorialEvent(TutorialType type){
		// Any tutorial popup ending, including the grenade popup below, is followed by the
		// TipSkillHardcoreNoHatch tip.
		if (type == TutorialType.TutorialPopupEnded) {
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipSkillHardcoreNoHatch, false, 20f);
		}
	}
	
	internal override void OnUnitGroupWipedOut(UnitGroup wipedGroup){
		// These are two independent chains: one wipe sets at most one flag in each, and a flag
		// already set lets a repeat wipe of that name fall through.
		if (!this.wipedObj21 && wipedGroup.name == "G_ge_obj2_1") {
			this.wipedObj21 = true;
		} else if(!this.wipedObj22 && wipedGroup.name == "G_ge_obj2_2") {
			this.wipedObj22 = true;
		} else if(!this.wipedBrDef1 && wipedGroup.name == "G_ge_bridge1") {
			this.wipedBrDef1 = true;
		} else if(!this.wipedBrDef2 && wipedGroup.name == "G_ge_bridge2") {
			this.wipedBrDef2 = true;
		}
		if (!this.strongWiped1 && wipedGroup.name == "G_ge_strong1") {
			this.strongWiped1 = true;
		} else if(!this.strongWiped2 && wipedGroup.name == "G_ge_strong2") {
			this.strongWiped2 = true;
		} else if(!this.strongWiped3 && wipedGroup.name == "G_ge_strong3") {
			this.strongWiped3 = true;
		}
		// This counts every wiped group, named above or not. Example: with the skill available and
		// no grenade thrown yet, the second wipe of the mission shows the popup, and
		// tutorialGrenadeUsed keeps it from showing again.
		this.tutorialWipedCount++;
		if (this.tutorialGrenadeEnabled && !this.tutorialGrenadeUsed && this.tutorialWipedCount == 2) {
			this.tutorialGrenadeUsed = true;
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("TipSkillHardcoreNoHatch", "gen_al_grenade");
		}
	}
	
	internal void BreakDown1(UnitGroup unitGroup){
		UnitGroup unitGroup2 = this.GetUnitGroup("G_ge_strong1");
		unitGroup2.defenseRadius = 40f;
		foreach (ServerUnit current in unitGroup2.units) {
			if (current.prototype == this.tiger_II) {
				current.state.resources.fuel = 0f;
				current.state.engineDamaged = true;
				current.state.hp = 0.05f;
			} else if (current.prototype == this.tiger_I) {
				current.state.resources.fuel = 0f;
			}
		}
	}
	
	internal void BreakDown2(UnitGroup unitGroup){
		UnitGroup unitGroup2 = this.GetUnitGroup("G_ge_strong2");
		unitGroup2.defenseRadius = 40f;
		foreach (ServerUnit current in unitGroup2.units) {
			if (current.prototype == this.tiger_II) {
				current.state.resources.fuel = 0f;
			} else if (current.prototype == this.tiger_I) {
				current.state.resources.fuel = 0f;
				current.state.engineDamaged = true;
				current.state.hp = 0.1f;
			}
		}
	}
	
	internal void BreakDown3(UnitGroup unitGroup){
		UnitGroup unitGroup2 = this.GetUnitGroup("G_ge_strong3");
		unitGroup2.defenseRadius = 40f;
		foreach (ServerUnit current in unitGroup2.units) {
			if (current.prototype == this.tiger_II) {
				current.state.resources.fuel = 0f;
			} else if (current.prototype == this.tiger_I) {
				current.state.resources.fuel = 0f;
				current.state.engineDamaged = true;
				current.state.hp = 0.5f;
			}
		}
	}
}
