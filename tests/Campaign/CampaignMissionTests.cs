using System;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
	public class CampaignMissionTests : IDisposable
	{
		// A mission script's objective: done once its timer ends, which wins the mission.
		class HoldTheBridge : ObjectiveLogic
		{
			public override void OnStart() { StartTimer("hold", 1.5f); }
			public override void OnTimerEnded(string name)
			{
				if (name != "hold") return;
				SetObjectiveSuccess();
				Victory();
			}
		}

		class Lost : ObjectiveLogic
		{
			public override void OnStart() { DelayCallNextFrame(() => { SetObjectiveFailed(); Defeat(); }); }
		}

		public CampaignMissionTests() { CampaignRig.Reset(); }
		public void Dispose() { UnityEngine.StandIn.Player.Reset(); }

		// The objects a running campaign mission looks up, as its scene and the meta game scene hold them.
		static Mission MissionScene(Missions which, int score) => MissionScene<Mission>(which, score);

		static T MissionScene<T>(Missions which, int score) where T : Mission
		{
			var meta = CampaignRig.Add<MetaGame>();
			meta.currentMission = which;
			meta.currentCampagin = MetaGame.GetMissionCampaign(which).Value;
			meta.gameState = MetaGame.GameState.GamePlay;
			CampaignRig.Add<PlayerProfile>();
			CampaignRig.Add<Multiplayer>();
			CampaignRig.Add<AchievementSystem>();
			CampaignRig.Add<Controller>();
			CampaignRig.Add<Localization>(l => l.currentLanguageDirectory = new System.Collections.Generic.Dictionary<string, string>());
			CampaignRig.Add<CommonUI>(c => c.eventSystem = CampaignRig.Child(c, "EventSystem", typeof(UnityEngine.EventSystems.EventSystem)).GetComponent<UnityEngine.EventSystems.EventSystem>());
			CampaignRig.Add<InGameUI>();
			CampaignRig.Add<MessageBoxUI>();
			CampaignRig.Add<GameInput>();
			CampaignRig.Add<UnitRangeFeedbackManager>();
			CampaignRig.Add<GameLogic>();
			CampaignRig.Add<StatisticsSystem>(s => s.damageCaused = score);
			CampaignRig.Add<MissionHelper>();
			CampaignRig.Add<EventSystemUI>();
			CampaignRig.Add<ObjectiveUI>(o => { CampaignRig.Child(o, "Top"); CampaignRig.Child(o, "Bottom"); o.gameObject.AddComponent<AudioSource>(); });
			CampaignRig.Add<ResultsMenuUI>(r =>
			{
				foreach (var s in r.stars) CampaignRig.Child(s.transform, "ImageSilver");
				foreach (var b in r.badges) { CampaignRig.Child(b.transform, "Selected", typeof(Image)); CampaignRig.Child(b.transform, "Background/Text", typeof(Text)); }
				CampaignRig.Child(r.summaryButtonImage, "Text", typeof(Text));
				foreach (var g in new[] { r.badgeButtonImage.gameObject, r.summaryButtonImage.gameObject, r.teamButtonImage.gameObject, r.replayButton, r.loadButton })
					CampaignRig.Fill(g.AddComponent<MenuButton>());
				r.panel.AddComponent<Animator>();
				r.barMidIngame.transform.SetParent(CampaignRig.Child(r, "IngameBar/Bars").transform, false);
			});
			return CampaignRig.Add<T>(m => { m.secondStarThreshold = 500; m.thirdStarThreshold = 1000; });
		}

		// A mission scene whose commander's lines show and are voiced, in English.
		static T ChatterMissionScene<T>(Missions which) where T : Mission
		{
			var mission = MissionScene<T>(which, 0);
			var chatter = MonoBehaviourSingleton<InGameUI>.instance.missionChatterPanel;
			CampaignRig.Child(chatter.transform, "Hero", typeof(Image));
			CampaignRig.Child(chatter.transform, "Text", typeof(Text));
			var logic = MonoBehaviourSingleton<GameLogic>.instance;
			logic.voiceSystem = logic.gameObject.AddComponent<VoiceSystem>();
			LocalizationConfig.instance.availableUILanguages = new[] { "English" };
			return mission;
		}

		// One server frame, as GameLogic.ServerUpdate runs the mission's part of it.
		static void ServerFrame(Mission mission)
		{
			MonoBehaviourSingleton<GameLogic>.instance.frameCount++;
			mission.ServerUpdate();
		}

		[Fact]
		public void ObjectiveCompletedByItsScriptWinsTheMissionAndTheProfileKeepsTheStars()
		{
			var mission = MissionScene(Missions.GE02, 700);
			var objective = mission.CreateObjective<HoldTheBridge>("HoldTheBridge");
			for (int i = 0; i < 29; i++) ServerFrame(mission);
			Assert.Equal(Objective.ObjectiveState.Normal, objective.state);

			ServerFrame(mission);   // 1.5 s at 20 server frames a second

			Assert.Equal(Objective.ObjectiveState.Success, objective.state);
			var meta = MetaGameSingleton<MetaGame>.instance;
			Assert.Equal(MetaGame.GameState.Victory, meta.gameState);
			Assert.True(MonoBehaviourSingleton<GameLogic>.instance.isGameFinished);
			Assert.True(MonoBehaviourSingleton<ResultsMenuUI>.instance.isActive);
			var profile = MetaGameSingleton<PlayerProfile>.instance;
			Assert.Equal(2, profile.missionProgress[(int)Missions.GE02].star);   // a win, and 700 passes the second star's 500
			Assert.Equal(700, profile.missionProgress[(int)Missions.GE02].bestScore);
			Assert.Equal(1, profile.GetNumberOfMissionsCompletedInCampaign(Campaign.German));
			var results = MonoBehaviourSingleton<ResultsMenuUI>.instance;
			Assert.Equal("700", results.score.text);
			Assert.Equal("2", results.star.text);
		}

		[Fact]
		public void SU05sLastGroupWipedOutWinsOnceItsChatterEndsAndTheProfileKeepsTheWin()
		{
			var mission = MissionScene<SU05>(Missions.SU05, 0);
			CampaignRig.Add<LevelLimits>(l => l.limits = new LevelLimits.LevelRect[1]);   // the scene's one limit: nothing to widen
			var chatter = MonoBehaviourSingleton<InGameUI>.instance.missionChatterPanel;   // where the commander's lines show
			CampaignRig.Child(chatter.transform, "Hero", typeof(Image));
			CampaignRig.Child(chatter.transform, "Text", typeof(Text));
			var logic = MonoBehaviourSingleton<GameLogic>.instance;
			logic.voiceSystem = logic.gameObject.AddComponent<VoiceSystem>();
			LocalizationConfig.instance.availableUILanguages = new[] { "English" };
			var last = mission.CreateObjective<SU05_Obj4>("su05_obj04");
			var group = CampaignRig.Add<UnitGroup>(g => g.name = "G_p2_Def_Final");
			mission.UnitGroupWipedOut(group);
			Assert.Equal(Objective.ObjectiveState.Success, last.state);
			Assert.NotEqual(MetaGame.GameState.Victory, MetaGameSingleton<MetaGame>.instance.gameState);

			mission.ChatterEnded();   // its commander's line ends: ratings and victory

			Assert.Equal(MetaGame.GameState.Victory, MetaGameSingleton<MetaGame>.instance.gameState);
			Assert.True(MonoBehaviourSingleton<ResultsMenuUI>.instance.isActive);
			var profile = MetaGameSingleton<PlayerProfile>.instance;
			Assert.Equal(1, profile.missionProgress[(int)Missions.SU05].star);
			profile.missionProgress[(int)Missions.SU05].star = 0;
			profile.Load();   // as the next start reads it
			Assert.Equal(1, profile.missionProgress[(int)Missions.SU05].star);
		}

		// AL06's last objective: a reserve group found empty by the five-second poll, with no wipe-out
		// event, completes the objective as the wipe-out does.
		[Fact]
		public void AL06ReserveGroupFoundEmptyByThePollCompletesTheLastObjective()
		{
			var mission = MissionScene<AL06>(Missions.AL06, 0);
			var reserve = CampaignRig.Add<UnitGroup>(g => g.name = "G_reserve");
			MonoBehaviourSingleton<GameLogic>.instance.unitGroups["G_reserve"] = reserve;   // its units all gone
			var objective = mission.CreateObjective<AL06_Obj10>("al06_obj10");
			for (int i = 0; i < 100; i++) ServerFrame(mission);   // mission second 5: the poll's turn

			Assert.Equal(Objective.ObjectiveState.Success, objective.state);
		}

		// Mareth Line's first objective: the last TNT breaches the line; with no TNT left the next
		// checks, before the success line ends, leave the done objective done.
		[Fact]
		public void MarethLineBreachedWithTheLastTntStaysDone()
		{
			var mission = ChatterMissionScene<Addon4_AL03_Mareth_Line>(Missions.Addon4_AL03_Mareth_Line);
			var logic = MonoBehaviourSingleton<GameLogic>.instance;
			var breach = new GameObject("Loc_Obj1_0").AddComponent<Location>();   // a marked breach spot at the origin
			logic.locations["Loc_Obj1_0"] = breach;
			var blast = BattleFixture.Unit(UnitType.Vehicle);   // stands for the scene's charge that shows the blast: it refuses the order
			blast.name = "TNT_1";
			blast.state.player = PlayerId.Neutral;
			logic.activeServerUnits.Add(blast);
			var objective = mission.CreateObjective<Addon4_AL03_Mareth_Line_Obj1>("A4_AL03_Obj_01");
			mission.UnitDied(BattleFixture.Unit(UnitType.TNT));   // the player's last TNT, set off on the spot

			for (int i = 0; i < 60; i++) ServerFrame(mission);   // three checks of the objective

			Assert.Equal(Objective.ObjectiveState.Success, objective.state);
		}

		[Fact]
		public void FailedObjectiveLosesTheMissionAndRecordsNoProgress()
		{
			var mission = MissionScene(Missions.AL02, 2000);
			var objective = mission.CreateObjective<Lost>("Lost");
			ServerFrame(mission);   // DelayCallNextFrame: 0.05 s is one server frame

			Assert.Equal(Objective.ObjectiveState.Failed, objective.state);
			Assert.Equal(MetaGame.GameState.Defeat, MetaGameSingleton<MetaGame>.instance.gameState);
			Assert.Equal(0, MonoBehaviourSingleton<MissionHelper>.instance.GetCurrentVictoryStarNumber());
			var profile = MetaGameSingleton<PlayerProfile>.instance;
			Assert.Equal(0, profile.missionProgress[(int)Missions.AL02].star);
			Assert.Equal(0, profile.missionProgress[(int)Missions.AL02].bestScore);
			Assert.Equal(0, profile.GetNumberOfMissionsCompletedInCampaign(Campaign.Allied));
		}

		[Fact]
		public void StarsFollowTheMissionThresholdsAndEasyModeGivesSilverStars()
		{
			var mission = MissionScene(Missions.SU03, 300);
			var stats = MonoBehaviourSingleton<StatisticsSystem>.instance;
			var helper = MonoBehaviourSingleton<MissionHelper>.instance;
			stats.damageReceived = 500;
			Assert.Equal(0, stats.GetTotalScore());   // a negative balance is floored at 0
			Assert.Equal(1, helper.GetCurrentVictoryStarNumber());   // still a win
			stats.extraScore = 1200;
			Assert.Equal(1000, stats.GetTotalScore());
			Assert.Equal(3, helper.GetCurrentVictoryStarNumber());   // the third star at its threshold

			MonoBehaviourSingleton<GameLogic>.instance.isEasyMode = true;
			mission.Victory();
			var p = MetaGameSingleton<PlayerProfile>.instance.missionProgress[(int)Missions.SU03];
			Assert.Equal(3, p.silverStar);
			Assert.Equal(0, p.star);
			var results = MonoBehaviourSingleton<ResultsMenuUI>.instance;
			Assert.True(results.stars[0].transform.Find("ImageSilver").gameObject.activeSelf);
			Assert.Equal("3", results.star.text);
		}

		// GE06: the hill defenders get into combat while the town attackers still live. When the tank commander's
		// lines end the hill objective opens beside the town defence, which must stay open so that wiping out the
		// town attackers still completes it (Obj5 waits on that).
		[Fact]
		public void GE06TownDefenceStaysOpenWhenTheHillFightStartsFirst()
		{
			var mission = ChatterMissionScene<GE06>(Missions.GE06);
			var logic = MonoBehaviourSingleton<GameLogic>.instance;
			UnitGroup Group(string name)
			{
				var g = CampaignRig.Add<UnitGroup>(u => u.name = name);
				logic.AddUnitGroup(name, g);
				return g;
			}
			Group("G_player1_midVillage");
			Group("G_obj4hillAttackers");
			Group("G_obj4hillAttackers_big");
			var townAttackers = Group("G_obj3attackers");
			var hillDefender = new ServerUnit { name = "hillDefender", state = new UnitState() };
			hillDefender.state.unitGroup = Group("G_obj4defenders_1");
			mission.CreateObjective<GE06_Obj3>("ge06_obj03");

			mission.UnitGotInCombat(hillDefender);   // the tank commander's line, then the commander's
			mission.ChatterEnded();
			mission.ChatterEnded();   // the hill objective opens

			Assert.Contains(mission.objectives, o => o is GE06_Obj4);
			Assert.Contains(mission.objectives, o => o is GE06_Obj3);
			mission.UnitGroupWipedOut(townAttackers);
			Assert.True(mission.obj3completed);
		}

		// Suomussalmi: the first wreck is destroyed before objective 3 began, which opens objective 4 instead. An
		// enemy reaching the north area afterwards must not start objective 3 for the dead tank.
		[Fact]
		public void SuomussalmiNorthAreaStartsNoTankObjectiveOnceTheWreckIsDestroyed()
		{
			var mission = ChatterMissionScene<Addon3_FI01_Suomussalmi>(Missions.Addon3_FI01_Suomussalmi);
			var logic = MonoBehaviourSingleton<GameLogic>.instance;
			foreach (var name in new[] { "G_p2_reinf_5", "G_p2_reinf_6", "G_p2_reinf_7", "G_p2_reinf_8" })   // objective 4's waves
				logic.AddUnitGroup(name, CampaignRig.Add<UnitGroup>(g => g.name = name));
			var wreck = new ServerUnit { name = "SU_T-26_wreck_1", state = new UnitState() };
			wreck.state.player = PlayerId.Player2;
			mission.wreckTank_1 = wreck;
			var enemy = new ServerUnit { name = "SU_rifle_north", state = new UnitState() };
			enemy.state.player = PlayerId.Player2;
			enemy.state.unitGroup = CampaignRig.Add<UnitGroup>(g => g.name = "G_p2_north");

			mission.UnitDied(wreck);
			Assert.Contains(mission.objectives, o => o is Addon3_FI01_Suomussalmi_Obj4);
			mission.UnitEnteredLocation("L_obj_3_north", enemy);

			Assert.DoesNotContain(mission.objectives, o => o is Addon3_FI01_Suomussalmi_Obj3);
		}

		// AL05's last objective wants the main defence and the four outlying groups wiped, in either order: the main
		// group first ends nothing, and victory comes once the last outlying group's lines end.
		[Fact]
		public void AL05MainDefenceWipedFirstWinsOnlyOnceTheOutlyingGroupsAreGone()
		{
			var mission = ChatterMissionScene<AL05>(Missions.AL05);
			CampaignRig.Add<LevelLimits>(l => l.limits = new LevelLimits.LevelRect[1]);
			var objective = mission.CreateObjective<AL05_Obj4>("al05_obj4");
			mission.ChatterEnded();   // the opening line
			mission.UnitGroupWipedOut(CampaignRig.Add<UnitGroup>(g => g.name = "G_p2_Def5"));
			mission.ChatterEnded();   // al05_cmdr11
			Assert.NotEqual(MetaGame.GameState.Victory, MetaGameSingleton<MetaGame>.instance.gameState);

			foreach (var name in new[] { "G_p2_Def4", "G_p2_DamDef1", "G_p2_DamDef2", "G_p2_DamDef3" })
				mission.UnitGroupWipedOut(CampaignRig.Add<UnitGroup>(g => g.name = name));
			Assert.Equal(Objective.ObjectiveState.Success, objective.state);
			for (int i = 0; i < 3; i++) mission.ChatterEnded();   // al05_serg04, al05_cmdr09, al05_cmdr10

			Assert.Equal(MetaGame.GameState.Victory, MetaGameSingleton<MetaGame>.instance.gameState);
		}

		class Timers : ObjectiveLogic
		{
			public readonly System.Collections.Generic.List<string> ended = new System.Collections.Generic.List<string>();
			public override void OnStart() { StartTimer("short", 0.04f); DelayCall(2f); }
			public override void OnTimerEnded(string name) { ended.Add(name); if (name == "DelayCall_2s") DestroyObjective(); }
		}

		[Fact]
		public void TimersEndOnTheirExactServerFrameAndADestroyedObjectiveLeavesTheMission()
		{
			var mission = MissionScene(Missions.GE03, 0);
			for (int i = 0; i < 100; i++) ServerFrame(mission);
			mission.CreateObjective<Timers>("Timers");
			var timers = (Timers)mission.objectives[0];

			// 0.04 s rounds down to the frame it started on, already past, so the next update ends it; 2 s from frame 100 ends at 140.
			ServerFrame(mission);
			Assert.Equal(new[] { "short" }, timers.ended);
			for (int i = 1; i < 39; i++) ServerFrame(mission);
			Assert.Equal(new[] { "short" }, timers.ended);
			ServerFrame(mission);
			Assert.Equal(new[] { "short", "DelayCall_2s" }, timers.ended);
			Assert.Null(mission.objectives[0]);
			ServerFrame(mission);
			Assert.Empty(mission.objectives);
			Assert.Empty(mission.timeEvents);   // both timers fired and removed
		}
	}
}
