/*
 * Checks the leaderboard upload path, addon availability for a profile that owns nothing, and the
 * loading of mod bundles from a folder. The leaderboard tests reset the Steam state, either sign
 * in or stay signed out, and then pump the asynchronous results with SteamAPI.RunCallbacks.
 * CaptureLog records the text of every message logged during one pump, and the assertions read the
 * board's outcome from those lines.
 */
using System.Collections.Generic;
using System.IO;
using Steamworks;
using UnityEngine;
using Xunit;

namespace Tests
{
	public class PlatformServiceTests
	{
		static List<string> CaptureLog(System.Action run)
		{
			var lines = new List<string>();
			// Of the callback's message, stack trace and log type, only the message text is kept.
			Application.LogCallback cb = (c, s, t) => lines.Add(c);
			Application.logMessageReceived += cb;
			// The finally removes the handler even when run throws, so log output from later code
			// never lands in this list.
			try { run(); }
			finally { Application.logMessageReceived -= cb; }
			return lines;
		}

		[Fact]
		public void AScoreUploadedAfterSignInReachesTheBoard()
		{
			SteamStandIn.Reset();
			SteamStandIn.SignIn(76561198000000001UL);
			var board = new SteamLeaderboard((LeaderboardID)0);
			// The board's handle comes with the find callback; before it no upload is made.
			Assert.False(board.UploadScore(500, ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest));
			// Delivers the find result, which gives the board the handle the next upload needs.
			SteamAPI.RunCallbacks();

			Assert.True(board.UploadScore(500, ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest));
			// The upload's result is reported only when callbacks run, and the board logs it; a
			// first score of 500 is new and changes the board.
			var log = CaptureLog(SteamAPI.RunCallbacks);
			Assert.Contains(log, l => l.Contains("Completed - 1 NewScore: 1 Score 500 HasChanged - 1"));

			// Keep-best leaves a higher stored score in place.
			board.UploadScore(400, ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest);
			log = CaptureLog(SteamAPI.RunCallbacks);
			// Under keep-best, 400 is below the stored 500, so the result reports no change.
			Assert.Contains(log, l => l.Contains("Score 400 HasChanged - 0"));
			SteamStandIn.Reset();
		}

		[Fact]
		public void SignedOutTheLeaderboardIsNeverFoundAndNothingIsUploaded()
		{
			SteamStandIn.Reset();
			var board = new SteamLeaderboard((LeaderboardID)0);
			// Signed out, the find request fails when callbacks run, and its error is logged.
			var log = CaptureLog(SteamAPI.RunCallbacks);
			Assert.Contains(log, l => l.Contains("error retrieving the Leaderboard"));
			Assert.False(board.UploadScore(500, ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest));
		}

		[Fact]
		public void AddonsThatAreNotOwnedAreNotPlayable()
		{
			ProfileKit.FreshWorld();
			var profile = ProfileKit.StartProfile();
			profile.UpdateAddonAvailability();
			Assert.Equal(PlayerProfile.AddonVisibilityState.Playable, profile.GetAddonState(0));
			for (int addon = 1; addon <= 5; addon++)
				Assert.Equal(PlayerProfile.AddonVisibilityState.Unavailable, profile.GetAddonState(addon));
			Assert.Equal(PlayerProfile.AddonVisibilityState.Unavailable, profile.GetAddonState(6));
			Assert.False(AssetBundleManager.HaveAssetBundle(AssetBundleManager.AssetBundleNames.AddonPreorder, string.Empty));
		}

		[Fact]
		public void ModBundlesAreLoadedFromFilesWithoutAnExtension()
		{
			string dir = ProfileKit.FreshWorld();
			var meta = ProfileKit.Spawn<MetaGame>("MetaGame");
			string mods = dir + "/Mods";
			Directory.CreateDirectory(mods);
			File.WriteAllText(mods + "/units", "bundle");
			File.WriteAllText(mods + "/units.manifest", "manifest");

			AssetBundleManager.LoadModAssetBundles(mods);
			Assert.Equal(2, AssetBundleManager.modBundles.Length);
			Assert.Equal("units", AssetBundleManager.modBundles[0].name);
			// The two files give two slots, but only the file without an extension becomes a
			// bundle; the manifest's slot stays null.
			Assert.Null(AssetBundleManager.modBundles[1]);
			Assert.True(meta.IsModActive());

			// A folder that is gone unloads the previous mod.
			var previous = AssetBundleManager.modBundles[0];
			AssetBundleManager.LoadModAssetBundles(dir + "/NoMods");
			Assert.Null(AssetBundleManager.modBundles);
			// Unity's overloaded == is true for a destroyed object, so this checks that the
			// earlier bundle was destroyed and not just dropped from the array.
			Assert.True(previous == null);
			Assert.False(meta.IsModActive());
		}
	}
}
