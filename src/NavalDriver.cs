/*
 * Computes the per-tick advance distance of a naval unit's path proxy. Speed starts at the
 * location's maximum and drops to zero when braking, when forced to stop, or when the unit is past
 * a proxy that has already arrived. It is then scaled by how far ahead the proxy is, stored as
 * proxySpeed, and returned as distance over deltaTime.
 */
using Kite;
using UnityEngine;

public class NavalDriver: PathDriver
{
    protected override float UpdateProxySpeed(float deltaTime) {
        if(deltaTime <= 0f) { return 0f; }
                
        Vec2 location = (Vec2) unit.ServerPosition;
        bool forceStopping = false;
        float maxSpeed = GetMaxSpeed(location, out forceStopping);

        float speed = maxSpeed;
        float dist = currentState.proxySpeed * deltaTime;

        currentState.proxyAcceleration = 0f;

        if(currentState.brake || forceStopping) {
            speed = 0f;
        }

        Vec2 delta = currentState.driverProxy.position - location;
        float forward = Vec2.Dot(delta, currentState.driverProxy.heading);
        if(forward < 0f && currentState.proxyArriving == ArrivalState.Complete) {
            // prevent walking far away from proxy move destination
            speed = 0f;
        } 
        
        float nominalThreshold = prototype.autopilot.predictionDistance;
        // With prediction distance 20: a proxy 20 ahead gives rate 1, 40 or more ahead gives 0,
        // and one at the unit or behind gives 2.
        float arrivalRate = 1f - Mathf.Clamp((forward - nominalThreshold) / prototype.autopilot.predictionDistance, -1f, 1f);
        speed *= arrivalRate;
        
        currentState.proxySpeed = speed;
        dist = currentState.proxySpeed * deltaTime;

        return dist;
    }
}
