/*
 * Ground path generator. It answers path requests synchronously by running the Path search and
 * storing its waypoints. It answers position queries against the terrain's block map, using the
 * owning unit's footprint size and movement flags. Every request ends in OnPathComplete, which
 * clears the in-progress flag and raises pathReady.
 */
using Kite;
using System.Linq;
using UnityEngine;

internal class AStarPath : PathGenerator
{
    #region Public Interface

    private AStarPath() { }
    /// <summary>
    /// Every query reads unit, so this is the only usable constructor.
    /// </summary>
    internal AStarPath(ServerUnit unit) { this.unit = unit; }
    #endregion

    #region Request path

    /// <summary>
    /// A null path marks the result invalid and returns before pathReady fires, so currentPath and
    /// pathResult keep their values from the previous request.
    /// </summary>
    private void OnPathComplete(Path p)
    {
        pathSearchInProgress = false;
        pathValid = p != null;
        if (p == null)
            return;
        currentPath = p.vectorPath;
        pathResult = p.result;
        if (pathReady != null)
            pathReady();
    }

    internal override void RequestPath(Vector3 from, Vector3 to, BlockMap.EBlockFlag overrideMask, float maxRange = -1f)
    {
        pathSearchInProgress = true;
        // This runs only for unbounded requests, where maxRange is below zero. A search from the
        // target back toward the start runs first, and any outcome other than NoPathFound becomes
        // the request's result without the forward search running.
        if (MonoBehaviourSingleton<GameLogic>.instance.enableIslandDetectorPathfinder && maxRange < 0f)
        {
            var island = new Path();
            island.FindPath((Vec2)to, (Vec2)from, unit.prototype.unitSize, maxRange, Path.GetMovementFlags(unit, overrideMask), Path.PathOptions.None, 25f);
            if (island.result != Path.PathResult.NoPathFound)
            {
                OnPathComplete(island);
                return;
            }
        }

        // Forward search with the unit's own movement options, timed under the shared profiler
        // section.
        var p = new Path();
        profileFindPath.Begin();
        p.FindPath((Vec2)from, (Vec2)to, unit.prototype.unitSize, maxRange, Path.GetMovementFlags(unit, overrideMask), Path.GetMovementOptions(unit), 0f);
        profileFindPath.End();
        OnPathComplete(p);
    }

    internal override bool RequestPosition(Vector3 at, BlockMap.EBlockFlag overrideMask)
    {
        // Combines the unit's movement flags with the override mask, then tests the unit's
        // footprint at the point.
        var block = Path.GetMovementFlags(unit, overrideMask);
        return RequestPositionWithFlags(at, block);
    }

    internal override bool RequestPositionWithFlags(Vector3 at, BlockMap.EBlockFlag block)
    {
        return MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.IsBLockFree(at, unit.prototype.unitSize, block);
    }

    internal override Vec2 RequestProjectedPosition(Vec2 from, Vec2 to, BlockMap.EBlockFlag overrideMask)
    {
        BlockMap.EBlockFlag block = Path.GetMovementFlags(unit, overrideMask);
        return MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.ProjectPosition(from, to, unit.prototype.unitSize, block);
    }

    #endregion

    #region Core Logic Functions

    internal override void Reset()
    {
        base.Reset();
        currentPath = null;
    }

    #endregion

    #region Members

    private ServerUnit unit;
    private static Profiler.Section profileFindPath = new Profiler.Section("Path.FindPath", Profiler.Frame.Server);

    #endregion
}
