/*
 * Scripts an automated playthrough of the AL05 mission. Unit lists are built from named groups and
 * led through chains of attack-moves, in which each arrival callback issues the next leg. The
 * first objective starts the infantry route, which leads into two captures of named howitzers by
 * pairs of rifle squads; the captured units join an artillery list. When the first reinforcement
 * group reaches its location, GatherAndMarch, GatherOnOtherSide and FinalMove take over and merge
 * both reinforcement groups into the infantry and vehicle lists. Alongside this, OnServerUpdate
 * lets the infantry throw grenades at two named enemy units while grenadesCanBeThrown allows it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class AL05Test : MissionTest
{

    private enum ObjectiveState : int
    {
        Start = 0,
        Objective1 = 1,
        Objective2 = 2,
        Objective3 = 3,
        Objective4 = 4
    }

    /// <summary>
    /// These lists change as the phases progress, so later attack-moves act on units added or
    /// removed by earlier callbacks.
    /// </summary>
    private List<ServerUnit> player1CombatVehicles;
    private List<ServerUnit> player1Infantry;
    private List<ServerUnit> player1Artillery;
    /// <summary>
    /// Created only when the first reinforcements arrive, and merged into player1Infantry in
    /// GatherAndMarch.
    /// </summary>
    private List<ServerUnit> player1Infantry2;

    /// <summary>
    /// Gate for the grenade routine: set at the second capture, cleared when the first
    /// reinforcements arrive, and cleared for ten seconds after each volley.
    /// </summary>
    private bool grenadesCanBeThrown;

    /// <summary>
    /// Every unit of the group that enters the location raises the event, so this flag limits the
    /// handling to the first one.
    /// </summary>
    private bool reinf1Arrived;

    protected override void OnServerStart()
    {
        player1Infantry = new List<ServerUnit>();
        player1CombatVehicles = new List<ServerUnit>();
        player1Artillery = new List<ServerUnit>();
    }

    protected override void OnServerUpdate()
    {
        // The grenade check runs on every 20th frame, for example frames 20, 40 and 60; nothing is
        // checked on the frames in between.
        if (MonoBehaviourSingleton<GameLogic>.instance.frameCount % 20 == 0)
        {
            // Both targets are looked up by name on each check, and the routine accepts a null
            // result.
            GrenadeTargetIfNeeded(player1Infantry, GetUnitByName("GE_PzIII-M (2)"));
            GrenadeTargetIfNeeded(player1Infantry, GetUnitByName("GE_88mm_Flak36"));
        }
    }

    internal override void OnObjectiveCreated(Objective obj)
    {
        string scriptName = (obj.objectiveLogic.GetType()).ToString();

        if (scriptName == "AL05_Obj1") // AUTOTEST starts mission
        {
            List<ServerUnit> player1Core = GetUnitGroup("G_player1_Core").units;

            // Only the infantry of the core group are added to the list that the route below
            // moves.
            player1Infantry.AddRange(GetInfantryFromList(player1Core));

            // Four legs chained through callbacks; each order is issued only when the previous
            // callback fires, and the last leg hands over to CaptureArtyAndMoveOn.
            AttackMoveToPoint(player1Infantry, GetLocation("L_starter").position, false, null, a =>
            {
                AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Gather1").position, false, null, c =>
                {
                    AttackMoveToPoint(player1Infantry, GetLocation("L_obj1a").position, false, null, b =>
                     {
                         AttackMoveToPoint(player1Infantry, GetLocation("L_obj1b").position, false, null, CaptureArtyAndMoveOn, 5f);
                     }, 5f);
                }, 5f);
            }, 5f);
        }
    }

    /// <summary>
    /// Takes the first two rifle squads out of the infantry list and orders both to load into the
    /// first howitzer. Only the first squad's command carries a completion delegate, so the route
    /// continues when that load completes. Two seconds later the executor's owner unit joins the
    /// artillery list and gets ClearFortified, and the remaining infantry move on toward the next
    /// objective, where CaptureArtyAndMoveOn2 repeats the pattern.
    /// </summary>
    private void CaptureArtyAndMoveOn(UnitGroup unitGroup)
    {
        UnitCommand LoadCommand0 = new UnitCommand(UnitCommandType.LoadUnit);
        UnitCommand LoadCommand1 = new UnitCommand(UnitCommandType.LoadUnit);
        UnitCommand ucmd3 = new UnitCommand(UnitCommandType.ClearFortified);

        // If fewer than two rifle squads exist, one or both variables keep these new instances,
        // which are not in the list, so the matching Remove below leaves the list unchanged.
        ServerUnit testInf0 = new ServerUnit();
        ServerUnit testInf1 = new ServerUnit();

        bool isFirstSet = false;
        foreach (ServerUnit current in player1Infantry)
        {
            if (current.prototype.subtype == Subtype.Rifle)
            {
                if (!isFirstSet)
                {
                    testInf0 = current;
                    isFirstSet = true;
                }
                else
                {
                    testInf1 = current;
                    break;
                }
            }
        }

        // Removing the pair before the next attack-move means the loading squads are not ordered
        // onward with the rest of the column.
        player1Infantry.Remove(testInf0);
        player1Infantry.Remove(testInf1);

        // capture #1
        LoadCommand0.CompletionDelegate = (executor, command) =>
        {
            DelayCall(2f, () =>
            {
                player1Artillery.Add(executor.ownerUnit);
                AddTestCommand(executor.ownerUnit, ucmd3);

                AttackMoveToPoint(player1Infantry, GetLocation("L_obj2a").position, false, null, CaptureArtyAndMoveOn2, 5f);
            });
        };

        LoadCommand0.targetUnit = GetUnitByName("GE_105mm_leFH18 (1)");
        LoadCommand1.targetUnit = GetUnitByName("GE_105mm_leFH18 (1)");

        AddTestCommand(testInf0, LoadCommand0);
        AddTestCommand(testInf1, LoadCommand1);
    }

    /// <summary>
    /// Repeats the selection and loading against the second howitzer and turns grenades on from
    /// here. When the load completes, the artillery and the infantry go to a gather point, then on
    /// to L_obj2b, and the infantry finally to L_obj2c with no callback; the route resumes only
    /// through OnUnitEnteredLocation.
    /// </summary>
    private void CaptureArtyAndMoveOn2(UnitGroup unitGroup)
    {
        UnitCommand LoadCommand2 = new UnitCommand(UnitCommandType.LoadUnit);
        UnitCommand LoadCommand3 = new UnitCommand(UnitCommandType.LoadUnit);
        UnitCommand ucmd3 = new UnitCommand(UnitCommandType.ClearFortified);

        ServerUnit testInf2 = new ServerUnit();
        ServerUnit testInf3 = new ServerUnit();

        bool isFirstSet = false;
        foreach (ServerUnit current in player1Infantry)
        {
            if (current.prototype.subtype == Subtype.Rifle)
            {
                if (!isFirstSet)
                {
                    testInf2 = current;
                    isFirstSet = true;
                }
                else
                {
                    testInf3 = current;
                    break;
                }
            }
        }

        player1Infantry.Remove(testInf2);
        player1Infantry.Remove(testInf3);

        // capture #2
        grenadesCanBeThrown = true;
        LoadCommand2.CompletionDelegate = (executor, command) =>
        {
            DelayCall(2f, () =>
            {
                player1Artillery.Add(executor.ownerUnit);
                AddTestCommand(executor.ownerUnit, ucmd3);

                // The artillery order has no callback; only the arrival of the infantry drives the
                // next step.
                AttackMoveToPoint(player1Artillery, GetLocation("L_autoTest_Gather2").position, false);
                AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Gather2").position, false, null, a =>
                 {
                     AttackMoveToPoint(player1Infantry, GetLocation("L_obj2b").position, false, null, b =>
                     {
                         AttackMoveToPoint(player1Artillery, GetLocation("L_obj2b").position, false);
                         AttackMoveToPoint(player1Infantry, GetLocation("L_obj2c").position, false);
                     }, 5f);
                 }, 5f);
            });

        };

        LoadCommand2.targetUnit = GetUnitByName("GE_105mm_leFH18 (2)");
        LoadCommand3.targetUnit = GetUnitByName("GE_105mm_leFH18 (2)");

        AddTestCommand(testInf2, LoadCommand2);
        AddTestCommand(testInf3, LoadCommand3);
    }

    internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // The group null check covers units that belong to no group, and the flag lets the body
        // run only for the first matching unit.
        if (!reinf1Arrived && locationName == "L_Reinf1_Arrive" && unit.unitGroup != null && unit.unitGroup.name == "G_p1Reinf1")
        {
            reinf1Arrived = true;
            grenadesCanBeThrown = false;
            List<ServerUnit> reinf1 = new List<ServerUnit>();
            reinf1 = unit.unitGroup.units;
            player1Infantry2 = new List<ServerUnit>();
            player1Infantry2.AddRange(GetInfantryFromList(reinf1));
            player1CombatVehicles.AddRange(GetSPATFromList(reinf1));

            AttackMoveToPoint(player1Infantry2, GetLocation("L_autoTest_Assault1").position, false);
            // Only the vehicles' arrival triggers GatherAndMarch; the infantry order has no
            // callback.
            AttackMoveToPoint(player1CombatVehicles, GetLocation("L_autoTest_Assault1").position, false, null, GatherAndMarch, 30f);
        }
    }

    /// <summary>
    /// Merges the infantry, tanks and self-propelled anti-tank units of the second reinforcement
    /// group, plus the first group's infantry, into the main lists. The named Pershing then fires
    /// at the gate point for ten seconds before it is stopped and GatherOnOtherSide starts.
    /// </summary>
    private void GatherAndMarch(UnitGroup unitGroup)
    {
        List<ServerUnit> reinf2 = new List<ServerUnit>();
        reinf2 = GetUnitGroup("G_p1Reinf2").units;

        player1Infantry.AddRange(GetInfantryFromList(reinf2));
        player1Infantry.AddRange(player1Infantry2);
        player1CombatVehicles.AddRange(GetTanksFromList(reinf2));
        player1CombatVehicles.AddRange(GetSPATFromList(reinf2));

        UnitCommand AGCommand = new UnitCommand(UnitCommandType.AttackGround);
        AGCommand.targetPoint = GetLocation("L_obj3_Gate").position;
        AddTestCommand(GetUnitByName("US_M26-Pershing"), AGCommand);
        DelayCall(10f, () =>
        {
            // The unit is looked up by name again when the delay ends rather than reusing the
            // earlier lookup.
            StopUnit(GetUnitByName("US_M26-Pershing"), false);
            GatherOnOtherSide();
        });
    }

    /// <summary>
    /// The infantry chain goes to a gather point, makes two assaults, and reaches another gather
    /// point where visible mines in range are attacked. After two seconds it makes three more
    /// assaults and ends in FinalMove. Vehicle orders are slotted in without callbacks: once at the
    /// start, once after the first infantry leg, and toward L_obj3 after the mine pause, so the
    /// vehicles follow the infantry and never drive the sequence.
    /// </summary>
    private void GatherOnOtherSide()
    {
        AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Gather3").position, false, null, a =>
        {
            AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Assault2").position, false, null, h =>
            {
                AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Assault3").position, false, null, g =>
                 {
                     AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Gather7").position, false, null, e =>
                     {
                         AttackVisibleMinesInRange(player1Infantry);
                         DelayCall(2f, () => // go over the hill, OMG!
                         {
                             AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Assault4").position, false, null, d =>
                             {
                                 AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Assault5").position, false, null, c =>
                                {
                                    AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Assault6").position, false, null, FinalMove, 5f);
                                }, 5f);
                             }, 5f);

                             AttackMoveToPoint(player1CombatVehicles, GetLocation("L_obj3").position, false);
                         });

                     }, 5f);
                 }, 0f);

                AttackMoveToPoint(player1CombatVehicles, GetLocation("L_autoTest_Gather4").position, false);
            }, 0f);
        }, 5f);

        AttackMoveToPoint(player1CombatVehicles, GetLocation("L_autoTest_Gather3").position, false);
    }

    /// <summary>
    /// Both lists gather, and the infantry attack visible mines once they arrive. Five seconds
    /// later both assault; the infantry then continue to L_obj5 and end at L_autoTest_Assault8.
    /// </summary>
    private void FinalMove(UnitGroup unitGroup)
    {
        AttackMoveToPoint(player1CombatVehicles, GetLocation("L_autoTest_Gather8").position, false);
        AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Gather8").position, false, null, a =>
        {
            AttackVisibleMinesInRange(player1Infantry);
            DelayCall(5f, () =>
            {
                AttackMoveToPoint(player1CombatVehicles, GetLocation("L_autoTest_Assault7").position, false);
                AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Assault7").position, false, null, c =>
                {
                    AttackMoveToPoint(player1Infantry, GetLocation("L_obj5").position, false, null, b =>
                    {
                        AttackMoveToPoint(player1Infantry, GetLocation("L_autoTest_Assault8").position, false);
                    }, 5f);
                }, 5f);
            });
        }, 5f);
    }

    protected List<ServerUnit> GetSPATFromList(List<ServerUnit> units)
    {
        // ToList builds a new list, so adding to it later does not change the group's own list.
        return units.Where(u => u.prototype.subtype == Subtype.SPAntiTank).ToList();
    }

    private void GrenadeTargetIfNeeded(List<ServerUnit> squad, ServerUnit targetUnit)
    {
        if (!grenadesCanBeThrown)
        {
            return;
        }

        // Runs only if Player1 has either grenade skill; otherwise no command is issued and the
        // flag keeps its value.
        if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(PlayerId.Player1, SkillType.HandGrenade) || MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(PlayerId.Player1, SkillType.ATEquipments))
        {
            int grenadeCount = 0;

            // The target must exist, be alive, be visible to Player1 and be its enemy; otherwise
            // grenadeCount stays 0 and the flag is untouched.
            if (targetUnit != null && targetUnit.IsAlive() && targetUnit.IsVisible(PlayerId.Player1) && targetUnit.GetUnitAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy)
            {
                foreach (ServerUnit unit in squad)
                {
                    if (unit.state.resources.grenade > 0 || unit.state.resources.grenadeAT > 0)
                    {
                        // AT grenades are used whenever the squad has any left; plain grenades
                        // only when grenadeAT is 0.
                        UnitCommand grenadeCommand = unit.state.resources.grenadeAT > 0 ? new UnitCommand(UnitCommandType.AttackUnitWithGrenadeAT) : new UnitCommand(UnitCommandType.AttackUnitWithGrenade);

                        grenadeCommand.targetUnit = targetUnit;
                        AddTestCommand(unit, grenadeCommand);
                        grenadeCount++;

                        // At most ten squads throw per check: with 14 eligible squads, the first
                        // ten in list order get a command.
                        if (grenadeCount == 10)
                        {
                            break;
                        }
                    }
                }
            }

            // A volley starts a ten-second cooldown. Because the check runs every 20 frames, the
            // next volley can come on the first 20th frame after the timer sets the flag again.
            if (grenadeCount > 0)
            {
                grenadesCanBeThrown = false;

                DelayCall(10f, () =>
                {
                    grenadesCanBeThrown = true;
                });
            }
        }
    }
}
