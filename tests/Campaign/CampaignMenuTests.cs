using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Engine = UnityEngine.StandIn.Player;
using Object = UnityEngine.Object;
using static Tests.MainMenuScreensTests;

namespace Tests
{
	// A campaign played from the main menu as the host builds its scenes, with the user's typed commands.
	public class CampaignMenuTests : IDisposable
	{
		readonly List<string> errors = new List<string>();

		public CampaignMenuTests() { Application.logMessageReceived += Log; }
		public void Dispose() { Application.logMessageReceived -= Log; Engine.Reset(); }
		void Log(string text, string stack, LogType type) { if (text.Contains("has no receiver")) errors.Add(text); }

		// Frames pass in real time (the server keeps time by the wall clock) until the condition holds, for a minute at most.
		internal static void Until(Func<bool> done)
		{
			var clock = System.Diagnostics.Stopwatch.StartNew();
			while (!done() && clock.Elapsed.TotalSeconds < 60)
			{
				System.Threading.Thread.Sleep(16);
				Engine.Step(1f / 60f);
			}
			Assert.True(done());
		}

		// A mission loaded as the menu's choice loads it.
		internal static void StartMission(Missions mission, int objectives)
		{
			MetaGameSingleton<MetaGame>.instance.LoadMission(mission);
			Loaded(objectives);
		}

		// The loading screen's "press any key" answered with Space, pressed and let go by turns; until the mission's script
		// has set up the objectives.
		internal static void Loaded(int objectives)
		{
			bool down = false;
			Until(() =>
			{
				if (down = !down && MonoBehaviourSingleton<LoadingUI>.instance) Engine.PressKey(KeyCode.Space); else Engine.ReleaseKey(KeyCode.Space);
				return Objectives().Length == objectives;
			});
		}

		internal static string[] Objectives() =>
			MonoBehaviourSingleton<Mission>.instance ? MonoBehaviourSingleton<Mission>.instance.objectives.Where(o => o?.objective != null).Select(o => o.objective.text).ToArray() : new string[0];

		[Fact]
		public void ACampaignMissionChosenWithAGeneralStartsFromItsBriefing()
		{
			StartTests.StartGame();
			OpenMainMenu();
			Type("click SOVIETCAMPAIGN");
			var campaign = MonoBehaviourSingleton<CampaignMenuUI>.instance;
			Assert.True(campaign.isActive);
			// The map shows the campaign's missions: the first open, the next locked until the one before has a star.
			Button Mission(string name) => campaign.transform.Find("Map/" + name).GetComponent<Button>();
			Assert.True(Mission("SU01").interactable && Mission("SU01").gameObject.activeSelf);
			Assert.False(Mission("SU02").interactable);
			Assert.False(Mission("GE01").gameObject.activeSelf);
			Type("click SU02");
			Assert.False(MonoBehaviourSingleton<MissionMenuUI>.instance.isActive);

			Type("click SU01");
			Assert.True(MonoBehaviourSingleton<MissionMenuUI>.instance.isActive);
			Assert.Equal("SU01_InGameTitle", MonoBehaviourSingleton<MissionMenuUI>.instance.mission.title.text);
			Type("click CONTINUE", "click Support");
			Assert.Equal("Soviet_Support_Name", MonoBehaviourSingleton<GeneralPanelUI>.instance.generalPanel.heroName.text);
			Type("click ACCEPT");
			Assert.Equal(GeneralType.Support, MetaGameSingleton<PlayerProfile>.instance.GetSelectedGeneral());
			Assert.Equal(MetaGame.briefingScene, Engine.ActiveScene);

			Type("wait 1", "click Start Mission");
			Until(() => Objectives().Length == 2);
			Assert.Equal(new[] { "su01_obj01", "su01_obj02" }, Objectives());
			Assert.Equal(Missions.SU01, MetaGameSingleton<MetaGame>.instance.currentMission);
			Assert.False(Engine.IsSceneLoaded(MetaGame.briefingScene));
			Assert.Empty(errors);
		}

		[Fact]
		public void AWonMissionsResultsLeadBackToTheCampaignWithTheNextMissionOpenAlsoAfterARestart()
		{
			string data = StartTests.StartGame();
			OpenMainMenu();
			StartMission(Missions.SU01, 2);
			MonoBehaviourSingleton<Mission>.instance.Victory();   // as the script's RatingsAndVictory ends it
			var results = MonoBehaviourSingleton<ResultsMenuUI>.instance;
			Until(() => results.isActive);
			Assert.Equal("Victory!", results.title.text);
			Assert.Equal(results.gameObject, MetaGameSingleton<CommonUI>.instance.currentPanel);
			Assert.Equal(1, MetaGameSingleton<PlayerProfile>.instance.missionProgress[(int)Missions.SU01].star);

			Type("click Continue");
			Until(() => MonoBehaviourSingleton<MainMenuUI>.instance && (bool)Kit.Get(MonoBehaviourSingleton<MainMenuUI>.instance, "initialized"));
			MenuUp();
			Type("click DiaryMenuUI/Next");
			Assert.True(MonoBehaviourSingleton<CampaignMenuUI>.instance.isActive);
			Assert.True(MonoBehaviourSingleton<CampaignMenuUI>.instance.transform.Find("Map/SU02").GetComponent<Button>().interactable);

			// The progress is the profile's, kept in the data folder: a new start shows the next mission open.
			StartTests.StartGame(data);
			OpenMainMenu();
			Type("click SOVIETCAMPAIGN");
			var map = MonoBehaviourSingleton<CampaignMenuUI>.instance.transform.Find("Map");
			Assert.True(map.Find("SU02").GetComponent<Button>().interactable);
			Assert.False(map.Find("SU03").GetComponent<Button>().interactable);
			Assert.Empty(errors);
		}

		// RESTART, confirmed, loads the mission anew: its script starts over and its opening chatter, which the in-game UI
		// plays out, sets up the objectives again.
		[Fact]
		public void RestartFromTheInGameMenuPlaysTheMissionFromItsStart()
		{
			StartTests.StartGame();
			OpenMainMenu();
			StartMission(Missions.SU01, 2);
			var first = MonoBehaviourSingleton<Mission>.instance;
			Type("key Escape", "click RESTART", "click YesButton");
			Until(() => !first);
			Loaded(2);
			Assert.Equal(new[] { "su01_obj01", "su01_obj02" }, Objectives());
			Assert.Equal(MetaGame.GameState.GamePlay, MetaGameSingleton<MetaGame>.instance.gameState);
			Assert.Empty(errors);
		}
	}
}
