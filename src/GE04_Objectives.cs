/*
 * Runs four chained mission objectives that share one GE04 mission instance, reading and writing
 * its arrays, markers and counters. Objective 1 reveals scouting locations as Player1 recon
 * aircraft arrive near them, and it steps through commander chatter before creating objective 2.
 * Objective 2 waits for the first wiped front, then creates objective 3 and later objective 4,
 * each after a chatter ends. Objective 3 sends enemy reinforcement waves on per-kind timers until
 * all eight platoons are wiped, and objective 4 tracks front progress in tens. Each state integer
 * advances one step per OnChatterEnded call, and the OnServerUpdate checks run only on every 20th
 * server frame.
 */
using UnityEngine;
using System;
using Random = UnityEngine.Random;

#region Objective1
[Serializable]
public class GE04_Obj1 : ObjectiveLogic
{
    /// <summary>
    /// Set in OnStart. Every other method reads the shared arrays and counters through it, so
    /// OnStart must run first.
    /// </summary>
    private GE04 m;
    /// <summary>
    /// 1 while searching, 2 once six finds are counted, 3 to 5 while the commander chatter chain
    /// plays, 6 after objective 2 is created.
    /// </summary>
    private int stateObj1;
    private int planeNumber = 8;
    /// <summary>
    /// Recon uses left. OnAirCalled lowers it and OnServerUpdate refills it by one.
    /// </summary>
    private int filmRoll = 8;
    //The time delay till the last film roll material is served.
    private ulong addFilmDelay = 5;
    /// <summary>
    /// Mission second at which film ran out. Zero means no refill is pending, and OnServerUpdate
    /// treats it as its off flag.
    /// </summary>
    private ulong giveFilmStartSec = 0;

    /// <summary>
    /// Cached positions of the eight L_rnd locations. Their index matches discoveredPlace,
    /// contentOfPlace and ptnMark.
    /// </summary>
    private Vector3[] posRnd = new Vector3[8];

    /// <summary>
    /// Cleared by the first recon call, so the delayed popup no longer shows once the player has
    /// used a recon plane.
    /// </summary>
    private bool tutorialEnabled = true;

    public override void OnStart()
    {
        stateObj1 = 1;
        m = (GE04)Mission.instance;
        SetAirSupport(PlayerId.Player1, AircraftType.Recon, planeNumber, filmRoll);
        // Covers indices 0 to 7, so m.ptnMark must have at least eight slots.
        for (int i = 0; i <= 7; i++)
        {
            m.ptnMark[i] = objective.AddMarker("L_rnd" + i, MarkerType.Normal, MarkerSize.Large);
            posRnd[i] = GetLocation("L_rnd" + i).position;
        }
        SetAircraftListener(AircraftArrived);
        StartTimer("TipStart", 2f);
        StartTimer("StartVideo", 17f);
    }

    public override void OnTimerEnded(string name)
    {
        if (name == "TipStart") MissionHelper.instance.StartTutorial(TutorialType.TipAirstrikeMidcore, false, 20f);
        // Fires 17 s after start, and only if no recon plane has been called by then.
        if (name == "StartVideo" && tutorialEnabled) MissionHelper.instance.StartTutorialPopup("TipAirstrikeMidcore", "ge04_reconplane");
    }

    private void AircraftArrived(ServerUnit airplaneUnit, Vector3 airplanePos)
    {
        if (airplaneUnit.state.player == PlayerId.Player1)
        {
            // The else-if chain reveals at most one location per arrival: the lowest-index
            // undiscovered one within 29 units. For example, if a plane arrives 20 units from both
            // locations 2 and 5, only 2 is revealed, and 5 needs another flyover.
            if (m.discoveredPlace[0] == false && (airplanePos - posRnd[0]).magnitude <= 29)
            {
                CheckLoc(0);
            }
            else if (m.discoveredPlace[1] == false && (airplanePos - posRnd[1]).magnitude <= 29)
            {
                CheckLoc(1);
            }

            else if (m.discoveredPlace[2] == false && (airplanePos - posRnd[2]).magnitude <= 29)
            {
                CheckLoc(2);
            }

            else if (m.discoveredPlace[3] == false && (airplanePos - posRnd[3]).magnitude <= 29)
            {
                CheckLoc(3);
            }

            else if (m.discoveredPlace[4] == false && (airplanePos - posRnd[4]).magnitude <= 29)
            {
                CheckLoc(4);
            }

            else if (m.discoveredPlace[5] == false && (airplanePos - posRnd[5]).magnitude <= 29)
            {
                CheckLoc(5);
            }

            else if (m.discoveredPlace[6] == false && (airplanePos - posRnd[6]).magnitude <= 29)
            {
                CheckLoc(6);
            }

            else if (m.discoveredPlace[7] == false && (airplanePos - posRnd[7]).magnitude <= 29)
            {
                CheckLoc(7);
            }
        }
    }

    internal void FoundNew()
    {
        // The counter lives on m, so later objectives and the mission see the same value.
        m.discoverCounter += 1;
        // Progress is shown against 6. The third counted find shows 3 of 6.
        UpdateObjectiveText("ge04_obj01", m.discoverCounter, 6);
        //When we found six...
        if (m.discoverCounter == 6)
        {
            stateObj1 = 2;
        }
    }

    internal void CheckLoc(int locN)
    {
        // A content of -1 marks an empty location: it is flagged discovered and its marker is
        // removed, but it is not counted.
        if (m.contentOfPlace[locN] == -1)
        {
            if (m.discoveredPlace[locN] == false)
            {
                m.discoveredPlace[locN] = true;
                m.ptnMark[locN].Destroy();
            }
        }
        else
        {
            // The discovered check makes each location count at most once, even if CheckLoc is
            // called for it again.
            if (m.discoveredPlace[locN] == false)
            {
                m.discoveredPlace[locN] = true;
                m.ptnMark[locN].Destroy();

                FoundNew();

                // Content values 0 to 5 each pick their own pilot line and send a POI minimap
                // warning at that location. Any other non-negative value is counted without
                // chatter.
                if (m.contentOfPlace[locN] == 0)
                {
                    MissionChatter(Portrait.GE_Pilot, "ge04_pilot01", 0f, 2f, MissionVoiceMode.Normal);
                    SendMinimapWarning(MinimapWarningType.POI, "L_rnd" + locN);
                }

                else if (m.contentOfPlace[locN] == 1)
                {
                    MissionChatter(Portrait.GE_Pilot, "ge04_pilot02", 0f, 2f, MissionVoiceMode.Normal);
                    SendMinimapWarning(MinimapWarningType.POI, "L_rnd" + locN);
                }

                else if (m.contentOfPlace[locN] == 2)
                {
                    MissionChatter(Portrait.GE_Pilot, "ge04_pilot03", 0f, 2f, MissionVoiceMode.Normal);
                    SendMinimapWarning(MinimapWarningType.POI, "L_rnd" + locN);
                }

                else if (m.contentOfPlace[locN] == 3)
                {
                    MissionChatter(Portrait.GE_Pilot, "ge04_pilot04", 0f, 2f, MissionVoiceMode.Normal);
                    SendMinimapWarning(MinimapWarningType.POI, "L_rnd" + locN);
                }

                else if (m.contentOfPlace[locN] == 4)
                {
                    MissionChatter(Portrait.GE_Pilot, "ge04_pilot05", 0f, 2f, MissionVoiceMode.Normal);
                    SendMinimapWarning(MinimapWarningType.POI, "L_rnd" + locN);
                }

                else if (m.contentOfPlace[locN] == 5)
                {
                    MissionChatter(Portrait.GE_Pilot, "ge04_pilot06", 0f, 2f, MissionVoiceMode.Normal);
                    SendMinimapWarning(MinimapWarningType.POI, "L_rnd" + locN);
                }
            }

        }
    }

    public override void OnAirCalled(ServerUnit airplane)
    {
        if (airplane.state.player == PlayerId.Player1)
        {
            // Only Player1 calls use film. The recon check below applies to any player's aircraft.
            filmRoll -= 1;
            //When we run out the last film we will have to wait till we get a new one.
            if (filmRoll == 0)
            {
                // Starts the refill wait. If film runs out at second 300, OnServerUpdate grants a
                // roll on the first 20th frame at or after second 305.
                giveFilmStartSec = m.missionTimerSec;
            }
        }
        if (airplane.aircraftType == AircraftType.Recon)
        {
            tutorialEnabled = false;
        }
    }

    public override void OnServerUpdate()
    {
        //We give some extra tim to the player so that it can be a litle bit more flowy, also there will be a free aircraft available at the start of the next objective anyhow.
        if ((m.serverFrameCount % 20 == 0) && (giveFilmStartSec != 0) && (giveFilmStartSec + addFilmDelay <= m.missionTimerSec))
        {
            AddAirSupport(PlayerId.Player1, AircraftType.Recon, 1, 1);
            filmRoll += 1;
            // Reset so each depletion gives exactly one roll.
            giveFilmStartSec = 0;
        }
    }

    public override void OnChatterEnded()
    {
        //OBJECTIVE 1
        //First chatter
        if (stateObj1 == 2)
        {
            stateObj1 = 3;
            // Cleared so further arrivals no longer reveal locations after success.
            SetAircraftListener(null);
            SetObjectiveSuccess();
            MissionChatter(Portrait.GE_Commander, "cmd_generic03", 0f, 2f, MissionVoiceMode.Normal);
            // The core group is shown, placed in formation at L_reinf, then walked to
            // L_reinf_target3.
            ShowUnitGroup("G_player1_Core", true);
            TeleportGroupInFormation("G_player1_Core", "L_reinf");
            MoveToLocation("G_player1_Core", "L_reinf_target3", MoveMode.EdgeWalk);
        }

        else if (stateObj1 == 3)
        {
            stateObj1 = 4;
            MissionChatter(Portrait.GE_Commander, "ge04_cmdr03", 0f, 2f, MissionVoiceMode.Normal);
        }

        else if (stateObj1 == 4)
        {
            stateObj1 = 5;
            MissionChatter(Portrait.GE_Commander, "ge04_cmdr04", 0f, 2f, MissionVoiceMode.Normal);
        }

        // This is the end of the first objective - a new objective will start...
        else if (stateObj1 == 5)
        {
            stateObj1 = 6;
            // Objective 2 is created before this objective destroys itself.
            CreateObjective<GE04_Obj2>("ge04_obj02");
            DestroyObjective();
        }
    }
}
#endregion
#region Objective2
[Serializable]
public class GE04_Obj2 : ObjectiveLogic
{
    /// <summary>
    /// 1 while waiting for a wiped front, 2 during the success line, 3 during the next line, 4
    /// after objective 3 is created, 5 after objective 4 is created.
    /// </summary>
    private int stateObj2;
    private Marker markerObj2;
    private GE04 m;

    public override void OnStart()
    {
        m = (GE04)Mission.instance;
        markerObj2 = objective.AddMarker("L_weakMarker0", MarkerType.Normal, MarkerSize.Large);
        stateObj2 = 1;
        m.frontsActive = true;
    }

    public override void OnServerUpdate()
    {
        // The state check makes success fire once. Any wiped front, that is a counter above 0,
        // completes it.
        if ((m.serverFrameCount % 20 == 0) && (stateObj2 == 1) && (0 < m.wipedFrontCounter))
        {
            stateObj2 = 2;
            markerObj2.Destroy();
            SetObjectiveSuccess();
            // m.atWeakest selects which commander line follows the success.
            if (m.atWeakest)
            {
                MissionChatter(Portrait.GE_Commander, "cmd_generic01", 0f, 2f, MissionVoiceMode.Normal);
            }
            else
            {
                MissionChatter(Portrait.GE_Commander, "ge04_cmdr05", 0f, 2f, MissionVoiceMode.Normal);
            }
        }
    }

    public override void OnChatterEnded()
    {
        //OBJECTIVE 2
        if (stateObj2 == 2)
        {
            stateObj2 = 3;
            MissionChatter(Portrait.GE_Commander, "ge04_cmdr06", 0f, 2f, MissionVoiceMode.Normal);
        }
        else if (stateObj2 == 3)
        {
            stateObj2 = 4;
            // Objective 3 is created with arguments {0, 8}. This objective keeps running so it can
            // create objective 4 after the next chatter ends.
            CreateObjective<GE04_Obj3>("ge04_obj03", new object[2]{0, 8});
            MissionChatter(Portrait.GE_Commander, "ge04_cmdr07", 0f, 2f, MissionVoiceMode.Normal);
        }
        else if (stateObj2 == 4)
        {
            stateObj2 = 5;
            // The starting value is taken at this moment as fronts times 10. Two wiped fronts pass
            // 20.
            CreateObjective<GE04_Obj4>("ge04_obj04", new object[1] { m.wipedFrontCounter * 10 });
            DestroyObjective();
        }
    }
}
#endregion
#region Objective3
[Serializable]
public class GE04_Obj3 : ObjectiveLogic
{
    private int stateObj3;
    private GE04 m;

    /// <summary>
    /// Each timer holds the mission second of the last wave of its kind. All of them start at
    /// OnStart's time.
    /// </summary>
    private ulong infantryReinfTimer;
    private ulong tankReinfTimer;
    private ulong repairReinfTimer;
    private ulong ammoReinfTimer;
    private ulong artiReinfTimer;
    private ulong hqReinftimer;
    private ulong trainReinfTimer;
    private ulong airReinfTimer;
    private ulong playerReinfTimer;

    private int lastKnownPtnWipeNumber;

    //Reserves

    private int infantryCount = 10;
    /// <summary>
    /// The counts are waves left per kind. Each wave lowers its count by one and stops at zero.
    /// </summary>
    private int tankCount = 3;
    private int repairCount = 5;
    private int ammoCount = 5;
    private int artiCount = 2;
    private int hqCount = 6;
    private int trainCount = 4;
    private int airCount = 8;
    private int playerCount = 7;

    /// <summary>
    /// Seconds between waves. A wave needs timer plus delay to be strictly below now, so infantry
    /// starting at second 400 first spawns after 503, on a 20th frame.
    /// </summary>
    private ulong infantryDELAY = 103;
    private ulong tankDELAY = 157;
    private ulong repairDELAY = 167;
    private ulong ammoDELAY = 161;
    private ulong artiDELAY = 173;
    private ulong hqDELAY = 53;
    private ulong trainDELAY = 149;
    private ulong airDELAY = 373;
    private ulong playerDELAY = 189;

    private string groupNameToCreateIn;
    private ServerUnit tempUnit;

    public override void OnStart()
    {
        stateObj3 = 1;
        m = (GE04)Mission.instance;

        // All timers start now, so no wave spawns before its full delay.
        playerReinfTimer = airReinfTimer = trainReinfTimer = hqReinftimer = artiReinfTimer = ammoReinfTimer = repairReinfTimer = tankReinfTimer = infantryReinfTimer = m.missionTimerSec;

        m.airMark = objective.AddMarker("L_airfield", MarkerType.Normal, MarkerSize.Large);
        m.trainMark = objective.AddMarker("L_train", MarkerType.Normal, MarkerSize.Large);

        // Slots 0 to 5 of ptnMark are reused for markers at the L_rnd locations named by
        // placeOfPlatoon.
        for (int i = 0; i <= 5; i++) m.ptnMark[i] = objective.AddMarker("L_rnd" + m.placeOfPlatoon[i], MarkerType.Normal, MarkerSize.Large);
        // Baseline, so the text is only rewritten when the wipe count changes.
        lastKnownPtnWipeNumber = m.wipedPtnCounter;
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount % 20 == 0)
        {
            if (lastKnownPtnWipeNumber != m.wipedPtnCounter)
            {
                // Progress is shown against 8 platoons.
                UpdateObjectiveText("ge04_obj03", m.wipedPtnCounter, 8);
                lastKnownPtnWipeNumber = m.wipedPtnCounter;

                // Runs only when the count changes, so the bonus bombers come once, when the count
                // reaches 4, and not on the First challenge.
                if ((m.wipedPtnCounter == 4) && (m.GetCurrentChallenge() != ChallengeType.First))
                {
                    AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 2, 2);
                    MissionChatter(Portrait.GE_Commander, "cmd_generic07", 0f, 2f, MissionVoiceMode.Normal);
                }
            }

            //-----Player units
            if ((playerCount > 0) && (playerReinfTimer + playerDELAY < m.missionTimerSec))
            {
                // The count is lowered before use, so waves use G_playerReinf6 and L_reinf_target6
                // first and end with index 0.
                playerCount -= 1;
                playerReinfTimer = m.missionTimerSec;

                ShowUnitGroup("G_playerReinf"+ playerCount, true);
                AttackMoveToLocation("G_playerReinf" + playerCount, "L_reinf_target" + playerCount);

                // Each player wave also grants two recon planes, except on the First challenge.
                if (m.GetCurrentChallenge() != ChallengeType.First)
                {
                    AddAirSupport(PlayerId.Player1, AircraftType.Recon, 2, 2);
                    MissionChatter(Portrait.GE_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
                }
            }

            //---HQ
            if ((m.placeOfPlatoon[5] != -1) && (hqCount > 0) && (hqReinftimer + hqDELAY < m.missionTimerSec))
            {
                hqCount -= 1;
                hqReinftimer = m.missionTimerSec;

                // Each entry of m.hqSpawn becomes a Player2 unit at L_spawn1 that attack-moves to
                // L_reserve.
                foreach (var totalG in m.hqSpawn)
                {
                    tempUnit = CreateUnit(totalG, "L_spawn1", PlayerId.Player2);
                    AttackMoveToLocation(tempUnit, "L_reserve");
                }
            }

            //---Artillery
            if ((m.placeOfPlatoon[4] != -1) && (artiCount > 0) && (artiReinfTimer + artiDELAY < m.missionTimerSec))
            {
                artiCount -= 1;
                artiReinfTimer = m.missionTimerSec;

                foreach (var totalG in m.artiSpawn)
                {
                    tempUnit = CreateUnit(totalG, "L_spawn1", PlayerId.Player2);
                    // Artillery waves head to the artillery platoon's own location.
                    AttackMoveToLocation(tempUnit, "L_rnd" + m.placeOfPlatoon[4]);
                }
            }

            //---Ammo
            if ((m.placeOfPlatoon[3] != -1) && (ammoCount > 0) && (ammoReinfTimer + ammoDELAY < m.missionTimerSec))
            {
                ammoCount -= 1;
                ammoReinfTimer = m.missionTimerSec;

                foreach (var totalG in m.ammoSpawn)
                {
                    tempUnit = CreateUnit(totalG, "L_spawn3", PlayerId.Player2);
                    AttackMoveToLocation(tempUnit, "L_rnd" + m.placeOfPlatoon[3]);
                }
            }

            //Repairs
            if ((m.placeOfPlatoon[2] != -1) && (repairCount > 0) && (repairReinfTimer + repairDELAY < m.missionTimerSec))
            {
                repairCount -= 1;
                repairReinfTimer = m.missionTimerSec;

                foreach (var totalG in m.repairSpawn)
                {
                    // Repair units are created into the G_pt2 group.
                    tempUnit = CreateUnit(totalG, "L_spawn3", PlayerId.Player2, "G_pt2", Mission.CreateUnitFlags.None);
                    AttackMoveToLocation(tempUnit, "L_rnd" + m.placeOfPlatoon[2]);
                }
            }

            //--Tanks
            if ((m.placeOfPlatoon[1] != -1) && (tankCount > 0) && (tankReinfTimer + tankDELAY < m.missionTimerSec))
            {
                tankCount -= 1;
                // Each tank wave gets its own group, G_tankSpawn2 then 1 then 0, so the group
                // settings below apply to that wave only.
                groupNameToCreateIn = "G_tankSpawn" + tankCount;
                tankReinfTimer = m.missionTimerSec;

                foreach (var totalG in m.tankSpawn)
                {
                    CreateUnit(totalG, "L_spawn2", PlayerId.Player2,groupNameToCreateIn, Mission.CreateUnitFlags.None);
                }

                // The wave is made a Freelancer with a 500 help radius, then sent at the position
                // of a random Player1 core unit, chosen at spawn time.
                GetUnitGroup(groupNameToCreateIn).type = UnitGroup.UnitGroupType.Freelancer;
                GetUnitGroup(groupNameToCreateIn).helpGivingRadius = 500f;

                AttackMoveToPoint(groupNameToCreateIn, MissionHelper.instance.GetRandomCoreUnit(PlayerId.Player1).ServerPosition);
            }

            //Infantry
            if ((m.placeOfPlatoon[0] != -1) && (infantryCount > 0) && (infantryReinfTimer + infantryDELAY < m.missionTimerSec))
            {
                infantryCount -= 1;
                // Infantry groups are named G_infantrySpawn9 down to G_infantrySpawn0, one per
                // wave.
                groupNameToCreateIn = "G_infantrySpawn" + infantryCount;
                infantryReinfTimer = m.missionTimerSec;
                foreach (var totalG in m.infSpawn)
                {
                    CreateUnit(totalG, "L_spawn2", PlayerId.Player2, groupNameToCreateIn, Mission.CreateUnitFlags.None);
                }

                //NotInTheReserve
                GetUnitGroup(groupNameToCreateIn).type = UnitGroup.UnitGroupType.Freelancer;
                GetUnitGroup(groupNameToCreateIn).helpGivingRadius = 500f;

                AttackMoveToPoint(groupNameToCreateIn, MissionHelper.instance.GetRandomCoreUnit(PlayerId.Player1).ServerPosition);
            }

            //---Train
            if (m.trainAlive && (trainCount > 0) && (trainReinfTimer + trainDELAY < m.missionTimerSec))
            {
                trainCount -= 1;
                trainReinfTimer = m.missionTimerSec;


                foreach (var totalG in m.trainSpawn)
                {
                    tempUnit = CreateUnit(totalG, "L_spawn1", PlayerId.Player2);
                    AttackMoveToLocation(tempUnit, "L_reserve");
                }
            }

            //Plane
            if (m.airAlive && (airCount > 0) && (airReinfTimer + airDELAY < m.missionTimerSec))
            {
                airCount -= 1;
                airReinfTimer = m.missionTimerSec;

                // A TacBomber strike is aimed at a random Player1 core unit's current position,
                // attacking from a distance of 120.
                Vector3 FindPositionCore = MissionHelper.instance.GetRandomCoreUnit(PlayerId.Player1).ServerPosition;
                int AttackFromDist = 120;
                CallAirStrike(AircraftType.TacBomber, FindPositionCore, AttackFromDist, PlayerId.Player2, null, null, null);
            }

            //All platoons wiped out, the objective is done
            if ((stateObj3 == 1) && (m.wipedPtnCounter == 8))
            {
                SetObjectiveSuccess();
                stateObj3 = 2;
                MissionChatter(Portrait.GE_Commander, "cmd_generic04", 0f, 2f, MissionVoiceMode.Normal);
            }
        }
    }

    public override void OnChatterEnded()
    {
        if (stateObj3 == 2)
        {
            stateObj3 = 3;
            // The shared flag is set only after the closing line ends.
            m.platoonsWiped = true;
            DestroyObjective();
        }
    }
}
#endregion
#region Objective4
[Serializable]
public class GE04_Obj4 : ObjectiveLogic
{
    private GE04 m;
    private int stateObj4;
    /// <summary>
    /// Baseline, so the text is only rewritten when the front count changes.
    /// </summary>
    private int lastKnownWipedFrontNum;
    private bool tutorialEnabled = true;

    public override void OnStart()
    {
        stateObj4 = 1;
        m = (GE04)Mission.instance;
        // Shown as a percentage: fronts times 10, so all 10 fronts give 100.
        UpdateObjectiveText("ge04_obj04", m.wipedFrontCounter * 10);
        lastKnownWipedFrontNum = m.wipedFrontCounter;

        // Sections 0 to 9 get a marker only where m.frontSection is 0.
        for (int i = 0; i <= 9; i++)
        {
            if (m.frontSection[i] == 0)
            {
                m.frontMark[i] = objective.AddMarker("L_weakMarker" + i, MarkerType.Normal, MarkerSize.Large);
            }
        }


        // On challenges other than First, the player gets extra bombers, paratroopers and the
        // delayed bombing popup.
        if (m.GetCurrentChallenge() != ChallengeType.First)
        {
            AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 2, 2);
            AddAirSupport(PlayerId.Player1, AircraftType.ParatrooperPlane, 1, 1);
            AddAirSupport(PlayerId.Player1, AircraftType.HeavyBomber, 1, 1);
            StartTimer("StartVideo2", 20f);
            MissionChatter(Portrait.GE_Commander, "cmd_generic07", 0f, 2f, MissionVoiceMode.Normal);
        }
    }

    public override void OnTimerEnded(string name)
    {
        if (name == "StartVideo2" && tutorialEnabled) MissionHelper.instance.StartTutorialPopup("TipAirstrikeMidcore", "ge04_bombing");

    }

    public override void OnServerUpdate()
    {
        if ((m.serverFrameCount % 20 == 0) && (lastKnownWipedFrontNum != m.wipedFrontCounter))
        {
            UpdateObjectiveText("ge04_obj04", m.wipedFrontCounter * 10);
            lastKnownWipedFrontNum = m.wipedFrontCounter;

            // Runs only when the count changes, so the bonus comes once, when the count reaches 5.
            if ((m.wipedFrontCounter == 5) && (m.GetCurrentChallenge() != ChallengeType.First))
            {
                AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 2, 2);
                MissionChatter(Portrait.GE_Commander, "cmd_generic07", 0f, 2f, MissionVoiceMode.Normal);
            }

            //When all the front is wiped out...
            if (lastKnownWipedFrontNum == 10)
            {
                SetObjectiveSuccess();
                stateObj4 = 2;
                MissionChatter(Portrait.GE_Commander, "cmd_generic02", 0f, 2f, MissionVoiceMode.Normal);
            }
        }
    }

    public override void OnAirCalled(ServerUnit airplane)
    {
        // Calling a heavy bomber cancels the pending bombing popup.
        if (airplane.aircraftType == AircraftType.HeavyBomber)
        {
            tutorialEnabled = false;
        }
    }

    public override void OnChatterEnded()
    {
        if (stateObj4 == 2)
        {
            stateObj4 = 3;
            m.frontWiped = true;
            DestroyObjective();
        }
    }
}
#endregion
