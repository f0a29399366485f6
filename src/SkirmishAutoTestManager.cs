/*
 * Steps through the skirmish missions in order, running each in Normal and/or Classic game type as
 * Mode selects. StartTest sets the mode and builds the first test, and Proceed builds the next one
 * from the current test's mission. Every test created is added to the tests list and sets the
 * lobby game type. That list is how the next call knows which game types a mission has already
 * run. ServerUpdate initializes lazily once a test is in progress, and the multiplayer start and
 * end hooks pass on to the current test's OnEnable and OnDisable.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine;

public static class SkirmishAutoTestManager
{
    public enum SkirmishAutoTestMode
    {
        None,
        DominationOnly,
        ClassicOnly,
        All,
    }
    
    public static bool IsInitialized { get; private set; }
    public static SkirmishAutoTest CurrentTest { get; private set; }
    public static SkirmishAutoTestMode Mode { get; set; }


    static bool isInitialized = false;
    static bool testInProgress = false;

    public static List<SkirmishAutoTest> tests = new List<SkirmishAutoTest>();
    public const float timeOutFrames = 1800;

    public static void Initialize()
    {
        // Returns without setting the flag, so ServerUpdate keeps trying on each call until
        // GameLogic exists.
        if (MonoBehaviourSingleton<GameLogic>.instance == null) return;
        
        MetaGameSingleton<PlayerProfile>.instance.InitMultiSkillTree();
        
        isInitialized = true;
    }
    
    public static void Reset()
    {
        // Only flags and mode are cleared; the tests list and CurrentTest keep their values.
        isInitialized = false;
        testInProgress = false;
        Mode = SkirmishAutoTestMode.None;
    }

    public static void ServerUpdate()
    {
        if(!isInitialized && testInProgress)
        {
            Initialize();
        }
        if (CurrentTest != null) CurrentTest.Update();
    }

    public static void StartTest(SkirmishAutoTestMode mode, Missions startingMission)
    {
        Mode = mode;
        testInProgress = true;
        CurrentTest = GetNextSkirmishMission(startingMission);
    }

    public static SkirmishAutoTest Proceed()
    {
        // CurrentTest must be set. The result is null once the last skirmish mission has run every
        // type the mode asks for.
        CurrentTest = GetNextSkirmishMission(CurrentTest.Mission);
        return CurrentTest;
    }
    
    private static SkirmishAutoTest GetNextSkirmishMission(Missions previousMission)
    {
        SkirmishAutoTest nextTest = null;
        
        // In All mode starting at mission A, the first call gives A Normal, the second A Classic,
        // and the third moves on to the next mission in Normal.
        bool nextDominationTestExists = tests.Any(t => t.Mission == previousMission && t.GameType == GameType.Normal);
        bool nextClassicTestExists = tests.Any(t => t.Mission == previousMission && t.GameType == GameType.Classic);

        if (Mode == SkirmishAutoTestMode.DominationOnly || Mode == SkirmishAutoTestMode.All)
        {
            if (!nextDominationTestExists)
            {
                nextTest = new SkirmishAutoTest(previousMission, GameType.Normal);
            }
        }
        if (nextTest == null && (Mode == SkirmishAutoTestMode.ClassicOnly || Mode == SkirmishAutoTestMode.All))
        {
            if (!nextClassicTestExists)
            {
                nextTest = new SkirmishAutoTest(previousMission, GameType.Classic);
            }
        }

        if (nextTest == null)
        {
            // If the previous mission is not in the list, IndexOf gives -1, so the next test
            // becomes the first skirmish mission.
            int currentMissionIndex = GameParams.skirmishMissions.ToList().IndexOf(previousMission);
            if (currentMissionIndex == GameParams.skirmishMissions.Length - 1)
            {
                return null;
            }

            // In All mode a new mission starts with Normal, and Classic follows on the next call.
            GameType newGameType = (Mode == SkirmishAutoTestMode.ClassicOnly ? GameType.Classic : GameType.Normal);
            nextTest = new SkirmishAutoTest(GameParams.skirmishMissions[currentMissionIndex + 1], newGameType);
        }

        // The lobby game type is set here so the match that is about to start uses this test's
        // type.
        Multiplayer.instance.lobbySettings.gameType = nextTest.GameType;
        
        if (nextTest != null)
        {
            tests.Add(nextTest);
        }

        return nextTest; 
    }

    public static string GetMissionSummaryString()
    {
        // The total is twice the mission count in All mode, capped at maxTests. For example, 5
        // missions in All mode with maxTests 8 gives 8.
        return string.Format("Skirmish Level {0}/{1}: {2} ({3})",
            tests.Count + 1,
            Mathf.Clamp(Mode == SkirmishAutoTestMode.All ? GameParams.skirmishMissions.Length * 2 : GameParams.skirmishMissions.Length, 0, MetaGameSingleton<AutoTestSystem>.instance.maxTests), 
            CurrentTest.Mission,
            CurrentTest.GameType);
    }
    
    /// <summary>
    /// Called when a multiplayer match begins; does nothing if no test is active.
    /// </summary>
    public static void OnMultiplayerGameStarted()
    {
        if (CurrentTest != null)
        {
            CurrentTest.OnEnable();
        }
    }
    
    /// <summary>
    /// Called when a multiplayer match ends, to undo the speed, panel and camera changes.
    /// </summary>
    public static void OnMultiplayerGameEnded()
    {
        if (CurrentTest != null)
        {
            CurrentTest.OnDisable();
        }
    }
}
