/*
 * Server-side model for watercraft units. Warships get a solid 2D physics body and a ghost body,
 * and each update copies the solid body's yaw and horizontal position into the unit before the
 * base update runs. The position and tilt pass floats each wheel sample point on water, or rests
 * it on ground where that is higher, then decides a sink state from how many wheels have sunk. It
 * derives the hull's height and tilt from those points, and the suspension blend from how many
 * points are on ground. Teleports reset both bodies to the unit's new pose.
 */
using UnityEngine;
using KiteExternal;

using System.Collections.Generic;

using Kite;
using KiteSerializer;


public class WatercraftServerModel : VehicleServerModel
{
    #region Ghost simulation members

    /// <summary>
    /// Created only for warships in ServerStart. While it is null, UpdatePhysics does nothing and
    /// the sink brake is skipped.
    /// </summary>
    internal Kite.Physics2D.Body physicsBody;
    /// <summary>
    /// Added with the last AddBody argument set to true, unlike physicsBody. It is removed from the
    /// world and nulled once the unit is sink-killed.
    /// </summary>
    internal Kite.Physics2D.Body ghost;

    #endregion

    /// <summary>
    /// Accumulated sinking tilt in degrees. It grows by one step per pass while it is below
    /// sinkMaxTilt.
    /// </summary>
    float sinkTiltAngle = 0.0f;

    /// <summary>
    /// Average of each wheel's default local position lowered by its radius. It is filled by
    /// RecalculateServerWheelData and blended in by bottomDescentFactor.
    /// </summary>
    protected Vector3 averageWheelBottomLocalPositionOnGround = Vector3.zero;
    /// <summary>
    /// Horizontal axis for the sinking tilt. It is re-rolled each time the sink state changes.
    /// </summary>
    Vector3 sinkTiltAxis = Vector3.zero;

    [KiteSerializer.Transient] List<WatercraftCollision> collisions = new List<WatercraftCollision>();

    struct WatercraftCollision
    {
        public ServerUnit otherUnit;
        public Vector3 collisionPoint;
        public Vector3 collisionDirection;
    }

    internal override void ServerStart(ServerUnit unit)
    {
        base.ServerStart(unit);
        // Non-warship watercraft keep physicsBody null, so their horizontal position is not driven
        // by the physics world here.
        if (unit.IsWarship())
        {
            physicsBody = MonoBehaviourSingleton<GameLogic>.instance.physicsWorld.AddBody(prototype.physicsProperties, unit, (Vec2)unit.ServerPosition, unit.ServerYaw, false);
            ghost = MonoBehaviourSingleton<GameLogic>.instance.physicsWorld.AddBody(prototype.ghostProperties, unit, (Vec2)unit.ServerPosition, unit.ServerYaw, true);
            // The driver is reset only after both bodies exist.
            if (unit.currentDriver != null) unit.currentDriver.Reset();
        }
    }

    internal override ServerModel Clone()
    {
        WatercraftServerModel clone = new WatercraftServerModel();

        Dictionary<ServerTransform, ServerTransform> dictionary = new Dictionary<ServerTransform, ServerTransform>();
        // The skeleton is cloned first so the dictionary maps each original transform to its copy
        // before FillClone uses it.
        clone.serverSkeleton = CloneServerSkeleton(ref dictionary);
        FillClone(clone, dictionary);

        return clone;
    }

    internal override void ServerUpdate()
    {
        // Physics runs first so the base update sees the pose taken from the body this frame.
        UpdatePhysics();

        base.ServerUpdate();
    }


    void UpdatePhysics()
    {
        if (physicsBody == null) return;

        // Only yaw, x and z come from the body. Height is left to ServerUpdatePositionAndTilt.
        unit.ServerYaw = physicsBody.rotation;
        Vector3 pos = unit.ServerPosition;
        pos.x = physicsBody.position.x;
        pos.z = physicsBody.position.z;
        unit.ServerPosition = pos;
    }

    /// <summary>
    /// Both averages are plain means. For example, two wheels at local y 0 with radius 0.5 give 0
    /// and -0.5. With an empty list both become NaN from 0/0.
    /// </summary>
    protected override void RecalculateServerWheelData(List<ServerWheel> serverWheels, ref Vector3 averageWheelBottomLocalPosition)
    {
        averageWheelBottomLocalPosition = Vector3.zero;
        averageWheelBottomLocalPositionOnGround = Vector3.zero;

        for (int i = 0; i < serverWheels.Count; i++)
        {
            averageWheelBottomLocalPosition += serverWheels[i].defaultLocalPosition;
            averageWheelBottomLocalPositionOnGround += serverWheels[i].defaultLocalPosition - Vector3.up * serverWheels[i].radius;
        }
        averageWheelBottomLocalPosition /= serverWheels.Count;
        averageWheelBottomLocalPositionOnGround /= serverWheels.Count;
    }

    internal override void ServerUpdatePositionAndTilt(bool dead)
    {
        // With no wheels, no driver, or a dead unit, the hull just snaps to noisy terrain height
        // and tilts to the terrain normal.
        if (serverWheelSources.Count == 0 || unit.currentDriver == null || dead)
        {
            unit.ServerPosition = AlignToGroundWithNoise(unit.ServerPosition);
            Vector3 normal = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleNormal((Vec2)unit.ServerPosition);
            unit.ServerTilt = Quaternion.FromToRotation(Vector3.up, normal);

            serverSkeleton.SetPositionAndRotation(unit.ServerPosition, unit.ServerRotation);
            ServerUpdateBody(unit.prototype.feedback.suspensionOscillationPeriod, unit.prototype.feedback.suspensionDampingFactor, unit.prototype.feedback.suspensionLever, unit.prototype.feedback.suspensionAngleLimit, unit.prototype.feedback.suspensionRotationScale);
        }
        else
        {
            ServerUpdateSlide();

            for (int i = 0; i < serverWheelStates.Count; ++i)
            {
                // A wheel state not updated in the previous pass is reset before PrepareUpdate.
                if (!serverWheelStates[i].Updated)
                {
                    serverWheelStates[i].Reset();
                }
                serverWheelStates[i].PrepareUpdate();
            }

            Vector3 averagePosition = Vector3.zero;
            Vector3 normalGroundDirection = Vector3.up;

            List<ServerWheel> serverWheels = serverWheelsNormal;
            Vector3 averageWheelBottomLocalPosition = averageNormalWheelBottomLocalPosition;

            int serverWheelsCount = serverWheels.Count;
            bool sunk = false;

            // sunkWheels counts wheels per sink state. The state's numeric value is the slot
            // index, so three slots are used.
            for (int i = 0; i < 3; i++)
                sunkWheels[i] = 0;

            // Half the wheels, rounded to even on .5. Five wheels give 2, and three wheels give 2.
            int sinkThreshold = Mathf.RoundToInt(serverWheelsCount * 0.5f);
            if (unit.state.sinkState > UnitState.SinkState.None)
            {
                // While already sinking, enough wheels are granted AllowSink so that at least
                // sinkThreshold wheels on a sinking surface may sink. Wheels already allowed and
                // not yet sunk count toward that number first.
                int wheelsRemaining = sinkThreshold;

                // Count wheels allowed to sink that are not sunk yet
                for (int i = 0; i < serverWheelsCount; i++)
                {
                    // if allowed to sink
                    if (serverWheelStates[serverWheels[i].wheelId].AllowSink 
                        && serverWheelStates[serverWheels[i].wheelId].SurfaceSinkMode != UnitState.SinkState.None 
                        && !serverWheelStates[serverWheels[i].wheelId].Sunk)
                        wheelsRemaining--;
                        
                    if (wheelsRemaining <= 0) break;
                }

                // Allow more wheels to sink if we haven't sunk enough yet.
                for (int i = 0; i < serverWheelsCount; i++)
                {
                    if (wheelsRemaining <= 0) break;

                    // The scan starts at randomSinkOffset and wraps around, so with 4 wheels and
                    // offset 3 the order is 3, 0, 1, 2.
                    int idx = (i + randomSinkOffset) % serverWheelsCount;

                    // if not allowed to sink
                    if (!serverWheelStates[serverWheels[idx].wheelId].AllowSink
                        && serverWheelStates[serverWheels[idx].wheelId].SurfaceSinkMode != UnitState.SinkState.None)
                    {
                        wheelsRemaining--;
                        serverWheelStates[serverWheels[idx].wheelId].AllowSink = true;
                    }
                }
            }

            int currentPointsAboveSurface = 0;

            // The first pass places wheels using yaw only and a straight-up ground direction, so
            // the previous tilt plays no part.
            Quaternion unitRotation = Quaternion.AngleAxis(unit.ServerYaw.degrees, Vector3.up);
            for (int index = 0; index < serverWheelsCount; index++)
            {
                float wheelOffset = 0.0f;
                Vector3 localWorldPosition = serverSkeleton.position + unitRotation * serverWheels[index].defaultLocalPosition;
                Vector3 localWorldBottomPosition = localWorldPosition - normalGroundDirection * serverWheels[index].radius;

                // A living watercraft always samples the fixed field surface. Otherwise the
                // terrain surface under the wheel bottom is used.
                if (unit.IsWatercraft() && !unit.isDead)
                {
                    serverWheelStates[serverWheels[index].wheelId].UpdateSurface(SurfaceTypes.instance.field);
                }
                else
                {
                    serverWheelStates[serverWheels[index].wheelId].UpdateSurface(MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(localWorldBottomPosition, true));
                }

                // This records the wheel's sink state. Any fully sunk wheel sets sunk, which later
                // triggers the sink kill.
                sunkWheels[(int)serverWheelStates[serverWheels[index].wheelId].SinkState]++;
                sunk = sunk || serverWheelStates[serverWheels[index].wheelId].Sunk;
                wheelOffset += serverWheelStates[serverWheels[index].wheelId].Offset;


                Vector3 waterSurfacePosition = AlignToWater(localWorldPosition)
                    + normalGroundDirection * (wheelOffset + prototype.feedback.draftOffset);
                Vector3 groundSurfacePosition = AlignToGroundWithNoise(localWorldBottomPosition)
                    + normalGroundDirection * wheelOffset
                    + normalGroundDirection * serverWheels[index].radius;

                // Setting ground height to float.MinValue makes every warship wheel follow the
                // water.
                if (unit.IsWarship())
                {
                    groundSurfacePosition.y = float.MinValue;
                }

                // Whichever point is higher wins, so a boat in shallows rests on ground.
                bool isWheelAboveSurface = groundSurfacePosition.y > waterSurfacePosition.y;
                if (isWheelAboveSurface) currentPointsAboveSurface++;

                serverWheels[index].groundPosition = isWheelAboveSurface ? groundSurfacePosition : waterSurfacePosition;
                serverWheels[index].transform.position = serverWheels[index].groundPosition;
                averagePosition += serverWheels[index].groundPosition;
            }

            // The highest state whose count reaches the threshold wins. With 4 wheels (threshold
            // 2) and counts [1,2,1], the state becomes 1.
            UnitState.SinkState desiredSinkState = UnitState.SinkState.None;
            for (int s = 1; s < 3; s++)
            {
                if (sunkWheels[s] >= sinkThreshold)
                    desiredSinkState = (UnitState.SinkState)s;
            }

            // On a state change, a new wheel start offset and a new random horizontal tilt axis
            // are chosen.
            if (unit.state.sinkState != desiredSinkState)
            {
                randomSinkOffset = ServerRandom.Range(0, serverWheelsCount);
                sinkTiltAxis = Quaternion.AngleAxis(ServerRandom.Range(-180, 180), Vector3.up) * Vector3.left;
            }

            unit.state.sinkState = desiredSinkState;

            averagePosition /= serverWheelsCount;
            Vector3 averageTilt = Vector3.zero;

            if (unit.IsWarship() && unit.state.sinkState == UnitState.SinkState.Sink)
            {
                // Each pass adds sinkTiltSpeed * 0.05 degrees, so a speed of 20 gives 1 degree.
                // The last step can pass sinkMaxTilt.
                float sinkTiltChange = unit.prototype.feedback.sinkTiltSpeed * 0.05f;
                if (sinkTiltAngle < unit.prototype.feedback.sinkMaxTilt)
                {
                    sinkTiltAngle += sinkTiltChange;
                    unit.ServerTilt *= Quaternion.AngleAxis(sinkTiltChange, sinkTiltAxis);
                }
                averageTilt = unit.ServerTilt * Vector3.up;
            }
            else
            {
                // Summing the cross products of consecutive wheel offsets from the centroid gives
                // the wheel polygon's normal, so wheel order matters. Collinear points sum to
                // zero, and Normalize leaves that as zero.
                for (int i = 0; i < serverWheelsCount; i++)
                {
                    Vector3 vA = serverWheels[i].groundPosition - averagePosition;
                    Vector3 vB = serverWheels[(i + 1) % serverWheelsCount].groundPosition - averagePosition;
                    averageTilt += Vector3.Cross(vA, vB);
                }
                averageTilt.Normalize();

                unit.ServerTilt = Utils.FromToRotation(Vector3.up, averageTilt);
            }
            
            // Captures the rotation with the tilt just set. The skeleton itself only receives it
            // further down.
            Quaternion ne = unit.ServerRotation;
            normalGroundDirection = averageTilt;

            // The second pass moves only the wheel transforms, using the skeleton's
            // still-unchanged rotation and the new normal. groundPosition and averagePosition keep
            // their first-pass values.
            for (int index = 0; index < serverWheelsCount; index++)
            {
                Vector3 localWorldPosition = serverSkeleton.position + serverSkeleton.rotation * serverWheels[index].defaultLocalPosition;
                Vector3 localWorldBottomPosition = localWorldPosition - normalGroundDirection * serverWheels[index].radius;

                float wheelOffset = serverWheelStates[serverWheels[index].wheelId].Offset;

                Vector3 waterSurfacePosition = AlignToWater(localWorldPosition) + normalGroundDirection * (wheelOffset + prototype.feedback.draftOffset);
                Vector3 groundSurfacePosition = AlignToGroundWithNoise(localWorldBottomPosition) + normalGroundDirection * wheelOffset + normalGroundDirection * serverWheels[index].radius;
                
                if (unit.IsWarship())
                {
                    groundSurfacePosition.y = float.MinValue;
                }

                bool isWheelAboveSurface = groundSurfacePosition.y > waterSurfacePosition.y;

                Vector3 wheelPosition = isWheelAboveSurface ? groundSurfacePosition : waterSurfacePosition;
                serverWheels[index].transform.position = wheelPosition;
            }

            Vector3 inawater = averagePosition;

            // The share of points resting on ground. One of four gives 0.25, moving the bottom
            // reference a quarter of the way to the on-ground average.
            float bottomDescentFactor = (float)currentPointsAboveSurface / serverWheelsCount;
            averageWheelBottomLocalPosition = Vector3.Lerp(averageWheelBottomLocalPosition, averageWheelBottomLocalPositionOnGround, bottomDescentFactor);
            
            // refPos is the origin height at which the rotated bottom reference meets the wheel
            // centroid. Only its y is used, and x and z stay with the physics body.
            Vector3 refPos = inawater + ne * (-1 * averageWheelBottomLocalPosition);

            unit.ServerPosition = new Vector3(unit.ServerPosition.x, refPos.y, unit.ServerPosition.z);
            
            serverSkeleton.SetPositionAndRotation(unit.ServerPosition, ne);

            if (unit.state.sinkState == UnitState.SinkState.Sink)
            {
                // Motion stops
                if (physicsBody != null)
                {
                    // Zero input with sinkBrake slows the body while sinking.
                    physicsBody.Control(Vec2.zero, 0.0f, unit.prototype.feedback.sinkBrake);
                }

                if (sunk)
                {
                    // The kill happens only once a wheel is fully sunk. The solid body is then
                    // made irrelevant and the ghost removed.
                    unit.SinkKill();

                    if (physicsBody != null)
                    {
                        physicsBody.SetBodyType(Kite.Physics2D.Body.BodyType.Irrelevant, Kite.Physics2D.Body.BodyType.None);
                    }
                    if (ghost != null)
                    {
                        MonoBehaviourSingleton<GameLogic>.instance.physicsWorld.RemoveBody(ghost);
                        ghost = null;
                    }
                }
            }
            else if (unit.IsWarship() || unit.prototype.feedback.anisotropicSuspension)
            {
                // Warships and anisotropic-suspension units use the 2D suspension parameters.
                ServerUpdateBody2D(unit.prototype.feedback.suspensionOscillationPeriod2D, unit.prototype.feedback.suspensionDampingFactor2D, unit.prototype.feedback.suspensionLever, unit.prototype.feedback.suspensionAngleLimit, unit.prototype.feedback.suspensionRotationScale);
            }
            else
            {
                ServerUpdateBody(unit.prototype.feedback.suspensionOscillationPeriod, unit.prototype.feedback.suspensionDampingFactor, unit.prototype.feedback.suspensionLever, unit.prototype.feedback.suspensionAngleLimit, unit.prototype.feedback.suspensionRotationScale);
            }

            // With every point on ground the body's local rotation returns fully to identity.
            // Afloat, the suspension result is kept.
            body.localRotation = Quaternion.Lerp(body.localRotation, Quaternion.identity, bottomDescentFactor);
        }
    }

    internal override void OnTeleport()
    {
        base.OnTeleport();

        // Both bodies move to the new pose, so the next UpdatePhysics does not pull the unit back
        // to its old spot.
        if (physicsBody != null)
        {
            physicsBody.Reset((Vec2)unit.ServerPosition, unit.ServerYaw);
        }
        if (ghost != null)
        {
            ghost.Reset((Vec2)unit.ServerPosition, unit.ServerYaw);
        }
    }
}
