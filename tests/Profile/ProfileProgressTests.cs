/*
 * Checks that PlayerProfile keeps mission progress, stars, challenges, defaults and key bindings
 * across a restart. Each test gets its own data folder from FreshWorld and a started profile, and
 * its SetProgress calls apply to the meta game's current mission. RestartProfile destroys that
 * profile and starts a new one, which reads the saved file, or its backup, on its first Update.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

namespace Tests
{
	public class ProfileProgressTests
	{
		static MetaGame Meta => MetaGameSingleton<MetaGame>.instance;

		[Fact]
		public void MissionProgressIsSavedAndLoadedBackByTheNextStart()
		{
			string dir = ProfileKit.FreshWorld();
			var profile = ProfileKit.StartProfile(Missions.GE03);
			Assert.True(profile.initialized);
			profile.SetGeneral(GeneralType.Support);
			// SetProgress writes to the current mission, GE03 here, because StartProfile set the
			// meta game to it.
			profile.SetProgress(3, 1200, false);
			profile.unitsDestroyed = 57;
			profile.Save();
			Assert.True(File.Exists(dir + "/Profile/profile.savegame"));

			// The new profile reads back what Save wrote to Profile/profile.savegame in this data
			// folder.
			profile = ProfileKit.RestartProfile(profile);
			Assert.Equal(3, profile.GetNormalStar(Missions.GE03));
			Assert.Equal(1200, profile.missionProgress[(int)Missions.GE03].bestScore);
			Assert.Equal(GeneralType.Support, profile.missionProgress[(int)Missions.GE03].bestGeneral);
			Assert.True(profile.missionProgress[(int)Missions.GE03].isCompletedWithGeneral[(int)GeneralType.Support]);
			Assert.Equal(GeneralType.Support, profile.GetSelectedGeneral());
			Assert.Equal(57, profile.unitsDestroyed);
		}

		[Fact]
		public void ProgressIsNeverLoweredAndStarsCountTheBetterModePlusChallenge()
		{
			ProfileKit.FreshWorld();
			var profile = ProfileKit.StartProfile(Missions.GE02);

			profile.SetProgress(3, 900, false);
			profile.SetProgress(1, 500, false);
			profile.SetProgress(2, 100, true);
			var p = profile.missionProgress[(int)Missions.GE02];
			// The later 1-star call does not lower star, 900 stays the best score over 500, and
			// the call with true fills silverStar instead.
			Assert.Equal(3, p.star);
			Assert.Equal(2, p.silverStar);
			Assert.Equal(900, p.bestScore);
			Assert.True(profile.IsChallengeModeUnlocked());

			Meta.currentChallenge = ChallengeType.First;
			// With the first challenge selected, even a call with no stars and no score records
			// the challenge as done.
			profile.SetProgress(0, 0, false);
			Assert.True(profile.IsChallangeModeCompleted(Missions.GE02));
			// star 3, silverStar 2 and the first challenge give 4.
			Assert.Equal(4, profile.GetEarnedStar(Missions.GE02));
			Assert.Equal(1, profile.GetNumberOfChallangesCompleted(Campaign.German));
			Assert.Equal(0, profile.GetNumberOfChallangesCompleted(Campaign.Allied));

			// Challenges open only with exactly 3 normal stars.
			Meta.currentMission = Missions.GE04;
			profile.SetProgress(2, 0, false);
			Assert.False(profile.IsChallengeModeUnlocked());
			Meta.currentMission = Missions.GE05;
			profile.SetProgress(2, 0, true);
			// GE02 and GE04 hold normal stars, while GE05 has only silver ones, which the count
			// includes only when its second argument is true.
			Assert.Equal(2, profile.GetNumberOfMissionsCompletedInCampaign(Campaign.German));
			Assert.Equal(3, profile.GetNumberOfMissionsCompletedInCampaign(Campaign.German, true));
		}

		[Fact]
		public void AFreshProfileStartsFromTheDefaults()
		{
			ProfileKit.FreshWorld();
			var profile = ProfileKit.StartProfile();
			// A fresh profile is not empty: US10 already holds one star.
			Assert.Equal(1, profile.GetNormalStar(Missions.US10));
			Assert.Equal(0, profile.GetNormalStar(Missions.GE01));
			Assert.Equal(3, profile.starsTooltipCounter);
			Assert.Equal(PlayerProfile.germanInfantryGeneralID, profile.lastSelectedMPGeneralID);
			Assert.Equal(GeneralType.Tank, profile.GetSelectedGeneral());
			Assert.Equal(KeyboardLayoutSchemes.GetScheme(KeyboardLayoutScheme.SuddenStrike), profile.keyBindingProfiles[1]);
		}

		[Fact]
		public void AMissingProfileIsReadFromItsBackupAndAnOlderVersionIsReset()
		{
			string dir = ProfileKit.FreshWorld();
			var profile = ProfileKit.StartProfile(Missions.GE06);
			profile.SetProgress(2, 300, false); // the second save keeps the first as backup_
			profile.SetProgress(3, 400, false);
			// With the main file gone, only backup_profile.savegame is left, and it holds the
			// 2-star save.
			File.Delete(dir + "/Profile/profile.savegame");

			profile = ProfileKit.RestartProfile(profile);
			Assert.Equal(2, profile.GetNormalStar(Missions.GE06));

			// A profile saved by an older build is replaced by a fresh one.
			profile.profileVersion -= 0.01f;
			profile.Save();
			// The backup holds the earlier save made by the current version, so deleting it leaves
			// only the older file to read.
			File.Delete(dir + "/Profile/backup_profile.savegame");
			profile = ProfileKit.RestartProfile(profile);
			Assert.Equal(0, profile.GetNormalStar(Missions.GE06));
		}

		[Fact]
		public void SavedKeyBindingsKeepTheirChoicesAndGainNewCommands()
		{
			ProfileKit.FreshWorld();
			ControlSettings.keyboardLayoutScheme = KeyboardLayoutScheme.Classic;
			var profile = ProfileKit.StartProfile();
			KeyboardLayoutSchemes.SetKeyBindOverrideExisting(KeyboardCommand.CommandPanel02, KeyCode.J);
			// Classic uses the first binding profile, so both the J binding and the removed
			// command apply to the bindings in use.
			profile.keyBindingProfiles[0].Remove(KeyboardCommand.QuickSave); // as saved before the command existed
			profile.Save();

			profile = ProfileKit.RestartProfile(profile);
			Assert.Equal(KeyCode.J, KeyboardLayoutSchemes.GetHotKey(KeyboardCommand.CommandPanel02));
			// J shows that the saved choice was read back, and QuickSave gets F7 again from the
			// scheme's defaults.
			Assert.Equal(KeyCode.F7, KeyboardLayoutSchemes.GetHotKey(KeyboardCommand.QuickSave));
		}
	}
}
