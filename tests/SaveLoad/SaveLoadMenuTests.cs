using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Engine = UnityEngine.StandIn.Player;
using static Tests.CampaignMenuTests;
using static Tests.MainMenuScreensTests;

namespace Tests
{
	// A save made with the in-game menu's SAVE, loaded back from the main menu's LOAD, as the host builds the scenes.
	public class SaveLoadMenuTests : IDisposable
	{
		readonly List<string> errors = new List<string>();

		public SaveLoadMenuTests() { Application.logMessageReceived += Log; }
		public void Dispose() { Application.logMessageReceived -= Log; Engine.Reset(); }
		void Log(string text, string stack, LogType type) { if (type == LogType.Exception || text.Contains("has no receiver") || text.StartsWith("SaveGame failed")) errors.Add(text); }

		static Dictionary<string, Vector3> Positions() =>
			UnityEngine.Object.FindObjectsOfType<Unit>().Where(u => u.serverUnit != null).ToDictionary(u => u.name, u => u.serverUnit.ServerPosition);

		[Fact]
		public void ASaveMadeInTheMissionLoadsBackFromTheMainMenuIntoTheSameMission()
		{
			StartTests.StartGame();
			OpenMainMenu();
			var meta = MetaGameSingleton<MetaGame>.instance;
			StartMission(Missions.SU01, 2);   // as the menu's choice loads it (see CampaignMenuTests for the way there)

			var stood = Positions();
			Assert.NotEmpty(stood);

			Type("key Escape", "click SAVE");
			Assert.True(MonoBehaviourSingleton<LoadSaveUI2>.instance.isActive);
			Type("wait 1", "click NewSave", "click LoadSaveUI2/Accept");
			Assert.False(MonoBehaviourSingleton<LoadSaveUI2>.instance.isActive);
			var saved = Directory.GetFiles(GameLogic.GetSaveGameDirectory(), "*.savegame2");
			Assert.Single(saved);

			Type("click EXITMATCH", "click YesButton");
			Until(() => MonoBehaviourSingleton<MainMenuUI>.instance && (bool)Kit.Get(MonoBehaviourSingleton<MainMenuUI>.instance, "initialized"));
			Assert.False(MonoBehaviourSingleton<Mission>.instance);
			MenuUp();
			// The menu comes back on the campaign's screen; Escape leaves it for the main menu.
			Assert.True(MonoBehaviourSingleton<CampaignMenuUI>.instance.isActive);
			Type("key Escape", "click LoadButton");
			Assert.Equal("SU01_Title", MonoBehaviourSingleton<LoadSaveUI2>.instance.scrollContent.GetComponentInChildren<SavedGameUI>().missionText.text);
			Type("click SU01_Title", "click LoadSaveUI2/Accept");
			Until(() => !meta.IsLoadingSaveGame && Objectives().Length == 2);
			Assert.Equal(new[] { "su01_obj01", "su01_obj02" }, Objectives());
			// The units stand where they stood when the game was saved.
			var now = Positions();
			Assert.Equal(stood.Keys.OrderBy(k => k), now.Keys.OrderBy(k => k));
			foreach (var u in stood) Assert.True((now[u.Key] - u.Value).magnitude < 0.5f, u.Key + " at " + now[u.Key] + ", saved at " + u.Value);
			Assert.Equal(Missions.SU01, meta.currentMission);
			Assert.Equal(MetaGame.GameState.GamePlay, meta.gameState);
			Assert.Empty(errors);
		}
	}
}
