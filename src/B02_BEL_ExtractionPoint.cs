/*
 * Runs the river crossing objective. It completes when every player unit, or the owner unit
 * carrying it, is inside L_ExitLoc. Meanwhile it drives the cabin events and the discovery of the
 * supply and repair vehicles with their markers. When a Player1 unit enters a location, the entry
 * is dispatched to a per-cabin handler. For cabins 2 to 4, a trigger zone enables that cabin's
 * final trigger and adds its marker, and the final trigger then runs the cabin's payoff.
 * OnChatterEnded passes each finished line to HandleCabinChatters, so several steps happen only
 * after a voice line ends.
 */
using System;
using UnityEngine;
using Kite;
using System.Collections.Generic;

[Serializable]
public class B02_BEL_ExtractionPoint : ObjectiveLogic
{
    B02_BEL m;

    /// <summary>
    /// Slots by purpose: 0 is the exit, 1 to 4 are the cabins, 5 is the north supply vehicle, 6 the
    /// south supply vehicle and 7 the south repair vehicle. Slots stay null until their marker is
    /// added, which is why the death and capture handlers check for null before calling Destroy.
    /// </summary>
    Marker[] objectiveMarkers = new Marker[9];
    bool tigerSmokeChatterTriggered;
    /// <summary>
    /// Latches so each vehicle discovery plays its chatter and adds its markers only once.
    /// </summary>
    bool triggerSouthRepairStation;
    bool triggerNorthSupply;
    /// <summary>
    /// Set when any unit reaches the exit and never cleared, so the regroup warning stays possible
    /// from then on.
    /// </summary>
    bool atLeastOneGotOut;
    /// <summary>
    /// Blocks rescheduling of the regroup warning for 60 seconds after it is scheduled.
    /// </summary>
    bool warningChatterOnHold;

    public override void OnStart()
    {
        m = (B02_BEL)Mission.instance;
        m.crossTheRiver = objective;

        // needed to get-out-of map (each marker the exit zone and cabin 1)
        objectiveMarkers[0] = objective.AddMarker(GetLocation("L_ExitLocMarker").position,
                                                                                              MarkerType.Move,
                                                                                              MarkerSize.Large);

        // Marker 1 points at the first cabin and is removed when the first cabin scene starts.
        objectiveMarkers[1] = objective.AddMarker(GetLocation("L_Cabin1_Marker").position,
                                                                                              MarkerType.Examine,
                                                                                              MarkerSize.Small);
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount == 0)
        {
            // Runs on every qualifying tick. Besides returning the result, it may schedule the
            // regroup chatter.
            if (AreAllPlayerUnitsInTheRightPosition())
            {
                objectiveMarkers[0].Destroy();
                m.OnObjectiveCompleted(objective);
            }

            if (!triggerSouthRepairStation)
            {
                // Seeing either south vehicle reveals both, so markers go into slots 6 and 7
                // together.
                if (m.supplyVehicleSouth.IsVisible(PlayerId.Player1) || m.repairVehicleSouth.IsVisible(PlayerId.Player1))
                {
                    // disables future calls.
                    triggerSouthRepairStation = true;
                    MissionChatter(Portrait.US_AirbSniper, "b02_sniper_01_fr");

                    objectiveMarkers[6] = objective.AddMarker(m.supplyVehicleSouth.ServerPosition, MarkerType.Normal, MarkerSize.Small);
                    objectiveMarkers[7] = objective.AddMarker(m.repairVehicleSouth.ServerPosition, MarkerType.Normal, MarkerSize.Small);

                    DelayCall(3, () =>
                    {
                        // The midpoint is computed three seconds later, using the vehicles'
                        // positions at that time. For example, (10,0) and (30,20) give (20,10).
                        Vec2 avg = (Vec2)((m.supplyVehicleSouth.ServerPosition + m.repairVehicleSouth.ServerPosition) / 2);
                        // sends warning on the middle of these two vehicles.
                        SendMinimapWarning(MinimapWarningType.POI, avg);
                    });
                }
            }

            if (!triggerNorthSupply && m.supplyVehicleNorth.IsVisible(PlayerId.Player1))
            {
                // disables future calls.
                triggerNorthSupply = true;
                MissionChatter(Portrait.US_AirbSniper, "b02_sniper_01_f");

                objectiveMarkers[5] = objective.AddMarker(m.supplyVehicleNorth.ServerPosition,
                                      MarkerType.Normal, MarkerSize.Small);

                DelayCall(3, () =>
                {
                    SendMinimapWarning(MinimapWarningType.POI, m.supplyVehicleNorth.ServerPosition);
                });
            }
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (unit.state.player == PlayerId.Player1)
        {
            // these if logics apply to player1's troops only.
            if (locationName == "L_Cabin1_FinalTrigger")
            {
                // disables this location
                DisableLocation("L_Cabin1_FinalTrigger");

                // The cutscene starts half a second after entry. FirstCabinAlliedSoldiersCutscene
                // disables the trigger again and removes marker 1.
                DelayCall(0.5f, () =>
                {
                    FirstCabinAlliedSoldiersCutscene(unit);
                });
            }
            else if (locationName.Contains("Cabin2TriggerZone"))
            {
                // Any of the three Cabin2 trigger zones lands here. The handler disables all
                // three, so it runs once.
                SecondCabinChatterTrigger();
            }
            else if (locationName == "L_Cabin2_FinalTrigger")
            {
                SecondCabinAmbush();
            }
            else if (locationName.Contains("Cabin3TriggerZone"))
            {
                ThirdCabinChatterTrigger();
            }
            else if (locationName == "L_Cabin3_FinalTrigger")
            {
                ThirdCabinGiveExplosives();
            }
            else if (locationName.Contains("Cabin4TriggerZone"))
            {
                TriggerFourthChatters();
            }
            else if (locationName == "L_Cabin4_FinalTrigger")
            {
                FourthCabinGiveExplosives();
            }
            else if (locationName == "L_TigerSmoke" && unit.prototype.IsInfantry() && !tigerSmokeChatterTriggered)
            {
                tigerSmokeChatterTriggered = false;
                // disables this location
                DisableLocation("L_TigerSmoke");
                // for less chantter trigger
                if (!MonoBehaviourSingleton<MissionHelper>.instance.missionChatterUsed)
                {
                    MissionChatter(Portrait.US_AirbSniper, "b02_sniper_02_et");
                }
            }
        }
    }

    /// <summary>
    /// Plays the first cabin scene. The camera cuts to the cabin, all player units become
    /// invulnerable, and every unit except the entering one is halted while it walks to
    /// L_Cabin1_MoveTo. The cabin allies then appear one by one. The scene ends through
    /// OnChatterEnded: the officer line chosen here leads HandleCabinChatters to leave cutscene
    /// mode and hand the allies to the player.
    /// </summary>
    void FirstCabinAlliedSoldiersCutscene(ServerUnit enteringPlayerUnit)
    {
        m.EnableCameraCutsceneMode();
        Vec2 cabinPos = (Vec2)GetLocation("L_Cabin1_Marker").position;
        float rot = 0;
        float zoom = 0;

        // move camera to the allied soliders
        m.cutsceneCamera.TeleportTo(
            cabinPos,
            zoom,
            rot,
            () =>
        {
            m.cutsceneCamera.ZoomTo(1.0f, 10.0f);
        }
            );

        // make player units invulnerable and stop all but the entering one
        foreach (ServerUnit player in m.playerUnits)
        {
            player.state.isInvulnerable = true;

            if (player != enteringPlayerUnit)
            {
                StopUnit(player);
            }
        }

        DisableLocation("L_Cabin1_FinalTrigger");
        objectiveMarkers[1].Destroy();

        // Only the entering unit walks on; the others were stopped just above.
        MoveToPoint(enteringPlayerUnit, GetLocation("L_Cabin1_MoveTo").position, MoveMode.Normal);

        DelayCall(1.5f, () =>
        {
            UnitGroup allies = GetUnitGroup("G_player1_CabinAllies");

            for (int i = 0; i < allies.units.Count; i++)
            {
                ServerUnit ally = allies.units[i];
                // Activation is staggered one second apart, starting at 0.5 seconds; for example,
                // the third ally (i = 2) appears at 2.5 seconds. Each ally walks 10 units along
                // its facing. The local ally variable gives each closure its own unit.
                DelayCall(0.5f + 1f * i, () =>
                {
                    ally.SetActive(true);
                    UnitCommand cmd = new UnitCommand(UnitCommandType.MoveToPoint);
                    cmd.targetPoint = (Vec2)ally.ServerPosition + ally.ServerYaw.ToDir() * 10f;
                    ally.ExecuteCommand(cmd, true);
                });
            }

            DelayCall(4, () =>
            {
                // move the entering unit and the first two allies together
                List<ServerUnit> units = new List<ServerUnit>();
                units.Add(enteringPlayerUnit);
                // Indexes 0 and 1 require the ally group to hold at least two units.
                units.Add(allies.units[0]);
                units.Add(allies.units[1]);

                m.MovePlayerUnitsInFormation(units, GetLocation("L_Cabin1_MoveTo").position);
                MissionChatter(Portrait.US_AirbSld, "b02_smg_02_fc", 0f, 0f);
                UnitGroup us_help = GetUnitGroup("G_help_1");
                // The line chosen depends on whether G_help_1 still has active units. That choice
                // later decides, in HandleCabinChatters, whether G_help_1 is sent to attack.
                if (us_help.GetActiveUnitCount(true, false) > 0)
                {
                    // there are enemies ahead
                    MissionChatter(Portrait.US_AirbSgt, "b02_officer_03_fc");
                }
                else
                {
                    // there are no enemies ahead
                    MissionChatter(Portrait.US_AirbSgt, "b02_officer_02_fc");
                }
            });
        });

    }

    void SecondCabinAmbush()
    {
        DisableLocation("L_Cabin2_FinalTrigger");

        UnitGroup ambush = GetUnitGroup("G_player2_cabin2_ambush");

        for (int i = 0; i < ambush.units.Count; i++)
        {
            ServerUnit enemy = ambush.units[i];

            // stagged ambush
            DelayCall(1 + 1 * i, () =>
            {
                enemy.SetActive(true);

                // move new units forward on their facing direction.
                UnitCommand cmd = new UnitCommand(UnitCommandType.AttackMoveToPoint);
                cmd.targetPoint = (Vec2)enemy.ServerPosition + enemy.ServerYaw.ToDir() * 10f;
                enemy.ExecuteCommand(cmd, true);
            });
        }

        DisableLocation("L_Cabin3_FinalTrigger");
        objectiveMarkers[2].Destroy();
    }

    void SecondCabinChatterTrigger()
    {
        DisableLocation("L_Cabin2TriggerZone_1");
        DisableLocation("L_Cabin2TriggerZone_2");
        DisableLocation("L_Cabin2TriggerZone_3");

        MissionChatter(Portrait.US_AirbSniper, "b02_sniper_01_sc");
        MissionChatter(Portrait.US_AirbSgt, "b02_officer_01_sc");

        // Enables the second cabin's final trigger and adds marker 2, which SecondCabinAmbush
        // later destroys.
        GetLocation("L_Cabin2_FinalTrigger").activeLocation = true;
        objectiveMarkers[2] = objective.AddMarker(GetLocation("L_Cabin2_Marker").position,
                                                                                              MarkerType.Examine,
                                                                                              MarkerSize.Small);
    }

    void ThirdCabinChatterTrigger()
    {
        DisableLocation("L_Cabin3TriggerZone_1");
        DisableLocation("L_Cabin3TriggerZone_2");
        DisableLocation("L_Cabin3TriggerZone_3");

        MissionChatter(Portrait.US_AirbSniper, "b02_sniper_02_rc");

        GetLocation("L_Cabin3_FinalTrigger").activeLocation = true;

        objectiveMarkers[3] = objective.AddMarker(GetLocation("L_Cabin3_Marker").position,
                                                                                              MarkerType.Examine,
                                                                                              MarkerSize.Small);
    }

    void ThirdCabinGiveExplosives()
    {
        DisableLocation("L_Cabin3_FinalTrigger");

        // Cabins 3 and 4 both play this line. Each time it ends, HandleCabinChatters hands out
        // items again.
        MissionChatter(Portrait.US_AirbMedic, "b02_medic_03_cc");

        DelayCall(2, () =>
        {
            m.PlayMissionSound(0);
        });

        objectiveMarkers[3].Destroy();
    }

    void FourthCabinGiveExplosives()
    {
        DisableLocation("L_Cabin4_FinalTrigger");

        MissionChatter(Portrait.US_AirbMedic, "b02_medic_03_cc");

        DelayCall(2, () =>
        {
            m.PlayMissionSound(0);
        });

        objectiveMarkers[4].Destroy();
    }

    void TriggerFourthChatters()
    {
        DisableLocation("L_Cabin4TriggerZone_1");
        DisableLocation("L_Cabin4TriggerZone_2");
        DisableLocation("L_Cabin4TriggerZone_3");

        MissionChatter(Portrait.US_AirbSniper, "b02_sniper_03_rc");

        GetLocation("L_Cabin4_FinalTrigger").activeLocation = true;
        objectiveMarkers[4] = objective.AddMarker(GetLocation("L_Cabin4_Marker").position,
                                                                                              MarkerType.Examine,
                                                                                              MarkerSize.Small);
    }

    /// <summary>
    /// Every unit is visited even after one is found outside, so atLeastOneGotOut is still
    /// recorded. A unit that has an owner is judged by its ownerUnit's location instead of its own.
    /// </summary>
    bool AreAllPlayerUnitsInTheRightPosition()
    {
        // finishes the objective if all units are in the correct place.
        bool rightPosition = true;
        foreach (ServerUnit unit in m.playerUnits)
        {
            if (unit.HasOwner())
            {
                if (!unit.ownerUnit.IsInLocation("L_ExitLoc"))
                {
                    rightPosition = false;
                }
                else
                {
                    atLeastOneGotOut = true;
                }
            }
            else
            {
                if (!unit.IsInLocation("L_ExitLoc"))
                {
                    rightPosition = false;
                }
                else
                {
                    atLeastOneGotOut = true;
                }
            }
        }

        // Once some units are out but not all, the sergeant's line is scheduled ten seconds later,
        // and rescheduling is blocked for 60 seconds. While the group stays split, the line
        // therefore repeats at most about once a minute.
        if (rightPosition == false && atLeastOneGotOut && !warningChatterOnHold)
        {
            warningChatterOnHold = true;
            DelayCall(10f, () =>
            {
                // if mission is over, don't play this
                if (m.allMenMustSurvive != null)
                {
                    MissionChatter(Portrait.US_AirbSgt, "b02_officer_05_cc");
                }
            });
            // hold for a minute to not call this too often.
            DelayCall(60, () => { warningChatterOnHold = false; });
        }

        return rightPosition;
    }

    /// <summary>
    /// Runs the step that follows a finished voice line, chosen by chatter code. Codes not listed
    /// here do nothing.
    /// </summary>
    void HandleCabinChatters(string chatterCode)
    {
        if (chatterCode == "b02_officer_01_sc")
        {
            // flare for going inside the cabin2
            SendMinimapWarning(MinimapWarningType.POI, GetUnitByName("cabin2").ServerPosition);
        }
        else if (chatterCode == "b02_officer_02_fc" || chatterCode == "b02_officer_03_fc")
        {
            // After 1.5 seconds the player units lose invulnerability, and the cabin allies are
            // moved to Player1 and appended to m.playerUnits. From then on they count for the exit
            // check and for the survival objective.
            m.DisableCameraCutsceneMode();

            DelayCall(1.5f, () =>
            {
                foreach (var unit in m.playerUnits)
                {
                    unit.state.isInvulnerable = false;
                }

                // sets alies to player1
                SetPlayerForUnitGroup("G_player1_CabinAllies", PlayerId.Player1);

                // add the cabin allies to player1's units
                m.playerUnits.AddRange(GetUnitGroup("G_player1_CabinAllies").units);

                // when officer calls to attack the enemy
                if (chatterCode == "b02_officer_03_fc")
                {
                    // Sent only when the officer line for remaining enemies was chosen in the
                    // first cabin scene.
                    AttackMoveToLocation("G_help_1", "L_Cabin1_AttackMoveTo");
                    // flare for the attack move group
                    SendMinimapWarning(MinimapWarningType.Normal, MissionHelper.GetUnitsCenter("G_help_1"));
                }
            });
        }
        else if (chatterCode == "b02_sniper_02_rc")
        {
            // flare for going inside the cabin3
            SendMinimapWarning(MinimapWarningType.POI, GetUnitByName("cabin3").ServerPosition);
        }
        else if (chatterCode == "b02_medic_03_cc")
        {
            // updates blowup warehouse alert
            if (m.blowUpWarehouse != null)
            {
                // Changes the warehouse objective's text only while m.blowUpWarehouse is set.
                UpdateObjectiveText(m.blowUpWarehouse, "b02_10");
            }

            // Merges the player units, the prisoners and the cabin allies into a set. A unit found
            // in more than one source, such as allies already added to m.playerUnits, gets items
            // only once per handout.
            HashSet<ServerUnit> cabinCrew = new HashSet<ServerUnit>(m.playerUnits);
            foreach (ServerUnit s1 in GetUnitGroup("G_player1_AlliedPrisoners").units)
            {
                cabinCrew.Add(s1);
            }

            foreach (ServerUnit s2 in GetUnitGroup("G_player1_CabinAllies").units)
            {
                cabinCrew.Add(s2);
            }
            // Each matching unit gets 3 of each listed item; for example, a sniper gains 3 smoke
            // grenades and 3 TNT, while a medic gets only 3 mines. Subtypes not listed get
            // nothing.
            int baseNumber = 3;
            foreach (ServerUnit s in cabinCrew)
            {
                // gives additional items
                if (s.prototype.subtype == Subtype.Medic)
                {
                    s.state.resources.mine += baseNumber;
                }
                else if (s.prototype.subtype == Subtype.Sniper)
                {
                    s.state.resources.smokeGrenade += baseNumber;
                    s.state.resources.tnt += baseNumber;
                }
                else if (s.prototype.subtype == Subtype.Officer)
                {
                    s.state.resources.smokeGrenade += baseNumber;
                    s.state.resources.mine += baseNumber;
                }
                else if (s.prototype.subtype == Subtype.SMG)
                {
                    s.state.resources.smokeGrenade += baseNumber;
                    s.state.resources.mine += baseNumber;
                }
            }
        }
        else if (chatterCode == "b02_sniper_03_rc")
        {
            // flare for going inside the cabin4
            SendMinimapWarning(MinimapWarningType.POI, GetUnitByName("cabin4").ServerPosition);
        }
    }

    public override void OnUnitDied(ServerUnit unit)
    {
        // Losing the south repair vehicle removes its marker and fails the repair objective, if
        // m.repairTank is set.
        if (unit == m.repairVehicleSouth)
        {
            //if objetive repair tank failed, and repairvehicle is dead
            if (objectiveMarkers[7] != null)
            {
                objectiveMarkers[7].Destroy();
            }

            if (m.repairTank != null)
            {
                m.OnObjectiveFailed(m.repairTank);
            }
        }
        else if (unit == m.supplyVehicleNorth)
        {
            if (objectiveMarkers[5] != null)
            {
                objectiveMarkers[5].Destroy();
            }
        }
        else if (unit == m.supplyVehicleSouth)
        {
            if (objectiveMarkers[6] != null)
            {
                objectiveMarkers[6].Destroy();
            }
        }
    }

    public override void OnUnitCapturedUnit(ServerUnit capturer, ServerUnit captured)
    {
        // Only Player1 captures count. Capturing a vehicle clears its marker, and capturing the
        // repair vehicle also sets m.repairVehcileFound and switches the repair objective text to
        // b02_03.
        if (capturer.state.player == PlayerId.Player1)
        {
            if (captured == m.supplyVehicleNorth)
            {
                // handles objective on the map directions
                if (objectiveMarkers[5] != null)
                {
                    objectiveMarkers[5].Destroy();
                }
            }
            else if (captured == m.supplyVehicleSouth)
            {
                // handles objective on the map directions
                if (objectiveMarkers[6] != null)
                {
                    objectiveMarkers[6].Destroy();
                }
            }
            else if (captured == m.repairVehicleSouth)
            {
                // handles objective on the map directions
                m.repairVehcileFound = true;

                if (m.repairTank != null)
                {
                    m.UpdateObjectiveText(m.repairTank, "b02_03");
                }

                if (objectiveMarkers[7] != null)
                {
                    objectiveMarkers[7].Destroy();
                }
            }
        }
    }

    public override void OnChatterEnded()
    {
        // Every finished line is forwarded here; this is how the cabin chain continues after each
        // voice line.
        string chatterName = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
        HandleCabinChatters(chatterName);
    }
}
