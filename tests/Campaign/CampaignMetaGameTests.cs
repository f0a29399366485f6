using System;
using UnityEngine;
using Xunit;
using Engine = UnityEngine.StandIn.Player;

namespace Tests
{
	public class CampaignMetaGameTests : IDisposable
	{
		public CampaignMetaGameTests()
		{
			CampaignRig.Reset();
			foreach (var scene in new[] { MetaGame.mainMenuScene, MetaGame.briefingScene, MetaGame.loadingScene, "AL03" })
			{
				string name = scene;
				Engine.RegisterScene(name, () => new GameObject("in " + name));
			}
		}
		/// <summary>
		/// AudioListener.pause is static, so it is cleared here along with the engine in case a
		/// test stops while paused.
		/// </summary>
		public void Dispose() { Engine.Reset(); AudioListener.pause = false; }

		/// <summary>
		/// Each step is 1/30 s, and the scene checks after Frames(5) expect loads to have settled
		/// within those five steps.
		/// </summary>
		static void Frames(int n) { for (int i = 0; i < n; i++) Engine.Step(1 / 30f); }

		[Fact]
		public void BriefingLoadsTheMissionBehindItThenPlayStartsAndTheMenuComesBack()
		{
			var meta = CampaignRig.Add<MetaGame>();
			Frames(1);
			Assert.Equal(MetaGame.GameState.MainMenu, meta.gameState);
			Assert.Equal(MetaGame.mainMenuScene, Engine.ActiveScene);

			meta.SetState(MetaGame.GameState.Briefing);
			Assert.Equal(MetaGame.briefingScene, Engine.ActiveScene);

			meta.currentMission = Missions.AL03;
			var loads = new System.Collections.Generic.List<string>();
			Action<string> onLoad = loads.Add;
			Engine.SceneLoaded += onLoad;
			// The handler is removed in finally so that loads after this block, or after a failed
			// call, are not recorded.
			try { meta.StartLoading(); Frames(5); }
			finally { Engine.SceneLoaded -= onLoad; }
			Assert.Equal(new[] { "AL03" }, loads);   // behind the briefing: no loading screen
			Assert.Equal(MetaGame.GameState.GamePlay, meta.gameState);
			Assert.False(meta.isServerStartDisabled);
			Assert.Equal("AL03", Engine.ActiveScene);
			Assert.False(Engine.IsSceneLoaded(MetaGame.briefingScene));
			Assert.True(meta);   // the state machine outlives the scene loads

			meta.PauseGame(pauseAudio: false);
			Assert.True(meta.isPaused);
			Assert.False(AudioListener.pause);
			meta.ResumeGame();
			// Called without pauseAudio, PauseGame also pauses audio, as the next assert shows.
			meta.PauseGame();
			Assert.True(AudioListener.pause);

			meta.SetState(MetaGame.GameState.BackToMainMenu);
			Frames(1);
			Assert.False(meta.isPaused);
			Assert.False(AudioListener.pause);
			Assert.Equal(MetaGame.loadingScene, Engine.ActiveScene);
			Assert.False(Engine.IsSceneLoaded("AL03"));
		}

		[Fact]
		public void LoadingAMissionPicksItsCampaignAndGoesThroughTheLoadingScreen()
		{
			var meta = CampaignRig.Add<MetaGame>();
			Frames(1);
			meta.LoadMission(Missions.AL03);
			Assert.Equal(Campaign.Allied, meta.currentCampagin);
			Assert.Equal(CampaignPack.BaseGame, meta.campaignPack);
			Assert.Equal(MetaGame.GameState.GamePlay, meta.gameState);
			Frames(1);
			Assert.True(Engine.IsSceneLoaded(MetaGame.loadingScene));
			Frames(5);
			Assert.Equal("AL03", Engine.ActiveScene);
			Assert.False(Engine.IsSceneLoaded(MetaGame.loadingScene));
			Assert.False(meta.isServerStartDisabled);

			Assert.Equal(Campaign.DunkirkGerman, MetaGame.GetMissionCampaign(Missions.Addon1_GE01));
			Assert.Equal(CampaignPack.Addon1, MetaGame.GetMissionCampaignPack(Missions.Addon1_GE01));
			// A mission outside every campaign gives null rather than a default campaign.
			Assert.Null(MetaGame.GetMissionCampaign(Missions.B01_Falais));
		}
	}
}
