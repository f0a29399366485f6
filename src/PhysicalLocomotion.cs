/*
 * Drives a watercraft's physics body toward the locomotion proxy's target velocity. On each tick
 * it clamps a forward acceleration from the gap between target and current forward speed. It takes
 * steering from a PID pilot, aiming at a point ahead while navigating and at the proxy's target
 * rotation otherwise. It applies both to the body and copies the resulting velocity and turn rate
 * back into sync state. Reset, and Flush through it, apply one braking and rotating step when a
 * watercraft model exists, then clear the proxy and sync state.
 */
using UnityEngine;
using Kite;

internal class PhysicalLocomotion : VehicleLocomotion {
    /// <summary>
    /// Null when the unit's model is not a watercraft. Movement then returns at once, and Reset
    /// skips its physics step.
    /// </summary>
    WatercraftServerModel serverModel = null;

    PIDPilot pilot;
    /// <summary>
    /// Steering input carried between ticks so it changes by at most angularAcceleration × 0.05 per
    /// tick.
    /// </summary>
    float steeringWheel;

    internal override void Initialize(DriverBase driver) {
        base.Initialize(driver);
        serverModel = driver.unit.serverModel as WatercraftServerModel;
        pilot = new PIDPilot(driver.prototype.autopilot);
    }

    internal override void ExecuteMovement(DriverBase driver, bool passive) {
        if(serverModel == null)  { return; }

        bool navigating = driver.currentCommand != null && driver.syncState.isMoving;
        // Passive calls run even when there is no command or the unit is not moving.
        if(!navigating && !passive) {
            return; // nothing to do
        }
        Vec2 startPoint = (Vec2) driver.unit.ServerPosition;
        // The aim point is where the target velocity would carry the unit in one 0.05 s step.
        Vec2 targetPoint = startPoint + driver.currentState.locomotionProxy.targetVelocity * moveThreshold;

        // Body velocity is projected on the hull heading, so sideways drift does not count and
        // reversing reads negative.
        float forwardSpeed = Vec2.Dot(serverModel.physicsBody.velocity, serverModel.physicsBody.rotation.ToDir());

        float targetForwardSpeed = driver.currentState.locomotionProxy.targetVelocity.magnitude;
        // In reverse the target is negated to match the sign of the projected speed.
        if(driver.syncState.reverseProcessed) {
            targetForwardSpeed *= -1f;
        }

        // The limit is re-read every tick; Reset uses the last value read here.
        acceleration = driver.GetAcceleration(false);
        float forwardAcceleration = Mathf.Clamp((targetForwardSpeed - forwardSpeed) / moveThreshold,
                                                -acceleration,
                                                acceleration);

        float targetSteeringWheel = 0.0f;
        // Steers toward the aim point only while navigating, not arriving, and without separate
        // steering.
        if(navigating && driver.currentState.proxyArriving == DriverBase.ArrivalState.None  && !driver.currentState.locomotionProxy.separateSteering) {
            // navigating
            targetSteeringWheel = pilot.Control(serverModel.physicsBody.position, serverModel.physicsBody.rotation, targetPoint, moveThreshold, driver.syncState.reverseProcessed);
        } else {
            // rotating
            targetSteeringWheel = pilot.Control(serverModel.physicsBody.rotation, driver.currentState.locomotionProxy.targetRotation, moveThreshold);
        }

        // linear step toward targetSteeringWheel
        steeringWheel = Mathf.MoveTowards(steeringWheel, targetSteeringWheel, angularAcceleration * moveThreshold);
        // Steering authority grows with the square of the speed ratio, so half of max speed gives
        // 0.25. With separate steering the lower clamp of 1 gives full authority at any speed.
        float steeringMultiplier = Utils.Sqr(Mathf.Clamp(Mathf.Abs(forwardSpeed)/driver.GetMaxSpeed(), driver.currentState.locomotionProxy.separateSteering?1:0, 1f));

        Vec2 dir = serverModel.physicsBody.rotation.ToDir();
        // With separate steering, thrust follows the target velocity direction instead of the hull
        // heading.
        if(driver.currentState.locomotionProxy.separateSteering) {
            dir = driver.currentState.locomotionProxy.targetVelocity.normalized;
        }

        serverModel.physicsBody.Control(forwardAcceleration*dir, steeringWheel * steeringMultiplier);

        driver.syncState.velocity = serverModel.physicsBody.velocity;
        driver.syncState.movementSpeed = serverModel.physicsBody.velocity.magnitude;
        // Angular velocity in degrees is converted to radians and multiplied by turn radius,
        // giving a linear speed comparable to movementSpeed.
        driver.syncState.turningSpeed = serverModel.physicsBody.angularVelocity * Mathf.Deg2Rad * driver.TurnRadius;

        float effectiveSpeed = Mathf.Max(driver.syncState.movementSpeed, Mathf.Abs(driver.syncState.turningSpeed));
        // Acceleration is the change since the previous tick in the larger of linear and turning
        // speed.
        driver.syncState.acceleration = (effectiveSpeed - driver.syncState.compositeSpeed) / moveThreshold;
        driver.syncState.compositeSpeed = effectiveSpeed;
    }

    internal override void Flush(DriverBase driver) {
        Reset(driver);
    }
	
	internal override void Reset(DriverBase driver) {

        if (serverModel != null)
        {
            Vec2 startPoint = (Vec2)driver.unit.ServerPosition;

            float forwardSpeed = Vec2.Dot(serverModel.physicsBody.velocity, serverModel.physicsBody.rotation.ToDir());

            // One braking step toward zero forward speed, within the acceleration limit last read
            // during movement.
            float forwardAcceleration = Mathf.Clamp((0.0f - forwardSpeed) / moveThreshold,
                                            -acceleration,
                                            acceleration);

            float targetSteeringWheel = 0.0f;

            // rotating
            targetSteeringWheel = pilot.Control(serverModel.physicsBody.rotation, driver.currentState.locomotionProxy.targetRotation, moveThreshold);


            // linear step toward targetSteeringWheel
            steeringWheel = Mathf.MoveTowards(steeringWheel, targetSteeringWheel, angularAcceleration * moveThreshold);


            serverModel.physicsBody.Control(forwardAcceleration * serverModel.physicsBody.rotation.ToDir(), steeringWheel);

        }

        // The proxy is reset to face the current yaw, so later rotating steps do not turn the
        // unit.
        driver.currentState.locomotionProxy.Reset(driver.unit.ServerYaw);
		driver.syncState.ResetLocomotion();
	}

    internal override void DebugDraw(DriverBase driver) {}
}
