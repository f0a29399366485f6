/*
 * Runs a four-player mission in which Team1 (Players 1 and 3, Russian) holds a line against Team2
 * (Players 2 and 4, German) through a chain of objectives. SU04 sets up teams, equipment, towed
 * guns and hidden groups in OnStart, then counts server frames into whole seconds, plays two
 * commander lines and creates SU04_Obj1. Each objective reads the mission's serverFrameCount to
 * run its own timed schedule of enemy waves, reinforcements and defend markers. When an
 * objective's closing chatter ends, it creates the next objective and destroys itself.
 * Reinforcement and front-line groups start owned by Player3 and pass to Player1 as each front
 * opens or each group reaches its hand-over location.
 */
using UnityEngine;

public class SU04 : Mission {
	/// <summary>
	/// Compared by reference in ArrivedDefC: units built from this prototype get a damaged engine
	/// instead of being fortified.
	/// </summary>
	public UnitPrototype pantherD_Proto;

	/// <summary>
	/// Frames since the last whole second. It counts 1..20 and is reset to 0 on reaching 20, so it
	/// holds a multiple of 20 once per 20-frame cycle; the objectives test the same value to tick
	/// their timers at that rate.
	/// </summary>
	internal ulong serverFrameCount;
	/// <summary>
	/// Whole seconds since the mission began. It only ever increases, so each == test in
	/// OnServerUpdate fires at most once.
	/// </summary>
	internal ulong missionTimerSec;
	
	/// <summary>
	/// One-way latches set by OnUnitGroupWipedOut and OnUnitGroupRetreated; nothing in this class
	/// resets them, and being internal they can be read by other classes in the assembly.
	/// </summary>
	internal bool obj5groupWiped = false;
	internal bool obj6completedA = false;
	internal bool obj6completedB = false;
	internal bool obj6completedC = false;
	
	
	
	/// <summary>
	/// The tow vehicles are kept so ArrivedDefA/B can UnHitch them later; the towed guns are only
	/// needed for the initial Hitch.
	/// </summary>
	private ServerUnit towingA;
	private ServerUnit towedA;
	private ServerUnit towingB;
	private ServerUnit towedB;
	/// <summary>
	/// Intro sequence: 0 waiting, 1 first line playing, 2 second line playing, 3 Obj1 created.
	/// OnServerUpdate moves 0 to 1; OnChatterEnded moves 1 to 2 and 2 to 3.
	/// </summary>
	private int startState = 0;
	private ulong obj1startSec = 0;

	public SU04() {
	}

	internal override void OnStart() {
		year = 1943;
		month = 8;

		secondStarThreshold = 77800;
		thirdStarThreshold = 87000;
		
		// Assigned to a ulong with no cast, so titleDelaySec is unsigned and the intro second is
		// at least 2, always after the one-time setup at second 1; e.g. titleDelaySec 5 starts the
		// intro at second 7.
		this.obj1startSec = MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 2;
		
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player4, TeamId.Team2);

      	SetPlayerNation(PlayerId.Player1, Nation.Russian);
      	SetPlayerNation(PlayerId.Player2, Nation.German);
      	SetPlayerNation(PlayerId.Player3, Nation.Russian);
      	SetPlayerNation(PlayerId.Player4, Nation.German);
      	
      	// On the first challenge, the first unit of each of six late German attack groups gets a
      	// repair kit and one smoke grenade; units[0] needs each group to hold at least one unit.
      	if (this.GetCurrentChallenge() == ChallengeType.First) {
      		GetUnitGroup("G_ge_o1attack3_end").units[0].state.resources.repairkit = true;
      		GetUnitGroup("G_ge_o1attack3_end").units[0].state.resources.smokeGrenade = 1;
      		GetUnitGroup("G_ge_o2attack3_end").units[0].state.resources.repairkit = true;
      		GetUnitGroup("G_ge_o2attack3_end").units[0].state.resources.smokeGrenade = 1;
      		GetUnitGroup("G_ge_o3attack3_end").units[0].state.resources.repairkit = true;
      		GetUnitGroup("G_ge_o3attack3_end").units[0].state.resources.smokeGrenade = 1;
      		GetUnitGroup("G_ge_o4attack1_3").units[0].state.resources.repairkit = true;
      		GetUnitGroup("G_ge_o4attack1_3").units[0].state.resources.smokeGrenade = 1;
      		GetUnitGroup("G_ge_o4attack2_3").units[0].state.resources.repairkit = true;
      		GetUnitGroup("G_ge_o4attack2_3").units[0].state.resources.smokeGrenade = 1;
      		GetUnitGroup("G_ge_o4attack3_2").units[0].state.resources.repairkit = true;
      		GetUnitGroup("G_ge_o4attack3_2").units[0].state.resources.smokeGrenade = 1;
      	}
      	

      	// Each gun is looked up by unit name and hitched to its tow vehicle with TeleportTrailer
      	// before any group moves.
      	this.towingA = GetUnitByName("GE_obj6towingTruck");
       	this.towedA = GetUnitByName("GE_obj6_75mmPak");
		Hitch(towingA, towedA, HitchOptions.TeleportTrailer, null);
		


      	this.towingB = GetUnitByName("GE_obj6_lefh18towing");
       	this.towedB = GetUnitByName("GE_obj6_leFH18");
		Hitch(towingB, towedB, HitchOptions.TeleportTrailer, null);

		SetAirSupport(PlayerId.Player1, AircraftType.Recon, 2, 2);
		SetAirSupport(PlayerId.Player4, AircraftType.TacBomber, 2, 2);
		
		// Every enemy wave and defence group starts hidden; the objective classes reveal each one
		// with ShowUnitGroup(..., true) when its turn comes in their schedules.
		ShowUnitGroup("G_ge_o1attack1_1", false);
		ShowUnitGroup("G_ge_o1attack1_2", false);
		ShowUnitGroup("G_ge_o1attack1_3", false);
		ShowUnitGroup("G_ge_o1attack2_1", false);
		ShowUnitGroup("G_ge_o1attack2_2", false);
		ShowUnitGroup("G_ge_o1attack2_3", false);
		ShowUnitGroup("G_ge_o1attack3_1", false);
		ShowUnitGroup("G_ge_o1attack3_2", false);
		ShowUnitGroup("G_ge_o1attack3_end", false);
		
		ShowUnitGroup("G_ge_o2attack1_1", false);
		ShowUnitGroup("G_ge_o2attack1_2", false);
		ShowUnitGroup("G_ge_o2attack1_3", false);
		ShowUnitGroup("G_ge_o2attack2_1", false);
		ShowUnitGroup("G_ge_o2attack2_2", false);
		ShowUnitGroup("G_ge_o2attack2_3", false);
		ShowUnitGroup("G_ge_o2attack3_1", false);
		ShowUnitGroup("G_ge_o2attack3_2", false);
		ShowUnitGroup("G_ge_o2attack3_end", false);
	
		ShowUnitGroup("G_ge_o3attack1_1", false);
		ShowUnitGroup("G_ge_o3attack1_2", false);
		ShowUnitGroup("G_ge_o3attack1_3", false);
		ShowUnitGroup("G_ge_o3attack2_1", false);
		ShowUnitGroup("G_ge_o3attack2_2", false);
		ShowUnitGroup("G_ge_o3attack2_3", false);
		ShowUnitGroup("G_ge_o3attack3_1", false);
		ShowUnitGroup("G_ge_o3attack3_2", false);
		ShowUnitGroup("G_ge_o3attack3_end", false);
		
		ShowUnitGroup("G_ge_o4attack1_1", false);
		ShowUnitGroup("G_ge_o4attack1_2", false);
		ShowUnitGroup("G_ge_o4attack1_3", false);
		ShowUnitGroup("G_ge_o4attack2_1", false);
		ShowUnitGroup("G_ge_o4attack2_2", false);
		ShowUnitGroup("G_ge_o4attack2_3", false);
		ShowUnitGroup("G_ge_o4attack3_1", false);
		ShowUnitGroup("G_ge_o4attack3_2", false);
		ShowUnitGroup("G_ge_o4attack3_end", false);
        
		ShowUnitGroup("G_ge_def_obj5", false);
        
		ShowUnitGroup("G_ge_def_obj6a", false);
		ShowUnitGroup("G_ge_def_obj6b", false);
		ShowUnitGroup("G_ge_def_obj6c", false);
		ShowUnitGroup("G_ge_def_obj6c_free", false);
	}
	
	protected override void OnServerUpdate() {
		this.serverFrameCount++;
		// At one tick per frame, frames 1..19 only count, and frame 20 resets the counter to 0 and
		// adds one second.
		if (serverFrameCount % 20 == 0) {  //1 sec
			this.serverFrameCount = 0;
			this.missionTimerSec++;
			
			// Ownership setup runs once at second 1: reinforcement groups go to Player3 and are
			// hidden, and all front-line groups go to Player3 until their objective hands them to
			// Player1.
			if (missionTimerSec == 1) {
			
				SetPlayerForUnitGroup("G_o1reinf1", PlayerId.Player3);
				SetPlayerForUnitGroup("G_o1reinf2", PlayerId.Player3);
				ShowUnitGroup("G_o1reinf1", false);
				ShowUnitGroup("G_o1reinf2", false);
				
				SetPlayerForUnitGroup("G_o2reinf1", PlayerId.Player3);
				SetPlayerForUnitGroup("G_o2reinf2", PlayerId.Player3);
				ShowUnitGroup("G_o2reinf1", false);
				ShowUnitGroup("G_o2reinf2", false);
				
				SetPlayerForUnitGroup("G_o3reinf1", PlayerId.Player3);
				SetPlayerForUnitGroup("G_o3reinf2", PlayerId.Player3);
				ShowUnitGroup("G_o3reinf1", false);
				ShowUnitGroup("G_o3reinf2", false);
				
				SetPlayerForUnitGroup("G_o4reinf1", PlayerId.Player3);
				SetPlayerForUnitGroup("G_o4reinf2", PlayerId.Player3);
				ShowUnitGroup("G_o4reinf1", false);
				ShowUnitGroup("G_o4reinf2", false);
				
				SetPlayerForUnitGroup("G_o5reinf", PlayerId.Player3);
				ShowUnitGroup("G_o5reinf", false);
				
				SetPlayerForUnitGroup("G_su_front_AT (1)", PlayerId.Player3);
				SetPlayerForUnitGroup("G_su_front_inf (1)", PlayerId.Player3);
				SetPlayerForUnitGroup("G_su_front_ATrifle (1)", PlayerId.Player3);
				SetPlayerForUnitGroup("G_su_front_AT (2)", PlayerId.Player3);
				SetPlayerForUnitGroup("G_su_front_inf (2)", PlayerId.Player3);
				SetPlayerForUnitGroup("G_su_front_ATrifle (2)", PlayerId.Player3);
				SetPlayerForUnitGroup("G_HQ_front2", PlayerId.Player3);
				SetPlayerForUnitGroup("G_su_front_AT (3)", PlayerId.Player3);
				SetPlayerForUnitGroup("G_su_front_inf (3)", PlayerId.Player3);
				SetPlayerForUnitGroup("G_su_front_ATrifle (3)", PlayerId.Player3);
				SetPlayerForUnitGroup("G_HQ_front3", PlayerId.Player3);
				SetPlayerForUnitGroup("G_su_front_AT (4)", PlayerId.Player3);
				SetPlayerForUnitGroup("G_su_front_inf (4)", PlayerId.Player3);
				SetPlayerForUnitGroup("G_su_front_ATrifle (4)", PlayerId.Player3);
				SetPlayerForUnitGroup("G_HQ_front4", PlayerId.Player3);
				
				
			
			}
			// The startState test keeps the intro from restarting; the end of this line is handled
			// in OnChatterEnded.
			if (missionTimerSec == obj1startSec && startState == 0) {
				startState = 1;
				MissionChatter(Portrait.SU_Commander, "su04_cmdr01", 0f, 2f, MissionVoiceMode.Normal);
			}

		}  //if every second
	}  //method
   
	/// <summary>
	/// Runs whenever any chatter ends; only states 1 and 2 act, so later lines such as cmd_reinf
	/// change nothing here once state 3 is reached.
	/// </summary>
	internal override void OnChatterEnded() {
		if (startState == 1) {
			this.startState = 2;
			MissionChatter(Portrait.SU_Commander, "su04_cmdr02", 0f, 2f, MissionVoiceMode.Normal);
		} else if (startState == 2) {
			this.startState = 3;
			CreateObjective<SU04_Obj1>("su04_obj1");
		}
    }
    
	/// <summary>
	/// Each flag is tested separately and only goes from false to true, so a repeated or unrelated
	/// wipe-out leaves it as it is.
	/// </summary>
	internal override void OnUnitGroupWipedOut(UnitGroup unitgroup) {
		if (!obj5groupWiped) {
			if (unitgroup.name == "G_ge_def_obj5") {
				obj5groupWiped = true;
			}
		}
		if (!obj6completedA) {
			if (unitgroup.name == "G_ge_def_obj6a") {
				obj6completedA = true;
			}
		}
		
		if (!obj6completedB) {
			if (unitgroup.name == "G_ge_def_obj6b") {
				obj6completedB = true;
			}
		}
		

		
		if (!obj6completedC) {
			if (unitgroup.name == "G_ge_def_obj6c") {
				obj6completedC = true;
			}
		}
		
	}
	
	/// <summary>
	/// A retreat completes only groups a and b; group c sets its flag only by being wiped out. The
	/// else-if costs nothing, since one call carries one group.
	/// </summary>
	internal override void OnUnitGroupRetreated(UnitGroup unitGroup) {
		if(!obj6completedA && unitGroup.name == "G_ge_def_obj6a") {
			obj6completedA = true;
		} else if(!obj6completedB && unitGroup.name == "G_ge_def_obj6b") {
			obj6completedB = true;
		}
	}
	

	/// <summary>
	/// Detaches the gun hitched to towingA in OnStart; the group argument is not used.
	/// </summary>
	internal void ArrivedDefA(UnitGroup unitGroup) {
		UnHitch(towingA);
	}
	
	internal void ArrivedDefB(UnitGroup unitGroup) {
		UnHitch(towingB);
	}

	/// <summary>
	/// Looks the group up by name on each call, so only the units left at that moment are affected.
	/// Every unit is halted; units of pantherD_Proto get engineDamaged set and all others get
	/// isFortified.
	/// </summary>
	internal void ArrivedDefC(UnitGroup unitGroup) {
		foreach (ServerUnit s in this.GetUnitGroup("G_ge_def_obj6c").units) {
			this.StopUnit(s);
			if (s.prototype == this.pantherD_Proto) {
				s.state.engineDamaged = true;
			} else {
				s.state.isFortified = true;
			}
		}
		Debug.Log("6c megérkezett, fortify\n");
	}
	
	/// <summary>
	/// Only logs; no mission state changes.
	/// </summary>
	internal void ArrivedDefC_free(UnitGroup unitGroup) {
		Debug.Log("6c free megérkezett\n");
	}
	

	internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit) {
		// The unit.unitGroup test uses Unity's object-to-bool check, so units with no group, or
		// whose group object is destroyed, are skipped. Only Player3 units count, so a group
		// already handed to Player1 cannot fire again. Each group matches only its own location:
		// e.g. G_o2reinf1 entering L_reinfPlayerChange21 passes to Player1, that location is
		// disabled, a minimap warning is sent and the commander announces the reinforcement.
		if (unit.unitGroup && (unit.state.player == PlayerId.Player3)) {
			if ((unit.unitGroup.name == "G_o1reinf1" && locationName == "L_reinfPlayerChange11")) {
				this.SetPlayerForUnitGroup("G_o1reinf1", PlayerId.Player1);
				this.DisableLocation("L_reinfPlayerChange11");
				this.SendMinimapWarning(MinimapWarningType.Reinforcement, "L_reinfPlayerChange11");
				MissionChatter(Portrait.SU_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
			} else if (unit.unitGroup.name == "G_o1reinf2" && locationName == "L_reinfPlayerChange12") {
				this.SetPlayerForUnitGroup("G_o1reinf2", PlayerId.Player1);
				this.DisableLocation("L_reinfPlayerChange12");
				this.SendMinimapWarning(MinimapWarningType.Reinforcement, "L_reinfPlayerChange12");
				MissionChatter(Portrait.SU_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);			
			} else if (unit.unitGroup.name == "G_o2reinf1" && locationName == "L_reinfPlayerChange21") {
				this.SetPlayerForUnitGroup("G_o2reinf1", PlayerId.Player1);
				this.DisableLocation("L_reinfPlayerChange21");
				this.SendMinimapWarning(MinimapWarningType.Reinforcement, "L_reinfPlayerChange21");
				MissionChatter(Portrait.SU_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
			} else if (unit.unitGroup.name == "G_o2reinf2" && locationName == "L_reinfPlayerChange22") {
				this.SetPlayerForUnitGroup("G_o2reinf2", PlayerId.Player1);
				this.DisableLocation("L_reinfPlayerChange22");
				this.SendMinimapWarning(MinimapWarningType.Reinforcement, "L_reinfPlayerChange22");
				MissionChatter(Portrait.SU_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
			} else if (unit.unitGroup.name == "G_o3reinf1" && locationName == "L_reinfPlayerChange31") {
				this.SetPlayerForUnitGroup("G_o3reinf1", PlayerId.Player1);
				this.DisableLocation("L_reinfPlayerChange31");
				this.SendMinimapWarning(MinimapWarningType.Reinforcement, "L_reinfPlayerChange31");
				MissionChatter(Portrait.SU_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
			} else if (unit.unitGroup.name == "G_o3reinf2" && locationName == "L_reinfPlayerChange32") {
				this.SetPlayerForUnitGroup("G_o3reinf2", PlayerId.Player1);
				this.DisableLocation("L_reinfPlayerChange32");
				this.SendMinimapWarning(MinimapWarningType.Reinforcement, "L_reinfPlayerChange32");
				MissionChatter(Portrait.SU_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
			} else if (unit.unitGroup.name == "G_o4reinf1" && locationName == "L_reinfPlayerChange41") {
				this.SetPlayerForUnitGroup("G_o4reinf1", PlayerId.Player1);
				this.DisableLocation("L_reinfPlayerChange41");
				this.SendMinimapWarning(MinimapWarningType.Reinforcement, "L_reinfPlayerChange41");
				MissionChatter(Portrait.SU_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
			} else if (unit.unitGroup.name == "G_o4reinf2" && locationName == "L_reinfPlayerChange42") {
				this.SetPlayerForUnitGroup("G_o4reinf2", PlayerId.Player1);
				this.DisableLocation("L_reinfPlayerChange42");
				this.SendMinimapWarning(MinimapWarningType.Reinforcement, "L_reinfPlayerChange42");
				MissionChatter(Portrait.SU_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
			} else if (unit.unitGroup.name == "G_o5reinf" && locationName == "L_reinfPlayerChange5") {
				this.SetPlayerForUnitGroup("G_o5reinf", PlayerId.Player1);
				this.DisableLocation("L_reinfPlayerChange5");
				this.SendMinimapWarning(MinimapWarningType.Reinforcement, "L_reinfPlayerChange5");
				MissionChatter(Portrait.SU_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
			}
		}
	}
}

[System.Serializable]
public class SU04_Obj1 : ObjectiveLogic {
	/// <summary>
	/// 1 while defending, when enemy entry into L_front1 loses; 2 after success while waiting for
	/// chatter to end; 3 once Obj2 is created.
	/// </summary>
	private int stateObj1;
	private Marker o1marker1;
	private Marker o1marker2;
	private Marker o1marker3;
	private SU04 m;

	/// <summary>
	/// 0 means the wave schedule is idle; otherwise it is the second within the schedule, starting
	/// at 1.
	/// </summary>
	private ulong waveTimerSec = 0;
	/// <summary>
	/// Starts at 1 and counts up to preptimeObj1, so the preparation time is 40 - 1 = 39 seconds;
	/// it is set to 0 when preparation ends.
	/// </summary>
	private ulong firstWaveTimerSec = 1;
	/// <summary>
	/// Time unit of the wave schedule in seconds; every later step is a multiple of it.
	/// </summary>
	private ulong DELAY = 100;
	private ulong preptimeObj1 = 40;
	

	public override void OnStart() {
		this.stateObj1 = 1;
		// The cast throws InvalidCastException if the running mission is not SU04.
		this.m = (SU04)MonoBehaviourSingleton<Mission>.instance;
		this.o1marker1 = this.objective.AddMarker("L_obj1_1", MarkerType.Defend, MarkerSize.Large);
		// Front 1 defenders move from Player3 to Player1 as this objective opens.
		this.SetPlayerForUnitGroup("G_su_front_AT (1)", PlayerId.Player1);
		this.SetPlayerForUnitGroup("G_su_front_inf (1)", PlayerId.Player1);
		this.SetPlayerForUnitGroup("G_su_front_ATrifle (1)", PlayerId.Player1);
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit) {
		// Any Player2 unit entering L_front1 while state is 1 fails the objective and loses the
		// mission; Player4 units do not trigger it.
		if (this.stateObj1 == 1 && locationName == "L_front1" && unit.state.player == PlayerId.Player2) {
			SetObjectiveFailed();
			Defeat();
		}
    }
    
    public override void OnServerUpdate() {
		// Uses the mission's frame counter instead of its own, so this timer advances in step with
		// the mission's seconds.
		if (m.serverFrameCount % 20 == 0) {  //1 másodperc
			if (this.firstWaveTimerSec > 0) {
				this.firstWaveTimerSec++;
				if (this.firstWaveTimerSec == preptimeObj1) {  //első hullám indul
					this.firstWaveTimerSec = 0;
					this.waveTimerSec = 1;
				}
			}
			
			// This block runs in the same tick that preparation ends, so waveTimerSec goes from 1
			// to 2 at once and the first group appears right away.
			if (this.waveTimerSec > 0) {
				this.waveTimerSec++;
				
				if (this.waveTimerSec == 2) {
					this.ShowUnitGroup("G_ge_o1attack1_2", true);
					this.AttackMoveToLocation("G_ge_o1attack1_2", "L_ge_o1dest1", (MoveMode.EdgeWalk), null);
				} else if (this.waveTimerSec == DELAY) {
					this.ShowUnitGroup("G_ge_o1attack1_3", true);
					this.AttackMoveToLocation("G_ge_o1attack1_3", "L_ge_o1dest1", (MoveMode.EdgeWalk), null);
				} else if (this.waveTimerSec == (ulong)(1.5f * DELAY)) {
           			// The marker may already be gone through OnUnitGroupWipedOut, so it is
           			// destroyed and cleared only if still set.
           			if (this.o1marker1 != null) {
           				this.o1marker1.Destroy();
           				this.o1marker1 = null;
           			}
					this.ShowUnitGroup("G_o1reinf1", true);
					this.AttackMoveToLocation("G_o1reinf1", "L_obj1reinfEnd", (MoveMode.Directional | MoveMode.EdgeWalk), null);
				
					

				} else if (this.waveTimerSec == (ulong)(1.7f * DELAY)) {
					this.o1marker2 = this.objective.AddMarker("L_obj1_2", MarkerType.Defend, MarkerSize.Large);

				} else if (this.waveTimerSec == (ulong)(2.2f * DELAY)) {
					this.ShowUnitGroup("G_ge_o1attack2_1", true);
					this.AttackMoveToLocation("G_ge_o1attack2_1", "L_ge_o1dest2", (MoveMode.EdgeWalk), null);

				} else if (this.waveTimerSec == (ulong)(3.2f * DELAY)) {
					this.ShowUnitGroup("G_ge_o1attack2_2", true);
					this.AttackMoveToLocation("G_ge_o1attack2_2", "L_ge_o1dest2", (MoveMode.EdgeWalk), null);

				} else if (this.waveTimerSec == (ulong)(3.7f * DELAY)) {
           			if (this.o1marker2 != null) {
           				this.o1marker2.Destroy();
           				this.o1marker2 = null;
           			}
					this.ShowUnitGroup("G_o1reinf2", true);
					this.AttackMoveToLocation("G_o1reinf2", "L_obj1reinfEnd", (MoveMode.Directional | MoveMode.EdgeWalk), null);

				} else if (this.waveTimerSec == (ulong)(3.9f * DELAY)) {
					this.o1marker3 = this.objective.AddMarker("L_obj1_3", MarkerType.Defend, MarkerSize.Large);

				} else if (this.waveTimerSec == (ulong)(4.4f * DELAY)) {
					this.ShowUnitGroup("G_ge_o1attack3_end", true);
					this.AttackMoveToLocation("G_ge_o1attack3_end", "L_ge_o1dest3", (MoveMode.EdgeWalk), null);

				} else if (this.waveTimerSec == (ulong)(4.9f * DELAY)) {
           			if (this.o1marker3 != null) {
           				this.o1marker3.Destroy();
           				this.o1marker3 = null;
           			}
					// Setting waveTimerSec to 0 stops the schedule, and state 2 turns off the
					// defeat check in OnUnitEnteredLocation. It also arms OnChatterEnded, so the
					// end of su04_cmdr03 leads to Obj2.
					this.waveTimerSec = 0;
					this.stateObj1 = 2;
					this.SetObjectiveSuccess();
					IncreaseLevelLimits();
					this.DisableLocation("L_front1");
					MissionChatter(Portrait.SU_Commander, "su04_cmdr03", 0f, 2f, MissionVoiceMode.Normal);
				
					
				}
			}
		}
    }

    /// <summary>
    /// Wiping out the named group of a stage removes that stage's marker early; together with the
    /// null checks in the schedule, whichever event comes first destroys the marker and the other
    /// skips it.
    /// </summary>
    public override void OnUnitGroupWipedOut(UnitGroup unitgroup) {
    	if (unitgroup.name == "G_ge_o1attack1_3") {
    		if (this.o1marker1 != null) {
           		this.o1marker1.Destroy();
           		this.o1marker1 = null;
           	}
    	} else if (unitgroup.name == "G_ge_o1attack2_3") {
    	 	if (this.o1marker2 != null) {
           		this.o1marker2.Destroy();
           		this.o1marker2 = null;
           	}
    	}  else if (unitgroup.name == "G_ge_o1attack3_end") {
    	 	if (this.o1marker3 != null) {
           		this.o1marker3.Destroy();
           		this.o1marker3 = null;
           	}
    	}
    }
    
    /// <summary>
    /// Acts on the first chatter end after success. The state moves to 3 first, so a later call
    /// does nothing, and Obj2 is created before this objective is destroyed.
    /// </summary>
    public override void OnChatterEnded() {
    	if (this.stateObj1 == 2) {
			this.stateObj1 = 3;
			CreateObjective<SU04_Obj2>("su04_obj2");
			this.DestroyObjective();
    	}
    }
}


[System.Serializable]
public class SU04_Obj2 : ObjectiveLogic {
	private int stateObj2;
	private Marker o2marker1;
	private Marker o2marker2;
	private Marker o2marker3;
	private SU04 m;

	private ulong waveTimerSec = 0;
	private ulong firstWaveTimerSec = 1;
	private ulong DELAY = 100;
	/// <summary>
	/// 60 here gives 59 seconds of preparation, with the same counting as in SU04_Obj1.
	/// </summary>
	private ulong preptimeObj2 = 60;
	

	public override void OnStart() {
		this.stateObj2 = 1;
		// Works like SU04_Obj1, but for front 2, whose HQ group is also handed to Player1; the
		// weather change is started when this front opens.
		this.m = (SU04)MonoBehaviourSingleton<Mission>.instance;
		this.o2marker1 = this.objective.AddMarker("L_obj2_1", MarkerType.Defend, MarkerSize.Large);
		this.SetPlayerForUnitGroup("G_su_front_AT (2)", PlayerId.Player1);
		this.SetPlayerForUnitGroup("G_su_front_inf (2)", PlayerId.Player1);
		this.SetPlayerForUnitGroup("G_su_front_ATrifle (2)", PlayerId.Player1);
		this.SetPlayerForUnitGroup("G_HQ_front2", PlayerId.Player1);
		m.ChangeToNextWeather(300f);
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit) {
		// Defeat check for front 2, live only while stateObj2 is 1.
		if (this.stateObj2 == 1 && locationName == "L_front2" && unit.state.player == PlayerId.Player2) {
			SetObjectiveFailed();
			Defeat();
		}
    }
    
    public override void OnServerUpdate() {
		if (m.serverFrameCount % 20 == 0) {  //1 sec
			if (this.firstWaveTimerSec > 0) {
				this.firstWaveTimerSec++;
				if (this.firstWaveTimerSec == preptimeObj2) {  //első hullám indul
					this.firstWaveTimerSec = 0;
					this.waveTimerSec = 1;
				}
			}
			
			if (this.waveTimerSec > 0) {
				this.waveTimerSec++;
				
				// Same schedule shape as SU04_Obj1 with its own timings, e.g. marker 2 at 2.0 *
				// 100 = 200 and the second reinforcement at 4 * 100 = 400.
				if (this.waveTimerSec == 2) {
					this.ShowUnitGroup("G_ge_o2attack1_2", true);
					this.AttackMoveToLocation("G_ge_o2attack1_2", "L_ge_o2dest1", (MoveMode.EdgeWalk), null);
				} else if (this.waveTimerSec == DELAY) {
					this.ShowUnitGroup("G_ge_o2attack1_3", true);
					this.AttackMoveToLocation("G_ge_o2attack1_3", "L_ge_o2dest1", (MoveMode.EdgeWalk), null);
				} else if (this.waveTimerSec == (ulong)(1.8f * DELAY)) {
           			if (this.o2marker1 != null) {
           				this.o2marker1.Destroy();
           				this.o2marker1 = null;
           			}
					this.ShowUnitGroup("G_o2reinf1", true);
					this.AttackMoveToLocation("G_o2reinf1", "L_obj2reinfEnd", (MoveMode.Directional | MoveMode.EdgeWalk), null);
				
					

				} else if (this.waveTimerSec == (ulong)(2.0f * DELAY)) {
					this.o2marker2 = this.objective.AddMarker("L_obj2_2", MarkerType.Defend, MarkerSize.Large);

				} else if (this.waveTimerSec == (ulong)(2.2f * DELAY)) {
					this.ShowUnitGroup("G_ge_o2attack2_1", true);
					this.AttackMoveToLocation("G_ge_o2attack2_1", "L_ge_o2dest2", (MoveMode.EdgeWalk), null);

				} else if (this.waveTimerSec == (ulong)(3.2f * DELAY)) {
					this.ShowUnitGroup("G_ge_o2attack2_2", true);
					this.AttackMoveToLocation("G_ge_o2attack2_2", "L_ge_o2dest2", (MoveMode.EdgeWalk), null);

				} else if (this.waveTimerSec == (ulong)(4 * DELAY)) {
           			if (this.o2marker2 != null) {
           				this.o2marker2.Destroy();
           				this.o2marker2 = null;
           			}
					this.ShowUnitGroup("G_o2reinf2", true);
					this.AttackMoveToLocation("G_o2reinf2", "L_obj2reinfEnd", (MoveMode.Directional | MoveMode.EdgeWalk), null);

				} else if (this.waveTimerSec == (ulong)(4.2f * DELAY)) {
					this.o2marker3 = this.objective.AddMarker("L_obj2_3", MarkerType.Defend, MarkerSize.Large);

				} else if (this.waveTimerSec == (ulong)(4.4f * DELAY)) {
					this.ShowUnitGroup("G_ge_o2attack3_end", true);
					this.AttackMoveToLocation("G_ge_o2attack3_end", "L_ge_o2dest3", (MoveMode.EdgeWalk), null);

				} else if (this.waveTimerSec == (ulong)(5.2f * DELAY)) {
           			if (this.o2marker3 != null) {
           				this.o2marker3.Destroy();
           				this.o2marker3 = null;
           			}
					// Ends the schedule as in SU04_Obj1; the end of su04_cmdr04 then lets
					// OnChatterEnded move on.
					this.waveTimerSec = 0;
					this.stateObj2 = 2;
					this.SetObjectiveSuccess();
					IncreaseLevelLimits();
					this.DisableLocation("L_front2");
					MissionChatter(Portrait.SU_Commander, "su04_cmdr04", 0f, 2f, MissionVoiceMode.Normal);
				
					
				}
			}
		}
    }

    /// <summary>
    /// Early marker removal for front 2, paired with the null checks in the schedule.
    /// </summary>
    public override void OnUnitGroupWipedOut(UnitGroup unitgroup) {
    	if (unitgroup.name == "G_ge_o2attack1_3") {
    		if (this.o2marker1 != null) {
           		this.o2marker1.Destroy();
           		this.o2marker1 = null;
           	}
    	} else if (unitgroup.name == "G_ge_o2attack2_3") {
    	 	if (this.o2marker2 != null) {
           		this.o2marker2.Destroy();
           		this.o2marker2 = null;
           	}
    	}  else if (unitgroup.name == "G_ge_o2attack3_end") {
    	 	if (this.o2marker3 != null) {
           		this.o2marker3.Destroy();
           		this.o2marker3 = null;
           	}
    	}
    }
    
    /// <summary>
    /// After the first chatter end in state 2, SU04_Obj3 is created before this objective is
    /// destroyed.
    /// </summary>
    public override void OnChatterEnded() {
    	if (this.stateObj2 == 2) {
			this.stateObj2 = 3;
			CreateObjective<SU04_Obj3>("su04_obj3");
			this.DestroyObjective();
    	}
    }
}
