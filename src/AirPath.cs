/*
 * Path generator for units that ignore terrain. Every request yields a straight two-point path
 * from start to goal at once, every position counts as free, and projection returns the target
 * unchanged.
 */
using System.Collections.Generic;
using Kite;
using UnityEngine;

internal class AirPath : PathGenerator
{
    #region Request Path

    internal override void RequestPath(Vector3 from, Vector3 to, BlockMap.EBlockFlag overrideMask, float maxRange = -1f)
    {
        pathSearchInProgress = false;
        pathValid = true;
        // Each request assigns a new list, so a list obtained from an earlier path is not changed;
        // pathReady fires before this method returns.
        currentPath = new List<Vec2>();
        currentPath.Add(from);
        currentPath.Add(to);

        if (pathReady != null)
            pathReady();
    }

    internal override bool RequestPosition(Vector3 at, BlockMap.EBlockFlag overrideMask)
    {
        return true;
    }

    internal override bool RequestPositionWithFlags(Vector3 at, BlockMap.EBlockFlag block)
    {
        return true;
    }

    internal override Vec2 RequestProjectedPosition(Vec2 from, Vec2 to, BlockMap.EBlockFlag overrideMask)
    {
        return to;
    }

    #endregion

    #region Core Logic Functions
    
    internal override void Reset()
    {
        base.Reset();
        currentPath = null;
    }
    #endregion
}
