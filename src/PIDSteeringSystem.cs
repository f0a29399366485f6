using UnityEngine;

/// <summary>
/// Steers one value (a heading in radians, an altitude) with a PID pilot: the pilot's output is
/// the wanted speed of the value, reached at the set acceleration and held within maxSpeed. With
/// a dive pilot, rushing steps use it instead.
/// </summary>
internal class PIDSteeringSystem : SteeringSystemBase
{
	internal float maxSpeed = float.PositiveInfinity;

	PIDPilot pilot;
	PIDPilot divePilot;

	internal void Setup(PIDPilotPrototype pilotPrototype, float maxSpeed, PIDPilotPrototype divePrototype = null)
	{
		pilot = new PIDPilot(pilotPrototype);
		divePilot = divePrototype != null ? new PIDPilot(divePrototype) : null;
		this.maxSpeed = maxSpeed;
		Acceleration = pilotPrototype.maxControl;
	}

	internal override void Update(float targetValue, bool rush)
	{
		Step((rush && divePilot != null ? divePilot : pilot).Control(targetValue - currentValue, 0.05f), false);
	}

	internal override void UpdateDelta(float delta)
	{
		Step(pilot.Control(delta, 0.05f), false);
	}

	internal override void UpdateDeltaWithStrictSpeedLimit(float delta)
	{
		// The speed is also held to what covers the delta in one step, so the value cannot pass
		// the target.
		Step(pilot.Control(delta, 0.05f), true, Mathf.Abs(delta) / 0.05f);
	}

	void Step(float wantedSpeed, bool strict, float deltaSpeed = float.PositiveInfinity)
	{
		float limit = Mathf.Min(maxSpeed, speedLimit);
		if (strict)
			limit = Mathf.Min(limit, deltaSpeed);
		wantedSpeed = Mathf.Clamp(wantedSpeed, -limit, limit);
		float rate = Mathf.Abs(wantedSpeed) >= Mathf.Abs(currentSpeed) ? acceleration : deceleration;
		currentAcceleration = Mathf.Clamp((wantedSpeed - currentSpeed) / 0.05f, -rate, rate);
		currentSpeed += currentAcceleration * 0.05f;
		currentValue += currentSpeed * 0.05f;
	}
}
