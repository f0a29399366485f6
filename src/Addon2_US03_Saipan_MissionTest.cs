/*
 * Drives an automated playthrough of an amphibious assault mission by sending scripted orders to
 * the player's units as the mission raises events. Three control groups are created in
 * OnServerStart and filled as units come ashore: by the two landing routines, by the Sherman and
 * paratrooper handlers, and by the second reinforcement group. Almost every advance targets
 * allCombatUnits. Each advance is a chain of formation moves in which a unit group's first-arrival
 * callback issues the next waypoint. Two flags are shared across the chains: paratrooperTrigger
 * lets the third assault start only once, and thirdObjectiveCompleted cancels its final search.
 */
using UnityEngine;
using System.Collections.Generic;

public class Addon2_US03_Saipan_MissionTest : MissionTest
{    
    /// <summary>
    /// Infantry, combat vehicles, and the union of both; they stay null until OnServerStart runs,
    /// so no handler that adds units may run before it.
    /// </summary>
    TestControlGroup infantryGroup;
    TestControlGroup combatVehicleGroup;
    TestControlGroup allCombatUnits;

    /// <summary>
    /// Units are split by reference comparison against these two prototypes; any unit matching
    /// neither goes into the transport list.
    /// </summary>
    public UnitPrototype us_landingboat_1;
    public UnitPrototype us_landingboat_2;

    /// <summary>
    /// Registered as grenade targets after each landing through AddGrenadeTargetPrototype.
    /// </summary>
    public UnitPrototype jp_tank_type95;
    public UnitPrototype jp_tank_type97;
    public UnitPrototype jp_tank_type97_shinto;
    public UnitPrototype jp_soko;

    /// <summary>
    /// OnParatrooperLanded runs once per paratrooper, so paratrooperTrigger keeps the delayed third
    /// assault from being scheduled again; thirdObjectiveCompleted is read at the end of that
    /// assault.
    /// </summary>
    bool paratrooperTrigger = false, thirdObjectiveCompleted = false;

    public Addon2_US03_Saipan_MissionTest() : base()
    {

    }

    protected override void OnServerStart()
    {
        infantryGroup = this.CreateTestControlGroup();
        combatVehicleGroup = this.CreateTestControlGroup();
        allCombatUnits = this.CreateTestControlGroup();
    }

    internal override void OnObjectiveSucceeded(Objective obj)
    {
        // Dispatches on the objective logic's runtime type name. Type.ToString returns the
        // namespace-qualified name, so these literals match only if the classes sit in the global
        // namespace.
        string indexerString = obj.objectiveLogic.GetType().ToString();

        if (indexerString == "Addon2_US03_Saipan_Obj1")
        {
            StopGrenadeTargetSearch();
            // moveTo_5 is also the point the second landing's amphibious vehicles head for.
            AttackMoveToPoint(allCombatUnits.units, GetLocation("L_autoTest_moveTo_5").position);
        }
        else if (indexerString == "Addon2_US03_Saipan_Obj2")
        {
            this.MoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_11"), 6);
        }
        else if (indexerString == "Addon2_US03_Saipan_Obj3")
        {
            // Set before the moves so that a pending callback at the end of
            // OnThirdLandingPartyArrived skips its search. Vehicles and infantry are sent to
            // separate points.
            thirdObjectiveCompleted = true;
            StopGrenadeTargetSearch();
            this.MoveToPointWithFormation(combatVehicleGroup.units, GetLocation("L_autoTest_moveTo_16"), 6);
            this.MoveToPointWithFormation(infantryGroup.units, GetLocation("L_autoTest_moveTo_14"), 6);
        }
    }

    internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
    {
        // Only these two group names are handled here; any other reinforcement group gets no
        // orders from this method.
        if (reinforcementGroup.name == "G_player1_Core")
        {
            InitiateFirstLanding(reinforcementGroup);
        }
        else if (reinforcementGroup.name == "G_player1_Reinforcement_2")
        {
            AttackMoveToPointWithFormation(reinforcementGroup.units, GetLocation("L_autoTest_moveTo_11"), 6);
            // The move order goes out before the units join the control groups, so it reaches only
            // this group's units.
            SeparateUnitsToControlGroups(reinforcementGroup.units, infantryGroup, combatVehicleGroup, allCombatUnits);
        }
    }

    void InitiateFirstLanding(UnitGroup unitGroup)
    {
        // Boats get unload commands, while everything else drives ashore as a transport.
        List<ServerUnit> landingBoats = new List<ServerUnit>();
        List<ServerUnit> landingBoatCrew = new List<ServerUnit>();
        List<ServerUnit> amphibiousTransports = new List<ServerUnit>();

        foreach (var unit in unitGroup.units)
        {
            if (unit.prototype == us_landingboat_1 || unit.prototype == us_landingboat_2)
            {
                landingBoats.Add(unit);
            }
            else
            {
                amphibiousTransports.Add(unit);
            }
        }

        // Boats are indexed directly, so the core group must contain at least two landing boats or
        // an ArgumentOutOfRangeException is thrown. The facing comes from the location's Y
        // rotation.
        var lc = new UnitCommand(UnitCommandType.UnloadToPoint);
        lc.targetPoint = GetLocation("L_autoTest_unloadTo_1").position;
        lc.direction = GetLocation("L_autoTest_unloadTo_1").rotation.eulerAngles.y;
        AddTestCommand(landingBoats[0], lc);

        lc = new UnitCommand(UnitCommandType.UnloadToPoint);
        lc.targetPoint = GetLocation("L_autoTest_unloadTo_2").position;
        lc.direction = GetLocation("L_autoTest_unloadTo_2").rotation.eulerAngles.y;
        AddTestCommand(landingBoats[1], lc);

        // Takes a snapshot of each boat's crew and cargo now, while they are still aboard, so that
        // these units can be grouped later.
        landingBoatCrew.AddRange(landingBoats[0].crewManager.units);
        landingBoatCrew.AddRange(landingBoats[0].cargoManager.units);
        landingBoatCrew.AddRange(landingBoats[1].crewManager.units);
        landingBoatCrew.AddRange(landingBoats[1].cargoManager.units);

        // Once the group's first-arrival callback fires (delay argument 20), passengers unload,
        // then crews unload one second later, then the grouping runs one second after that, about
        // two seconds after the callback.
        MoveToPointWithFormation(amphibiousTransports, GetLocation("L_autoTest_moveTo_1"), 6, groupFirstArrivedDelegate:
        delegate (UnitGroup g1)
        {
            UnloadPassengers(amphibiousTransports, false);

            DelayCall(1f, delegate 
            {
                UnloadCrewFromTransporters(amphibiousTransports, false);

                DelayCall(1f, delegate
                {
                    // Adds the boat occupants to every unit of the original group, boats included.
                    // SeparateUnitsToControlGroups keeps only what its infantry and vehicle
                    // filters return.
                    List<ServerUnit> allReinforcements = new List<ServerUnit>(landingBoatCrew);
                    allReinforcements.AddRange(unitGroup.units);
                    SeparateUnitsToControlGroups(allReinforcements, infantryGroup, combatVehicleGroup, allCombatUnits);
                    AddMedkitUsers(infantryGroup.units);
                    AddGrenadiers(infantryGroup.units);

                    // Rebuilt as a new list on each landing, with the same four prototypes.
                    AddGrenadeTargetPrototype(new List<UnitPrototype>() { jp_tank_type95, jp_tank_type97, jp_tank_type97_shinto, jp_soko });

                    OnFirstLandingPartyArrived();
                });
            });
        }
        , groupFirstArrivedDelay: 20f);
    }

    /// <summary>
    /// Three chained attack-moves: reaching moveTo_2 sends the force to moveTo_3, and reaching
    /// moveTo_3 sends it to moveTo_4, each with delay argument 20.
    /// </summary>
    void OnFirstLandingPartyArrived()
    {
        AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_2"), 6, groupFirstArrivedDelegate:
        delegate (UnitGroup b1)
        {
            AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_3"), 6, groupFirstArrivedDelegate:
            delegate (UnitGroup b2)
            {
                AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_4"), 6);
            }, groupFirstArrivedDelay: 20f);
        }, groupFirstArrivedDelay: 20f);
    }

    /// <summary>
    /// Same sequence as the first landing but with three boats, so unitGroup must contain at least
    /// three landing-boat units.
    /// </summary>
    internal void InitiateSecondLanding(UnitGroup unitGroup)
    {
        List<ServerUnit> landingBoats = new List<ServerUnit>();
        List<ServerUnit> landingBoatCrew = new List<ServerUnit>();
        List<ServerUnit> amphibiousVehicles = new List<ServerUnit>();

        foreach (var unit in unitGroup.units)
        {
            if (unit.prototype == us_landingboat_1 || unit.prototype == us_landingboat_2)
            {
                landingBoats.Add(unit);
            }
            else
            {
                amphibiousVehicles.Add(unit);
            }
        }

        var lc = new UnitCommand(UnitCommandType.UnloadToPoint);
        lc.targetPoint = GetLocation("L_autoTest_unloadTo_3").position;
        lc.direction = GetLocation("L_autoTest_unloadTo_3").rotation.eulerAngles.y;
        AddTestCommand(landingBoats[0], lc);

        lc = new UnitCommand(UnitCommandType.UnloadToPoint);
        lc.targetPoint = GetLocation("L_autoTest_unloadTo_4").position;
        lc.direction = GetLocation("L_autoTest_unloadTo_4").rotation.eulerAngles.y;
        AddTestCommand(landingBoats[1], lc);

        lc = new UnitCommand(UnitCommandType.UnloadToPoint);
        lc.targetPoint = GetLocation("L_autoTest_unloadTo_5").position;
        lc.direction = GetLocation("L_autoTest_unloadTo_5").rotation.eulerAngles.y;
        AddTestCommand(landingBoats[2], lc);

        landingBoatCrew.AddRange(landingBoats[0].crewManager.units);
        landingBoatCrew.AddRange(landingBoats[0].cargoManager.units);
        landingBoatCrew.AddRange(landingBoats[1].crewManager.units);
        landingBoatCrew.AddRange(landingBoats[1].cargoManager.units);
        landingBoatCrew.AddRange(landingBoats[2].crewManager.units);
        landingBoatCrew.AddRange(landingBoats[2].cargoManager.units);

        MoveToPointWithFormation(amphibiousVehicles, GetLocation("L_autoTest_moveTo_5"), 6, groupFirstArrivedDelegate:
        delegate (UnitGroup g1)
        {
            UnloadPassengers(amphibiousVehicles, false);

            DelayCall(1f, delegate
            {
                UnloadCrewFromTransporters(amphibiousVehicles, false);

                DelayCall(1f, delegate
                {
                    List<ServerUnit> allReinforcements = new List<ServerUnit>(landingBoatCrew);
                    allReinforcements.AddRange(unitGroup.units);
                    // Units of the SPArtillery subtype are dropped here, so they never join a
                    // control group and receive no later advance orders.
                    allReinforcements.RemoveAll(delegate(ServerUnit u) { return u.prototype.subtype == Subtype.SPArtillery; }); //Remove M7 Priests
                    SeparateUnitsToControlGroups(allReinforcements, infantryGroup, combatVehicleGroup, allCombatUnits);
                    AddMedkitUsers(infantryGroup.units);
                    AddGrenadiers(infantryGroup.units);

                    AddGrenadeTargetPrototype(new List<UnitPrototype>() { jp_tank_type95, jp_tank_type97, jp_tank_type97_shinto, jp_soko });

                    OnSecondLandingPartyArrived();
                });
            });
        }
        , groupFirstArrivedDelay: 20f);
    }

    /// <summary>
    /// The waypoints run in the order 6, 10, 7, 8, 9 rather than in numeric order, each step using
    /// delay argument 10.
    /// </summary>
    void OnSecondLandingPartyArrived()
    {
        AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_6"), 6, groupFirstArrivedDelegate:
        delegate (UnitGroup b1)
        {
            AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_10"), 6, groupFirstArrivedDelegate:
            delegate (UnitGroup d1)
            {
                AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_7"), 6, groupFirstArrivedDelegate:
                delegate (UnitGroup b2)
                {
                    AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_8"), 6, groupFirstArrivedDelegate:
                    delegate (UnitGroup b3)
                    {
                        AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_9"), 6);
                    }, groupFirstArrivedDelay: 10f);
                }, groupFirstArrivedDelay: 10f);
            }, groupFirstArrivedDelay: 10f);
        }, groupFirstArrivedDelay: 10f);
    }

    internal void OnShermanLanded(ServerUnit unit)
    {
        // Each landed Sherman joins both the vehicle group and the combined group, so it receives
        // the vehicle-only order in the third-objective handler.
        combatVehicleGroup.AddUnits(unit);
        allCombatUnits.AddUnits(unit);
    }

    internal void OnParatrooperLanded(ServerUnit unit)
    {
        infantryGroup.AddUnits(unit);
        allCombatUnits.AddUnits(unit);

        // Only the first paratrooper schedules the assault; later paratrooper landings just join
        // the groups. Forty seconds after that first landing, OnThirdLandingPartyArrived runs.
        if (!paratrooperTrigger)
        {
            paratrooperTrigger = true;
            DelayCall(40f, OnThirdLandingPartyArrived);
        }
    }

    void OnThirdLandingPartyArrived()
    {
        // Reapplied to the whole infantry group, which now includes the paratroopers.
        AddMedkitUsers(infantryGroup.units);
        AddGrenadiers(infantryGroup.units);

        AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_12"), 6, groupFirstArrivedDelegate:
            delegate (UnitGroup b1) 
            {
                // Two tactical bomber strikes are called five seconds apart. The attack-move to
                // moveTo_15 below is issued at once and does not wait for the strikes.
                CallAirStrike(AircraftType.TacBomber, GetLocation("L_airStrike_1"));

                DelayCall(5f, delegate
                {
                CallAirStrike(AircraftType.TacBomber, GetLocation("L_airStrike_2"));
                });

                AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_15"), 6, groupFirstArrivedDelegate:
                delegate (UnitGroup b3)
                {
                    AttackMoveToPointWithFormation(allCombatUnits.units, GetLocation("L_autoTest_moveTo_13"), 6, groupFirstArrivedDelegate:
                    delegate (UnitGroup b2)
                    {
                        // If objective 3 succeeded before this last waypoint was reached, the
                        // search is skipped and the units keep their third-objective move orders.
                        if (!thirdObjectiveCompleted)
                        {
                            this.SearchOnLocation(allCombatUnits.units, GetLocation("L_autoTest_search_1"));
                        }
                    }, groupFirstArrivedDelay: 10f);
                }, groupFirstArrivedDelay: 20f);
            }, groupFirstArrivedDelay: 20f);
    }

    internal void ShootArtilleryOnLocation(string locationName)
    {
        // Any named location gets an artillery strike; L_artilleryStrike_1 also triggers a recon
        // air strike on L_artilleryStrike_3.
        CallArtilleryStrike(GetLocation(locationName));

        if (locationName == "L_artilleryStrike_1")
        {
            CallAirStrike(AircraftType.Recon, GetLocation("L_artilleryStrike_3"));
        }
    }

    /// <summary>
    /// The parameters shadow the fields of the same names, and callers pass those fields. A null
    /// group is skipped, so a caller can fill only some of the groups.
    /// </summary>
    void SeparateUnitsToControlGroups(List<ServerUnit> reinforcementUnits, MissionTest.TestControlGroup infantryGroup = null, MissionTest.TestControlGroup combatVehicleGroup = null, MissionTest.TestControlGroup allCombatGroup = null)
    {
        List<ServerUnit> spGroup = GetCombatVehiclesFromList(reinforcementUnits, true, true, true, true, false, true);
        List<ServerUnit> infList = GetInfantryFromList(reinforcementUnits);

        if (infantryGroup != null)
        {
            infantryGroup.AddUnits(infList);
        }

        if (combatVehicleGroup != null)
        {
            combatVehicleGroup.AddUnits(spGroup);
        }

        if (allCombatGroup != null)
        {
            // The combined group gets both filtered lists, so it holds every unit that either
            // filter returned.
            allCombatGroup.AddUnits(spGroup);
            allCombatGroup.AddUnits(infList);
        }
    }
}
