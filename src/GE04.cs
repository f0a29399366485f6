using UnityEngine;
using System;

/// <summary>
/// Mission with six platoons placed at random spots and ten front strongholds that can surrender;
/// victory comes after both enough platoons and strongholds are wiped.
/// </summary>
public class GE04 : Mission
{
    // do not modify: state variable definitions:
                            // battle progression and number of wipes are in the mission object, not in a secondary objective object
                            
    // data
    public UnitPrototype storch;            // Storch spawned at the landing field seen from the start

    // platoon spawns
    public UnitPrototype[] infSpawn;        // infantry platoon spawn
    public UnitPrototype[] tankSpawn;       // armour platoon spawn
    public UnitPrototype[] repairSpawn;     // repair truck platoon spawn
    public UnitPrototype[] ammoSpawn;       // ammo truck platoon spawn
    public UnitPrototype[] artiSpawn;       // artillery platoon spawn
    public UnitPrototype[] hqSpawn;         // HQ garrison platoon spawn
    public UnitPrototype[] trainSpawn;      // train platoon spawn
    // player spawns
    public UnitPrototype[] playerSpawn;

    // helpers
    internal UInt64 serverFrameCount = 0;      // counter of server frame calculations
    internal UInt64 missionTimerSec = 0;       // time elapsed since mission start in server seconds
    /// <summary>
    /// Number of randomly placed platoons, G_pt0 to G_pt5; must not exceed PlaceLocNum, or the
    /// placement loop in OnStart can never find a free place.
    /// </summary>
    internal const int RndPlatoonNum = 6;
    internal const int FixPlatoonNum = 2;
    /// <summary>
    /// Must match the length of contentOfPlace and the number of L_rnd locations.
    /// </summary>
    private const int PlaceLocNum = 8;

    // flow control variables
    internal bool discoveredAirfield = false;
    internal bool discoveredTrain = false;
    internal int[] placeOfPlatoon;          // index: platoon id; value: current place (-1 if not randomly placed)
    /// <summary>
    /// Eight entries, one for each of the PlaceLocNum places, all free at start.
    /// </summary>
    internal readonly int[] contentOfPlace = { -1, -1, -1, -1, -1, -1, -1, -1 };    // index: place id; value: platoon id (-1 if not occupied)
    internal readonly bool[] discoveredPlace = new bool[PlaceLocNum];               // index: place; value: check if discovered
    internal int discoverCounter = 0;       // counter of discovered platoons
    internal readonly Marker[] ptnMark = new Marker[10]; // index: platoon id
    internal Marker trainMark = null;
    internal Marker airMark = null;
    internal bool airAlive = true;
    internal bool trainAlive = true;
    internal readonly Marker[] frontMark = new Marker[10]; // index: front section id
    /// <summary>
    /// Holds only 0 or 1; CheckSurrender acts only on sections still at 0.
    /// </summary>
    internal readonly int[] frontSection = new int[10];    // index: front section id; value: 0: alive, else: destroyed

    // player references
    private ServerUnit tugHt = null;        // prime mover
    private ServerUnit towedArti = null;    // towed armour

    // game economics
    internal bool platoonsWiped = false;    // enough wiped platoons, don't care about strongholds
    internal int wipedPtnCounter = 0;
    internal int wipedFrontCounter = 0;
    internal bool atWeakest = false;        // at least one armoured stronghold destroyed
    internal bool frontWiped = false;       // at least one armoured stronghold destroyed
    internal bool frontsActive = false;     // allows player to take front platoons the prisoners

    // other constants, variables and references

    private UInt64 startDelay = 0;            // this mission second will start mission chatter
    private int startingChatState = 0;
    private bool finalWords;                // finally comander at the end of the game
    private bool finalWordsStarted = false; // final chatter already started once
    private bool firstShotFired = false;
    private bool weatherChanged = false;    // weather already changed after enough platoon AND front wipeouts

    // groups
    private UnitGroup coreGroup; // Player1 core group
    private UnitGroup groupPt0;
    private UnitGroup groupPt1;
    private UnitGroup groupPt2;
    private UnitGroup groupPt3;
    private UnitGroup groupPt4;
    private UnitGroup groupPt5;
    private UnitGroup groupSurr0;
    private UnitGroup groupSurr1;
    private UnitGroup groupSurr2;
    private UnitGroup groupSurr3;
    private UnitGroup groupSurr4;
    private UnitGroup groupSurr5;
    private UnitGroup groupSurr6;
    private UnitGroup groupSurr7;
    private UnitGroup groupSurr8;
    private UnitGroup groupSurr9;
    private UnitGroup groupAirDef;
    private UnitGroup groupTrainDef;
    private UnitGroup groupAirfieldPatrol1;
    private UnitGroup groupAirfieldPatrol2;
    private UnitGroup groupAirfieldPatrol3;
    internal bool isControllerUsed = false;

    // state variables for tutorial popups
    private bool tutorialGrenadeEnabled = false;
    private bool tutorialGrenadeUsed = false;
    private int tutorialWipedCount = 0;
    private bool grenadeTutorialStarted = false;

    //----------------------------------------------------------------------------
    // METHODS
    //----------------------------------------------------------------------------

    internal override void OnStart()
    {
        // init global mission variables
        year = 1941;
        month = 6;

        // star upgrade goals
        secondStarThreshold = 27000;        // Golden
        thirdStarThreshold = 35400;         // Platinum

        // Opening chatter plays three seconds after the title delay, counted on missionTimerSec.
        startDelay = MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 3;

        // Turned back on when the core group reaches L_reinfSensor.
        MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;       // until player's core is in the mission don't fail him

        // set teams
        SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);

        // set nations
        SetPlayerNation(PlayerId.Player1, Nation.German);
        SetPlayerNation(PlayerId.Player2, Nation.Russian);
        SetPlayerNation(PlayerId.Player3, Nation.German);

        SetPlayerCountry(PlayerId.Player1, Country.Germany);
        SetPlayerCountry(PlayerId.Player2, Country.SovietUnion);
        SetPlayerCountry(PlayerId.Player3, Country.Germany);

        // Soviet Additionals: start with 30 recon and 30 TacBomber; cooldown timer will load the next 30 if these are all consumed
        SetAirSupport(PlayerId.Player2, AircraftType.Recon, 30, 30);     // 30 units will be available
        SetAirSupport(PlayerId.Player2, AircraftType.TacBomber, 30, 30);
        
        // init mission specific variables
        placeOfPlatoon = new int[(RndPlatoonNum)];  // index: platoon id; value: current place (-1 if not randomly placed)

        groupPt0 = GetUnitGroup("G_pt0");
        groupPt1 = GetUnitGroup("G_pt1");
        groupPt2 = GetUnitGroup("G_pt2");
        groupPt3 = GetUnitGroup("G_pt3");
        groupPt4 = GetUnitGroup("G_pt4");
        groupPt5 = GetUnitGroup("G_pt5");
        groupSurr0 = GetUnitGroup("G_surr0");
        groupSurr1 = GetUnitGroup("G_surr1");
        groupSurr2 = GetUnitGroup("G_surr2");
        groupSurr3 = GetUnitGroup("G_surr3");
        groupSurr4 = GetUnitGroup("G_surr4");
        groupSurr5 = GetUnitGroup("G_surr5");
        groupSurr6 = GetUnitGroup("G_surr6");
        groupSurr7 = GetUnitGroup("G_surr7");
        groupSurr8 = GetUnitGroup("G_surr8");
        groupSurr9 = GetUnitGroup("G_surr9");
        groupAirDef = GetUnitGroup("G_airfieldDefenders");
        groupTrainDef = GetUnitGroup("G_trainDefenders");
        groupAirfieldPatrol1 = GetUnitGroup("G_airfieldPatrol1");
        groupAirfieldPatrol2 = GetUnitGroup("G_airfieldPatrol2");
        groupAirfieldPatrol3 = GetUnitGroup("G_airfieldPatrol3");

        coreGroup = GetUnitGroup("G_player1_Core");
        tugHt = coreGroup.GetUnitByName("GE_tugHT");
        towedArti = coreGroup.GetUnitByName("GE_towedArti");

        // starting patrols
        // patrol 1
        MoveOnPath("G_airfieldPatrol1", "P_patrol1");
        // patrol 2
        MoveOnPath("G_airfieldPatrol2", "P_patrol1");
        // patrol 3
        MoveOnPath("G_airfieldPatrol3", "P_patrol1");

        MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.SkillUsed);
        tutorialGrenadeEnabled = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(PlayerId.Player1, SkillType.HandGrenade);

        // start delayed action: random platoon placement
        for (int i = 0; i <= RndPlatoonNum; i++)        // hide placeholders
        {
            ShowUnitGroup("G_playerReinf"+i, false);
        }
        for (int i = 0; i < RndPlatoonNum; i++)         // random deploy, assign to seen places
        {
            int x;
            do                          // select a random deploy that is not in use yet
            {
                // Draws again until a free place comes up; with six platoons and eight places at
                // least two remain free, so the loop ends.
                x = Kite.ServerRandom.Range(0, PlaceLocNum);
            } while (contentOfPlace[x] != -1);

            // Both maps are kept in step so a wiped platoon can free its place in
            // OnUnitGroupWipedOut.
            contentOfPlace[x] = i;      // store place's actual platoon#
            placeOfPlatoon[i] = x;      // store platoon's actual place#
            TeleportGroupInFormation("G_pt" + i, "L_rnd" + x);
        }
    }

    // called when server update frame calculations finished
    protected override void OnServerUpdate()
    {
        ++serverFrameCount;
        if (serverFrameCount % 20 == 0)
        {
            // Keeps the counter small; other code reading serverFrameCount sees only 0 to 19.
            serverFrameCount = 0;       // reset counter in every sec (better resolution)
            ++missionTimerSec;          // update mission time in every sec

            // initial player's core management
            if (1 == missionTimerSec)       // wait 1 sec, then hide core units accessed and used for convenience
            {
                // The core is held by Player3 until it trips L_reinfSensor, which hands it back to
                // Player1.
                SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);
            }
            else if (3 == missionTimerSec)
            {
                // Hitching waits until second 3, after the change of owner at second 1.
                Hitch(tugHt, towedArti, HitchOptions.TeleportTrailer);
            }
            else if (5 == missionTimerSec)
            {
                ShowUnitGroup("G_player1_Core", false);
            }

            // if starting chatter delay reached, show mission chatter
            if (startingChatState == 0 &&
                missionTimerSec == startDelay)    // show mission opening chatter
            {
                startingChatState = 1;
                MissionChatter(Portrait.GE_Commander, "ge04_cmdr01");
            }

            // Both flags stay true once set, so finalWordsStarted keeps this chatter from
            // starting more than once.
            if (!finalWordsStarted && frontWiped && platoonsWiped)
            {
                finalWordsStarted = true;
                finalWords = true;
                MissionChatter(Portrait.GE_Commander, "ge04_cmdr08");
            }

            // recharging patrol recon planes infinitely
            if (missionTimerSec % 20 == 0)
            {
                foreach (ServerUnit unit in groupAirfieldPatrol1.units)
                {
                    // Fuel is refilled every 20 seconds so the patrols never run dry.
                    unit.state.resources.fuel = 1.0f;
                }
                foreach (ServerUnit unit in groupAirfieldPatrol2.units)
                {
                    unit.state.resources.fuel = 1.0f;
                }
                foreach (ServerUnit unit in groupAirfieldPatrol3.units)
                {
                    unit.state.resources.fuel = 1.0f;
                }
            }
        }
    } // OnServerUpdate

    // called when meaningful combat started in the course of this objective
    internal override void OnUnitGotInCombat(ServerUnit unit)
    {
        // first shot: forced platoon alert
        if (!firstShotFired)
        {
            // Runs only once, on the first combat anywhere.
            firstShotFired = true;
            // reset patrol bullet storages
            foreach (ServerUnit patAggressor in GetUnitGroup("G_airfieldDefenders").units)
            {
                patAggressor.state.resources.ammoBullet = 1.0f;
            }
            // patrol group will continue by patrol waypoint system, but will fight
            ChangeUnitGroupType("G_airfieldDefenders", UnitGroup.UnitGroupType.Defender);
            // anyway they are detected in the first discovery radius
        }
    }

    internal override void OnSetControllerMode(bool state)
    {
        isControllerUsed = state;
    }

    internal override void OnTutorialServerEventExecuteCommand(TutorialServerEventType type, ServerUnit unit, UnitCommandType commandType)
    {
        if (type == TutorialServerEventType.SkillUsed &&
            unit.state.player == PlayerId.Player1 &&
            (commandType == UnitCommandType.AttackGroundWithGrenade || commandType == UnitCommandType.AttackUnitWithGrenade))
        {
            tutorialGrenadeUsed = true;
        }
        else
        {
            // Any other event turns the skill event back on so later grenade use is still noticed.
            MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.SkillUsed);
        }
    }

    internal override void OnTutorialEvent(TutorialType type)
    {
        if (type == TutorialType.TutorialPopupEnded)
        {
            if (grenadeTutorialStarted)
            {
                grenadeTutorialStarted = false;
                MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipSkillHardcoreNoHatch, false, 20.0f);
            }
        }
    }

    // called when unit group has been destroyed
    internal override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        // frontline and platoon handling - by checks, because wrong unit group pointers registered by the convenient GetUnitGroup(name) method
        // front stronghold
        if (frontSection[0] != 1 &&
            wipedGroup == groupSurr0)
        {
            // This is the only stronghold that sets atWeakest.
            atWeakest = true;       // important!
            // Marking the section first makes a second wipe report for the same group do nothing.
            frontSection[0] = 1;
            if (null != frontMark[0])
            {
                frontMark[0].Destroy();
            }
            ++wipedFrontCounter;
            DisableLocation("L_surr0");
        }
        else if (frontSection[1] != 1 &&
            wipedGroup == groupSurr1)
        {
            frontSection[1] = 1;
            if (null != frontMark[1])
            {
                frontMark[1].Destroy();
            }
            ++wipedFrontCounter;
            DisableLocation("L_surr1");
        }
        else if (frontSection[2] != 1 &&
            wipedGroup == groupSurr2)
        {
            frontSection[2] = 1;
            if (null != frontMark[2])
            {
                frontMark[2].Destroy();
            }
            ++wipedFrontCounter;
            DisableLocation("L_surr2");
        }
        else if (frontSection[3] != 1 &&
            wipedGroup == groupSurr3)
        {
            frontSection[3] = 1;
            if (null != frontMark[3])
            {
                frontMark[3].Destroy();
            }
            ++wipedFrontCounter;
            DisableLocation("L_surr3");
        }
        else if (frontSection[4] != 1 &&
            wipedGroup == groupSurr4)
        {
            frontSection[4] = 1;
            if (null != frontMark[4])
            {
                frontMark[4].Destroy();
            }
            ++wipedFrontCounter;
            DisableLocation("L_surr4");
        }
        else if (frontSection[5] != 1 &&
            wipedGroup == groupSurr5)
        {
            frontSection[5] = 1;
            if (null != frontMark[5])
            {
                frontMark[5].Destroy();
            }
            ++wipedFrontCounter;
            DisableLocation("L_surr5");
        }
        else if (frontSection[6] != 1 &&
            wipedGroup == groupSurr6)
        {
            frontSection[6] = 1;
            if (null != frontMark[6])
            {
                frontMark[6].Destroy();
            }
            ++wipedFrontCounter;
            DisableLocation("L_surr6");
        }
        else if (frontSection[7] != 1 &&
            wipedGroup == groupSurr7)
        {
            frontSection[7] = 1;
            if (null != frontMark[7])
            {
                frontMark[7].Destroy();
            }
            ++wipedFrontCounter;
            DisableLocation("L_surr7");
        }
        else if (frontSection[8] != 1 &&
            wipedGroup == groupSurr8)
        {
            frontSection[8] = 1;
            if (null != frontMark[8])
            {
                frontMark[8].Destroy();
            }
            ++wipedFrontCounter;
            DisableLocation("L_surr8");
        }
        else if (frontSection[9] != 1 &&
            wipedGroup == groupSurr9)
        {
            frontSection[9] = 1;
            if (null != frontMark[9])
            {
                frontMark[9].Destroy();
            }
            ++wipedFrontCounter;
            DisableLocation("L_surr9");
        }
        // platoons
        else if (airAlive &&
            wipedGroup == groupAirDef)
        {
            ++wipedPtnCounter;
            if (null != airMark)
            {
                airMark.Destroy();
            }
            airAlive = false;
        }
        else if (trainAlive &&
            wipedGroup == groupTrainDef)
        {
            ++wipedPtnCounter;
            if (null != trainMark)
            {
                trainMark.Destroy();
            }
            trainAlive = false;
        }
        else if (placeOfPlatoon[0] != -1 &&
            wipedGroup == groupPt0)
        {
            ++wipedPtnCounter;
            if (null != ptnMark[0])
            {
                ptnMark[0].Destroy();
            }
            // The place is freed before the platoon id is cleared, since its value is the index
            // into contentOfPlace.
            contentOfPlace[placeOfPlatoon[0]] = -1;
            placeOfPlatoon[0] = -1;
        }
        else if (placeOfPlatoon[1] != -1 &&
            wipedGroup == groupPt1)
        {
            ++wipedPtnCounter;
            if (null != ptnMark[1])
            {
                ptnMark[1].Destroy();
            }
            contentOfPlace[placeOfPlatoon[1]] = -1;
            placeOfPlatoon[1] = -1;
        }
        else if (placeOfPlatoon[2] != -1 &&
            wipedGroup == groupPt2)
        {
            ++wipedPtnCounter;
            if (null != ptnMark[2])
            {
                ptnMark[2].Destroy();
            }
            contentOfPlace[placeOfPlatoon[2]] = -1;
            placeOfPlatoon[2] = -1;
        }
        else if (placeOfPlatoon[3] != -1 &&
            wipedGroup == groupPt3)
        {
            ++wipedPtnCounter;
            if (null != ptnMark[3])
            {
                ptnMark[3].Destroy();
            }
            contentOfPlace[placeOfPlatoon[3]] = -1;
            placeOfPlatoon[3] = -1;
        }
        else if (placeOfPlatoon[4] != -1 &&
            wipedGroup == groupPt4)
        {
            ++wipedPtnCounter;
            if (null != ptnMark[4])
            {
                ptnMark[4].Destroy();
            }
            contentOfPlace[placeOfPlatoon[4]] = -1;
            placeOfPlatoon[4] = -1;
        }
        else if (placeOfPlatoon[5] != -1 &&
            wipedGroup == groupPt5)
        {
            ++wipedPtnCounter;
            if (null != ptnMark[5])
            {
                ptnMark[5].Destroy();
            }
            contentOfPlace[placeOfPlatoon[5]] = -1;
            placeOfPlatoon[5] = -1;
        }

        // based on number of destroyed units, change weather
        if (!weatherChanged &&
            (8 <= (wipedFrontCounter + wipedPtnCounter)))
        {
            weatherChanged = true;
            ChangeToNextWeather(300.0f);        // fast transition
        }

        // grenade tutorial tip: if patrol wiped, player can use skill already unlocked
        tutorialWipedCount++;
        // Shows the tip only on the second wipe, only if the grenade skill is unlocked and not
        // used yet.
        if (tutorialGrenadeEnabled && !tutorialGrenadeUsed && tutorialWipedCount == 2)
        {
            tutorialGrenadeUsed = true;
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("TipSkillHardcoreNoHatch", "gen_ge_grenade");
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipSkillHardcoreNoHatch, false, 20.0f);
            // The flag makes OnTutorialEvent start the follow-up tutorial once the popup is
            // closed.
            grenadeTutorialStarted = true;
        }
    } // OnUnitGroupWipedOut

    // called when new location is entered by unit
    internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // player approaches surrender location: make him brave or a coward
        if (unit.state.player == PlayerId.Player1 &&
            frontsActive)
        {
            // player's approach
            if (locationName == "L_surr0")
            {
                CheckSurrender(0);
            }
            else if (locationName == "L_surr1")
            {
                CheckSurrender(1);
            }
            else if (locationName == "L_surr2")
            {
                CheckSurrender(2);
            }
            else if (locationName == "L_surr3")
            {
                CheckSurrender(3);
            }
            else if (locationName == "L_surr4")
            {
                CheckSurrender(4);
            }
            else if (locationName == "L_surr5")
            {
                CheckSurrender(5);
            }
            else if (locationName == "L_surr6")
            {
                CheckSurrender(6);
            }
            else if (locationName == "L_surr7")
            {
                CheckSurrender(7);
            }
            else if (locationName == "L_surr8")
            {
                CheckSurrender(8);
            }
            else if (locationName == "L_surr9")
            {
                CheckSurrender(9);
            }
        }
        // putting attacking squad on patrol
        else if (unit.state.player == PlayerId.Player2 &&
            !unit.unitGroup &&
            locationName == "L_reserve")
        {
            // Enemy units without a group that enter L_reserve join G_reserve.
            SetUnitGroup(unit, "G_reserve");
        }
        // SENSOR tripped by my core vehicle
        else if (unit.state.player == PlayerId.Player3 &&   // ONLY ME!
           unit.unitGroup &&
            locationName == "L_reinfSensor")
        {
            // if released player core approaches, underpin original engagement challenge, don't complicate it!
            if (unit.unitGroup != coreGroup)
            {
                // Reinforcement groups held by Player3 go to the player and stop, so they wait at
                // the sensor.
                SetPlayerForUnitGroup(unit.unitGroup.name, PlayerId.Player1);
                SendMinimapWarning(MinimapWarningType.Reinforcement, "L_reinfSensor");          // sign reinforcements approaching
                foreach (ServerUnit member in unit.unitGroup.units)
                {
                    StopUnit(member);
                }
            }
            else
            {
                SetPlayerForUnitGroup(unit.unitGroup.name, PlayerId.Player1);
                MoveCameraToLocation("L_reinfSensor");
                // Defeat is only possible once the core is under the player's control.
                MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = true;
            }
        }
    } // <OnUnitEnteredLocation>

    internal override void OnUnitDied(ServerUnit unit)
    {
        // Each enemy death in a stronghold checks again whether the ratio now allows surrender.
        if (unit.state.player == PlayerId.Player2 &&
            unit.unitGroup)
        {
            // player approaches surrender location: make him brave or a coward
            if (unit.unitGroup == groupSurr0)
            {
                CheckSurrender(0);
            }
            else if (unit.unitGroup == groupSurr1)
            {
                CheckSurrender(1);
            }
            else if (unit.unitGroup == groupSurr2)
            {
                CheckSurrender(2);
            }
            else if (unit.unitGroup == groupSurr3)
            {
                CheckSurrender(3);
            }
            else if (unit.unitGroup == groupSurr4)
            {
                CheckSurrender(4);
            }
            else if (unit.unitGroup == groupSurr5)
            {
                CheckSurrender(5);
            }
            else if (unit.unitGroup == groupSurr6)
            {
                CheckSurrender(6);
            }
            else if (unit.unitGroup == groupSurr7)
            {
                CheckSurrender(7);
            }
            else if (unit.unitGroup == groupSurr8)
            {
                CheckSurrender(8);
            }
            else if (unit.unitGroup == groupSurr9)
            {
                CheckSurrender(9);
            }
        }
    } // <OnUnitDied>

    /// <summary>
    /// Makes the stronghold group cowardly when the player outnumbers it 1.5 to 1 inside L_surr;
    /// for example 3 against 2 gives 1.5 and succeeds, 2 against 2 does not.
    /// </summary>
    internal void CheckSurrender(int groupNumber)
    {
        if (frontSection[groupNumber] == 0)
        {
            int playerUnitCount = GetPlayerUnitCount(PlayerId.Player1, "L_surr" + groupNumber);
            int enemyUnitCount = GetPlayerUnitCount(PlayerId.Player2, "L_surr" + groupNumber);
            // With no enemy in the area there is nothing to divide by and nothing to surrender.
            if (enemyUnitCount != 0)
            {
                float ratio = (float)playerUnitCount / (float)enemyUnitCount;
                if (1.5f <= ratio)       // only significant player supremacy makes enemy units surrendering
                {
                    GetUnitGroup("G_surr" + groupNumber).surrenderCourage = UnitGroup.CourageLevel.Coward;
                }
            }
        }
    }

    // called at the end of a mission chatter
    internal override void OnChatterEnded()
    {
        // start game
        if (startingChatState == 1)
        {
            startingChatState = 2;
            MissionChatter(Portrait.GE_Commander, "ge04_cmdr02");
        }
        else if (startingChatState == 2)
        {
            startingChatState = 3;
            // start to follow up
            CreateObjective<GE04_Obj1>("ge04_obj01", discoverCounter, RndPlatoonNum);
        }
        // Checked apart from the opening chatters so the victory runs after the final chatter
        // ends.
        if (finalWords)
        {
            finalWords = false;
            MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
        }
    }
} // <Mission class>
