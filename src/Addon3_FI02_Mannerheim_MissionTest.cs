/*
 * Runs an automated playthrough of a three-objective mission for player 1. It reacts to engine
 * callbacks (objective creation, reinforcements arriving, markers destroyed, minimap warnings) by
 * giving units chained moves, loads, repairs, resupply and tows. The objState field is set when
 * each objective is created, and it decides how later reinforcements and destroyed markers are
 * handled. Six control groups, created at server start, hold the units each phase commands, and
 * SeparateUnitsToControlGroups fills them by unit kind. Each phase is a chain of completion
 * callbacks and DelayCall timers, so a step starts only after the previous move reports done or a
 * timer expires.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Addon3_FI02_Mannerheim_MissionTest : MissionTest
{
    /// <summary>
    /// Phase tracker set in OnObjectiveCreated. As a field it starts at Start, the first member, so
    /// no reinforcement or marker branch runs before the first recognised objective is created.
    /// </summary>
    enum ObjectiveState
    {
        Start,
        Objective_1,
        Objective_2,
        Objective_3,
        End
    }

    /// <summary>
    /// Objective-1 group: mortar and sniper units from the resupply areas and later reinforcements,
    /// moved together toward the attack positions.
    /// </summary>
    private TestControlGroup player1_obj1_forestInfantry;
    private TestControlGroup player1AllInfantry;
    private TestControlGroup player1AllCombatVehicles;
    private TestControlGroup player1AllSupply;
    /// <summary>
    /// The objective-2 reinforcement squad. It is not cleared with the other groups, and in
    /// objective 3 it is merged into the infantry groups.
    /// </summary>
    private TestControlGroup player1_obj2_infantrySquad;
    /// <summary>
    /// Combined vehicles and infantry used for the objective-3 advances. Supply units are never
    /// added to it, so callers that need them append player1AllSupply themselves.
    /// </summary>
    private TestControlGroup player1All;
    /// <summary>
    /// Lets the objective-2 reinforcement be handled whichever comes first: the group arriving or
    /// objective 2 being created. OnUnitGroupReceivedForPlayer sets it, and OnObjectiveCreated
    /// reads it.
    /// </summary>
    private bool obj2ReinforcementReceived = false;
    private ObjectiveState objState;

    /// <summary>
    /// Countdown of NoTransportSpace warnings. The attack-preparation markers in
    /// OnMinimapMarkerOccured are acted on only once two such warnings have been counted.
    /// </summary>
    private int ignoredWarningsLeft = 2;

    /// <summary>
    /// fin_sniper and fin_mortar choose which units form the forest infantry group. su_bt7, su_t26
    /// and kv_1 are registered as grenade targets in objective 3.
    /// </summary>
    public UnitPrototype fin_sniper, fin_mortar;
    public UnitPrototype su_bt7, su_t26, kv_1;

    /// <summary>
    /// Set in OnMarkerDestroyed when a camp's marker falls. The infantry search steps skip a camp
    /// that is already destroyed.
    /// </summary>
    bool obj3LeftCampDestroyed = false;
    bool obj3RightCampDestroyed = false;

    /// <summary>
    /// Join flags for the two parallel paths in StartEngagingOnSecondTarget. The path that finishes
    /// first only sets its own flag. The path that finishes second sees the other flag and starts
    /// the joint attack on moveTo_25.
    /// </summary>
    bool infantryArrived = false;
    bool vehiclesArrived = false;

    /// <summary>
    /// Adds a filtered subset of the given units to each group that is not null, so callers choose
    /// groups by position and pass null to skip one. allCombatGroup gets both combat vehicles and
    /// infantry but not supply units. One unit can therefore end up in several groups. For example,
    /// a vehicle given with both combatVehicleGroup and allCombatGroup lands in both.
    /// </summary>
    void SeparateUnitsToControlGroups(List<ServerUnit> reinforcementUnits, TestControlGroup infantryGroup = null, TestControlGroup combatVehicleGroup = null, TestControlGroup supplyGroup = null, TestControlGroup allCombatGroup = null)
    {
        if (infantryGroup != null)
        {
            infantryGroup.AddUnits(GetInfantryFromList(reinforcementUnits));
        }
        if (combatVehicleGroup != null)
        {
            combatVehicleGroup.AddUnits(GetCombatVehiclesFromList(reinforcementUnits, true, true, true, true));
        }
        if (supplyGroup != null)
        {
            supplyGroup.AddUnits(GetSupportFromList(reinforcementUnits, true, false, false));
        }
        if (allCombatGroup != null)
        {
            allCombatGroup.AddUnits(GetCombatVehiclesFromList(reinforcementUnits, true, true, true, true));
            allCombatGroup.AddUnits(GetInfantryFromList(reinforcementUnits));
        }
    }

    /// <summary>
    /// Creates all six groups. Every other handler uses these fields without null checks, so they
    /// depend on this running first.
    /// </summary>
    protected override void OnServerStart()
    {
        player1_obj1_forestInfantry = CreateTestControlGroup();
        player1AllInfantry = CreateTestControlGroup();
        player1AllCombatVehicles = CreateTestControlGroup();
        player1AllSupply = CreateTestControlGroup();
        player1_obj2_infantrySquad = CreateTestControlGroup();
        player1All = CreateTestControlGroup();
    }

    protected override void OnServerUpdate()
    {
    }

    /// <summary>
    /// Matches on the string form of the logic's runtime type. Type.ToString returns the
    /// namespace-qualified name, so these cases match only while the logic classes have no
    /// namespace.
    /// </summary>
    internal override void OnObjectiveCreated(Objective obj)
    {
        switch (obj.objectiveLogic.GetType().ToString())
        {
            case "Addon3_FI02_Mannerheim_OBJ1":
                objState = ObjectiveState.Objective_1;

                // Only mortar and sniper units from two resupply-area groups become the forest
                // infantry. The other units of those groups are handled later in OnRepairDone.
                SeparateUnitsToControlGroups(new List<ServerUnit>(
                    GetUnitGroup("G_obj1_player1_resupplyArea_1_1").units.Where(u => u.prototype == fin_mortar || u.prototype == fin_sniper).ToList())
                    ,player1_obj1_forestInfantry);
                SeparateUnitsToControlGroups(new List<ServerUnit>(
                    GetUnitGroup("G_obj1_player1_resupplyArea_2_6").units.Where(u => u.prototype == fin_mortar || u.prototype == fin_sniper).ToList())
                    , player1_obj1_forestInfantry);

                MoveToPoint(player1_obj1_forestInfantry.units, GetLocation("L_autoTest_moveTo_1").position, false);

                // The starter group moves to the same point. Its completion callback then sets up
                // ammo resupply, tank loading and the repair chain.
                MoveToPoint(GetUnitGroup("G_player1_Starter").units, GetLocation("L_autoTest_moveTo_1").position, false, null, delegate (UnitGroup a)
                {
                    // A forest unit needs ammo if its prototype carries bullets or HE and its
                    // current amount of that ammo is below 0.5.
                    List<ServerUnit> needAmmo = new List<ServerUnit>(
                        player1_obj1_forestInfantry.units.Where(u => (u.prototype.ammoBullet > 0 && u.state.resources.ammoBullet < 0.5f) || (u.prototype.ammoHE > 0 && u.state.resources.ammoHE < 0.5f)).ToList());
                    for (int i = 0; i < needAmmo.Count; i++)
                    {
                        ServerUnit needAmmoUnit = needAmmo[i];
                        UnitCommand ucmd = new UnitCommand(UnitCommandType.AmmoSelfSupply);
                        // The list is split between the two supply lorries with integer division.
                        // For 5 units, Count/2 is 2, so indices 3 and 4 go to Latil_1 and indices
                        // 0–2 go to Latil_2. For a single unit, 0 > 0 is false, so it goes to
                        // Latil_2.
                        ucmd.targetUnit = GetUnitGroup("G_player1_Starter").GetUnitByName((i > needAmmo.Count / 2) ? "FIN_supply_Latil_autoTest_1" : "FIN_supply_Latil_autoTest_2");
                        AddTestCommand(needAmmoUnit, ucmd);
                    }

                    ServerUnit Tank1 = GetUnitByName("FIN_BT7M_autoTest_Tank1");
                    ServerUnit Tank2 = GetUnitByName("FIN_T-26_model33_autoTest_Tank2");
                    ServerUnit repairLorry = GetUnitGroup("G_player1_Starter").GetUnitByName("FIN_repair_Latil");
                    // Starter units whose names contain the tank's tag are loaded into the
                    // matching tank.
                    LoadUnitsIntoUnit(GetUnitGroup("G_player1_Starter").units.Where(u => u.name.Contains("autoTest_Tank1")).ToList(), Tank1);
                    LoadUnitsIntoUnit(GetUnitGroup("G_player1_Starter").units.Where(u => u.name.Contains("autoTest_Tank2")).ToList(), Tank2);

                    UnitCommand ucmd1 = new UnitCommand(UnitCommandType.Repair);
                    ucmd1.targetUnit = Tank1;
                    UnitCommand ucmd2 = new UnitCommand(UnitCommandType.Repair);
                    ucmd2.targetUnit = Tank2;
                    // OnRepairDone is attached only to the Tank2 repair. That repair is added
                    // after the Tank1 repair with the extra true argument, so the next phase hangs
                    // off this second repair's completion.
                    ucmd2.CompletionDelegate += OnRepairDone;
                    AddTestCommand(repairLorry, ucmd1);
                    AddTestCommand(repairLorry, ucmd2, true);
                });

                break;
            case "Addon3_FI02_Mannerheim_OBJ2":
                objState = ObjectiveState.Objective_2;
                // If the reinforcement came before this objective, it is handled now. Otherwise
                // OnUnitGroupReceivedForPlayer handles it when it arrives.
                if (obj2ReinforcementReceived)
                {
                    HandleSecondObjectiveReinforcement(GetUnitGroup("G_player1_obj2_Reinforcement_1"));
                }
                break;
            case "Addon3_FI02_Mannerheim_OBJ3":
                objState = ObjectiveState.Objective_3;
                // In objective 3 the objective-2 squad attack-moves to moveTo_31, then moveTo_29.
                AttackMoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_31").position, false, null, delegate (UnitGroup a)
                {
                    AttackMoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_29").position);
                });
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Starts the objective-2 squad route. Five objective-1 groups are emptied first, but the squad
    /// group keeps its members. The squad route then runs attack-move to 2, move to 3, move back to
    /// 2, and then EASY_OBJ2_firstMovesCompleted.
    /// </summary>
    private void HandleSecondObjectiveReinforcement(UnitGroup reinforcementGroup)
    {
        player1_obj1_forestInfantry.ClearUnits();
        player1AllCombatVehicles.ClearUnits();
        player1AllSupply.ClearUnits();
        player1AllInfantry.ClearUnits();
        player1All.ClearUnits();

        // Only the infantry slot is given, so vehicles and supply units in the reinforcement group
        // are not added to any group.
        SeparateUnitsToControlGroups(reinforcementGroup.units, player1_obj2_infantrySquad);
        AddMedkitUsers(player1_obj2_infantrySquad.units);

        AttackMoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_2").position, false, null, delegate (UnitGroup a)
        {
            MoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_3").position, false, null, delegate (UnitGroup c)
            {
                MoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_2").position, false, null, delegate (UnitGroup b)
                {
                    EASY_OBJ2_firstMovesCompleted();
                });
            });
        });
    }

    /// <summary>
    /// Second leg of the squad route: attack-move to 14, then move back to 2, then
    /// EASY_OBJ2_SecondMovesCompleted.
    /// </summary>
    void EASY_OBJ2_firstMovesCompleted()
    {
        AttackMoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_14").position, false, null, delegate (UnitGroup a)
        {
            MoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_2").position, false, null, delegate (UnitGroup b)
            {
               EASY_OBJ2_SecondMovesCompleted();
            }, 10.0f);
        });
    }

    /// <summary>
    /// Third leg: attack-move to 3, formation attack-move to 10, formation move to 9, then
    /// EASY_OBJ2_thirdMovesCompleted.
    /// </summary>
    void EASY_OBJ2_SecondMovesCompleted()
    {
        AttackMoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_3").position, false, null, delegate (UnitGroup a)
        {
            AttackMoveToPointWithFormation(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_10"), 6, false, null, delegate (UnitGroup c)
            {
                MoveToPointWithFormation(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_9"), 6, false, null, delegate (UnitGroup b)
                 {
                     EASY_OBJ2_thirdMovesCompleted();
                 }, 0f);
            }, 10f);
        });
    }

    /// <summary>
    /// Last leg: formation move to 5, then a plain move to 13 with no callback, which ends the
    /// squad's objective-2 route.
    /// </summary>
    void EASY_OBJ2_thirdMovesCompleted()
    {
        MoveToPointWithFormation(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_5"), 6, false, null, delegate (UnitGroup a)
        {
            MoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_13").position);
        }, 15f);
    }


    /// <summary>
    /// A longer formation-based route over the same area: 14, 4, 2, then OBJ2_SecondMovesCompleted,
    /// which continues through 3, 5, 6 and later points.
    /// </summary>
    void OBJ2_FirstMovesCompleted()
    {
        AttackMoveToPointWithFormation(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_14"), 6, false, null, delegate (UnitGroup a)
        {
            AttackMoveToPointWithFormation(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_4"), 6, false, null, delegate (UnitGroup c)
            {
                MoveToPointWithFormation(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_2"), 6, false, null, delegate (UnitGroup b)
                 {
                     OBJ2_SecondMovesCompleted();
                 }, 10f);
            }, 5f);
        }, 5f);
    }
    /// <summary>
    /// Continues the formation route: formation move to 3, formation attack-move to 5, attack-move
    /// to 6, then OBJ2_ThridMovesCompleted.
    /// </summary>
    void OBJ2_SecondMovesCompleted()
    {
        MoveToPointWithFormation(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_3"), 6, false, null, delegate (UnitGroup a)
        {
            AttackMoveToPointWithFormation(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_5"), 6, false, null, delegate (UnitGroup c)
            {
                AttackMoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_6").position, false, null, delegate (UnitGroup b)
                 {
                     OBJ2_ThridMovesCompleted();
                 });
            }, 10f);
        }, 10f);
    }
    /// <summary>
    /// Visits 15, 7, 8, back to 7, then formation move to 10 before OBJ2_FourthMovesCompleted.
    /// </summary>
    void OBJ2_ThridMovesCompleted()
    {
        AttackMoveToPointWithFormation(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_15"), 6, false, null, delegate (UnitGroup a)
        {
            MoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_7").position, false, null, delegate (UnitGroup e)
            {

                AttackMoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_8").position, false, null, delegate (UnitGroup d)
                {
                    AttackMoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_7").position, false, null, delegate (UnitGroup c)
                    {
                       MoveToPointWithFormation(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_10"), 6, false, delegate (UnitGroup b)
                        {
                            OBJ2_FourthMovesCompleted();
                        }, null, 10f);
                    });
                });
            });
        }, 5f);
    }
    /// <summary>
    /// Moves to 9, then formation move to 10, then OBJ2_FithMovesCompleted.
    /// </summary>
    void OBJ2_FourthMovesCompleted()
    {
        MoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_9").position, false, null, delegate (UnitGroup a)
        {
            MoveToPointWithFormation(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_10"), 6, false, null, delegate (UnitGroup b)
            {
                OBJ2_FithMovesCompleted();
            }, 10f);
        });
    }

    /// <summary>
    /// Moves through 11, 12 and 13, then ends with an attack-move to 31.
    /// </summary>
    void OBJ2_FithMovesCompleted()
    {
        MoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_11").position, false, null, delegate (UnitGroup a)
        {
            MoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_12").position, false, null, delegate (UnitGroup c)
            {
                MoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_13").position, false, delegate (UnitGroup b)
                {
                    AttackMoveToPoint(player1_obj2_infantrySquad.units, GetLocation("L_autoTest_moveTo_31").position);
                });
            });
        });
    }

    /// <summary>
    /// Runs when the Tank2 repair completes. It collects vehicles and supply units, starts
    /// resupply, and after 120 s moves the tanks and forest infantry to the right-side positions
    /// and puts the leftover infantry into trenches.
    /// </summary>
    void OnRepairDone(ServerUnit executor, UnitCommand ucmd)
    {
        SeparateUnitsToControlGroups(GetUnitGroup("G_player1_Starter").units, null, player1AllCombatVehicles, player1AllSupply);
        SeparateUnitsToControlGroups(GetUnitGroup("G_obj1_player1_resupplyArea_1_2").units, null, player1AllCombatVehicles);

        // The control group's list is copied, so adding resupply area 2_1 units below does not put
        // them into player1AllCombatVehicles.
        List<ServerUnit> resupplyGroup = new List<ServerUnit>(player1AllCombatVehicles.units);
        resupplyGroup.AddRange(GetUnitGroup("G_obj1_player1_resupplyArea_2_1").units);
        StartSupplyOperation(resupplyGroup, player1AllSupply.units, true, true, 0.5f, 1f, 0.1f, 1.0f);
        DelayCall(120f, delegate
        {
            MoveToPointWithFormation(player1AllCombatVehicles.units, GetLocation("L_autoTest_obj1_RightTank"), 2);
            MoveToPointWithFormation(player1_obj1_forestInfantry.units, GetLocation("L_autoTest_obj1_RightInfantry"), 6);

            List<ServerUnit> infantryRemaining = GetInfantryFromList(GetUnitGroup("G_player1_Starter").units);
            LoadUnitsIntoUnit(infantryRemaining, GetUnitByName("Trench_obj1_resupplyArea_1_6"), false);

            // This takes every unit of resupply area 2_6 that is not already in the forest group,
            // not only infantry, and loads it into the second trench.
            infantryRemaining = new List<ServerUnit>(GetUnitGroup("G_obj1_player1_resupplyArea_2_6").units.Where(u => !player1_obj1_forestInfantry.units.Contains(u)).ToList());
            LoadUnitsIntoUnit(infantryRemaining, GetUnitByName("Trench_obj1_resupplyArea_2_2"), false);
        });
    }

    /// <summary>
    /// The objective-2 reinforcement is checked by group name regardless of phase. Other groups are
    /// then handled by the current objState.
    /// </summary>
    internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
    {
        if (reinforcementGroup.name == "G_player1_obj2_Reinforcement_1")
        {
            obj2ReinforcementReceived = true;
            if (objState == ObjectiveState.Objective_2)
            {
                HandleSecondObjectiveReinforcement(reinforcementGroup);
            }
        }
        if (objState == ObjectiveState.Objective_1)
        {
            if (reinforcementGroup.name == "G_player1_obj1_Reinforcement_1")
            {
                // First objective-1 reinforcement: its combat vehicles join the vehicle group, and
                // its infantry goes into trench 2_1.
                SeparateUnitsToControlGroups(reinforcementGroup.units, null, player1AllCombatVehicles);
                LoadUnitsIntoUnit(reinforcementGroup.units.Where(u => u.IsInfantry()).ToList(), GetUnitByName("Trench_obj1_resupplyArea_2_1"), false);
            }
            else if (reinforcementGroup.name == "G_player1_obj1_Reinforcement_2")
            {
                // All infantry is added to the forest group, then every non-mortar, non-sniper
                // unit is removed and sent to trench 1_4. The filter runs over the whole group, so
                // only specialists remain.
                SeparateUnitsToControlGroups(reinforcementGroup.units, player1_obj1_forestInfantry, player1AllCombatVehicles);
                List<ServerUnit> specialinfantry = player1_obj1_forestInfantry.units.Where(u => u.prototype != fin_mortar && u.prototype != fin_sniper).ToList();
                player1_obj1_forestInfantry.RemoveUnits(specialinfantry);
                LoadUnitsIntoUnit(specialinfantry, GetUnitByName("Trench_obj1_resupplyArea_1_4"), false);
            }
        }
        else if (objState == ObjectiveState.Objective_2)
        {
            // In objective 2, infantry from any reinforcement group joins the squad and is
            // registered as a medkit user.
            SeparateUnitsToControlGroups(reinforcementGroup.units, player1_obj2_infantrySquad);
            AddMedkitUsers(player1_obj2_infantrySquad.units);
        }
        else if (objState == ObjectiveState.Objective_3)
        {
            // Objective-3 arrivals are unpacked in steps. Hatches open and passengers unload.
            // After 2 s the crews unload. After 1 more second the units are sorted into all four
            // groups, grenade use against the three Soviet tank prototypes is set up, and the
            // bunker advance starts.
            OpenHatches(reinforcementGroup.units);
            UnloadPassengers(reinforcementGroup.units, false);
            DelayCall(2f, delegate
            {
                UnloadCrewFromTransporters(reinforcementGroup.units);
                DelayCall(1f, delegate
                {
                    SeparateUnitsToControlGroups(reinforcementGroup.units, player1AllInfantry, player1AllCombatVehicles, player1AllSupply, player1All);
                    AddMedkitUsers(player1AllInfantry.units);
                    AddGrenadeTargetPrototype(new List<UnitPrototype>() { su_bt7, su_t26, kv_1 });
                    AddGrenadiers(player1AllInfantry.units);
                    OBJ3_MoveToFirstBunkers();
                });
            });
        }
    }
    /// <summary>
    /// The units list is copied once at call time, so units added to the groups later do not join
    /// these moves. Everyone advances through 16, 17, 18 and 19. Then infantry alone goes on to 20
    /// and 21 and starts the rescue.
    /// </summary>
    void OBJ3_MoveToFirstBunkers() {
        List<ServerUnit> tmg = new List<ServerUnit>(player1All.units);
        tmg.AddRange(player1AllSupply.units);

        AttackMoveToPointWithFormation(tmg, GetLocation("L_autoTest_moveTo_16"), 6, false, null, delegate (UnitGroup a)
        {
            AttackMoveToPointWithFormation(tmg, GetLocation("L_autoTest_moveTo_17"), 6, false, null, delegate (UnitGroup f)
            {
                AttackMoveToPointWithFormation(tmg, GetLocation("L_autoTest_moveTo_18"), 6, false, null, delegate (UnitGroup e)
                {
                    AttackMoveToPoint(tmg, GetLocation("L_autoTest_moveTo_19").position, false, null, delegate (UnitGroup d)
                    {
                        AttackMoveToPoint(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_20").position, false, null, delegate (UnitGroup c)
                        {
                            AttackMoveToPoint(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_21").position, false, null, delegate (UnitGroup b)
                            {
                                 InitRescueOperaton();
                            }, 20f);
                        }, 20f);

                    }, 20f);
                }, 30f);
            }, 15f);
        }, 20f);
    }

    /// <summary>
    /// Takes the last eight entries of player1AllInfantry: one into the repair vehicle, one into
    /// the rescue vehicle, and pairs into three tanks. With fewer than eight units the index goes
    /// negative and the lookup throws.
    /// </summary>
    void InitRescueOperaton()
    {
        ServerUnit rescueVehicle = GetUnitByName("SU_Recovery_Voroshilovets_autoTest_rescue");
        ServerUnit repairVehicle = GetUnitByName("SU_repair_autoTest_repair");
        ServerUnit inf8 = player1AllInfantry.units[player1AllInfantry.units.Count - 1];
        ServerUnit inf7 = player1AllInfantry.units[player1AllInfantry.units.Count - 2];
        ServerUnit inf6 = player1AllInfantry.units[player1AllInfantry.units.Count - 3];
        ServerUnit inf5 = player1AllInfantry.units[player1AllInfantry.units.Count - 4];
        ServerUnit inf4 = player1AllInfantry.units[player1AllInfantry.units.Count - 5];
        ServerUnit inf3 = player1AllInfantry.units[player1AllInfantry.units.Count - 6];
        ServerUnit inf2 = player1AllInfantry.units[player1AllInfantry.units.Count - 7];
        ServerUnit inf1 = player1AllInfantry.units[player1AllInfantry.units.Count - 8];
        LoadUnitIntoUnit(inf8, repairVehicle, false);
        LoadUnitIntoUnit(inf7, rescueVehicle, false);
        LoadUnitsIntoUnit(new List<ServerUnit> { inf6, inf5 }, GetUnitByName("SU_T-26_model33_autoTest_rescue_1"), false);
        LoadUnitsIntoUnit(new List<ServerUnit> { inf4, inf3 }, GetUnitByName("SU_BT7M_autoTest_rescue_2"), false);
        LoadUnitsIntoUnit(new List<ServerUnit> { inf2, inf1 }, GetUnitByName("SU_T-26_model33_autoTest_rescue_3"), false);

        // After 20 s the three crewed tanks join the vehicle groups. The repair vehicle then gets
        // a repair queue: rescue vehicle, tank 1, tank 2.
        DelayCall(20f, delegate {
            List<ServerUnit> rescueArmoredVehicle = new List<ServerUnit>() { GetUnitByName("SU_T-26_model33_autoTest_rescue_1"), GetUnitByName("SU_BT7M_autoTest_rescue_2"), GetUnitByName("SU_T-26_model33_autoTest_rescue_3") };
            SeparateUnitsToControlGroups(rescueArmoredVehicle, null, player1AllCombatVehicles, null, player1All);
            UnitCommand repairAfterRescue = new UnitCommand(UnitCommandType.Repair);
            repairAfterRescue.targetUnit = rescueVehicle;
            UnitCommand repairRescue = new UnitCommand(UnitCommandType.Repair);
            repairRescue.targetUnit = GetUnitByName("SU_T-26_model33_autoTest_rescue_1");
            UnitCommand repairRescue2 = new UnitCommand(UnitCommandType.Repair);
            repairRescue2.targetUnit = GetUnitByName("SU_BT7M_autoTest_rescue_2");
            AddTestCommand(repairVehicle, repairAfterRescue);
            AddTestCommand(repairVehicle, repairRescue, true);
            AddTestCommand(repairVehicle, repairRescue2, true);
            // 65 s after the loading, the repair vehicle moves to 28. 15 s later (80 s in) it is
            // ordered to repair the KV-1.
            DelayCall(45f, delegate {
                MoveToPoint(repairVehicle, GetLocation("L_autoTest_moveTo_28").position);
                DelayCall(15f, delegate
                {
                    UnitCommand repairLast = new UnitCommand(UnitCommandType.Repair);
                    repairLast.targetUnit = GetUnitByName("SU_KV-1_autoTest_rescue_4");
                    AddTestCommand(repairVehicle, repairLast);
                });
                // The rescue vehicle gets three tow cycles in queue. Each cycle is tow, drive to
                // moveTo_22, untow, for the two T-26s and the BT-7M.
                UnitCommand towTank = new UnitCommand(UnitCommandType.RequestRescueTow);
                towTank.targetUnit = GetUnitByName("SU_T-26_model33_autoTest_rescue_1");
                UnitCommand moveToRepair = new UnitCommand(UnitCommandType.MoveToPoint);
                moveToRepair.targetPoint = GetLocation("L_autoTest_moveTo_22").position;
                UnitCommand unTow = new UnitCommand(UnitCommandType.RescueUnTow);
                UnitCommand towTank2 = new UnitCommand(UnitCommandType.RequestRescueTow);
                towTank2.targetUnit = GetUnitByName("SU_BT7M_autoTest_rescue_2");
                UnitCommand moveToRepair2 = new UnitCommand(UnitCommandType.MoveToPoint);
                moveToRepair2.targetPoint = GetLocation("L_autoTest_moveTo_22").position;
                UnitCommand unTow2 = new UnitCommand(UnitCommandType.RescueUnTow);
                UnitCommand tow3 = new UnitCommand(UnitCommandType.RequestRescueTow);
                tow3.targetUnit = GetUnitByName("SU_T-26_model33_autoTest_rescue_3");
                UnitCommand moveToRepair3 = new UnitCommand(UnitCommandType.MoveToPoint);
                moveToRepair3.targetPoint = GetLocation("L_autoTest_moveTo_22").position;
                UnitCommand unTow3 = new UnitCommand(UnitCommandType.RescueUnTow);
                AddTestCommand(rescueVehicle, towTank);
                AddTestCommand(rescueVehicle, moveToRepair, true);
                AddTestCommand(rescueVehicle, unTow, true);
                AddTestCommand(rescueVehicle, towTank2, true);
                AddTestCommand(rescueVehicle, moveToRepair2, true);
                AddTestCommand(rescueVehicle, unTow2, true);
                AddTestCommand(rescueVehicle, tow3, true);
                AddTestCommand(rescueVehicle, moveToRepair3, true);
                AddTestCommand(rescueVehicle, unTow3, true);
                // 245 s after the rescue started (20 + 45 + 180), the vehicles are resupplied and
                // the advance resumes.
                DelayCall(180f, delegate {
                    StartSupplyOperation(player1AllCombatVehicles.units, player1AllSupply.units, true, true, 0.9f, 1f, 0.9f, 1.0f);
                    EndRescueOperation();
                });
            });
        });
    }
    /// <summary>
    /// Infantry attack-moves to 35 and then clears visible mines. The vehicles follow toward 23
    /// after 15 s.
    /// </summary>
    void EndRescueOperation()
    {
        AttackMoveToPoint(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_35").position, false, null, delegate (UnitGroup a)
        {
            AttackVisibleMinesInRange(player1AllInfantry.units);
        });
        DelayCall(15f, delegate
        {
            AttackMoveToPoint(player1AllCombatVehicles.units, GetLocation("L_autoTest_moveTo_23").position);
        });
    }

    /// <summary>
    /// Two paths run at once. Infantry goes to 29, merges in the objective-2 squad, sends riflemen
    /// to 32, clears mines, then moves through 34 to 33. Vehicles go through 24 to 29. The shared
    /// flags make the later finisher start the joint push to 25.
    /// </summary>
    void StartEngagingOnSecondTarget()
    {
        AttackMoveToPoint(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_29").position, false, null, delegate (UnitGroup a)
        {
            // Squad units join both infantry groups here, so they take part in the rest of
            // objective 3.
            SeparateUnitsToControlGroups(player1_obj2_infantrySquad.units, player1AllInfantry, null, null, player1All);
            // Only units whose prototype subtype is Rifle advance to 32. The mine attack
            // afterwards uses all infantry.
            AttackMoveToPoint(player1AllInfantry.units.Where(u => u.prototype.subtype == Subtype.Rifle).ToList(), GetLocation("L_autoTest_moveTo_32").position, false, null, delegate (UnitGroup i)
            {
                AttackVisibleMinesInRange(player1AllInfantry.units);
                DelayCall(15f, delegate
                {
                    MoveToPoint(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_34").position, false, null, delegate (UnitGroup b)
                    {
                        AttackMoveToPoint(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_33").position, false, null, delegate (UnitGroup c)
                        {
                            infantryArrived = true;
                            if(vehiclesArrived)
                            {
                                AttackMoveToPoint(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_25").position, false, null, delegate (UnitGroup d)
                                {
                                    // The search is skipped when the left camp fell before the
                                    // infantry reached 25.
                                    if (!obj3LeftCampDestroyed)
                                    {
                                        SearchOnLocation(player1AllInfantry.units, GetLocation("L_Autotest_Searchloc_1"));
                                    }
                                }, 30f);
                                DelayCall(10f, delegate
                                {
                                    AttackMoveToPoint(player1AllCombatVehicles.units, GetLocation("L_autoTest_moveTo_25").position);
                                });
                            }
                        }, 10f);
                    });
                });
            }, 10f);
        }, 10f);
        
        AttackMoveToPoint(player1AllCombatVehicles.units, GetLocation("L_autoTest_moveTo_24").position, false, null, delegate (UnitGroup a)
        {
            AttackMoveToPoint(player1AllCombatVehicles.units, GetLocation("L_autoTest_moveTo_29").position, false, null, delegate (UnitGroup c)
            {
                vehiclesArrived = true;
                if (infantryArrived)
                {
                    AttackMoveToPoint(player1AllInfantry.units, GetLocation("L_autoTest_moveTo_25").position, false, null, delegate (UnitGroup d)
                    {
                        if (!obj3LeftCampDestroyed)
                        {
                            SearchOnLocation(player1AllInfantry.units, GetLocation("L_Autotest_Searchloc_1"));
                        }
                    }, 30f);
                    DelayCall(10f, delegate
                    {//moveTo_25
                        AttackMoveToPoint(player1AllCombatVehicles.units, GetLocation("L_autoTest_moveTo_25").position);
                    });
                }
            }, 15f);
        },30f);
    }

    /// <summary>
    /// Acts only in objective 3. Markers are told apart by comparing their position with named
    /// locations, using Unity's Vector3 equality, which allows only a very small difference.
    /// </summary>
    internal override void OnMarkerDestroyed(Marker marker)
    {
        if (objState == ObjectiveState.Objective_3)
        {
            if (marker.position == GetLocation("L_obj3_leftBunker").position)
            {
                // Takes the last two infantry not yet on their way into a vehicle as the KV-1
                // crew. The rescue crews sent by InitRescueOperaton stay in the list until they
                // board (TestControlGroup.Update drops them then), so they are skipped here.
                List<ServerUnit> freeInfantry = player1AllInfantry.units.Where(u => u.state.currentCommandType != UnitCommandType.LoadUnit).ToList();
                // At least two free infantry are needed. With fewer, the index goes negative and
                // the lookup throws.
                ServerUnit inf2 = freeInfantry[freeInfantry.Count - 1];
                ServerUnit inf1 = freeInfantry[freeInfantry.Count - 2];
                // The two infantry crew the KV-1, and the rescue vehicle queues a tow of it to
                // moveTo_30.
                LoadUnitsIntoUnit(new List<ServerUnit> { inf2, inf1 }, GetUnitByName("SU_KV-1_autoTest_rescue_4"), false);
                ServerUnit rescueVehicle = GetUnitByName("SU_Recovery_Voroshilovets_autoTest_rescue");
                UnitCommand towTank = new UnitCommand(UnitCommandType.RequestRescueTow);
                towTank.targetUnit = GetUnitByName("SU_KV-1_autoTest_rescue_4");
                UnitCommand moveToRepair = new UnitCommand(UnitCommandType.MoveToPoint);
                moveToRepair.targetPoint = GetLocation("L_autoTest_moveTo_30").position;
                UnitCommand unTow = new UnitCommand(UnitCommandType.RescueUnTow);
                AddTestCommand(rescueVehicle, towTank);
                AddTestCommand(rescueVehicle, moveToRepair, true);
                AddTestCommand(rescueVehicle, unTow, true);

                // After 45 s the KV-1 joins the vehicle groups and resupply starts.
                // StartEngagingOnSecondTarget follows 45 s later, 90 s after the bunker fell.
                DelayCall(45f, delegate {
                    SeparateUnitsToControlGroups(new List<ServerUnit>() { GetUnitByName("SU_KV-1_autoTest_rescue_4") }, null, player1AllCombatVehicles, null, player1All);
                    StartSupplyOperation(player1AllCombatVehicles.units, player1AllSupply.units, true, true, 0.9f, 1f, 0.9f, 1.0f);
                    DelayCall(45f, StartEngagingOnSecondTarget);
                });
            }
            else if (marker.position == GetLocation("L_obj3_leftTarget").position)
            {
                // Vehicles and infantry advance together through 26 and 27. They search the right
                // camp only if its marker has not yet been destroyed.
                obj3LeftCampDestroyed = true;

                List<ServerUnit> tmg = new List<ServerUnit>(player1AllCombatVehicles.units);
                tmg.AddRange(player1AllInfantry.units);

                AttackMoveToPoint(tmg, GetLocation("L_autoTest_moveTo_26").position, false, null, delegate (UnitGroup a)
                {
                    AttackMoveToPoint(tmg, GetLocation("L_autoTest_moveTo_27").position, false, null, delegate (UnitGroup b)
                    {
                        if (!obj3RightCampDestroyed)
                        {
                            SearchOnLocation(player1AllInfantry.units, GetLocation("L_Autotest_Searchloc_2"));
                        }
                    }, 30f);
                }, 30f);
            }
            else if (marker.position == GetLocation("L_obj3_rightTarget").position)
            {
                // Only records the right camp's fall. The left-camp path reads this flag before
                // searching.
                obj3RightCampDestroyed = true;
            }
        }
    }

    /// <summary>
    /// The first two NoTransportSpace warnings only decrement the counter. Once it reaches zero, a
    /// warning of any type at a preparation position moves units. The warning that brings the
    /// counter to zero is itself checked, so a second NoTransportSpace warning at the right
    /// position already triggers the move.
    /// </summary>
    internal override void OnMinimapMarkerOccured(MinimapWarningType type, Vector3 pos)
    {
        if (type == MinimapWarningType.NoTransportSpace && ignoredWarningsLeft > 0)
        {
            ignoredWarningsLeft = ignoredWarningsLeft - 1;
        }

        if (ignoredWarningsLeft == 0)
        {
            // Right-side preparation sends the tanks and forest infantry to their right positions,
            // both with formation argument 2. The left side uses 6 for the tanks.
            if (pos == GetLocation("L_obj1_rightAttackPrepare_1").position)
            {
                MoveToPointWithFormation(player1AllCombatVehicles.units, GetLocation("L_autoTest_obj1_RightTank"), 2);
                MoveToPointWithFormation(player1_obj1_forestInfantry.units, GetLocation("L_autoTest_obj1_RightInfantry"), 2);
            }
            else if(pos == GetLocation("L_obj1_leftAttackPrepare_1").position)
            {
                MoveToPointWithFormation(player1AllCombatVehicles.units, GetLocation("L_autoTest_obj1_LeftTank"), 6);
                MoveToPointWithFormation(player1_obj1_forestInfantry.units, GetLocation("L_autoTest_obj1_LeftInfantry"), 2);
            }
        }
    }
}
