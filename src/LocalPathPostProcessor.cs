/*
 * Proxy following without obstacle avoidance. Each frame the unit is steered straight at a pull
 * point 10 units ahead of the proxy along its heading (70 for aircraft), at a speed blended from
 * max speed and proxy speed. The facing eases toward the proxy's rotation as the unit nears it,
 * and passive frames do nothing.
 */
using System;
using UnityEngine;
using Kite;

public class LocalPathPostProcessor : DriverPostProcessor
{
    const float PullDistance = 10f;
    const float AircraftPullDistance = 70f;
    const float pullEpsilon = 0.001f;
    const float passiveLagFactor = 0.25f;

    internal override void ProcessDriverFrame(DriverBase driver)
    {
        FollowProxy(driver, false);
    }

    internal override bool ProcessPassiveDriverFrame(DriverBase driver)
    {
        return false;
    }

    internal override void OnArrive()
    {
    }

    internal override void Reset(DriverBase driver)
    {
    }

    internal override void DebugDraw(DriverBase driver)
    {
    }

    #region Core Logic

    /// <summary>
    /// This class only calls it with passive false. The passive branches would scale the proxy
    /// offset by passiveLagFactor and use the direction to the proxy with zero proxy speed.
    /// </summary>
    protected void FollowProxy(DriverBase driver, bool passive)
    {
        var unit = driver.unit;

        var position = (Vec2)unit.ServerPosition;
        var proxyDelta = (driver.currentState.driverProxy.position - position) * (passive ? passiveLagFactor : 1f);
        var proxyDistance = proxyDelta.magnitude;
        proxyDelta.Normalize();
        var forward = passive ? proxyDelta : driver.currentState.driverProxy.heading;
        var proxySpeed = passive ? 0f : driver.currentState.driverProxy.speed;

        forward.Normalize();

        var pullPoint = driver.currentState.driverProxy.position + forward * (driver.unit.GetUnitType() == UnitType.Aircraft ? AircraftPullDistance : PullDistance);

        float distRatio = Mathf.Min(proxyDistance / 5f, 1f);
        float invRatio = 1f - distRatio;

        var pullDir = Angle.FromDir(pullPoint - position);

        //Dot product between the proxy's loci and the actual unit's
        var dot = Vec2.Dot(proxyDelta, forward);

        // A dot of -1, with the unit ahead of the proxy along its heading, cancels the pull term
        // and leaves only proxySpeed * invRatio.
        var maxPullSpeed = distRatio * Mathf.Clamp01(1f + dot);

        float speed = Mathf.Min(driver.GetMaxSpeed() * maxPullSpeed + proxySpeed * invRatio, driver.GetMaxSpeed());
        var targetRotation = unit.ServerYaw;

        // Both branches set the same facing. The speed only decides whether the unit moves along
        // pullDir, with maxDistance set to the distance to the proxy.
        if (speed > pullEpsilon)
        {
            targetRotation = Angle.Lerp(pullDir, driver.currentState.driverProxy.rotation, invRatio);
            driver.currentState.locomotionProxy.targetVelocity = pullDir.ToDir() * speed;
            driver.currentState.locomotionProxy.maxDistance = proxyDistance;
        }
        else
        {
            targetRotation = Angle.Lerp(pullDir, driver.currentState.driverProxy.rotation, invRatio);
            driver.currentState.locomotionProxy.targetVelocity = Vec2.zero;
        }
        // Reversing units face 180 degrees away, then turn at most 13.5 per frame.
        if (driver.syncState.reverseProcessed)
        {
            targetRotation += Angle.FromDegrees(180f);
        }

        driver.currentState.locomotionProxy.targetRotation = Angle.MoveTowards(driver.unit.ServerYaw, targetRotation, 13.5f);
    }
    #endregion
}
