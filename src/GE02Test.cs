/*
 * Scripted autotest for mission GE02 that moves Player1's units between autotest locations as
 * objectives, reinforcements and destroyed targets come in. The core force and each reinforcement
 * group are sorted by type into shared control groups. All later orders target those groups, so
 * units that join later follow the same routes. objState records the newest objective and limits
 * which reactions may run: the bridge-builder replacement, the push to move8, and the bunker
 * follow-ups. A single repair unit held in bridgeBuilder builds the south pontoon bridge, and
 * another repair unit takes over if it dies during Objective2.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class GE02Test : MissionTest
{
    #region save data

    /// <summary>
    /// The control groups are created in OnServerStart and filled by SeparateUnitsToControlGroups.
    /// player1All holds both combat vehicles and infantry.
    /// </summary>
    private TestControlGroup player1CombatVehicles;
    private TestControlGroup player1Infantry;
    private TestControlGroup player1All;
    private TestControlGroup player1Support;

    private enum ObjectiveState
    {
        Start,
        Objective1,
        Objective2,
        Objective3,
        Objective4,
    }

    /// <summary>
    /// Set only in OnObjectiveCreated and read by later callbacks to decide whether a reaction
    /// still applies.
    /// </summary>
    private ObjectiveState objState;
    /// <summary>
    /// The repair unit that was given the south pontoon deploy. It stays null until Reinforcement_1
    /// reaches L_autotest_move4 with a repair unit among its support.
    /// </summary>
    private ServerUnit bridgeBuilder;
    /// <summary>
    /// Grenade-target prototypes, passed to AddGrenadeTargetPrototype in the Reinforcement_2 and
    /// GE02_Obj2 phases.
    /// </summary>
    public UnitPrototype turret;
    public UnitPrototype mainBunker;
    public UnitPrototype hotchkiss;

    #endregion

    #region private methods

    void InitControlGroups()
    {
        player1CombatVehicles = CreateTestControlGroup();
        player1Infantry = CreateTestControlGroup();
        player1Support = CreateTestControlGroup();
        player1All = CreateTestControlGroup();
    }

    protected override void OnServerStart()
    {
        InitControlGroups();
    }

    /// <summary>
    /// Adds the matching subset of the units to each group that is passed in, and skips groups left
    /// null. The same combat-vehicle filter feeds both combatVehicleGroup and allCombatGroup, so a
    /// vehicle can be in both.
    /// </summary>
    void SeparateUnitsToControlGroups(
        List<ServerUnit> reinforcementUnits,
        TestControlGroup infantryGroup = null,
        TestControlGroup combatVehicleGroup = null,
        TestControlGroup tankGroup = null,
        TestControlGroup spArtilleryGroup = null,
        TestControlGroup supplyGroup = null,
        TestControlGroup allCombatGroup = null)
    {
        if (infantryGroup != null)
        {
            infantryGroup.AddUnits(GetInfantryFromList(reinforcementUnits));
            // Infantry placed in a group are also registered for medkit use.
            AddMedkitUsers(GetInfantryFromList(reinforcementUnits));
        }

        if (combatVehicleGroup != null)
        {
            combatVehicleGroup.AddUnits(GetCombatVehiclesFromList(reinforcementUnits, true, true, true, true, false, false));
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
            supplyGroup.AddUnits(GetSupportFromList(reinforcementUnits, true, true, false));
        }

        if (allCombatGroup != null)
        {
            allCombatGroup.AddUnits(GetCombatVehiclesFromList(reinforcementUnits, true, true, true, true, false, false));
            allCombatGroup.AddUnits(GetInfantryFromList(reinforcementUnits));
        }
    }

    internal override void OnObjectiveCreated(Objective obj)
    {
        string newObjName = obj.objectiveLogic.GetType().ToString();
 
         // Obj1 sorts the core force and runs it through move1 to move3, chaining each leg from
         // the previous completion callback.
         if (newObjName == "GE02_Obj1")
         {
            objState = ObjectiveState.Objective1;
            UnitGroup unitGroup = GetUnitGroup("G_player1_Core");
            SeparateUnitsToControlGroups(unitGroup.units, player1Infantry, player1CombatVehicles, null, null, player1Support, player1All);

            OpenHatches(player1CombatVehicles.units);

            AttackMoveToPoint(player1All.units, GetLocation("L_autotest_move1").position, false, null, a =>
            {
                AttackMoveToPoint(player1All.units, GetLocation("L_autotest_move2").position, false, null, b =>
                {
                    AttackMoveToPoint(player1All.units, GetLocation("L_autotest_move3").position, false, null, null, 0.0f);
                }, 0.0f);
            }, 0.0f);
        }
        else if (newObjName == "GE02_Obj1b")
        {
            objState = ObjectiveState.Objective2;
        }
        else if (newObjName == "GE02_Obj1c_south")
        {
            objState = ObjectiveState.Objective3;
            // The unit chosen in Reinforcement_1 is sent on to move5 once the south objective
            // appears.
            MoveToPoint(bridgeBuilder, GetLocation("L_autotest_move5").position, false, null);
        }
        else if (newObjName == "GE02_Obj2")
        {
            objState = ObjectiveState.Objective4;

            // The grenade search for the earlier turret target is stopped before new grenadiers
            // and prototypes are added at move11.
            StopGrenadeTargetSearch();

            AttackMoveToPoint(player1Infantry.units, GetLocation("L_autotest_move9").position, false, null, a =>
            {
                AttackMoveToPoint(player1Infantry.units, GetLocation("L_autotest_move10").position, false, null, b =>
                {
                    AttackMoveToPoint(player1Infantry.units, GetLocation("L_autotest_move11").position, false, null, null, 0.0f);
                    AddGrenadiers(player1Infantry.units);
                    AddGrenadeTargetPrototype(new List<UnitPrototype>() { turret, mainBunker, hotchkiss });
                }, 0.0f);
            }, 0.0f);

            // Vehicles use a plain move, not an attack-move, and go straight to move13 while the
            // infantry chain runs.
            MoveToPoint(player1CombatVehicles.units, GetLocation("L_autotest_move13").position, false, null, null, 0.0f);
        }
    }

    internal override void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {
        // Wiping out this artillery group sends infantry and vehicles on to move12.
        if (unitGroup.name == "G_obj2_supportArtillery_1")
        {
            AttackMoveToPoint(player1Infantry.units, GetLocation("L_autotest_move12").position, false, null, null, 0.0f);
            MoveToPoint(player1CombatVehicles.units, GetLocation("L_autotest_move12").position, false, null, null, 0.0f);
        }
    }

    internal override void OnReinforcementArrived(UnitGroup reinforcementGroup)
    {
        if (reinforcementGroup.name == "G_player1_Reinforcement_1")
        {
            OpenHatches(reinforcementGroup.units);
            
            // Only combat vehicles and infantry move to move3 first. The units are sorted into
            // control groups after they arrive, and support follows in a separate order.
            List<ServerUnit> allCombat = new List<ServerUnit>(GetCombatVehiclesFromList(reinforcementGroup.units, true, true, true, true, false, false));
            allCombat.AddRange(GetInfantryFromList(reinforcementGroup.units));

            MoveToPoint(allCombat, GetLocation("L_autotest_move3").position, false, null, a =>
            {
                SeparateUnitsToControlGroups(reinforcementGroup.units, player1Infantry, player1CombatVehicles, null, null, player1Support, player1All);
                MoveToPoint(player1Support.units, GetLocation("L_autotest_move3").position, false, null, null, 0.0f);

                AttackMoveToPoint(player1All.units, GetLocation("L_autotest_move4").position, false, null, h =>
                {
                    foreach (ServerUnit supportUnit in player1Support.units)
                    {
                        // The first repair-subtype support unit becomes the bridge builder and
                        // deploys on the first unit of PontoonSouth. The loop stops after it.
                        if (supportUnit.prototype.subtype == Subtype.Repair)
                        {
                            bridgeBuilder = supportUnit;

                            UnitGroup pg = GetUnitGroup("PontoonSouth");

                            DeployBridge(bridgeBuilder, pg.units[0], false);

                            // The builder is filtered out so that it is not also sent to move4
                            // while it deploys.
                            MoveToPoint(player1Support.units.Where(u => !ReferenceEquals(u, bridgeBuilder)).ToList(), GetLocation("L_autotest_move4").position, false, null, null, 0.0f);
                            break;
                        }
                    }
                }, 0.0f);
            }, 0.0f);
        }
        else if(reinforcementGroup.name == "G_player1_Reinforcement_2")
        {
            UnloadPassengers(reinforcementGroup.units, false);
            OpenHatches(reinforcementGroup.units);

            // After unloading passengers, the group waits one second before moving to move4.
            DelayCall(1.0f, () =>
            {
                MoveToPoint(reinforcementGroup.units, GetLocation("L_autotest_move4").position, false, null, a =>
                {
                    SeparateUnitsToControlGroups(reinforcementGroup.units, player1Infantry, player1CombatVehicles, null, null, player1Support, player1All);

                    MoveToPoint(player1Infantry.units, GetLocation("L_autotest_move6").position, false, null, null, 0.0f);
                    AddGrenadiers(player1Infantry.units);
                    AddGrenadeTargetPrototype(turret);
            
                    DelayCall(15.0f, () =>
                    {
                        MoveToPoint(player1CombatVehicles.units, GetLocation("L_autotest_move7").position, false, null, h =>
                        {
                            // Vehicles push everyone to move8 only if the south objective has
                            // appeared by the time they reach move7. Otherwise the callback does
                            // nothing.
                            if (objState == ObjectiveState.Objective3)
                            {
                                AttackMoveToPoint(player1All.units, GetLocation("L_autotest_move8").position, false, null, null, 0.0f);
                            }
                        }, 0.0f);
                    });
                }, 0.0f);
            });
        }
    }

    internal override void OnMarkerDestroyed(Marker marker)
    {
         // Bunker reactions apply only in Objective4. The location that contains the destroyed
         // marker chooses the route.
         if (objState == ObjectiveState.Objective4)
         {
            if  (GetLocation("L_obj2_southBunker").IsInLocation(marker.position))
            {
                MoveToPoint(player1CombatVehicles.units, GetLocation("L_autotest_move15").position, false, null, null, 0.0f);

                AttackMoveToPoint(player1Infantry.units, GetLocation("L_autotest_move14").position, false, null, a =>
                {
                    // The infantry lie down once they reach move14.
                    LayDownUnits(player1Infantry.units, false);
                }, 0.0f);
            }
            else if (GetLocation("L_obj2_mainBunker").IsInLocation(marker.position))
            {
                MoveToPoint(player1CombatVehicles.units, GetLocation("L_autotest_move16").position, false, null, null, 0.0f);
                AttackMoveToPoint(player1Infantry.units, GetLocation("L_autotest_move16").position, false, null, null, 0.0f);
            }
         }
    }

    internal override void OnUnitDied(ServerUnit unit)
    {
         // Only a dead bridge builder from Player1's support group, and only during Objective2,
         // triggers a replacement.
         if (unit.state.player == PlayerId.Player1 && 
             player1Support.units.Contains(unit) && 
             objState == ObjectiveState.Objective2 &&
             ReferenceEquals(unit, bridgeBuilder))
         {
            // find new bridgeBuilder if last one died BEFORE bridge is built
            foreach (ServerUnit u in player1Support.units)
            {
                // The dead unit is skipped by reference in case it is still in the group. If no
                // other repair unit exists, bridgeBuilder keeps pointing at the dead unit.
                if (u.prototype.subtype == Subtype.Repair && !ReferenceEquals(u, unit))
                {
                    bridgeBuilder = u;
                    UnitGroup pg = GetUnitGroup("PontoonSouth");
                    DeployBridge(bridgeBuilder, pg.units[0], false);
                    break;
                }
            }
         }
    }

    #endregion
}
