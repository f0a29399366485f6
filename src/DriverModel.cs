/*
 * PID controller for steering. PIDPilotPrototype holds the gains, the output limit and a
 * prediction distance, and each PIDPilot keeps its own integral and last error, so an instance
 * accumulates state across calls for one control loop.
 */
using System;
using System.Linq;

using UnityEngine;

[Serializable]
public class PIDPilotPrototype
{
    public float proportionalFactor;
    public float integralFactor;
    public float differentialFactor;
    public float maxControl;

    public float predictionDistance;
}

public class PIDPilot
{
    internal PIDPilotPrototype properties;
    float integral;
    float prevError;

    /// <summary>
    /// Private, so every pilot is built from a prototype.
    /// </summary>
    PIDPilot()
    {
    }

    internal PIDPilot(PIDPilotPrototype properties)
    {
        this.properties = properties;
    }

    internal float Control(Kite.Vec2 position, Kite.Angle heading, Kite.Vec2 target, float deltaT, bool reverse = false)
    {
        // The error is the signed angle in radians between the target bearing and the heading, and
        // the heading direction is flipped when reverse is set.
        var from = (target - position).normalized * properties.predictionDistance;
        var to = heading.ToDir() * properties.predictionDistance;
        if (reverse)
            to *= -1;

        var error = Kite.Angle.AngleBetween(from, to).radian;
        return CalculateControl(error, deltaT);
    }

    internal float Control(Kite.Angle heading, Kite.Angle targetHeading, float deltaT)
    {
        var error = (targetHeading - heading).radian;
        return CalculateControl(error, deltaT);
    }

    internal float Control(float error, float deltaT)
    {
        return CalculateControl(error, deltaT);
    }

    internal float Control(float value, float targetValue, float deltaT)
    {
        var error = targetValue - value;
        return Control(error, deltaT);
    }

    /// <summary>
    /// Returns P+I+D clamped to plus or minus maxControl. The integral never resets and prevError
    /// starts at zero, so the first derivative is error/deltaT. For example, with proportional 2,
    /// other gains 0 and max 1, error 0.3 gives 0.6 and error 0.8 gives 1.
    /// </summary>
    float CalculateControl(float error, float deltaT)
    {
        var P = error * properties.proportionalFactor;

        this.integral += error * deltaT;
        var I = this.integral * properties.integralFactor;

        var derivative = (error - this.prevError) / deltaT;
        var D = derivative * properties.differentialFactor;

        this.prevError = error;

        return Mathf.Clamp(P + I + D, -properties.maxControl, properties.maxControl);
    }
}
