/*
 * Keeps the player's campaign profile in memory and saves it to a serialized file under the
 * persistent data path. It holds selected generals, a flat skill table, mission progress and key
 * bindings. OnAwake sizes every array from enum counts; the first Update after that loads the
 * profile, falling back to a backup file, a recovery message box or a full reset. Each progress
 * change calls Save, which writes a fresh ProfileState snapshot. Replay files carry a smaller
 * SaveGameProfileState header, and the reader rebuilds the current mission, generals and active
 * skills from it.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine.Analytics;
using KiteSerializer;
using System.Collections;

public class PlayerProfile : MetaGameSingleton<PlayerProfile> {
	internal float profileVersion = 1.06f;
	internal float newsVersion = 1.09f;
	
	private float skillVersion = 1.1f;

	/// <summary>
	/// Serialized shape of the profile file. SaveToFile fills it with references to the live
	/// arrays, and LoadFromFile copies it back field by field.
	/// </summary>
	[Serializable]
	private class ProfileState {
		internal float profileVersion;
		internal float skillVersion;

		internal GeneralType[] selectedGenerals;
		internal int[] skills;

		internal DebugSettings.SkillMode skillsModeDebug;

		internal MissionProgress[] missionProgress;

		internal int unitsDestroyed;
		internal int badgesEarned;

		internal bool generalTooltip;
		internal int starsTooltipCounter;

		internal bool isDeveloperMode;
		internal bool addonDebug;
		internal bool[] addonWarningChecked;

		internal int lastSelecteMPGeneralID;

		internal Dictionary<KeyboardCommand, KeyCode>[] keyBindingProfiles;


		/// <summary>
		/// The array sizes come from the PlayerProfile singleton's max* fields, so this constructor
		/// only yields correctly sized arrays after PreInitializeAsync has run. The five addon
		/// flags match the fixed size used in PreInitializeAsync.
		/// </summary>
		internal ProfileState() {
			selectedGenerals = new GeneralType[MetaGameSingleton<PlayerProfile>.instance.maxCampaigns];
			skills = new int[MetaGameSingleton<PlayerProfile>.instance.maxSkill*MetaGameSingleton<PlayerProfile>.instance.maxCampaigns*MetaGameSingleton<PlayerProfile>.instance.maxGeneralType];
			missionProgress = new MissionProgress[MetaGameSingleton<PlayerProfile>.instance.maxMission];
			addonWarningChecked = new bool[5];
		}

		/// <summary>
		/// merged is p1 itself, so p1 is updated in place and returned. Versions, best score, stars
		/// and unitsDestroyed take the larger value. Challenge and extra-content flags are ORed, so
		/// a flag set in either input stays set. Every other field keeps p1's value.
		/// </summary>
		internal static ProfileState MergeProfileStates(ProfileState p1, ProfileState p2) {
			ProfileState merged = p1;

			merged.profileVersion = p1.profileVersion > p2.profileVersion? p1.profileVersion: p2.profileVersion;
			merged.skillVersion = p1.skillVersion > p2.skillVersion? p1.skillVersion: p2.skillVersion;

			for (int i = 0; i < MetaGameSingleton<PlayerProfile>.instance.maxMission; ++i) {
				MissionProgress p1MissionProgress = p1.missionProgress[i];
				MissionProgress p2MissionProgress = p2.missionProgress[i];
				MissionProgress mergedMissionProgress = merged.missionProgress[i];

				mergedMissionProgress.bestScore = p1MissionProgress.bestScore > p2MissionProgress.bestScore? p1MissionProgress.bestScore: p2MissionProgress.bestScore;
				mergedMissionProgress.star = p1MissionProgress.star > p2MissionProgress.star? p1MissionProgress.star: p2MissionProgress.star;
				mergedMissionProgress.silverStar = p1MissionProgress.silverStar > p2MissionProgress.silverStar? p1MissionProgress.silverStar: p2MissionProgress.silverStar;
				mergedMissionProgress.challenge1 = p1MissionProgress.challenge1 || p2MissionProgress.challenge1;
				mergedMissionProgress.challenge2 = p1MissionProgress.challenge2 || p2MissionProgress.challenge2;
				mergedMissionProgress.extraContentWasVisited = p1MissionProgress.extraContentWasVisited || p2MissionProgress.extraContentWasVisited;
			}

			merged.unitsDestroyed = Mathf.Max(p1.unitsDestroyed, p2.unitsDestroyed);

			return merged;
		}
	}

	/// <summary>
	/// Profile header written into replays by WriteProfileToReplay. The two Obsolete arrays are
	/// read only when activeSkills is null, which is how ReadProfileFromReplay handles headers that
	/// store the full skill tables instead.
	/// </summary>
	[Serializable]
	private class SaveGameProfileState {
		internal Missions currentMission;

		internal bool isDeveloperMode;
		internal bool freeControlEnabled;
		internal DebugSettings.SkillMode skillModeDebug;
		internal DebugSettings.DamageMode damageModeDebug;

		internal GeneralType[] selectedGenerals;
		
		[KiteSerializer.Obsolete]
		internal int[] skills;

		[KiteSerializer.Obsolete]
		internal int[] addon1Skills;

		internal int[] activeSkills;
    }

	public SkillSystemPrototype skillSystemPrototype;

	/// <summary>
	/// One general per campaign, indexed by (int)Campaign.
	/// </summary>
	private GeneralType[] selectedGenerals;

	/// <summary>
	/// Flat table laid out as [campaign][general][skill]. The entry for campaign c, general g and
	/// skill s sits at (c * maxGeneralType + g) * maxSkill + s. A value above zero means the skill
	/// is unlocked.
	/// </summary>
	internal int[] skills;
	/// <summary>
	/// Slice of skills for the current campaign and general, copied by InitGeneral or filled from a
	/// replay. IsSkillAvaliable reads only this slice in single player.
	/// </summary>
	internal int[] activeSkills;

	/// <summary>
	/// Multiplayer skill table laid out as [mpGeneralIndex][skill]. It stays null until
	/// InitMultiSkillTree runs.
	/// </summary>
	internal int[] multiSkills;

	internal DebugSettings.SkillMode skillsModeDebug;

	internal MissionProgress[] missionProgress;

	internal int maxNation;
	internal int maxCampaigns;
	internal int maxSkill;
	internal int maxGeneralType;
	internal int maxMission;

	internal const int freeSkillsNum = 4;

	internal int unitsDestroyed;
	internal int badgesEarned;

	internal bool generalTooltip = false;
	internal int starsTooltipCounter = 0;

	internal readonly bool isDeveloperMode;
	internal readonly bool addonDebug;
	internal bool[] addonWarningChecked;

	/// <summary>
	/// Default for lastSelectedMPGeneralID. It is used on reset, as the fallback for a missing key
	/// in PlayerPrefs, and when a loaded value is 0.
	/// </summary>
	internal const int germanInfantryGeneralID = -1088930211;
	internal int lastSelectedMPGeneralID;

	internal int lastEarnedStar;
	
	/// <summary>
	/// Set when the main profile file exists but cannot be read. While it is set, LoadFromFile
	/// ignores a null profile, so the message box chosen in GetLocalProfileState decides between
	/// recovery and reset.
	/// </summary>
	private bool invalidProfile = false;
	
	internal enum AddonVisibilityState {
		Unavailable,
		Available,
		Purchaseable,
		Playable,
	}

	/// <summary>
	/// Every array size derives from enum value counts. For example, with 4 campaigns, 3 general
	/// types and 10 skills, skills gets 10*4*3 = 120 entries. The callback runs synchronously
	/// before returning, so preInitialized is already true when OnAwake finishes.
	/// </summary>
	void PreInitializeAsync( OnPreInitializeComplete callback ) {
		maxNation = Enum.GetValues(typeof(Nation)).Length;
		maxCampaigns = Enum.GetValues(typeof(Campaign)).Length;
		maxSkill = Enum.GetValues(typeof(SkillType)).Length;
		maxGeneralType = Enum.GetValues(typeof(GeneralType)).Length;
		maxMission = Enum.GetValues(typeof(Missions)).Length;

		selectedGenerals = new GeneralType[maxCampaigns];
		
		skills = new int[maxSkill * maxCampaigns * maxGeneralType];
		activeSkills = new int[maxSkill];

		missionProgress = new MissionProgress[maxMission];
		for(int i = 0; i < maxMission; ++i)
			missionProgress[i] = new MissionProgress();

		addonWarningChecked = new bool[5];

		callback(true);
	}

	internal bool preInitialized {
		get;
		private set;
	}

	internal bool initialized {
		get;
		private set;
	}

	delegate void OnPreInitializeComplete( bool success );

	internal Dictionary<KeyboardCommand, KeyCode>[] keyBindingProfiles;
	
	/// <summary>
	/// Reads and writes the dictionary for the active layout scheme, using the scheme's int value
	/// as the index. keyBindingProfiles must already hold one entry per scheme, which ResetProfile
	/// and LoadKeybindingProfiles both provide.
	/// </summary>
	internal Dictionary<KeyboardCommand, KeyCode> KeyBindings {
		get {
			int index = (int)ControlSettings.keyboardLayoutScheme;
			return keyBindingProfiles[index];
		}
		set {
			int index = (int)ControlSettings.keyboardLayoutScheme;
			keyBindingProfiles[index] = value;
		}
	}

	/// <summary>
	/// Only sizes the arrays here. The file is loaded later by Update, once preInitialized is set.
	/// </summary>
	protected override void OnAwake() {
		base.OnAwake();
		PreInitializeAsync((success) => {
			if (success) {
				preInitialized = true;
			}
			else {
				Debug.LogError("PlayerProfile pre-initialization failed");
			}
		});
	}

	/// <summary>
	/// Load needs the arrays from PreInitializeAsync, so this runs only from Update after
	/// pre-initialization. Setting initialized keeps it from running twice.
	/// </summary>
	void Initialize() {
		Load();
		InitAnalytics();
		skillsModeDebug = DebugSettings.SkillMode.Campaign;
		
		initialized = true;
	}

	void InitAnalytics() {
		var type = AnalyticsType.General.ToString();

		var data = new Dictionary<string, object>() {
			{ AnalyticsSubType.BuildNumber.ToString(), "Release: " + BuildInfo.buildNumber },
		};
		Analytics.CustomEvent(type, data);

		string platform = string.Empty;
		if (platform.Length != 0) {
			data = new Dictionary<string, object>() {
				{ AnalyticsSubType.Platform.ToString(), platform }
			};
			Analytics.CustomEvent(type, data);
		}
	}

	/// <summary>
	/// Creates the Profile folder as a side effect. Every caller can therefore write or copy into
	/// it without checking first.
	/// </summary>
	static string GetProfileFilePath() {
		if (!Directory.Exists(Application.persistentDataPath + "/Profile")) {
			Directory.CreateDirectory(Application.persistentDataPath + "/Profile");
		}
		return Application.persistentDataPath + "/Profile/profile.savegame";
	}

	/// <summary>
	/// Indexed by the current campaign, so the result changes when MetaGame switches campaign.
	/// </summary>
	internal GeneralType GetSelectedGeneral() {
		return selectedGenerals[(int)MetaGameSingleton<MetaGame>.instance.currentCampagin];
	}

	internal void SetGeneral(GeneralType type) {
		selectedGenerals[(int)MetaGameSingleton<MetaGame>.instance.currentCampagin] = type;
		InitGeneral();
	}

	int currentSkillOffset;
	/// <summary>
	/// Copies the maxSkill entries for the current campaign and selected general into activeSkills.
	/// With 3 general types and 10 skills, campaign 2 and general 1 start at 2*30 + 1*10 = 70. It
	/// must run again after a campaign or general change, which SetGeneral does.
	/// </summary>
	internal void InitGeneral() {
		// pretty hackish, but whatever
		currentSkillOffset = (int)MetaGameSingleton<MetaGame>.instance.currentCampagin * maxSkill * maxGeneralType + (int)GetSelectedGeneral() * maxSkill;
		for(int i = 0; i < maxSkill; ++i) {
			activeSkills[i] = skills[currentSkillOffset+i];
		}
	}

	/// <summary>
	/// Writes newskills starting at the first general of the current campaign, so newskills is read
	/// as [general][skill] for that whole campaign. activeSkills is not refreshed here; InitGeneral
	/// does that.
	/// </summary>
	internal void SaveSkillsFromGeneralUI(int[] newskills) {
		// pretty hackish, but whatever
		int currentSkillOffset = (int)MetaGameSingleton<MetaGame>.instance.currentCampagin * maxSkill * maxGeneralType;
		for(int i = 0; i < newskills.Length; ++i) {
			skills[i+currentSkillOffset] = newskills[i];
		}
	}

	// this i use for challenge game
	internal void SetSkills(SkillType[] skillsToSet) {
		// Clears every slot first, so only the listed skills end up active. Listing a skill twice
		// just sets the same slot to 1 again.
		for(int i = 0, iLen = activeSkills.Length; i < iLen; ++i) {
			activeSkills[i] = 0;
		}
		foreach(SkillType skillType in skillsToSet) {
			activeSkills[(int)skillType] = 1;
		}
	}

	/// <summary>
	/// Mission GE01 disables skills for everyone. In multiplayer the answer comes from multiSkills.
	/// In single player only Player1 can have skills, and the debug mode All or None overrides the
	/// table.
	/// </summary>
	internal bool IsSkillAvaliable(PlayerId player, SkillType skill) {
		if (MetaGameSingleton<MetaGame>.instance.currentMission == Missions.GE01) {
			return false;
		}

		// A missing player, a player whose aiStrength is Off, or a negative mpGeneralIndex gets no
		// skills. Otherwise the skill is looked up in the [general][skill] row of multiSkills.
		if (Multiplayer.instance.IsMultiplayerGame) {
			var gamePlayer = MonoBehaviourSingleton<GameLogic>.instance.GetPlayer(player);
			if (gamePlayer == null || gamePlayer.aiStrength == Player.AIStrength.Off || gamePlayer.mpGeneralIndex < 0) {
				return false;
			} else {
				int offset = gamePlayer.mpGeneralIndex * maxSkill;
				return multiSkills[offset + (int)skill] > 0;
			}
		} else {
			if (player != PlayerId.Player1) {
				return false;
			}

			if (skillsModeDebug == DebugSettings.SkillMode.All) {
				return true;
			}
			if (skillsModeDebug == DebugSettings.SkillMode.None) {
				return false;
			}

			return activeSkills[(int)skill] > 0;
		}
	}

	/// <summary>
	/// Both the profile check and the SkillSystem's subtype check must pass.
	/// </summary>
	internal bool IsSkillAvaliable(PlayerId player, SkillType skill, Subtype subtype) {
		if(IsSkillAvaliable(player, skill))
			return MonoBehaviourSingleton<SkillSystem>.instance.IsSkillAccessible(skill, subtype);
		else
			return false;
	}

	/// <summary>
	/// Counts 4 stars for each mission whose campaign equals the current one. This matches the most
	/// GetEarnedStar can return when star or silverStar tops out at 3 and challenge1 adds one.
	/// </summary>
	internal int GetMaxStars() {
		int maxStarsForThisCampaign = 0;
		
		for (int index = 0; index < maxMission; index++) {
			if (MetaGameSingleton<MetaGame>.instance.currentCampagin == MetaGame.GetMissionCampaign((Missions)index)) {
				maxStarsForThisCampaign += 4;
			}
		}

		return maxStarsForThisCampaign;
	}

	/// <summary>
	/// Adds GetEarnedStar over every mission that belongs to the given campaign.
	/// </summary>
	internal int GetAvailableStars(Campaign campaign) {
		int avaliableStarsForThisCampaign = 0;
		
		for (int index = 0; index < maxMission; index++) {
			if (campaign == MetaGame.GetMissionCampaign((Missions)index)) {
				avaliableStarsForThisCampaign += GetEarnedStar(index);
			}
		}
		
		return avaliableStarsForThisCampaign;
	}
	internal int GetAvaliableStars() {
		return GetAvailableStars(MetaGameSingleton<MetaGame>.instance.currentCampagin);
	}

	/// <summary>
	/// Takes the better of normal and silver stars, plus one when challenge1 is done. For example,
	/// star 2, silverStar 3 and challenge1 true give 3 + 1 = 4.
	/// </summary>
	internal int GetEarnedStar(int index) {
		MissionProgress progress = missionProgress[index];
		return Mathf.Max(progress.star, progress.silverStar) + (progress.challenge1? 1: 0); 
	}
	internal int GetEarnedStar(Missions mission) {
		return GetEarnedStar((int)mission);
	}
	internal int GetEarnedStar() {
		return GetEarnedStar(MetaGameSingleton<MetaGame>.instance.currentMission);
	}

	internal int GetNormalStar(int index) {
		MissionProgress progress = missionProgress[index];
		return progress.star;
	}
	internal int GetNormalStar(Missions mission) {
		return GetNormalStar((int)mission);
	}
	internal int GetNormalStar() {
		return GetNormalStar((int)MetaGameSingleton<MetaGame>.instance.currentMission);
	}

	internal int GetSilverStar() {
		MissionProgress progress = missionProgress[(int)MetaGameSingleton<MetaGame>.instance.currentMission];
		return progress.silverStar;
	}

	internal bool IsChallangeModeCompleted(Missions mission) {
		MissionProgress progress = missionProgress[(int)mission];
		return progress.challenge1;
	}
	/// <summary>
	/// Challenge mode opens only when the current mission holds exactly 3 normal stars.
	/// </summary>
	internal bool IsChallengeModeUnlocked() {
		return missionProgress[(int)MetaGameSingleton<MetaGame>.instance.currentMission].star == 3;
	}

	/// <summary>
	/// A mission counts once if it has a normal star. With isChallange set, a mission with only
	/// silver stars also counts. Missions from other campaigns are skipped.
	/// </summary>
	internal int GetNumberOfMissionsCompletedInCampaign(Campaign campaign, bool isChallange=false) {
		int numberOfMissionsCompleted = 0;

		for (int index = 0; index < maxMission; index++) {
			if (campaign == MetaGame.GetMissionCampaign((Missions)index)) {
				if (missionProgress[index].star > 0) {
					numberOfMissionsCompleted += 1;
				} else if(isChallange && missionProgress[index].silverStar > 0) {
					numberOfMissionsCompleted += 1;
				}
			}
		}

		return numberOfMissionsCompleted;
	}

	/// <summary>
	/// Missions that map to no campaign are skipped. includeEasy adds missions completed only with
	/// silver stars.
	/// </summary>
	internal int GetNumberOfMissionsCompletedInAnyCampaign(bool includeEasy = false) {
		int numberOfMissionsCompleted = 0;
		for(int index = 0; index < maxMission; ++index) {
			if(MetaGame.GetMissionCampaign((Missions)index) == null) {
				continue;
			}
			if(missionProgress[index].star > 0) {
				numberOfMissionsCompleted += 1;
			} else if(includeEasy && missionProgress[index].silverStar > 0) {
				numberOfMissionsCompleted += 1;
			}
		}
		return numberOfMissionsCompleted;
	}

	/// <summary>
	/// A mission counts when it has a campaign, belongs to the given pack, and was completed with
	/// the given general at least once.
	/// </summary>
	internal int GetNumberOfMissionsCompletedWithGeneral(CampaignPack campaignPack, GeneralType general) {
		int numberOfMissionsCompleted = 0;

		for (int index = 0; index < maxMission; index++) {
			if (MetaGame.GetMissionCampaign((Missions)index) != null &&
				MetaGame.GetMissionCampaignPack((Missions)index) == campaignPack &&
				missionProgress[index].isCompletedWithGeneral[(int)general]) {
				numberOfMissionsCompleted += 1;
			}
		}

		return numberOfMissionsCompleted;
	}

	internal int GetNumberOfChallangesCompleted(Campaign? campaign=null) {
		int result = 0;

		for (int index = 0; index < maxMission; index++) {
			var missionCampaign = MetaGame.GetMissionCampaign((Missions)index);
			// Missions without a campaign are always skipped. When a campaign is given, missions
			// from any other campaign are skipped too. Each remaining mission adds up to 2, one
			// for each challenge flag.
			if (missionCampaign == null || campaign != null && (missionCampaign != campaign || missionCampaign == null ^ campaign == null)) {
				continue;
			}

			if (missionProgress[index].challenge1) {
				result += 1;
			}
			if (missionProgress[index].challenge2) {
				result += 1;
			}
		}

		return result;
	}

	/// <summary>
	/// Counts missions with at least 3 normal stars, ignoring missions that have no campaign.
	/// </summary>
	internal int GetNumberOfThreeStarMissions() {
		int result = 0;
		
		for (int index = 0; index < maxMission; index++) {
			if (MetaGame.GetMissionCampaign((Missions)index) == null) {
				continue;
			}
			
			if (missionProgress[index].star >= 3) {
				result += 1;
			}
		}

		return result;
	}

	/// <summary>
	/// Fills exactly maxSkill slots starting at offset. Missing source entries become 0 and extra
	/// source entries are ignored.
	/// </summary>
	internal void SetMultiSkillTree(int offset, int[] skills) {
		int len = skills.Length;
		for(int i = 0; i < maxSkill; ++i) {
			if(i < len) {
				multiSkills[i+offset] = skills[i];
			} else {
				multiSkills[i+offset] = 0;
			}
		}
	}

	/// <summary>
	/// Allocates one maxSkill row per multiplayer general and fills each from that general's
	/// prototype skills. It must run before IsSkillAvaliable is used in a multiplayer game.
	/// </summary>
	internal void InitMultiSkillTree() {
		multiSkills = new int[maxSkill*MultiplayerPrototype.instance.generals.Length];

		for (int i = 0, iLen = MultiplayerPrototype.instance.generals.Length; i < iLen; ++i) {
			SetMultiSkillTree(i*maxSkill, MultiplayerPrototype.instance.generals[i].skills);
		}
	}

	/// <summary>
	/// offset is the start of one [campaign][general] row. The row is cleared, then the tree's four
	/// base skills are set to 1.
	/// </summary>
	internal void ResetSkillTree(int offset, SkillSystemPrototype.SkillTree skillTree) {
		for(int i = offset; i < offset + maxSkill; ++i) {
			skills[i] = 0;
		}

		skills[offset+(int)skillTree.base1] = 1;
		skills[offset+(int)skillTree.base2] = 1;
		skills[offset+(int)skillTree.base3] = 1;
		skills[offset+(int)skillTree.base4] = 1;
	}

	/// <summary>
	/// Like ResetSkillTree, but also unlocks both tier 1 and both tier 2 skills.
	/// </summary>
	internal void ResetAddon1SkillTree(int offset, SkillSystemPrototype.SkillTree skillTree) {
		for(int i = offset; i < offset + maxSkill; ++i) {
			skills[i] = 0;
		}

		skills[offset+(int)skillTree.base1] = 1;
		skills[offset+(int)skillTree.base2] = 1;
		skills[offset+(int)skillTree.base3] = 1;
		skills[offset+(int)skillTree.base4] = 1;

		skills[offset+(int)skillTree.tier1Skill1] = 1;
		skills[offset+(int)skillTree.tier1Skill2] = 1;

		skills[offset+(int)skillTree.tier2Skill1] = 1;
		skills[offset+(int)skillTree.tier2Skill2] = 1;
	}

	internal void ResetAddon2SkillTree(int offset, SkillSystemPrototype.SkillTree skillTree) {
		for(int i = offset; i < offset + maxSkill; ++i) {
			skills[i] = 0;
		}
		
		skills[offset+(int)skillTree.base1] = 1;
		skills[offset+(int)skillTree.base2] = 1;
		skills[offset+(int)skillTree.base3] = 1;
		skills[offset+(int)skillTree.base4] = 1;
	}

	/// <summary>
	/// Unlocks the four base skills and both tier 1 skills.
	/// </summary>
	internal void ResetAddon3SkillTree(int offset, SkillSystemPrototype.SkillTree skillTree) {
		for(int i = offset; i < offset + maxSkill; ++i) {
			skills[i] = 0;
		}
		
		skills[offset+(int)skillTree.base1] = 1;
		skills[offset+(int)skillTree.base2] = 1;
		skills[offset+(int)skillTree.base3] = 1;
		skills[offset+(int)skillTree.base4] = 1;
		
		skills[offset+(int)skillTree.tier1Skill1] = 1;
		skills[offset+(int)skillTree.tier1Skill2] = 1;
	}

	internal void ResetAddon4SkillTree(int offset, SkillSystemPrototype.SkillTree skillTree) {
		for(int i = offset; i < offset + maxSkill; ++i) {
			skills[i] = 0;
		}
		
		skills[offset+(int)skillTree.base1] = 1;
		skills[offset+(int)skillTree.base2] = 1;
		skills[offset+(int)skillTree.base3] = 1;
		skills[offset+(int)skillTree.base4] = 1;
		
		skills[offset+(int)skillTree.tier1Skill1] = 1;
		skills[offset+(int)skillTree.tier1Skill2] = 1;
	}

	/// <summary>
	/// Each tree goes to its [campaign][general] slot of the layout used by InitGeneral.
	/// </summary>
	internal void ResetSkills() {
		// Each range steps through Campaign values in declaration order, inclusive of both ends.
		// The campaigns between the named endpoints therefore get that range's reset.
		for(Campaign campaign = Campaign.German; campaign <= Campaign.Soviet; ++campaign) {
			for(GeneralType general = GeneralType.Infantry; general <= GeneralType.Airborne; ++general) {
				ResetSkillTree(((int)campaign * maxGeneralType + (int)general) * maxSkill, SkillSystemPrototype.instance.GetSkillTree(campaign, general));
			}
		}
		
		for(Campaign campaign = Campaign.DunkirkGerman; campaign <= Campaign.DunkirkBritish; ++campaign) {
			for(GeneralType general = GeneralType.Infantry; general <= GeneralType.Airborne; ++general) {
				ResetAddon1SkillTree(((int)campaign * maxGeneralType + (int)general) * maxSkill, SkillSystemPrototype.instance.GetSkillTree(campaign, general));
			}
		}

		for(Campaign campaign = Campaign.PacificJapan; campaign <= Campaign.PacificUS; ++campaign) {
			for(GeneralType general = GeneralType.Infantry; general <= GeneralType.Airborne; ++general) {
				ResetAddon2SkillTree(((int)campaign * maxGeneralType + (int)general) * maxSkill, SkillSystemPrototype.instance.GetSkillTree(campaign, general));
			}
		}

		for(Campaign campaign = Campaign.FinlandFinn; campaign <= Campaign.FinnishGerman; ++campaign) {
			for(GeneralType general = GeneralType.Infantry; general <= GeneralType.Airborne; ++general) {
				ResetAddon3SkillTree(((int)campaign * maxGeneralType + (int)general) * maxSkill, SkillSystemPrototype.instance.GetSkillTree(campaign, general));
			}
		}

		for(Campaign campaign = Campaign.AfricaAxis; campaign <= Campaign.AfricaUS; ++campaign) {
			for(GeneralType general = GeneralType.Infantry; general <= GeneralType.Airborne; ++general) {
				ResetAddon4SkillTree(((int)campaign * maxGeneralType + (int)general) * maxSkill, SkillSystemPrototype.instance.GetSkillTree(campaign, general));
			}
		}
	}

	/// <summary>
	/// Sends a system analytics event first, then rebuilds every part of the profile to its
	/// defaults and writes it to disk.
	/// </summary>
	internal void ResetProfile() {
		Analytics.CustomEvent(
			AnalyticsType.system.ToString(),
			new Dictionary<string, object>() {
				{ "Language", Platform.GetLanguage() },
				{ "CPU", SystemInfo.processorType },
				{ "Model", SystemInfo.deviceModel},
				{ "Vendor", SystemInfo.graphicsDeviceVendor},
				{ "CPU Count", SystemInfo.processorCount.ToString() },
				{ "GraphicsDeviceName", SystemInfo.graphicsDeviceName},
				{ "Version", SystemInfo.graphicsDeviceVersion},
				{ "GraphicsMemorySize", CommonUI.MBtoGB(SystemInfo.graphicsMemorySize) },
				{ "ScreenSize", Screen.width.ToString()+"x"+Screen.height.ToString()},
				{ "OS", SystemInfo.operatingSystem}
			}
		);

		// Every campaign starts with the Tank general selected.
		for(int i = 0; i < maxCampaigns; ++i) {
			selectedGenerals[i] = GeneralType.Tank;
		}

		ResetSkills();

		for(int i = 0; i < maxMission; ++i) {
			missionProgress[i].star = 0;
			missionProgress[i].silverStar = 0;
			missionProgress[i].easyModeSelected = false;
			missionProgress[i].challenge1 = false;
			missionProgress[i].challenge2 = false;
			missionProgress[i].bestScore = 0;
			for(int j = 0, jLen = missionProgress[i].isCompletedWithGeneral.Length; j < jLen; ++j) {
				missionProgress[i].isCompletedWithGeneral[j] = false;
			}

			missionProgress[i].extraContentWasVisited = false;
		}

		generalTooltip = false;
		starsTooltipCounter = 3;

		// initial mp general state, always reset
		lastSelectedMPGeneralID = germanInfantryGeneralID;

		// This mission starts with one normal star recorded.
		missionProgress[(int)Missions.US10].star = 1;

		// Index 0 is the Classic scheme and index 1 is SuddenStrike. KeyBindings and
		// LoadKeybindingProfiles rely on this order.
		keyBindingProfiles = new Dictionary<KeyboardCommand, KeyCode>[2] {
			KeyboardLayoutSchemes.GetScheme(KeyboardLayoutScheme.Classic),
			KeyboardLayoutSchemes.GetScheme(KeyboardLayoutScheme.SuddenStrike)
		};

		// Saving at once means that after a reset, the file matches the in-memory profile.
		Save();
	}

	// debug methods

	internal void FinishAllMission(int star) {
		for(int i = 0; i < maxMission; ++i) {
			missionProgress[i].star = star;
			missionProgress[i].isCompletedWithGeneral[0] = true; // need for get ribbon after debug complete all missions
		}
		Save();
	}

	/// <summary>
	/// Stars and best score only ever rise. For example, a stored star of 2 and a new result of 1
	/// keep 2. The general that set the best score is remembered alongside it.
	/// </summary>
	internal void SetProgress(int star, int score, bool isEasyMode) {
		int mission = (int)MetaGameSingleton<MetaGame>.instance.currentMission;
		if(isEasyMode) {
			if(missionProgress[mission].silverStar < star) {
				missionProgress[mission].silverStar = star;
			}
		} else if(missionProgress[mission].star < star) {
			missionProgress[mission].star = star;
		}

		GeneralType general = GetSelectedGeneral();
		if(missionProgress[mission].bestScore < score) {
			missionProgress[mission].bestScore = score;
			missionProgress[mission].bestGeneral = general;
		}

		// Marked on every call, even when the score did not improve.
		missionProgress[mission].isCompletedWithGeneral[(int)general] = true;

		// Only the challenge currently being played gets its flag set.
		if(MetaGameSingleton<MetaGame>.instance.currentChallenge == ChallengeType.First) {
			missionProgress[mission].challenge1 = true;
		}else if(MetaGameSingleton<MetaGame>.instance.currentChallenge == ChallengeType.Secondary) {
			missionProgress[mission].challenge2 = true;
		}

		Save();
	}

	internal void SetExtraContentVisited(Missions mission) {
		missionProgress[(int)mission].extraContentWasVisited = true;
		Save();
	}

	public void Load() {
		LoadFromFile();
	}

	/// <summary>
	/// Reads the same keys that SaveToPlayerPrefs writes. Any profile version other than the exact
	/// current one leads to a full reset.
	/// </summary>
	private void LoadFromPlayerPrefs() {
		float version = PlayerPrefs.GetFloat("profileVersion", 0);
		if(version == profileVersion) {
			for(int i = 0; i < maxCampaigns; ++i) {
				selectedGenerals[i] = (GeneralType)PlayerPrefs.GetInt("selectedGeneral"+i.ToString(), (int)GeneralType.Tank);
			}

			float skillsVersion = PlayerPrefs.GetFloat("skillVersion", 0);
			// A different skill table version resets skills but keeps the rest of the profile.
			if(skillsVersion == skillVersion) {
				for(int i = 0; i < skills.Length; ++i) {
					skills[i] = PlayerPrefs.GetInt("skills_"+i.ToString(), 0);
				}
			}else {
				ResetSkills();
			}

			for(int i = 0; i < maxMission; ++i) {
				missionProgress[i].star = PlayerPrefs.GetInt("missionProgress_star_"+((Missions)(i)).ToString(), 0);
				missionProgress[i].silverStar = PlayerPrefs.GetInt("missionProgress_silverStar_" + ((Missions)(i)).ToString(), 0);
				missionProgress[i].easyModeSelected = PlayerPrefs.GetInt("missionProgress_easyModeSelected_"+((Missions)(i)).ToString(), 0) > 0;
				missionProgress[i].challenge1 = PlayerPrefs.GetInt("missionProgress_challenge1_"+((Missions)(i)).ToString(), 0) > 0;
				missionProgress[i].challenge2 = PlayerPrefs.GetInt("missionProgress_challenge2_"+((Missions)(i)).ToString(), 0) > 0;
				missionProgress[i].bestScore = PlayerPrefs.GetInt("missionProgress_bestScore_"+((Missions)(i)).ToString(), 0);
				missionProgress[i].bestGeneral = (GeneralType)PlayerPrefs.GetInt("missionProgress_bestGeneral_"+((Missions)(i)).ToString(), 0);

				for(int j = 0; j < maxGeneralType; ++j) {
					missionProgress[i].isCompletedWithGeneral[j] = PlayerPrefs.GetInt("missionProgress_isCompletedWithGeneral_"+((Missions)(i))+"_"+j.ToString()) > 0;
				}

				missionProgress[i].extraContentWasVisited = PlayerPrefs.GetInt("missionProgress_extraContentWasVisited"+((Missions)(i)).ToString(), 0) > 0;
			}

			unitsDestroyed = PlayerPrefs.GetInt("unitsDestroyed", 0);
			badgesEarned = PlayerPrefs.GetInt("badgesEarned", 0);

			generalTooltip = PlayerPrefs.GetInt("generalTooltip", 0) > 0;
			starsTooltipCounter = PlayerPrefs.GetInt("starsTooltipCounter", 3);
			
			// One flag for each MenuType value below Eupra, keyed by the addon name plus
			// "Avaliable".
			for(int i = 0; i < (int)MenuType.Eupra; ++i) {
				MenuType addon = (MenuType)i;
				addonWarningChecked[i] = PlayerPrefs.GetInt(addon.ToString()+"Avaliable", 0) > 0;
			}

			lastSelectedMPGeneralID = PlayerPrefs.GetInt("lastSelecteMPGeneralID", germanInfantryGeneralID);
		} else {
			ResetProfile();
		}
	}

	private void LoadFromFile() {
		LoadFromFile(GetLocalProfileState());
	}
	
	/// <summary>
	/// A null profile while invalidProfile is set returns without change, leaving the arrays as
	/// PreInitializeAsync made them. A null profile otherwise, or one with an older profileVersion,
	/// triggers ResetProfile.
	/// </summary>
	private void LoadFromFile(ProfileState localProfile) {
		if (localProfile == null && invalidProfile) {
			return;
		}

		if (localProfile != null && profileVersion <= localProfile.profileVersion) {
			// Copies as many generals as both arrays hold. Campaigns the file does not cover get
			// Tank.
			Array.Copy(localProfile.selectedGenerals, selectedGenerals, Mathf.Min(localProfile.selectedGenerals.Length, selectedGenerals.Length));
			for (int i = localProfile.selectedGenerals.Length; i < selectedGenerals.Length; ++i) {
				selectedGenerals[i] = GeneralType.Tank;
			}

			if (localProfile.skillVersion == skillVersion) {
				// The loaded array is taken by reference, not copied.
				skills = localProfile.skills;
			} else {
				ResetSkills();
			}

			// Counts down over the shorter of the two lengths. Missions beyond the stored count
			// keep the fresh MissionProgress objects from PreInitializeAsync.
			for (int i = (missionProgress.Length < localProfile.missionProgress.Length) ? missionProgress.Length : localProfile.missionProgress.Length; i-- > 0; ) {
				missionProgress[i] = localProfile.missionProgress[i];
			}

			unitsDestroyed = localProfile.unitsDestroyed;
			badgesEarned = localProfile.badgesEarned;

			generalTooltip = localProfile.generalTooltip;
			starsTooltipCounter = localProfile.starsTooltipCounter;
			// Copies as many flags as the stored array holds, into the five-slot array.
			for (int i = 0, iLen = localProfile.addonWarningChecked.Length; i < iLen; ++i) {
				addonWarningChecked[i] = localProfile.addonWarningChecked[i];
			}

			lastSelectedMPGeneralID = localProfile.lastSelecteMPGeneralID;

			if (lastSelectedMPGeneralID == 0) {
				lastSelectedMPGeneralID = germanInfantryGeneralID; // patch for previous value
			}

			LoadKeybindingProfiles(localProfile);
		} else {
			// its a new profile, assume new sim data
			ResetProfile();
		}
	}
	
	/// <summary>
	/// Keeps stored bindings and adds any command missing from a stored scheme, with that scheme's
	/// default key. A file without bindings gets both default schemes outright.
	/// </summary>
	void LoadKeybindingProfiles(ProfileState localProfile) {
		keyBindingProfiles = localProfile.keyBindingProfiles;
		var classic = KeyboardLayoutSchemes.GetScheme(KeyboardLayoutScheme.Classic);
		var suddenStrike = KeyboardLayoutSchemes.GetScheme(KeyboardLayoutScheme.SuddenStrike);
		
		if (keyBindingProfiles == null) {
			keyBindingProfiles = new Dictionary<KeyboardCommand, KeyCode>[2] {
				classic,
				suddenStrike
			};
		}

		foreach (var item in classic) {
			var command = item.Key;
			var key = item.Value;
			if (!keyBindingProfiles[0].ContainsKey(command)) {
				keyBindingProfiles[0].Add(command, key);
			}
		}
		foreach (var item in suddenStrike) {
			var command = item.Key;
			var key = item.Value;
			if (!keyBindingProfiles[1].ContainsKey(command)) {
				keyBindingProfiles[1].Add(command, key);
			}
		}
	}

	public void Save() {
		SaveToFile();
	}

	/// <summary>
	/// Builds a new ProfileState each time. Its constructor allocates arrays that are then replaced
	/// by references to the live fields, so the serializer writes current state.
	/// </summary>
	private void SaveToFile() {
		var profile = new ProfileState();

		profile.profileVersion = profileVersion;
		profile.skillVersion = skillVersion;

		profile.selectedGenerals = selectedGenerals;
		profile.skills = skills;

		profile.missionProgress = missionProgress;

		profile.unitsDestroyed = unitsDestroyed;
		profile.badgesEarned = badgesEarned;

		profile.generalTooltip = generalTooltip;
		profile.starsTooltipCounter = starsTooltipCounter; 

		profile.isDeveloperMode = isDeveloperMode;
        profile.addonDebug = addonDebug;
        profile.addonWarningChecked = addonWarningChecked;

		profile.lastSelecteMPGeneralID = lastSelectedMPGeneralID;

		profile.keyBindingProfiles = keyBindingProfiles;

		// Always writes the main profile path; no backup file is written here.
		SaveGameSerializer.SaveProfile(GetProfileFilePath(), profile);
	}

	/// <summary>
	/// Writes the same keys that LoadFromPlayerPrefs reads, then flushes PlayerPrefs to disk.
	/// </summary>
	private void SaveToPlayerPrefs() {
		PlayerPrefs.SetFloat("profileVersion", profileVersion);

		PlayerPrefs.SetFloat("skillVersion", skillVersion);

		for(int i = 0; i < maxCampaigns; ++i) {
			PlayerPrefs.SetInt("selectedGeneral"+i.ToString(), (int)selectedGenerals[i]);
		}

		for(int i = 0; i < skills.Length; ++i) {
			PlayerPrefs.SetInt("skills_"+i.ToString(), skills[i]);
		}

		for(int i = 0; i < maxMission; ++i) {
			PlayerPrefs.SetInt("missionProgress_star_"+((Missions)(i)).ToString(), missionProgress[i].star);
			PlayerPrefs.SetInt("missionProgress_silverStar_" + ((Missions)(i)).ToString(), missionProgress[i].silverStar);
			PlayerPrefs.SetInt("missionProgress_easyModeSelected_"+((Missions)(i)).ToString(), missionProgress[i].easyModeSelected? 1: 0);
			PlayerPrefs.SetInt("missionProgress_challenge1_"+((Missions)(i)).ToString(), missionProgress[i].challenge1? 1: 0);
			PlayerPrefs.SetInt("missionProgress_challenge2_"+((Missions)(i)).ToString(), missionProgress[i].challenge2? 1: 0);
			PlayerPrefs.SetInt("missionProgress_bestScore_"+((Missions)(i)).ToString(), missionProgress[i].bestScore);
			PlayerPrefs.SetInt("missionProgress_bestGeneral_"+((Missions)(i)).ToString(), (int)missionProgress[i].bestGeneral);
			
			for(int j = 0; j < maxGeneralType; ++j) {
				PlayerPrefs.SetInt("missionProgress_isCompletedWithGeneral_"+((Missions)(i))+"_"+j.ToString(), missionProgress[i].isCompletedWithGeneral[j]? 1: 0);
			}

			PlayerPrefs.SetInt("missionProgress_extraContentWasVisited"+((Missions)(i)).ToString(), missionProgress[i].extraContentWasVisited? 1: 0);
		}

		PlayerPrefs.SetInt("unitsDestroyed", unitsDestroyed);
		PlayerPrefs.SetInt("badgesEarned", badgesEarned);

		PlayerPrefs.SetInt("generalTooltip", generalTooltip? 1: 0);
		PlayerPrefs.SetInt("starsTooltipCounter", starsTooltipCounter); 
		PlayerPrefs.SetInt("isDeveloperMode", isDeveloperMode? 1: 0);

		for(int i = 0; i < (int)MenuType.Eupra; ++i) {
			MenuType addon = (MenuType)i;
			PlayerPrefs.SetInt(addon.ToString()+"Avaliable", addonWarningChecked[i] ? 1: 0);
		}

		PlayerPrefs.SetInt("lastSelecteMPGeneralID", lastSelectedMPGeneralID);

		PlayerPrefs.Save();
	}



	/// <summary>
	/// Replays begin with a string. If it parses as a SaveGameVersion name, the scene name follows
	/// as a second string. If it does not parse, the replay is Legacy and that first string is the
	/// scene name.
	/// </summary>
	internal SaveGameSerializer.SaveGameVersion GetVersionAndSceneName(BinaryReader reader, out string sceneName) {
		string v = reader.ReadString();
		SaveGameSerializer.SaveGameVersion version = SaveGameSerializer.SaveGameVersion.Legacy;
		try {
			version = (SaveGameSerializer.SaveGameVersion)Enum.Parse(typeof(SaveGameSerializer.SaveGameVersion), v);
		} catch {
			version = SaveGameSerializer.SaveGameVersion.Legacy;
		}

		if(version == SaveGameSerializer.SaveGameVersion.Legacy) {
			sceneName = v;
		} else {
			sceneName = reader.ReadString();
		}

		return version;
	}

	/// <summary>
	/// The two strings skipped here are the version and scene name that WriteProfileToReplay writes
	/// first.
	/// </summary>
	internal void ReadProfileFromReplay(BinaryReader replayReader) {
		replayReader.ReadString(); // dummy
		replayReader.ReadString(); // dummy

        KiteSerializer.ObjectReader objectReader = new ObjectReader();
		objectReader.reader = replayReader;
		SaveGameProfileState profileHeader = (SaveGameProfileState)objectReader.ReadObjectResult();

		if (!Enum.IsDefined(typeof(Missions), profileHeader.currentMission)) {
			throw new InvalidDataException("Unknown mission in replay profile");
		}
		// Generals are validated before MetaGame or the profile is touched. Bad data therefore
		// throws while earlier state is still intact.
		CheckReplayGenerals(profileHeader.selectedGenerals, Mathf.Min(profileHeader.selectedGenerals.Length, selectedGenerals.Length));

		MetaGameSingleton<MetaGame>.instance.currentMission = profileHeader.currentMission;
		MetaGameSingleton<MetaGame>.instance.currentCampagin = MetaGame.GetMissionCampaign(MetaGameSingleton<MetaGame>.instance.currentMission) ?? Campaign.German;

		Array.Copy(profileHeader.selectedGenerals, selectedGenerals, Mathf.Min(profileHeader.selectedGenerals.Length, selectedGenerals.Length));

		// activeSkills is cleared first, so slots the header does not cover end up 0.
		Array.Clear(activeSkills, 0, maxSkill);
		if (profileHeader.activeSkills != null) {
			Array.Copy(profileHeader.activeSkills, activeSkills, Mathf.Min(profileHeader.activeSkills.Length, activeSkills.Length));
		} else {
			// Older headers store the full tables with a fixed stride of 44 entries per general,
			// regardless of maxSkill. When addon1Skills is present, its slice is copied last and
			// is what activeSkills keeps.
			const int numSkills = 44;
			int currentSkillOffset = (int)MetaGameSingleton<MetaGame>.instance.currentCampagin * numSkills * maxGeneralType + (int)GetSelectedGeneral() * numSkills;
			Array.Copy(profileHeader.skills, currentSkillOffset, activeSkills, 0, numSkills);
			if (profileHeader.addon1Skills != null) {
				Array.Copy(profileHeader.addon1Skills, currentSkillOffset, activeSkills, 0, numSkills);
			}
		}
	}

	/// <summary>
	/// Reads the older fixed binary layout: a string, an int, the mission, four ints, then one
	/// general per nation, then two full skill tables.
	/// </summary>
	internal void ReadProfileFromLegacyReplay(BinaryReader replayReader) {
		const int numSkills = 44;

		replayReader.ReadString(); // dummy
		replayReader.ReadInt32(); // dummy

		Missions replayMission = (Missions)replayReader.ReadInt32();
		if (!Enum.IsDefined(typeof(Missions), replayMission)) {
			throw new InvalidDataException("Unknown mission in replay profile");
		}
		MetaGameSingleton<MetaGame>.instance.currentMission = replayMission;
		MetaGameSingleton<MetaGame>.instance.currentCampagin = MetaGame.GetMissionCampaign(MetaGameSingleton<MetaGame>.instance.currentMission) ?? Campaign.German;

		replayReader.ReadInt32(); // dummy
		replayReader.ReadInt32(); // dummy
		replayReader.ReadInt32(); // dummy
		replayReader.ReadInt32(); // dummy

		// This layout holds one general per Nation value, not per campaign.
		GeneralType[] replayGenerals = new GeneralType[maxNation];
		for(int i = 0; i < maxNation; ++i) {
			replayGenerals[i] = (GeneralType)(replayReader.ReadInt32());
		}
		CheckReplayGenerals(replayGenerals, maxNation);
		Array.Copy(replayGenerals, selectedGenerals, Mathf.Min(maxNation, selectedGenerals.Length));

		// Uses the same 44-entry stride as the stored tables, with the campaign set just above and
		// the general just copied in.
		int currentSkillOffset = (int)MetaGameSingleton<MetaGame>.instance.currentCampagin * numSkills * maxGeneralType + (int)GetSelectedGeneral() * numSkills;

		int[] skills = new int[numSkills * maxNation * maxGeneralType];
		int[] addon1Skills= new int[numSkills * maxNation * maxGeneralType];

		for(int i = 0; i < skills.Length; ++i) {
			skills[i] = replayReader.ReadInt32();
		}
		for(int i = 0; i < addon1Skills.Length; ++i) {
			addon1Skills[i] = replayReader.ReadInt32();
		}

		// The addon1 slice is copied second, so it is what activeSkills holds.
		Array.Copy(skills, currentSkillOffset, activeSkills, 0, numSkills);
		Array.Copy(addon1Skills, currentSkillOffset, activeSkills, 0, numSkills);
	}

	/// <summary>
	/// Checks the first count entries and throws on the first value that is not a defined
	/// GeneralType.
	/// </summary>
	private static void CheckReplayGenerals(GeneralType[] generals, int count) {
		for (int i = 0; i < count; ++i) {
			if (!Enum.IsDefined(typeof(GeneralType), generals[i])) {
				throw new InvalidDataException("Unknown general in replay profile");
			}
		}
	}

	/// <summary>
	/// Writes the layout that GetVersionAndSceneName and ReadProfileFromReplay read back: version
	/// string, scene name, then the serialized header. Debug fields are written as fixed defaults
	/// rather than the live debug settings.
	/// </summary>
	internal void WriteProfileToReplay(BinaryWriter replayWriter, string versionString) {
		replayWriter.Write(versionString);
		
		var curScene = SceneManager.GetActiveScene().name;
		if (curScene == "Loading") {
			// Attempt to grab scene name based on current mission
			curScene = MetaGameSingleton<MetaGame>.instance.currentMission.ToString();
		}
		replayWriter.Write(curScene);

		var profile = new SaveGameProfileState();
		profile.currentMission = MetaGameSingleton<MetaGame>.instance.currentMission;

		profile.isDeveloperMode = isDeveloperMode;
		profile.freeControlEnabled = false;
		profile.skillModeDebug = DebugSettings.SkillMode.Campaign;
		profile.damageModeDebug = DebugSettings.DamageMode.Normal;

		profile.selectedGenerals = selectedGenerals;
		profile.activeSkills = activeSkills;

		KiteSerializer.ObjectWriter objectWriter = new ObjectWriter();
		objectWriter.writer = replayWriter;
		objectWriter.WriteObject(profile, true);
	}

	/// <summary>
	/// Runs Initialize once, on the first frame after pre-initialization succeeds.
	/// </summary>
	void Update() {
		if (preInitialized && !initialized) {
			Initialize();
		}
	}

	/// <summary>
	/// Any nation without its own case maps to GreatBritain.
	/// </summary>
	public static Country GetDefaultCountry(Nation nation) {
		switch (nation) {
			case Nation.German:
				return Country.Germany;
			case Nation.Allied:
				return Country.UnitedStates;
			case Nation.Russian:
				return Country.SovietUnion;
		}
		return Country.GreatBritain;
	}

	public void PropagateSaveProfileToSteamCloud() {
	}

	/// <summary>
	/// Returns a profile, or null. If the main file is missing, the backup is tried and null means
	/// no profile at all. If the main file exists but fails to load, invalidProfile is set and a
	/// message box is started, and LoadFromFile then waits instead of resetting.
	/// </summary>
	private ProfileState GetLocalProfileState() {
		ProfileState localProfile = null;

		string profilePath = GetProfileFilePath();
		// Inserts "backup_" before the file name, so ".../Profile/profile.savegame" becomes
		// ".../Profile/backup_profile.savegame".
		string profilePathBackup = profilePath.Insert(profilePath.LastIndexOf("/") + 1, "backup_");
		if (!File.Exists(GetProfileFilePath())) {
			if (File.Exists(profilePathBackup)) {
				localProfile = SaveGameSerializer.LoadProfile(profilePathBackup) as ProfileState;
			}
			return localProfile;
		}

		localProfile = SaveGameSerializer.LoadProfile(GetProfileFilePath()) as ProfileState;


		if (localProfile == null) {
			// failed to load 
			invalidProfile = true;
			// Before the user chooses, the current backup is copied under a time-stamped name so
			// that file survives the choice.
			SaveBackupProfileWithUniqueName();
			
			if (File.Exists(profilePathBackup)) {
				StartCoroutine(ShowLoadLastProfileMessageBox());
			} else {
				StartCoroutine(ShowNewProfileMessageBox());
			}
			return null;
		}
		
		return localProfile;
	}

	/// <summary>
	/// Polls each frame until the message box exists. Accepting copies the backup over the main
	/// file and loads it, falling back to the new-profile box if the backup is unreadable too.
	/// Declining quits.
	/// </summary>
	private IEnumerator ShowLoadLastProfileMessageBox() {
		while (MessageBoxUI.instance == null) {
			yield return 0;
		}

		MessageBoxUI.instance.SetActive(true, MessageBoxUI.MessageBoxType.YesQuit, "FailedToLoadProfile", true);
		MessageBoxUI.instance.selectAction = () => {
			string profileBackupPath = GetProfileFilePath();
			profileBackupPath = profileBackupPath.Insert(profileBackupPath.LastIndexOf("/") + 1, "backup_");
			try {
				File.Copy(profileBackupPath, GetProfileFilePath(), true);
			} catch (Exception) {
				// Do not handle
			}
			var localProfile = SaveGameSerializer.LoadProfile(profileBackupPath) as ProfileState;
			if (localProfile == null) {
				StartCoroutine(ShowNewProfileMessageBox());
			} else {
				invalidProfile = false;
				LoadFromFile(localProfile);
			}
		};
		MessageBoxUI.instance.backAction = () => {
			// close the game without save
			Application.Quit();
		};
	}

	/// <summary>
	/// Waits for the message box and then one end of frame before showing it. Accepting clears
	/// invalidProfile and resets the profile, which also saves it.
	/// </summary>
	private IEnumerator ShowNewProfileMessageBox() {
		while (MessageBoxUI.instance == null) {
			yield return 0;
		}

		yield return new WaitForEndOfFrame();

		MessageBoxUI.instance.SetActive(true, MessageBoxUI.MessageBoxType.YesQuit, "FailedToLoadBackupProfile", true);
		MessageBoxUI.instance.selectAction = () => {
			invalidProfile = false;
			ResetProfile();
		};
		MessageBoxUI.instance.backAction = () => {
			// close the game without save
			Application.Quit();
		};
	}

	/// <summary>
	/// The stamp is the year followed by two-digit month, day, hour, minute and second, then
	/// "_backup_". It is placed in front of the backup file name. Errors are swallowed, so a failed
	/// copy never stops loading.
	/// </summary>
	private void SaveBackupProfileWithUniqueName() {
		try {
			string profilePath = GetProfileFilePath();

			// if file doe not exist, it is not necessary to backup
			string bakFilePath = profilePath.Insert(profilePath.LastIndexOf("/") + 1, "backup_");
			if (File.Exists(bakFilePath)) {

				// set unique backup file name
				var currentTime = DateTime.Now;
				var bakFileName = currentTime.Year + currentTime.Month.ToString("00") + currentTime.Day.ToString("00") + currentTime.Hour.ToString("00") + currentTime.Minute.ToString("00") + currentTime.Second.ToString("00") + "_backup_";
				string bakCopyFilePath = bakFilePath.Insert(bakFilePath.LastIndexOf("/") + 1, bakFileName);

				File.Copy(bakFilePath, bakCopyFilePath, true);
			}
		}
		catch (Exception) {
			// Do not handle
		}
	}

	private ProfileState GetRemoteProfileState() {
		return null;
	}

	/// <summary>
	/// A merge happens only when both profiles are present. With just one present, that one is
	/// returned unchanged.
	/// </summary>
	private ProfileState GetMergedProfile() {
		ProfileState localProfile = GetLocalProfileState();
		ProfileState remoteProfile = GetRemoteProfileState();
		
		if (localProfile == null && remoteProfile == null) {
			// no profile
			return null;
		} else if(remoteProfile == null) {
			// local only
			return localProfile;
		} else if (localProfile == null) {
			// remote only
			return remoteProfile;
		} 

		return ProfileState.MergeProfileStates(localProfile, remoteProfile);

	}


	/// <summary>
	/// Index 0 is always Playable. Indices 1 to 5 read addonVisibilities, which stay Unavailable,
	/// the enum's first value, until UpdateAddonAvailability sets them. Any other index is
	/// Unavailable.
	/// </summary>
	internal AddonVisibilityState GetAddonState(int index) {
		if (index == 0) {
			// The base game is always playable
			return AddonVisibilityState.Playable;
		} else if (index > 0 && index <= 5) {
			return addonVisibilities[index];
		}
		// unknown addon
		return AddonVisibilityState.Unavailable;
	}

	/// <summary>
	/// Addons 1 to 4 are Unavailable unless their release flag is set. A released addon is Playable
	/// when its asset bundle is present, otherwise Purchaseable. With the release table as shown,
	/// all four end up Unavailable.
	/// </summary>
	internal void UpdateAddonAvailability() {
		const int addonCount = 5;

		for (var addonIndex = 1; addonIndex < addonCount; ++addonIndex) {
			if (!addonReleaseStates[addonIndex]) {
				addonVisibilities[addonIndex] = AddonVisibilityState.Unavailable;
				continue;
			}

			bool haveSimData = AssetBundleManager.HaveAssetBundle(addonDataNames[addonIndex], string.Empty);
			if (haveSimData) {
				addonVisibilities[addonIndex] = AddonVisibilityState.Playable;
				continue;
			}

			addonVisibilities[addonIndex] = AddonVisibilityState.Purchaseable;
		}

		// Slot 5 follows only the preorder bundle and ignores the release table.
		var preOrderAddon = 5;
		bool havePreorder = AssetBundleManager.HaveAssetBundle(AssetBundleManager.AssetBundleNames.AddonPreorder, string.Empty);
		if (havePreorder) {
			addonVisibilities[preOrderAddon] = AddonVisibilityState.Playable;
		} else {
			addonVisibilities[preOrderAddon] = AddonVisibilityState.Unavailable;
		}
	}

	/// <summary>
	/// Indexed by addon number. Entry 0 matches the base game, which UpdateAddonAvailability never
	/// checks.
	/// </summary>
	private AssetBundleManager.AssetBundleNames[] addonDataNames = {
		AssetBundleManager.AssetBundleNames.BaseScenes, 
		AssetBundleManager.AssetBundleNames.Addon1Voices, 
		AssetBundleManager.AssetBundleNames.Addon2Scenes,
		AssetBundleManager.AssetBundleNames.Addon3Voices,
		AssetBundleManager.AssetBundleNames.Addon4Scenes,
	};
	
	/// <summary>
	/// Release flag per addon index, read only for indices 1 to 4.
	/// </summary>
	private bool[] addonReleaseStates = {
		true,
		false,
		false,
		false,
		false,
	};
	
	/// <summary>
	/// Six slots so that the preorder addon at index 5 fits beside indices 0 to 4.
	/// </summary>
	private AddonVisibilityState[] addonVisibilities = new AddonVisibilityState[6];
}
