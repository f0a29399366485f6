/*
 * Scripted automated playthrough that drives player1's units through the AL01 objectives.
 * OnServerStart creates empty control groups, and the starter group and each reinforcement are
 * sorted into them as they arrive. OnObjectiveCreated switches on the objective logic's runtime
 * type name and issues move, attack and grenade orders, chaining later orders through arrival
 * callbacks and delays. objState records the current objective so OnMarkerDestroyed can react only
 * during objective 7. After both Core and cameHome groups arrive, the whole army regroups and is
 * split into northern and southern defenders.
 */
using System.Collections.Generic;
using UnityEngine;

public class Addon1_AL01Test : MissionTest
{
    /// <summary>
    /// Aggregate group for all player1 infantry. It is filled from the starter group and from every
    /// reinforcement; the North and South groups are later carved out of player1All by alternating
    /// list index.
    /// </summary>
    private MissionTest.TestControlGroup player1AllInfantry;

    private MissionTest.TestControlGroup player1AllCombatVehicles;

    private MissionTest.TestControlGroup player1AllSupply;

    private MissionTest.TestControlGroup player1All;

    private MissionTest.TestControlGroup player1NorthInfantry;

    private MissionTest.TestControlGroup player1NorthCombatVehicles;

    private MissionTest.TestControlGroup player1NorthAll;

    private MissionTest.TestControlGroup player1SouthInfantry;

    private MissionTest.TestControlGroup player1SouthCombatVehicles;

    private MissionTest.TestControlGroup player1SouthAll;

    /// <summary>
    /// Prototypes passed to AddGrenadeTargetPrototype: sdkfz during objective 1, then pzIII and
    /// pzIV after the objective 7 advance.
    /// </summary>
    public UnitPrototype sdkfz;

    public UnitPrototype pzIV;

    public UnitPrototype pzIII;

    /// <summary>
    /// Set to the first Repair-subtype unit found in player1AllSupply while handling
    /// G_player1_Reinforcement_1. Objective 7 sends it to L_autoTest_moveTo_15, so it stays null if
    /// that reinforcement never supplied a repair unit.
    /// </summary>
    private ServerUnit bridgeBuilder;

    /// <summary>
    /// Starts at Start, the enum's zero value. Only OnMarkerDestroyed reads it.
    /// </summary>
    private Addon1_AL01Test.ObjectiveState objState;

    /// <summary>
    /// Counts arrivals of G_player1_Core and G_player1_cameHome in either order; the second arrival
    /// triggers the regroup.
    /// </summary>
    private int reinforcementGroupsRecieved;

    public Addon1_AL01Test()
    {
    }

    /// <summary>
    /// Adds each filtered share of the list to whichever groups are non-null, so callers pick the
    /// targets by passing null for the rest. allCombatGroup receives combat vehicles plus infantry
    /// but never supply units. Medkit users are registered from the whole list, and only when an
    /// infantry group is given.
    /// </summary>
    private void SeparateUnitsToControlGroups(List<ServerUnit> reinforcementUnits, MissionTest.TestControlGroup infantryGroup = null, MissionTest.TestControlGroup combatVehicleGroup = null, MissionTest.TestControlGroup supplyGroup = null, MissionTest.TestControlGroup allCombatGroup = null)
    {
        if (infantryGroup != null)
        {
            infantryGroup.AddUnits(base.GetInfantryFromList(reinforcementUnits));
            AddMedkitUsers(reinforcementUnits);
        }
        if (combatVehicleGroup != null)
        {
            // Uses the same filter arguments as the allCombatGroup call below, so both groups get
            // an identical vehicle selection.
            combatVehicleGroup.AddUnits(base.GetCombatVehiclesFromList(reinforcementUnits, true, true, true, true, true, false));
        }
        if (supplyGroup != null)
        {
            supplyGroup.AddUnits(base.GetSupportFromList(reinforcementUnits, true, true, false));
        }
        if (allCombatGroup != null)
        {
            allCombatGroup.AddUnits(base.GetCombatVehiclesFromList(reinforcementUnits, true, true, true, true, true, false));
            allCombatGroup.AddUnits(base.GetInfantryFromList(reinforcementUnits));
        }
    }

    /// <summary>
    /// Must run before any objective or reinforcement callback touches these groups, which is why
    /// OnServerStart calls it.
    /// </summary>
    private void InitControlGroups()
    {
        this.player1AllInfantry = base.CreateTestControlGroup();
        this.player1AllCombatVehicles = base.CreateTestControlGroup();
        this.player1AllSupply = base.CreateTestControlGroup();
        this.player1All = base.CreateTestControlGroup();
        this.player1NorthInfantry = base.CreateTestControlGroup();
        this.player1NorthCombatVehicles = base.CreateTestControlGroup();
        this.player1NorthAll = base.CreateTestControlGroup();
        this.player1SouthInfantry = base.CreateTestControlGroup();
        this.player1SouthCombatVehicles = base.CreateTestControlGroup();
        this.player1SouthAll = base.CreateTestControlGroup();
    }

    protected override void OnServerStart()
    {
        this.InitControlGroups();
    }

    internal override void OnObjectiveCreated(Objective obj)
    {
        // Matching is on the logic class name as a string, so a name with no branch here leaves
        // the test idle for that objective.
        string name = obj.objectiveLogic.GetType().ToString();
        if (name == "Addon1_AL01_Obj1")
        {
            this.objState = Addon1_AL01Test.ObjectiveState.Objective1;
            List<ServerUnit> units = base.GetUnitGroup("G_player1_Starter").units;
            MissionTest.TestControlGroup testControlGroup = this.player1AllInfantry;
            MissionTest.TestControlGroup testControlGroup1 = this.player1AllCombatVehicles;
            MissionTest.TestControlGroup testControlGroup2 = this.player1All;
            this.SeparateUnitsToControlGroups(units, testControlGroup, testControlGroup1, null, testControlGroup2);
            // Grenadiers come only from the starter infantry at this point, since reinforcements
            // have not arrived yet.
            this.AddGrenadiers(this.player1AllInfantry.units);
            this.AddGrenadeTargetPrototype(new List<UnitPrototype>()
            {
                this.sdkfz
            });
            // Chains two attack-moves: point 1, then point 2. On arriving at point 2, grenade
            // attacks on the radio tower are ordered.
            base.AttackMoveToPoint(this.player1All.units, base.GetLocation("L_autoTest_moveTo_1").position, false, null, (UnitGroup group) => 
            {
                base.AttackMoveToPoint(this.player1All.units, base.GetLocation("L_autoTest_moveTo_2").position, false, null, (UnitGroup a) => 
                {
                    // Counts grenade orders issued. Infantry without grenades are skipped and not
                    // counted, and the loop stops after three orders. For example, grenade counts
                    // [0,2,1,0,3,1] give orders to the second, third and fifth units only.
                    int num = 0;
                    foreach (ServerUnit unit in this.player1AllInfantry.units)
                    {
                        if (unit.state.resources.GetAmmoCount(AmmoType.Grenade) <= 0)
                        {
                            continue;
                        }
                        UnitCommand grenade = new UnitCommand(UnitCommandType.AttackUnitWithGrenade)
                        {
                            targetUnit = base.GetUnitByName("Radio_Tower_Dest")
                        };
                        this.AddTestCommand(unit, grenade, false);
                        num++;
                        if (num == 3)
                        {
                            break;
                        }
                    }
                }, 10f);
            }, 0f);
        }
        else if (name == "Addon1_AL01_Obj2")
        {
            this.objState = Addon1_AL01Test.ObjectiveState.Objective2;
            base.AttackMoveToPoint(this.player1All.units, base.GetLocation("L_autoTest_moveTo_3").position, false, null, (UnitGroup group) => 
            {
                UnitCommand unitCommand = new UnitCommand(UnitCommandType.AttackUnit)
                {
                    targetUnit = base.GetUnitByName("ExplosiveBarrel1_autoTest_1")
                };
                this.AddTestCommand(this.player1All.units, unitCommand, false);
            }, 30f);
        }
        else if (name == "Addon1_AL01_Obj4")
        {
            // Ends the grenade targeting that objective 1 started before the army moves on.
            base.StopGrenadeTargetSearch();
            this.objState = Addon1_AL01Test.ObjectiveState.Objective4;
            base.MoveToPoint(this.player1All.units, base.GetLocation("L_autoTest_moveTo_5").position, false, null, null, 0f);
        }
        else if (name == "Addon1_AL01_Obj5")
        {
            this.objState = Addon1_AL01Test.ObjectiveState.Objective5;
        }
        else if (name == "Addon1_AL01_Obj6")
        {
            this.objState = Addon1_AL01Test.ObjectiveState.Objective6;
        }
        else if (name == "Addon1_AL01_Obj7")
        {
            this.objState = Addon1_AL01Test.ObjectiveState.Objective7;
            base.MoveToPoint(this.bridgeBuilder, base.GetLocation("L_autoTest_moveTo_15").position, false, (UnitCommand.UnitCommandDelegate)null);
            // After the formation move to point 9, DelayCall(60f) holds the army before it
            // attack-moves to point 10. At that point grenade targeting is re-armed, this time
            // against pzIII and pzIV.
            base.AttackMoveToPointWithFormation(this.player1All.units, base.GetLocation("L_autoTest_moveTo_9"), 6, false, null, (UnitGroup group) => 
            {
                base.DelayCall(60f, () => {
                    base.AttackMoveToPoint(this.player1All.units, base.GetLocation("L_autoTest_moveTo_10").position, false, null, null, 0f);
                    this.AddGrenadiers(this.player1AllInfantry.units);
                    this.AddGrenadeTargetPrototype(new List<UnitPrototype>()
                    {
                        this.pzIII,
                        this.pzIV
                    });
                });
            }, 0f);
        }
    }

    /// <summary>
    /// Takes odd indices of the tank and infantry lists, while PrepareNothernDefenders takes even
    /// ones, so together they split player1All without overlap. For example, with 5 tanks the south
    /// gets indices 1 and 3 and the north gets 0, 2 and 4. The filter is re-run on every iteration,
    /// so this relies on it returning units in the same order each call.
    /// </summary>
    private void PrepareSouthernDefenders()
    {
        for (int i = 0; i <= base.GetTanksFromList(this.player1All.units).Count - 1; i++)
        {
            ServerUnit item = base.GetTanksFromList(this.player1All.units)[i];
            if (i % 2 != 0)
            {
                this.player1SouthCombatVehicles.AddUnits(item);
                this.player1SouthAll.AddUnits(item);
            }
        }
        for (int j = 0; j <= base.GetInfantryFromList(this.player1All.units).Count - 1; j++)
        {
            ServerUnit serverUnit = base.GetInfantryFromList(this.player1All.units)[j];
            if (j % 2 != 0)
            {
                this.player1SouthInfantry.AddUnits(serverUnit);
                this.player1SouthAll.AddUnits(serverUnit);
            }
        }
        // units[0] needs at least one odd-index infantry, meaning player1All must hold two or more
        // infantry when this runs.
        base.MoveToPointWithFormation(this.player1SouthInfantry.units, base.GetLocation("L_autoTest_moveTo_12"), 6, false, null, (UnitGroup group) => 
        {
            this.LayDownUnits(this.player1SouthInfantry.units, false);
            this.LoadUnitIntoUnit(this.player1SouthInfantry.units[0], base.GetUnitByName("GB_qf_2pdr_40mm_!"), false);
        }, 60f);
        // Vehicles move independently of the infantry, with no arrival callback.
        base.MoveToPointWithFormation(this.player1SouthCombatVehicles.units, base.GetLocation("L_autoTest_moveTo_6"), 3, false, null, null, 0f);
    }

    private void PrepareNothernDefenders()
    {
        for (int i = 0; i <= base.GetTanksFromList(this.player1All.units).Count - 1; i++)
        {
            ServerUnit item = base.GetTanksFromList(this.player1All.units)[i];
            if (i % 2 == 0)
            {
                this.player1NorthCombatVehicles.AddUnits(item);
                this.player1NorthAll.AddUnits(item);
            }
        }
        for (int j = 0; j <= base.GetInfantryFromList(this.player1All.units).Count - 1; j++)
        {
            ServerUnit serverUnit = base.GetInfantryFromList(this.player1All.units)[j];
            if (j % 2 == 0)
            {
                this.player1NorthInfantry.AddUnits(serverUnit);
                this.player1NorthAll.AddUnits(serverUnit);
            }
        }
        // The northern infantry lie down on arrival; unlike the southern group, none of them is
        // loaded into a gun.
        base.MoveToPointWithFormation(this.player1NorthInfantry.units, base.GetLocation("L_autoTest_moveTo_13"), 6, false, null, (UnitGroup group) => this.LayDownUnits(this.player1NorthInfantry.units, false), 60f);
        base.MoveToPointWithFormation(this.player1NorthCombatVehicles.units, base.GetLocation("L_autoTest_moveTo_7"), 3, false, null, null, 0f);
    }

    /// <summary>
    /// Unloads passengers and opens hatches, then unloads crews one frame later. Sorting into
    /// groups runs a further frame after that, so it comes after both unloads.
    /// </summary>
    private void InitialPrepareReinforcement(UnitGroup reinforcementGroup)
    {
        this.UnloadPassengers(reinforcementGroup.units, false);
        this.OpenHatches(reinforcementGroup.units);
        base.DelayCallNextFrame(() => {
            this.UnloadCrewFromTransporters(reinforcementGroup.units, false);
            base.DelayCallNextFrame(() => {
                this.SeparateUnitsToControlGroups(reinforcementGroup.units, this.player1AllInfantry, this.player1AllCombatVehicles, this.player1AllSupply, this.player1All);
            });
        });
        // The counter is incremented immediately, not inside the frame-delayed callbacks. However,
        // the regroup itself waits DelayCall(1f), which starts after those two frames.
        this.reinforcementGroupsRecieved++;
        if (this.reinforcementGroupsRecieved == 2)
        {
            base.DelayCall(1f, () => {
                // The village group is merged in before the north/south split, so its units are
                // included in both defender selections.
                base.MoveToPointWithFormation(this.player1All.units, base.GetLocation("L_autoTest_moveTo_14"), 6, false, null, (UnitGroup group) => {
                    this.SeparateUnitsToControlGroups(base.GetUnitGroup("G_player1_Village").units, this.player1AllInfantry, this.player1AllCombatVehicles, this.player1AllSupply, this.player1All);
                    this.PrepareSouthernDefenders();
                    this.PrepareNothernDefenders();
                }, 0f);
            });
        }
    }

    internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
    {
        // Core and cameHome go through identical handling; only their arrival count differs.
        if (reinforcementGroup.name == "G_player1_Core")
        {
            this.InitialPrepareReinforcement(reinforcementGroup);
        }
        else if (reinforcementGroup.name == "G_player1_cameHome")
        {
            this.InitialPrepareReinforcement(reinforcementGroup);
        }
        else if (reinforcementGroup.name == "G_player1_Reinforcement_1")
        {
            // Same unload sequence as InitialPrepareReinforcement, but sorting waits DelayCall(1f)
            // instead of a second frame. This reinforcement does not count toward
            // reinforcementGroupsRecieved.
            this.UnloadPassengers(reinforcementGroup.units, false);
            this.OpenHatches(reinforcementGroup.units);
            base.DelayCallNextFrame(() => {
                this.UnloadCrewFromTransporters(reinforcementGroup.units, false);
                base.DelayCall(1f, () => {
                    this.SeparateUnitsToControlGroups(reinforcementGroup.units, this.player1AllInfantry, this.player1AllCombatVehicles, this.player1AllSupply, this.player1All);
                    base.MoveToPoint(this.player1All.units, base.GetLocation("L_autoTest_moveTo_14").position, false, null, (UnitGroup group) => base.MoveToPointWithFormation(this.player1All.units, base.GetLocation("L_autoTest_moveTo_8"), 4, false, null, null, 0f), 10f);
                    // player1AllSupply also holds supply units from earlier groups, so the repair
                    // unit found first may not belong to this reinforcement. The loop breaks so
                    // only one bridge is deployed.
                    foreach (ServerUnit current in this.player1AllSupply.units)
                    {
                        if (current.prototype.subtype == Subtype.Repair)
                        {
                            this.bridgeBuilder = current;
                            base.DeployBridge(this.bridgeBuilder, base.GetUnitGroup("G_pontoonBridge").units[0], false);
                            break;
                        }
                    }
                });
            });
        }
    }

    internal override void OnMarkerDestroyed(Marker marker)
    {
        // Reacts only during objective 7, and only to markers whose position lies inside
        // L_obj7_attackLoc_1.
        if (this.objState == Addon1_AL01Test.ObjectiveState.Objective7 && base.GetLocation("L_obj7_attackLoc_1").IsInLocation(marker.position))
        {
            base.AttackMoveToPoint(this.player1All.units, base.GetLocation("L_autoTest_moveTo_11").position, false, null, null, 0f);
        }
    }

    internal override void OnObjectiveDestroyed(Objective obj)
    {
        // Objective 2 is handled in two phases: its creation attacks barrel 1, and its destruction
        // sends the army to point 4 to attack barrel 2.
        if (obj.objectiveLogic.GetType().ToString() == "Addon1_AL01_Obj2")
        {
            base.AttackMoveToPoint(this.player1All.units, base.GetLocation("L_autoTest_moveTo_4").position, false, null, (UnitGroup group) => {
                UnitCommand unitCommand = new UnitCommand(UnitCommandType.AttackUnit)
                {
                    targetUnit = base.GetUnitByName("ExplosiveBarrel1_autoTest_2")
                };
                this.AddTestCommand(this.player1All.units, unitCommand, false);
            }, 20f);
        }
    }

    /// <summary>
    /// There is no Objective3 value, so objective 3's creation leaves objState unchanged.
    /// </summary>
    private enum ObjectiveState
    {
        Start,
        Objective1,
        Objective2,
        Objective4,
        Objective5,
        Objective6,
        Objective7
    }
}
