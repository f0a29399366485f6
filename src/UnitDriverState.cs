/*
 * Holds one driver's motion values plus its current path and maneuver. OnDriverSelected clears the
 * motion when no driver remains. ResetLocomotion zeroes velocity, speeds and accelerations, and
 * CopyTo copies every field into another instance.
 */
using System;
using Kite;

/// <summary>
/// The movement state of a unit's current driver, kept in UnitState so it is copied and synced with
/// it. Without a driver (prototype null) it is not valid.
/// </summary>
[Serializable]
public class UnitDriverState
{
	internal DriverProperties prototype;
	internal bool isMoving;
	internal bool isPatrolling;
	internal bool isTransitioningStance;
	internal bool reverseProcessed;
	internal Vec2 velocity;
	internal float movementSpeed;
	internal float turningSpeed;
	internal float verticalSpeed;
	internal float compositeSpeed;
	internal float acceleration;
	internal float turningAcceleration;
	internal float maxMoveSpeed;
	internal float maxAcceleration;
	internal float maxTurnRadius;
	/// <summary>
	/// Starts at -1. ResetLocomotion leaves it unchanged, and CopyTo carries it over.
	/// </summary>
	internal float elevationRequest = -1f;
	internal OneDubinsPath currentPath;
	internal int currentManeuver;
	internal float currentManeuverParameter;

	internal bool IsValid()
	{
		return prototype != null;
	}

	/// <summary>
	/// Choosing a real driver keeps the current motion values. Only a missing driver, or one
	/// without a prototype, stops the unit and zeroes its motion.
	/// </summary>
	internal void OnDriverSelected(DriverBase driver)
	{
		prototype = driver != null ? driver.prototype : null;
		if (prototype == null)
		{
			isMoving = false;
			ResetLocomotion();
		}
	}

	/// <summary>
	/// Only velocity, speeds and accelerations are zeroed; max limits, path, maneuver and flags
	/// stay.
	/// </summary>
	internal void ResetLocomotion()
	{
		velocity = Vec2.zero;
		movementSpeed = turningSpeed = verticalSpeed = compositeSpeed = 0f;
		acceleration = turningAcceleration = 0f;
	}

	/// <summary>
	/// Copies field by field, so any field added to the class must be added here too or copies will
	/// silently drop it.
	/// </summary>
	internal void CopyTo(UnitDriverState dest)
	{
		dest.prototype = prototype;
		dest.isMoving = isMoving;
		dest.isPatrolling = isPatrolling;
		dest.isTransitioningStance = isTransitioningStance;
		dest.reverseProcessed = reverseProcessed;
		dest.velocity = velocity;
		dest.movementSpeed = movementSpeed;
		dest.turningSpeed = turningSpeed;
		dest.verticalSpeed = verticalSpeed;
		dest.compositeSpeed = compositeSpeed;
		dest.acceleration = acceleration;
		dest.turningAcceleration = turningAcceleration;
		dest.maxMoveSpeed = maxMoveSpeed;
		dest.maxAcceleration = maxAcceleration;
		dest.maxTurnRadius = maxTurnRadius;
		dest.elevationRequest = elevationRequest;
		dest.currentPath = currentPath;
		dest.currentManeuver = currentManeuver;
		dest.currentManeuverParameter = currentManeuverParameter;
	}
}
