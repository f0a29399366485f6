/*
 * Shared base for path generators. Subclasses answer path and position queries, record the outcome
 * in the in-progress, valid and result fields and in currentPath, then raise pathReady. Drivers
 * read the outcome through the read-only properties.
 */
using System.Collections.Generic;
using UnityEngine;
using Kite;

internal abstract class PathGenerator
{
    /// <summary>
    /// The request outcome as drivers name it: OK is a path that reaches its goal.
    /// </summary>
    internal static class RequestResult
    {
        internal const Path.PathResult OK = Path.PathResult.Success;
    }

    #region Public interface

    internal bool PathSearchInProgress
    {
        get { return pathSearchInProgress; }
    }

    internal bool PathValid
    {
        get { return pathValid; }
    }

    internal Path.PathResult PathResult
    {
        get { return pathResult; }
    }

    #endregion

    #region Request Path

    internal delegate void PathReadyDelegate();
    internal PathReadyDelegate pathReady;

    internal abstract void RequestPath(Vector3 from, Vector3 to, BlockMap.EBlockFlag overrideMask, float maxRange = -1f);

    internal abstract bool RequestPosition(Vector3 at, BlockMap.EBlockFlag overrideMask);
    internal abstract bool RequestPositionWithFlags(Vector3 at, BlockMap.EBlockFlag block);

    internal abstract Vec2 RequestProjectedPosition(Vec2 from, Vec2 to, BlockMap.EBlockFlag overrideMask);

    #endregion

    #region Core Logic Functions

    /// <summary>
    /// Only invalidates the result; the subclasses shown also drop currentPath.
    /// </summary>
    internal virtual void Reset()
    {
        pathValid = false;
    }
    #endregion

    #region Path Access
    internal List<Vec2> currentPath;
    #endregion

    #region Members

    protected bool pathSearchInProgress;
    protected bool pathValid;
    protected Path.PathResult pathResult;

    /// <summary>
    /// Marks a valid but empty path and raises pathReady at once, skipping any search; pathResult
    /// keeps its previous value.
    /// </summary>
    internal void Bypass()
    {
        pathSearchInProgress = false;
        pathValid = true;
        currentPath = new List<Vec2>();

        if (pathReady != null)
            pathReady();
    }

    #endregion
}
