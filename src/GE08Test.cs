/*
 * Drives an automated play-through of a mission for Player1 by reacting to game events. Objective
 * creation sets objState, and the reinforcement, capture and marker-destroyed handlers branch on
 * that state to issue move, search, supply and load orders. Arriving units are sorted into the
 * shared TestControlGroup fields, which later steps read and reassign, so the order in which
 * handlers fire decides which units a step commands. Long sequences are chained through completion
 * lambdas and DelayCall, and flags such as obj1LeftMarkerDestroyed are checked inside those
 * continuations to skip searching villages already cleared. OnServerStart must create the groups
 * before any handler touches them.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Every handler override below is keyed on objState, so the same event, such as a reinforcement
/// arriving or a marker being destroyed, leads to different orders depending on which objective was
/// created last.
/// </summary>
public class GE08Test : MissionTest
{
    #region fields
    //control groups
    private TestControlGroup player1WestAllCombatVehicles;
    private TestControlGroup player1WestSPArtillery;
    private TestControlGroup player1WestTanks;
    private TestControlGroup player1WestInfantry;
    private TestControlGroup player1WestAll;

    private TestControlGroup player1EastAllCombatVehicles;
    private TestControlGroup player1EastSPArtillery;
    private TestControlGroup player1EastTanks;
    private TestControlGroup player1EastInfantry;
    private TestControlGroup player1EastAll;
    
    private TestControlGroup player1AllCombatVehicles;
    private TestControlGroup player1SPArtillery;
    private TestControlGroup player1Tanks;
    private TestControlGroup player1Infantry;
    private TestControlGroup player1All;
    /// <summary>
    /// Shared by every reinforcement wave and by OnUnitCapturedUnit and never cleared, so it builds
    /// up trucks over the whole run. Each supply operation loop iterates over all of it.
    /// </summary>
    private TestControlGroup player1Supply;

    //objective 1
    private bool obj1LeftMarkerDestroyed;
    /// <summary>
    /// Together with the flag above, this is set by OnMarkerDestroyed while objState is Objective1.
    /// The movement continuations read both flags to skip searching a village whose marker is
    /// already gone.
    /// </summary>
    private bool obj1RightMarkerDestroyed;

    //objective 4
    private bool obj4LeftMarkerDestroyed;
    /// <summary>
    /// Together with the flag above, this is set by OnMarkerDestroyed in the Objective4 state. The
    /// right flag also gates the search after the attack on moveTo_14.
    /// </summary>
    private bool obj4RightMarkerDestroyed;

    //objective 3
    private int playerGroupsArrivedAtMeeting;

    //objective 5
    private bool obj5leftHouseCaptured;
    /// <summary>
    /// Together with the flag above, this ends the matching retry loop in CaptureLeftHouse_Obj5 or
    /// CaptureRightHouse_Obj5 once OnUnitCapturedUnit logs the capture.
    /// </summary>
    private bool obj5rightHouseCaptured;

    /// <summary>
    /// Only OnObjectiveCreated changes this. Until then it holds Start, the enum's zero value.
    /// </summary>
    private ObjectiveState objState;
    #endregion

    #region prototypes
    /// <summary>
    /// Compared by reference against unit.prototype to recognise supply trucks. The three vehicle
    /// prototypes below are the grenade targets passed to AddGrenadeTargetPrototype. None of these
    /// four fields is assigned in this class.
    /// </summary>
    public UnitPrototype usSupply;
    public UnitPrototype usJackson;
    public UnitPrototype usPershing;
    public UnitPrototype usSherman;
    #endregion

    #region methods
    /// <summary>
    /// Creates the control groups before any event handler can add units to them.
    /// </summary>
    protected override void OnServerStart()
    {
        InitUnitLists();
    }

    /// <summary>
    /// Every group starts empty. Units enter only through SeparateUnitsToControlGroups,
    /// OnUnitCapturedUnit, the parity split in the Objective6/7 branch and the Objective10 regroup.
    /// </summary>
    void InitUnitLists()
    {
        //player 1 west
        player1WestAllCombatVehicles = CreateTestControlGroup();
        player1WestSPArtillery = CreateTestControlGroup();
        player1WestTanks = CreateTestControlGroup();
        player1WestInfantry = CreateTestControlGroup();
        player1WestAll = CreateTestControlGroup();

        //player 1 east
        player1EastAllCombatVehicles = CreateTestControlGroup();
        player1EastSPArtillery = CreateTestControlGroup();
        player1EastTanks = CreateTestControlGroup();
        player1EastInfantry = CreateTestControlGroup();
        player1EastAll = CreateTestControlGroup();

        player1AllCombatVehicles = CreateTestControlGroup();
        player1SPArtillery = CreateTestControlGroup();
        player1Tanks = CreateTestControlGroup();
        player1Infantry = CreateTestControlGroup();
        player1All = CreateTestControlGroup();
        player1Supply = CreateTestControlGroup();
    }

    /// <summary>
    /// Scans all active units and keeps those that are abandoned, alive, of the usSupply prototype,
    /// inside the location and visible to Player1. An empty list means no such truck was found
    /// there.
    /// </summary>
    List<ServerUnit> GetAbandonedSuppliesOnLocation(Location location)
    {
        List<ServerUnit> supplies = new List<ServerUnit>();
        foreach (ServerUnit unit in GameLogic.instance.activeServerUnits)
        {
            // Every condition must hold. For example, a visible abandoned truck with fuel 0 and
            // ammo 5 qualifies, while one with fuel 0 and ammo 0 is left out.
            if (unit.IsAbandoned() && unit.IsAlive() && unit.prototype == usSupply && location.IsInLocation(unit.ServerPosition) &&
                unit.IsVisible(PlayerId.Player1) && (unit.state.resources.supply.fuel > 0 || unit.state.resources.supply.ammo > 0))
            {
                supplies.Add(unit);
            }
        }

        return supplies;
    }

    /// <summary>
    /// For each supply in turn, issues a LoadUnit order from the first eligible infantry unit not
    /// yet used. alreadyGone makes each candidate crew at most one supply. With three supplies and
    /// two eligible candidates, the third supply gets no order.
    /// </summary>
    void OccupyAbandonedSupplies(List<ServerUnit> crewCandidates, List<ServerUnit> abandonedSupplies)
    {
        List<ServerUnit> alreadyGone = new List<ServerUnit>();

        foreach (ServerUnit supply in abandonedSupplies)
        {
            foreach (ServerUnit crewCandidate in crewCandidates)
            {
                // Medics, Panzerschreck units, neutral, dead or destroyed units, non-infantry and
                // units already sent are never chosen.
                if (crewCandidate.prototype.subtype == Subtype.Medic || crewCandidate.prototype.subtype == Subtype.Panzerschreck 
                    || crewCandidate.IsNeutral() || crewCandidate.isDead || crewCandidate.isDestroyed 
                    || !crewCandidate.IsInfantry() || alreadyGone.Contains(crewCandidate))
                {
                    continue;
                }

                UnitCommand loadUnit = new UnitCommand(UnitCommandType.LoadUnit);
                loadUnit.targetUnit = supply;
                AddTestCommand(crewCandidate, loadUnit);
                alreadyGone.Add(crewCandidate);

                // Stopping at the first match gives each supply exactly one crew order.
                break;
            }
        }
    }

    /// <summary>
    /// Attack-moves all infantry to moveTo_23, then sends the first live, non-neutral infantry unit
    /// to load into the named house. After a delay of 50 it calls itself again unless
    /// OnUnitCapturedUnit has set obj5leftHouseCaptured, so the attempt repeats until the capture
    /// is logged.
    /// </summary>
    void CaptureLeftHouse_Obj5()
    {
        AttackMoveToPoint(player1Infantry.units, GetLocation("L_autoTest_moveTo_23").position, false, null, a =>
        {
            foreach (ServerUnit unit in player1Infantry.units)
            {
                if (unit.isDead || unit.IsNeutral())
                {
                    continue;
                }

                UnitCommand loadUnit = new UnitCommand(UnitCommandType.LoadUnit);
                loadUnit.targetUnit = GetUnitByName("FrenchHouse02B_obj4_observation");
                AddTestCommand(unit, loadUnit);
                // Only one unit is sent per attempt.
                break;
            }

            DelayCall(50, delegate
            {
                if (!obj5leftHouseCaptured)
                {
                    CaptureLeftHouse_Obj5();
                }
            });
        });
    }

    /// <summary>
    /// Same retry loop as CaptureLeftHouse_Obj5, aimed at moveTo_24 and the other house. It starts
    /// from OnUnitCapturedUnit once the left house is captured, so the houses are taken one after
    /// the other.
    /// </summary>
    void CaptureRightHouse_Obj5()
    {
        AttackMoveToPoint(player1Infantry.units, GetLocation("L_autoTest_moveTo_24").position, false, null, a =>
        {
            foreach (ServerUnit unit in player1Infantry.units)
            {
                if (unit.isDead || unit.IsNeutral())
                {
                    continue;
                }

                UnitCommand loadUnit = new UnitCommand(UnitCommandType.LoadUnit);
                loadUnit.targetUnit = GetUnitByName("FrenchHouse03Row_obj4_observation");
                AddTestCommand(unit, loadUnit);
                break;
            }

            DelayCall(50, delegate
            {
                if (!obj5rightHouseCaptured)
                {
                    CaptureRightHouse_Obj5();
                }
            });
        });
    }
    #endregion

    #region log event handlers
    /// <summary>
    /// Any captured usSupply joins player1Supply in every state, so later supply operations also
    /// use trucks taken over during the run.
    /// </summary>
    internal override void OnUnitCapturedUnit(ServerUnit capturer, ServerUnit captured)
    {
        if (captured.prototype == usSupply)
        {
            player1Supply.AddUnits(captured);
        }

        //objective 5
        if (objState == ObjectiveState.Objective5)
        {
            // Capturing the left house sets its flag, which ends the left retry loop, and starts
            // the right-house loop. Capturing the right house only sets its flag.
            if (captured.name == "FrenchHouse02B_obj4_observation")
            {
                obj5leftHouseCaptured = true;
                CaptureRightHouse_Obj5();
            }
            else if (captured.name == "FrenchHouse03Row_obj4_observation")
            {
                obj5rightHouseCaptured = true;
            }
        }
    }

    /// <summary>
    /// Adds each kind of unit from the list to its matching group and skips any group passed as
    /// null. Infantry are also registered with AddMedkitUsers. The all-combat group receives the
    /// vehicles selected by the boolean flags given to GetCombatVehiclesFromList, plus all the
    /// infantry.
    /// </summary>
    void SeparateUnitsToControlGroups(List<ServerUnit> reinforcementUnits, TestControlGroup infantryGroup = null, TestControlGroup combatVehicleGroup = null
        ,TestControlGroup tankGroup = null, TestControlGroup spArtilleryGroup = null
        ,TestControlGroup supplyGroup = null, TestControlGroup allCombatGroup = null)
    {
        if (infantryGroup != null)
        {
            infantryGroup.AddUnits(GetInfantryFromList(reinforcementUnits));
            AddMedkitUsers(GetInfantryFromList(reinforcementUnits));
        }

        if (combatVehicleGroup != null)
        {
            combatVehicleGroup.AddUnits(GetCombatVehiclesFromList(reinforcementUnits));
        }

        if (tankGroup != null)
        {
            tankGroup.AddUnits(GetTanksFromList(reinforcementUnits));
        }

        if (spArtilleryGroup != null)
        {
            spArtilleryGroup.AddUnits(GetSPArtilleryFromList(reinforcementUnits));
        }

        if (supplyGroup != null)
        {
            supplyGroup.AddUnits(GetSupportFromList(reinforcementUnits));
        }

        if (allCombatGroup != null)
        {
            allCombatGroup.AddUnits(GetCombatVehiclesFromList(reinforcementUnits, true, true, true, true, false, false));
            allCombatGroup.AddUnits(GetInfantryFromList(reinforcementUnits));
        }
    }

    /// <summary>
    /// Handles a reinforcement group arriving for the player. The branch taken depends on objState.
    /// In each branch, grouping and orders run one frame or a short delay after the unload orders
    /// have been issued.
    /// </summary>
    internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
    {
        //main reinforcements
        if (objState == ObjectiveState.Start)
        {
            // In the Start state, the two named groups are the starting forces. G_player1_Core
            // fills the West groups and G_Player1_East fills the East groups.
            if(reinforcementGroup.name == "G_player1_Core")
            {
                UnloadPassengers(reinforcementGroup.units);
                OpenHatches(reinforcementGroup.units);

                // Grouping waits one frame after the unload and hatch orders.
                DelayCallNextFrame(delegate
                {
                    SeparateUnitsToControlGroups(reinforcementGroup.units, player1WestInfantry, player1WestAllCombatVehicles,
                        player1WestTanks, player1WestSPArtillery, player1Supply, player1WestAll);

                    // The chain runs in this order: the West force goes to moveTo_0; its medium
                    // tanks and infantry go out to moveTo_7 and back to moveTo_0; then the full
                    // West force attack-moves to moveTo_1 and the East force to moveTo_3. At each
                    // arrival, the village is searched only if its Objective1 marker is still
                    // standing.
                    AttackMoveToPointWithFormation(player1WestAll.units, GetLocation("L_autoTest_moveTo_0"), 4, false, null, movingUpProtoTanks =>
                    {
                        // tmg is a snapshot taken at this point, so units added to player1WestAll
                        // later are not in it.
                        List<ServerUnit> tmg = new List<ServerUnit>(player1WestAll.units.Where(u => u.prototype.subtype == Subtype.MediumTank || u.IsInfantry()).ToList());
                        AttackMoveToPoint(tmg, GetLocation("L_autoTest_moveTo_7").position, false, null, back =>
                        {
                            MoveToPointWithFormation(tmg, GetLocation("L_autoTest_moveTo_0"), 6, false, null, moveToFontline =>
                            {
                                AttackMoveToPoint(player1WestAll.units, GetLocation("L_autoTest_moveTo_1").position, false, null, westgroup =>
                                {
                                    if (!obj1LeftMarkerDestroyed)
                                    {
                                        SearchOnLocation(player1WestInfantry.units, GetLocation("L_autoTest_searchOnLocation_0"));
                                    }
                                }, 0.0f);
                            } );

                            // The East advance is started from the same continuation as the West
                            // return move, so it does not wait for the West force to reach
                            // moveTo_0.
                            AttackMoveToPoint(player1EastAll.units, GetLocation("L_autoTest_moveTo_3").position, false, null, eastgroup =>
                            {
                                if (!obj1RightMarkerDestroyed)
                                {
                                    SearchOnLocation(player1EastInfantry.units, GetLocation("L_autoTest_searchOnLocation_1"));
                                }
                            }, 0.0f);
                        }, 20.0f);
                    });
                });
            }
            else if(reinforcementGroup.name == "G_Player1_East")
            {
                UnloadPassengers(reinforcementGroup.units);
                OpenHatches(reinforcementGroup.units);
                DelayCallNextFrame(delegate
                {
                    SeparateUnitsToControlGroups(reinforcementGroup.units, player1EastInfantry, player1EastAllCombatVehicles,
                        player1EastTanks, player1EastSPArtillery, player1Supply, player1EastAll);

                    // The East force only gathers at moveTo_2 here. Its advance is issued from the
                    // Core chain above.
                    AttackMoveToPointWithFormation(player1EastAll.units, GetLocation("L_autoTest_moveTo_2"), 4);
                });
            }
        }
        //end of main reinforcements
        else if(objState == ObjectiveState.Objective2)
        {
            // A copy, so crew units can be appended without touching the group's own list.
            List<ServerUnit> actualReinforcement = new List<ServerUnit>(reinforcementGroup.units);

            // Units with a slave unit get an UnTow order first. Crew are gathered one frame later.
            for (int i = actualReinforcement.Count - 1; i >= 0; i--)
            {
                ServerUnit reinfTransporter = actualReinforcement[i];
                if (reinfTransporter.HasSlaveUnit())
                {
                    UnitCommand untow = new UnitCommand(UnitCommandType.UnTow);
                    AddTestCommand(reinfTransporter, untow);
                }
            }

            DelayCallNextFrame(delegate
            {
                // Iterating backward from the original last index means the crew appended by
                // AddRange are never visited themselves. For a list of 3 with a transporter at
                // index 1 carrying 2 crew, indices 2, 1 and 0 are checked and the list ends with 5
                // entries.
                for (int i = actualReinforcement.Count - 1; i >= 0; i--)
                {
                    ServerUnit transport = actualReinforcement[i];

                    if (transport.prototype.subtype == Subtype.Transporter || transport.prototype.subtype == Subtype.TowedArtillery)
                    {
                        if(transport.crewManager.units.Count > 0)
                        {
                            actualReinforcement.AddRange(transport.crewManager.units);
                        }
                    }
                }

                UnloadPassengers(actualReinforcement);
                OpenHatches(actualReinforcement);

                // After a delay of 1, every transporter or towed artillery piece is told to unload
                // all units. After a further delay of 1, the list, crew included, is sorted into
                // the West groups.
                DelayCall(1, delegate
                {
                    foreach (ServerUnit transport in actualReinforcement)
                    {
                        if (transport.prototype.subtype == Subtype.Transporter || transport.prototype.subtype == Subtype.TowedArtillery)
                        {
                            AddTestCommand(transport, new UnitCommand(UnitCommandType.UnloadAllUnit));
                        }
                    }

                    DelayCall(1, delegate
                    {
                        SeparateUnitsToControlGroups(actualReinforcement, player1WestInfantry, player1WestAllCombatVehicles,
                            player1WestTanks, player1WestSPArtillery, player1Supply, player1WestAll);

                        // Each truck in player1Supply gets its own operation serving the West
                        // tanks, including trucks gathered earlier in the run.
                        foreach (ServerUnit supply in player1Supply.units)
                        {
                            StartSupplyOperation(player1WestTanks.units, new List<ServerUnit> { supply }, true, true, 0.1f, 0.4f, 0.3f, 0.5f);
                        }

                        // After a delay of 60, supply stops and the West force heads for moveTo_5
                        // with OnGroupArrivedAtMeetingPoint as its completion callback, while the
                        // trucks go to moveTo_6.
                        DelayCall(60, delegate
                        {
                            StopAllSupplyOperations();
                            AttackMoveToPointWithFormation(player1WestAll.units, GetLocation("L_autoTest_moveTo_5"), 4, false, null, OnGroupArrivedAtMeetingPoint);
                            MoveToPoint(player1Supply.units, GetLocation("L_autoTest_moveTo_6").position, false);
                        });
                    });
                });
            });
        }
        //objective 4
        else if(objState == ObjectiveState.Objective4)
        {
            // Objective4 wave: transporter crews are appended using the same backward loop, so
            // appended units are not rescanned. Everything is then unloaded, and after two delays
            // of 1 the whole list moves to moveTo_16 before being sorted into the merged groups.
            List<ServerUnit> actualReinforcement = new List<ServerUnit>(reinforcementGroup.units);
            for (int i = actualReinforcement.Count - 1; i >= 0; i--)
            {
                ServerUnit transporter = actualReinforcement[i];
                if (transporter.prototype.subtype != Subtype.Transporter)
                {
                    continue;
                }

                actualReinforcement.AddRange(transporter.crewManager.units);
            }

            UnloadPassengers(actualReinforcement);
            OpenHatches(actualReinforcement);

            DelayCall(1, delegate
            {
                UnloadCrewFromTransporters(actualReinforcement);

                DelayCall(1, delegate
                {
                    MoveToPoint(actualReinforcement, GetLocation("L_autoTest_moveTo_16").position, false, null, moved =>
                    {
                        SeparateUnitsToControlGroups(actualReinforcement, player1Infantry, player1AllCombatVehicles,
                            player1Tanks, player1SPArtillery, player1Supply, player1All);

                        MoveToPoint(player1Supply.units, GetLocation("L_autoTest_moveTo_16").position, false);

                        // At moveTo_13, supply runs for a delay of 180. Infantry are then given
                        // grenades aimed at the three vehicle prototypes, and the whole force
                        // attack-moves to moveTo_14, searching searchOnLocation_4 only if the
                        // right Objective4 marker still stands.
                        AttackMoveToPointWithFormation(player1All.units, GetLocation("L_autoTest_moveTo_13"), 6, false, null, arrivedToVeleage =>
                        {
                            foreach(ServerUnit supply in player1Supply.units)
                            {
                                StartSupplyOperation(player1AllCombatVehicles.units, new List<ServerUnit> { supply }, true, true, 0.3f, 0.7f, 0.5f, 0.8f);
                            }

                            DelayCall(180, delegate
                            {
                                StopAllSupplyOperations();
                                AddGrenadiers(player1Infantry.units);
                                //infantry equip grenade
                                AddGrenadeTargetPrototype(new List<UnitPrototype> { usJackson, usPershing, usSherman });
                                AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_14").position, false, null, mmgui =>
                                {
                                    if (!obj4RightMarkerDestroyed)
                                    {
                                        SearchOnLocation(player1Infantry.units, GetLocation("L_autoTest_searchOnLocation_4"));
                                    }
                                }, 0.0f);
                            });
                        }, 30);
                    });
                });
            });            
        }
        //Objective 6, Objective 7
        else if(objState == ObjectiveState.Objective6 || objState == ObjectiveState.Objective7)
        {
            // The infantry already present are sent ahead to moveTo_22 before the new wave is
            // processed.
            MoveToPoint(player1Infantry.units, GetLocation("L_autoTest_moveTo_22").position, false);

            List<ServerUnit> actualReinforcement = new List<ServerUnit>(reinforcementGroup.units);
            for (int i = actualReinforcement.Count - 1; i >= 0; i--)
            {
                ServerUnit transporter = actualReinforcement[i];
                if (transporter.prototype.subtype != Subtype.Transporter)
                {
                    continue;
                }

                actualReinforcement.AddRange(transporter.crewManager.units);
            }
            UnloadPassengers(actualReinforcement);

            DelayCall(1, delegate
            {               
                UnloadCrewFromTransporters(actualReinforcement);

                DelayCall(1, delegate
                {
                    MoveToPoint(actualReinforcement, GetLocation("L_autoTest_moveTo_25").position, false, null, finalReinf =>
                    {
                        SeparateUnitsToControlGroups(actualReinforcement, player1Infantry, player1AllCombatVehicles,
                            player1Tanks, player1SPArtillery, player1Supply, player1All);

                        // West and East are rebuilt from the merged groups. The old members are
                        // cleared first, so earlier West/East assignments do not carry over.
                        player1WestAll.ClearUnits();
                        player1EastAll.ClearUnits();

                        // Even indices go West and odd indices go East. With 5 vehicles, indices
                        // 0, 2 and 4 go West and 1 and 3 go East. The infantry loop below splits
                        // its own list the same way, independently.
                        for(int i = 0; i < player1AllCombatVehicles.units.Count; i++)
                        {
                            ServerUnit allCombatUnit = player1AllCombatVehicles.units[i];
                            if(i % 2 == 0)
                            {
                                player1WestAll.AddUnits(allCombatUnit);
                            }
                            else
                            {
                                player1EastAll.AddUnits(allCombatUnit);
                            }
                        }

                        for (int i = 0; i < player1Infantry.units.Count; i++)
                        {
                            ServerUnit infantryUnit = player1Infantry.units[i];
                            if (i % 2 == 0)
                            {
                                player1WestAll.AddUnits(infantryUnit);
                            }
                            else
                            {
                                player1EastAll.AddUnits(infantryUnit);
                            }
                        }

                        MoveToPointWithFormation(player1WestAll.units, GetLocation("L_autoTest_moveTo_18"), 6);
                        MoveToPointWithFormation(player1EastAll.units, GetLocation("L_autoTest_moveTo_17"), 6);

                        // Supply for all combat vehicles starts only in this callback, after the
                        // trucks reach moveTo_25.
                        MoveToPoint(player1Supply.units, GetLocation("L_autoTest_moveTo_25").position, false, null, suppliesAtBase =>
                        {
                            foreach (ServerUnit supply in player1Supply.units)
                            {
                                StartSupplyOperation(player1AllCombatVehicles.units, new List<ServerUnit> { supply }, true, true, 0.4f, 0.8f, 0.4f, 0.8f);
                            }
                        }, 60.0f);
                    });
                });
            });
        }
        //objective 9
        else if(objState == ObjectiveState.Objective9)
        {
            // Objective9 wave: units are unloaded right away, and the passengers riding in
            // transporters are added to the list so they join the attack on moveTo_10 after a
            // delay of 1.
            List<ServerUnit> actualReinforcement = new List<ServerUnit>(reinforcementGroup.units);

            UnloadPassengers(actualReinforcement);
            OpenHatches(actualReinforcement);

            for (int i = actualReinforcement.Count - 1; i >= 0; i--)
            {
                ServerUnit truck = actualReinforcement[i];
                // Only transporters that report passengers contribute units.
                if(truck.prototype.subtype != Subtype.Transporter || !truck.crewManager.HasPassengers())
                {
                    continue;
                }

                // Entries from index GetCrewNumber() to the end are added. With a crew number of 2
                // and 5 units, indices 2, 3 and 4 join the attack while 0 and 1 stay with the
                // truck. The appended entries lie past the outer loop's starting index, so they
                // are not revisited.
                for(int j = truck.GetCrewNumber(); j <= truck.crewManager.units.Count - 1; j++)
                {
                    ServerUnit crew = truck.crewManager.units[j];
                    actualReinforcement.Add(crew);
                }
            }

            DelayCall(1, delegate
            {
                AttackMoveToPoint(actualReinforcement, GetLocation("L_autoTest_moveTo_10").position, false);
            });           
        }
    }

    /// <summary>
    /// Completion callback for both the East move started at Objective2 creation and the West move
    /// from the Objective2 wave. Only the second call merges both forces into the unprefixed
    /// groups. Every call, including the first, starts the infantry chain below using
    /// player1Infantry as it is at that moment.
    /// </summary>
    void OnGroupArrivedAtMeetingPoint(UnitGroup unitgroup)
    {
        playerGroupsArrivedAtMeeting++;
        if(playerGroupsArrivedAtMeeting == 2)
        {
            List<ServerUnit> reinforcement = new List<ServerUnit>(player1EastAll.units);
            reinforcement.AddRange(player1WestAll.units);
            SeparateUnitsToControlGroups(reinforcement, player1Infantry, player1AllCombatVehicles,
                        player1Tanks, player1SPArtillery, player1Supply, player1All);
        }

        // The chain runs moveTo_8, then moveTo_9, then a search of searchOnLocation_2. After 30,
        // the abandoned trucks there are crewed. After 20 more, the infantry pull back to moveTo_8
        // and the trucks resupply at moveTo_6. After 160, supply stops and the infantry push
        // through moveTo_10, 16, 11 and 12 to search searchOnLocation_3.
        AttackMoveToPoint(player1Infantry.units, GetLocation("L_autoTest_moveTo_8").position, false, null, aux =>
        {
            AttackMoveToPoint(player1Infantry.units, GetLocation("L_autoTest_moveTo_9").position, false, null, a =>
        {
            SearchOnLocation(player1Infantry.units, GetLocation("L_autoTest_searchOnLocation_2"));

            DelayCall(30, delegate
            {
                // The trucks are looked up at this moment, so only those visible to Player1 after
                // the search are counted.
                OccupyAbandonedSupplies(player1Infantry.units, GetAbandonedSuppliesOnLocation(GetLocation("L_autoTest_searchOnLocation_2")));
                DelayCall(20, delegate
                {
                    AttackMoveToPoint(player1Infantry.units, GetLocation("L_autoTest_moveTo_8").position);
                    MoveToPoint(player1Supply.units, GetLocation("L_autoTest_moveTo_6").position, false, null, suppliesAtMeeting =>
                    {
                        foreach(ServerUnit supply in player1Supply.units)
                        {
                            StartSupplyOperation(player1AllCombatVehicles.units, new List<ServerUnit> { supply }, true, true, 0.2f, 0.6f, 0.4f, 0.8f);
                        }
                    }, 30.0f);

                    DelayCall(160, delegate
                    {
                        StopAllSupplyOperations();

                        AttackMoveToPoint(player1Infantry.units, GetLocation("L_autoTest_moveTo_10").position, false, null, villageAtScreenLeft =>
                        {
                            // Mines visible in range are attacked first. Grenades are enabled
                            // after a delay of 10.
                            AttackVisibleMinesInRange(player1Infantry.units);
                            DelayCall(10, delegate
                            {
                                AddGrenadiers(player1Infantry.units);
                                //infantry equip grenade
                                AddGrenadeTargetPrototype(new List<UnitPrototype> { usJackson, usPershing, usSherman });
                                AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_16").position, false, null, e =>
                            {
                                AttackMoveToPointWithFormation(player1Infantry.units, GetLocation("L_autoTest_moveTo_11"), 6, false, null, b =>
                                {
                                    AttackMoveToPoint(player1Infantry.units, GetLocation("L_autoTest_moveTo_12").position, false, null, c =>
                                    {
                                        SearchOnLocation(player1Infantry.units, GetLocation("L_autoTest_searchOnLocation_3"));
                                    }, 10.0f);
                                }, 10.0f);
                            }, 0.0f);
                            });
                        }, 0.0f);
                    });
                });
            });
        }, 30.0f);
        }, 30.0f);
    }

    /// <summary>
    /// Records which marker was destroyed by testing which objective location contains its
    /// position. Markers outside the listed locations, or destroyed in other states, change
    /// nothing.
    /// </summary>
    internal override void OnMarkerDestroyed(Marker marker)
    {
        //objective 1
        if (objState == ObjectiveState.Objective1)
        {
            if (GetLocation("L_Village1_Obj1").IsInLocation(marker.position))
            {
                obj1LeftMarkerDestroyed = true;
            }
            else if (GetLocation("L_Village2_Obj1").IsInLocation(marker.position))
            {
                obj1RightMarkerDestroyed = true;
            }
        }
        //objective 4
        else if(objState == ObjectiveState.Objective4)
        {
            if (GetLocation("L_Obj4_village_right").IsInLocation(marker.position))
            {
                // Destroying the right Objective4 marker also sends infantry and vehicles to
                // moveTo_15. The infantry then search the left village unless its marker has
                // already fallen.
                obj4RightMarkerDestroyed = true;

                AttackMoveToPoint(player1Infantry.units, GetLocation("L_autoTest_moveTo_15").position, false, null, a =>
                {
                    if (!obj4LeftMarkerDestroyed)
                    {
                        SearchOnLocation(player1Infantry.units, GetLocation("L_autoTest_searchOnLocation_5"));
                    }
                },0f);
                MoveToPoint(player1AllCombatVehicles.units, GetLocation("L_autoTest_moveTo_15").position);
              
            }
            else if (GetLocation("L_Obj4_village_left").IsInLocation(marker.position))
            {
                obj4LeftMarkerDestroyed = true;
            }
        }
    }

    /// <summary>
    /// Identifies the objective by the runtime type name of its logic object, switches objState and
    /// issues that objective's opening orders. A name not in the list leaves objState unchanged.
    /// </summary>
    internal override void OnObjectiveCreated(Objective obj)
    {
        string objConcreteName = obj.objectiveLogic.GetType().ToString();
        if (objConcreteName == "GE08_Obj1")
        {
            objState = ObjectiveState.Objective1;
        }
        else if (objConcreteName == "GE08_Obj2")
        {
            objState = ObjectiveState.Objective2;
            // Starts the East half of the meeting with OnGroupArrivedAtMeetingPoint as its
            // callback. The West half gets the same callback after the Objective2 wave.
            AttackMoveToPointWithFormation(player1EastAll.units, GetLocation("L_autoTest_moveTo_4"), 4, false, null, OnGroupArrivedAtMeetingPoint);
            // West infantry crew any abandoned trucks at the first search location.
            OccupyAbandonedSupplies(player1WestInfantry.units, GetAbandonedSuppliesOnLocation(GetLocation("L_autoTest_searchOnLocation_0")));
        }
        else if(objConcreteName == "GE08_Obj3")
        {
            objState = ObjectiveState.Objective3;
            StopGrenadeTargetSearch();

            ServerUnit stationUnit = null;

            // The loop keeps overwriting stationUnit, so it ends as the last eligible infantry
            // unit in the list.
            foreach (ServerUnit unit in player1Infantry.units)
            {
                if (unit.IsNeutral() || unit.prototype.subtype == Subtype.Medic || unit.prototype.subtype == Subtype.Panzerschreck)
                {
                    continue;
                }
                stationUnit = unit;
            }

            // Taking the unit out of the groups keeps later group-wide orders from reaching it.
            player1All.RemoveUnits(stationUnit);
            player1Infantry.RemoveUnits(stationUnit);

            if (stationUnit != null)
            {
                UnitCommand loadUnit = new UnitCommand(UnitCommandType.LoadUnit);
                loadUnit.targetUnit = GetUnitByName("FrenchHouse02B_observation");
                AddTestCommand(stationUnit, loadUnit);
            }

        }
        else if(objConcreteName == "GE08_Obj4")
        {
            objState = ObjectiveState.Objective4;

            // Abandoned trucks at searchOnLocation_3 are crewed. After a delay of 15, infantry and
            // trucks gather at moveTo_16, where the Objective4 wave also assembles.
            OccupyAbandonedSupplies(player1Infantry.units, GetAbandonedSuppliesOnLocation(GetLocation("L_autoTest_searchOnLocation_3")));
            DelayCall(15, delegate
            {
                MoveToPoint(player1Infantry.units, GetLocation("L_autoTest_moveTo_16").position);
                MoveToPoint(player1Supply.units, GetLocation("L_autoTest_moveTo_16").position);
            });
        }
        else if(objConcreteName == "GE08_Obj5")
        {
            StopGrenadeTargetSearch();
            objState = ObjectiveState.Objective5;
            // Starts the left-then-right house capture chain. The vehicles move separately, in
            // formation, to moveTo_22.
            CaptureLeftHouse_Obj5();
            MoveToPointWithFormation(player1AllCombatVehicles.units, GetLocation("L_autoTest_moveTo_22"), 10);
        }
        else if(objConcreteName == "GE08_Obj6")
        {
            objState = ObjectiveState.Objective6;
        }
        else if (objConcreteName == "GE08_Obj7")
        {
            objState = ObjectiveState.Objective7;
        }
        else if (objConcreteName == "GE08_Obj8")
        {
            // Supply stops, and the infantry lie down once their formation reaches moveTo_20.
            objState = ObjectiveState.Objective8;
            StopAllSupplyOperations();

            MoveToPointWithFormation(player1AllCombatVehicles.units, GetLocation("L_autoTest_moveTo_20"), 6);
            MoveToPointWithFormation(player1Infantry.units, GetLocation("L_autoTest_moveTo_20"), 6, false, null, arrived =>
            {
                LayDownUnits(player1Infantry.units);
            }, 30.0f);
        }
        else if(objConcreteName == "GE08_Obj9")
        {
            objState = ObjectiveState.Objective9;
        }
        else if(objConcreteName == "GE08_Obj10")
        {
            // Final step: grenade targeting and medkit use stop, and player1All is rebuilt from
            // infantry only.
            objState = ObjectiveState.Objective10;

            StopGrenadeTargetSearch();
            StopUsingMedkit();

            player1All.ClearUnits();

            // Walks every Player1 ground vehicle. Vehicles with passengers get UnloadPassengers
            // followed by UnloadAllUnit, the latter issued with true as its third argument. All
            // others get only UnloadAllUnit.
            for(int i = GameLogic.instance.activeServerUnits.Count - 1; i >= 0; i --)
            {
                ServerUnit unit = GameLogic.instance.activeServerUnits[i];

                if(unit.state.player != PlayerId.Player1 || !unit.IsGroundVehicle())
                {
                    continue;
                }

                UnitCommand unloadPassengers = new UnitCommand(UnitCommandType.UnloadPassengers);
                UnitCommand unloadAllUnits = new UnitCommand(UnitCommandType.UnloadAllUnit);

                if (unit.crewManager.HasPassengers())
                {                    
                    AddTestCommand(unit, unloadPassengers);
                    AddTestCommand(unit, unloadAllUnits, true);
                }
                else
                {
                    AddTestCommand(unit, unloadAllUnits);
                }            
            }

            // After a delay of 1, player1All is refilled with every live, non-neutral Player1
            // infantry unit. Each one is given the same MoveToPoint command object, aimed at
            // moveTo_21.
            DelayCall(1, delegate 
            {
                player1All.AddUnits(GameLogic.instance.activeServerUnits.Where(u => u.state.player == PlayerId.Player1 && u.IsAlive() && !u.IsNeutral() && u.IsInfantry()).ToList());
                UnitCommand moveToPoint = new UnitCommand(UnitCommandType.MoveToPoint);
                moveToPoint.targetPoint = GetLocation("L_autoTest_moveTo_21").position;

                foreach (ServerUnit unit in player1All.units)
                {
                    AddTestCommand(unit, moveToPoint);
                }
            });
        }
    }
    #endregion

    /// <summary>
    /// Values follow the objective numbering. Start is 0, which makes it the value of objState
    /// before any objective is created.
    /// </summary>
    private enum ObjectiveState
    {
        Start = 0,
        Objective1 = 1,
        Objective2 = 2,
        Objective3 = 3,
        Objective4 = 4,
        Objective5 = 5,
        Objective6 = 6,
        Objective7 = 7,
        Objective8 = 8,
        Objective9 = 9,
        Objective10 = 10,
    }
}
