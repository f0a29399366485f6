/*
 * Runs one skirmish auto-test for a given mission and game type. OnEnable speeds the game up to
 * four times, shows the skirmish debug panel and points the camera at the first unit group of the
 * Team 1 AI. OnDisable puts speed, panel and camera back, so OnEnable has to run first to set the
 * followed group. While the match runs, the pathfinder issue with the longest delay is kept. The
 * nested result record turns the generic test result into a skirmish outcome and writes it as one
 * comma-separated line.
 */
using System;
using UnityEngine;
using System.Linq;

public class SkirmishAutoTest
{
    #region Game states
    private UnitGroup followingUnitGroup;
    #endregion

    public SkirmishAutoTest(Missions mission, GameType gameType)
    {
        this.Mission = mission;
        this.GameType = gameType;
    }
    public Missions Mission { get; private set; }
    public GameType GameType { get; private set; }
    public PathfinderIssue MostSeriousPathfinderIssue { get; private set; }
    public void Update()
    {
    }

    public void OnEnable()
    {
        MonoBehaviourSingleton<GameLogic>.instance.gameSpeed = 4;
        // Unity's time scale follows gameSpeed, so a speed of 4 makes game time run four times as
        // fast as real time.
        Time.timeScale = (float)MonoBehaviourSingleton<GameLogic>.instance.gameSpeed;
        
        // Show debug panel, and allow camera movement to follow AI of team 1
        MetaGameSingleton<InGameUI>.instance.skirmishDebugPanel.Show(); // Show the panel with skirmish stats

        // Get unit group of first group of Team 1 and set the camera to follow that
        followingUnitGroup = MonoBehaviourSingleton<GameLogic>.instance.skirmishAIs.Find(s=>s.Team == TeamId.Team1).GroupInfoBases.First().unitGroup;
        followingUnitGroup.SetCameraFollowUnitGroup();
    }

    public void OnDisable()
    {
        MonoBehaviourSingleton<GameLogic>.instance.gameSpeed = 1;
        Time.timeScale = (float)MonoBehaviourSingleton<GameLogic>.instance.gameSpeed;
        
        // Hide debug panel
        MetaGameSingleton<InGameUI>.instance.skirmishDebugPanel.Hide();

        // Unset camera
        followingUnitGroup.UnsetCameraFollowUnitGroup();
    }

    public void RegisterPathfinderIssue(PathfinderIssue pathfinderIssue)
    {
        // The strict greater-than keeps the earlier issue on a tie. For example, 120 ms followed
        // by 80 ms keeps 120, and 120 followed by 120 keeps the first one.
        if(MostSeriousPathfinderIssue == null || pathfinderIssue.delayTimeMS > MostSeriousPathfinderIssue.delayTimeMS)
        {
            MostSeriousPathfinderIssue = pathfinderIssue;
        }
    }
    
    public class SkirmishResultRecord : AutoTestSystem.ResultRecord
    {
        public enum SkirmishResult
        {
            Player1Win,
            Player2Win,
            Timeout,
            Error
        }

        public SkirmishAutoTest test;
        public SkirmishResult skirmishResult;
        public GameType gameType;

        /// <summary>
        /// The base record takes the mission. The game type is copied from the test here so it
        /// appears in the output line.
        /// </summary>
        public SkirmishResultRecord(SkirmishAutoTest test, Result result, string logs) : base(test.Mission, result, logs)
        {
            this.test = test;
            this.gameType = test.GameType;
            SetSkirmishResultByResult();
        }
        
        public override string ToString()
        {
            // Elapsed seconds are cut to a whole number first. For example, 3725.9 gives 1h 2m 5s.
            TimeSpan ts = new TimeSpan(0, 0, (int)time);
            string timeString = string.Format("{0}h {1}m {2}s",
                ts.Hours,
                ts.Minutes,
                ts.Seconds);

            string pathfinderIssueString = test.MostSeriousPathfinderIssue == null ? "-" : test.MostSeriousPathfinderIssue.ToString();

            // Logs go in double quotes so that commas inside them stay in one field.
            return string.Format("{0},{1},{2},{3},{4},{5},\"{6}\"",
                mission,
                gameType,
                skirmishResult,
                timeString,
                seed,
                pathfinderIssueString,
                logs);
        }

        public override string ToShortString()
        {
            return result.ToString();
        }

        private void SetSkirmishResultByResult()
        {
            // Success means a Team 1 win and Fail means a Team 2 win. Any result not listed,
            // besides Timeout, is recorded as Error.
            switch (result)
            {
                case Result.Success:
                    skirmishResult = SkirmishResult.Player1Win;
                    break;
                case Result.Fail:
                    skirmishResult = SkirmishResult.Player2Win;
                    break;
                case Result.Timeout:
                    skirmishResult = SkirmishResult.Timeout;
                    break;
                default:
                    skirmishResult = SkirmishResult.Error;
                    break;
            }
        }
    }

    public class PathfinderIssue
    {
        public float delayTimeMS;
        public Vector3 from;
        public Vector3 to;
        public ServerUnit unit;

        public override string ToString()
        {
            // Commas in the vector text become pipes, so the positions do not split the
            // comma-separated result line into extra fields.
            return string.Format("Unit {0} from {1} to {2}. Delay: {3} MS.",
                unit.name,
                from.ToString().Replace(',', '|'),
                to.ToString().Replace(',', '|'),
                delayTimeMS);
        }
    }
}
