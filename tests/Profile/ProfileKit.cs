using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;
using Engine = UnityEngine.StandIn.Player;

namespace Tests
{
	// Shared start for the profile/settings tests: a fresh engine world and data folder, and the
	// language lists the game would merge from its language bundles (none exist here).
	static class ProfileKit
	{
		public static string FreshWorld()
		{
			Engine.Reset();
			string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "profile-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			Environment.SetEnvironmentVariable("GAME_DATA_DIR", dir);
			ForgetPlayerPrefs();
			AssetBundleManager.LoadLanguageBundles();
			LocalizationConfig.instance.availableUILanguages = new[] { "English", "German" };
			LocalizationConfig.instance.availableVoiceLanguages = new[] { "English", "German" };
			return dir;
		}

		// What a restart of the program does to PlayerPrefs: the next read comes from the file.
		public static void ForgetPlayerPrefs() =>
			typeof(PlayerPrefs).GetField("values", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

		// The meta game (its first state counted as entered, so stepping loads no scene) and a
		// profile that has run its first Update, as at start: loaded from the file or reset.
		public static PlayerProfile StartProfile(Missions mission = Missions.GE01)
		{
			var meta = MetaGameSingleton<MetaGame>.instance ?? Spawn<MetaGame>("MetaGame");
			meta.gameState = MetaGame.GameState.MainMenu;
			meta.currentMission = mission;
			meta.currentCampagin = MetaGame.GetMissionCampaign(mission) ?? Campaign.German;
			meta.campaignPack = MetaGame.GetMissionCampaignPack(mission);
			var profile = Spawn<PlayerProfile>("PlayerProfile", p => p.skillSystemPrototype = SkillAsset());
			Engine.Step(0.02f);
			return profile;
		}

		// The skill asset as the engine's loader leaves it: its [Serializable] members are never null.
		static SkillSystemPrototype SkillAsset()
		{
			var asset = ScriptableObject.CreateInstance<SkillSystemPrototype>();
			foreach (var f in typeof(SkillSystemPrototype).GetFields(BindingFlags.Public | BindingFlags.Instance))
				if (f.GetValue(asset) == null && f.FieldType.IsClass && f.FieldType.GetConstructor(Type.EmptyTypes) != null && !f.FieldType.IsArray)
					f.SetValue(asset, Activator.CreateInstance(f.FieldType));
			return asset;
		}

		public static PlayerProfile RestartProfile(PlayerProfile old)
		{
			Object.DestroyImmediate(old.gameObject);
			return StartProfile(MetaGameSingleton<MetaGame>.instance.currentMission);
		}

		// The program started as the host starts it (its scene builders, the title, then frames) up to the main menu taking
		// clicks; given the data folder of a former start, it is the next start of the program.
		public static MainMenuUI StartMainMenu(string data)
		{
			StartTests.StartGame(data);
			ForgetPlayerPrefs();
			Engine.LoadScene(MetaGame.titleScene);
			for (int frame = 0, ready = 0; frame < 1200 && ready < 30; frame++)
			{
				Engine.Step(1f / 60f);
				if (MonoBehaviourSingleton<MainMenuUI>.instance) ready++;
			}
			return MonoBehaviourSingleton<MainMenuUI>.instance;
		}

		public static T Spawn<T>(string name, Action<T> beforeAwake = null) where T : Component
		{
			var go = new GameObject(name);
			go.SetActive(false);
			var c = go.AddComponent<T>();
			beforeAwake?.Invoke(c);
			go.SetActive(true);
			return c;
		}
	}
}
