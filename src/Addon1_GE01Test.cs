/*
 * Scripts an automated playthrough of one mission by reacting to three engine callbacks: objective
 * creation, reinforcement groups arriving, and markers being destroyed. OnObjectiveCreated records
 * the current stage in objState and starts that stage's movement chain. OnMarkerDestroyed then
 * uses the stage to decide how each destroyed marker moves the units on. Units are gathered into
 * four control groups, created at server start and filled by SeparateUnitsToControlGroups as the
 * core force and reinforcements arrive. Most sequences are nested completion callbacks and timed
 * delays, and a few destroyed-marker flags let later delayed steps skip pushes.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public class Addon1_GE01Test : MissionTest
{
    /// <summary>
    /// Mission stage, set when each objective is created. OnMarkerDestroyed branches on it, and
    /// Start and Objective3 have no marker handling, so markers destroyed in those stages trigger
    /// nothing.
    /// </summary>
    private enum ObjectiveState
    {
        Start,
        Objective1,
        Objective2,
        Objective3,
        Objective4,
    }

    /// <summary>
    /// These groups are only created in OnServerStart. Within this class, player1All receives
    /// combat vehicles and infantry but never supply units.
    /// </summary>
    private TestControlGroup player1AllInfantry;
    private TestControlGroup player1AllCombatVehicles;
    private TestControlGroup player1AllSupply;
    private TestControlGroup player1All;

    /// <summary>
    /// Prototypes passed to AddGrenadeTargetPrototype in stages 2 and 3. They are public and are
    /// not assigned anywhere in this class.
    /// </summary>
    public UnitPrototype charBis;
    public UnitPrototype matilda;

    /// <summary>
    /// Each flag is set once its marker is destroyed and is never cleared. Delayed steps read them
    /// when their timer fires and skip their attack or search once the marker is gone.
    /// </summary>
    private bool obj2RightMarkerDestroyed;
    private bool obj4MiddleTownMarkerDestroyed;
    private bool obj4NorthTownMarkerDestroyed;
    private bool obj4TownSquareMarkerDestroyed;

    private ObjectiveState objState;

    /// <summary>
    /// Sorts a unit list into whichever groups are passed, skipping any null group. The
    /// combat-vehicle filter runs with the same flags for both the vehicle group and the combined
    /// group, so allCombatGroup gets those vehicles plus all infantry but none of the units that go
    /// to supplyGroup.
    /// </summary>
    void SeparateUnitsToControlGroups(List<ServerUnit> reinforcementUnits, TestControlGroup infantryGroup = null,
                                 TestControlGroup combatVehicleGroup = null, TestControlGroup supplyGroup = null,
                                 TestControlGroup allCombatGroup = null)
    {
        if (infantryGroup != null)
        {
            infantryGroup.AddUnits(GetInfantryFromList(reinforcementUnits));
            // The same infantry are also registered as medkit users, but only when an infantry
            // group is supplied.
            AddMedkitUsers(GetInfantryFromList(reinforcementUnits));
        }
        if (combatVehicleGroup != null)
        {
            combatVehicleGroup.AddUnits(GetCombatVehiclesFromList(reinforcementUnits, true, true, true, true, false, false));
        }
        if (supplyGroup != null)
        {
            supplyGroup.AddUnits(GetSupportFromList(reinforcementUnits, true, false, false));
        }
        if (allCombatGroup != null)
        {
            allCombatGroup.AddUnits(GetCombatVehiclesFromList(reinforcementUnits, true, true, true, true, false, false));
            allCombatGroup.AddUnits(GetInfantryFromList(reinforcementUnits));
        }
    }

    void InitControlGroups()
    {
        player1AllInfantry = CreateTestControlGroup();
        player1AllCombatVehicles = CreateTestControlGroup();
        player1AllSupply = CreateTestControlGroup();
        player1All = CreateTestControlGroup();
    }

    /// <summary>
    /// The groups must exist before any objective or reinforcement callback adds units to them.
    /// </summary>
    protected override void OnServerStart()
    {
        InitControlGroups();
    }

    internal override void OnObjectiveCreated(Objective obj)
    {
        // Type.ToString gives the namespace-qualified name, so the comparisons below match only
        // when the objective logic classes are declared outside a namespace.
        string objName = obj.objectiveLogic.GetType().ToString();
        if (objName == "Addon1_GE01_Obj1")
        {
            objState = ObjectiveState.Objective1;
            UnloadPassengers(GetUnitGroup("G_player1_Core").units, false);
            OpenHatches(GetUnitGroup("G_player1_Core").units);
            // The split and the orders are deferred one frame, so they run after the unload and
            // hatch calls made in this frame.
            DelayCallNextFrame(delegate ()
            {
                SeparateUnitsToControlGroups(GetUnitGroup("G_player1_Core").units, player1AllInfantry, player1AllCombatVehicles, player1AllSupply, player1All);
                // Chain: attack-move to moveTo_1, then, 10 seconds after arrival, continue to
                // moveTo_2.
                AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_1").position, false, null, delegate(UnitGroup group)
                {
                    DelayCall(10f, delegate ()
                    {
                        AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_2").position);
                    });
                });
                // Transports, plus the support units picked by the (false, true, false) filter,
                // stay out of the combat push and go to moveTo_20. This filter differs from the
                // (true, false, false) one used for the supply group.
                List<ServerUnit> transportAndSupply = new List<ServerUnit>(GetTransportsFromList(GetUnitGroup("G_player1_Core").units));
                transportAndSupply.AddRange(GetSupportFromList(GetUnitGroup("G_player1_Core").units, false, true, false));
                MoveToPoint(transportAndSupply, GetLocation("L_autoTest_moveTo_20").position);
            });
        }
        else if (objName == "Addon1_GE01_Obj2")
        {
            objState = ObjectiveState.Objective2;
            // Grenadiers are taken from the infantry group as it stands now, and the two tank
            // prototypes become grenade targets.
            AddGrenadiers(player1AllInfantry.units);
            AddGrenadeTargetPrototype(new List<UnitPrototype>() { charBis, matilda });
        }
        else if (objName == "Addon1_GE01_Obj3")
        {
            objState = ObjectiveState.Objective3;
            // Grenade targeting stops now and is re-enabled only after 110 s. A recon flight is
            // called at that moment and a second one 90 s later, which is 200 s into the stage.
            StopGrenadeTargetSearch();
            DelayCall(110f, delegate ()
            {
                AddGrenadiers(player1AllInfantry.units);
                AddGrenadeTargetPrototype(new List<UnitPrototype>() { charBis, matilda });
                CallAirStrike(AircraftType.Recon, GetLocation("L_autoTest_Recon_2"));
                DelayCall(90f, delegate ()
                {
                    CallAirStrike(AircraftType.Recon, GetLocation("L_autoTest_Recon_2"));
                });
            });
            // Once the existing force reaches moveTo_10, Reinforcement_1 is merged into the
            // control groups, so both formation moves below include its units.
            MoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_10").position, false, null, delegate(UnitGroup group)
            {
                SeparateUnitsToControlGroups(GetUnitGroup("G_player1_Reinforcement_1").units, player1AllInfantry, player1AllCombatVehicles, player1AllSupply, player1All);
                MoveToPointWithFormation(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_10"), 6, false, null, delegate (UnitGroup g1)
                {
                    LayDownUnits(player1AllInfantry.units);
                }, 60f);
                MoveToPointWithFormation(player1AllCombatVehicles.units, GetLocation("L_autoTest_moveTo_9"), 6, false, null, delegate (UnitGroup g1)
                {
                    // Vehicles and supply units from the core force and Reinforcement_1 start
                    // resupplying here. The Objective4 branch stops this.
                    StartSupplyOperation(player1AllCombatVehicles.units, player1AllSupply.units);
                }, 0f);
            });
        }
        else if (objName == "Addon1_GE01_Obj4")
        {
            objState = ObjectiveState.Objective4;
            // Ends the supply operation started in Objective3 before the units move on.
            StopAllSupplyOperations();
            // Chain: infantry regroup at moveTo_10, then all units attack-move via moveTo_24 to
            // moveTo_11. After a 20 s wait, supply moves up to moveTo_11 and the force pushes to
            // moveTo_12, then 60 s later on to moveTo_13.
            MoveToPointWithFormation(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_10"), 6, false, null, delegate (UnitGroup group)
            {
                AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_24").position, false, null, delegate (UnitGroup g2)
                {
                    AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_11").position, false, null, delegate (UnitGroup g1)
                    {
                        DelayCall(20f, delegate ()
                        {
                            MoveToPoint(player1AllSupply.units, GetLocation("L_autoTest_moveTo_11").position);
                            AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_12").position, false, null, delegate (UnitGroup g)
                            {
                                DelayCall(60f, delegate ()
                                {
                                    // The flag is read when the timer fires, so a north town
                                    // marker destroyed during the 60 s wait cancels this push. In
                                    // that case the marker handler drives the force on from
                                    // moveTo_12 instead.
                                    if (!obj4NorthTownMarkerDestroyed)
                                    {
                                        AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_13").position);
                                    }
                                });
                            });
                        });
                    });
                }, 20f);
            }, 20f);
        }
    }

    /// <summary>
    /// Reinforcements are matched by group name, and any other name is ignored.
    /// </summary>
    internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
    {
        if (reinforcementGroup.name == "G_player1_Reinforcement_2")
        {
            UnloadPassengers(reinforcementGroup.units, false);
            OpenHatches(reinforcementGroup.units);
            // Orders wait one second after the unload and hatch calls.
            DelayCall(1f, delegate ()
            {
                // Existing supply units head for moveTo_5, the same point the combat push targets
                // later.
                MoveToPoint(player1AllSupply.units, GetLocation("L_autoTest_moveTo_5").position);
                MoveToPoint(reinforcementGroup.units, GetLocation("L_autoTest_moveTo_4").position, false, null, delegate(UnitGroup group)
                {
                    // The new units join the control groups only after the whole group has reached
                    // moveTo_4.
                    SeparateUnitsToControlGroups(reinforcementGroup.units, player1AllInfantry, player1AllCombatVehicles, player1AllSupply, player1All);
                    // This group's support units picked by the (false, true, false) filter go to
                    // moveTo_20 while the combat units push to moveTo_5.
                    MoveToPoint(GetSupportFromList(reinforcementGroup.units, false, true, false), GetLocation("L_autoTest_moveTo_20").position);
                    AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_5").position, false, null, delegate(UnitGroup group1)
                    {
                        DelayCall(30f, delegate ()
                        {
                            CallAirStrike(AircraftType.Recon, GetLocation("L_autoTest_Recon_1"));
                            AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_6").position, false, null, delegate(UnitGroup group2)
                            {
                                // If the right defence marker was already destroyed,
                                // OnMarkerDestroyed issued this same search, so the flag stops it
                                // being given twice.
                                if (!obj2RightMarkerDestroyed)
                                {
                                    SearchOnLocation(player1AllInfantry.units, GetLocation("L_autoTest_searchLoc_1"));
                                }
                            });
                        });
                    });
                });
            });
        }
        else if (reinforcementGroup.name == "G_player1_Reinforcement_1")
        {
            UnloadPassengers(reinforcementGroup.units, false);
            // Untowing waits one frame after the unload call.
            DelayCallNextFrame(delegate ()
            {
                foreach (var unit in reinforcementGroup.units)
                {
                    // Each unit that has a slave unit gets its own UnTow command.
                    if (unit.HasSlaveUnit())
                    {
                        UnitCommand command = new UnitCommand(UnitCommandType.UnTow);
                        AddTestCommand(unit, command);
                    }
                }
                // One second later, transports leave for moveTo_7 and the towed anti-tank guns
                // turn toward moveTo_24. A single TurnToDir command object is passed to every such
                // gun.
                DelayCall(1f, delegate ()
                {
                    MoveToPoint(GetTransportsFromList(reinforcementGroup.units), GetLocation("L_autoTest_moveTo_7").position);
                    UnitCommand command = new UnitCommand(UnitCommandType.TurnToDir);
                    command.targetPoint = GetLocation("L_autoTest_moveTo_24").position;
                    foreach(var unit in reinforcementGroup.units)
                    {
                        if (unit.prototype.subtype == Subtype.TowedAntiTank)
                        {
                            AddTestCommand(unit, command);
                        }
                    }
                });
            });
        }
    }

    /// <summary>
    /// Markers trigger responses only in stages 1, 2 and 4. Within a stage the location checks run
    /// in order and the first one containing the marker position wins. A marker outside all of them
    /// does nothing.
    /// </summary>
    internal override void OnMarkerDestroyed(Marker marker)
    {
        if (objState == ObjectiveState.Objective1)
        {
            if (GetLocation("L_obj1_marker_1").IsInLocation(marker.position))
            {
                AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_3").position);
            }
            else if (GetLocation("L_obj1_marker_2").IsInLocation(marker.position))
            {
                // Chain: attack-move to moveTo_21, then infantry clear visible mines, then after 5
                // s the force continues to moveTo_4.
                AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_21").position, false, null, delegate(UnitGroup group)
                {
                    AttackVisibleMinesInRange(player1AllInfantry.units);
                    DelayCall(5f, delegate ()
                    {
                        AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_4").position);
                    });
                });
            }
        }
        else if (objState == ObjectiveState.Objective2)
        {
            if (GetLocation("L_obj2_frenchDef_3").IsInLocation(marker.position))
            {
                // Recorded so the Reinforcement_2 chain does not issue its own search of the same
                // location.
                obj2RightMarkerDestroyed = true;
                SearchOnLocation(player1AllInfantry.units, GetLocation("L_autoTest_searchLoc_1"));
                DelayCall(10f, delegate()
                {
                    AttackVisibleMinesInRange(player1AllInfantry.units);
                    DelayCall(10f, delegate()
                    {
                        AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_7").position);
                        // tmpg is built when the inner timer fires. It holds the current supply
                        // units plus the Reinforcement_2 units that still tow something, and that
                        // same list is unhitched once they reach moveTo_22.
                        List<ServerUnit> tmpg = new List<ServerUnit>(player1AllSupply.units);
                        tmpg.AddRange(GetUnitGroup("G_player1_Reinforcement_2").units.Where(u => u.HasSlaveUnit()).ToList());
                        MoveToPoint(tmpg, GetLocation("L_autoTest_moveTo_22").position, false, null, delegate (UnitGroup group)
                        {
                            UnHitchTowedUnits(tmpg);
                        }, 30f);
                    });
                });
            }
            else if (GetLocation("L_obj2_frenchDef_2").IsInLocation(marker.position))
            {
                // Infantry clear visible mines first, and 10 s later the whole force attacks
                // toward moveTo_8.
                AttackVisibleMinesInRange(player1AllInfantry.units);
                DelayCall(10f, delegate()
                {
                    AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_8").position);
                });
            }
        }
        else if (objState == ObjectiveState.Objective4)
        {
            if (GetLocation("L_obj4_secondPoint").IsInLocation(marker.position))
            {
                // Recorded so the pending 60 s check in the Objective4 chain does not also push to
                // moveTo_13.
                obj4NorthTownMarkerDestroyed = true;
                // Timeline after reaching moveTo_12: at 60 s resupply starts. At 160 s it stops,
                // the force advances to moveTo_14 and one tactical bomber is called, and the
                // second bomber follows at 170 s.
                AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_12").position, false, null, delegate(UnitGroup group)
                {
                    DelayCall(60f, delegate ()
                    {
                        StartSupplyOperation(player1AllCombatVehicles.units, player1AllSupply.units);
                        DelayCall(100f, delegate ()
                        {
                            StopAllSupplyOperations();
                            AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_14").position);
                            CallAirStrike(AircraftType.TacBomber, GetLocation("L_autoTest_TacBomber_1"));
                            DelayCall(10f, delegate()
                            {
                                CallAirStrike(AircraftType.TacBomber, GetLocation("L_autoTest_TacBomber_2"));
                            });
                        });
                    });
                });
            }
            else if (GetLocation("L_obj4_artilleryBastion").IsInLocation(marker.position))
            {
                // This is a plain move, not an attack-move, to moveTo_15. 60 s after arrival the
                // force attacks toward moveTo_16 only if the middle town marker still stands. The
                // heavy bomber is called at once, without waiting for the move.
                MoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_15").position, false, null, delegate (UnitGroup g)
                {
                    DelayCall(60f, delegate ()
                    {
                        if (!obj4MiddleTownMarkerDestroyed)
                        {
                            AttackMoveToPoint(player1All.units, GetLocation("L_autoTest_moveTo_16").position);
                        }
                    });
                });
                CallAirStrike(AircraftType.HeavyBomber, GetLocation("L_autoTest_HeavyBomber_1"));
            }
            else if (GetLocation("L_obj4_firstPoint").IsInLocation(marker.position))
            {
                // Also cancels the pending attack toward moveTo_16 from the artillery bastion
                // branch.
                obj4MiddleTownMarkerDestroyed = true;
                MoveToPointWithFormation(player1AllCombatVehicles.units, GetLocation("L_autoTest_moveTo_15"), 6);
                // Infantry: reach moveTo_18, wait 20 s, attack to moveTo_19, wait 30 s, attack to
                // moveTo_17, then 30 s later search searchLoc_2 unless the town centre marker is
                // down. Vehicles hold at moveTo_15 until the infantry reach moveTo_19, then go to
                // moveTo_23 and attack toward moveTo_17 20 s later.
                MoveToPointWithFormation(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_18"), 6, false, null, delegate(UnitGroup group)
                {
                    DelayCall(20f, delegate ()
                    {
                        AttackMoveToPoint(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_19").position, false, null, delegate(UnitGroup group1)
                        {
                            DelayCall(30f, delegate ()
                            {
                                AttackMoveToPoint(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_17").position, false, null, delegate(UnitGroup group2)
                                {
                                    DelayCall(30f, delegate ()
                                    {
                                        if (!obj4TownSquareMarkerDestroyed)
                                        {
                                            SearchOnLocation(player1AllInfantry.units, GetLocation("L_autoTest_searchLoc_2"));
                                        }
                                    });
                                });
                                MoveToPoint(player1AllCombatVehicles.units, GetLocation("L_autoTest_moveTo_23").position, false, null, delegate(UnitGroup group3)
                                {
                                    DelayCall(20f, delegate ()
                                    {
                                        AttackMoveToPoint(player1AllCombatVehicles.units, GetLocation("L_autoTest_moveTo_17").position);
                                    });
                                });
                            });
                        }, 0f);
                    });
                }, 30f);
            }
            else if (GetLocation("L_obj4_townCentre").IsInLocation(marker.position))
            {
                // Only the flag is set here. The infantry chain from the first point reads it
                // before searching the town square.
                obj4TownSquareMarkerDestroyed = true;
            }
        }
    }
}
