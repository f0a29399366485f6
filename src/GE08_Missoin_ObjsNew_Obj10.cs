/*
 * Two scripted objectives for mission GE08 run one after the other on the server: the first stages
 * enemy attacks on location L_Obj5 and the second covers the player's withdrawal. Both count time
 * in ticks of 20 server frames and act at set tick values. Unit-group wipe-outs, location entries
 * and finished chatter lines change their state. In GE08_Obj9, wiping out every group whose name
 * contains obj9_wave_1 releases the second wave, wiping that out wins the objective, and the
 * commander's closing line then creates GE08_Obj10. GE08_Obj10 hands each Player1 unit that enters
 * the exit zone to Player3 and walks it out, refills emptied random attack groups, and reports
 * victory once no Player1 units remain.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

using Kite;

[System.Serializable]
public class GE08_Obj9 : ObjectiveLogic
{
    /// <summary>
    /// Mission instance cast to GE08 in OnStart; it supplies the server frame counter and mission
    /// timer that pace every schedule here.
    /// </summary>
    private GE08 m;

    /// <summary>
    /// After the ge08_srgnt02 line finishes, this flag starts a tick count; at 5 ticks the convoy
    /// is released and the flag is cleared, so the convoy starts once.
    /// </summary>
    private bool reinforcementTimerGo = false;
    private int reinforcementTimer = 0;

    /// <summary>
    /// Set by the first Player1 or Player2 unit to enter L_Obj5 and never cleared; it gates the
    /// failure check.
    /// </summary>
    private bool playerRetreated = false;
    /// <summary>
    /// Counts ticks of 20 server frames; it is reset to 0 on success, so the post-win schedule
    /// counts from the win.
    /// </summary>
    private int obj9Timer = 0;

    /// <summary>
    /// Filled by name in OnStart; each group is removed when wiped out, and an empty list triggers
    /// the next step. Groups named as fakes are in neither list, so they never need to be
    /// destroyed.
    /// </summary>
    private List<UnitGroup> firstWave;
    private List<UnitGroup> secondWave;
    /// <summary>
    /// 0 while the waves run, 1 after success, -1 after failure; each schedule in OnServerUpdate
    /// runs only for its own value.
    /// </summary>
    private int obj9state = 0;

    /// <summary>
    /// Move marker on L_Obj5, replaced by a Defend marker when a Player1 unit first arrives, and
    /// destroyed when this objective hands over to GE08_Obj10.
    /// </summary>
    private Marker goBack;

    public override void OnStart()
    {
        m = (GE08)GE08.instance;

        firstWave = new List<UnitGroup>();
        secondWave = new List<UnitGroup>();
        goBack = objective.AddMarker("L_Obj5", MarkerType.Move, MarkerSize.Large);

        // Names are matched by substring, so for example G_obj9_wave_1_2 joins firstWave and
        // G_obj9_wave_2_1 joins secondWave.
        foreach (UnitGroup unitGroup in GameLogic.instance.unitGroups.Values)
        {
            if (unitGroup.name.Contains("obj9_wave_1"))
            {
                firstWave.Add(unitGroup);
            }
            if (unitGroup.name.Contains("obj9_wave_2"))
            {
                secondWave.Add(unitGroup);
            }
        }
    }

    /// <summary>
    /// Completion callback that sends the group to a random Player1 core unit inside L_Obj5 and
    /// registers itself again. The group keeps chasing core units there until none is found, after
    /// which it gets no further order.
    /// </summary>
    private void onWaveFinishedAttacking(UnitGroup unitGroup)
    {
        ServerUnit coreTarget = MissionHelper.instance.GetRandomCoreUnit(PlayerId.Player1, "L_Obj5");
        if (coreTarget != null)
        {
            AttackMoveToPoint(unitGroup.name, coreTarget.ServerPosition, MoveMode.Normal, onWaveFinishedAttacking);
        }
    }

    public override void OnServerUpdate()
    {
        // Everything in this block advances once per 20 server frames, so tick 120 of the attack
        // schedule comes 2400 frames after the objective starts.
        if (m.serverFrameCount % 20 == 0)
        {
            obj9Timer++;

            // Runs only on a tick that falls in a mission second divisible by 5.
            if (playerRetreated && m.missionTimerSec % 5 == 0)
            {
                int player1CoreUnitCount = GetPlayerUnitCount(PlayerId.Player1, "L_Obj5");
                int aiUnitcount = GetPlayerUnitCount(PlayerId.Player2, "L_Obj5");

                // The objective fails only after the player has reached L_Obj5 and then lost it to
                // Player2, and only while the state is 0, so not after the win (state 1). Setting
                // state to -1 blocks the wave script and any second failure.
                if (obj9state == 0 && aiUnitcount > 0 && player1CoreUnitCount == 0)
                {
                    MissionChatter(Portrait.GE_Commander, "ge08_cmdr25", 0f, 2f, MissionVoiceMode.Normal);
                    SetObjectiveFailed();
                    obj9state = -1;
                    DestroyObjective();
                }//defeat end
            }


            if (reinforcementTimerGo)
            {
                reinforcementTimer++;
                // The equality test fires once; clearing reinforcementTimerGo stops the count at
                // 5.
                if (reinforcementTimer == 5)
                {
                    GetUnitGroup("G_reinforcementConvoy_4").ShowUnitGroup(true);
                    StartConvoyOnPath("G_reinforcementConvoy_4", "P_Reinforcement_1", MoveMode.EdgeWalk);
                    reinforcementTimerGo = false;
                }
            }

            if (obj9state == 0)
            {

                // Ticks 20, 50 and 60 reveal groups and send them to staging points. At tick 120
                // the wave_1 groups turn on the target with the re-targeting callback, while the
                // groups named as fakes only get plain moves.
                if (obj9Timer == 20)
                {
                    GetUnitGroup("G_obj9_fake_3").ShowUnitGroup(true);
                    GetUnitGroup("G_obj9_wave_1_3").ShowUnitGroup(true);
                    AttackMoveToLocation("G_obj9_fake_3", "L_Obj5_prepare2", MoveMode.Directional | MoveMode.EdgeWalk);
                    AttackMoveToLocation("G_obj9_wave_1_3", "L_Obj5_prepare3", MoveMode.Directional | MoveMode.EdgeWalk);
                }

                if (obj9Timer == 50)
                {
                    GetUnitGroup("G_obj9_wave_1_1").ShowUnitGroup(true);
                    GetUnitGroup("G_obj9_fake_1").ShowUnitGroup(true);
                    GetUnitGroup("G_obj9_fake_6").ShowUnitGroup(true);
                    GetUnitGroup("G_obj9_fake_7").ShowUnitGroup(true);
                    GetUnitGroup("G_obj9_fake_8").ShowUnitGroup(true);
                    AttackMoveToLocation("G_obj9_wave_1_1", "L_Obj5_prepare5", MoveMode.Directional | MoveMode.EdgeWalk);
                    AttackMoveToLocation("G_obj9_fake_1", "L_Obj5_prepare4", MoveMode.Directional | MoveMode.EdgeWalk);
                    AttackMoveToLocation("G_obj9_fake_6", "L_Obj5_5", MoveMode.Directional | MoveMode.EdgeWalk);
                    AttackMoveToLocation("G_obj9_fake_7", "L_Obj5_6", MoveMode.Directional | MoveMode.EdgeWalk);
                    AttackMoveToLocation("G_obj9_fake_8", "L_Obj5_8", MoveMode.Directional | MoveMode.EdgeWalk);
                }

                if (obj9Timer == 60)
                {
                    GetUnitGroup("G_obj9_wave_1_2").ShowUnitGroup(true);
                    GetUnitGroup("G_obj9_fake_2").ShowUnitGroup(true);
                    AttackMoveToLocation("G_obj9_wave_1_2", "L_Obj5_7", MoveMode.Directional | MoveMode.EdgeWalk);
                    AttackMoveToLocation("G_obj9_fake_2", "L_Obj5_7_fake", MoveMode.Directional | MoveMode.EdgeWalk);
                }

                if (obj9Timer == 120)
                {//Attack main location
                    AttackMoveOnPath("G_obj9_wave_1_2", "P_obj10SideAttackers_1", MoveMode.Normal, onWaveFinishedAttacking);
                    AttackMoveToLocation("G_obj9_wave_1_3", "L_Obj5_target", MoveMode.Normal, onWaveFinishedAttacking);
                    AttackMoveToLocation("G_obj9_wave_1_1", "L_Obj5_target", MoveMode.Normal, onWaveFinishedAttacking);
                    
                    GetUnitGroup("G_obj9_fake_9").ShowUnitGroup(true);
                    GetUnitGroup("G_obj9_fake_10").ShowUnitGroup(true);
                    AttackMoveToLocation("G_obj9_fake_9", "L_Obj5_5", MoveMode.Normal);
                    AttackMoveToLocation("G_obj9_fake_10", "L_Obj5_7", MoveMode.Normal);
                }
            }

            // Post-win schedule, counted from the reset in OnUnitGroupWipedOut: airstrikes at tick
            // 10 and chatter at 15 and 22. The end of ge08_cmdr31 hands over in OnChatterEnded.
            if (obj9state == 1)
            {
                if (obj9Timer == 10)//clean the lz
                {
                    CallAirStrike(AircraftType.TacBomber, "L_Obj9_Aircraft_target_2", PlayerId.Player2);
                    CallAirStrike(AircraftType.TacBomber, "L_Obj9_Aircraft_target_3", PlayerId.Player2);
                }

                if (obj9Timer == 15)
                {
                    MissionChatter(Portrait.GE_Sergeant, "ge08_srgnt05", 0f, 2f, MissionVoiceMode.Normal);
                }

                if (obj9Timer == 22)
                {
                    MissionChatter(Portrait.GE_Commander, "ge08_cmdr31", 0f, 2f, MissionVoiceMode.Normal);
                }
            }
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // Only the first qualifying arrival counts, whichever side owns it. If that unit is
        // Player2's, playerRetreated is still set but the marker and objective text stay
        // unchanged.
        if (!playerRetreated)
        {
            if (unit.state.player == PlayerId.Player1 || unit.state.player == PlayerId.Player2)
            {
                if (locationName == "L_Obj5")
                {
                    playerRetreated = true;
                    if (unit.state.player == PlayerId.Player1)
                    {
                        MissionChatter(Portrait.GE_Sergeant, "ge08_srgnt04", 0f, 2f, MissionVoiceMode.Normal);
                        goBack.Destroy();
                        goBack = objective.AddMarker("L_Obj5", MarkerType.Defend, MarkerSize.Large);
                        UpdateObjectiveText("ge08_obj09b");
                    }
                }
            }
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup unitgroup)
    {
        // A group in neither list is ignored. Removing before counting lets the last wave_1 group
        // to die start the second wave exactly once, because a removed group fails Contains
        // afterwards.
        if (firstWave.Contains(unitgroup))
        {
            firstWave.Remove(unitgroup);
            if (firstWave.Count <= 0)
            {
                MissionChatter(Portrait.GE_Sergeant, "ge08_srgnt02", 0f, 2f, MissionVoiceMode.Normal);
                GetUnitGroup("G_obj9_wave_2_1").ShowUnitGroup(true);
                GetUnitGroup("G_obj9_wave_2_2").ShowUnitGroup(true);
                AttackMoveToLocation("G_obj9_wave_2_1", "L_Obj5_target", MoveMode.EdgeWalk, onWaveFinishedAttacking);
                AttackMoveToLocation("G_obj9_wave_2_2", "L_Obj5_target", MoveMode.EdgeWalk, onWaveFinishedAttacking);
            }
        }
        if (secondWave.Contains(unitgroup))
        {
            secondWave.Remove(unitgroup);
            // Setting state 1 and resetting obj9Timer switches OnServerUpdate from the attack
            // schedule to the post-win schedule. The same step sets Player2 air support for both
            // bomber types and calls a TacBomber strike for Player2 on L_Obj9_Aircraft_target_1.
            if (secondWave.Count == 0)
            {
                MissionChatter(Portrait.GE_Commander, "ge08_cmdr28", 0f, 2f, MissionVoiceMode.Normal);
                SetObjectiveSuccess();
                SetAirSupport(PlayerId.Player2, AircraftType.TacBomber, 10, 10);
                SetAirSupport(PlayerId.Player2, AircraftType.HeavyBomber, 5, 5);
                obj9state = 1;
                obj9Timer = 0;
                CallAirStrike(AircraftType.TacBomber, "L_Obj9_Aircraft_target_1", PlayerId.Player2);
            }
        }
    }

    public override void OnChatterEnded()
    {
        // Reads the code of the line that just finished from MissionHelper, so these branches
        // react to the end of a line rather than its start.
        string chatterCode = MissionHelper.instance.lastChatter.chatterCode;

        if (chatterCode == "ge08_srgnt02")
        {
            reinforcementTimerGo = true;
        }
        // The next objective is created and the mission flag set before this objective's marker
        // and the objective itself are destroyed.
        if (chatterCode == "ge08_cmdr31")
        {
            this.CreateObjective<GE08_Obj10>("ge08_obj10");
            m.obj10Assigned = true;
            goBack.Destroy();
            DestroyObjective();
        }
    }
}

[System.Serializable]
public class GE08_Obj10 : ObjectiveLogic
{
    private GE08 m;

    /// <summary>
    /// Starts at 90 and rises by one per 20 server frames, so the first tick reads 91, tick 135
    /// comes 45 ticks after start and tick 160 comes 70 ticks after start.
    /// </summary>
    private int obj10Timer = 90;

    private Marker retreatTo;

    /// <summary>
    /// Holds every location whose name starts with L_Obj_10_exit_, filtered once in OnStart. It
    /// must hold at least one location, because initiateExitMove reads locationName from the
    /// nearest one.
    /// </summary>
    private List<Location> exitLocationList;

    /// <summary>
    /// Guards the success branch, whose test can pass on several updates in a row.
    /// </summary>
    private bool obj10compleated = false;

    /// <summary>
    /// Set by the first unit sent out in initiateExitMove; it enables the success check.
    /// </summary>
    private bool playerRetreated = false;

    public override void OnStart()
    {
        m = (GE08)GE08.instance;

        exitLocationList = new List<Location>(GameLogic.instance.locations.Values);
        exitLocationList.RemoveAll(l => !l.locationName.StartsWith("L_Obj_10_exit_"));

        retreatTo = objective.AddMarker("L_Obj10_marker", MarkerType.Move, MarkerSize.Large);
        SetAirSupport(PlayerId.Player4, AircraftType.HeavyBomber, 2, 2);
        SetAirSupport(PlayerId.Player5, AircraftType.HeavyBomber, 2, 2);
        SetAirSupport(PlayerId.Player6, AircraftType.HeavyBomber, 2, 2);
        SetAirSupport(PlayerId.Player7, AircraftType.HeavyBomber, 2, 2);

        // Units already inside L_Obj10_ExitZone when the objective starts are sent out here, as
        // well as those that enter it later.
        foreach (var unit in GameLogic.instance.activeServerUnits)
        {
            if (unit.state.player == PlayerId.Player1 && !unit.isDead && !unit.IsNeutral() && unit.IsInLocation("L_Obj10_ExitZone"))
            {
                initiateExitMove(unit);
            }
        }
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount % 20 == 0)
        {
            obj10Timer++;
            if (obj10Timer == 60)
            {
                CallAirStrike(AircraftType.TacBomber, "L_Obj10_Aircraft_target_1", PlayerId.Player2);
                CallAirStrike(AircraftType.TacBomber, "L_Obj10_Aircraft_target_2", PlayerId.Player2);

                if (GetPlayerUnitCount(PlayerId.Player1, "L_Obj5") > 0)
                {
                    CallAirStrike(AircraftType.HeavyBomber, "L_Obj10_Aircraft_target_3", PlayerId.Player4);
                }

                AttackMoveToLocation("G_obj9_fake_4", "L_Village2_Obj1");
                AttackMoveToLocation("G_obj9_fake_6", "L_Village1_Obj1");
                
            }
            if(obj10Timer == 65)
            {
                CallAirStrike(AircraftType.HeavyBomber, "L_Obj10_Aircraft_target_4", PlayerId.Player7);
            }

            if (obj10Timer == 75 && GetPlayerUnitCount(PlayerId.Player1, "L_Obj10_unitCount_1") > 0)
            {
                CallAirStrike(AircraftType.HeavyBomber, "L_Obj10_Aircraft_target_5", PlayerId.Player5);
                CallAirStrike(AircraftType.HeavyBomber, "L_Obj9_Aircraft_target_1", PlayerId.Player4);
            }

            if (obj10Timer == 135)
            {
                GetUnitGroup("G_obj10_leftFlank_1").ShowUnitGroup(true);
                AttackMoveToLocation("G_obj10_leftFlank_1", "L_Village2_Obj1");
            }
            if (obj10Timer == 160)
            {
                GetUnitGroup("G_obj10_leftFlank_2").ShowUnitGroup(true);
                AttackMoveToLocation("G_obj10_leftFlank_2", "L_Obj10_Aircraft_target_2");
            }

            if (obj10Timer == 70)
            {
                MissionChatter(Portrait.GE_Sergeant, "ge08_srgnt06", 0f, 2f, MissionVoiceMode.Normal);
            }

            // The first tick that is above 95 and divisible by 30 is 120, and the next are 150 and
            // 180. On each of these ticks the loop walks G_createRandomAttack_1, _2 and so on
            // until a name returns no group. It refills only the first group that is wiped out or
            // has no active units, and break ends the loop there even if that group's spawn
            // location is missing.
            if (obj10Timer > 95 && obj10Timer % 30 == 0)
            {
                for (int groupNumber = 1; GetUnitGroup("G_createRandomAttack_" + groupNumber) != null; groupNumber++)
                {
                    UnitGroup activeGroup = GetUnitGroup("G_createRandomAttack_" + groupNumber);
                    if (activeGroup.isWipedOut || activeGroup.GetActiveUnitCount() < 1)
                    {
                        // A missing spawn location is only logged, and the group stays empty until
                        // a later pass tries again.
                        int spawnPointNumber = Kite.ServerRandom.Range(1, 3);
                        string locationName ="L_Obj10_createIn_" + spawnPointNumber;
                        if (GetLocation(locationName) != null)
                        { 
                            CreateRandomAttackGroup(activeGroup, locationName); 
                        }
                        else{ 
                            Debug.Log("Location with name ("+locationName+") does not exsist!"); 
                        }
                        break;
                    }
                }
            }
        }

        // This check sits outside the 20-frame block, so it runs on every update during a mission
        // second divisible by 5. Success needs no Player1 units left, which comes about as
        // initiateExitMove hands each unit to Player3, and needs defeat disabled, which
        // initiateExitMove also does.
        if (playerRetreated && m.missionTimerSec % 5 == 0)//player units ran away
        {
            if (GetPlayerUnitCount(PlayerId.Player1) == 0 && !MissionHelper.instance.playerDefeatEnabled && !obj10compleated)
            {
                SetObjectiveSuccess();
                retreatTo.Destroy();
                MissionChatter(Portrait.GE_Commander, "ge08_cmdr27", 0f, 2f, MissionVoiceMode.Normal);
                obj10compleated = true;
            }
        }

    }

    private UnitPrototype GetRandomUnitType()
    {
        // With an exclusive upper bound, roll falls in 1..99. Values 1 to 20 give tanks, about 20
        // percent of picks, and the rest give infantry. The default cases are reachable only if
        // the bounds change.
        var roll = Kite.ServerRandom.Range(1, 100);
        if (roll <= 20)
        {
            // With the bound as noted above, this gives 1 or 2, so Jackson and Sherman split the
            // tank picks evenly; the infantry roll below gives 1 to 4, one type each.
            var chooseTanktype = Kite.ServerRandom.Range(1, 3);
            switch (chooseTanktype)
            {
                case 1: return m.usJackson;
                case 2: return m.usSherman;
                default: return m.usJackson;
            }
        }
        else
        {
            var chooseUnitType = Kite.ServerRandom.Range(1, 5);
            switch (chooseUnitType)
            {
                case 1: return m.usRifle;
                case 2: return m.usRocket;
                case 3: return m.usMg;
                case 4: return m.usSmg;
                default: return m.usRifle;
            }
        }
    }

    /// <summary>
    /// Same re-targeting chain as in GE08_Obj9, but over all Player1 core units rather than only
    /// those in L_Obj5.
    /// </summary>
    private void onRandomGroupCompletedAttacking(UnitGroup unitGroup)
    {
        ServerUnit coreTarget = MissionHelper.instance.GetRandomCoreUnit(PlayerId.Player1);//core target
        if (coreTarget != null)
        {
            AttackMoveToPoint(unitGroup.name, coreTarget.ServerPosition, MoveMode.EdgeWalk, onRandomGroupCompletedAttacking);
        }
    }

    /// <summary>
    /// Adds seven Player2 units of random type to the existing group by its name, then starts the
    /// chase chain on a random Player1 core unit. If there is no core unit, the new units get no
    /// order here.
    /// </summary>
    private void CreateRandomAttackGroup(UnitGroup createGroup, string locationToCreateIn)
    {
        for (int i = 0; i < 7; i++)
        {
            CreateUnit(GetRandomUnitType(), locationToCreateIn, PlayerId.Player2, createGroup.name);
        }
        Debug.Log(createGroup.name + " group has started attacking from location: " + locationToCreateIn);

        ServerUnit coreTarget = MissionHelper.instance.GetRandomCoreUnit(PlayerId.Player1);//core target
        if (coreTarget != null)
        {
            AttackMoveToPoint(createGroup.name, coreTarget.ServerPosition, MoveMode.EdgeWalk, onRandomGroupCompletedAttacking);
        }
    }

    /// <summary>
    /// Compares squared distances, which keeps the same order as true distances without a square
    /// root. Because the test is strict, a tie keeps the earlier location in the list.
    /// </summary>
    private Location findNearestExitLocation(ServerUnit unit)
    {
        Location nearest = null;
        float shortestDist = float.MaxValue;

        foreach (var loc in exitLocationList)
        {
            var distVector = loc.position - unit.ServerPosition;
            if (distVector.sqrMagnitude < shortestDist)
            {
                nearest = loc;
                shortestDist = distVector.sqrMagnitude;
            }
        }
        return nearest;
    }

    /// <summary>
    /// The first call turns off MissionHelper's playerDefeatEnabled, which the success check
    /// requires. Each unit then passes to Player3, so it stops counting as Player1, and is made
    /// invulnerable and isDumb before walking to the nearest exit location.
    /// </summary>
    private void initiateExitMove(ServerUnit exitingUnit)
    {
        if (!playerRetreated)
        {
            MissionHelper.instance.playerDefeatEnabled = false;
            playerRetreated = true;
        }

        exitingUnit.state.player = PlayerId.Player3;
        exitingUnit.state.isInvulnerable = true;
        exitingUnit.state.isDumb = true;
        MoveToLocation(exitingUnit, findNearestExitLocation(exitingUnit).locationName, MoveMode.EdgeWalk);
    }

    /// <summary>
    /// A unit handed to Player3 no longer passes the first test, so it is sent out only once;
    /// Player3 units that reach L_exit are removed.
    /// </summary>
    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (unit.state.player == PlayerId.Player1 && locationName == "L_Obj10_ExitZone")
        {
            initiateExitMove(unit);
        }
        if (unit.state.player == PlayerId.Player3 && locationName == "L_exit")
        {
            RemoveUnit(unit);
        }
    }

    public override void OnChatterEnded()
    {
        string chatterCode = MissionHelper.instance.lastChatter.chatterCode;

        // Victory is reported only when the ge08_cmdr27 line finishes, not at the moment success
        // is set.
        if (chatterCode == "ge08_cmdr27")
        {
            MissionHelper.instance.RatingsAndVictory();
        }
    }
}
