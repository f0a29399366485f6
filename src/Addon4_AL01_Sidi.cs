/*
 * Runs a desert assault mission. The mission class sets teams, patrols, artillery and an opening
 * cutscene, then counts server frames into a cycle counter that both it and its objective read.
 * After the title delay it queues three commander lines, and when the third ends it creates the
 * nested objective and leaves cutscene mode. The objective tracks eight fortification groups
 * through retreat and wipe-out events, runs a repeating storm timer loop that toggles enemy
 * courage and randomly breaks armor engines, and refuels enemy patrols. Victory needs the last
 * fortification wiped out and the eradication area clear of Player2, after which a final commander
 * line leads to ratings.
 */
using System.Linq;
using UnityEngine;

public class Addon4_AL01_Sidi : Mission
{
	/// <summary>
	/// OnServerUpdate wraps this back to 0 every 20 frames, so outside that method it holds 0 to
	/// 19, and the objective's serverFrameCount % 20 == 0 checks pass only while it reads 0.
	/// </summary>
	internal ulong serverFrameCount;
	/// <summary>
	/// Counts completed 20-frame cycles; it is compared with the title delay to time the briefing,
	/// and the objective reads it to refuel patrols every fifth cycle.
	/// </summary>
	internal ulong missionTimerSec;
	public Unit[] navalTurrets;
	/// <summary>
	/// Set by the objective when a G_p2_Fortification8 unit first enters combat, so the defenders
	/// are switched to freelancers only once.
	/// </summary>
	public bool finalStand;

	/// <summary>
	/// Read by the nested objective's OnStart, which grants Player1 artillery and recon support
	/// only when this is false.
	/// </summary>
	bool isChallenge;


	// Use this for initialization
	internal override void OnStart()
	{
		// Setting victory time durations
		secondStarThreshold = 6000;
		thirdStarThreshold = 9000;

		// Diplomacy
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
		SetPlayerNation(PlayerId.Player1, Nation.Allied);
		SetPlayerNation(PlayerId.Player2, Nation.German);
		SetPlayerNation(PlayerId.Player3, Nation.Allied);
		SetPlayerCountry(PlayerId.Player1, Country.GreatBritain);
		SetPlayerCountry(PlayerId.Player2, Country.Germany);
		SetPlayerCountry(PlayerId.Player3, Country.GreatBritain);

		Debug.Log(string.Format("{0} script is running!", this));



		// Patrol1 and Patrol3 start at once; Patrol2 joins the first path only after the
		// SecondPatrolStart timer, and Patrol4 stays hidden until the objective releases it.
		AttackMoveOnPath("G_p2_Patrol1", "P_PatrolPath", MoveMode.Patrol);
		AttackMoveOnPath("G_p2_Patrol3", "P_PatrolPath2", MoveMode.Patrol);
		StartTimer("SecondPatrolStart", 120);
		ShowUnitGroup("G_p2_Patrol4", false);

		ConfigureArtillerySupport(PlayerId.Player1, 50, 1, navalTurrets);

		// Only the First challenge sets the flag; any other challenge value leaves the mission in
		// its normal setup here.
		if (GetCurrentChallenge() == ChallengeType.First)
		{
			isChallenge = true;
		}

		// Each carrier is hitched to its gun before the cutscene, pairing the plain-named units
		// and the "(1)" units.
		InstaHitch(GetUnitByName("GB_transp_UC_AtRifle_desert (1)"), GetUnitByName("GB_ArtTow_87mm_25pdr_desert (1)"));
		InstaHitch(GetUnitByName("GB_transp_UC_AtRifle_desert"), GetUnitByName("GB_ArtTow_87mm_25pdr_desert"));

		// Cutscene mode stays on until OnChatterEnded sees the third commander line finish.
		StartCutscene();
	}


	private void StartCutscene()
	{
		EnableCameraCutsceneMode();
		cutsceneCamera.ZoomTo(1f, 0f);
	}


	private void SkipCutscene()
	{

	}



	internal override void OnTimerEnded(string name)
	{
		if(name == "SecondPatrolStart")
		{
			AttackMoveOnPath("G_p2_Patrol2", "P_PatrolPath", MoveMode.Patrol);
		}
	}





	protected override void OnServerUpdate()
	{
		serverFrameCount++;
		// Every 20th frame the counter resets and one cycle is added; with a titleDelaySec of 4,
		// the briefing below fires on cycle 9.
		if (serverFrameCount % 20 == 0)
		{
			serverFrameCount = 0;
			missionTimerSec++;
			if (missionTimerSec == MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 5)
			{
				// The three lines play in order, and the end of the last one is what creates the
				// objective in OnChatterEnded.
				MissionChatter(Portrait.GB_Commander_desert, "a4_al01_cmdr01");
				MissionChatter(Portrait.GB_Commander_desert, "a4_al01_cmdr02");
				MissionChatter(Portrait.GB_Commander_desert, "a4_al01_cmdr03");
				MoveToLocation(GetUnitGroup("G_player1_Core"), GetLocation("L_Starter"), MoveMode.EdgeWalk);
			}
		}
	}

	internal override void OnChatterEnded()
	{
		// Keyed on the chatter code, so only the end of the third briefing line advances the
		// mission; other lines ending here do nothing.
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a4_al01_cmdr03")
		{
			CreateObjective<Addon4_AL01_Sidi_Obj1>("a4_al01_obj1");
			DisableCameraCutsceneMode();
		}
	}




//Objective 1
public class Addon4_AL01_Sidi_Obj1 : ObjectiveLogic
{
	/// <summary>
	/// The objective class is declared inside the mission class, so through m it can read private
	/// mission fields such as isChallenge.
	/// </summary>
	Addon4_AL01_Sidi m;
	/// <summary>
	/// Counts 20-frame cycles; the victory test runs on every tenth.
	/// </summary>
	ulong victoryCheckTimer;
	bool isStorm;
	/// <summary>
	/// Counts storm-time cycles only and is never reset, so the tenth cycle that triggers breakdown
	/// rolls can span two storm phases.
	/// </summary>
	int breakdownTimer;

	/// <summary>
	/// Reset at each StormStart, it allows at most one Player1 breakdown per storm phase and, if
	/// set when the storm stops, sends the repair reinforcement.
	/// </summary>
	bool playerBreakdownHappened;
	bool stormChatterHappened;
	bool repairReinforcement;
	bool reinfCallChatterHappened;
	bool finalPatrol;
	/// <summary>
	/// GrpRemoved1 to GrpRemoved8 are shared by the retreat and wipe-out handlers, so a group that
	/// retreats and later dies is counted only once.
	/// </summary>
	bool GrpRemoved1;
	bool GrpRemoved2;
	bool GrpRemoved3;
	bool GrpRemoved4;
	bool GrpRemoved5;
	bool GrpRemoved6;
	bool GrpRemoved7;
	bool GrpRemoved8;

	/// <summary>
	/// Rises by at most one per handler call, since each call matches a single group name; reaching
	/// exactly 3 releases Patrol4.
	/// </summary>
	int fortificationWiped;
	/// <summary>
	/// Index 0 marks Fortification8 and is destroyed only on victory; indexes 1 to 7 match
	/// fortifications 1 to 7 and are destroyed when those groups fall.
	/// </summary>
	Marker[] markerObj = new Marker[8];



	public override void OnStart()
	{
		// The mission singleton is cast to the concrete mission type so its shared counters and
		// flags can be read.
		m = (Addon4_AL01_Sidi)MonoBehaviourSingleton<Mission>.instance;

		markerObj[0] = objective.AddMarker("L_Fortification8", MarkerType.Attack, MarkerSize.Large);
		markerObj[1] = objective.AddMarker("L_Fortification1", MarkerType.Attack, MarkerSize.Small);
		markerObj[2] = objective.AddMarker("L_Fortification2", MarkerType.Attack, MarkerSize.Small);
		markerObj[3] = objective.AddMarker("L_Fortification3", MarkerType.Attack, MarkerSize.Small);
		markerObj[4] = objective.AddMarker("L_Fortification4", MarkerType.Attack, MarkerSize.Small);
		markerObj[5] = objective.AddMarker("L_Fortification5", MarkerType.Attack, MarkerSize.Small);
		markerObj[6] = objective.AddMarker("L_Fortification6", MarkerType.Attack, MarkerSize.Small);
		markerObj[7] = objective.AddMarker("L_Fortification7", MarkerType.Attack, MarkerSize.Small);

		// Starts the storm loop: StormApproaching leads into StormStart and StopStorm timers that
		// keep alternating for the rest of the objective.
		StartTimer("StormApproaching", 60);

		if (!m.isChallenge)
		{
			SetArtillerySupport(PlayerId.Player1, 3);
			AddAirSupport(PlayerId.Player1, AircraftType.Recon, 2, 2);
		}
	}





	public override void OnUnitGroupRetreated(UnitGroup unitGroup)
	{
		// These lines play on every retreat, whichever group it is, before any name check.
		MissionChatter(Portrait.GB_Soldier, "a4_al01_soldier03");
		MissionChatter(Portrait.GB_Sergeant, "a4_al01_sergeant02");

		// Fortifications 1 and 2 are matched by their _Surrender group names, the rest by their
		// plain names.
		if (!GrpRemoved1 && unitGroup.name == "G_p2_Fortification1_Surrender")
		{
			markerObj[1].Destroy();
			fortificationWiped++;
			GrpRemoved1 = true;
		}
		if (!GrpRemoved2 && unitGroup.name == "G_p2_Fortification2_Surrender")
		{
			markerObj[2].Destroy();
			fortificationWiped++;
			GrpRemoved2 = true;
		}
		if (!GrpRemoved3 && unitGroup.name == "G_p2_Fortification3")
		{
			markerObj[3].Destroy();
			fortificationWiped++;
			GrpRemoved3 = true;
		}

		if (!GrpRemoved4 && unitGroup.name == "G_p2_Fortification4")
		{
			markerObj[4].Destroy();
			fortificationWiped++;
			GrpRemoved4 = true;
		}
		if (!GrpRemoved5 && unitGroup.name == "G_p2_Fortification5")
		{
			markerObj[5].Destroy();
			fortificationWiped++;
			GrpRemoved5 = true;
		}
		if (!GrpRemoved6 && unitGroup.name == "G_p2_Fortification6")
		{
			markerObj[6].Destroy();
			fortificationWiped++;
			GrpRemoved6 = true;
		}
		if (!GrpRemoved7 && unitGroup.name == "G_p2_Fortification7")
		{
			markerObj[7].Destroy();
			fortificationWiped++;
			GrpRemoved7 = true;
		}
		// Fortification8 counts toward the total but keeps its marker, which the victory check
		// removes.
		if (!GrpRemoved8 && unitGroup.name == "G_p2_Fortification8")
		{
			fortificationWiped++;
			GrpRemoved8 = true;
		}

		// Example: fortifications 1, 3 and 5 fall in any order; the third increment makes the
		// count 3 and Patrol4 appears on P_PatrolPath3, unless OnUnitGotInCombat already released
		// it.
		if (fortificationWiped == 3 && !finalPatrol)
		{
			ShowUnitGroup("G_p2_Patrol4", true);
			AttackMoveOnPath(GetUnitGroup("G_p2_Patrol4"), "P_PatrolPath3", MoveMode.Patrol);
			finalPatrol = true;
		}

	}






	public override void OnTimerEnded(string name)
	{
		if (name == "StormApproaching")
		{
			// Weather moves to storm and StormStart follows after 90; the chatter flag keeps the
			// warning lines to a single play.
			m.ChangeToWeather(WeatherType.Storm, 30);
			StartTimer("StormStart", 90);
			if (!stormChatterHappened)
			{
				MissionChatter(Portrait.GB_Soldier, "a4_al01_soldier01");
				MissionChatter(Portrait.GB_Sergeant, "a4_al01_sergeant01");
				MissionChatter(Portrait.GB_Commander_desert, "a4_al01_cmdr04");
				stormChatterHappened = true;
			}
		}
		if (name == "StormStart")
		{
			// StormStart switches the weather to rain, marks the storm phase active for breakdown
			// rolls and combat chatter, and gives the phase a random length between 30 and 60.
			m.ChangeToWeather(WeatherType.Rain, 10);
			StartTimer("StopStorm", Kite.ServerRandom.Range(30, 60));
			isStorm = true;
			playerBreakdownHappened = false;

			SetStormCourage();

		}
		if (name == "StopStorm")
		{
			m.ChangeToWeather(WeatherType.Storm, 10);
			// The next StormStart is scheduled between 90 and 180 later, so the loop does not end
			// on its own.
			StartTimer("StormStart", Kite.ServerRandom.Range(90, 180));
			isStorm = false;

			// The repair group is handed over only once, after a storm phase in which a Player1
			// vehicle broke down.
			if (!repairReinforcement && playerBreakdownHappened)
			{
				SetPlayerForUnitGroup("G_player1_RepairReinf", PlayerId.Player1);
				MoveToLocation(GetUnitGroup("G_player1_RepairReinf"), GetLocation("L_Starter"), MoveMode.EdgeWalk);
				repairReinforcement = true;
			}

			SetStandardCourage();
		}
	}

	/// <summary>
	/// During a storm phase, fortifications 3 to 7 get Fanatic courage with Brave surrender
	/// courage; SetStandardCourage swaps the two back. Fortifications 1, 2 and 8 are left
	/// unchanged.
	/// </summary>
	public void SetStormCourage()
	{
		GetUnitGroup("G_p2_Fortification3").courage = UnitGroup.CourageLevel.Fanatic;
		GetUnitGroup("G_p2_Fortification3").surrenderCourage = UnitGroup.CourageLevel.Brave;
		GetUnitGroup("G_p2_Fortification4").courage = UnitGroup.CourageLevel.Fanatic;
		GetUnitGroup("G_p2_Fortification4").surrenderCourage = UnitGroup.CourageLevel.Brave;
		GetUnitGroup("G_p2_Fortification5").courage = UnitGroup.CourageLevel.Fanatic;
		GetUnitGroup("G_p2_Fortification5").surrenderCourage = UnitGroup.CourageLevel.Brave;
		GetUnitGroup("G_p2_Fortification6").courage = UnitGroup.CourageLevel.Fanatic;
		GetUnitGroup("G_p2_Fortification6").surrenderCourage = UnitGroup.CourageLevel.Brave;
		GetUnitGroup("G_p2_Fortification7").courage = UnitGroup.CourageLevel.Fanatic;
		GetUnitGroup("G_p2_Fortification7").surrenderCourage = UnitGroup.CourageLevel.Brave;
	}

	public void SetStandardCourage()
	{
		GetUnitGroup("G_p2_Fortification3").courage = UnitGroup.CourageLevel.Brave;
		GetUnitGroup("G_p2_Fortification3").surrenderCourage = UnitGroup.CourageLevel.Fanatic;
		GetUnitGroup("G_p2_Fortification4").courage = UnitGroup.CourageLevel.Brave;
		GetUnitGroup("G_p2_Fortification4").surrenderCourage = UnitGroup.CourageLevel.Fanatic;
		GetUnitGroup("G_p2_Fortification5").courage = UnitGroup.CourageLevel.Brave;
		GetUnitGroup("G_p2_Fortification5").surrenderCourage = UnitGroup.CourageLevel.Fanatic;
		GetUnitGroup("G_p2_Fortification6").courage = UnitGroup.CourageLevel.Brave;
		GetUnitGroup("G_p2_Fortification6").surrenderCourage = UnitGroup.CourageLevel.Fanatic;
		GetUnitGroup("G_p2_Fortification7").courage = UnitGroup.CourageLevel.Brave;
		GetUnitGroup("G_p2_Fortification7").surrenderCourage = UnitGroup.CourageLevel.Fanatic;
	}

	public override void OnServerUpdate()
	{
		// While a storm phase is active, every tenth cycle (200 frames) each armored unit that is
		// not a towed gun or AA gets a breakdown roll.
		if (isStorm && m.serverFrameCount % 20 == 0)
		{
			breakdownTimer++;
			if (breakdownTimer % 10 == 0)
			{
				foreach (ServerUnit unit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
				{
					if (unit.prototype.type == UnitType.Armor && unit.prototype.subtype != Subtype.TowedAntiTank
					&& unit.prototype.subtype != Subtype.TowedArtillery && unit.prototype.subtype != Subtype.AA)
					{
						// Player1 loses at most one engine per storm phase, and never while the
						// PerpetumMobile2 skill is available; the Range(0, 100) roll below 10 is
						// drawn only when the other conditions hold, and the first success blocks
						// the remaining units.
						if (unit.state.player == PlayerId.Player1 && !playerBreakdownHappened
					&& !MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(PlayerId.Player1, SkillType.PerpetumMobile2)
					&& !unit.state.engineDamaged && Kite.ServerRandom.Range(0, 100) < 10)
						{
							playerBreakdownHappened = true;
							MissionChatter(Portrait.GB_Soldier, "a4_al01_soldier02");
							MissionChatter(Portrait.GB_Commander_desert, "a4_al01_cmdr05");
							unit.state.engineDamaged = true;
						}

						// Player2 armor has no per-storm cap: each eligible unit rolls on every
						// check, even if already damaged. Player3 units are never affected.
						if (unit.state.player == PlayerId.Player2 && Kite.ServerRandom.Range(0, 100) < 10)
						{
							unit.state.engineDamaged = true;
						}
					}
				}
			}
		}

		
		if (m.serverFrameCount % 20 == 0)
		{
			victoryCheckTimer++;
			// Every tenth cycle, the objective succeeds once no Player2 unit remains in
			// L_Eradication and Fortification8 is wiped out; the closing line then leads to
			// RatingsAndVictory in OnChatterEnded.
			if (victoryCheckTimer % 10 == 0
			&& GetLocation("L_Eradication").GetPlayerUnitNum(PlayerId.Player2) == 0
			&& GetUnitGroup("G_p2_Fortification8").isWipedOut)
			{
				markerObj[0].Destroy();
				SetObjectiveSuccess();
				MissionChatter(Portrait.GB_Commander_desert, "a4_al01_cmdr07");
			}
		}
		

		// Every fifth mission cycle, armored units in the four enemy patrol groups have their fuel
		// set to 1.
		if (m.serverFrameCount % 20 == 0 && m.missionTimerSec % 5 == 0)
		{
			foreach (ServerUnit unit in GetUnitGroup("G_p2_Patrol1").units)
			{
				if (unit.prototype.type == UnitType.Armor)
				{
					unit.state.resources.fuel = 1f;
				}
			}
			foreach (ServerUnit unit in GetUnitGroup("G_p2_Patrol2").units)
			{
				if (unit.prototype.type == UnitType.Armor)
				{
					unit.state.resources.fuel = 1f;
				}
			}
			foreach (ServerUnit unit in GetUnitGroup("G_p2_Patrol3").units)
			{
				if (unit.prototype.type == UnitType.Armor)
				{
					unit.state.resources.fuel = 1f;
				}
			}
			foreach (ServerUnit unit in GetUnitGroup("G_p2_Patrol4").units)
			{
				if (unit.prototype.type == UnitType.Armor)
				{
					unit.state.resources.fuel = 1f;
				}
			}
		}
	}

	public override void OnUnitGotInCombat(ServerUnit unit)
	{
		// The call-for-reinforcements lines play once, on the first Player2 unit entering combat
		// during a storm phase.
		if (isStorm && !reinfCallChatterHappened && unit.state.player == PlayerId.Player2)
		{
			MissionChatter(Portrait.GB_Soldier, "a4_al01_soldier04");
			MissionChatter(Portrait.GB_Sergeant, "a4_al01_sergeant03");
			reinfCallChatterHappened = true;
		}

		// When Fortification8 is first engaged, fortifications 3 to 7 become freelancers, and
		// Patrol4 is released if the count of three has not already done so; this path moves it
		// with EdgeWalk rather than Patrol.
		if (!m.finalStand && unit.unitGroup != null && unit.unitGroup.name == "G_p2_Fortification8")
		{
			m.finalStand = true;

			GetUnitGroup("G_p2_Fortification3").type = UnitGroup.UnitGroupType.Freelancer;
			GetUnitGroup("G_p2_Fortification4").type = UnitGroup.UnitGroupType.Freelancer;
			GetUnitGroup("G_p2_Fortification5").type = UnitGroup.UnitGroupType.Freelancer;
			GetUnitGroup("G_p2_Fortification6").type = UnitGroup.UnitGroupType.Freelancer;
			GetUnitGroup("G_p2_Fortification7").type = UnitGroup.UnitGroupType.Freelancer;
			Debug.Log("All defenders to freelancers");

			if (!finalPatrol)
			{
				ShowUnitGroup("G_p2_Patrol4", true);
				AttackMoveOnPath(GetUnitGroup("G_p2_Patrol4"), "P_PatrolPath3", MoveMode.EdgeWalk);
				finalPatrol = true;
			}
		}
	}


	/// <summary>
	/// Mirrors OnUnitGroupRetreated without its chatter, sharing the same flags and counter.
	/// </summary>
	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		if (!GrpRemoved1 && wipedGroup.name == "G_p2_Fortification1_Surrender")
		{
			markerObj[1].Destroy();
			fortificationWiped++;
			GrpRemoved1 = true;
		}
		if (!GrpRemoved2 && wipedGroup.name == "G_p2_Fortification2_Surrender")
		{
			markerObj[2].Destroy();
			fortificationWiped++;
			GrpRemoved2 = true;
		}
		if (!GrpRemoved3 && wipedGroup.name == "G_p2_Fortification3")
		{
			markerObj[3].Destroy();
			fortificationWiped++;
			GrpRemoved3 = true;
		}

		if (!GrpRemoved4 && wipedGroup.name == "G_p2_Fortification4")
		{
			markerObj[4].Destroy();
			fortificationWiped++;
			GrpRemoved4 = true;
		}
		if (!GrpRemoved5 && wipedGroup.name == "G_p2_Fortification5")
		{
			markerObj[5].Destroy();
			fortificationWiped++;
			GrpRemoved5 = true;
		}
		if (!GrpRemoved6 && wipedGroup.name == "G_p2_Fortification6")
		{
			markerObj[6].Destroy();
			fortificationWiped++;
			GrpRemoved6 = true;
		}
		if (!GrpRemoved7 && wipedGroup.name == "G_p2_Fortification7")
		{
			markerObj[7].Destroy();
			fortificationWiped++;
			GrpRemoved7 = true;
		}
		if (!GrpRemoved8 && wipedGroup.name == "G_p2_Fortification8")
		{
			fortificationWiped++;
			GrpRemoved8 = true;
		}

		if (fortificationWiped == 3 && !finalPatrol)
		{
			ShowUnitGroup("G_p2_Patrol4", true);
			AttackMoveOnPath(GetUnitGroup("G_p2_Patrol4"), "P_PatrolPath3", MoveMode.Patrol);
			finalPatrol = true;
		}
		
	}

	public override void OnChatterEnded()
	{
		// Only the victory line cmdr07 ends the mission with ratings.
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a4_al01_cmdr07")
		{
			MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
		}
	}
}
}
