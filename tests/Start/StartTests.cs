using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Engine = UnityEngine.StandIn.Player;
using Object = UnityEngine.Object;

namespace Tests
{
	public class StartTests
	{
		[Fact]
		public void TitleLoadsMetaGameAndTheMainMenuSetsUpItsEntries()
		{
			// As the host starts the game: its scene builders, then the title scene, then frames.
			string data = StartGame();
			Engine.LoadScene(MetaGame.titleScene);
			string[] labels = new string[0];
			for (int frame = 0; frame < 600 && labels.Length == 0; frame++)
			{
				Engine.Step(1f / 60f);
				var menu = Object.FindObjectOfType<MainMenuUI>();
				if (menu != null)
					labels = menu.GetComponentsInChildren<MenuButtonUI>().Select(b => b.GetComponentInChildren<UnityEngine.UI.Text>()).Where(t => t != null && t.text != "").Select(t => t.text).ToArray();
			}

			Assert.True(MetaGameSingleton<PlayerProfile>.instance.initialized);
			Assert.Contains("GERMANCAMPAIGN", labels);
			Assert.Contains("SOVIETCAMPAIGN", labels);
			Assert.Contains("ALLIEDCAMPAIGN", labels);
			// The profile was created and saved under the data folder.
			Assert.NotEmpty(Directory.GetFiles(data, "*", SearchOption.AllDirectories));
			Engine.Reset();
		}

		// A fresh process as far as the game can tell: no asset bundles loaded yet, and an empty data folder unless one is
		// given (the folder a former start left).
		internal static string StartGame(string data = null)
		{
			if (data == null)
			{
				data = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "game-start-test-" + Environment.ProcessId);   // each test run its own, as runs may share the machine
				if (Directory.Exists(data)) Directory.Delete(data, true);
			}
			Environment.SetEnvironmentVariable("GAME_DATA_DIR", data);
			Engine.Reset();
			foreach (string field in new[] { "assetBundles", "languageBundles" })
				typeof(AssetBundleManager).GetField(field, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public).SetValue(null, null);
			Kit.Install();
			Scenes.Register();
			return data;
		}

		internal static MissionWatch StartMission(Missions mission)
		{
			StartGame();
			var watch = new MissionWatch(mission);
			Engine.LoadScene(MetaGame.titleScene);
			return watch;
		}

		[Fact]
		public void MissionLoadsThroughMetaGameAndItsScriptSetsUpItsObjectives()
		{
			// The server keeps time by the wall clock, so frames are stepped in real time.
			var watch = StartMission(Missions.SU01);
			var clock = System.Diagnostics.Stopwatch.StartNew();
			string[] objectives = new string[0];
			while (clock.Elapsed.TotalSeconds < 60 && objectives.Length < 2)
			{
				System.Threading.Thread.Sleep(16);
				Engine.Step(1f / 60f);
				Assert.False(watch.Frame());
				var mission = MonoBehaviourSingleton<Mission>.instance;
				if (mission)
					objectives = mission.objectives.Where(o => o?.objective != null).Select(o => o.objective.text).ToArray();
			}
			Assert.Equal(new[] { "su01_obj01", "su01_obj02" }, objectives);
			Assert.Equal(Missions.SU01, MetaGameSingleton<MetaGame>.instance.currentMission);
			Engine.Reset();

			// An addon the profile cannot play is not started, as the main menu hides it.
			watch = StartMission(Missions.Addon1_GE01);
			bool ended = false;
			for (int frame = 0; frame < 120 && !ended; frame++)
			{
				Engine.Step(1f / 60f);
				ended = watch.Frame();
			}
			Assert.True(ended);
			Assert.False(MonoBehaviourSingleton<Mission>.instance);
			Engine.Reset();
		}
	}
}
