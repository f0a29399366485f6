/*
 * Tracks which of 61 achievements are unlocked, in an array indexed by AchievementID, and updates
 * it from game events. OnUnitDied counts enemy deaths and flags a deferred check, which Update
 * runs at most once per 30 seconds of unscaled time. OnCampaignMissionCompleted copies star,
 * mission and commander totals from PlayerProfile into fields, then tests each locked achievement
 * against them, against StatisticsSystem badge counts and against the active CampaignPack.
 * OnMultiplayerMissionCompleted unlocks the skirmish achievement. Each of these paths ends in
 * CheckMasterAchievement, which unlocks the first entry once 25 of the first 26 entries are
 * unlocked. Initialize must run first: Update and the event handlers do nothing until the
 * initialized flag is set, and the lookups assume the array is filled.
 */
using UnityEngine;

internal class AchievementSystem : MetaGameSingleton<AchievementSystem>
{
	/// <summary>
	/// The underlying values 0..60 double as array indices, because InitializeAchievements creates
	/// entry i with id (AchievementID)i. This order therefore fixes the array layout and which
	/// entries GetNumberOfUnlockedBaseGameAchievements counts: the first 26,
	/// CompleteAllOtherAchievements through Destroy1000Units. COUNT equals 61, the size and loop
	/// bound written out below, so the two must stay in step.
	/// </summary>
	internal enum AchievementID
	{
		CompleteAllOtherAchievements,
		Earn28StarsInTheGermanCampaign,
		Earn28StarsInTheSovietCampaign,
		Earn28StarsInTheAlliedCampaign,
		CompleteTheGermanCampaign,
		CompleteTheSovietCampaign,
		CompleteTheAlliedCampaign,
		SteelWallX10OnASingleMission,
		TankHunterX10OnASingleMission,
		BackstabberX10OnASingleMission,
		PillagerX10OnASingleMission,
		DeadeyeX10OnASingleMission,
		CombatMedicX10OnASingleMission,
		WinASkirmishBattle,
		Complete5MissionsWithAnInfantryCommander,
		Complete5MissionsWithATankCommander,
		Complete5MissionsWithASupportCommander,
		Complete21MissionsWithAnInfantryCommander,
		Complete21MissionsWithATankCommander,
		Complete21MissionsWithASupportCommander,
		Collect25BadgesOnASingleMission,
		Complete1CampaignMission,
		Complete1CampaignMissionChallange,
		Complete1CampaignMissionFor3Stars,
		Destroy10000Units,
		Destroy1000Units,
		LastStand,
		ExtractionPoint,
		Encirclement,
		RelentlessAssault,
		Historian,
		HeroOfDunkirk,
		AlphaUrsaeMinoris,
		ArcticTrip,
		NordicDefiance,
		WinterMarch,
		Grounded,
		PainAndSuffering,
		FinalCountdown,
		HungrySnipers,
		TrueHunters,
		Scavenger,
		HowlsOfSirocco,
		WhenDustSettles,
		AfricaCorps,
		DesertRats,
		NoFlyBoys,
		AngryStings,
		FreeLootDenied,
		StandingAlone,
		EliteArmy,
		NoIronbirds,
		SemperFidelis,
		NeverSurrender,
		FinalTour,
		DavidAgainstGoliath,
		FieldCommand,
		FleetCommand,
		AuxiliaryCommand,
		JungleWarfare,
		PushingToTheLimit,
		COUNT
	}

	/// <summary>
	/// Each of these 36 names matches an int field of this class with the same name.
	/// </summary>
	internal enum StatsID
	{
		starsEarnedInTheGermanCampaign,
		starsEarnedInTheSovietCampaign,
		starsEarnedInTheAlliedCampaign,
		missionsCompletedInTheGermanCampaign,
		missionsCompletedInTheSovietCampaign,
		missionsCompletedInTheAlliedCampaign,
		missionsCompletedWithInfantryCommander,
		missionsCompletedWithTankCommander,
		missionsCompletedWithSupportCommander,
		unitsDestroyed,
		achievementsCompleted,
		addon1StarsEarnedInTheGermanCampaign,
		addon1StarsEarnedInTheAlliedCampaign,
		addon1MissionsCompletedInTheGermanCampaign,
		addon1MissionsCompletedInTheAlliedCampaign,
		addon3StarsEarnedInTheFinnishCampaign,
		addon3StarsEarnedInTheSovietCampaign,
		addon3MissionsCompletedInTheFinnishCampaign,
		addon3MissionsCompletedOnNormalInTheFinnishCampaign,
		addon3MissionsCompletedInTheSovietCampaign,
		addon3MissionsCompletedOnNormalInTheSovietCampaign,
		addon4StarsEarnedInTheAxisCampaign,
		addon4StarsEarnedInTheAlliedCampaign,
		addon4MissionsCompletedInTheAxisCampaign,
		addon4MissionsCompletedOnNormalInTheAxisCampaign,
		addon4MissionsCompletedInTheAlliedCampaign,
		addon4MissionsCompletedOnNormalInTheAlliedCampaign,
		addon2StarsEarnedInTheUSCampaign,
		addon2StarsEarnedInTheJapanieseCampaign,
		addon2MissionsCompletedInTheUSCampaign,
		addon2MissionsCompletedInTheJapanieseCampaign,
		addon2MissionsCompletedWithInfantryCommander,
		addon2MissionsCompletedWithTankCommander,
		addon2MissionsCompletedWithSupportCommander,
		addon2ChallangeMissionsCompletedInTheUSCampaign,
		addon2ChallangeMissionsCompletedInTheJapanieseCampaign,
		COUNT
	}

	/// <summary>
	/// A mutable record for one achievement; the unlock logic here only ever changes achieved, and
	/// only from false to true.
	/// </summary>
	internal class Achievement
	{
		public AchievementID id;

		public string name;

		public string description;

		public bool achieved;

		/// <summary>
		/// Used by InitializeAchievements, so every entry it creates has an empty name and
		/// description.
		/// </summary>
		public Achievement(AchievementID achievementID)
		{
			id = achievementID;
			name = string.Empty;
			description = string.Empty;
			achieved = false;
		}

		public Achievement(AchievementID achievementID, string name, string desc)
		{
			id = achievementID;
			this.name = name;
			description = desc;
			achieved = false;
		}
	}

	/// <summary>
	/// Set only by Initialize; it gates OnAwake's rebuild, Update and every event handler.
	/// </summary>
	internal bool initialized;

	/// <summary>
	/// Snapshot counters, one per StatsID name. OnCampaignMissionCompleted overwrites all of them
	/// except unitsDestroyed and achievementsCompleted with PlayerProfile totals on each call, so
	/// they hold profile totals rather than per-mission increments.
	/// </summary>
	internal int starsEarnedInTheGermanCampaign;

	internal int starsEarnedInTheSovietCampaign;

	internal int starsEarnedInTheAlliedCampaign;

	internal int missionsCompletedInTheGermanCampaign;

	internal int missionsCompletedInTheSovietCampaign;

	internal int missionsCompletedInTheAlliedCampaign;

	internal int missionsCompletedWithInfantryCommander;

	internal int missionsCompletedWithTankCommander;

	internal int missionsCompletedWithSupportCommander;

	/// <summary>
	/// Incremented only by OnUnitDied, once per enemy unit death, and copied into
	/// PlayerProfile.unitsDestroyed on each increment.
	/// </summary>
	internal int unitsDestroyed;

	/// <summary>
	/// The last count returned by GetNumberOfUnlockedBaseGameAchievements, cached so that
	/// CheckMasterAchievement re-evaluates only when that count changes.
	/// </summary>
	internal int achievementsCompleted;

	internal int addon1StarsEarnedInTheGermanCampaign;

	internal int addon1StarsEarnedInTheAlliedCampaign;

	internal int addon1MissionsCompletedInTheGermanCampaign;

	internal int addon1MissionsCompletedInTheAlliedCampaign;

	internal int addon3StarsEarnedInTheFinnishCampaign;

	internal int addon3StarsEarnedInTheSovietCampaign;

	internal int addon3MissionsCompletedInTheFinnishCampaign;

	internal int addon3MissionsCompletedOnNormalInTheFinnishCampaign;

	internal int addon3MissionsCompletedInTheSovietCampaign;

	internal int addon3MissionsCompletedOnNormalInTheSovietCampaign;

	internal int addon4StarsEarnedInTheAxisCampaign;

	internal int addon4StarsEarnedInTheAlliedCampaign;

	internal int addon4MissionsCompletedInTheAxisCampaign;

	internal int addon4MissionsCompletedOnNormalInTheAxisCampaign;

	internal int addon4MissionsCompletedInTheAlliedCampaign;

	internal int addon4MissionsCompletedOnNormalInTheAlliedCampaign;

	internal int addon2StarsEarnedInTheUSCampaign;

	internal int addon2StarsEarnedInTheJapanieseCampaign;

	internal int addon2MissionsCompletedInTheUSCampaign;

	internal int addon2MissionsCompletedInTheJapanieseCampaign;

	internal int addon2MissionsCompletedWithInfantryCommander;

	internal int addon2MissionsCompletedWithTankCommander;

	internal int addon2MissionsCompletedWithSupportCommander;

	internal int addon2ChallangeMissionsCompletedInTheUSCampaign;

	internal int addon2ChallangeMissionsCompletedInTheJapanieseCampaign;

	/// <summary>
	/// Minimum gap in seconds between kill-count checks; Update writes the same 30 out directly, so
	/// the two must change together.
	/// </summary>
	private const float unitsDestroyedUpdateInterval = 30f;

	/// <summary>
	/// The unscaledTime of the last kill-count check; it starts at 0, so the first check can run
	/// only after more than 30 seconds have passed.
	/// </summary>
	private float lastUnitsDestroyedUpdateTime;

	/// <summary>
	/// Set by OnUnitDied and cleared by Update after a check, so many kills inside one window
	/// collapse into a single check.
	/// </summary>
	private bool needUnitsDestroyedUpdate;

	/// <summary>
	/// One entry per AchievementID, filled by InitializeAchievements; the entries are null until
	/// then, and GetAchievement and the foreach loops would throw on reading them.
	/// </summary>
	internal Achievement[] achievements = new Achievement[61];

	/// <summary>
	/// Rebuilds the array with every achievement locked, but only when initialized is already true;
	/// before Initialize it leaves the entries null.
	/// </summary>
	protected override void OnAwake()
	{
		if (initialized)
		{
			InitializeAchievements();
		}
	}

	/// <summary>
	/// Fills the array before setting the flag, so no guarded method sees the flag while entries
	/// are still null. Calling it again resets every achievement to locked.
	/// </summary>
	internal void Initialize()
	{
		InitializeAchievements();
		initialized = true;
	}

	/// <summary>
	/// Runs the deferred kill check when a kill is pending and more than 30 seconds of unscaled
	/// time (which Time.timeScale does not slow, so pausing does not delay it) have passed.
	/// Example: with the last check at 100 s and a kill at 110 s, the check runs on the first
	/// Update after 130 s. With 999 kills GetPercent gives 99 and nothing unlocks; with 1000 it
	/// gives 100 and Destroy1000Units unlocks.
	/// </summary>
	private void Update()
	{
		if (initialized && needUnitsDestroyedUpdate && Time.unscaledTime > lastUnitsDestroyedUpdateTime + 30f)
		{
			RequireStatStore(true);
			UpdateAchievement(GetAchievement(AchievementID.Destroy1000Units), GetPercent(unitsDestroyed, 1000));
			UpdateAchievement(GetAchievement(AchievementID.Destroy10000Units), GetPercent(unitsDestroyed, 10000));
			// Kill unlocks can change the base-game count, so the master check follows them.
			CheckMasterAchievement();
			// The timestamp and flag are reset only after a check runs, so kills made during the
			// wait still set the flag for the next window.
			lastUnitsDestroyedUpdateTime = Time.unscaledTime;
			needUnitsDestroyedUpdate = false;
		}
	}

	/// <summary>
	/// Creates a fresh, locked Achievement for each index 0..60 with an id equal to its index,
	/// discarding any earlier unlock state.
	/// </summary>
	private void InitializeAchievements()
	{
		for (int i = 0; i < 61; i++)
		{
			achievements[i] = new Achievement((AchievementID)i);
		}
	}

	/// <summary>
	/// Only sets the flag; it does not look at the old value, and a null argument throws.
	/// </summary>
	internal void UnlockAchievement(Achievement achievement)
	{
		achievement.achieved = true;
	}

	/// <summary>
	/// Unlocks at 100 or more; lower percentages are discarded, so progress is recomputed from the
	/// counters on each call rather than stored.
	/// </summary>
	internal void UpdateAchievement(Achievement achievement, uint percent)
	{
		if (percent >= 100)
		{
			UnlockAchievement(achievement);
		}
	}

	internal void DebugFillAchievementUIData()
	{
	}

	private void RequireStatStore(bool frequent)
	{
	}

	/// <summary>
	/// ContextMenu adds a "Reset achievements" entry to this component's context menu in the Unity
	/// Inspector.
	/// </summary>
	[ContextMenu("Reset achievements")]
	internal void Reset()
	{
		if (!initialized)
		{
			return;
		}
	}

	/// <summary>
	/// Counts unlocked entries at indices 0..25 and stops at 26 even though the array is longer.
	/// Index 0 is CompleteAllOtherAchievements itself, so once it unlocks the count can reach 26.
	/// </summary>
	private int GetNumberOfUnlockedBaseGameAchievements()
	{
		int unlockedCount = 0;
		for (int i = 0; i < achievements.Length; i++)
		{
			if (i >= 26)
			{
				break;
			}
			if (achievements[i].achieved)
			{
				unlockedCount++;
			}
		}
		return unlockedCount;
	}

	/// <summary>
	/// Linear search by id. Because entry i has id i, it returns achievements[(int)id], and returns
	/// null only if no entry matches. Callers pass the result straight to UpdateAchievement.
	/// </summary>
	private Achievement GetAchievement(AchievementID id)
	{
		for (int i = 0; i < achievements.Length; i++)
		{
			if (achievements[i].id == id)
			{
				return achievements[i];
			}
		}
		return null;
	}

	/// <summary>
	/// attacker is not read. Only deaths of units whose player is not an ally of the local player
	/// count, and a unit that tests false is skipped. The achievement check itself is deferred to
	/// Update through the flag.
	/// </summary>
	internal void OnUnitDied(Unit attacker, Unit unit)
	{
		if (!initialized)
		{
			return;
		}
		if (unit && !MonoBehaviourSingleton<GameLogic>.instance.IsAlly(MonoBehaviourSingleton<GameLogic>.instance.localPlayer, unit.state.player))
		{
			unitsDestroyed++;
			MetaGameSingleton<PlayerProfile>.instance.unitsDestroyed = unitsDestroyed;
			needUnitsDestroyedUpdate = true;
		}
	}

	/// <summary>
	/// The main flow after a campaign mission. It first refreshes the snapshot counters from
	/// PlayerProfile, then reads the active CampaignPack, then evaluates each still-locked
	/// achievement. Unlocked achievements are skipped, so they are never re-evaluated.
	/// </summary>
	internal void OnCampaignMissionCompleted()
	{
		if (!initialized)
		{
			return;
		}
		starsEarnedInTheGermanCampaign = MetaGameSingleton<PlayerProfile>.instance.GetAvailableStars(Campaign.German);
		starsEarnedInTheSovietCampaign = MetaGameSingleton<PlayerProfile>.instance.GetAvailableStars(Campaign.Soviet);
		starsEarnedInTheAlliedCampaign = MetaGameSingleton<PlayerProfile>.instance.GetAvailableStars(Campaign.Allied);
		missionsCompletedInTheGermanCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInCampaign(Campaign.German);
		missionsCompletedInTheSovietCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInCampaign(Campaign.Soviet);
		missionsCompletedInTheAlliedCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInCampaign(Campaign.Allied);
		missionsCompletedWithInfantryCommander = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedWithGeneral(CampaignPack.BaseGame, GeneralType.Infantry);
		missionsCompletedWithTankCommander = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedWithGeneral(CampaignPack.BaseGame, GeneralType.Tank);
		missionsCompletedWithSupportCommander = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedWithGeneral(CampaignPack.BaseGame, GeneralType.Support);
		addon1StarsEarnedInTheGermanCampaign = MetaGameSingleton<PlayerProfile>.instance.GetAvailableStars(Campaign.DunkirkGerman);
		addon1StarsEarnedInTheAlliedCampaign = MetaGameSingleton<PlayerProfile>.instance.GetAvailableStars(Campaign.DunkirkAllied);
		// The Dunkirk mission counts are fetched with isChallange: true, so Historian counts
		// whatever those calls return, not the plain completion counts used for the base-game
		// campaigns.
		addon1MissionsCompletedInTheGermanCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInCampaign(Campaign.DunkirkGerman, isChallange: true);
		addon1MissionsCompletedInTheAlliedCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInCampaign(Campaign.DunkirkAllied, isChallange: true);
		addon3StarsEarnedInTheFinnishCampaign = MetaGameSingleton<PlayerProfile>.instance.GetAvailableStars(Campaign.FinlandFinn);
		addon3StarsEarnedInTheSovietCampaign = MetaGameSingleton<PlayerProfile>.instance.GetAvailableStars(Campaign.FinlandSoviet);
		// The Finland and Africa campaigns each get two counts: one with isChallange: true, which
		// feeds ArcticTrip and WhenDustSettles, and one without, which feeds the per-side
		// 3-mission achievements.
		addon3MissionsCompletedInTheFinnishCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInCampaign(Campaign.FinlandFinn, isChallange: true);
		addon3MissionsCompletedOnNormalInTheFinnishCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInCampaign(Campaign.FinlandFinn);
		addon3MissionsCompletedInTheSovietCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInCampaign(Campaign.FinlandSoviet, isChallange: true);
		addon3MissionsCompletedOnNormalInTheSovietCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInCampaign(Campaign.FinlandSoviet);
		addon4StarsEarnedInTheAxisCampaign = MetaGameSingleton<PlayerProfile>.instance.GetAvailableStars(Campaign.AfricaAxis);
		addon4StarsEarnedInTheAlliedCampaign = MetaGameSingleton<PlayerProfile>.instance.GetAvailableStars(Campaign.AfricaAllied);
		addon4MissionsCompletedInTheAxisCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInCampaign(Campaign.AfricaAxis, isChallange: true);
		addon4MissionsCompletedOnNormalInTheAxisCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInCampaign(Campaign.AfricaAxis);
		addon4MissionsCompletedInTheAlliedCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInCampaign(Campaign.AfricaAllied, isChallange: true);
		addon4MissionsCompletedOnNormalInTheAlliedCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInCampaign(Campaign.AfricaAllied);
		addon2StarsEarnedInTheUSCampaign = MetaGameSingleton<PlayerProfile>.instance.GetAvailableStars(Campaign.PacificUs);
		addon2StarsEarnedInTheJapanieseCampaign = MetaGameSingleton<PlayerProfile>.instance.GetAvailableStars(Campaign.PacificJapan);
		addon2MissionsCompletedInTheUSCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInCampaign(Campaign.PacificUs, isChallange: true);
		addon2MissionsCompletedInTheJapanieseCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedInCampaign(Campaign.PacificJapan, isChallange: true);
		addon2MissionsCompletedWithInfantryCommander = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedWithGeneral(CampaignPack.Addon2, GeneralType.Infantry);
		addon2MissionsCompletedWithTankCommander = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedWithGeneral(CampaignPack.Addon2, GeneralType.Tank);
		addon2MissionsCompletedWithSupportCommander = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfMissionsCompletedWithGeneral(CampaignPack.Addon2, GeneralType.Support);
		// Challenge totals for each Pacific campaign feed JungleWarfare and PushingToTheLimit,
		// which unlock at 3.
		addon2ChallangeMissionsCompletedInTheUSCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfChallangesCompleted(Campaign.PacificUs);
		addon2ChallangeMissionsCompletedInTheJapanieseCampaign = MetaGameSingleton<PlayerProfile>.instance.GetNumberOfChallangesCompleted(Campaign.PacificJapan);
		// At most one of these flags is true, since all compare the same campaignPack value.
		// Pack-gated achievements are evaluated only while their pack is active, so progress made
		// elsewhere is picked up on a later call with that pack active.
		bool baseGamePack = MetaGameSingleton<MetaGame>.instance.campaignPack == CampaignPack.BaseGame;
		bool addon1Pack = MetaGameSingleton<MetaGame>.instance.campaignPack == CampaignPack.Addon1;
		bool addon3Pack = MetaGameSingleton<MetaGame>.instance.campaignPack == CampaignPack.Addon3;
		bool addon4Pack = MetaGameSingleton<MetaGame>.instance.campaignPack == CampaignPack.Addon4;
		bool addon2Pack = MetaGameSingleton<MetaGame>.instance.campaignPack == CampaignPack.Addon2;
		foreach (Achievement achievement in achievements)
		{
			if (achievement.achieved)
			{
				continue;
			}
			switch (achievement.id)
			{
			// Star achievements use GetPercent(stars, 28): for example, 21 stars gives 75, and 28
			// or more gives 100 and unlocks.
			case AchievementID.Earn28StarsInTheGermanCampaign:
				if (baseGamePack)
				{
					UpdateAchievement(achievement, GetPercent(starsEarnedInTheGermanCampaign, 28));
				}
				break;
			case AchievementID.Earn28StarsInTheSovietCampaign:
				if (baseGamePack)
				{
					UpdateAchievement(achievement, GetPercent(starsEarnedInTheSovietCampaign, 28));
				}
				break;
			case AchievementID.Earn28StarsInTheAlliedCampaign:
				if (baseGamePack)
				{
					UpdateAchievement(achievement, GetPercent(starsEarnedInTheAlliedCampaign, 28));
				}
				break;
			// Campaign completion needs 7 missions: 6 gives 85 and 7 gives 100.
			case AchievementID.CompleteTheGermanCampaign:
				if (baseGamePack)
				{
					UpdateAchievement(achievement, GetPercent(missionsCompletedInTheGermanCampaign, 7));
				}
				break;
			case AchievementID.CompleteTheSovietCampaign:
				if (baseGamePack)
				{
					UpdateAchievement(achievement, GetPercent(missionsCompletedInTheSovietCampaign, 7));
				}
				break;
			case AchievementID.CompleteTheAlliedCampaign:
				if (baseGamePack)
				{
					UpdateAchievement(achievement, GetPercent(missionsCompletedInTheAlliedCampaign, 7));
				}
				break;
			// Badge achievements read StatisticsSystem's current badge totals and add each badge's
			// Extended variant; for example, 6 SteelWall plus 4 SteelWallExtended makes 10 and
			// unlocks. CombatMedic counts Wounded only.
			case AchievementID.SteelWallX10OnASingleMission:
				if (MonoBehaviourSingleton<StatisticsSystem>.instance.GetBadgeNumber(BadgeType.SteelWall) + MonoBehaviourSingleton<StatisticsSystem>.instance.GetBadgeNumber(BadgeType.SteelWallExtended) >= 10)
				{
					UnlockAchievement(achievement);
				}
				break;
			case AchievementID.TankHunterX10OnASingleMission:
				if (MonoBehaviourSingleton<StatisticsSystem>.instance.GetBadgeNumber(BadgeType.KilledVehicleByInfantry) + MonoBehaviourSingleton<StatisticsSystem>.instance.GetBadgeNumber(BadgeType.KilledVehicleByInfantryExtended) >= 10)
				{
					UnlockAchievement(achievement);
				}
				break;
			case AchievementID.BackstabberX10OnASingleMission:
				if (MonoBehaviourSingleton<StatisticsSystem>.instance.GetBadgeNumber(BadgeType.Backstab) + MonoBehaviourSingleton<StatisticsSystem>.instance.GetBadgeNumber(BadgeType.BackstabExtended) >= 10)
				{
					UnlockAchievement(achievement);
				}
				break;
			case AchievementID.PillagerX10OnASingleMission:
				if (MonoBehaviourSingleton<StatisticsSystem>.instance.GetBadgeNumber(BadgeType.CaptureEnemyUnit) + MonoBehaviourSingleton<StatisticsSystem>.instance.GetBadgeNumber(BadgeType.CaptureEnemyUnitExtended) >= 10)
				{
					UnlockAchievement(achievement);
				}
				break;
			case AchievementID.DeadeyeX10OnASingleMission:
				if (MonoBehaviourSingleton<StatisticsSystem>.instance.GetBadgeNumber(BadgeType.Headshot) + MonoBehaviourSingleton<StatisticsSystem>.instance.GetBadgeNumber(BadgeType.HeadshotExtended) >= 10)
				{
					UnlockAchievement(achievement);
				}
				break;
			case AchievementID.CombatMedicX10OnASingleMission:
				if (MonoBehaviourSingleton<StatisticsSystem>.instance.GetBadgeNumber(BadgeType.Wounded) >= 10)
				{
					UnlockAchievement(achievement);
				}
				break;
			// The commander achievements are not pack-gated, but their counts come from
			// CampaignPack.BaseGame missions only. For example, 4 of 5 gives 80, and 5 missions
			// toward the 21-mission achievement gives 23.
			case AchievementID.Complete5MissionsWithAnInfantryCommander:
				UpdateAchievement(achievement, GetPercent(missionsCompletedWithInfantryCommander, 5));
				break;
			case AchievementID.Complete5MissionsWithATankCommander:
				UpdateAchievement(achievement, GetPercent(missionsCompletedWithTankCommander, 5));
				break;
			case AchievementID.Complete5MissionsWithASupportCommander:
				UpdateAchievement(achievement, GetPercent(missionsCompletedWithSupportCommander, 5));
				break;
			case AchievementID.Complete21MissionsWithAnInfantryCommander:
				UpdateAchievement(achievement, GetPercent(missionsCompletedWithInfantryCommander, 21));
				break;
			case AchievementID.Complete21MissionsWithATankCommander:
				UpdateAchievement(achievement, GetPercent(missionsCompletedWithTankCommander, 21));
				break;
			case AchievementID.Complete21MissionsWithASupportCommander:
				UpdateAchievement(achievement, GetPercent(missionsCompletedWithSupportCommander, 21));
				break;
			case AchievementID.Collect25BadgesOnASingleMission:
				if (MonoBehaviourSingleton<StatisticsSystem>.instance.GetAllBadgeNumber() >= 25)
				{
					UnlockAchievement(achievement);
				}
				break;
			// These three compare argument-less PlayerProfile totals directly against 1, without
			// GetPercent.
			case AchievementID.Complete1CampaignMission:
				if (MetaGameSingleton<PlayerProfile>.instance.GetAvaliableStars() >= 1)
				{
					UnlockAchievement(achievement);
				}
				break;
			case AchievementID.Complete1CampaignMissionChallange:
				if (MetaGameSingleton<PlayerProfile>.instance.GetNumberOfChallangesCompleted() >= 1)
				{
					UnlockAchievement(achievement);
				}
				break;
			case AchievementID.Complete1CampaignMissionFor3Stars:
				if (MetaGameSingleton<PlayerProfile>.instance.GetNumberOfThreeStarMissions() >= 1)
				{
					UnlockAchievement(achievement);
				}
				break;
			// Each Dunkirk mission achievement unlocks when its named mission has any earned star,
			// that is, more than 0.
			case AchievementID.LastStand:
				if (addon1Pack && MetaGameSingleton<PlayerProfile>.instance.GetEarnedStar(Missions.Addon1_AL01) > 0)
				{
					UnlockAchievement(achievement);
				}
				break;
			case AchievementID.ExtractionPoint:
				if (addon1Pack && MetaGameSingleton<PlayerProfile>.instance.GetEarnedStar(Missions.Addon1_AL02) > 0)
				{
					UnlockAchievement(achievement);
				}
				break;
			case AchievementID.Encirclement:
				if (addon1Pack && MetaGameSingleton<PlayerProfile>.instance.GetEarnedStar(Missions.Addon1_GE01) > 0)
				{
					UnlockAchievement(achievement);
				}
				break;
			case AchievementID.RelentlessAssault:
				if (addon1Pack && MetaGameSingleton<PlayerProfile>.instance.GetEarnedStar(Missions.Addon1_GE02) > 0)
				{
					UnlockAchievement(achievement);
				}
				break;
			// Historian sums both Dunkirk sides against 4, so 3 gives 75 and 4 gives 100;
			// HeroOfDunkirk does the same with stars against 16.
			case AchievementID.Historian:
				if (addon1Pack)
				{
					int val = addon1MissionsCompletedInTheGermanCampaign + addon1MissionsCompletedInTheAlliedCampaign;
					UpdateAchievement(achievement, GetPercent(val, 4));
				}
				break;
			case AchievementID.HeroOfDunkirk:
				if (addon1Pack)
				{
					int val2 = addon1StarsEarnedInTheGermanCampaign + addon1StarsEarnedInTheAlliedCampaign;
					UpdateAchievement(achievement, GetPercent(val2, 16));
				}
				break;
			// Finland uses combined stars against 24 (18 gives 75) and ArcticTrip uses the
			// combined isChallange counts against 6, while NordicDefiance and WinterMarch each
			// need 3 plain completions on one side.
			case AchievementID.AlphaUrsaeMinoris:
				if (addon3Pack)
				{
					int val3 = addon3StarsEarnedInTheFinnishCampaign + addon3StarsEarnedInTheSovietCampaign;
					UpdateAchievement(achievement, GetPercent(val3, 24));
				}
				break;
			case AchievementID.ArcticTrip:
				if (addon3Pack)
				{
					int val4 = addon3MissionsCompletedInTheFinnishCampaign + addon3MissionsCompletedInTheSovietCampaign;
					UpdateAchievement(achievement, GetPercent(val4, 6));
				}
				break;
			case AchievementID.NordicDefiance:
				if (addon3Pack)
				{
					UpdateAchievement(achievement, GetPercent(addon3MissionsCompletedOnNormalInTheFinnishCampaign, 3));
				}
				break;
			case AchievementID.WinterMarch:
				if (addon3Pack)
				{
					UpdateAchievement(achievement, GetPercent(addon3MissionsCompletedOnNormalInTheSovietCampaign, 3));
				}
				break;
			// Each of these unlocks when IsChallangeModeCompleted reports the challenge mode of
			// one specific mission as done.
			case AchievementID.Grounded:
				if (addon3Pack && MetaGameSingleton<PlayerProfile>.instance.IsChallangeModeCompleted(Missions.Addon3_FI01_Suomussalmi))
				{
					UnlockAchievement(achievement);
				}
				break;
			case AchievementID.PainAndSuffering:
				if (addon3Pack && MetaGameSingleton<PlayerProfile>.instance.IsChallangeModeCompleted(Missions.Addon3_FI02_Mannerheim))
				{
					UnlockAchievement(achievement);
				}
				break;
			case AchievementID.FinalCountdown:
				if (addon3Pack && MetaGameSingleton<PlayerProfile>.instance.IsChallangeModeCompleted(Missions.Addon3_FI03_Tali))
				{
					UnlockAchievement(achievement);
				}
				break;
			case AchievementID.HungrySnipers:
				if (addon3Pack && MetaGameSingleton<PlayerProfile>.instance.IsChallangeModeCompleted(Missions.Addon3_SU01_Suomussalmi))
				{
					UnlockAchievement(achievement);
				}
				break;
			case AchievementID.TrueHunters:
				if (addon3Pack && MetaGameSingleton<PlayerProfile>.instance.IsChallangeModeCompleted(Missions.Addon3_SU02_Salla))
				{
					UnlockAchievement(achievement);
				}
				break;
			case AchievementID.Scavenger:
				if (addon3Pack && MetaGameSingleton<PlayerProfile>.instance.IsChallangeModeCompleted(Missions.Addon3_SU03_Mannerheim))
				{
					UnlockAchievement(achievement);
				}
				break;
			// Africa uses the same thresholds as Finland: 24 combined stars, 6 combined
			// isChallange missions and 3 plain completions per side.
			case AchievementID.HowlsOfSirocco:
				if (addon4Pack)
				{
					int val5 = addon4StarsEarnedInTheAxisCampaign + addon4StarsEarnedInTheAlliedCampaign;
					UpdateAchievement(achievement, GetPercent(val5, 24));
				}
				break;
			case AchievementID.WhenDustSettles:
				if (addon4Pack)
				{
					int val6 = addon4MissionsCompletedInTheAxisCampaign + addon4MissionsCompletedInTheAlliedCampaign;
					UpdateAchievement(achievement, GetPercent(val6, 6));
				}
				break;
			case AchievementID.AfricaCorps:
				if (addon4Pack)
				{
					UpdateAchievement(achievement, GetPercent(addon4MissionsCompletedOnNormalInTheAxisCampaign, 3));
				}
				break;
			case AchievementID.DesertRats:
				if (addon4Pack)
				{
					UpdateAchievement(achievement, GetPercent(addon4MissionsCompletedOnNormalInTheAlliedCampaign, 3));
				}
				break;
			case AchievementID.NoFlyBoys:
				if (addon4Pack && MetaGameSingleton<PlayerProfile>.instance.IsChallangeModeCompleted(Missions.Addon4_AX01_Sidi))
				{
					UnlockAchievement(achievement);
				}
				break;
			case AchievementID.AngryStings:
				if (addon4Pack && MetaGameSingleton<PlayerProfile>.instance.IsChallangeModeCompleted(Missions.Addon4_AX02_Tobruk))
				{
					UnlockAchievement(achievement);
				}
				break;
			case AchievementID.FreeLootDenied:
				if (addon4Pack && MetaGameSingleton<PlayerProfile>.instance.IsChallangeModeCompleted(Missions.Addon4_AX03_Kasserine))
				{
					UnlockAchievement(achievement);
				}
				break;
			case AchievementID.StandingAlone:
				if (addon4Pack && MetaGameSingleton<PlayerProfile>.instance.IsChallangeModeCompleted(Missions.Addon4_AL01_Sidi))
				{
					UnlockAchievement(achievement);
				}
				break;
			case AchievementID.EliteArmy:
				if (addon4Pack && MetaGameSingleton<PlayerProfile>.instance.IsChallangeModeCompleted(Missions.Addon4_AL02_Elalamein))
				{
					UnlockAchievement(achievement);
				}
				break;
			case AchievementID.NoIronbirds:
				if (addon4Pack && MetaGameSingleton<PlayerProfile>.instance.IsChallangeModeCompleted(Missions.Addon4_AL03_Mareth_Line))
				{
					UnlockAchievement(achievement);
				}
				break;
			// Pacific uses 20 stars per side (15 gives 75) and 5 missions per side taken from the
			// isChallange: true counts.
			case AchievementID.SemperFidelis:
				if (addon2Pack)
				{
					UpdateAchievement(achievement, GetPercent(addon2StarsEarnedInTheUSCampaign, 20));
				}
				break;
			case AchievementID.NeverSurrender:
				if (addon2Pack)
				{
					UpdateAchievement(achievement, GetPercent(addon2StarsEarnedInTheJapanieseCampaign, 20));
				}
				break;
			case AchievementID.FinalTour:
				if (addon2Pack)
				{
					UpdateAchievement(achievement, GetPercent(addon2MissionsCompletedInTheUSCampaign, 5));
				}
				break;
			case AchievementID.DavidAgainstGoliath:
				if (addon2Pack)
				{
					UpdateAchievement(achievement, GetPercent(addon2MissionsCompletedInTheJapanieseCampaign, 5));
				}
				break;
			// FieldCommand reads the tank-commander count and FleetCommand the infantry-commander
			// count, each over Addon2 missions, and each needs 5.
			case AchievementID.FieldCommand:
				if (addon2Pack)
				{
					UpdateAchievement(achievement, GetPercent(addon2MissionsCompletedWithTankCommander, 5));
				}
				break;
			case AchievementID.FleetCommand:
				if (addon2Pack)
				{
					UpdateAchievement(achievement, GetPercent(addon2MissionsCompletedWithInfantryCommander, 5));
				}
				break;
			case AchievementID.AuxiliaryCommand:
				if (addon2Pack)
				{
					UpdateAchievement(achievement, GetPercent(addon2MissionsCompletedWithSupportCommander, 5));
				}
				break;
			// These compare directly against 3 challenge completions for each Pacific campaign.
			case AchievementID.JungleWarfare:
				if (addon2Pack && addon2ChallangeMissionsCompletedInTheUSCampaign >= 3)
				{
					UnlockAchievement(achievement);
				}
				break;
			case AchievementID.PushingToTheLimit:
				if (addon2Pack && addon2ChallangeMissionsCompletedInTheJapanieseCampaign >= 3)
				{
					UnlockAchievement(achievement);
				}
				break;
			}
		}
		// After the loop, the master check picks up any base-game unlocks made above.
		RequireStatStore(frequent: false);
		CheckMasterAchievement();
	}

	/// <summary>
	/// Any call unlocks WinASkirmishBattle if it is still locked; no result or condition is
	/// inspected. The continue inside the switch moves the foreach to the next entry.
	/// </summary>
	internal void OnMultiplayerMissionCompleted()
	{
		if (!initialized)
		{
			return;
		}
		foreach (Achievement achievement in achievements)
		{
			if (achievement.achieved)
			{
				continue;
			}
			switch (achievement.id)
			{
			case AchievementID.WinASkirmishBattle:
				UnlockAchievement(achievement);
				continue;
			}
		}
		RequireStatStore(frequent: false);
		CheckMasterAchievement();
	}

	/// <summary>
	/// Recounts the unlocked entries among the first 26 and tests the count against 25 only when it
	/// differs from the cached achievementsCompleted: 24 gives 96 and nothing happens, while 25
	/// gives 100 and unlocks CompleteAllOtherAchievements. The next count, 26, clamps to 100 again.
	/// This method is not guarded by initialized, so it relies on a filled array.
	/// </summary>
	public void CheckMasterAchievement()
	{
		int numberOfUnlockedBaseGameAchievements = GetNumberOfUnlockedBaseGameAchievements();
		if (numberOfUnlockedBaseGameAchievements != achievementsCompleted)
		{
			achievementsCompleted = numberOfUnlockedBaseGameAchievements;
			UpdateAchievement(GetAchievement(AchievementID.CompleteAllOtherAchievements), GetPercent(achievementsCompleted, 25));
		}
	}

	/// <summary>
	/// Returns an integer percentage, floored and limited to 0..100: max is raised to at least 0
	/// and current is clamped into 0..max. Examples: (20, 28) gives 71.4, floored to 71; (35, 28)
	/// clamps to 28 and gives 100; (-3, 5) gives 0. Every caller passes a positive max.
	/// </summary>
	private static uint GetPercent(int current, int max)
	{
		max = Mathf.Max(0, max);
		current = Mathf.Clamp(current, 0, max);
		return (uint)Mathf.FloorToInt((float)current / (float)max * 100f);
	}
}
