/*
 * Scripted automated playthrough of a mission. As objectives are created, player 1's units are
 * sorted into infantry, combat vehicle, support and artillery lists and sent along chains of named
 * waypoints, with each next leg started from a group completion callback or a timed delay. The
 * four lists are shared state that only grows: each objective and the reinforcement trigger append
 * newly arrived units, and later orders act on everyone gathered so far. Every twentieth server
 * frame, badly hurt infantry are told to use medkits.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

public class SU07Test : MissionTest
{
    /// <summary>
    /// These lists start empty in OnServerStart and are only ever appended to, never cleared or
    /// pruned.
    /// </summary>
    private List<ServerUnit> player1CombatVehicles;
    private List<ServerUnit> player1Infantry;
    private List<ServerUnit> player1Support;
    private List<ServerUnit> player1Artillery;
    /// <summary>
    /// Gate for GrenadeTargetIfNeeded; it is cleared after a volley and set again ten seconds
    /// later.
    /// </summary>
    bool grenadesCanBeThrown;
    /// <summary>
    /// Set by the first matching arrival so the reinforcement trigger in OnUnitEnteredLocation runs
    /// at most once.
    /// </summary>
    bool reinf3Handled;

    public SU07Test() { }

    /// <summary>
    /// The lists are created here, before any objective or location callback can append to them.
    /// </summary>
    protected override void OnServerStart()
    {
        player1Infantry = new List<ServerUnit>();
        player1CombatVehicles = new List<ServerUnit>();
        player1Support = new List<ServerUnit>();
        player1Artillery = new List<ServerUnit>();
    }

    protected override void OnServerUpdate()
    {
        // Runs the medkit check on one frame in twenty: frames 0, 20 and 40 pass, frame 21 returns
        // early.
        if (GameLogic.instance.frameCount % 20 != 0)
            return;
        UseMedkitWhenNeeded();
    }

    internal override void OnObjectiveCreated(Objective obj)
    {
        // Objectives are told apart by the string form of their logic object's type.
        string objName = obj.objectiveLogic.GetType().ToString();
        if (objName == "SU07_Obj1") {
            List<ServerUnit> startingUnits = GetUnitGroup("G_player1_Core").units;
            
            // Transports unloads all of their units
            var transports = new List<ServerUnit>();
            // Only transports from the core group are unloaded, and null is passed straight
            // through to UnloadPassengers.
            transports.AddRange(GetTransportsFromList(startingUnits));
            foreach (ServerUnit transport in transports) {
                transport.crewManager.UnloadPassengers(null);
            }

            // Sorting and the first orders wait five seconds after the unload calls, and the whole
            // leg chain hangs off this one delegate.
            DelayCall(5.0f, delegate ()
            {
                player1Infantry.AddRange(GetInfantryFromList(startingUnits));
                player1CombatVehicles.AddRange(GetCombatVehiclesFromList(startingUnits, true, true, false, true, false, false));
                player1Support.AddRange(GetSupportFromList(startingUnits, true, true, false));
                // Artillery comes from the same helper as combat vehicles, with the first two
                // flags off and the third on.
                player1Artillery.AddRange(GetCombatVehiclesFromList(startingUnits, false, false, true, true, false, false));
                AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Infantry1").position);
                // Each leg waits for a group to finish, pauses, then sends both groups on. The
                // vehicles must be within 15 of their fourth point, and the infantry within 5 of
                // their second point.
                AttackMoveToPoint(player1CombatVehicles, GetLocation("L_autoTest_Tank1").position, groupCompletionDelegate: delegate (UnitGroup a)
                {
                    DelayCall(10f, delegate
                    {
                        AttackMoveToPoint(player1CombatVehicles, GetLocation("L_autoTest_Tank2").position);
                        AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Infantry2").position, groupCompletionDelegate: delegate (UnitGroup d)
                        {
                            DelayCall(5f, delegate
                            {
                                AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Infantry3").position);
                                AttackMoveToPoint(player1CombatVehicles, GetLocation("L_autoTest_Tank3").position, groupCompletionDelegate: delegate (UnitGroup c)
                                {
                                    DelayCall(10f, delegate
                                    {
                                        AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Infantry4").position);
                                        AttackMoveToPoint(player1CombatVehicles, GetLocation("L_autoTest_Tank4").position, groupCompletionDelegate: delegate (UnitGroup b)
                                        {
                                            AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Infantry5").position);
                                            AttackMoveToPoint(player1CombatVehicles, GetLocation("L_autoTest_Tank5").position);
                                        }, completeDistance: 15);
                                    });
                                });
                            });
                        }, completeDistance: 5);
                    });
                });
            });
        }
        else if (objName == "SU07_Obj2") {
            // The reinforcement units are read now but are sorted into the lists only after the
            // vehicles reach their second waypoint.
            List<ServerUnit> startingUnits = GetUnitGroup("G_p1_Reinf1").units;
            // These first orders act on the lists filled during the first objective.
            AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Infantry6").position);
            AttackMoveToPoint(player1Support, GetLocation("L_autoTest_Supply6").position);
            // The vehicles must come within 10 of this point and then within 15 of the next before
            // the reinforcements are added.
            AttackMoveToPoint(player1CombatVehicles, GetLocation("L_autoTest_Tank16").position, groupCompletionDelegate: delegate (UnitGroup a)
            {
                AttackMoveToPoint(player1CombatVehicles, GetLocation("L_autoTest_Tank6").position, groupCompletionDelegate: delegate (UnitGroup d)
                {
                    player1Infantry.AddRange(GetInfantryFromList(startingUnits));
                    player1CombatVehicles.AddRange(GetCombatVehiclesFromList(startingUnits, true, true, false, true, false, false));
                    player1Support.AddRange(GetSupportFromList(startingUnits, true, true, false));
                    player1Artillery.AddRange(GetCombatVehiclesFromList(startingUnits, false, false, true, true, false, false));
                    AttackMoveToPoint(player1CombatVehicles, GetLocation("L_autoTest_Tank8").position, groupCompletionDelegate: delegate (UnitGroup b)
                    {
                        // When the support group reaches its point, ResupplyAndMoveOn takes over
                        // the advance.
                        AttackMoveToPoint(player1Support, GetLocation("L_autoTest_Supply8").position, groupCompletionDelegate: ResupplyAndMoveOn);
                    }, completeDistance: 10);


                    // The infantry walk to this point without attacking, fire on visible mines,
                    // and three seconds later attack-move onward.
                    MoveToPoint(player1Infantry, GetLocation("L_autoTest_Infantry7").position, groupCompletionDelegate: delegate (UnitGroup c)
                    {
                        AttackVisibleMinesInRange(player1Infantry);
                        DelayCall(3.0f, delegate ()
                        {
                            AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Infantry8").position);
                        });
                    });
                }, completeDistance: 15);
            }, completeDistance: 10);
        }
    }
    private void UseMedkitWhenNeeded()
    {
        // One command object is built per check and passed for each qualifying soldier.
        UnitCommand command = new UnitCommand(UnitCommandType.UseMedkit);
        foreach (ServerUnit infantry in player1Infantry)
        {
            // Both conditions must hold; for example, hp 0.04 with no medkit issues nothing.
            if (infantry.state.hp <= 0.05f && infantry.state.resources.medkit)
            {
                AddTestCommand(infantry, command);
            }

        }
    }
    /// <summary>
    /// Completion callback for the support group: it resupplies vehicles and artillery, then
    /// resumes the advance after ninety seconds.
    /// </summary>
    private void ResupplyAndMoveOn(UnitGroup unitGroup)
    {
        List<ServerUnit> vehicles = new List<ServerUnit>();
        vehicles.AddRange(player1CombatVehicles);
        vehicles.AddRange(player1Artillery);
        // Only support units that pass this flag pattern of GetSupportFromList act as suppliers.
        StartSupplyOperation(vehicles, GetSupportFromList(player1Support, true, false, false));
        DelayCall(90.0f, delegate () {
            AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Infantry9").position);
            AttackMoveToPoint(player1CombatVehicles, GetLocation("L_autoTest_Tank9").position, groupCompletionDelegate: delegate (UnitGroup a)
            {
                // Vehicles must come within 20 of their point. After that, once the infantry are
                // within 60 of theirs, a heavy bomber strike is called on the bomb location.
                AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Infantry10").position, groupCompletionDelegate: (UnitGroup b) => CallAirStrike(AircraftType.HeavyBomber, GetLocation("L_autoTest_Bomb11")), completeDistance: 60);
            }, completeDistance: 20);
        });
    }
    /// <summary>
    /// Filters by subtype into a new list; an empty input gives an empty list.
    /// </summary>
    protected List<ServerUnit> GetSPATFromList(List<ServerUnit> units)
    {
        return (from u in units where u.prototype.subtype == Subtype.SPAntiTank select u).ToList<ServerUnit>();
    }

    internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // Only a unit of the named reinforcement group entering the named location gets past this
        // check, and only once; units with no group are ignored.
        if (locationName != "L_Reinf3" || unit.unitGroup == null || unit.unitGroup.name != "G_p1_Reinf3" || reinf3Handled)
            return;
        // The flag is set before any other work, so later arrivals from the same group return at
        // the guard.
        reinf3Handled = true;

        var allVehicles = new List<ServerUnit>();
        allVehicles.AddRange(player1CombatVehicles);
        allVehicles.AddRange(player1Artillery);

        // Read once; the delayed sorting below uses this same list.
        List<ServerUnit> reinfUnits = GetUnitGroup("G_p1_Reinf3").units;

        //  Transports unloads all of their units
        var transports = new List<ServerUnit>();
        transports.AddRange(GetTransportsFromList(reinfUnits));
        foreach (ServerUnit transport in transports) {
            transport.crewManager.UnloadPassengers(null);
        }

        // Only the first qualifying unit that enters runs this, so the group is unloaded and
        // appended once.
        DelayCall(1.0f, delegate ()
        {
            // Only combat vehicles and infantry are taken from this group; its support and
            // artillery units are not added.
            player1CombatVehicles.AddRange(GetCombatVehiclesFromList(reinfUnits, true, true, false, true, false, false));
            player1Infantry.AddRange(GetInfantryFromList(reinfUnits));

            // This chain moves forward on infantry completion, which needs 5 at this point, then
            // 60, then 30.
            AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Infantry9").position, groupCompletionDelegate: delegate (UnitGroup a)
            {
                AttackMoveToPoint(player1Support, GetLocation("L_autoTest_Supply11").position);
                AttackMoveToPoint(player1CombatVehicles, GetLocation("L_autoTest_Tank11").position);
                AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Infantry11").position, groupCompletionDelegate: delegate (UnitGroup h)
                {
                    AttackMoveToPoint(player1Infantry, GetLocation("L_obj3_2").position, groupCompletionDelegate: delegate (UnitGroup g)
                    {
                        AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Infantry12").position, groupCompletionDelegate: delegate (UnitGroup e)
                        {
                            AttackVisibleMinesInRange(player1Infantry);
                        }, completeDistance: 5);

                        AttackMoveToPoint(player1Support, GetLocation("L_autoTest_Supply12").position);
                        AttackMoveToPoint(player1CombatVehicles, GetLocation("L_autoTest_Tank12").position, groupCompletionDelegate: delegate (UnitGroup f)
                        {
                            AttackVisibleMinesInRange(player1Infantry);

                        // Rebuilt here so the resupply covers the vehicles appended from the
                        // reinforcements, which the earlier snapshot was taken before.
                        allVehicles = new List<ServerUnit>();
                        allVehicles.AddRange(player1CombatVehicles);
                        allVehicles.AddRange(player1Artillery);

                        StartSupplyOperation(allVehicles, GetSupportFromList(player1Support, true, false, false));
                        // After ninety seconds the advance resumes, and the infantry must come
                        // within 20 of each of the next two points.
                        DelayCall(90.0f, delegate () {
                            AttackMoveToPoint(player1CombatVehicles, GetLocation("L_autoTest_Tank13").position);
                            AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Infantry13").position, groupCompletionDelegate: delegate (UnitGroup d)
                            {
                                AttackMoveToPoint(player1CombatVehicles, GetLocation("L_autoTest_Tank14").position);
                                AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Infantry14").position, groupCompletionDelegate: delegate (UnitGroup c)
                                {
                                    AttackMoveToPoint(player1CombatVehicles, GetLocation("L_autoTest_Tank15").position);
                                    AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Infantry15").position, groupCompletionDelegate: delegate (UnitGroup b)
                                    {
                                        // At the final point, all gathered infantry are loaded
                                        // into the unit found by name.
                                        LoadUnitsIntoUnit(player1Infantry, GetUnitByName("Reichstag"));
                                    });
                                }, completeDistance: 20);
                            }, completeDistance: 20);
                        });
                    }, completeDistance: 20);
                }, completeDistance: 30);
            }, completeDistance: 60);
        }, completeDistance: 5);
    });
    }

    /// <summary>
    /// Orders a grenade volley at one target from at most ten throwers, then locks further volleys
    /// out for ten seconds.
    /// </summary>
    private void GrenadeTargetIfNeeded(List<ServerUnit> squad, ServerUnit targetUnit)
    {
        if (!grenadesCanBeThrown)
            return;
        // Returns only when player 1 has neither the hand grenade skill nor the AT equipment
        // skill.
        if (!MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(PlayerId.Player1, SkillType.HandGrenade) && !MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(PlayerId.Player1, SkillType.ATEquipments))
            return;
        int commandsIssued = 0;
        // The target must exist, be alive, and be both visible to and an enemy of player 1;
        // otherwise no command is issued and the gate stays as it was.
        if (targetUnit != null && targetUnit.IsAlive() && (targetUnit.IsVisible(PlayerId.Player1) && targetUnit.GetUnitAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy))
        {
            foreach (ServerUnit member in squad)
            {
                if (member.state.resources.grenade > 0 || member.state.resources.grenadeAT > 0)
                {
                    // Members holding AT grenades throw those. For example, grenade 3 with
                    // grenadeAT 0 gives a regular throw, while grenadeAT 1 gives an AT throw.
                    UnitCommand command = member.state.resources.grenadeAT <= 0 ? new UnitCommand(UnitCommandType.AttackUnitWithGrenade) : new UnitCommand(UnitCommandType.AttackUnitWithGrenadeAT);
                    command.targetUnit = targetUnit;
                    AddTestCommand(member, command);
                    ++commandsIssued;
                    // Caps the volley: in a squad of twelve armed members, only the first ten get
                    // commands.
                    if (commandsIssued == 10)
                        break;
                }
            }
        }
        // If no command was issued, the gate stays open for the next call.
        if (commandsIssued <= 0)
            return;
        grenadesCanBeThrown = false;
        // The callback reopens the gate ten seconds later.
        DelayCall(10f, delegate { grenadesCanBeThrown = true; });
    }

    private enum ObjectiveState
    {
        Start,
        Objective1,
        Objective2,
        Objective3,
        Objective4
    }
}
