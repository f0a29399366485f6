/*
 * Drives an automated playthrough of a mission by reacting to server callbacks: an objective being
 * created, a reinforcement group entering a location, and a marker being destroyed. Player 1 units
 * are sorted into infantry, combat-vehicle and support lists, and then sent with attack-move
 * orders through a series of named locations. Most steps pair two Demolish commands for the units
 * held in dozer1 and dozer2. Only dozer1's completion starts the next step, after a delay, and
 * each attack-move's arrival callback calls the next private method. As a result the chain runs
 * MarchForObjective2, AssaultSecondSpawn, AssaultFirstAA, then marker case 4, AssaultEncampment,
 * AssaultSecondAA, and finally AL02_Obj3, AssaultEncampment2, MarchForSecondArtillery,
 * AssaultSecondArty, AssaultTown.
 */
using System.Collections.Generic;
using UnityEngine;

public class AL02Test : MissionTest
{
    /// <summary>
    /// These three lists only ever grow, with no removal anywhere shown. They are filled from the
    /// core group when AL02_Obj1 is created, and from both reinforcement groups when G_p1_Reinf2
    /// reaches L_starter.
    /// </summary>
    private List<ServerUnit> player1CombatVehicles;
    private List<ServerUnit> player1Infantry;
    private List<ServerUnit> player1Support;
    /// <summary>
    /// These are the seven locations added in OnServerStart, in a fixed order. OnMarkerDestroyed
    /// uses a location's position in this list as its case number, and AL02_Obj1 and marker case 0
    /// read entries 0 and 1. Reordering the adds changes which branch each marker triggers.
    /// </summary>
    private List<Location> markerLocations;
    /// <summary>
    /// dozer1 and dozer2 are assigned by unit name only in MarchForObjective2. Every later Demolish
    /// step reuses them, so those steps assume MarchForObjective2 has already run.
    /// </summary>
    private ServerUnit dozer1;
    private ServerUnit dozer2;
    /// <summary>
    /// A unit raises OnUnitEnteredLocation each time it enters, so many G_p1_Reinf2 units can reach
    /// L_starter. This flag makes the reinforcement handling run once, so units are not added to
    /// the lists repeatedly.
    /// </summary>
    private bool reinforcementsAdded;

    private enum ObjectiveState
    {
        Start,
        Objective1,
        Objective2,
        Objective3,
        Objective4
    }

    public AL02Test()
    {
    }

    /// <summary>
    /// Creates the unit lists before any objective callback can add to them, and loads the marker
    /// locations in the order that OnMarkerDestroyed indexes.
    /// </summary>
    protected override void OnServerStart()
    {
        this.player1Infantry = new List<ServerUnit>();
        this.player1CombatVehicles = new List<ServerUnit>();
        this.player1Support = new List<ServerUnit>();
        this.markerLocations = new List<Location>();
        this.markerLocations.Add(this.GetLocation("L_obj1_1"));
        this.markerLocations.Add(this.GetLocation("L_obj1_2"));
        this.markerLocations.Add(this.GetLocation("L_obj1_3"));
        this.markerLocations.Add(this.GetLocation("L_obj2_1"));
        this.markerLocations.Add(this.GetLocation("L_obj2_2"));
        this.markerLocations.Add(this.GetLocation("L_obj3_1"));
        this.markerLocations.Add(this.GetLocation("L_obj3_2"));
    }

    protected override void OnServerUpdate()
    {
        // The condition is true on every 20th frame, for example frames 0, 20 and 40, but its body
        // does nothing.
        if (GameLogic.instance.frameCount % 20 == 0)
        {
        }
    }

    internal override void OnObjectiveCreated(Objective obj)
    {
        // Type.ToString returns the namespace-qualified name, so these comparisons match only if
        // the objective logic classes are declared with exactly these names and no namespace.
        string objectiveName = obj.objectiveLogic.GetType().ToString();
        if (objectiveName == "AL02_Obj1")
        {
            // Splits the core group into the three role lists. Only the infantry are moved at this
            // point, to the first marker location. The vehicles are not ordered until marker case
            // 4 or AL02_Obj3.
            List<ServerUnit> units = this.GetUnitGroup("G_player1_Core").units;
            this.player1CombatVehicles.AddRange(this.GetTanksFromList(units));
            this.player1Infantry.AddRange(this.GetInfantryFromList(units));
            this.player1Support.AddRange(this.GetSupportFromList(units, true, false, false));
            this.AttackMoveToPoint(this.player1Infantry, this.markerLocations[0].position, false, null, null, 0f);
        }
        if (objectiveName == "AL02_Obj3")
        {
            // Two heavy bomber strikes, on L_obj3_1 and then L_obj3_2 five seconds later, precede
            // the advance.
            this.CallAirStrike(AircraftType.HeavyBomber, this.GetLocation("L_obj3_1"));
            this.DelayCall(5f, delegate
            {
                this.CallAirStrike(AircraftType.HeavyBomber, this.GetLocation("L_obj3_2"));
            });
            // The squad is a new list filled now. Units added to the role lists after this point
            // are not part of this move.
            List<ServerUnit> squad = new List<ServerUnit>();
            squad.AddRange(this.player1Infantry);
            squad.AddRange(this.player1CombatVehicles);
            this.AttackMoveToPoint(squad, this.GetLocation("L_autotestGather4").position, false, null, new UnitGroup.CommandDelegate(this.AssaultEncampment2), 5f);
        }
    }

    internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // All four conditions must hold: the location is L_starter, the unit belongs to a group,
        // that group is G_p1_Reinf2, and the reinforcements have not been handled yet.
        if (locationName == "L_starter" && unit.unitGroup != null && unit.unitGroup.name == "G_p1_Reinf2" && !this.reinforcementsAdded)
        {
            this.reinforcementsAdded = true;
            List<ServerUnit> reinf2Units = this.GetUnitGroup("G_p1_Reinf2").units;
            // Both reinforcement groups are read when Reinf2's first unit arrives. Reinf1
            // contributes whatever units its group holds at that moment, even though its own
            // arrival is never checked.
            List<ServerUnit> reinf1Units = this.GetUnitGroup("G_p1_Reinf1").units;
            this.player1CombatVehicles.AddRange(this.GetTanksFromList(reinf1Units));
            this.player1Infantry.AddRange(this.GetInfantryFromList(reinf1Units));
            this.player1Support.AddRange(this.GetSupportFromList(reinf1Units, true, false, false));
            this.player1CombatVehicles.AddRange(this.GetTanksFromList(reinf2Units));
            this.player1Infantry.AddRange(this.GetInfantryFromList(reinf2Units));
            this.player1Support.AddRange(this.GetSupportFromList(reinf2Units, true, false, false));
            // Only the infantry gather at L_autotestGather1. Their arrival callback,
            // MarchForObjective2, starts the demolition chain.
            this.AttackMoveToPoint(this.player1Infantry, this.GetLocation("L_autotestGather1").position, false, null, new UnitGroup.CommandDelegate(this.MarchForObjective2), 20f);
        }
    }

    /// <summary>
    /// Resolves the two demolition units by name and assigns each one a hedge to demolish. The
    /// unitGroup argument is not used. When dozer1 finishes, infantry wait two seconds, move to
    /// L_spawn4_safety, then to L_autotestAttack1, and that arrival calls AssaultSecondSpawn.
    /// </summary>
    private void MarchForObjective2(UnitGroup unitGroup)
    {
        UnitCommand dozer1Command = new UnitCommand(UnitCommandType.Demolish);
        UnitCommand dozer2Command = new UnitCommand(UnitCommandType.Demolish);
        // Only dozer1's command has a completion delegate, so dozer2 works in parallel and its
        // finishing never advances the sequence.
        dozer1Command.CompletionDelegate = delegate(ServerUnit unit, UnitCommand command)
        {
            this.DelayCall(2f, delegate
            {
                this.AttackMoveToPoint(this.player1Infantry, this.GetLocation("L_spawn4_safety").position, false, null, delegate
                {
                    this.AttackMoveToPoint(this.player1Infantry, this.GetLocation("L_autotestAttack1").position, false, null, new UnitGroup.CommandDelegate(this.AssaultSecondSpawn), 5f);
                }, 1f);
            });
        };
        this.dozer1 = this.GetUnitByName("US_M4A4-Sherman_rhino");
        this.dozer2 = this.GetUnitByName("US_M4A4-Sherman_rhino (1)");
        dozer1Command.targetUnit = this.GetUnitByName("DestroyableHedge04 (6)");
        dozer2Command.targetUnit = this.GetUnitByName("DestroyableHedge03 (5)");
        this.AddTestCommand(this.dozer1, dozer1Command, false);
        this.AddTestCommand(this.dozer2, dozer2Command, false);
    }

    /// <summary>
    /// Follows the same pattern as MarchForObjective2 with the next hedge pair. On dozer1's
    /// completion it waits one second, goes through L_spawn2_safety back to L_autotestAttack1, then
    /// calls AssaultFirstAA.
    /// </summary>
    private void AssaultSecondSpawn(UnitGroup unitGroup)
    {
        UnitCommand dozer1Command = new UnitCommand(UnitCommandType.Demolish);
        UnitCommand dozer2Command = new UnitCommand(UnitCommandType.Demolish);
        dozer1Command.CompletionDelegate = delegate(ServerUnit unit, UnitCommand command)
        {
            this.DelayCall(1f, delegate
            {
                this.AttackMoveToPoint(this.player1Infantry, this.GetLocation("L_spawn2_safety").position, false, null, delegate
                {
                    this.AttackMoveToPoint(this.player1Infantry, this.GetLocation("L_autotestAttack1").position, false, null, new UnitGroup.CommandDelegate(this.AssaultFirstAA), 5f);
                }, 10f);
            });
        };
        dozer1Command.targetUnit = this.GetUnitByName("DestroyableHedge04 (12)");
        dozer2Command.targetUnit = this.GetUnitByName("DestroyableHedge03 (12)");
        this.AddTestCommand(this.dozer1, dozer1Command, false);
        this.AddTestCommand(this.dozer2, dozer2Command, false);
    }

    /// <summary>
    /// After demolition, the infantry move to L_obj2_2 with no arrival callback. The chain
    /// continues only when a marker inside L_obj2_2 is destroyed: it is entry 4 of markerLocations,
    /// which OnMarkerDestroyed handles as case 4.
    /// </summary>
    private void AssaultFirstAA(UnitGroup unitGroup)
    {
        UnitCommand dozer1Command = new UnitCommand(UnitCommandType.Demolish);
        UnitCommand dozer2Command = new UnitCommand(UnitCommandType.Demolish);
        dozer1Command.CompletionDelegate = delegate(ServerUnit unit, UnitCommand command)
        {
            this.DelayCall(1f, delegate
            {
                this.AttackMoveToPoint(this.player1Infantry, this.GetLocation("L_obj2_2").position, false, null, null, 0f);
            });
        };
        dozer1Command.targetUnit = this.GetUnitByName("DestroyableHedge05 (2)");
        dozer2Command.targetUnit = this.GetUnitByName("DestroyableHedge05 (3)");
        this.AddTestCommand(this.dozer1, dozer1Command, false);
        this.AddTestCommand(this.dozer2, dozer2Command, false);
    }

    internal override void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {
    }

    internal override void OnReinforcementArrived(UnitGroup reinforcementGroup)
    {
    }

    internal override void OnUnitDied(ServerUnit unit)
    {
    }

    internal override void OnMarkerCreated(Marker marker)
    {
    }

    internal override void OnMarkerDestroyed(Marker marker)
    {
        // markerIndex ends as the index of the first marker location containing the destroyed
        // marker, in the order added in OnServerStart. If no location matches, markerIndex ends at
        // 7 and no case below handles it.
        int markerIndex = 0;
        foreach (Location location in this.markerLocations)
        {
            if (location.IsInLocation(marker.position))
            {
                break;
            }
            markerIndex++;
        }

        switch (markerIndex)
        {
            // Destroying a marker in L_obj1_1 sends infantry, after five seconds, through
            // L_spawn1_safety to the second marker location.
            case 0:
                this.DelayCall(5f, delegate
                {
                    this.AttackMoveToPoint(this.player1Infantry, this.GetLocation("L_spawn1_safety").position, false, null, delegate
                    {
                        this.AttackMoveToPoint(this.player1Infantry, this.markerLocations[1].position, false, null, null, 0f);
                    }, 5f);
                });
                break;
            case 1:
                break;
            case 2:
                break;
            case 3:
                break;
            // Case 4 is L_obj2_2, where AssaultFirstAA sent the infantry. The combined list is
            // captured by the delegates below, so the units added up to this moment are the ones
            // that move.
            case 4:
            {
                List<ServerUnit> combinedUnits = new List<ServerUnit>();
                combinedUnits.AddRange(this.player1Infantry);
                combinedUnits.AddRange(this.player1CombatVehicles);

                UnitCommand dozer1Command = new UnitCommand(UnitCommandType.Demolish);
                UnitCommand dozer2Command = new UnitCommand(UnitCommandType.Demolish);
                // A parameterless anonymous method is accepted for any delegate type, so this one
                // ignores the unit and command that the completion callback receives.
                dozer1Command.CompletionDelegate = delegate
                {
                    this.DelayCall(5f, delegate
                    {
                        this.AttackMoveToPoint(combinedUnits, this.GetLocation("L_spawn5_safety").position, false, null, delegate
                        {
                            this.AttackMoveToPoint(combinedUnits, this.GetLocation("L_autotestGather3").position, false, null, new UnitGroup.CommandDelegate(this.AssaultEncampment), 5f);
                        }, 5f);
                    });
                };
                dozer1Command.targetUnit = this.GetUnitByName("DestroyableHedge03");
                dozer2Command.targetUnit = this.GetUnitByName("DestroyableHedge04");
                this.AddTestCommand(this.dozer1, dozer1Command, false);
                this.AddTestCommand(this.dozer2, dozer2Command, false);
                break;
            }
            case 5:
                break;
            case 6:
                break;
        }
    }

    /// <summary>
    /// Infantry alone attack L_autotestAttack2 first. Then infantry and vehicles, combined when
    /// this method ran, regroup at L_autotestGather2, and that arrival calls AssaultSecondAA.
    /// </summary>
    private void AssaultEncampment(UnitGroup unitGroup)
    {
        List<ServerUnit> combinedUnits = new List<ServerUnit>();
        combinedUnits.AddRange(this.player1Infantry);
        combinedUnits.AddRange(this.player1CombatVehicles);

        UnitCommand dozer1Command = new UnitCommand(UnitCommandType.Demolish);
        UnitCommand dozer2Command = new UnitCommand(UnitCommandType.Demolish);
        dozer1Command.CompletionDelegate = delegate
        {
            this.DelayCall(1f, delegate
            {
                this.AttackMoveToPoint(this.player1Infantry, this.GetLocation("L_autotestAttack2").position, false, null, delegate
                {
                    this.AttackMoveToPoint(combinedUnits, this.GetLocation("L_autotestGather2").position, false, null, new UnitGroup.CommandDelegate(this.AssaultSecondAA), 5f);
                }, 5f);
            });
        };
        dozer1Command.targetUnit = this.GetUnitByName("DestroyableHedge06 (2)");
        dozer2Command.targetUnit = this.GetUnitByName("DestroyableHedge06 (3)");
        this.AddTestCommand(this.dozer1, dozer1Command, false);
        this.AddTestCommand(this.dozer2, dozer2Command, false);
    }

    /// <summary>
    /// Ends this branch by sending infantry to L_obj2_1, which is marker entry 3, with no callback.
    /// Case 3 in OnMarkerDestroyed does nothing, so the chain next resumes from the creation of
    /// AL02_Obj3.
    /// </summary>
    private void AssaultSecondAA(UnitGroup unitGroup)
    {
        List<ServerUnit> squad = new List<ServerUnit>();
        squad.AddRange(this.player1Infantry);
        squad.AddRange(this.player1CombatVehicles);
        UnitCommand dozer1Command = new UnitCommand(UnitCommandType.Demolish);
        UnitCommand dozer2Command = new UnitCommand(UnitCommandType.Demolish);
        dozer1Command.CompletionDelegate = delegate(ServerUnit unit, UnitCommand command)
        {
            this.DelayCall(1f, delegate
            {
                this.AttackMoveToPoint(this.player1Infantry, this.GetLocation("L_obj2_1").position, false, null, null, 0f);
            });
        };
        dozer1Command.targetUnit = this.GetUnitByName("DestroyableHedge03 (10)");
        dozer2Command.targetUnit = this.GetUnitByName("DestroyableHedge04 (10)");
        this.AddTestCommand(this.dozer1, dozer1Command, false);
        this.AddTestCommand(this.dozer2, dozer2Command, false);
    }

    /// <summary>
    /// Starts when the combined squad from AL02_Obj3 reaches L_autotestGather4. After dozer1's
    /// demolition, infantry move to L_spawn3_safety, then infantry and vehicles gather at
    /// L_autotestGather5 and MarchForSecondArtillery runs.
    /// </summary>
    private void AssaultEncampment2(UnitGroup unitGroup)
    {
        List<ServerUnit> combinedUnits = new List<ServerUnit>();
        combinedUnits.AddRange(this.player1Infantry);
        combinedUnits.AddRange(this.player1CombatVehicles);

        UnitCommand dozer1Command = new UnitCommand(UnitCommandType.Demolish);
        UnitCommand dozer2Command = new UnitCommand(UnitCommandType.Demolish);
        dozer1Command.CompletionDelegate = delegate
        {
            this.DelayCall(1f, delegate
            {
                this.AttackMoveToPoint(this.player1Infantry, this.GetLocation("L_spawn3_safety").position, false, null, delegate
                {
                    this.AttackMoveToPoint(combinedUnits, this.GetLocation("L_autotestGather5").position, false, null, new UnitGroup.CommandDelegate(this.MarchForSecondArtillery), 5f);
                }, 5f);
            });
        };
        dozer1Command.targetUnit = this.GetUnitByName("DestroyableHedge06 (4)");
        dozer2Command.targetUnit = this.GetUnitByName("DestroyableHedge06 (5)");
        this.AddTestCommand(this.dozer1, dozer1Command, false);
        this.AddTestCommand(this.dozer2, dozer2Command, false);
    }

    /// <summary>
    /// Here the advance after demolition has one leg only: infantry go to L_autotestGather6, and
    /// arriving there calls AssaultSecondArty.
    /// </summary>
    private void MarchForSecondArtillery(UnitGroup unitGroup)
    {
        UnitCommand dozer1Command = new UnitCommand(UnitCommandType.Demolish);
        UnitCommand dozer2Command = new UnitCommand(UnitCommandType.Demolish);
        dozer1Command.CompletionDelegate = delegate(ServerUnit unit, UnitCommand command)
        {
            this.DelayCall(1f, delegate
            {
                this.AttackMoveToPoint(this.player1Infantry, this.GetLocation("L_autotestGather6").position, false, null, new UnitGroup.CommandDelegate(this.AssaultSecondArty), 5f);
            });
        };
        dozer1Command.targetUnit = this.GetUnitByName("DestroyableHedge05 (4)");
        dozer2Command.targetUnit = this.GetUnitByName("DestroyableHedge05 (5)");
        this.AddTestCommand(this.dozer1, dozer1Command, false);
        this.AddTestCommand(this.dozer2, dozer2Command, false);
    }

    /// <summary>
    /// After this last hedge pair is demolished, infantry move to L_obj3_2, and their arrival calls
    /// AssaultTown.
    /// </summary>
    private void AssaultSecondArty(UnitGroup unitGroup)
    {
        UnitCommand dozer1Command = new UnitCommand(UnitCommandType.Demolish);
        UnitCommand dozer2Command = new UnitCommand(UnitCommandType.Demolish);
        dozer1Command.CompletionDelegate = delegate(ServerUnit unit, UnitCommand command)
        {
            this.DelayCall(1f, delegate
            {
                this.AttackMoveToPoint(this.player1Infantry, this.GetLocation("L_obj3_2").position, false, null, new UnitGroup.CommandDelegate(this.AssaultTown), 5f);
            });
        };
        dozer1Command.targetUnit = this.GetUnitByName("DestroyableHedge05 (6)");
        dozer2Command.targetUnit = this.GetUnitByName("DestroyableHedge05 (7)");
        this.AddTestCommand(this.dozer1, dozer1Command, false);
        this.AddTestCommand(this.dozer2, dozer2Command, false);
    }

    /// <summary>
    /// Attacks L_obj4 with infantry and vehicles while G_p1_Reinf3 heads for L_autotestGather7.
    /// Tactical bomber strikes on L_obj4 are called at 0, 15 and 30 seconds.
    /// </summary>
    private void AssaultTown(UnitGroup unitGroup)
    {
        // This group list is captured by the delegate below, so the regroup uses the same list
        // reference read here.
        List<ServerUnit> units = this.GetUnitGroup("G_p1_Reinf3").units;
        this.AttackMoveToPoint(this.player1Infantry, this.GetLocation("L_obj4").position, false, null, null, 0f);
        this.AttackMoveToPoint(units, this.GetLocation("L_autotestGather7").position, false, null, null, 0f);
        // Only the vehicles' arrival at L_obj4 triggers the regroup. The callback then sends
        // infantry, vehicles and Reinf3 to L_autotestGather7, whether or not the infantry have
        // arrived.
        this.AttackMoveToPoint(this.player1CombatVehicles, this.GetLocation("L_obj4").position, false, null, delegate
        {
            this.AttackMoveToPoint(this.player1Infantry, this.GetLocation("L_autotestGather7").position, false, null, null, 0f);
            this.AttackMoveToPoint(this.player1CombatVehicles, this.GetLocation("L_autotestGather7").position, false, null, null, 0f);
            this.AttackMoveToPoint(units, this.GetLocation("L_autotestGather7").position, false, null, null, 0f);
        }, 5f);
        this.CallAirStrike(AircraftType.TacBomber, this.GetLocation("L_obj4"));
        this.DelayCall(15f, delegate
        {
            this.CallAirStrike(AircraftType.TacBomber, this.GetLocation("L_obj4"));
        });
        this.DelayCall(30f, delegate
        {
            this.CallAirStrike(AircraftType.TacBomber, this.GetLocation("L_obj4"));
        });
    }

    private void GrenadeTargetIfNeeded(List<ServerUnit> squad, ServerUnit targetUnit)
    {
    }
}
