/*
 * Scripts the player-one side of an automated mission run by reacting to game callbacks rather
 * than following a fixed sequence. OnObjectiveCreated reads the new objective's logic type,
 * records it in objState, and starts that stage's preparation, assault or infantry routine. The
 * Prepare methods and OnMarkerDestroyed branch on objState, so it must be set before they are
 * called. Units are gathered into TestControlGroup fields that later stages reuse, merge or
 * disband. Most orders are chained through completion callbacks and DelayCall timers instead of
 * returning results.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

public class SU06Test : MissionTest
{
    /// <summary>
    /// Stage the script is acting on; objState keeps the default Start until the first recognised
    /// objective is created.
    /// </summary>
    enum ObjectiveState
    {
        Start, Objective1, Objective2, Objective3, Objective4
    };
    /// <summary>
    /// Per-front groups filled during Objective1 and Objective2 and read again in later stages; the
    /// Objective2 branches replace several of them with new TestControlGroup instances instead of
    /// adding to the ones made in OnServerStart.
    /// </summary>
    TestControlGroup leftFrontCombatVehicles;
    TestControlGroup leftFrontInfantry;
    TestControlGroup leftFrontTowedAntiTank;
    TestControlGroup leftFrontSupply;
    TestControlGroup middleFrontCombatVehicles;
    TestControlGroup middleFrontSupply;
    TestControlGroup rightFrontCombatVehicles;
    TestControlGroup rightFrontInfantry;
    TestControlGroup rightFrontTowedAntiTank;
    TestControlGroup rightFrontSupply;
    /// <summary>
    /// Merged groups: allInfantry is filled by InfantryAttack, while allCombatVehicles and
    /// allSupplies are filled only once Obj4AttackingGroupArrived has been called twice.
    /// </summary>
    TestControlGroup allCombatVehicles;
    TestControlGroup allInfantry;
    TestControlGroup allSupplies;
    /// <summary>
    /// Prototypes compared by reference against unit.prototype in LeftFrontPrepare to pick out the
    /// crewmen and the vehicles they should board.
    /// </summary>
    public UnitPrototype su_crewman;
    public UnitPrototype su_su122;
    public UnitPrototype su_t34_76;
    /// <summary>
    /// Guards OnAirSupportRecievedForPlayer so the bombing sequence is issued only the first time
    /// air support is received.
    /// </summary>
    private bool airStrikeSent = false;
    ObjectiveState objState;
    /// <summary>
    /// Counts calls to Obj4AttackingGroupArrived; it starts at 0 and is never reset, so the merge
    /// there can only trigger from the second call onward.
    /// </summary>
    int obj4AttackingGroupsArrived;

    protected override void OnServerStart()
    {
        // Every group is created up front so later stages can call AddUnits and read .units on it
        // even if the stage that normally fills it has not run.
        leftFrontCombatVehicles = CreateTestControlGroup();
        leftFrontInfantry = CreateTestControlGroup();
        leftFrontTowedAntiTank = CreateTestControlGroup();
        leftFrontSupply = CreateTestControlGroup();
        middleFrontCombatVehicles = CreateTestControlGroup();
        middleFrontSupply = CreateTestControlGroup();
        rightFrontCombatVehicles = CreateTestControlGroup();
        rightFrontInfantry = CreateTestControlGroup();
        rightFrontTowedAntiTank = CreateTestControlGroup();
        rightFrontSupply = CreateTestControlGroup();
        allCombatVehicles = CreateTestControlGroup();
        allInfantry = CreateTestControlGroup();
        allSupplies = CreateTestControlGroup();
    }

    /// <summary>
    /// Sets up the left front. The Objective1 branch restores crews, repairs vehicles and places
    /// transport passengers in trenches; the Objective2 branch regroups whatever player-one units
    /// stand in the left search area. Any other objState does nothing.
    /// </summary>
    private void LeftFrontPrepare()
    {
        if (objState == ObjectiveState.Objective1)
        {
            List<ServerUnit> leftFrontCrewmembers = new List<ServerUnit>();
            List<ServerUnit> middleFrontCrewmembers = new List<ServerUnit>();
            List<ServerUnit> rightFrontCrewmembers = new List<ServerUnit>();
            List<ServerUnit> leftFrontTransports = new List<ServerUnit>();
            ServerUnit su122 = null;
            ServerUnit t3476_1 = null;
            ServerUnit t3476_2 = null;
            ServerUnit t3476_3 = null;
            ServerUnit repairUnit = null;
            // Scans all active units once. The else-if chain tests the prototype before the name,
            // so a crewman whose name holds autoTest_1 goes to the crew list and not to the su122
            // slot. The first three vehicle slots also require an abandoned unit, the fourth does
            // not. If several units match one slot, the last one seen wins.
            foreach (ServerUnit unit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
            {
                if (unit.prototype == su_su122 && unit.IsAbandoned() && unit.name.Contains("autoTest_1"))
                {
                    su122 = unit;
                }
                else if (unit.prototype == su_t34_76 && unit.IsAbandoned() && unit.name.Contains("autoTest_2"))
                {
                    t3476_1 = unit;
                }
                else if (unit.prototype == su_t34_76 && unit.IsAbandoned() && unit.name.Contains("autoTest_3"))
                {
                    t3476_2 = unit;
                }
                else if (unit.prototype == su_t34_76 && unit.name.Contains("autoTest_4"))
                {
                    t3476_3 = unit;
                }
                else if (unit.prototype == su_crewman && unit.name.Contains("autoTest_1"))
                {
                    leftFrontCrewmembers.Add(unit);
                }
                else if (unit.prototype == su_crewman && unit.name.Contains("autoTest_2"))
                {
                    middleFrontCrewmembers.Add(unit);
                }
                else if (unit.prototype == su_crewman && unit.name.Contains("autoTest_3"))
                {
                    rightFrontCrewmembers.Add(unit);
                }
            }
            // Within G_player1_Core the last Repair unit found becomes the repairer, and every
            // Transporter joins leftFrontTransports in group order, which later decides which
            // trench its passengers go to.
            foreach (ServerUnit unit in GetUnitGroup("G_player1_Core").units)
            {
                if (unit.prototype.subtype == Subtype.Repair)
                {
                    repairUnit = unit;
                }
                else if (unit.prototype.subtype == Subtype.Transporter)
                {
                    leftFrontTransports.Add(unit);
                }
            }
            leftFrontSupply.AddUnits(GetSupportFromList(GetUnitGroup("G_player1_Core").units));
            // Each crew list boards its vehicle: autoTest_1 crew into su122, autoTest_2 crew into
            // t3476_1, autoTest_3 crew into t3476_2.
            LoadUnitsIntoUnit(leftFrontCrewmembers, su122);
            LoadUnitsIntoUnit(middleFrontCrewmembers, t3476_1);
            LoadUnitsIntoUnit(rightFrontCrewmembers, t3476_2);
            // After the 5f delay the repair unit gets three Repair commands: su122 first, then
            // t3476_2 and t3476_3, both passed with true as the third argument; t3476_1 gets none.
            // The left combat group is also built here, from FirstFront_1 combat vehicles plus
            // Core heavy tanks, and resupply starts for it.
            DelayCall(5f, () =>
            {
                UnitCommand cmd = new UnitCommand(UnitCommandType.Repair);
                cmd.targetUnit = su122;
                AddTestCommand(repairUnit, cmd);
                cmd = new UnitCommand(UnitCommandType.Repair);
                cmd.targetUnit = t3476_2;
                AddTestCommand(repairUnit, cmd, true);
                cmd = new UnitCommand(UnitCommandType.Repair);
                cmd.targetUnit = t3476_3;
                AddTestCommand(repairUnit, cmd, true);
                leftFrontCombatVehicles.AddUnits(GetCombatVehiclesFromList(GetUnitGroup("G_player1_FirstFront_1").units));
                leftFrontCombatVehicles.AddUnits(GetUnitGroup("G_player1_Core").units.Where(u => { return u.prototype.subtype == Subtype.HeavyTank; }).ToList());
                StartSupplyOperation(leftFrontCombatVehicles.units, leftFrontSupply.units);
            });

            // After 120f the left combat group moves in formation to moveTo_2, and only the tanks
            // among it fortify when the move completes.
            DelayCall(120f, () =>
            {
                MoveToPointWithFormation(leftFrontCombatVehicles.units, GetLocation("L_autoTest_moveTo_2"), 4, false, null, (a) =>
                {
                    FortifyUnits(GetTanksFromList(leftFrontCombatVehicles.units));

                }, 60f);
            });

            // Passengers are the crewManager entries from index GetCrewNumber() to the end; for
            // example, a crew number of 2 with 6 entries takes indices 2 to 5, four units. The
            // first transport fills Trench_2b, the second Trench_2a, and any further transports
            // send nobody to a trench.
            List<ServerUnit> leftTrenchUnits = new List<ServerUnit>();
            List<ServerUnit> rightTrenchUnits = new List<ServerUnit>();
            for (int i = 0; i < leftFrontTransports.Count; ++i)
            {
                ServerUnit unit = leftFrontTransports[i];
                switch (i)
                {
                    case 0:
                        for (int j = unit.GetCrewNumber(); j <= unit.crewManager.units.Count - 1; ++j)
                        {
                            leftTrenchUnits.Add(unit.crewManager.units[j]);
                        }
                        break;
                    case 1:
                        for (int j = unit.GetCrewNumber(); j <= unit.crewManager.units.Count - 1; ++j)
                        {
                            rightTrenchUnits.Add(unit.crewManager.units[j]);
                        }
                        break;
                }
            }
            // Trench loading waits one frame after UnloadPassengers, so the passengers are told to
            // leave the transports before being ordered into the trenches.
            MoveToPoint(leftFrontTransports, GetLocation("L_autoTest_moveTo_3").position, false, null, (a) =>
            {
                UnloadPassengers(leftFrontTransports);
                DelayCallNextFrame(() =>
                {
                    LoadUnitsIntoUnit(leftTrenchUnits, GetUnitByName("Trench_2b"));
                    LoadUnitsIntoUnit(rightTrenchUnits, GetUnitByName("Trench_2a"));
                });
            }, 0);
        }
        else if( objState == ObjectiveState.Objective2)
        {
            // Objective2 rebuilds the left groups from every player-one unit inside searchLoc_1,
            // so units that left the area since Objective1 are dropped and newcomers in the area
            // are picked up.
            List<ServerUnit> leftFrontSideUnits = new List<ServerUnit>();
            Location frontLoc = GetLocation("L_autoTest_searchLoc_1");
            foreach (ServerUnit unit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
            {
                if (unit.state.player == PlayerId.Player1 && frontLoc.IsInLocation(unit))
                {
                    leftFrontSideUnits.Add(unit);
                }
            }
            leftFrontCombatVehicles = new TestControlGroup(GetCombatVehiclesFromList(leftFrontSideUnits));
            leftFrontTowedAntiTank = new TestControlGroup(GetTowedAntiTankFromList(leftFrontSideUnits));
            leftFrontInfantry = new TestControlGroup(GetInfantryFromList(leftFrontSideUnits));
            leftFrontSupply = new TestControlGroup(GetSupportFromList(leftFrontSideUnits));
            // The artillery reinforcement is handled in three steps 1f apart: unload passengers,
            // unhitch towed units, then add its infantry to the left infantry group.
            UnloadPassengers(GetUnitGroup("G_player1_artilleryReinforcement_1").units);
            DelayCall(1f, () =>
            {
                UnHitchTowedUnits(GetUnitGroup("G_player1_artilleryReinforcement_1").units);
                DelayCall(1f, () =>
                {
                    leftFrontInfantry.AddUnits(GetInfantryFromList(GetUnitGroup("G_player1_artilleryReinforcement_1").units));
                    List<ServerUnit> leftTrenchUnits = new List<ServerUnit>();
                    List<ServerUnit> middleTrenchUnits = new List<ServerUnit>();
                    List<ServerUnit> rightTrenchUnits = new List<ServerUnit>();
                    // Trenches fill in order: the first 9 units go to Trench_1b, the next 10 to
                    // Trench_1a2 and the next 8 to Trench_1a1, at most 27 in all. With 30 infantry
                    // the last 3 are left over and join the advance below.
                    foreach (ServerUnit unit in leftFrontInfantry.units)
                    {
                        if (leftTrenchUnits.Count < 9)
                        {
                            leftTrenchUnits.Add(unit);
                        }
                        else if (middleTrenchUnits.Count < 10)
                        {
                            middleTrenchUnits.Add(unit);
                        }
                        else if (rightTrenchUnits.Count < 8)
                        {
                            rightTrenchUnits.Add(unit);
                        }
                        else
                        {
                            break;
                        }
                    }
                    LoadUnitsIntoUnit(leftTrenchUnits, GetUnitByName("Trench_1b"));
                    LoadUnitsIntoUnit(middleTrenchUnits, GetUnitByName("Trench_1a2"));
                    LoadUnitsIntoUnit(rightTrenchUnits, GetUnitByName("Trench_1a1"));

                    MoveToPoint(leftFrontSupply.units, GetLocation("L_autoTest_moveTo_10").position);

                    // Fortify is cleared here, 15f before the vehicles and towed guns are ordered
                    // to move.
                    ClearFortify(leftFrontCombatVehicles.units);
                    ClearFortify(leftFrontTowedAntiTank.units);
                    DelayCall(15f, () =>
                    {
                        leftFrontCombatVehicles.AddUnits(GetCombatVehiclesFromList(GetUnitGroup("G_player1_Reinforcement_1").units));
                        // Towed guns go to moveTo_9 and fortify there. The G_player1_BackFront_1
                        // units are added to the group only after that, so they take part in
                        // neither this move nor this fortify call.
                        MoveToPointWithFormation(leftFrontTowedAntiTank.units, GetLocation("L_autoTest_moveTo_9"), 6, false, null, (a) =>
                        {
                            FortifyUnits(leftFrontTowedAntiTank.units);
                            leftFrontTowedAntiTank.AddUnits(GetUnitGroup("G_player1_BackFront_1").units);

                        }, 40f);

                        // The advance list copies the combat vehicles, now including
                        // Reinforcement_1, and adds every left infantry unit not placed in a
                        // trench. On arrival the tanks fortify, the infantry lie down, and supply
                        // resumes for the enlarged combat group.
                        List<ServerUnit> vehicles = new List<ServerUnit>(leftFrontCombatVehicles.units);
                        vehicles.AddRange(leftFrontInfantry.units.Where(u => { return !leftTrenchUnits.Contains(u) && !middleTrenchUnits.Contains(u) && !rightTrenchUnits.Contains(u); }).ToList());
                        MoveToPointWithFormation(vehicles, GetLocation("L_autoTest_moveTo_8"), 8, false, null, (a) =>
                        {
                            FortifyUnits(GetTanksFromList(vehicles));
                            LayDownUnits(GetInfantryFromList(vehicles));
                            StartSupplyOperation(leftFrontCombatVehicles.units, leftFrontSupply.units);

                        }, 180f);
                    });
                });
            });
        }
    }

    /// <summary>
    /// Sets up the middle front and is called only for Objective1. It takes at most two SPAntiTank
    /// units from Core, which RightFrontPrepare then excludes, so this must run before
    /// RightFrontPrepare.
    /// </summary>
    private void MiddleFrontPrepare()
    {
        List<ServerUnit> tankHunters = new List<ServerUnit>();
        ServerUnit SP_Artillery = null;
        foreach (ServerUnit unit in GetUnitGroup("G_player1_Core").units)
        {
            if(unit.prototype.subtype == Subtype.SPAntiTank && tankHunters.Count < 2)
            {
                tankHunters.Add(unit);
            }
        }
        // Picks the last TowedArtillery unit in FirstFront_2 and sends it alone to moveTo_5.
        foreach (ServerUnit unit in GetUnitGroup("G_player1_FirstFront_2").units)
        {
            if (unit.prototype.subtype == Subtype.TowedArtillery)
            {
                SP_Artillery = unit;
            }
        }
        middleFrontCombatVehicles.AddUnits(GetCombatVehiclesFromList(GetUnitGroup("G_player1_FirstFront_2").units));
        middleFrontCombatVehicles.AddUnits(tankHunters);

        MoveToPointWithFormation(tankHunters, GetLocation("L_autoTest_moveTo_4"), 6, false, null, (a) =>
        {
            FortifyUnits(tankHunters);
        }, 30f);
        MoveToPoint(SP_Artillery, GetLocation("L_autoTest_moveTo_5").position);

        middleFrontSupply.AddUnits(GetSupportFromList(GetUnitGroup("G_player1_FirstFront_2").units));
        StartSupplyOperation(middleFrontCombatVehicles.units, middleFrontSupply.units);
    }

    /// <summary>
    /// Sets up the right front in the same two-stage way as LeftFrontPrepare, branching on
    /// objState.
    /// </summary>
    private void RightFrontPrepare()
    {
        if (objState == ObjectiveState.Objective1)
        {
            List<ServerUnit> tankHunters = new List<ServerUnit>();
            ServerUnit sp_Artillery = null;
            // Takes every Core SPAntiTank unit not already in the middle group, with no count
            // limit, so any beyond the first two end up here.
            foreach (ServerUnit unit in GetUnitGroup("G_player1_Core").units)
            {
                if (unit.prototype.subtype == Subtype.SPAntiTank && !middleFrontCombatVehicles.units.Contains(unit))
                {
                    tankHunters.Add(unit);
                }
            }
            foreach (ServerUnit unit in GetUnitGroup("G_player1_FirstFront_3").units)
            {
                if (unit.prototype.subtype == Subtype.SPArtillery)
                {
                    sp_Artillery = unit;
                }
            }
            // Unlike the middle front, these moves pass no completion callback, so nothing
            // fortifies on arrival.
            MoveToPointWithFormation(tankHunters, GetLocation("L_autoTest_moveTo_6"), 6);
            MoveToPoint(sp_Artillery, GetLocation("L_autoTest_moveTo_7").position);

            rightFrontCombatVehicles.AddUnits(GetCombatVehiclesFromList(GetUnitGroup("G_player1_FirstFront_3").units));
            rightFrontCombatVehicles.AddUnits(tankHunters);
            rightFrontSupply.AddUnits(GetSupportFromList(GetUnitGroup("G_player1_FirstFront_3").units));
            StartSupplyOperation(rightFrontCombatVehicles.units, rightFrontSupply.units);
        }
        else if( objState == ObjectiveState.Objective2)
        {
            // Objective2 regroups from units inside searchLoc_2 or searchLoc_3. A unit inside both
            // areas is still added once, because the test is a single or.
            List<ServerUnit> rightFrontSideUnits = new List<ServerUnit>();
            Location rightFrontLoc1 = GetLocation("L_autoTest_searchLoc_2");
            Location rightFrontLoc2 = GetLocation("L_autoTest_searchLoc_3");
            foreach (ServerUnit unit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
            {
                if (unit.state.player == PlayerId.Player1 && (rightFrontLoc1.IsInLocation(unit) || rightFrontLoc2.IsInLocation(unit)))
                {
                    rightFrontSideUnits.Add(unit);
                }
            }
            rightFrontCombatVehicles = new TestControlGroup(GetCombatVehiclesFromList(rightFrontSideUnits));
            rightFrontTowedAntiTank = new TestControlGroup(GetTowedAntiTankFromList(rightFrontSideUnits));
            rightFrontInfantry = new TestControlGroup(GetInfantryFromList(rightFrontSideUnits));
            rightFrontSupply = new TestControlGroup(GetSupportFromList(rightFrontSideUnits));
            UnloadPassengers(GetUnitGroup("G_player1_artilleryReinforcement_2").units);
            DelayCall(1f, () =>
            {
                UnHitchTowedUnits(GetUnitGroup("G_player1_artilleryReinforcement_2").units);
                DelayCall(1f, () =>
                {
                    rightFrontInfantry.AddUnits(GetInfantryFromList(GetUnitGroup("G_player1_artilleryReinforcement_2").units));
                    List<ServerUnit> leftTrenchUnits = new List<ServerUnit>();
                    List<ServerUnit> rightTrenchUnits = new List<ServerUnit>();
                    // The right front splits its infantry as follows: the first 12 units go to
                    // Trench_5b and the next 9 to Trench_5a, at most 21. For example, 25 infantry
                    // leaves 4 to advance with the vehicles.
                    foreach (ServerUnit unit in rightFrontInfantry.units)
                    {
                        if (leftTrenchUnits.Count < 12)
                        {
                            leftTrenchUnits.Add(unit);
                        }
                        else if (rightTrenchUnits.Count < 9)
                        {
                            rightTrenchUnits.Add(unit);
                        }
                        else
                        {
                            break;
                        }
                    }
                    LoadUnitsIntoUnit(leftTrenchUnits, GetUnitByName("Trench_5b"));
                    LoadUnitsIntoUnit(rightTrenchUnits, GetUnitByName("Trench_5a"));

                    MoveToPoint(rightFrontSupply.units, GetLocation("L_autoTest_moveTo_11").position);

                    ClearFortify(rightFrontCombatVehicles.units);
                    ClearFortify(rightFrontTowedAntiTank.units);
                    DelayCall(15f, () =>
                    {
                        // Mirrors the left-front advance, using Reinforcement_2, BackFront_2,
                        // moveTo_12 and moveTo_13.
                        rightFrontCombatVehicles.AddUnits(GetCombatVehiclesFromList(GetUnitGroup("G_player1_Reinforcement_2").units));
                        MoveToPointWithFormation(rightFrontTowedAntiTank.units, GetLocation("L_autoTest_moveTo_12"), 6, false, null, (a) =>
                        {
                            FortifyUnits(rightFrontTowedAntiTank.units);
                            rightFrontTowedAntiTank.AddUnits(GetUnitGroup("G_player1_BackFront_2").units);

                        }, 40f);

                        List<ServerUnit> vehicles = new List<ServerUnit>(rightFrontCombatVehicles.units);
                        vehicles.AddRange(rightFrontInfantry.units.Where(u => { return !leftTrenchUnits.Contains(u) && !rightTrenchUnits.Contains(u); }).ToList());
                        MoveToPointWithFormation(vehicles, GetLocation("L_autoTest_moveTo_13"), 8, false, null, (a) =>
                        {
                            FortifyUnits(GetTanksFromList(vehicles));
                            LayDownUnits(GetInfantryFromList(vehicles));
                            StartSupplyOperation(rightFrontCombatVehicles.units, rightFrontSupply.units);

                        }, 180f);
                    });
                });
            });
        }
    }

    /// <summary>
    /// Gathers the player-one infantry inside searchLoc_5 and walks it to moveTo_8 first. The
    /// left-side infantry in searchLoc_4 is collected only in the callback, once that move
    /// completes, and both sets end up in allInfantry.
    /// </summary>
    private void InfantryAttack()
    {
        Location rightSideLoc = GetLocation("L_autoTest_searchLoc_5");
        List<ServerUnit> rightSideInfantry = new List<ServerUnit>();
        foreach (ServerUnit unit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
        {
            if (unit.state.player == PlayerId.Player1 && unit.IsInfantry() && rightSideLoc.IsInLocation(unit))
            {
                rightSideInfantry.Add(unit);
            }
        }
        MoveToPoint(rightSideInfantry, GetLocation("L_autoTest_moveTo_8").position, false, null,(a) =>
        {
            allInfantry.AddUnits(rightSideInfantry);
            Location leftSideLoc = GetLocation("L_autoTest_searchLoc_4");
            foreach (ServerUnit unit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
            {
                if (unit.state.player == PlayerId.Player1 && unit.IsInfantry() && leftSideLoc.IsInLocation(unit))
                {
                    allInfantry.AddUnits(unit);
                }
            }
            // After the merge only allInfantry is used for infantry orders, and the two per-front
            // infantry groups are disbanded.
            DisbandTestControlGroup(rightFrontInfantry);
            DisbandTestControlGroup(leftFrontInfantry);
            AttackMoveToPoint(allInfantry.units, GetLocation("L_autoTest_moveTo_14").position, false, null, (e) =>
            {
                AttackMoveToPoint(allInfantry.units, GetLocation("L_autoTest_moveTo_15").position, false, null, (b) =>
                {
                    // Only the first unit that is alive and not neutral is sent into scout_1; the
                    // break stops after that one unit, and if none qualifies nobody is loaded.
                    foreach (ServerUnit unit in allInfantry.units)
                    {
                        if (!unit.IsAlive() || unit.IsNeutral())
                        {
                            continue;
                        }
                        LoadUnitIntoUnit(unit, GetUnitByName("scout_1"));
                        break;
                    }
                }, 10f);
            }, 20f);
        }, 40f);
    }

    /// <summary>
    /// Marker destruction drives the later moves. In Objective3, a marker inside a scout area sends
    /// allInfantry onward and puts one living unit into the next scout; in Objective4, the
    /// middle-village marker starts the final push. Markers elsewhere, or in other stages, are
    /// ignored.
    /// </summary>
    internal override void OnMarkerDestroyed(Marker marker)
    {
        if (objState == ObjectiveState.Objective3)
        {
            // The left and middle scout branches differ only in their target, moveTo_16 or
            // moveTo_17, and their scout, scout_2 or scout_3; each uses the same first-living-unit
            // selection as InfantryAttack.
            if (GetLocation("L_obj3_scoutLeft").IsInLocation(marker.position))
            {
                AttackMoveToPoint(allInfantry.units, GetLocation("L_autoTest_moveTo_16").position, false, null, (a) =>
                {
                    foreach (ServerUnit unit in allInfantry.units)
                    {
                        if (!unit.IsAlive() || unit.IsNeutral())
                        {
                            continue;
                        }
                        LoadUnitIntoUnit(unit, GetUnitByName("scout_2"));
                        break;
                    }
                }, 15f);
            }
            else if (GetLocation("L_obj3_scoutMiddle").IsInLocation(marker.position))
            {
                AttackMoveToPoint(allInfantry.units, GetLocation("L_autoTest_moveTo_17").position, false, null, (a) =>
                {
                    foreach (ServerUnit unit in allInfantry.units)
                    {
                        if (!unit.IsAlive() || unit.IsNeutral())
                        {
                            continue;
                        }
                        LoadUnitIntoUnit(unit, GetUnitByName("scout_3"));
                        break;
                    }
                }, 15f);
            }
        }
        else if(objState == ObjectiveState.Objective4)
        {
            if( GetLocation("L_obj4_middleVillage").IsInLocation(marker.position))
            {
                // Supply runs for 120f; then all supply operations stop and the combined vehicles
                // and infantry attack-move to moveTo_21. The list is built when the delay fires,
                // so it holds the group members at that moment.
                StartSupplyOperation(allCombatVehicles.units, allSupplies.units);
                DelayCall(120f, () =>
                {
                    List<ServerUnit> urbanUnits = new List<ServerUnit>(allCombatVehicles.units);
                    urbanUnits.AddRange(allInfantry.units);
                    StopAllSupplyOperations();
                    AttackMoveToPoint(urbanUnits, GetLocation("L_autoTest_moveTo_21").position);
                    
                });
            }
        }
    }

    /// <summary>
    /// The type, reserve and supply arguments are not read; any air support event can trigger the
    /// one-time sequence.
    /// </summary>
    internal override void OnAirSupportRecievedForPlayer(AircraftType type, int reserve, int supply)
    {
        // The flag is checked inside the deferred call, so two events in the same frame still
        // produce only one sequence.
        DelayCallNextFrame(() =>
        {
            if (!airStrikeSent)
            {
                airStrikeSent = true;
                // Strikes go out 10f apart: TacBomber at L_autoTest_TacBomber_2, then TacBomber at
                // L_autoTest_TacBomber_1, then HeavyBomber at L_autoTest_HeavyBomber_1.
                CallAirStrike(AircraftType.TacBomber, GetLocation("L_autoTest_TacBomber_2"));
                DelayCall(10f, () =>
                {
                    CallAirStrike(AircraftType.TacBomber, GetLocation("L_autoTest_TacBomber_1"));
                    DelayCall(10f, () =>
                    {
                        CallAirStrike(AircraftType.HeavyBomber, GetLocation("L_autoTest_HeavyBomber_1"));
                    });
                });
            }
        });
    }

    /// <summary>
    /// Completion callback for both Objective4 front moves. The first call only counts. From the
    /// second call on, the side groups are merged into allCombatVehicles and allSupplies,
    /// disbanded, and the merged force advances through moveTo_22, moveTo_18, moveTo_19 and
    /// moveTo_20.
    /// </summary>
    private void Obj4AttackingGroupArrived(UnitGroup unitGroup)
    {
        ++obj4AttackingGroupsArrived;
        if (obj4AttackingGroupsArrived >= 2)
        {
            // The merge into the combined groups happens before the disband calls below.
            allCombatVehicles.AddUnits(leftFrontCombatVehicles.units);
            allCombatVehicles.AddUnits(rightFrontCombatVehicles.units);
            allSupplies.AddUnits(rightFrontSupply.units);
            allSupplies.AddUnits(leftFrontSupply.units);
            DisbandTestControlGroup(leftFrontCombatVehicles);
            DisbandTestControlGroup(rightFrontCombatVehicles);
            DisbandTestControlGroup(rightFrontSupply);
            DisbandTestControlGroup(leftFrontSupply);
            OpenHatches(allCombatVehicles.units);
            MoveToPointWithFormation(allCombatVehicles.units, GetLocation("L_autoTest_moveTo_22"), 4, false, null, (a) =>
            {
                // Supply units trail the combat group, moving to each waypoint only after the
                // vehicles' move there completes: moveTo_22, then moveTo_18.
                MoveToPoint(allSupplies.units, GetLocation("L_autoTest_moveTo_22").position);
                AttackMoveToPoint(allCombatVehicles.units, GetLocation("L_autoTest_moveTo_18").position, false, null, (c) =>
                {
                    // From moveTo_18 on, the infantry joins the vehicles; urbanUnits is built once
                    // and reused for both later attack-moves.
                    List<ServerUnit> urbanUnits = new List<ServerUnit>(allCombatVehicles.units);
                    urbanUnits.AddRange(allInfantry.units);
                    MoveToPoint(allSupplies.units, GetLocation("L_autoTest_moveTo_18").position);

                    AttackMoveToPoint(urbanUnits, GetLocation("L_autoTest_moveTo_19").position, false, null, (b) =>
                    {
                        AttackMoveToPoint(urbanUnits, GetLocation("L_autoTest_moveTo_20").position);
                    }, 30f);
                }, 30f);
            }, 60f);
        }
        
    }

    /// <summary>
    /// Dispatches on the runtime type name of the objective's logic. Type.ToString gives the
    /// namespace-qualified name, so it must equal one of these strings exactly; any other name
    /// leaves objState unchanged and issues nothing.
    /// </summary>
    internal override void OnObjectiveCreated(Objective obj)
    {
        string objLogic = obj.objectiveLogic.GetType().ToString();
        if (objLogic == "SU06_Obj1")
        {
            // objState is set before the Prepare calls because they branch on it, and
            // MiddleFrontPrepare runs before RightFrontPrepare so the right front skips the tank
            // hunters already taken.
            objState = ObjectiveState.Objective1;
            LeftFrontPrepare();
            MiddleFrontPrepare();
            RightFrontPrepare();
        }
        else if(objLogic == "SU06_Obj2")
        {
            objState = ObjectiveState.Objective2;
            // Buildings unload to a point 10 units along x from their position; Repair,
            // TowedArtillery and Transporter units unload with no target point.
            StopAllSupplyOperations();
            //Unload transports
            foreach (ServerUnit unit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
            {
                if (unit.state.player == PlayerId.Player1)
                {
                    if(unit.IsBuilding())
                    {
                        UnitCommand cmd = new UnitCommand(UnitCommandType.UnloadAllUnit);
                        cmd.targetPoint = unit.ServerPosition + new Vector3(10, 0,0);
                        AddTestCommand(unit, cmd);
                    }
                    else if(unit.prototype.subtype == Subtype.Repair || unit.prototype.subtype == Subtype.TowedArtillery|| unit.prototype.subtype == Subtype.Transporter)
                    {
                        UnitCommand cmd = new UnitCommand(UnitCommandType.UnloadAllUnit);
                        AddTestCommand(unit, cmd);
                    }
                }
            }
            // The fronts are regrouped 1f after the unload orders, so the location-based
            // regrouping runs only after those orders have been issued.
            DelayCall(1f, () => {
                LeftFrontPrepare();
                RightFrontPrepare();
            });
        }
        else if (objLogic == "SU06_Obj3")
        {
            objState = ObjectiveState.Objective3;
            StopAllSupplyOperations();
            //Unload transports
            foreach (ServerUnit unit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
            {
                // Like Objective2, this loop only unloads player 1 units, and it also
                // unloads towed anti-tank guns.
                if (unit.state.player != PlayerId.Player1)
                {
                    continue;
                }
                if (unit.IsBuilding())
                {
                    UnitCommand cmd = new UnitCommand(UnitCommandType.UnloadAllUnit);
                    cmd.targetPoint = unit.ServerPosition + new Vector3(10, 0, 0);
                    AddTestCommand(unit, cmd);
                }
                else if (unit.prototype.subtype == Subtype.Repair || unit.prototype.subtype == Subtype.TowedArtillery || unit.prototype.subtype == Subtype.Transporter || unit.prototype.subtype == Subtype.TowedAntiTank)
                {
                    UnitCommand cmd = new UnitCommand(UnitCommandType.UnloadAllUnit);
                    AddTestCommand(unit, cmd);
                }
            }
            // Vehicles and towed guns on both fronts are stopped, and their fortify is cleared
            // with true passed; in this stage only the infantry is sent forward, after a 1f delay.
            StopUnits(rightFrontCombatVehicles.units);
            StopUnits(rightFrontTowedAntiTank.units);
            StopUnits(leftFrontCombatVehicles.units);
            StopUnits(leftFrontTowedAntiTank.units);
            ClearFortify(rightFrontCombatVehicles.units, true);
            ClearFortify(rightFrontTowedAntiTank.units, true);
            ClearFortify(leftFrontCombatVehicles.units, true);
            ClearFortify(leftFrontTowedAntiTank.units, true);
            DelayCall(1f, () => {
                InfantryAttack();
            });
        }
        else if (objLogic == "SU06_Obj4")
        {
            objState = ObjectiveState.Objective4;
            //Start frontal assault
            List<ServerUnit> leftFrontVehicles = new List<ServerUnit>(leftFrontCombatVehicles.units);
            leftFrontVehicles.AddRange(leftFrontSupply.units);
            MoveToPoint(leftFrontVehicles, GetLocation("L_autoTest_moveTo_24").position, false, null, Obj4AttackingGroupArrived);

            List<ServerUnit> rightFrontVehicles = new List<ServerUnit>(rightFrontCombatVehicles.units);
            rightFrontVehicles.AddRange(rightFrontSupply.units);
            MoveToPoint(rightFrontVehicles, GetLocation("L_autoTest_moveTo_24").position, false, null, Obj4AttackingGroupArrived);

            // Meanwhile the infantry attack-moves to moveTo_23 and then to moveTo_18, where the
            // vehicles join it later.
            AttackMoveToPoint(allInfantry.units, GetLocation("L_autoTest_moveTo_23").position, false, null, (a) =>
            {
                AttackMoveToPoint(allInfantry.units, GetLocation("L_autoTest_moveTo_18").position);
            });
        }
        
    }

}
