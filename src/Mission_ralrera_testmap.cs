/*
 * Scripts a four-player convoy-escort scenario as a chain of three objective stages that all share
 * state held on the mission object. The mission advances a coarse tick counter, missionTimerSec,
 * once every 20 server frames. It fires its scripted events by tick number and opens the first two
 * stages. Obj1 spawns convoy waves and counts arrivals and losses. Obj2 runs four timed German
 * assaults and then opens Obj3 when a chatter line ends. Obj3 ends the mission once both artillery
 * groups are wiped out. Each objective reads the counters through the Mission singleton cast to
 * this class, so those fields are internal rather than private.
 */
using UnityEngine;

[MissionAttribute(Id = "ralrera_testmap")]
public class ralrera_testmap : Mission
{
	/// <summary>
	/// Prototype spawned for every convoy vehicle; Obj1 also compares dying units against it to
	/// count convoy losses.
	/// </summary>
	public UnitPrototype convoyUnit;
	public UnitPrototype reconUnit;

	const int OBJ1_START_SEC = 4;

	/// <summary>
	/// Frame counter that OnServerUpdate resets every 20th frame, so between updates it always
	/// reads 0 to 19; each objective gates its work on the same value being a multiple of 20.
	/// </summary>
	internal ulong serverFrameCount = 0;
	/// <summary>
	/// Counts 20-frame ticks, not wall-clock seconds, and every scripted event in this file is
	/// keyed to an exact value of it.
	/// </summary>
	internal ulong missionTimerSec = 0;
	internal int convoyArrived = 0;
	internal int convoyDestroyed = 0;
	internal int convoyUnitCount = 0;
	internal int convoyWaveCount = 0;
	/// <summary>
	/// Convoy waves spawn on ticks divisible by this value, so 45, 90, 135 and so on.
	/// </summary>
	internal ulong convoySpawnDelay = 45; 
	/// <summary>
	/// Index 0 and index 1 are set to true when groups G_p2_artillery_to_convoy and
	/// G_p2_artillery_to_convoy_2 are wiped out; both must be true to win.
	/// </summary>
	internal bool[] destroyedArtillery = new bool[2];
	/// <summary>
	/// Convoy losses allowed before defeat; with 20 waves of 5 units, 100 spawn in total and 100
	/// minus 30 gives the 70 arrivals shown as required.
	/// </summary>
	internal int convoyDestroyableCount = 30;
	internal int convoyWaveCountMax = 20;

	/// <summary>
	/// Assigns players 1, 3 and 4 to Team1 as Allied and player 2 to Team2 as German, then prepares
	/// the map before any tick has run.
	/// </summary>
	internal override void OnStart()
	{
		Debug.Log("START **********************");

		// Players 1, 3 and 4 share Team1 as Allied; player 2 alone is Team2 and German.
		this.SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		this.SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		this.SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
		this.SetPlayerTeam(PlayerId.Player4, TeamId.Team1);

		this.SetPlayerNation(PlayerId.Player1, Nation.Allied);
		this.SetPlayerNation(PlayerId.Player2, Nation.German);
		this.SetPlayerNation(PlayerId.Player3, Nation.Allied);
		this.SetPlayerNation(PlayerId.Player4, Nation.Allied);

		MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();

		// Mission Defeat condition
		MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;

		// Allied = Player3
		this.SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3); 
		this.SetPlayerForUnitGroup("G_p1Reinf1", PlayerId.Player3); 
		this.SetPlayerForUnitGroup("G_p1Reinf2", PlayerId.Player3);

		// Init Hide Groups

		this.ShowUnitGroup("G_p1Reinf1", false);
		this.ShowUnitGroup("G_p1Reinf2", false);
		this.ShowUnitGroup("G_p2Wave1", false);
		this.ShowUnitGroup("G_p2Wave2", false);
		this.ShowUnitGroup("G_p2Wave2AA", false);
		this.ShowUnitGroup("G_p2Wave3", false);
		this.ShowUnitGroup("G_p2Wave4", false);
		this.ShowUnitGroup("G_p2BridgeBunker1", false);
		this.ShowUnitGroup("G_p2BridgeBunker2", false);
		this.ShowUnitGroup("G_p2BridgeDefense", false);
		this.ShowUnitGroup("G_p2BridgeDefense_helper", false);
		this.ShowUnitGroup("G_p2_ponton_defenders", false);
		this.ShowUnitGroup("G_p2_ponton_defenders_helper", false);
		this.ShowUnitGroup("G_p2_artillery_def_1", false);
		this.ShowUnitGroup("G_p2_artillery_def_2", false);
		this.ShowUnitGroup("G_p2_artillery_to_convoy", false);
		this.ShowUnitGroup("G_p2_artillery_to_convoy_2", false);
		this.ShowUnitGroup("G_p2_towed_artillery_1", false);
		this.ShowUnitGroup("G_p2_forest", false);
		this.ShowUnitGroup("G_p2_forest_2", false);
		this.ShowUnitGroup("G_supply", false);
		this.ShowUnitGroup("G_supply_2", false);
		// Places riflemen inside the named MG nests so that the nests start the mission manned.
		this.TeleportUnitInUnit(GetUnitGroup("G_player3_obj1_def1").GetUnitByName("US_rifle1"), this.GetUnitByName("SU_MGnest1a"), false); 
		this.TeleportUnitInUnit(GetUnitGroup("G_player3_obj1_def1").GetUnitByName("US_rifle2"), this.GetUnitByName("SU_MGnest1b"), false); 
		this.TeleportUnitInUnit(GetUnitGroup("G_player3_obj1_def2").GetUnitByName("US_rifle1"), this.GetUnitByName("SU_MGnest2"), false); 
		this.TeleportUnitInUnit(GetUnitGroup("G_player3_obj1_def3").GetUnitByName("US_rifle1"), this.GetUnitByName("SU_MGnest3a"), false); 
		this.TeleportUnitInUnit(GetUnitGroup("G_player3_obj1_def3").GetUnitByName("US_rifle2"), this.GetUnitByName("SU_MGnest3b"), false); 
	}

	/// <summary>
	/// Runs the tick clock and the mission's own timed events at ticks 1, 9 and 12; the objectives
	/// act on later tick values.
	/// </summary>
	protected override void OnServerUpdate()
	{
		serverFrameCount++;

		if ((serverFrameCount % 20) != 0)
		{
			return;
		}

		// Resetting the counter to 0 here keeps it small and leaves it at a multiple of 20 for the
		// objectives' checks.
		serverFrameCount = 0;

		missionTimerSec++;

		////////////////////////////////////////////////////////////////////////////////
		// General Events

		if (missionTimerSec == 1)
		{
			// On the first tick the core group moves out while still owned by Player3; the convoy
			// warning chatter is queued at the same moment.
			this.MoveToLocation("G_player1_Core", "L_dest_1", MoveMode.EdgeWalk, null, -1);
			this.MissionChatter(Portrait.US_Commander, "The allied convoy starting soon. We must defend the convoy!", 0.00f, 2.00f, MissionVoiceMode.Normal);
		}

		if (missionTimerSec == 9)
		{
			this.MissionChatter(Portrait.US_Commander, "Our armies arrived!", 0.00f, 2.00f, MissionVoiceMode.Normal);
			// Hands the core group to Player1 and only then re-enables defeat, so losses suffered
			// before tick 9 cannot end the game.
			this.SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
			MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = true;
			ChangeToNextWeather(20);
		}

		if (missionTimerSec == 12)
		{
			// Obj2 must exist before tick 20, because its first assault is keyed to exactly that
			// value.
			this.CreateObjective<ralrera_testmap_Obj2>("ralrera_testmap_Obj2");
		}
	}

	/// <summary>
	/// Obj1 is not created on a tick but when the tick-1 chatter finishes; the comparison uses the
	/// full chatter text, so the string here must stay identical to the one passed at tick 1.
	/// </summary>
	internal override void OnChatterEnded()
	{
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "The allied convoy starting soon. We must defend the convoy!")
		{
			this.CreateObjective<ralrera_testmap_Obj1>("ralrera_testmap_Obj1");
		}
	}	
}

[System.Serializable]
public class ralrera_testmap_Obj1 : ObjectiveLogic
{
	/// <summary>
	/// Typed handle to the mission, used for the shared counters and the convoy prototype.
	/// </summary>
	ralrera_testmap m;

	public override void OnStart()
	{
		m = (ralrera_testmap)MonoBehaviourSingleton<Mission>.instance;
	}

	/// <summary>
	/// Spawns one wave of five convoy units on each qualifying tick until convoyWaveCountMax waves
	/// exist, so 100 units under the default values.
	/// </summary>
	public override void OnServerUpdate()
	{
		if ((m.serverFrameCount % 20) != 0)
		{
			return;
		}

		// With a delay of 45, waves appear at ticks 45, 90, and so on; the 20th wave appears at
		// tick 900 and the count cap then stops any further spawns.
		if ((m.missionTimerSec % m.convoySpawnDelay) == 0 && m.convoyWaveCount < m.convoyWaveCountMax)
		{
			m.convoyWaveCount++;

			for (int i = 1; i <= 5; i++)
			{
				m.convoyUnitCount++;

				// Builds the five start location names L_convoy_start_1 through L_convoy_start_5,
				// one unit per location.
				string locationName = "L_convoy_start_" + i;

				SetUnitGroup(CreateUnit(m.convoyUnit, locationName, PlayerId.Player3), "G_convoy1");

				// The objective text arguments are: total units (100), arrivals required (70),
				// units destroyed so far and units arrived so far.
				UpdateObjectiveText("su01_obj01", new object[]{(m.convoyWaveCountMax * 5), ((m.convoyWaveCountMax * 5) - m.convoyDestroyableCount), m.convoyDestroyed, m.convoyArrived});
				
			}

			// StartConvoyOnPath is called only for the first wave; units from later waves are only
			// added to group G_convoy1.
			if (m.convoyWaveCount == 1)
			{
				m.StartConvoyOnPath("G_convoy1", "Convoy_Path", 7.0f, MoveMode.EdgeWalk, ConvoyOptions.None, OnConvoyReachedDestination);
			}

			Debug.Log("CONVOY WAVE " + m.convoyWaveCount);
		}
	}

	/// <summary>
	/// Path-completion callback for convoy units: it counts the unit as arrived, removes it from
	/// the map and refreshes the text before testing for success.
	/// </summary>
	private void OnConvoyReachedDestination(ServerUnit unit, UnitCommand cmd)
	{
		m.convoyArrived++;
		RemoveUnit(unit);

		UpdateObjectiveText("su01_obj01", new object[]{(m.convoyWaveCountMax * 5), ((m.convoyWaveCountMax * 5) - m.convoyDestroyableCount), m.convoyDestroyed, m.convoyArrived});

		// Success needs exactly 70 arrivals under the default values. Arrivals counted through
		// L_convoy_end_short run the same check.
		if (m.convoyArrived == (m.convoyWaveCountMax * 5) - m.convoyDestroyableCount)
		{
			// The test is an exact equality, so success fires once, on the arrival that brings the
			// count to the required number.
			SetObjectiveSuccess();
		}
	}

	/// <summary>
	/// Counts only units built from the convoy prototype, wherever they die.
	/// </summary>
	public override void OnUnitDied(ServerUnit unit)
	{
		if (unit.prototype == m.convoyUnit)
		{
			m.convoyDestroyed++;
			UpdateObjectiveText("su01_obj01", new object[]{(m.convoyWaveCountMax * 5), ((m.convoyWaveCountMax * 5) - m.convoyDestroyableCount), m.convoyDestroyed, m.convoyArrived});
		
			// The comparison uses greater-than, so 30 losses are tolerated and the 31st loss fails
			// the objective and ends the mission in defeat.
			if (m.convoyDestroyed > m.convoyDestroyableCount)
			{
				SetObjectiveFailed();
				Defeat();
			}
		}
	}

	/// <summary>
	/// Second arrival point: any G_convoy1 unit entering L_convoy_end_short is counted as arrived
	/// and removed. Obj2 deactivates this location once all four assaults have been beaten.
	/// </summary>
	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (locationName == "L_convoy_end_short")
		{
			if (unit.unitGroup.name == "G_convoy1")
			{
				m.convoyArrived++;
				RemoveUnit(unit);

				UpdateObjectiveText("su01_obj01", new object[]{(m.convoyWaveCountMax * 5), ((m.convoyWaveCountMax * 5) - m.convoyDestroyableCount), m.convoyDestroyed, m.convoyArrived});

				if (m.convoyArrived == (m.convoyWaveCountMax * 5) - m.convoyDestroyableCount)
				{
					SetObjectiveSuccess();
				}
			}
		}
	}
}
	
[System.Serializable]
public class ralrera_testmap_Obj2 : ObjectiveLogic
{
	/// <summary>
	/// Typed handle to the mission, used for the tick counter, air support and weather.
	/// </summary>
	ralrera_testmap m;

	/// <summary>
	/// Counts the assaults that have started, from 1 to 4; OnUnitDied uses it to decide which
	/// anti-air redirect applies.
	/// </summary>
	private int waveCount = 0;
	/// <summary>
	/// Holds the three recon planes of the current assault; each later assault overwrites slots 0
	/// to 2.
	/// </summary>
	private ServerUnit[] reconPlanes = new ServerUnit[3];

	/// <summary>
	/// Counts the assault groups that have been wiped out; reaching 4 completes the stage.
	/// </summary>
	private int defendSuccess = 0;
	/// <summary>
	/// Defend markers for the three defence points; assault 4 reuses slot 1 at L_obj_2_def_2.
	/// </summary>
	private Marker[] markerObj2 = new Marker[3];

	public override void OnStart()
	{
		m = (ralrera_testmap)MonoBehaviourSingleton<Mission>.instance;
		Debug.Log(" - - OBJ 2 start - -");
	}

	/// <summary>
	/// Runs a fixed schedule of absolute ticks: assault 1 at tick 20, assault 2 at 120,
	/// reinforcements at 230, assault 3 at 250 and assault 4 at 330. Each assault is followed by
	/// recon flights 10 and 20 ticks later.
	/// </summary>
	public override void OnServerUpdate()
	{
		if ((m.serverFrameCount % 20) != 0)
		{
			return;
		}

		// Wave 1

		if (m.missionTimerSec == 20)
		{
			waveCount = waveCount + 1;
			Debug.Log("*** ENEMY WAVE 1 START ***");

			markerObj2[0] = this.objective.AddMarker("L_obj_2_def_1", MarkerType.Defend, MarkerSize.Large);

			this.MissionChatter(Portrait.US_Commander, "Hold the defender position. The German forces must not pass through!", 0.00f, 2.00f, MissionVoiceMode.Normal);

			this.ShowUnitGroup("G_p2Wave1", true);
			this.AttackMoveToLocation("G_p2Wave1", "L_obj_2_attack1", MoveMode.EdgeWalk);

			// Each recon flight first grants Player3 one recon aircraft and then calls it on a
			// location; the returned unit is kept so that its death can be detected.
			this.m.AddAirSupport(PlayerId.Player3, AircraftType.Recon, 1, 1);
			this.reconPlanes[0] = this.CallAirStrike(AircraftType.Recon, "L_obj_2_recon_1c", PlayerId.Player3);
		}

		if (m.missionTimerSec == 30)
		{
			this.m.AddAirSupport(PlayerId.Player3, AircraftType.Recon, 1, 1);
			this.reconPlanes[1] = this.CallAirStrike(AircraftType.Recon, "L_obj_2_recon_1b", PlayerId.Player3);
		}

		if (m.missionTimerSec == 40)
		{
			this.m.AddAirSupport(PlayerId.Player3, AircraftType.Recon, 1, 1);
			this.reconPlanes[2] = this.CallAirStrike(AircraftType.Recon, "L_obj_2_recon_1a", PlayerId.Player3);
		}

		// Wave 2

		if (m.missionTimerSec == 120)
		{
			waveCount = waveCount + 1;
			Debug.Log("*** ENEMY WAVE 2 START ***");

			markerObj2[1] = this.objective.AddMarker("L_obj_2_def_2", MarkerType.Defend, MarkerSize.Large);

			this.MissionChatter(Portrait.US_Commander, "Prepare! New German forces are approaching.", 0.00f, 2.00f, MissionVoiceMode.Normal);

			this.ShowUnitGroup("G_p2Wave2", true);
			// The AA group first appears here, with assault 2, and is later steered toward
			// whichever recon location is being flown.
			this.ShowUnitGroup("G_p2Wave2AA", true);
			this.AttackMoveToLocation("G_p2Wave2", "L_obj_2_attack2", MoveMode.EdgeWalk);
			this.AttackMoveToLocation("G_p2Wave2AA", "L_obj_2_recon_2c", MoveMode.EdgeWalk);

			this.m.AddAirSupport(PlayerId.Player3, AircraftType.Recon, 1, 1);
			this.reconPlanes[0] = this.CallAirStrike(AircraftType.Recon, "L_obj_2_recon_2c", PlayerId.Player3);
		}

		if (m.missionTimerSec == 130)
		{
			this.m.AddAirSupport(PlayerId.Player3, AircraftType.Recon, 1, 1);
			this.reconPlanes[1] = this.CallAirStrike(AircraftType.Recon, "L_obj_2_recon_2b", PlayerId.Player3);
		}

		if (m.missionTimerSec == 140)
		{
			this.m.AddAirSupport(PlayerId.Player3, AircraftType.Recon, 1, 1);
			this.reconPlanes[2] = this.CallAirStrike(AircraftType.Recon, "L_obj_2_recon_2a", PlayerId.Player3);
		}

		// Wave 3

		if (m.missionTimerSec == 250)
		{
			waveCount = waveCount + 1;
			Debug.Log("*** ENEMY WAVE 3 START ***");

			markerObj2[2] = this.objective.AddMarker("L_obj_2_def_3", MarkerType.Defend, MarkerSize.Large);
	
			this.MissionChatter(Portrait.US_Commander, "Prepare! Another German forces are approaching.", 0.00f, 2.00f, MissionVoiceMode.Normal);

			this.ShowUnitGroup("G_p2Wave3", true);
			this.AttackMoveToLocation("G_p2Wave3", "L_obj_2_attack3", MoveMode.EdgeWalk);
			this.AttackMoveToLocation("G_p2Wave2AA", "L_obj_2_recon_3b");

			this.m.AddAirSupport(PlayerId.Player3, AircraftType.Recon, 1, 1);
			this.reconPlanes[0] = this.CallAirStrike(AircraftType.Recon, "L_obj_2_recon_3c", PlayerId.Player3);
		}

		if (m.missionTimerSec == 260)
		{
			this.m.AddAirSupport(PlayerId.Player3, AircraftType.Recon, 1, 1);
			this.reconPlanes[1] = this.CallAirStrike(AircraftType.Recon, "L_obj_2_recon_3b", PlayerId.Player3);
		}

		if (m.missionTimerSec == 270)
		{
			this.m.AddAirSupport(PlayerId.Player3, AircraftType.Recon, 1, 1);
			this.reconPlanes[2] = this.CallAirStrike(AircraftType.Recon, "L_obj_2_recon_3a", PlayerId.Player3);
		}

		// Reinf1

		if (m.missionTimerSec == 230)
		{
			Debug.Log("* * * Reinf1 START * * * \n");
			this.ShowUnitGroup("G_p1Reinf1", true);
			this.MoveToLocation("G_p1Reinf1", "L_obj_2reinf1", MoveMode.EdgeWalk, null, -1);
			this.MissionChatter(Portrait.US_Commander, "Reinforcement units on the way", 0.00f, 2.00f, MissionVoiceMode.Normal);
		}
 
		// Wave 4

		if (m.missionTimerSec == 330)
		{
			waveCount = waveCount + 1;

			markerObj2[1] = this.objective.AddMarker("L_obj_2_def_2", MarkerType.Defend, MarkerSize.Large);

			this.MissionChatter(Portrait.US_Commander, "Another German forces are approaching.", 0.00f, 2.00f, MissionVoiceMode.Normal);

			this.ShowUnitGroup("G_p2Wave4", true);
			this.AttackMoveToLocation("G_p2Wave4", "L_obj_2_attack2", MoveMode.EdgeWalk);
			this.AttackMoveToLocation("G_p2Wave2AA", "L_obj_2_recon_2b");

			this.m.AddAirSupport(PlayerId.Player3, AircraftType.Recon, 1, 1);
			this.reconPlanes[0] = this.CallAirStrike(AircraftType.Recon, "L_obj_2_recon_2c", PlayerId.Player3);
		}

		if (m.missionTimerSec == 340)
		{
			this.m.AddAirSupport(PlayerId.Player3, AircraftType.Recon, 1, 1);
			this.reconPlanes[1] = this.CallAirStrike(AircraftType.Recon, "L_obj_2_recon_2b", PlayerId.Player3);
		}

		if (m.missionTimerSec == 350)
		{
			this.m.AddAirSupport(PlayerId.Player3, AircraftType.Recon, 1, 1);
			this.reconPlanes[2] = this.CallAirStrike(AircraftType.Recon, "L_obj_2_recon_2a", PlayerId.Player3);
		}

		// Both artillery flags are written only by Obj3's group-wipe handler.
		if (m.destroyedArtillery[0] && m.destroyedArtillery[1])
		{
			this.SetObjectiveSuccess();
			this.DestroyObjective();
		}
	}

	/// <summary>
	/// Hands reinforcement group 1 to Player1 once it reaches its rally point while still owned by
	/// Player3; the location is then disabled so the handover happens once.
	/// </summary>
	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (locationName == "L_obj_2reinf1" && unit.state.player == PlayerId.Player3 && unit.unitGroup.name == "G_p1Reinf1")
		{
			this.SetPlayerForUnitGroup("G_p1Reinf1", PlayerId.Player1);
			this.DisableLocation("L_obj_2reinf1");
			this.MissionChatter(Portrait.US_Commander, "Reinforcement units arrived!", 0.00f, 2.00f, MissionVoiceMode.Normal);
		}
	}

	/// <summary>
	/// Moves the AA group to a different recon location when a tracked plane dies. With waveCount
	/// at 2 this applies to slot 0; with waveCount at 4 it applies to slots 1 and 2.
	/// </summary>
	public override void OnUnitDied(ServerUnit diedUnit)
	{
		if (this.waveCount == 2 && diedUnit == this.reconPlanes[0])
		{
			this.AttackMoveToLocation("G_p2Wave2AA", "L_obj_2_recon_2b");
		}

		if (this.waveCount == 4 && diedUnit == this.reconPlanes[1])
		{
			this.AttackMoveToLocation("G_p2Wave2AA", "L_obj_2_recon_2a");
		}
		
		if (this.waveCount == 4 && diedUnit == this.reconPlanes[2])
		{	
			this.AttackMoveToLocation("G_p2Wave2AA", "L_obj_2_recon_2c");
		}
	}
	
	/// <summary>
	/// Each of the four assault groups removes its defend marker and adds 1 to defendSuccess when
	/// it is wiped out. The early return at 4 stops further wipes from repeating the completion
	/// steps.
	/// </summary>
	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup) 
	{ 
		if (this.defendSuccess == 4) 
		{
			return;
		}

		if (wipedGroup.name == "G_p2Wave1") 
		{ 
			this.markerObj2[0].Destroy(); 
			defendSuccess++; 
		}

		if (wipedGroup.name == "G_p2Wave2") 
		{ 
			this.markerObj2[1].Destroy(); 
			defendSuccess++; 
		}

		if (wipedGroup.name == "G_p2Wave3") 
		{ 
			this.markerObj2[2].Destroy(); 
			defendSuccess++; 
		}

		if (wipedGroup.name == "G_p2Wave4") 
		{ 
			// Assault 4 shares marker slot 1 with assault 2, because both defend L_obj_2_def_2.
			this.markerObj2[1].Destroy(); 
			defendSuccess++; 
		}

		if (this.defendSuccess == 4) 
		{
			IncreaseLevelLimits();
			this.m.ChangeToNextWeather(20);
			// Turning off L_convoy_end_short means that later convoy arrivals are counted only
			// through the path-completion callback in Obj1.
			this.GetLocation("L_convoy_end_short").activeLocation = false;
			this.MissionChatter(Portrait.US_Commander, "Good job! But now the convoy is under attack by the enemy artilleries. We should destroy the 2 artilleries!", 0.00f, 2.00f, MissionVoiceMode.Normal);
			this.ShowUnitGroup("G_p1Reinf2", true);
			this.MoveToLocation("G_p1Reinf2", "L_obj_2reinf2", MoveMode.EdgeWalk, null, -1);
			SetObjectiveSuccess();
		}
	}

	/// <summary>
	/// Obj3 starts when the completion chatter finishes, matched by its full text. Reinforcement
	/// group 2 is handed to Player1 at that moment, wherever it has reached, and this objective
	/// then removes itself.
	/// </summary>
	public override void OnChatterEnded()
	{
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "Good job! But now the convoy is under attack by the enemy artilleries. We should destroy the 2 artilleries!")
		{
			this.SetPlayerForUnitGroup("G_p1Reinf2", PlayerId.Player1);
			this.DisableLocation("L_obj_2reinf2");

			this.CreateObjective<ralrera_testmap_Obj3>("ralrera_testmap_Obj3");
			DestroyObjective();
		}
	}
}

[System.Serializable]
public class ralrera_testmap_Obj3 : ObjectiveLogic
{
	ralrera_testmap m;

	/// <summary>
	/// Truck that tows GE_105mm_artillery_1; it is unhitched when it reaches the pontoon location.
	/// </summary>
	private ServerUnit unitTransporterToTow;

	private ServerUnit artillery1;
	private ServerUnit artillery2;
	private ServerUnit unitTowed;

	/// <summary>
	/// Counts this stage's own ticks from its first update; it drives the weather changes
	/// independently of missionTimerSec.
	/// </summary>
	private int weatherTimer = 0;

	/// <summary>
	/// Marker slots: 0 and 1 attack the two artillery sites, 2 marks the pontoon trigger and 3
	/// marks the ford.
	/// </summary>
	private Marker[] markerObj3 = new Marker[4];

	/// <summary>
	/// Reveals the bridge, pontoon, artillery, forest and supply groups and garrisons both bunkers.
	/// It then marks the targets and links the tow truck to its gun.
	/// </summary>
	public override void OnStart()
	{
		m = (ralrera_testmap)MonoBehaviourSingleton<Mission>.instance;
		Debug.Log(" - - OBJ 3 start - -");

		// Show
		this.ShowUnitGroup("G_p2BridgeBunker1", true);
		this.ShowUnitGroup("G_p2BridgeBunker2", true);
		this.ShowUnitGroup("G_p2BridgeDefense", true);
		this.ShowUnitGroup("G_p2BridgeDefense_helper", true);
		this.ShowUnitGroup("G_p2_ponton_defenders", true);
		this.ShowUnitGroup("G_p2_ponton_defenders_helper", true);
		this.ShowUnitGroup("G_p2_artillery_to_convoy", true);
		this.ShowUnitGroup("G_p2_artillery_to_convoy_2", true);
		this.ShowUnitGroup("G_p2_artillery_def_1", true);
		this.ShowUnitGroup("G_p2_artillery_def_2", true);
		this.ShowUnitGroup("G_p2_forest", true);
		this.ShowUnitGroup("G_p2_forest_2", true);
		this.ShowUnitGroup("G_supply", true);
		this.ShowUnitGroup("G_p2_towed_artillery_1", true);
		this.ShowUnitGroup("G_supply_2", true);

		// Units spawn to bunker
		this.TeleportGroupInUnit("G_p2BridgeBunker1", GetUnitByName("Bunker2a"));
		this.TeleportGroupInUnit("G_p2BridgeBunker2", GetUnitByName("Bunker2b"));

		this.unitTransporterToTow = GetUnitByName("GE_transport_artillery_1");

		this.markerObj3[0] = this.objective.AddMarker("L_obj_3_artillery_1", MarkerType.Attack, MarkerSize.Large);
		this.markerObj3[1] = this.objective.AddMarker("L_obj_3_artillery_2", MarkerType.Attack, MarkerSize.Large);
		this.markerObj3[2] = this.objective.AddMarker("L_obj_3_ponton_artillery_trigger", MarkerType.Examine, MarkerSize.Large);
		this.markerObj3[3] = this.objective.AddMarker("L_obj_3_ford", MarkerType.Examine, MarkerSize.Large);

		artillery1 = GetUnitByName("GE_173mm_K18_1");
		artillery2 = GetUnitByName("GE_173mm_K18_2");
		unitTransporterToTow = GetUnitByName("GE_transport_artillery_1");
		unitTowed = GetUnitByName("GE_105mm_artillery_1");

		// Hitch is; 1)main unit 2) unit beign towed
		Hitch(unitTransporterToTow, unitTowed, HitchOptions.None);
	}

	/// <summary>
	/// Checks for victory on every tick and steps the weather at stage ticks 60, 70, 80 and 100.
	/// </summary>
	public override void OnServerUpdate()
	{
		if ((m.serverFrameCount % 20) != 0)
		{
			return;
		}

		weatherTimer++;

		if (m.destroyedArtillery[0] && m.destroyedArtillery[1])
		{
			this.SetObjectiveSuccess();
			// Mission victory comes from this branch, which needs both artillery groups to be
			// wiped out.
			MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
			this.DestroyObjective();
		}

		if (weatherTimer == 60)
		{
			m.ChangeToNextWeather(5);
		}

		if (weatherTimer == 70)
		{
			m.ChangeToNextWeather(5);
		}

		if (weatherTimer == 80)
		{
			m.ChangeToNextWeather(25);
		}

		if (weatherTimer == 100)
		{
			m.ChangeToNextWeather(30);
		}
	}

	/// <summary>
	/// Wiping out either artillery group sets its shared flag, disables that gun's target trigger
	/// so it can no longer be ordered to fire, and removes its attack marker.
	/// </summary>
	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup) 
	{ 
		if (wipedGroup.name == "G_p2_artillery_to_convoy") 
		{ 
			m.destroyedArtillery[0] = true; 
			this.DisableLocation("L_obj_3_artillery_1_target_trigger"); 
			this.markerObj3[0].Destroy();
		}

		if (wipedGroup.name == "G_p2_artillery_to_convoy_2") 
		{ 
			m.destroyedArtillery[1] = true; 
			this.DisableLocation("L_obj_3_artillery_2_target_trigger"); 
			this.markerObj3[1].Destroy();
		}
	}

	/// <summary>
	/// Handles the scripted location events: the pontoon gun ambush, the one-shot artillery
	/// barrages and the ford marker.
	/// </summary>
	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		// Only a Player1 unit starts the pontoon ambush, which sends the towed-gun group to
		// L_obj_3_ponton_artillery; the trigger is then disabled so the order is issued once.
		if (locationName == "L_obj_3_ponton_artillery_trigger" && unit.state.player == PlayerId.Player1)
		{
			Debug.Log("* * * PONTON ARTILLERY TRIGGER * * * \n");
			this.markerObj3[2].Destroy();
			this.MoveToLocation("G_p2_towed_artillery_1", "L_obj_3_ponton_artillery", MoveMode.Normal);
			this.DisableLocation("L_obj_3_ponton_artillery_trigger");
		}

		// When the tow truck itself reaches the pontoon location, it drops the gun and the group
		// moves on to L_obj_3_ponton_artillery_goway.
		if (locationName == "L_obj_3_ponton_artillery" && unit.name == "GE_transport_artillery_1" )
		{
			this.UnHitch(unitTransporterToTow);
			this.MoveToLocation("G_p2_towed_artillery_1", "L_obj_3_ponton_artillery_goway", MoveMode.Normal);
			this.DisableLocation("L_obj_3_ponton_artillery");
		}
	
		// Any unit entering the trigger, regardless of its owner, makes the living gun shell that
		// same location. Disabling the trigger afterwards limits each gun to one barrage order.
		if (locationName == "L_obj_3_artillery_1_target_trigger" && !m.destroyedArtillery[0] && artillery1.IsAlive())
		{
			this.AttackGroundToLocation(this.GetUnitByName("GE_173mm_K18_1"), "L_obj_3_artillery_1_target_trigger");	
			DisableLocation("L_obj_3_artillery_1_target_trigger");
		}

		if (locationName == "L_obj_3_artillery_2_target_trigger" && !m.destroyedArtillery[1] && artillery2.IsAlive())
		{
			this.AttackGroundToLocation(this.GetUnitByName("GE_173mm_K18_2"), "L_obj_3_artillery_2_target_trigger");	
			DisableLocation("L_obj_3_artillery_2_target_trigger");
		}

		// Reaching the ford with a Player1 unit only clears its examine marker; it has no effect
		// on success.
		if (locationName == "L_obj_3_ford" && unit.state.player == PlayerId.Player1)
		{
			DisableLocation("L_obj_3_ford");
			this.markerObj3[3].Destroy();
		}
	}
}
