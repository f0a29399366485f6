/*
 * Plans a route between two points that steers around enemy huge units, using a best-first search
 * over waypoints placed beside each of them. FindNavigationPath gathers the avoidance circles
 * lying along the straight line, seeds the open list with the start node and runs one search step.
 * UpdateNavigation must then be called repeatedly until it returns true, which leaves the result
 * in path, maxPenetration and CurrentStatus. ValidatePath later re-checks the remaining legs of
 * that path against fresh unit positions. The buoy list, open list, start and goal are shared
 * state, so a new FindNavigationPath call discards the previous search.
 */
using System.Collections.Generic;
using UnityEngine;
using Kite;

public class Navigator
{
    /// <summary>
    /// Multiplies the straight-line goal distance used as h; at 1 the estimate equals that
    /// distance.
    /// </summary>
    private const float HeuristicScale = 1;

    /// <summary>
    /// Sentinel buoy indices for the start and goal nodes. Being negative, they never match a real
    /// buoy, so GetRoutePenetration excludes no buoy for them, and the start's -1 makes
    /// OpenNeighbours begin at buoy 0.
    /// </summary>
    private const int startBuoy = -1;
    private const int goalBuoy = -2;

    private Vec2 startPos;
    private Vec2 goalPos;

    /// <summary>
    /// Largest link penetration along the last built path, or 0 for the straight fallback;
    /// ValidatePath scales it by penetrationThreshold.
    /// </summary>
    internal float maxPenetration;
    /// <summary>
    /// Waypoints from start to goal, including both ends, rebuilt by BuildPath or
    /// BuildStraightPath.
    /// </summary>
    internal List<Vec2> path = new List<Vec2>();
    
    private ServerUnit exception;

    private List<NavigationBuoy> navBuoys = new List<NavigationBuoy>();
    private PriorityQueue<NavNode> openList = new PriorityQueue<NavNode>();

    /// <summary>
    /// Avoid radii indexed by the huge unit's hugeUnitIndex, clamped to the array bounds; a
    /// negative entry means the unit is not avoided.
    /// </summary>
    private float[] hostileAvoidRanges = new [] { 200.0f };
    private float[] friendlyAvoidRanges = new [] { -1.0f };
    private float exceptionRange = -1.0f;

    /// <summary>
    /// One unit of penetration costs as much as this much extra distance, so a link passing 150
    /// inside a circle adds 300 to g.
    /// </summary>
    private float penetrationWeight = 2.0f;
    /// <summary>
    /// ValidatePath tolerates a leg up to 1.35 times the planned path's worst penetration before
    /// rejecting it.
    /// </summary>
    private float penetrationThreshold = 1.35f;

    private Status status;

    internal Status CurrentStatus
    {
        get { return status; }
    }

    internal void ConfigureAvoidRanges(float[] hostileAvoidRanges, float[] friendlyAvoidRanges)
    {
        this.hostileAvoidRanges = hostileAvoidRanges;
        this.friendlyAvoidRanges = friendlyAvoidRanges;
    }

    internal void ConfigureException(ServerUnit exception, float exceptionRange)
    {
        this.exception = exception;
        this.exceptionRange = exceptionRange;
    }

    internal enum Status
    {
        Idle,
        Processing,
        Success,
        Fail
    }

    /// <summary>
    /// Rebuilds navBuoys from live enemy huge units that have a non-negative avoid range and whose
    /// position projects onto the from-to segment, sorted by how far along it they lie. Creating
    /// new buoy objects also resets the minG/minH pruning records of the previous search.
    /// </summary>
    void CollectNavigationBuoys(ServerUnit host, Vec2 from, Vec2 to)
    {
        var path = new Segment(from, to);
        navBuoys.Clear();

        foreach (var hugeUnit in MonoBehaviourSingleton<GameLogic>.instance.hugeUnits)
        {
            if (hugeUnit.IsDeadOrDestroyed)
                continue;

            var avoidRange = -1.0f;

            // The object cast forces a reference comparison, bypassing any overloaded equality
            // operator.
            if ((object)hugeUnit == exception)
            {
                avoidRange = exceptionRange;
            }
            else
            {
                var alignment = host.GetUnitAlignment(hugeUnit.state.player);

                // Out-of-range indices clamp to the nearest entry, so with a one-element array
                // every index uses element 0.
                avoidRange = alignment == Unit.UnitAlignment.Enemy ?
                    hostileAvoidRanges[Mathf.Clamp(hugeUnit.prototype.hugeUnitIndex, 0, hostileAvoidRanges.Length - 1)] :
                    friendlyAvoidRanges[Mathf.Clamp(hugeUnit.prototype.hugeUnitIndex, 0, friendlyAvoidRanges.Length - 1)];
            }

            if (avoidRange < 0)
                continue;

            if (host.GetUnitAlignment(hugeUnit.state.player) != Unit.UnitAlignment.Enemy)
                continue;

            var pos = (Vec2)hugeUnit.ServerPosition;
            var proj = path.WhereIsPointOnSegment(pos);
            // Only projections between 0 and 1 are kept; units before the start or past the end of
            // the route are left out.
            if (proj < 0 || proj > 1)
                continue;

            navBuoys.Add(new NavigationBuoy
            {
                position = pos,
                range = avoidRange,
                routeRange = proj
            });
        }

        // Ordering by position along the route lets OpenNeighbours step only forward, to buoys
        // with a higher index.
        navBuoys.Sort((b1, b2) => b1.routeRange.CompareTo(b2.routeRange));
    }

    /// <summary>
    /// Starts a new search with a start node of zero cost and zero penetration, and returns whether
    /// the first step already finished.
    /// </summary>
    internal bool FindNavigationPath(ServerUnit host, Vec2 from, Vec2 to)
    {
        CollectNavigationBuoys(host, from, to);

        openList.Clear();
        startPos = from;
        goalPos = to;

        TryAddOpenNode(null, null, startBuoy, startPos, 0, 0);

        return UpdateNavigation();
    }

    /// <summary>
    /// Walks the legs from the host's current position through path[fromIdx] onward, recomputing
    /// penetration against freshly collected buoys. A leg fails when it exceeds max(minPenetration,
    /// maxPenetration * 1.35), e.g. 135 for a planned worst of 100 with a smaller minPenetration.
    /// goalPos must still hold the last search's goal.
    /// </summary>
    internal bool ValidatePath(ServerUnit host, int fromIdx, float minPenetration)
    {
        var curPos = (Vec2)host.ServerPosition;

        CollectNavigationBuoys(host, curPos, goalPos);

        for ( ; ; )
        {
            if (fromIdx >= path.Count)
                return true;

            var seg = new Segment(curPos, path[fromIdx]);

            if (GetRoutePenetration(seg, startBuoy, goalBuoy) > Mathf.Max(minPenetration, maxPenetration * penetrationThreshold))
                return false;

            curPos = path[fromIdx];
            fromIdx++;
        }
    }

    /// <summary>
    /// Performs at most one expansion per call. It returns false with Processing after expanding a
    /// node, or true once the goal node is popped (Success) or the open list runs dry (Fail, with a
    /// straight start-to-goal path).
    /// </summary>
    internal bool UpdateNavigation()
    {
        for ( ; ; )
        {
            if (openList.empty)
            {
                BuildStraightPath();
                status = Status.Fail;
                return true;
            }

            var node = openList.Pop();
            // The goal counts as reached only when popped, not when first added, so of several
            // queued goal nodes the lowest-f one is taken.
            if (node.buoyIndex == goalBuoy)
            {
                BuildPath(node);
                status = Status.Success;
                return true;
            }

            OpenNeighbours(node);

            status = Status.Processing;
            return false;
        }
    }

    /// <summary>
    /// From a node at buoy i, offers two waypoints beside each later buoy, offset from its centre
    /// by its range at right angles to the line from the node, plus a direct link to the goal.
    /// Buoys at or before i are not revisited, so routes only progress along the sorted list.
    /// </summary>
    void OpenNeighbours(NavNode node)
    {
        for (int i = node.buoyIndex + 1, e = navBuoys.Count; i < e; ++i)
        {
            var buoy = navBuoys[i];
            var pos1 = buoy.position;
            var range = buoy.range;
            var toCenter = (pos1 - node.pos).normalized;
            var perp = Vec2.Perpendicular(toCenter, HeuristicScale) * range;

            TryAddNeighbour(node, buoy, pos1 + perp, node.buoyIndex, i, node.g);
            TryAddNeighbour(node, buoy, pos1 - perp, node.buoyIndex, i, node.g);
        }

        TryAddNeighbour(node, null, goalPos, node.buoyIndex, goalBuoy, node.g);
    }

    /// <summary>
    /// Drops waypoints outside the level limits. Otherwise it adds the link's length onto cost and
    /// measures its penetration, ignoring the buoys at both ends because their waypoints sit on
    /// their own circle edges.
    /// </summary>
    void TryAddNeighbour(NavNode fromNode, NavigationBuoy toBuoy, Vec2 to, int fromBuoyIdx, int toBuoyIdx, float cost)
    {
        if (!MonoBehaviourSingletonEditMode<LevelLimits>.Instance.IsInside(to))
            return;

        var link = new Segment(fromNode.pos, to);

        var pen = GetRoutePenetration(link, fromBuoyIdx, toBuoyIdx);

        TryAddOpenNode(fromNode, toBuoy, toBuoyIdx, to, pen, cost + (to - fromNode.pos).magnitude);
    }

    /// <summary>
    /// Builds the node with g = accumulated distance + penetrationWeight * penetration and h =
    /// distance to goal. A buoy waypoint is kept only if it beats that buoy's best h or best g so
    /// far, and then both records are overwritten; the two side waypoints of a buoy share one
    /// record. Goal and start nodes are never pruned. Returns the new h, or float.MaxValue when the
    /// node is pruned.
    /// </summary>
    float TryAddOpenNode(NavNode fromNode, NavigationBuoy toBuoy, int buoyIndex, Vec2 pos, float penetration, 
        float g)
    {
        var penG = g + this.penetrationWeight * penetration;
        var h = (goalPos - pos).magnitude * HeuristicScale;

        if (toBuoy != null)
        {
            if (h < toBuoy.minH || penG < toBuoy.minG)
            {
                toBuoy.minG = penG;
                toBuoy.minH = h;
            }
            else
                return float.MaxValue;
        }

        var newNode = new NavNode(fromNode, buoyIndex)
        {
            pos = pos,
            penetration = penetration,
            g = penG,
            h = h
        };

        openList.Add(newNode);
        return newNode.h;
    }

    /// <summary>
    /// Returns the worst intrusion of a segment into any buoy circle except the two given indices,
    /// computed as range minus the segment's distance from the centre; e.g. range 200 at distance
    /// 50 gives 150. Segments clear of every circle give 0.
    /// </summary>
    float GetRoutePenetration(Segment path, int except1, int except2)
    {
        float penetration = 0;

        for (int i = 0, e = navBuoys.Count; i < e ; ++i)
        {
            if (i == except1 || i == except2)
                continue;

            var dist = Mathf.Abs(path.PointSegmentDistance(navBuoys[i].position));

            if (dist > navBuoys[i].range)
                continue;

            var pen = Mathf.Clamp(navBuoys[i].range - dist, 0, navBuoys[i].range);

            penetration = Mathf.Max(penetration, pen);
        }

        return penetration;
    }

    float GetPointPenetration(Vec2 point)
    {
        float penetration = 0;

        for (int i = 0, e = navBuoys.Count; i < e ; ++i)
        {
            var dist = (navBuoys[i].position - point).magnitude;

            if (dist > navBuoys[i].range)
                continue;

            var pen = Mathf.Clamp(navBuoys[i].range - dist, 0, navBuoys[i].range);

            penetration = Mathf.Max(penetration, pen);
        }

        return penetration;
    }

    /// <summary>
    /// First threads toNode links backward from the arrival node to the start, then walks forward
    /// so that path runs from start to goal, keeping the highest link penetration as
    /// maxPenetration.
    /// </summary>
    void BuildPath(NavNode arrivalNode)
    {
        path.Clear();
        maxPenetration = 0;

        var node = arrivalNode;

        while (node.fromNode != null)
        {
            node.fromNode.toNode = node;
            node = node.fromNode;
        }

        while (node != null)
        {
            path.Add(node.pos);
            maxPenetration = Mathf.Max(maxPenetration, node.penetration);
            
            node = node.toNode;
        }
    }

    void BuildStraightPath()
    {
        path.Clear();
        maxPenetration = 0;

        path.Add(startPos);
        path.Add(goalPos);
    }

    /// <summary>
    /// An avoidance circle with its centre and radius; routeRange is its sort key along the route,
    /// and minH and minG hold the best waypoint seen for it during the current search.
    /// </summary>
    class NavigationBuoy
    {
        internal Vec2 position;
        internal float range;
        internal float routeRange;

        internal float minH = float.MaxValue;
        internal float minG = float.MaxValue;
    }

    /// <summary>
    /// Search node that compares by f = g + h and stores its Index through IIndexable for the
    /// priority queue.
    /// </summary>
    class NavNode : System.IComparable<NavNode>, IIndexable
    {
        private
            NavNode()
        {}

        public NavNode(NavNode fromNode, int buoyIndex)
        {
            this.fromNode = fromNode;
            this.buoyIndex = buoyIndex;
        }

        internal int buoyIndex;
        internal Vec2 pos;
        internal float g, h;

        internal NavNode fromNode;
        internal NavNode toNode;
        internal float penetration;

        internal float f
        {
            get { return g + h; }
        }

        public int CompareTo(NavNode other)
        {
            return f.CompareTo(other.f);
        }

        private int index;

        public int Index
        {
            get { return index; }
            set { index = value; }
        }
    }
}
