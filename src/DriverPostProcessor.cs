/*
 * Base driver post-processor. Each frame it turns the driver proxy's position, speed and rotation
 * into a target velocity and rotation for the locomotion proxy, blending toward the proxy's own
 * speed and facing as the unit closes in. Subclasses override the frame step and the empty hooks.
 */
using UnityEngine;
using Kite;

public class DriverPostProcessor
{
    internal virtual void ProcessDriverFrame(DriverBase driver)
    {
        if (driver.currentCommand == null || !driver.syncState.isMoving)
            return;

        //Handles when drivers move past their target destination
        Vec2 proxyDelta = driver.currentState.driverProxy.position - driver.unit.ServerPosition;
        float proxyDistance = proxyDelta.magnitude;
        proxyDelta.Normalize();

        Angle targetRotation;
        if (proxyDistance > 0.001f)
        {
            // Within 5 units of the proxy the speed blends toward the proxy's speed. At 1 unit
            // away distRatio is 0.2, so targetSpeed is 0.2 of max speed plus 0.8 of proxySpeed.
            float distRatio = Mathf.Min(proxyDistance / 5f, 1f);
            float invRatio = 1f - distRatio;
            float targetSpeed = driver.GetMaxSpeed() * distRatio + driver.currentState.proxySpeed * invRatio;

            Angle proxyRotation = Angle.FromDir(proxyDelta);
            targetRotation = Angle.Lerp(proxyRotation, driver.currentState.driverProxy.rotation, invRatio);

            // This is one 0.05 step of travel, capped at the remaining distance so the unit does
            // not pass the proxy. Dividing by 0.05 turns that step back into a velocity.
            float predictedMove = Mathf.Min(targetSpeed * 0.05f, proxyDistance);

            Vec2 nextPos = (Vec2)driver.unit.ServerPosition + proxyDelta * predictedMove;

            driver.currentState.locomotionProxy.targetVelocity = (nextPos - driver.unit.ServerPosition) / 0.05f;
        }
        else
        {
            // Closer than 0.001, the unit aims straight at the proxy's position and copies its
            // rotation.
            var nextPos = driver.currentState.driverProxy.position;
            targetRotation = driver.currentState.driverProxy.rotation;
            driver.currentState.locomotionProxy.targetVelocity = (nextPos - driver.unit.ServerPosition) / 0.05f;
        }

        if (driver.syncState.reverseProcessed)
        {
            targetRotation += Angle.FromDegrees(180f);
        }

        // Turns the current yaw toward the target by at most 13.5 per frame.
        driver.currentState.locomotionProxy.targetRotation = Angle.MoveTowards(driver.unit.ServerYaw, targetRotation, 13.5f);
    }

    internal virtual bool ProcessPassiveDriverFrame(DriverBase driver)
    {
        return false;
    }
    internal virtual void OnArrive() { }

    internal virtual void Reset(DriverBase driver) { }
    internal virtual void DebugDraw(DriverBase driver) { }
}
