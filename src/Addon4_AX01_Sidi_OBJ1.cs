/*
 * Runs the first objective of the mission: a supply vehicle follows the path "P_tankerConvoy" only
 * while player-one ground units stay close to it and out of combat, then stops at three refill
 * stops that trigger scripted enemy attack waves and air strikes. convoyMoveState and
 * convoyStoppedReason form a small state machine that HandleConvoyState advances on updates where
 * m.serverFrameCount is 0. OnUnitEnteredLocation reacts to the convoy group reaching named
 * locations, and HandleConvoySpecialAction moves through the stops as flags on the mission object
 * m become true. The escort list, markers and chatter rate limits are shared between these paths,
 * and OnStart must run first because every other method reads m.
 */
using System;
using Kite;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

[Serializable]
public class Addon4_AX01_Sidi_OBJ1 : ObjectiveLogic
{
    /// <summary>
    /// Mission instance cast in OnStart; supplyVehicle, the depots and the refill flags are all
    /// read from it, so nothing here works before OnStart has run.
    /// </summary>
    Addon4_AX01_Sidi m;

    /// <summary>
    /// 0 = stopped, 1 = moving along the path, 2 = at a destination waiting for its special action,
    /// -1 = supply vehicle dead; HandleConvoyState has no branch for -1, so all convoy logic stops
    /// after the death.
    /// </summary>
    int convoyMoveState = 0;
    /// <summary>
    /// While false, DetourManeuver only places a stop marker instead of moving the truck aside;
    /// each destination clears it and attack triggers 2 and 4 set it again.
    /// </summary>
    bool convoyDetourEnabled = true;
    /// <summary>
    /// Radius within which an escort unit counts as near the truck; StopConvoy drops it to
    /// smallTrigger, so after a stop a unit must come within 20 to restart the convoy, while a
    /// moving convoy keeps going with a unit at 25 because the default start radius is 30.
    /// </summary>
    int actualFollowDistance = 10;
    int bigTrigger = 50;
    int mediumTrigger = 30;
    int smallTrigger = 20;

    /// <summary>
    /// Caps the incoming-bomber chatter at three plays in CallAirStrikeOnSupply.
    /// </summary>
    int bomberChatterCounter = 0;
    /// <summary>
    /// Cleared when a stopped chatter plays and set again by a 60 second timer, so at most one
    /// stopped line plays per minute; the start flag below works the same way.
    /// </summary>
    bool convoySoppedChatterAvailable = true;
    bool convoyStartChatterAvailable = true;
    /// <summary>
    /// Chatter sets map a chatter code to the portrait that speaks it;
    /// PlayRandomChatterFromDictionary picks one entry at random.
    /// </summary>
    Dictionary<string, Portrait> convoyStoppedChatters = new Dictionary<string, Portrait>();
    Dictionary<string, Portrait> convoyUnderAttackChatters = new Dictionary<string, Portrait>();
    Dictionary<string, Portrait> convoyStartChatters = new Dictionary<string, Portrait>();
    Dictionary<string, Portrait> airStrikeIncomingChatters = new Dictionary<string, Portrait>();
    Dictionary<string, Portrait> playerDamagesOwnTruck = new Dictionary<string, Portrait>();

    /// <summary>
    /// Only meaningful while convoyMoveState is 0; stays DidNotStartYet until the first start, and
    /// None and Other are never assigned here.
    /// </summary>
    ConvoyStopReason convoyStoppedReason = ConvoyStopReason.DidNotStartYet;

    /// <summary>
    /// Only one group is tracked for retreat at a time; a later AttackMoveToPoint on another group
    /// that has a retreatGroup replaces it, and originHP is that group's summed HP at the moment it
    /// was sent.
    /// </summary>
    UnitGroup actualAttackingGroup;
    float originHP;

    /// <summary>
    /// Field initializer, so the GameLogic singleton must already exist when this objective object
    /// is constructed.
    /// </summary>
    SplineData convoyPath = MonoBehaviourSingleton<GameLogic>.instance.GetPath("P_tankerConvoy");
    /// <summary>
    /// Rebuilt by UpdateEscortTeam; the near and combat checks read this snapshot rather than
    /// scanning all units each time.
    /// </summary>
    List<ServerUnit> escortPlayerUnits = new List<ServerUnit>();

    /// <summary>
    /// True from issuing the detour move until it completes; CreateStopMarker does nothing
    /// meanwhile so no marker is placed at a spot the truck is leaving.
    /// </summary>
    bool detourInAction = false;

    /// <summary>
    /// One slot per refill stop (depot 1, depot 2, units to resupply); each slot is replaced with a
    /// Defend marker when that stop's attack waves start and destroyed when the stop is done.
    /// </summary>
    Marker[] objectiveMarkers;
    /// <summary>
    /// Created in OnStart so the unconditional Destroy calls elsewhere always have a marker to act
    /// on.
    /// </summary>
    Marker stoppedConvoyMarker;

    /// <summary>
    /// Only acts while the radius is bigTrigger, which HandleConvoySpecialAction sets after a
    /// refill; once the truck is within 15 of the nearest 2D point on the path it narrows to
    /// mediumTrigger, e.g. 50 becomes 30 when the truck is 12 from the path.
    /// </summary>
    void UpdateFollowDistance()
    {
        if (actualFollowDistance == bigTrigger)
        {
            Vector3 closestPointOnSpline = convoyPath.GetClosestPoint2D(m.supplyVehicle.ServerPosition);
            if (Vector3.Distance(closestPointOnSpline, m.supplyVehicle.ServerPosition) < 15f)
            {
                actualFollowDistance = mediumTrigger;
            }
        }
    }

    /// <summary>
    /// Records the group for retreat tracking, with its HP at this moment, only if it has a
    /// retreatGroup, then forwards to the base overload with MoveMode.Normal.
    /// </summary>
    void AttackMoveToPoint(string unitGroupName, Vector3 attackPos, UnitGroup.CommandDelegate completitionDelegate = null)
    {
        if (GetUnitGroup(unitGroupName).retreatGroup != null)
        {
            actualAttackingGroup = GetUnitGroup(unitGroupName);
            originHP = CalculateUnitGroupHP(actualAttackingGroup);
        }

        AttackMoveToPoint(unitGroupName, attackPos, MoveMode.Normal, completitionDelegate);
    }

    #region Actual Attack Group Death Logic
    /// <summary>
    /// Sums state.hp times prototype.hp for every unit, e.g. two units with state.hp 0.5 and
    /// prototype hp 200 give 200; a transporter also adds each crew member inside it, so mounted
    /// troops count toward the group's total.
    /// </summary>
    float CalculateUnitGroupHP(UnitGroup unitGroup)
    {
        float sum = 0f;

        foreach (ServerUnit currentEnemy in unitGroup.units)
        {
            sum += currentEnemy.state.hp * currentEnemy.prototype.hp;

            // Count the veterancy units of the transporters as well
            if (currentEnemy.prototype.subtype == Subtype.Transporter)
            {
                CrewManager crewManager = currentEnemy.crewManager;

                foreach (ServerUnit transporterVeteran in crewManager.units)
                {
                    sum += transporterVeteran.state.hp * transporterVeteran.prototype.hp;
                }
            }
        }

        return sum;
    }

    /// <summary>
    /// Called every logic update; once the tracked group has lost enough HP it is ordered back to
    /// its retreatGroup and tracking is cleared, so Retreat is issued only once per tracked group.
    /// </summary>
    void UpdateActualAttackGroup()
    {
        if (actualAttackingGroup == null)
        {
            return;
        }

        if (actualAttackingGroup.retreatGroup == null)
        {
            return;
        }

        if (ShouldAttackGroupRetreat())
        {
            actualAttackingGroup.Retreat();
            Debug.Log("<color=green>" + string.Format("{0} is retreating to {1}</color>", actualAttackingGroup.name, actualAttackingGroup.retreatGroup.name));

            actualAttackingGroup = null;
        }
    }

    /// <summary>
    /// Ratio of current to starting HP, e.g. originHP 800 and a current 190 give 0.2375 and the
    /// group retreats, while a current 200 gives exactly 0.25 and it does not.
    /// </summary>
    bool ShouldAttackGroupRetreat()
    {
        return (CalculateUnitGroupHP(actualAttackingGroup) / originHP) < 0.25f;
    }
    #endregion

    /// <summary>
    /// The stopped and start sets are rate limited by their flags and a 60 second timer, and a call
    /// made during the cooldown returns without playing anything; every other set plays on every
    /// call.
    /// </summary>
    void PlayRandomChatterFromDictionary(Dictionary<string, Portrait> chatterList)
    {
        // Compared by reference against the fields to tell which set was passed in, not by
        // content.
        if (chatterList == convoyStoppedChatters)
        {
            if (convoySoppedChatterAvailable)
            {
                StartTimer("DelayCall_EnableStopChatters", 60f, delegate
                {
                    convoySoppedChatterAvailable = true;
                });

                convoySoppedChatterAvailable = false;
            }
            else { return; }
        }
        else if (chatterList == convoyStartChatters)
        {
            if (convoyStartChatterAvailable)
            {
                StartTimer("DelayCall_EnableStartChatters", 60f, delegate
                {
                    convoyStartChatterAvailable = true;
                });

                convoyStartChatterAvailable = false;
            }
            else { return; }
        }

        // The random index selects a key through the dictionary's enumeration order, and the
        // portrait is then looked up for that key.
        int random = ServerRandom.Range(0, chatterList.Count);
        string randomKey = chatterList.Keys.ElementAt(random);
        Portrait randomChatterPortrait = chatterList[randomKey];

        MissionChatter(randomChatterPortrait, randomKey, 0f, 1f);
    }

    /// <summary>
    /// Keeps player-one units that are alive, not neutral or abandoned, not aircraft, and within 30
    /// of the truck; since the near check reads only this list, a radius of 50 can only keep units
    /// that were within 30 at the last rebuild.
    /// </summary>
    void UpdateEscortTeam()
    {
        escortPlayerUnits.Clear();

        foreach (ServerUnit unit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
        {
            if (unit.state.player != 0) { continue; } // Not player 1
            if (unit.isDead || unit.isDestroyed || unit.IsNeutral() || unit.IsAbandoned()) { continue; }
            if (unit.GetUnitType() == UnitType.Aircraft) { continue; }

            if (Vector3.Distance(m.supplyVehicle.ServerPosition, unit.ServerPosition) < 30)
            {
                escortPlayerUnits.Add(unit);
            }
        }
    }

    /// <summary>
    /// Only places a marker while the convoy is stopped and not detouring; the marker type tells
    /// the player what is needed: Move when no escort is near, Defend when escorts are fighting,
    /// Normal for any other reason.
    /// </summary>
    void CreateStopMarker()
    {
        if (convoyMoveState != 0)
        {
            Debug.Log("Not creating stop convoy marker, because the convoy is on the move!");
            return;
        }

        if (detourInAction)
        {
            return;
        }

        MarkerType markerType = MarkerType.Normal;

        if (convoyStoppedReason == ConvoyStopReason.NoUnitsNearby)
        {
            markerType = MarkerType.Move;
        }
        else if (convoyStoppedReason == ConvoyStopReason.UnitsInCombat)
        {
            markerType = MarkerType.Defend;
        }

        // The old marker is removed first so at most one stop marker exists.
        stoppedConvoyMarker.Destroy();
        stoppedConvoyMarker = objective.AddMarker(m.supplyVehicle.ServerPosition, markerType, MarkerSize.Small);
    }

    /// <summary>
    /// When detours are disabled this just marks the stop; otherwise the truck pulls aside from the
    /// path and the stop marker appears once that move completes.
    /// </summary>
    void DetourManeuver()
    {
        if (!convoyDetourEnabled)
        {
            CreateStopMarker();
            return;
        }

        stoppedConvoyMarker.Destroy();

        Vector3 currentDir;
        Vector3 pathPosition;
        float pathTime;
        float pathLen;

        // Finds the path node nearest the truck and the path direction there; the other outputs
        // are unused.
        convoyPath.GetClosestNode(m.supplyVehicle.ServerPosition, out pathPosition, out currentDir, out pathTime, out pathLen);

        // Add normal
        Vector3 detourPointDirection = new Vec2(-currentDir.z, currentDir.x) * 16f;

        // Example: a path direction of (1, 0, 0) gives an offset of Vec2(0, 16), so the detour
        // point lies 16 units from the path node, perpendicular to the path.
        Vec2 detourPoint = pathPosition + detourPointDirection;

        // Queued through m.AddCommand; the truck keeps its current yaw as the target direction and
        // is forbidden to reverse.
        m.AddCommand("MoveToPointWithDir", delegate
        {
            UnitCommand moveCommand = new UnitCommand(UnitCommandType.MoveToPointWithDir);
            moveCommand.targetPoint = detourPoint;
            moveCommand.reverseMode = ReverseMode.ForceNoReverse;
            moveCommand.direction = m.supplyVehicle.ServerYaw.degrees;
            // If the convoy has restarted before this completes, CreateStopMarker returns early
            // because convoyMoveState is no longer 0.
            moveCommand.CompletionDelegate += delegate (ServerUnit unit, UnitCommand completedCommand)
            {
                detourInAction = false;
                CreateStopMarker();
            };

            m.supplyVehicle.ExecuteCommand(moveCommand);
        });

        detourInAction = true;
    }

    /// <summary>
    /// Polls the escort checks and moves between stopped, moving and special-action states; a
    /// stopped convoy restarts only when an escort is near and nobody is fighting.
    /// </summary>
    void HandleConvoyState()
    {
        if (convoyMoveState == 0)
        {
            if (convoyStoppedReason == ConvoyStopReason.DidNotStartYet)
            {
                // First start needs an escort within the radius and no unit in combat; it plays no
                // chatter, marks depot 1 and puts m into the FirstRefillPoint stage that
                // HandleConvoySpecialAction checks later.
                if (IsAnyPlayerUnitNearConvoy() && !IsAnyPlayerUnitInCombat())
                {
                    StartConvoy(true, 30);
                    Vector3 firstObjectivePos = m.supplyDepot_1.ServerPosition;
                    objectiveMarkers[0] = objective.AddMarker(firstObjectivePos, MarkerType.Move, MarkerSize.Large);
                    m.firstObjState = Addon4_AX01_Sidi.FirstObjectiveState.FirstRefillPoint;
                }
            }
            else if (convoyStoppedReason == ConvoyStopReason.NoUnitsNearby)
            {
                // Combat takes priority over proximity, so a convoy waiting for escorts switches
                // to the combat reason and tries to pull aside.
                if (IsAnyPlayerUnitInCombat())
                {
                    convoyStoppedReason = ConvoyStopReason.UnitsInCombat;
                    DetourManeuver();
                }
                else if (IsAnyPlayerUnitNearConvoy())
                {
                    StartConvoy();
                }
            }
            else if (convoyStoppedReason == ConvoyStopReason.UnitsInCombat)
            {
                // After combat ends, the convoy either waits for escorts with a Move marker or
                // restarts at once if one is already near.
                if (!IsAnyPlayerUnitInCombat())
                {
                    if (!IsAnyPlayerUnitNearConvoy())
                    {
                        convoyStoppedReason = ConvoyStopReason.NoUnitsNearby;
                        CreateStopMarker();
                    }
                    else
                    {
                        StartConvoy();
                    }
                }
            }
        }
        else if (convoyMoveState == 1)
        {
            // Combat is checked before proximity, so a fight stops the convoy with the combat
            // reason even while escorts are near.
            if (IsAnyPlayerUnitInCombat())
            {
                StopConvoy(ConvoyStopReason.UnitsInCombat);
            }
            else if (!IsAnyPlayerUnitNearConvoy())
            {
                StopConvoy(ConvoyStopReason.NoUnitsNearby);
            }
        }
        else if (convoyMoveState == 2)
        {
            // At a destination, proximity and combat are ignored until that stop's special action
            // is done.
            HandleConvoySpecialAction();
        }
    }

    /// <summary>
    /// Each stage waits for a flag on m, then restarts the convoy with the wide bigTrigger radius
    /// and no start chatter, swaps markers, advances m.firstObjState and stops the used depot; the
    /// stages go FirstRefillPoint, SecondRefillPoint, VehicleRefillPoint, End.
    /// </summary>
    void HandleConvoySpecialAction()
    {
        if (m.firstObjState == Addon4_AX01_Sidi.FirstObjectiveState.FirstRefillPoint)
        {
            if (m.firstSupplyActionDone)
            {
                StartConvoy(false, bigTrigger);
                objectiveMarkers[0].Destroy();

                Debug.Log(">>>>> <color=yellow>FIRST SUPPLY ACTION DONE</color> <<<<<");
                MissionChatter(Portrait.IT_Convoy, "addon4_ax01_convoy_11");

                Vector3 secondObjectivePos = m.supplyDepot_2.ServerPosition;
                objectiveMarkers[1] = objective.AddMarker(secondObjectivePos, MarkerType.Move, MarkerSize.Large);

                m.firstObjState = Addon4_AX01_Sidi.FirstObjectiveState.SecondRefillPoint;

                StopUnit(m.supplyDepot_1);
            }
        }
        else if (m.firstObjState == Addon4_AX01_Sidi.FirstObjectiveState.SecondRefillPoint)
        {
            if (m.secondSupplyActionDone)
            {
                StartConvoy(false, bigTrigger);

                objectiveMarkers[1].Destroy();

                Debug.Log(">>>>> <color=yellow>SECOND SUPPLY ACTION DONE</color> <<<<<");
                MissionChatter(Portrait.IT_Convoy, "addon4_ax01_convoy_11");

                // The third marker is placed at a named location rather than on a unit position.
                objectiveMarkers[2] = objective.AddMarker("L_unitsToResupply", MarkerType.Move, MarkerSize.Large);

                m.firstObjState = Addon4_AX01_Sidi.FirstObjectiveState.VehicleRefillPoint;

                StopUnit(m.supplyDepot_2);
            }
        }
        else if (m.firstObjState == Addon4_AX01_Sidi.FirstObjectiveState.VehicleRefillPoint)
        {
            if (m.vehicleRefillDone)
            {
                objectiveMarkers[2].Destroy();
                m.firstObjState = Addon4_AX01_Sidi.FirstObjectiveState.End;

                MissionChatter(Portrait.IT_Sergeant, "addon4_ax01_srgnt_15");

                // Set before OnObjectiveCompleted so OnUnitDied ignores a later death of the
                // truck.
                m.obj1Completed = true;

                Debug.Log(">>>>> <color=yellow>THIRD SUPPLY ACTION DONE</color> <<<<<");

                m.OnObjectiveCompleted(objective);
            }
        }
    }

    /// <summary>
    /// Disbands the path-following group and shrinks the radius to smallTrigger; the reason decides
    /// the follow-up: a Move marker after 2 seconds when escorts are gone, or a detour when escorts
    /// are fighting.
    /// </summary>
    void StopConvoy(ConvoyStopReason currentReason, bool chatterNeeded = true)
    {
        convoyStoppedReason = currentReason;

        DisbandConvoy("G_supplyConvoy");
        convoyMoveState = 0;

        actualFollowDistance = smallTrigger;

        if (convoyStoppedReason == ConvoyStopReason.NoUnitsNearby)
        {
            StartTimer("DelayCall_StopConvoyMarker", 2f, CreateStopMarker);
            if (chatterNeeded)
            {
                PlayRandomChatterFromDictionary(convoyStoppedChatters);
            }
        }
        else if (convoyStoppedReason == ConvoyStopReason.UnitsInCombat)
        {
            DetourManeuver();
            if (chatterNeeded)
            {
                PlayRandomChatterFromDictionary(convoyUnderAttackChatters);
            }
        }
    }

    /// <summary>
    /// Restarts path following for the convoy group and removes the stop marker; the default 30
    /// radius applies unless a caller passes bigTrigger after a refill.
    /// </summary>
    void StartConvoy(bool chatterNeeded = true, int setFollowDistance = 30)
    {
        StartConvoyOnPath("G_supplyConvoy", "P_tankerConvoy");

        convoyMoveState = 1;

        stoppedConvoyMarker.Destroy();

        actualFollowDistance = setFollowDistance;

        if (chatterNeeded)
        {
            PlayRandomChatterFromDictionary(convoyStartChatters);
        }

        // Clearing the flag lets later stops place markers even if the detour move was cut short
        // by the restart.
        if (detourInAction)
        {
            detourInAction = false;
        }
    }

    /// <summary>
    /// Strict comparison: with a radius of 30, a unit at exactly 30 is not near; an empty escort
    /// list always returns false.
    /// </summary>
    bool IsAnyPlayerUnitNearConvoy()
    {
        foreach (ServerUnit escortUnit in escortPlayerUnits)
        {
            if (Vector3.Distance(escortUnit.ServerPosition, m.supplyVehicle.ServerPosition) < actualFollowDistance)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The truck itself counts, so the convoy stops for combat even when no escort is listed, as
    /// soon as the truck leaves out-of-combat state.
    /// </summary>
    bool IsAnyPlayerUnitInCombat()
    {
        foreach (ServerUnit escortUnit in escortPlayerUnits)
        {
            if (!escortUnit.state.isOutOfCombat)
            {
                return true;
            }
        }

        if (!m.supplyVehicle.state.isOutOfCombat)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// The depot, not the truck, executes the transfer command targeting the truck;
    /// HandleConvoySpecialAction moves on once m reports the transfer done.
    /// </summary>
    void TransferSupplyAction(ServerUnit supplyDepo)
    {
        m.AddCommand("TransferFuelFromDepot", delegate
        {
            UnitCommand supplyCommand = new UnitCommand(UnitCommandType.TransferSupply);
            supplyCommand.targetUnit = m.supplyVehicle;
            supplyDepo.ExecuteCommand(supplyCommand);
        });

        MissionChatter(Portrait.IT_Convoy, "addon4_ax01_convoy_12");
    }

    #region Refill Point Attack Waves
    /// <summary>
    /// Three waves go toward the depot's action point at 0, 30 and 60 seconds; groups 2 and 3 are
    /// staged at the prepare location first so they arrive from there.
    /// </summary>
    void FirstRefillAttackWaves()
    {
        AttackMoveToPoint("G_obj1_FirstRefillAction_1", GetLocation("L_Convoy_FirstDestination_Action").position);

        StartTimer("DelayCall_First_Refill_Attack_2", 30, delegate ()
        {
            AttackMoveToPoint("G_obj1_FirstRefillAction_2", GetLocation("L_Convoy_FirstDestination_Action").position);
            MoveToLocation("G_obj1_FirstRefillAction_3", "L_obj1_FirstRefillAttack_Prepare", MoveMode.Normal);
        });

        StartTimer("DelayCall_First_Refill_Attack_3", 60, delegate ()
        {
            AttackMoveToPoint("G_obj1_FirstRefillAction_3", GetLocation("L_Convoy_FirstDestination_Action").position);
        });

        MoveToLocation("G_obj1_FirstRefillAction_2", "L_obj1_FirstRefillAttack_Prepare", MoveMode.Directional);

        objectiveMarkers[0].Destroy();
        Vector3 firstObjectivePos = m.supplyDepot_1.ServerPosition;
        objectiveMarkers[0] = objective.AddMarker(firstObjectivePos, MarkerType.Defend, MarkerSize.Large);

        // Live enemy groups whose name contains this stop's tag get a 10 unit defense radius; the
        // other two wave methods use the same filter.
        foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            if (unitGroup.GetActiveUnitCount(true) <= 0) { continue; }
            if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy) { continue; }

            if (unitGroup.name.Contains("FirstRefillAction"))
            {
                unitGroup.defenseRadius = 10f;
            }
        }
    }

    /// <summary>
    /// Same wave pattern as the first stop, with a heavy bomber strike 20 units from the truck at
    /// 30 seconds and the artillery group released at once.
    /// </summary>
    void SecondRefillAttackWaves()
    {
        AttackMoveToPoint("G_obj1_SecondRefillAction_2", GetLocation("L_Convoy_SecondDestination_Action").position);

        StartTimer("DelayCall_Second_Refill_Attack_2", 30, delegate ()
        {
            AttackMoveToPoint("G_obj1_SecondRefillAction_3", GetLocation("L_Convoy_SecondDestination_Action").position);

            MoveToLocation("G_obj1_SecondRefillAction_4", "L_obj1_SecondRefillAttack_Prepare", MoveMode.Directional);

            //bombers airstrike 20m from supply
            CallAirStrikeOnSupply(AircraftType.HeavyBomber, 20f);
        });

        StartTimer("DelayCall_Second_Refill_Attack_3", 60, delegate ()
        {
            AttackMoveToPoint("G_obj1_SecondRefillAction_4", GetLocation("L_Convoy_SecondDestination_Action").position);
        });

        MoveToLocation("G_obj1_SecondRefillAction_3", "L_obj1_SecondRefillAttack_Prepare", MoveMode.Directional);

        GetUnitGroup("G_obj1_SecondRefillAction_1").EnableTargeting(true);

        // Disabled here so the artillery trigger in OnUnitEnteredLocation cannot enable the same
        // group a second time.
        DisableLocation("L_obj1_ArtilleryTrigger");

        objectiveMarkers[1].Destroy();
        Vector3 secondObjectivePos = m.supplyDepot_2.ServerPosition;
        objectiveMarkers[1] = objective.AddMarker(secondObjectivePos, MarkerType.Defend, MarkerSize.Large);

        foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            if (unitGroup.GetActiveUnitCount(true) <= 0) { continue; }
            if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy) { continue; }

            if (unitGroup.name.Contains("SecondRefillAction"))
            {
                unitGroup.defenseRadius = 10f;
            }
        }
    }

    /// <summary>
    /// Ground waves come from m.ThirdRefillAttacks, and three timed air strikes follow at 10, 35
    /// and 65 seconds; player three's tank group is shown and sent in as reinforcement.
    /// </summary>
    void ThirdRefillAttackWaves()
    {
        m.ThirdRefillAttacks();

        StartTimer("DelayCall_Airstrike_1", 10f, delegate ()
        {
            CallAirStrikeOnSupply(AircraftType.HeavyBomber, 20f);
        });

        StartTimer("DelayCall_Airstrike_2", 35f, delegate ()
        {
            CallAirStrikeOnSupply(AircraftType.HeavyBomber);

            CallAirStrikeOnSupply(AircraftType.Recon);
        });

        StartTimer("DelayCall_Airstrike_3", 65f, delegate ()
        {
            CallAirStrikeOnSupply(AircraftType.HeavyBomber);
        });


        GetUnitGroup("G_player3_SouthTeam_tanksonly").ShowUnitGroup(true);
        MoveToLocation("G_player3_SouthTeam_tanksonly", "L_player3_Reinforcement", MoveMode.Directional | MoveMode.EdgeWalk);

        // Outside challenge mode player three also gets a recon flight over the third attack area.
        if (!m.isChallangeMode)
        {
            AddAirSupport(PlayerId.Player3, AircraftType.Recon);
            CallAirStrike(AircraftType.Recon, "L_obj1_ThirdAttackRecon", PlayerId.Player3);
        }

        objectiveMarkers[2].Destroy();
        objectiveMarkers[2] = objective.AddMarker("L_unitsToResupply", MarkerType.Defend, MarkerSize.Large);

        foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            if (unitGroup.GetActiveUnitCount(true) <= 0) { continue; }
            if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy) { continue; }
            // Unlike the first two stops, only Freelancer groups get the smaller defense radius
            // here.
            if (unitGroup.type != UnitGroup.UnitGroupType.Freelancer) { continue; }

            if (unitGroup.name.Contains("ThirdRefillAction"))
            {
                unitGroup.defenseRadius = 10f;
            }
        }
    }
    #endregion

    #region Call Air Strike Methods
    /// <summary>
    /// Grants player two the matching aircraft before calling the strike, so each call supplies its
    /// own plane; the strike flies on the truck's current yaw at a random offset from the given
    /// position.
    /// </summary>
    void CallAirStrikeOnSupply(AircraftType aircraftType, Vector3 supplyVehiclePosition, float distanceFromSupply, bool strikeInFrontOfSupply)
    {
        Vector3 airStrikePosition = supplyVehiclePosition + GetAirStikeTransform(distanceFromSupply, strikeInFrontOfSupply);

        if (aircraftType == AircraftType.Recon)
        {
            AddAirSupport(PlayerId.Player2, AircraftType.Recon);
        }
        else
        {
            AddAirSupport(PlayerId.Player2, AircraftType.HeavyBomber);
        }

        ServerUnit createdAircraft = CallAirStrike(aircraftType, airStrikePosition, m.supplyVehicle.ServerYaw.degrees, PlayerId.Player2);

        Debug.Log(String.Format("Enemy airsupport called! {0} incoming on position {1}", aircraftType, airStrikePosition));

        // Every bomber sends a minimap warning, but the delayed warning chatter plays only for the
        // first three bombers.
        if (createdAircraft.aircraftType == AircraftType.HeavyBomber)
        {
            if (bomberChatterCounter < 3)
            {
                bomberChatterCounter++;

                StartTimer("DelayCall_Airstrike_Chatter", 10f, delegate ()
                {
                    PlayRandomChatterFromDictionary(airStrikeIncomingChatters);
                });
            }

            SendMinimapWarning(MinimapWarningType.AirstrikeWarning, airStrikePosition);
        }
    }

    /// <summary>
    /// Aims the strike at where the truck is predicted to be when the planes arrive: if the flight
    /// time from P2_AirStartLocation is over 20 seconds it calls at once, aimed at the position
    /// predicted for that flight time; otherwise it waits.
    /// </summary>
    void CallAirStrikeOnSupply(AircraftType aircraftType, float distanceFromSupply = 0f, bool strikeInFrontOfTheSupply = false)
    {
        float yellowTimerDuration = 20f;

        //Bomber speed = 60 kph
        float planeSpeed = 60f * DriverProperties.KPH_TO_MPS;

        Vector3 supplyVehicleFuturePosition = GetSupplyVehiclePosition(yellowTimerDuration);
        float distanceToStartLocation = Vector3.Distance(supplyVehicleFuturePosition, GetLocation("P2_AirStartLocation").position);

        float timeToAttack = (distanceToStartLocation / planeSpeed);

        if (yellowTimerDuration < timeToAttack)
        {
            Vector3 attackSupplyVehiclePosition = GetSupplyVehiclePosition(timeToAttack);
            CallAirStrikeOnSupply(aircraftType, attackSupplyVehiclePosition, distanceFromSupply, strikeInFrontOfTheSupply);
        }
        else
        {
            // Example: a flight time of 12 seconds waits 8 seconds, then calls the strike aimed at
            // the 20 second prediction computed now, not when the timer fires.
            StartTimer("DelayCall_Airstrike", yellowTimerDuration - timeToAttack, delegate ()
            {
                CallAirStrikeOnSupply(aircraftType, supplyVehicleFuturePosition, distanceFromSupply, strikeInFrontOfTheSupply);
            });
        }
    }
    #endregion

    #region Air Strike Aux Methods
    /// <summary>
    /// Linear prediction along the truck's yaw at its maximum move speed, e.g. speed 5 and dt 15
    /// gives a point 75 units ahead; a non-positive dt or a convoy at a destination (state 2)
    /// returns the current position.
    /// </summary>
    Vector3 GetSupplyVehiclePosition(float dt = 0f)
    {
        if (dt <= 0f)
        {
            return m.supplyVehicle.ServerPosition;
        }

        if (convoyMoveState == 2)
        {
            return m.supplyVehicle.ServerPosition;
        }

        return m.supplyVehicle.ServerPosition + ((Vector3)m.supplyVehicle.ServerYaw.ToDir() * m.supplyVehicle.state.currentDriverState.maxMoveSpeed * dt);
    }

    /// <summary>
    /// Ground attack waves aim 15 seconds ahead of the truck.
    /// </summary>
    Vector3 GetAttackPos()
    {
        return GetSupplyVehiclePosition(15f);
    }

    /// <summary>
    /// Returns a random offset of the given length; by default the angle lies between yaw+60 and
    /// yaw+300, at least 60 degrees from the yaw, and in front mode within 60 degrees of it, e.g.
    /// yaw 90 picks from 150 to 390 or from 30 to 150.
    /// </summary>
    Vector3 GetAirStikeTransform(float distance, bool inFrontOf = false)
    {
        if (distance <= 0f)
        {
            return Vector3.zero;
        }

        float maxDeviation = m.supplyVehicle.ServerYaw.degrees + 60f;
        float minDeviation = m.supplyVehicle.ServerYaw.degrees + 300f;

        if (inFrontOf)
        {
            maxDeviation = m.supplyVehicle.ServerYaw.degrees - 60f;
            minDeviation = m.supplyVehicle.ServerYaw.degrees + 60f;
        }

        return Vec2.Rotate(Vec2.forward * distance, ServerRandom.Range(maxDeviation, minDeviation));
    }

    /// <summary>
    /// Draws the current follow radius around the truck as a blue circle.
    /// </summary>
    void DrawAircraftDebugLines()
    {
        MonoBehaviourSingleton<GameLogic>.instance.debugDraw.DrawCircle(m.supplyVehicle.ServerPosition, Vector3.up, actualFollowDistance, Color.blue);
    }
    #endregion

    /// <summary>
    /// Passes itself as the completion callback, so each time the group finishes an attack-move it
    /// is sent to a fresh 15 second prediction and keeps chasing the truck.
    /// </summary>
    void AttackSupplyTruck(UnitGroup unitGroup)
    {
        AttackMoveToPoint(unitGroup, GetAttackPos(), MoveMode.Normal, AttackSupplyTruck);
    }

    #region ObjectiveLogic Methods
    /// <summary>
    /// Must run before any update: caches m, registers this objective on it, places the first stop
    /// marker, gives the starter group to player one, fills the chatter sets and takes the first
    /// escort snapshot.
    /// </summary>
    public override void OnStart()
    {
        Debug.Log(String.Format(">>>>>>>> {0} objective has been created <<<<<<<<", this));

        m = (Addon4_AX01_Sidi)MonoBehaviourSingleton<Mission>.instance;

        m.firstObjective = objective;

        objectiveMarkers = new Marker[3];
        // Created before anything calls Destroy on it, so later Destroy calls always find a
        // marker.
        stoppedConvoyMarker = objective.AddMarker(m.supplyVehicle.ServerPosition, MarkerType.Move, MarkerSize.Small);

        SetPlayerForUnitGroup("G_player1_Starter", PlayerId.Player1);

        convoyStoppedChatters.Add("addon4_ax01_convoy_01", Portrait.IT_Convoy);
        convoyStoppedChatters.Add("addon4_ax01_convoy_02", Portrait.IT_Convoy);
        convoyStoppedChatters.Add("addon4_ax01_convoy_03", Portrait.IT_Convoy);
        convoyStoppedChatters.Add("addon4_ax01_convoy_04", Portrait.IT_Convoy);

        convoyUnderAttackChatters.Add("addon4_ax01_convoy_05", Portrait.IT_Convoy);
        convoyUnderAttackChatters.Add("addon4_ax01_convoy_06", Portrait.IT_Convoy);
        convoyUnderAttackChatters.Add("addon4_ax01_cmdr_01", Portrait.IT_Commander);
        convoyUnderAttackChatters.Add("addon4_ax01_srgnt_01", Portrait.IT_Sergeant);

        convoyStartChatters.Add("addon4_ax01_convoy_07", Portrait.IT_Convoy);
        convoyStartChatters.Add("addon4_ax01_convoy_08", Portrait.IT_Convoy);
        convoyStartChatters.Add("addon4_ax01_convoy_09", Portrait.IT_Convoy);
        convoyStartChatters.Add("addon4_ax01_convoy_10", Portrait.IT_Convoy);

        airStrikeIncomingChatters.Add("addon4_ax01_srgnt_06", Portrait.IT_Sergeant);
        airStrikeIncomingChatters.Add("addon4_ax01_srgnt_07", Portrait.IT_Sergeant);
        airStrikeIncomingChatters.Add("addon4_ax01_srgnt_08", Portrait.IT_Sergeant);
        airStrikeIncomingChatters.Add("addon4_ax01_srgnt_09", Portrait.IT_Sergeant);

        playerDamagesOwnTruck.Add("addon4_ax01_cmdr_09", Portrait.IT_Commander);
        playerDamagesOwnTruck.Add("addon4_ax01_cmdr_10", Portrait.IT_Commander);
        playerDamagesOwnTruck.Add("addon4_ax01_srgnt_17", Portrait.IT_Sergeant);
        playerDamagesOwnTruck.Add("addon4_ax01_srgnt_18", Portrait.IT_Sergeant);

        UpdateEscortTeam();
    }

    /// <summary>
    /// Convoy logic runs only on updates where m.serverFrameCount is 0; the escort list is rebuilt
    /// on every update during which missionTimerSec is a multiple of 5.
    /// </summary>
    public override void OnServerUpdate()
    {
        if (m.serverFrameCount == 0)
        {
            m.UpdateProgressObjectiveText();

            // The state machine runs before the radius update and the retreat check, so a stop or
            // start in this pass sets the radius that UpdateFollowDistance then sees.
            HandleConvoyState();
            UpdateFollowDistance();
            UpdateActualAttackGroup();
        }

        if (m.missionTimerSec % 5 == 0)
        {
            UpdateEscortTeam();
        }
    }

    /// <summary>
    /// After completion the truck's death is ignored; otherwise the state becomes -1 so no convoy
    /// branch runs again and the objective fails.
    /// </summary>
    public override void OnUnitDied(ServerUnit unit)
    {
        if (m.obj1Completed) { return; }

        if (unit == m.supplyVehicle)
        {
            convoyMoveState = -1;
            m.OnObjectiveFailed(objective);
        }
    }

    /// <summary>
    /// Plays the chatter only when the truck enters combat while stopped with a Move marker, that
    /// is, while waiting for escorts rather than fighting.
    /// </summary>
    public override void OnUnitGotInCombat(ServerUnit unit)
    {
        if (unit == m.supplyVehicle)
        {
            if (convoyMoveState == 0 && stoppedConvoyMarker != null && stoppedConvoyMarker.type == MarkerType.Move)
            {
                PlayRandomChatterFromDictionary(playerDamagesOwnTruck);
            }
        }
    }

    /// <summary>
    /// Aircraft never trigger locations; units of the convoy group drive the route events, and each
    /// location is disabled on entry so it fires once.
    /// </summary>
    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (unit.GetUnitType() == UnitType.Aircraft) { return; }

        if (unit.unitGroup && unit.unitGroup.name == "G_supplyConvoy")
        {
            // Attack Triggers
            if (locationName.Contains("AttackTrigger"))
            {
                // This check is separate from the chain below, so an attack trigger is disabled
                // and its wave is still launched in the same call.
                DisableLocation(locationName);
            }

            // Convoy's first attack point reached
            if (locationName == "L_Convoy_FirstDestination")
            {
                DisableLocation(locationName);
                DisbandConvoy("G_supplyConvoy");
                MoveToPoint(m.supplyVehicle, GetLocation("L_Convoy_FirstDestination_Action").position);

                convoyMoveState = 2;

                // The depot vehicles and their infantry are handed to player one and made
                // targetable so the enemy waves can engage them.
                UnitGroup supplyDepotGroup = GetUnitGroup("G_player1_supplyDepo_1");
                SetPlayerForUnitGroup(supplyDepotGroup, PlayerId.Player1);
                supplyDepotGroup.EnableTargeting(true);

                supplyDepotGroup = GetUnitGroup("G_player1_supplyDepo_1_Infantry");
                SetPlayerForUnitGroup(supplyDepotGroup, PlayerId.Player1);
                supplyDepotGroup.EnableTargeting(true);

                MoveToLocation(supplyDepotGroup, GetLocation("L_obj1_FirstDestination_Infantry"), MoveMode.Normal, null, 4);

                MoveToLocation("G_obj1_FirstRefillAction_1", "L_obj1_FirstRefillAttack_Prepare", MoveMode.Directional);

                this.CreateObjective<Addon4_AX01_Sidi_ObjectiveProgress>("addon4_ax01_progress_fuel", 0f);

                convoyDetourEnabled = false;

                MissionChatter(Portrait.IT_Rifleman, "addon4_ax01_rifleman_06");
            }
            // Convoy's supply action poiont reached
            else if (locationName == "L_Convoy_FirstDestination_Action")
            {
                DisableLocation(locationName);

                TransferSupplyAction(m.supplyDepot_1);

                FirstRefillAttackWaves();
            }

            // Convoy's second attack point reached
            else if (locationName == "L_Convoy_SecondDestination")
            {
                DisableLocation(locationName);
                DisbandConvoy("G_supplyConvoy");
                MoveToPoint(m.supplyVehicle, GetLocation("L_Convoy_SecondDestination_Action").position);

                convoyMoveState = 2;

                UnitGroup supplyDepotGroup = GetUnitGroup("G_player1_supplyDepo_2");
                SetPlayerForUnitGroup(supplyDepotGroup, PlayerId.Player1);
                supplyDepotGroup.EnableTargeting(true);

                supplyDepotGroup = GetUnitGroup("G_player1_supplyDepo_2_Infantry");
                SetPlayerForUnitGroup(supplyDepotGroup, PlayerId.Player1);
                supplyDepotGroup.EnableTargeting(true);

                MoveToLocation(supplyDepotGroup, GetLocation("L_obj1_SecondDestination_Infantry"), MoveMode.Normal, null, 4);

                MoveToLocation("G_obj1_SecondRefillAction_2", "L_obj1_SecondRefillAttack_Prepare", MoveMode.Directional);

                this.CreateObjective<Addon4_AX01_Sidi_ObjectiveProgress>("addon4_ax01_progress_fuel", 0f);

                convoyDetourEnabled = false;

                MissionChatter(Portrait.IT_Rifleman, "addon4_ax01_rifleman_07");
            }
            // Convoy's second supply action point reached
            else if (locationName == "L_Convoy_SecondDestination_Action")
            {
                DisableLocation(locationName);

                TransferSupplyAction(m.supplyDepot_2);


                SecondRefillAttackWaves();
            }

            // Convoy's third attack point reached
            else if (locationName == "L_Convoy_ThirdDestination")
            {
                DisableLocation(locationName);
                DisbandConvoy("G_supplyConvoy");
                MoveToLocation("G_supplyConvoy", "L_Convoy_ThirdDestination_Action");

                convoyMoveState = 2;

                this.CreateObjective<Addon4_AX01_Sidi_ObjectiveProgress>("addon4_ax01_progress_refill", 0, 0);

                convoyDetourEnabled = false;
            }
            // Convoy's third supply action point reached
            else if (locationName == "L_Convoy_ThirdDestination_Action")
            {
                // Supply at the third stop is started by m.ReissueSupplyCommand rather than a
                // depot transfer.
                DisableLocation(locationName);

                m.ReissueSupplyCommand();

                ThirdRefillAttackWaves();

                m.player1RefillGroup.EnableTargeting(true);
            }

            // Attack waves
            else if (locationName == "L_Convoy_AttackTrigger_1")
            {
                AttackMoveToPoint("G_obj1_Attack_Trigger_1", GetAttackPos(), AttackSupplyTruck);
            }
            else if (locationName == "L_Convoy_AttackTrigger_2")
            {
                // Attack triggers 2 and 4 re-enable detours, which every destination turns off.
                CallAirStrikeOnSupply(AircraftType.HeavyBomber, 15f);
                AttackMoveToPoint("G_obj1_Attack_Trigger_2", GetAttackPos(), AttackSupplyTruck);

                if (!m.isChallangeMode)
                {
                    MissionChatter(Portrait.IT_Commander, "addon4_ax01_cmdr_06");
                }

                convoyDetourEnabled = true;
            }
            else if (locationName == "L_Convoy_AttackTrigger_3")
            {
                AttackMoveToPoint("G_obj1_Attack_Trigger_3", GetAttackPos(), AttackSupplyTruck);

                // The artillery recon is called only if the artillery group still has living
                // units.
                if (!m.isChallangeMode && GetUnitGroup("G_obj1_SecondRefillAction_1").GetActiveUnitCount(true) > 0)
                {
                    AddAirSupport(PlayerId.Player3, AircraftType.Recon);
                    CallAirStrike(AircraftType.Recon, "L_obj1_ArtilleryRecon", PlayerId.Player3);
                }
            }
            else if (locationName == "L_Convoy_AttackTrigger_4")
            {
                CallAirStrikeOnSupply(AircraftType.HeavyBomber, 10f);
                AttackMoveToPoint("G_obj1_Attack_Trigger_4", GetAttackPos(), AttackSupplyTruck);

                convoyDetourEnabled = true;
            }
            else if (locationName == "L_Convoy_AttackTrigger_5")
            {
                // A recon flight aimed 20 units ahead of the truck, inside the forward 120 degree
                // arc.
                CallAirStrikeOnSupply(AircraftType.Recon, 20f, true);
                AttackMoveToPoint("G_obj1_Attack_Trigger_5", GetAttackPos(), AttackSupplyTruck);
            }
        }
        else
        {
            // Units outside the convoy group can only fire the artillery trigger, and only
            // player-one units count.
            switch (locationName)
            {
                case "L_obj1_ArtilleryTrigger":
                    if (unit.state.player == PlayerId.Player1)
                    {
                        DisableLocation(locationName);
                        GetUnitGroup("G_obj1_SecondRefillAction_1").EnableTargeting(true);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Adds a reinforcement minimap warning at the centre of the matching depot infantry once each
    /// rifleman line has finished playing.
    /// </summary>
    public override void OnChatterEnded()
    {
        string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;

        if (chatterCode == "addon4_ax01_rifleman_06")
        {
            SendMinimapWarning(MinimapWarningType.Reinforcement, MissionHelper.GetUnitsCenter(GetUnitGroup("G_player1_supplyDepo_1_Infantry").units));
        }
        else if (chatterCode == "addon4_ax01_rifleman_07")
        {
            SendMinimapWarning(MinimapWarningType.Reinforcement, MissionHelper.GetUnitsCenter(GetUnitGroup("G_player1_supplyDepo_2_Infantry").units));
        }
    }
    #endregion

    /// <summary>
    /// Why a stopped convoy is waiting; HandleConvoyState and CreateStopMarker branch on
    /// NoUnitsNearby, UnitsInCombat and DidNotStartYet.
    /// </summary>
    enum ConvoyStopReason
    {
        None,
        NoUnitsNearby,
        UnitsInCombat,
        DidNotStartYet,
        Other
    }
}
