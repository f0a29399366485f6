using System;
using System.Collections.Generic;
using Kite;
using KiteSerializer;
using UnityEngine;

/// <summary>
/// Controls grouped movement of ServerUnits on BlockMap terrain
/// </summary>
internal class MovementGroup
{
	/// <summary>
	/// Validation delegate used for filtering MovementMembers.
	/// <param name="mm">MovementMember that is to be validated</param>
	/// <returns>True if the MovementMember should be used for group movement</returns>
	/// </summary>
	protected delegate bool MemberValidator(MovementMember mm);

	/// <summary>
	/// Kind of movement the group performs
	/// </summary>
	protected enum Mode
	{
		Normal,
		Spline,
		Action,
		Convoy,
		Ghost,
		Follow
	}

	/// <summary>
	/// Movement-related info of a ServerUnit inside the group
	/// </summary>
	internal class MovementMember
	{
		internal ServerUnit unit;
		internal Kite.Vec2 pos;
		internal Kite.Vec2 offset;
		internal float distSqr;
		internal float distToTargetSqr;
		internal bool hasArrived;
		internal UnitCommand precalculatedUnitCommand;
		internal bool shouldReceiveCommonPath;
		internal float formationPositionX;
		internal float formationPositionZ;

		private MovementMember()
		{
		}

		internal MovementMember(ServerUnit u)
		{
			unit = u;
		}
	}

	#region cstor

	protected MovementGroup()
	{
		InitDefaultMemberValidators(false);
	}

	protected MovementGroup(bool client)
	{
		InitDefaultMemberValidators(client);
	}

	protected MovementGroup(List<ServerUnit> members, UnitCommandType command,
		UnitGroup.CommandDelegate completionDelegate = null)
	{
		this.command = new UnitCommand(command);
		isUsedOnlyForPrecalculation = false;
		dynamicBlockMapToCheck = null;
		InitDefaultMemberValidators(false);

		Create(members);

		CompletionDelegate = completionDelegate;
	}
	#endregion

	#region members

	protected MovementGroup.Mode mode = MovementGroup.Mode.Normal;
	internal UnitGroup.CommandDelegate CompletionDelegate = null;
	internal UnitGroup.CommandDelegate FirstArrivedDelegate = null;
	/// <summary>
	/// Mode to determine the shape of the group
	/// </summary>
	internal enum FormationMode
	{
		None = -1,
		Line,
		Square,
		Row
	}
	private FormationMode formationMode = FormationMode.None;
	internal FormationMode GetFormationMode() { return formationMode; }

	/// <summary>
	/// Contains MovementMember objects that represent movement-related info of a ServerUnit
	/// </summary>
	protected List<MovementMember> memberList = new List<MovementMember>();
	/// <summary>
	/// UnitGroup with which the MovementGroup is associated.
	/// Currently only used for AI (reset in UnitGroupAI::OnCommandCompleted).
	/// </summary>
	private UnitGroup unitGroup = null;
	/// <summary>
	/// A copy of the command issued to group, needed to create PrecalculatedUnitCommands for members
	/// </summary>
	protected UnitCommand command = null;
	/// <summary>
	/// Number of currently valid movement group members
	/// </summary>
	protected int unitCount = 0;

	/// <summary>
	/// Maximum speed of the group
	/// </summary>
	internal float maxSpeed = float.PositiveInfinity;
	/// <summary>
	/// Lowest acceleration of the group members
	/// </summary>
	internal float acceleration = float.PositiveInfinity;

	/// <summary>
	/// Average position of members valid for group movement
	/// </summary>
	protected Kite.Vec2 groupCenter = Kite.Vec2.zero;
	/// <summary>
	/// Average heading of members valid for group movement
	/// </summary>
	protected Kite.Angle arriveGroupHeading = Kite.Angle.Zero;
	/// <summary>
	/// Average heading of positions of members at destination
	/// </summary>
	protected Kite.Angle arriveMemberHeading = Kite.Angle.Zero;
	/// <summary>
	/// Average rotation that has to be executed to reach destination in formation
	/// </summary>
	protected float groupTurn = 0f;
	/// <summary>
	/// If the expliciteGroupAlignment flag is set, instead of the average of the members headings, the path will be aligned
	/// to the direction of the command. This way the command spline direction is respected by otherwise natural unit movement
	/// </summary>
	protected bool expliciteGroupAlignment = false;
	/// <summary>
	/// If true, group members move in parallel as a line formation. (not "X" was used in previous implementations)
	/// </summary>
	protected bool actAsHuman = false;
	/// <summary>
	/// If true, the member order around the turn is mirrored comparing to normal movement order.
	/// Used to maintain formation on circling, parallel movement on path.
	/// </summary>
	protected bool mirroredMovement = false;
	/// <summary>
	/// The squared distance between groupCenter and the member with the greatest distance within the group
	/// </summary>
	protected float radiusSqr = 0f;
	/// <summary>
	/// If true the CompletionDelegate will not be called, so it will not notify anybody about the completion of the command.
	/// This flag is set by the path precalculation to avoid any behaviour that the client doesn't know about.
	/// </summary>
	protected bool isUsedOnlyForPrecalculation = false;
	
	protected BlockMap dynamicBlockMapToCheck = null;


	/// <summary>
	/// A common path that is shared by all the members that don't have precalculated path
	/// </summary>
	internal List<Kite.Vec2> groupPath = null;
	/// <summary>
	/// Obsolete group path only used for deserializing old save games.
	/// </summary>
	[KiteSerializer.Obsolete(OriginalName = "groupPath")]
	Path groupPathOld;
	/// <summary>
	/// A common path that is shared by all the members that don't have precalculated path, using the editied splineData as a path
	/// </summary>
	SplineData groupSpline = null;
	/// <summary>
	/// Average width of the group formation, including the widest formation position/unit in consideration
	/// </summary>
	internal float formationWidth = 0f;
	/// <summary>
	/// Array stores the computed width scale for each point on the path of the group, corresponding to 
	/// how much the group formation volume had to be scaled to fit between path borders
	/// </summary>
	internal float[] pathWidthScale = null;
	/// <summary>
	/// The distance between two checks of path availability
	/// </summary>
	const float routeResolution = 13.500001f;

	/// <summary>
	/// How wide should the radius around the usual formation positions scanned
	/// Should be in relation to formationWidth, and formationWidth should be multiplied by scan factor
	/// </summary>
	const float formationScanFactor = 1.25f;
	/// <summary>
	/// The threshold for the group width-scaling of formations, if a formation has to be narrowed, it scales down to this ratio at most
	/// </summary>
	const float minFormationScale = 0.5F;
	/// <summary>
	/// Prevent the server from unregistering movementgroup members that hasn't yet been added to the server list.
	/// </summary>
	bool leaveLock = false;

	/// <summary>
	/// Validation delegate that tells whether a MovementMember is at all included in the movement group, this member decides
	/// if a group member is to be removed from the group
	/// Defaults are
	/// <see cref="MovementGroup.IsValidMemberImpl"/> for authorative MovementGroups, and <see cref="MovementGroup.IsValidMemberClientImpl"/>
	/// for client MovementGroups.
	/// </summary>
	protected MemberValidator IsValidMember;
	/// <summary>
	/// Validation delegate that tells whether a MovementMember is considered when calculating the group center position
	/// Defaults are
	/// <see cref="MovementGroup.IsValidMovementMemberImpl"/> for authorative MovementGroups, and <see cref="MovementGroup.IsValidMovementMemberClientImpl"/>
	/// for client MovementGroups.
	/// </summary>
	protected MemberValidator IsValidMovementMember;

	/// <summary>
	/// Default validation delegate that tells whether a MovementMember is at all included in the movement group, this member decides
	/// if a group member is to be removed from the group
	/// </summary>
	MemberValidator defaultIsValidMember;
	/// <summary>
	/// Default validation delegate that tells whether a MovementMember is considered when calculating the group center position
	/// </summary>
	MemberValidator defaultIsValidMovementMember;

	#endregion

	#region formation fighters props

	bool isFighting = false;
	bool hasFighters = false;
	Kite.Vec2 fightersCenter = Kite.Vec2.zero;
	bool fighterCenterValid = false;
	int fightersNode = 0;
	float fightersParam = 0;
	#endregion

	#region naval path stuff
	List<Mesh> navalPathMeshes = new List<Mesh>();
	List<Vector3> navalPathVertices = new List<Vector3>();
	List<Vector2> navalPathUVs = new List<Vector2>();
	List<Color32> navalPathColors = new List<Color32>();
	List<int> navalPathIndices = new List<int>();
	MaterialPropertyBlock navalPathMaterialProperties = null;
	internal class NavalPath
	{
		internal OneDubinsPath path;
		internal int currentManeuver;
		internal float currentManeuverParameter;
		internal Vector3 currentPos;
	}
	#endregion

	#region compare
	/// <summary>
	/// Comparison delegate that can be used to sort MovementMember objects based on their squared distance from the group center
	/// </summary>
	protected class MovementMemberComparer :
		IComparer<MovementMember>
	{

		public int Compare(MovementMember x, MovementMember y)
		{
			return x.distSqr.CompareTo(y.distSqr);
		}
	}
	protected MovementMemberComparer movementComparer = new MovementMemberComparer();
	#endregion
	#region formationLines


	class FormationPositionZComparer :
		IComparer<MovementMember>
	{

		public int Compare(MovementMember x, MovementMember y)
		{
			int result = -x.formationPositionZ.CompareTo(y.formationPositionZ);
			return result;
		}
	}
	FormationPositionZComparer formationPositionZComparer = new FormationPositionZComparer();

	class OffsetZComparer :
		IComparer<MovementMember>
	{
		public bool inverse;

		public int Compare(MovementMember x, MovementMember y)
		{
			int result = x.offset.z.CompareTo(y.offset.z);
			if (inverse)
			{
				result *= -1;
			}
			return result;
		}
	}
	OffsetZComparer offsetZComparer = new OffsetZComparer();


	class OffsetXComparer :
		IComparer<MovementMember>
	{
		public bool inverse;

		public int Compare(MovementMember x, MovementMember y)
		{
			int result = x.offset.x.CompareTo(y.offset.x);
			if (inverse)
			{
				result *= -1;
			}
			return result;
		}
	}
	OffsetXComparer offsetXComparer = new OffsetXComparer();
	#endregion

	#region scatter
	UnitCommandType[] cancellableCommands = { UnitCommandType.FollowUnit };
	FormationOffsetComparer formationOffsetComparer = new FormationOffsetComparer();
	RoutePointRequester getRoutePoint = null;
	RoutePointRequester getSplinePoint = null;
	const float infantryScatterDistance = 4f;
	const int maxScatterTries = 10;

	class FormationOffsetComparer :
		IComparer<MovementMember>
	{
		public int Compare(MovementMember x, MovementMember y)
		{
			if (x.distSqr < y.distSqr) return -1;
			if (x.distSqr > y.distSqr) return 1;
			return 0;
		}
	}
	#endregion

	#region validators
	/// <summary>
	/// Contains the default ActiveMemberValidator and MovementMemberValidator functions
	/// that are copied to the individual delegate members on movement group creation
	/// Sets the default validator functions for client or authorative server movement group.
	/// </summary>
	/// <param name="client">Whether the movement group is client or not</param>
	protected void InitDefaultMemberValidators(bool client)
	{
		defaultIsValidMember = client
			? new MemberValidator(IsValidMemberClientImpl) : new MemberValidator(IsValidMemberImpl);

		defaultIsValidMovementMember = client
			? new MemberValidator(IsValidMovementMemberClientImpl) : new MemberValidator(IsValidMovementMemberImpl);

		SetDefaultMemberValidators();
	}

	/// <summary>
	/// Sets IsActiveMember and IsValidMovementMember to the default values
	/// </summary>
	protected void SetDefaultMemberValidators()
	{
		IsValidMember = defaultIsValidMember;
		IsValidMovementMember = defaultIsValidMovementMember;
	}
	#endregion

	/// <summary>
	/// Fills member list with provided ServerUnit list
	/// </summary>
	/// <param name="members">List of units that are to be contained by the MovementGroup</param>
	/// <returns>True if MovementGroup can be initialized, because there are valid members in the provided list</returns>
	protected bool FillMembers(List<ServerUnit> members)
	{
		// One scratch MovementMember is reused for every validator call, which avoids an
		// allocation per unit. Join makes a fresh member, so the scratch object is never stored.
		MovementMember movementMember = new MovementMember(null);
		int waterMembers = 0;
		int waterCraftMembers = 0;
		for (int i = 0, count = members.Count; i < count; i++)
		{
			movementMember.unit = members[i];
			if (IsValidMember(movementMember))
			{
				if (movementMember.unit.IsWaterVehicle())
				{
					++waterMembers;
					if (!movementMember.unit.IsWatercraft())
					{
						++waterCraftMembers;
					}
				}
				else
				{
					++waterCraftMembers;
				}
			}
		}
		// Water vehicles win ties, so a group split evenly between water and land units moves as
		// the water side. Units that are water vehicles but not watercraft count on both sides.
		bool pickWater = waterCraftMembers <= waterMembers;
		// The second pass keeps only the chosen medium. With water picked, it keeps every water
		// vehicle. With land picked, it drops watercraft only, so units that are water vehicles
		// but not watercraft stay in either case.
		for (int i = 0, count = members.Count; i < count; i++)
		{
			movementMember.unit = members[i];
			if (pickWater)
			{
				if (!movementMember.unit.IsWaterVehicle())
					continue;
			}
			else
			{
				if (movementMember.unit.IsWatercraft())
					continue;
			}

			if (IsValidMember(movementMember))
			{
				// A precalculation group only records members. It never calls LeaveMovementGroup
				// or JoinMovementGroup, so the units stay in the groups they are already in.
				if (isUsedOnlyForPrecalculation)
				{
					Join(movementMember.unit);
				}
				else
				{
					movementMember.unit.LeaveMovementGroup();
					movementMember.unit.JoinMovementGroup(this);
				}
			}
		}
		// Compression is allowed here, so offsets of far-out members are already clamped before
		// any formation is built.
		if (!UpdateGroupCenter(true))
		{
			return false;
		}

		return true;
	}

	internal void Join(ServerUnit u)
	{
		memberList.Add(new MovementMember(u));
	}

	internal void Leave(ServerUnit u)
	{
		if (leaveLock)
		{
			Debug.LogError("LEAVING LOCKED MOVEMENT GROUP: " + u.name);
			return;
		}
		memberList.RemoveAll(m => m.unit == u);
	}

	internal static MovementGroup CreatePlayerMovement(List<ServerUnit> members, UnitCommand command)
	{
		MovementGroup group = new MovementGroup();
		group.mode = Mode.Normal;
		group.command = command;
		group.actAsHuman = !TerrainManager.Instance.isNavalLevel;
		group.Create(members);
		group.CreateCommand();
		group.CompletionDelegate = command.GroupCompletionDelegate;
		group.FirstArrivedDelegate = command.GroupFirstArrivedDelegate;
		return group;
	}

	internal static MovementGroup CreatePlayerScatter(List<ServerUnit> members, UnitCommand command)
	{
		MovementGroup group = new MovementGroup();
		group.mode = Mode.Normal;
		group.command = command;
		group.actAsHuman = !TerrainManager.Instance.isNavalLevel;
		group.isUsedOnlyForPrecalculation = true;
		group.Create(members);
		group.CreateScatter(group.memberList);
		return group;
	}

	internal static MovementGroup CreateGhosts(List<int> memberIDs, UnitCommand command, BlockMap dynamicBlockMapToCheck)
	{
		List<ServerUnit> members = new List<ServerUnit>();
		for (int i = 0, count = memberIDs.Count; i < count; i++)
		{
			ServerUnit unit;
			if (MonoBehaviourSingleton<GameLogic>.instance.unitsByIndex.TryGetValue(memberIDs[i], out unit) && unit != null)
			{
				members.Add(unit);
			}
		}
		return CreateGhosts(members, command, dynamicBlockMapToCheck);
	}

	internal static MovementGroup CreateGhosts(List<ServerUnit> members, UnitCommand command, BlockMap dynamicBlockMapToCheck)
	{
		MovementGroup group = new MovementGroup(true);
		group.mode = Mode.Ghost;
		group.command = command;
		group.actAsHuman = !TerrainManager.Instance.isNavalLevel;
		group.isUsedOnlyForPrecalculation = true;
		group.dynamicBlockMapToCheck = dynamicBlockMapToCheck;
		group.FillMembers(members);
		group.CreateCommand();
		return group;
	}

	internal static MovementGroup CreateMultiplayerGroup(List<ServerUnit> members, UnitCommand command, BlockMap dynamicBlockMapToCheck)
	{
		MovementGroup group = new MovementGroup();
		group.mode = Mode.Ghost;
		group.command = command;
		group.actAsHuman = !TerrainManager.Instance.isNavalLevel;
		group.isUsedOnlyForPrecalculation = true;
		group.dynamicBlockMapToCheck = dynamicBlockMapToCheck;
		group.FillMembers(members);
		group.CreateCommand();
		return group;
	}

	internal static MovementGroup CreateAIMovement(List<ServerUnit> members, UnitCommand command, UnitGroup.CommandDelegate completionDelegate = null, UnitGroup unitGroup = null)
	{
		MovementGroup group = new MovementGroup();
		group.mode = Mode.Normal;
		group.command = command;
		group.Create(members);
		group.CreateCommand();
		group.CompletionDelegate = completionDelegate;
		group.unitGroup = unitGroup;
		return group;
	}

	internal static MovementGroup CreateAISplineMovement(List<ServerUnit> members, UnitCommandType command, SplineData path, MoveMode moveMode, UnitGroup.CommandDelegate completionDelegate = null, UnitGroup unitGroup = null)
	{
		MovementGroup group = new MovementGroup();
		group.mode = Mode.Spline;
		group.command = new UnitCommand(command);
		group.groupSpline = path;
		group.Create(members);
		group.CreatePath(command, moveMode);
		group.CompletionDelegate = completionDelegate;
		group.unitGroup = unitGroup;
		return group;
	}

	/// <summary>
	/// Fills the movement group list from unit list and preparse alocations states for execution
	/// </summary>
	/// <param name="members">List of ServerUnits from which members are extracted</param>
	/// <returns>True if Initialization is successful</returns>
	protected bool Create(List<ServerUnit> members)
	{
		if (!FillMembers(members))
			return false;
		UpdateStanceAndMaxSpeed();

		return true;
	}

	private int GetMaxUnitPerFormationRow(float dragLength)
	{
		FeedbackPrototype.FormationParams formationParams = TerrainManager.Instance.isNavalLevel
		   ? FeedbackPrototype.instance.navalFormationParams : FeedbackPrototype.instance.formationParams;

		if (dragLength < formationParams.minimumDragLengthForFormations) return 0;
		// Longer drags give fewer units per row. Worked example with minimum drag 10, initial 8
		// per row, scale factor 0.5 and a minimum of 2: a drag of 14 gives 8 - (int)(0.5*4) = 6. A
		// drag of 30 gives 8 - 10 = -2, which is clamped to 2.
		int dragResult = formationParams.initialMaxUnitPerFormationRow - (int)(formationParams.formationDragScaleFactor * (dragLength - formationParams.minimumDragLengthForFormations));
		return Mathf.Max(formationParams.minimumUnitPerFormationRow, dragResult);
	}

	internal static float GetMaximumFormationDragLength()
	{
		FeedbackPrototype.FormationParams formationParams = TerrainManager.Instance.isNavalLevel
			? FeedbackPrototype.instance.navalFormationParams : FeedbackPrototype.instance.formationParams;
		// This is the drag length at which GetMaxUnitPerFormationRow reaches its floor; further
		// drag no longer changes the row size. With the numbers above it is (8-2)/0.5 + 10 = 22.
		return (formationParams.initialMaxUnitPerFormationRow - formationParams.minimumUnitPerFormationRow) / formationParams.formationDragScaleFactor +
			formationParams.minimumDragLengthForFormations;
	}

	protected void CreateCommand()
	{
		// This can call Disband when a unit-target command has lost its target. The rest of the
		// method then runs on an empty memberList.
		UpdateCommandTargetPoint(ref command.targetPoint);

		// Determine unit count per row
		PlayerId playerId = (memberList.Count > 0 && memberList[0].unit != null) ? memberList[0].unit.state.player : PlayerId.Player1;
		int maxUnitPerRow = 0;
		float dragVectorLength = 0f;
		bool forceGroupFormation = Utils.HasFlag(command.flags, CommandFlags.ForceGroupFormation);
		// A single unit never gets a line formation, even if the command forces one.
		if (memberList.Count <= 1)
		{
			maxUnitPerRow = 0;
		}
		else if (forceGroupFormation)
		{
			maxUnitPerRow = 6;
		}
		else if (command.intParam > 0)
		{
			maxUnitPerRow = command.intParam;
		}
		// Formation drags don't work in AI at the moment. To enable, remove "&& MonoBehaviourSingleton<GameLogic>.instance.IsHuman(playerId)"
		else if (DebugSettings.lineFormationsEnabled && MonoBehaviourSingleton<GameLogic>.instance.IsHuman(playerId) && command.inputReleasePoint != Vector3.zero)
		{
			// Only the horizontal drag length counts, because the vector is cast to Vec2 before
			// taking its magnitude.
			dragVectorLength = ((Vec2)(command.inputReleasePoint - command.targetPoint)).magnitude;
			FeedbackPrototype.FormationParams formationParams = TerrainManager.Instance.isNavalLevel
			? FeedbackPrototype.instance.navalFormationParams : FeedbackPrototype.instance.formationParams;
			if (dragVectorLength > formationParams.minimumDragLengthForFormations)
			{
				maxUnitPerRow = GetMaxUnitPerFormationRow(dragVectorLength);
			}
		}

		if (maxUnitPerRow > 0)
		{
			const float scalingFactor = 1.0f;
			command.useLineFormation = true;
			// The center is recomputed without compression because line formations lay members out
			// from their real offsets. Clamped offsets would distort the rows.
			UpdateGroupCenter(false);
			CreateMoveCommand(command, scalingFactor, maxUnitPerRow, dragVectorLength);
		}
		else
		{
			Vec2 delta = (Vec2)command.targetPoint - groupCenter;

			// Human groups whose target lies inside their own radius (or whose radius is zero)
			// shrink offsets to 35%. This keeps a short move from spreading the group back out to
			// its current spacing.
			if (MonoBehaviourSingleton<GameLogic>.instance.IsHuman(playerId)
				&& ((delta.sqrMagnitude < radiusSqr && memberList.Count > 1) || radiusSqr == 0f))
			{
				CreateMoveCommand(command, 0.35f);
			}
			else
			{
				CreateMoveCommand(command);
			}
		}
	}

	internal Vector3 GetCommandPosition()
	{
		if (command != null)
			return command.targetPoint;
		else
			return Vector3.zero;
	}

	internal CommandFlags GetCommandFlags()
	{
		if (command != null)
			return command.flags;
		else
			return CommandFlags.None;
	}

	internal UnitCommandType GetCommandType()
	{
		if (command != null)
			return command.commandType;
		else
			return UnitCommandType.Stop;
	}

	internal bool IsQueueOriginatedCommand()
	{
		if (command == null) { return false; }
		return Utils.HasFlag(command.flags, CommandFlags.GroupQueueOriginated);
	}

	internal bool IsAttackMoveCommand()
	{
		return command.commandType == UnitCommandType.AttackMoveOnPath ||
			command.commandType == UnitCommandType.AttackMoveToPoint ||
			command.commandType == UnitCommandType.AttackMoveToPointWithDir ||
			command.commandType == UnitCommandType.AttackMoveWithBanzaiCharge;
	}

	internal void UpdateCommandQueueStateForMembers()
	{
		foreach (var member in memberList)
		{
			if (member.unit == null) { continue; }
			if (command != null) 
			{
				member.unit.state.movementGroupCommandFlags = command.flags;
				member.unit.state.movementGroupTargetPoint = command.targetPoint;
			}
			else 
			{
				member.unit.state.movementGroupCommandFlags = CommandFlags.None;
				member.unit.state.movementGroupTargetPoint = Vector3.zero;
			}
		}
	}

	internal void SetCommandToQueueOriginated()
	{
		if (command == null) { return; }
		command.flags |= CommandFlags.GroupQueueOriginated;
		UpdateCommandQueueStateForMembers();
	}

	private void UpdateCommand()
	{
		// Commands can keep following units, in which case the target must be updated
		Vector3 newTargetPoint = command.targetPoint;
		UpdateCommandTargetPoint(ref newTargetPoint);
		// The command is rebuilt only when the followed target has moved past the driver's
		// threshold. Without this check, formations would be recalculated every server update.
		if (DriverBase.CheckTargetChangeThreshold((Vector3)groupCenter, command.targetPoint, newTargetPoint))
		{
			// The center is refreshed first because CreateCommand computes member offsets from
			// groupCenter.
			UpdateGroupCenter(!command.useLineFormation);
			if (command != null) { command.flags |= CommandFlags.SuppressVoice; } // New commands of the same type get issued to the group periodically when following
			CreateCommand();
		}
	}

	/// <summary>
	/// If the command is a unit command, set the target accordingly.
	/// Disbands the group if the target is no longer valid.
	/// </summary>
	protected void UpdateCommandTargetPoint(ref Vector3 targetPoint)
	{
		if (command.IncludesUnitTarget() || command.IsRangeInterval())
		{
			ServerUnit targetUnit = command.targetUnit;
			// A range-interval command keeps running without a target unit and simply keeps its
			// old target point.
			if (targetUnit == null && !command.IsRangeInterval())
			{
				Disband();
				return;
			}

			if (targetUnit != null)
				targetPoint = targetUnit.ServerPosition;
		}
	}

	/// <summary>
	/// Calculates groupCenter as the average of group members
	/// </summary>
	/// <returns>True if a valid average was calculated, false otherwise</returns>
	/// <param name="allowCompression">If true, members near the center than the averaged position will be treated 
	/// as being there, maintaining the same formation diameter, live only if human is moving</param>
	protected bool UpdateGroupCenter(bool allowCompression)
	{
		unitCount = 0;
		groupCenter = Kite.Vec2.zero;
		int stationaryCount = 0;
		Kite.Vec2 stationaryCenter = Kite.Vec2.zero;
		float totalGroupSize = 0f;

		PlayerId group_owner = PlayerId.Player1;
		bool isAISkirmishUnitGroup = false;
		if (memberList.Count > 0 && memberList[0] != null)
		{
			// This reads memberList[0].unit without a null check; only the MovementMember is
			// checked.
			group_owner = memberList[0].unit.state.player;
			isAISkirmishUnitGroup = memberList[0].unit.unitGroup != null && memberList[0].unit.unitGroup.IsSkirmishAI();
		}

		// actAsHuman can only be switched off here, never on, except for skirmish AI groups. On
		// naval levels it is always false.
		actAsHuman = (
			MonoBehaviourSingleton<GameLogic>.instance.IsHuman(group_owner) && actAsHuman ||
			isAISkirmishUnitGroup
			) && !TerrainManager.Instance.isNavalLevel;


		for (int i = 0, count = memberList.Count; i < count; i++)
		{
			MovementMember item = memberList[i];
			if (IsValidMember(memberList[i]))
			{ // The group can be finished with the command if there are valid members
				if (IsValidMovementMember(memberList[i]))
				{
					// Members that cannot move on their own don't affect the center when any
					// mobile member exists. They are used only as a fallback center.
					groupCenter += (Kite.Vec2)item.unit.ServerPosition;
					unitCount++;
				}
				else
				{ // The member is still useful for calculating the group position
					stationaryCenter += (Kite.Vec2)item.unit.ServerPosition;
					stationaryCount++;
				}

				totalGroupSize += item.unit.prototype.unitSize;
			}
		}

		// With no valid members the previous radiusSqr and offsets are left untouched, and the
		// caller sees false.
		if (unitCount <= 0 && stationaryCount <= 0)
			return false;

		if (unitCount > 0)
		{
			groupCenter /= (float)unitCount;
		}
		else
		{
			groupCenter = stationaryCenter / (float)stationaryCount;
		}

		Vec2 actAsHumanGroupCenter = Vec2.zero;
		int actAsHumanCount = 0;
		// Worked example: members whose unit sizes total 100 give a cut-off of max(17, 30) = 30.
		// Members farther from the average count as stragglers.
		float maxDistance = Mathf.Max(17f, totalGroupSize * 0.3f);
		float maxDistanceSqr = Utils.Sqr(maxDistance);
		// radiusSqr is never reset in this method, so it only grows over the group's lifetime.
		for (int i = 0, count = memberList.Count; i < count; i++)
		{
			MovementMember movementMember = memberList[i];
			movementMember.pos = (Vec2)movementMember.unit.ServerPosition;

			movementMember.offset = movementMember.pos - groupCenter;
			movementMember.distSqr = movementMember.offset.sqrMagnitude;
			if (actAsHuman)
			{
				// Stragglers outside maxDistance are excluded both from the radius and from the
				// human-style center.
				if (movementMember.distSqr <= maxDistanceSqr)
				{
					if (movementMember.distSqr > radiusSqr)
					{
						radiusSqr = movementMember.distSqr;
					}
					actAsHumanGroupCenter += (Vec2)movementMember.unit.ServerPosition;
					actAsHumanCount++;
				}
			}
			else
			{
				if (movementMember.distSqr > radiusSqr)
				{
					radiusSqr = movementMember.distSqr;
				}
			}
		}

		if (actAsHuman)
		{
			if (actAsHumanCount > 0)
			{
				// The center is re-averaged over the non-stragglers only, so outliers do not drag
				// the formation.
				groupCenter = actAsHumanGroupCenter / (float)actAsHumanCount;
			}

			for (int i = 0, count = memberList.Count; i < count; i++)
			{
				MovementMember movementMember = memberList[i];
				movementMember.offset = movementMember.pos - groupCenter;
				movementMember.distSqr = movementMember.offset.sqrMagnitude;
				// Offsets are clamped to maxDistance while keeping their direction, so far units
				// end up on the formation rim instead of keeping their full distance.
				if (movementMember.distSqr > maxDistanceSqr && allowCompression)
				{ // compress for circling
					movementMember.offset = movementMember.offset.normalized * maxDistance;
					movementMember.distSqr = movementMember.offset.sqrMagnitude;
				}
			}
		}


		return true;
	}

	private bool ShouldAutoReverse(UnitCommand unitCommand)
	{
		Kite.Vec2 order_dir = (Kite.Vec2)unitCommand.targetPoint - groupCenter;
		Kite.Vec2 fwd = order_dir.normalized;

		float sumYawDegrees = 0f;
		Kite.Vec2 sumYawDir = Kite.Vec2.zero;
		for (int i = 0, count = memberList.Count; i < count; i++)
		{
			ServerUnit u = memberList[i].unit;
			sumYawDir += u.ServerYaw.ToDir();
		}
		// Headings are averaged as direction vectors, so values near the ±180 wrap stay on the
		// correct side.
		sumYawDegrees = Kite.Angle.FromDir(sumYawDir).degrees;

		// Reversing applies only to short moves (under 15 units) toward a point more than 90°
		// behind the group's facing.
		if (Kite.Angle.Abs(Kite.Angle.FromDir(fwd) - Kite.Angle.FromDegrees(sumYawDegrees)).degrees > 90f)
		{
			const float maxDistance = 15f;
			if (order_dir.magnitude < maxDistance)
			{
				return true;
			}
		}

		return false;
	}

	private void PrepareMember(MovementMember mm, UnitCommand command, BlockMap blockMapToMarkDynamic, float scalingFactor = 1.0f)
	{
		// Each member gets its own copy of the command so that per-member target, alignment and
		// reverse mode don't leak into the shared command.
		UnitCommand precalc_command = UnitCommand.Duplicate(command);

		// this might be overriden by move command groups
		precalc_command.AddAlignment(arriveMemberHeading.degrees);
		Vector3 dirOff = scalingFactor * (Vector3)mm.offset;

		// Line-formation offsets are already rotated into the arrival heading in OrganizeLine.
		// Other offsets still have to be turned by groupTurn.
		if (command.useLineFormation)
		{
			precalc_command.targetPoint += dirOff;
		}
		else
		{
			precalc_command.targetPoint += Quaternion.AngleAxis(groupTurn, Vector3.up) * dirOff;
		}

		float member_size = GetMovementAllocationSize(mm.unit);

		if (IsValidMovementMember(mm))
		{
			BlockMap.EBlockFlag movementFlags = Path.GetMovementFlags(mm.unit, precalc_command.blockOverride);
			if (dynamicBlockMapToCheck != null)
			{
				// For ghost and multiplayer precalculation, dynamic blocks come from the separate
				// block map. The live map's Dynamic flag is ignored so real unit positions don't
				// displace the preview.
				movementFlags = movementFlags & ~BlockMap.EBlockFlag.Dynamic;
			}

			precalc_command.targetPoint = FindNearestValidFormationPoint(command.targetPoint, precalc_command.targetPoint, mm.unit.prototype.unitSize, member_size, movementFlags);

			// The chosen spot is marked Dynamic right away. This keeps members prepared later from
			// picking the same cell; the order of PrepareMember calls decides who gets the
			// preferred spots.
			blockMapToMarkDynamic.MarkBlockmap((Vec2)precalc_command.targetPoint, member_size, BlockMap.EBlockFlag.Dynamic);
		}
		else
		{
			// Stationary members reserve their current position instead of a target.
			blockMapToMarkDynamic.MarkBlockmap((Vec2)mm.unit.ServerPosition, member_size, BlockMap.EBlockFlag.Dynamic);
		}

		// Under ForceReverseForEliteMembers only elite ground vehicles reverse; other elite units
		// keep the mode as given.
		if (command.reverseMode == ReverseMode.ForceReverseForEliteMembers && mm.unit.state.elite)
		{
			if (mm.unit.IsGroundVehicle())
			{
				precalc_command.reverseMode = ReverseMode.ForceReverse;
			}
		}


		mm.precalculatedUnitCommand = precalc_command;
	}

	private float GetMovementAllocationSize(ServerUnit unit)
	{
		if (actAsHuman)
		{
			const float movementAllocationSize = 8f;
			const float movementAllocationMarginSize = 1.5f;
			// Human-style groups reserve the unit size plus 1.5, capped at 8, so large units don't
			// claim huge areas. Example: size 3 reserves 4.5, and size 10 reserves 8.
			return Mathf.Min(movementAllocationSize, unit.prototype.unitSize + movementAllocationMarginSize);
		}
		else
		{
			return unit.prototype.unitSize;
		}
	}

	private bool ApplyFormationRotation(UnitCommand command)
	{
		bool actLikeHumans = TerrainManager.Instance.isNavalLevel ? true : actAsHuman;
		// Naval levels always behave like humans here. Formation rotation is applied for aligned
		// line formations, or whenever the group is not human-style.
		return command.IncludesAlignment() && command.useLineFormation || !actLikeHumans;
	}

	private static bool IsUnitFrontLiner(UnitPrototype up)
	{
		if (up.IsFrontlineVehicle())
			return true;
		if (up.watercraftType == WatercraftType.Cruiser)
			return true;
		return false;
	}

	private static bool IsUnitBackLiner(UnitPrototype up)
	{
		if (up.IsSupportVehicle())
			return true;
		if (up.watercraftType == WatercraftType.AircraftCarrier)
			return true;
		return false;
	}

	private void CreateLineFormation(float groupYaw, int maxUnitPerRow)
	{
		FeedbackPrototype.FormationParams formationParams = TerrainManager.Instance.isNavalLevel
		   ? FeedbackPrototype.instance.navalFormationParams : FeedbackPrototype.instance.formationParams;

		// These are the right and forward unit vectors of the arrival heading. Offsets projected
		// on them give each member's lateral and depth position in the formation.
		Vec2 formationDesginatedRight = (Vec2)(Quaternion.AngleAxis(arriveGroupHeading.degrees + 90f, Vector3.up) * (Vector3)Vec2.forward);
		Vec2 formationDesginatedForward = (Vec2)(Quaternion.AngleAxis(arriveGroupHeading.degrees, Vector3.up) * (Vector3)Vec2.forward);

		List<MovementMember> frontliners = new List<MovementMember>();
		List<MovementMember> infantry = new List<MovementMember>();
		List<MovementMember> backliners = new List<MovementMember>();
		List<MovementMember> midliners = new List<MovementMember>();
		List<MovementMember> medics = new List<MovementMember>();

		for (int i = 0, count = memberList.Count; i < count; i++)
		{
			MovementMember item = memberList[i];
			// Members are ranked by where they would stand after the group turn, so the one at the
			// front now stays in front after turning.
			Vec2 itemOffsetRotated = Vec2.Rotate(item.offset, groupTurn);
			item.formationPositionX =  formationDesginatedRight.x * itemOffsetRotated.x + formationDesginatedRight.z * itemOffsetRotated.z;
			item.formationPositionZ = formationDesginatedForward.x * itemOffsetRotated.x + formationDesginatedForward.z * itemOffsetRotated.z;

			if (item.unit.IsInfantry())
			{
				if(item.unit.prototype.subtype == Subtype.Medic)
				{
					medics.Add(item);
				}
				else
				{
					infantry.Add(item);
				}
				
			}
			else if (IsUnitFrontLiner(item.unit.prototype))
			{
				frontliners.Add(item);
			}
			else if (IsUnitBackLiner(item.unit.prototype))
			{
				backliners.Add(item);
			}
			else
			{
				midliners.Add(item);
			}
		}

		float currentFormationZ = 0f;
		int numOfVehicleLines = 0;
		Vec2 size = Vec2.zero;
		// Each vehicle class uses its own gap after its lines: combat gap for frontliners, normal
		// gap for midliners, support gap for backliners.
		float currentZof = formationParams.combatVerticalGapDistance;
		float infantryLineGap = formationParams.infantryGapDistance;

		// Frontliners, then midliners, then backliners are laid out at decreasing Z. The shared
		// currentFormationZ carries the depth from one class to the next.
		DistributeUnitsToLines(frontliners, maxUnitPerRow, ref currentFormationZ, ref numOfVehicleLines, ref size, false, infantryLineGap, currentZof);
		currentZof = formationParams.verticalGapDistance;
		DistributeUnitsToLines(midliners, maxUnitPerRow, ref currentFormationZ, ref numOfVehicleLines, ref size, false, infantryLineGap, currentZof);
		currentZof = formationParams.supportVerticalGapDistance;
		DistributeUnitsToLines(backliners, maxUnitPerRow, ref currentFormationZ, ref numOfVehicleLines, ref size, false, infantryLineGap, currentZof);

		// Leave more space between infantry and vehicle units
		if (numOfVehicleLines > 0)
			currentFormationZ = -0.5f * formationParams.verticalGapDistance - 0.5f;
		else
			currentFormationZ = 0f;

		currentZof = formationParams.verticalGapDistance;
		// Infantry rows hold three times as many units, since infantry is packed more tightly.
		DistributeUnitsToLines(infantry, 3 * maxUnitPerRow, ref currentFormationZ, ref numOfVehicleLines, ref size, true, infantryLineGap, currentZof);
		DistributeUnitsToLines(medics, 3 * maxUnitPerRow, ref currentFormationZ, ref numOfVehicleLines, ref size, true, infantryLineGap, currentZof);

		if (size.z > 0)
		{
			// The aspect ratio is full width over depth. Example: half-width 20 and depth 10 give
			// a ratio of 4, which is Line; half-width 3 and depth 20 give 0.3, which is Row.
			float ratio = (size.x * 2) / size.z;
			if (ratio < 0.55f)
			{
				formationMode = FormationMode.Row;
			}
			else if (ratio > 2.0f)
			{
				formationMode = FormationMode.Line;
			}
			else
			{
				formationMode = FormationMode.Square;
			}
		}
		else
		{
			// A depth of zero means a single row, which is always reported as a Line.
			formationMode = FormationMode.Line;
		}
	}

	private void DistributeUnitsToLines(List<MovementMember> units, int maxUnitsPerRow, ref float currentFormationZ, ref int numOfVehicleLines, ref Vec2 size, bool isInfantry, float infantryLineGap, float lineGap)
	{
		// The sort is by descending formationPositionZ, so members nearest the front fill the
		// first rows.
		units.Sort(formationPositionZComparer);
		List<MovementMember> currentLine = new List<MovementMember>();

		for (int i = 0, count = units.Count; i < count; i++) // Leaving lateral and vertical distribution for later, as it is trivial to calculate them
		{
			MovementMember item = units[i];
			currentLine.Add(item);
			// A row is flushed as soon as it is full. The last, partial row is handled after the
			// loop.
			if (currentLine.Count == maxUnitsPerRow)
			{
				OrganizeLine(currentLine, maxUnitsPerRow, ref currentFormationZ, ref numOfVehicleLines, ref size, isInfantry, infantryLineGap, lineGap);
				currentLine = new List<MovementMember>();
				if (!isInfantry)
					numOfVehicleLines += 1;
			}
		}

		if (currentLine.Count > 0) // Remainder
		{
			OrganizeLine(currentLine, maxUnitsPerRow, ref currentFormationZ, ref numOfVehicleLines, ref size, isInfantry, infantryLineGap, lineGap);
			if (!isInfantry)
				numOfVehicleLines += 1;
		}
	}

	private void OrganizeLine(List<MovementMember> currentLine, int maxUnitsPerRow, ref float currentFormationZ, ref int numOfVehicleLines, ref Vec2 size,
		bool isInfantry, float infantryLineGap, float lineGap)
	{
		FeedbackPrototype.FormationParams formationParams = FeedbackPrototype.instance.formationParams;

		if (TerrainManager.Instance.isNavalLevel)
		{
			formationParams = FeedbackPrototype.instance.navalFormationParams;
			// On naval levels every line after the first vehicle line is pushed back one extra
			// gap, which doubles the spacing between ship lines.
			if(numOfVehicleLines > 0)
			{
				currentFormationZ -= lineGap;
			}
		}

		Vec2 sumOffset = Vec2.zero;

		for (int i = 0, count = currentLine.Count; i < count; i++)
		{
			MovementMember item = currentLine[i];
			sumOffset.x += Mathf.Abs(item.offset.x);
			sumOffset.z += Mathf.Abs(item.offset.z);
		}
		bool ZOriented;
		// The axis on which the line's current offsets spread more decides the left-to-right
		// order. This keeps units from crossing paths on the way to their slots.
		if (sumOffset.z > sumOffset.x)
		{
			ZOriented = true;
		}
		else
		{
			ZOriented = false;
		}



		if (ZOriented)
		{
			// The sort direction is flipped with the heading so the order left to right stays the
			// same after the rotation below.
			offsetZComparer.inverse = arriveGroupHeading.degrees > 0;
			currentLine.Sort(offsetZComparer);
		}
		else
		{
			offsetXComparer.inverse = arriveGroupHeading.degrees < -90 || arriveGroupHeading.degrees > 90;
			currentLine.Sort(offsetXComparer);
		}

		for (int i = 0, count = currentLine.Count; i < count; i++)
		{
			MovementMember item = currentLine[i];

			if (isInfantry)
			{
				// Infantry lines start at -0.5*count*gap and so sit half a gap left of center.
				// Every second soldier is staggered one unit back.
				item.offset = new Kite.Vec2(i * formationParams.infantryGapDistance - 0.5f * currentLine.Count * formationParams.infantryGapDistance, currentFormationZ);
				if (i % 2 == 1)
				{
					item.offset.z += 1;
				}
			}
			else
			{
				// Vehicles are centered exactly. Example: 3 units with gap 10 sit at -10, 0 and
				// 10.
				item.offset = new Kite.Vec2(i * formationParams.horizontalGapDistance - 0.5f * (currentLine.Count - 1) * formationParams.horizontalGapDistance, currentFormationZ);
			}

			// size is measured before the rotation, so it describes the formation in its own
			// frame.
			size.x = Mathf.Max(size.x, Mathf.Abs(item.offset.x));
			size.z = Mathf.Max(size.z, Mathf.Abs(item.offset.z));

			// Offsets are rotated here into world orientation for the arrival heading.
			item.offset = Kite.Vec2.Rotate(item.offset, arriveGroupHeading.degrees);
		}

		if (isInfantry)
		{
			if (numOfVehicleLines > 0)
			{
				currentFormationZ -= lineGap;
				numOfVehicleLines -= 1;
			}
			else
			{
				currentFormationZ -= infantryLineGap;
			}
		}
		else
		{
			currentFormationZ -= lineGap;
		}
	}

	protected virtual void CreateMoveCommand(UnitCommand command, float scalingFactor = 1.0f, int maxUnitPerRow = 3, float dragVectorLength = 0f)
	{
		groupTurn = 0f;
		arriveMemberHeading = command.IncludesAlignment() ?
			Kite.Angle.FromDegrees(command.direction) : Kite.Angle.FromDir((Vec2)command.targetPoint - groupCenter);

		// Members nearest the center come first, so they are prepared first and get the best free
		// spots.
		memberList.Sort(movementComparer);

		if (!command.IncludesAlignment())
		{
			if (ShouldAutoReverse(command) || command.reverseMode == ReverseMode.ForceReverse)
			{
				command.reverseMode = ReverseMode.ForceReverse;
				// When reversing, units arrive facing away from the target, so the arrival heading
				// is turned by 180°.
				arriveMemberHeading += Kite.Angle.FromDegrees(180f);
			}
		}

		float sumMemberYawDegrees = 0f;
		if (ApplyFormationRotation(command))
		{
			int usedUnitCount = 0;
			for (int i = 0, count = memberList.Count; i < count; i++)
			{
				MovementMember item = memberList[i];
				// Infantry is left out of the turn average so the vehicles' facing decides the
				// rotation. Infantry only counts when the group has no vehicles.
				if (IsValidMember(item) && item.unit.prototype.type != UnitType.Infantry)
				{
					// The subtraction is done on Angle, so each difference wraps before being
					// averaged. The infantry-only fallback below subtracts raw degrees and does
					// not wrap.
					groupTurn += (arriveMemberHeading - item.unit.ServerYaw).degrees;
					sumMemberYawDegrees += item.unit.ServerYaw.degrees;
					usedUnitCount++;
				}
			}

			if (usedUnitCount > 0)
			{
				groupTurn /= usedUnitCount;
				sumMemberYawDegrees /= usedUnitCount;
			}
			else if (memberList.Count > 0)
			{
				for (int i = 0, count = memberList.Count; i < count; i++)
				{
					ServerUnit item = memberList[i].unit;
					groupTurn += arriveMemberHeading.degrees - item.ServerYaw.degrees;
				}
				groupTurn /= memberList.Count;
			}

			arriveGroupHeading = arriveMemberHeading;
		}
		else
		{
			groupTurn = 0f;
			arriveGroupHeading = Kite.Angle.Zero;
			// Without rotation, path directions follow the command alignment (see GetPathDir)
			// instead of average member headings.
			expliciteGroupAlignment = true;
		}

		BlockMap blockMapToMarkDynamic = dynamicBlockMapToCheck != null ?
			dynamicBlockMapToCheck : TerrainManager.Instance.surfaceMap.blockMap;

		BlockMap.EBlockFlag movementMask = BlockMap.EBlockFlag.MapEdge;
		BlockMap.EBlockFlag movementMaskWithMembers = BlockMap.EBlockFlag.None;
		float maxUnitSize = 1f;

		if (command.useLineFormation)
		{
			CreateLineFormation(sumMemberYawDegrees, maxUnitPerRow);
		}

		// Stationary members are prepared first so their current cells are already blocked when
		// the moving members look for target spots.
		for (int i = 0, count = memberList.Count; i < count; i++)
		{
			MovementMember item = memberList[i];
			if (!IsValidMovementMember(item))
			{
				PrepareMember(item, command, blockMapToMarkDynamic, scalingFactor);
			}
		}

		for (int i = 0, count = memberList.Count; i < count; i++)
		{
			MovementMember item = memberList[i];
			bool hasValidArriveOffset = false;
			if (IsValidMovementMember(item))
			{
				PrepareMember(item, command, blockMapToMarkDynamic, scalingFactor);
				hasValidArriveOffset = true;
			}

			item.shouldReceiveCommonPath = true;
			BlockMap.EBlockFlag moveFlags = Path.GetMovementFlags(item.unit, command.blockOverride);
			movementMask |= moveFlags;
			if (hasValidArriveOffset)
			{
				movementMaskWithMembers |= moveFlags;
			}
			maxUnitSize = Mathf.Max(maxUnitSize, item.unit.prototype.unitSize);
		}

		// A group containing deep-water units avoids shallow water and coast. A group with
		// shallow-water units avoids coast. This way the shared path stays usable for the most
		// restricted hulls.
		if (actAsHuman)
		{
			if ((movementMaskWithMembers & BlockMap.EBlockFlag.DeepWater) == BlockMap.EBlockFlag.DeepWater)
			{
				movementMask &= ~(BlockMap.EBlockFlag.ShallowWater | BlockMap.EBlockFlag.Coast);
			}
			else if ((movementMaskWithMembers & BlockMap.EBlockFlag.ShallowWater) == BlockMap.EBlockFlag.ShallowWater)
			{
				movementMask &= ~BlockMap.EBlockFlag.Coast;
			}
		}

		// The Dynamic marks were only needed to spread targets apart. They must be removed before
		// pathfinding or the group would block its own route.
		UnmarkTemporaryBlockmapAllocations(blockMapToMarkDynamic);

		if (!isUsedOnlyForPrecalculation)
		{
			Path path = new Path();
			FindGroupPath(path, groupCenter, (Vec2)command.targetPoint, maxUnitSize,
				movementMask & ~command.blockOverride);
			int path_length = groupPath.Count;
			// Commands are issued only if a path with at least two points was found. Otherwise no
			// member receives its command.
			if (path_length >= 2)
			{
				// ExecuteCommand can make a unit leave its old group, which would call Leave on
				// this group while memberList is being iterated.
				leaveLock = true;
				for (int i = 0, count = memberList.Count; i < count; i++)
				{
					MovementMember item = memberList[i];
					if (!item.shouldReceiveCommonPath) continue;
					if (IsValidMovementMember(item))
					{
						Vec2 groupToMemberOffset = (Vec2)(item.precalculatedUnitCommand.targetPoint - command.targetPoint);
						// The stored offset is in the arrival-heading frame so drivers can reapply
						// it along a path with another direction.
						groupToMemberOffset = Vec2.Rotate(groupToMemberOffset, -arriveGroupHeading.degrees);
						item.precalculatedUnitCommand.group = this;
						item.precalculatedUnitCommand.offset = groupToMemberOffset;
					}

					item.precalculatedUnitCommand.CompletionDelegate += OnMemberArrived;
					item.unit.ExecuteCommand(item.precalculatedUnitCommand, true);
				}
				leaveLock = false;
			}
		}
	}

	static Profiler.Section profileFindPath = new Profiler.Section("MovementGroup.Path.FindPath", Profiler.Frame.Server);
	static Profiler.Section profileShowGhost = new Profiler.Section("MovementGroup.ShowGhostMembers", Profiler.Frame.Client);
	/// <summary>
	/// Creates common group from the current group center towards the command's target
	/// </summary>
	/// <param name="path">ServerPath object through which the path is calculated</param>
	/// <param name="from">Startpoint of the path</param>
	/// <param name="to">Endpoint of the path</param>
	/// <param name="size">Size of the pathing member, usually the largest that needs to be considered</param>
	/// <param name="blockFlags">Flags that are taken into account when searching for path (like coastal restrictions or enemy range)</param>
	protected void FindGroupPath(Path path, Vec2 from, Vec2 to, float size, BlockMap.EBlockFlag blockFlags)
	{
		profileFindPath.Begin();

		path.FindPath(from, to, size, -1f, blockFlags, Path.PathOptions.None);
		groupPath = path.vectorPath;
		int pathCount = groupPath.Count;

		if (actAsHuman && pathCount > 1)
		{
			Vec2 fromTo = to - from;
			Vec2 groupForward = arriveGroupHeading.ToDir();
			// When the heading points away from the travel direction, the member order along the
			// path is mirrored so the formation does not cross over itself.
			mirroredMovement = Vec2.Dot(fromTo, groupForward) < 0;

			formationWidth = 0f;
			Vec2 endSegmentDir = GetPathDir(pathCount - 1).ToDir();
			endSegmentDir.Normalize();

			Vec2 dir_perp_end = Vec2.Perpendicular(endSegmentDir, 1f);

			for (int i = 0, count = memberList.Count; i < count; i++)
			{
				MovementMember item = memberList[i];
				if (!item.shouldReceiveCommonPath) continue;
				if (IsValidMovementMember(item))
				{
					// Formation width is the largest sideways offset relative to the final
					// segment.
					float height = Mathf.Abs(Vec2.Dot(item.offset, dir_perp_end));
					formationWidth = Mathf.Max(formationWidth, height);
				}
			}


			if (formationWidth > 0f)
			{
				// Increase groupPath resolution - can't use Kite.Route.Resample() because it sampler exactly
				Vec2 segmentStart = groupPath[0];
				List<Vec2> formationPath = new List<Vec2>();
				formationPath.Add(segmentStart);
				for (int i = 1, count = pathCount; i < count; i++)
				{
					Vec2 segmentEnd = groupPath[i];
					float fullLength = (segmentEnd - segmentStart).magnitude;
					if (fullLength > routeResolution)
					{
						// Long segments are split into equal pieces of at most routeResolution.
						// Example: a 30-long segment gives floor(30/13.5)=2 inner points at 10 and
						// 20.
						int times = Mathf.FloorToInt(fullLength / routeResolution);
						float scale = 1.0f / (times + 1);
						Vec2 fullOffset = segmentEnd - segmentStart;
						for (int j = 0; j < times; j++)
						{
							formationPath.Add(segmentStart + (j + 1) * scale * fullOffset);
						}
					}

					segmentStart = segmentEnd;
					formationPath.Add(segmentStart);
				}

				groupPath = formationPath;
				pathWidthScale = new float[groupPath.Count];

				float inverseFormationWidth = 1f / formationWidth;
				// The scan reaches 25% beyond the formation width so the group has clearance at
				// the path edges.
				formationWidth *= formationScanFactor;
				for (int i = 0, count = groupPath.Count; i < count; i++)
				{
					Vec2 pathDir = GetPathHeading(i);
					pathDir.Normalize();
					Vec2 pathDirPerp = Vec2.Perpendicular(pathDir);
					Vec2 pathCenter = groupPath[i];

					Vec2 pathEnd = pathCenter + pathDirPerp * formationWidth;
					Vec2 pathStart = pathCenter - pathDirPerp * formationWidth;

					pathEnd = TerrainManager.Instance.surfaceMap.blockMap.ProjectPosition(pathCenter, pathEnd, size, blockFlags);
					pathStart = TerrainManager.Instance.surfaceMap.blockMap.ProjectPosition(pathCenter, pathStart, size, blockFlags);
					// Each path point is moved to the middle of the free corridor. The stored
					// scale is the free half-width over the formation width, clamped to 0.5..1.
					// Example: 12 free against width 20 gives 0.6.
					groupPath[i] = (pathEnd + pathStart) * 0.5f;
					pathWidthScale[i] = Mathf.Clamp(0.5f * (pathStart - pathEnd).magnitude * inverseFormationWidth, minFormationScale, 1.0f);
				}
			}

		}
		profileFindPath.End();
	}

	/// <summary>
	/// Used when calculating paths, when driver is invoked on an offseted spline
	/// </summary>
	/// <returns>The dir.</returns>
	/// <param name="at">At.</param>
	internal Kite.Angle GetPathDir(int at)
	{
		if (expliciteGroupAlignment)
		{
			return arriveGroupHeading;
		}

		int pathPointCount = groupPath.Count;
		if (pathPointCount < 2)
			return Kite.Angle.Zero;

		if (at == 0)
		{
			// The first point uses the group's heading before its turn, so movement starts from
			// the facing the group has now.
			return Kite.Angle.FromDegrees(arriveGroupHeading.degrees - groupTurn);
		}
		else if (at >= pathPointCount - 1)
		{
			return arriveGroupHeading;
		}

		return Kite.Angle.FromDir(GetSegmentHeading(at) * (mirroredMovement ? -1f : 1f));
	}

	internal Kite.Vec2 GetPathHeading(int at)
	{
		int pathPointCount = groupPath.Count;
		if (pathPointCount < 2)
			return Kite.Vec2.forward;

		if (at == 0)
		{
			return groupPath[at + 1] - groupPath[at];
		}
		else if (at >= pathPointCount - 1)
		{
			return groupPath[at] - groupPath[at - 1];
		}

		return GetSegmentHeading(at);
	}

	/// <summary>
	/// Returns the precalculated scale to apply on group formations, that determines how wide the formation should be drawn
	/// </summary>
	/// <returns>The path width scale.</returns>
	/// <param name="at">At.</param>
	internal float GetPathWidthScale(int at)
	{
		if (pathWidthScale == null)
			return 1f;

		if (at >= 0 && at < pathWidthScale.Length)
		{
			return pathWidthScale[at];
		}

		return 1f;
	}

	/// <summary>
	/// Approximated heading defined as the sum of the previous and next segment, divided by two
	/// </summary>
	private Kite.Vec2 GetSegmentHeading(int at)
	{
		Kite.Vec2 prevDir = groupPath[at] - groupPath[at - 1];
		prevDir.Normalize();
		Kite.Vec2 nextDir = groupPath[at + 1] - groupPath[at];
		nextDir.Normalize();
		// The average of two unit vectors gets shorter at sharp bends and is zero for a full
		// reversal.
		return 0.5f * (prevDir + nextDir);
	}
	internal delegate Kite.Vec2 RoutePointRequester(int index);

	Kite.Vec2 GetRoutePoint(int index)
	{
		return groupPath[index];
	}

	Kite.Vec2 GetSplinePoint(int index)
	{
		return (Kite.Vec2)groupSpline.GetVertebra(index).point;
	}

	Vector3 FindNearestValidFormationPoint(Vector3 from, Vector3 to, float unitSize, float allocationSize, BlockMap.EBlockFlag movementMask)
	{
		Path path = new Path();

		// The target is first pulled back along from->to onto reachable ground, ignoring other
		// units. Then it is moved to the nearest spot that is also free of Dynamic reservations.
		Kite.Vec2 projected = path.ProjectToNearestValidPoint((Vec2)from, (Vec2)to, unitSize, movementMask & ~BlockMap.EBlockFlag.Dynamic);
		projected = path.FindNearestValidPoint(projected, allocationSize, movementMask, dynamicBlockMapToCheck);

		return TerrainManager.AlignToGround(projected, 0f);
	}

	protected void UnmarkTemporaryBlockmapAllocations(BlockMap blockMap)
	{
		for (int i = 0, count = memberList.Count; i < count; i++)
		{
			MovementMember item = memberList[i];
			float item_size = GetMovementAllocationSize(item.unit);
			if (IsValidMovementMember(item))
			{
				blockMap.UnmarkBlockmap((Vec2)item.precalculatedUnitCommand.targetPoint, item_size, BlockMap.EBlockFlag.Dynamic);
			}
			else
			{
				blockMap.UnmarkBlockmap((Vec2)item.unit.ServerPosition, item_size, BlockMap.EBlockFlag.Dynamic);
			}
		}
	}

	private void CreatePath(UnitCommandType command, MoveMode moveMode)
	{
		if (groupSpline.GetVertebraCount() < 1)
		{
			return;
		}

		Kite.Vec2 normal = Kite.Vec2.Perpendicular((Kite.Vec2)groupSpline.GetVertebra(0).rib, 1);
		Kite.Angle normalAngle = Kite.Angle.FromDir(normal);
		for (int i = 0, count = memberList.Count; i < count; i++)
		{
			// Offsets are turned into the frame of the spline's first rib, so each member keeps
			// its side of the spline.
			memberList[i].offset = Kite.Vec2.Rotate(memberList[i].offset, -normalAngle.degrees);

			UnitCommand splineCommand = new UnitCommand(command);
			splineCommand.spline = groupSpline;
			splineCommand.offset = memberList[i].offset;
			splineCommand.blockOverride = UnitGroup.GetBlockOverride(moveMode);
			splineCommand.flags |= UnitGroup.GetCommandFlags(moveMode);
			splineCommand.group = this;
			splineCommand.CompletionDelegate += OnMemberArrived;

			memberList[i].precalculatedUnitCommand = splineCommand;
			memberList[i].unit.ExecuteCommand(memberList[i].precalculatedUnitCommand, true);
		}
	}

	#region valid_members
	/// <summary>
	/// Sets the defaultMovementValidator and defaultActiveValidator delegates to the checks that have to be made to keep the group alive
	/// Used on authorative side.
	/// </summary>
	/// <param name="mm">MovementMember to be validated</param>
	/// <returns>True if the MovementMember is still considered a valid part of the Movementgroup</returns>
	protected static bool IsActiveMemberImpl(MovementMember mm)
	{
		// Stop group if any member is destroyed
		// To solve: calculate unvalid units based on interval, move target to middle of interval
		return mm.unit != null && !mm.unit.isDestroyed && !mm.unit.isDead && !mm.unit.HasMasterUnit();
	}

	/// <summary>
	/// Sets the defaultMovementValidator and defaultActiveValidator delegates to the checks that have to be made to keep the group alive
	/// Used on authorative side.
	/// </summary>
	/// <param name="mm">MovementMember to be validated</param>
	/// <returns>True if the MovementMember is still considered a valid part of the Movementgroup</returns>
	protected static bool IsValidMemberImpl(MovementMember mm)
	{
		return IsActiveMemberImpl(mm) && mm.unit.currentDriver != null && mm.unit.currentDriver.CanMove();
	}

	protected static bool IsValidMovementMemberImpl(MovementMember mm)
	{
		return IsValidMemberImpl(mm) && !mm.unit.currentDriver.IsIndependentlyStationary();
	}

	/// <summary>
	/// Sets the defaultMovementValidator and defaultActiveValidator delegates to the checks that have to be made to keep the group alive
	/// Used on client side.
	/// </summary>
	/// <param name="mm">MovementMember to be validated</param>
	/// <returns>True if the MovementMember is still considered a valid part of the Movementgroup</returns>
	protected static bool IsActiveMemberClientImpl(MovementMember mm)
	{
		return mm.unit != null && !mm.unit.isDestroyed && !mm.unit.isDead && mm.unit.state.masterUnit == null;
	}

	/// <summary>
	/// Sets the defaultMovementValidator and defaultActiveValidator delegates to the checks that have to be made to keep the group alive
	/// Used on client side.
	/// </summary>
	/// <param name="mm">MovementMember to be validated</param>
	/// <returns>True if the MovementMember is still considered a valid part of the Movementgroup</returns>
	protected static bool IsValidMemberClientImpl(MovementMember mm)
	{
		// The client validators call the server-side IsActiveMemberImpl and IsValidMemberImpl
		// instead of their client counterparts.
		return IsActiveMemberImpl(mm) && mm.unit.clientUnit.CanMove();
	}

	protected static bool IsValidMovementMemberClientImpl(MovementMember mm)
	{
		return IsValidMemberImpl(mm) && mm.unit.clientUnit.CanIndependentlyMove();
	}
	#endregion

	internal virtual void Disband()
	{
		memberList.Clear();
	}

	internal bool IsInFrontOfGroupFighters(ServerUnit u, bool checkCombat)
	{
		if (!hasFighters) return false;
		if (checkCombat && !isFighting) return false;
		if (!fighterCenterValid)
		{
			fighterCenterValid = true;
			fightersNode = 0;
			fightersParam = 0;
			ProjectToPath(ref fightersCenter, ref fightersNode, ref fightersParam);
		}

		MovementMember me = memberList.Find(m => m.unit == u);
		if (me == null) { return false; }

		Kite.Vec2 uc = (Kite.Vec2)u.ServerPosition;
		int uNode = 0;
		float uParam = 0f;

		float me_z = (me.precalculatedUnitCommand == null) ? 0f : me.precalculatedUnitCommand.offset.z;
		float mem_off = GetMemberOffsetOnPath(u, me_z);

		ProjectToPath(ref uc, ref uNode, ref uParam);

		float dist_uf = DistanceOnPath(fightersNode, fightersParam, uNode, uParam);
		return (dist_uf > mem_off);
	}

	private float GetMemberOffsetOnPath(ServerUnit unit, float groupOffset)
	{
		float member_off = 0f;
		if (unit.GetPlayer().SkirmishAIBehaviour == null)
		{
			// Without skirmish AI, fighters may only be ahead of the center and others only
			// behind. Example: an offset of -4 gives 0 for a fighter and -4 for others.
			member_off = unit.IsFighter() ? Mathf.Max(0f, groupOffset) : Mathf.Min(0f, groupOffset);
		}
		else
		{
			switch (unit.prototype.subtype)
			{
				case Subtype.MediumTank:
				case Subtype.HeavyTank: member_off = 10f; break;
				case Subtype.SPAntiTank:
				case Subtype.SPArtillery:
				case Subtype.SPAA:
				case Subtype.TowedAntiTank:
				case Subtype.TowedArtillery: member_off = 5f; break;
				case Subtype.LightTank:
				case Subtype.AA:
				case Subtype.Transporter: member_off = 0f; break;
				case Subtype.Repair:
				case Subtype.Supply: member_off = -10f; break;
				default:
					if (unit.IsInfantry())
						member_off = 5f;
					else
						member_off = -10;
					break;
			}
		}

		return member_off;
	}

	/// <summary>
	/// Updates main group properties.
	/// Calculates <see cref="MovementGroup.maxSpeed"/> as the weighted average of members masd speed.
	/// </summary>
	protected void UpdateStanceAndMaxSpeed()
	{
		// Scatter keeps the speed from before. The fighter state is also not reset.
		if (command.commandType == UnitCommandType.Scatter) { return; } // Scatter command shouldn't update speed
		maxSpeed = float.PositiveInfinity;
		acceleration = float.PositiveInfinity;
		float limitingMaxSpeed = float.PositiveInfinity;
		float limitingMaxSpeedModified = float.PositiveInfinity;
		float averageSpeedModifier = 0f;
		int nMembers = 0;

		bool allMembersStationary = true;
		bool allMembersHaveDamagedEngine = true;

		int fightersCount = 0;
		int fightersFighting = 0;
		fightersCenter = Kite.Vec2.zero;
		Kite.Vec2 fightersFightingCenter = Kite.Vec2.zero;
		hasFighters = false;
		isFighting = false;
		fighterCenterValid = false;

		for (int i = 0, count = memberList.Count; i < count; i++)
		{
			MovementGroup.MovementMember item = memberList[i];

			if (!IsValidMovementMember(item))
				continue;

			if (item.unit.GetStance() != UnitState.Stance.Lying)
			{
				allMembersStationary = false;
			}
			if (!item.unit.state.engineDamaged)
			{
				allMembersHaveDamagedEngine = false;
			}
			if (item.unit.IsFighter())
			{
				fightersCount++;
				fightersCenter += (Kite.Vec2)item.unit.ServerPosition;
				if (item.unit.IsFighting())
				{
					fightersFighting++;
					fightersFightingCenter += (Kite.Vec2)item.unit.ServerPosition;
				}
			}
		}

		if (command.IsAttackMove())
		{
			if (fightersFighting > 0)
			{
				isFighting = true;
				fightersCount = fightersFighting;
				fightersCenter = fightersFightingCenter;
			}
			if (fightersCount > 0)
			{
				hasFighters = true;
				fightersCenter /= fightersCount;
			}
		}

		// Calculate maxSpeed
		for (int i = 0, count = memberList.Count; i < count; i++)
		{
			MovementGroup.MovementMember item = memberList[i];

			if (!IsValidMovementMember(item))
				continue;

			if (item.unit.prototype.towingMode != TowingMode.None)
				continue;

			// Only standing units set the speed, unless every member lies down. Units with damaged
			// engines are skipped unless all have them, so one slow unit does not slow the whole
			// group.
			if (item.unit.GetStance() == default(UnitState.Stance) || allMembersStationary)
			{
				if (!item.unit.state.engineDamaged || allMembersHaveDamagedEngine)
				{
					float pathSpeed = float.PositiveInfinity;
					float memberAcceleration = float.PositiveInfinity;
					float pathSpeedModifier = 1f;
					DriverBase driver = item.unit.currentDriver;
					if (driver != null)
					{
						pathSpeed = driver.GetNaturalTopSpeed();
						pathSpeedModifier = driver.GetSpeedModifiers((Vec2)item.unit.ServerPosition, pathSpeed);
						memberAcceleration = driver.GetAcceleration(true);
					}

					// Members on path that are slower than the group on a certain path section shouldn't modify the group speed.
					if (pathSpeedModifier > 0f && pathSpeed > 0f)
					{
						limitingMaxSpeed = Mathf.Min(limitingMaxSpeed, pathSpeed);
						// This holds the lowest modified speed over all members.
						limitingMaxSpeedModified = Mathf.Min(limitingMaxSpeedModified, pathSpeed * pathSpeedModifier);
						averageSpeedModifier += pathSpeedModifier;
						nMembers++;
						if (memberAcceleration > 0f)
						{
							acceleration = Mathf.Min(acceleration, memberAcceleration);
						}
					}
				}
			}
		}

		if (nMembers > 0)
		{
			if (mode == Mode.Convoy)
			{
				maxSpeed = limitingMaxSpeedModified;
			}
			else
			{
				// Worked example: the slowest top speed is 10 and the modifiers are 1.0 and 0.6,
				// so maxSpeed = 10*1.6/2 = 8.
				maxSpeed = limitingMaxSpeed * averageSpeedModifier / nMembers;
			}
		}
	}

	internal void ShowGhostMembers(float alpha = 1f)
	{
		profileShowGhost.Begin();
		Material ghostMaterial = MetaGameSingleton<InGameUI>.instance.ghostMaterial;
		MaterialPropertyBlock ghostPropertyBlock = MetaGameSingleton<InGameUI>.instance.ghostMaterialProperties;
		ghostPropertyBlock.SetFloat("_Alpha", alpha);
		List<NavalPath> navalPaths = new List<NavalPath>();

		bool keyPressed = MonoBehaviourSingleton<GameInput>.instance.altKeyPressed;
		for (int i = 0, count = memberList.Count; i < count; i++)
		{
			MovementMember item = memberList[i];
			if (item == null || item.unit == null || item.precalculatedUnitCommand == null)
			{
				continue;
			}

			Vector3 pos = IsValidMovementMember(item) ? item.precalculatedUnitCommand.targetPoint : item.unit.ServerPosition;
			Ghost.DrawGhost(item.unit, (Vec2)pos, item.precalculatedUnitCommand.direction, ghostMaterial, ghostPropertyBlock);

			if (item.unit.currentDriver.prototype.type == DriverType.NavalDriver)
			{
				NavalPath np = new NavalPath();
				// With alt held and no drag in progress, the preview shows each ship's current
				// route instead of the planned one.
				if (keyPressed && MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.None)
				{
					if (item.unit.currentDriver.currentCommand != null)
					{
						np.path = item.unit.state.currentDriverState.currentPath;
						np.currentManeuver = item.unit.state.currentDriverState.currentManeuver;
						np.currentManeuverParameter = item.unit.state.currentDriverState.currentManeuverParameter;
						np.currentPos = item.unit.ServerPosition;
						navalPaths.Add(np);
					}
				}
				else
				{
					Kite.Angle yawAngle = item.unit.ServerYaw;

					if (item.precalculatedUnitCommand.reverseMode == ReverseMode.ForceReverse)
					{
						yawAngle += Kite.Angle.FromDegrees(180);
					}

					Kite.Angle endYaw = Kite.Angle.FromDegrees(item.precalculatedUnitCommand.direction);

					if (item.precalculatedUnitCommand.reverseMode == ReverseMode.ForceReverse)
					{
						endYaw += Kite.Angle.FromDegrees(180);
					}

					// The first Dubins path returned is drawn; its order comes from
					// DubinsGeneratePaths.
					List<OneDubinsPath> paths = (new DubinsGeneratePaths()).GetAllDubinsPaths(
						(Kite.Vec2)item.unit.ServerPosition, yawAngle,
						(Kite.Vec2)pos, endYaw,
						item.unit.currentDriver.prototype.turnRadius
					);

					if (paths != null && paths.Count > 0)
					{
						np.path = paths[0];
						navalPaths.Add(np);
					}
				}
			}
		}
		DrawNavalPaths(navalPaths, alpha);
		profileShowGhost.End();
	}

	private void DrawNavalPaths(List<NavalPath> paths, float alpha)
	{
		Profiler.BeginSample("MovementGroup.DrawNavalPaths");
		// Meshes are kept and reused between frames, and only grown when more paths are needed.
		while (navalPathMeshes.Count < paths.Count)
		{
			navalPathMeshes.Add(new Mesh() { name = "NavalPathMesh_" + navalPathMeshes.Count });
		}

		for (int i = 0, count = paths.Count; i < count; i++)
		{
			OneDubinsPath path = paths[i].path;
			int currentManeuver = paths[i].currentManeuver;
			float currentManeuverParameter = paths[i].currentManeuverParameter;

			navalPathVertices.Clear();
			navalPathUVs.Clear();
			navalPathColors.Clear();
			navalPathIndices.Clear();

			Kite.Vec2 pos = path.startPos;
			float pos_distance = 0f;
			float pos_heading = (path.pathType == DubinsPathType.Drift) ? Kite.Angle.FromDir(path.goalPos - path.startPos).radian : path.startHeading;

			// Straight parts get 100 vertices and turns 20. A drift path starts straight toward
			// the goal.
			int verticesPerPartOfPath = (path.pathType == DubinsPathType.Drift) ? 100 : 20;

			float dLength2d = path.length1 / verticesPerPartOfPath;

			DubinsMath.AddCoordinatesToPath(ref pos, ref pos_distance, ref pos_heading, path.turningRadius, navalPathVertices, navalPathUVs,
				dLength2d, verticesPerPartOfPath, 0, currentManeuver, currentManeuverParameter,
				path.pathType != DubinsPathType.Drift, path.segment1TurningRight
			);

			verticesPerPartOfPath = (path.segment2Turning) ? 20 : 100;
			dLength2d = path.length2 / verticesPerPartOfPath;
			DubinsMath.AddCoordinatesToPath(ref pos, ref pos_distance, ref pos_heading, path.turningRadius, navalPathVertices, navalPathUVs,
				dLength2d, verticesPerPartOfPath, 1, currentManeuver, currentManeuverParameter,
				path.segment2Turning, path.segment2TurningRight
			);

			verticesPerPartOfPath = 20;
			dLength2d = path.length3 / verticesPerPartOfPath;
			DubinsMath.AddCoordinatesToPath(ref pos, ref pos_distance, ref pos_heading, path.turningRadius, navalPathVertices, navalPathUVs,
				dLength2d, verticesPerPartOfPath, 2, currentManeuver, currentManeuverParameter,
				true, path.segment3TurningRight
			);

			navalPathVertices.Add((Vector3)(new Vec2(path.goalPos.x, path.goalPos.z)));
			pos_distance += Vector3.Distance(navalPathVertices[navalPathVertices.Count - 1], (Vector3)path.goalPos);
			navalPathUVs.Add(new Vector2(0.5f, pos_distance));

			Color32 color = new Color32(255, 255, 255, (byte)(alpha * 255));


			// Index pairs link consecutive vertices, which gives a line strip drawn with
			// MeshTopology.Lines.
			for (int j = 0, count2 = navalPathVertices.Count; j < count2; j++)
			{
				navalPathColors.Add(color);
				if (j > 0)
				{
					navalPathIndices.Add(j - 1);
					navalPathIndices.Add(j);
				}
			}

			Mesh mesh = navalPathMeshes[i];
			mesh.Clear();
			mesh.SetVertices(navalPathVertices);
			mesh.SetUVs(0, navalPathUVs);
			mesh.SetColors(navalPathColors);
			mesh.SetIndices(navalPathIndices.ToArray(), MeshTopology.Lines, 0);
			mesh.UploadMeshData(false);

			if (navalPathMaterialProperties == null)
			{
				navalPathMaterialProperties = new MaterialPropertyBlock();
			}
			navalPathMaterialProperties.SetFloat("_Alpha", 1);
			Graphics.DrawMesh(mesh, Matrix4x4.identity, MetaGameSingleton<InGameUI>.instance.commandQueueFeedbackMaterial, 0, null, 0, navalPathMaterialProperties);
		}
		Profiler.EndSample();
	}

	internal void InitFormation()
	{
		for (int i = 0, count = memberList.Count; i < count; i++)
		{
			memberList[i].unit.ServerPosition = memberList[i].precalculatedUnitCommand.targetPoint;
			memberList[i].unit.ServerYaw = Kite.Angle.FromDegrees(memberList[i].precalculatedUnitCommand.direction);
		}
	}

	/// <summary>
	/// Re-evaluates the state of the movement group and removes no longer relevant units from it.
	/// Returns true if the movement group has no more relevant units
	/// </summary>
	/// <returns><c>true</c> if the group has no more relevant units.</returns>
	internal virtual bool ServerUpdate()
	{
		if (memberList.Count <= 0)
			return true;

		// The loop runs backward because LeaveMovementGroup removes the entry from memberList.
		for (int i = memberList.Count - 1; i >= 0; i--)
		{
			if (!IsValidMovementMember(memberList[i]))
			{
				memberList[i].unit.LeaveMovementGroup();
			}
		}

		UpdateCommand();
		UpdateStanceAndMaxSpeed();
		bool finished = false;
		bool hasFinishedMember = false;
		foreach (var item in memberList)
		{
			if (item.hasArrived)
			{
				hasFinishedMember = true;
			}
			else
			{
				// This flag is set when any member has not arrived yet, so it means "still
				// moving". A return of true means every member has arrived.
				finished = true;

			}
			if (hasFinishedMember && finished)
				break;
		}

		if (hasFinishedMember && FirstArrivedDelegate != null)
		{
			FirstArrivedDelegate(unitGroup);
			// The delegate is cleared so first arrival is reported only once.
			FirstArrivedDelegate = null;
		}

		if (!finished)
		{
			if (CompletionDelegate != null)
			{
				CompletionDelegate(unitGroup);
			}
		}

		if (!finished && IsQueueOriginatedCommand() && memberList.Count > 0)
		{
			MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnRemoveQueuedGroupCommandEvent(memberList[0].unit));
		}

		return !finished;
	}

	internal void OnMemberArrived(ServerUnit executor, UnitCommand command)
	{
		if (command.IsMovementType())
		{
			for (int i = 0, count = memberList.Count; i < count; i++)
			{
				ServerUnit unit = memberList[i].unit;
				if (unit == executor)
				{
					memberList[i].hasArrived = true;
				}
			}
		}
	}

	/// <summary>
	/// Calculates the closest point on the curve from 'point'
	/// If the path is a spline setup, calculates the closest point on the spline data
	/// </summary>
	/// <param name="point">Point to find closest point on path</param>
	/// <param name="nodeIndex">Id of path node on which the point is closest to</param>
	/// <param name="parameter">Parameter along the path (between two points of the spline)</param>
	/// <remarks>
	/// The resultant parameter depends on wether spline edits are taken into consideration. I.E: if there is a spline whiche has more 
	/// vertebra than its original path, then the distances of two vertebra count as 2 full units. Otherwise the distance of two vertebra 
	/// count as a full unit.
	/// </remarks>
	internal void ProjectToPath(ref Kite.Vec2 point, ref int nodeIndex, ref float parameter)
	{
		if (groupSpline == null)
		{
			int pointCount = (groupPath == null) ? 0 : groupPath.Count;
			if (pointCount > 1)
			{
				if (getRoutePoint == null) getRoutePoint = new RoutePointRequester(GetRoutePoint);
				// nodeIndex is an input too: the search starts at that node, so callers should
				// pass 0 or a known earlier node.
				point = ProjectPointToRoute(point, groupPath[pointCount - 1], pointCount, getRoutePoint, ref nodeIndex, ref parameter);
			}
		}
		else
		{
			int vCount = groupSpline.GetVertebraCount();
			if (vCount > 1)
			{
				if (getSplinePoint == null) getSplinePoint = new RoutePointRequester(GetSplinePoint);
				point = ProjectPointToRoute(point, (Kite.Vec2)groupSpline.GetVertebra(vCount - 1).point, vCount, getSplinePoint, ref nodeIndex, ref parameter);
			}
		}
	}

	internal float EstimateGroupPathDistance(Vec2 currentCenter)
	{
		if (groupPath == null)
			return 0f;

		int nodeIndex = 0;
		float parameter = 0f;

		if (getRoutePoint == null) getRoutePoint = new RoutePointRequester(GetRoutePoint);
		ProjectPointToRoute(currentCenter, groupPath[groupPath.Count - 1], groupPath.Count,
			getRoutePoint, ref nodeIndex, ref parameter);

		float retLength = 0f;
		// The sum starts from nodeIndex, the end of the segment the center was projected onto, so
		// the part of that segment still ahead is left out.
		for (int i = nodeIndex, count = groupPath.Count - 1; i < count; i++)
		{
			retLength += (groupPath[i] - groupPath[i + 1]).magnitude;
		}

		return retLength;
	}

	internal float DistanceOnPath(int i1, float f1, int i2, float f2)
	{
		int vCount = (groupSpline == null) ? (groupPath == null ? 0 : groupPath.Count) : groupSpline.GetVertebraCount();
		if (vCount <= 1)
			return 0f;

		float dir = 1f;
		if (i1 > i2 || (i1 == i2 && f1 > f2))
		{
			dir = -1f;
			Utils.Swap(ref i1, ref i2);
			Utils.Swap(ref f1, ref f2);
		}

		// Nodes are the end points of segments, so node 0 is the start and both values describe
		// positions inside segment i-1..i.
		if (i1 >= vCount || i2 == 0)
			return 0f;
		else if (i2 >= vCount)
		{
			i2 = vCount - 1;
			f2 = 1f;
		}

		float retDist = 0f;
		if (groupSpline == null)
		{
			var path = groupPath;
			if (i1 == i2)
			{
				var seg = new Segment(path[i1 - 1], path[i1]);
				return (seg.Project(f2) - seg.Project(f1)).magnitude * dir;
			}
			else
			{
				if (i1 > 0)
				{
					Segment seg = new Segment(path[i1 - 1], path[i1]);
					retDist = (path[i1] - seg.Project(f1)).magnitude;
				}

				Segment seg2 = new Segment(path[i2 - 1], path[i2]);
				retDist += (seg2.Project(f2) - path[i2 - 1]).magnitude;
				for (int i = i1; i < i2 - 1; i++)
				{
					retDist += (path[i + 1] - path[i]).magnitude;
				}
			}
		}
		else
		{
			var spline = groupSpline;
			if (i1 == i2)
			{
				var v1 = spline.GetVertebra(i1 - 1);
				var v2 = spline.GetVertebra(i1);
				// Spline distance is the vertebra distance times the parameter difference, which
				// assumes the parameter grows linearly along the segment.
				return (v2.distance2D - v1.distance2D) * (f2 - f1);
			}

			var spv1 = spline.GetVertebra(i1);
			var spv2 = spline.GetVertebra(i2);
			if (i1 > 0)
			{
				var spv0 = spline.GetVertebra(i1 - 1);
				retDist = (spv1.distance2D - spv0.distance2D) * (1f - f1);
			}
			var spv3 = spline.GetVertebra(i2 - 1);
			retDist += (spv2.distance2D - spv3.distance2D) * f2;
			if (i2 - 1 > i1)
			{
				retDist += spv3.distance2D - spv1.distance2D;
			}
		}

		return retDist * dir;
	}

	internal static Kite.Vec2 ProjectPointToRoute(Kite.Vec2 startPoint, Kite.Vec2 endPoint, int routeLength, RoutePointRequester rpr, ref int currentIndex, ref float segmentParameter)
	{
		float retDist = float.MaxValue;
		Kite.Vec2 retPos = startPoint;

		var prev_point = rpr(currentIndex); ;

		for (int nextIndex = currentIndex + 1; nextIndex < routeLength; ++nextIndex)
		{
			// This check is always true because nextIndex starts above currentIndex. currentIndex
			// may change inside the loop, but nextIndex always stays above it.
			if (nextIndex > currentIndex)
			{
				var nextPoint = rpr(nextIndex);
				
				var seg = new Segment(prev_point, nextPoint);
				var segStart = prev_point;
				prev_point = nextPoint;

				if (seg.SegmentLength > 0f)
				{
					float nextParam;
					float dist;
					Kite.Vec2 nextPos;
					float whereIsStart = seg.WhereIsPointOnSegment(startPoint);
					if (whereIsStart < 0f || whereIsStart > 1f)
					{
						// Projection is not on segment, project onto start/stop node (* is the closest end point):
						//              *
						//            *
						//          *    normal
						//        * x <----->
						// x-----x-----x---->
						//<-------> dist = length of normal
						//  around here
						float startDist = (segStart - startPoint).magnitude;
						float endDist = (nextPoint - startPoint).magnitude;
						if (whereIsStart < 0f)
						{
							dist = startDist;
							nextPos = nextPoint;
							whereIsStart = 0f;
						}
						else
						{
							dist = endDist;
							if (nextIndex == routeLength - 1)
							{
								// Past the last segment, the projection snaps to endPoint and the
								// index is set to routeLength, one past the last node.
								nextPos = endPoint;
								nextIndex = routeLength;
								whereIsStart = 0f;
							}
							else
							{
								nextPos = nextPoint;
								whereIsStart = 1f;
							}
						}
					}
					else
					{
						// Projection is on the segment, use the normal:
						//   *-x-*
						// x-->
						// ^
						// use around here
						dist = Mathf.Abs(seg.PointLineDistance(startPoint));
						nextPos = seg.Project(whereIsStart);
					}

					if (dist < retDist)
					{
						currentIndex = nextIndex;
						segmentParameter = whereIsStart;
						retPos = nextPos;

						retDist = dist;
					}
				}
			}
		}
		return retPos;
	}

	/// <summary>
	/// Old saves stored a Path object. Its points are moved into groupPath once.
	/// </summary>
	internal void InitAfterLoad()
	{
		if (groupPathOld != null)
		{
			groupPath = groupPathOld.vectorPath;
			groupPathOld = null;
		}
	}

	/// <summary>
	/// Basically creates the scatter in wished direction on a valid blockmap position
	/// </summary>
	/// <param name="units">List of units which will scatter</param>
	internal void CreateScatter(List<MovementMember> units)
	{
		units.Sort(formationOffsetComparer);
		CalcTargetPositionsToScattered(units);
		DoTheScatterMovements(units);
	}
	private void CalcTargetPositionsToScattered(List<MovementMember> units)
	{
		// Targets are recalculated only for units whose current command belongs to a group. The
		// later movement loops run over memberList, not over the sorted argument.
		bool isScatterForEnemy = !(units[0].unit.currentCommand.group == null);
		if (!isScatterForEnemy) { return; }
		List<Kite.Vec2> markedPositions = new List<Kite.Vec2>(units.Count);

		foreach (MovementGroup.MovementMember item in memberList)
		{
			Kite.Vec2 scatteredPos = CalcScatteredPos(item, (Kite.Vec2)item.unit.currentCommand.targetPoint);

			markedPositions.Add(scatteredPos);
			BlockAndSetNewTargetPos(item, scatteredPos);
		}

		// Reservations are removed after all targets are chosen, so units never share a target
		// during planning.
		UnblockScatterMap(markedPositions);
	}

	internal void DoTheScatterMovements(List<MovementGroup.MovementMember> units)
	{
		List<Kite.Vec2> markedPositions = new List<Kite.Vec2>(units.Count);

		foreach (MovementGroup.MovementMember item in memberList)
		{
			Kite.Vec2 scatteredPos = CalcScatteredPos(item, item.pos);

			markedPositions.Add(scatteredPos);
			SetScatteredOffsetForCurrentCommand(item, scatteredPos);

			CancelCurrentCommandIfNeeded(item);

			BlockMapAndExecuteScatterCommand(item, scatteredPos);
		}
		UnblockScatterMap(markedPositions);
	}

	private void CancelCurrentCommandIfNeeded(MovementMember m)
	{
		if (m.unit.currentCommand != null && Array.IndexOf(cancellableCommands, m.unit.currentCommand.commandType) != -1)
		{
			UnitCommand stopCommand = new UnitCommand(UnitCommandType.Stop);
			stopCommand.flags = CommandFlags.Internal;
			m.unit.ExecuteCommand(stopCommand);
		}
	}

	private void BlockAndSetNewTargetPos(MovementMember m, Vec2 scatteredPos)
	{
		Vector3 scatteredPosInVector3 = TerrainManager.AlignToGround(scatteredPos, 0f);
		TerrainManager.Instance.surfaceMap.blockMap.MarkBlockmap(scatteredPos, infantryScatterDistance, BlockMap.EBlockFlag.Dynamic);
		m.unit.currentCommand.targetPoint = scatteredPosInVector3;
	}

	private Vec2 CalcScatteredPos(MovementMember m, Vec2 startPos)
	{
		Vec2 unblockPos = startPos;
		int tryCounter = 0;
		bool unblocked = TerrainManager.Instance.surfaceMap.blockMap.IsBLockFree(unblockPos, infantryScatterDistance, BlockMap.EBlockFlag.Dynamic);
		while (!unblocked && tryCounter < maxScatterTries)
		{
			// The probe is checked before moving, so the final step is not tested, and the loop
			// may stop up to 10 half-steps (20 units) away in the member's offset direction.
			unblocked = TerrainManager.Instance.surfaceMap.blockMap.IsBLockFree(unblockPos, infantryScatterDistance, BlockMap.EBlockFlag.Dynamic);
			unblockPos += m.offset.normalized * (infantryScatterDistance * 0.5f);
			tryCounter++;
		}

		// The scatter point is cut short at infantry barriers and deep water along the line from
		// the start.
		unblockPos = GetPositionTillBarrierIfExists(m, startPos, unblockPos);
		return unblockPos;
	}

	private Vec2 GetPositionTillBarrierIfExists(MovementMember m, Vec2 startPos, Vec2 scatteredPos)
	{
		BlockMap.EBlockFlag barrier = BlockMap.EBlockFlag.RestrictInfantry | BlockMap.EBlockFlag.DeepWater;
		return TerrainManager.Instance.surfaceMap.blockMap.ProjectPosition(startPos, scatteredPos, m.unit.prototype.size, barrier);
	}

	private void SetScatteredOffsetForCurrentCommand(MovementMember m, Vec2 scatteredPos)
	{
		// An idle Stop command with a zero target has no route to offset.
		bool hasCurrentCommand = !(m.unit.currentCommand.targetPoint == Vector3.zero && m.unit.currentCommand.commandType == UnitCommandType.Stop);
		if (!hasCurrentCommand) { return; } // scattered units are iddle may continue at next scattered position of group
		if (!m.unit.currentCommand.offsetChanged)
		{
			// The first scatter saves the original offset so repeated scatters stack on the
			// original one, not on each other.
			m.unit.currentCommand.originalOffset = m.unit.currentCommand.offset;
		}
		m.unit.currentCommand.offsetChanged = true;
		m.unit.currentCommand.offset = m.unit.currentCommand.originalOffset + (scatteredPos - m.pos);
	}

	private void BlockMapAndExecuteScatterCommand(MovementMember m, Vec2 scatteredPos)
	{
		Vector3 scatteredPosInVector3 = TerrainManager.AlignToGround(scatteredPos, 0f);
		UnitCommand scatterCommand = new UnitCommand(UnitCommandType.Scatter, scatteredPosInVector3, 5f);
		scatterCommand.flags |= CommandFlags.Flee;
		TerrainManager.Instance.surfaceMap.blockMap.MarkBlockmap(scatteredPos, infantryScatterDistance, BlockMap.EBlockFlag.Dynamic);
		m.unit.ExecuteCommand(scatterCommand);
	}

	private void UnblockScatterMap(List<Vec2> markedPositions)
	{
		foreach (Vec2 pos in markedPositions)
		{
			TerrainManager.Instance.surfaceMap.blockMap.UnmarkBlockmap(pos, infantryScatterDistance, BlockMap.EBlockFlag.Dynamic);
		}
	}
}
