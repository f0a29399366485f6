/*
 * Drives a naval unit by steering a physics ghost body ahead of it and having the unit chase the
 * ghost. FollowProxy computes a pull toward a point ahead of the driver's proxy, UpdateGhost's
 * three PID controllers push the ghost along that pull through the physics world, and the unit's
 * velocity and heading are then rebuilt from the ghost's position, facing and speed. Reset binds
 * the body and ghost from a WatercraftServerModel and creates the controllers; without a ghost the
 * raw pull is used directly, and while idle the ghost is pinned to the unit.
 */
using System;
using Kite;
using Kite.Physics2D;
using UnityEngine;


public class NavalPostProcessor2 : DriverPostProcessor
{
    Body physicsBody = null;
    Body proxyGhost = null;
    /// <summary>
    /// Created in Reset only when still null, so the same instances are reused across later resets.
    /// </summary>
    PIDPilot ghostLongitudinal, ghostLateral, ghostTurner;
    protected const float PullDistance = 250f;
    protected const float pullEpsilon = 0.001f;


        /// <summary>
        /// Human and other players' units take the same path.
        /// </summary>
        internal override void ProcessDriverFrame(DriverBase driver)
        {
            if (MonoBehaviourSingleton<GameLogic>.instance.IsHuman(driver.unit.state.player))
            {
                this.FollowProxy(driver);
            }
            else
            {
                this.FollowProxy(driver);
            }
        }


    internal override bool ProcessPassiveDriverFrame(DriverBase driver)
    {
        /// Idle ghost is to catch up to the unit if the unit turned
        /// Stick the ghost to the unit.
        if (proxyGhost != null)
        {
            // Runs the controllers against the unit's own pose at zero speed with BodyType.None,
            // then snaps the ghost onto the unit so the next command starts from there.
            UpdateGhost(driver,
                        driver.unit.ServerPosition,
                        driver.unit.ServerYaw,
                        0f,
                        driver.unit.ServerYaw,
                        Body.BodyType.None);
            proxyGhost.Reset(driver.unit.ServerPosition, driver.unit.ServerYaw);
        }
        return true;
    }


    internal override void OnArrive()
    {
    }


    internal override void Reset(DriverBase driver)
    {
        // Only watercraft models supply a body and ghost; for any other model the fields keep what
        // they held before.
        if (driver.unit.serverModel is WatercraftServerModel wretch)
        {
            physicsBody = wretch.physicsBody;
            proxyGhost = wretch.ghost;
            if (ghostLongitudinal == null)
            {
                ghostLongitudinal = new PIDPilot(driver.prototype.ghostLongitudinalControl);
            }
            if (ghostLateral == null)
            {
                ghostLateral = new PIDPilot(driver.prototype.ghostLateralControl);
            }
            if (ghostTurner == null)
            {
                ghostTurner = new PIDPilot(driver.prototype.ghostRotationControl);
            }

            // Without a command the ghost is snapped onto the unit; with one it keeps its current
            // pose.
            if (proxyGhost != null && driver.currentCommand == null)
            {
                proxyGhost.Reset(driver.unit.ServerPosition, driver.unit.ServerYaw);
            }
        }
    }


    internal override void DebugDraw(DriverBase driver)
    {
    }


    protected void FollowProxy(DriverBase driver)
    {
        ServerUnit bb = driver.unit;
        Vec2 p = bb.ServerPosition;
        Vec2 d = driver.currentState.driverProxy.position - p;
        float a = d.magnitude;
        d.Normalize();

        Vec2 bhd = driver.currentState.driverProxy.heading;
        float epsv = 0f;

        bhd.Normalize();

        Vec2 fp = driver.currentState.driverProxy.position + bhd * PullDistance;
        Angle dd = driver.currentState.driverProxy.rotation;

        float pullSpeedFactor = driver.prototype.autopilot.predictionDistance;
        if (driver.currentState.proxyArriving != 0)
        {
            pullSpeedFactor *= 2f;
        }
        float e = Mathf.Min(a / pullSpeedFactor, 1f);
        pullSpeedFactor = 1f - e;
        Angle pullTurn = Angle.FromDir(fp - p);

        // Alignment is measured against the direction to the pull point, not against the proxy
        // heading.
        float pullDot = Vec2.Dot(d, pullTurn.ToDir());
        float ddf = e * Mathf.Clamp(1f + pullDot, 0f, 1f);
        float pullSpeed = Mathf.Min(driver.GetMaxSpeed() * ddf + epsv * pullSpeedFactor, driver.GetMaxSpeed());
        Angle ghostBlend = Angle.Lerp(pullTurn,
                                      dd,
                                      pullSpeedFactor);
        // With separate steering the unit faces the proxy's rotation whatever its travel
        // direction; otherwise this equals ghostBlend.
        Angle targetHeading = driver.currentState.driverProxy.separateSteering ? dd : Angle.Lerp(pullTurn,
                                                                               dd,
                                                                               pullSpeedFactor);
        /// Whether we had moved it normally or not, control the "shadow ghost"
        if (proxyGhost != null)
        {
            Body.BodyClass flags = Body.BodyClass.None;
            // Human-owned ghosts get AllyShip for Player1 and EnemyShip otherwise, others no
            // class; a HardCluster block override adds World to the ghost's flags and passes World
            // to the unit body's SetIgnore, which gets None otherwise.
            if (MonoBehaviourSingleton<GameLogic>.instance.IsHuman(driver.unit.state.player))
            {
                flags = driver.unit.state.player == PlayerId.Player1 ? Body.BodyClass.AllyShip : Body.BodyClass.EnemyShip;
            }
            if (driver.currentCommand != null && Utils.HasFlag(driver.currentCommand.command.blockOverride, BlockMap.EBlockFlag.HardCluster))
            {
                flags |= Body.BodyClass.World;
                if (physicsBody != null)
                {
                    physicsBody.SetIgnore(Body.BodyClass.World);
                }
            }
            else if (physicsBody != null)
            {
                physicsBody.SetIgnore(Body.BodyClass.None);
            }
            proxyGhost.SetIgnore(flags);
            // Without separate steering this reads the target rotation written at the end of the
            // previous call, so the ghost turns toward last call's heading.
            Angle ghostHeading = driver.currentState.driverProxy.separateSteering ? targetHeading : driver.currentState.locomotionProxy.targetRotation;
            UpdateGhost(driver,
                        p,
                        ghostBlend,
                        pullSpeed,
                        ghostHeading,
                        Body.BodyType.RigidBody | Body.BodyType.Ghost);

            // From here the unit chases the ghost: distance, pull point and speed are rebuilt from
            // the ghost's position, facing and velocity.
            Vec2 ghostPullTo = proxyGhost.position - p;
            a = ghostPullTo.magnitude;
            ghostPullTo.Normalize();

            bhd = driver.currentState.driverProxy.separateSteering ? bhd : proxyGhost.rotation.ToDir();

            fp = proxyGhost.position + bhd * driver.prototype.ghostPullDistance;

            pullTurn = Angle.FromDir(fp - p);
            // Ghost speed clamped between minGhostSpeedFactor·pullSpeed and pullSpeed; pullSpeed
            // 10 and factor 0.3 turn a ghost speed of 2 into 3 and of 15 into 10.
            pullSpeed = Mathf.Max(Mathf.Min(proxyGhost.velocity.magnitude,
                                                    pullSpeed),
                                          driver.prototype.minGhostSpeedFactor * pullSpeed);
            // pullSpeedFactor here still comes from the distance to the proxy, not to the ghost.
            targetHeading = driver.currentState.driverProxy.separateSteering ? dd : Angle.Lerp(pullTurn,
                                                              dd,
                                                              pullSpeedFactor);

        }
        if (pullSpeed > pullEpsilon)
        {
            driver.currentState.locomotionProxy.targetVelocity = pullTurn.ToDir() * pullSpeed;
            driver.currentState.locomotionProxy.maxDistance = a;
        }
        else
        {
            driver.currentState.locomotionProxy.targetVelocity = Vec2.zero;
        }
        if (driver.syncState.reverseProcessed)
        {
            targetHeading += Angle.FromDegrees(180f);
        }
        driver.currentState.locomotionProxy.targetRotation = Angle.MoveTowards(driver.unit.ServerYaw,
                                                           targetHeading,
                                                           13.5f);
        // Copies the steering mode into the locomotion proxy alongside the targets.
        driver.currentState.locomotionProxy.separateSteering = driver.currentState.driverProxy.separateSteering;
    }


    /// <summary>
    /// Aims the ghost at the point the unit would reach moving along pullTurn at pullSpeed for
    /// ghostRushTime. The gap's world x and z components feed the lateral and longitudinal PIDs,
    /// the rotation PID turns the ghost toward proxyHeading, each with a fixed 0.05 argument, and
    /// the body type is set with interactionFlags before the control is applied.
    /// </summary>
    void UpdateGhost(DriverBase driver, Vec2 unitPos,
                                        Angle pullTurn, float pullSpeed, Angle proxyHeading,
                                        Body.BodyType interactionFlags)
    {
        if (proxyGhost != null)
        {
            // At zero speed the target is the unit position itself, which the passive call relies
            // on.
            Vec2 segmentTarget = unitPos + pullTurn.ToDir() * pullSpeed * driver.prototype.ghostRushTime;
            Vec2 ghostRelative = segmentTarget - proxyGhost.position;
            Vec2 control = new Vec2(ghostLateral.Control(ghostRelative.x,
                                                         0.05f),
                                    ghostLongitudinal.Control(ghostRelative.z,
                                                              0.05f));
            float turnerControl = ghostTurner.Control(proxyGhost.rotation,
                                                      proxyHeading,
                                                      0.05f);
            proxyGhost.SetBodyType(Body.BodyType.Ghost, interactionFlags);
            proxyGhost.Control(control, turnerControl, 1f);
        }
    }
}
