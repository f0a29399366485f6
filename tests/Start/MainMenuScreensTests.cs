using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Engine = UnityEngine.StandIn.Player;
using Object = UnityEngine.Object;

namespace Tests
{
	// The main menu's screens as the host builds the scene, reached with the user's typed commands.
	public class MainMenuScreensTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for every test, so each test starts with an empty list and
		/// sees only its own messages.
		/// </summary>
		readonly List<string> errors = new List<string>();

		/// <summary>
		/// Subscribing here and unsubscribing in Dispose keeps a finished test's handler from
		/// collecting messages logged by later tests.
		/// </summary>
		public MainMenuScreensTests() { Application.logMessageReceived += Log; }
		public void Dispose()
		{
			Application.logMessageReceived -= Log;
			// The news test turns this variable on; clearing it here means later tests build their
			// menu with news disabled.
			Environment.SetEnvironmentVariable("GAME_REMOTE_SETTINGS", null);
			Engine.Reset();
		}
		/// <summary>
		/// Only exceptions and messages containing "has no receiver" count. Plain errors and
		/// warnings are ignored, so they never fail a test here.
		/// </summary>
		void Log(string text, string stack, LogType type) { if (type == LogType.Exception || text.Contains("has no receiver")) errors.Add(text); }

		internal static MainMenuUI OpenMainMenu()
		{
			// The menu is reached through the title scene, as in a real start, not by loading the
			// menu scene directly.
			Engine.LoadScene(MetaGame.titleScene);
			return MenuUp();
		}

		// Frames pass until the menu has set itself up and takes input.
		internal static MainMenuUI MenuUp()
		{
			// 600 frames of 1/60 s give the menu ten simulated seconds before the helper gives up
			// with an exception.
			for (int frame = 0; frame < 600; frame++)
			{
				Engine.Step(1f / 60f);
				var menu = Object.FindObjectOfType<MainMenuUI>();
				// Private fields are read through Kit.Get. Being initialized is not enough: the
				// menu returns only once startInputDelay has counted down to 0, so the first typed
				// line is not swallowed.
				if (menu && (bool)Kit.Get(menu, "initialized") && (int)Kit.Get(menu, "startInputDelay") == 0) return menu;
			}
			throw new Exception("the main menu did not come up");
		}

		// Each line as typed: a command, or a key pressed for a frame; then a frame passes.
		internal static void Type(params string[] lines)
		{
			foreach (string line in lines)
			{
				// "key Escape" yields "Escape" after the four-character prefix, which is parsed as
				// a KeyCode. Any other line runs as a command, and an unknown key name makes
				// Enum.Parse throw.
				var key = line.StartsWith("key ") ? Enum.Parse<KeyCode>(line.Substring(4)) : KeyCode.None;
				if (key != KeyCode.None) Engine.PressKey(key);
				else Commands.Run(line);
				// The first step lets the press or command take effect, so the key is held for
				// exactly one frame. The second step lets the release and any screen change settle
				// before the next line or an assert.
				Engine.Step(1f / 60f);
				if (key != KeyCode.None) Engine.ReleaseKey(key);
				Engine.Step(1f / 60f);
			}
		}

		/// <summary>
		/// GetComponentsInChildren without includeInactive returns only active buttons, so the
		/// labels are the entries currently shown, in hierarchy order.
		/// </summary>
		static string[] Entries(MainMenuUI menu) =>
			menu.GetComponentsInChildren<MenuButtonUI>().Select(b => b.GetComponentInChildren<Text>().text).ToArray();

		[Fact]
		public void EachScreenOpensFromTheMenuAndGoesBackAndEveryOpenPanelReceivesItsUpdates()
		{
			StartTests.StartGame();
			var menu = OpenMainMenu();
			var common = MetaGameSingleton<CommonUI>.instance;

			// A click command names its target by its label or object name, as in "CREDITS" or
			// "CreditsUI/Close".
			Type("click CREDITS");
			Assert.True(MonoBehaviourSingleton<CreditsUI>.instance.isActive);
			Assert.Equal(MonoBehaviourSingleton<CreditsUI>.instance.gameObject, common.currentPanel);
			// Opening extras straight after closing credits shows currentPanel moving to the new
			// panel.
			Type("click CreditsUI/Close", "click MISSIONEXTRAS");
			Assert.False(MonoBehaviourSingleton<CreditsUI>.instance.isActive);
			Assert.Equal(MonoBehaviourSingleton<MissionExtrasUI>.instance.gameObject, common.currentPanel);
			// Escape closes the panel without opening another, so no panel is current and the main
			// entries show again.
			Type("key Escape");
			Assert.Null(common.currentPanel);
			Assert.Contains("CREDITS", Entries(menu));

			Type("click BackButton", "click LoadButton");
			Assert.True(MonoBehaviourSingleton<LoadSaveUI2>.instance.isActive);
			// With no save files, the list holds only one label whose text is the NoSaves key.
			Assert.Equal("NoSaves", MonoBehaviourSingleton<LoadSaveUI2>.instance.scrollContent.GetComponentInChildren<Text>().text);
			Type("key Escape", "click MULTIPLAYER");
			// Multiplayer replaces the entries with exactly these three, in this order.
			Assert.Equal(new[] { "INTERNET", "QUICKMATCH", "LAN" }, Entries(menu));
			Type("click BackButton");
			Assert.Contains("BONUSMISSIONS", Entries(menu));
			Assert.True(menu.mainMenuPanel.socialButtons.activeSelf && menu.mainMenuPanel.loadButton.activeSelf);

			Type("click Quit");
			Assert.True(Engine.QuitRequested);
			// Checking errors last covers every frame stepped during the whole walk through the
			// screens.
			Assert.Empty(errors);
		}

		[Fact]
		public void BonusListOpensOnlyTheMissionsWhoseSceneIsInstalled()
		{
			StartTests.StartGame();
			// Registering an empty bundle file and one asset path makes B02_BEL the only bonus
			// mission with an installed scene.
			System.IO.File.WriteAllBytes("AssetBundles/bonusscenes", new byte[0]);
			Engine.RegisterBundleAsset("bonusscenes", "Assets/Scenes/Bonus/B02_BEL.unity", null);
			var menu = OpenMainMenu();
			Type("click BackButton", "click BONUSMISSIONS");
			var bonus = MonoBehaviourSingleton<BonusMissionsUI>.instance;
			Assert.False(bonus.transform.Find("B01_Falais").GetComponent<Button>().interactable);
			Assert.True(bonus.transform.Find("B02_BEL").GetComponent<Button>().interactable);
			Assert.False(bonus.transform.Find("B03_DesertRaid").GetComponent<Button>().interactable);

			// A locked mission does not answer its click.
			Type("click B01_Falais");
			// The bonus panel stays open and the current mission is unchanged, so the click was
			// ignored.
			Assert.True(bonus.isActive);
			Assert.NotEqual(Missions.B01_Falais, MetaGameSingleton<MetaGame>.instance.currentMission);
			Type("key Escape");
			Assert.False(bonus.isActive);
			Assert.Null(MetaGameSingleton<CommonUI>.instance.currentPanel);
			Assert.True(menu.mainMenuPanel.loadButton.activeSelf);
			Assert.Empty(errors);
		}

		[Fact]
		public void NewsOpensByItselfOnceForEachNewsVersionWhenTheRemoteSettingsEnableIt()
		{
			StartTests.StartGame();
			OpenMainMenu();
			Assert.False(MonoBehaviourSingleton<NewsMenuUI>.instance.isActive);
			Assert.False(MonoBehaviourSingleton<NewsMenuUI>.instance.newsButton.activeSelf);

			// The variable is set before the reload so the new menu scene reads it while it sets
			// itself up.
			Environment.SetEnvironmentVariable("GAME_REMOTE_SETTINGS", "NewsEnabled=true");
			Engine.LoadScene(MetaGame.mainMenuScene);
			MenuUp();
			var news = MonoBehaviourSingleton<NewsMenuUI>.instance;
			Assert.True(news.isActive);
			Type("key Escape");
			Assert.False(news.isActive);
			Assert.True(news.newsButton.activeSelf);

			// Once seen, this news version does not open again by itself; its button opens it.
			Engine.LoadScene(MetaGame.mainMenuScene);
			// The reload builds new scene objects, so the news panel is fetched again from the new
			// menu.
			news = MenuUp().GetComponentInChildren<NewsMenuUI>();
			Assert.False(news.isActive);
			// After being seen, the news opens only from its button, reached from the main
			// entries.
			Type("click BackButton", "click NewsButton");
			Assert.True(news.isActive);
			Assert.Empty(errors);
		}

		[Fact]
		public void AfterAVictoryTheMenuOpensTheDiaryWithTheTextsOfTheStarsEarned()
		{
			StartTests.StartGame();
			OpenMainMenu();
			// As the results screen leaves a won mission with two stars: back to the menu with the diary pending.
			var meta = MetaGameSingleton<MetaGame>.instance;
			meta.currentMission = Missions.GE02;
			meta.showDiary = true;
			// lastEarnedStar 1 is the two-star case, as the expected block text
			// GE02_Block02_two_stars_Desc shows.
			MetaGameSingleton<PlayerProfile>.instance.lastEarnedStar = 1;
			meta.gameState = MetaGame.GameState.CampaignMenu;
			Engine.LoadScene(MetaGame.mainMenuScene);
			var menu = MenuUp();

			var diary = MonoBehaviourSingleton<DiaryMenuUI>.instance;
			Assert.True(diary.isActive);
			// While the diary is showing, the main menu panel's entries are hidden.
			Assert.False(menu.mainMenuPanel.menu.activeSelf);
			Assert.Equal("GE02_Block02_two_stars_Desc", diary.block2.text);
			// One more frame runs the diary's first update, so any exception from it is logged
			// before errors is checked.
			Engine.Step(1f / 60f);
			Assert.Empty(errors);
			Type("click DiaryMenuUI/Next");
			// Next closes the diary and clears showDiary. Because gameState was CampaignMenu, the
			// campaign menu opens.
			Assert.False(diary.isActive);
			Assert.False(meta.showDiary);
			Assert.True(menu.mainMenuPanel.menu.activeSelf);
			Assert.True(MonoBehaviourSingleton<CampaignMenuUI>.instance.isActive);
		}

		[Fact]
		public void LoadListShowsTheSavesNewestFirstAndAnUnreadableOneAsIncompatible()
		{
			StartTests.StartGame();
			string saves = GameLogic.GetSaveGameDirectory();
			System.IO.Directory.CreateDirectory(saves + "/old");
			// Two arbitrary bytes in a subfolder make an unreadable save, dated 2019 so that it is
			// older than the proper one.
			System.IO.File.WriteAllBytes(saves + "/old/Broken.savegame", new byte[] { 9, 9 });
			System.IO.File.SetLastWriteTimeUtc(saves + "/old/Broken.savegame", new DateTime(2019, 1, 1, 0, 0, 0, DateTimeKind.Utc));
			var info = new SaveGameSerializer.SavedGameInfo
			{
				mission = "GE02", difficulty = "Normal", date = new DateTime(2020, 1, 1, 12, 0, 0, DateTimeKind.Local), timePlayed = TimeSpan.FromMinutes(3),
				version = GameParams.finalVersionText, screenshot = new byte[480 * 270 * 3]
			};
			// A readable save is written with SavedGameInfo.Serialize at the path named after its
			// timestamp. Its 480×270×3 screenshot buffer matches an RGB image of that size.
			using (var writer = new System.IO.BinaryWriter(System.IO.File.Create(GameLogic.GetSaveGameFilePath("20200101120000000")))) info.Serialize(writer);

			OpenMainMenu();
			Type("click BackButton", "click LoadButton");
			var rows = MonoBehaviourSingleton<LoadSaveUI2>.instance.scrollContent.GetComponentsInChildren<SavedGameUI>();
			// Rows are sorted newest first. The readable save shows its mission title key, and the
			// broken one shows its file name.
			Assert.Equal(new[] { "GE02_Title", "Broken" }, rows.Select(r => r.missionText.text));
			Assert.Equal(new[] { false, true }, rows.Select(r => r.incompatiblePanel.activeSelf));
			// The newest row starts selected.
			Assert.True(rows[0].toggle.isOn);

			// The unreadable one only tells so; the list stays open.
			Type("click Broken", "click Accept");
			// Accept on the broken row raises this popup and does not load anything.
			Assert.Equal("SaveIncompatiblePopup", MonoBehaviourSingleton<MessageBoxUI>.instance.panel.text.text);
			Type("key Escape");
			Assert.Equal(MonoBehaviourSingleton<LoadSaveUI2>.instance.gameObject, MetaGameSingleton<CommonUI>.instance.currentPanel);
			Assert.Empty(errors);
		}
	}
}
