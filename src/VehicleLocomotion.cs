/*
 * Moves a ground vehicle toward the locomotion proxy's target velocity in fixed 0.05 s steps. Each
 * tick derives a target yaw, from the velocity direction (flipped in reverse) or from the proxy's
 * target rotation when nearly stopped. It turns through the steering system, then moves forward
 * with acceleration limited by acceleration and brake and snaps the new point to the ground. Until
 * startupTimer runs out, the vehicle neither turns nor moves; the timer counts down only on ticks
 * with a turn or speed request, and Reset restarts it.
 */
using Kite;
using UnityEngine;

internal class VehicleLocomotion : LocomotorBase
{
    protected SteeringSystemBase steering;
    protected float acceleration;
    protected float brake;

    /// <summary>
    /// Fixed step in seconds for every integration here; SteeringSystem uses the same 0.05.
    /// </summary>
    protected const float moveThreshold = 0.05f;
    protected const float turnThreshold = 2f;

    /// <summary>
    /// Seconds of delay after Initialize or Reset before the vehicle may turn or move.
    /// </summary>
    protected float startupTime = 0.4f;

    protected const float radialSpeedScale = 0.9f;
    protected const float radialAccelerationScale = 0.7f;
    protected const float radialDecelerationScale = 0.4f;

    protected float angularAcceleration;
    protected float startupTimer;

    
    internal override void Initialize(DriverBase driver)
    {
        acceleration = driver.Acceleration;
        brake = DriverBase.GetBrakeAcceleration(driver.MoveSpeed);
        // Enough angular acceleration to reach the full turn rate, speed over radius, within one
        // step, times the prototype scale. Speed 10 and radius 5 give 2 / 0.05 = 40 before
        // scaling.
        angularAcceleration = driver.prototype.moveSpeed / (driver.TurnRadius) / moveThreshold * driver.prototype.angularAccelerationScale;
        startupTimer = startupTime;

        SteeringSystem s = new SteeringSystem();
        s.currentValue = driver.unit.ServerYaw.radian;
        // Turn rate is capped at 90% of speed over radius. Deceleration is set after Acceleration
        // because Acceleration overwrites both.
        s.maxSpeed = radialSpeedScale * driver.MoveSpeed / driver.TurnRadius;
        s.Acceleration = radialAccelerationScale * angularAcceleration;
        s.Deceleration = radialDecelerationScale * angularAcceleration;
        // Full steering effort applies only to yaw errors of 45° or more.
        s.deltaRange = 45f * Mathf.Deg2Rad;;
        steering = s;
    }

    /// <summary>
    /// Terminology:
    /// syncState - current motion parameters of driver animation
    /// currentSpeed - current animation movement speed (m/s)
    /// currentTurningSpeed - current animation turning speed (rad/s or deg/sec)
    /// acceleration - driver maximum acceleration
    /// brake - driver maximum brake
    /// angularAcceleration - driver maximum angular acceleration
    /// </summary>

    internal override void ExecuteMovement(DriverBase driver, bool passive)
    {
        if(steering == null) {
            return; // nothing to do
        }

        if(driver.currentCommand == null || !driver.syncState.isMoving) {
            if(!passive) {
                return; // nothing to do
            }
        }

        float currentSpeed = driver.syncState.movementSpeed;
        float currentTurningSpeed = driver.syncState.turningSpeed;
        
        float targetSpeed = driver.currentState.locomotionProxy.targetVelocity.magnitude;

        Angle targetYaw;
        // Above 0.05, heading follows velocity. In reverse, speed is negated and the yaw flipped
        // 180° so the rear leads.
        if(targetSpeed > moveThreshold) {
            targetYaw = Angle.FromDir(driver.currentState.locomotionProxy.targetVelocity.normalized);
            if(driver.syncState.reverseProcessed) {
                targetSpeed *= -1f;
                targetYaw += Angle.FromDegrees(180f);
            }
        } else {
            targetYaw = driver.currentState.locomotionProxy.targetRotation;
        }


        // ignore small yaw deviations
        Angle rotation = targetYaw - driver.unit.ServerYaw;
        // Yaw errors under 2 degrees are zeroed to avoid jitter.
        if(Mathf.Abs(rotation.degrees) < turnThreshold) {
            rotation.degrees = 0f;
        }

        float deltaTurningSpeed = 0f;
        if (startupTimer <= 0f) {

                steering.UpdateDeltaWithStrictSpeedLimit(rotation.radian);
                driver.syncState.turningAcceleration = steering.currentAcceleration;
                driver.syncState.turningSpeed = steering.currentSpeed;

                Angle newYaw = Angle.FromRadian(steering.currentValue);
                steering.currentValue = newYaw.radian;
                driver.unit.ServerYaw = newYaw;
        } else {
                // obtain maximum turn speed
                float maximalTurn = driver.GetMaxSpeed() / driver.TurnRadius;

                // ideal turning speed in radians
                float clampedAngular = rotation.radian / moveThreshold;

                // turning speed in radians
                float maxAngular = Mathf.Sign(rotation.degrees) * maximalTurn;

                // get min depending on sign
                float minAngular = Mathf.Abs(clampedAngular) > Mathf.Abs(maxAngular) ? maxAngular : clampedAngular;

                // get delta of turning speed depending on acceleration
                deltaTurningSpeed = Mathf.Clamp((minAngular - currentTurningSpeed) / moveThreshold, -angularAcceleration, angularAcceleration);
                // During startup only a turning acceleration is computed and reported, and yaw
                // stays unchanged. A 10° error asks for 0.1745 / 0.05 ≈ 3.49 rad/s, cut to the
                // maximum turn rate.
                driver.syncState.turningAcceleration = deltaTurningSpeed;
        }

        float forwardAcceleration = (targetSpeed - currentSpeed) / moveThreshold;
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
        // Speed is integrated only after startup, so during startup forwardAcceleration is
        // reported but not applied.
        if (startupTimer <= 0f) {
            driver.syncState.movementSpeed += forwardAcceleration * moveThreshold;
            driver.syncState.velocity = Vec2.Rotate(new Vec2(0f, driver.syncState.movementSpeed), driver.unit.ServerYaw.degrees);
            Vec2 nextPoint = (Vec2)(driver.unit.ServerPosition + driver.syncState.velocity * moveThreshold);

            // The next point is dropped onto the terrain surface.
            driver.unit.ServerPosition = TerrainManager.AlignToGround(nextPoint);
        }
        driver.syncState.compositeSpeed = Mathf.Max(Mathf.Abs(driver.syncState.movementSpeed), Mathf.Abs(driver.syncState.turningSpeed * driver.TurnRadius));

        if(startupTimer > 0f) {
            // Counts down only on ticks that ask to turn or move, so an idle vehicle keeps its
            // startup delay.
            if(deltaTurningSpeed != 0f || targetSpeed != 0f) {
                startupTimer -= moveThreshold;
            }
        }
    }

    internal override void Flush(DriverBase driver) {}

    internal override void Reset(DriverBase driver) {
        base.Reset(driver);
        // Restores the full startup delay before the next movement.
        startupTimer = startupTime;
	}
    internal override void DebugDraw(DriverBase driver) {}
}
