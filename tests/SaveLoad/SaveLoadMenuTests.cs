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

		static string[] Saves() => Directory.GetFiles(GameLogic.GetSaveGameDirectory(), "*.savegame2");

		// The quick save key (F7, as the keyboard layout binds it) writes the quick save; the in-game menu's LOAD lists it
		// and loads it back into the running mission, which goes on from the saved frame with its objectives.
		[Fact]
		public void TheQuickSaveLoadsBackFromTheInGameMenu()
		{
			StartTests.StartGame();
			OpenMainMenu();
			StartMission(Missions.SU01, 2);
			var mission = MonoBehaviourSingleton<Mission>.instance;
			Type("key F7");
			int saved = MonoBehaviourSingleton<GameLogic>.instance.frameCount;
			Assert.True(Assert.Single(Saves()).EndsWith("QuickSave.savegame2"));
			Until(() => MonoBehaviourSingleton<GameLogic>.instance.frameCount > saved + 60);

			Type("key Escape", "click LOAD");
			var row = MonoBehaviourSingleton<LoadSaveUI2>.instance.scrollContent.GetComponentInChildren<SavedGameUI>();
			Assert.True(row.savedGameInfo.loadParam.IsQuickSave && row.quickSaveObject.activeSelf);
			Type("click SU01_Title", "click LoadSaveUI2/Accept");
			Until(() => !mission && !MetaGameSingleton<MetaGame>.instance.IsLoadingSaveGame && Objectives().Length == 2);
			Assert.InRange(MonoBehaviourSingleton<GameLogic>.instance.frameCount, saved - 5, saved + 40);
			Assert.Equal(new[] { "su01_obj01", "su01_obj02" }, Objectives());
			Assert.Empty(errors);
		}

		// Delete asks first ("ConfirmDelete2"): No keeps the save, Yes deletes it; the list stays in use after, and its
		// Accept loads the save that is left.
		[Fact]
		public void ASaveIsDeletedOnlyOnceConfirmedAndTheListStaysInUse()
		{
			StartTests.StartGame();
			OpenMainMenu();
			StartMission(Missions.SU01, 2);
			var mission = MonoBehaviourSingleton<Mission>.instance;
			Type("key F7", "key Escape", "click SAVE", "wait 1", "click NewSave", "click LoadSaveUI2/Accept");
			Assert.Equal(2, Saves().Length);

			Type("click LOAD", "wait 1", "click LoadSaveUI2/Delete");
			var box = MonoBehaviourSingleton<MessageBoxUI>.instance;
			Assert.True(box.isActive);
			Assert.Equal("ConfirmDelete2", box.panel.text.text);
			Type("click NoButton");
			Assert.Equal(2, Saves().Length);
			Type("click LoadSaveUI2/Delete", "click YesButton");
			Assert.True(Assert.Single(Saves()).EndsWith("QuickSave.savegame2"));   // the newest, selected first, is gone

			Type("wait 1", "click LoadSaveUI2/Accept");
			Until(() => !mission && !MetaGameSingleton<MetaGame>.instance.IsLoadingSaveGame && Objectives().Length == 2);
			Assert.Empty(errors);
		}

		// Accept on a save that is there asks first ("OverWrite2") with the list still open under the question: No goes back
		// to the list, still in use; Yes overwrites the save and closes the list.
		[Fact]
		public void OverwritingASaveAsksFirstWithTheListStillOpen()
		{
			StartTests.StartGame();
			OpenMainMenu();
			StartMission(Missions.SU01, 2);
			// SAVE first readies the save in the background; Save (Accept) shows once that is done.
			Type("key Escape", "click SAVE");
			Until(() => !SaveGameSerializer.IsSerialising());
			Type("wait 1", "click NewSave", "click LoadSaveUI2/Accept");
			Until(() => !SaveGameSerializer.IsSerialising());
			string saved = Assert.Single(Saves());

			var list = MonoBehaviourSingleton<LoadSaveUI2>.instance;
			var box = MonoBehaviourSingleton<MessageBoxUI>.instance;
			Type("click SAVE");
			Until(() => !SaveGameSerializer.IsSerialising());
			Type("wait 1", "click SU01_Title", "click LoadSaveUI2/Accept");
			Assert.True(box.isActive);
			Assert.Equal("OverWrite2", box.panel.text.text);
			Assert.True(list.isActive);
			Type("click NoButton");
			Assert.True(list.isActive);
			Assert.Equal(list.gameObject, MetaGameSingleton<CommonUI>.instance.currentPanel);
			Assert.Equal(saved, Assert.Single(Saves()));

			var written = File.GetLastWriteTimeUtc(saved);
			Type("wait 1", "click LoadSaveUI2/Accept", "click YesButton");
			Until(() => !SaveGameSerializer.IsSerialising());
			Assert.Equal(saved, Assert.Single(Saves()));
			Assert.True(File.GetLastWriteTimeUtc(saved) > written);
			Assert.False(list.isActive);
			Assert.Empty(errors);
		}
	}
}
