/*
 * Runs the second AL02 objective. On start it sets the mission's spawn times, brings in a
 * reinforcement group and reveals the defenders, then counts wipe-outs of the two marked defender
 * groups. Once both are gone it grants air support and plays commander lines. The end of
 * "al02_cmdr06" hands control to AL02_Obj3, which reacts in turn to the end of "al02_cmdr07"
 * started here.
 */
using System;

[Serializable]
public class AL02_Obj2 : ObjectiveLogic {
	private int wipedCount;
	private bool onlyOnce;
	private Marker[] markerObj2 = new Marker[2];
	private AL02 m;
	
	public override void OnStart(){
		this.markerObj2[0] = objective.AddMarker("L_obj2_1", MarkerType.Attack, MarkerSize.Large);
		this.markerObj2[1] = objective.AddMarker("L_obj2_2", MarkerType.Attack, MarkerSize.Large);
		this.m = (AL02)MonoBehaviourSingleton<Mission>.instance;
		this.m.missionState = 1;
		// Spawn times are absolute values of the mission timer. For example, at timer 100, spawns
		// 4, 2 and 5 fall due at 130, 145 and 160.
		this.m.spawn4Time = this.m.missionTimerSec + 30UL;
		this.m.spawn2Time = this.m.missionTimerSec + 45UL;
		this.m.spawn5Time = this.m.missionTimerSec + 60UL;
		this.ShowUnitGroup("G_p1_Reinf2", true);
		// Of the four named tanks, the first challenge disables the rhino pair and every other
		// challenge disables the plain pair, so two stay active.
		if(this.m.GetCurrentChallenge() == ChallengeType.First){
			this.GetUnitGroup("G_p1_Reinf2").GetUnitByName("US_M4A4-Sherman_rhino").SetActive(false);
			this.GetUnitGroup("G_p1_Reinf2").GetUnitByName("US_M4A4-Sherman_rhino (1)").SetActive(false);
		} else {
			this.GetUnitGroup("G_p1_Reinf2").GetUnitByName("US_M4A4-Sherman").SetActive(false);
			this.GetUnitGroup("G_p1_Reinf2").GetUnitByName("US_M4A4-Sherman (1)").SetActive(false);
		}
		this.MoveToLocation("G_p1_Reinf2", "L_starter", MoveMode.EdgeWalk, null, -1);
		this.ShowUnitGroup("G_p2_Spawn2_Def", true);
		this.ShowUnitGroup("G_p2_Def2_2", true);
		this.ShowUnitGroup("G_p2_Spawn4_Def", true);
	}
	
	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup){
		string name = wipedGroup.name;
		switch (name) {
		case "G_p2_Def2_1":
			this.wipedCount++;
			this.markerObj2[0].Destroy();
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.NoHPRepair, false, 15f);
			break;
		case "G_p2_Def2_2":
			this.wipedCount++;
			this.markerObj2[1].Destroy();
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.NoHPRepair, false, 15f);
			break;
		}
		// wipedCount stays at 2 when unrelated groups are wiped later, so onlyOnce keeps this
		// block from running more than once.
		if (this.wipedCount == 2 && !this.onlyOnce) {
			this.onlyOnce = true;
			this.SetObjectiveSuccess();
			this.MissionChatter(Portrait.US_Commander, "al02_cmdr06", 0f, 2f, MissionVoiceMode.Normal);
			this.MissionChatter(Portrait.US_Commander, "al02_cmdr07", 0f, 2f, MissionVoiceMode.Normal);
			this.SetAirSupport(PlayerId.Player1, AircraftType.TacBomber, 3, 3);
			this.SetAirSupport(PlayerId.Player1, AircraftType.HeavyBomber, 3, 3);
			this.SetAirSupport(PlayerId.Player1, AircraftType.Recon, 2, 2);
			this.MissionChatter(Portrait.US_Commander, "cmd_generic07", 0f, 2f, MissionVoiceMode.Normal);
		}
	}
	
	public override void OnChatterEnded(){
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "al02_cmdr06") {
			this.CreateObjective<AL02_Obj3>("al02_obj03");
			this.DestroyObjective();
		}
	}
}
