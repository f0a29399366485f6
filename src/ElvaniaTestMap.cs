/*
 * A test mission that gives one unit a heavy gun at start. Two Inspector context-menu commands
 * send a group on an attack-move, or order that unit to deploy its gun, toward the position of one
 * target transform.
 */
using UnityEngine;

public class ElvaniaTestMap : Mission
{
    public UnitGroup mgTestGroup;

    public Transform targetPoint;

    public Unit mgUnit;

    internal override void OnStart()
    {
        base.OnStart();

        // This runs after base.OnStart, so the gun type set here takes effect once the base
        // mission start has run.
        mgUnit.state.resources.heavyGun = HeavyGunType.JpHmg;
    }

    [ContextMenu("Group Move")]
    protected void MoveGroup()
    {
        mgTestGroup.ExecuteCommand(new UnitGroup.GroupAICommand(UnitGroup.GroupAICommandType.AttackMove) { targetPoint = targetPoint.position }, true);
    }

    [ContextMenu("Send MG unit")]
    protected void SendMGUnit()
    {
        mgUnit.serverUnit.ExecuteCommand(new UnitCommand(UnitCommandType.DeployHeavyGun) { targetPoint = targetPoint.position, direction = 120f },true);
    }
}
