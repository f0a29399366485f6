/*
 * Sets up mission GE07. OnStart assigns teams, nations, countries and air support for seven player
 * slots, hides the groups that later objectives release, and derives the convoy survival
 * threshold. OnServerUpdate keeps the frame counter and mission-second timer that objective
 * classes read through the mission instance. When the timer reaches startDelay, the opening
 * chatter plays, and its end creates GE07_Obj1. The mission also defeats the player on loss of the
 * HQ group before obj4started, and hands arriving reinforcement groups to Player1.
 */
using UnityEngine;

public class GE07 : Mission
{
	internal override void OnStart()
	{
		year = 1944;
		month = 8;
		secondStarThreshold = 28100;
		thirdStarThreshold = 32000;
		// The opening chatter waits 3 seconds past the title delay.
		startDelay = MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 3UL;
		// Players 1 and 3-6 form German Team1, and Players 2 and 7 form Allied Team2.
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player4, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player5, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player6, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player7, TeamId.Team2);
		SetPlayerNation(PlayerId.Player1, Nation.German);
		SetPlayerNation(PlayerId.Player2, Nation.Allied);
		SetPlayerNation(PlayerId.Player3, Nation.German);
		SetPlayerNation(PlayerId.Player4, Nation.German);
		SetPlayerNation(PlayerId.Player5, Nation.German);
		SetPlayerNation(PlayerId.Player6, Nation.German);
		SetPlayerNation(PlayerId.Player7, Nation.Allied);
		SetPlayerCountry(PlayerId.Player2, Country.UnitedStates);
		SetPlayerCountry(PlayerId.Player7, Country.GreatBritain);
		SetAirSupport(PlayerId.Player2, AircraftType.TacBomber, 20, 20);
		SetAirSupport(PlayerId.Player4, AircraftType.Recon, 10, 10);
		SetAirSupport(PlayerId.Player5, AircraftType.Recon, 10, 10);
		SetAirSupport(PlayerId.Player6, AircraftType.Recon, 10, 10);
		// GE07_Obj2 later reveals G_2ndPzDiv and G_reinf1.
		ShowUnitGroup("G_2ndPzDiv", false);
		ShowUnitGroup("G_c_attack1", false);
		ShowUnitGroup("G_c_attack2", false);
		ShowUnitGroup("G_c_attack3", false);
		ShowUnitGroup("G_c_attack4", false);
		ShowUnitGroup("G_c_attack5", false);
		ShowUnitGroup("G_c_attack6", false);
		ShowUnitGroup("G_reinf1", false);
		ShowUnitGroup("G_reinf2", false);
		ShowUnitGroup("G_trapped1", false);
		ShowUnitGroup("G_trapped2", false);
		ShowUnitGroup("G_dummy1", false);
		ShowUnitGroup("G_dummy2", false);
		ShowUnitGroup("G_dummy3", false);
		ShowUnitGroup("G_dummy4", false);
		ShowUnitGroup("G_dummy5", false);
		ShowUnitGroup("G_dummy6", false);
		ShowUnitGroup("G_dummy7", false);
		// The convoy size is the total length of the three prototype arrays.
		this.convoyMembers = this.convoy1prototype.Length + this.convoy2prototype.Length + this.convoy3prototype.Length;
		if (GetCurrentChallenge() == ChallengeType.First)
		{
			// Integer division rounds the threshold down. For 25 members, the First challenge
			// needs 25/10*9 = 2*9 = 18, not 22, and other challenges need 25/2 = 12.
			this.mustSurviveNumber = this.convoyMembers / 10 * 9;
		}
		else
		{
			this.mustSurviveNumber = this.convoyMembers / 2;
		}
	}

	internal override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		// Losing the HQ group is fatal only until obj4started is set.
		if (!this.obj4started && wipedGroup.name == "G_p1_HQ")
		{
			Defeat();
		}
	}

	protected override void OnServerUpdate()
	{
		// The counter is reset to 0 on every 20th frame as the second advances, so objectives
		// testing serverFrameCount % 20 == 0 act once per mission second; before the first update
		// it is also 0.
		this.serverFrameCount += 1UL;
		if (this.serverFrameCount % 20UL == 0UL)
		{
			this.serverFrameCount = 0UL;
			this.missionTimerSec += 1UL;
			// Equality makes this fire exactly once, on the tick that reaches startDelay.
			if (this.missionTimerSec == this.startDelay)
			{
				this.startState = 1;
				MissionChatter(Portrait.GE_Commander, "ge07_cmdr01", 0f, 2f, MissionVoiceMode.Normal);
			}
		}
	}

	internal override void OnChatterEnded()
	{
		// Only the first chatter end after the opening line creates Obj1; once startState is 2,
		// later chatter ends are ignored here.
		if (this.startState == 1)
		{
			this.startState = 2;
			this.CreateObjective<GE07_Obj1>("ge07_obj01_1", new object[0]);
		}
	}

	internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		// Each reinforcement location is disabled on first arrival, so the handover to Player1 and
		// its announcement happen once per group.
		if (unit.unitGroup && unit.unitGroup.name == "G_reinf1" && locationName == "L_reinf1_dest")
		{
			DisableLocation("L_reinf1_dest");
			SetPlayerForUnitGroup("G_reinf1", PlayerId.Player1);
			SendMinimapWarning(MinimapWarningType.Reinforcement, "L_reinf1_dest");
			MissionChatter(Portrait.GE_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
		}
		if (unit.unitGroup && unit.unitGroup.name == "G_reinf2" && locationName == "L_reinf2_dest")
		{
			DisableLocation("L_reinf2_dest");
			SetPlayerForUnitGroup("G_reinf2", PlayerId.Player1);
			SendMinimapWarning(MinimapWarningType.Reinforcement, "L_reinf2_dest");
			MissionChatter(Portrait.GE_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
		}
	}

	public UnitPrototype[] convoy1prototype;

	public UnitPrototype[] convoy2prototype;

	public UnitPrototype[] convoy3prototype;

	public UnitPrototype gbChurchill;

	public UnitPrototype gbFirefly;

	public UnitPrototype gbCromwell;

	public UnitPrototype gbHalftrack;

	public UnitPrototype gbMg;

	public UnitPrototype gbRifle;

	public UnitPrototype gbSmg;

	public UnitPrototype geSniper;

	public UnitPrototype usJackson;

	public UnitPrototype usHellcat;

	public UnitPrototype usSherman;

	public UnitPrototype usHalftrack;

	public UnitPrototype usMg;

	public UnitPrototype usRifle;

	public UnitPrototype usSmg;

	public UnitPrototype usSniper;

	public UnitPrototype gePz4G;

	public UnitPrototype geStug3G;

	public UnitPrototype geJagdPz;

	public UnitPrototype geHalftrack;

	public UnitPrototype geMg;

	public UnitPrototype geRifle;

	public UnitPrototype geConvoyTruck;

	internal ulong serverFrameCount;

	internal ulong missionTimerSec;

	internal bool atLeastOneEscaped;

	internal int convoyMembers;

	internal int mustSurviveNumber;

	/// <summary>
	/// convoyTruckDied and convoyTruckSaved are passed, with the survival figures, into GE07_Obj3
	/// when it is created.
	/// </summary>
	internal int convoyTruckSaved;

	internal int convoyTruckDied;

	internal bool obj4started;

	internal int convoyTruckAlive;

	private ulong startDelay;

	/// <summary>
	/// 0 before the start delay, 1 while the opening chatter plays, and 2 after Obj1 is created.
	/// </summary>
	private int startState;
}
