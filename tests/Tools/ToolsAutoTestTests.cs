/*
 * Covers the automated test runner and its reports. Scenes registered with Engine.RegisterScene
 * stand in for the loading screen and missions. MetaGameObjects puts AutoTestSystem on the
 * MetaGame object, Logic supplies the seed and frame count that report rows print, and Steps
 * advances time by 0.05 s per frame. Tests start runs directly or through the debug menu, log
 * messages, change the game state, and then read back the CSV files written under the folder
 * NewDataDir points GAME_DATA_DIR to. Reflection covers the private campaign order. The skirmish
 * manager's static list is cleared before and after use so its state does not leak between tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using Engine = UnityEngine.StandIn.Player;

namespace Tests
{
    public class ToolsAutoTestTests
    {
        /// <summary>
        /// Each call makes a new GUID-named folder, so a test's report and profile files are the
        /// only ones in it.
        /// </summary>
        internal static string NewDataDir()
        {
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "testtools-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("GAME_DATA_DIR", dir);
            return dir;
        }

        /// <summary>
        /// Each step is 0.05 s of game time; ten steps are half a second.
        /// </summary>
        static void Steps(int n)
        {
            for (int i = 0; i < n; i++) Engine.Step(0.05f);
        }

        // The game's own start: the MetaGame object that also carries AutoTestSystem, as the host builds it.
        static (MetaGame, AutoTestSystem) MetaGameObjects()
        {
            // Resetting first clears objects from any earlier test before the runner's objects are
            // created.
            Engine.Reset();
            var go = new GameObject("MetaGame");
            MetaGame meta = go.AddComponent<MetaGame>();
            meta.gameState = MetaGame.GameState.MainMenu;
            return (meta, go.AddComponent<AutoTestSystem>());
        }

        /// <summary>
        /// Report rows take the seed and elapsed time from this object. With frameCount left at 0,
        /// the Time column reads 0.
        /// </summary>
        static GameLogic Logic(int seed, int frameCount = 0)
        {
            var logic = new GameObject("GameLogic").AddComponent<GameLogic>();
            logic.enabled = false; // the level's server is not started here
            logic.randomSeed = seed;
            logic.frameCount = frameCount;
            return logic;
        }

        [Fact]
        public void MissionTestRunWritesHeaderAndOneRowHoldingOnlyTheErrorsOfThatMission()
        {
            string dir = NewDataDir();
            // An empty loading scene lets the mission scene come straight after it.
            Engine.RegisterScene(MetaGame.loadingScene, () => { });
            Engine.RegisterScene("AL01", () =>
            {
                Logic(4242);
                new GameObject("MissionTest").AddComponent<MissionTest>().timeout = 1f;
            });
            var (meta, auto) = MetaGameObjects();

            // The runner loads AL01, whose builder creates the GameLogic with seed 4242 and a
            // MissionTest.
            auto.StartTest(AutoTestState.MissionTest, Missions.AL01, false, true);
            Steps(10);
            Assert.Equal(Missions.AL01, meta.currentMission);
            Debug.LogError("boom, 1");
            Debug.LogWarning("only a warning");
            Debug.LogError("MissionTest: Timeout reached (1 seconds)");
            // Victory ends the run, which writes the row as Success even though an error was
            // logged.
            meta.gameState = MetaGame.GameState.Victory;
            Steps(3);

            // "*_MissionTest_*.csv" matches only this run's report, and Single fails if there is
            // none or more than one.
            string[] lines = File.ReadAllText(Directory.GetFiles(dir, "*_MissionTest_*.csv").Single()).Split('\n'); // \r separates fields inside Logs
            // The first line tells spreadsheet programs that commas separate the fields.
            Assert.Equal("sep=,", lines[0]);
            Assert.Equal("Mission,Result,Time,Seed,Logs", lines[1]);
            // The quoted Logs field holds the log type and message, separated by \r, so the comma
            // in "boom, 1" stays inside one field.
            Assert.StartsWith("AL01,Success,0,4242,\"Error\rboom, 1\r", lines[2]);
            string all = string.Join("\n", lines);
            Assert.DoesNotContain("only a warning", all);
            // Warnings and the MissionTest timeout error are left out of the logs.
            Assert.DoesNotContain("Timeout reached", all);
        }

        [Fact]
        public void ChainLoadingFromADebugMenuMapButtonWritesARowPerLoadClosesTheReportAndReturnsToTheMenu()
        {
            // As a user starts it with --debug-menu: the title, then the debug front end in place of the main menu.
            Scenes.debugMenu = true;
            try
            {
                string dir = StartTests.StartGame();
                Engine.LoadScene(MetaGame.titleScene);
                // Waits up to 600 frames for the debug canvas to become active.
                for (int i = 0; i < 600 && !(MetaGameSingleton<DebugMainMenu>.instance?.canvas.gameObject.activeInHierarchy ?? false); i++) Engine.Step(1f / 60f);
                DebugMainMenu menu = MetaGameSingleton<DebugMainMenu>.instance;
                Assert.True(menu.canvas.gameObject.activeInHierarchy);

                // The mode is chosen by its option text, not by an assumed index.
                menu.testModeDropdown.value = menu.testModeDropdown.options.FindIndex(o => o.text == "ChainLoading");
                menu.maxLoadsInputField.text = "2";
                // Setting text from code does not raise onEndEdit, so it is invoked by hand for
                // the menu to read the limit of 2 loads.
                menu.maxLoadsInputField.onEndEdit.Invoke("2");
                Missions map = GameParams.skirmishMissions[0];
                // The map's button, named SkirmishButton_ plus the mission, starts the chain on
                // that map.
                GameObject.Find("SkirmishButton_" + map).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
                Assert.Equal(AutoTestState.ChainLoading, MetaGameSingleton<AutoTestSystem>.instance.state);
                // 3000 frames give the chain up to 50 simulated seconds to finish and return the
                // state to None.
                for (int i = 0; i < 3000 && MetaGameSingleton<AutoTestSystem>.instance.state != AutoTestState.None; i++) Engine.Step(1f / 60f);

                string[] lines = File.ReadAllLines(Directory.GetFiles(dir, "*_ChainLoading_*.csv").Single());
                Assert.Equal(new[] { "sep=,", "Mission,Result,Time,Seed,Logs" }, lines.Take(2));
                // Rows are counted by prefix because a Logs field may hold line breaks. Two loads
                // give exactly two Success rows.
                Assert.Equal(2, lines.Count(l => l.StartsWith(map + ",Success,"))); // Logs may span lines
                // A closing row with empty fields marks the end of the report.
                Assert.Equal("Test completed.,,", lines.Last());
                for (int i = 0; i < 10; i++) Engine.Step(1f / 60f);
                // Ten more frames let the game return to the debug menu state.
                Assert.Equal(MetaGame.GameState.MainMenuDebug, MetaGameSingleton<MetaGame>.instance.gameState);
                Assert.True(menu.canvas.gameObject.activeInHierarchy);
            }
            finally
            {
                Scenes.debugMenu = false;
                Engine.Reset();
            }
        }

        [Fact]
        public void MissingMissionTestIsNotImplementedAndBenchmarkLeavesARunningTestAlone()
        {
            string dir = NewDataDir();
            Engine.RegisterScene(MetaGame.loadingScene, () => { });
            Engine.RegisterScene("GE02", () => Logic(7));
            var (meta, auto) = MetaGameObjects();

            auto.StartTest(AutoTestState.ChainLoading, Missions.GE02, false, true);
            // A benchmark requested while the chain is running is ignored: state, mission and the
            // single report file stay as they were.
            auto.StartTest(AutoTestState.BenchmarkTest, Missions.AL03, false, true);
            Assert.Equal(AutoTestState.ChainLoading, auto.state);
            Assert.Equal(Missions.GE02, meta.currentMission);
            Assert.Single(Directory.GetFiles(dir, "*.csv"));

            // GE02's scene has no MissionTest object, so the mission test reports NotImplemented,
            // with seed 7 taken from its GameLogic.
            auto.state = AutoTestState.MissionTest; // the mission has no MissionTest script
            Steps(10);
            string[] lines = File.ReadAllText(Directory.GetFiles(dir, "*.csv").Single()).Split('\n');
            Assert.Equal("Mission,Result,Time,Seed,Logs", lines[1]);
            Assert.StartsWith("GE02,NotImplemented,0,7,", lines[2]);
        }

        [Fact]
        public void CampaignOrderRunsAL06BeforeAL05AndWrapsToAL01()
        {
            // GetNextCampaignMission is private and static, so it is called through reflection.
            MethodInfo next = typeof(AutoTestSystem).GetMethod("GetNextCampaignMission", BindingFlags.NonPublic | BindingFlags.Static);
            Func<Missions, Missions> n = m => (Missions)next.Invoke(null, new object[] { m });
            // AL06 comes between AL04 and AL05. The last addon mission and NONE both wrap to AL01.
            Assert.Equal(Missions.AL06, n(Missions.AL04));
            Assert.Equal(Missions.AL05, n(Missions.AL06));
            Assert.Equal(Missions.AL07, n(Missions.AL05));
            Assert.Equal(Missions.GE01, n(Missions.AL07));
            Assert.Equal(Missions.AL01, n(Missions.Addon2_US05_IwoJima));
            Assert.Equal(Missions.AL01, n(Missions.NONE));
        }

        [Fact]
        public void SkirmishRunPlaysDominationThenClassicPerMapAndEndsAfterTheLastMap()
        {
            Engine.Reset();
            new GameObject("Multiplayer").AddComponent<Multiplayer>();
            Missions[] maps = GameParams.skirmishMissions;
            try
            {
                // The manager's tests are static, so they are cleared before each run and again in
                // finally.
                SkirmishAutoTestManager.tests.Clear();
                SkirmishAutoTestManager.StartTest(SkirmishAutoTestManager.SkirmishAutoTestMode.All, maps[0]);
                // All mode starts each map with GameType.Normal, and Proceed moves on to Classic
                // on the same map, setting the lobby's game type to match.
                Assert.Equal((maps[0], GameType.Normal), (SkirmishAutoTestManager.CurrentTest.Mission, SkirmishAutoTestManager.CurrentTest.GameType));
                SkirmishAutoTest t = SkirmishAutoTestManager.Proceed();
                Assert.Equal((maps[0], GameType.Classic), (t.Mission, t.GameType));
                Assert.Equal(GameType.Classic, Multiplayer.instance.lobbySettings.gameType);
                t = SkirmishAutoTestManager.Proceed();
                Assert.Equal((maps[1], GameType.Normal), (t.Mission, t.GameType));

                SkirmishAutoTestManager.tests.Clear();
                // ClassicOnly starting on the second-to-last map runs only Classic. After the last
                // map, Proceed returns null and CurrentTest is cleared.
                SkirmishAutoTestManager.StartTest(SkirmishAutoTestManager.SkirmishAutoTestMode.ClassicOnly, maps[maps.Length - 2]);
                Assert.Equal(GameType.Classic, SkirmishAutoTestManager.CurrentTest.GameType);
                t = SkirmishAutoTestManager.Proceed();
                Assert.Equal((maps[maps.Length - 1], GameType.Classic), (t.Mission, t.GameType));
                Assert.Null(SkirmishAutoTestManager.Proceed());
                Assert.Null(SkirmishAutoTestManager.CurrentTest);
            }
            finally
            {
                SkirmishAutoTestManager.tests.Clear();
                SkirmishAutoTestManager.Reset();
            }
        }

        [Fact]
        public void SkirmishRowShowsItsGameTypeWholeTimeAndTheWorstPathfinderDelay()
        {
            Engine.Reset();
            // 74518 frames at 0.05 s make 3725.9 s, which the row shows as "1h 2m 5s", dropping
            // the fraction.
            Logic(99, 74518); // 3725.9 s
            var test = new SkirmishAutoTest(Missions.AL01, GameType.Classic);
            var unit = new ServerUnit { name = "Tank" };
            // Of two issues that tie at 40 ms, the row keeps the first. Its start point (1, 2, 3)
            // is what the "(1" check finds.
            test.RegisterPathfinderIssue(new SkirmishAutoTest.PathfinderIssue { delayTimeMS = 40, unit = unit, from = new Vector3(1, 2, 3) });
            test.RegisterPathfinderIssue(new SkirmishAutoTest.PathfinderIssue { delayTimeMS = 20, unit = unit });
            test.RegisterPathfinderIssue(new SkirmishAutoTest.PathfinderIssue { delayTimeMS = 40, unit = unit });

            var rec = new SkirmishAutoTest.SkirmishResultRecord(test, AutoTestSystem.ResultRecord.Result.Fail, "log");
            string[] cols = rec.ToString().Split(',');
            // Columns are mission, game type, outcome, time and seed. A Fail result shows as
            // Player2Win.
            Assert.Equal(new[] { "AL01", "Classic", "Player2Win", "1h 2m 5s", "99" }, cols.Take(5).ToArray());
            // Seven columns: the five above, the worst pathfinder delay, and the quoted log.
            Assert.Equal(7, cols.Length);
            Assert.Contains("Delay: 40 MS", cols[5]);
            Assert.Contains("(1", cols[5]);
            Assert.Equal("\"log\"", cols[6]);
            // Timeout maps to the Timeout outcome; NotImplemented maps to Error.
            Assert.Equal(SkirmishAutoTest.SkirmishResultRecord.SkirmishResult.Timeout,
                new SkirmishAutoTest.SkirmishResultRecord(test, AutoTestSystem.ResultRecord.Result.Timeout, "").skirmishResult);
            Assert.Equal(SkirmishAutoTest.SkirmishResultRecord.SkirmishResult.Error,
                new SkirmishAutoTest.SkirmishResultRecord(test, AutoTestSystem.ResultRecord.Result.NotImplemented, "").skirmishResult);
        }
    }
}
