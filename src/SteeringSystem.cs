/*
 * Second-order controllers move a scalar, such as yaw in radians or a height, toward a target.
 * Each fixed 0.05 s step they choose an acceleration, then integrate speed and value. The base
 * holds the shared value, speed and acceleration state. SteeringSystem accelerates toward the
 * target unless the remaining gap is within stopping range, in which case it brakes. It scales
 * effort by the size of the gap, biases by gravity and caps the acceleration so speed stays near
 * maxSpeed.
 */
using Kite;
using UnityEngine;

internal abstract class SteeringSystemBase
{
    internal float speedLimit = float.PositiveInfinity;
    protected float acceleration;
    protected float deceleration;
    internal float currentAcceleration;
    internal float currentSpeed;
    internal float currentValue;

    /// <summary>
    /// Setting Acceleration also sets deceleration, so assign Deceleration afterwards when the two
    /// differ.
    /// </summary>
    internal float Acceleration
    {
        get { return acceleration; }
        set
        {
            acceleration = value;
            deceleration = value;
        }
    }

    internal float Deceleration
    {
        set
        {
            deceleration = value;
        }
    }

    internal abstract void Update(float targetValue, bool rush);
    internal abstract void UpdateDelta(float delta);
    internal abstract void UpdateDeltaWithStrictSpeedLimit(float delta);
}
internal class SteeringSystem : SteeringSystemBase {
    /// <summary>
    /// The gap that gets full effort. Smaller gaps scale effort down proportionally, and 0 or less
    /// disables the scaling.
    /// </summary>
    internal float deltaRange;
    /// <summary>
    /// Update treats gaps smaller than this as already reached.
    /// </summary>
    internal float deltaThreshold;
    internal float maxSpeed = float.PositiveInfinity;
    /// <summary>
    /// Added to acceleration and subtracted from deceleration in the gap's direction; it also
    /// serves as slack in the speed cap.
    /// </summary>
    internal float gravity;

    // Each property should be ranged from 0 to 1
    internal float maxAccelerationEffort = 1f;
    internal float minAccelerationEffort = 0f;

    internal float maxInverseAccelerationEffort = 1f;
    internal float minInverseAccelerationEffort = 0f;

    internal override void Update(float targetValue, bool rush) {
        float delta = targetValue - currentValue;
        if(Mathf.Abs(delta) < deltaThreshold) {
            delta = 0f;
        }
        UpdateDelta(delta);
    }

    internal override void UpdateDelta(float delta) {
        // get range acceleration with terrain reflect
        float accelerationWithGravity = acceleration + Mathf.Sign(delta) * gravity;
        // Effort scaling: with deltaRange 0.785 (45°), a gap of 0.39 gives 0.5, kept within the
        // min and max effort bounds.
        float clampedAcceleration = accelerationWithGravity;
        float decelerationWithGravity = deceleration - Mathf.Sign(delta) * gravity;
        float clampedDeceleration = decelerationWithGravity;
        if (deltaRange > 0f) {
            clampedAcceleration = Mathf.Clamp(Mathf.Abs(delta) / deltaRange, minAccelerationEffort, maxAccelerationEffort) * accelerationWithGravity;
            clampedDeceleration = Mathf.Clamp(Mathf.Abs(delta) / deltaRange, minInverseAccelerationEffort, maxInverseAccelerationEffort) * decelerationWithGravity;
        }
        float maxDeceleration = gravity;

        // stop or turn accelerate or decelerate
        if(delta == 0f) {
            // With no gap, it brakes at full clamped deceleration while there is speed;
            // stoppingForce is only tested for being positive.
            float stoppingForce = Mathf.Abs(currentSpeed) > 0f ? DriverBase.GetAccelerationRange(Mathf.Abs(currentSpeed), 0f, clampedDeceleration) : 0f;
            currentAcceleration = stoppingForce > 0f ? -Mathf.Sign(currentSpeed) * clampedDeceleration : 0f;
            // Caps acceleration so the next speed stays within maxSpeed plus gravity slack. With
            // maxSpeed 2, gravity 0 and speed 1.9, the cap is (2−1.9)/0.05 = 2.
            float maximalAcceleration = currentSpeed > 0f ? (maxSpeed + maxDeceleration - currentSpeed) / 0.05f : (maxSpeed - maxDeceleration + currentSpeed) / 0.05f;
            currentAcceleration = Mathf.Clamp(currentAcceleration, -maximalAcceleration, maximalAcceleration);
        } else {
            // Stopping range counts only when already moving toward the target. A gap larger than
            // the range accelerates, otherwise it brakes.
            float accelerationRange = delta * currentSpeed > 0f ? DriverBase.GetAccelerationRange(Mathf.Abs(currentSpeed), 0f, clampedDeceleration) : 0f;
            currentAcceleration = Mathf.Abs(delta) > accelerationRange ? Mathf.Sign(delta) * clampedAcceleration : -Mathf.Sign(delta) * clampedDeceleration;
            float maximalAcceleration = delta > 0f ? (maxSpeed + maxDeceleration - currentSpeed) / 0.05f : (maxSpeed - maxDeceleration + currentSpeed) / 0.05f;
            currentAcceleration = Mathf.Clamp(currentAcceleration, -maximalAcceleration, maximalAcceleration);
        }

        // Kinematic step with dt 0.05: value uses the old speed plus a·dt²/2, then speed gains
        // a·dt, so the order matters.
        currentValue += currentSpeed * 0.05f + 0.5f * currentAcceleration * Utils.Sqr(0.05f);
        currentSpeed += currentAcceleration * 0.05f;

    }

    /// <summary>
    /// Like UpdateDelta, but the speed cap follows the gap: target speed is the gap covered in one
    /// step, limited by maxSpeed, so gap 0.02 gives 0.4. Braking uses the unscaled deceleration,
    /// and speed is clamped to ±maxSpeed at the end.
    /// </summary>
    internal override void UpdateDeltaWithStrictSpeedLimit(float delta) {
        // get range acceleration with terrain reflect
        float accelerationWithGravity = acceleration + Mathf.Sign(delta) * gravity;
        float clampedAcceleration = accelerationWithGravity;
        float decelerationWithGravity = deceleration - Mathf.Sign(delta) * gravity;
        float clampedDeceleration = decelerationWithGravity;
        if (deltaRange > 0f) {
            clampedAcceleration = Mathf.Clamp(Mathf.Abs(delta) / deltaRange, 0f, 1f) * accelerationWithGravity;
            clampedDeceleration = Mathf.Clamp(Mathf.Abs(delta) / deltaRange, 0f, 1f) * decelerationWithGravity;
        }

        // stop or turn accelerate or decelerate
        float accelerationRange = delta * currentSpeed > 0f ? DriverBase.GetAccelerationRange(Mathf.Abs(currentSpeed), 0f, clampedDeceleration) : 0f;
        currentAcceleration = Mathf.Abs(delta) > accelerationRange ? Mathf.Sign(delta) * clampedAcceleration : -Mathf.Sign(delta) * decelerationWithGravity;
        float maxDeceleration = gravity;
        float targetSpeed = Mathf.Min(Mathf.Abs(delta) / 0.05f, maxSpeed);

        float maximalAcceleration = delta > 0f ? (targetSpeed + maxDeceleration - currentSpeed) / 0.05f : (targetSpeed - maxDeceleration + currentSpeed) / 0.05f;
        currentAcceleration = Mathf.Clamp(currentAcceleration, -maximalAcceleration, maximalAcceleration);

        currentValue += currentSpeed * 0.05f + 0.5f * currentAcceleration * Utils.Sqr(0.05f);
        currentSpeed = Mathf.Clamp(currentSpeed + currentAcceleration * 0.05f, -maxSpeed, maxSpeed);
    }
}
