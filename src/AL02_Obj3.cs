/*
 * Runs the third AL02 objective: two artillery positions and a town held by four groups, six
 * wipe-outs in all. OnUnitGroupWipedOut tallies them and picks sergeant and commander lines by
 * progress. The sixth wipe plays "al02_cmdr09", and its end in OnChatterEnded wins the mission.
 * Three deaths in G_p2_Def4 bring in a reinforcement group, and its arrival sends out a counter
 * group that Player1 takes over at the relief location. Timers started when "al02_cmdr07" ends
 * show the airstrike and artillery tips, and calling a heavy bomber first cancels the airstrike
 * popup.
 */
using System;

[Serializable]
public class AL02_Obj3 : ObjectiveLogic {
	private int wipedCount;
	private int artilleryWiped;
	private int townWiped;
	private bool sniperFlavour;
	private bool artillerySecured;
	private int unitDiedUntilTiger;
	private bool messageOnlyOnce;
	private bool tigerCalled;
	private Marker[] markerObj3 = new Marker[3];
	private AL02 m;
	/// <summary>
	/// OnAirCalled clears this when a heavy bomber is called, which suppresses the popup at the
	/// "AirStrike" timer.
	/// </summary>
	private bool tutorialEnabled = true;
	
	public override void OnStart(){
		this.markerObj3[0] = objective.AddMarker("L_obj3_1", MarkerType.Attack, MarkerSize.Large);
		this.markerObj3[1] = objective.AddMarker("L_obj3_2", MarkerType.Attack, MarkerSize.Large);
		this.markerObj3[2] = objective.AddMarker("L_obj4", MarkerType.Attack, MarkerSize.Large);
		this.m = (AL02)MonoBehaviourSingleton<Mission>.instance;
		this.m.spawn3Time = this.m.missionTimerSec + 30UL;
		this.m.spawn6Time = this.m.missionTimerSec + 60UL;
		this.ShowUnitGroup("G_p1_Reinf3", true);
		// This is the same split as in AL02_Obj2 with the (2) and (3) tanks: the first challenge
		// disables the rhino pair, and any other challenge disables the plain pair.
		if (this.m.GetCurrentChallenge() == ChallengeType.First) {
			this.GetUnitGroup("G_p1_Reinf3").GetUnitByName("US_M4A4-Sherman_rhino (2)").SetActive(false);
			this.GetUnitGroup("G_p1_Reinf3").GetUnitByName("US_M4A4-Sherman_rhino (3)").SetActive(false);
		} else {
			this.GetUnitGroup("G_p1_Reinf3").GetUnitByName("US_M4A4-Sherman (2)").SetActive(false);
			this.GetUnitGroup("G_p1_Reinf3").GetUnitByName("US_M4A4-Sherman (3)").SetActive(false);
		}
		this.MoveToLocation("G_p1_Reinf3", "L_starter", MoveMode.EdgeWalk, null, -1);
		MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.AmmoLow);
		MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.FuelLow);
		this.ShowUnitGroup("G_p2_Def3_1", true);
		this.ShowUnitGroup("G_p2_Def3_2", true);
		this.ShowUnitGroup("G_p2_Def4", true);
		this.IncreaseLevelLimits();
		this.MissionChatter(Portrait.US_Commander, "cmd_generic25", 0f, 2f, MissionVoiceMode.Normal);
		this.m.missionState = 2;
	}
	
	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup){
		string name = wipedGroup.name;
		if (name == "G_p2_Def3_1") {
			this.markerObj3[0].Destroy();
			this.artilleryWiped++;
			this.wipedCount++;
		}
		if (name == "G_p2_Def3_2") {
			this.markerObj3[1].Destroy();
			this.artilleryWiped++;
			this.wipedCount++;
		}
		// Each listed name adds one to wipedCount, so wipes of the two artillery groups and the
		// four town groups give the total of 6 tested below.
		if (name == "G_p2_Def4" || name == "G_p2_Def4Reinf" || name == "G_p2_AADef1" || name == "G_p2_AADef2") {
			this.townWiped++;
			this.wipedCount++;
		}
		if (name == "G_p2_Def3_1" || name == "G_p2_Def3_2") {
			// Only the wipe that makes artilleryWiped 1 reaches here with that count, so
			// "al02_serg01" plays for the first artillery position alone.
			if (!this.artillerySecured && this.artilleryWiped == 1) {
				this.MissionChatter(Portrait.US_Sergeant, "al02_serg01", 0f, 2f, MissionVoiceMode.Normal);
			}
		}
		if (this.townWiped == 4) {
			this.markerObj3[2].Destroy();
			// townWiped stays at 4 on later wipes, so messageOnlyOnce stops "al02_cmdr11" from
			// repeating. The line is skipped if both artillery groups were already wiped.
			if (!this.artillerySecured && !this.messageOnlyOnce) {
				this.MissionChatter(Portrait.US_Commander, "al02_cmdr11", 0f, 2f, MissionVoiceMode.Normal);
				this.messageOnlyOnce = true;
			}
		}
		// The second artillery wipe chooses the lines: if no town group has been wiped yet, the
		// commander adds "al02_cmdr08", otherwise only the sergeant speaks. Setting
		// artillerySecured lets either branch run only once.
		if (!this.artillerySecured && this.artilleryWiped == 2 && this.townWiped == 0) {
			this.MissionChatter(Portrait.US_Sergeant, "al02_serg02", 0f, 2f, MissionVoiceMode.Normal);
			this.MissionChatter(Portrait.US_Commander, "al02_cmdr08", 0f, 2f, MissionVoiceMode.Normal);
			this.artillerySecured = true;
		} else if (!this.artillerySecured && this.artilleryWiped == 2) {
			this.MissionChatter(Portrait.US_Sergeant, "al02_serg02", 0f, 2f, MissionVoiceMode.Normal);
			this.artillerySecured = true;
		}
		if (this.wipedCount == 6) {
			this.MissionChatter(Portrait.US_Commander, "al02_cmdr09", 0f, 2f, MissionVoiceMode.Normal);
		}
	}
	
	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit){
		// The null check on unitGroup guards the name lookup for units that have no group.
		// Disabling the location makes this run only on the first arrival.
		if (locationName == "L_tiger_Arrived" && unit.unitGroup != null && unit.unitGroup.name == "G_p2_Def4Reinf") {
			this.MissionChatter(Portrait.US_Sergeant, "al02_serg03", 0f, 2f, MissionVoiceMode.Normal);
			this.ShowUnitGroup("G_p3_Counter", true);
			this.AttackMoveOnPath("G_p3_Counter", "P_Def4CounterPath", MoveMode.Normal, null);
			this.MissionChatter(Portrait.GB_Captain, "al02_serg04", 0f, 2f, MissionVoiceMode.Normal);
			this.DisableLocation("L_tiger_Arrived");
		}
		if (locationName == "L_RelieveArrives" && unit.unitGroup != null && unit.unitGroup.name == "G_p3_Counter") {
			this.SetPlayerForUnitGroup("G_p3_Counter", PlayerId.Player1);
			this.SendMinimapWarning(MinimapWarningType.POI, "L_RelieveArrives");
			this.MissionChatter(Portrait.US_Commander, "cmd_generic09", 0f, 2f, MissionVoiceMode.Normal);
			this.DisableLocation("L_RelieveArrives");
		}
	}
	
	public override void OnUnitGotInCombat(ServerUnit unit){
		if (!this.sniperFlavour && unit.name == "FOXHOLE_GE_sniper") {
			this.MissionChatter(Portrait.US_Rifleman, "al_rifle_generic07", 0f, 2f, MissionVoiceMode.Normal);
			this.sniperFlavour = true;
		}
	}
	
	public override void OnChatterEnded(){
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "al02_cmdr09") {
			this.SetObjectiveSuccess();
			this.DestroyObjective();
			MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
		}
		// "al02_cmdr07" is started by AL02_Obj2 right after "al02_cmdr06". When it ends here, it
		// starts the airstrike tip and the two tip timers.
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "al02_cmdr07") {
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipAirstrikeMidcore, false, 20f);
			this.StartTimer("AirStrike", 20f, null);
			this.StartTimer("Artillery", 30f, null);
		}
	}
	
	public override void OnAirCalled(ServerUnit unit){
		if (unit.aircraftType == AircraftType.HeavyBomber) {
			this.tutorialEnabled = false;
		}
	}
	
	public override void OnTimerEnded(string name){
		if (name == "AirStrike" && this.tutorialEnabled) {
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("TipAirstrikeMidcore", "al02_bombing");
		}
		if (name == "Artillery") {
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.AttackLongTomMidcore, false, 20f);
		}
	}
	
	public override void OnUnitDied(ServerUnit unit){
		if (!this.tigerCalled && unit.unitGroup != null && unit.unitGroup.name == "G_p2_Def4") {
			this.unitDiedUntilTiger++;
		}
		// Example: the third G_p2_Def4 death makes unitDiedUntilTiger 3 and sends G_p2_Def4Reinf
		// along its path. tigerCalled then stops both the counting and the spawning.
		if (!this.tigerCalled && this.unitDiedUntilTiger >= 3) {
			this.ShowUnitGroup("G_p2_Def4Reinf", true);
			this.AttackMoveOnPath("G_p2_Def4Reinf", "P_Def4Reinf_Path", MoveMode.Normal, null);
			this.tigerCalled = true;
		}
	}
}
