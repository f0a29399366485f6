/*
 * Scripted autotest for mission AL07 that drives Player1's units through the mission one phase at
 * a time. OnObjectiveCreated starts the first infantry push, and each later phase is started by
 * the completion callback of the previous move, by a DelayCall, by the reinforcement group
 * entering L_Reinf2_Arrived, or by the bridge command finishing. Units are sorted by type into the
 * private lists the first time their group is picked up, and every later order goes to those
 * lists. OnServerUpdate runs grenade throws and medkit use on a fixed frame interval for the
 * infantry list. The grenadesCanBeThrown flag opens and closes a window in which grenades may be
 * thrown.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class AL07Test : MissionTest
{
    #region save data

    /// <summary>
    /// The lists only grow, because every addition uses AddRange. Once AttackRuinedCity runs,
    /// player1Infantry also holds the second infantry wave, so the per-frame grenade and medkit
    /// checks cover both waves from then on.
    /// </summary>
    private List<ServerUnit> player1CombatVehicles;
    private List<ServerUnit> player1Infantry;
    private List<ServerUnit> player1Support;
    private List<ServerUnit> player1Artillery;
    private List<ServerUnit> player1Infantry2;
    /// <summary>
    /// Gate for GrenadeTargetIfNeeded. It is set during the march to L_Obj2_2, cleared by
    /// OtherSideMarch, and cleared for 10 seconds after each volley of throws.
    /// </summary>
    private bool grenadesCanBeThrown;
    /// <summary>
    /// Set by the first Reinf2 unit that enters L_Reinf2_Arrived, so the group is sorted into the
    /// lists only once.
    /// </summary>
    private bool reinf2Gathered;

    private enum ObjectiveState
    {
        Start,
        Objective1,
        Objective2,
        Objective3,
        Objective4
    }

    #endregion

    #region private methods

    /// <summary>
    /// The lists must exist before any objective or location callback runs, because every phase
    /// fills them with AddRange.
    /// </summary>
    protected override void OnServerStart()
    {
        player1Infantry = new List<ServerUnit>();
        player1Infantry2 = new List<ServerUnit>();
        player1CombatVehicles = new List<ServerUnit>();
        player1Support = new List<ServerUnit>();
        player1Artillery = new List<ServerUnit>();
    }

    protected override void OnServerUpdate()
    {
        // The checks run on every 20th frame only (frames 0, 20, 40, ...), not on every frame.
        if (MonoBehaviourSingleton<GameLogic>.instance.frameCount % 20 == 0)
        {
            // The three calls share grenadesCanBeThrown. If the first target draws at least one
            // throw, the flag is cleared, and the next two calls return at once for the next 10
            // seconds.
            GrenadeTargetIfNeeded(player1Infantry, GetUnitByName("GE_88mm_Flak36_AA (1)"));
            GrenadeTargetIfNeeded(player1Infantry, GetUnitByName("GE_105mm_leFH18 (3)"));
            GrenadeTargetIfNeeded(player1Infantry, GetUnitByName("GE_105mm_leFH18 (2)"));
            UseMedkitWhenNeeded();
        }
    }

    /// <summary>
    /// Orders a medkit for each infantry squad that is nearly dead and still carries one. Because
    /// this runs on every 20th frame, a squad that stays low can receive the command again.
    /// </summary>
    private void UseMedkitWhenNeeded()
    {
        UnitCommand medkitCommand = new UnitCommand(UnitCommandType.UseMedkit);
        foreach (ServerUnit squad in player1Infantry)
        {
            // For example, a squad at hp 0.04 with a medkit gets the command, while a squad at hp
            // 0.06 does not.
            if (squad.state.hp <= 0.05f && squad.state.resources.medkit)
            {
                AddTestCommand(squad, medkitCommand, false);
            }
        }
    }

    /// <summary>
    /// Phases are matched by the full type name of the objective's logic class. Any other objective
    /// is ignored.
    /// </summary>
    internal override void OnObjectiveCreated(Objective obj)
    {
        string newObjName = obj.objectiveLogic.GetType().ToString();

        if(newObjName == "AL07_Obj1")
        {
            List<ServerUnit> unitList = GetUnitGroup("G_player1_Core").units;

            // Only the infantry of the core group is sorted in here. Its vehicles receive no
            // orders from this script.
            player1Infantry.AddRange(GetInfantryFromList(unitList));

            // Eight legs run in a chain: each leg is issued from the completion callback of the
            // leg before it. After the last point, L_Obj1_2, there is a 10-second wait before
            // GatherForcesAndMoveOn.
            AttackMoveToPoint(player1Infantry, GetLocation("L_starter").position, false, null, a =>
            {
                AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Attack0").position, false, null, h =>
                {
                    AttackMoveToPoint(player1Infantry, GetLocation("L_Obj1_6").position, false, null, g =>
                    {
                        AttackMoveToPoint(player1Infantry, GetLocation("L_Obj1_7").position, false, null, f =>
                        {
                            AttackMoveToPoint(player1Infantry, GetLocation("L_Obj1_1").position, false, null, e =>
                            {
                                AttackMoveToPoint(player1Infantry, GetLocation("L_Obj1_4").position, false, null, d =>
                                {
                                    AttackMoveToPoint(player1Infantry, GetLocation("L_Obj1_3").position, false, null, c =>
                                    {
                                        AttackMoveToPoint(player1Infantry, GetLocation("L_Obj1_2").position, false, null, b =>
                                        {
                                            DelayCall(10.0f, ()=>GatherForcesAndMoveOn());
                                        }, 5.0f);
                                    }, 5.0f);
                                }, 5.0f);
                            }, 5.0f);
                        }, 5.0f);
                    }, 5.0f);
                }, 5.0f);
            }, 5.0f);
        }
    }

    /// <summary>
    /// Adds the infantry of G_p1_Reinf1 to the first wave, gathers everyone at L_autoTest_Gather1,
    /// then advances through L_Obj2_1 toward L_Obj2_2.
    /// </summary>
    private void GatherForcesAndMoveOn()
    {
        List<ServerUnit> reinforcementUnits = GetUnitGroup("G_p1_Reinf1").units;
        player1Infantry.AddRange(GetInfantryFromList(reinforcementUnits));

        AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Gather1").position, false, null, a =>
        {
            AttackMoveToPoint(player1Infantry, GetLocation("L_Obj2_1").position, false, null, b =>
            {
                AttackMoveToPoint(player1Infantry, GetLocation("L_Obj2_2").position, false, null, OtherSideMarch, 5.0f);
                // Grenades become allowed while the squads march to L_Obj2_2. OtherSideMarch
                // clears the flag again when that march completes.
                grenadesCanBeThrown = true;
            }, 0.0f);
        }, 5.0f);
    }

    /// <summary>
    /// Its signature matches the completion callback of AttackMoveToPoint, so it can be passed
    /// directly. Its only effect is to end the grenade window.
    /// </summary>
    private void OtherSideMarch(UnitGroup unitGroup)
    {
        grenadesCanBeThrown = false;
    }

    internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // The group check stops any other unit passing through L_Reinf2_Arrived from starting this
        // sequence; only the first Reinf2 unit to enter starts it, so the lists take the group once.
        if ((locationName == "L_Reinf2_Arrived") && unit.unitGroup != null && unit.unitGroup.name == "G_p1_Reinf2" && !reinf2Gathered)
        {
            reinf2Gathered = true;
            List<ServerUnit> unitList = GetUnitGroup("G_p1_Reinf2").units;

            player1Infantry2.AddRange(GetInfantryFromList(unitList));
            // The combat vehicle list holds both tanks and self-propelled anti-tank units.
            // Artillery and support units get their own routes.
            player1CombatVehicles.AddRange(GetTanksFromList(unitList));
            player1CombatVehicles.AddRange(GetSPATFromList(unitList));
            player1Artillery.AddRange(GetSPArtilleryFromList(unitList));
            player1Support.AddRange(GetSupportFromList(unitList, true, true, false));

            AttackMoveToPoint(player1Infantry2, GetLocation("L_autoTest_Attack1").position, false, null, null, 0.0f);
            AttackMoveToPoint(player1Artillery, GetLocation("L_autoTest_ArtyAttack1").position, false, null, null, 0.0f);
            // Only the vehicles' arrival drives the next step. Ten seconds after they reach
            // L_autoTest_Attack1, the next reinforcement gather starts.
            AttackMoveToPoint(player1CombatVehicles, GetLocation("L_autoTest_Attack1").position, false, null, a =>
            {
                DelayCall(10.0f, ()=> NextReinfGather());
            }, 5.0f);
        }
    }

    /// <summary>
    /// Adds G_p1_Reinf4 to the second-wave lists, gathers every list, then sends the force toward
    /// L_Obj3_1. When the support units reach their attack point, the bridge phase starts.
    /// </summary>
    private void NextReinfGather()
    {
        List<ServerUnit> reinforcementUnits = GetUnitGroup("G_p1_Reinf4").units;

        player1Infantry2.AddRange(GetInfantryFromList(reinforcementUnits));
        player1CombatVehicles.AddRange(GetTanksFromList(reinforcementUnits));
        player1CombatVehicles.AddRange(GetSPATFromList(reinforcementUnits));
        player1Artillery.AddRange(GetSPArtilleryFromList(reinforcementUnits));

        AttackMoveToPoint(player1Infantry2, GetLocation("L_autoTest_Gather2").position, false, null, null, 0.0f);
        AttackMoveToPoint(player1Artillery, GetLocation("L_autoTest_ArtyGather2").position, false, null, null, 0.0f);
        // The support list holds only the Reinf2 support units, because support from Reinf4 is not
        // sorted in here.
        AttackMoveToPoint(player1Support, GetLocation("L_autoTest_SupplyGather2").position, false, null, null, 0.0f);
        AttackMoveToPoint(player1CombatVehicles, GetLocation("L_autoTest_Gather2").position, false, null, a =>
        {
            AttackMoveToPoint(player1Infantry2, GetLocation("L_Obj3_1").position,  false, null, null, 0.0f);
            AttackMoveToPoint(player1Artillery, GetLocation("L_autoTest_ArtyAttack2").position, false, null, null, 0.0f);
            AttackMoveToPoint(player1CombatVehicles, GetLocation("L_Obj3_1").position, false, null, b =>
            {
                // Support units move out only after the vehicles reach L_Obj3_1. Their arrival
                // hands control to BuildBridgeAndMoveOn.
                AttackMoveToPoint(player1Support, GetLocation("L_autoTest_SupportAttack2").position, false, null, BuildBridgeAndMoveOn, 5.0f);
            }, 0.0f);
        }, 20.0f);
    }

    /// <summary>
    /// Orders the unit named US_repair to deploy the bridge on PontoonBridge_Ramp. Every later
    /// phase starts from the CompletionDelegate of that command.
    /// </summary>
    private void BuildBridgeAndMoveOn(UnitGroup unitGroup)
    {
        UnitCommand deployBridgeCommand = new UnitCommand(UnitCommandType.DeployBridge);
        ServerUnit repairUnit = new ServerUnit();

        repairUnit = GetUnitByName("US_repair");

        // The delegate is attached before AddTestCommand is called, so it is already in place when
        // the command completes. It waits 2 seconds, moves support to the third gather point, and
        // then moves the rest. The vehicles' arrival calls AttackRuinedCity.
        deployBridgeCommand.CompletionDelegate = delegate
        {
            DelayCall(2.0f, () =>
            {
                AttackMoveToPoint(player1Support, GetLocation("L_autoTest_SupplyGather3").position, false, null, a =>
                {
                    AttackMoveToPoint(player1Infantry2, GetLocation("L_autoTest_Gather3").position, false, null, null, 0.0f);
                    AttackMoveToPoint(player1Artillery, GetLocation("L_autoTest_ArtyGather3").position, false, null, null, 0.0f);
                    AttackMoveToPoint(player1CombatVehicles, GetLocation("L_autoTest_Gather3").position, false, null, AttackRuinedCity, 5.0f);
                }, 5.0f);
            });
        };

        deployBridgeCommand.targetUnit = GetUnitByName("PontoonBridge_Ramp");
        AddTestCommand(repairUnit, deployBridgeCommand, false);
    }

    private void AttackRuinedCity(UnitGroup unitGroup)
    {
        // The second infantry wave is merged into the first here, so every later infantry order
        // reaches both waves.
        player1Infantry.AddRange(player1Infantry2);

        // Returns to L_Obj2_2 first, then attacks L_Obj3. The vehicles' arrival at L_Obj3 starts
        // NextPhase.
        AttackMoveToPoint(player1Infantry, GetLocation("L_Obj2_2").position, false, null, a =>
        {
            AttackMoveToPoint(player1Infantry, GetLocation("L_Obj3").position, false, null, null, 0.0f);
            AttackMoveToPoint(player1CombatVehicles, GetLocation("L_Obj3").position, false, null, NextPhase, 5.0f);
        }, 5.0f);
    }

    private void NextPhase(UnitGroup unitGroup)
    {
        // The three air strikes are spread over 0, 5 and 10 seconds. Meanwhile the ground forces
        // gather, and they wait 60 seconds before pushing through L_Obj4_1 and L_Obj4_2.
        CallAirStrike(AircraftType.HeavyBomber, GetLocation("L_Obj4_1"));
        DelayCall(5.0f, () => CallAirStrike(AircraftType.HeavyBomber, GetLocation("L_Obj4_2")));
        DelayCall(10.0f, () => CallAirStrike(AircraftType.TacBomber, GetLocation("L_Art_Arrive")));
        AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Gather4").position, false, null, null, 0.0f);
        AttackMoveToPoint(player1CombatVehicles, GetLocation("L_autoTest_Gather4").position, false, null, null, 0.0f);

        DelayCall(60.0f, () =>
        {
            AttackMoveToPoint(player1Infantry, GetLocation("L_Obj4_1").position, false, null, null, 0.0f);
            AttackMoveToPoint(player1CombatVehicles, GetLocation("L_Obj4_1").position, false, null, a =>
            {
                AttackMoveToPoint(player1Infantry, GetLocation("L_Obj4_2").position, false, null, null, 0.0f);
                AttackMoveToPoint(player1CombatVehicles, GetLocation("L_Obj4_2").position, false, null, FinalFight, 5.0f);
            }, 5.0f);
        });
    }

    private void FinalFight(UnitGroup unitGroup)
    {
        // Bombers are called at 0, 5, 10, 15 and 20 seconds. Sixty seconds later the ground
        // assault gathers at L_autoTest_Gather5.
        CallAirStrike(AircraftType.HeavyBomber, GetLocation("L_autoTest_Bomb1"));
        DelayCall(5.0f, () => CallAirStrike(AircraftType.HeavyBomber, GetLocation("L_autoTest_Bomb2")));
        DelayCall(10.0f, () => CallAirStrike(AircraftType.HeavyBomber, GetLocation("L_autoTest_Bomb3")));
        DelayCall(15.0f, () => CallAirStrike(AircraftType.HeavyBomber, GetLocation("L_autoTest_Bomb4")));
        DelayCall(20.0f, () => CallAirStrike(AircraftType.HeavyBomber, GetLocation("L_autoTest_Bomb4")));

        DelayCall(60.0f, () =>
        {
            AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Gather5").position, false, null, null, 0.0f);
            // G_p1_Reinf3 is looked up by name on each call rather than kept in a list, so it gets
            // the gather and L_Retaliate orders but is left out of the grenade and medkit checks.
            AttackMoveToPoint(GetUnitGroup("G_p1_Reinf3").units, GetLocation("L_autoTest_Gather5").position, false, null, null, 0.0f);
            AttackMoveToPoint(player1CombatVehicles, GetLocation("L_autoTest_Gather5").position, false, null, a =>
            {
                // Only the infantry go on from L_Retaliate to L_Obj5, together with a tactical
                // bomber strike on L_Retaliate.
                AttackMoveToPoint(player1Infantry, GetLocation("L_Retaliate").position, false, null, b =>
                {
                    AttackMoveToPoint(player1Infantry, GetLocation("L_Obj5").position, false, null, null, 0.0f);
                    CallAirStrike(AircraftType.TacBomber, GetLocation("L_Retaliate"));
                }, 5.0f);

                AttackMoveToPoint(player1CombatVehicles, GetLocation("L_Retaliate").position, false, null, null, 0.0f);
                AttackMoveToPoint(GetUnitGroup("G_p1_Reinf3").units, GetLocation("L_Retaliate").position, false, null, null, 0.0f);
            }, 5.0f);
        });
    }

    /// <summary>
    /// Returns a new list with the units whose prototype subtype is SPAntiTank. An empty input
    /// gives an empty list.
    /// </summary>
    protected List<ServerUnit> GetSPATFromList(List<ServerUnit> units)
    {
        return units.Where(u => u.prototype.subtype == Subtype.SPAntiTank).ToList();
    }

    /// <summary>
    /// Orders grenade throws at one target while the window is open and Player1 has either the hand
    /// grenade or the anti-tank equipment skill.
    /// </summary>
    private void GrenadeTargetIfNeeded(List<ServerUnit> squad, ServerUnit targetUnit)
    {
        if(grenadesCanBeThrown == false)
        {
            return;
        }

        if(MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(PlayerId.Player1, SkillType.HandGrenade)
        || MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(PlayerId.Player1, SkillType.ATEquipments))
        {
            int grenadesToBeThrown = 0;

            // The target must exist, be alive, be visible to Player1 and be an enemy of Player1.
            // Otherwise no unit throws.
            if(targetUnit != null && targetUnit.IsAlive() && targetUnit.IsVisible(PlayerId.Player1) && targetUnit.GetUnitAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy)
            {
                foreach (ServerUnit unit in squad)
                {
                    if (unit.state.resources.grenade > 0 || unit.state.resources.grenadeAT > 0)
                    {
                        // An anti-tank grenade is preferred whenever the unit has one. A unit with
                        // only normal grenades throws a normal grenade.
                        UnitCommand grenadeCommand = unit.state.resources.grenadeAT > 0 ? new UnitCommand(UnitCommandType.AttackUnitWithGrenadeAT) : new UnitCommand(UnitCommandType.AttackUnitWithGrenade);
                        grenadeCommand.targetUnit = targetUnit;
                        AddTestCommand(unit, grenadeCommand, false);
                        grenadesToBeThrown++;

                        // At most 10 units throw in one call. For example, if 14 squads carry
                        // grenades, the first 10 in list order get the command.
                        if (grenadesToBeThrown == 10)
                        {
                            break;
                        }
                    }
                }
            }
           
            // After any throw, grenades are blocked for 10 seconds, and the flag is then set back
            // to true.
            if (grenadesToBeThrown > 0)
            {
                grenadesCanBeThrown = false;
                DelayCall(10.0f, () =>
                {
                    grenadesCanBeThrown = true;
                });
            }
        }
    }

    #endregion
}
