/*
 * Moves an aircraft along its carrier's deck while a takeoff or landing command is current, and
 * otherwise falls back to the inherited aircraft movement. ExecuteMovement reads the current
 * command type on each tick and sends takeoff and landing to ExecuteManeouver. On first use,
 * ExecuteManeouver captures the carrier's naval aircraft settings and the first muzzle part of the
 * carrier's first gunner weapon. It then gets the next horizontal point from a takeoff or landing
 * helper, copies the carrier's yaw and tilt, and raises the point by the prototype's lift offset.
 * distanceTaken, the cached muzzle and the init flag persist across ticks until Reset clears them
 * when the command completes.
 */
using UnityEngine;
using System;
using Kite;

/// <summary>
/// Movement locomotion for naval aircrafts with custom takeoff behavior
/// Handles deployment from naval units and custom takeoff runway execution
/// </summary>
internal class NavalAircraftLocomotion : AircraftLocomotion
{
    /// <summary>
    /// Picks the step helper and the completion test in ExecuteManeouver. Any value other than
    /// Takeoff uses the landing calculation there, and None never completes the command.
    /// </summary>
    public enum ManeouverType
    {
        None = 0,
        Takeoff = 1,
        Landing = 2
    }
    /// <summary>
    /// Runway distance covered in the current takeoff. InitManeouver starts it negative, so the
    /// aircraft begins behind the muzzle point along the muzzle's forward axis.
    /// </summary>
    protected float distanceTaken = 0f;
    /// <summary>
    /// Deck reference point: the first muzzle part of the carrier's first gunner weapon. Takeoff
    /// positions are measured from it along its forward axis.
    /// </summary>
    protected ServerTransform aircraftDeployerMuzzle;
    
    /// <summary>
    /// False until InitManeouver has run for the current maneuver. Reset clears it so the next
    /// maneuver re-reads the settings and the starting offset.
    /// </summary>
    private bool maneuverInited = false;
    public UnitPrototype.NavalAircraft navalAircraftProperties;

    internal override void Initialize(DriverBase driver)
    {
        base.Initialize(driver);

        // Brake becomes the average of the inherited brake and acceleration; for example, brake 10
        // and acceleration 4 give 7.
        brake = (brake + acceleration) * 0.5f;

        startupTime = 0f;
        currentAileronSpeed = -driver.syncState.turningSpeed;

        // Yaw controller seeded with the current yaw in radians, so it starts with no error. Its
        // limit scales with 1.6 times move speed over turn radius; for example, maximalizer 1,
        // speed 50 and radius 200 give 0.4.
        PIDSteeringSystem s = new PIDSteeringSystem();
        s.Setup(driver.prototype.autopilot, driver.prototype.steerMaximalizer * (driver.MoveSpeed * 1.6f) / driver.TurnRadius);
        s.currentValue = driver.unit.ServerYaw.radian;
        steering = s;

        // Height controller built with the same scaling and the elevation autopilot. It gets the
        // dive autopilot only when the prototype enables diving, and it is seeded with the current
        // altitude.
        s = new PIDSteeringSystem();
        s.Setup(driver.prototype.elevationAutoPilot, driver.prototype.steerMaximalizer * (driver.MoveSpeed * 1.6f) / driver.TurnRadius, driver.prototype.useDive ? driver.prototype.diveAutoPilot : null);
        s.currentValue = driver.unit.ServerPosition.y;
        elevator = s;
        // Assigning Acceleration also overwrites deceleration in SteeringSystemBase, so both take
        // maxControl.
        elevator.Acceleration = driver.prototype.elevationAutoPilot.maxControl;
    }

    /// <summary>
    /// Clears per-maneuver state so the next takeoff or landing re-reads carrier settings, looks up
    /// the muzzle again and restarts the distance.
    /// </summary>
    private void Reset()
    {
        distanceTaken = 0f;
        aircraftDeployerMuzzle = null;
        maneuverInited = false;
    }

    private void InitManeouver(DriverBase driver)
    {
        // Settings come from the carrier's prototype, so the unit needs a carrier when a maneuver
        // starts.
        navalAircraftProperties = driver.unit.carrier.Prototype.navalAircraft;
        GetAircraftDeployerMuzzle(driver);

        // The start distance is the runway offset times the command's intParam2, negated. For
        // example, offset 12 and intParam2 2 start at -24, so the run must cover 24 plus
        // takeoffRunwayLength.
        distanceTaken = -navalAircraftProperties.takeoffRunwayOffset * driver.unit.currentCommand.intParam2;

        maneuverInited = true;
    }

    internal override void ExecuteMovement(DriverBase driver, bool passive)
    {
        // A missing driver, command or inner command is treated as command type value 0.
        switch ((UnitCommandType)(driver?.currentCommand?.command == null ? 0 : (int)driver.currentCommand.command.commandType))
        {
            case UnitCommandType.AircraftTakeoff:
                {
                    ExecuteManeouver(driver, ManeouverType.Takeoff);
                    break;
                }
            case UnitCommandType.AircraftLand:
                {
                    ExecuteManeouver(driver, ManeouverType.Landing);
                    break;
                }
            default:
                {
                    base.ExecuteMovement(driver, passive);
                    break;
                }
        }
    }

    /// <summary>
    /// Alternative takeoff step. Speed follows the inherited acceleration and brake limits instead
    /// of the runway ramp, height is pinned to muzzle height plus lift, and the command completes
    /// after takeoffRunwayLength.
    /// </summary>
    internal void ExecuteTakeoffMovement(DriverBase driver)
    {
        // Looks up the muzzle lazily; if no part is found, it logs an error and skips the whole
        // tick.
        if (aircraftDeployerMuzzle == null)
        {
            VehicleServerModel vmodel = driver.unit.carrier.serverModel as VehicleServerModel;
            var wmlist = vmodel.GetWeaponMuzzle(driver.unit.carrier.gunners[0].serverWeapon.weaponId);
            if (wmlist != null && wmlist.parts.Count > 0)
            {
                aircraftDeployerMuzzle = wmlist.parts[0];
            }
            else
            {
                Debug.LogError("No naval deployer muzzle parts found for carrier " + driver.unit.carrier.name);
                return;
            }
            Debug.Log(driver.unit.carrier.gunners[0].weaponInfo.weaponName + ", " + wmlist.parts.Count);
        }
        
        // The forward cap leaves room for the climb rate: sqrt(max² − climb²). For example, max 50
        // with elevator speed 30 gives 40. The Max with 0 keeps the root defined when the climb
        // exceeds max speed.
        float maxForwardSpeed = Mathf.Sqrt(Mathf.Max(Utils.Sqr(driver.GetMaxSpeed()) - Utils.Sqr(elevator.currentSpeed), 0f));
        float forwardSpeed = driver.syncState.movementSpeed;
        float targetForwardSpeed = driver.currentState.locomotionProxy.targetVelocity.magnitude;
        // The target is held between the minimum flying speed (max speed times minSpeedFactor) and
        // that cap.
        targetForwardSpeed = Mathf.Min(Mathf.Max(targetForwardSpeed, driver.GetMaxSpeed() * minSpeedFactor), maxForwardSpeed);
        // Uses the acceleration that would reach the target in one 0.05 s step, then clamps it to
        // between -brake and acceleration.
        float forwardAcceleration = (targetForwardSpeed - forwardSpeed) / moveThreshold;
        if (forwardAcceleration < 0f)
        {
            if (forwardAcceleration < -brake)
                forwardAcceleration = -brake;
        }
        else if (forwardAcceleration > 0f)
        {
            if (forwardAcceleration > acceleration)
                forwardAcceleration = acceleration;
        }
        driver.syncState.acceleration = forwardAcceleration;
        driver.syncState.movementSpeed += forwardAcceleration * moveThreshold;
        driver.syncState.velocity = Vec2.Rotate(new Vec2(0f, driver.syncState.movementSpeed), driver.unit.ServerYaw.degrees);
        Vector3 nextPoint = driver.unit.ServerPosition + driver.syncState.velocity * moveThreshold;
        driver.syncState.compositeSpeed = Mathf.Max(Mathf.Abs(driver.syncState.movementSpeed), Mathf.Abs(driver.syncState.turningSpeed * driver.TurnRadius));

        // The distance advanced this step is the length of the step about to be taken and is added
        // to the runway progress.
        float deltaDistance = Vector3.Distance(driver.unit.ServerPosition, nextPoint);
        distanceTaken += deltaDistance;
        UnityEngine.Debug.Log(driver.unit.prototype.feedback.positionLift);

        var quatBase = UnityEngine.Quaternion.AngleAxis(driver.unit.ServerYaw.degrees, UnityEngine.Vector3.up);
        // Tilt here is only the prototype body tilt about the yaw-rotated right axis; the
        // carrier's tilt is not applied.
        driver.unit.ServerTilt = UnityEngine.Quaternion.AngleAxis(driver.unit.prototype.feedback.bodyTilt, quatBase * UnityEngine.Vector3.right);
        
        nextPoint.y = aircraftDeployerMuzzle.position.y + driver.unit.prototype.feedback.positionLift;
        driver.unit.ServerPosition = nextPoint;

        // On finishing, it clears only the distance and the cached muzzle.
        if (distanceTaken >= driver.unit.carrier.Prototype.navalAircraft.takeoffRunwayLength)
        {
            driver.unit.CompleteCommand();
            distanceTaken = 0;
            aircraftDeployerMuzzle = null;
        }
    }

    internal void ExecuteManeouver(DriverBase driver, ManeouverType maneouver)
    {
        if (!maneuverInited)
        {
            InitManeouver(driver);
        }

        // Yaw is copied from the carrier every tick, so the aircraft turns with the ship.
        driver.unit.ServerYaw = driver.unit.carrier.ServerYaw;
        var nextPoint = maneouver == ManeouverType.Takeoff ? CalculateHorizontalTakeoffMovement(driver) : CalculateHorizontalLandingMovement(driver);

        var quatBase = UnityEngine.Quaternion.AngleAxis(driver.unit.ServerYaw.degrees, UnityEngine.Vector3.up);
        var origTilt = driver.unit.carrier.ServerTilt;
        // Tilt is composed from the prototype body tilt about the yaw-rotated right axis, then the
        // carrier body's local rotation, then the carrier's own tilt. The carrier's server model
        // is read as a WatercraftServerModel.
        var targetTilt = (driver.unit.carrier.serverModel as WatercraftServerModel).body.localRotation;
        driver.unit.ServerTilt = UnityEngine.Quaternion.AngleAxis(driver.unit.prototype.feedback.bodyTilt, quatBase * UnityEngine.Vector3.right) * targetTilt * origTilt;

        // For takeoff, the helper returns a point on the muzzle line, so this raises the aircraft
        // positionLift above it.
        nextPoint.y += driver.unit.prototype.feedback.positionLift;
        driver.unit.ServerPosition = nextPoint;

        bool maneouverCompleted = false;
        switch (maneouver)
        {
            case ManeouverType.Takeoff:
                // Takeoff ends once the distance, counted from its negative start, reaches the
                // runway length.
                maneouverCompleted = distanceTaken >= navalAircraftProperties.takeoffRunwayLength;
                break;
            case ManeouverType.Landing:
                // Landing ends when the acceleration stored by the landing step drops below 0.1.
                maneouverCompleted = driver.syncState.acceleration < 0.1f;
                break;
        }
        if (maneouverCompleted)
        {
            // Reset runs after CompleteCommand, so the next maneuver initializes again.
            driver.unit.CompleteCommand();
            Reset();
        }
    }

    /// <summary>
    /// Takeoff sequence
    /// 1. Speed rises from takeoff starting speed up to max speed over the first part of the runway
    /// 2. The travelled distance is applied as a horizontal offset along the deployer muzzle direction
    /// </summary>
    private UnityEngine.Vector3 CalculateHorizontalTakeoffMovement(DriverBase driver)
    {
        // Speed never drops below takeoffStartingSpeed, so the first tick already moves.
        float forwardSpeed = Mathf.Max(driver.syncState.movementSpeed, navalAircraftProperties.takeoffStartingSpeed);
        distanceTaken += forwardSpeed * moveThreshold;
        // The target ramps linearly over the first 30% of the runway. With start 10, max 60 and
        // runway 100, distance 15 gives fraction 0.5 and target 35. Past 30 the target stays at
        // max, and negative distances clamp to the start speed.
        float targetForwardSpeed = Mathf.Lerp(navalAircraftProperties.takeoffStartingSpeed, driver.GetMaxSpeed(), Mathf.Clamp(distanceTaken / (navalAircraftProperties.takeoffRunwayLength * 0.3f), 0f, 1f));
        // Acceleration is only reported; speed is set straight to the target rather than
        // integrated.
        float forwardAcceleration = (targetForwardSpeed - forwardSpeed) / moveThreshold;
        driver.syncState.acceleration = forwardAcceleration;
        driver.syncState.movementSpeed = targetForwardSpeed;
        // Position is recomputed from the muzzle each tick instead of accumulated, so the aircraft
        // follows the muzzle as the carrier moves.
        Vector3 nextPoint = aircraftDeployerMuzzle.position + aircraftDeployerMuzzle.rotation * Vector3.forward * distanceTaken;
        driver.syncState.velocity = Vec2.Rotate(new Vec2(0f, driver.syncState.movementSpeed), driver.unit.ServerYaw.degrees);
        driver.syncState.compositeSpeed = Mathf.Max(Mathf.Abs(driver.syncState.movementSpeed), Mathf.Abs(driver.syncState.turningSpeed * driver.TurnRadius));

        return nextPoint;
    }

    /// <summary>
    /// Landing maneouver
    /// </summary>
    private UnityEngine.Vector3 CalculateHorizontalLandingMovement(DriverBase driver)
    {
        float rayCastDist = 0.25f;
        float forwardSpeed = driver.currentState.locomotionProxy.targetVelocity.magnitude;
        // Divides by target speed; a zero target velocity gives no acceleration.
        float forwardAcceleration = forwardSpeed > 0f ? driver.syncState.acceleration / forwardSpeed * rayCastDist : 0f;
        // Each tick divides the previous acceleration by the target speed and multiplies by 0.25.
        // For example, 2 with target speed 5 gives 0.1, then 0.005, which passes the below-0.1
        // completion test. A zero target completes on the next check.
        driver.syncState.acceleration = forwardAcceleration;
        driver.syncState.movementSpeed += forwardAcceleration * this.moveThreshold;
        driver.syncState.velocity = Vec2.Rotate(new Vec2(0f, driver.syncState.movementSpeed), driver.unit.ServerYaw.degrees);
        // Steps from the current position along the yaw-rotated speed for one 0.05 s step.
        Vector3 nextPoint = driver.unit.ServerPosition + driver.syncState.velocity * moveThreshold;
        driver.syncState.compositeSpeed = Mathf.Max(Mathf.Abs(driver.syncState.movementSpeed), Mathf.Abs(driver.syncState.turningSpeed * driver.TurnRadius));

        return nextPoint;
    }

    /// <summary>
    /// Returns early if the muzzle is already cached. Otherwise it takes the first muzzle part of
    /// the carrier's first gunner weapon; on a null or empty list it logs an error and leaves the
    /// field null.
    /// </summary>
    private void GetAircraftDeployerMuzzle(DriverBase driver)
    {
        if (aircraftDeployerMuzzle != null)
        {
            return;
        }

        VehicleServerModel vmodel = driver.unit.carrier.serverModel as VehicleServerModel;
        var wmlist = vmodel.GetWeaponMuzzle(driver.unit.carrier.gunners[0].serverWeapon.weaponId);
        if (wmlist != null && wmlist.parts.Count > 0)
        {
            aircraftDeployerMuzzle = wmlist.parts[0];
        }
        else
        {
            Debug.LogError("No naval deployer muzzle parts found for carrier " + driver.unit.carrier.name);
            return;
        }
    }
}
