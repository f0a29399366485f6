using Kite;
using UnityEngine;

/// <summary>
/// Flight: the aircraft keeps at least a share of its top speed, turns toward the proxy's
/// direction through a PID yaw pilot, holds its altitude (the driver's elevation request, or the
/// cruise height) through a PID elevator and banks into its turns.
/// </summary>
internal class AircraftLocomotion : VehicleLocomotion
{
	/// <summary>
	/// Aircraft never fly slower than this share of their top speed.
	/// </summary>
	protected float minSpeedFactor = 0.5f;
	protected new float moveThreshold = VehicleLocomotion.moveThreshold;
	protected SteeringSystemBase elevator;
	protected float currentAileronSpeed;

	internal override void Initialize(DriverBase driver)
	{
		base.Initialize(driver);
		startupTime = 0f;
		startupTimer = 0f;
		currentAileronSpeed = -driver.syncState.turningSpeed;

		float steerLimit = driver.prototype.steerMaximalizer * (driver.MoveSpeed * 1.6f) / driver.TurnRadius;
		var yaw = new PIDSteeringSystem();
		yaw.Setup(driver.prototype.autopilot, steerLimit);
		yaw.currentValue = driver.unit.ServerYaw.radian;
		steering = yaw;

		var pitch = new PIDSteeringSystem();
		pitch.Setup(driver.prototype.elevationAutoPilot, steerLimit, driver.prototype.useDive ? driver.prototype.diveAutoPilot : null);
		pitch.currentValue = driver.unit.ServerPosition.y;
		elevator = pitch;
	}

	internal override void ExecuteMovement(DriverBase driver, bool passive)
	{
		if (steering == null || elevator == null)
			return;

		Vec2 targetVelocity = driver.currentState.locomotionProxy.targetVelocity;
		Angle targetYaw = targetVelocity.magnitude > moveThreshold ? Angle.FromDir(targetVelocity.normalized) : driver.currentState.locomotionProxy.targetRotation;
		Angle turn = targetYaw - driver.unit.ServerYaw;
		steering.currentValue = driver.unit.ServerYaw.radian;
		steering.UpdateDelta(turn.radian);
		driver.unit.ServerYaw = Angle.FromRadian(steering.currentValue);
		driver.syncState.turningSpeed = steering.currentSpeed;
		driver.syncState.turningAcceleration = steering.currentAcceleration;

		float targetHeight = driver.elevationRequest >= 0f ? driver.elevationRequest : driver.prototype.moveHeight;
		// Going down uses the dive pilot where the aircraft has one.
		elevator.Update(targetHeight, targetHeight < elevator.currentValue);

		// Climbing takes its share of the top speed first.
		float maxForwardSpeed = Mathf.Sqrt(Mathf.Max(Utils.Sqr(driver.GetMaxSpeed()) - Utils.Sqr(elevator.currentSpeed), 0f));
		float targetSpeed = Mathf.Min(Mathf.Max(targetVelocity.magnitude, driver.GetMaxSpeed() * minSpeedFactor), maxForwardSpeed);
		float forwardAcceleration = Mathf.Clamp((targetSpeed - driver.syncState.movementSpeed) / moveThreshold, -brake, acceleration);
		driver.syncState.acceleration = forwardAcceleration;
		driver.syncState.movementSpeed += forwardAcceleration * moveThreshold;
		driver.syncState.velocity = Vec2.Rotate(new Vec2(0f, driver.syncState.movementSpeed), driver.unit.ServerYaw.degrees);

		Vector3 nextPoint = driver.unit.ServerPosition + driver.syncState.velocity * moveThreshold;
		nextPoint.y = elevator.currentValue;
		driver.unit.ServerPosition = nextPoint;
		driver.syncState.compositeSpeed = Mathf.Max(Mathf.Abs(driver.syncState.movementSpeed), Mathf.Abs(driver.syncState.turningSpeed * driver.TurnRadius));

		// The bank follows the turn rate, eased so the wings roll rather than snap.
		currentAileronSpeed = Mathf.MoveTowards(currentAileronSpeed, -driver.syncState.turningSpeed, angularAcceleration * moveThreshold);
		Quaternion heading = Quaternion.AngleAxis(driver.unit.ServerYaw.degrees, Vector3.up);
		driver.unit.ServerTilt = Quaternion.AngleAxis(currentAileronSpeed * Mathf.Rad2Deg * driver.prototype.aileronTiltFactor, heading * Vector3.forward);
	}

	internal override void Reset(DriverBase driver)
	{
		// Aircraft stay in the air at speed; only the steering restarts from the current heading.
		if (steering != null)
			steering.currentValue = driver.unit.ServerYaw.radian;
	}
}
