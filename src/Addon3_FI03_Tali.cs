/*
 * Runs a wave-defense mission in which Player2 sends ever larger attack waves at the defense lines
 * held by Player1 and Player3. OnServerUpdate counts server frames into mission seconds and, at a
 * fixed period of those seconds, calls CreateNewWave and then RandomAirStrike. CreateNewWave uses
 * CheckForWeakSpot to pick the weakest point of the line that activeDefenseLine selects. It then
 * calls SpawnWave, which sizes the wave and picks its unit types from waveCount through the Spawn*
 * helpers. The strength estimate comes from CalculateStrength and its damage and defense helpers.
 * The index lists built in OnStart have to stay aligned position by position, because one chosen
 * index is used in all of them.
 */
using Kite;
using UnityEngine;
using System.Collections.Generic;

public class Addon3_FI03_Tali : Mission
{
    private const int OBJ1_START_SEC = 4;

    /// <summary>
    /// Counts server updates within a 20-update cycle and is reset to 0 each time the cycle
    /// completes.
    /// </summary>
    internal ulong serverFrameCount;
    /// <summary>
    /// Mission clock, advanced once every 20 server updates. It drives the intro trigger and the
    /// wave schedule.
    /// </summary>
    internal ulong missionTimerSec;

    /// <summary>
    /// Infantry prototypes for Player2's waves. They are not assigned in this class, and
    /// SpawnInfantry passes them straight to CreateUnit, so they must be set before the first wave
    /// spawns.
    /// </summary>
    public UnitPrototype suRifle;
    public UnitPrototype suRifleElite;
    public UnitPrototype suMG;
    public UnitPrototype suRocket;
    public UnitPrototype suSMG;

    /// <summary>
    /// Vehicle and artillery prototypes used by SpawnLight, SpawnArmored and SpawnArtillery. Like
    /// the infantry ones, they must be set before waves reach the tiers that use them.
    /// </summary>
    public UnitPrototype suRecon;
    public UnitPrototype suTank1;
    public UnitPrototype suTank2;
    public UnitPrototype suMortar;
    public UnitPrototype suSniper;
    public UnitPrototype suLightTank;
    public UnitPrototype suLightTank2;
    public UnitPrototype suHeavy;
    public UnitPrototype suArtillery;
    public UnitPrototype suHeavyArtillery;

    /// <summary>
    /// Chooses which line's lists CreateNewWave and RandomAirStrike read: 0 is the first line, 1
    /// the second and 2 the third. Any other value matches no switch case, so neither method spawns
    /// or strikes.
    /// </summary>
    internal int activeDefenseLine = 0;

    /// <summary>
    /// Number of waves spawned so far. It names each wave's unit group, and waveCount / 12 gives
    /// the tier that picks unit types, so waves 0-11 are tier 0 and waves 12-23 are tier 1.
    /// </summary>
    internal ulong waveCount = 0;
    /// <summary>
    /// Percent chance of an air strike on the next wave tick. It grows by 10 after each miss and is
    /// reset to 0 after a strike.
    /// </summary>
    internal int airStrikeChance = 0;

    /// <summary>
    /// Location objects for each line's points. An index into one of these also indexes the
    /// matching paths, breaches and spawn list, so all of them must keep the same order and length.
    /// </summary>
    internal List<Location> firstDefenseLine = new List<Location>();
    internal List<Location> secondDefenseLine = new List<Location>();
    internal List<Location> thirdDefenseLine = new List<Location>();

    /// <summary>
    /// Base path names for each point. CreateNewWave may append "_1" or "_2" to pick a path
    /// variant, so those named paths must exist as well.
    /// </summary>
    internal List<string> firstDefenseLinePaths = new List<string>();
    internal List<string> secondDefenseLinePaths = new List<string>();
    internal List<string> thirdDefenseLinePaths = new List<string>();

    /// <summary>
    /// Marker names used as targets for the minimap pings and for the first two lines' air strikes.
    /// </summary>
    internal List<string> firstDefenseLineBreaches = new List<string>();
    internal List<string> secondDefenseLineBreaches = new List<string>();
    internal List<string> thirdDefenseLineBreaches = new List<string>();

    /// <summary>
    /// Five spawn points aligned with the five points of the first and second lines: indices 0 and
    /// 1 spawn West, 2 spawns Center, and 3 and 4 spawn East.
    /// </summary>
    internal List<Location> SpawnLocations = new List<Location>();
    /// <summary>
    /// Spawn points used only for the three-point third line.
    /// </summary>
    internal List<Location> FinalSpawnLocations = new List<Location>();

    /// <summary>
    /// Set back to true when the "flavorTimer" timer ends, in OnTimerEnded.
    /// </summary>
    internal bool flavorVOAvailable = true;
    /// <summary>
    /// Seconds between waves outside the First challenge. SpawnWave raises it to 75 once more than
    /// 20 waves have spawned.
    /// </summary>
    internal ulong waveTimer = 60;
    /// <summary>
    /// Seconds between waves in the First challenge. SpawnWave raises it to 50 once more than 20
    /// waves have spawned.
    /// </summary>
    internal ulong challengeWaveTimer = 40;

    /// <summary>
    /// Index of the point the last wave went for, which CheckForWeakSpot skips next time. The
    /// starting value 6 is outside every line's index range, so the first search skips nothing.
    /// </summary>
    internal int lastWaveLocation = 6;

    /// <summary>
    /// Holds the last mode passed to OnSetControllerMode.
    /// </summary>
    public bool controlMethod = false;

    /// <summary>
    /// Sets the mission year and star thresholds and builds the aligned location and name lists. It
    /// puts Player1 and Player3 on Team1 with the German nation and Player2 on Team2 with the
    /// Russian nation. It hands the two reinforcement groups to Player3, arms the bogged-unit event
    /// and starts the intro cutscene.
    /// </summary>
    internal override void OnStart()
    {
        year = 1944;
        secondStarThreshold = 35000;
        thirdStarThreshold = 50000;

        //Init Defense Lines
        firstDefenseLine.Add(GetLocation("L_line1_1"));
        // The order of these Adds sets each point's index. The breach, path and spawn entries
        // added below must follow the same order.
        firstDefenseLine.Add(GetLocation("L_line1_2"));
        firstDefenseLine.Add(GetLocation("L_line1_3"));
        firstDefenseLine.Add(GetLocation("L_line1_4"));
        firstDefenseLine.Add(GetLocation("L_line1_5"));

        secondDefenseLine.Add(GetLocation("L_line2_1"));
        secondDefenseLine.Add(GetLocation("L_line2_2"));
        secondDefenseLine.Add(GetLocation("L_line2_3"));
        secondDefenseLine.Add(GetLocation("L_line2_4"));
        secondDefenseLine.Add(GetLocation("L_line2_5"));

        thirdDefenseLine.Add(GetLocation("L_line3_1"));
        thirdDefenseLine.Add(GetLocation("L_line3_2"));
        thirdDefenseLine.Add(GetLocation("L_line3_3"));

        //Breach Locations
        firstDefenseLineBreaches.Add("L_line1_1_Breach");
        firstDefenseLineBreaches.Add("L_line1_2_Breach");
        firstDefenseLineBreaches.Add("L_line1_3_Breach");
        firstDefenseLineBreaches.Add("L_line1_4_Breach");
        firstDefenseLineBreaches.Add("L_line1_5_Breach");

        secondDefenseLineBreaches.Add("L_line2_1_Breach");
        secondDefenseLineBreaches.Add("L_line2_2_Breach");
        secondDefenseLineBreaches.Add("L_line2_3_Breach");
        secondDefenseLineBreaches.Add("L_line2_4_Breach");
        secondDefenseLineBreaches.Add("L_line2_5_Breach");

        thirdDefenseLineBreaches.Add("L_line3_1_Breach");
        thirdDefenseLineBreaches.Add("L_line3_2_Breach");
        thirdDefenseLineBreaches.Add("L_line3_3_Breach");

        //Breach Paths
        firstDefenseLinePaths.Add("P_AssaultToFirstLine1");
        firstDefenseLinePaths.Add("P_AssaultToFirstLine2");
        firstDefenseLinePaths.Add("P_AssaultToFirstLine3");
        firstDefenseLinePaths.Add("P_AssaultToFirstLine4");
        firstDefenseLinePaths.Add("P_AssaultToFirstLine5");

        secondDefenseLinePaths.Add("P_AssaultToSecondLine1");
        secondDefenseLinePaths.Add("P_AssaultToSecondLine2");
        secondDefenseLinePaths.Add("P_AssaultToSecondLine3");
        secondDefenseLinePaths.Add("P_AssaultToSecondLine4");
        secondDefenseLinePaths.Add("P_AssaultToSecondLine5");

        thirdDefenseLinePaths.Add("P_AssaultToThirdLine1");
        thirdDefenseLinePaths.Add("P_AssaultToThirdLine2");
        thirdDefenseLinePaths.Add("P_AssaultToThirdLine3");

        // West and East each appear twice so that this list lines up with the five-point lines: a
        // weak spot at index 0 or 1 spawns from West, 2 from Center, and 3 or 4 from East.
        SpawnLocations.Add(GetLocation("L_Assault_West"));
        SpawnLocations.Add(GetLocation("L_Assault_West"));
        SpawnLocations.Add(GetLocation("L_Assault_Center"));
        SpawnLocations.Add(GetLocation("L_Assault_East"));
        SpawnLocations.Add(GetLocation("L_Assault_East"));

        // One entry per third-line point, in the same order as thirdDefenseLine.
        FinalSpawnLocations.Add(GetLocation("L_Assault_West"));
        FinalSpawnLocations.Add(GetLocation("L_Assault_Center"));
        FinalSpawnLocations.Add(GetLocation("L_Assault_East"));
        

        // Player3 shares Team1 with Player1, so the reinforcement groups handed to it below fight
        // on the defending side.
        SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);

        SetPlayerNation(PlayerId.Player1, Nation.German); // Fin
        SetPlayerNation(PlayerId.Player2, Nation.Russian); // SU
        SetPlayerNation(PlayerId.Player3, Nation.German); // Fin Ref

        airStrikeChance = 0;

        MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();

        // These two groups are given to Player3, not Player1. CheckForWeakSpot and
        // CheckStrongestSpot count only Player1 units, so these groups do not affect where waves
        // or air strikes go.
        SetPlayerForUnitGroup("G_p1_Reinf1", PlayerId.Player3);
        SetPlayerForUnitGroup("G_p1_Reinf2", PlayerId.Player3);

        // Arms the bogged-unit event that OnTutorialServerEvent handles.
        MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.UnitBogged);

        // Must come last, so that the lists and teams are ready before the intro chatter leads to
        // the first objective.
        StartCutscene();
    }

    //Cutscene Logic
    private void StartCutscene()
    {    
        // Enters camera cutscene mode at zoom step 0. OnChatterEnded leaves cutscene mode once the
        // "a3_fin03_cmd02" chatter finishes.
        EnableCameraCutsceneMode();
        cutsceneCamera.ZoomTo(0, 0, null);
    }

    /// <summary>
    /// Has no body, so there is no separate skip path; the cutscene ends only through
    /// OnChatterEnded.
    /// </summary>
    private void SkipCutscene()
    {

    }

    /// <summary>
    /// Turns server updates into the mission clock and runs time-based events on it. The wave check
    /// uses the remainder of the total seconds, so waves land on multiples of the current timer.
    /// With waveTimer 60, waves come at seconds 60, 120, 180 and so on. When the period changes,
    /// the next wave falls on the next multiple of the new value rather than a full period after
    /// the last wave.
    /// </summary>
    protected override void OnServerUpdate()
    {
        serverFrameCount++;

        // Lets only every 20th update through. Everything below therefore runs once per "second"
        // of missionTimerSec.
        if (serverFrameCount % 20 != 0) // Just making sure it's not called too often.
            return;

        // Resetting the counter keeps it between 0 and 19; the modulo test still works, because
        // counting restarts from 0.
        serverFrameCount = 0;
        missionTimerSec++;

        // An equality test, so the scout move and the two intro lines fire only in the one second
        // when the clock reaches the title delay plus 5.
        if (missionTimerSec == (MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 5))
        {
            MoveOnPath("G_p2_First_Scout", "P_AssaultCinematic", MoveMode.Normal, null);

            // Both lines are queued back to back. OnChatterEnded waits for the second code to
            // finish before it ends the cutscene and creates the first objective.
            this.MissionChatter(Portrait.FIN_Commander, "a3_fin03_cmd01", 0f, 2f, MissionVoiceMode.Normal);
            this.MissionChatter(Portrait.FIN_Commander, "a3_fin03_cmd02", 0f, 2f, MissionVoiceMode.Normal);
        }

        // Only the First challenge uses the shorter challengeWaveTimer. Every other challenge
        // value uses waveTimer.
        if (GetCurrentChallenge() != ChallengeType.First)
        {
            if (missionTimerSec % waveTimer == 0)
            {
                // The wave comes before the air-strike roll, and both read the same
                // activeDefenseLine.
                CreateNewWave();
                RandomAirStrike();
            }
        }

        else
        {
            if (missionTimerSec % challengeWaveTimer == 0)
            {
                CreateNewWave();
                RandomAirStrike();
            }
        }
    }

    /// <summary>
    /// Reacts to the bogged-unit event. For a Player1 unit it logs the unit and starts the
    /// "Tutorial" timer without re-arming the event. For any other player's unit it re-arms the
    /// event, so a later Player1 unit can still trigger it.
    /// </summary>
    internal override void OnTutorialServerEvent(TutorialServerEventType type, ServerUnit unit)
    {
        if (type == TutorialServerEventType.UnitBogged)
        {
            if (unit.state.player == PlayerId.Player1)
            {
                Debug.Log("Unit Stuck: " + unit.name);

                StartTimer("Tutorial", 15);
            }
            else
            {
                MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.UnitBogged);
            }
        }
    }

    /// <summary>
    /// Only stores the mode. Nothing in this class reads controlMethod.
    /// </summary>
    internal override void OnSetControllerMode(bool state)
    {
        controlMethod = state;
    }

    /// <summary>
    /// Rolls for an air strike on each wave tick, with odds that rise until one lands. With the
    /// chance starting at 0, the first roll cannot pass, because a roll below 0 never happens. Each
    /// miss then adds 10, so the next ticks need rolls under 10, then under 20, and so on. Once the
    /// chance passes 100, every roll succeeds. A strike resets the chance to 0.
    /// </summary>
    internal void RandomAirStrike()
    {
        int randomRoll = ServerRandom.Range(0,100);
        Debug.Log("AirStrikeChance: " + airStrikeChance + " ; Rolled Chance: " + randomRoll);

        if (randomRoll < airStrikeChance)
        {
            //Perform Airstrike
            airStrikeChance = 0;
            // Gives Player2 one tactical bomber before calling the strike.
            SetAirSupport(PlayerId.Player2, AircraftType.TacBomber, 1, 1);

            // The strike goes to the point holding the most Player1 units, which is the opposite
            // of the wave targeting. The first two lines aim at the breach marker, while the third
            // line aims at the location's own name.
            switch (activeDefenseLine)
            {
                case 0:
                    int line1Location = CheckStrongestSpot(firstDefenseLine);

                    CallAirStrike(AircraftType.TacBomber, firstDefenseLineBreaches[line1Location], PlayerId.Player2);
                    SendMinimapWarning(MinimapWarningType.Ping, firstDefenseLineBreaches[line1Location]);
                    break;
                case 1:
                    int line2Location = CheckStrongestSpot(secondDefenseLine);

                    CallAirStrike(AircraftType.TacBomber, secondDefenseLineBreaches[line2Location], PlayerId.Player2);
                    SendMinimapWarning(MinimapWarningType.Ping, secondDefenseLineBreaches[line2Location]);
                    break;
                case 2:
                    int line3Location = CheckStrongestSpot(thirdDefenseLine);

                    CallAirStrike(AircraftType.TacBomber, thirdDefenseLine[line3Location].locationName, PlayerId.Player2);
                    SendMinimapWarning(MinimapWarningType.Ping, thirdDefenseLine[line3Location].locationName);
                    break;
                }
        }
        else
        {
            //Increase chance for next round
            airStrikeChance = airStrikeChance + 10;
        }

                }

    /// <summary>
    /// Moves the mission forward when particular chatter lines finish. Both checks read the most
    /// recent chatter code from MissionHelper.
    /// </summary>
    internal override void OnChatterEnded()
    {
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a3_fin03_cmd02")
        {
            // The cutscene mode is turned off only in the zoom callback, so the camera stays in
            // cutscene mode until the zoom to step 1 completes.
            cutsceneCamera.ZoomTo(1f, 1f, () => //Cutscene Step
            {
                DisableCameraCutsceneMode();
            });

            // Created as soon as the zoom starts, without waiting for the callback.
            CreateObjective<Addon3_FI03_Tali_Obj1>("a3_fin03_obj1_base");
        }
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a3_fin03_cmd06")
        {
            Defeat();
        }
    }

    /// <summary>
    /// Sends the next wave at the weakest point of the active line. CheckForWeakSpot gives an
    /// index, and that same index selects the spawn point, the path, the breach marker and the
    /// chatter line. A random value of 1 or 2 picks the "_1" or "_2" path variant, and any other
    /// value picks the base path. For example, a weak spot at index 3 on the first line spawns from
    /// L_Assault_East along "P_AssaultToFirstLine4", with no variant when the roll is 0.
    /// </summary>
    internal void CreateNewWave()
    {
        switch (activeDefenseLine)
        {
            case 0:
                // This call also records the chosen index in lastWaveLocation, so the next wave on
                // any line skips that index.
                int line1Location = CheckForWeakSpot(firstDefenseLine);
                int randomLocation = ServerRandom.Range(0, 2);

                if (randomLocation == 1)
                {
                    SpawnWave(SpawnLocations[line1Location], firstDefenseLinePaths[line1Location] + "_1");
                }
                else if (randomLocation == 2)
                {
                    SpawnWave(SpawnLocations[line1Location], firstDefenseLinePaths[line1Location] + "_2");
                }
                else
                {
                    SpawnWave(SpawnLocations[line1Location], firstDefenseLinePaths[line1Location]);
                }
                
                // The normal ping marks the breach point being attacked. Air strikes use the
                // separate Ping type.
                SendMinimapWarning(MinimapWarningType.Normal, firstDefenseLineBreaches[line1Location]);

                // The rifleman line depends on which point is attacked. Indices 1 and 3 share a
                // line.
                switch (line1Location)
                {
                    case 0:
                        MissionChatter(Portrait.FIN_Rifleman, "a3_fin03_rifle02", 0f, 2f, MissionVoiceMode.Normal);
                        break;
                    case 1:
                        MissionChatter(Portrait.FIN_Rifleman, "a3_fin03_rifle01", 0f, 2f, MissionVoiceMode.Normal);
                        break;
                    case 2:
                        MissionChatter(Portrait.FIN_Rifleman, "a3_fin03_rifle04", 0f, 2f, MissionVoiceMode.Normal);
                        break;
                    case 3:
                        MissionChatter(Portrait.FIN_Rifleman, "a3_fin03_rifle01", 0f, 2f, MissionVoiceMode.Normal);
                        break;
                    case 4:
                        MissionChatter(Portrait.FIN_Rifleman, "a3_fin03_rifle03", 0f, 2f, MissionVoiceMode.Normal);
                        break;
                }

                
                break;
            case 1:
                // Uses the same flow as the first line. SpawnLocations is reused, because the
                // second line also has five points in the same West, West, Center, East, East
                // layout.
                int line2Location = CheckForWeakSpot(secondDefenseLine);
                int line2RandomLocation = ServerRandom.Range(0, 2);
                if (line2RandomLocation == 1)
                {
                    SpawnWave(SpawnLocations[line2Location], secondDefenseLinePaths[line2Location] + "_1");
                }
                else if (line2RandomLocation == 2)
                {
                    SpawnWave(SpawnLocations[line2Location], secondDefenseLinePaths[line2Location] + "_2");
                }
                else
                {
                    SpawnWave(SpawnLocations[line2Location], secondDefenseLinePaths[line2Location]);
                }
                
                SendMinimapWarning(MinimapWarningType.Normal, secondDefenseLineBreaches[line2Location]);

                switch (line2Location)
                {
                    case 0:
                        MissionChatter(Portrait.FIN_Rifleman, "a3_fin03_rifle02", 0f, 2f, MissionVoiceMode.Normal);
                        break;
                    case 1:
                        MissionChatter(Portrait.FIN_Rifleman, "a3_fin03_rifle01", 0f, 2f, MissionVoiceMode.Normal);
                        break;
                    case 2:
                        MissionChatter(Portrait.FIN_Rifleman, "a3_fin03_rifle04", 0f, 2f, MissionVoiceMode.Normal);
                        break;
                    case 3:
                        MissionChatter(Portrait.FIN_Rifleman, "a3_fin03_rifle01", 0f, 2f, MissionVoiceMode.Normal);
                        break;
                    case 4:
                        MissionChatter(Portrait.FIN_Rifleman, "a3_fin03_rifle03", 0f, 2f, MissionVoiceMode.Normal);
                        break;
                }

                
                break;
            case 2:
                // Uses the third line's three points, so the index is 0 to 2. Only
                // FinalSpawnLocations and the three-entry third-line lists are indexed here.
                int line3Location = CheckForWeakSpot(thirdDefenseLine);
                
                int line3RandomLocation = ServerRandom.Range(0, 2);

                if (line3RandomLocation == 1)
                {
                    // FinalSpawnLocations holds three entries, one for each point of the third
                    // line; index 0 to 2 therefore spawns the wave at West, Center and East.
                    SpawnWave(FinalSpawnLocations[line3Location], thirdDefenseLinePaths[line3Location] + "_1");
                }
                else if (line3RandomLocation == 2)
                {
                    SpawnWave(FinalSpawnLocations[line3Location], thirdDefenseLinePaths[line3Location] + "_2");
                }
                else
                {
                    SpawnWave(FinalSpawnLocations[line3Location], thirdDefenseLinePaths[line3Location]);
                }
                
                // Uses the breach marker here, while a third-line air strike targets the location
                // name.
                SendMinimapWarning(MinimapWarningType.Normal, thirdDefenseLineBreaches[line3Location]);

                // The third line has its own mapping of index to chatter line, with only three
                // points.
                switch (line3Location)
                {
                    case 0:
                        MissionChatter(Portrait.FIN_Rifleman, "a3_fin03_rifle02", 0f, 2f, MissionVoiceMode.Normal);
                        break;
                    case 1:
                        MissionChatter(Portrait.FIN_Rifleman, "a3_fin03_rifle04", 0f, 2f, MissionVoiceMode.Normal);
                        break;
                    case 2:
                        MissionChatter(Portrait.FIN_Rifleman, "a3_fin03_rifle03", 0f, 2f, MissionVoiceMode.Normal);
                        break;
                }
                break;
        }
    }

    /// <summary>
    /// Finds the point of a line with the lowest estimated Player1 strength, skipping the point the
    /// last wave went for. Each non-abandoned Player1 unit is counted in the first location it is
    /// inside, so a unit in overlapping locations counts once. For example, with strengths [120,
    /// 40, 40, 300, 80] and lastWaveLocation 1, index 1 is skipped and index 2 wins. The next call
    /// with the same strengths skips 2 and picks 1. Ties keep the earlier index, because the test
    /// is a strict less-than.
    /// </summary>
    internal int CheckForWeakSpot(List<Location> locations)
    {
        // Acts as an upper bound. If no point other than the skipped one scores below it, index 0
        // is returned, even when index 0 is the point that was meant to be skipped.
        float lowestStrength = 99999;
        int lowestLocation = 0;

        // One bucket of units per location index, so the strength of each point is worked out from
        // its own units.
        List<ServerUnit>[] locationToUnit = new List<ServerUnit>[locations.Count];
        for (int i = 0; i < locations.Count; i++)
        {
            locationToUnit[i] = new List<ServerUnit>();
        }

        foreach (ServerUnit unit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
        {
            if (unit.state.player == PlayerId.Player1)
            {
                if (!unit.IsAbandoned())
                {
                    for (int i = 0; i < locations.Count; i++)
                    {
                        if (unit.IsInLocation(locations[i].locationName))
                        {
                            locationToUnit[i].Add(unit);
                            // Stops at the first matching location, so one unit never adds to two
                            // points.
                            break;
                        }
                    }
                }
            }
        }

        for (int j = 0; j < locations.Count; j++)
        {
            float tempStrength = CalculateStrength(locationToUnit[j]);
            Debug.Log("Location: " + locations[j].locationName + " ; Strength: " + tempStrength);
            if (tempStrength < lowestStrength)
            {
                if (j != lastWaveLocation)
                {
                    lowestStrength = tempStrength;
                    lowestLocation = j;
                }
            }
        }

        // Records the result for the next search, whether or not any point beat the starting
        // bound.
        lastWaveLocation = lowestLocation;
        return lowestLocation;
    }

    /// <summary>
    /// Returns the index of the point with the most Player1 units, using the location's own unit
    /// count rather than the strength estimate. The test is a strict greater-than, so ties keep the
    /// earlier index, and if every count is 0 the result is 0. For example, counts [2, 5, 5] give
    /// index 1.
    /// </summary>
    internal int CheckStrongestSpot(List<Location> locations)
    {
        int highestLocationCount = 0;
        int highestLocation = 0;

        for (int i = 0; i < locations.Count; i++)
        {
            if (locations[i].GetPlayerUnitNum(PlayerId.Player1) > highestLocationCount)
            {
                highestLocationCount = locations[i].GetPlayerUnitNum(PlayerId.Player1);
                highestLocation = i;
            }
        }

        return highestLocation;
    }

    /// <summary>
    /// Creates spawnCount infantry units whose types depend on the tier, waveCount / 12. Tiers 1 to
    /// 4 first place fixed elite riflemen and subtract them from the count, then roll each
    /// remaining unit through an else-if chain. Each step draws a new roll, so later types get
    /// smaller shares. In tier 2, for example, the SMG takes 50%, the rocket about 25% while fewer
    /// than 2 have spawned, the MG about 12.5%, and the rifle with one grenade gets the rest. Caps
    /// on rockets, mortars and snipers count within this call only.
    /// </summary>
    internal void SpawnInfantry(int spawnCount, UnitGroup groupToSpawnTo, Location locationToSpawn)
    {
        //Infantry
        int infantrySpawnCount = spawnCount;
        
        // Per-wave caps. Once a cap is reached, that branch is skipped and the roll falls through
        // to the next type.
        int rocketCounter = 0;
        int mortarCounter = 0;
        int sniperCounter = 0;

        switch (waveCount / 12)
        {
            case 0:
                //Rifle x80%, SMG x20%
                for (; infantrySpawnCount > 0; infantrySpawnCount--)
                {
                    if (ServerRandom.Range(0, 100) < 20)
                    {
                        CreateUnit(suSMG, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                    }

                    else
                    {
                        CreateUnit(suRifle, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                    }
                }
                break;

            case 1:
                //Elite Rifle x1, Rifle, SMG x35%, Rocket x35% (x2 Max)
                CreateUnit(suRifleElite, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                infantrySpawnCount -= 1;

                for (; infantrySpawnCount > 0; infantrySpawnCount--)
                {
                    if (ServerRandom.Range(0, 100) < 35)
                    {
                        CreateUnit(suSMG, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                    }
                    else if (ServerRandom.Range(0, 100) < 35 && rocketCounter < 2)
                    {
                        CreateUnit(suRocket, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                        rocketCounter++;
                    }
                    else
                    {
                        // Every rifleman that falls through in this tier gets one grenade.
                        ServerUnit tempUnit = CreateUnit(suRifle, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                        tempUnit.state.resources.grenade = 1;
                    }
                }
                break;

            case 2:
                //Elite Rifle x2, Rifle x50%, SMG x50, Rocket x50% (x2 Max), MG x50%
                CreateUnit(suRifleElite, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                CreateUnit(suRifleElite, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                infantrySpawnCount -= 2;

                for (; infantrySpawnCount > 0; infantrySpawnCount--)
                {
                    if (ServerRandom.Range(0, 100) < 50)
                    {
                        // SMGs from tier 2 onward carry one anti-tank grenade.
                        ServerUnit tempUnit2 = CreateUnit(suSMG, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                        tempUnit2.state.resources.grenadeAT = 1;
                    }

                    else if (ServerRandom.Range(0, 100) < 50 && rocketCounter < 2)
                    {
                        CreateUnit(suRocket, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                        rocketCounter++;
                    }

                    else if (ServerRandom.Range(0, 100) < 50)
                    {
                        CreateUnit(suMG, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                    }

                    else
                    {
                        ServerUnit tempUnit2 = CreateUnit(suRifle, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                        tempUnit2.state.resources.grenade = 1;
                    }
                }
                break;

            case 3:
                //Elite Rifle x2, Rifle x50%, SMG x50, Rocket x50% (x3 Max), MG x50%, Mortar x2, grenade +1
                CreateUnit(suRifleElite, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                CreateUnit(suRifleElite, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                infantrySpawnCount -= 2;

                for (; infantrySpawnCount > 0; infantrySpawnCount--)
                {
                    if (ServerRandom.Range(0, 100) < 50)
                    {
                        ServerUnit tempUnit2 = CreateUnit(suSMG, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                        tempUnit2.state.resources.grenadeAT = 1;
                    }

                    else if (ServerRandom.Range(0, 100) < 50 && rocketCounter < 3)
                    {
                        CreateUnit(suRocket, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                        rocketCounter++;
                    }

                    else if (ServerRandom.Range(0, 100) < 50)
                    {
                        CreateUnit(suMG, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                    }

                    else if (ServerRandom.Range(0, 100) < 50 && mortarCounter < 2)
                    {
                        CreateUnit(suMortar, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                        mortarCounter++;
                    }

                    else
                    {
                        ServerUnit tempUnit2 = CreateUnit(suRifle, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                        // Tier 3 riflemen carry two grenades rather than one.
                        tempUnit2.state.resources.grenade = 2;
                    }
                }
                break;

            case 4:
                //Elite Rifle x2, Rifle x50%, SMG x50 + Smoke + at grenade, Rocket x50% (x3 Max), MG x50%, Mortar x2, Sniper x3
                CreateUnit(suRifleElite, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                CreateUnit(suRifleElite, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                infantrySpawnCount -= 2;

                for (; infantrySpawnCount > 0; infantrySpawnCount--)
                {
                    if (ServerRandom.Range(0, 100) < 50)
                    {
                        ServerUnit tempUnit2 = CreateUnit(suSMG, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                        tempUnit2.state.resources.grenadeAT = 1;
                        // Tier 4 SMGs also get a smoke grenade.
                        tempUnit2.state.resources.smokeGrenade = 1;
                    }

                    else if (ServerRandom.Range(0, 100) < 50 && rocketCounter < 3)
                    {
                        CreateUnit(suRocket, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                        rocketCounter++;
                    }

                    else if (ServerRandom.Range(0, 100) < 50)
                    {
                        CreateUnit(suMG, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                    }

                    else if (ServerRandom.Range(0, 100) < 50 && mortarCounter < 2)
                    {
                        CreateUnit(suMortar, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                        mortarCounter++;
                    }


                    else if (ServerRandom.Range(0, 100) < 50 && sniperCounter < 3)
                    {
                        CreateUnit(suSniper, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                        sniperCounter++;
                    }

                    else
                    {
                        ServerUnit tempUnit2 = CreateUnit(suRifle, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                        tempUnit2.state.resources.grenade = 1;
                    }
                }
                break;
        }

        // From tier 5, wave 60 and up, the switch matches no case, so this block alone spawns the
        // infantry. SMGs get two anti-tank and two smoke grenades, and riflemen get two grenades.
        if (waveCount / 12 > 4)
        {
            //Elite Rifle x2, Rifle x50%, SMG x50 + Smoke x2 + at grenadex2, Rocket x50% (x3 Max), MG x50%, Mortar x2, Sniper x3, grenade +1
            CreateUnit(suRifleElite, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
            CreateUnit(suRifleElite, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
            infantrySpawnCount -= 2;

            for (; infantrySpawnCount > 0; infantrySpawnCount--)
            {
                if (ServerRandom.Range(0, 100) < 50)
                {
                    ServerUnit tempUnit3 = CreateUnit(suSMG, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                    tempUnit3.state.resources.grenadeAT = 2;
                    tempUnit3.state.resources.smokeGrenade = 2;
                }

                else if (ServerRandom.Range(0, 100) < 50 && rocketCounter < 3)
                {
                    CreateUnit(suRocket, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                    rocketCounter++;
                }

                else if (ServerRandom.Range(0, 100) < 50)
                {
                    CreateUnit(suMG, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                }

                else if (ServerRandom.Range(0, 100) < 50 && mortarCounter < 2)
                {
                    CreateUnit(suMortar, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                    mortarCounter++;
                }


                else if (ServerRandom.Range(0, 100) < 50 && sniperCounter < 3)
                {
                    CreateUnit(suSniper, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                    sniperCounter++;
                }

                else
                {
                    ServerUnit tempUnit3 = CreateUnit(suRifle, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                    tempUnit3.state.resources.grenade = 2;
                }
            }
        }
    }

    /// <summary>
    /// Creates spawnCount light vehicles for the tier. Tier 0 is all recon, and tiers 1 to 3 give
    /// the light tank 35%, 50% and 75% of the rolls. From tier 4 the switch matches no case and the
    /// block after it uses the second light tank 75% of the time. SpawnWave caps the count at 2.
    /// </summary>
    internal void SpawnLight(int spawnCount, UnitGroup groupToSpawnTo, Location locationToSpawn)
    {
        //Light Vehicles
        int lightVehicleSpawnCount = spawnCount;

        switch (waveCount / 12)
        {
            case 0:
                //Recon x 100%
                for (; lightVehicleSpawnCount > 0; lightVehicleSpawnCount--)
                {
                    CreateUnit(suRecon, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                }
                break;

            case 1:
                //Light Tank x35%, Recon x65%
                for (; lightVehicleSpawnCount > 0; lightVehicleSpawnCount--)
                {
                    if (ServerRandom.Range(0, 100) < 35)
                    {
                        CreateUnit(suLightTank, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                    }

                    else
                    {
                        CreateUnit(suRecon, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                    }
                }
                break;

            case 2:
                //Light Tank x50%, Recon x50%
                for (; lightVehicleSpawnCount > 0; lightVehicleSpawnCount--)
                {
                    if (ServerRandom.Range(0, 100) < 50)
                    {
                        CreateUnit(suLightTank, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                    }

                    else
                    {
                        CreateUnit(suRecon, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                    }
                }
                break;

            case 3:
                //Light Tank x75%, Recon x25%
                for (; lightVehicleSpawnCount > 0; lightVehicleSpawnCount--)
                {
                    if (ServerRandom.Range(0, 100) < 75)
                    {
                        CreateUnit(suLightTank, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                    }

                    else
                    {
                        CreateUnit(suRecon, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                    }
                }
                break;
        }

        // Handles tiers 4 and up, from wave 48 on, which no switch case covers.
        if (waveCount / 12 > 3)
        {
            //Light Tank 2 x75%, Light Tank x25%
            for (; lightVehicleSpawnCount > 0; lightVehicleSpawnCount--)
            {
                if (ServerRandom.Range(0, 100) < 75)
                {
                    CreateUnit(suLightTank2, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                }

                else
                {
                    CreateUnit(suLightTank, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                }
            }
        }
    }

    /// <summary>
    /// Creates spawnCount armored vehicles for the tier. Tier 0 spawns none, although SpawnWave
    /// already gives a count of 0 below wave 12. Tier 1 uses only the first medium tank. From tier
    /// 2 each unit rolls the second medium tank first, and then a 30% heavy roll, with the first
    /// medium tank as the fallback.
    /// </summary>
    internal void SpawnArmored(int spawnCount, UnitGroup groupToSpawnTo, Location locationToSpawn)
    {
        //Armored Vehicles
        int armoredVehicleSpawnCount = spawnCount;

        switch (waveCount / 12)
        {
            case 0: break;
            case 1:
                //Medium Tank 1 x100%
                for (; armoredVehicleSpawnCount > 0; armoredVehicleSpawnCount--)
                {
                    CreateUnit(suTank1, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                }
                break;

            case 2:
                //Medium Tank 2 x50%, then Heavy x30% or Medium Tank 1
                for (; armoredVehicleSpawnCount > 0; armoredVehicleSpawnCount--)
                {
                    if (ServerRandom.Range(0, 100) < 50)
                    {
                        CreateUnit(suTank2, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                    }

                    else if (ServerRandom.Range(0, 100) < 30)
                    {
                        CreateUnit(suHeavy, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                    }

                    else
                    {
                        CreateUnit(suTank1, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                    }
                }
                break;
        }

        // Covers tiers 3 and up, where the second medium tank takes 75%, a heavy about 7.5%, and
        // the first medium tank the rest.
        if (waveCount / 12 > 2)
        {
            //Medium Tank 2 x75%, then Heavy x30% or Medium Tank 1
            for (; armoredVehicleSpawnCount > 0; armoredVehicleSpawnCount--)
            {
                if (ServerRandom.Range(0, 100) < 75)
                {
                    CreateUnit(suTank2, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                }

                else if (ServerRandom.Range(0, 100) < 30)
                {
                    CreateUnit(suHeavy, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                }

                else
                {
                    CreateUnit(suTank1, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                }
            }
        }
    }

    /// <summary>
    /// Creates spawnCount artillery pieces for the tier. Tier 0 spawns none, tier 1 only light
    /// artillery, and tier 2 heavy artillery 30% of the time. Tier 3 and up is handled after the
    /// switch at 50%. SpawnWave limits the count to at most 1.
    /// </summary>
    internal void SpawnArtillery(int spawnCount, UnitGroup groupToSpawnTo, Location locationToSpawn)
    {
        int artillerySpawnCount = spawnCount;

        switch (waveCount / 12)
        {
            case 0: break;
            case 1:
                //Arty 1 x100%
                for (; artillerySpawnCount > 0; artillerySpawnCount--)
                {
                    CreateUnit(suArtillery, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                }
                break;

            case 2:
                //Arty 2 x30%, Arty 1 x70%
                for (; artillerySpawnCount > 0; artillerySpawnCount--)
                {
                    if (ServerRandom.Range(0, 100) < 30)
                    {
                        CreateUnit(suHeavyArtillery, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                    }

                    else
                    {
                        CreateUnit(suArtillery, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                    }
                }
                break;
        }

        if (waveCount / 12 > 2)
        {
            //Arty 2 x50%, Arty 1 x50%
            for (; artillerySpawnCount > 0; artillerySpawnCount--)
            {
                if (ServerRandom.Range(0, 100) < 50)
                {
                    CreateUnit(suHeavyArtillery, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                }

                else
                {
                    CreateUnit(suArtillery, locationToSpawn, PlayerId.Player2, groupToSpawnTo, CreateUnitFlags.CompressedInfantryFormation);
                }
            }
        }
    }

    /// <summary>
    /// Spawns infantry, then light, armored and artillery units into one group at one location, so
    /// a wave moves as a single group.
    /// </summary>
    internal void SpawnWaveUnits(int infantryCount, int lightCount, int armoredCount, int artilleryCount, UnitGroup spawnGroup, Location spawnLocation)
    {
        SpawnInfantry(infantryCount, spawnGroup, spawnLocation);
        SpawnLight(lightCount, spawnGroup, spawnLocation);
        SpawnArmored(armoredCount, spawnGroup, spawnLocation);
        SpawnArtillery(artilleryCount, spawnGroup, spawnLocation);
    }

    /// <summary>
    /// Spawns one wave into its own numbered group and sends it along the given path, then advances
    /// waveCount. The group name uses waveCount before the increment, so the first wave uses
    /// "G_p2_Wave_0". Clearing the list first ensures the group holds only this wave's units before
    /// the attack-move order is given.
    /// </summary>
    internal void SpawnWave(Location spawnLocation, string path)
    {
        Debug.Log("Spawning wave " + waveCount);
        UnitGroup currentUnitGroup = GetUnitGroup("G_p2_Wave_" + waveCount);

        Debug.Log(currentUnitGroup.name);
        currentUnitGroup.units.Clear();

        //Unit Count Spawning
        //Infantry Start Count = 7 Max = 13
        int infantryCount = 7 + (int)((Mathf.Min(waveCount, 36) / 12) * 2); //36 is the last 100% wave, thus the Min of it

        //Light Start Count = 0 Max = 2
        float lightCountFloat = Mathf.Min(waveCount, 19);
        lightCountFloat += 5;
        lightCountFloat /= 12;
        // For example, wave 0 gives 5 / 12 ≈ 0.42, which truncates to 0. Wave 7 gives 12 / 12 = 1.
        // Wave 19 or later gives 24 / 12 = 2.
        int lightCount = (int)lightCountFloat; //It is basically lastwave that light spawns 100%, +5 because light spawns 1 wave earlier in terms of 100% uptime, divide it by 12 since thats the 100% wave

        //Armored Start Count = 0 Max = 3
        int armoredCount = (int)(Mathf.Min(waveCount, 36) / 12);

        //Artillery Start Count = 0 Max = 1
        float artilleryCountFloat = Mathf.Min(waveCount, 17);
        artilleryCountFloat -= 5;
        artilleryCountFloat /= 12;
        // Early waves give a negative value, such as (0 − 5) / 12 ≈ −0.42, and casting to int
        // truncates toward zero, giving 0. The count reaches 1 only at wave 17, where (17 − 5) /
        // 12 = 1.
        int artilleryCount = (int)artilleryCountFloat;

        SpawnWaveUnits(infantryCount, lightCount, armoredCount, artilleryCount, currentUnitGroup, spawnLocation);
        // EdgeWalk movement along the chosen path, using the group's name as the target.
        AttackMoveOnPath(currentUnitGroup.name, path, MoveMode.EdgeWalk);
        Debug.Log("AttackMoveOnPath called on " + path);
        

        // Incremented after spawning, so the tier and counts above use this wave's own number.
        waveCount++;

        // Goes past 20 after the 21st wave, numbered 20. From then on both timers are longer, so
        // waves come less often.
        if (waveCount > 20)
        {
            waveTimer = 75;
            challengeWaveTimer = 50;
        }
    }

    /// <summary>
    /// Only "flavorTimer" is handled. The "Tutorial" timer started in OnTutorialServerEvent does
    /// nothing here.
    /// </summary>
    internal override void OnTimerEnded(string name)
    {
        if (name == "flavorTimer")
        {
            flavorVOAvailable = true;
        }
    }

    /// <summary>
    /// A point's strength is each unit's damage output summed, plus one defense score for the whole
    /// group. An empty list scores 0, which makes an unmanned point the likely weak spot.
    /// </summary>
    private float CalculateStrength(List<ServerUnit> unitList)
    {
        float result = 0;
        foreach (ServerUnit unit in unitList)
        {
            result += CalculateDamagePotential(unit);
        }
        result += CalculateDefensePotential(unitList);
        return result;
    }

    /// <summary>
    /// Adds up per-type defense slots for every unit. The Armor and Vehicle slots are scaled by the
    /// unit's weighted armor. A Building-type unit's Building slot is raised by 80%, and a
    /// Trench-type unit's Building slot by 60%. The six slots are then summed into one number.
    /// </summary>
    private float CalculateDefensePotential(List<ServerUnit> unitList)
    {
        float result = 0;
        int arraySize = 6; //Also includes civilian unittypes, but they will just stay 0
        float[] totalDefenseFactor = new float[arraySize];

        foreach (ServerUnit unit in unitList)
        {
            float[] unitDefFactor = CalculateDefensePotentialForUnit(unit);

            // The armor factor multiplies only the Armor and Vehicle slots. Infantry and buildings
            // keep their raw hit-point score.
            unitDefFactor[UnitGroup.GetUnitTypeIdx(UnitType.Armor)] *= CalculateArmorWeightedAverage(unit);
            unitDefFactor[UnitGroup.GetUnitTypeIdx(UnitType.Vehicle)] *= CalculateArmorWeightedAverage(unit);

            if (unit.GetUnitType() == UnitType.Building)
            {
                unitDefFactor[UnitGroup.GetUnitTypeIdx(UnitType.Building)] += unitDefFactor[UnitGroup.GetUnitTypeIdx(UnitType.Building)] * 0.8f;
            }
            else if (unit.GetUnitType() == UnitType.Trench)
            {
                unitDefFactor[UnitGroup.GetUnitTypeIdx(UnitType.Building)] += unitDefFactor[UnitGroup.GetUnitTypeIdx(UnitType.Building)] * 0.6f;
            }

            // Slot index i means the same unit type in every unit's array, so the totals stay
            // grouped by type until the final sum.
            for (int i = 0; i < arraySize; ++i)
            {
                totalDefenseFactor[i] += unitDefFactor[i];
            }
        }

        foreach (float value in totalDefenseFactor) result += value;
        return result;
    }

    /// <summary>
    /// The front counts 3, the side 1 and the back 0.5, divided by the total weight 4.5 and then by
    /// 10. For example, front 60, side 30 and back 20 give (180 + 30 + 10) / 4.5 / 10 ≈ 4.89.
    /// </summary>
    private float CalculateArmorWeightedAverage(ServerUnit unit)
    {
        float frontWeight = 3f;
        float sideWeight = 1f;
        float backWeight = 0.5f;

        return ((frontWeight * unit.prototype.frontArmor) + (sideWeight * unit.prototype.sideArmor) + (backWeight * unit.prototype.backArmor)) / (frontWeight + sideWeight + backWeight) / 10;
    }

    /// <summary>
    /// Scores one unit's hit points into a six-slot array by type. A sandbag installation scores
    /// its first crew member, if alive, as Infantry. A building with crew scores its living crew as
    /// Building. Anything else, including an empty building, scores its own hp × full HP / 10 in
    /// its own type's slot.
    /// </summary>
    private float[] CalculateDefensePotentialForUnit(ServerUnit defenderUnit)
    {
        int arraySize = 6;
        float[] result = new float[arraySize];

        if (defenderUnit.prototype.subtype == Subtype.SandbagInstallation) // works for current sandbag implementation
        {
            // Only crew member 0 is read for sandbags. An unmanned sandbag installation adds
            // nothing.
            if (defenderUnit.crewManager.units.Count > 0)
            {
                ServerUnit crewmember = defenderUnit.crewManager.units[0];
                if (crewmember.IsAlive())
                    result[UnitGroup.GetUnitTypeIdx(UnitType.Infantry)] += ((crewmember.state.hp * crewmember.GetFullHP()) / 10f);
            }
        }
        else if (defenderUnit.IsBuilding() && defenderUnit.crewManager.units.Count > 0)
        {
            foreach (ServerUnit crewMember in defenderUnit.crewManager.units)
            {
                if (crewMember.IsAlive())
                    result[UnitGroup.GetUnitTypeIdx(UnitType.Building)] += ((crewMember.state.hp * crewMember.GetFullHP()) / 10f);
            }
        }
        else result[UnitGroup.GetUnitTypeIdx(defenderUnit.GetUnitType())] += ((defenderUnit.state.hp * defenderUnit.GetFullHP()) / 10f);

        return result;
    }

    /// <summary>
    /// Estimates a unit's damage per second, summed over every target type its projectiles can hit.
    /// This means a weapon that can hit several types scores more. Gunners with no ammo and weapons
    /// that are not attacking types are skipped. A unit with no gunners scores 0.
    /// </summary>
    private float CalculateDamagePotential(ServerUnit unit) //Base on Unit Attacker
    {
        float result = 0;
        int arraySize = 6; //Also includes civilian unittypes, but they will just stay 0
        float[] damageDPS = new float[arraySize]; //Array contains DPS of targetUnitType UnitGroup.GetUnitTypeIdx

        for (int i = 0, count = unit.GetGunnerCount(); i < count; ++i)
        {
            if (unit.GetGunner(i).serverWeapon.GetAmmoCount() == 0) continue;
            WeaponPrototype weaponInfo = unit.GetGunner(i).weaponInfo; //Prototype info of certain gun

            if (!weaponInfo.IsAttackingType()) continue;

            float reloadTime = unit.GetGunner(i).ReloadTime;
            float reshotTime = unit.GetGunner(i).ReshotTime;

            //Go through all Projectiles of this weapon (should only ever be 1)
            for (int j = 0; j < weaponInfo.projectiles.Length; ++j)
            {
                ProjectilePrototype projectilePrototype = weaponInfo.projectiles[j];
                float damagePerSec;

                float unmitigatedDamage = projectilePrototype.damage;
                if (unmitigatedDamage <= 0)
                    damagePerSec = 0;

                else if (weaponInfo.reloadAfterShotNumber > 0)
                {
                    // A burst weapon's damage is spread over the reload, the gaps between shots
                    // and the pre-shot time of every shot. For example, damage 40, 5 shots, reload
                    // 3, reshot 0.2 and pre-shot 0.1 give 200 / (3 + 0.8 + 0.5) ≈ 46.5 per second.
                    float totalDamageInShot = (unmitigatedDamage * weaponInfo.reloadAfterShotNumber);
                    float totalShotTime = reloadTime + ((weaponInfo.reloadAfterShotNumber - 1) * reshotTime) + (weaponInfo.reloadAfterShotNumber * weaponInfo.preShotTime);
                    damagePerSec = totalDamageInShot / totalShotTime;
                }
                else
                    damagePerSec = unmitigatedDamage / (reshotTime + weaponInfo.preShotTime);

                for (int k = 0; k < arraySize; ++k)
                {
                    UnitType unitTypeTarget = UnitGroup.GetUnitType(k);

                    // Target types the projectile cannot hit keep 0, so they add nothing to the
                    // total.
                    if (!projectilePrototype.ValidateTargetType(unitTypeTarget)) continue;

                    // Scales the DPS by the multiplier for this projectile type, the attacker's
                    // subtype and the target type, then adds it to that target's slot.
                    damageDPS[k] += (damagePerSec *
                                     DamageSystemPrototype.instance.GetDamageMultiplier(projectilePrototype.projectileType, unit.prototype.subtype, unitTypeTarget));
                }
            }
        }
        foreach (float value in damageDPS) result += value;
        return result;
    }

}
