/*
 * Server driver for a crew member riding in a vehicle. While the unit is using self protection, it
 * turns toward the current command's target and then pins the unit to its vehicle seat. Heading
 * lives in the proxy rotation and is copied to ServerYaw on each active update. The seat is the
 * gunner transform at gunnerPositionIdx, or the vehicle position when that index is out of range.
 */
using System;

using Kite;

using UnityEngine;

public class CrewDriver : DriverBase
{
    Vector3 seatPosition;
    private const float turnSpeed = 10;

    internal override void ServerStart(ServerUnit unit, DriverInfo proto)
    {
        base.ServerStart(unit, proto);
    }

    internal override void OnBecomeActive()
    {
        base.OnBecomeActive();

        if (this.unit.primaryGunner != null)
        {
            this.unit.primaryGunner.AuthorizeControl(null);
        }
    }

    internal override void OnBecomeInactive()
    {
        base.OnBecomeInactive();

        this.syncState.isMoving = false;
        this.syncState.movementSpeed = 0;
        this.syncState.turningSpeed = 0;
    }

    internal override void ServerUpdate()
    {
        // Outside self protection nothing updates, neither heading nor position.
        if (!this.unit.state.isUsingSelfProtection)
        {
            return;
        }

        // Fixed step: turning covers 0.5/TurnRadius radians per update, about 5.73 degrees when
        // TurnRadius is 5.
        var threshold = 0.5f;
        if (this.currentCommand != null)
        {
            if ((this.currentCommand.command.IncludesUnitTarget()
                 && this.currentCommand.command.targetUnit != null) || this.currentCommand.command.IsAttackingPoint())
            {
                //If some target has been set, align if needed.
                var target = this.currentCommand.command.IsAttackingPoint()
                    ? this.currentCommand.command.targetPoint
                    : this.currentCommand.command.targetUnit.ServerPosition;

                var alignment = new Angle();
                var needToAlign = false;
                if (this.currentCommand.command.IncludesAlignment())
                {
                    alignment = Angle.FromDir((Vec2)(target - this.unit.ServerPosition));
                    var error = Angle.Abs(alignment - this.unit.ServerYaw).degrees;

                    if (error > this.currentCommand.command.alignmentTolerance)
                    {
                        needToAlign = true;
                    }
                }

                // A turn starts beyond the command's tolerance and continues through isMoving
                // until within half of it, which gives hysteresis.
                if (needToAlign || this.syncState.isMoving)
                {
                    this.TurnTowards(alignment, threshold, this.currentCommand.command.alignmentTolerance * 0.5f);
                }
            }
        }

        this.unit.ServerYaw = this.currentState.driverProxy.rotation;

        // Expects an owner whose server model is a VehicleServerModel.
        VehicleServerModel vehicle = this.unit.ownerUnit.serverModel as VehicleServerModel;
        if (this.unit.gunnerPositionIdx >= 0 && this.unit.gunnerPositionIdx < vehicle.gunners.Count)
        {
            this.seatPosition = vehicle.gunners[this.unit.gunnerPositionIdx].transform.position;
        }
        else
        {
            this.seatPosition = this.unit.ownerUnit.ServerPosition;
        }

        this.unit.ServerPosition = this.seatPosition;
    }

    /// <summary>
    /// Turns the proxy at most the computed step toward alignment; turningSpeed is nonzero only
    /// while the error still exceeds alignmentTolerance.
    /// </summary>
    protected void TurnTowards(Angle alignment, float stepRange, float alignmentTolerance)
    {
        var maxspeed = TurnRadius;
        var speed = 57.29578f * (stepRange / maxspeed);

        this.currentState.driverProxy.rotation = Angle.MoveTowards(this.currentState.driverProxy.rotation, alignment, speed);

        var diff = Angle.Abs(alignment - this.currentState.driverProxy.rotation).degrees;
        this.syncState.isMoving = diff > alignmentTolerance;

        this.syncState.turningSpeed = this.syncState.isMoving ? speed : 0;
    }

    /// <summary>
    /// Crew never relocate by command, since ServerUpdate always takes the seat from the vehicle.
    /// </summary>
    protected override void MoveTowards(Vector3 targetPoint, Angle alignment, float stepRange, float approachRange, bool forceRestart)
    {  
    }

    protected override void OnCommandChanged(CommandComparisonResult comparison)
    {
    }
}
