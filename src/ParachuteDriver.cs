/*
 * Drops a unit from its height to a command's target point. It first free-falls for a short time
 * under constant acceleration, then descends at a fixed rate while drifting from start to target
 * in proportion to the height lost. OnCommandChanged sets up the points, heights and fall
 * acceleration. Each ServerUpdate advances one step until the unit is within dropThreshold of the
 * target's terrain height. The unit then snaps to the target, runs the command's completion
 * delegate and switches to the path driver.
 */
using Kite;
using UnityEngine;

public class ParachuteDriver: DriverBase
{
    internal const float buildingAlignmentTolerance = 50f;

    private Vec2 startPoint;
    private Vec2 targetPoint;
    private float startHeight;
    private float travelHeight;
    private Angle targetYaw;
    private const float dropThreshold = 0.1f;
    private const float floatSpeed = -3f;
    private const float freeFallTime = 1f;
    private const float freeFallDistance = 17f;
    private float fallTime = 0f;

    internal override void ServerStart(ServerUnit unit, DriverInfo proto) {
        base.ServerStart(unit, proto);
    }

    internal override void OnBecomeActive() {
        base.OnBecomeActive();
        // While parachuting, the primary gunner's AuthorizeControl is called with null.
        if(unit.primaryGunner != null) {
            unit.primaryGunner.AuthorizeControl(null);
        }
    }

    internal override void OnBecomeInactive() {
        base.OnBecomeInactive();
        syncState.isMoving = false;
        syncState.movementSpeed = 0f;
        syncState.turningSpeed = 0f;
    }

    internal override void ServerUpdate() {
        // Ground height is sampled at the target point, where the unit lands, not beneath its
        // current position.
        float terrainHeight = TerrainManager.GetSurfaceHeight(targetPoint);
        Vector3 origPosition = unit.ServerPosition;
        float newHeight = origPosition.y;
        if(unit.ServerPosition.y - terrainHeight > dropThreshold) {
            // fall down
            fallTime += arriveSpeedThreshold;

            // arriveSpeedThreshold serves as the time step for the fall clock and the height
            // update. During free fall the horizontal position is left unchanged.
            if(fallTime < freeFallTime) {
                syncState.verticalSpeed -= syncState.acceleration * arriveSpeedThreshold;
            } else {
                syncState.acceleration = 0f;
                syncState.verticalSpeed = floatSpeed;
                // relative interpolation after free fall
                float x = Mathf.Clamp((startHeight - newHeight - freeFallDistance) / travelHeight, 0f, 1f);
                // Drift follows the height lost after free fall. With start 100 and target ground
                // 0, travelHeight is 83, and at height 41.5, x is 0.5, so the unit is halfway.
                // newHeight is the height before this step.
                origPosition = (Vector3)(startPoint + (targetPoint - startPoint) * x);
            }
        } else {
            syncState.acceleration = 0f;
            syncState.verticalSpeed = 0f;

            // nominal arriving
            origPosition = (Vector3)targetPoint;

            // finish command
            if(currentCommand != null
                && currentCommand.command != null
                && currentCommand.command.CompletionDelegate != null) {
                // Fires only when a command, its inner command and a completion delegate all
                // exist.
                currentCommand.command.CompletionDelegate(unit, currentCommand.command);
            }
            unit.ChangePrimaryDriver(DriverType.PathDriver);
        }

        // Height integrates from the pre-step height. After landing, verticalSpeed is 0, so the
        // height stays the same.
        origPosition.y = newHeight + syncState.verticalSpeed * arriveSpeedThreshold;

        unit.ServerPosition = origPosition;
        // Yaw moves toward the drift direction by a step of 0.5 on each update.
        unit.ServerYaw = Angle.MoveTowards(unit.ServerYaw, targetYaw, 0.5f);
    }
    
    /// <summary>
    /// Movement requests are ignored; only ServerUpdate positions the unit.
    /// </summary>
    protected override void MoveTowards(Vector3 targetPoint, Angle alignment, float stepRange, float approachRange, bool forceRestart) {}

    protected override void OnCommandChanged(CommandComparisonResult comparison) {
        // Each new command starts from a random heading.
        unit.ServerYaw = Angle.FromDegrees(ServerRandom.Range(0f, 360f));

        startPoint = (Vec2)unit.ServerPosition;
        targetPoint = (Vec2)currentCommand.command.targetPoint;
        // A target that fails block validation and is not deep water is moved to the nearest valid
        // position. Deep-water targets are kept as given.
        if (!ValidatePosition(unit, targetPoint, BlockMap.EBlockFlag.None) && !TerrainTypeHelper.IsDeepWater(MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(targetPoint).terrain)) {
            Vector3 nearestPosition = GetNearestValidPosition(unit, (Vec2)currentCommand.command.targetPoint, BlockMap.EBlockFlag.None);
            targetPoint = (Vec2)nearestPosition;
        }

        float targetHeight = TerrainManager.GetSurfaceHeight(targetPoint);
        startHeight = unit.ServerPosition.y;
        // This is the height left after free fall, floored at 1 so the drift fraction never
        // divides by zero or a negative. A drop from 10 above ground gives 1.
        travelHeight = Mathf.Max(startHeight - targetHeight - freeFallDistance, 1f);
        targetYaw = Angle.FromDir(targetPoint - startPoint);
        fallTime = 0f;

        syncState.verticalSpeed = 0f;
        // Chosen from d = a·t²/2 so that free fall covers freeFallDistance in freeFallTime:
        // 2×17/1² = 34.
        syncState.acceleration = 2f * freeFallDistance / Utils.Sqr(freeFallTime);
    }
}
