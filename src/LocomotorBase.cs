using Kite;
using UnityEngine;

/// <summary>
/// Plain locomotion: each 0.05 s tick the unit steps along the locomotion proxy's target velocity,
/// never farther than the proxy allows, stays on the ground and faces the proxy's rotation.
/// Vehicles and aircraft override this with their own dynamics.
/// </summary>
internal class LocomotorBase
{
	protected const float tickTime = 0.05f;

	internal virtual void Initialize(DriverBase driver)
	{
	}

	internal virtual void ExecuteMovement(DriverBase driver, bool passive)
	{
		if (!passive && (driver.currentCommand == null || !driver.syncState.isMoving))
			return;

		var proxy = driver.currentState.locomotionProxy;
		Vec2 step = proxy.targetVelocity * tickTime;
		float stepLength = step.magnitude;
		if (stepLength > proxy.maxDistance && stepLength > 0f)
		{
			step *= proxy.maxDistance / stepLength;
			stepLength = proxy.maxDistance;
		}

		Vec2 nextPoint = (Vec2)driver.unit.ServerPosition + step;
		driver.unit.ServerPosition = TerrainManager.AlignToGround(nextPoint);
		driver.unit.ServerYaw = proxy.targetRotation;

		float speed = stepLength / tickTime;
		driver.syncState.acceleration = (speed - driver.syncState.movementSpeed) / tickTime;
		driver.syncState.velocity = step / tickTime;
		driver.syncState.movementSpeed = speed;
		driver.syncState.compositeSpeed = speed;
	}

	internal virtual void Flush(DriverBase driver)
	{
	}

	// A reset starts the locomotion proxy afresh (no velocity, no distance cap, the unit's heading), as PhysicalLocomotion's does.
	internal virtual void Reset(DriverBase driver)
	{
		driver.currentState.locomotionProxy.Reset(driver.unit.ServerYaw);
	}

	internal virtual void DebugDraw(DriverBase driver)
	{
	}
}
