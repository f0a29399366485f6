/*
 * Steering with no smoothing. Every frame the target velocity is the one that reaches the proxy's
 * position in a 0.05 step, and the facing turns toward the proxy's rotation by at most 13.5. There
 * is no check for a command or for movement.
 */
using UnityEngine;
using Kite;

public class NullPostProcessor : DriverPostProcessor
{
    internal override void ProcessDriverFrame(DriverBase driver)
    {
        var nextPos = driver.currentState.driverProxy.position;
        var targetRotation = driver.currentState.driverProxy.rotation;
        driver.currentState.locomotionProxy.targetVelocity = (nextPos - driver.unit.ServerPosition) / 0.05f;

        driver.currentState.locomotionProxy.targetRotation = Angle.MoveTowards(driver.unit.ServerYaw, targetRotation, 13.5f);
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
}
