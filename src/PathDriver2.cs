/*
 * Moves a unit by building a queue of predicted per-frame states and stepping it along them. A
 * global route comes from the pathfinder, a group formation path or a spline. Short pieces of it
 * become local targets, each local target is pathfound into a local route, and that route is
 * turned into maneuvers: straight segments, arcs, in-place turns, drifts or spline following.
 * RefreshPrediction steps pooled ProxyInfo frames along the maneuvers between followCursor (last
 * confirmed state) and buildCursor (end of prediction), checks each frame for collisions, and
 * rolls back, brakes or requests evasion paths. Each tick, MoveTowards refreshes the paths and
 * predictions, then advances followCursor one frame and applies it to the driver proxy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Kite;
using UnityEngine;

public class PathDriver2 : DriverBase
{ // A driver to move along asynchronous paths

	/// <summary>
	/// Target, approach range and alignment of the last accepted global path request.
	/// CheckNewPathRequirement compares each new order against these values to decide whether the
	/// path must restart.
	/// </summary>
	private Vector3 lastTargetPoint;
	/// <summary>
	/// Start point, heading and reverse state recorded when the last local path was requested. The
	/// path result arrives later, so OnPathComplete builds maneuvers from these stored values and
	/// not from the unit's position at that time.
	/// </summary>
	private Vec2 lastLocalTarget;
	private Vec2 lastLocalHeading;
	private bool lastReverse;
	private float lastTargetApproachRange;
	private Angle lastAlignment;

	/// <summary>
	/// Set while maneuvers that already exist should keep driving the unit during a pending path
	/// search. UpdateGlobalPath and RequestLocalPath return it as their "keep moving" result, and
	/// ProcessStep does not start arrival while it is set.
	/// </summary>
	private bool useManeuvers;

	/// <summary>
	/// Ordered maneuvers shared by every predicted frame. Each ProxyInfo points into this list by
	/// maneuverIndex and maneuverID, so removing entries from the front requires shifting those
	/// indices, which CleanupManuevers does.
	/// </summary>
	protected List<Maneuver> maneuvers = new List<Maneuver>();
	/// <summary>
	/// IDs only grow, so a lower ID always means an earlier maneuver. CleanupManuevers,
	/// CheckManeuverCleared and CommitRollBack compare IDs on this basis.
	/// </summary>
	private int nextManeuverID = 1; // To always identify maneuvers as new objects get added

	/// <summary>
	/// Negated half of 1/surfaceMapScale times sqrt(2), added in SizeToCollisionRadius. With a
	/// scale of 1 it is about -0.707, so a 7 m unit gets a radius of 3.5 - 0.707 = 2.79. The
	/// initializer reads the TerrainManager singleton when the driver object is constructed.
	/// </summary>
	private float collisionRadiusModifier = -(0.5f / MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMapScale) * Mathf.Sqrt(2f); // For rectangle circumscribed/inscribed circles

	/// <summary>
	/// globalRouteValid is set once a route source has been prepared for the current order.
	/// globalTargetReached makes GetNextRouteTarget head straight toward the final point.
	/// </summary>
	private bool globalRouteValid;
	private bool globalTargetReached;
	/// <summary>
	/// Node array from the pathfinder, or a two-point stand-still route. Null means no global route
	/// has been built yet, and OnPathComplete uses that to tell a global result from a local one.
	/// </summary>
	private Vec2[] globalRoute;
	/// <summary>
	/// Nodes of the current local path. GenerateManeuvers builds nothing from fewer than two nodes.
	/// </summary>
	private List<Vec2> localRoute = new List<Vec2>();
	private Vec2 localTarget;
	/// <summary>
	/// Incremented on every local path request and stamped on each maneuver by AddManeuver. Reuse
	/// in UpdateLocalPath and RequestEvasionPath only happens for maneuvers of the latest local
	/// route.
	/// </summary>
	private int localRouteID; // To uniquely identify local paths
	// Synchronized route global data
	private int currentGlobalRouteIndex
	{
		// Route progress is stored per command. The main command keeps it in
		// mainCommandGlobalRouteData and any other command in currentCommandGlobalRouteData, so a
		// temporary command does not overwrite the main command's position. A value of -1 marks
		// the route as finished (see IsLocalRouteAtEnd).
		get { return (currentCommand != null && currentCommand == mainCommand) ? mainCommandGlobalRouteData.x : currentCommandGlobalRouteData.x; }
		set
		{
			if (currentCommand != null && currentCommand == mainCommand)
				mainCommandGlobalRouteData.x = value;
			else
				currentCommandGlobalRouteData.x = value;
		}
	}
	private int processedGlobalRouteIndex
	{
		// The route index reached by the last local path request. OnPathComplete copies it into
		// currentGlobalRouteIndex only when the returned path actually reached its local target.
		get { return (currentCommand != null && currentCommand == mainCommand) ? mainCommandGlobalRouteData.y : currentCommandGlobalRouteData.y; }
		set
		{
			if (currentCommand != null && currentCommand == mainCommand)
				mainCommandGlobalRouteData.y = value;
			else
				currentCommandGlobalRouteData.y = value;
		}
	}
	private Utils.Coordinates mainCommandGlobalRouteData; // "x" is synced route index, "y" is processed index
	private Utils.Coordinates currentCommandGlobalRouteData;
	/// <summary>
	/// Compared by reference, so a new list with the same nodes still triggers a rebuild.
	/// </summary>
	private List<Vec2> groupPathCache; // (Not synched) Cache of last group route used, prevents multiple calls to BuildGlobalRouteFromGroupRoute for the same group path
	/// <summary>
	/// Set by CullRoute when the local route was cut at the approach range of the final target.
	/// IsLocalRouteAtEnd then treats the route as finished.
	/// </summary>
	private bool localRouteCulled = false;

	/// <summary>
	/// Each local target lies 30 m along the global route. Local searches are limited to 45 m, and
	/// a target farther than 36 m (1296 squared) is pulled back to 30 m from the start. The minimum
	/// works out to about 9.9 m.
	/// </summary>
	private const float localPathRange = 30f;
	private const float minLocalPathRange = localPathRange * 0.33f;
	private const float localPathMaxRange = 45f;
	private const float localPathCullRange = localPathMaxRange * 0.8f;
	private const float localPathCullRangeSqr = localPathCullRange * localPathCullRange;
	private const float localPathAcceptableThreshold = 1f; // In meters
	/// <summary>
	/// Group route legs longer than this get interpolated nodes in BuildGlobalRouteFromGroupRoute.
	/// </summary>
	internal const float globalRouteResolution = 22.5f; // In meters
	/// <summary>
	/// A distance of about 3 mm, squared. Shorter displacements count as no movement.
	/// </summary>
	private const float localPathValidThresholdSqr = 0.00001f;

	private MovementGroup.RoutePointRequester globalRoutePointRequester;

	/// <summary>
	/// Angles in degrees. Turns under 0.2 are skipped. Turns over 80 start with an in-place
	/// pre-turn when the proxy can decelerate. A ground unit facing more than 90 degrees away from
	/// a point within 5 m reverses with an InverseDrift.
	/// </summary>
	private const float turnThreshold = 0.2f;
	private const float turnMax = 80f;
	private const float reverseAngleThreshold = 90f;
	private const float reverseRangeThresholdSqr = 5f * 5f;

	/// <summary>
	/// While nextRetryTime is positive, RequestLocalPath only counts it down. retryCounter grows on
	/// each failed maneuver generation and drives the escalation at the end of GenerateManeuvers
	/// (thresholds 2, 5 and 10).
	/// </summary>
	private float nextRetryTime = 0f;
	private const float retryInterval = 1f;
	private const float fallbackRetryInterval = 3f;
	private int retryCounter = 0;
	private const int initialRetryCount = 2;
	private const int normalRetryCount = 5;
	private const int emergencyRetryCount = 10;

	/// <summary>
	/// localRouteCompleted is set once maneuvers reach the end of the local route. maneuversDropped
	/// is set when a rollback removed maneuvers, so the next reuse in UpdateLocalPath forces an
	/// alignment turn.
	/// </summary>
	private bool localRouteCompleted = false;
	private bool maneuversDropped = false;

	#region Prediction
	[Flags]
	private enum RollbackFlags
	{
		None = 0,
		KeepManeuvers = 1 << 0
	}

	private const int predictionStorage = 70;
	/// <summary>
	/// Up to 45 frames are kept ahead of followCursor. A collision with a unit rolls back 15
	/// frames, braking stops 3 frames before impact, and a unit that is evading this one is
	/// re-checked after 12 frames.
	/// </summary>
	private const int predictionFrames = 45;
	private const int collisionRollbackFrames = 15;
	private const int minimumPauseFrames = 3;
	private const int predictionPauseFrames = 3;
	private const int predictionPauseFramesWait = 2;
	private const int predictionPauseFramesWaitEvasion = 7;
	private const int predictionPauseFramesDesync = 12;
	private const int predictionPauseMaxWait = 60;
	/// <summary>
	/// GetEvasionTarget reports the unit being evaded for 80 frames after the evasion started.
	/// </summary>
	private const int evasionDuration = 80;
	private const int collisionExpirationTimeout = 100;
	private const int cascadeEvasionMaxIgnore = 3; // Unit skipping checks on lastCollision.unit.
	#endregion
	#region Prediction
	/// <summary>
	/// Free list of ProxyInfo nodes; GameLogic holds the instance. Free nodes are chained through
	/// next, and nodes in use form each driver's doubly linked prediction chain. freeCount counts
	/// nodes on the free list and poolSize counts every node ever allocated.
	/// </summary>
	public class PredictionPool
	{
		private DriverBase.ProxyInfo predictionPool = null;
		private int poolSize = 0;
		private int freeCount = 0;
		public PredictionPool()
		{
		}
		public int PoolSize
		{
			get { return poolSize; }
		}
		public int FreeCount
		{
			get { return freeCount; }
		}
		/// <summary>
		/// Pushes the node on top of the free stack, overwriting its next link.
		/// </summary>
		private void ReturnPredictionToPool(DriverBase.ProxyInfo pi)
		{
			if (predictionPool == null)
				pi.next = null;
			else
				pi.next = predictionPool;
			predictionPool = pi;
			freeCount++;
		}
		/// <summary>
		/// Pops the top free node, or allocates one when the pool is empty. On allocation both
		/// counters are raised first, so the shared freeCount decrement leaves freeCount unchanged
		/// and poolSize one higher.
		/// </summary>
		private DriverBase.ProxyInfo GetNextBlankPrediction()
		{
			DriverBase.ProxyInfo pi = predictionPool;
			if (pi == null)
			{
				pi = new DriverBase.ProxyInfo();
				poolSize++;
				freeCount++;
			}
			predictionPool = pi.next;
			pi.previous = null;
			pi.next = null;
			freeCount--;
			return pi;
		}
		/// <summary>
		/// Frees every node before 'before' by following previous links. ReturnPredictionToPool
		/// only rewrites next, so the backward walk is unaffected, and cutting 'before.previous'
		/// makes 'before' the new head of the chain.
		/// </summary>
		internal void ReturnPredictionsToPool(DriverBase.ProxyInfo before)
		{
			for (DriverBase.ProxyInfo pi = before.previous; pi != null; pi = pi.previous)
				ReturnPredictionToPool(pi);
			before.previous = null;
		}
		/// <summary>
		/// Frees the whole chain from 'before' backward, including 'before' itself. OnDestroy
		/// passes the tail node.
		/// </summary>
		internal void ReturnAllPredictionsToPool(DriverBase.ProxyInfo before)
		{
			ReturnPredictionsToPool(before);
			ReturnPredictionToPool(before);
		}
		/// <summary>
		/// Returns the node linked after 'after', taking a new one only when the chain ends there.
		/// After a rollback only buildCursor moves, so later frames stay linked and are overwritten
		/// in place instead of reallocated.
		/// </summary>
		internal DriverBase.ProxyInfo GetNextBlankPrediction(DriverBase.ProxyInfo after)
		{
			if (after == null)
				return GetNextBlankPrediction();
			if (after.next == null)
			{
				DriverBase.ProxyInfo pi = GetNextBlankPrediction();
				after.next = pi;
				pi.previous = after;
			}
			return after.next;
		}
	}

	/// <summary>
	/// Frames after followCursor up to and including buildCursor are the live prediction. Frames
	/// linked beyond buildCursor are stale and get reused by the next refresh.
	/// </summary>
	private ProxyInfo followCursor; // Acts as the last verified state
	private ProxyInfo buildCursor; // The end of the predicted path
	#endregion
	#region Collision
	/// <summary>
	/// State of one detected collision. collisionPreventionFrame is the frame to roll back to.
	/// evaluationFrame is when to re-check the collider (-1 for none), evasionFrame is when to
	/// request an evasion path, and stopFrame with decelerationFrames controls braking before
	/// impact. maneuverIdx and maneuverInfo name a maneuver to roll back as a whole, and
	/// maxManeuverPriority caps the next maneuvers.
	/// </summary>
	private struct CollisionInfo
	{ // Cache storage for collision detection results
		internal ServerUnit unit;
		private ServerUnit _lastUnit; // To keep track of urgency of evasion
		internal bool staticObject;
		internal bool evade;
		internal bool processed;
		internal Vec2 point;
		internal Vec2 evasionPoint;
		internal ServerUnit connectedUnit;
		internal Vec2 connectedEvasionPoint;
		internal int collisionFrame;
		internal int collisionPreventionFrame;
		internal int maneuverIdx;
		internal Maneuver maneuverInfo;
		internal int maxManeuverPriority;
		internal int evasionFrame;
		internal Vec2 entryPosition;
		internal Vec2 entryVelocity;
		internal int evaluationFrame;
		internal float collisionSpeed;
		internal int stopFrame;
		internal int decelerationFrames;
		internal int ignoreCounter;
		/// <summary>
		/// ignoreCounter, _lastUnit and the position fields are left untouched, so repeated
		/// collisions with the same unit keep counting across resets.
		/// </summary>
		internal void Reset()
		{
			unit = null;
			staticObject = false;
			evade = false;
			collisionFrame = -1;
			evaluationFrame = -1;
			maneuverIdx = -1;
			maneuverInfo = null;
			maxManeuverPriority = int.MaxValue;
			processed = false;
			collisionSpeed = 0f;
			stopFrame = -1;
			decelerationFrames = 0;
			connectedUnit = null;
		}
		internal bool IsAvailable()
		{
			return unit != null || staticObject;
		}
		internal bool NeedsProcessing()
		{
			return IsAvailable() && !processed;
		}
		/// <summary>
		/// Replaces the stored collision but carries the repeat count. The count is 0 for a new
		/// unit and grows by one for each consecutive update with the same unit, so a fifth
		/// collision in a row with one unit gives 4, which exceeds cascadeEvasionMaxIgnore.
		/// </summary>
		internal static void Update(CollisionInfo newInfo, ref CollisionInfo persistentInfo)
		{ // "unit" can be null!
			ServerUnit u = newInfo.unit; // Capture for later
			int ic = persistentInfo.ignoreCounter; // Capture for later
			if (u == persistentInfo._lastUnit)
				ic++;
			else
				ic = 0;
			persistentInfo = newInfo;
			persistentInfo._lastUnit = u;
			persistentInfo.ignoreCounter = ic;
		}
	}
	/// <summary>
	/// IsAvailable() is false when no collision is pending. Only the earliest collision found in a
	/// refresh is kept here.
	/// </summary>
	private CollisionInfo lastCollision; // Last processed collision, 0 is no collision
	#endregion

	// Ground unit data for towing operations
	private const float MaximumUnitSize = 7f;
	/// <summary>
	/// MaximumGroundUnitDistance is added to the unit search radius when predicted frames are
	/// checked, so units that may move into the path are included.
	/// </summary>
	private const float MaximumGroundUnitSpeedKph = 28f;
	private const float MaximumGroundUnitDistance = 17.5f;

	/// <summary>
	/// Degrees. In UpdateTowing each frame's yaw may turn at most 50 from the towing unit's heading
	/// toward the hook. The initial hook-up turns at most 60 per update.
	/// </summary>
	private const float towAngleLimit = 50f;
	private const float towAngleAdjust = 60f;

	/// <summary>
	/// Unit this driver last started evading, and the frame it started. Other drivers read it
	/// through GetEvasionTarget to detect mutual evasion.
	/// </summary>
	private ServerUnit evasionTarget = null;
	private int evasionFrame = 0;

	/// <summary>
	/// Set after a tick without movement, so the next PreUpdateMovement records the units
	/// overlapping the unit at that moment.
	/// </summary>
	private bool stay = true; // Used to update the unit grid

	/// <summary>
	/// sourceNode is the group path node and targetNode is this unit's offset formation position.
	/// validated is false for interpolated nodes, which GetGlobalRoutePoint projects onto the block
	/// map only when first read.
	/// </summary>
	private struct GroupPathData
	{ // Group route components
		internal Vec2 sourceNode;
		internal Vec2 targetNode; // Can be refined by projection onto block map
		internal bool validated;
		internal GroupPathData(Vec2 source, Vec2 target, bool valid)
		{
			sourceNode = source;
			targetNode = target;
			validated = valid;
		}
	}
	private List<GroupPathData> groupPathSource = new List<GroupPathData>(); // Source path without inserted intermediate nodes
	private List<GroupPathData> groupPathData = new List<GroupPathData>(); // Internal storage for a group route
	/// <summary>
	/// markedUnits are stamped into the block map for the duration of one local path request.
	/// overlappingUnits were already overlapping this unit when it started moving: collision
	/// detection skips them and local pathing always marks them.
	/// </summary>
	private List<ServerUnit> markedUnits = new List<ServerUnit>();
	private List<ServerUnit> overlappingUnits = new List<ServerUnit>();

	private MovementGroup.RoutePointRequester explicitePathPointRequester;

	private static Profiler.Section profileRequestLocalPath = new Profiler.Section("PathDriver2.RequestLocalPath", Profiler.Frame.Server);
	private static Profiler.Section profileRefreshPrediction = new Profiler.Section("PathDriver2.RefreshPrediction", Profiler.Frame.Server);
	private static Profiler.Section profileDetectCollisions = new Profiler.Section("PathDriver2.DetectCollisions", Profiler.Frame.Server);
	private static Profiler.Section profileProcessStep = new Profiler.Section("PathDriver2.ProcessStep", Profiler.Frame.Server);

	/// <summary>
	/// Subscribes to path results and measures the tow hook and rod positions in the skeleton's
	/// local frame by undoing its rotation, so UpdateTowing can rotate them by any yaw later. With
	/// a rod, the slave hook offset is measured from the rod instead of the skeleton.
	/// </summary>
	internal override void ServerStart(ServerUnit unit, DriverInfo proto)
	{
		base.ServerStart(unit, proto);

		pathGenerator.pathReady += OnPathComplete;
		globalRoutePointRequester = GetGlobalRoutePoint;

		VehicleServerModel vsm = unit.serverModel as VehicleServerModel;
		if (vsm != null)
		{
			if (vsm.slaveTowingHook != null) // Valid towing hook location
				slavetowingOffset = Quaternion.Inverse(vsm.serverSkeleton.rotation) * (vsm.slaveTowingHook.position - vsm.serverSkeleton.position);

			if (vsm.masterTowingHook != null)
			{
				_towingValid = true;
				mastertowingOffset = Quaternion.Inverse(vsm.serverSkeleton.rotation) * (vsm.masterTowingHook.position - vsm.serverSkeleton.position);
			}

			if (vsm.towingRod != null)
			{ // Temp dependency on hook required: (works on hook presence right now)
				if (vsm.slaveTowingHook == null)
				{
					Debug.LogError(">>>>> No slave hook found for rod in " + unit.prototype.name);
				}
				else
				{
					towingRodValid = true;
					towingRodOffset = Quaternion.Inverse(vsm.serverSkeleton.rotation) * (vsm.towingRod.position - vsm.serverSkeleton.position);
					slavetowingOffset = Quaternion.Inverse(vsm.serverSkeleton.rotation) * (vsm.slaveTowingHook.position - vsm.towingRod.position);
				}
			}
		}
	}

	/// <summary>
	/// Half the size plus collisionRadiusModifier, with 0.5 for sizes up to 1 m. With the modifier
	/// at -0.707, a 3 m unit gets 1.5 - 0.707 = 0.793.
	/// </summary>
	private float SizeToCollisionRadius(float sizeInMeters)
	{ // Convert real world meters size to unit grid size
		if (sizeInMeters <= 1f)
			return 0.5f;
		return (sizeInMeters * 0.5f) + collisionRadiusModifier;
	}

	private Vec2 SnapToBlock(Vec2 pos, float unitSize)
	{ // Snaps the origin to "3" "1" or "2" blocks based on unit size
		BlockMap blockMap = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap;
		return blockMap.SnapToBlock(pos, unitSize);
	}

	/// <summary>
	/// Handler for async path results. When globalRoute is still null the result is the global
	/// route; otherwise it is a local route that is checked, cut, shortened and turned into
	/// maneuvers.
	/// </summary>
	private void OnPathComplete()
	{
		OnCommandProcessed();

		if (globalRoute == null)
		{ // We are on the fly computing a global route
			GenerateGlobalRoute(pathGenerator.currentPath, lastTargetApproachRange);
		}
		else
		{ // We are computing a local route

			// Checking for valid completition:
			int pathLength = pathGenerator.currentPath.Count;
			Vec2 from = localTarget;
			// The arrival tolerance is at least 1 m and is compared squared. A path is valid when
			// its last node is within it of the requested local target, for example within 1 m
			// (squared 1) for a tolerance of 0.5.
			float arrValDist = Utils.Sqr(Mathf.Max(1f, currentCommand.command.arrivalTolerance));
			
			bool validPath = false;
			if (pathLength > 1)
				validPath =((from - pathGenerator.currentPath[pathLength-1]).sqrMagnitude < arrValDist);
			
			if (validPath)
			{
				// On success the route progress advances to the index the request was made for. On
				// failure pathLost makes GetNextRouteTarget reconnect to the route on the next
				// request.
				currentGlobalRouteIndex = processedGlobalRouteIndex;
				currentCommand.pathLost = false;
			}
			else
			{
				if (currentCommand != null)
					currentCommand.pathLost = true;
			}
				

			// Cull the path if needed and acquire a smooth locomotion action
			bool newLocalTarget = false;
			// A path whose end is more than about 3 mm from its start is used even when the
			// generator does not report OK.
			if (pathLength > 1)
			{
				Vec2 from2 = pathGenerator.currentPath[0];
				Vec2 to = pathGenerator.currentPath[pathLength - 1];
				newLocalTarget = ((to - from2).sqrMagnitude > localPathValidThresholdSqr);
			}

			if (pathGenerator.PathResult == PathGenerator.RequestResult.OK || newLocalTarget)
			{ // Local path generated
				GenerateLocalRoute(pathGenerator.currentPath, lastTargetApproachRange);
			}
			else
			{ // Local path complete
				localRoute.Clear();
			}
			
			// Only paths that are not the end of the route are shortened, so the unit re-plans
			// before reaching the far end of each local path.
			if (!IsLocalRouteAtEnd())
				ShortenPath();

			localRouteCompleted = false;
			maneuversDropped = false;

			// Maneuvers start from the position and heading recorded at request time. A pending
			// collision caps their priority.
			GenerateManeuvers(lastLocalTarget, lastLocalHeading, lastReverse, -1, lastCollision.IsAvailable() ? lastCollision.maxManeuverPriority : int.MaxValue, false);
			ResetUseManeuvers();
		}
	}
	/// <summary>
	/// Trims the route end so it is 10 m shorter, but never below 20 m. A 50 m path keeps 40 m, a
	/// 25 m path keeps 20 m, and a 15 m path is left alone. Whole end segments are removed while
	/// they fit in the cut; the next segment's end node is then pulled back. With 10 m to cut and
	/// end segments of 6 m and 8 m, the 6 m segment goes and the 8 m one is halved.
	/// </summary>
	private void ShortenPath()
	{ // Shorten local route by portion of the entire route to avoid obstruction

		float pathDistance = 0f;
		int nodeCount = localRoute.Count;
		for (int i = 0; i < nodeCount - 1; i++)
		{
			pathDistance += (localRoute[i + 1] - localRoute[i]).magnitude;
		}
		float targetDistance = Mathf.Max((pathDistance - 10f), 20f);
		float distanceToRemove = pathDistance - targetDistance;

		if (distanceToRemove <= 0f)
			return;
		for (int i = nodeCount - 1; i > 0; i--)
		{
			float segLength = (localRoute[i] - localRoute[i - 1]).magnitude;
			if (segLength <= distanceToRemove)
			{
				distanceToRemove -= segLength;
				localRoute.RemoveAt(i);
			}
			else
			{
				float fraction = segLength - distanceToRemove;
				localRoute[i] = localRoute[i - 1] + (localRoute[i] - localRoute[i - 1]) * (fraction / segLength);
				break;
			}
		}
	}


	/// <summary>
	/// Returns true when the current path must be discarded. A pending reverse change always
	/// restarts. In a group with a group path only the group path reference is compared. Otherwise
	/// the target, approach range, alignment (over 5 degrees) or target threshold is compared, or
	/// the spline reference for spline commands.
	/// </summary>
	private bool CheckNewPathRequirement(Vector3 targetPoint, float approachRange, Angle alignment, bool forceRestart)
	{ // We need to check a lot of stuff to know if we need to request a new path or if the current one is fine....

		if (currentState.reverseRequest != syncState.reverseProcessed)
		{ // If we need to perform a reverse command that is not yet tracked by PathDriver,
			// we must restart the path
			return true;
		}
		else if (currentCommand.command.group != null
			&& currentCommand.command.group.groupPath != null
			&& !currentCommand.ignoreGroupPathProcessed)
		{ // We are in a group with group path for the command
			if (forceRestart && lastTargetPoint != targetPoint)
				return true;
			return !(currentCommand.command.group.groupPath == currentCommand.groupPath);
		}
		else
		{
			// Follow-type commands use the target checks even when they carry a spline, except
			// FollowUnitOnSpline.
			if (currentCommand.command.spline == null
				|| (currentCommand.command.IsFollowType() && currentCommand.command.commandType != UnitCommandType.FollowUnitOnSpline))
			{ // If we don't have a spline command,
				// we have to check if the target has changed
				if ((forceRestart && lastTargetPoint != targetPoint) || // There will be false positives due to tolerance
					Mathf.Abs(approachRange - lastTargetApproachRange) > Mathf.Epsilon ||
					Angle.Abs(alignment - lastAlignment).degrees > 5f ||
					CheckTargetChangeThreshold(this.unit.ServerPosition, lastTargetPoint, targetPoint))
					return true;
			}
			else
			{ // If we have a spline path (and only the path, since group does not use the global spline path).
				// We check if we are not using the same path spline
				if (currentCommand.explicitePath == null || currentCommand.explicitePath != currentCommand.command.spline)
					return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Returns whether the unit may move this tick. It restarts the route source when needed and,
	/// while a path search is pending, lets the unit move only if older maneuvers remain.
	/// </summary>
	protected bool UpdateGlobalPath(Vector3 targetPoint, float approachRange, Angle alignment, bool forceRestart)
	{

		// A StopWithInretia arrival keeps moving on current momentum without touching the path.
		if (currentState.proxyArriving == ArrivalState.StopWithInretia)
		{ // Directive from proxy arrival conditions to just keep trucking with velocity
			return true;
		}

		if (pathGenerator.PathSearchInProgress)
			return useManeuvers; // This driver received an order in middle of processing

		// useManeuvers records whether old maneuvers exist, so the unit keeps following them while
		// the new path is searched. SetProxyArriving re-predicts from followCursor.
		if (CheckNewPathRequirement(targetPoint, approachRange, alignment, forceRestart))
		{

			ResetGlobalPath();
			useManeuvers = (maneuvers.Count > 0);
			SetProxyArriving(ArrivalState.FreeMoving);
		}
		// The route source is chosen in order: spline, group path (dropped for a negative approach
		// range), bypass for a negative approach range or animated movement, otherwise a path
		// search. The search starts from the intro offset when the command has one.
		if (!globalRouteValid)
		{ // We can not use on the fly generated global routes, as difficult to tell what portion we must use from a already long route
			lastTargetPoint = targetPoint;
			lastTargetApproachRange = approachRange;
			lastAlignment = alignment;
			SplineData currentSpline = (currentCommand.command.IncludesPath()) ? currentCommand.command.spline : null;
			if (currentSpline != null)
			{
				currentCommand.explicitePath = currentSpline;
				explicitePathPointRequester = GetGlobalSplinePoint;
				pathGenerator.Bypass();
			}
			else if (currentCommand.command.group != null
				&& currentCommand.command.group.groupPath != null
				&& !currentCommand.ignoreGroupPath)
			{
				currentCommand.groupPath = (approachRange < 0f) ? null : currentCommand.command.group.groupPath;
				pathGenerator.Bypass();
			}
			else if (approachRange < 0f || currentCommand.IsAnimatedMovement())
			{
				pathGenerator.Bypass();
			}
			else
			{
				Vec2 from = (Vec2)this.unit.ServerPosition;
				if (currentCommand.command.HasIntro())
					from = currentCommand.command.offset;
				pathGenerator.RequestPath((Vector3)from, new Vector3(targetPoint.x, 0f, targetPoint.z), currentCommand.command.blockOverride);
			}

			currentCommand.ignoreGroupPathProcessed = currentCommand.ignoreGroupPath;
			currentCommand.ignoreGroupPath = false;

			// A valid result right away marks the route ready. Otherwise the driver waits for
			// OnPathComplete and moves only if useManeuvers is set.
			if (pathGenerator.PathValid)
			{
				globalRouteValid = true;
			}
			else
			{ // We need to wait until the path completes
				return useManeuvers; // This driver has already received an order while waiting for another
			}
		}

		return true;
	}

	#region Route Generation

	/// <summary>
	/// Callers copy nodes 0..returned index and then append arrivalPoint. For 5 nodes with no
	/// culling the index is 3, so nodes 0 to 3 are copied and node 4 is appended. When the target
	/// is within stopRange of the start, it returns 0 with arrivalPoint at the start, giving a
	/// route of [start, start].
	/// </summary>
	protected int CullRoute(List<Vec2> path, float stopRange, Vec2 startPoint, Vec2 targetPoint, bool moveOnly, bool fullCull, ref Vec2 arrivalPoint, ref bool culled)
	{ // Reduces a given path to a 'stopRange' from the 'targetPoint'
		// Returns the index of the last path node to consider, modifying the final stop point accordingly

		int lastNode = path.Count - 2; // Turn path length into index

		if (stopRange == 0)
		{
			return lastNode; // stopRange == 0, no culling (attack-move)
		}

		Vec2 tempVect = targetPoint - startPoint;

		if (tempVect.magnitude <= stopRange) // Arrival on first node
		{
			if (!fullCull && moveOnly)
				Brake();
			arrivalPoint = startPoint;
			culled = true;
			return 0; // Target to near for path search
		}

		// Without full culling only the near-start case is handled, so global routes keep every
		// node.
		if (!fullCull)
		{
			return lastNode;
		}

		Vec2 prevNode = startPoint;

		// Now analyze nodes
		for (int i = 0; i <= lastNode; i++)
		{
			// The first node inside the stop circle ends the route, and the arrival point moves to
			// where the incoming segment crosses the circle. With target (0,0), range 5 and a
			// segment from (10,0) to (3,0), arrival becomes (5,0). If the crossing is not unique,
			// scanning continues and lastNode keeps the latest candidate.
			Vec2 curNode = path[i + 1];

			tempVect = targetPoint - curNode;

			if (tempVect.magnitude <= stopRange) // Found, we must interpolate
			{
				lastNode = i;

				Circle stopCircle = new Circle(targetPoint, stopRange);
				Segment approachSegment = new Segment(prevNode, curNode);

				Vec2 stopPoint0, stopPoint1;

				int count = stopCircle.IntersectWith(approachSegment, out stopPoint0, out stopPoint1);
				if (count != 1)
					continue;

				arrivalPoint = stopPoint0;

				culled = true;
				break;
			}
			prevNode = curNode;
		}
		return lastNode;
	}

	/// <summary>
	/// A new global route must start from an empty prediction. A non-empty one is logged, then
	/// rebuilt from the current position before maneuvers and the pending collision are cleared.
	/// </summary>
	private void PrepareForNewGlobalRoute()
	{
		if (followCursor != buildCursor)
		{
			Debug.LogError("Preparing for new global route without follow cursor reset!");
			ResetFollowProxy(false);
			RePredictFromCurrentCursor();
		}

		ResetManeuver();
		maneuvers.Clear();
		lastCollision.Reset();
	}
	/// <summary>
	/// True when no route index is left or the local route was culled at the final approach range.
	/// </summary>
	private bool IsLocalRouteAtEnd()
	{ // if currentGlobalRouteIndex is negitive we have to generate more routes
		return currentGlobalRouteIndex < 0 || localRouteCulled;
	}

	/// <summary>
	/// After a rollback, moves a finished index (-1) back to the last route node and clears the
	/// culled flag, so local pathing can run again. For a route of 10 nodes the index becomes 9.
	/// </summary>
	private void RewindRouteEnd()
	{
		if (currentGlobalRouteIndex < 0)
			currentGlobalRouteIndex = GetGlobalRouteLength() - 1;
		localRouteCulled = false;
	}

	/// <summary>
	/// Builds the global route for the current source. Indices start at 1 because node 0 is the
	/// unit's own start. Spline and animated commands get an empty array, since their points come
	/// from elsewhere. A negative stop range gives a two-point route at the start.
	/// </summary>
	protected void GenerateGlobalRoute(List<Vec2> path, float stopRange)
	{
		PrepareForNewGlobalRoute();

		Vec2 startPoint = (Vec2)this.unit.ServerPosition;
		if (path.Count >= 2)
		{
			Vec2 arrivalPoint = path[path.Count - 1];
			bool culled = false;

			// Stop range 0 means no culling, so the route keeps every node with the path end as
			// arrival.
			int validPathNodes = CullRoute(path, 0f, startPoint, (Vec2)lastTargetPoint, !currentCommand.command.IncludesAlignment(), false, ref arrivalPoint, ref culled);

			if (validPathNodes >= 0)
			{ // Generate global route
				this.globalRoute = new Vec2[validPathNodes + 2];
				for (int i = 0; i <= validPathNodes; i++)
				{
					this.globalRoute[i] = path[i];
				}
				this.globalRoute[this.globalRoute.Length - 1] = arrivalPoint;

				currentGlobalRouteIndex = 1;
				processedGlobalRouteIndex = 0;
			}
			else
			{ // No route, stopping condition is on first node
				this.globalRoute = new Vec2[0];
			}
		}
		else if (currentCommand.groupPath != null)
		{
			this.globalRoute = new Vec2[0];
			BuildGlobalRouteFromGroupRoute(startPoint);
			currentGlobalRouteIndex = 1;
			processedGlobalRouteIndex = 0;
		}
		else if (currentCommand.explicitePath != null || currentCommand.IsAnimatedMovement())
		{
			// These doesn't need a global route
			currentGlobalRouteIndex = 1;
			processedGlobalRouteIndex = 0;
			globalRoute = new Vec2[0];
		}
		else if (stopRange < 0f)
		{ // No stop range to test
			currentGlobalRouteIndex = 1;
			processedGlobalRouteIndex = 0;
			this.globalRoute = new Vec2[] { startPoint, startPoint };
		}
	}
	/// <summary>
	/// Builds groupPathData from the group route. Each node is offset by the command offset,
	/// rotated to the group's direction and scaled by its width, then projected onto the block map.
	/// Nodes that fall behind the previous kept node along the group heading are skipped, except
	/// the destination. Legs longer than 22.5 m then get evenly spaced unprojected nodes.
	/// </summary>
	private void BuildGlobalRouteFromGroupRoute(Vec2 entry)
	{
		// Build a list of working nodes from groupPath
		if (groupPathCache == currentCommand.groupPath)
			return;
		// The reference is cached, so rebuilding for the same group path list is skipped.
		groupPathCache = currentCommand.groupPath;

		// The entry point is fixed on the first build for the command, so later rebuilds start
		// from the same place.
		Vec2 from = (currentCommand.entryProcessed) ? currentCommand.entryPoint : entry;
		currentCommand.entryPoint = from;
		currentCommand.entryProcessed = true;
		Vec2 offset = currentCommand.command.offset;
		List<Vec2> groupRoute = currentCommand.groupPath;
		int nodeCount = groupRoute.Count;

		GroupPathData firstNode = new GroupPathData(((nodeCount > 0) ? groupRoute[0] : from), from, true);
		groupPathSource.Clear();
		groupPathData.Clear();
		groupPathSource.Add(firstNode); // Must always resight its own position
		groupPathData.Add(firstNode); // Must always resight its own position
		for (int i = 1; i < nodeCount; i++)
		{
			Angle averageAngle = currentCommand.command.group.GetPathDir(i);
			Vec2 averageDir = currentCommand.command.group.GetPathHeading(i);
			Vec2 baseNode = groupRoute[i];
			Vec2 offsetPoint = (baseNode + Vec2.Rotate(offset * currentCommand.command.group.GetPathWidthScale(i), averageAngle.degrees));
			Vec2 newNode = pathGenerator.RequestProjectedPosition(baseNode, offsetPoint, currentCommand.command.blockOverride);

			// Since formation is rotted (towards unit), it is possible to request some nodes behind us
			// It is also possibile to get a node behind the previous one

			if (i < nodeCount - 1) // Never remove destination node
			{
				if (Vec2.Dot(newNode - from, averageDir) < 0f)
					continue; // Just jump this node
			}

			groupPathSource.Add(new GroupPathData(baseNode, newNode, true));
			from = newNode;
		}

		if (groupPathSource.Count > 1)
		{ // We actually add more inner nodes to extend the range of the group path

			GroupPathData prevRoutePoint = groupPathSource[0];
			groupPathData.Add(prevRoutePoint);
			for (int i = 1, l = groupPathSource.Count; i < l; i++)
			{ // i = 0 is handled before

				GroupPathData routePoint = groupPathSource[i];
				float sourceDist = (routePoint.sourceNode - prevRoutePoint.sourceNode).magnitude;
				float targetDist = (routePoint.targetNode - prevRoutePoint.targetNode).magnitude;

				if (sourceDist > globalRouteResolution || targetDist > globalRouteResolution)
				{
					// The number of inserted nodes follows the longer of the two legs. A 50 m leg
					// gets floor(50/22.5) = 2 nodes, at 1/3 and 2/3 of the way.
					int nodesToInsert = (sourceDist > targetDist) ?
						Mathf.FloorToInt(sourceDist / globalRouteResolution) : Mathf.FloorToInt(targetDist / globalRouteResolution);
					float interpVal = 1f / (nodesToInsert + 1);
					Vec2 sourceInterpDist = routePoint.sourceNode - prevRoutePoint.sourceNode;
					Vec2 targetInterpDist = routePoint.targetNode - prevRoutePoint.targetNode;
					for (int ii = 0; ii < nodesToInsert; ii++)
					{
						Vec2 sourceNode = prevRoutePoint.sourceNode + (ii + 1) * interpVal * sourceInterpDist;
						Vec2 targetNode = prevRoutePoint.targetNode + (ii + 1) * interpVal * targetInterpDist;
						groupPathData.Add(new GroupPathData(sourceNode, targetNode, false)); // Do not refine the target, it is expensive
					}
				}

				prevRoutePoint = routePoint;
				groupPathData.Add(prevRoutePoint);
			}
		}
	}

	/// <summary>
	/// Appends the culled path to localRoute, so callers clear it first. Culling uses the stored
	/// approach range against the last target and sets localRouteCulled when the route ends at that
	/// range.
	/// </summary>
	protected void GenerateLocalRoute(List<Vec2> path, float stopRange)
	{
		this.localRouteCulled = false;
		if (path.Count >= 2)
		{
			Vec2 startPoint = path[0];
			Vec2 arrivalPoint = path[path.Count - 1];

			int validPathNodes = CullRoute(path, stopRange, startPoint, (Vec2)lastTargetPoint, !currentCommand.command.IncludesAlignment(), true, ref arrivalPoint, ref localRouteCulled);

			if (validPathNodes >= 0)
			{ // Generate global route
				localRoute.Capacity = validPathNodes + 2;
				for (int i = 0; i <= validPathNodes; i++)
				{
					localRoute.Add(path[i]);
				}
				localRoute.Add(arrivalPoint);
			}
			else
			{ // No route, still an edge case
				localRoute.AddRange(new Vec2[] { startPoint, startPoint });
			}
		}
	}

	/// <summary>
	/// Drops every route source. Setting the indices to -1 makes IsLocalRouteAtEnd true until a new
	/// route is built.
	/// </summary>
	protected void ResetGlobalPath()
	{
		globalRoute = null;
		globalRouteValid = false;
		globalTargetReached = false;
		localRouteCulled = false;
		currentGlobalRouteIndex = -1;
		processedGlobalRouteIndex = -1;
		pathGenerator.Reset();
		if (currentCommand != null)
		{
			currentCommand.explicitePath = null;
			currentCommand.groupPath = null;
			currentCommand.ignoreGroupPathProcessed = false;
		}
	}

	/// <summary>
	/// Group path data wins over the spline, and both win over the node array, matching the order
	/// in GetGlobalRoutePoint.
	/// </summary>
	private int GetGlobalRouteLength()
	{
		if (currentCommand != null)
		{
			if (currentCommand.groupPath != null)
				return groupPathData.Count;
			else if (currentCommand.explicitePath != null)
				return currentCommand.explicitePath.GetVertebraCount();
		}
		return (globalRoute == null) ? 0 : globalRoute.Length;
	}

	/// <summary>
	/// Reads a route point from the active source. Interpolated group nodes are projected on first
	/// use and stored back as validated. Spline points are offset perpendicular to the rib and
	/// projected. An index outside the source is logged and yields Vec2.zero.
	/// </summary>
	private Vec2 GetGlobalRoutePoint(int idx)
	{
		try
		{
			if (currentCommand != null)
			{
				if (currentCommand.groupPath != null)
				{
					if (!groupPathData[idx].validated)
					{ // This node was not refined by block map projection
						GroupPathData tmp = groupPathData[idx];
						tmp.targetNode = pathGenerator.RequestProjectedPosition(tmp.sourceNode, tmp.targetNode, currentCommand.command.blockOverride);
						tmp.validated = true;
						groupPathData[idx] = tmp;
					}

					GroupPathData n = groupPathData[idx];
					return n.targetNode;
				}
				else if (currentCommand.explicitePath != null)
				{
					Vec2 baseNode = (Vec2)currentCommand.explicitePath.GetVertebra(idx).point;
					Vec2 offset = currentCommand.command.offset;
					if (offset != Vec2.zero)
					{
						Vec2 dir = Vec2.Perpendicular((Vec2)currentCommand.explicitePath.GetVertebra(idx).rib, 1f);
						Angle averageAngle = Angle.FromDir(dir);
						Vec2 offsetPoint = (baseNode + Vec2.Rotate(offset, averageAngle.degrees));
						return pathGenerator.RequestProjectedPosition(baseNode, offsetPoint, currentCommand.command.blockOverride);
					}
					return baseNode;
				}
			}
			return (globalRoute == null) ? Vec2.zero : globalRoute[idx];
		}
		catch (Exception)
		{
			if (currentCommand != null)
			{
				if (currentCommand.groupPath != null)
					Debug.LogError(">>>> Index Out of Range: index: " + idx + " on group path of length " + currentCommand.groupPath.Count);
				else if (currentCommand.explicitePath != null)
					Debug.LogError(">>>> Index Out of Range: index: " + idx + " on explicitePath path of length " + currentCommand.explicitePath.GetVertebraCount());
			}
			if (globalRoute == null)
				Debug.LogError(">>>> Index Out of Range: no global route");
			else
				Debug.LogError(">>>> Index Out of Range: index: " + idx + " on global route of length " + globalRoute.Length);
		}
		return Vec2.zero;
	}

	private Vec2 GetFinalGlobalRoutePoint(Vec2 fallback)
	{
		if (currentCommand.groupPath != null)
			return (Vec2)lastTargetPoint;
		else
			return (globalRoute == null || globalRoute.Length == 0) ? fallback : globalRoute[globalRoute.Length - 1];
	}

	/// <summary>
	/// Walks the route from startPoint, adding edge lengths, until 'range' is reached, and
	/// interpolates the target on that edge. From (0,0) through (10,0) and (10,40) with range 30,
	/// the first edge gives 10 and the second needs 20 of its 40, so the target is (10,20) and that
	/// node's index is returned. It returns -1 when the route ends first.
	/// </summary>
	protected int GetNextRouteTarget(Vec2 startPoint, float minRange, float range, int currentIndex, out Vec2 target)
	{ // Returns the global index of the last chosen point

		bool pathLost = (currentCommand == null) ? false : currentCommand.pathLost;
		int length = GetGlobalRouteLength();

		Vec2 currentPoint = startPoint;
		float traveledDistance = 0f;

		// Once the final target is reached, the target is the final point, clamped to 'range' from
		// the start.
		if (globalTargetReached)
		{
			Vec2 destinationRoute = GetFinalGlobalRoutePoint(startPoint);
			float actualRange = Mathf.Min((destinationRoute - startPoint).magnitude, range);
			target = startPoint + (destinationRoute - startPoint).normalized * actualRange;
			return -1;
		}

		if (pathLost)
		{
			currentCommand.pathLost = false;
			// After a failed local path the index steps back one node, but not below
			// pathReconnectIdx or past the last node. The start is then projected onto the route
			// near that index.
			currentIndex = Mathf.Min(Mathf.Max((currentIndex > 0) ? currentIndex - 1 : currentIndex,
				currentCommand.pathReconnectIdx), length - 1); // We need to reconnect as best as possible
			currentPoint = FindRouteFollowNode(currentPoint, ref currentIndex);
			currentCommand.pathReconnectIdx = 0;
		}
		else
		{
			currentCommand.pathReconnectIdx = 0;
		}

		// The first node is candidate itself
		for (int i = currentIndex; i < length; i++)
		{
			Vec2 nextPoint = GetGlobalRoutePoint(i);

			Vec2 edge = nextPoint - currentPoint;
			float edgeSize = edge.magnitude;
			if ((traveledDistance + edgeSize) >= range)
			{ // It's the turn of this node
				float remainingDistance = range - traveledDistance;
				float intensity = remainingDistance / edgeSize;
				target = currentPoint + edge * intensity;
				return i;
			}
			traveledDistance += edgeSize;
			currentPoint = nextPoint;
		}

		// Only unit-target and attack-point commands latch the reached state.
		globalTargetReached = (currentCommand == null) ? false : (currentCommand.command.IncludesUnitTarget() || currentCommand.command.IsAttackingPoint());
		target = GetFinalGlobalRoutePoint(startPoint);
		return -1; // We notify that this is the last point
	}

	/// <summary>
	/// Projects startPoint onto the global route. ProjectPointToRoute moves currentIndex to the
	/// matching node.
	/// </summary>
	private Vec2 FindRouteFollowNode(Vec2 startPoint, ref int currentIndex)
	{ // Finds the closest point on the route
		float discarded = 0f; // Required by generic MovementGroup implementation
		Vec2 target = MovementGroup.ProjectPointToRoute(
			startPoint,
			GetFinalGlobalRoutePoint(startPoint),
			GetGlobalRouteLength(),
			globalRoutePointRequester,
			ref currentIndex,
			ref discarded);
		return target;
	}

	/// <summary>
	/// Distance of vertebra v ahead of baseDist along the spline. On a loop, vertebrae before the
	/// start node get the full spline length added so distances keep growing past the wrap.
	/// </summary>
	private bool StepSplineNode(SplineData.Vertebra v, Vec2 offset, float baseDist, float splineLength, float range, ref float prevDist, ref Vec2 prevPos)
	{
		float delta = v.distance2D - baseDist;
		delta += splineLength;

		Vec2 pos = CalculateSplinePoint(v, offset);

		return ProcessSplineNode(pos, range, delta, ref prevDist, ref prevPos);
	}

	/// <summary>
	/// Distance of vertebra v behind baseDist, for walking the spline backward.
	/// </summary>
	private bool RewindSplineNode(SplineData.Vertebra v, Vec2 offset, float baseDist, float range, ref float prevDist, ref Vec2 prevPos)
	{
		float delta = baseDist - v.distance2D;

		Vec2 pos = CalculateSplinePoint(v, offset);

		return ProcessSplineNode(pos, range, delta, ref prevDist, ref prevPos);
	}

	/// <summary>
	/// Returns true and interpolates once the distance reaches 'range'. With prevDist 10, delta 20
	/// and range 15, the weight is 0.5, so prevPos becomes the midpoint. Otherwise the node becomes
	/// the new previous point.
	/// </summary>
	private bool ProcessSplineNode(Vec2 pos, float range, float delta, ref float prevDist, ref Vec2 prevPos)
	{
		if (delta >= range)
		{
			float edgeIntensity = (range - prevDist) / (delta - prevDist);
			prevPos = prevPos * (1f - edgeIntensity) + pos * edgeIntensity;
			return true;
		}
		prevDist = delta;
		prevPos = pos;
		return false;
	}

	/// <summary>
	/// Offsets a spline point sideways. The perpendicular of the rib gives the direction, and the
	/// command offset is rotated by that angle.
	/// </summary>
	private Vec2 CalculateSplinePoint(SplineData.Vertebra v, Vec2 offset)
	{
		Vec2 pos = (Vec2)v.point;
		if (offset != Vec2.zero)
		{
			Vec2 dir = Vec2.Perpendicular((Vec2)v.rib, 1f);
			Angle averageAngle = Angle.FromDir(dir);
			return (pos + Vec2.Rotate(offset, averageAngle.degrees));
		}
		return pos;
	}

	/// <summary>
	/// Finds the spline point 'range' ahead of the nearest vertebra. baseDist subtracts the offset
	/// point's projection on the tangent, so distances are measured from startPoint. Loops wrap
	/// once around the spline. Falls back to the last vertebra and -1 when the end comes first.
	/// </summary>
	protected int GetNextSplineTarget(Vec2 startPoint, float range, int currentIndex, out Vec2 target)
	{
		SplineData sp = currentCommand.explicitePath;
		int length = sp.GetVertebraCount();
		currentIndex = sp.GetClosestNode((Vector3)startPoint);

		if (currentIndex < 0)
		{
			target = Vec2.zero;
			return currentIndex;
		}

		float pathLength = sp.GetLength2D();
		Vec2 spOffset = currentCommand.command.offset;

		SplineData.Vertebra baseNode = sp.GetVertebra(currentIndex);
		Vec2 frontNode = CalculateSplinePoint(baseNode, spOffset);
		Vec2 tangentDir = Vec2.Perpendicular((Vec2)baseNode.rib, 1f);
		// Better computation when using a spline with an offset
		float dot = Vec2.Dot(tangentDir, frontNode - startPoint);
		float baseDist = baseNode.distance2D - dot;

		float prevDist = 0f;
		Vec2 prevPos = frontNode;

		if (sp.genericPropeties.loop)
		{
			for (int j = 0; j < length; j++)
			{
				int i = (currentIndex + j) % length;
				SplineData.Vertebra v = sp.GetVertebra(i);

				if (StepSplineNode(v, spOffset, baseDist, (i < currentIndex) ? pathLength : 0f, range, ref prevDist, ref prevPos))
				{
					target = prevPos;
					return i;
				}
			}
		}
		else
		{
			for (int i = currentIndex; i < length; i++)
			{
				SplineData.Vertebra v = sp.GetVertebra(i);

				if (StepSplineNode(v, spOffset, baseDist, 0f, range, ref prevDist, ref prevPos))
				{
					target = prevPos;
					return i;
				}
			}
		}

		target = CalculateSplinePoint(sp.GetVertebra(length - 1), spOffset);
		return -1;
	}

	protected int GetNextSplineTargetToPoint(Vec2 startPoint, Vec2 targetPoint, float range, int currentIndex, out Vec2 target)
	{
		SplineData sp = currentCommand.explicitePath;

		float tF1Param = 0f;

		int length = sp.GetVertebraCount();
		Vec2 spOffset = currentCommand.command.offset;
		SplineData.Vertebra lastNode = sp.GetVertebra(length - 1);

		currentIndex = sp.GetClosestNode((Vector3)startPoint);
		int targetIndex = sp.GetClosestNode((Vector3)targetPoint);
		// When the followed point is more than 30 m ahead along the spline, the unit just moves 15
		// m ahead on it instead.
		if (sp.GetVertebra(targetIndex).distance2D - sp.GetVertebra(currentIndex).distance2D > localPathRange)
		{ // Suboptimal
			return GetNextSplineTarget(startPoint, 15f, currentIndex, out target);
		}


		// We might want to increase path tolerance here

		target = MovementGroup.ProjectPointToRoute(targetPoint, (Vec2)lastNode.point, length,
			explicitePathPointRequester, ref currentIndex, ref tF1Param);

		if (currentIndex >= length)
		{ // "targetPoint" is way beyond spline length (max accuracy is ~=spline length)
			target = (Vec2)sp.GetVertebra(length - 1).point;
			return -1;
		}

		// Walks backward from the projected target until 'range' is covered, so the unit stops
		// that far behind the followed point along the spline.
		if (currentIndex > 1)
		{
			SplineData.Vertebra last = sp.GetVertebra(currentIndex);
			SplineData.Vertebra prev = sp.GetVertebra(currentIndex - 1);
			float baseDist = (last.distance2D * tF1Param) + (prev.distance * (1f - tF1Param));

			float prevDist = 0f;
			Vec2 prevPos = target;

			for (int i = currentIndex - 1; i >= 0; i--)
			{ // We need to retrace the portion of the spline behind us for correctly targeting for small ranges
				prev = sp.GetVertebra(i);

				if (RewindSplineNode(prev, spOffset, baseDist, range, ref prevDist, ref prevPos))
				{
					target = prevPos;
					return i;
				}
			}
		}

		return currentIndex;
	}

	private Vec2 GetGlobalSplinePoint(int idx)
	{
		return (Vec2)currentCommand.explicitePath.GetVertebra(idx).point;
	}

	#endregion

	#region LocalPath
	/// <summary>
	/// Returns false only when a new local path cannot be requested. If the latest maneuvers still
	/// belong to the current local route, the rest of that route is turned into maneuvers from
	/// their bypass node. In both cases the proxy is connected to the first newly added maneuver.
	/// </summary>
	private bool UpdateLocalPath(Vec2 from, Vec2 fromHeading, bool fromReverse, ProxyInfo attachProxy)
	{

		if (lastCollision.IsAvailable())
		{ // No local pathing if we are waiting for a collision to happen
			return true;
		}

		// The maneuver count after cleanup is the index the next new maneuver will take.
		int lastManeuverID = CleanupManuevers();

		if (maneuvers.Count > 0 && !localRouteCompleted && maneuvers[maneuvers.Count - 1].localRouteID == localRouteID)
		{ // We already generated a local path and can keep using it

			Vec2 tmpFrom = from;
			Vec2 tmpHeading = fromHeading;
			bool tmpReverse = fromReverse;
			int entryIdx = maneuvers[maneuvers.Count - 1].bypassNode;

			bool overrideMPlimit = maneuversDropped;

			if (GenerateManeuvers(tmpFrom, tmpHeading, tmpReverse, entryIdx, int.MaxValue, overrideMPlimit))
			{ // And it is valid
				SetupManeuverConnection(attachProxy, lastManeuverID);
				maneuversDropped = false;
				return true;
			}
		}

		// Need a new path
		bool result = RequestLocalPath(from, fromHeading, fromReverse, attachProxy, false);
		SetupManeuverConnection(attachProxy, lastManeuverID);
		return result;
	}

	/// <summary>
	/// Picks the next local target from the active source, marks nearby obstacles and pending
	/// evasion points in the block map, and starts an async path search whose result arrives in
	/// OnPathComplete. Spline-follow, animated and intro commands build their maneuvers directly
	/// instead.
	/// </summary>
	private bool RequestLocalPath(Vec2 from, Vec2 fromHeading, bool fromReverse, ProxyInfo attachProxy, bool evasion)
	{
		if (IsLocalRouteAtEnd())
			return false;

		// The retry countdown subtracts arriveSpeedThreshold on each call. Until it runs out, no
		// search is made and existing maneuvers keep driving the unit.
		if (nextRetryTime > 0f)
		{
			nextRetryTime -= arriveSpeedThreshold;
			return useManeuvers; // If false, we are still following maneuvers
		}

		profileRequestLocalPath.Begin();

		processedGlobalRouteIndex = currentGlobalRouteIndex;
		if (currentCommand.explicitePath != null)
		{ // Spline path or spline following type command
			if (currentCommand.command.IsSplineFollow())
			{ // Spline follow command
				GenerateSplineManeuvers();
				return true;
			}
			else if (currentCommand.command.IsFollowType())
			{ // Follow type command without a spline: force the spline to be used
				processedGlobalRouteIndex = GetNextSplineTargetToPoint(from, (Vec2)lastTargetPoint, lastTargetApproachRange, processedGlobalRouteIndex, out localTarget);
			}
			else
			{ // Explicit path outside of a formation
				processedGlobalRouteIndex = GetNextSplineTarget(from, localPathRange * 0.5f, processedGlobalRouteIndex, out localTarget);
			}
		}
		else
		{ // Ground path
			if (currentCommand.IsAnimatedMovement())
			{
				GenerateStraightManeuvers((Vec2)currentCommand.command.targetPoint, fromReverse);
				processedGlobalRouteIndex = -1;
				currentGlobalRouteIndex = -1;
				return true;
			}
			else if (currentCommand.command.HasIntro())
			{
				GenerateStraightManeuvers(currentCommand.command.offset, fromReverse);
				// The intro runs once: its forced flag is cleared, and the last straight maneuver
				// can own the completion callback.
				currentCommand.command.flags &= ~(CommandFlags.ForcedIntro);
				if (Utils.HasFlag<CommandFlags>(currentCommand.command.flags, CommandFlags.IntroCompletionDelegate) && maneuvers.Count > 0)
				{ // Mark last maneuver
					maneuvers[maneuvers.Count - 1].flags |= MovementFlags.CompletionOwner;
				}

				return true;
			}
			processedGlobalRouteIndex = GetNextRouteTarget(from, minLocalPathRange, localPathRange, processedGlobalRouteIndex, out localTarget); // Ground path
		}

		// A target farther than 36 m is pulled back to 30 m along the same direction.
		if ((localTarget - from).sqrMagnitude > localPathCullRangeSqr)
			localTarget = from + (localTarget - from).normalized * (localPathRange);

		Vec2 exit = from;
		// Mark dangerous areas:
		markedUnits.Clear();
		// Colliding units are not marked here; their evasion points are marked below. Overlapping
		// units are always marked. Others are skipped when ignored, driven dynamically, or beyond
		// 45 m plus both sizes plus 1 m (for example 52 m for two 3 m units).
		for (int i = 0, l = unit.proximity.proximityUnits.Count; i < l; i++)
		{
			ServerUnit other = unit.proximity.proximityUnits[i];
			if (other == lastCollision.unit || other == lastCollision.connectedUnit)
				continue;
			if (!overlappingUnits.Contains(other))
			{
				if (IgnoreEvasion(other, (Vec2)unit.ServerPosition))
					continue;
				if (other.currentDriver != null && other.currentDriver.IsDynamic())
					continue;
				Vec2 currPos = (Vec2)other.ServerPosition;
				Vec2 tempVect = currPos - exit;
				float distSqr = tempVect.sqrMagnitude;
				if (distSqr > Utils.Sqr(localPathMaxRange + unit.prototype.unitSize + other.prototype.unitSize + 1f))
					continue;
			}
			markedUnits.Add(other);
			MarkUnitToBlockmap(other);
		}

		ServerUnit evader = (lastCollision.unit == null || lastCollision.unit.currentDriver == null) ? null : lastCollision.unit.currentDriver.GetEvasionTarget(attachProxy.frameId);

		// Evasion is skipped while the collider is evading this unit, unless PreventCascadeEvasion
		// allows it after repeated collisions.
		bool evade = (lastCollision.evade && lastCollision.unit != null &&
			PreventCascadeEvasion(evader, lastCollision.ignoreCounter));
		Vec2 markedEvasionPoint = Vec2.zero;
		Vec2 markedConnectedEvasionPoint = Vec2.zero;
		float markedEPUSize = 0f;
		float markedCEUSize = 0f;
		if (evade)
		{
			markedEvasionPoint = lastCollision.evasionPoint;
			markedEPUSize = lastCollision.unit.prototype.unitSize;
			// Evasion points are marked Dynamic for the duration of the path request, then
			// unmarked right after it. The marks must be paired so the shared block map is left
			// unchanged.
			MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.MarkBlockmap(markedEvasionPoint, markedEPUSize, BlockMap.EBlockFlag.Dynamic);
			// The tow partner of the collider is marked at its own predicted point.
			if (lastCollision.connectedUnit != null)
			{
				markedConnectedEvasionPoint = lastCollision.connectedEvasionPoint;
				markedCEUSize = lastCollision.connectedUnit.prototype.unitSize;
				MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.MarkBlockmap(markedConnectedEvasionPoint, markedCEUSize, BlockMap.EBlockFlag.Dynamic);
			}
		}

		useManeuvers = (useManeuvers || maneuvers.Count > 0);
		pathGenerator.Reset();
		localRoute.Clear();
		localRouteID++;
		// Stored because OnPathComplete builds maneuvers from the start of the request, not from
		// where the unit is when the result arrives.
		lastLocalTarget = from;
		lastLocalHeading = fromHeading;
		lastReverse = fromReverse;
		BlockMap.EBlockFlag flag = currentCommand.command.blockOverride;
		// For an evasion path whose start fails the MapEdge check, RestrictAll is added to the
		// block flags.
		if (evasion && pathGenerator.RequestPositionWithFlags((Vector3)from, BlockMap.EBlockFlag.MapEdge) == false)
			flag = flag | BlockMap.EBlockFlag.RestrictAll; // We are already in trouble, do not attempt normal evasion path
		pathGenerator.RequestPath(new Vector3(from.x, 0f, from.z), new Vector3(localTarget.x, 0f, localTarget.z), flag, localPathMaxRange);

		// Each MarkUnitToBlockmap above is paired with an unmark here.
		for (int i = 0, l = markedUnits.Count; i < l; i++)
		{
			ServerUnit other = markedUnits[i];
			UnMarkUnitFromBlockmap(other);
		}

		if (evade)
		{
			MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.UnmarkBlockmap(markedEvasionPoint, markedEPUSize, BlockMap.EBlockFlag.Dynamic);
			// markedCEUSize is non-zero only when the connected evasion point was marked above.
			if (markedCEUSize > 0f)
				MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.UnmarkBlockmap(markedConnectedEvasionPoint, markedCEUSize, BlockMap.EBlockFlag.Dynamic);
		}

		profileRequestLocalPath.End();
		return true; // This is always (temporarily) true for the split move/attack state
	}

	#endregion

	#region Maneuver Generation
	private bool IsReplacableArrivalState(ArrivalState AS)
	{
		return AS == ArrivalState.Arrive || AS == ArrivalState.GiveUp;
	}

	/// <summary>
	/// Resets Arrive and GiveUp to FreeMoving on the current state, on every frame from buildCursor
	/// along next up to 'at', and on 'at'.
	/// </summary>
	private void ClearProxyArrival(ProxyInfo at)
	{
		if (IsReplacableArrivalState(currentState.proxyArriving))
		{
			currentState.proxyArriving = ArrivalState.FreeMoving;
		}
		for (DriverBase.ProxyInfo pi = buildCursor; pi != null; pi = pi.next)
		{
			if (pi == at)
			{
				if (pi.arriving != ArrivalState.FreeMoving)
					Debug.LogError("ClearProxyArrival found Arrive @ AT");
				break;
			}
			if (IsReplacableArrivalState(pi.arriving))
				pi.arriving = ArrivalState.FreeMoving;
		}
		at.arriving = ArrivalState.FreeMoving;
	}

	/// <summary>
	/// Registers a single SplinePath for the whole spline, directly and without AddManeuver's
	/// length check or route ID. The route indices go to -1 because nothing else remains.
	/// </summary>
	private void GenerateSplineManeuvers()
	{
		SplinePath path = new SplinePath((Vec2)unit.ServerPosition, currentCommand.explicitePath, currentCommand.phase, -1f);
		path.reverse = syncState.reverseProcessed;
		RegisterManeuver(path);
		localRouteCompleted = true;
		currentGlobalRouteIndex = -1;
		processedGlobalRouteIndex = -1;
		ResetUseManeuvers();
	}

	/// <summary>
	/// Builds an in-place turn toward 'to', then a straight line, both exempt from collision
	/// checks. The heading is flipped when exactly one of reverseProcessed and fromReverse is set.
	/// </summary>
	private void GenerateStraightManeuvers(Vec2 to, bool fromReverse)
	{
		Vec2 currentDir = Vec2.Rotate(Vec2.forward, this.unit.ServerYaw.degrees);

		bool reverse = false;

		if (syncState.reverseProcessed)
		{
			if (!fromReverse)
				currentDir *= -1f;
			reverse = true;
		}
		else if (fromReverse)
		{
			currentDir *= -1f;
		}

		// Initial zero move length
		Maneuver m0 = new InPlaceTurn((Vec2)unit.ServerPosition, currentDir, (to - (Vec2)unit.ServerPosition).normalized, TurnRadius, 0);
		m0.flags |= MovementFlags.NoCollision;
		AddManeuver(m0, reverse);

		// Linear move length
		Maneuver m1 = new Maneuver((Vec2)unit.ServerPosition, to, 0);
		m1.flags |= MovementFlags.NoCollision;
		AddManeuver(m1, reverse);

		localRouteCompleted = true;
		ResetUseManeuvers();
	}

	/// <summary>
	/// Rounds the corner at currPoint with the turn radius. The arc center lies R/cos(θ/2) along
	/// the bisector, and the tangent points lie sqrt(d²-R²) from the corner: for R 5 and 90°, d is
	/// 7.07 and the tangents are 5 m. A Drift is used instead when the previous point is closer
	/// than the tangent, when the arc would overshoot the next point, or when maxPriority is 0.
	/// </summary>
	private Maneuver BuildTurnManeuver(int bypassNode, int maxPriority, Vec2 prevPoint, Vec2 currPoint, Vec2 nextPoint)
	{
		Vec2 fromDir = (currPoint - prevPoint).normalized;
		Vec2 toDir = (nextPoint - currPoint).normalized;

		Angle maneuveringAngle = Angle.AngleBetween(fromDir, toDir);
		float recMoveLength = this.TurnRadius / Mathf.Cos(maneuveringAngle.radian * 0.5f);
		float recTLength = Mathf.Sqrt(recMoveLength * recMoveLength - (this.TurnRadius * this.TurnRadius)); // Here it goes T!
		Vec2 inDriftDir = (toDir - fromDir).normalized;
		inDriftDir.Normalize();
		Vec2 turnCenter = currPoint + inDriftDir * recMoveLength;
		Vec2 entryDriftStart = currPoint - fromDir * recTLength;
		Vec2 turnExitEnd = currPoint + toDir * recTLength;
		float entryDriftDist = Vec2.Dot(fromDir, entryDriftStart - prevPoint);
		float turnExitDist = Vec2.Dot(toDir, nextPoint - turnExitEnd);

		if (entryDriftDist < 0f)
		{ // Current yaw will miss prevNode
			return new Drift(prevPoint, currPoint, fromDir, toDir, TurnRadius, bypassNode);
		}
		else if (turnExitDist < 0f || maxPriority == 0)
		{
			return new Drift(entryDriftStart, currPoint, fromDir, toDir, TurnRadius, bypassNode);
		}
		else
		{
			return new Turn(entryDriftStart, turnExitEnd, turnCenter, maneuveringAngle.radian, TurnRadius, bypassNode);
		}
	}

	/// <summary>
	/// Returns true only when a short reversing InverseDrift was added. This happens for a ground
	/// unit turning over 90 degrees with the next point under 5 m away. Otherwise it falls through
	/// to InsertTurnToManeuver.
	/// </summary>
	private bool InsertCompositeTurnToManeuver(int bypassNode, int maxPriority, Vec2 point, Vec2 nextPoint, Vec2 followPoint, Vec2 currentDir,
		Vec2 targetDir, bool storeReverse, float space, ref Vec2 exit, ref bool validManeuvers, ref bool turned, bool inverse = false)
	{ // Determines turn type from maneuver space parameters and sets relevant flags on references for looping purposes
		Angle phi = Angle.AngleBetween(currentDir, targetDir);
		if (Angle.Abs(phi).degrees < turnThreshold)
			return false;
		if (prototype.locomotion != LocomotionType.Air && Mathf.Abs(phi.degrees) > reverseAngleThreshold)
		{ // Reverse direction needed
			if ((nextPoint - point).sqrMagnitude < reverseRangeThresholdSqr)
			{ // We need to reverse to make a sharp turn.
				// We assume maintaining speed is a better estimation than just adjusting range to allow an internal tangent line
				// to pass.
				Vec2 outDir = followPoint - nextPoint;
				InverseDrift man = new InverseDrift(point, nextPoint, currentDir, outDir.normalized, TurnRadius, bypassNode + 1);
				exit = man.exitPoint;
				validManeuvers = AddManeuver(man, storeReverse);
				return true;
			}
		}

		// Proceed with normal turn
		InsertTurnToManeuver(bypassNode, maxPriority, point, nextPoint, currentDir, targetDir, storeReverse, space, ref exit,
			ref validManeuvers, ref turned, inverse);
		return false;
	}

	/// <summary>
	/// Aligns currentDir to targetDir before the next leg. Priority cap 0 gives an in-place turn.
	/// Otherwise two tangent arcs of radius R are used, swapping turn centers at their midpoint,
	/// preceded by an in-place pre-turn when the turn is over 80 degrees and the proxy can
	/// decelerate. If the arcs need more forward distance than 'space', one in-place turn from the
	/// original point is used instead.
	/// </summary>
	private void InsertTurnToManeuver(int bypassNode, int maxPriority, Vec2 point, Vec2 nextPoint, Vec2 currentDir,
		Vec2 targetDir, bool storeReverse, float space, ref Vec2 exit, ref bool validManeuvers, ref bool turned, bool inverse = false)
	{
		exit = point;

		Angle phi = Angle.AngleBetween(currentDir, targetDir);
		float turnSign = Mathf.Sign(phi.degrees);

		if (Angle.Abs(phi).degrees < turnThreshold)
			return;

		InPlaceTurn preTurn = null;
		if (maxPriority == 0)
		{
			preTurn = new InPlaceTurn(point, currentDir, targetDir, TurnRadius, bypassNode);
			exit = preTurn.exitPoint;
			validManeuvers = AddManeuver(preTurn, storeReverse);
			return;
		}

		Vec2 originDir = currentDir;
		Vec2 targetOriginDir = targetDir;
		Vec2 originPoint = point;

		float maxTurnAngle = (CanProxyDecelerate()) ? turnMax : 360;
		if (Mathf.Abs(phi.degrees) > maxTurnAngle)
		{
			Vec2 limitedTurnDir = Vec2.Rotate(targetDir, turnSign * maxTurnAngle);
			preTurn = new InPlaceTurn(point, currentDir, limitedTurnDir, TurnRadius, bypassNode);
			currentDir = limitedTurnDir;
			point = preTurn.exitPoint;
			targetDir = (nextPoint - point).normalized; // We need to update target direction
			phi = Angle.AngleBetween(currentDir, targetDir);
		}

		Vec2 turnCenter = point + Vec2.Perpendicular(currentDir, turnSign) * TurnRadius;

		float sa = Angle.Sin(Angle.Abs(phi));
		float ca = Angle.Cos(Angle.Abs(phi));

		// The forward distance the two arcs need. At 90 degrees, sin is 1 and cos is 0, so drift =
		// R(1 + sqrt(3)) = 2.73R, or 13.7 m for R 5.
		float drift = TurnRadius * (sa + Mathf.Sqrt(sa * sa - 2f * (ca - 1f)));

		if (Mathf.Abs(drift) > space)
		{
			preTurn = new InPlaceTurn(originPoint, originDir, targetOriginDir, TurnRadius, bypassNode);
			exit = preTurn.exitPoint;
			validManeuvers = AddManeuver(preTurn, storeReverse);
			return;
		}
		else if (preTurn != null)
		{
			validManeuvers = AddManeuver(preTurn, storeReverse);
		}

		Vec2 turnEnd = point + targetDir * drift + Vec2.Perpendicular(targetDir, -turnSign) * TurnRadius;
		Vec2 intermediatePoint = (turnCenter + turnEnd) * 0.5f;
		Vec2 intermediateExit = point + targetDir * drift;
		Angle toIntermediate = Angle.AngleBetween(point - turnCenter, intermediatePoint - turnCenter);

		float toInterRadians;
		// The angle to the midpoint is wrapped to the turn's sign. Turns beyond 90 degrees add a
		// full revolution.
		if (toIntermediate.degrees * turnSign < 0f)
		{
			toIntermediate = Angle.FromDegrees((toIntermediate.degrees > 0f) ? toIntermediate.degrees - 360 : toIntermediate.degrees + 360);
			if (Mathf.Abs(phi.degrees) > reverseAngleThreshold)
				toInterRadians = toIntermediate.radian + turnSign * 2 * Mathf.PI;
			else
				toInterRadians = toIntermediate.radian;
		}
		else
		{
			toInterRadians = toIntermediate.radian;
		}
		if (inverse)
		{
			// 'inverse' builds the arcs in reverse order with negated angles. Linking makes a
			// rollback of the second arc treat frames on the first arc as part of it.
			Turn outTurn = new Turn(intermediateExit, intermediatePoint, turnEnd, -(phi - toIntermediate).radian, TurnRadius, bypassNode);
			Turn inTurn = new Turn(intermediatePoint, point, turnCenter, -toInterRadians, TurnRadius, bypassNode);
			if (AddManeuver(outTurn, storeReverse))
			{
				validManeuvers = true;
				inTurn.LinkManeuver(outTurn);
			}
			if (AddManeuver(inTurn, storeReverse))
				validManeuvers = true;
			turned = validManeuvers;
		}
		else
		{
			Turn inTurn = new Turn(point, intermediatePoint, turnCenter, toInterRadians, TurnRadius, bypassNode);
			Turn outTurn = new Turn(intermediatePoint, intermediateExit, turnEnd, (phi - toIntermediate).radian, TurnRadius, bypassNode);
			if (AddManeuver(inTurn, storeReverse))
			{
				validManeuvers = true;
				outTurn.LinkManeuver(inTurn);
			}
			if (AddManeuver(outTurn, storeReverse))
				validManeuvers = true;
			turned = validManeuvers;
		}
		
		exit = intermediateExit;
	}

	/// <summary>
	/// Turns localRoute into maneuvers. Starting at node 1, or after entryIndex when continuing, it
	/// optionally aligns the heading first. Each corner gets a straight lead-in and a turn, and
	/// generation stops after the first turn with priority above 0; the rest comes later through
	/// UpdateLocalPath. Then come a final straight segment and an alignment turn at the route end.
	/// Returns whether any maneuver was added, and drives the retry escalation when none was.
	/// </summary>
	protected bool GenerateManeuvers(Vec2 from, Vec2 fromHeading, bool fromReverse, int entryIndex, int maxPriority = int.MaxValue, bool forceAlign= false)
	{
		
		Vec2 currentPoint = from;
		Vec2 currentDir = fromHeading;
		bool validManeuvers = false;
		// Air units get priority 0 for alignment, so they always turn in place.
		int validMP = (prototype.locomotion == LocomotionType.Air) ? 0 : maxPriority;

		if (localRoute.Count >= 2)
		{
			nextRetryTime = 0f;
			
			Vec2 finalDest = localRoute[localRoute.Count - 1];
			int lastIndex = localRoute.Count - 1;

			// Corners need three nodes after the entry. With entryIndex -1 and route [A,B,C,D],
			// the first corner is at B, its exit leg points to C, and D stays the final
			// destination.
			int firstManeuverNode = (entryIndex < 0) ? 1 : entryIndex + 1;
			int firstTurnableManeuverNode = (entryIndex < 0) ? 3 : entryIndex + 3;
			bool nullStarted = false;
			Vec2 next = localRoute[localRoute.Count - 1];

			bool storeReverse = false;
			if (syncState.reverseProcessed)
			{
				if (!fromReverse)
					currentDir *= -1f;
				storeReverse = true;
			}
			else if (fromReverse)
			{
				currentDir *= -1f;
			}

			if (firstManeuverNode < localRoute.Count)
			{
				next = localRoute[firstManeuverNode];

				// With at least three nodes, corners are rounded. Otherwise a straight line to the
				// final point is used.
				if (localRoute.Count >= firstTurnableManeuverNode &&
					lastIndex > 0)
				{
					int turnPoint = firstManeuverNode + 1;
					Vec2 turnPointPos;
					if (turnPoint < lastIndex)
						turnPointPos = localRoute[turnPoint];
					else
						turnPointPos = finalDest;

					bool repeat = true;

					// The unit is aligned before its first leg only on a fresh route or when
					// forceAlign is set.
					if (entryIndex == -1 || forceAlign)
					{ // We force alignment only on first node or on command, NEVER for repeatition paths
						bool turned = false;
						bool validInsert = InsertCompositeTurnToManeuver(0, validMP, currentPoint, next, turnPointPos, currentDir,
							(next - currentPoint).normalized, storeReverse, (next - currentPoint).magnitude, ref currentPoint, ref validManeuvers, ref turned);

						if (turned)
						{
							if (validManeuvers)
								retryCounter = 0;
							return validManeuvers;
						}
						if (validInsert)
						{
							firstManeuverNode = turnPoint;
							next = turnPointPos;
							turnPoint++;
							if (turnPoint < lastIndex)
							{ // Next route point is valid
								turnPointPos = localRoute[turnPoint];
							}
							else if (turnPoint == lastIndex)
							{
								turnPointPos = finalDest;
							}
							else
							{ // Next route point is not valid, we require a Null trajectory to turn at the last node
								repeat = false;
							}
						}
					}

					// Later corners continue from the exit heading of the last maneuver added.
					if (validManeuvers && maneuvers.Count > 0)
					{
						maneuvers[maneuvers.Count - 1].GetExitDir(ref currentDir);
					}

					while (repeat)
					{
						Maneuver m = BuildTurnManeuver(firstManeuverNode, maxPriority, currentPoint, next, turnPointPos);

						// Null move component if needed
						Maneuver m0 = new Maneuver(currentPoint, m.entryPoint, firstManeuverNode - 1);
						// Straight segment from the current point to the corner maneuver's entry.
						// AddManeuver drops it when its length is zero.
						if (AddManeuver(m0, storeReverse))
							validManeuvers = true;

						if (AddManeuver(m, storeReverse))
						{
							validManeuvers = true;
							if (m.priority > 0)
							{
								retryCounter = 0;
								return true;
							}
						}
						currentPoint = m.exitPoint;
						m.GetExitDir(ref currentDir);

						firstManeuverNode = turnPoint;
						next = turnPointPos;
						turnPoint++;
						if (turnPoint < lastIndex)
						{ // Next route point is valid
							turnPointPos = localRoute[turnPoint];
						}
						else if (turnPoint == lastIndex)
						{
							turnPointPos = finalDest;
						}
						else
						{ // Next route point is not valid, we require a Null trajectory to turn at the last node
							break;
						}
					}
					// Marks that a final straight segment is still needed after the corner loop.
					nullStarted = maneuvers.Count > 0;
				}
				else
				{ // There is a set of points but we can't do any fancy turns

					// Final straight line only when the destination is farther than about 3 mm.
					if ((finalDest - currentPoint).sqrMagnitude > localPathValidThresholdSqr)
					{
						next = finalDest;

						if (entryIndex == -1 || forceAlign)
						{ // We force alignment only on first node or on command, NEVER for repeatition paths
							bool turned = false;
							InsertTurnToManeuver(0, validMP, currentPoint, next, currentDir,
								(next - currentPoint).normalized, storeReverse, (next - currentPoint).magnitude, ref currentPoint, ref validManeuvers, ref turned);

							if (turned)
							{
								if (validManeuvers)
									retryCounter = 0;
								return validManeuvers;
							}
						}

						if (validManeuvers && maneuvers.Count > 0)
						{
							maneuvers[maneuvers.Count - 1].GetExitDir(ref currentDir);
						}
						next = finalDest;
						nullStarted = true;
					}
				}
			}

			// End of route insertion points (or actual end of route)
			localRouteCompleted = true;

			// Final straight segment to the last node. Its bypass index is the last corner's node,
			// so reuse continues after it.
			Maneuver m1 = null;
			if (nullStarted)
			{ // Null move component
				m1 = new Maneuver(currentPoint, next, firstManeuverNode);
				if (AddManeuver(m1, storeReverse))
					validManeuvers = true;
				currentPoint = m1.exitPoint;
				next = finalDest;
				m1.GetExitDir(ref currentDir);
			}

			// Alignment at the end happens only when the route is finished. Facing depends on the
			// command: the given direction, toward the target unit (away from it for tow requests,
			// so the hook faces it), or toward an attack point. The direction is flipped when the
			// order is reversing.
			if (currentCommand.command.IncludesAlignment() && IsLocalRouteAtEnd())
			{
				Vec2 alignDir = Vec2.Rotate(Vec2.forward, currentCommand.command.direction);
				
				if (currentCommand.command.IsForcedDirection())
				{
					alignDir = Angle.FromDegrees(currentCommand.command.direction).ToDir();
				}
				else if (currentCommand.command.targetUnit != null)
				{
					if (currentCommand.command.IsTowRequestType())
					{ // Get the opposite of "in order to offset hook + hook to unit" to get "hook to haul source"
						alignDir = currentPoint - (Vec2)currentCommand.command.targetUnit.ServerPosition;
					}
					else
					{
						alignDir = (Vec2)currentCommand.command.targetUnit.ServerPosition - currentPoint;
					}
					alignDir.Normalize();
				}
				else if (currentCommand.command.IsAttackingPoint())
				{
					alignDir = (Vec2)currentCommand.command.targetPoint - currentPoint;
					alignDir.Normalize();
				}
				
				if (syncState.reverseProcessed)
					alignDir *= -1;
				InPlaceTurn m2 = new InPlaceTurn(currentPoint, currentDir, alignDir, TurnRadius, firstManeuverNode);

				currentPoint = m2.exitPoint;

				if (AddManeuver(m2, storeReverse))
					validManeuvers = true;
			}

		}

		// Any maneuver, or reaching the route end, clears the retry counter.
		if (validManeuvers || localRouteCompleted)
		{
			retryCounter = 0;

		}
		else
		{ // This is the default error state in this method.  Must allow attempts to recover from bad thing happening.
			// Escalation by retry count. A human player's unit gives up at 10. From 5, group units
			// drop the group path, and others wait 3 time units (dropping it too when the path was
			// lost). From 2, a human player's group units drop the group path at once. Below that,
			// retry after 1.
			bool player = MonoBehaviourSingleton<GameLogic>.instance.IsHuman(unit.state.player);
			bool fromGroup = currentCommand != null && currentCommand.groupPath != null;
			bool pathLost = currentCommand != null && currentCommand.pathLost;

			if (retryCounter >= emergencyRetryCount && player)
			{
				nextRetryTime = 0f;
				retryCounter = 0;
				GiveUp();
			}
			else if (retryCounter >= normalRetryCount)
			{
				if (fromGroup)
				{
					RevertGroupPath();
					nextRetryTime = 0f;
				}
				else
				{
					if (pathLost) // If it's not a player we aren't interested in the quality of the rebuilt path.
						RevertGroupPath(); 
					nextRetryTime = fallbackRetryInterval;
				}

				retryCounter++;
			}
			else if (retryCounter >= initialRetryCount && player && fromGroup)
			{ // The very first wave of attempts do not go to full new path.
				RevertGroupPath();
				retryCounter++;
				nextRetryTime = 0f;
			}
			else
			{
				retryCounter++;
				nextRetryTime = retryInterval;
			}
		}
		return validManeuvers;
	}

	/// <summary>
	/// Drops the global route and makes the next UpdateGlobalPath ignore the group path, so the
	/// unit pathfinds alone.
	/// </summary>
	private void RevertGroupPath()
	{ // Revert to non-group movement
		ResetGlobalPath();
		currentCommand.ignoreGroupPath = true;
		currentCommand.pathLost = false;
		currentCommand.pathReconnectIdx = 0;
	}

	/// <summary>
	/// Zero-length maneuvers, such as an in-place turn by 0 degrees, are rejected and reported as
	/// not added.
	/// </summary>
	protected bool AddManeuver(Maneuver man, bool reverse)
	{
		if (man.length > 0f)
		{
			man.localRouteID = localRouteID;
			man.reverse = reverse;
			RegisterManeuver(man);
			return true;
		}
		return false;
	}

	private void RegisterManeuver(Maneuver man)
	{
		man.maneuverID = nextManeuverID;
		nextManeuverID++;
		maneuvers.Add(man);
	}

	/// <summary>
	/// Removes every maneuver older than the one under followCursor and shifts the maneuver index
	/// of each frame from followCursor on by the removed count. IDs [4,5,6,7] with keepID 6 become
	/// [6,7], and an index of 2 becomes 0. A followCursor maneuverID of -1 removes nothing. Returns
	/// the remaining count.
	/// </summary>
	private int CleanupManuevers()
	{
		int keepID = followCursor.maneuverID;
		int preserveCount = 0;

		for (int i = maneuvers.Count - 1; i >= 0; i--)
		{
			if (maneuvers[i].maneuverID < keepID)
			{
				maneuvers.RemoveRange(0, i + 1);
				preserveCount = i + 1;
				break;
			}
		}

		if (preserveCount > 0)
		{
			for (ProxyInfo pi = followCursor; pi != null; pi = pi.next)
			{
				pi.maneuverIndex -= preserveCount;
			}
		}

		return maneuvers.Count;
	}

	#endregion

	#region Obstacle Avoidance

	/// <summary>
	/// Frames on a NoCollision maneuver, with no command, or under a spline-follow command skip
	/// collision detection.
	/// </summary>
	private bool NonColliding(ProxyInfo pi)
	{ // This is a specific pathfinding type, we need to create a new driver with
		// its own facilities to do this smoothly.
		if (pi.maneuverIndex < maneuvers.Count && maneuvers[pi.maneuverIndex].CheckMovementFlags(0f, MovementFlags.NoCollision))
		{
			return true;
		}
		if (currentCommand == null || currentCommand.command == null)
		{
			return true;
		}
		return currentCommand.command.IsSplineFollow();
	}

	/// <summary>
	/// Tops the prediction up to 45 frames past followCursor, one frame at a time. Each frame
	/// copies the previous one, pulls in maneuvers when they run out, updates speed, steps the
	/// maneuvers and checks collisions. The earliest collision found causes a rollback and braking
	/// setup. Returns true when a maneuver rollback needs a second refresh in the same tick.
	/// </summary>
	private bool RefreshPrediction()
	{
		// Creates a new set of prediction frames

		profileRefreshPrediction.Begin();

		bool rebuildPath = false;

		int n = 0; // Actual new predictions

		ProxyInfo traceCursor = buildCursor; // Loop cursor

		int lastFrame = MonoBehaviourSingleton<GameLogic>.instance.frameCount;

		int predictionCount = GetPredictionCount();
		n = Mathf.Max(predictionFrames - predictionCount, 0);

		// With an empty prediction the base frame is raised to the current frame, so new frames
		// are not built in the past.
		if (buildCursor == followCursor && buildCursor.frameId < lastFrame)
			buildCursor.frameId = lastFrame;

		CollisionInfo testingCI = new CollisionInfo();

		while (n > 0)
		{ // Predictions calculated one by one
			ProxyInfo newProxy = GetNextBlankPrediction(traceCursor);
			newProxy.CopyFrom(traceCursor);

			// While a collision is pending, frames after the stop point (or past the maneuvers)
			// hold position. At evaluationFrame the collider is re-checked, and waiting continues
			// until evasionFrame. Then an evasion path is requested from the collider's predicted
			// position. Evaluation and unit evasion wait until the prediction reaches the current
			// frame.
			if (lastCollision.IsAvailable())
			{ // Module operating in a pause or evade mode
				if (newProxy.frameId >= lastCollision.stopFrame || newProxy.maneuverIndex >= maneuvers.Count)
				{ // No need to snap the unit freeze position to waypoints obviously
					if (newProxy.frameId < lastCollision.evaluationFrame)
					{ // We are still in paused mode
						traceCursor = newProxy;
						n--;
						continue;
					}
					if (lastCollision.evaluationFrame >= 0) // Allow temporal override from static objects
					{
						if (newProxy.frameId >= lastFrame)
						{ // Now we can evaluate the condition of collider
							EvaluateCollision(ref lastCollision);
							lastCollision.evaluationFrame = -1;
						}
						else
						{ // We wait until we achieve last frame or we can not evaluate collider yet
							break; // ->
						}
					}


					if (newProxy.frameId < lastCollision.evasionFrame)
					{ // We are still in evation mode
						traceCursor = newProxy;
						n--;
						continue;
					}
					else
					{ // We can now compute the evasion path
						if (newProxy.frameId < lastFrame && lastCollision.unit != null)
						{ // We wait until we achieve last frame
							break; // ->
						}

						if (lastCollision.unit != null && lastCollision.unit.currentDriver != null)
						{
							ProxyInfo entryPI = lastCollision.unit.currentDriver.GetPredictionInfo(lastCollision.evasionFrame);
							if (entryPI != null)
							{
								FillEvasionPoints(entryPI.position, lastCollision.unit, entryPI.frameId, ref lastCollision);
							}
						}
						RequestEvasionPath(newProxy, lastCollision.evasionFrame, lastCollision.maneuverInfo);
						// No rebuild
					}
				}
			}

			// Out of maneuvers: request more. Failure means the route has ended, so only the speed
			// and arrival state are settled before prediction stops here.
			if (newProxy.maneuverIndex >= maneuvers.Count)
			{
				if (!UpdateLocalPath(newProxy.position, newProxy.orientation.ToDir(), newProxy.reverse, newProxy))
				{
					float step = UpdateProxySpeed(arriveSpeedThreshold, traceCursor, newProxy);

					ValidateArrive(step, newProxy);

					buildCursor = traceCursor;

					profileRefreshPrediction.End();
					return false;
				}
			}

			if (newProxy.maneuverIndex < maneuvers.Count)
				newProxy.reverse = maneuvers[newProxy.maneuverIndex].reverse;

			float maxSpeed = UpdateProxySpeed(arriveSpeedThreshold, traceCursor, newProxy);

			// True means a completion-owning maneuver ended on a frame that is not followCursor.
			// Prediction stops so the callback fires when followCursor gets there.
			if (ProcessStep(maxSpeed, traceCursor, newProxy))
			{ // We are being unit towed
				break;
			}

			traceCursor = newProxy;
			n--;
			// The last frame is not left inside a turn with priority above 0. One more frame is
			// added while the proxy is still moving.
			if (n == 0 && traceCursor.IsMoving() && traceCursor.maneuverIndex < maneuvers.Count && maneuvers[traceCursor.maneuverIndex].priority > 0)
			{ // Since we don't want to stop on a null manuever
				n = 1; // Pathing in progress, keep moving
			}


			testingCI.Reset();
			if (DetectCollisions(newProxy, newProxy.frameId, newProxy.maneuverIndex, true, ref testingCI))
			{
				// Only the earliest collision is stored. The speed at that frame sets the braking
				// rate in UpdateProxySpeed.
				if (lastCollision.collisionFrame <= 0 || testingCI.collisionFrame < lastCollision.collisionFrame)
				{ // We store the earlier collision only
					CollisionInfo.Update(testingCI, ref lastCollision);
					lastCollision.collisionSpeed = newProxy.proxySpeed;
				}
				break;
			}
		}
		if (lastCollision.NeedsProcessing())
		{
			// A collision inside a turn rolls back to before that whole maneuver and requests a
			// rebuild. If no frame before it exists, the collision falls back to a new local route
			// with a lower priority cap. Otherwise the prediction rolls back to the prevention
			// frame.
			if (lastCollision.maneuverIdx >= 0)
			{
				lastCollision.maneuverInfo = maneuvers[lastCollision.maneuverIdx];
				if (RollBackManeuver(lastCollision.maneuverInfo, traceCursor))
				{ // Roll back to last point of non-colliding maneuver and wait some frames
					lastCollision.evasionFrame = buildCursor.frameId;
					rebuildPath = true;
				}
				else
				{ // We cannot roll back to last maneuver point, evade current route
					Debug.LogWarning(unit.name + " is unable to roll back >0 maneuver! Reverting to new local route!");
					lastCollision.maneuverIdx = -1;
					lastCollision.maxManeuverPriority = lastCollision.maneuverInfo.priority - 1;
					lastCollision.maneuverInfo = null;
				}
			}
			else
			{
				RollBackPredictionToFrame(lastCollision.collisionPreventionFrame, traceCursor);
			}
			RewindRouteEnd();
			lastCollision.processed = true;
			if (!rebuildPath)
			{
				// Braking aims to stop 3 frames before impact. For a collision at frame 120 with
				// prediction ending at 110, stopFrame is 117 and decelerationFrames is 7. A stop
				// frame already passed means no braking phase.
				int currentFrame = buildCursor.frameId;
				lastCollision.stopFrame = lastCollision.collisionFrame - minimumPauseFrames;
				int decelFrames = lastCollision.stopFrame - currentFrame;
				if (decelFrames > 0)
				{
					lastCollision.decelerationFrames = decelFrames;
				}
				else
				{
					lastCollision.stopFrame = -1;
				}
			}
			else
			{
				lastCollision.decelerationFrames = 0;
				lastCollision.stopFrame = -1;
			}
		}
		else
		{
			// No new collision: all traced frames become part of the prediction.
			buildCursor = traceCursor;
		}

		profileRefreshPrediction.End();

		return rebuildPath;
	}

	/// <summary>
	/// Replans at the evasion frame. If the colliding maneuver belongs to the current local route,
	/// maneuvers are rebuilt from the node before it with a priority cap one lower, giving in-place
	/// turns and drifts. Otherwise a fresh local path is searched with the evasion points marked.
	/// The collision is then cleared and the proxy connected to the new maneuvers.
	/// </summary>
	private void RequestEvasionPath(ProxyInfo at, int evasionFrame, Maneuver man)
	{ // Reuse available path?
		int entryIdx = -1;
		int prio = int.MaxValue;
		bool reuseManeuvers = false;
		if (man != null && man.localRouteID == localRouteID && man.bypassNode < localRoute.Count && localRoute.Count > 0)
		{
			entryIdx = man.bypassNode - 1;
			prio = man.priority - 1;
			reuseManeuvers = true;
		}

		int connectionMID = CleanupManuevers();

		if (reuseManeuvers)
		{
			GenerateManeuvers(at.position, at.orientation.ToDir(), at.reverse, entryIdx, prio); // Using bypass index and evasive maneuvers we already had
		}
		else
		{
			RequestLocalPath(at.position, at.orientation.ToDir(), at.reverse, at, true); // Using a repath from the destination with obstacles
		}

		lastCollision.Reset();
		at.frameId = evasionFrame;

		SetupManeuverConnection(at, connectionMID);
	}

	/// <summary>
	/// An index outside the list gives maneuverID -1.
	/// </summary>
	private void SetupManeuverConnection(ProxyInfo at, int connectionIdx)
	{
		at.maneuverIndex = connectionIdx;
		at.maneuverID = (connectionIdx >= 0 && connectionIdx < maneuvers.Count) ? maneuvers[connectionIdx].maneuverID : -1;
		at.maneuverParam = 0f;
	}

	/// <summary>
	/// Fills nfo with the first collision at this frame and returns whether one was found.
	/// Predicted frames on a turn maneuver whose position fails the block map check count as a
	/// static collision. Otherwise nearby ground units are checked against their predicted
	/// positions. Stopped proxies never collide.
	/// </summary>
	private bool DetectCollisions(ProxyInfo pi, int frameId, int maneuverIdx, bool predict, ref CollisionInfo nfo)
	{
		if (NonColliding(pi))
			return false;

		profileDetectCollisions.Begin();

		nfo.staticObject = false;
		nfo.evade = false;
		// Unit grid supports 1..7 meters for worst case scenario
		
		if (pi.proxyVelocity.sqrMagnitude == 0f)
		{ // If we are stopped we are not interested in collisions
			profileDetectCollisions.End();
			return false;
		}

		// Check the immediate cell for obstructions
		if (predict)
		{
			if (maneuverIdx >= 0 && maneuverIdx < maneuvers.Count && maneuvers[maneuverIdx].priority > 0 && !pathGenerator.RequestPosition((Vector3)pi.position, currentCommand.command.blockOverride))
			{
				nfo.unit = null;
				nfo.staticObject = true;
				nfo.collisionFrame = frameId;
				nfo.collisionPreventionFrame = frameId;
				nfo.maneuverIdx = maneuverIdx;
				nfo.evade = true;
				nfo.point = pi.position;
				FillEvasionPoints(nfo.point, null, 0, ref nfo);
				nfo.evaluationFrame = -1;
				nfo.evasionFrame = nfo.collisionPreventionFrame;
				profileDetectCollisions.End();
				return true;
			}
		}

		// The search radius is this unit's radius plus that of a 7 m unit, plus 17.5 m when
		// predicting.
		Vec2 gridPos = SnapToBlock(pi.position, unit.prototype.unitSize);
		float gridSize = SizeToCollisionRadius(unit.prototype.unitSize); // Size of the grid cell
		// Size of the grid cells interested in
		float circleDetectSize = gridSize + SizeToCollisionRadius(MaximumUnitSize);
		if (predict)
			circleDetectSize += MaximumGroundUnitDistance;


		// Loop the potentially interested cells
		UnitGrid.Enumerator it = MonoBehaviourSingleton<GameLogic>.instance.unitGrid.GetUnitsInAround(gridPos, circleDetectSize);

		while (it.MoveNext())
		{
			ServerUnit other = it.unit;
			// Find if any unit occupying those cells
			if (other == null)
				continue;
			if (other == unit) // Ignoring self
				continue;
			if (overlappingUnits.Contains(other))
				continue;

			if (other.currentDriver != null && other.currentDriver.prototype.locomotion == LocomotionType.Air)
				continue;
				


			Vec2 evaluationPoint;
			Vec2 evaluationVelocity;
			int evaluationFrame;
			ServerUnit realOther = EvaluateCollider(other, frameId, predict, out evaluationPoint, out evaluationVelocity, out evaluationFrame);

			if (PreFilterCollision(gridPos, gridSize, evaluationPoint, other))
			{
				continue;
			}

			// Do the dot product to filter out the useless calculations
			Vec2 distDir = evaluationPoint - pi.position;
			distDir.Normalize();

			float dotMidSpeed = Vec2.Dot(pi.proxyVelocity, distDir);

			// Units behind the direction of travel are ignored.
			if (dotMidSpeed < 0f)
				continue;

			nfo.entryPosition = pi.position;
			nfo.entryVelocity = pi.proxyVelocity;
			nfo.collisionFrame = frameId;
			nfo.evaluationFrame = frameId + minimumPauseFrames;
			nfo.evasionFrame = frameId + minimumPauseFrames;
			nfo.evade = true;
			nfo.unit = other;
			bool evasionFrameSet = true;

			// The collider is evading this unit, so no re-evaluation is made and evasion waits 12
			// frames.
			if (realOther == unit)
			{ // Cascade evasion "Evading bogie return"
				nfo.evaluationFrame = -1;
				nfo.evasionFrame = frameId + predictionPauseFramesDesync;
				evasionFrameSet = false;
			}

			// Rollback goes 15 frames back, or to the collision frame itself inside a turn, which
			// is rolled back as a whole maneuver.
			nfo.collisionPreventionFrame = frameId - collisionRollbackFrames;

			nfo.point = evaluationPoint;
			FillEvasionPoints(nfo.point, other, evaluationFrame, ref nfo);

			if (predict && maneuverIdx >= 0 && maneuverIdx < maneuvers.Count && maneuvers[maneuverIdx].priority > 0)
			{
				nfo.maneuverIdx = maneuverIdx;
				nfo.collisionPreventionFrame = frameId;
				nfo.evaluationFrame = -1;
			}
			if (evasionFrameSet)
			{
				evasionTarget = nfo.unit;
				evasionFrame = frameId;
			}
			break;
		}

		profileDetectCollisions.End();
		return nfo.IsAvailable();
	}

	/// <summary>
	/// Sets the evasion point. When the collider tows or is towed, its partner is stored with its
	/// predicted position at frameId, or its current position if no prediction exists.
	/// </summary>
	private void FillEvasionPoints(Vec2 point, ServerUnit collider, int frameId, ref CollisionInfo nfo)
	{
		nfo.evasionPoint = point;
		nfo.connectedUnit = null;

		if (collider == null || (collider.state.slaveUnit == null && collider.state.masterUnit == null))
		{
			return;
		}

		ServerUnit masterOrSlave = (collider.state.slaveUnit == null) ? collider.state.masterUnit : collider.state.slaveUnit;
		DriverBase driver = masterOrSlave.currentDriver;

		if (driver == null)
		{
			return;
		}

		nfo.connectedUnit = masterOrSlave;
		nfo.connectedEvasionPoint = (Vec2)masterOrSlave.ServerPosition;
		ProxyInfo pi = driver.GetPredictionInfo(frameId);
		if (pi != null)
		{
			nfo.connectedEvasionPoint = pi.position;
		}
	}

	/// <summary>
	/// Gives the collider's position and velocity at frameId, using its prediction when predicting
	/// and it is dynamic. Returns the unit it is evading, or null without a driver.
	/// </summary>
	private ServerUnit EvaluateCollider(ServerUnit other, int frameId, bool predict, out Vec2 otherCurrPos, out Vec2 otherVelocity, out int otherFrame)
	{ // Evaluates a real idea of velocity of the collider at given time
		otherCurrPos = (Vec2)other.ServerPosition;
		otherVelocity = Vec2.zero;
		otherFrame = MonoBehaviourSingleton<GameLogic>.instance.frameCount;
		ProxyInfo otherPI = null;
		if (other.currentDriver != null)
		{
			if (predict && other.currentDriver.IsDynamic())
			{
				otherVelocity = other.currentDriver.currentState.driverProxy.heading * other.currentDriver.currentState.driverProxy.speed;
				otherPI = other.currentDriver.GetPredictionInfo(frameId);
				if (otherPI != null)
				{
					otherCurrPos = otherPI.position;
					otherVelocity = otherPI.proxyVelocity;
					otherFrame = otherPI.frameId;
				}
			}
			return other.currentDriver.GetEvasionTarget(frameId);
		}
		return null;
	}

	/// <summary>
	/// Re-checks a pending collision at its evaluation frame. No closing speed drops it. For ground
	/// units, a collider moving away only waits. Otherwise evasion follows after 2 frames, or 7
	/// while the collider is evading this unit. With own velocity (5,0) and the collider ahead at
	/// (-3,0), closing speed is 8, so evasion follows.
	/// </summary>
	private void EvaluateCollision(ref CollisionInfo nfo)
	{
		if (nfo.unit == null)
			return;

		Vec2 otherCurrPos;
		Vec2 otherVelocity;
		int otherFrame;
		ServerUnit other = EvaluateCollider(nfo.unit, nfo.evaluationFrame, true, out otherCurrPos, out otherVelocity, out otherFrame);

		if (otherVelocity.sqrMagnitude > 0f)
		{
			Vec2 distDir = otherCurrPos - nfo.entryPosition;
			distDir.Normalize();
			float dotMidSpeed = Vec2.Dot(nfo.entryVelocity, distDir);

			Vec2 finalSpeed = nfo.entryVelocity - otherVelocity;
			dotMidSpeed = Vec2.Dot(finalSpeed, distDir);

			if (dotMidSpeed <= 0f)
			{
				nfo.evasionFrame = nfo.evaluationFrame;
				nfo.unit = null;
				nfo.evade = false;
				return;
			}

			// Non-air units do not evade a collider that is moving away
			if (prototype.locomotion != LocomotionType.Air)
			{
				float onFlightVelocity = Vec2.Dot(otherVelocity, distDir);
				if (onFlightVelocity >= 0f)
				{
					nfo.evasionFrame = nfo.evaluationFrame;
					nfo.evade = false;
					return;
				}
			}
		}

		nfo.evasionFrame = (PreventCascadeEvasion(other, 0)) ? nfo.evaluationFrame + 2 : nfo.evaluationFrame + 7;
	}

	/// <summary>
	/// Returns true when evasion may proceed: the collider is not evading this unit, the unit
	/// flies, or the same collision has repeated more than 3 times.
	/// </summary>
	private bool PreventCascadeEvasion(ServerUnit ce, int ignoreCounter = 0)
	{
		if (ce != unit)
			return true;
		if (prototype.locomotion == LocomotionType.Air)
		{
			return true;
		}
		return (ignoreCounter > cascadeEvasionMaxIgnore);
	}

	internal override void RePredictFromCurrentCursor()
	{
		RePredictFromCursor(followCursor);
	}

	private void RePredictFromCursor(ProxyInfo cursor)
	{
		RollBackPredictionToCursor(cursor, RollbackFlags.KeepManeuvers);
	}

	private void RollBackPredictionToCursor(ProxyInfo cursor, RollbackFlags flags = RollbackFlags.None)
	{
		CommitRollBack(cursor, flags);
	}

	/// <summary>
	/// Cuts back to the frame with that number, searching from maxCursor toward followCursor. If it
	/// is not found, all predictions are dropped.
	/// </summary>
	private void RollBackPredictionToFrame(int frame, ProxyInfo maxCursor, RollbackFlags flags = RollbackFlags.None)
	{
		for (ProxyInfo pi = maxCursor; pi != followCursor && pi != null; pi = pi.previous)
		{
			if (pi.frameId == frame)
			{
				CommitRollBack(pi, flags);
				return;
			}
		}
		RollBackPredictionToCursor(followCursor, flags);
	}

	/// <summary>
	/// A frame is clear of the rollback maneuver when its own maneuver is older and not linked to
	/// it. A stale index gives a null maneuver, which counts as not linked.
	/// </summary>
	private bool CheckManeuverCleared(ProxyInfo pi, Maneuver rollbackManeuver)
	{
		int index = pi.maneuverIndex;
		Maneuver m = (index < 0 || index >= maneuvers.Count || maneuvers[index].maneuverID != pi.maneuverID) ? null : maneuvers[index];

		return (pi.maneuverID < rollbackManeuver.maneuverID && rollbackManeuver.CheckNonLinkedManeuver(m));
	}

	/// <summary>
	/// Rolls back to the latest frame before the maneuver. If none exists after followCursor,
	/// everything is dropped and success depends on followCursor itself being clear.
	/// </summary>
	private bool RollBackManeuver(Maneuver maneuver, ProxyInfo from)
	{
		for (ProxyInfo pi = from; pi != followCursor && pi != null; pi = pi.previous)
		{
			if (CheckManeuverCleared(pi, maneuver))
			{
				CommitRollBack(pi, RollbackFlags.None);
				return true;
			}
		}

		bool success = CheckManeuverCleared(followCursor, maneuver);

		RollBackPredictionToCursor(followCursor);

		return success;
	}

	private void CommitRollBack(ProxyInfo cursor, RollbackFlags flags)
	{
		// Trim prediction frames on the cheap
		buildCursor = cursor;

		// Only buildCursor moves; later frames stay linked for reuse. Maneuvers newer than the
		// cursor's are removed, so a cursor with maneuverID -1 removes all of them.
		if (cursor != null)
		{ // Trim local maneuvers
			for (int i = maneuvers.Count - 1; i >= 0; i--)
			{
				if (maneuvers[i].maneuverID > cursor.maneuverID)
				{
					maneuvers.RemoveAt(i);
					localRouteCompleted = false;
					maneuversDropped = true;
				}
			}
		}
	}
	#endregion

	protected void ResetUseManeuvers()
	{
		useManeuvers = false;
	}

	/// <summary>
	/// Only a change of command type drops the global route. Every change re-enables the group path
	/// and resets the retries.
	/// </summary>
	protected override void OnCommandChanged(CommandComparisonResult comparison)
	{
		base.OnCommandChanged(comparison);
		if (comparison.HasFlag(CommandComparisonResult.TypeChanged))
		{
			ResetGlobalPath();
		}
		if (currentCommand != null)
			currentCommand.ignoreGroupPath = false;
		nextRetryTime = 0f;
		retryCounter = 0;
	}

	#region Requests
	/// <summary>
	/// Remaining distance from one maneuver parameter to another. From maneuver 0 at 0.5 to
	/// maneuver 2 at 1 with lengths 10, 4 and 6, it is 5 + 4 + 6 = 15.
	/// </summary>
	private float GetManeuversLength(int startManeuver, float startParameter, int endManeuver, float endParameter)
	{
		if (maneuvers.Count == 0 || startManeuver >= maneuvers.Count)
			return 0f;

		if (startManeuver == endManeuver)
			return maneuvers[startManeuver].length * (endParameter - startParameter);

		float len = maneuvers[startManeuver].length * (1f - startParameter);
		for (int i = startManeuver + 1; i < endManeuver; i++)
			len += maneuvers[i].length;
		len += maneuvers[endManeuver].length * endParameter;

		return len;
	}
	/// <summary>
	/// Time to cover 'step' under constant acceleration, the smallest non-negative root of 0.5at² +
	/// vt - step = 0. With a = -2, v = 10 and step 9 the roots are 1 and 9, so 1 is returned.
	/// </summary>
	private float GetRemainingTime(ProxyInfo proxyInfo, float step)
	{
		if (step <= 0f)
			return 0f;

		float t0;
		float t1;

		int n = Utils.SolveQuadratic(0.5f * proxyInfo.proxyAcceleration, proxyInfo.proxySpeed, -step, out t0, out t1);
		if (n == 0)
			return 0f;
		if (n == 1)
			return Mathf.Max(t0, 0f);
		if (t0 < 0f)
			return Mathf.Max(t1, 0f);
		if (t1 < 0f)
			return Mathf.Max(t0, 0f);
		return Mathf.Min(t0, t1);
	}
	#endregion

	/// <summary>
	/// Applies the next predicted frame to the driver proxy.
	/// </summary>
	private void ExecuteMovement()
	{
		Vec2 currentPoint = this.currentState.driverProxy.position;
		Angle currentRot = this.currentState.driverProxy.rotation;
		if (FollowPrediction(ref currentPoint, ref currentRot))
		{
			this.currentState.driverProxy.rotation = currentRot;
			this.currentState.driverProxy.position = currentPoint;
		}

		this.syncState.isMoving = true;
	}

	#region Driver Abstract Methods

	/// <summary>
	/// Per-tick movement: update the global path, refresh predictions (a second time when a
	/// rollback requested a rebuild), then advance one frame.
	/// </summary>
	protected override void MoveTowards(Vector3 targetPoint, Angle alignment, float stepRange, float approachRange, bool forceRestart)
	{
		if (pathGenerator != null)
		{
			#region Project to blockmap and vectorial representation
			if (!UpdateGlobalPath(targetPoint, approachRange, alignment, forceRestart))
				return;

			if (RefreshPrediction()) // If rebuild is needed, refresh a second time
				RefreshPrediction();

			ExecuteMovement();
			#endregion
		}
	}

	/// <summary>
	/// While idle the overlap list is dropped, and the next moving tick rebuilds it.
	/// </summary>
	protected override void UpdateNonMovement()
	{
		if (overlappingUnits.Count > 0)
			overlappingUnits.Clear();
		stay = true;
	}

	/// <summary>
	/// On the first moving tick, units overlapping this one are recorded. On later ticks they are
	/// removed once they separate. Until then collision detection ignores them, so units that start
	/// inside each other can move apart.
	/// </summary>
	protected override void PreUpdateMovement()
	{
		if (stay)
		{
			Vec2 gridPos = SnapToBlock((Vec2)unit.ServerPosition, unit.prototype.unitSize);
			float gridSize = SizeToCollisionRadius(unit.prototype.unitSize); // Size of the grid cell
			// Size of the grid cells interested in
			float circleDetectSize = gridSize + SizeToCollisionRadius(MaximumUnitSize);


			// Loop the potentially interested cells
			UnitGrid.Enumerator it = MonoBehaviourSingleton<GameLogic>.instance.unitGrid.GetUnitsInAround(gridPos, circleDetectSize);

			while (it.MoveNext())
			{
				ServerUnit other = it.unit;
				Vec2 currPos = (Vec2)other.ServerPosition;
				if (PreFilterCollision(gridPos, gridSize, currPos, other))
					continue;
				overlappingUnits.Add(other);
			}
		}
		else
		{
			for (int i = overlappingUnits.Count - 1; i >= 0; i--)
			{
				ServerUnit other = overlappingUnits[i];
				Vec2 currPos = (Vec2)other.ServerPosition;
				Vec2 gridPos = SnapToBlock((Vec2)unit.ServerPosition, unit.prototype.unitSize);
				float gridSize = SizeToCollisionRadius(unit.prototype.unitSize); // Size of the grid cell
				if (!PreFilterCollision(gridPos, gridSize, currPos, other))
					continue;
				overlappingUnits.Remove(other);
			}
		}
		stay = false;
	}

	/// <summary>
	/// Returns true to skip a unit: it is ignored for evasion, or the circles around the snapped
	/// grid positions do not touch. With radii 2.79 and 0.79, units 3.5 m apart overlap because
	/// 3.58² = 12.8 exceeds 3.5² = 12.25.
	/// </summary>
	private bool PreFilterCollision(Vec2 gridPos, float gridSize, Vec2 otherCurrPos, ServerUnit other)
	{
		if (IgnoreEvasion(other, gridPos))
			return true;
		Vec2 otherGridPos = SnapToBlock(otherCurrPos, other.prototype.unitSize);
		Vec2 evalDir = otherGridPos - gridPos;
		float sqrDist = evalDir.sqrMagnitude;
		float otherGridSize = SizeToCollisionRadius(other.prototype.unitSize);
		if (sqrDist >= Utils.Sqr(gridSize + otherGridSize)) 
			return true;
		return false;
	}

	/// <summary>
	/// Places this unit behind the hook of the command's target unit. Each pending frame of the
	/// target yields a frame here, turned toward the hook by at most 50 degrees, through the rod
	/// when there is one. With no pending frames, the unit first turns in place toward the hook by
	/// up to 60 degrees per update, and is marked slave once aligned.
	/// </summary>
	protected override void UpdateTowing()
	{
		ServerUnit towedUnit = currentCommand.command.targetUnit;
		PathDriver2 towedDriver = (towedUnit == null) ? null : towedUnit.currentDriver as PathDriver2;

		if (towedDriver != null && towingOrRescueTowingValid && towedDriver.towingOrRescueTowingValid && towedDriver.followCursor != null)
		{

			ProxyInfo currentPi = followCursor;

			// PassiveReverse towing flips the pull direction and adds 180 degrees to the yaw.
			float bogieOrientationMultiplier = (unit.prototype.towingMode == TowingMode.PassiveReverse) ? -1 : +1;
			Angle unitYawOffset = Angle.FromDegrees((unit.prototype.towingMode == TowingMode.PassiveReverse) ? 180 : 0);
			ProxyInfo towedProxy = towedDriver.followCursor;

			ProxyInfo towedBuildCursor = towedDriver.buildCursor;
			bool initialUpdate = false;

			if (towedProxy != towedBuildCursor)
			{ // We update pending position of slaved towed unit
				for (ProxyInfo pi = towedProxy; pi != towedBuildCursor.next; pi = pi.next)
				{ // Copy all pending frames

					ProxyInfo newPI = GetNextBlankPrediction(currentPi);
					newPI.CopyFrom(currentPi); // Use local landscape data
					newPI.frameId = pi.frameId;
					newPI.slave = true;

					Angle towedOrientationOffset = Angle.FromDegrees((pi.reverse) ? 180 : 0);

					Vec2 hookPoint = pi.position + Vec2.Rotate((Vec2)towedDriver.mastertowingOffset, (pi.orientation + towedOrientationOffset).degrees);

					Angle targetOrientation = pi.orientation + unitYawOffset + towedOrientationOffset;
					if (towingRodValid)
					{ // Towing trough the rod

						Vec2 deltaDir = (hookPoint - currentPi.auxPosition).normalized * bogieOrientationMultiplier;
						Angle targetRodPiYaw = Angle.MoveTowards(targetOrientation, Angle.FromDir(deltaDir), towAngleLimit);
						
						Vec2 targetRodPiPosition = hookPoint - Vec2.Rotate((Vec2)slavetowingOffset, targetRodPiYaw.degrees);
						newPI.auxPosition = targetRodPiPosition;

						Vec2 pullDeltaDir = (newPI.auxPosition - currentPi.position).normalized * bogieOrientationMultiplier;
						Angle targetVehiclePiYaw = Angle.MoveTowards(targetRodPiYaw, Angle.FromDir(pullDeltaDir), towAngleLimit);
						newPI.position = targetRodPiPosition - Vec2.Rotate((Vec2)towingRodOffset, targetVehiclePiYaw.degrees);
						newPI.orientation = targetVehiclePiYaw;
					}
					else
					{ // Direct towing
						Vec2 deltaDir = (hookPoint - currentPi.position).normalized * bogieOrientationMultiplier;
						Angle targetPiYaw = Angle.MoveTowards(targetOrientation, Angle.FromDir(deltaDir), towAngleLimit);
						newPI.position = hookPoint - Vec2.Rotate((Vec2)slavetowingOffset, targetPiYaw.degrees);
						newPI.orientation = targetPiYaw; 
					}
					currentPi = newPI;
				}
			}
			else if (towedProxy != null && !currentPi.slave)
			{ // We need to add an initial update point towards the unit we are towing.

				ProxyInfo newPI = GetNextBlankPrediction(currentPi);
				newPI.CopyFrom(currentPi);

				Angle towedOrientationOffset = Angle.FromDegrees((towedProxy.reverse) ? 180 : 0);

				Vec2 hookPoint = towedProxy.position + Vec2.Rotate((Vec2)towedDriver.mastertowingOffset, (towedProxy.orientation + towedOrientationOffset).degrees);

				Vec2 deltaDir = (hookPoint - currentPi.position).normalized * bogieOrientationMultiplier; // Incorporating reverse!
				Angle targetOrientation = Angle.FromDir(deltaDir);

				Angle newYaw = Angle.MoveTowards(currentPi.orientation, targetOrientation, towAngleAdjust);

				newPI.position = currentPi.position;
				newPI.orientation = newYaw;

				if (towingRodValid)
				{ // Set rod orientation for debugging purposes (NO PHYSICS!)
					Vec2 rodPosition = Vec2.Rotate((Vec2)towingRodOffset, newYaw.degrees);

					Vec2 rodTargetDir = (hookPoint - rodPosition).normalized;
					newPI.auxPosition = rodPosition;
				}

				currentPi = newPI;

				// Comparing against the server yaw with Epsilon means towing starts only when the
				// unit's yaw exactly matches the hook direction.
				if (Mathf.Abs(targetOrientation.degrees - unit.ServerYaw.degrees) < Mathf.Epsilon)
				{ // Now we are towing!!
					currentPi.slave = true;
				}
				initialUpdate = true;
			}
			buildCursor = currentPi;

			ExecuteMovement();

			syncState.isMoving = (towedDriver.syncState.isMoving || initialUpdate);

			if (currentCommand != null && syncState.isMoving)
			{
				postProcessor.ProcessDriverFrame(this);
			}

			locomotor.ExecuteMovement(this, false);
		}
	}

	internal override bool CheckMovementFlags(MovementFlags flags)
	{
		if (base.CheckMovementFlags(flags))
			return true;
		return false;
	}
	#endregion
	#region Queues
	/// <summary>
	/// Updates the proxy's speed for one time step and returns the distance covered. The target
	/// speed is the maximum speed while free moving, or 0 while arriving on a unit that can
	/// decelerate. A reverse switch forces a stop. Kinematics: from 4 with acceleration 2 over 0.1,
	/// the step is 0.4 + 0.01 = 0.41 and speed becomes 4.2.
	/// </summary>
	internal float UpdateProxySpeed(float deltaTime, DriverBase.ProxyInfo prevProxy, DriverBase.ProxyInfo proxyInfo)
	{ // Determines how much the movement speed will change on a proxy
		if (deltaTime <= 0f)
			return 0f;

		bool immobilize;
		bool restrictedMovement = proxyInfo.restrictedMovement;
		float maxSpeed = GetMaxSpeed(proxyInfo.position, out immobilize);
		float deceleration = ((int)proxyInfo.arriving != (int)ArrivalState.FreeMoving && CanProxyDecelerate()) ? 0f : maxSpeed;
		float acceleration = GetAcceleration(false);

		if (prevProxy.reverse != proxyInfo.reverse)
		{ // Instant direction changes on reverse, force a stop to avoid popping downstream artifacts
			proxyInfo.proxySpeed = 0f;
			restrictedMovement = true;
		}

		proxyInfo.restrictedMovement = (maxSpeed == 0f);

		float step = proxyInfo.proxySpeed * deltaTime;


		proxyInfo.proxyAcceleration = 0f;

		if (proxyInfo.brake || immobilize)
		{
			// Braking uses at least speed/0.5 and v²/3. At 6 both give 12.
			float signedDirSpeed = proxyInfo.proxySpeed / 0.5f; // Brake from this frame
			float signedDirPos = 0.5f * proxyInfo.proxySpeed * proxyInfo.proxySpeed / 1.5f; //So that shore landing breaking doesn't take ages to stop
			acceleration = Mathf.Max(acceleration, signedDirSpeed);
			acceleration = Mathf.Max(acceleration, signedDirPos);
		}
		// Before a collision, deceleration spreads the recorded speed over the remaining braking
		// frames.
		if (lastCollision.unit != null && lastCollision.decelerationFrames > 0)
		{
			deceleration = 0f;
			proxyInfo.restrictedMovement = true;
			acceleration = lastCollision.collisionSpeed / (lastCollision.decelerationFrames * arriveSpeedThreshold);
		}

		// Leaving a restricted area clears an Arrive or GiveUp state.
		if (IsReplacableArrivalState(proxyInfo.arriving) && restrictedMovement && !proxyInfo.restrictedMovement)
		{
			proxyInfo.arriving = ArrivalState.FreeMoving;
		}

		if (proxyInfo.proxySpeed > deceleration && CanProxyDecelerate())
		{ // Deceleration
			step = proxyInfo.proxySpeed * deltaTime + 0.5f * acceleration * deltaTime * deltaTime;
			proxyInfo.proxySpeed -= acceleration * deltaTime;
			proxyInfo.proxyAcceleration = -acceleration;
			if (proxyInfo.proxySpeed <= deceleration)
				proxyInfo.proxySpeed = deceleration;
		}
		else if (proxyInfo.proxySpeed < deceleration)
		{ // Acceleration
			// Cruise jumps straight to the target speed without an acceleration phase.
			if (currentCommand != null && Utils.HasFlag<CommandFlags>(currentCommand.command.flags, CommandFlags.Cruise))
			{
				proxyInfo.proxySpeed = deceleration;
				proxyInfo.proxyAcceleration = 0f;
				step = proxyInfo.proxySpeed * deltaTime;
			}
			else
			{
				step = proxyInfo.proxySpeed * deltaTime + 0.5f * acceleration * deltaTime * deltaTime;
				proxyInfo.proxySpeed += acceleration * deltaTime;
				proxyInfo.proxyAcceleration = acceleration;
				if (proxyInfo.proxySpeed >= deceleration)
					proxyInfo.proxySpeed = deceleration;
			}
		}
		return step;
	}

	/// <summary>
	/// Advances a frame by 'step' along the maneuvers. On the last route leg it detects when
	/// braking must start, moves to that point, and re-runs the speed update in Arrive state for
	/// the remaining time. Returns true only when a completion-owning maneuver ended on a frame
	/// other than followCursor.
	/// </summary>
	internal bool ProcessStep(float step, ProxyInfo prevProxy, ProxyInfo proxyInfo)
	{ // Use maneuver data to move a predicted posiition
		profileProcessStep.Begin();

		float fullStep = step;

		Vec2 currentPoint = proxyInfo.position;
		Vec2 currentDir = proxyInfo.orientation.ToDir();

		if (proxyInfo.arriving == ArrivalState.FreeMoving && !useManeuvers && IsLocalRouteAtEnd() && localRouteCompleted)
		{ // Here proxySpeed and proxyAcceleration are yet for next predicted proxy
			float manueversLength = GetManeuversLength(proxyInfo.maneuverIndex, proxyInfo.maneuverParam, maneuvers.Count - 1, 1f);
			
			float deceleDistance;
			
			if (CanProxyDecelerate())
				deceleDistance = manueversLength - DriverBase.GetAccelerationRange(proxyInfo.proxySpeed, 0f, Acceleration);
			else
				deceleDistance = manueversLength - GetArriveDistance();
			
			// Braking starts inside this step. The proxy moves to the braking point, and the
			// leftover distance becomes time for the arrival speed update.
			if (deceleDistance <= step)
			{
				step = Mathf.Max(deceleDistance, 0f);

				if (step > 0f)
				{ // Use movement time from arrive speed for direct arrive
					Step(proxyInfo, ref step, ref currentPoint, ref currentDir);
				}

				float time = GetRemainingTime(proxyInfo, fullStep - Mathf.Max(deceleDistance, 0f));

				proxyInfo.arriving = ArrivalState.Arrive;
				step = UpdateProxySpeed(time, prevProxy, proxyInfo);
			}
		}

		if (Step(proxyInfo, ref step, ref currentPoint, ref currentDir))
		{ // End of maneuver reached
			if (prevProxy != null)
			{
				int prevManIdx = prevProxy.maneuverIndex;
				MovementFlags prevManCompletionFlags = (prevManIdx < 0 || prevManIdx >= maneuvers.Count) ? MovementFlags.None : maneuvers[prevManIdx].flags;
				if (Utils.HasFlag<MovementFlags>(prevManCompletionFlags, MovementFlags.CompletionOwner))
				{
					// The completion callback fires only once followCursor has passed the owning
					// maneuver, so predictions that get rolled back never fire it.
					if (prevProxy == followCursor)
					{ // Notify only from root cursor
						if (currentCommand.command.CompletionDelegate != null)
							currentCommand.command.CompletionDelegate(unit, currentCommand.command);
					}
					else
					{ // Change cursor, remaining step becomes irrelevant
						profileProcessStep.End();
						return true;
					}
				}
			}

			// New maneuvers continue the leftover step. Step leaves zero or a negative value once
			// its distance is used.
			if (UpdateLocalPath(currentPoint, currentDir, proxyInfo.reverse, proxyInfo))
			{ // Since we have provided maneuvers, we refresh the step again
				Step(proxyInfo, ref step, ref currentPoint, ref currentDir);
			}
		}

		proxyInfo.orientation = Angle.FromDir(currentDir);
		proxyInfo.position = currentPoint;

		profileProcessStep.End();

		return false;
	}

	/// <summary>
	/// The arrival test from ProcessStep without moving. It also publishes Arrive to the current
	/// state.
	/// </summary>
	internal void ValidateArrive(float step, ProxyInfo proxyInfo)
	{
		if (proxyInfo.arriving == ArrivalState.FreeMoving && !useManeuvers && IsLocalRouteAtEnd() && localRouteCompleted)
		{ // Here proxySpeed and proxyAcceleration are yet for next predicted proxy
			float manueversLength = GetManeuversLength(proxyInfo.maneuverIndex, proxyInfo.maneuverParam, maneuvers.Count - 1, 1f);

			float deceleDistance;

			if (CanProxyDecelerate())
				deceleDistance = manueversLength - DriverBase.GetAccelerationRange(proxyInfo.proxySpeed, 0f, Acceleration);
			else
				deceleDistance = manueversLength - GetArriveDistance();

			if (deceleDistance <= step)
			{
				proxyInfo.arriving = ArrivalState.Arrive;
				currentState.proxyArriving = proxyInfo.arriving;
			}
		}
	}

	/// <summary>
	/// Advances through maneuvers by 'step'. Within one maneuver, step ends at zero or below, which
	/// stops the loop. Otherwise the rest of the maneuver is consumed and the next one starts at
	/// parameter 0. The last maneuver is stepped to its end. Returns true when the list runs out.
	/// </summary>
	internal bool Step(ProxyInfo proxyInfo, ref float step, ref Vec2 currentPoint, ref Vec2 currentDir)
	{
		if (proxyInfo.maneuverIndex >= maneuvers.Count)
			return true;

		while (step > 0f)
		{
			float fullStep = maneuvers[proxyInfo.maneuverIndex].length * (1f - proxyInfo.maneuverParam);
			if (step <= fullStep)
			{
				maneuvers[proxyInfo.maneuverIndex].Step(step, ref proxyInfo.maneuverParam, out currentPoint, out currentDir);
				step = step - fullStep;
				proxyInfo.maneuverID = maneuvers[proxyInfo.maneuverIndex].maneuverID;
				proxyInfo.reverse = maneuvers[proxyInfo.maneuverIndex].reverse;
			}
			else
			{
				if (proxyInfo.maneuverIndex == maneuvers.Count - 1)
					maneuvers[proxyInfo.maneuverIndex].Step(fullStep, ref proxyInfo.maneuverParam, out currentPoint, out currentDir);
				proxyInfo.maneuverIndex++;
				proxyInfo.maneuverID = -1;
				proxyInfo.maneuverParam = 0f;
				step = step - fullStep;
				if (proxyInfo.maneuverIndex >= maneuvers.Count)
					return true;
				proxyInfo.maneuverID = maneuvers[proxyInfo.maneuverIndex].maneuverID;
				proxyInfo.reverse = maneuvers[proxyInfo.maneuverIndex].reverse;
			}
		}
		return false;
	}

	/// <summary>
	/// Only units in a movement group that are flagged waiting for it wait.
	/// </summary>
	private bool NeedsToWait(ProxyInfo follow)
	{
		MovementGroup group = (currentCommand == null) ? null : currentCommand.command.group;
		return (group != null && unit.isWaitingForGroup);
	}

	private void CleanupWaitFlags()
	{
		for (ProxyInfo pi = followCursor; pi != null; pi = pi.next)
		{
			pi.wait = false;
		}
	}

	private bool HasNormalMovement()
	{
		//Movement restrictions left in
		//The rest of this is implemented via imaginary commands sent from
		//towing and towed objects respectively.
		if(unit.HasMasterUnit() && currentCommand.command.IsTowingType())
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Moves followCursor one frame ahead and returns the position and rotation to apply. The next
	/// frame is checked against the live world first; a collision drops every prediction. Rotation
	/// turns 180 degrees while reversing. A unit waiting for its group re-predicts from the next
	/// frame once and marks it, and the marks are cleared on resuming. Older frames go back to the
	/// pool.
	/// </summary>
	private bool FollowPrediction(ref Vec2 currentPoint, ref Angle currentRot)
	{
		if (followCursor == buildCursor)
		{ // No predictions to interpolate, no movement for this frame
			return false;
		}

		ProxyInfo next = followCursor.next;

		CollisionInfo testingCI = new CollisionInfo();
		bool normalMovement = HasNormalMovement();

		if (normalMovement && DetectCollisions(next, MonoBehaviourSingleton<GameLogic>.instance.frameCount, -1, false, ref testingCI))
		{ // We cannot blatently trust buildCursor values here
			CollisionInfo.Update(testingCI, ref lastCollision);
			lastCollision.maneuverIdx = -1;
			lastCollision.maneuverInfo = null;
			RollBackPredictionToCursor(followCursor);
			RewindRouteEnd();
		}
		else
		{ // Follow prediction
			currentPoint = next.position;
			currentRot = next.orientation;
			if (next.reverse)
				currentRot = currentRot + Angle.FromDegrees(180f);

			if (normalMovement && NeedsToWait(next))
			{
				if (!followCursor.wait)
				{ // Pause lagging driver for a few frames to give the leader some space
					RePredictFromCursor(next);
					if (!currentCommand.command.IsSplineFollow())
					{ // Spline movement does not uses local route
						RewindRouteEnd();
					}
					next.wait = true;
				}
			}
			else if (followCursor.wait)
			{
				CleanupWaitFlags(); // We finally resumed
			}

			followCursor = next;

			ReturnPredictionsToPool(followCursor);
			if (followCursor.arriving != ArrivalState.FreeMoving)
				currentState.proxyArriving = followCursor.arriving;
		}
		return true;
	}

	/// <summary>
	/// Arrival and brake changes go on followCursor and are then propagated by rebuilding all
	/// predictions.
	/// </summary>
	protected override void SetProxyArriving(ArrivalState arrive)
	{
		base.SetProxyArriving(arrive);
		followCursor.arriving = arrive;
		RePredictFromCursor(followCursor);
	}

	protected override void SetProxyBrake(bool brake)
	{
		base.SetProxyBrake(brake);
		followCursor.brake = brake;
		RePredictFromCursor(followCursor);
	}
	#endregion

	/// <summary>
	/// Places followCursor at the unit's current pose and drops predictions, maneuvers and the
	/// pending collision.
	/// </summary>
	protected override void ResetProxy(bool slaveReset = false)
	{
		base.ResetProxy(slaveReset);

		ResetFollowProxy(slaveReset);
		RePredictFromCurrentCursor();
		ResetManeuver();
		maneuvers.Clear();
		lastCollision.Reset();

		lastReverse = false;
	}

	/// <summary>
	/// followCursor is taken from the pool once and then reused.
	/// </summary>
	private void ResetFollowProxy(bool keepSlave)
	{ // Reset proxy follow cursor returning prediction cache pools if needed
		if (followCursor == null)
			followCursor = GetNextBlankPrediction(null);

		VehicleServerModel vsm = unit.serverModel as VehicleServerModel;
		Vec2 vehicleTowPoint = (vsm == null || vsm.towingHook == null) ? Vec2.zero : (Vec2)vsm.towingHook.position;

		followCursor.Reset(MonoBehaviourSingleton<GameLogic>.instance.frameCount, (Vec2)unit.ServerPosition, vehicleTowPoint, unit.ServerYaw, keepSlave);
	}

	private void ResetManeuver()
	{
		if (buildCursor != null)
		{
			buildCursor.ResetManeuver();
		}
	}

	private int GetCurrentFollowManeuver()
	{
		if (followCursor != null)
		{
			return followCursor.maneuverIndex;
		}
		return 0;
	}

	private void ReturnPredictionsToPool(ProxyInfo before)
	{
		MonoBehaviourSingleton<GameLogic>.instance.predictionPool.ReturnPredictionsToPool(before);
	}

	private ProxyInfo GetNextBlankPrediction(ProxyInfo after)
	{
		return MonoBehaviourSingleton<GameLogic>.instance.predictionPool.GetNextBlankPrediction(after);
	}

	/// <summary>
	/// Number of frames from followCursor up to buildCursor, excluding buildCursor.
	/// </summary>
	private int GetPredictionCount()
	{
		int count = 0;
		for (ProxyInfo pi = followCursor; pi != buildCursor && pi.next != null; pi = pi.next)
		{
			count++;
		}
		return count;
	}

	#region Driver Implemented Interface

	/// <summary>
	/// Frames before followCursor were already freed and unlinked, so walking back from the tail
	/// frees followCursor and everything after it.
	/// </summary>
	internal override void OnDestroy()
	{
		ProxyInfo pi = buildCursor;
		if (pi != null)
		{
			while (pi.next != null)
				pi = pi.next;
			MonoBehaviourSingleton<GameLogic>.instance.predictionPool.ReturnAllPredictionsToPool(pi);
		}
	}

	/// <summary>
	/// Returns the frame with that exact number between followCursor and buildCursor. Otherwise it
	/// returns buildCursor as the furthest known state, or null when buildCursor has a negative
	/// frame.
	/// </summary>
	internal override ProxyInfo GetPredictionInfo(int futureFrame)
	{
		if (followCursor != null && followCursor != null)
		{
			for (ProxyInfo pi = followCursor; pi != buildCursor && pi != null; pi = pi.next)
			{
				if (pi.frameId == futureFrame)
				{
					return pi;
				}
			}
			if (buildCursor.frameId >= 0)
			{
				return buildCursor;
			}
		}
		return null;
	}

	/// <summary>
	/// Valid for 80 frames. With evasionFrame 100, frame 179 still reports the target and frame 180
	/// returns null.
	/// </summary>
	internal override ServerUnit GetEvasionTarget(int atFrame)
	{
		if (atFrame - evasionDuration < evasionFrame)
			return evasionTarget;
		else
			return null;
	}

	internal override int GetEvasionFrame()
	{
		if (lastCollision.IsAvailable())
		{
			return lastCollision.evasionFrame;
		}
		else
		{
			return (-1);
		}
	}

	#endregion
	#region Consistency support
	internal override void ConsistencyLog(System.IO.TextWriter tw)
	{
		base.ConsistencyLog(tw);
		tw.WriteLine(" Driver" +
			" localTarget " + localTarget.ToString("G9") +
			" currentCommand.pathLost " + ((currentCommand == null) ? "null" : currentCommand.pathLost.ToString()) +
			" currentCommand.groupPath " + ((currentCommand == null) ? "null" : ((currentCommand.groupPath != null) ? currentCommand.groupPath.ToString() : "null")) +
			" currentCommand.isHuman " + MonoBehaviourSingleton<GameLogic>.instance.IsHuman(unit.state.player) +
			" currentCommand.ignoreGroupPath " + ((currentCommand == null) ? "null" : currentCommand.ignoreGroupPath.ToString()) +
			" currentCommand.pathReconnectIdx " + ((currentCommand == null) ? "null" : currentCommand.pathReconnectIdx.ToString())
			);
	}
	#endregion

	/// <summary>
	/// Arrival is checked in order: give up, brake at low speed or with no maneuvers, then by
	/// arrival state. Arrive needs the route end, StopWithInretia needs low speed, Stop needs
	/// either, and free movement needs the route done with no maneuvers left.
	/// </summary>
	protected override bool HasArrived(out ArrivalResult state)
	{
		state = ArrivalResult.EnRoute;

		if (currentState.giveUp)
		{
			state = ArrivalResult.Failed;
			VerifyArrival(state, 1);
			return true;
		}

		if (followCursor != null && followCursor.brake)
		{
			if (maneuvers.Count == 0 || followCursor.proxySpeed < arriveSpeedThreshold)
			{
				state = ArrivalResult.Arrived;
				VerifyArrival(state, 2);
				return true;
			}
		}

		if (currentState.proxyArriving == ArrivalState.Arrive)
		{
			if (CheckRouteEnd())
			{
				state = ArrivalResult.Arrived;
				VerifyArrival(state, 3);
				return true;
			}
		}
		else if (currentState.proxyArriving == ArrivalState.StopWithInretia)
		{
			if (CheckBreakStop())
			{
				state = ArrivalResult.Arrived;
				VerifyArrival(state, 4);
				return true;
			}
		}
		else if (currentState.proxyArriving == ArrivalState.Stop)
		{
			if (CheckRouteEnd() || CheckBreakStop())
			{
				state = ArrivalResult.Arrived;
				VerifyArrival(state, 5);
				return true;
			}
		}
		else
		{
			if (IsLocalRouteAtEnd() && maneuvers.Count == 0 && localRouteCompleted)
			{
				state = ArrivalResult.Arrived;
				VerifyArrival(state, 6);
				return true;
			}
		}
		return false;
	}

	private bool CheckRouteEnd()
	{
		return (IsLocalRouteAtEnd() && followCursor.maneuverIndex >= maneuvers.Count);
	}

	private bool CheckBreakStop()
	{
		return (currentState.proxySpeed < arriveSpeedThreshold);
	}

	/// <summary>
	/// Has no body here. The number identifies which branch of HasArrived reported.
	/// </summary>
	private void VerifyArrival(ArrivalResult state, int step)
	{
	}
	#region NonMovingPathDriver specific functions

	internal override void OnBecomeActive()
	{
		base.OnBecomeActive();
		Reset();
	}
	internal override void Reset()
	{
		base.Reset();
		ResetFollowProxy(false);
		RePredictFromCurrentCursor();

		maneuvers.Clear();

		lastReverse = false;
	}

	internal override bool IsActivelyTowed()
	{
		if (followCursor != null)
		{
			return (followCursor.slave);
		}
		return false;
	}
	#endregion

	/// <summary>
	/// A straight maneuver. param runs from 0 to 1 as a fraction of length. Priority defaults to 0,
	/// the re-routable class. From param 0.2 on a 10 m maneuver, a 3 m step reaches 5 m and param
	/// becomes 0.5.
	/// </summary>
	protected class Maneuver
	{ // Base maneuver class: represents a straight line path between two points
		internal Vec2 entryPoint;
		internal Vec2 exitPoint;
		internal Vec2 dir; // Forward direction along the maneouver
		internal bool reverse;
		internal float length;
		internal MovementFlags flags;
		
		/// <summary>
		/// bypassNode is the local route node this maneuver belongs to. UpdateLocalPath and
		/// RequestEvasionPath restart generation from it.
		/// </summary>
		internal const int UNDEFINED_NODE = -2;
		internal int bypassNode = UNDEFINED_NODE; // For generation by refitting
		
		internal int maneuverID; // To uniquely connect proxies which are loaded into the maneuver execution

		internal int localRouteID;

		protected int _priority; // For collision purpose maneuver can be partitioned in three zones:
		// P2: can't be interrupted ("proper" maneuvers)
		// P1: can be rolled back ("unsafe" maneuver)
		// P0: can be re-routed ("idle" maneuver)
		
		internal int priority // Returns the protection class for this maneuver
		{
			get { return _priority; }
		}

		private List<Maneuver> linkedManeuvers = new List<Maneuver>();

		internal Maneuver(Vec2 entry, Vec2 exit, int bypassNode)
		{
			this.entryPoint = entry;
			this.exitPoint = exit;
			this.dir = (this.exitPoint - entryPoint);
			this.dir.Normalize();
			this.length = (this.exitPoint - entryPoint).magnitude;

			this.bypassNode = bypassNode;
		}

        protected Maneuver()
        {
        }

		internal virtual void Draw(Color clr, float duration = 0f)
		{
			MonoBehaviourSingleton<GameLogic>.instance.debugDraw.DrawLine((Vector3)entryPoint, (Vector3)exitPoint, ServerDebugDraw.TerrainSnap.All, clr, duration, true);
			MonoBehaviourSingleton<GameLogic>.instance.debugDraw.DrawLine((Vector3)entryPoint, (Vector3)entryPoint + Vector3.up * 1f, ServerDebugDraw.TerrainSnap.Point1, clr, duration, true);
			MonoBehaviourSingleton<GameLogic>.instance.debugDraw.DrawLine((Vector3)exitPoint, (Vector3)exitPoint + Vector3.up * 1f, ServerDebugDraw.TerrainSnap.Point1, clr, duration, true);
		}

		internal virtual void Step(float step, ref float param, out Vec2 point, out Vec2 dir)
		{
			point = entryPoint + this.dir * (length * param + step);
			dir = this.dir;

			param += step / length;
		}

		/// <summary>
		/// Segments of 1 mm or less keep the incoming direction.
		/// </summary>
		internal virtual void GetExitDir(ref Vec2 dir)
		{
			if (this.length > 0.001f) // Avoid storing dir for null segments (it would cause numerical errors)
				dir = this.dir;
		}

		internal virtual bool CheckMovementFlags(float param, MovementFlags flags)
		{
			return ((this.flags & flags) != 0);
		}

		internal void LinkManeuver(Maneuver man)
		{
			if (man == null)
				return;
			linkedManeuvers.Add(man);
		}

		/// <summary>
		/// True when 'man' is not linked to this maneuver. A null man is never linked.
		/// </summary>
		internal bool CheckNonLinkedManeuver(Maneuver man)
		{
			return (linkedManeuvers.FindIndex(lm => lm == man) < 0);
		}
	}

	/// <summary>
	/// dir stores the radius direction from center to entry, not the travel direction. Step turns
	/// it by the traveled angle, and the perpendicular gives the heading. With R 5 and a quarter
	/// turn (length 7.85), a 3.93 m step from 0 turns 0.785 radians, giving param 0.5.
	/// </summary>
	protected class Turn : Maneuver
	{ // Turn around a center: can be used to represent arcs smaller than 360 degrees, for wider arcs use multiple TurnArcs

		internal Vec2 center;
		internal float radius;

		internal float phiRad; // Signed angle

		protected Turn() { }

		internal Turn(Vec2 entry, Vec2 exit, Vec2 center, float phiRad, float radius, int bypassNode)
		{
			entryPoint = entry;
			exitPoint = exit;
			this.center = center;
			dir = (entryPoint - center);
			dir.Normalize();
			this.phiRad = phiRad;
			this.radius = radius;
			this.bypassNode = bypassNode;

			length = Mathf.Abs(radius * phiRad);

			// Priority 1: a collision on a turn rolls back the whole maneuver instead of stopping
			// inside it.
			_priority = 1; // A turn is unsafe (collisions can rollback it)
		}

		private const float SEGMENT_LENGTH = 0.1f;

		internal override void Draw(Color clr, float duration = 0f)
		{
			Vec2 entry = entryPoint;
			float param = 0f;

			// Draw generating curve
			while (param < 1f)
			{
				Vec2 exitSegment, wasteDir;

				Step(SEGMENT_LENGTH, ref param, out exitSegment, out wasteDir);
				MonoBehaviourSingleton<GameLogic>.instance.debugDraw.DrawLine((Vector3)entry, (Vector3)exitSegment, ServerDebugDraw.TerrainSnap.All, clr, duration, true);
				entry = exitSegment;
			}

			MonoBehaviourSingleton<GameLogic>.instance.debugDraw.DrawLine((Vector3)entryPoint, (Vector3)this.center, ServerDebugDraw.TerrainSnap.All, Color.red, duration, true);
			MonoBehaviourSingleton<GameLogic>.instance.debugDraw.DrawLine((Vector3)this.center, (Vector3)exitPoint, ServerDebugDraw.TerrainSnap.All, Color.blue, duration, true);
		}

		internal override void Step(float step, ref float param, out Vec2 point, out Vec2 dir)
		{
			float yaw = param * phiRad + Mathf.Sign(phiRad) * step / radius;

			dir = Vec2.Rotate(this.dir, -(yaw * Mathf.Rad2Deg));
			point = center + dir * radius;


			dir = Vec2.Perpendicular(dir, Mathf.Sign(phiRad));

			param = yaw / phiRad;
		}

		internal override void GetExitDir(ref Vec2 dir)
		{ // Special case
			dir = Vec2.Rotate(this.dir, -(phiRad * Mathf.Rad2Deg));
			dir = Vec2.Perpendicular(dir, Mathf.Sign(phiRad));
		}
	}

	/// <summary>
	/// Length is the arc the turn radius sweeps, so turning takes as long as driving that distance:
	/// 90 degrees at R 5 is 7.85 m. The position never changes.
	/// </summary>
	protected class InPlaceTurn : Maneuver
	{ // In place turn: the unit body turns around his own center, implemented as Turn of null radius

		internal Angle phi;
		internal float radius;

		protected InPlaceTurn() { }


		internal InPlaceTurn(Vec2 entry, Vec2 inDir, Vec2 outDir, float radius, int bypassNode)
		{
			phi = Angle.AngleBetween(inDir, outDir);
			this.radius = radius;
			length = Mathf.Abs(radius * phi.radian);
			this.entryPoint = entry;
			this.dir = inDir;
			this.exitPoint = entryPoint;

			this.bypassNode = bypassNode;
		}

		internal override void Draw(Color clr, float duration = 0)
		{
			MonoBehaviourSingleton<GameLogic>.instance.debugDraw.DrawLine((Vector3)exitPoint, (Vector3)(exitPoint + dir * 5f), ServerDebugDraw.TerrainSnap.All, Color.magenta, duration, true);
			MonoBehaviourSingleton<GameLogic>.instance.debugDraw.DrawLine((Vector3)exitPoint, (Vector3)(exitPoint + Vec2.Rotate(dir, -phi.degrees) * 5f), ServerDebugDraw.TerrainSnap.All, Color.cyan, duration, true);
		}

		internal override void Step(float step, ref float param, out Vec2 point, out Vec2 dir)
		{
			Angle newRotation = Angle.FromRadian(param * phi.radian + Mathf.Sign(phi.radian) * step / radius);
			dir = Vec2.Rotate(this.dir, -newRotation.degrees);
			param = newRotation.degrees / phi.degrees;
			point = entryPoint;
		}

		internal override void GetExitDir(ref Vec2 dir)
		{
			dir = Vec2.Rotate(this.dir, this.phi.degrees * -1f);
		}
	}

	/// <summary>
	/// Moves in a straight line while rotating from inDir to outDir. Length is the longer of the
	/// rotation arc and the line, so both end together at param 1.
	/// </summary>
	protected class Drift : Maneuver
	{ // Requires adding in place turning

		internal Angle phi;
		internal float radius;

		private Vec2 moveDir;
		private Vec2 exitDir;

		private float linearLength;

		protected Drift() { }

		internal Drift(Vec2 entry, Vec2 exit, Vec2 inDir, Vec2 outDir, float radius, int bypassNode)
		{
			phi = Angle.AngleBetween(inDir, outDir);
			this.radius = radius;
			this.entryPoint = entry;
			this.dir = inDir;
			this.exitPoint = exit;
			this.moveDir = (exitPoint - entryPoint).normalized;
			this.linearLength = (exitPoint - entryPoint).magnitude;
			this.length = Mathf.Max(Mathf.Abs(radius * phi.radian), linearLength);
			this.bypassNode = bypassNode;

			this.exitDir = outDir;
		}

		internal override void Draw(Color clr, float duration = 0)
		{
			MonoBehaviourSingleton<GameLogic>.instance.debugDraw.DrawLine((Vector3)entryPoint, (Vector3)exitPoint, ServerDebugDraw.TerrainSnap.All, Color.magenta, duration, true);
		}

		internal override void Step(float step, ref float param, out Vec2 point, out Vec2 dir)
		{
			param += step / this.length;
			Angle newRotation = Angle.FromRadian(phi.radian * param);
			dir = Vec2.Rotate(this.dir, -newRotation.degrees);
			point = entryPoint + moveDir * (linearLength * param);
		}

		internal override void GetExitDir(ref Vec2 dir)
		{
			dir = exitDir;
		}
	}

	/// <summary>
	/// Same stepping as Drift. GenerateManeuvers adds it for short reversing turns.
	/// </summary>
	protected class InverseDrift : Maneuver
	{ // Requires adding in place turning

		internal Angle phi;
		internal float radius;

		private Vec2 moveDir;
		private Vec2 exitDir;

		private float linearLength;

		protected InverseDrift() { }

		internal InverseDrift(Vec2 entry, Vec2 exit, Vec2 inDir, Vec2 outDir, float radius, int bypassNode)
		{
			phi = Angle.AngleBetween(inDir, outDir);
			this.radius = radius;
			this.entryPoint = entry;
			this.dir = inDir;
			this.exitPoint = exit;
			this.moveDir = (exitPoint - entryPoint).normalized;
			this.linearLength = (exitPoint - entryPoint).magnitude;
			this.length = Mathf.Max(Mathf.Abs(radius * phi.radian), linearLength);
			this.bypassNode = bypassNode;

			this.exitDir = outDir;
		}

		internal override void Draw(Color clr, float duration = 0)
		{
			MonoBehaviourSingleton<GameLogic>.instance.debugDraw.DrawLine((Vector3)entryPoint, (Vector3)exitPoint, ServerDebugDraw.TerrainSnap.All, Color.red, duration, true);
		}

		internal override void Step(float step, ref float param, out Vec2 point, out Vec2 dir)
		{
			param += step / this.length;
			Angle newRotation = Angle.FromRadian(phi.radian * param);
			dir = Vec2.Rotate(this.dir, -newRotation.degrees);
			point = entryPoint + moveDir * (linearLength * param);
		}

		internal override void GetExitDir(ref Vec2 dir)
		{
			dir = exitDir;
		}
	}

	/// <summary>
	/// Follows the spline by absolute distance. With fewer than two vertebrae the constructor
	/// returns early, leaving the spline null and the length 0. A negative target phase runs to the
	/// spline's end, or forever on a loop, where length is infinite and the step wraps around.
	/// </summary>
	protected class SplinePath : Maneuver
	{ // This is the maneuver type for pathfinding
		internal SplineData spline;

		private float pathLength;
		private float maneuverLength;
		
		private float startPhase;
		private float targetPhase;

		private bool executeLoop;

		protected SplinePath() { }

		internal SplinePath(Vec2 entry, SplineData spline, float startPhase, float targetPhase)
		{
			if (spline.GetVertebraCount() <= 1)
				return;
			this.spline = spline;
			SplineData.Vertebra last = spline.GetVertebra(spline.GetVertebraCount() - 1);
			entryPoint = entry;
			exitPoint = (Vec2)last.point;
			dir = exitPoint - entryPoint;
			dir.Normalize(); // Initial direction, will not be used, will override Step method and point GetExitDir to last segment rib

			this.pathLength = spline.GetLength2D();

			this.startPhase = startPhase;

			if (targetPhase < 0)
			{
				this.targetPhase = 1f;
				this.executeLoop = spline.genericPropeties.loop;
				this.length = (executeLoop) ? Mathf.Infinity : (1f - this.startPhase) * this.pathLength;
			}
			else
			{
				if (targetPhase > this.startPhase)
					this.targetPhase = targetPhase;
				else
				{
					// On a loop, a target behind the start wraps to the next lap. Otherwise the
					// maneuver covers one unit of length.
					this.targetPhase = (this.spline.genericPropeties.loop) ? (1f + targetPhase) : (startPhase + (1f / pathLength));
				}

				length = (this.targetPhase - this.startPhase) * this.pathLength;
			}

			maneuverLength = (executeLoop) ? pathLength : length;
		}

		internal override void Draw(Color clr, float duration = 0)
		{
			SplineData.Vertebra prev = spline.GetVertebra(0);
			for (int i = 1, l = spline.GetVertebraCount(); i < l; i++)
			{
				SplineData.Vertebra curr = spline.GetVertebra(i);
				MonoBehaviourSingleton<GameLogic>.instance.debugDraw.DrawLine(prev.point, curr.point, clr, duration, true);
				prev = curr;
			}
		}

		internal override void Step(float step, ref float param, out Vec2 point, out Vec2 dir)
		{
			// The absolute distance is startPhase*pathLength + param*maneuverLength + step. With a
			// 100 m path, phase 0.25, param 0.1, maneuverLength 75 and a 2 m step, that is 34.5 m.
			// It is wrapped on loops and then located between vertebrae by distance2D.
			float realStep = startPhase * pathLength + param * maneuverLength + step;
			if (spline.genericPropeties.loop)
			{
				while (realStep > this.pathLength)
				{
					realStep -= pathLength;
				}
			}

			float prevSegmentNodeDistance = 0f;
			Vec2 prevPos = (Vec2)this.spline.GetVertebra(0).point; // We need this for the first backward recursive call
			Vec2 lastPos = (Vec2)this.spline.GetVertebra(0).point;
			Vec2 segmentEndPos = (Vec2)this.spline.GetVertebra(1).point;
			for (int i = 1, l = this.spline.GetVertebraCount(); i < l; i++)
			{
				SplineData.Vertebra v = this.spline.GetVertebra(i);

				segmentEndPos = (Vec2)v.point;
				if (v.distance2D > realStep)
				{
					break;
				}
				prevPos = lastPos;
				lastPos = segmentEndPos;
				prevSegmentNodeDistance = v.distance2D;
			}

			dir = segmentEndPos - lastPos; // Can be zero segment
			if (dir.magnitude > 0f)
				dir = dir.normalized;
			else
				dir = (segmentEndPos - prevPos).normalized;

			point = lastPos + dir * (realStep - prevSegmentNodeDistance);

			param += step / maneuverLength;

			if (executeLoop)
			{
				while (param > 1f)
				{
					param -= 1f;
				}
			}
		}

		/// <summary>
		/// Converts param to a phase of the spline, wrapped on loops, for handing progress on to
		/// another spline maneuver.
		/// </summary>
		internal float GetCurrentPhase(float param)
		{
			float realStep = startPhase * pathLength + param * maneuverLength;
			if (spline.genericPropeties.loop)
			{
				while (realStep > this.pathLength)
				{
					realStep -= pathLength;
				}
			}

			return realStep / pathLength; // 'param' is loop-fitted
		}
	}
}
