/*
 * Drives the player's units through the Tali mission automatically. At server start the core group
 * is sorted into infantry, combat-vehicle, supply and combined groups, and its infantry are set up
 * as grenadiers and medkit users. When the first or second reinforcement group arrives, its units
 * are sorted into the same shared groups. Attack-move orders then push control groups 1 and 2 and
 * the reinforcement vehicles toward breach and line locations. The group fields are created only
 * in OnServerStart and filled across later calls, so that method must run before any reinforcement
 * is handled.
 */
using System.Collections.Generic;
using UnityEngine;

public class Addon3_FI03_Tali_AutoTest : MissionTest
{
    //AUTO TEST
    public UnitPrototype suTank1;
    public UnitPrototype suTank2;
    public UnitPrototype suHeavy;
    public UnitPrototype suArtillery;
    public UnitPrototype suHeavyArtillery;

    private TestControlGroup player1AllInfantry;
    private TestControlGroup player1AllCombatVehicles;
    private TestControlGroup player1Reinf1CombatVehicles;
    private TestControlGroup player1AllSupply;

    /// <summary>
    /// Filled from the combined group by each unit's in-game control group: Group1 units go to
    /// player1Control1 and Group2 units to player1Control2, while units in other groups land in
    /// neither.
    /// </summary>
    private TestControlGroup player1Control1;
    private TestControlGroup player1Control2;
    private TestControlGroup player1All;


    protected override void OnServerStart()
    {
        player1AllInfantry = CreateTestControlGroup();
        player1AllCombatVehicles = CreateTestControlGroup();
        player1AllSupply = CreateTestControlGroup();
        player1All = CreateTestControlGroup();
        player1Control1 = CreateTestControlGroup();
        player1Control2 = CreateTestControlGroup();
        player1Reinf1CombatVehicles = CreateTestControlGroup();

        SeparateUnitsToControlGroups(GetUnitGroup("G_player1_Core").units
            , player1AllInfantry, player1AllCombatVehicles, player1AllSupply, player1All);

        AddGrenadiers(player1AllInfantry.units);
        AddMedkitUsers(player1AllInfantry.units);

        AddGrenadeTargetPrototype(suTank1);
        AddGrenadeTargetPrototype(suTank2);
        AddGrenadeTargetPrototype(suHeavy);
        AddGrenadeTargetPrototype(suArtillery);
        AddGrenadeTargetPrototype(suHeavyArtillery);
    }

    /// <summary>
    /// Splits a unit list into whichever target groups are passed, then copies the combined group's
    /// units into the two control-group fields by controlGroupID. The vehicle filter runs with the
    /// same flags for the vehicle group and the combined group, so both get the same vehicles.
    /// </summary>
    private void SeparateUnitsToControlGroups(List<ServerUnit> reinforcementUnits, TestControlGroup infantryGroup = null, TestControlGroup combatVehicleGroup = null, TestControlGroup supplyGroup = null, TestControlGroup allCombatGroup = null)
    {
        if (infantryGroup != null)
        {
            infantryGroup.AddUnits(GetInfantryFromList(reinforcementUnits));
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
        // The loop covers every unit in the combined group, including units added by earlier
        // calls, not only the ones from this list.
        foreach (ServerUnit unit in allCombatGroup.units)
        {
            if (unit.state.controlGroupID == ControlGroupID.Group1)
                player1Control1.AddUnits(unit);
            if (unit.state.controlGroupID == ControlGroupID.Group2)
                player1Control2.AddUnits(unit);
        }
    }

    internal override void OnObjectiveCreated(Objective obj)
    {
    }
    internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
    {
        // The first reinforcement's vehicles go into player1Reinf1CombatVehicles rather than the
        // core vehicle group, so they can get their own breach order.
        if (reinforcementGroup.name == "G_p1_Reinf1")
        {
            SeparateUnitsToControlGroups(GetUnitGroup("G_p1_Reinf1").units,
                player1AllInfantry, player1Reinf1CombatVehicles, player1AllSupply, player1All);
            // Run again on the whole infantry group, which now also holds the newly added
            // infantry.
            AddGrenadiers(player1AllInfantry.units);
            AddMedkitUsers(player1AllInfantry.units);

            AttackMoveToPoint(player1Control2.units, GetLocation("L_line2_4").position);
            // Control group 1 goes to the line2_3 breach first; the callback passed as the last
            // argument then sends it on to L_line2_4, where group 2 is sent directly.
            AttackMoveToPoint(player1Control1.units, GetLocation("L_line2_3_Breach").position, false, null, (UnitGroup unitGroup) =>
            {
                AttackMoveToPoint(player1Control1.units, GetLocation("L_line2_4").position);
            });
            AttackMoveToPoint(player1Reinf1CombatVehicles.units, GetLocation("L_line2_1_Breach").position);
        }

        if (reinforcementGroup.name == "G_p1_Reinf2")
        {

            // The first wave's vehicles get this order before the second wave's vehicles join the
            // same group; it is repeated after the split so the new vehicles get it too.
            AttackMoveToPoint(player1Reinf1CombatVehicles.units, GetLocation("L_AutoTest_1").position);
            SeparateUnitsToControlGroups(GetUnitGroup("G_p1_Reinf2").units,
                player1AllInfantry, player1Reinf1CombatVehicles, player1AllSupply, player1All);
            AddGrenadiers(player1AllInfantry.units);
            AddMedkitUsers(player1AllInfantry.units);

            AttackMoveToPoint(player1AllCombatVehicles.units, GetLocation("L_line3_3_Breach").position);
            AttackMoveToPoint(player1Reinf1CombatVehicles.units, GetLocation("L_AutoTest_1").position);
        }

    }

    internal override void OnMarkerDestroyed(Marker marker)
    {
    }
}
