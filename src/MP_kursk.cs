/*
 * Sets up a Russian-versus-German mission with Player1 and Player3 on Team1, hitches three tow
 * pairs, and hides the attack-wave and reinforcement groups for objectives 1 to 4 so objective
 * scripts can reveal them later. OnServerUpdate turns server updates into a tick counter, one tick
 * per 20 updates, and starts the first commander line when it reaches OBJ1_START_SEC.
 * OnChatterEnded then steps startState from 1 to 3, playing a second line and finally creating
 * MP_kursk_Obj1, which reads serverFrameCount to share the same tick. The group handlers record,
 * once each, when the obj5 and obj6 defence groups are wiped out or retreat.
 */
using UnityEngine;
using System.Linq;

public class MP_kursk : Mission
{
    public UnitPrototype ferdi,
    	tiger, panther, pz4d, pz4g, pz3j, pz3m, stug3b, stug3g,
			kv1, t34, su85, su76, t70, bt7, su122,
    	suRepair, suAmmo, suSmg, suRifle, suMg, suMedic, suAtRifle;

	/// <summary>
	/// Counts server updates and is zeroed on every 20th, so between calls it stays within 0 to 19;
	/// MP_kursk_Obj1 tests it for 0 to act on the same tick.
	/// </summary>
	internal ulong 	serverFrameCount = 0;
	/// <summary>
	/// One tick per 20 updates; compared with OBJ1_START_SEC to start the intro.
	/// </summary>
	internal ulong 	missionTimerSec = 0;
	/// <summary>
	/// Each flag is set at most once; A and B can be set by a wipe-out or a retreat, while C and
	/// obj5 are set only by a wipe-out.
	/// </summary>
	internal bool	obj5groupWiped = false, obj6completedA = false, obj6completedB = false, obj6completedC = false;

	/// <summary>
	/// Intro step: 0 before the tick fires, 1 while the first line plays, 2 while the second plays,
	/// and 3 once the objective exists.
	/// </summary>
	private int		startState;

	/// <summary>
	/// Tick at which the intro starts: the helper's titleDelaySec plus 2. For example, a 3-second
	/// delay gives 5, which is reached after 100 server updates.
	/// </summary>
	private ulong 	OBJ1_START_SEC;

	public MP_kursk()
	{
	}

	internal override void OnStart()
	{
		year = 1940;
		month = 7;
		secondStarThreshold = 5000;
		thirdStarThreshold = 10000;
		
		OBJ1_START_SEC = MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 2;

		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
				
		SetPlayerNation(PlayerId.Player1, Nation.Russian);
		SetPlayerNation(PlayerId.Player2, Nation.German);
		SetPlayerNation(PlayerId.Player3, Nation.Russian);

		// Each tow vehicle is looked up by name and hitched to its gun with TeleportTrailer, in
		// three fixed pairs.
		ServerUnit u1 = GetUnitByName("GE_obj6towingTruck");
		ServerUnit u2 = GetUnitByName("GE_obj6_75mmPak");
		Hitch(u1, u2, HitchOptions.TeleportTrailer);
		
		u1 = GetUnitByName("GE_obj6_lefh18towing");
		u2 = GetUnitByName("GE_obj6_leFH18");
		Hitch(u1, u2, HitchOptions.TeleportTrailer);
		
		u1 = GetUnitByName("GE_obj6_HTfor88");
		u2 = GetUnitByName("GE_obj6_88flak");
		Hitch(u1, u2, HitchOptions.TeleportTrailer);

    SetAirSupport(PlayerId.Player1, AircraftType.Recon, 2, 4);
    SetAirSupport(PlayerId.Player2, AircraftType.TacBomber, 2, 4);

		
		// Every wave and reinforcement group starts hidden; the objective scripts show each one
		// with ShowUnitGroup(name, true) when its wave falls due.
		ShowUnitGroup("G_ge_o1attack1_1",		false);
		ShowUnitGroup("G_ge_o1attack1_2",		false);
		ShowUnitGroup("G_ge_o1attack1_3",		false);
		
		ShowUnitGroup("G_ge_o1attack2_1",		false);
		ShowUnitGroup("G_ge_o1attack2_2",		false);
		ShowUnitGroup("G_ge_o1attack2_3",		false);
		
		ShowUnitGroup("G_ge_o1attack3_1",		false);
		ShowUnitGroup("G_ge_o1attack3_2",		false);
		ShowUnitGroup("G_ge_o1attack3_end",		false);
		
		ShowUnitGroup("G_o1reinf1",				false);
		ShowUnitGroup("G_o1reinf2",				false);



		ShowUnitGroup("G_ge_o2attack1_1",		false);
		ShowUnitGroup("G_ge_o2attack1_2",		false);
		ShowUnitGroup("G_ge_o2attack1_3",		false);
		
		ShowUnitGroup("G_ge_o2attack2_1",		false);
		ShowUnitGroup("G_ge_o2attack2_2",		false);
		ShowUnitGroup("G_ge_o2attack2_3",		false);
		
		ShowUnitGroup("G_ge_o2attack3_1",		false);
		ShowUnitGroup("G_ge_o2attack3_2",		false);
		ShowUnitGroup("G_ge_o2attack3_end",		false);
		
		ShowUnitGroup("G_o2reinf1",				false);
		ShowUnitGroup("G_o2reinf2",				false);
		
		
		
		ShowUnitGroup("G_ge_o3attack1_1",		false);
		ShowUnitGroup("G_ge_o3attack1_2",		false);
		ShowUnitGroup("G_ge_o3attack1_3",		false);
		
		ShowUnitGroup("G_ge_o3attack2_1",		false);
		ShowUnitGroup("G_ge_o3attack2_2",		false);
		ShowUnitGroup("G_ge_o3attack2_3",		false);
		
		ShowUnitGroup("G_ge_o3attack3_1",		false);
		ShowUnitGroup("G_ge_o3attack3_2",		false);
		ShowUnitGroup("G_ge_o3attack3_end",		false);
		
		ShowUnitGroup("G_o3reinf1",				false);
		ShowUnitGroup("G_o3reinf2",				false);
		
		
		
		ShowUnitGroup("G_ge_o4attack1_1",		false);
		ShowUnitGroup("G_ge_o4attack1_2",		false);
		ShowUnitGroup("G_ge_o4attack1_3",		false);
		
		ShowUnitGroup("G_ge_o4attack2_1",		false);
		ShowUnitGroup("G_ge_o4attack2_2",		false);
		ShowUnitGroup("G_ge_o4attack2_3",		false);
		
		ShowUnitGroup("G_ge_o4attack3_1",		false);
		ShowUnitGroup("G_ge_o4attack3_2",		false);
		ShowUnitGroup("G_ge_o4attack3_end",		false);
		
		ShowUnitGroup("G_o4reinf1",				false);
		ShowUnitGroup("G_o4reinf2",				false);
		
		ShowUnitGroup("G_ge_def_obj5",			false);
		
		
		
		if (GetCurrentChallenge () != ChallengeType.First) {
		}
	}
	

	protected override void OnServerUpdate()
	{		
				serverFrameCount++;

				// The counter is zeroed at this point, so missionTimerSec advances by exactly one
				// per 20 updates.
				if (serverFrameCount % 20 == 0)
				{
						serverFrameCount = 0;
						missionTimerSec++;

						// Because this is an equality test, the intro starts on a single tick;
						// startState 1 tells OnChatterEnded that the first line has begun.
						if(missionTimerSec == OBJ1_START_SEC){
								startState = 1;
								//a "su04_cmdr01"-el kezdődik az obj1
								MissionChatter (Portrait.SU_Commander, "su04_cmdr01", 0f, 2f, MissionVoiceMode.Normal);
						}
				}
	}


	internal override void OnChatterEnded(){
			// Each finished chatter moves startState one step; at 0, 3 or any other value nothing
			// happens, so later chatters never create a second objective.
			if (startState == 1) {
					startState = 2;
					MissionChatter (Portrait.SU_Commander, "su04_cmdr02", 0f, 2f, MissionVoiceMode.Normal);
					ShowUnitGroup("G_ge_def_obj6a", false);
					ShowUnitGroup("G_ge_def_obj6b", false);
					ShowUnitGroup("G_ge_def_obj6c", false);
			} else if (startState == 2) {
					startState = 3;
					this.CreateObjective<MP_kursk_Obj1>("su04_obj1", new object[0]);
			}
			

	}


	internal override void OnUnitGroupWipedOut(UnitGroup unitgroup){
			// Each test is guarded by its own flag, so the flag is set and logged only on the
			// first matching event.
			if (!obj5groupWiped && unitgroup.name == "G_ge_def_obj5") {
					obj5groupWiped = true;
					Debug.Log ("obj5 group wiped\n");
			}


			if (!obj6completedA && unitgroup.name == "G_ge_def_obj6a") {
					obj6completedA = true;
					Debug.Log ("obj6 A group wiped\n");
			}

			if (!obj6completedB && unitgroup.name == "G_ge_def_obj6b") {
					obj6completedB = true;
					Debug.Log ("obj6 B group wiped\n");
			}

			if (!obj6completedC && unitgroup.name == "G_ge_def_obj6c") {
					obj6completedC = true;
					Debug.Log ("obj6 C group wiped\n");
			}
	}

	internal override void OnUnitGroupRetreated(UnitGroup unitGroup){
			// Retreat counts only for obj6 A and B, and the else-if chain sets at most one flag
			// per event.
			if (!obj6completedA && unitGroup.name == "G_ge_def_obj6a") {
					obj6completedA = true;
					Debug.Log ("obj6 A group retreated\n");
			} else if (!obj6completedB && unitGroup.name == "G_ge_def_obj6b") {
					obj6completedB = true;
					Debug.Log ("obj6 B group retreated\n");
			}
	}
}
