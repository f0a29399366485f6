/*
 * Checks how PlayerProfile records mission results, totals stars and completed missions per
 * campaign, saves progress for the next start and seeds base skills on a fresh profile. Each test
 * starts from CampaignRig.Reset, which empties the save folder, then adds Multiplayer, MetaGame
 * and PlayerProfile. Results go through Win: SetProgress takes no mission, so each result is filed
 * under whatever mission, campaign and challenge MetaGame names at that moment.
 */
using System;
using Xunit;

namespace Tests
{
	public class CampaignProfileTests : IDisposable
	{
		readonly MetaGame meta;
		readonly PlayerProfile profile;

		/// <summary>
		/// xUnit builds a fresh instance for each test, so this runs once per test and every test
		/// begins with no saved profile.
		/// </summary>
		public CampaignProfileTests()
		{
			CampaignRig.Reset();
			CampaignRig.Add<Multiplayer>();
			meta = CampaignRig.Add<MetaGame>();
			meta.gameState = MetaGame.GameState.GamePlay;   // in a mission: stepping a frame loads no menu
			profile = CampaignRig.Add<PlayerProfile>();
		}
		public void Dispose() { UnityEngine.StandIn.Player.Reset(); }

		/// <summary>
		/// Sets MetaGame the way a finished mission leaves it before recording.
		/// GetMissionCampaign(...).Value throws for a mission with no campaign, so only campaign
		/// missions can be passed here.
		/// </summary>
		void Win(Missions mission, int star, int score, bool easy = false, ChallengeType challenge = ChallengeType.None)
		{
			meta.currentMission = mission;
			meta.currentCampagin = MetaGame.GetMissionCampaign(mission).Value;
			meta.currentChallenge = challenge;
			profile.SetProgress(star, score, easy);
		}

		[Fact]
		public void ProgressKeepsTheBestOfEachDifficultyAndNeverLowersIt()
		{
			meta.currentCampagin = Campaign.Soviet;
			profile.SetGeneral(GeneralType.Support);
			// The replay at 300 with 1 star must leave 2 stars and 800. The easy run's 3 stars go
			// to silverStar only, and its score of 100 does not replace 800.
			Win(Missions.SU02, 2, 800);
			Win(Missions.SU02, 1, 300);                 // a worse replay
			Win(Missions.SU02, 3, 100, easy: true);     // easy mode gives silver stars only
			var p = profile.missionProgress[(int)Missions.SU02];
			Assert.Equal(2, p.star);
			Assert.Equal(3, p.silverStar);
			Assert.Equal(800, p.bestScore);
			Assert.Equal(GeneralType.Support, p.bestGeneral);
			Assert.True(p.isCompletedWithGeneral[(int)GeneralType.Support]);
			Assert.False(p.isCompletedWithGeneral[(int)GeneralType.Tank]);

			// A win under ChallengeType.First sets challenge1 alone, and it also lifts star from 2
			// to 3, which the star totals below depend on.
			Win(Missions.SU02, 3, 900, challenge: ChallengeType.First);
			Assert.True(p.challenge1);
			Assert.False(p.challenge2);
			// "star 3, silverStar 2 and challenge1 give 4": the better of normal and easy, plus one for the first challenge
			Assert.Equal(4, profile.GetEarnedStar(Missions.SU02));
			// SU02 is the only Soviet mission with progress, so the campaign total equals its 4.
			Assert.Equal(4, profile.GetAvailableStars(Campaign.Soviet));
			Assert.Equal(1, profile.GetNumberOfChallangesCompleted(Campaign.Soviet));
			// Challenges are counted per campaign, so SU02's challenge adds nothing to the German
			// count.
			Assert.Equal(0, profile.GetNumberOfChallangesCompleted(Campaign.German));
		}

		[Fact]
		public void MissionsCountForTheirOwnCampaignAndChallengesOpenOnlyAtThreeStars()
		{
			// GE02 normal with 1 star, GE03 easy only, AL01 with 3 stars, Addon1_GE01 with 2
			// stars.
			Win(Missions.GE02, 1, 10);
			Win(Missions.GE03, 1, 10, easy: true);
			Win(Missions.AL01, 3, 10);
			Win(Missions.Addon1_GE01, 2, 10);

			// Only GE02 counts for German: GE03 has only an easy result, and Addon1_GE01 belongs
			// to DunkirkGerman.
			Assert.Equal(1, profile.GetNumberOfMissionsCompletedInCampaign(Campaign.German));
			// With isChallange the count becomes 2, so GE03's easy-only result is included there.
			Assert.Equal(2, profile.GetNumberOfMissionsCompletedInCampaign(Campaign.German, isChallange: true));
			Assert.Equal(1, profile.GetNumberOfMissionsCompletedInCampaign(Campaign.DunkirkGerman));
			// Counts GE02, AL01 and Addon1_GE01; including easy adds GE03 for 4. Only AL01 reached
			// three stars.
			Assert.Equal(3, profile.GetNumberOfMissionsCompletedInAnyCampaign());
			Assert.Equal(4, profile.GetNumberOfMissionsCompletedInAnyCampaign(includeEasy: true));
			Assert.Equal(1, profile.GetNumberOfThreeStarMissions());

			// Unlocking follows the current mission's own stars: AL01 has 3, GE02 only 1.
			meta.currentMission = Missions.AL01;
			Assert.True(profile.IsChallengeModeUnlocked());
			meta.currentMission = Missions.GE02;
			Assert.False(profile.IsChallengeModeUnlocked());

			// every mission of the campaign can give 4 stars
			meta.currentCampagin = Campaign.Allied;
			// The Allied missions are counted from MetaGame's mapping, so the expected maximum
			// follows the mission table instead of a fixed number.
			int alliedMissions = 0;
			foreach (Missions m in Enum.GetValues(typeof(Missions)))
				if (MetaGame.GetMissionCampaign(m) == Campaign.Allied) alliedMissions++;
			Assert.Equal(4 * alliedMissions, profile.GetMaxStars());
		}
	
		[Fact]
		public void ProgressIsSavedAndTheNextStartLoadsIt()
		{
			// Destroying the profile and adding another one models a restart. The save sits in the
			// folder Reset set through GAME_DATA_DIR, and the new component reads it only on its
			// first update.
			Win(Missions.GE04, 3, 1234);
			UnityEngine.Object.DestroyImmediate(profile.gameObject);
			var next = CampaignRig.Add<PlayerProfile>();
			UnityEngine.StandIn.Player.Step(1 / 30f);   // the profile loads on its first update
			Assert.True(next.initialized);
			Assert.Equal(3, next.missionProgress[(int)Missions.GE04].star);
			Assert.Equal(1234, next.missionProgress[(int)Missions.GE04].bestScore);
			Assert.Equal(1, next.GetNumberOfMissionsCompletedInCampaign(Campaign.German));
		}

		[Fact]
		public void AFreshProfileGivesEveryGeneralItsOwnBaseSkills()
		{
			// Replaces the prototype the rig made with one whose skill trees are filled by
			// reflection below.
			var proto = profile.skillSystemPrototype = UnityEngine.ScriptableObject.CreateInstance<SkillSystemPrototype>();
			int next = (int)SkillType.Survive;
			foreach (var f in typeof(SkillSystemPrototype).GetFields())   // each tree its own four skills
				if (f.FieldType == typeof(SkillSystemPrototype.SkillTree))
				{
					var tree = new SkillSystemPrototype.SkillTree();
					// The counter starts at Survive's value and each draw is kept in 1 to 60 by %
					// 60 + 1 (59 gives 60, 60 gives 1). As long as fewer than sixty are handed
					// out, no two trees share a base skill.
					tree.base1 = (SkillType)(next++ % 60 + 1); tree.base2 = (SkillType)(next++ % 60 + 1);
					tree.base3 = (SkillType)(next++ % 60 + 1); tree.base4 = (SkillType)(next++ % 60 + 1);
					f.SetValue(proto, tree);
				}
			UnityEngine.StandIn.Player.Step(1 / 30f);   // no saved profile: the first update resets it
			Assert.True(profile.initialized);
			Assert.Equal(1, profile.missionProgress[(int)Missions.US10].star);   // "US10 starts with one star on a fresh profile"
			meta.currentMission = Missions.GE02;
			foreach (var campaign in new[] { Campaign.German, Campaign.Allied, Campaign.AfricaAllied })
			{
				meta.currentCampagin = campaign;
				// On a fresh profile each of these campaigns starts with Tank selected.
				Assert.Equal(GeneralType.Tank, profile.GetSelectedGeneral());
				foreach (var general in new[] { GeneralType.Infantry, GeneralType.Tank, GeneralType.Support })
				{
					// Base skills are checked for the selected general, so each general is
					// selected in turn before its tree is checked.
					profile.SetGeneral(general);
					foreach (var skill in proto.GetSkillTree(campaign, general).GetBaseSkills())
						Assert.True(profile.IsSkillAvaliable(PlayerId.Player1, skill), campaign + " " + general + " lacks its base skill " + skill);
				}
			}
		}
	}
}
