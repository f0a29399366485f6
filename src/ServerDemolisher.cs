/*
 * Demolishes an obstacle by driving the unit through it. Shoot asks the target for entry and exit
 * points, moves the unit along a line to the entry point, and sets active so repeated Shoot calls
 * do nothing meanwhile. When the move completes, OnComplete zeroes the obstacle's hp and queues a
 * move past the exit point. Reset clears active.
 */
using Kite;
using System.Linq;
using UnityEngine;

public sealed class ServerDemolisher : ServerWeapon
{
    private bool active;
    private Vector3 from = Vector3.zero;
    private Vector3 to = Vector3.zero;

    public ServerDemolisher()
    {
    }

    internal override void Shoot(int projectileIdx)
    {
        if (active)
            return;

        var targetUnit = this.gunner.CurrentCommand.TargetUnit;
        if(targetUnit != null && targetUnit.IsObstacle())
        {
            this.gunner.AuthorizeControl(null);
            targetUnit.GetDemolishPoints(this.unit.ServerPosition, ref this.from, ref this.to);
            targetUnit.AddEvent(new OnDemolishEvent(this.unit.ServerPosition));
            var cmd = new UnitCommand(UnitCommandType.FollowLine, this.from, 0.5f);
            this.unit.currentDriver.RequestMove(cmd, this, true, this.OnComplete);
            this.active = true;
        }
    }

    private void OnComplete(object requester)
    {
        // The driver may call back for other requesters, and only this weapon's own move should
        // trigger demolition.
        if (requester != this)
            return;

        var targetUnit = this.gunner.CurrentCommand.TargetUnit;
        if (targetUnit != null && targetUnit.IsObstacle() && targetUnit.IsAlive())
        {
            targetUnit.state.hp = 0f;
            // The unit is sent 3 units past the exit along the entry-to-exit direction. Example:
            // from (0,0,0) to (4,0,0) gives (7,0,0).
            var cmd = new UnitCommand(UnitCommandType.MoveToPoint, this.to + (this.to - this.from).normalized * 3f, 0.5f);
            this.unit.QueueCommand(cmd);

        }
        this.active = false;
    }

    internal override void Reset()
    {
        base.Reset();
        this.active = false;
    }
}
