/*
 * Drives AchievementSystem's checks from profile progress, the active campaign pack, badge counts
 * and the state of the other achievements. StartAchievements spawns and initializes the
 * achievement system, then spawns the statistics system that the badge test reads through its
 * singleton. Each test edits profile or statistics state directly and then calls a check method
 * such as OnCampaignMissionCompleted so the system evaluates it again.
 */
using System.Reflection;
using Xunit;
using A = AchievementSystem.AchievementID;

namespace Tests
{
	public class ProfileAchievementTests
	{
		static AchievementSystem StartAchievements()
		{
			var achievements = ProfileKit.Spawn<AchievementSystem>("AchievementSystem");
			achievements.Initialize();
			ProfileKit.Spawn<StatisticsSystem>("StatisticsSystem");
			return achievements;
		}

		/// <summary>
		/// Indexes the achievements array by the enum value, so it relies on the array order
		/// matching AchievementID.
		/// </summary>
		static bool Has(AchievementSystem s, A id) => s.achievements[(int)id].achieved;

		/// <summary>
		/// Overwrites one entry of the private badgeStatus array, indexed by BadgeType; if the
		/// field is renamed, GetField returns null and the call throws.
		/// </summary>
		static void Badges(StatisticsSystem stats, BadgeType type, int count) =>
			((int[])typeof(StatisticsSystem).GetField("badgeStatus", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(stats))[(int)type] = count;

		[Fact]
		public void CampaignProgressInTheProfileUnlocksAchievementsAtTheirThresholds()
		{
			ProfileKit.FreshWorld();
			var profile = ProfileKit.StartProfile(Missions.GE01);
			var ach = StartAchievements();
			ach.OnCampaignMissionCompleted();
			Assert.False(Has(ach, A.Complete1CampaignMission));

			// The loop steps through the enum's numeric values, so GE01 to GE06 must be
			// consecutive.
			for (var m = Missions.GE01; m <= Missions.GE06; m++)
				profile.missionProgress[(int)m].star = 3;
			ach.OnCampaignMissionCompleted();
			Assert.True(Has(ach, A.Complete1CampaignMission));
			Assert.True(Has(ach, A.Complete1CampaignMissionFor3Stars));
			Assert.False(Has(ach, A.CompleteTheGermanCampaign));

			// 7 missions complete the campaign; 27 of 28 stars is not yet 100 percent.
			profile.missionProgress[(int)Missions.GE07].star = 3;
			// With GE07 at 3 stars and six challenges done, the count is 7*3 + 6 = 27.
			for (var m = Missions.GE01; m <= Missions.GE06; m++)
				profile.missionProgress[(int)m].challenge1 = true;
			ach.OnCampaignMissionCompleted();
			Assert.True(Has(ach, A.CompleteTheGermanCampaign));
			Assert.False(Has(ach, A.Earn28StarsInTheGermanCampaign));
			Assert.True(Has(ach, A.Complete1CampaignMissionChallange));
			profile.missionProgress[(int)Missions.GE07].challenge1 = true;
			ach.OnCampaignMissionCompleted();
			Assert.True(Has(ach, A.Earn28StarsInTheGermanCampaign));
		}

		[Fact]
		public void PackAchievementsProgressOnlyWhileTheirPackIsPlayed()
		{
			ProfileKit.FreshWorld();
			var profile = ProfileKit.StartProfile(Missions.GE01);
			var ach = StartAchievements();
			profile.missionProgress[(int)Missions.Addon1_AL01].star = 1;
			ach.OnCampaignMissionCompleted();
			// Progress in an addon mission is ignored while the meta game's pack is the base one
			// that StartProfile set for GE01.
			Assert.False(Has(ach, A.LastStand));
			MetaGameSingleton<MetaGame>.instance.campaignPack = CampaignPack.Addon1;
			ach.OnCampaignMissionCompleted();
			Assert.True(Has(ach, A.LastStand));
			Assert.False(Has(ach, A.Encirclement));
		}

		[Fact]
		public void BadgeAchievementsSumTheBadgeAndItsExtendedForm()
		{
			ProfileKit.FreshWorld();
			ProfileKit.StartProfile(Missions.GE01);
			var ach = StartAchievements();
			var stats = MonoBehaviourSingleton<StatisticsSystem>.instance;
			Badges(stats, BadgeType.SteelWall, 6);
			Badges(stats, BadgeType.SteelWallExtended, 4);
			Badges(stats, BadgeType.Headshot, 9);
			Badges(stats, BadgeType.Wounded, 5);
			ach.OnCampaignMissionCompleted();
			// SteelWall 6 plus SteelWallExtended 4 reach 10, and Headshot's 9 falls one short; all
			// four counts total 6+4+9+5 = 24, one below 25.
			Assert.True(Has(ach, A.SteelWallX10OnASingleMission));
			Assert.False(Has(ach, A.DeadeyeX10OnASingleMission));
			Assert.False(Has(ach, A.Collect25BadgesOnASingleMission));
			// Raising Wounded from 5 to 6 brings the total to 25.
			Badges(stats, BadgeType.Wounded, 6);
			ach.OnCampaignMissionCompleted();
			Assert.True(Has(ach, A.Collect25BadgesOnASingleMission));
			Assert.False(Has(ach, A.CombatMedicX10OnASingleMission));
		}

		[Fact]
		public void TheMasterAchievementNeedsEveryOtherBaseGameAchievement()
		{
			ProfileKit.FreshWorld();
			var ach = StartAchievements();
			// Unlocks the achievements at indices 1 to 24; as the later steps show,
			// WinASkirmishBattle and Destroy1000Units are not among them.
			for (int i = 1; i < 25; i++)
				ach.UnlockAchievement(ach.achievements[i]);
			ach.achievements[(int)A.LastStand].achieved = true; // an addon one does not count
			ach.CheckMasterAchievement();
			Assert.False(Has(ach, A.CompleteAllOtherAchievements));
			// Winning a skirmish unlocks its own achievement, but the master stays locked while
			// Destroy1000Units is still missing.
			ach.OnMultiplayerMissionCompleted();
			Assert.True(Has(ach, A.WinASkirmishBattle));
			Assert.False(Has(ach, A.CompleteAllOtherAchievements));
			ach.UnlockAchievement(ach.achievements[(int)A.Destroy1000Units]);
			ach.CheckMasterAchievement();
			Assert.True(Has(ach, A.CompleteAllOtherAchievements));
		}

		[Fact]
		public void ScoreAddsCappedBadgeBonusesToTheDamageBalance()
		{
			ProfileKit.FreshWorld();
			var stats = ProfileKit.Spawn<StatisticsSystem>("StatisticsSystem");
			stats.damageCaused = 1500;
			stats.damageReceived = 500;
			// The base is damage caused minus damage received: 1500 - 500 = 1000.
			Assert.Equal(1000, stats.GetTotalScore());
			// A base of 1000 and 3 Demolisher badges add 1000*3*0.03 = 90.
			Badges(stats, BadgeType.Demolisher, 3);
			Assert.Equal(1090, stats.GetTotalScore());
			// At most 10 badges of a type count; the total counts them all.
			Badges(stats, BadgeType.Demolisher, 12);
			Badges(stats, BadgeType.SteelWall, 2);
			// The cap holds Demolisher's share at 1000*10*0.03 = 300, which leaves 10 for the two
			// SteelWall badges; the badge count is not capped, 12 + 2 = 14.
			Assert.Equal(1310, stats.GetTotalScore());
			Assert.Equal(14, stats.GetAllBadgeNumber());
			stats.extraScore = 5;
			Assert.Equal(1315, stats.GetTotalScore());
			// Bonuses scale a negative balance too, and the total never goes below 0.
			stats.damageReceived = 3000;
			// The balance is now 1500 - 3000 = -1500.
			Assert.Equal(0, stats.GetTotalScore());
		}
	}
}
