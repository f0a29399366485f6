/*
 * Server driver for a unit seated inside another unit, such as a building or trench. It keeps a
 * seat position and heading, steps the seat toward the spot the building reports, and turns toward
 * command targets or back to the seat heading. Each ServerUpdate zeroes the reported speeds, runs
 * one branch (relocation, stance transition, target alignment or idle turning), then copies the
 * proxy rotation into ServerYaw. The first update after activation only re-seats the unit.
 */
using System;

using Kite;

using UnityEngine;

public class BuildingDriver : DriverBase
{
    internal const float buildingAlignmentTolerance = 50f;

    bool initialized;

    Vector3 seatPosition;
    /// <summary>
    /// This is compared with squared distances, so it stands for about 0.05 units.
    /// </summary>
    const float arriveDistance = 0.0025000002f;

    Angle seatHeading;

    /// <summary>
    /// Cosine of 80 degrees, about 0.17: a gunner spot counts as a waypoint only when its direction
    /// lies within 80 degrees of the target direction.
    /// </summary>
    float allowedAngleDeviance = Mathf.Cos(80 * Mathf.Deg2Rad);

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

        // Makes the next ServerUpdate re-seat the unit through ReInitializeOnDemand.
        this.initialized = false;

        this.syncState.isMoving = false;
        this.syncState.movementSpeed = 0;
        this.syncState.turningSpeed = 0;
    }

    /// <summary>
    /// On the first update after activation, places the unit on the seat and syncs the proxy to its
    /// yaw. It returns true so that tick does nothing more.
    /// </summary>
    private bool ReInitializeOnDemand()
    {
        if (!this.initialized)
        {
            this.UpdateCrewPos(out this.seatPosition, out this.seatHeading);

            this.unit.ServerPosition = this.seatPosition;
            this.currentState.driverProxy.rotation = this.unit.ServerYaw;
            this.initialized = true;  

            return true;
        }

        return false;
    }

    /// <summary>
    /// The desired seat is the container position, or the unit's own position when it has no owner,
    /// adjusted by the building's window info. Returns true when that point lies more than about
    /// 0.05 units from the current seat.
    /// </summary>
    internal bool UpdateCrewPos(out Vector3 targetPoint, out Angle seatHeading)
    {
        var building = GetContainingBuildingServerModel();

        targetPoint = GetContainedPosition();
        seatHeading = this.unit.ServerYaw;

        if (building != null)
        {
            building.GetWindowInfo(this.unit, ref targetPoint, ref seatHeading);
        }

        return (targetPoint - this.seatPosition).sqrMagnitude > arriveDistance;
    }

    bool IsInTrench()
    {
        return this.unit.ownerUnit != null &&
           this.unit.ownerUnit.GetUnitType() == UnitType.Trench;
    }

    BuildingServerModel GetContainingBuildingServerModel()
    {
        return this.unit.ownerUnit != null ? this.unit.ownerUnit.serverModel as BuildingServerModel : null;
    }

    Vector3 GetContainedPosition()
    {
        return this.unit.ownerUnit != null ? this.unit.ownerUnit.ServerPosition : this.unit.ServerPosition;
    }

    internal override void ServerUpdate()
    {
        if (this.ReInitializeOnDemand())
        {
            return;
        }

        // Step length per tick; relocation outside a trench uses ten times this.
        var threshold = this.MoveSpeed * arriveSpeedThreshold;

        var targetPoint = Vector3.zero;
        this.syncState.movementSpeed = 0;
        this.syncState.turningSpeed = 0;

        var moving = false;

        if (this.UpdateCrewPos(out targetPoint, out this.seatHeading))
        {
            // In a trench the seat still advances but moving stays false, so the unit is pinned to
            // the seat below.
            moving = !IsInTrench();
            var alignment = Angle.FromDir((Vec2)(targetPoint - this.unit.ServerPosition));
            this.MoveTowards(targetPoint, alignment, moving ? threshold * 10 : threshold, 0, false);
        }
        else if (this.IsTransitioningStance())
        {
            this.UpdateStanceTransition();
        }
        else if (this.currentCommand != null)
        {
            if ((this.currentCommand.command.IncludesUnitTarget()
                 && this.currentCommand.command.targetUnit != null) || this.currentCommand.command.IsAttackingPoint())
            {
                //If some target has been set, align if needed.
                var target = this.currentCommand.command.IsAttackingPoint()
                    ? this.currentCommand.command.targetPoint
                    : this.currentCommand.command.targetUnit.ServerPosition;

                var alignment = Angle.FromDir((Vec2)(target - this.unit.ServerPosition));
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
                
                // Turning starts beyond the tolerance and, through isMoving, continues until
                // within half of it: with tolerance 10 it starts past 10 degrees and stops inside
                // 5.
                if (needToAlign || this.syncState.isMoving)
                {
                    this.TurnTowards(target, alignment, threshold, this.currentCommand.command.alignmentTolerance * 0.5f);
                }
            }
        }
        else
        {
            // Without a command, trench occupants stop, while others turn back to the seat heading
            // until within 5 degrees.
            if (this.IsInTrench())
            {
                this.syncState.isMoving = false;
            }
            else
            {
                this.TurnTowards(Vector3.zero, this.seatHeading, threshold, 5f);
            }
        }

        if (this.currentCommand != null)
        {
            this.currentCommand.processed = true;
        }

        if (!moving)
        {
            this.unit.ServerPosition = this.seatPosition;
        }

        this.unit.ServerYaw = this.currentState.driverProxy.rotation;
    }

    /// <summary>
    /// Turns the proxy by stepRange/TurnRadius radians, converted to degrees, per call: 0.5/5 gives
    /// about 5.73 degrees. Outside a trench, a heading more than 50 degrees from the seat heading
    /// is reset to a 50-degree offset from it. isMoving reports whether the error still exceeds
    /// alignmentTolerance.
    /// </summary>
    protected void TurnTowards(Vector3 targetPoint, Angle alignment, float stepRange, float alignmentTolerance)
    { 
        var maxspeed = TurnRadius;
        var speed = 57.29578f * (stepRange / maxspeed);

        this.currentState.driverProxy.rotation = Angle.MoveTowards(this.currentState.driverProxy.rotation, alignment, speed);

        var seatDir = this.seatHeading.ToDir();
        var delta = Angle.AngleBetween(seatDir, this.currentState.driverProxy.rotation.ToDir());

        if (!IsInTrench())
        {
            if (delta.degrees < -50)
            {
                this.currentState.driverProxy.rotation = Angle.FromDir(Vec2.Rotate(seatDir, BuildingDriver.buildingAlignmentTolerance));
            }
            else if (delta.degrees > BuildingDriver.buildingAlignmentTolerance)
            {
                this.currentState.driverProxy.rotation = Angle.FromDir(Vec2.Rotate(seatDir, -50));
            }
        }

        var diff = Angle.Abs(alignment - this.currentState.driverProxy.rotation).degrees;
        this.syncState.isMoving = diff > alignmentTolerance;

        this.syncState.turningSpeed = this.syncState.isMoving ? speed : 0;
    }

    /// <summary>
    /// First swaps the target for the nearest building gunner spot that is beyond the arrive
    /// distance, nearer than the target and within 80 degrees of it, so the seat hops between
    /// spots. It then moves the seat at most stepRange and turns the proxy to face the seat from
    /// the unit.
    /// </summary>
    protected override void MoveTowards(Vector3 targetPoint, Angle alignment, float stepRange, float approachRange, bool forceRestart)
    {  
        var building = GetContainingBuildingServerModel();

        if (building != null)
        {
            var toTarget = targetPoint - this.seatPosition;
            var dist = toTarget.sqrMagnitude;
            toTarget.Normalize();

            for (int i = 0, count = building.gunners.Count; i < count; i++)
            {
                var toGunner = building.gunners[i].transform.position - this.seatPosition;
                var dist2 = toGunner.sqrMagnitude;
                toGunner.Normalize();

                // dist shrinks with each accepted spot, so the closest qualifying spot wins.
                if (dist2 > arriveDistance && dist2 < dist && Vector3.Dot(toGunner, toTarget) > this.allowedAngleDeviance)
                {
                    dist = dist2;
                    targetPoint = building.gunners[i].transform.position;
                }
            }
        }				

        this.seatPosition = Vector3.MoveTowards(this.seatPosition, targetPoint, stepRange);
        var seatAlignment = Angle.FromDir((Vec2)(this.seatPosition - this.unit.ServerPosition));

        this.currentState.driverProxy.rotation = Angle.MoveTowards(this.currentState.driverProxy.rotation, seatAlignment, 57.29578f * (stepRange / this.TurnRadius));

        this.syncState.movementSpeed = this.MoveSpeed;
        this.syncState.isMoving = true;
    }

    /// <summary>
    /// Nothing to do here, because ServerUpdate reads currentCommand afresh each tick.
    /// </summary>
    protected override void OnCommandChanged(CommandComparisonResult comparison)
    {
    }
}
