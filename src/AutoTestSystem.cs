/*
 * Drives automated test runs over game missions. StartTest picks a test state, writes a fresh CSV
 * report header and loads the first mission. RunAutoTest then starts a coroutine that waits for
 * the level's outcome, stores a ResultRecord in the list and the report, and returns to the main
 * menu. It then loads the next mission, starts another full test, or finishes the report and opens
 * it. Error and exception log messages from any thread are gathered into currentLogs under logLock
 * and attached to each record. loadCount and testCount, checked against maxLoads and maxTests
 * together with fullTest and stepToNextLevel, decide when a run ends.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

public class AutoTestSystem : MetaGameSingleton<AutoTestSystem>
{
    /// <summary>
    /// Base class for one level outcome. Subclasses supply ToShortString, and the constructor
    /// stamps the current server time and random seed at the moment the record is created.
    /// </summary>
    public abstract class ResultRecord
    {
		public enum Result
		{
			None,
			Success,
			Fail,
			Timeout,
            NotImplemented,
		}
        public Missions mission;
        public Result result;
        public float time;
        public int seed;
        public string logs;

        public abstract string ToShortString();

        public ResultRecord(Missions mission, Result result, string logs)
        {
            this.mission = mission;
            this.result = result;
            this.logs = logs;
            this.time = GameLogic.serverTime;
            this.seed = GameLogic.instance.randomSeed;
        }

        /// <summary>
        /// Appends one line, the record's ToString text, to the report. Any exception while opening
        /// or writing the file is caught and only logged as an error.
        /// </summary>
        public void WriteToFile(string fileName)
        {
            try
            {
                using (Stream stream = File.Open(fileName, FileMode.Append, FileAccess.Write))
                {
                    using (TextWriter writer = new StreamWriter(stream))
                        writer.WriteLine(this);
                }
            }
            catch
            {
                UnityEngine.Debug.LogError("Couldn't access the AutoTest log file. Make sure it's not in use.");
            }
        }
    }

    /// <summary>
    /// Skirmish time limit in seconds; WaitForMissionTest multiplies it by GameLogic.serverFPS to
    /// compare against frame counts.
    /// </summary>
    const float skirmishTimeOutInSec = 1800f;

    internal AutoTestState state = AutoTestState.None;
    Missions startMission = Missions.NONE;
    /// <summary>
    /// Levels loaded in the current test, incremented at the start of each RunTestAndLoadNextLevel.
    /// </summary>
    int loadCount = 0;
    /// <summary>
    /// Tests run in the current series, compared with maxTests when a test finishes.
    /// </summary>
    int testCount = 0;
    bool fullTest = false;
    string reportFileName;

    internal float timeSpentOnLevels = 0;
    internal float timeSpentBetweenLevels = 0;
    internal int maxLoads = 0;
    internal int maxTests = 0;
    internal bool stepToNextLevel = false;

    /// <summary>
    /// Mission order used by GetNextCampaignMission; full tests stop after the last entry.
    /// </summary>
    static readonly Missions[] missions = new Missions[]
    {
		Missions.AL01, Missions.AL02, Missions.AL03, Missions.AL04, Missions.AL06, Missions.AL05, Missions.AL07,
		Missions.GE01, Missions.GE02, Missions.GE03, Missions.GE04, Missions.GE05, Missions.GE06, Missions.GE07, Missions.GE08,
		Missions.SU01, Missions.SU02, Missions.SU03, Missions.SU04, Missions.SU05, Missions.SU06, Missions.SU07,
		
		Missions.Addon1_AL01, Missions.Addon1_AL02,
		Missions.Addon1_GE01, Missions.Addon1_GE02,

		Missions.Addon3_FI01_Suomussalmi, Missions.Addon3_FI02_Mannerheim, Missions.Addon3_FI03_Tali,
		Missions.Addon3_SU01_Suomussalmi, Missions.Addon3_SU02_Salla, Missions.Addon3_SU03_Mannerheim,

		Missions.Addon4_AX01_Sidi, Missions.Addon4_AX02_Tobruk, Missions.Addon4_AX03_Kasserine,
		Missions.Addon4_AL01_Sidi, Missions.Addon4_AL02_Elalamein, Missions.Addon4_AL03_Mareth_Line,

		Missions.Addon2_JP01_Wake, Missions.Addon2_JP02_Singapore, Missions.Addon2_JP03_Bataan, Missions.Addon2_JP04_SantaCruz, Missions.Addon2_JP05_Okinawa,
		Missions.Addon2_US01_Guadalcanal, Missions.Addon2_US02_Myitkyina, Missions.Addon2_US03_Saipan, Missions.Addon2_US04_Leyte, Missions.Addon2_US05_IwoJima,
	};

    List<ResultRecord> results = new List<ResultRecord>();
	string currentLogs = string.Empty;
	/// <summary>
	/// HandleLog is registered on the threaded log event and may run off the main thread, so its
	/// appends to currentLogs happen under this lock.
	/// </summary>
	object logLock = new object();

	void Update()
    {
        SkirmishAutoTestManager.ServerUpdate();
    }

	/// <summary>
	/// Subscribes HandleLog; OnDestroy removes the handler again.
	/// </summary>
	protected override void OnAwake()
    {
        UnityEngine.Application.logMessageReceivedThreaded += HandleLog;
    }

    void OnDestroy()
    {
        UnityEngine.Application.logMessageReceivedThreaded -= HandleLog;
    }

    void HandleLog(string logString, string stackTrace, UnityEngine.LogType type)
    {
        lock (logLock)
        {
            // Character 13 is a carriage return. It separates the log type, message and stack
            // trace, and a doubled one ends each entry.
            string separator = System.Char.ConvertFromUtf32(13);
            // Only errors and exceptions are kept. The mission timeout message is skipped, so a
            // timeout does not add itself to the log column.
            if ((type == UnityEngine.LogType.Error) || (type == UnityEngine.LogType.Exception))
                if (!logString.StartsWith("MissionTest: Timeout reached"))
                    currentLogs += type + separator + logString + separator + stackTrace + separator + separator;
        }
    }

    /// <summary>
    /// Records are kept in memory and also written at once, so the report holds every finished
    /// level even if the run stops early.
    /// </summary>
    void AddResultRecord(ResultRecord record)
    {
        results.Add(record);
        record.WriteToFile(reportFileName);
    }

    public void StartFullChainLoadingTest()
    {
        StartTest(AutoTestState.ChainLoading, Missions.AL01, true, true);
    }

    public void StartFullMissionTest()
    {
        StartTest(AutoTestState.MissionTest, Missions.AL01, true, true);
    }

    public void StartFullBenchmarkTest()
    {
        StartTest(AutoTestState.BenchmarkTest, Missions.AL01, true, true);
    }

    /// <summary>
    /// Skirmish runs begin at the first entry of GameParams.skirmishMissions.
    /// </summary>
    public void StartFullSkirmishTest()
    {
        StartTest(AutoTestState.SkirmishTest, GameParams.skirmishMissions.First(), true, true);
    }

    internal void StartTest(AutoTestState testState, Missions mission, bool runFullTest, bool resetTestCount)
    {
        // Benchmark requests stop here with an error, before any state, counter or report file is
        // touched.
        if (testState == AutoTestState.BenchmarkTest)
        {
            UnityEngine.Debug.LogError("Benchmark test is not implemented yet!");
            return;
        }

        // The skirmish manager is set up with the main menu's selected mode before the mission
        // load below.
        if (testState == AutoTestState.SkirmishTest)
            SkirmishAutoTestManager.StartTest(MetaGameSingleton<DebugMainMenu>.instance.SkirmishTestMode, mission);

        state = testState;
        startMission = mission;
        fullTest = runFullTest;

        // The Start* methods pass true, and the repeat in RunTestAndLoadNextLevel passes false.
        // With maxTests 3, testCount goes 1, 2, 3 and the third test is the last.
        if (resetTestCount)
            testCount = 0;
        ++testCount;
        loadCount = 0;

        results.Clear();
        // The name is built from the build number, test state and current time under the data
        // folder. FileMode.Create in CreateReportFileWithHeader would overwrite a file with the
        // same name.
        reportFileName = System.IO.Path.Combine(UnityEngine.Application.dataPath, BuildInfo.buildNumber + "_" + state + "_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + ".csv");
        CreateReportFileWithHeader(reportFileName, state);

        UnityEngine.Debug.Log("AutoTest: Test: " + state + " started. Loading mission " + mission);
        MetaGameSingleton<MetaGame>.instance.LoadMission(mission);
    }

    internal void RunAutoTest()
    {
        StartCoroutine(RunTestAndLoadNextLevel());
    }

    /// <summary>
    /// Logs are cleared first so each record only holds messages raised during its own level.
    /// </summary>
    IEnumerator RunTestAndLoadNextLevel()
    {
        ++loadCount;
        MetaGame mg = MetaGameSingleton<MetaGame>.instance;
        currentLogs = string.Empty;

        UnityEngine.Debug.Log("AutoTest: Level " + mg.currentMission + " Commencing test " + state + "\n(Load count: " + loadCount +
            ", Seed: " + GameLogic.instance.randomSeed + ")");

        switch (state)
        {
            case AutoTestState.ChainLoading:
                // Chain loading stays on the level for timeSpentOnLevels seconds and always
                // records Success with the gathered logs.
                yield return new UnityEngine.WaitForSeconds(timeSpentOnLevels);
                AddResultRecord(new MissionTest.ResultRecord(mg.currentMission, AutoTestSystem.ResultRecord.Result.Success, currentLogs));
                break;
            case AutoTestState.MissionTest:
            case AutoTestState.SkirmishTest:
                yield return WaitForMissionTest();
                break;
        }

        yield return 0; // One frame delay between level clean and load next

        // results.Last() relies on the switch above having added a record for this level.
        UnityEngine.Debug.Log("AutoTest: Test result: " + results.Last().ToShortString() + " on " + mg.currentMission + ", quitting to debug main menu");
        yield return ExitLevel();

        // With fullTest, the run advances through missions until the current mission is the list's
        // last entry. With neither fullTest nor stepToNextLevel, it reloads the same mission while
        // loadCount < maxLoads: with maxLoads 3 it proceeds after loads 1 and 2 and stops after
        // load 3. stepToNextLevel alone moves to the next mission each time and stops at either
        // limit.
        bool canRunMultipleTests = fullTest || stepToNextLevel;
        bool proceedToNextLevel = ((!canRunMultipleTests) || (mg.currentMission != missions.Last())) && (fullTest || (loadCount < maxLoads));

        // Skirmish runs take their next mission from SkirmishAutoTestManager.Proceed; a null
        // result ends the test even when the counters allow more.
        if (proceedToNextLevel && (state == AutoTestState.SkirmishTest))
        {
            SkirmishAutoTest nextTest = SkirmishAutoTestManager.Proceed();
            if (nextTest != null)
                mg.currentMission = nextTest.Mission;
            else
                proceedToNextLevel = false;
        }

        if (proceedToNextLevel)
        {
            UnityEngine.Debug.Log("AutoTest: Loading next level in " + timeSpentBetweenLevels + " seconds");
            yield return new UnityEngine.WaitForSeconds(timeSpentBetweenLevels);

            if (state != AutoTestState.SkirmishTest)
            {
                if (canRunMultipleTests)
                    mg.currentMission = GetNextCampaignMission(mg.currentMission);

                // Campaign and pack are derived from the new mission; a null campaign falls back
                // to German.
                mg.currentCampagin = MetaGame.GetMissionCampaign(mg.currentMission) ?? Campaign.German;
                mg.campaignPack = MetaGame.GetMissionCampaignPack(mg.currentMission);
            }

            UnityEngine.Debug.Log("AutoTest: Proceeding test with mission: " + mg.currentMission);
            mg.StartLoading();
        }
        else
        {
            UnityEngine.Debug.Log("AutoTest: Test " + state + " completed. testCount: " + testCount);

            FinishReport(reportFileName);

            // Another test restarts from startMission with the same fullTest setting. Otherwise
            // the run ends and the report is opened through the shell's default handler for its
            // file type.
            if (testCount < maxTests)
            {
                UnityEngine.Debug.Log("AutoTest: Starting next test in " + timeSpentBetweenLevels + " seconds");
                yield return new UnityEngine.WaitForSeconds(timeSpentBetweenLevels);
                StartTest(state, startMission, fullTest, false);
            }
            else
            {
                state = AutoTestState.None;
                Process.Start(new ProcessStartInfo(reportFileName) { UseShellExecute = true });
            }
        }
    }

    /// <summary>
    /// Opens the in-game menu, waits one frame, hides the results panel, then triggers
    /// return-to-main-menu. It also sets the flag that makes CommonUI skip its next update.
    /// </summary>
    static IEnumerator ExitLevel()
    {
        MetaGameSingleton<InGameUI>.instance.OpenIngameMenu();
        yield return 0;
        MonoBehaviourSingleton<ResultsMenuUI>.instance.isActive = false;
        MonoBehaviourSingleton<ResultsMenuUI>.instance.panel.SetActive(false);
        MetaGameSingleton<InGameUI>.instance.ReturnToMainMenuButtonEvent();
        MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
    }

    IEnumerator WaitForMissionTest()
    {
        MetaGame mg = MetaGameSingleton<MetaGame>.instance;
        bool isValid = false;
        // Holds the timeout that the loop multiplies by GameLogic.serverFPS to get a frame limit.
        float timeOutFrames = 0;

        switch (state)
        {
            case AutoTestState.ChainLoading:
            case AutoTestState.MissionTest:
                // Mission tests need a MissionTest instance; Unity's bool conversion yields false
                // when it is absent or destroyed.
                isValid = ((state == AutoTestState.MissionTest) || (state == AutoTestState.ChainLoading)) && MonoBehaviourSingleton<MissionTest>.instance;
                if (isValid)
                    timeOutFrames = MonoBehaviourSingleton<MissionTest>.instance.timeout;
                break;

            case AutoTestState.SkirmishTest:
                isValid = SkirmishAutoTestManager.CurrentTest != null;
                if (isValid)
                    timeOutFrames = skirmishTimeOutInSec;
                break;
        }

        while (true)
        {
            ResultRecord.Result result = ResultRecord.Result.None;
            // The checks run in order on each frame. A missing test setup records NotImplemented
            // at once, and Victory is checked before Defeat. A timeout triggers once frameCount
            // exceeds ceil(timeout * serverFPS); for example, 1800 seconds at 10 FPS allows 18000
            // frames. Only when none of these applies does the loop wait a frame and check again.
            if (!isValid)
                result = ResultRecord.Result.NotImplemented;
            else if (mg.gameState == MetaGame.GameState.Victory)
                result = ResultRecord.Result.Success;
            else if (mg.gameState == MetaGame.GameState.Defeat)
                result = ResultRecord.Result.Fail;
            else if (GameLogic.instance.frameCount > UnityEngine.Mathf.CeilToInt(timeOutFrames * GameLogic.serverFPS))
                result = ResultRecord.Result.Timeout;
            else
                yield return 0;

            if (result != ResultRecord.Result.None)
            {
                switch (state)
                {
                    case AutoTestState.ChainLoading:
                    case AutoTestState.MissionTest:
                        AddResultRecord(new MissionTest.ResultRecord(mg.currentMission, result, currentLogs));
                        break;
                    case AutoTestState.SkirmishTest:
                        AddResultRecord(new SkirmishAutoTest.SkirmishResultRecord(SkirmishAutoTestManager.CurrentTest, result, currentLogs));
                        break;
                }
                // Leaves the while loop after exactly one record has been added.
                break;
            }
        }
    }

    /// <summary>
    /// Returns the entry after the given mission in missions. The last entry, or a mission not in
    /// the list, yields AL01.
    /// </summary>
    static Missions GetNextCampaignMission(Missions mission)
    {
        for (int i = 0; i < missions.Length - 1; i++)
        {
            if (missions[i] == mission)
                return missions[i + 1];
        }
        return Missions.AL01;
    }

    static void CreateReportFileWithHeader(string fileName, AutoTestState state)
    {
        using (Stream stream = File.Open(fileName, FileMode.Create, FileAccess.Write))
        {
            using (TextWriter writer = new StreamWriter(stream))
            {
                // The "sep=," line names the comma as the delimiter for spreadsheet programs. It
                // precedes a column header that differs for skirmish reports; other states get no
                // header line.
                writer.WriteLine("sep=,");
                switch (state)
                {
                    case AutoTestState.ChainLoading:
                    case AutoTestState.MissionTest:
                        writer.WriteLine("Mission,Result,Time,Seed,Logs");
                        break;
                    case AutoTestState.SkirmishTest:
                        writer.WriteLine("Mission,GameType,Result,Time,Seed,Pathfinding,Logs");
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Appends a closing line after the last result row.
    /// </summary>
    static void FinishReport(string fileName)
    {
        using (Stream stream = File.Open(fileName, FileMode.Append, FileAccess.Write))
        {
            using (TextWriter writer = new StreamWriter(stream))
                writer.WriteLine("Test completed.,,");
        }
    }
}
