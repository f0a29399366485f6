/*
 * Drives the fourth, defensive objective in three phases: a countdown, nine scheduled attack waves
 * along three paths, then two banzai charges whose destruction completes it. OnStart sizes the
 * countdown from Player1's distance to the fail location and sorts enemy obj4 groups into down,
 * middle, up and banzai lists. OnServerUpdate ticks the countdown on updates where the mission
 * frame counter is zero and starts the waves two seconds after it hits zero. From then on it fails
 * the objective whenever the fail location holds enemy units but no Player1 units. Once all three
 * attack lists are empty, unlaunched waves are suppressed and the banzai groups charge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Serializable]
public class Addon2_US03_Saipan_Obj4 : ObjectiveLogic
{
    private Addon2_US03_Saipan m;
    private List<UnitGroup> down = new List<UnitGroup>();
    private List<UnitGroup> middle = new List<UnitGroup>();
    private List<UnitGroup> up = new List<UnitGroup>();
    private List<UnitGroup> banzai = new List<UnitGroup>();
    /// <summary>
    /// Countdown value, decremented once per gated server update and shown as minutes and seconds;
    /// it starts at 120 and grows with distance in OnStart.
    /// </summary>
    private int objectiveTimer = 120;
    private Marker objectiveMarker;
    /// <summary>
    /// Position of the most recently launched wave's location. Zero means no wave has set it yet,
    /// and OnChatterEnded then logs instead of warning.
    /// </summary>
    private Kite.Vec2 warningMarkerPos = Kite.Vec2.zero;
    /// <summary>
    /// Chatter codes for waves on the down and middle paths; OnChatterEnded also uses the keys to
    /// recognise a wave warning.
    /// </summary>
    private Dictionary<string, Portrait> attackFromTheLeftChatters = new Dictionary<string, Portrait>();
    /// <summary>
    /// Codes for up-path waves; srgnt15 and srgnt16 appear in both dictionaries.
    /// </summary>
    private Dictionary<string, Portrait> attackFromTheRightChatters = new Dictionary<string, Portrait>();
    private float banzaiSecondWaveTime;
    /// <summary>
    /// Set once every attack list is empty. It stops AttackWithUnitGroup, so waves that are still
    /// scheduled launch nothing.
    /// </summary>
    private bool tankAttacksWiped;
    /// <summary>
    /// Number of attack groups not yet launched: the down, middle and up counts found at start,
    /// banzai excluded, minus one per launch.
    /// </summary>
    private int wavesLeft;

    public override void OnStart()
    {
        m = (Addon2_US03_Saipan)MonoBehaviourSingleton<Mission>.instance;
        m.fourthObjective = objective;
        IncreaseLevelLimits();

        //calculating starting timer based on distance
        Kite.Vec2 obj4MarkerPlayer1UnitsPos = (Kite.Vec2)MissionHelper.GetUnitsCenter(MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Where(u => u.IsAlive() && !u.IsNeutral() && u.GetUnitAlignment(PlayerId.Player1) == Unit.UnitAlignment.Own).ToList());
        // The distance is truncated to an int and then integer-divided by 100, and each full 100
        // adds 20 to the countdown. Example: a distance of 1250 gives 12, so the timer becomes 120
        // + 240 = 360.
        int distanceTimer = (int)Kite.Vec2.Distance(GetLocation("L_obj4_FailTrigger").position, obj4MarkerPlayer1UnitsPos) / 100;
        objectiveTimer += distanceTimer * 20;

        //saving unit groups in lists
        foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            if (unitGroup.GetActiveUnitCount() <= 0)
            {
                continue;
            }
            if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
            {
                continue;
            }
            if (unitGroup.name.Contains("obj4"))
            {
                // The checks run in this order, so a name containing both "_down" and "_up" lands
                // in down; obj4 groups matching none of them are not tracked.
                if (unitGroup.name.Contains("_down"))
                {
                    down.Add(unitGroup);
                }
                else if (unitGroup.name.Contains("_middle"))
                {
                    middle.Add(unitGroup);
                }
                else if (unitGroup.name.Contains("_up"))
                {
                    up.Add(unitGroup);
                }
                else if (unitGroup.name.Contains("_banzai"))
                {
                    banzai.Add(unitGroup);
                }
            }
        }

        wavesLeft += down.Count;
        wavesLeft += middle.Count;
        wavesLeft += up.Count;

        foreach (UnitGroup u in banzai)
        {
            SetupInfantryWithEquipment(u);
        }

        // The defend marker stays until the banzai list empties in OnUnitGroupWipedOut.
        objectiveMarker = objective.AddMarker("L_obj4_FailTrigger", MarkerType.Defend, MarkerSize.Large);
        banzaiSecondWaveTime = 30f;

        //chatter dictionaries
        attackFromTheLeftChatters.Add("a2_us03_srgnt13", Portrait.USMC_Sergeant);
        attackFromTheLeftChatters.Add("a2_us03_srgnt14", Portrait.USMC_Sergeant);
        attackFromTheLeftChatters.Add("a2_us03_srgnt15", Portrait.USMC_Sergeant);
        attackFromTheLeftChatters.Add("a2_us03_srgnt16", Portrait.USMC_Sergeant);

        attackFromTheRightChatters.Add("a2_us03_srgnt11", Portrait.USMC_Sergeant);
        attackFromTheRightChatters.Add("a2_us03_srgnt12", Portrait.USMC_Sergeant);
        attackFromTheRightChatters.Add("a2_us03_srgnt15", Portrait.USMC_Sergeant);
        attackFromTheRightChatters.Add("a2_us03_srgnt16", Portrait.USMC_Sergeant);
    }

    /// <summary>
    /// Each start offset chains from the previous one: the previous offset, plus that wave's marker
    /// size in seconds, plus the gap, minus the next wave's marker size. This keeps the ends of
    /// consecutive marker times 45, 45, 45, 35, 35, 35, 25 and 25 apart. Marker 1 pairs with down,
    /// 2 with middle and 3 with up. Traced, the offsets are 0, 42, 90, 128, 163, 202, 240, 258 and
    /// 287; for example, wave 2 starts at 25 + 45 - 28 = 42.
    /// </summary>
    private void TriggerAttackWaves()
    {
        int marker1SizeInSeconds = 25;
        int marker2SizeInSeconds = 32;
        int marker3SizeInSeconds = 28;
        int waveGap1 = 45;
        int waveGap2 = 35;
        int waveGap3 = 25;

        int wave1To2Time = marker1SizeInSeconds + waveGap1 - marker3SizeInSeconds;
        int wave2To3Time = wave1To2Time + marker3SizeInSeconds + waveGap1 - marker1SizeInSeconds;
        int wave3To4Time = wave2To3Time + marker1SizeInSeconds + waveGap1 - marker2SizeInSeconds;
        int wave4To5Time = wave3To4Time + marker2SizeInSeconds + waveGap2 - marker2SizeInSeconds;
        int wave5To6Time = wave4To5Time + marker2SizeInSeconds + waveGap2 - marker3SizeInSeconds;
        int wave6To7Time = wave5To6Time + marker3SizeInSeconds + waveGap2 - marker1SizeInSeconds;
        int wave7To8Time = wave6To7Time + marker1SizeInSeconds + waveGap3 - marker2SizeInSeconds;
        int wave8To9Time = wave7To8Time + marker2SizeInSeconds + waveGap3 - marker3SizeInSeconds;

        Debug.LogFormat("The second wave is coming in: {0} seconds", wave1To2Time);

        CallAttackWave(0, "G_obj4_down_1", "first");
        CallAttackWave(wave1To2Time, "G_obj4_up_1", "second");
        // Player1 gains one artillery at the starts of waves 2, 6 and 9.
        DelayCall(wave1To2Time, () =>
        {
            m.AddArtilleryToPlayer(1);
        });
        // Under autotest, with a mission test present, artillery strikes are fired 10 or 12
        // seconds after certain waves start.
        if (MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled && m.missionTest)
        {
            DelayCall(wave1To2Time + 12, () =>
            {
                m.missionTest.ShootArtilleryOnLocation("L_artilleryStrike_2");
            });
        }
        CallAttackWave(wave2To3Time, "G_obj4_down_2", "third");
        if (MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled && m.missionTest)
        {
            DelayCall(wave2To3Time + 10, () =>
            {
                m.missionTest.ShootArtilleryOnLocation("L_artilleryStrike_1");
            });
        }

        CallAttackWave(wave3To4Time, "G_obj4_middle_1", "fourth");
        CallAttackWave(wave4To5Time, "G_obj4_middle_2", "fifth");
        CallAttackWave(wave5To6Time, "G_obj4_up_2", "sixth");
        DelayCall(wave5To6Time, () =>
        {
            m.AddArtilleryToPlayer(1);
        });
        if (MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled && m.missionTest)
        {
            DelayCall(wave5To6Time + 12, () =>
            {
                m.missionTest.ShootArtilleryOnLocation("L_artilleryStrike_2");
            });
        }
        CallAttackWave(wave6To7Time, "G_obj4_down_3", "seventh");
        if (MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled && m.missionTest)
        {
            DelayCall(wave6To7Time + 10, () =>
            {
                m.missionTest.ShootArtilleryOnLocation("L_artilleryStrike_1");
            });
        }

        CallAttackWave(wave7To8Time, "G_obj4_middle_3", "eighth");
        CallAttackWave(wave8To9Time, "G_obj4_up_3", "nineth");


        DelayCall(wave8To9Time, () =>
        {
            m.AddArtilleryToPlayer(1);
        });
        // At 287 + 28 = 315, the end of the last wave's up-path marker time, the mission is told
        // the attackers have arrived.
        DelayCall(wave8To9Time + marker3SizeInSeconds, () =>
        {
            m.obj4_attackersArrived = true;
        });

        if (MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled && m.missionTest)
        {
            DelayCall(wave8To9Time + 12, () =>
            {
                m.missionTest.ShootArtilleryOnLocation("L_artilleryStrike_2");
            });
        }
    }

    /// <summary>
    /// A zero timer launches on the next frame instead of through DelayCall; any other timer uses
    /// DelayCall with that delay. The log reports the scheduled delay.
    /// </summary>
    private void CallAttackWave(int timer, string unitGroupName, string wave)
    {
        Debug.LogFormat(">>> The {1} wave is coming in: {0} seconds <<<", timer, wave);
        if (timer == 0)
        {
            DelayCallNextFrame(() =>
            {
                AttackWithUnitGroup(unitGroupName);
                Debug.LogFormat(">>> The {0} wave is coming! <<<", wave);
            });
        }
        else
        {
            DelayCall(timer, () =>
            {
                AttackWithUnitGroup(unitGroupName);
                Debug.LogFormat(">>> The {0} wave is coming! <<<", wave);
            });
        }
    }

    /// <summary>
    /// SMG units gain one anti-tank grenade and rifle units one grenade; other subtypes are left as
    /// they are.
    /// </summary>
    private void SetupInfantryWithEquipment(UnitGroup unitGroup)
    {
        foreach (ServerUnit u in unitGroup.units)
        {
            switch (u.prototype.subtype)
            {
                case Subtype.SMG:
                    u.state.resources.grenadeAT++;
                    break;
                case Subtype.Rifle:
                    u.state.resources.grenade++;
                    break;
            }
        }
    }

    public override void OnServerUpdate()
    {
        // The body runs only on updates where the mission's frame counter is zero, which paces the
        // countdown.
        if (m.serverFrameCount != 0)
        {
            return;
        }

        if (objectiveTimer > 0)
        {
            objectiveTimer--;
            // Example: 125 decrements to 124, shown as 2 minutes 4 seconds; seconds below 10 use a
            // separate text key.
            int seconds = objectiveTimer % 60;
            int minutes = objectiveTimer / 60;

            if (seconds < 10)
            {
                UpdateObjectiveText("a2_us03_obj4_timer_10sec", minutes, seconds);
            }
            else
            {
                UpdateObjectiveText("a2_us03_obj4_timer", minutes, seconds);
            }

            // Reaching zero schedules the waves once. The else branch below runs only from the
            // next gated update, so failure checks begin after the countdown.
            if (objectiveTimer == 0)
            {
                DelayCall(2, () =>
                {
                    TriggerAttackWaves();
                });
            }
        }
        else
        {
            if (IsFourthObjectiveFailed())
            {
                m.OnObjectiveFailed(objective);
            }
        }
    }

    //Checks the unit count on both sides in the given location. If there is no own unit and there is at least 1 enemy unit, then the objective was failed.
    private bool IsFourthObjectiveFailed()
    {
        int enemyUnitsInLocation = GetPlayerUnitCount(PlayerId.Player2, "L_obj4_FailTrigger");
        int playerUnitsInLocation = GetPlayerUnitCount(PlayerId.Player1, "L_obj4_FailTrigger");

        if (playerUnitsInLocation > 0)
        {
            return false;
        }

        return enemyUnitsInLocation > 0;
    }

    private void OnUnitGroupFinishedAttackMove(UnitGroup unitGroup)
    {
        // Callback for finished attack moves. It retargets the group at a random Player1 core unit
        // in the fail location and passes itself again, so the group keeps chasing until no such
        // unit is found.
        ServerUnit unit = MonoBehaviourSingleton<MissionHelper>.instance.GetRandomCoreUnit(PlayerId.Player1, "L_obj4_FailTrigger");
        if (unit != null)
        {
            AttackMoveToPoint(unitGroup.name, unit.ServerPosition, MoveMode.Normal, OnUnitGroupFinishedAttackMove);
        }
        else
        {
            Debug.Log(string.Format("{0} did not find any Player1 unit in the target area!", unitGroup.name));
        }
    }

    /// <summary>
    /// Collects living units of the given player that are not neutral targets, supply depots or
    /// owned, that lie inside the location and that are infantry. It returns one picked by
    /// ServerRandom.Range over the list index, or null when none qualify.
    /// </summary>
    private ServerUnit GetRandomInfantryUnit(PlayerId player, string locationName)
    {
        Location location = MonoBehaviourSingleton<GameLogic>.instance.GetLocation(locationName);

        List<ServerUnit> authorizedTargets = new List<ServerUnit>();
        foreach (ServerUnit unit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
        {
            if (unit.isDead || unit.state.player != player || unit.IsNeutralTarget() || unit.IsSupplyDepot() || unit.HasOwner())
            {
                continue;
            }
            bool inLocation = location.IsInLocation(unit.ServerPosition);
            if (!inLocation)
            {
                continue;
            }
            if (unit.IsInfantry())
            {
                authorizedTargets.Add(unit);
            }
        }

        if (authorizedTargets.Count == 0)
        {
            return null;
        }

        int idx = Kite.ServerRandom.Range(0, authorizedTargets.Count);
        ServerUnit nearestUnit = authorizedTargets[idx];

        return nearestUnit;
    }

    /// <summary>
    /// Reveals the group and sends it on a banzai charge at the fail location.
    /// </summary>
    private void BanzaiChargerWithGroup(string unitGroup)
    {
        GetUnitGroup(unitGroup).ShowUnitGroup(true);
        m.AttackMoveWithBanzaiCharge(unitGroup, "L_obj4_FailTrigger", MoveMode.EdgeWalk);
    }

    private void AttackWithUnitGroup(string unitGroupName)
    {
        // A launch does nothing when the mission no longer has a fourth objective or after all
        // attackers have been wiped.
        if (m.fourthObjective == null)
        {
            return;
        }

        if (tankAttacksWiped)
        {
            return;
        }

        UnitGroup unitGroup = GetUnitGroup(unitGroupName);
        unitGroup.ShowUnitGroup(true);

        string attackPath;
        // The path follows the group name. Down and middle share the left chatters, and any other
        // name takes the up path with the right chatters.
        if (unitGroupName.Contains("down"))
        {
            attackPath = "P_obj4_down";
            m.PlayRandomChatterFromDictionary(attackFromTheLeftChatters);
            warningMarkerPos = GetLocation("L_obj4_down").position;
        }
        else if (unitGroupName.Contains("middle"))
        {
            attackPath = "P_obj4_middle";
            m.PlayRandomChatterFromDictionary(attackFromTheLeftChatters);
            warningMarkerPos = GetLocation("L_obj4_middle").position;
            // Middle groups start with targeting off; OnUnitEnteredLocation turns it back on at
            // the enable-targeting location.
            unitGroup.EnableTargeting(false);
        }
        else
        {
            attackPath = "P_obj4_up"; m.PlayRandomChatterFromDictionary(attackFromTheRightChatters);
            warningMarkerPos = GetLocation("L_obj4_up").position;
        }
        AttackMoveOnPath(unitGroup, attackPath, MoveMode.EdgeWalk, OnUnitGroupFinishedAttackMove);
        Debug.Log(string.Format(">>> {0} started attacking on path: {1} <<<", unitGroupName, attackPath));

        // Decremented per launch, not per wipe; at 0 the final objective text replaces the count
        // after 3 seconds.
        wavesLeft -= 1;
        UpdateObjectiveText("a2_us03_obj4", wavesLeft);

        if (wavesLeft <= 0)
        {
            DelayCall(3, () =>
            {
                UpdateObjectiveText("a2_us03_obj4_final");
            });
        }

        // Exactly 4 remaining launches paratrooper drops for Player6 at two locations, 10 seconds
        // apart; with nine groups counted at start, this is the fifth launch.
        if (wavesLeft == 4)
        {
            AddAirSupport(PlayerId.Player6, AircraftType.ParatrooperPlane, 2, 2);

            CallAirStrike(AircraftType.ParatrooperPlane, "L_obj4_paratrooperLoc_1", PlayerId.Player6,
                null, m.OnParatrooperLanded);

            DelayCall(10f, () =>
            {
                CallAirStrike(AircraftType.ParatrooperPlane, "L_obj4_paratrooperLoc_2", PlayerId.Player6,
                    null, m.OnParatrooperLanded);
            });
        }
    }

    private void CheckAttackersWipe()
    {
        // Called whenever one attack list empties, but it acts only when all three are empty, that
        // is, on the last of those wipes.
        if (down.Count <= 0 && middle.Count <= 0 && up.Count <= 0)
        {
            MissionChatter(Portrait.USMC_Rifle, "a2_us03_rifle01");
            MissionChatter(Portrait.USMC_Sergeant, "a2_us03_srgnt10", 0, 1f);
            MissionChatter(Portrait.USMC_Commander, "a2_us03_cmdr17", 0, 2f);
            // Set before the charges so that waves still scheduled by TriggerAttackWaves launch
            // nothing.
            tankAttacksWiped = true;

            DelayCallNextFrame(() =>
            {
                BanzaiChargerWithGroup("G_obj4_banzai_1");
            });

            // The second banzai group follows banzaiSecondWaveTime (30) after the first, which
            // starts on the next frame.
            DelayCall(banzaiSecondWaveTime, () =>
            {
                BanzaiChargerWithGroup("G_obj4_banzai_2");
            });
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // Only Player2 middle-path groups whose targeting is still off are switched on, and only
        // at this one location.
        if (unit.state.player == PlayerId.Player2 && unit.unitGroup && unit.unitGroup.name.Contains("obj4_middle") && !unit.unitGroup.isTargetingEnabled && locationName == "L_obj4_middle_enabletargetting")
        {
            unit.unitGroup.EnableTargeting(true);
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {
        //Attackers wipe
        if (down.Contains(unitGroup))
        {
            down.Remove(unitGroup);
            if (down.Count <= 0)
            {
                CheckAttackersWipe();
            }
        }
        else if (middle.Contains(unitGroup))
        {
            middle.Remove(unitGroup);
            if (middle.Count <= 0)
            {
                CheckAttackersWipe();
            }
        }
        else if (up.Contains(unitGroup))
        {
            up.Remove(unitGroup);
            if (up.Count <= 0)
            {
                CheckAttackersWipe();
            }
        }

        //Banzai wipe
        if (banzai.Contains(unitGroup))
        {
            banzai.Remove(unitGroup);
            // Independent of the attack checks above: the wipe that empties the banzai list
            // removes the defend marker and completes the objective.
            if (banzai.Count <= 0)
            {
                objectiveMarker.Destroy();
                m.OnObjectiveCompleted(objective);
            }
        }
    }

    public override void OnChatterEnded()
    {
        string chatter = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
        // Codes from either dictionary count as a wave warning; the warning goes to the position
        // set by the most recent launch.
        if (attackFromTheLeftChatters.ContainsKey(chatter) || attackFromTheRightChatters.ContainsKey(chatter))
        {
            if (warningMarkerPos != Kite.Vec2.zero)
            {
                SendMinimapWarning(MinimapWarningType.Normal, warningMarkerPos);
            }
            else
            {
                Debug.Log(">>> The position of the warning marker is not correct! <<<");
            }
        }
    }

    public override void OnSkipObjective()
    {
        // During the countdown, skipping shortens it to 5 so the waves start soon after.
        if (objectiveTimer > 0)
        {
            objectiveTimer = 5;
        }
        else
        {
            // After the countdown, a first skip reveals and wipes all remaining attack groups and
            // shows the final text. Once none remain, a skip reveals and wipes the banzai groups.
            if ((down.Count > 0) || (middle.Count > 0) || (up.Count > 0))
            {
                foreach (UnitGroup u in down)
                {
                    u.ShowUnitGroup(true);
                }
                foreach (UnitGroup u in middle)
                {
                    u.ShowUnitGroup(true);
                }
                foreach (UnitGroup u in up)
                {
                    u.ShowUnitGroup(true);
                }
                MissionHelper.WipeUnitGroups(down);
                MissionHelper.WipeUnitGroups(middle);
                MissionHelper.WipeUnitGroups(up);
                UpdateObjectiveText("a2_us03_obj4_final");
            }
            else
            {
                foreach (UnitGroup u in banzai)
                {
                    u.ShowUnitGroup(true);
                }
                MissionHelper.WipeUnitGroups(banzai);
            }
        }
    }
}
