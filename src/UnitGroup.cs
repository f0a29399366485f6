/*
 * Runs the server-side AI for one group of units. It keeps the group's members, plus units still
 * travelling to join it, and tracks the group's center and base position. Each update it gathers
 * hostiles from the members' proximity lists and compares firepower with them. The result drives
 * group commands: defend, attack-move, retreat, surrender, call other groups for help or air
 * strikes, and crew nearby vehicles or buildings. ServerUpdate handles capture timers,
 * reinforcement hiding and removal of lost members; ServerUpdateAI refreshes positions, joining
 * units, hostiles and arrivals; PostServerUpdateAI then compares power, decides and hands out
 * targets. Every group order goes through ExecuteCommand, which turns the current command into
 * MovementGroup orders for members and joining units.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Kite;
using Data.Rework;

public partial class UnitGroup : MonoBehaviour
{
	public string name;

	/// <summary>
	/// Dumb groups skip the AI update and decision stages and send move orders straight to their
	/// members; every other type routes them through group commands and standing orders.
	/// </summary>
	public UnitGroupType type = UnitGroupType.Dumb;

	/// <summary>
	/// Index into GameParams.AIParams.couragePowerRatios, read by ShouldRetreat; a ratio of
	/// infinity in that table turns retreating off.
	/// </summary>
	[Tooltip("Courage level for retreat")]
	public CourageLevel courage = CourageLevel.Normal;

	/// <summary>
	/// Index into the same courage ratio table, read by ShouldCallHelp, so it sets how outmatched
	/// the group must be before it asks other groups for help.
	/// </summary>
	[Tooltip("Courage level for asking help")]
	public CourageLevel helpAskingCourage = CourageLevel.Normal;

	/// <summary>
	/// Index into GameParams.AIParams.surrenderPowerRatios, read by ShouldSurrender; an infinite
	/// ratio there means the group never surrenders.
	/// </summary>
	[Tooltip("Courage level for surrender")]
	public CourageLevel surrenderCourage = CourageLevel.Fanatic;

	/// <summary>
	/// Bit flags tested in MakeDecision and CheckHelpCandidate: Freelancer and Artillery gate those
	/// help calls, Support lets support groups be chosen, and AirSupport gates ManageAirSupport.
	/// </summary>
	[Tooltip("Possible help types to ask for")]
	[BitMask(typeof(HelpType))]
	public HelpType possibleHelpTypes = HelpType.Freelancer | HelpType.Artillery;

	/// <summary>
	/// Used as a distance in many places: a unit farther than this from the joining target joins
	/// through joiningUnits, arrival checks treat the group as near its target inside it, and
	/// vehicles, buildings and spread positions must stay within it of the base or center.
	/// </summary>
	public float defenseRadius = 50;

	/// <summary>
	/// How far this group reaches out when others ask: a caller's center must be within this
	/// distance for artillery, freelancer and skirmish support help.
	/// </summary>
	public float helpGivingRadius = 200;

	/// <summary>
	/// How far this group looks for helpers; TryCallingHelp measures it to a candidate's base
	/// position, and CheckSupportRange uses the smaller of this and the helper's giving radius.
	/// </summary>
	public float helpAskingRadius = 200;

	[Tooltip("Number of helping groups at the same time")]
	public int maxHelpToCall = 1;

	/// <summary>
	/// Caps how many members DistributeTargets assigns to one hostile.
	/// </summary>
	int maxParallelEngager = 4;

	/// <summary>
	/// Members proper; units on their way to the group are kept in joiningUnits until they arrive.
	/// </summary>
	public List<ServerUnit> units = new List<ServerUnit>();

	/// <summary>
	/// Set when no active member and no joining unit remains, or after a retreat completes; AddUnit
	/// clears it again. PostServerUpdateAI makes no decisions while it is set.
	/// </summary>
	internal bool isWipedOut = false;

	/// <summary>
	/// Amount taken off every countdown in one decision pass, so all countdown fields are measured
	/// in the same unit as this step.
	/// </summary>
	float updateFrequency = 2f;

	/// <summary>
	/// Squared distance from center to the command target at the last arrival check; each new
	/// command resets it to infinity so the first check never looks like a stalled group.
	/// </summary>
	float lastTargetDistanceSqr = Mathf.Infinity;

	/// <summary>
	/// While true, units that become members are also added to the camera's target units.
	/// </summary>
	internal bool cameraFollowEnabled = false;

	/// <summary>
	/// Movement created by StartConvoy, kept so DisbandConvoy can end it.
	/// </summary>
	internal MovementGroup convoy = null;

	[Tooltip("Base path to move on")]
	public Spline basePath;

	[Tooltip("Fallback group for retreat")]
	public UnitGroup retreatGroup;

	[Tooltip("Groups who can help, regardless of range")]
	public List<UnitGroup> helperGroups;

	[Tooltip("Vehicle usage")]
	public bool vehicleUsage;

	[Tooltip("Building usage")]
	public bool buildingUsage;

	/// <summary>
	/// When false, the helperGroups list is not searched first; TryCallingHelp then treats those
	/// groups like any other range-checked group.
	/// </summary>
	bool enableHelperGroups = true;

	/// <summary>
	/// When false, DistributeTargets hands out no targets; RegisterDamage turns it back on.
	/// </summary>
	internal bool isTargetingEnabled = true;

	internal Dictionary<Subtype, int> dummyField = new Dictionary<Subtype, int>();

	/// <summary>
	/// Average position of the members, recomputed by UpdateCenterPosition; it falls back to
	/// basePosition when there are no members.
	/// </summary>
	internal Vec2 center;

	/// <summary>
	/// Anchor the group defends and forms up around. Retreat, SetBaseLocation and flag commands
	/// move it, and Freelancer groups or groups moving on a path drag it along with the center.
	/// </summary>
	internal Vec2 basePosition;

	/// <summary>
	/// Point that groups following this one move to; UpdateGroupFollowTargetPosition sets it to
	/// center.
	/// </summary>
	internal Vec2 groupFollowTargetPosition;

	/// <summary>
	/// -1 means idle: ManageAirSupport first sets it to 4, counts it down before requesting a
	/// strike, and MakeDecision sets it back to -1 whenever air support is not wanted.
	/// </summary>
	float airSupportCountDown = -1f;
	/// <summary>
	/// -1 means not armed: ReorganizeUnitsIfNeeded arms it with the reorganization delay and
	/// reorganizes once it has run out.
	/// </summary>
	float reorganizationCountdown = -1f;

	/// <summary>
	/// Average member yaw when the formation offsets were recorded; RotateRelativePositions turns
	/// the formation by the difference between a new direction and this value.
	/// </summary>
	float originalGroupDirection;

	// base state management
	float timeToForgetCommand;
	/// <summary>
	/// Help calls still open: TryCallingHelp raises it for each call and OnFinishedHelping lowers
	/// it for each helper that is not artillery.
	/// </summary>
	int numberOfCalledHelp = 0;
	/// <summary>
	/// True from a successful CallAirStrike until OnAirstrikeComplete; while set, the normal path
	/// only re-aims the aircraft.
	/// </summary>
	bool airSupportUnitEnRoute;

	[KiteSerializer.Transient]
	private List<SkirmishSupportUnit> incomingSupportUnits = new List<SkirmishSupportUnit>();

	/// <summary>
	/// Raised by the isGroupInCombat setter, only when the value really changes.
	/// </summary>
	public event Action<bool> groupInCombatChanged;

	/// <summary>
	/// Owner of the group; set from the first added unit when still null, or by SetPlayer.
	/// </summary>
	public Player Player { get; set; }

	/// <summary>
	/// The private setter ignores repeated values, so listeners see each change of combat state
	/// once.
	/// </summary>
	public bool isGroupInCombat
	{
		get { return groupInCombat; }
		private set
		{
			if (groupInCombat == value)
			{
				return;
			}

			groupInCombat = value;

			if (groupInCombatChanged != null)
			{
				groupInCombatChanged(value);
			}
		}
	}

	// Helping mechanism
	internal UnitGroup helpedGroup;
	/// <summary>
	/// Point this group goes to when helping: the caller's center, or the center of the group the
	/// caller is itself helping.
	/// </summary>
	internal Vec2 helpPosition;

	[KiteSerializer.Transient]
	public List<ServerUnit> sufferingUnits = new List<ServerUnit>();

	/// <summary>
	/// Compared with the game logic's current AI update slot in DoesUpdateInThisFrame, so groups
	/// with different slots run their AI on different frames.
	/// </summary>
	int updateSlot;

	bool groupInCombat = false;
	/// <summary>
	/// Set to 20 by every hit and counted down each decision pass; retreat, surrender and help
	/// checks need it to be positive.
	/// </summary>
	float damageMemoryTime;
	/// <summary>
	/// Set to 2 only by the first hit after the damage memory ran out, and those same checks wait
	/// until it reaches zero, so the group does not react in the pass in which it was first hit.
	/// </summary>
	float damageReactionCountdown;

	/// <summary>
	/// Set to 5 by artillery hits with a damage radius over 2; ShouldSpread only fires while it is
	/// positive.
	/// </summary>
	float artilleryDamageMemoryTime;

	/// <summary>
	/// Last attacker and hit point from RegisterDamage; StartSpreading moves members away from this
	/// hit.
	/// </summary>
	ServerUnit lastAttackerUnit;

	Vector3 lastHitPosition;

	/// <summary>
	/// Groups whose members are pooled with this group's members when power is compared;
	/// AddPartnerGroup keeps the relation symmetric among all partners.
	/// </summary>
	List<UnitGroup> partnerGroups = new List<UnitGroup>();

	/// <summary>
	/// Set to 10 by every command; UpdateArrivals drains it while the group stands still near its
	/// goal and completes the move when it reaches zero.
	/// </summary>
	float arrivalGiveUpTime = 0f;

	/// <summary>
	/// Last skirmish air-support request; while it is being handled, no new request is built.
	/// </summary>
	AirSupportRequestSkirmishEvent airSupportRequestEvent;
	/// <summary>
	/// Cooldown after StartSpreading, set to the reorganization delay; ShouldSpread stays false
	/// until it runs out.
	/// </summary>
	float spreadingCountdown;

	// Reinforcement mechanism
	[Header("Classic Multiplayer")]
	public ReinforcementType reinforcement = ReinforcementType.None;

	public GeneralType reinforcementCategory = GeneralType.None;

	public int reinforcementGroupIndex = 0;

	public int reinforcementDelay = 5;

	public int[] capturePriorityPerTeam = new int[4];

	public int[] defensePriorityPerTeam = new int[4];

	/// <summary>
	/// Indexed by team; UpdateClassicMode marks the capturing team's slot when its capture timer
	/// runs out.
	/// </summary>
	internal bool[] reinforcementDispensed = new bool[4];

	/// <summary>
	/// Eight unit lists whose members ServerUpdateReinforcementGroup deactivates once
	/// reinforcementHideDelay runs out; null entries are skipped.
	/// </summary>
	internal List<ServerUnit>[] reinforcementLists = new List<ServerUnit>[8];

	internal int[] reinforcementAirStrikes = new int[8];

	/// <summary>
	/// Server updates left before the reinforcement units are hidden; ServerStartReinforcementGroup
	/// sets it to 2 after spawning them.
	/// </summary>
	internal int reinforcementHideDelay;

	/// <summary>
	/// Counts down by one each ServerUpdate; reaching zero grants a reinforcement to capturingTeam.
	/// Zero means no capture is running.
	/// </summary>
	internal int captureTimer;

	internal TeamId capturingTeam;

	/// <summary>
	/// Each member's offset from the group anchor plus its facing; directional moves rotate it and
	/// ReorganizeUnitsIfNeeded uses it to rebuild the formation.
	/// </summary>
	Dictionary<ServerUnit, RelativePosition> relativeUnitPositions = new Dictionary<ServerUnit, RelativePosition>();

	ServerUnit airSupportUnit;

	/// <summary>
	/// Rebuilt from the members' proximity lists on each AI update; DistributeTargets then drops
	/// the entries nobody can engage and sorts the rest.
	/// </summary>
	internal List<HostileProximity> hostiles = new List<HostileProximity>();

	/// <summary>
	/// Members given a target in the last DistributeTargets pass, with the gunner index and the
	/// candidate's vulnerability score, which the crew selection reads as a combat value.
	/// </summary>
	internal Dictionary<ServerUnit, TargetInfo> unitsWithTarget = new Dictionary<ServerUnit, TargetInfo>();

	/// <summary>
	/// Units assigned to the group but still on their way; they receive the group's move orders and
	/// become members once close enough to the joining target.
	/// </summary>
	internal List<ServerUnit> joiningUnits = new List<ServerUnit>();

	/// <summary>
	/// Batches of joining units added between BeginAddUnits and EndAddUnits, ordered as one
	/// formation.
	/// </summary>
	internal List<JoiningGroup> joiningGroups = new List<JoiningGroup>();

	/// <summary>
	/// Non-null only between BeginAddUnits and EndAddUnits; while set, AddUnit collects joining
	/// units into it instead of ordering each one.
	/// </summary>
	JoiningGroup openJoiningGroup = null;

	/// <summary>
	/// Command being executed; null means idle.
	/// </summary>
	private GroupAICommand currentCommand;

	/// <summary>
	/// Standing command the group returns to once help, support or a quiet spell ends; set by
	/// ServerStart, SetBasePath and SetBaseLocation.
	/// </summary>
	private GroupAICommand mainCommand;

	/// <summary>
	/// Command put aside when the group starts waiting for skirmish support, and restored when the
	/// last support unit is removed.
	/// </summary>
	private GroupAICommand commandBeforeWaitingForSupport;

	/// <summary>
	/// Result of CalculatePower with this group and its partners attacking the current hostiles.
	/// </summary>
	internal PowerInfo powerInfo;

	/// <summary>
	/// Same computation with the roles swapped, so the hostiles attack this group and its partners.
	/// </summary>
	internal PowerInfo hostilePowerInfo;

	/// <summary>
	/// True while a follow move ordered by GroupFollowMoveToPoint is running.
	/// </summary>
	bool isGroupFollowMovementInProgress = false;

	Vector3 currentGroupFollowTargetPosition;

	[KiteSerializer.Transient]
	public SupportInfo supportInfo;

	internal AIGroupDebugUI aiGroupDebugUI;

	/// <summary>
	/// Number of unit type slots in the power arrays; it must match the indices used by
	/// GetUnitTypeIdx and GetUnitType.
	/// </summary>
	private const int unitTypeCount = 6;

	/// <summary>
	/// Counts of medkit, repair and ammo gunners among the members, which other groups read in
	/// CalcSupportValue to rank this group as a supplier.
	/// </summary>
	SupportHelpInfo supportHelpInfo = new SupportHelpInfo();

	[KiteSerializer.Transient]
	internal SkirmishAI skirmishAI;

	[KiteSerializer.Transient]
	internal bool wasInitializedForSkirmishAI;

	[KiteSerializer.Transient]
	GroupAPCTowing apcTowing;

	[KiteSerializer.Transient]
	SkirmishSupportGroup skirmishSupportGroupInfo;

	[KiteSerializer.Transient]
	SkirmishMedicalTruckGroup skirmishMedicalGroup;

	[KiteSerializer.Transient]
	UnitGroup currentNormalSupportGroup;

	[KiteSerializer.Transient]
	private Vector3 positionBeforeProvidingNormalSupport;

	internal int nextPossibleDelayedShootFrameCount = 0;

	public bool IsWipedOut {
		get { return isWipedOut; }
	}

	private bool isRespondingToTeamRequest;

	/// <summary>
	/// The setter adds or removes the Coop outline highlight on all members and joining units, and
	/// does so only when the value really changes.
	/// </summary>
	public bool IsRespondingToTeamRequest {
		get {
			return isRespondingToTeamRequest;
		} set {
			if (isRespondingToTeamRequest == value)
			{
				// No change
				return;
			}

			isRespondingToTeamRequest = value;

			// Update tracking and highlight status
			if (value)
			{
				SetHighlightAndTracking(UnitState.OutlineHighlightState.Coop, false);
			} else
			{
				UnsetHighlightAndTracking(UnitState.OutlineHighlightState.Coop);
			}
		}
	}

	/// <summary>
	/// ExecuteCommand drops commands when this is false unless they are forced; outside skirmish it
	/// is always true.
	/// </summary>
	public bool CanAcceptCommands
	{
		get
		{
			// Only skirmish provides an alternative to responding to a team request
			if (IsSkirmishAI())
			{
				return !DoWaitForIncomingSupport && !IsRespondingToTeamRequest;
			}

			return true;
		}
	}

	public bool IsBeingDebugTracked { get; set; }

	/// <summary>
	/// A Support group counts as skirmish support only if SkirmishSupportGroup can be created,
	/// which needs a skirmish AI; otherwise it is normal support.
	/// </summary>
	public SupportGroupType SupportType
	{
		get
		{
			if (type != UnitGroupType.Support)
			{
				return SupportGroupType.None;
			}

			if (SkirmishSupportGroup != null)
			{
				return SupportGroupType.SkirmishSupport;
			}

			return SupportGroupType.NormalSupport;
		}
	}

	/// <summary>
	/// Null while no skirmish AI is attached; otherwise created on first access.
	/// </summary>
	public GroupAPCTowing APCTowing
	{
		get
		{
			if (IsSkirmishAI() && apcTowing == null)
			{
				apcTowing = new GroupAPCTowing(this);
			}

			return apcTowing;
		}
	}

	/// <summary>
	/// Created on first access for Support groups that have a skirmish AI; null for all others.
	/// </summary>
	public SkirmishSupportGroup SkirmishSupportGroup
	{
		get
		{
			if (type == UnitGroupType.Support && skirmishSupportGroupInfo == null && skirmishAI != null)
			{
				skirmishSupportGroupInfo = new SkirmishSupportGroup(this);
			}

			return skirmishSupportGroupInfo;
		}
	}

	/// <summary>
	/// Created on first access once a skirmish AI is attached; null otherwise.
	/// </summary>
	public SkirmishMedicalTruckGroup SkirmishMedicalGroup
	{
		get
		{
			if (IsSkirmishAI() && skirmishMedicalGroup == null)
			{
				skirmishMedicalGroup = new SkirmishMedicalTruckGroup(this);
			}

			return skirmishMedicalGroup;
		}
	}

	public bool HasIncomingSupport
	{
		get { return incomingSupportUnits.Count > 0; }
	}

	/// <summary>
	/// True only with a skirmish AI attached and at least one incoming support unit.
	/// </summary>
	public bool DoWaitForIncomingSupport
	{
		get { return NeedToWaitWhenIncomingSupport && HasIncomingSupport; }
	}

	public bool NeedToWaitWhenIncomingSupport
	{
		get { return skirmishAI != null; }
	}

	public event Action<UnitGroup, GroupAICommand> commandExecuted;

	/// <summary>
	/// Copies the GameObject's name into the name field and attaches a debug UI component that
	/// points back to this group.
	/// </summary>
	void Start()
	{
		name = base.name;
		aiGroupDebugUI = gameObject.AddComponent<AIGroupDebugUI>();
		aiGroupDebugUI.unitGroup = this;
	}

	/// <summary>
	/// Collects only the units that are direct children of this object, finds their center and
	/// makes it the base position. Non-Dumb groups then get a standing command: follow basePath if
	/// one is set, or else defend the base.
	/// </summary>
	internal void ServerStart()
	{
		foreach (Unit u in gameObject.GetComponentsInChildren<Unit>())
		{
			if (u.transform.parent != transform)
			{
				continue;
			}

			// Passing false skips the joining phase, so every child unit becomes a member at once.
			AddUnit(u.serverUnit, false);
		}

		UpdatePositions();

		// With no members, UpdateCenterPosition fell back to the base position, which is not set
		// yet, so the object's own position is used instead.
		if (units.Count == 0)
		{
			center = gameObject.transform.position;
		}

		basePosition = center;

		// Defenders record each member's offset now, so ReorganizeUnitsIfNeeded can later restore
		// this starting layout.
		if (type == UnitGroupType.Defender)
		{
			CalculateRelativePositions();
		}

		if (type != UnitGroupType.Dumb)
		{
			if (basePath != null)
			{
				SetBasePath(basePath.name, true, MoveMode.Normal);
			}
			else
			{
				// DefensePoint causes no movement, so it is assigned directly rather than through
				// ExecuteCommand, and commandExecuted is not raised.
				mainCommand = new GroupAICommand(GroupAICommandType.DefensePoint);
				mainCommand.targetPoint = TerrainManager.AlignToGround(basePosition, 0f);
				currentCommand = mainCommand;
			}
		}
	}

	public void SetUpdateSlot(int slot)
	{
		updateSlot = slot;
	}

	/// <summary>
	/// Dumb groups never take an AI slot.
	/// </summary>
	public bool DoesUpdateInThisFrame()
	{
		return type != UnitGroupType.Dumb && MonoBehaviourSingleton<GameLogic>.instance.GetCurrentAIUpdateSlot() == updateSlot;
	}

	/// <summary>
	/// Housekeeping that does not depend on the AI slot: the capture timer, reinforcement hiding,
	/// then removal of lost members.
	/// </summary>
	internal void ServerUpdate()
	{
		UpdateClassicMode();
		ServerUpdateReinforcementGroup();
		Cleanup();
	}

	/// <summary>
	/// Order matters: positions are refreshed first, because the joining checks, the hostile
	/// distances and the arrival checks below all read center.
	/// </summary>
	internal void ServerUpdateAI()
	{
		if (type == UnitGroupType.Dumb)
		{
			return;
		}

		// Runs before the empty check, so a skirmish support group still updates its support data
		// while it has no members.
		UpdateSkirmishSupportGroup();

		// With no members and no joining units there is nothing to track.
		if (units.Count == 0 && joiningUnits.Count == 0)
		{
			return;
		}

		UpdatePositions();
		UpdateJoiningUnits();
		UpdateHostiles();
		UpdateArrivals();

		if (skirmishAI != null)
		{
			if (APCTowing != null)
			{
				APCTowing.Update();
			}

			SkirmishMedicalGroup.Update();
		}

		DebugDraw();
	}

	/// <summary>
	/// Dead or destroyed units are dropped silently, without events or a wipe check, while
	/// buildings with no active crew go through RemoveUnit so the events fire and CheckWipe runs.
	/// </summary>
	private void Cleanup()
	{
		// Remove dead and destoyed units
		units.RemoveAll(item => item.isDestroyed || item.isDead);

		// Goes backwards because RemoveUnit shrinks the list.
		for (int i = units.Count - 1; i >= 0; i--)
		{
			ServerUnit item = units[i];
			if (item.IsBuilding() && item.crewManager != null && item.crewManager.GetActiveCrewNumber() == 0)
			{
				RemoveUnit(item);
			}
		}
	}

	/// <summary>
	/// Runs once: a null AI or a repeated call is ignored. It turns vehicle usage on and applies
	/// both skirmish setup steps to every member and joining unit; Union also removes any unit
	/// listed in both.
	/// </summary>
	public void InitializeForSkirmishAI(SkirmishAI skirmishAI)
	{
		if (skirmishAI == null || wasInitializedForSkirmishAI)
		{
			return;
		}

		this.skirmishAI = skirmishAI;
		vehicleUsage = true;

		foreach (var unit in units.Union(joiningUnits))
		{
			InitializePreJoiningUnitForSkirmishAI(unit);
			InitializePostJoiningUnitForSkirmishAI(unit);
		}

		wasInitializedForSkirmishAI = true;
	}

	/// <summary>
	/// Example: with captureTimer at 3, the reinforcement is requested on the third ServerUpdate
	/// after that.
	/// </summary>
	void UpdateClassicMode()
	{
		//Classic Multiplayer
		if (captureTimer == 0)
		{
			return;
		}

		captureTimer--;

		if (captureTimer == 0)
		{
			reinforcementDispensed[(int)capturingTeam] = true;
			MonoBehaviourSingleton<GameLogic>.instance.RequestReinforcement(this, capturingTeam);
			Debug.Log("<SkirmishTest> ++ Captured " + name + " from update, by team: " + capturingTeam.ToString());
		}
	}

	/// <summary>
	/// Power is compared before MakeDecision so decisions see fresh hostiles; targets are
	/// distributed last, after the decision may have changed the command.
	/// </summary>
	internal void PostServerUpdateAI()
	{
		if (type == UnitGroupType.Dumb)
		{
			return;
		}

		if (isWipedOut)
		{
			return;
		}

		ComparePower();

		MakeDecision();

		DistributeTargets();

		// Supply groups also aim their support gunners at the helped group's damaged units.
		if (currentCommand != null && currentCommand.commandType == GroupAICommandType.Supply)
		{
			DistributeSupportTargets();
		}
	}

	/// <summary>
	/// An idle skirmish support group with members is sent to follow its player's main group; after
	/// that its support data runs its own update.
	/// </summary>
	private void UpdateSkirmishSupportGroup()
	{
		if (SupportType != SupportGroupType.SkirmishSupport)
		{
			return;
		}

		var supportGroupData = SkirmishSupportGroup;
		if (supportGroupData == null)
		{
			Debug.LogError("The Unit Group is of support type, but its supportInfo is null.");
			return;
		}

		if (currentCommand == null && units.Count > 0)
		{
			var command = new GroupAICommand(GroupAICommandType.FollowGroup)
			{
				targetUnitGroup = skirmishAI.TryGetMainGroupOfPlayer(GetPlayer())
			};

			ExecuteCommand(command, true);
		}

		supportGroupData.Update();
	}

	/// <summary>
	/// Hands every member to the new player and then resolves the matching Player object.
	/// </summary>
	internal void SetPlayer(PlayerId player)
	{
		for (int i = 0, n = units.Count; i < n; ++i)
		{
			ServerUnit u = units[i];
			if (u == null)
			{
				continue;
			}

			u.SetPlayer(player);
		}

		Player = MonoBehaviourSingleton<GameLogic>.instance.GetPlayer(player);
	}

	/// <summary>
	/// Falls back to the first member's player, and to Player1 when the group is empty and has no
	/// player.
	/// </summary>
	internal PlayerId GetPlayerID()
	{
		if (Player == null)
		{
			if (units.Count > 0)
			{
				return units[0].state.player;
			}

			return PlayerId.Player1;
		}

		return Player.ident;
	}

	internal Player GetPlayer()
	{
		return Player ?? MonoBehaviourSingleton<GameLogic>.instance.GetPlayer(GetPlayerID());
	}

	/// <summary>
	/// Uses the first member that is neither neutral nor abandoned; for a building it asks the
	/// building's first crew member. It returns Neutral when no such member exists.
	/// </summary>
	internal Unit.UnitAlignment GetUnitGroupAlignment(PlayerId otherPlayer)
	{
		foreach (ServerUnit u in units)
		{
			if (u.IsNeutral() || u.IsAbandoned())
			{
				continue;
			}

			// This is only working for the first unit in the group, it would be better to all iterate over all units and count the Alignment
			if (u.IsBuilding())
			{
				return u.crewManager.units[0].GetUnitAlignment(otherPlayer);
			}

			return u.GetUnitAlignment(otherPlayer);
		}

		return Unit.UnitAlignment.Neutral;
	}

	/// <summary>
	/// Sets up skills for each member and for the units held by its crew and cargo managers.
	/// </summary>
	internal void InitUnitSkills()
	{
		for (int i = 0, n = units.Count; i < n; ++i)
		{
			MonoBehaviourSingleton<SkillSystem>.instance.InitSkill(units[i]);
			units[i].crewManager.InitSkills();
			units[i].cargoManager.InitSkills();
		}
	}

	/// <summary>
	/// Translates move-mode flags into the block override and command flags carried by a
	/// UnitCommand; other flags in the mode play no part here.
	/// </summary>
	internal static BlockMap.EBlockFlag GetBlockOverride(MoveMode moveMode)
	{
		return moveMode.HasFlag(MoveMode.EdgeWalk) ? BlockMap.EBlockFlag.MapEdge : BlockMap.EBlockFlag.None;
	}

	internal static CommandFlags GetCommandFlags(MoveMode moveMode)
	{
		return moveMode.HasFlag(MoveMode.Patrol) ? CommandFlags.Patrol : CommandFlags.None;
	}

	/// <summary>
	/// Both movement tests below list the same types except Supply, which only
	/// IsCurrentCommandMoveType counts as movement.
	/// </summary>
	public enum GroupAICommandType
	{
		Attack,
		AttackMove,
		Move,
		MoveOnPath,
		Retreat,
		DefensePoint,
		MoveToDefensePoint,
		SwapPosition,
		Supply,
		CaptureFlag,
		CaptureFlagWithMove,
		DefendFlag,
		DefendFlagWithMove,
		FollowGroup
	}

	/// <summary>
	/// Plain data for one group order; which fields matter depends on commandType, for example
	/// targetPathName for MoveOnPath and targetUnit for the flag commands.
	/// </summary>
	public class GroupAICommand
	{
		public GroupAICommandType commandType;

		public Vector3 targetPoint;
		public ServerUnit targetUnit;
		public UnitGroup targetUnitGroup;
		public float direction;
		public string targetPathName;
		public CommandDelegate completionDelegate;
		public bool offensive;
		public MoveMode moveMode;

		public GroupAICommand()
		{
		}

		public GroupAICommand(GroupAICommandType commandType)
		{
			this.commandType = commandType;
		}

		public bool IsMovementType()
		{
			return IsMovementType(commandType);
		}

		public static bool IsMovementType(GroupAICommandType type)
		{
			switch (type)
			{
				case GroupAICommandType.AttackMove:
				case GroupAICommandType.CaptureFlagWithMove:
				case GroupAICommandType.DefendFlagWithMove:
				case GroupAICommandType.FollowGroup:
				case GroupAICommandType.Move:
				case GroupAICommandType.MoveOnPath:
				case GroupAICommandType.MoveToDefensePoint:
				case GroupAICommandType.Retreat:
				case GroupAICommandType.SwapPosition:
					return true;
				default:
					return false;
			}
		}
	}

	/// <summary>
	/// Dumb groups move at once. Other groups store the point as a MoveToDefensePoint standing
	/// command and as their base position, so they return there after helping.
	/// </summary>
	internal void MoveToPoint(Vector3 targetPoint, CommandDelegate completionDelegate = null, MoveMode moveMode = MoveMode.Normal, float direction = 0f, int maxUnitsInARowInFormation = -1)
	{
		if (type == UnitGroupType.Dumb)
		{
			MoveToPointInternal(targetPoint, completionDelegate, moveMode, direction, maxUnitsInARowInFormation);
		}
		else
		{
			SetBaseLocation(targetPoint, false, moveMode, direction, completionDelegate);
		}
	}

	/**
	 * Internal MoveToPoint function. Directly executes the command on all members.
	 */
	private void MoveToPointInternal(Vector3 targetPoint, CommandDelegate completionDelegate = null, MoveMode moveMode = MoveMode.Normal, float direction = 0f, int maxUnitsInARowInFormation = -1, bool forceCommand = false, List<ServerUnit> alternativeUnits = null, ReverseMode reverseMode = ReverseMode.Normal)
	{
		var unitCommandType = UnitCommandType.MoveToPoint;

		// Directional moves rotate the stored formation offsets toward the requested facing before
		// the order is built.
		if (moveMode.HasFlag(MoveMode.Directional))
		{
			unitCommandType = UnitCommandType.MoveToPointWithDir;
			RotateRelativePositions(direction);
		}

		var cmd = new UnitCommand(unitCommandType);
		cmd.targetPoint = targetPoint;
		cmd.direction = direction;
		cmd.forceCommand = forceCommand;
		cmd.reverseMode = reverseMode;

		// The formation width is only passed for values above 1 and is limited to 2..10; for
		// example 15 becomes 10, while -1 keeps the default.
		if (maxUnitsInARowInFormation > 1)
		{
			cmd.intParam = Mathf.Clamp(maxUnitsInARowInFormation, 2, 10);
		}

		cmd.blockOverride = GetBlockOverride(moveMode);
		cmd.flags |= GetCommandFlags(moveMode);

		// Non-classic skirmish groups keep formation, but not for partial orders sent to a subset
		// of units.
		if (skirmishAI != null && !skirmishAI.IsClassic() && alternativeUnits == null)
		{
			cmd.flags |= CommandFlags.ForceGroupFormation;
		}
		
		// alternativeUnits orders only those units, which is how newcomers catch up with a command
		// that is already running.
		if (alternativeUnits != null)
		{
			MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAIMovement(alternativeUnits, cmd, completionDelegate, this));
		} else
		{
			MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAIMovement(units, cmd, completionDelegate, this));

			// Make sure units joining the group get comanded as well..
			if (joiningUnits.Count > 0)
			{
				MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAIMovement(joiningUnits, cmd, completionDelegate, this));
			}
		}
	}

	/// <summary>
	/// Reads currentCommand's direction, so a FollowGroup command must be current. The progress
	/// flag is cleared by OnGroupFollowMovementFinished or when UpdateGroupFollowing stops the
	/// units.
	/// </summary>
	void GroupFollowMoveToPoint(UnitGroup targetGroup, List<ServerUnit> alternativeUnits = null)
	{
		currentGroupFollowTargetPosition = targetGroup.groupFollowTargetPosition;
		
		MoveToPointInternal(currentGroupFollowTargetPosition, OnGroupFollowMovementFinished, MoveMode.Normal, currentCommand.direction, -1, false, alternativeUnits);
		isGroupFollowMovementInProgress = true;
	}

	/// <summary>
	/// Same split as MoveToPoint, but offensive, so the units fight on the way.
	/// </summary>
	internal void AttackMoveToPoint(Vector3 targetPoint, CommandDelegate completionDelegate = null, MoveMode moveMode = MoveMode.Normal, float direction = 0f)
	{
		if (type == UnitGroupType.Dumb)
		{
			AttackMoveToPointInternal(targetPoint, completionDelegate, moveMode, direction);
		}
		else
		{
			SetBaseLocation(targetPoint, true, moveMode, direction, completionDelegate);
		}
	}

	private void AttackMoveToPointInternal(Vector3 targetPoint, CommandDelegate completionDelegate = null, MoveMode moveMode = MoveMode.Normal, float direction = 0f, List<ServerUnit> alternativeUnits = null, float range = 0.0f)
	{
		var unitCommandType = UnitCommandType.AttackMoveToPoint;

		if (moveMode.HasFlag(MoveMode.Directional))
		{
			unitCommandType = UnitCommandType.AttackMoveToPointWithDir;

			// The stored formation is only rotated when the whole group is ordered.
			if (alternativeUnits == null)
			{
				RotateRelativePositions(direction);
			}
		}

		var cmd = new UnitCommand(unitCommandType);
		cmd.targetPoint = targetPoint;
		cmd.direction = direction;
		cmd.blockOverride = GetBlockOverride(moveMode);
		cmd.flags |= GetCommandFlags(moveMode);

		// A non-zero range lets units count as arrived within that distance; Supply uses 10.
		if (!range.Equals(0.0f))
		{
			cmd.flags |= CommandFlags.UseRangeForArrive;
			cmd.range = range;
		}

		if (skirmishAI != null && !skirmishAI.IsClassic() && alternativeUnits == null)
		{
			cmd.flags |= CommandFlags.ForceGroupFormation;
		}

		if (alternativeUnits != null)
		{
			MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAIMovement(alternativeUnits, cmd, completionDelegate, this));
		} else
		{
			MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAIMovement(units, cmd, completionDelegate, this));

			// Make sure units joining the group get comanded as well too..
			if (joiningUnits.Count > 0)
			{
				MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAIMovement(joiningUnits, cmd, completionDelegate, this));
			}
		}
	}

	/// <summary>
	/// Dumb groups start the path at once; other groups store it as their standing command.
	/// </summary>
	internal void MoveOnPath(string pathName, CommandDelegate completionDelegate = null, MoveMode moveMode = MoveMode.Normal)
	{
		if (type == UnitGroupType.Dumb)
		{
			MoveOnPathInternal(pathName, completionDelegate, moveMode);
		}
		else
		{
			SetBasePath(pathName, false, moveMode, completionDelegate);
		}
	}

	private void MoveOnPathInternal(string pathName, CommandDelegate completionDelegate = null, MoveMode moveMode = MoveMode.Normal, List<ServerUnit> alternativeUnits = null)
	{
		var path = MonoBehaviourSingleton<GameLogic>.instance.GetPath(pathName);
		// An unknown path name does nothing.
		if (path == null)
		{
			return;
		}

		if (alternativeUnits != null)
		{
			MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(
				MovementGroup.CreateAISplineMovement(
					alternativeUnits, UnitCommandType.MoveOnPath, path, moveMode, completionDelegate, this));
		} else
		{
			MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(
				MovementGroup.CreateAISplineMovement(
					units, UnitCommandType.MoveOnPath, path, moveMode, completionDelegate, this));

			// Make sure units joining the group get comanded as well..
			if (joiningUnits.Count > 0)
			{
				MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(
					MovementGroup.CreateAISplineMovement(
						joiningUnits, UnitCommandType.MoveOnPath, path, moveMode, completionDelegate, this));
			}
		}
	}

	internal void AttackMoveOnPath(string pathName, CommandDelegate completionDelegate = null, MoveMode moveMode = MoveMode.Normal)
	{
		if (type == UnitGroupType.Dumb)
		{
			AttackMoveOnPathInternal(pathName, completionDelegate, moveMode);
		}
		else
		{
			SetBasePath(pathName, true, moveMode, completionDelegate);
		}
	}

	private void AttackMoveOnPathInternal(string pathName, CommandDelegate completionDelegate = null, MoveMode moveMode = MoveMode.Normal, List<ServerUnit> alternativeUnits = null)
	{
		var path = MonoBehaviourSingleton<GameLogic>.instance.GetPath(pathName);
		if (path == null)
		{
			return;
		}

		if (alternativeUnits != null)
		{
			MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(
				MovementGroup.CreateAISplineMovement(
					alternativeUnits, UnitCommandType.AttackMoveOnPath, path, moveMode, completionDelegate, this));
		} else
		{
			MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(
				MovementGroup.CreateAISplineMovement(
					units, UnitCommandType.AttackMoveOnPath, path, moveMode, completionDelegate, this));

			// Make sure units joining the group get comanded as well..
			if (joiningUnits.Count > 0)
			{
				MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(
					MovementGroup.CreateAISplineMovement(
						joiningUnits, UnitCommandType.AttackMoveOnPath, path, moveMode, completionDelegate, this));
			}
		}
	}

	// For missions: story / tutorial
	internal void StartConvoy(string pathName, float range, float minRange, MoveMode moveMode = MoveMode.Normal, ConvoyOptions options = ConvoyOptions.None, UnitCommand.UnitCommandDelegate leaderArriveDelegate = null)
	{
		if (type != UnitGroupType.Dumb)
		{
			Debug.LogError("Convoy mechanism is only supported for DUMB groups!");
		}

		var path = MonoBehaviourSingleton<GameLogic>.instance.GetPath(pathName);
		if (path == null)
		{
			return;
		}

		// The convoy follows the named path; an unknown path leaves any earlier convoy in place.
		convoy = MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(new Convoy(this, GetBlockOverride(moveMode), Vector3.zero, path, options, range, minRange, leaderArriveDelegate));
	}

	// For AI
	internal void StartConvoy(Vector3 targetPoint, float range, float minRange, MoveMode moveMode = MoveMode.Normal, ConvoyOptions options = ConvoyOptions.None, UnitCommand.UnitCommandDelegate leaderArriveDelegate = null)
	{
		if (type != UnitGroupType.Dumb)
		{
			Debug.LogError("Convoy mechanism is only supported for DUMB groups!");
		}

		// Variant without a path that heads to one point; the cast picks the constructor overload
		// that takes spline data.
		convoy = MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(new Convoy(this, GetBlockOverride(moveMode), targetPoint, (SplineData)null, options, range, minRange, leaderArriveDelegate));
	}

	/// <summary>
	/// Disbands the movement, then stops every member so none keeps the convoy's last order.
	/// </summary>
	internal void DisbandConvoy()
	{
		if (convoy == null)
		{
			return;
		}

		convoy.Disband();
		convoy = null;

		for (int i = 0, n = units.Count; i < n; ++i)
		{
			ServerUnit u = units[i];
			if (u != null)
			{
				u.ExecuteCommand(new UnitCommand(UnitCommandType.Stop), true);
			}
		}
	}

	// Hide or show all units in the group
	internal void ShowUnitGroup(bool state = true)
	{
		for (int i = 0, n = units.Count; i < n; ++i)
		{
			ServerUnit u = units[i];
			if (u != null)
			{
				u.SetActive(state);
			}
		}
	}

	// Target all hostiles in range
	internal void EnableTargeting(bool enable)
	{
		isTargetingEnabled = enable;
	}

	internal bool IsTargetingEnabled()
	{
		return isTargetingEnabled;
	}

	/// <summary>
	/// Starts a batch: joining units added until EndAddUnits travel as one formation instead of one
	/// by one.
	/// </summary>
	internal void BeginAddUnits()
	{
		openJoiningGroup = new JoiningGroup();
	}

	/// <summary>
	/// Orders the collected batch to the joining target; a batch that gathered no joining units is
	/// discarded.
	/// </summary>
	internal void EndAddUnits()
	{
		if (openJoiningGroup != null && openJoiningGroup.units.Count > 0)
		{
			joiningGroups.Add(openJoiningGroup);

			Vector3 targetPoint = GetTargetPointForJoiningUnit();

			var cmd = new UnitCommand(UnitCommandType.AttackMoveToPoint);
			cmd.targetPoint = targetPoint;
			openJoiningGroup.ExecuteCommand(cmd, this);
		}

		openJoiningGroup = null;
	}

	internal JoiningGroup FindJoiningGroupForUnit(ServerUnit unit)
	{
		foreach (JoiningGroup g in joiningGroups)
		{
			if (g.units.IndexOf(unit) >= 0)
			{
				return g;
			}
		}

		return null;
	}

	/// <summary>
	/// Also removes the unit from its batch, so the two structures stay in step.
	/// </summary>
	internal void RemoveJoiningUnitAt(int joiningIndex)
	{
		var unit = joiningUnits[joiningIndex];
		joiningUnits.RemoveAt(joiningIndex);

		var joiningGroup = FindJoiningGroupForUnit(unit);
		if (joiningGroup != null)
		{
			joiningGroup.units.Remove(unit);
		}
	}

	/// <summary>
	/// Counts joining units as part of the group.
	/// </summary>
	public bool HasUnit(ServerUnit unit)
	{
		return units.Contains(unit) || joiningUnits.Contains(unit);
	}

	/// <summary>
	/// Takes the unit out of its previous group and links it to this one. For a non-Dumb group that
	/// already has members, or for any non-classic skirmish group, a unit farther than
	/// defenseRadius from the joining target becomes a joining unit; otherwise it becomes a member
	/// at once. A classic skirmish transporter with a slave unit is handed to the skirmish AI
	/// before it reaches either list.
	/// </summary>
	internal virtual void AddUnit(ServerUnit unit, bool handleJoiningPhase = true)
	{
		if (HasUnit(unit))
		{
			Debug.LogWarning("AddUnit - Group '" + name + "' already contains unit: " + unit.name);
			return;
		}

		// The first unit's player becomes the group's player when none is set yet.
		if (Player == null)
		{
			Player = unit.GetPlayer();
		}

		// Remove form other unit group
		if (unit.unitGroup != null && unit.unitGroup != this)
		{
			unit.unitGroup.RemoveUnit(unit);
		}

		unit.AddEvent(new OnAddUnitToGroup(this));
		unit.state.unitGroup = this;
		// Any addition brings a wiped-out group back.
		isWipedOut = false;

		// Init props for AI use
		if (skirmishAI != null)
		{
			InitializePreJoiningUnitForSkirmishAI(unit);

			if (unit.Prototype.subtype == Subtype.Transporter && skirmishAI.IsClassic() && unit.HasSlaveUnit())
			{
				skirmishAI.OnTowingUnitArrived(unit);
				return;
			}
		}

		// Adds the unit's support gunners to supportHelpInfo, which other groups read in
		// CalcSupportValue.
		for (int i = 0, n = unit.GetGunnerCount(); i < n; ++i)
		{
			var gunner = unit.GetGunner(i);
			if (gunner.weaponInfo.gunnerType == GunnerType.Medkit)
			{
				supportHelpInfo.medkitCount++;
			}
			else if (gunner.weaponInfo.gunnerType == GunnerType.RepairManager)
			{
				supportHelpInfo.repairCount++;
			}
			else if (gunner.weaponInfo.gunnerType == GunnerType.AmmoSupplyManager)
			{
				supportHelpInfo.ammoSupplyCount++;
			}
		}

		// Example: with defenseRadius 50, a unit 60 m from the target point joins and is ordered
		// there, while one 40 m away becomes a member at once. An empty group outside non-classic
		// skirmish takes its first unit directly.
		if (handleJoiningPhase && (units.Count > 0 || skirmishAI != null && !skirmishAI.IsClassic()) && type != UnitGroupType.Dumb)
		{
			Vector3 targetPoint = GetTargetPointForJoiningUnit();

			float magSqr = (unit.ServerPosition - targetPoint).sqrMagnitude;
			if (magSqr > Utils.Sqr(defenseRadius))
			{
				// Unit is joining
				joiningUnits.Add(unit);

				// Outside a batch the unit is ordered on its own; inside one, EndAddUnits orders
				// the whole batch together.
				if (openJoiningGroup == null)
				{
					var cmd = new UnitCommand(UnitCommandType.AttackMoveToPoint);
					cmd.targetPoint = targetPoint;
					unit.ExecuteCommand(cmd, true);
				} else
				{
					openJoiningGroup.units.Add(unit);
				}

				return;
			}
		}

		AddUnitToUnitsList(unit);

		// First unit defines the new group center
		if (units.Count == 1 && skirmishAI == null)
		{
			// Only for groups without a skirmish AI. With handleJoiningPhase false, as in
			// ServerStart, the base position is left for the caller to set.
			if (handleJoiningPhase)
			{
				basePosition = unit.ServerPosition;
			}
			
			center = unit.ServerPosition;
		}

		// Records the offset from the current center and the unit's facing; an existing entry is
		// kept.
		if (!joiningUnits.Contains(unit) && !relativeUnitPositions.ContainsKey(unit))
		{
			RelativePosition relativePosition = new RelativePosition(unit.ServerPosition - center, unit.ServerYaw.degrees);
			relativeUnitPositions.Add(unit, relativePosition);
		}
	}

	/// <summary>
	/// The single way into units: it runs the skirmish post-join setup, camera tracking and, for
	/// normal support groups, gunner counting. A duplicate is logged and ignored.
	/// </summary>
	private void AddUnitToUnitsList(ServerUnit unit)
	{
		if (units.Contains(unit))
		{
			Debug.LogError($"Trying to add unit '{unit.name}' which was already present in the units collection.");
			return;
		}

		units.Add(unit);

		if (skirmishAI != null)
		{
			InitializePostJoiningUnitForSkirmishAI(unit);
		}

		if (cameraFollowEnabled)
		{
			MonoBehaviourSingleton<CameraControl>.instance.targetUnits.Add(unit.clientUnit);
		}

		if (SupportType == SupportGroupType.NormalSupport)
		{
			for (int i = 0, n = unit.GetGunnerCount(); i < n; ++i)
			{
				var gunner = unit.GetGunner(i);

				if (gunner.weaponInfo.gunnerType == GunnerType.Medkit)
				{
					supportHelpInfo.medkitCount++;
				}
				else if (gunner.weaponInfo.gunnerType == GunnerType.RepairManager)
				{
					supportHelpInfo.repairCount++;
				}
				else if (gunner.weaponInfo.gunnerType == GunnerType.AmmoSupplyManager)
				{
					supportHelpInfo.ammoSupplyCount++;
				}
			}
		}
	}

	/// <summary>
	/// Setup that applies as soon as a unit is assigned, before it arrives: hatches, APC behaviour,
	/// unload timers and registering towables.
	/// </summary>
	private void InitializePreJoiningUnitForSkirmishAI(ServerUnit unit)
	{
		if (skirmishAI == null)
		{
			return;
		}

		// Open hatches for skirmish
		if (skirmishAI.IsClassic() || skirmishAI.AIStrength != Player.AIStrength.Easy)
		{
			// Hatches stay closed only under a non-classic Easy AI.
			unit.state.hatchOpened = true;
		}

		// Set APC behavior
		if (unit.prototype.subtype == Subtype.Transporter)
		{
			if (unit.IsIdleAPC() && skirmishAI.TryGetMainGroupOfPlayer(GetPlayer()) == this)
			{
				// Try to extend APC if it has arrived later
				APCTowing.HandleAPCGettingIdle(unit);
			}

			if (unit.CrewManager.HasPassengers())
			{
				// A loaded transport unloads after a random 10 to 25 seconds.
				unit.SetUnloadCountdown(ServerRandom.Range(10f, 25f), skirmishAI.OnTransportAutoUnloadFinished);
			}
		}

		// Add towables to free towables (needed for APC towing behavior)
		if (unit.Prototype.IsTowed())
		{
			APCTowing.TryAddFreeTowable(unit);
		}
	}

	/// <summary>
	/// Setup that applies once the unit is a member. In skirmish support groups a repair unit, and
	/// in any group a supply unit, gets doOverrideAuthoritive and nonAuthoritiveOverride set on
	/// every gunner that is not one of its own support tools, and is registered with the support
	/// data. Medical trucks are wrapped for the medical group.
	/// </summary>
	private void InitializePostJoiningUnitForSkirmishAI(ServerUnit unit)
	{
		if (skirmishAI == null)
		{
			return;
		}

		if ((SupportType == SupportGroupType.SkirmishSupport && unit.prototype.subtype == Subtype.Repair) || unit.prototype.subtype == Subtype.Supply)
		{
			foreach (var g in unit.gunners)
			{
				if ((unit.prototype.subtype == Subtype.Repair && g.weaponInfo.gunnerType != GunnerType.RepairManager)
					|| (unit.prototype.subtype == Subtype.Supply && g.weaponInfo.gunnerType != GunnerType.FuelSupplyManager && g.weaponInfo.gunnerType != GunnerType.AmmoSupplyManager))
				{
					g.doOverrideAuthoritive = true;
					g.nonAuthoritiveOverride = true;
				}
			}

			if (SkirmishSupportGroup != null)
			{
				SkirmishSupportGroup.AddSupportUnit(unit);
			} else
			{
				// A supply unit in a group that is not a Support group reaches this branch, since
				// SkirmishSupportGroup is null for such groups.
				Debug.Log("Couldn't find SkirmishSupportGroup data for unit group " + name);
			}
		}

		if (unit.prototype.subtype == Subtype.MedicalTruck)
		{
			SkirmishMedicalGroup.medicalTrucks.Add(new SkirmishMedicalTruck(this, unit));
		}
	}

	/// <summary>
	/// Support groups join toward the followed group's follow point, else toward their player's
	/// main group, else their own center. Other groups join toward the current move target, which
	/// is the target unit's position when one is set, or else toward the base position.
	/// </summary>
	private Vector3 GetTargetPointForJoiningUnit()
	{
		if (type == UnitGroupType.Support)
		{
			// Skirmish-only green force
			if (currentCommand != null && currentCommand.commandType == GroupAICommandType.FollowGroup && currentCommand.targetUnitGroup != null)
			{
				return currentCommand.targetUnitGroup.groupFollowTargetPosition;
			}
			else if (skirmishAI != null)
			{
				UnitGroup group = skirmishAI.TryGetMainGroupOfPlayer(Player);
				if (group != null)
				{
					return group.groupFollowTargetPosition;
				}
			}

			return center;
		}
		else
		{
			if (currentCommand == null)
			{
				return basePosition;
			}

			if (currentCommand.commandType == GroupAICommandType.AttackMove || currentCommand.commandType == GroupAICommandType.Move)
			{
				if (currentCommand.targetUnit != null)
				{
					return currentCommand.targetUnit.ServerPosition;
				}

				return currentCommand.targetPoint;
			}

			return basePosition;
		}
	}

	/// <summary>
	/// Removes every copy of the unit from both lists and logs duplicates. It then detaches the
	/// unit, drops its formation offset and checks whether the group is wiped out.
	/// </summary>
	internal virtual void RemoveUnit(ServerUnit unit)
	{
		if (!HasUnit(unit))
		{
			Debug.LogWarning($"Trying to remove unit {unit.name} from unit group {name}, but the group doesn't have it.");
			return;
		}

		string  duplicateUnitExceptionMessage =
			"The unit '{0}' had to be removed multiple times from the collection '{1}'.";

		int removedUnits = units.RemoveAll(u => u == unit);
		if (removedUnits > 1)
		{
			Debug.LogError(string.Format(duplicateUnitExceptionMessage, unit.name, "units"));
		}

		int invalidJoiningUnits = 0;
		// The index steps back after each removal so the element that moved into its place is not
		// skipped.
		for (int i = 0; i < joiningUnits.Count; ++i)
		{
			if (unit == joiningUnits[i])
			{
				RemoveJoiningUnitAt(i);
				++invalidJoiningUnits;
				--i;
			}
		}

		if (invalidJoiningUnits > 1)
		{
			Debug.LogError(string.Format(duplicateUnitExceptionMessage, unit.name, "joiningUnits"));
		}

		if (removedUnits == 0 && invalidJoiningUnits == 0 && unit.state.unitGroup != null)
		{
			Debug.Log($"Removing the Unit Group of the unit '{unit.name}', even though it was not present in the Unit Group's unit list.");
		}

		unit.AddEvent(new OnRemoveUnitFromGroup());
		unit.state.unitGroup = null;
		relativeUnitPositions.Remove(unit);
		CheckWipe();
	}

	internal void OnUnitDied(ServerUnit unit)
	{
		if (HasUnit(unit))
		{
			RemoveUnit(unit);
		}
	}

	/// <summary>
	/// Counts only members, crew included, but a group with joining units is never wiped. On wipe
	/// it releases any group it was helping, reports to the mission and asks ExecuteCommand to
	/// clear the current command.
	/// </summary>
	internal void CheckWipe()
	{
		// Check wipe
		if (GetActiveUnitCount(true, false) == 0 && joiningUnits.Count == 0 && !isWipedOut)
		{
			if (helpedGroup != null)
			{
				helpedGroup.OnFinishedHelping(this);
				helpedGroup = null;
			}

			MonoBehaviourSingleton<Mission>.instance.UnitGroupWipedOut(this);

			isWipedOut = true;

			ExecuteCommand(null);
		}
	}

	/// <summary>
	/// The arrival threshold is 10 m, or 20 m with a skirmish AI; skirmish units may also arrive by
	/// getting that close to the center.
	/// </summary>
	private void UpdateJoiningUnits()
	{
		if (joiningUnits.Count == 0)
		{
			return;
		}

		Vector3 targetPoint = GetTargetPointForJoiningUnit();
		float threshold = Utils.Sqr(skirmishAI == null ? 10f : 20f);

		var movementCorrectionUnits = new List<ServerUnit>();

		// Goes backwards because arrivals are removed from the list during the loop.
		for (int i = joiningUnits.Count - 1; i >= 0; --i)
		{
			ServerUnit unit = joiningUnits[i];
			if (unit == null)
			{
				continue;
			}

			float magSqr = (unit.ServerPosition - targetPoint).sqrMagnitude;
			bool isWithinMagnitude = (magSqr < threshold);
			if (!isWithinMagnitude && skirmishAI != null)
			{
				magSqr = (unit.ServerPosition - center).sqrMagnitude;
				isWithinMagnitude = magSqr < threshold;
			}

			if (isWithinMagnitude)
			{
				// Arrived at
				if (type != UnitGroupType.Dumb)
				{
					// Arrivals stop, move from joiningUnits into units and are collected, so that
					// they receive the current group command below and carry on with the group.
					unit.ExecuteCommand(new UnitCommand(UnitCommandType.Stop), true);
				}

				// Remove
				RemoveJoiningUnitAt(i);

				// Insert
				AddUnitToUnitsList(unit);

				if (!relativeUnitPositions.ContainsKey(unit))
				{
					// Offset from the base position; a slot recorded earlier is kept.
					RelativePosition relativePosition = new RelativePosition(unit.ServerPosition - basePosition, unit.ServerYaw.degrees);
					relativeUnitPositions.Add(unit, relativePosition);
				}

				movementCorrectionUnits.Add(unit);
			}
			else
			{
				bool reInitJoining = false;

				// A unit that stopped moving before it arrived has lost its order, so it leaves
				// its batch and is ordered on its own again.
				if (!unit.IsExecutingMovement())
				{
					// task was cancelled
					var joiningGroup = FindJoiningGroupForUnit(unit);
					if (joiningGroup != null)
					{
						joiningGroup.units.Remove(unit);
					}

					reInitJoining = true;
				}
				else if (CheckJoiningProgressiveRange(unit.ServerPosition, unit.currentCommand.targetPoint, targetPoint, threshold))
				{
					// Check if target was moved and unit needs to be commanded again
					var joiningGroup = FindJoiningGroupForUnit(unit);
					// if the unit doesn't have an explicit group joining get commanded individually
					if (joiningGroup == null)
					{
						reInitJoining = true;
					}
				}


				if (reInitJoining)
				{
					var cmd = new UnitCommand(UnitCommandType.AttackMoveToPoint);
					cmd.targetPoint = targetPoint;
					unit.ExecuteCommand(cmd, true);
				}
			}
		}

		// Empty batches are removed; the others are ordered again once the target has drifted far
		// enough from the point they were last sent to.
		for (int idx = joiningGroups.Count - 1; idx >= 0; --idx)
		{
			if (joiningGroups[idx].units.Count <= 0)
			{
				joiningGroups.RemoveAt(idx);
			}
			else
			{
				var centre = Vec2.zero;
				if (!joiningGroups[idx].GetCentre(out centre))
				{
					continue;
				}

				if (CheckJoiningProgressiveRange(centre, joiningGroups[idx].lastTarget, targetPoint, threshold))
				{
					var cmd = new UnitCommand(UnitCommandType.AttackMoveToPoint);
					cmd.targetPoint = targetPoint;
					joiningGroups[idx].ExecuteCommand(cmd, this);
				}
			}
		}

		// DefensePoint causes no movement, so arrivals in a defending group simply stay where they
		// stopped.
		if (movementCorrectionUnits.Count > 0 && currentCommand != null && currentCommand.commandType != GroupAICommandType.DefensePoint)
		{
			ExecuteCurrentCommandOnNewUnits(movementCorrectionUnits);
		}
	}

	/// <summary>
	/// True when the target has moved far enough from the point last ordered. With a skirmish AI
	/// the tolerance grows with distance: with rangeSqr 400 (20 m) and the mover 60 m away, 3600 /
	/// 400 = 9, so the target must have moved more than 60 m. The factor is clamped to 1..16, and
	/// it is 1 without a skirmish AI.
	/// </summary>
	private bool CheckJoiningProgressiveRange(Vec2 origin, Vec2 lastTargetPos, Vec2 targetPos, float rangeSqr)
	{
		float progression = 1f;
		if (skirmishAI != null)
		{
			float dist = (targetPos - origin).sqrMagnitude;
			progression = Mathf.Clamp(dist / rangeSqr, 1f, 16f);
		}

		return (targetPos - lastTargetPos).sqrMagnitude > progression * rangeSqr;
	}

	/// <summary>
	/// Same wipe condition as CheckWipe, but it only reports and flags the group, without releasing
	/// helped groups or clearing the command.
	/// </summary>
	internal void OnUnitBeginsToSuffer(ServerUnit unit)
	{
		// check wipe
		if (GetActiveUnitCount(true, false) == 0 && !isWipedOut && joiningUnits.Count == 0)
		{
			MonoBehaviourSingleton<Mission>.instance.UnitGroupWipedOut(this);
			isWipedOut = true;
		}
	}

	public int GetActiveUnitCount(bool countCrewUnits = true, bool countJoiningUnits = false)
	{
		int count = 0;

		count += GetUnitCount(units, countCrewUnits);
		if (countJoiningUnits)
		{
			count += GetUnitCount(joiningUnits, countCrewUnits);
		}

		return count;
	}

	/// <summary>
	/// Skips null, dead and neutral-target units. Buildings count only through their crew. Example:
	/// a tank with 3 active crew counts 4 with crew counting and 1 without; a building with 2 crew
	/// counts 2 or 0.
	/// </summary>
	public static int GetUnitCount(List<ServerUnit> units, bool countCrewUnits = true)
	{
		int count = 0;

		foreach (ServerUnit u in units)
		{
			if (u == null || u.isDead || u.IsNeutralTarget())
			{
				continue;
			}

			if (!u.IsBuilding())
			{
				++count;
			}

			if (countCrewUnits)
			{
				count += u.crewManager.GetActiveCrewNumber();
			}
		}

		return count;
	}

	internal ServerUnit GetUnitByName(string name)
	{
		foreach (ServerUnit u in units)
		{
			if (u != null && u.name == name)
			{
				return u;
			}
		}

		return null;
	}

	public string GetCurrentCommandName()
	{
		if (currentCommand == null)
		{
			return "None";
		}

		return currentCommand.commandType.ToString();
	}

	public string GetCurrentCommandDescription()
	{
		if (currentCommand == null)
		{
			return "None";
		}

		string description = currentCommand.commandType.ToString();
		if (currentCommand.targetUnit != null)
		{
			description = description + " : " + currentCommand.targetUnit.name;
		}

		return description;
	}

	/// <summary>
	/// Batch membership is checked first, so a unit in a batch reports JoiningInGroup even though
	/// it is also listed in joiningUnits.
	/// </summary>
	internal UnitJoiningState GetJoiningState(Unit u)
	{
		ServerUnit unit = u.serverUnit;
		if (unit == null)
		{
			return UnitJoiningState.None;
		}

		if (FindJoiningGroupForUnit(unit) != null)
		{
			return UnitJoiningState.JoiningInGroup;
		}

		if (joiningUnits.IndexOf(unit) >= 0)
		{
			return UnitJoiningState.Joining;
		}

		return UnitJoiningState.None;
	}

	internal bool IsRetreating()
	{
		return currentCommand != null && currentCommand.commandType == GroupAICommandType.Retreat;
	}

	public string GetHelpedGroupName()
	{
		if (helpedGroup == null)
		{
			return "None";
		}

		return helpedGroup.name;
	}

	public List<HostileProximity> GetHostiles()
	{
		return hostiles;
	}

	public PowerInfo GetPowerInfo()
	{
		return powerInfo;
	}

	public PowerInfo GetHostilePowerInfo()
	{
		return hostilePowerInfo;
	}

	public float GetTimeToForgetCommand()
	{
		return timeToForgetCommand;
	}

	/// <summary>
	/// Dead units and neutral targets take no part in hostile search, crewing or building use.
	/// </summary>
	internal static bool IsActiveGroupUnit(ServerUnit u)
	{
		if (u.isDead || u.IsNeutralTarget())
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Stores the command and releases any group being helped unless resetHelping is false. It then
	/// issues the movement for the command type, resets arrival tracking and raises
	/// commandExecuted. A null command only clears currentCommand.
	/// </summary>
	public void ExecuteCommand(GroupAICommand cmd, bool resetHelping = true, bool forceExecution = false)
	{
		// Skirmish groups that are waiting for support or serving a team request ignore commands
		// unless forced.
		if (!forceExecution && !CanAcceptCommands)
		{
			return;
		}

		currentCommand = cmd;
		if (cmd == null)
		{
			return;
		}

		if (resetHelping && helpedGroup != null)
		{
			helpedGroup.OnFinishedHelping(this);
			helpedGroup = null;
		}

		switch (cmd.commandType)
		{
			case GroupAICommandType.Retreat:
				// Retreat: ground vehicles with smoke fire it, vehicles that cannot drive away
				// unload their crew, and the move is forced with elite members reversing. The
				// retreat point becomes the new base.
				UseSmokeOnRetreat();
				UnloadUnitsOnRetreat(cmd.targetPoint);
				MoveToPointInternal(cmd.targetPoint, OnMovementCompleted, MoveMode.Normal, 0f, -1, true, null, ReverseMode.ForceReverseForEliteMembers);

				basePosition = cmd.targetPoint;
				MonoBehaviourSingleton<Mission>.instance.UnitGroupRetreated(this);
				break;
			case GroupAICommandType.MoveToDefensePoint:
			case GroupAICommandType.SwapPosition:
				// The offensive flag picks attack-move, so the units fight on the way.
				if (cmd.offensive)
				{
					AttackMoveToPointInternal(cmd.targetPoint, cmd.completionDelegate, cmd.moveMode, cmd.direction);
				}
				else
				{
					MoveToPointInternal(cmd.targetPoint, cmd.completionDelegate, cmd.moveMode, cmd.direction);
				}

				if (cmd.commandType == GroupAICommandType.SwapPosition)
				{
					MonoBehaviourSingleton<Mission>.instance.UnitGroupRetreated(this);
				}
				break;
			case GroupAICommandType.MoveOnPath:
				if (cmd.offensive)
				{
					AttackMoveOnPathInternal(cmd.targetPathName, cmd.completionDelegate, cmd.moveMode);
				}
				else
				{
					MoveOnPathInternal(cmd.targetPathName, cmd.completionDelegate, cmd.moveMode);
				}
				break;
			case GroupAICommandType.Attack:
			// Attack and DefensePoint hold position; the fighting comes from DistributeTargets.
			case GroupAICommandType.DefensePoint:
				break;
			case GroupAICommandType.AttackMove:
				// AttackMove always uses Directional mode, whatever moveMode the command holds.
				AttackMoveToPointInternal(cmd.targetPoint, cmd.completionDelegate, MoveMode.Directional, cmd.direction);
				break;
			case GroupAICommandType.Supply:
				// Supply counts as arrived within 10 m, instead of at the exact point.
				AttackMoveToPointInternal(cmd.targetPoint, cmd.completionDelegate, MoveMode.Directional, cmd.direction, null, 10f);
				break;
			case GroupAICommandType.CaptureFlag:
			case GroupAICommandType.DefendFlag:
				// Without a target unit, a flag command stays current but moves nobody.
				if (cmd.targetUnit != null)
				{
					AttackMoveToPointInternal(cmd.targetUnit.ServerPosition, cmd.completionDelegate, cmd.moveMode, cmd.direction);
					basePosition = cmd.targetUnit.ServerPosition;
				}
				break;
			case GroupAICommandType.CaptureFlagWithMove:
			case GroupAICommandType.DefendFlagWithMove:
				if (cmd.targetUnit != null)
				{
					MoveToPointInternal(cmd.targetUnit.ServerPosition, cmd.completionDelegate, cmd.moveMode, cmd.direction);
					basePosition = cmd.targetUnit.ServerPosition;
				}
				break;
		    case GroupAICommandType.FollowGroup:
			    // Following is driven by UpdateGroupFollowing
			    break;
			default:
				Debug.LogWarning("Not supported command: " + cmd.commandType);
				break;
		}

		// Every executed command restarts arrival tracking: an infinite last distance and a
		// give-up budget of 10, which is five stalled passes at an updateFrequency of 2.
		lastTargetDistanceSqr = Mathf.Infinity;
		arrivalGiveUpTime = 10f;

		// Command notification
		if (commandExecuted != null)
		{
			commandExecuted(this, cmd);
		}
	}

	internal void ExecuteCurrentCommandOnNewUnit(ServerUnit newUnit)
	{
		var newUnits = new List<ServerUnit>();
		newUnits.Add(newUnit);
		ExecuteCurrentCommandOnNewUnits(newUnits);
	}

	/// <summary>
	/// Sends only the given units after the current command, with no completion delegate for point
	/// and path moves, so the group's own callback fires only once. Flag commands are issued again
	/// to the whole group with their delegate.
	/// </summary>
	internal void ExecuteCurrentCommandOnNewUnits(List<ServerUnit> newUnits)
	{
		if (currentCommand == null)
		{
			return;
		}

		switch (currentCommand.commandType)
		{
			case GroupAICommandType.Retreat:
				// Newcomers retreat with the command's stored moveMode and the normal reverse
				// mode.
				MoveToPointInternal(currentCommand.targetPoint, null, currentCommand.moveMode, currentCommand.direction, -1, true, newUnits);
				break;
			case GroupAICommandType.MoveToDefensePoint:
			case GroupAICommandType.SwapPosition:
				if (currentCommand.offensive)
				{
					AttackMoveToPointInternal(currentCommand.targetPoint, null, currentCommand.moveMode, currentCommand.direction, newUnits);
				}
				else
				{
					MoveToPointInternal(currentCommand.targetPoint, null, currentCommand.moveMode, currentCommand.direction, -1, false, newUnits);
				}
				break;
			case GroupAICommandType.MoveOnPath:
				if (currentCommand.offensive)
				{
					AttackMoveOnPathInternal(currentCommand.targetPathName, null, currentCommand.moveMode, newUnits);
				}
				else
				{
					MoveOnPathInternal(currentCommand.targetPathName, null, currentCommand.moveMode, newUnits);
				}
				break;
			case GroupAICommandType.Attack:
			case GroupAICommandType.DefensePoint:
				break;
			case GroupAICommandType.AttackMove:
			case GroupAICommandType.Supply:
				AttackMoveToPointInternal(currentCommand.targetPoint, null, currentCommand.moveMode, currentCommand.direction, newUnits);
				break;
			case GroupAICommandType.CaptureFlag:
			case GroupAICommandType.DefendFlag:
				if (currentCommand.targetUnit != null)
				{
					AttackMoveToPointInternal(currentCommand.targetUnit.ServerPosition, currentCommand.completionDelegate, currentCommand.moveMode, currentCommand.direction);
				}
				break;
			case GroupAICommandType.CaptureFlagWithMove:
			case GroupAICommandType.DefendFlagWithMove:
				if (currentCommand.targetUnit != null)
				{
					MoveToPointInternal(currentCommand.targetUnit.ServerPosition, currentCommand.completionDelegate, currentCommand.moveMode, currentCommand.direction);
				}
				break;
		    case GroupAICommandType.FollowGroup:
		        if (currentCommand.targetUnitGroup != null)
		        {
		            GroupFollowMoveToPoint(currentCommand.targetUnitGroup, newUnits);
		        }
		        break;
			default:
				Debug.LogWarning("Not supported command: " + currentCommand.commandType);
				break;
		}
	}

	internal ServerUnit GetCurrentCommandTargetUnit()
	{
		if (currentCommand == null)
		{
			return null;
		}

		return currentCommand.targetUnit;
	}

	/// <summary>
	/// An idle group reports DefensePoint.
	/// </summary>
	internal GroupAICommandType GetCurrentCommandType()
	{
		if(currentCommand == null)
		{
			return GroupAICommandType.DefensePoint;
		}

		return currentCommand.commandType;
	}

	internal bool IsCurrentCommandMoveType()
	{
		switch (GetCurrentCommandType())
		{
			case GroupAICommandType.AttackMove:
			case GroupAICommandType.Move:
			case GroupAICommandType.MoveOnPath:
			case GroupAICommandType.Retreat:
			case GroupAICommandType.MoveToDefensePoint:
			case GroupAICommandType.SwapPosition:
			case GroupAICommandType.Supply:
			case GroupAICommandType.CaptureFlagWithMove:
			case GroupAICommandType.DefendFlagWithMove:
		    case GroupAICommandType.FollowGroup:
				return true;
			default: return false;
		}
	}

	internal Vector3 GetCurrentCommandTargetPos()
	{
		if (currentCommand == null)
		{
			return Vector3.zero;
		}

		return currentCommand.targetPoint;
	}

	/// <summary>
	/// Returns the flag only while the group captures one and at least one member or joining unit
	/// is alive.
	/// </summary>
	internal ServerUnit GetFlagUnitUnderCapture()
	{
		if (currentCommand == null)
		{
			return null;
		}

		if (currentCommand.commandType != GroupAICommandType.CaptureFlag && currentCommand.commandType != GroupAICommandType.CaptureFlagWithMove)
		{
			return null;
		}

		foreach (ServerUnit unit in units)
		{
			if (unit.IsAlive())
			{
				return currentCommand.targetUnit;
			}
		}

		foreach (ServerUnit unit in joiningUnits)
		{
			if (unit.IsAlive())
			{
				return currentCommand.targetUnit;
			}
		}

		return null;
	}

	internal bool IsSkirmishAI()
	{
		return skirmishAI != null;
	}

	internal bool IsMainSkirmishGroup()
	{
		return skirmishAI != null && skirmishAI.TryGetMainGroupOfPlayer(GetPlayer()) == this;
	}

	/// <summary>
	/// A group counts as busy only while it attack-moves or captures a flag.
	/// </summary>
	internal bool IsFreeForSkirmishCommand()
	{
		if (currentCommand == null)
		{
			return true;
		}

		if (currentCommand.commandType == GroupAICommandType.AttackMove || currentCommand.commandType == GroupAICommandType.CaptureFlag || currentCommand.commandType == GroupAICommandType.CaptureFlagWithMove)
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Ignores units already listed; the stored distance is squared and measured from the current
	/// center.
	/// </summary>
	void AddHostile(ServerUnit u)
	{
		int alreadyIn = hostiles.FindIndex(sh => sh.unit == u);
		if (alreadyIn >= 0)
		{
			return;
		}

		var hostile = new HostileProximity(u, (u.ServerPosition - center).sqrMagnitude);
		hostiles.Add(hostile);
	}

	void AddHostilesAround(List<ServerUnit> unitList)
	{
		for (int i = 0, n = unitList.Count; i < n; ++i)
		{
			ServerUnit thisUnit = unitList[i];
			if (thisUnit == null)
			{
				continue;
			}

			if (!IsActiveGroupUnit(thisUnit))
			{
				continue;
			}

			for (int j = 0, m = thisUnit.proximity.proximityUnits.Count; j < m; ++j)
			{
				ServerUnit prox = thisUnit.proximity.proximityUnits[j];
				if (ServerUnit.CheckHostileConditions(thisUnit, prox, false))
				{
					AddHostile(prox);
				}
			}
		}
	}

	/// <summary>
	/// Rebuilds the list from scratch. Joining units' surroundings are searched only when no active
	/// member remains. Artillery groups that are helping also take in hostiles near the helped
	/// group's members.
	/// </summary>
	void UpdateHostiles()
	{
		hostiles.Clear();

		AddHostilesAround(units);

		if (GetActiveUnitCount(true, false) == 0)
		{
			AddHostilesAround(joiningUnits);
		}

		// additional check: helped group hostiles
		if (type == UnitGroupType.Artillery && helpedGroup != null)
		{
			for (int i = 0, n = helpedGroup.units.Count; i < n; ++i)
			{
				ServerUnit thisUnit = helpedGroup.units[i];
				if (!IsActiveGroupUnit(thisUnit))
				{
					continue;
				}

				for (int j = 0, m = thisUnit.proximity.proximityUnits.Count; j < m; ++j)
				{
					ServerUnit prox = thisUnit.proximity.proximityUnits[j];
					if (ServerUnit.CheckHostileConditions(thisUnit, prox, false))
					{
						AddHostile(prox);
					}
				}
			}
		}
	}

	/// <summary>
	/// Averages the hostiles' positions.
	/// </summary>
	public Vector3 GetHostileCenterPosition()
	{
		return GetCenterPosOfUnits(hostiles.Select(h => h.unit));
	}

	void UpdatePositions()
	{
		UpdateCenterPosition();
		UpdateGroupFollowTargetPosition();
	}

	/// <summary>
	/// Example: members at (0,0) and (10,0) put center at (5,0).
	/// </summary>
	void UpdateCenterPosition()
	{
		Vec2 newCenter = Vec2.zero;
		for (int i = 0, n = units.Count; i < n; ++i)
		{
			newCenter += units[i].ServerPosition;
		}

		if (units.Count > 0)
		{
			center = newCenter / units.Count;
		}
		else
		{
			center = basePosition;
		}

		// Freelancer groups and groups moving on a path have no fixed anchor, so their base
		// follows the center.
		if (type == UnitGroupType.Freelancer || currentCommand != null && currentCommand.commandType == GroupAICommandType.MoveOnPath)
		{
			basePosition = center;
		}
	}

	void UpdateGroupFollowTargetPosition()
	{
		groupFollowTargetPosition = center;
	}

	/// <summary>
	/// Idle and defending groups measure from their base, other groups from where they actually
	/// are.
	/// </summary>
	internal Vec2 GetTargetingCentre()
	{
		if (currentCommand == null || currentCommand.commandType == GroupAICommandType.DefensePoint)
		{
			return basePosition;
		}

		return center;
	}

	/// <summary>
	/// Replaces all earlier offsets with each member's offset from basePosition and its yaw, and
	/// stores the average yaw as the formation's reference direction; the sum skips null entries
	/// but is divided by the full member count.
	/// </summary>
	void CalculateRelativePositions()
	{
		originalGroupDirection = 0f;
		for (int i = 0, n = units.Count; i < n; ++i)
		{
			ServerUnit u = units[i];
			if (u == null)
			{
				continue;
			}

			originalGroupDirection += u.ServerYaw.degrees;
		}

		if (units.Count > 0)
		{
			originalGroupDirection /= units.Count;
		}

		relativeUnitPositions.Clear();
		for (int i = 0, n = units.Count; i < n; ++i)
		{
			ServerUnit u = units[i];
			if (u == null)
			{
				continue;
			}

			RelativePosition relativePosition = new RelativePosition(u.ServerPosition - basePosition, u.ServerYaw.degrees);
			relativeUnitPositions.Add(u, relativePosition);
		}
	}

	/// <summary>
	/// Example: reference 0 and new direction 90: each stored offset turns 90 degrees about the up
	/// axis and each stored facing gains 90.
	/// </summary>
	void RotateRelativePositions(float direction)
	{
		float rotationDifference = direction - originalGroupDirection;

		foreach(ServerUnit u in units)
		{
			if (!relativeUnitPositions.ContainsKey(u))
			{
				continue;
			}

			relativeUnitPositions[u].position = Quaternion.AngleAxis(rotationDifference, Vector3.up) * relativeUnitPositions[u].position;
			relativeUnitPositions[u].direction += rotationDifference;
		}
	}

	/// <summary>
	/// Debug drawing of each member's slot around a point, with lines that stay for 100 seconds.
	/// </summary>
	void DrawRelativePositions(Vector3 targetPoint, Color color, float height)
	{
		foreach(ServerUnit u in units)
		{
			if (!relativeUnitPositions.ContainsKey(u))
			{
				continue;
			}

			RelativePosition relativePosition = relativeUnitPositions[u];
			Vector3 targetPos = TerrainManager.AlignToGround(targetPoint + relativePosition.position, 0f);
			Debug.DrawLine(targetPoint, targetPos, color, 100f);
			Debug.DrawLine(targetPos, targetPos + height * Vector3.up, color, 100f);
		}
	}

	/// <summary>
	/// Keeps supply groups close to the group they help, completes point moves that have arrived or
	/// stalled, and then drives group following.
	/// </summary>
	void UpdateArrivals()
	{
		if (currentCommand == null)
		{
			return;
		}

		// Support needs adjustment when helpee group is moving, use current (pessimistic)
		if (currentCommand.commandType == GroupAICommandType.Supply && helpedGroup != null && !IsAnyUnitCurrentlySupporting())
		{
			// A supply group whose engineers are idle is sent after the helped group again once it
			// is more than 12 m from that group.
			if ((center - helpedGroup.center).magnitude > 12f)
			{
				currentCommand.targetPoint = helpedGroup.center;
				ExecuteCommand(currentCommand, false);
			}
		}

		// Completion check for most typical move commands
		if (currentCommand.commandType == GroupAICommandType.AttackMove || currentCommand.commandType == GroupAICommandType.Retreat || currentCommand.commandType == GroupAICommandType.MoveToDefensePoint)
		{
			// Within defenseRadius of the target, or with no hostiles at all, the give-up budget
			// drains while no member moves and the distance changes by less than 1 squared unit
			// between checks.
			float distSqr = (center - currentCommand.targetPoint).sqrMagnitude;

			if (distSqr < Utils.Sqr(defenseRadius) || hostiles.Count == 0)
			{
				// check movement
				bool isMoving = false;
				for (int i = 0, n = units.Count; i < n; ++i)
				{
					ServerUnit u = units[i];

					if (!u.IsStopped())
					{
						isMoving = true;
						break;
					}
				}

				// if not explicitly moving, and in alarm, but not attacking, then we can finish earlier with giving time to attack
				if (!isMoving && Mathf.Abs(lastTargetDistanceSqr - distSqr) < 1f)
				{
					// Example: defenseRadius 50, center 30 m from the target, all members stopped
					// and not getting closer: each pass takes 2 off, so the move completes after
					// five such passes.
					arrivalGiveUpTime -= updateFrequency;
				}
			}

			lastTargetDistanceSqr = distSqr;

			// Reaching within 6 m of the target completes the move at once.
			if (arrivalGiveUpTime <= 0f || distSqr < Utils.Sqr(6f))
			{
				OnMovementCompleted(this);
			}
		}

		UpdateGroupFollowing();
	}

	/// <summary>
	/// Uses hysteresis: a follow move starts when the leader's center is more than 50 m away (2500
	/// squared) and stops under 25 m (625 squared), so small leader moves do not keep giving the
	/// followers new orders.
	/// </summary>
	void UpdateGroupFollowing()
	{
		if (currentCommand == null || currentCommand.commandType != GroupAICommandType.FollowGroup)
		{
			return;
		}

		var targetGroup = currentCommand == null ? null : currentCommand.targetUnitGroup;
		if (targetGroup == null)
		{
			return;
		}

		float targetDist = Vector3.SqrMagnitude(center - targetGroup.center);

		if (!isGroupFollowMovementInProgress && targetDist > 2500f)
		{
			GroupFollowMoveToPoint(targetGroup);
		} else if (isGroupFollowMovementInProgress && targetDist < 625f)
		{
			for (int i = units.Count - 1; i >= 0; --i)
			{
				units[i].ExecuteCommand(new UnitCommand(UnitCommandType.Stop), true);
			}

			isGroupFollowMovementInProgress = false;
		}
	}

	/// <summary>
	/// Armor and any type not listed share slot 5; GetUnitType maps slots back, so both must stay
	/// in step with unitTypeCount.
	/// </summary>
	public static int GetUnitTypeIdx(UnitType unitType)
	{
		switch (unitType)
		{
			case UnitType.Infantry:
				return 0;
			case UnitType.Vehicle:
				return 1;
			case UnitType.Aircraft:
				return 2;
			case UnitType.Building:
				return 3;
			case UnitType.Destructible:
				return 4;
			case UnitType.Armor:
			default:
				return 5;
		}
	}

	public static UnitType GetUnitType(int unitTypeIdx)
	{
		switch (unitTypeIdx)
		{
			case 0:
				return UnitType.Infantry;
			case 1:
				return UnitType.Vehicle;
			case 2:
				return UnitType.Aircraft;
			case 3:
				return UnitType.Building;
			case 4:
				return UnitType.Destructible;
			case 5:
			default:
				return UnitType.Armor;
		}
	}

	/// <summary>
	/// defeatTime sums, over the six type slots, the defenders' HP in a slot divided by the
	/// attackers' damage per second that can hit that slot. Slots with HP that no attacker can
	/// damage go to invinciblePower and invincibleVector instead. Example: 300 HP of infantry
	/// against 30 DPS usable on infantry adds 10 to defeatTime.
	/// </summary>
	internal static void CalculatePower(List<ServerUnit> attackers, List<ServerUnit> defenders, out PowerInfo power)
	{
		power = new PowerInfo();
		// Counts every attacker, including those with no usable weapon.
		power.unitCount = attackers.Count;
		power.defeatTime = 0f;
		power.invinciblePower = 0f;
		power.invincibleVector = new bool[unitTypeCount];
		power.attackerWithBestDPS = null;
		power.hasNonAircraftUnit = false;

		float attackerBestDPS = 0f;

		for (int i = 0; i < unitTypeCount; ++i)
		{
			power.invincibleVector[i] = false;
		}

		float[] defenderUnitTypeHP = new float[unitTypeCount];
		foreach (ServerUnit defender in defenders)
		{
			// A sandbag installation counts as its first crew member's infantry HP, not its own.
			if (defender.prototype.subtype == Subtype.SandbagInstallation)
			{
				if (defender.crewManager.units.Count > 0)
				{
					ServerUnit infantryUnit = defender.crewManager.units[0];
					if (infantryUnit.IsAlive())
					{
						// state.hp is a fraction of full HP, so this product is in absolute hit
						// points.
						defenderUnitTypeHP[GetUnitTypeIdx(UnitType.Infantry)] += infantryUnit.state.hp * infantryUnit.GetFullHP();
					}
				}
			}
			else
			{
				defenderUnitTypeHP[GetUnitTypeIdx(defender.GetUnitType())] += defender.state.hp * defender.GetFullHP();
			}
		}

		float[] attackerUnitTypedPowers = new float[unitTypeCount];
		foreach (ServerUnit attacker in attackers)
		{
			if (!attacker.IsAircraft())
			{
				power.hasNonAircraftUnit = true;
			}
			for (int k = 0, l = attacker.GetGunnerCount(); k < l; ++k)
			{
				// Gunners without ammo, and weapons that do not attack, add no power.
				if (attacker.GetGunner(k).serverWeapon.GetAmmoCount() == 0)
				{
					continue;
				}

				var weapon = attacker.GetGunner(k).weaponInfo;
				if (!weapon.IsAttackingType())
				{
					continue;
				}

				float reloadTime = attacker.GetGunner(k).ReloadTime;
				float reshotTime = attacker.GetGunner(k).ReshotTime;

				for (int m = 0; m < weapon.projectiles.Length; ++m)
				{
					var projectile = weapon.projectiles[m];

					float currentPower;

					float damage = projectile.damage;

					if (damage <= 0)
					{
						currentPower = 0;
					}
					else if (weapon.reloadAfterShotNumber > 0)
					{
						// Burst weapons: damage of a full burst over the time it takes, reload
						// included. Example: 10 damage, 3 shots, reload 4, reshot 1, pre-shot 0.5
						// gives 30 / (4 + 2 + 1.5) = 4 per second.
						float dmgSource = damage * weapon.reloadAfterShotNumber;
						float time = reloadTime + (weapon.reloadAfterShotNumber - 1) * reshotTime + weapon.reloadAfterShotNumber * weapon.preShotTime;
						currentPower = dmgSource / time;
					}
					else
					{
						currentPower = damage / (reshotTime + weapon.preShotTime);
					}

					// Aircraft count at a tenth of their damage per second.
					if (attacker.IsAircraft())
					{
						currentPower *= 0.1f;
					}

					if (currentPower > attackerBestDPS)
					{
						attackerBestDPS = currentPower;
						power.attackerWithBestDPS = attacker;
					}

					for (int n = 0; n < unitTypeCount; ++n)
					{
						UnitType unitType = GetUnitType(n);

						// Power for each target type is weighted by the damage multiplier for the
						// projectile, the attacker's subtype and that target type.
						if (projectile.ValidateTargetType(unitType))
						{
							attackerUnitTypedPowers[n] += currentPower * DamageSystemPrototype.instance.GetDamageMultiplier(
									projectile.projectileType, attacker.prototype.subtype, unitType);
						}
					}
				}
			}
		}

		// Calc group power
		for (int i = 0; i < unitTypeCount; ++i)
		{
			float defeatTime = 0f;

			// A slot no attacker can hurt adds no time but counts as invincible when it holds HP;
			// an empty slot adds nothing either way.
			if (attackerUnitTypedPowers[i] == 0f)
			{
				float defenserHP = defenderUnitTypeHP[i];
				if (defenserHP > 0)
				{
					power.invinciblePower += defenserHP;
					power.invincibleVector[i] = true;
				}
			}
			else
			{
				defeatTime = defenderUnitTypeHP[i] / attackerUnitTypedPowers[i];
			}

			power.defeatTime += defeatTime;
		}
	}

	/// <summary>
	/// Null hostile entries are skipped. Partner groups' members fight alongside this group's
	/// members in both directions of the comparison.
	/// </summary>
	private void ComparePower()
	{
		var hostileUnits = new List<ServerUnit>();

		for (int i = 0, n = hostiles.Count; i < n; ++i)
		{
			if (hostiles[i].unit == null)
			{
				continue;
			}

			hostileUnits.Add(hostiles[i].unit);
		}

		if (partnerGroups.Count > 0)
		{
			List<ServerUnit> joinedGroup = new List<ServerUnit>();
			joinedGroup.AddRange(units);

			foreach(UnitGroup partner in partnerGroups)
			{
				joinedGroup.AddRange(partner.units);
			}

			CalculatePower(joinedGroup, hostileUnits, out powerInfo);
			CalculatePower(hostileUnits, joinedGroup, out hostilePowerInfo);
		} else
		{
			CalculatePower(units, hostileUnits, out powerInfo);
			CalculatePower(hostileUnits, units, out hostilePowerInfo);
		}
	}

	/// <summary>
	/// Links the newcomer to every existing partner and each of them to it, then links it with this
	/// group, so all partners stay linked to one another. A null argument is logged and ignored.
	/// </summary>
	internal void AddPartnerGroup(UnitGroup newPartnerGroup)
	{
		if (newPartnerGroup == null)
		{
			Debug.LogError(name + " AddPartnerGroup : newPartnerGroup is null!");
			return;
		}

		foreach (UnitGroup group in partnerGroups)
		{
			group.AddPartnerGroupInternal(newPartnerGroup);
			newPartnerGroup.AddPartnerGroupInternal(group);
		}

		AddPartnerGroupInternal(newPartnerGroup);
		newPartnerGroup.AddPartnerGroupInternal(this);
	}

	private void AddPartnerGroupInternal(UnitGroup newPartnerGroup)
	{
		if (!partnerGroups.Contains(newPartnerGroup))
		{
			partnerGroups.Add(newPartnerGroup);
		}
	}

	/// <summary>
	/// Unlinks the group from this group and from every partner of this group, in both directions.
	/// </summary>
	internal void RemovePartnerGroup(UnitGroup partnerGroupToRemove)
	{
		if (partnerGroupToRemove == null)
		{
			Debug.LogError(name + " AddPartnerGroup : partnerGroupToRemove is null!");
			return;
		}

		foreach(UnitGroup group in partnerGroups)
		{
			group.RemovePartnerGroupInternal(partnerGroupToRemove);
			partnerGroupToRemove.RemovePartnerGroupInternal(group);
		}

		RemovePartnerGroupInternal(partnerGroupToRemove);
		partnerGroupToRemove.RemovePartnerGroupInternal(this);
	}

	private void RemovePartnerGroupInternal(UnitGroup partnerGroupToRemove)
	{
		if (partnerGroups.Contains(partnerGroupToRemove))
		{
			partnerGroups.Remove(partnerGroupToRemove);
		}
	}

	/// <summary>
	/// Skirmish support and Helper groups make no decisions. The pass counts down timers, updates
	/// combat state and drops finished help. With nothing to fight, it idles at DefensePoint until
	/// timeToForgetCommand runs out and then restores mainCommand. Otherwise it runs help calls,
	/// spreading, reorganizing, unloading, vehicle and building use and air support, and ends with
	/// surrender or retreat.
	/// </summary>
	private void MakeDecision()
	{
		if (SupportType == SupportGroupType.SkirmishSupport || type == UnitGroupType.Helper)
		{
			return;
		}

		if (damageMemoryTime > 0f)
		{
			damageMemoryTime -= updateFrequency;
		}

		if (damageReactionCountdown > 0f)
		{
			damageReactionCountdown -= updateFrequency;
		}

		if (artilleryDamageMemoryTime > 0f)
		{
			artilleryDamageMemoryTime -= updateFrequency;
		}

		if (spreadingCountdown > 0f)
		{
			spreadingCountdown -= updateFrequency;
		}

		UpdateIsInCombat();

		// Check if target group is wiped out.
		if (helpedGroup != null && helpedGroup.isWipedOut)
		{
			helpedGroup.OnFinishedHelping(this);
			helpedGroup = null;
		}

		// A non-classic skirmish group that is attacking or defending a flag for a helped group
		// which no longer sees enemies goes back to its standing command.
		if (skirmishAI != null && !skirmishAI.IsClassic() && helpedGroup != null &&
			helpedGroup.units.Count > 0 && helpedGroup.hostilePowerInfo.unitCount == 0) {
			if (currentCommand != null)
			{
				if (currentCommand.commandType == GroupAICommandType.AttackMove ||
					currentCommand.commandType == GroupAICommandType.DefendFlag)
				{
					ExecuteCommand(mainCommand, true);
				}
			}
		}

		// Quiet only when neither this group nor the group it helps has hostiles.
		if (hostilePowerInfo.unitCount == 0)
		{
			if (helpedGroup == null || helpedGroup.units.Count == 0 || helpedGroup.hostilePowerInfo.unitCount == 0)
			{
				// A group that is moving somewhere keeps its command and carries on with the full
				// decision pass, even without enemies.
				if (currentCommand == null || currentCommand.commandType == GroupAICommandType.DefensePoint)
				{
					if (currentCommand != null && currentCommand.commandType == GroupAICommandType.DefensePoint)
					{
						// Example: with 16 on the timer and updateFrequency 2, eight quiet passes
						// go by before mainCommand is restored.
						if (timeToForgetCommand > 0f)
						{
							timeToForgetCommand -= updateFrequency;
							return;
						}

						ExecuteCommand(mainCommand);
					}

					if (helpedGroup != null)
					{
						helpedGroup.OnFinishedHelping(this);
						helpedGroup = null;
					}
					
					return;
				}
			}
		}

		UpdateCapturing();

		// Every pass that gets this far re-arms the idle timer: 6 with a skirmish AI, 16
		// otherwise.
		timeToForgetCommand = skirmishAI != null ? 6f : 16f;

		if ((possibleHelpTypes & HelpType.Freelancer) != 0 && CanCallHelp() && ShouldCallHelp())
		{
			TryCallingHelp();
		}

		if ((possibleHelpTypes & HelpType.Artillery) != 0)
		{
			CallArtilleryHelpIfNeeded();
		}

		// Classic-only manual support mechanism
		if (skirmishAI != null)
		{
			CallSkirmishSupportIfNeeded();
		}
		else
		{
			CallSupportHelpIfNeeded();
		}

		if (ShouldSpread())
		{
			StartSpreading();
		}

		ReorganizeUnitsIfNeeded();

		UnloadPassengersIfNeeded();

		if (vehicleUsage)
		{
			FindUsefulVehicles();
		}

		if (buildingUsage)
		{
			FindUsefulBuildings();
		}

		// Computed again because the steps above may have changed membership, for example when
		// crew leave to capture vehicles or units leave buildings.
		ComparePower();

		if ((possibleHelpTypes & HelpType.AirSupport) != 0 && ShouldCallHelp())
		{
			ManageAirSupport();
		} else
		{
			airSupportCountDown = -1f;
		}
		
		// Surrender comes first; a retreat also needs a retreatGroup, which ShouldRetreat checks
		// first.
		if (ShouldSurrender())
		{
			Surrender();
		} else if (ShouldRetreat())
		{
			var cmd = new GroupAICommand(GroupAICommandType.Retreat);
			cmd.targetPoint = TerrainManager.AlignToGround(retreatGroup.center, 0f);
			ExecuteCommand(cmd);
		}
	}

	/// <summary>
	/// The group is in combat when any member is not flagged out of combat; the enter and leave
	/// handlers run only on a change.
	/// </summary>
	private void UpdateIsInCombat()
	{
		bool isInCombat = false;

		foreach (ServerUnit u in units)
		{
			if (!u.State.isOutOfCombat)
			{
				isInCombat = true;
			}
		}

		if (isGroupInCombat != isInCombat)
		{
			isGroupInCombat = isInCombat;

			if (isGroupInCombat)
			{
				OnEnteredCombat();
			}
			else
			{
				OnLeftCombat();
			}
		}
	}



	/// <summary>
	/// Needs a retreat group, ground units among the hostiles, no retreat or swap under way, recent
	/// damage and an expired reaction delay. Example with ratio 2: the group needs 30 s to beat the
	/// hostiles and they need 10 s to beat it, so 30 &gt; 20 and the group retreats. A defeat time
	/// of 0 for this group also triggers it.
	/// </summary>
	private bool ShouldRetreat()
	{
		if (retreatGroup == null)
		{
			return false;
		}

		if (!hostilePowerInfo.hasNonAircraftUnit)
		{
			return false;
		}

		if (currentCommand != null)
		{
			if (currentCommand.commandType == GroupAICommandType.SwapPosition || currentCommand.commandType == GroupAICommandType.Retreat)
			{
				return false;
			}
		}

		if (damageMemoryTime <= 0f || damageReactionCountdown > 0f)
		{
			return false;
		}

		float ratio = GameParams.AIParams.couragePowerRatios[(int)courage];
		if (ratio == Mathf.Infinity)
		{
			return false;
		}

		if (hostilePowerInfo.defeatTime > 0f)
		{
			if (powerInfo.defeatTime == 0f || powerInfo.defeatTime > ratio * hostilePowerInfo.defeatTime)
			{
				return true;
			}
			else if (powerInfo.invinciblePower > ratio * hostilePowerInfo.invinciblePower)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Same test as ShouldRetreat but with the surrender ratio table, and it needs the group to be
	/// in combat instead of having a retreat group.
	/// </summary>
	private bool ShouldSurrender()
	{
		if (!isGroupInCombat)
		{
			return false;
		}

		if (!hostilePowerInfo.hasNonAircraftUnit)
		{
			return false;
		}

		if (currentCommand != null)
		{
			if (currentCommand.commandType == GroupAICommandType.SwapPosition || currentCommand.commandType == GroupAICommandType.Retreat)
			{
				return false;
			}
		}

		if (damageMemoryTime <= 0f || damageReactionCountdown > 0f)
		{
			return false;
		}

		float ratio = GameParams.AIParams.surrenderPowerRatios[(int)surrenderCourage];
		if (ratio == Mathf.Infinity)
		{
			return false;
		}

		if (hostilePowerInfo.defeatTime > 0f)
		{
			if (powerInfo.defeatTime == 0f || powerInfo.defeatTime > ratio * hostilePowerInfo.defeatTime)
			{
				return true;
			} else if (powerInfo.invinciblePower > ratio * hostilePowerInfo.invinciblePower)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Reports to the mission, then starts surrender on every member and joining unit.
	/// </summary>
	internal void Surrender()
	{
		MonoBehaviourSingleton<Mission>.instance.UnitGroupSurrendered(this);

		foreach (ServerUnit unit in units)
		{
			unit.StartSurrender();
		}

		foreach (ServerUnit unit in joiningUnits)
		{
			unit.StartSurrender();
		}
	}

	/// <summary>
	/// Each ground vehicle with smoke grenades fires one and starts its smoke cooldown.
	/// </summary>
	private void UseSmokeOnRetreat()
	{
		for (int i = 0, n = units.Count; i < n; ++i)
		{
			ServerUnit unit = units[i];
			if (unit == null)
			{
				continue;
			}

			if (unit.state.resources.smokeGrenade == 0)
			{
				continue;
			}

			if (!unit.IsGroundVehicle())
			{
				continue;
			}

			unit.ExecuteCommand(new UnitCommand(UnitCommandType.UseSmokeGrenade), true);
			unit.smokeGrenadeUsageCooldown = SkillSystemPrototype.instance.skillParams.smokeGrenadeUsageCooldown;
		}
	}

	/// <summary>
	/// Vehicles or armor without a driver able to move, or with a towing mode, and buildings,
	/// unload all their crew standing, with the retreat point passed along.
	/// </summary>
	private void UnloadUnitsOnRetreat(Vector3 moveToTargetPoint)
	{
		for (int i = units.Count - 1; i >= 0; --i)
		{
			ServerUnit unit = units[i];
			if (unit == null)
			{
				continue;
			}

			if (((unit.GetUnitType() == UnitType.Vehicle || unit.GetUnitType() == UnitType.Armor) &&
				(unit.currentDriver == null || !unit.currentDriver.CanMove() || unit.prototype.towingMode != TowingMode.None)) ||
				unit.IsBuilding())
			{
				unit.crewManager.UnloadAllUnit(moveToTargetPoint, null, UnitState.Stance.Standing);
			}
		}
	}

	struct SupportHelpInfo
	{
		public int medkitCount;
		public int repairCount;
		public int ammoSupplyCount;
	}

	public enum HelpType
	{
		None = 0,
		Freelancer = 1 << 0,
		Artillery = 1 << 1,
		Support = 1 << 2,
		AirSupport = 1 << 3
	}

	/// <summary>
	/// Ascending sort order for helpers: first the candidate that leaves fewer hostile types
	/// unharmed, where types this group cannot hurt either count double; then the faster killer;
	/// and when defeat times are within 15 percent of each other, the nearer group.
	/// </summary>
	private class HelperGroupCandidate : IComparable<HelperGroupCandidate>
	{
		public UnitGroup group = null;
		public PowerInfo powerInfo;
		public bool[] callerInvincibleVector = null;
		public float helpDistance = 0;

		public HelperGroupCandidate(UnitGroup newGroup, PowerInfo newPowerInfo, bool[] newCallerInvincibleVector, float distance)
		{
			group = newGroup;
			powerInfo = newPowerInfo;
			callerInvincibleVector = newCallerInvincibleVector;
			helpDistance = distance;
		}

		public int CompareTo(HelperGroupCandidate otherGroup)
		{
			if (otherGroup == null)
			{
				return 1;
			}

			int invincibleCounter = 0;
			for (int i = 0; i < unitTypeCount; ++i)
			{
				if (powerInfo.invincibleVector[i])
				{
					++invincibleCounter;
					if (callerInvincibleVector[i])
					{
						++invincibleCounter;
					}
				}

				if (otherGroup.powerInfo.invincibleVector[i])
				{
					--invincibleCounter;
					if (callerInvincibleVector[i])
					{
						--invincibleCounter;
					}
				}
			}

			if (invincibleCounter != 0)
			{
				return invincibleCounter;
			}

			float powerDifference = powerInfo.defeatTime - otherGroup.powerInfo.defeatTime;
			if (Mathf.Abs(powerDifference) < 0.15f * Mathf.Max(powerInfo.defeatTime, otherGroup.powerInfo.defeatTime))
			{
				// Example: defeat times 20 and 22 differ by 2, under 15 percent of 22 (3.3), so
				// distance decides. Casting to int makes differences under 1 compare as equal.
				return (int)(helpDistance - otherGroup.helpDistance);
			}

			return (int)powerDifference;
		}
	}

	/// <summary>
	/// Target handed out by DistributeTargets; combatValue holds the candidate's vulnerability
	/// score.
	/// </summary>
	internal struct TargetInfo
	{
		internal ServerUnit targetUnit;
		internal int gunnerIdx;

		internal float combatValue;

		internal TargetInfo(ServerUnit targetUnit, int gunnerIdx, float combatValue)
		{
			this.targetUnit = targetUnit;
			this.gunnerIdx = gunnerIdx;

			this.combatValue = combatValue;
		}
	}

	#region Outside Request

	/// <summary>
	/// True when any incoming support unit is heading for this unit.
	/// </summary>
	public bool DoesUnitHaveIncomingSkirmishSupport(ServerUnit unit)
	{
		return incomingSupportUnits.Any(su => su.Target == unit);
	}

	/// <summary>
	/// Switches the group to DefensePoint at its current center and remembers the previous command.
	/// The switch happens before the unit is listed, because once it is listed
	/// DoWaitForIncomingSupport makes ExecuteCommand refuse unforced commands.
	/// </summary>
	public void AddIncomingSkirmishSupportUnit(SkirmishSupportUnit supportUnit)
	{
		if ((NeedToWaitWhenIncomingSupport && currentCommand == null) ||
			(currentCommand.commandType != GroupAICommandType.DefensePoint))
		{
			commandBeforeWaitingForSupport = currentCommand;
			var defensePointCommand = new GroupAICommand(GroupAICommandType.DefensePoint)
			{
				targetPoint = center
			};

			ExecuteCommand(defensePointCommand);
		}

		incomingSupportUnits.Add(supportUnit);
	}

	public void RemoveIncomingSkirmishSupportUnit(SkirmishSupportUnit supportUnit)
	{
		// Removing first lets the count reach zero, so ExecuteCommand accepts the restored
		// command.
		incomingSupportUnits.Remove(supportUnit);

		if (NeedToWaitWhenIncomingSupport && incomingSupportUnits.Count == 0 &&
			currentCommand != null && currentCommand.commandType == GroupAICommandType.DefensePoint)
		{
			ExecuteCommand(commandBeforeWaitingForSupport);
			commandBeforeWaitingForSupport = null;
		}

		var targetUnit = supportUnit.Target;
		// A target left alive but unable to move has its crew unloaded standing.
		if (targetUnit != null && !targetUnit.CanMove() && !targetUnit.isDead && !targetUnit.isDestroyed)
		{
			targetUnit.CrewManager.UnloadAllUnit((List<ServerUnit>)null, UnitState.Stance.Standing);
		}
	}

	#endregion

	#region Skirmish Support Calling

	private bool CanCallSkirmishSupport()
	{
		return SupportType == SupportGroupType.SkirmishSupport
			&& SkirmishSupportGroup != null
			&& (possibleHelpTypes & HelpType.Support) != 0
			&& GetSkirmishSupportGroupsInRange().Count > 0;
	}

	/// <summary>
	/// Collects members that want repair, ammo or fuel and that no support unit is already heading
	/// for, then hands them all to one support group.
	/// </summary>
	private void CallSkirmishSupportIfNeeded()
	{
		var unitsRequiringSupport = new List<ServerUnit>();
		foreach (var unit in units)
		{
			if (unit == null)
			{
				continue;
			}

			var anyWantingSupport = unit.GetSupportRequestTypes().HasAnyFlag(
				SupportRequestTypes.Repair | SupportRequestTypes.Ammo | SupportRequestTypes.Fuel);

			if (anyWantingSupport && !DoesUnitHaveIncomingSkirmishSupport(unit))
			{
				unitsRequiringSupport.Add(unit);
			}
		}

		if (unitsRequiringSupport.Count <= 0)
		{
			return;
		}

		var info = new CallForHelpInfo(this) { unitsRequireSupport = unitsRequiringSupport };

		var group = GetBestSupportGroup(info);
		if (group == null)
		{
			return;
		}

		group.CallForHelp(info);
	}

	/// <summary>
	/// Groups of the same player come first, because OrderByDescending on a bool puts true first;
	/// null when none is in range.
	/// </summary>
	private UnitGroup GetBestSupportGroup(CallForHelpInfo callForHelpInfo)
	{
		if (skirmishAI == null)
		{
			return null;
		}

		return GetSkirmishSupportGroupsInRange().OrderByDescending(g => g.GetPlayerID() == GetPlayerID()).FirstOrDefault();
	}

	/// <summary>
	/// Support groups with an available support unit whose helpGivingRadius covers this group's
	/// center.
	/// </summary>
	private List<UnitGroup> GetSkirmishSupportGroupsInRange()
	{
		return skirmishAI.GroupInfoBases
			.Where(g => g.unitGroup.SupportType == SupportGroupType.SkirmishSupport && g.unitGroup.SkirmishSupportGroup != null
				&& g.unitGroup.SkirmishSupportGroup.HasAnyAvailableSupportUnits && (g.unitGroup.center - center).sqrMagnitude <= Utils.Sqr(g.unitGroup.helpGivingRadius))
			.Select(g => g.unitGroup).ToList();
	}

	private void DistributeSkirmishSupportTargets(CallForHelpInfo callForHelpInfo)
	{
		foreach (var unit in callForHelpInfo.unitsRequireSupport)
		{
			SkirmishSupportGroup.FindAssignSupportUnitToTarget(unit);
		}
	}

	/// <summary>
	/// True when a repair or supply vehicle has a gunner on a matching support command and one of
	/// its engineers has a target unit.
	/// </summary>
	private bool IsAnyUnitCurrentlySupporting()
	{
		foreach (var unit in units)
		{
			if (unit.prototype.subtype == Subtype.Repair)
			{
				if (unit.gunners.Any(g => g.CurrentCommand.CommandType == UnitCommandType.Repair) && unit.ownedEngineerUnits.Count > 0)
				{
					if (unit.ownedEngineerUnits.Any(e => e.currentCommand != null && e.currentCommand.targetUnit != null))
					{
						return true;
					}
				}
			}

			if (unit.prototype.subtype == Subtype.Supply)
			{
				if (unit.gunners.Any(g => g.CurrentCommand.CommandType == UnitCommandType.AmmoResupply || g.CurrentCommand.CommandType == UnitCommandType.FuelResupply) && unit.ownedEngineerUnits.Count > 0)
				{
					if (unit.ownedEngineerUnits.Any(e => e.currentCommand != null && e.currentCommand.targetUnit != null))
					{
						return true;
					}
				}
			}
		}

		return false;
	}

	#endregion

	/// <summary>
	/// Example: a helper that gives 200 and a caller that asks 100 must be less than 100 apart.
	/// </summary>
	public bool CheckSupportRange(UnitGroup otherGroup)
    {
        float checkDistance = Mathf.Min(helpGivingRadius, otherGroup.helpAskingRadius);
        return ((otherGroup.center - center).sqrMagnitude < Utils.Sqr(checkDistance));
    }

    #region Classic Support Calling

    /// <summary>
    /// Classic support: one full infantry HP lost in total (for example two soldiers at 0.5) or one
    /// damaged vehicle calls the best-scoring normal support group, and once nothing is damaged the
    /// current supporter is released. Ammo shortages are handled afterwards.
    /// </summary>
    private void CallSupportHelpIfNeeded()
	{
		float totalInfantryHPLoss = 0f;
		float totalVehicleDamage = 0f;

		for (int i = 0, n = units.Count; i < n; ++i)
		{
			ServerUnit unit = units[i];
			if (unit == null)
			{
				continue;
			}

			if (unit.GetUnitType() == UnitType.Infantry)
			{
				if (unit.state.hp < 1f)
				{
					float missingHP = 1f - unit.state.hp;
					totalInfantryHPLoss += missingHP;
				}
			}
			else
			{
				if (unit.state.engineDamaged || unit.state.trackDamaged || unit.state.gunDamaged)
				{
					totalVehicleDamage += 1f;
				}
			}
		}

		bool anyDamaged = totalInfantryHPLoss >= 1f || totalVehicleDamage >= 1f;
		if (anyDamaged && currentNormalSupportGroup == null)
		{
			// get best group
			float bestSupportValue = 0f;
			UnitGroup bestSupportGroup = null;

			if (enableHelperGroups)
			{
				foreach (UnitGroup newGroup in helperGroups)
				{
					CalcSupportValue(newGroup, ref bestSupportValue, ref bestSupportGroup, true, totalInfantryHPLoss, totalVehicleDamage);
				}
			}

			// The range search skips helperGroups, which were scored above, and keeps same-team
			// groups within mutual support range.
			var supportGroups = MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values
				.Where(u => !helperGroups.Contains(u) && u.GetPlayer().team == this.GetPlayer().team && u.CheckSupportRange(this));

			foreach (var supportGroup in supportGroups)
			{
				CalcSupportValue(supportGroup, ref bestSupportValue, ref bestSupportGroup, true, totalInfantryHPLoss, totalVehicleDamage);
			}

			// give command at best group
			if (bestSupportGroup != null)
			{
				bestSupportGroup.CallForHelp(this);
				// A successful repair call ends the pass, so ammo is only checked when no repair
				// help was requested.
				return;
			}
		} else if (!anyDamaged && currentNormalSupportGroup != null) {
			currentNormalSupportGroup.OnNormalSupportHelpFinished(this);
			currentNormalSupportGroup = null;
		}

		// Ammo support
		int numberOfUnitsOutOfAmmo = 0;
		for (int i = 0, n = units.Count; i < n; ++i)
		{
			ServerUnit unit = units[i];
			if (unit == null)
			{
				continue;
			}

			if (unit.IsOutOfAmmo(0f))
			{
				numberOfUnitsOutOfAmmo++;
			}
		}

		if (numberOfUnitsOutOfAmmo >= 1)
		{
			// get best group
			float bestSupportValue = 0f;
			UnitGroup bestSupportGroup = null;

			if (enableHelperGroups)
			{
				foreach (UnitGroup newGroup in helperGroups)
				{
					CalcSupportValue(newGroup, ref bestSupportValue, ref bestSupportGroup, false);
				}
			}

			// Helper groups are not excluded here; scoring a group twice gives the same value, so
			// the result is unchanged.
			foreach (UnitGroup newGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
			{
				if (newGroup.GetPlayer().team != GetPlayer().team || !newGroup.CheckSupportRange(this))
				{
					continue;
				}

				CalcSupportValue(newGroup, ref bestSupportValue, ref bestSupportGroup, false);
			}

			// give command at best group
			if (bestSupportGroup != null)
			{
				bestSupportGroup.CallForHelp(this);
			}
		}
	}

	/// <summary>
	/// Score = matching support gunners weighted by need, divided by distance. Example: 2 HP lost
	/// and 3 medkits at 60 m give 6 / 60 = 0.1. Only a strictly better score replaces the best, so
	/// a score of 0 never picks a group.
	/// </summary>
	private void CalcSupportValue(UnitGroup otherGroup, ref float bestSupportValue, ref UnitGroup bestSupportGroup, bool repair, float totalInfantryHPLoss = 0f, float totalVehicleDamage = 0f)
	{
		if (otherGroup == null)
		{
			return;
		}

		if (otherGroup.SupportType != SupportGroupType.NormalSupport)
		{
			return;
		}

		if (!CheckHelpCandidate(otherGroup, true))
		{
			return;
		}

		float totalSupportPower;
		if (repair)
		{
			totalSupportPower = totalInfantryHPLoss * otherGroup.supportHelpInfo.medkitCount + totalVehicleDamage * otherGroup.supportHelpInfo.repairCount;
		}
		else
		{
			totalSupportPower = otherGroup.supportHelpInfo.ammoSupplyCount;
		}

		float dist = (center - otherGroup.center).magnitude;
		if (dist > 0)
		{
			totalSupportPower /= dist;
		}

		if (totalSupportPower > bestSupportValue)
		{
			bestSupportGroup = otherGroup;
			bestSupportValue = totalSupportPower;
		}
	}

	/// <summary>
	/// Calls every eligible artillery group whose helpGivingRadius covers this group, not just one.
	/// </summary>
	private void CallArtilleryHelpIfNeeded()
	{
		if (!ShouldCallHelp())
		{
			return;
		}

		foreach (UnitGroup newGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
		{
			if (newGroup.type != UnitGroupType.Artillery)
			{
				continue;
			}

			if (!CheckHelpCandidate(newGroup, true))
			{
				continue;
			}

			float dist = (center - newGroup.center).sqrMagnitude;
			if (dist > Utils.Sqr(newGroup.helpGivingRadius))
			{
				continue;
			}

			newGroup.CallForHelp(this);
		}
	}

	#endregion

	/// <summary>
	/// In combat, transports that are neither aircraft nor buildings drop their passengers. Each
	/// passenger gets a formation slot 4 to 5 m around its transport's slot and then receives the
	/// current command.
	/// </summary>
	private void UnloadPassengersIfNeeded()
	{
		if (currentCommand != null)
		{
			if (currentCommand.commandType == GroupAICommandType.Retreat || currentCommand.commandType == GroupAICommandType.SwapPosition)
			{
				return;
			}
		}

		if (hostilePowerInfo.unitCount == 0)
		{
			return;
		}

		if (!isGroupInCombat)
		{
			return;
		}

		var transporters = new List<ServerUnit>();
		foreach (ServerUnit unit in units)
		{
			if (unit == null || unit.IsBuilding() || unit.prototype.type == UnitType.Aircraft)
			{
				continue;
			}

			if (unit.crewManager.HasPassengers())
			{
				transporters.Add(unit);
			}
		}

		foreach (ServerUnit unit in joiningUnits)
		{
			if (unit == null || unit.IsBuilding() || unit.prototype.type == UnitType.Aircraft)
			{
				continue;
			}

			if (unit.crewManager.HasPassengers())
			{
				transporters.Add(unit);
			}
		}

		if (transporters.Count == 0)
		{
			return;
		}

		var unloadedUnits = new List<ServerUnit>();
		foreach (ServerUnit transporter in transporters)
		{
			transporter.crewManager.UnloadPassengers(unloadedUnits);

			if (unloadedUnits.Count > 0 && relativeUnitPositions.ContainsKey(transporter))
			{
				RelativePosition transporterPosition = relativeUnitPositions[transporter];
				foreach (ServerUnit passenger in unloadedUnits)
				{
					if (relativeUnitPositions.ContainsKey(passenger))
					{
						relativeUnitPositions.Remove(passenger);
					}

					RelativePosition passengerPosition = new RelativePosition(ServerRandom.PosAround(transporterPosition.position, 4f, 5f), transporterPosition.direction);
					relativeUnitPositions.Add(passenger, passengerPosition);
				}
			}
		}

		if (currentCommand != null && unloadedUnits.Count > 0)
		{
			ExecuteCurrentCommandOnNewUnits(unloadedUnits);
		}
	}

	/// <summary>
	/// Rejects this group itself, Dumb and Defender groups, empty or wiped groups, groups already
	/// helping or retreating, types excluded by possibleHelpTypes when checked, other players under
	/// a skirmish AI, and pairs the skirmish AI does not allow.
	/// </summary>
	private bool CheckHelpCandidate(UnitGroup candidate, bool checkHelpTypes)
	{
		if (candidate == this)
		{
			return false;
		}

		if (candidate.type == UnitGroupType.Dumb || candidate.type == UnitGroupType.Defender)
		{
			return false;
		}

		if (candidate.isWipedOut || candidate.units.Count == 0)
		{
			return false;
		}

		if (checkHelpTypes)
		{
			if (candidate.type == UnitGroupType.Freelancer && (possibleHelpTypes & HelpType.Freelancer) == 0)
			{
				return false;
			}

			if (candidate.type == UnitGroupType.Artillery && (possibleHelpTypes & HelpType.Artillery) == 0)
			{
				return false;
			}

			if (candidate.type == UnitGroupType.Support && (possibleHelpTypes & HelpType.Support) == 0)
			{
				return false;
			}
		}

		// UnitGroup is a Unity object, so this uses Unity's implicit bool test: true when a helped
		// group is set.
		if (candidate.helpedGroup)
		{
			return false;
		}

		if (candidate.currentCommand != null && candidate.currentCommand.commandType == GroupAICommandType.Retreat)
		{
			return false;
		}

		// competitive AI (player teams)
		if (skirmishAI != null)
		{
			if (candidate.GetPlayerID() != GetPlayerID())
			{
				return false;
			}
		}

		if (skirmishAI != null && candidate.skirmishAI != null)
		{
			if (!skirmishAI.IsHelpPossible(this, candidate))
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// An Easy skirmish AI never calls; a Scout calls once and not again until all its helpers are
	/// released.
	/// </summary>
	private bool CanCallHelp()
	{
		if (skirmishAI != null && skirmishAI.AIStrength == Player.AIStrength.Easy)
		{
			return false;
		}

		if (numberOfCalledHelp >= maxHelpToCall)
		{
			return false;
		}

		if (type == UnitGroupType.Freelancer && helpedGroup != null)
		{
			return false;
		}

		if (type == UnitGroupType.Scout && numberOfCalledHelp > 0)
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Asks for help whenever some hostile HP cannot be damaged at all, or when this group's defeat
	/// time exceeds ratio times the hostiles'. Example with ratio 1.5: 30 s against 15 s gives 30
	/// &gt; 22.5, so help is called.
	/// </summary>
	private bool ShouldCallHelp()
	{
		if (hostilePowerInfo.unitCount == 0)
		{
			return false;
		}

		if (damageMemoryTime <= 0f || damageReactionCountdown > 0f)
		{
			return false;
		}

		float ratio = GameParams.AIParams.couragePowerRatios[(int)helpAskingCourage];
		if (ratio == Mathf.Infinity)
		{
			return false;
		}

		if (powerInfo.invinciblePower > 0f)
		{
			return true;
		}

		if (powerInfo.defeatTime > ratio * hostilePowerInfo.defeatTime)
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Example: the hostiles need 30 s to beat this group, it needs 20 s to beat them, and they
	/// have no invincible power: weight 1.5. Weights outside 0.2..2.5, or a defeat time under 10 s
	/// for this group, return -1.
	/// </summary>
	private float GetAirSupportRequestWeight()
	{
		if (powerInfo.defeatTime < 10f)
		{
			return -1f;
		}

		float powerRatio = hostilePowerInfo.defeatTime / powerInfo.defeatTime;
		float powerRatioMultiplier = hostilePowerInfo.invinciblePower > 0 ? 0.4f : 0f;
		float weight = powerRatio + powerRatioMultiplier;

		if (weight > 2.5f || weight < 0.2f)
		{
			return -1f;
		}

		return weight;
	}

	/// <summary>
	/// Builds candidates from helperGroups without range or help-type checks, then from all other
	/// groups in mutual range, and sorts them. Outside skirmish it fires a help flare, then calls
	/// candidates in order until maxHelpToCall is reached; a Scout outside skirmish calls only the
	/// first and swaps places with it.
	/// </summary>
	private void TryCallingHelp()
	{
		// check
		var hostileUnits = new List<ServerUnit>();

		for (int i = 0, n = hostiles.Count; i < n; ++i)
		{
			if (hostiles[i].unit != null)
			{
				hostileUnits.Add(hostiles[i].unit);
			}
		}

		// sort calls
		List<HelperGroupCandidate> bestGroups = new List<HelperGroupCandidate>();

		// first we check helper groups
		if (enableHelperGroups)
		{
			foreach (UnitGroup newGroup in helperGroups)
			{
				if (newGroup == null)
				{
					continue;
				}

				// Artillery and support groups are called by their own routines.
				if (newGroup.type == UnitGroupType.Artillery || newGroup.type == UnitGroupType.Support)
				{
					continue;
				}

				if (!CheckHelpCandidate(newGroup, false))
				{
					continue;
				}

				PowerInfo newPowerInfo;
				CalculatePower(newGroup.units, hostileUnits, out newPowerInfo);

				float helpDistance = (center - newGroup.center).magnitude;
				HelperGroupCandidate newHelperCandidate = new HelperGroupCandidate(newGroup, newPowerInfo, powerInfo.invincibleVector, helpDistance);
				bestGroups.Add(newHelperCandidate);
			}
		}

		// other groups
		foreach (UnitGroup newGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
		{
			if (enableHelperGroups)
			{
				bool isHelperGroup = false;
				foreach (UnitGroup iterator in helperGroups)
				{
					if (iterator == newGroup)
					{
						isHelperGroup = true;
						break;
					}
				}

				if (isHelperGroup)
				{
					// heler groups already checked
					continue;
				}
			}

			if (newGroup.type == UnitGroupType.Artillery || newGroup.type == UnitGroupType.Support)
			{
				continue;
			}

			if (!CheckHelpCandidate(newGroup, true))
			{
				continue;
			}

			// Both ranges must hold: the candidate's base within this group's asking radius, and
			// its center within its own giving radius.
			if ((center - newGroup.basePosition).sqrMagnitude > Utils.Sqr(helpAskingRadius))
			{
				continue;
			}

			if ((newGroup.center - center).sqrMagnitude > Utils.Sqr(newGroup.helpGivingRadius))
			{
				continue;
			}

			PowerInfo newPowerInfo;
			CalculatePower(newGroup.units, hostileUnits, out newPowerInfo);

			float helpDistance = (center - newGroup.center).magnitude;
			HelperGroupCandidate newHelperCandidate = new HelperGroupCandidate(newGroup, newPowerInfo, powerInfo.invincibleVector, helpDistance);
			if (!bestGroups.Contains(newHelperCandidate))
			{
				bestGroups.Add(newHelperCandidate);
			}
		}

		bestGroups.Sort();

		if (bestGroups.Count > 0 && units.Count > 0 && skirmishAI == null)
		{
			ShootHelpProjectile();
		}

		foreach (HelperGroupCandidate iterator in bestGroups)
		{
			iterator.group.CallForHelp(this);
			++numberOfCalledHelp;

			if (type == UnitGroupType.Scout && skirmishAI == null)
			{
				SwapPositionTo(iterator.group);
				break;
			}

			if (numberOfCalledHelp == maxHelpToCall)
			{
				break;
			}
		}
	}

	private void CallForHelp(UnitGroup callerGroup)
	{
		CallForHelp(new CallForHelpInfo(callerGroup));
	}

	internal class CallForHelpInfo
	{
		public UnitGroup callerGroup;

		public List<ServerUnit> unitsRequireSupport = new List<ServerUnit>();

		public CallForHelpInfo(UnitGroup callerGroup)
		{
			this.callerGroup = callerGroup;
		}
	}

	/// <summary>
	/// Sets where to help, lets go of any other helped group and issues a command by type:
	/// Freelancers attack-move there, Artillery holds and fires, normal support moves in to supply.
	/// Skirmish support only assigns support units to the listed targets and does not become a
	/// helper.
	/// </summary>
	private void CallForHelp(CallForHelpInfo callForHelpInfo)
	{
		var callerGroup = callForHelpInfo.callerGroup;

		if (type == UnitGroupType.Support)
		{
			if (SupportType == SupportGroupType.NormalSupport)
			{
				helpPosition = callerGroup.center;
			}
			else
			{
				// skirmish support...
				DistributeSkirmishSupportTargets(callForHelpInfo);
				return;
			}
		}
		else if (callerGroup.helpedGroup != null)
		{
			// When the caller is itself helping another group, helpers head for that group
			// instead.
			helpPosition = callerGroup.helpedGroup.center;
		}
		else
		{
			helpPosition = callerGroup.center;
		}

		if (helpedGroup != null && helpedGroup != callerGroup)
		{
			helpedGroup.OnFinishedHelping(this);
			helpedGroup = null;
		}

		// stop capturing
		if (skirmishAI != null && !skirmishAI.IsClassic() && currentCommand != null)
		{
			// A non-classic skirmish group capturing a flag that is nearer than the help point
			// leaves units at the flag.
			if (currentCommand.commandType == GroupAICommandType.CaptureFlag || currentCommand.commandType == GroupAICommandType.CaptureFlagWithMove)
			{
				if ( currentCommand.targetUnit != null) {
					if ((currentCommand.targetUnit.ServerPosition - center).sqrMagnitude < (helpPosition - center).sqrMagnitude)
					{
						skirmishAI.LeaveUnitsAtCapturableUnit(this, currentCommand.targetUnit);
					} // don't leave units on the way
				}
			}
		}

		if (type == UnitGroupType.Freelancer)
		{
			var command = new GroupAICommand(GroupAICommandType.AttackMove);
			command.targetPoint = TerrainManager.AlignToGround(helpPosition, 0f);

			command.completionDelegate = OnMovementCompleted;
			ExecuteCommand(command, true);
		}
		else if (type == UnitGroupType.Artillery)
		{
			var command = new GroupAICommand(GroupAICommandType.Attack);
			ExecuteCommand(command, true);
		} else if (SupportType == SupportGroupType.NormalSupport)
		{
			// If this group is already heading back to its pre-support position, that position is
			// kept instead of being overwritten with the current spot.
			bool keepPreviousPoint = currentCommand.commandType == GroupAICommandType.AttackMove && currentCommand.targetPoint == positionBeforeProvidingNormalSupport;
			if (!keepPreviousPoint)
			{
				positionBeforeProvidingNormalSupport = center;
			}

			var command = new GroupAICommand(GroupAICommandType.Supply);
			command.targetPoint = TerrainManager.AlignToGround(helpPosition, 0f);

			command.completionDelegate = OnMovementCompleted;
			ExecuteCommand(command, true);

			// Lets the caller release this group through OnNormalSupportHelpFinished once it is
			// healed.
			callerGroup.currentNormalSupportGroup = this;
		}

		helpedGroup = callerGroup;

		MonoBehaviourSingleton<Mission>.instance.UnitGroupStartedHelping(this);
	}

	/// <summary>
	/// Picks the non-neutral, non-abandoned member nearest the hostiles' center. The flare starts
	/// 1.8 m above that unit and flies toward a point 35 m above it with up to 1 m of sideways
	/// jitter.
	/// </summary>
	private void ShootHelpProjectile()
	{
		Vector3 hostileCenter = GetHostileCenterPosition();

		float minMag = float.MaxValue;
		ServerUnit shooterUnit = null;

		foreach (ServerUnit unit in units)
		{
			if(unit.IsNeutral())
			{
				continue;
			}

			if(unit.IsAbandoned())
			{
				continue;
			}

			float mag = (unit.ServerPosition - hostileCenter).magnitude;
			if (mag < minMag)
			{
				minMag = mag;
				shooterUnit = unit;
			}
		}

		if (shooterUnit == null)
		{
			return;
		}

		var weapon = MonoBehaviourSingleton<GameLogic>.instance.feedbackPrototype.helpCallingWeaponPrototype;
		var projectilePrototype = (weapon != null && weapon.projectiles.Length >= 1) ? weapon.projectiles[0] : null;

		if (projectilePrototype != null && projectilePrototype.projectile)
		{
			ServerProjectile serverProjectile = new ServerProjectile();
			Vec2 jitter = ServerRandom.PosAround(default(Vec2), 0f, 1f);
            serverProjectile.targetPos = shooterUnit.ServerPosition + new Vector3(0, 35, 0) + jitter;
			serverProjectile.launchPos = shooterUnit.ServerPosition + new Vector3(0, 1.8f, 0);
			serverProjectile.gunnerType = GunnerType.FlareFire;

			GunnerProperties gunProp = new GunnerProperties();
			gunProp.elevationMax = 90f;
			gunProp.elevationMin = 0f;

			serverProjectile.ServerInit(weapon, 0, gunProp, serverProjectile.launchPos, Quaternion.AngleAxis(0f, Vector3.up));
		}

		// Tutorial
		if (MonoBehaviourSingleton<MissionHelper>.instance.IsServerEventActive(TutorialServerEventType.HelpProjectileShot))
		{
			MonoBehaviourSingleton<Mission>.instance.TutorialServerEvent(TutorialServerEventType.HelpProjectileShot, shooterUnit);
		}
	}

	/// <summary>
	/// Averages the positions of non-null units; with none, zero is divided by zero and every
	/// component becomes NaN.
	/// </summary>
	public static Vector3 GetCenterPosOfUnits(IEnumerable<ServerUnit> units)
	{
		Vector3 center = Vector3.zero;

		int count = 0;
		for (int i = 0, n = units.Count(); i < n; ++i)
		{
			if (units.ElementAt(i) == null)
			{
				continue;
			}

			center += units.ElementAt(i).ServerPosition;
			++count;
		}

		center /= count;

		return center;
	}

	/// <summary>
	/// The Scout moves to the helper's base and takes it as its own base.
	/// </summary>
	private void SwapPositionTo(UnitGroup group)
	{
		var command = new GroupAICommand(GroupAICommandType.SwapPosition);
		command.targetPoint = TerrainManager.AlignToGround(group.basePosition, 0f);
		ExecuteCommand(command, true);

		basePosition = group.basePosition;
	}

	/// <summary>
	/// Runs on the group that was helped. Artillery helpers never raised the count, so they do not
	/// lower it. A Scout with no open calls returns to its standing command; under a skirmish AI
	/// only when one exists.
	/// </summary>
	private void OnFinishedHelping(UnitGroup helpingGroup)
	{
		if (helpingGroup != null && helpingGroup.type != UnitGroupType.Artillery)
		{
			numberOfCalledHelp--;
		}

		if (numberOfCalledHelp == 0 && type == UnitGroupType.Scout)
		{
			if (skirmishAI == null || mainCommand != null)
			{
				ExecuteCommand(mainCommand);
			}
		}

		MonoBehaviourSingleton<Mission>.instance.UnitGroupFinishedHelping(helpingGroup);
	}

	/// <summary>
	/// Members fill each hostile's candidate list; hostiles without candidates are dropped.
	/// Hostiles are sorted by their best candidate with threat included, then the candidate lists
	/// are sorted again by vulnerability alone. Each hostile gets up to maxParallelEngager in-range
	/// members, each member takes at most one target, and each hostile gets at most one smoke
	/// shooter.
	/// </summary>
	private void DistributeTargets()
	{
		if (units.Count == 0)
		{
			return;
		}

		if (!IsTargetingEnabled())
		{
			return;
		}

		profileDistributeTargets.Begin();

		for (int i = 0, n = units.Count; i < n; ++i)
		{
			ServerUnit unit = units[i];
			if (unit == null)
			{
				continue;
			}

			if (unit.unitGroup != this)
			{
				Debug.LogError("UnitGroup '" + name + "': Trying to distribute targets of the unit '" + unit.name + "' which doesn't know about its unit group!");
				continue;
			}

			profilePrepareUnitGroupTargets.Begin();
			unit.PrepareUnitGroupTargets();
			profilePrepareUnitGroupTargets.End();
		}

		// The comparers read a static flag, so the two sorting passes must run in this order.
		EngageCandidateComparer.includeThreat = true;

		hostiles.RemoveAll(h => h.candidates.Count == 0);

		for (int i = 0, n = hostiles.Count; i < n; ++i)
		{
			hostiles[i].candidates.Sort(candidateComparer);
		}

		hostiles.Sort(hostileComparer);

		// Candidate lists are re-sorted without threat before targets are handed out.
		EngageCandidateComparer.includeThreat = false;

		for (int i = 0, n = hostiles.Count; i < n; ++i)
		{
			hostiles[i].candidates.Sort(candidateComparer);
		}

		unitsWithTarget.Clear();

		for (int i = 0, n = hostiles.Count; i < n; ++i)
		{
			int engagerCount = 0;
			int smokeCount = 0;

			for (int j = 0, m = hostiles[i].candidates.Count; j < m; ++j)
			{
				if (engagerCount >= maxParallelEngager)
				{
					break;
				}

				HostileProximity.EngageCandidate candidate = hostiles[i].candidates[j];
				if (unitsWithTarget.ContainsKey(candidate.unit))
				{
					continue;
				}

				Gunner gunner = candidate.unit.GetGunner(candidate.gunnerID);

				// only one smoke shooter per hostile
				if (smokeCount > 0 && gunner.weaponInfo.weaponType == WeaponType.Smoke)
				{
					continue;
				}

				if (gunner.IsInGroupRange(hostiles[i].position, hostiles[i].unit, this))
				{
					gunner.TargetHostile(hostiles[i], CommandAuthority.Group);
					unitsWithTarget.Add(candidate.unit, new TargetInfo(hostiles[i].unit, candidate.gunnerID, candidate.targetVulnerability));
					engagerCount++;

					if (gunner.weaponInfo.weaponType == WeaponType.Smoke)
					{
						smokeCount++;
					}
				}
			}
		}

		profileDistributeTargets.End();
	}

	/// <summary>
	/// For each helped unit, picks one need in order (healing for infantry, then repair, then ammo)
	/// and assigns the first free member with a matching gunner in range; each support member
	/// serves one target per pass.
	/// </summary>
	private void DistributeSupportTargets()
	{
		if (helpedGroup == null)
		{
			return;
		}

		var busySupportUnits = new List<ServerUnit>();

		for (int i = 0, n = helpedGroup.units.Count; i < n; ++i)
		{
			ServerUnit target = helpedGroup.units[i];

			GunnerType requiredGunnerType;
			if (target.GetUnitType() == UnitType.Infantry && target.state.hp < 1f)
			{
				requiredGunnerType = GunnerType.Medkit;
			}
			else if (target.state.engineDamaged || target.state.trackDamaged || target.state.gunDamaged)
			{
				requiredGunnerType = GunnerType.RepairManager;
			}
			else if (target.IsOutOfAmmo(0f))
			{
				requiredGunnerType = GunnerType.AmmoSupplyManager;
			}
			else
			{
				continue;
			}

			int assignedCount = 0;
			for (int j = 0, m = units.Count; j < m; ++j)
			{
				if (assignedCount >= 1)
				{
					break;
				}

				ServerUnit supportUnit = units[j];
				if (supportUnit == null)
				{
					continue;
				}

				if (busySupportUnits.Contains(supportUnit))
				{
					continue;
				}

				for (int k = 0, l = supportUnit.GetGunnerCount(); k < l; ++k)
				{
					Gunner gunner = supportUnit.GetGunner(k);
					if (gunner.weaponInfo.gunnerType == requiredGunnerType && gunner.IsInGroupRange(target, this))
					{
						gunner.SetTarget(target, CommandAuthority.Group, false, null);
						busySupportUnits.Add(supportUnit);
						assignedCount++;
						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Opens the hatches of light, medium and heavy tanks only.
	/// </summary>
	internal void OpenHatches()
	{
		for (int i = 0, n = units.Count; i < n; ++i)
		{
			ServerUnit unit = units[i];
			if (unit == null)
			{
				continue;
			}

			if (unit.prototype.subtype != Subtype.HeavyTank && unit.prototype.subtype != Subtype.MediumTank && unit.prototype.subtype != Subtype.LightTank)
			{
				continue;
			}

			unit.state.hatchOpened = true;
		}
	}

	/// <summary>
	/// position keeps working after unit becomes null by falling back to the stored _position.
	/// </summary>
	public class HostileProximity
	{
		public ServerUnit unit;

		public class EngageCandidate
		{
			public ServerUnit unit;
			public int gunnerID;
			public float targetThreat;
			public float targetVulnerability;
			public bool isInRange;

			protected EngageCandidate()
			{
			}

			public EngageCandidate(ServerUnit u, int gunner)
			{
				unit = u;
				gunnerID = gunner;
				isInRange = false;
			}
		}

		private Vector3 _position;
		public Vector3 position
		{
			get
			{
				if (unit == null)
				{
					return _position;
				}

				return unit.ServerPosition;
			}
			set
			{
				_position = value;
			}
		}

		public float distanceSqr;
		public List<EngageCandidate> candidates = new List<EngageCandidate>();

		protected HostileProximity()
		{
		}

		public HostileProximity(ServerUnit u, float dist)
		{
			unit = u;
			distanceSqr = dist;
		}
	}

	/// <summary>
	/// Sorts by descending score: vulnerability, plus twice the threat when includeThreat is set
	/// and vulnerability is positive, times 1.2 when in range. Example: vulnerability 1, threat
	/// 0.5, in range gives (1 + 1) × 1.2 = 2.4.
	/// </summary>
	public class EngageCandidateComparer : IComparer<HostileProximity.EngageCandidate>
	{
		internal static bool includeThreat = false;

		internal static int CompareCandidates(HostileProximity.EngageCandidate x, HostileProximity.EngageCandidate y)
		{
			float xt = x.targetVulnerability;
			float yt = y.targetVulnerability;
			if (includeThreat)
			{
				if (xt > 0f)
				{
					xt += 2f * x.targetThreat;
				}

				if (yt > 0f)
				{
					yt += 2f * y.targetThreat;
				}
			}

			if (x.isInRange)
			{
				xt *= 1.2f;
			}

			if (y.isInRange)
			{
				yt *= 1.2f;
			}

			int r = -xt.CompareTo(yt);
			return r;
		}

		public int Compare(HostileProximity.EngageCandidate x, HostileProximity.EngageCandidate y)
		{
			return CompareCandidates(x, y);
		}
	}

	/// <summary>
	/// Hostiles whose best candidate scores higher come first, ties go to the closer hostile, and
	/// hostiles without candidates come last. As a side effect it sets includeThreat to true.
	/// </summary>
	public class HostileComparer : IComparer<HostileProximity>
	{
		public int Compare(HostileProximity x, HostileProximity y)
		{
			if (x.candidates.Count > 0)
			{
				if (y.candidates.Count > 0)
				{
					EngageCandidateComparer.includeThreat = true;
					int g = EngageCandidateComparer.CompareCandidates(x.candidates[0], y.candidates[0]);
					if (g == 0)
					{
						return x.distanceSqr.CompareTo(y.distanceSqr);
					}
					else
					{
						return g;
					}
				}
				else
				{
					return -1;
				}
			}
			else if (y.candidates.Count > 0)
			{
				return 1;
			}
			else
			{
				return 0;
			}
		}
	}

	static EngageCandidateComparer candidateComparer = new EngageCandidateComparer();
	static HostileComparer hostileComparer = new HostileComparer();

	static CrewCandidateComparer crewCandidateComparer = new CrewCandidateComparer();
	static SkirmishCrewCandidateComparer skirmishCrewCandidateComparer = new SkirmishCrewCandidateComparer();

	static Profiler.Section profileDistributeTargets = new Profiler.Section("UnitGroup.DistributeTargets", Profiler.Frame.Server);
	static Profiler.Section profilePrepareUnitGroupTargets = new Profiler.Section("ServerUnit.PrepareUnitGroupTargets", Profiler.Frame.Server);

	public class CrewCandidate
	{
		public ServerUnit crewUnit;
		public float distanceSqr;
		public float combatValue;
		public int specialAmmoCount;

		public CrewCandidate(ServerUnit crewUnit, float distanceSqr, float combatValue, int specialAmmoCount)
		{
			this.crewUnit = crewUnit;
			this.distanceSqr = distanceSqr;
			this.combatValue = combatValue;
			this.specialAmmoCount = specialAmmoCount;
		}
	}

	/// <summary>
	/// Ascending by distance times (combat value + 1), using the distance field: a fighting unit 10
	/// m away at value 1 scores 20 and sorts after an idle unit 15 m away that scores 15.
	/// </summary>
	public class CrewCandidateComparer : IComparer<CrewCandidate>
	{
		internal static int CompareCandidates(CrewCandidate x, CrewCandidate y)
		{
			float xt = x.distanceSqr * (x.combatValue + 1f);
			float yt = y.distanceSqr * (y.combatValue + 1f);

			int r = xt.CompareTo(yt);
			return r;
		}

		public int Compare(CrewCandidate x, CrewCandidate y)
		{
			return CompareCandidates(x, y);
		}
	}

	/// <summary>
	/// Ascending sum of one minus each mapped value, with combat weighted double; the skirmish
	/// selection loop reads the sorted list from its end, so the highest sums are taken first.
	/// </summary>
	public class SkirmishCrewCandidateComparer : IComparer<CrewCandidate>
	{
		internal static int CompareCandidates(CrewCandidate x, CrewCandidate y)
		{
			// value in range or not
			float distLimit = 50f;
			float xDist = 1f - Utils.MapValue(0f, distLimit, x.distanceSqr);
			float yDist = 1f - Utils.MapValue(0f, distLimit, y.distanceSqr);

			// value special ammo count
			float specialLimit = 5f;
			float xSpecial = 1f - Utils.MapValue(0f, specialLimit, x.specialAmmoCount);
			float ySpecial = 1f - Utils.MapValue(0f, specialLimit, y.specialAmmoCount);

			// value combat
			float combatLimit = 1f;
			float xCombat = 1f - Utils.MapValue(0f, combatLimit, x.combatValue);
			float yCombat = 1f - Utils.MapValue(0f, combatLimit, y.combatValue);

			// weights
			float distWeight = 1f;
			float specialWeight = 1f;
			float combatWeight = 2f;

			float xt = xDist * distWeight + xSpecial * specialWeight + xCombat * combatWeight;
			float yt = yDist * distWeight + ySpecial * specialWeight + yCombat * combatWeight;

			int r = xt.CompareTo(yt);
			return r;
		}

		public int Compare(CrewCandidate x, CrewCandidate y)
		{
			return CompareCandidates(x, y);
		}
	}

	static Profiler.Section profileFindUsefulVehicles = new Profiler.Section("UnitGroup.FindUsefulVehicles", Profiler.Frame.Server);

	void FindUsefulVehicles()
	{
		if (skirmishAI == null)
		{
			FindUsefulVehiclesBasic();
		} else
		{
			FindUsefulVehiclesSkirmishAI();
		}
	}

	/// <summary>
	/// In combat and when not retreating, collects ground vehicles near infantry members that are
	/// usable by the AI, free, armed, fueled, undamaged, owned or abandoned, short of crew and
	/// within defenseRadius of the base. Then it sends the best-ranked infantry to board each one.
	/// </summary>
	void FindUsefulVehiclesBasic()
	{
		if (!isGroupInCombat)
		{
			return;
		}

		if (currentCommand != null && currentCommand.commandType == GroupAICommandType.Retreat)
		{
			return;
		}

		profileFindUsefulVehicles.Begin();

		// Data colection of possible crew units and crewable vehicles
		List<ServerUnit> availableUnits = new List<ServerUnit>();
		for (int i = 0, n = units.Count; i < n; ++i)
		{
			ServerUnit thisUnit = units[i];
			if (thisUnit.prototype.type != UnitType.Infantry)
			{
				continue;
			}

			if (!IsActiveGroupUnit(thisUnit))
			{
				continue;
			}

			for (int j = 0, m = thisUnit.proximity.proximityUnits.Count; j < m; ++j)
			{
				ServerUnit pUnit = thisUnit.proximity.proximityUnits[j];

				// NPC can't touch it
				if (pUnit.state.isNonusableByAI)
				{
					continue;
				}

				// Skip if took already
				if (availableUnits.Contains(pUnit))
				{
					continue;
				}

				// Skip for other unit group's or in developement selection
				if (pUnit.unitGroup != null && pUnit.unitGroup != this)
				{
					continue;
				}

				if (!pUnit.IsGroundVehicle() || !pUnit.IsAlive())
				{
					continue;
				}

				if (pUnit.prototype.subtype == Subtype.Repair || pUnit.prototype.subtype == Subtype.Supply || pUnit.prototype.subtype == Subtype.CivilCar)
				{
					continue;
				}

				// Need some ammo, fuel (if fueltank empty still can repair) and healthy too
				if (pUnit.IsOutOfAmmo(0f) || pUnit.IsOutOfFuel(0f) || pUnit.state.gunDamaged || pUnit.state.trackDamaged || pUnit.state.engineDamaged)
				{
					continue;
				}

				if (!pUnit.IsAbandoned() && pUnit.GetUnitAlignment(thisUnit.state.player) != Unit.UnitAlignment.Own)
				{
					continue;
				}

				if (pUnit.crewManager.GetActiveCrewNumber() >= pUnit.prototype.crewNumber)
				{
					continue;
				}

				// Skip it, if it's too far from the main route where this group going for
				if (((Vec2)pUnit.ServerPosition - basePosition).magnitude > defenseRadius)
				{
					continue;
				}

				availableUnits.Add(pUnit);
			}
		}

		for (int i = 0, n = availableUnits.Count; i < n; ++i)
		{
			var usefulUnit = availableUnits[i];

			// Data preparation for sort
			List<CrewCandidate> crewCandidates = new List<CrewCandidate>();

			for (int j = 0, m = units.Count; j < m; ++j)
			{
				ServerUnit sourceUnit = units[j];

				if (sourceUnit.prototype.type != UnitType.Infantry)
				{
					continue;
				}

				if (!IsActiveGroupUnit(sourceUnit))
				{
					continue;
				}

				if (sourceUnit.currentCommand != null && sourceUnit.currentCommand.commandType == UnitCommandType.LoadUnit &&
					sourceUnit.currentCommand.targetUnit != usefulUnit)
				{
					continue;
				}

				float distance = Vector3.Distance(sourceUnit.ServerPosition, usefulUnit.ServerPosition);

				float combatValue = 0f;
				if (unitsWithTarget.ContainsKey(sourceUnit))
				{
					combatValue = unitsWithTarget[sourceUnit].combatValue;
				}

				crewCandidates.Add(new CrewCandidate(sourceUnit, distance, combatValue, 0));
			}

			// Sort by distance and combat value... (combined radius)
			crewCandidates.Sort(crewCandidateComparer);

			// Load to the closest units (slave unit are handled: the group will collect the part and load into towable easily) 
			for (int crewSlotIdx = usefulUnit.prototype.crewNumber - usefulUnit.crewManager.GetActiveCrewNumber(), crewCntr = 0; crewSlotIdx > crewCntr
				&& crewCntr < crewCandidates.Count; ++crewCntr)
			{
				// The loop runs once per missing crew seat; a candidate that cannot board or is
				// already boarding this vehicle still uses up a seat.
				ServerUnit thisCrewUnit = crewCandidates[crewCntr].crewUnit;

				if (!usefulUnit.crewManager.CanStoreThisUnit(thisCrewUnit, false))
				{
					continue;
				}

				if (thisCrewUnit.currentCommand != null && thisCrewUnit.currentCommand.commandType == UnitCommandType.LoadUnit && thisCrewUnit.currentCommand.targetUnit == usefulUnit)
				{
					continue;
				}

				UnitCommand cmd = new UnitCommand(UnitCommandType.LoadUnit);
				cmd.targetUnit = usefulUnit;
				thisCrewUnit.ExecuteCommand(cmd, true);
			}
		}

		profileFindUsefulVehicles.End();
	}

	/// <summary>
	/// Searches and assigns available crew units to vehicles in the unit group.
	/// </summary>
	void FindUsefulVehiclesSkirmishAI()
	{
		// Any exception is caught and logged, so a failure here does not stop the rest of the
		// decision pass.
		try
		{
			// Abort if the unit group is retreating.
			if (currentCommand != null && currentCommand.commandType == GroupAICommandType.Retreat)
			{
				return;
			}

			profileFindUsefulVehicles.Begin();

			// Data colection of possible crew units and crewable vehicles
			var availableUnits = new List<ServerUnit>();

			// 50 m search radius, squared.
			float searchSqrRadius = Utils.Sqr(50f);

			// Collect crew units
			var potentialCrewUnits = 
				units.Union(joiningUnits)
					.Where(u => u.prototype.type == UnitType.Infantry)
					.Where(IsActiveGroupUnit)
					.ToList();
			// Vehicles already targeted by a team capture are skipped below.
			var pendingVehicleCaptures = skirmishAI.PendingTeamVehicleCaptures;

			// Collect available vehicles
			foreach (var crewUnit in potentialCrewUnits)
			{
				foreach (var vehicle in crewUnit.proximity.proximityUnits)
				{
					if(!vehicle.IsVisible (GetPlayerID()))
						continue;
					
					if (vehicle.state.isNonusableByAI)
					{
						continue;
					}

					// Skip for other unit group's or in developement selection
					if (vehicle.unitGroup != null && vehicle.unitGroup != this)
					{
						// A vehicle's group link counts only if that group really lists it;
						// otherwise a warning is logged and the vehicle stays eligible.
						if (vehicle.unitGroup.HasUnit(vehicle))
						{
							continue;
						}
						else
						{
							Debug.LogWarning($"Found a unit ({vehicle.name}) which thinks it has a unit group ({vehicle.unitGroup.name}), but its unit group thinks otherwise.");
						}
					}

					if (!vehicle.IsGroundVehicle() || !vehicle.IsAlive())
					{
						continue;
					}

					if (vehicle.prototype.subtype == Subtype.Repair || vehicle.prototype.subtype == Subtype.Supply || vehicle.prototype.subtype == Subtype.CivilCar)
					{
						continue;
					}

					if (availableUnits.Contains(vehicle))
					{
						continue;
					}

					if (pendingVehicleCaptures.Any(vc => vc.VehicleToCapture == vehicle))
					{
						continue;
					}

					// Need some ammo, fuel (if fueltank empty still can repair) and healthy too
					if (vehicle.IsOutOfAmmo(0f) || vehicle.IsOutOfFuel(0f) || vehicle.state.gunDamaged || vehicle.state.trackDamaged || vehicle.state.engineDamaged)
					{
						continue;
					}

					if (!vehicle.IsAbandoned() && vehicle.GetUnitAlignment(crewUnit.state.player) != Unit.UnitAlignment.Own)
					{
						continue;
					}

					if (vehicle.crewManager.GetActiveCrewNumber() >= vehicle.prototype.crewNumber)
					{
						continue;
					}

					// We don't want to load vehicles that don't have a gunner which can shoot (e.g. no ammo).
					if (!vehicle.HasAttackingGunner())
					{
						continue;
					}

					// Here we filter APC capturing tasks the AI doesn't want to fulfil.
					bool isStationary = (vehicle.prototype.IsTowed() || vehicle.IsStationaryOrAbandoned()) && !vehicle.IsBuilding();
					// Stationary means towed, or stationary or abandoned, but not a building;
					// heavy towables of that kind are never requested.
					bool isHeavyTowable = isStationary && vehicle.prototype.towingClass == TowingClass.Heavy;
					bool doNotRequestAPUTransport = isHeavyTowable;
					if (doNotRequestAPUTransport)
					{
						continue;
					}

					// A stationary piece needs a crew candidate within 50 m and no allied master
					// unit. It also needs either an APC that can tow it and passes the island
					// check, or a group fighting with that candidate within 50 m of its center;
					// without a tow it must also lie within defenseRadius of the base.
					if (isStationary)
					{
						bool isAssignedToAlliedPlayer =
							vehicle.prototype.IsTowed() && vehicle.HasMasterUnit() && vehicle.state.masterUnit.GetPlayer() != GetPlayer();
						if (isAssignedToAlliedPlayer)
						{
							continue;
						}

						if ((crewUnit.ServerPosition - vehicle.ServerPosition).sqrMagnitude > searchSqrRadius)
						{
							continue;
						}

						bool isWithinDefensiveRadius = ((Vec2)crewUnit.ServerPosition - center).sqrMagnitude <= searchSqrRadius;

						bool canBeTowed = APCTowing.towingAPCs.Any(ta => ta.CanAPCTow && ServerUnit.CheckTowing(ta.APC, vehicle))
							&& !vehicle.CheckIsOnIsland(basePosition, 50f, BlockMap.EBlockFlag.RestrictVehicle);

						bool canBeCapturedInCombat = isGroupInCombat && isWithinDefensiveRadius;
						if (!canBeTowed && !canBeCapturedInCombat)
						{
							continue;
						}

						if (!canBeTowed && ((Vec2)vehicle.ServerPosition - basePosition).magnitude > defenseRadius)
						{
							continue;
						}
					}

					if (vehicle.GetCrewNumber() >= 2 && pendingVehicleCaptures.Any(p => p.VehicleToCapture == vehicle))
					{
						continue;
					}

					availableUnits.Add(vehicle);
				}
			}

			var player = GetPlayer();

			foreach (var availableUnit in availableUnits)
			{
				// The player's own pending captures are checked as well as the team's.
				bool alreadyChosen = player.PendingVehicleCaptures.Any(vc => vc.VehicleToCapture == availableUnit);
				if (alreadyChosen)
				{
					continue;
				}

				// Data preparation for sort
				var crewCandidates = new List<CrewCandidate>();

				foreach (var crewUnit in potentialCrewUnits)
				{
					// Avoid unit sets that are already done or pending.
					if (crewUnit.currentCommand != null && crewUnit.currentCommand.commandType == UnitCommandType.LoadUnit &&
						crewUnit.currentCommand.targetUnit != availableUnit)
					{
						continue;
					}

					float combatPoints = 0f;

					// Avoid mending units which are suffering
					if (crewUnit.State.isSuffering || crewUnit.State.isDead || crewUnit.State.isWalkingDead)
						continue;

					// Rate the crew candidate by its infantry role
					switch (crewUnit.prototype.subtype)
					{
						// Role score: crew and officers 0, riflemen 0.2, mortar, AT rifle and
						// paratroopers 1; snipers and medics never board, and anti-tank soldiers
						// with 2 or more special rounds stay on foot.
						case Subtype.TankCrew:
						case Subtype.Officer:
							combatPoints = 0f;
							break;

						case Subtype.Rifle:
						case Subtype.SMG:
						case Subtype.MG:
							combatPoints = 0.2f;
							break;

						case Subtype.Mortar:
						case Subtype.ATRifle:
						case Subtype.Paratrooper:
							combatPoints = 1f;
							break;

						case Subtype.Sniper:
						case Subtype.Medic:
							continue;

						case Subtype.Panzerschreck:
							// Keep anti-tank units that still carry special ammunition
							if (crewUnit.state.resources.GetSpecialAmmoCount() >= 2)
								continue;

							combatPoints = 0f;
							break;

						default:
							combatPoints = 0f;
							break;
					}

					if (unitsWithTarget.ContainsKey(crewUnit))
					{
						combatPoints += unitsWithTarget[crewUnit].combatValue;
					}

					float distance = Vector3.Distance(crewUnit.ServerPosition, availableUnit.ServerPosition);
					crewCandidates.Add(new CrewCandidate(crewUnit, distance, combatPoints, crewUnit.state.resources.GetSpecialAmmoCount()));
				}

				// Sort by distance and combat value... (combined radius)
				crewCandidates.Sort(skirmishCrewCandidateComparer);

				// Load to the closest units (slave unit are handled: the group will collect the part and load into towable easily)
				var crewSlotsToFill =  Mathf.Clamp(2 - availableUnit.crewManager.GetActiveCrewNumber(), 0, 3);
				// Fills at most two seats, whatever the vehicle's crewNumber: with one crew aboard
				// 1 seat is filled, an empty vehicle gets 2.
				var unitsToBeLoaded = new List<ServerUnit>();

				// Reads the sorted list from its end, highest score first.
				for (int crewCandidateIdx = crewCandidates.Count - 1; unitsToBeLoaded.Count < crewSlotsToFill && crewCandidateIdx >= 0; crewCandidateIdx--)
				{
					ServerUnit candidateUnit = crewCandidates[crewCandidateIdx].crewUnit;

					if (!availableUnit.crewManager.CanStoreThisUnit(candidateUnit, false))
					{
						continue;
					}

					if (candidateUnit.currentCommand != null && candidateUnit.currentCommand.commandType == UnitCommandType.LoadUnit && candidateUnit.currentCommand.targetUnit == availableUnit)
					{
						continue;
					}

					unitsToBeLoaded.Add(candidateUnit);
				}

				if (unitsToBeLoaded.Count == 0)
				{
					continue;
				}

				// The capture belongs to the player's main group when there is one.
				VehicleCapture capturePhase = new VehicleCapture(skirmishAI.TryGetMainGroupOfPlayer(GetPlayer()) ?? this, unitsToBeLoaded, availableUnit);
				if (capturePhase.IsStationary)
				{
					// Stationary captures started outside combat are planned to be towed.
					capturePhase.IsPlannedToBeTowed = !isGroupInCombat;
				}

				foreach (var crewUnit in unitsToBeLoaded)
				{
					UnitCommand cmd = new UnitCommand(UnitCommandType.LoadUnit);
					cmd.FinalizeDelegate += capturePhase.OnLoadCommandFinalized;
					cmd.targetUnit = availableUnit;
					crewUnit.ExecuteCommand(cmd, true);

					// Boarding crew leave this group at once; the capture object holds them from
					// here.
					RemoveUnit(crewUnit);
				}

				GetPlayer().PendingVehicleCaptures.Add(capturePhase);
			}

			profileFindUsefulVehicles.End();
		}
		catch (Exception e)
		{
			Debug.LogError($"Problem in FindUsefulVehicles for Unit Group {name}. Message: {e.Message}.");
		}
	}

	static Profiler.Section profileFindUsefulBuildings = new Profiler.Section("UnitGroup.FindUsefulBuildings", Profiler.Frame.Server);

	/// <summary>
	/// With enemies present and a command that allows it, collects own, neutral or abandoned
	/// buildings near infantry members that lie within defenseRadius of the base and have more good
	/// positions than crew. Each idle or fighting infantry member is then sent to the nearest one
	/// with room and, when the member has a target, a free position against it.
	/// </summary>
	void FindUsefulBuildings()
	{
		if (hostilePowerInfo.unitCount == 0)
		{
			return;
		}

		if (!IsBuildingUsageEnabledByCurrentCommand())
		{
			return;
		}

		profileFindUsefulBuildings.Begin();

		// Data colection of possible crew units and buildings
		Dictionary<ServerUnit, int> availableBuildingUnitsWithFreeSlots = new Dictionary<ServerUnit, int>();

		for (int i = 0, n = units.Count; i < n; ++i)
		{
			ServerUnit thisUnit = units[i];
			if (thisUnit.prototype.type != UnitType.Infantry)
			{
				continue;
			}

			if (!IsActiveGroupUnit(thisUnit))
			{
				continue;
			}

			for (int j = 0, m = thisUnit.proximity.proximityUnits.Count; j < m; ++j)
			{
				ServerUnit pUnit = thisUnit.proximity.proximityUnits[j];

				if (!pUnit.IsBuilding())
				{
					continue;
				}

				if (pUnit.state.isNonusableByAI)
				{
					continue;
				}

				if (availableBuildingUnitsWithFreeSlots.ContainsKey(pUnit))
				{
					continue;
				}

				if (pUnit.unitGroup != null && pUnit.unitGroup != this)
				{
					continue;
				}

				if (!pUnit.IsAbandoned() && pUnit.GetUnitAlignment(thisUnit.state.player) != Unit.UnitAlignment.Own && pUnit.GetUnitAlignment(thisUnit.state.player) != Unit.UnitAlignment.Neutral)
				{
					continue;
				}

				if (pUnit.ownBuildingGroup == null)
				{
					continue;
				}

				int goodPosNum = pUnit.ownBuildingGroup.GetNumOfGoodPositions(null);
				// Example: 4 good positions and 1 crew leave 3 free slots; each assignment below
				// uses one.
				int goodPosNumDif = goodPosNum - pUnit.crewManager.GetActiveCrewNumber();
				if (goodPosNumDif <= 0)
				{
					continue;
				}

				if (((Vec2)pUnit.ServerPosition - basePosition).magnitude > defenseRadius)
				{
					continue;
				}

				availableBuildingUnitsWithFreeSlots.Add(pUnit, goodPosNumDif);
			}
		}

		// assign buildings based on distance
		for (int j = 0, m = units.Count; j < m; ++j)
		{
			ServerUnit unit = units[j];
			if (unit.prototype.type != UnitType.Infantry)
			{
				continue;
			}

			if (!IsActiveGroupUnit(unit))
			{
				continue;
			}

			if (unit.currentCommand != null && unit.currentCommand.commandType == UnitCommandType.LoadUnit &&
				unit.currentCommand.targetUnit != null && !unit.currentCommand.targetUnit.IsBuilding())
			{
				continue;
			}

			ServerUnit targetUnit = null;
			Gunner bestGunner = null;
			if (unitsWithTarget.ContainsKey(unit))
			{
				targetUnit = unitsWithTarget[unit].targetUnit;
				if (!targetUnit.IsNeutralTarget())
				{
					bestGunner = unit.GetGunner(unitsWithTarget[unit].gunnerIdx);
				}
			}

			// Members without a target that are busy with anything other than Stop are left alone.
			if (bestGunner == null && unit.currentCommand != null && unit.currentCommand.commandType != UnitCommandType.Stop)
			{
				continue;
			}

			// check nearest building
			float minMag = float.MaxValue;
			ServerUnit bestBuild = null;

			foreach (KeyValuePair<ServerUnit, int> iterator in availableBuildingUnitsWithFreeSlots)
			{
				if (iterator.Value <= 0)
				{
					continue;
				}

				ServerUnit building = iterator.Key;

				if (bestGunner != null && !building.ownBuildingGroup.HasFreePositionsAgainstTarget(targetUnit, bestGunner.weaponInfo.maxRange))
				{
					continue;
				}

				float mag = (unit.ServerPosition - building.ServerPosition).sqrMagnitude;
				if (mag < minMag)
				{
					minMag = mag;
					bestBuild = building;
				}
			}

			// issue
			if (bestBuild != null)
			{
				UnitCommand cmd = new UnitCommand(UnitCommandType.LoadUnit);
				cmd.targetUnit = bestBuild;
				unit.ExecuteCommand(cmd, true);

				availableBuildingUnitsWithFreeSlots[bestBuild]--;
			}
			else if (unit.currentCommand != null && unit.currentCommand.commandType == UnitCommandType.LoadUnit &&
					 unit.currentCommand.targetUnit != null && unit.currentCommand.targetUnit.IsBuilding())
			{
				// A member heading for a building that no longer fits is stopped.
				UnitCommand cmd = new UnitCommand(UnitCommandType.Stop);
				unit.ExecuteCommand(cmd, true);
			}
		}

		profileFindUsefulBuildings.End();
	}

	internal bool IsBuildingUsageEnabledByCurrentCommand()
	{
		if (currentCommand == null)
		{
			return true;
		}

		// Building use is allowed while idle, attack-moving, defending, attacking or moving to the
		// defense point.
		if (currentCommand.commandType == GroupAICommandType.AttackMove ||
			currentCommand.commandType == GroupAICommandType.DefensePoint ||
			currentCommand.commandType == GroupAICommandType.Attack ||
			currentCommand.commandType == GroupAICommandType.MoveToDefensePoint)
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// While attacking, only occupants without a building task or a valid gunner target come out;
	/// otherwise everyone leaves, but only if the group has a command other than DefensePoint and
	/// there are enemies. They leave toward the building's first hostile or the command target,
	/// rejoin this group and receive the current command.
	/// </summary>
	internal void UnloadUnitsFromBuildingIfNeeded(BuildingGroup buildingGroup)
	{
		bool isAttacking = false;

		if (currentCommand != null)
		{
			if (currentCommand.commandType == GroupAICommandType.MoveToDefensePoint ||
				currentCommand.commandType == GroupAICommandType.AttackMove)
			{
				isAttacking = true;
			}
		}

		if (!isAttacking)
		{
			if (currentCommand == null || currentCommand.commandType == GroupAICommandType.DefensePoint)
			{
				return;
			}

			if (hostilePowerInfo.unitCount == 0)
			{
				return;
			}
		}

		// This local list hides the units field; this.units below means the group's members.
		var units = new List<ServerUnit>();
		for (int i = 0, n = buildingGroup.units.Count; i < n; ++i)
		{
			ServerUnit unit = buildingGroup.units[i];

			if (isAttacking)
			{
				// Skip units with building task
				if (buildingGroup.unitsWithTarget.ContainsKey(unit))
				{
					continue;
				}

				// Skip units with valid gunner command shooting somewhere
				bool hasValidCommandTarget = false;
				for (int j = 0, m = unit.GetGunnerCount(); j < m; ++j)
				{
					Gunner gunner = unit.GetGunner(j);

					if (gunner.CurrentCommand != null && gunner.CurrentCommand.HasValidTarget())
					{
						hasValidCommandTarget = true;
						break;
					}
				}

				if (hasValidCommandTarget)
				{
					continue;
				}
			}

			units.Add(unit);
		}

		Vector3 fleePosition = Vector3.zero;
		if (buildingGroup.hostiles.Count > 0)
		{
			fleePosition = buildingGroup.hostiles[0].unit.ServerPosition;
		}
		else if (currentCommand != null)
		{
			fleePosition = currentCommand.targetPoint;
		}

		for (int i = 0, n = units.Count; i < n; ++i)
		{
			ServerUnit unit = units[i];
			buildingGroup.unit.crewManager.UnloadUnit(unit, fleePosition);
			AddUnit(unit);
		}

		// With no enemies, members still walking into buildings are redirected as well.
		if (hostilePowerInfo.unitCount == 0)
		{
			// Search for potential crew units which are assigned to the building and backfill these units as well.
			for (int i = 0, n = this.units.Count; i < n; ++i)
			{
				ServerUnit thisUnit = this.units[i];
				if (thisUnit.prototype.type != UnitType.Infantry)
				{
					continue;
				}

				if (!IsActiveGroupUnit(thisUnit))
				{
					continue;
				}

				if (thisUnit.currentCommand != null && thisUnit.currentCommand.commandType == UnitCommandType.LoadUnit &&
					thisUnit.currentCommand.targetUnit != null && thisUnit.currentCommand.targetUnit.IsBuilding())
				{
					units.Add(thisUnit);
				}
			}
		}

		ExecuteCurrentCommandOnNewUnits(units);
	}

	#region Air Support

	/// <summary>
	/// Needs a TacBomber for the first member's player. The first call arms a countdown of 4, and
	/// the request goes out two passes later at updateFrequency 2.
	/// </summary>
	private void ManageAirSupport()
	{
		if (units.Count == 0 || units[0] == null)
		{
			return;
		}

		var player = MonoBehaviourSingleton<GameLogic>.instance.players[(int)(units[0].state.player)];

		var type = AircraftType.TacBomber;
		if (!player.IsAircraftAvaliable(type))
		{
			return;
		}

		if (airSupportCountDown < 0f)
		{
			airSupportCountDown = 4f;
			return;
		}

		airSupportCountDown -= updateFrequency;
		if (airSupportCountDown > 0f)
		{
			return;
		}
		
		if (skirmishAI == null)
		{
			ManageNormalAirSupport(player);
		}
		else
		{
			ManageSkirmishAirSupport(player);
		}
	}

	/// <summary>
	/// Calls a strike on the hostile with the best damage output; while one is on its way, only its
	/// patrol area is adjusted.
	/// </summary>
	private void ManageNormalAirSupport(Player player)
	{
		if (hostilePowerInfo.attackerWithBestDPS == null)
		{
			return;
		}

		if (!airSupportUnitEnRoute)
		{
			Vector3 targetPoint = hostilePowerInfo.attackerWithBestDPS.ServerPosition;

			float radius = 0f;
			airSupportUnit = player.CallAirStrike(AircraftType.TacBomber, targetPoint, radius, OnAirstrikeComplete);

			if (airSupportUnit != null)
			{
				airSupportUnitEnRoute = true;
				MonoBehaviourSingleton<Mission>.instance.UnitGroupCalledForAirSupport(this);
			}
		}
		else
		{
			UpdateAirSupportUnit();
		}
	}

	/// <summary>
	/// Posts a weighted air support request at the hostiles' center to the skirmish event manager,
	/// unless the previous request is being handled. When this group already has an event there,
	/// the new one is kept in airSupportRequestEvent but not posted.
	/// </summary>
	private void ManageSkirmishAirSupport(Player player)
	{
		Vector3 hostileCenter = GetCenterPosOfUnits(hostiles.Select(h => h.unit));

		float weight = GetAirSupportRequestWeight();

		if (airSupportRequestEvent != null && airSupportRequestEvent.IsBeingHandled)
		{
			return;
		}

		var requestAlreadyExists = MonoBehaviourSingleton<GameLogic>.instance.skirmishEventManager
			.GetEventsOfType<AirSupportRequestSkirmishEvent>(SkirmishEventType.AirSupportRequested)
			.Find(re => re.Requestor is UnitGroup && (UnitGroup)re.Requestor == this);


		airSupportRequestEvent = new AirSupportRequestSkirmishEvent(SkirmishEventType.AirSupportRequested,
			SkirmishEvent.GetInterestByTeam(skirmishAI.Team), hostileCenter, this,
			OnAirstrikeComplete, weight);

		if (requestAlreadyExists == null)
		{
			MonoBehaviourSingleton<GameLogic>.instance.skirmishEventManager.AddEvent(airSupportRequestEvent);
		}
		else
		{
			requestAlreadyExists = airSupportRequestEvent;
		}
	}

	/// <summary>
	/// Clears the en-route state so a new strike can be requested.
	/// </summary>
	public void OnAirstrikeComplete(ServerUnit executor, UnitCommand cmd)
	{
		airSupportUnit = null;
		airSupportUnitEnRoute = false;
	}

	/// <summary>
	/// Moves the patrol area when the target has moved more than 20 m from it.
	/// </summary>
	void UpdateAirSupportUnit()
	{
		if (airSupportUnit == null)
		{
			return;
		}

		if (hostilePowerInfo.attackerWithBestDPS == null)
		{
			return;
		}

		float distDif = (airSupportUnit.state.patrolPosition - hostilePowerInfo.attackerWithBestDPS.ServerPosition).magnitude;
		if (distDif > 20f)
		{
			airSupportUnit.SetAircraftPatrolArea(hostilePowerInfo.attackerWithBestDPS.ServerPosition, airSupportUnit.state.patrolDir, OnAirstrikeComplete);
		}
	}

	#endregion

	internal void EnableHelperGroups(bool enable)
	{
		enableHelperGroups = enable;
	}

	internal bool AreHelperGroupsEnabled()
	{
		return enableHelperGroups;
	}

	#region Skirmish defender spreading
	/// <summary>
	/// Only after recent artillery damage and outside the cooldown. While a group command exists,
	/// no member may hold an order other than Stop. No hostile may be visible to this player.
	/// </summary>
	bool ShouldSpread()
	{
		if (spreadingCountdown > 0f)
		{
			return false;
		}

		if (artilleryDamageMemoryTime <= 0f)
		{
			return false;
		}

		if (currentCommand != null)
		{
			bool hasAnyGroupCommand = false;
			foreach (ServerUnit thisUnit in units)
			{
				if (thisUnit.currentCommand != null && thisUnit.currentCommand.commandType != UnitCommandType.Stop)
				{
					hasAnyGroupCommand = true;
					break;
				}
			}

			if (hasAnyGroupCommand)
			{
				return false;
			}
		}

		// check visible hostiles
		for (int i = 0, n = hostiles.Count; i < n; ++i)
		{
			if (hostiles[i].unit != null && hostiles[i].unit.IsVisible(GetPlayerID()))
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Each member moves spreadingDistance straight away from the last hit point, or to the
	/// opposite side when that leaves defenseRadius of the center; members farther than
	/// spreadingMaxRange from the hit stay put. A member standing exactly on the hit point uses the
	/// direction toward the attacker instead.
	/// </summary>
	void StartSpreading()
	{
		foreach (ServerUnit thisUnit in units)
		{
			Vector3 spreadDirection = thisUnit.ServerPosition - lastHitPosition;

			if (spreadDirection.magnitude == 0f && lastAttackerUnit != null)
			{
				spreadDirection = (lastAttackerUnit.ServerPosition - thisUnit.ServerPosition).normalized;
			}

			if (spreadDirection.magnitude < AIPrototype.instance.spreadingMaxRange)
			{
				Vector3 spreadPosition = thisUnit.ServerPosition + AIPrototype.instance.spreadingDistance * spreadDirection.normalized;
				if (((Vec2)spreadPosition - center).magnitude > defenseRadius)
				{
					spreadPosition = thisUnit.ServerPosition - AIPrototype.instance.spreadingDistance * spreadDirection.normalized;
				}

				UnitCommand cmd = new UnitCommand(UnitCommandType.MoveToPointWithDir);
				cmd.targetPoint = spreadPosition;
				cmd.direction = thisUnit.ServerYaw.degrees;
				thisUnit.ExecuteCommand(cmd, true);
			}
		}

		spreadingCountdown = AIPrototype.instance.reorganizationDelay;
	}
	#endregion

	/// <summary>
	/// Only Defender groups outside skirmish that are quiet, defending and have members. After the
	/// reorganization delay, if any movable member is more than 10 m from its slot (base position
	/// plus stored offset), every member with a slot is sent back to it with its stored facing.
	/// </summary>
	void ReorganizeUnitsIfNeeded()
	{
		// no re-org for other than defense groups
		if (type != UnitGroupType.Defender)
		{
			return;
		}

		// Skip during skirmish
		if (skirmishAI != null)
		{
			return;
		}

		// delay reorganisation after combat
		if (isGroupInCombat)
		{
			return;
		}

		if (currentCommand != null && currentCommand.commandType != GroupAICommandType.DefensePoint)
		{
			return;
		}

		// delay reorganisation after combat
		if (hostiles.Count > 0)
		{
			return;
		}

		if (units.Count == 0)
		{
			return;
		}

		if (reorganizationCountdown < 0f)
		{
			reorganizationCountdown = AIPrototype.instance.reorganizationDelay;
			return;
		}

		reorganizationCountdown -= updateFrequency;
		if (reorganizationCountdown > 0f)
		{
			return;
		}

		// find if the group is out of shape
		bool isOutOfShape = false;
		foreach (ServerUnit valuedUnit in units)
		{
			// has relative position belonging to it?
			if (!relativeUnitPositions.ContainsKey(valuedUnit))
			{
				continue;
			}

			if (valuedUnit.currentDriver == null || !valuedUnit.currentDriver.CanMove())
			{
				continue;
			}

			if (valuedUnit.state.isDead || valuedUnit.state.isSuffering)
			{
				continue;
			}

			if (valuedUnit.currentCommand != null && valuedUnit.currentCommand.commandType == UnitCommandType.LoadUnit)
			{
				continue;
			}

			if (valuedUnit.prototype.subtype == Subtype.Repair || valuedUnit.prototype.subtype == Subtype.Supply)
			{
				continue;
			}

			if ((basePosition + relativeUnitPositions[valuedUnit].position - (Vec2)valuedUnit.ServerPosition).magnitude > 10f)
			{
				isOutOfShape = true;
				break;
			}
		}

		// reorganize if there's a bit of mess
		if (isOutOfShape)
		{
			// movement
			for (int i = 0, n = units.Count; i < n; ++i)
			{
				ServerUnit thisUnit = units[i];

				if (!relativeUnitPositions.ContainsKey(thisUnit))
				{
					continue;
				}

				RelativePosition relPos = relativeUnitPositions[thisUnit];
				Vector3 targetPoint = TerrainManager.AlignToGround(basePosition + relPos.position, 0f);

				var cmd = new UnitCommand(UnitCommandType.MoveToPointWithDir);
				cmd.targetPoint = targetPoint;
				cmd.direction = relPos.direction;
				thisUnit.ExecuteCommand(cmd, true);
			}

			reorganizationCountdown = AIPrototype.instance.reorganizationDelay;
		}
	}

	public delegate void CommandDelegate(UnitGroup unitGroup);

	/// <summary>
	/// Retreat: members within 50 m of the new base stop and join retreatGroup, groups helping this
	/// one now help retreatGroup, and this group is marked wiped out. AttackMove turns into Attack
	/// on the spot; MoveToDefensePoint runs its delegate and settles into DefensePoint.
	/// </summary>
	public void OnMovementCompleted(UnitGroup unitGroup)
	{
		if (currentCommand == null)
		{
			return;
		}

		// The team request flag is dropped for the duration so that CanAcceptCommands lets the
		// follow-up commands through, and is restored afterwards.
		bool usingTeamBehavior = IsRespondingToTeamRequest;
		if (usingTeamBehavior)
		{
			IsRespondingToTeamRequest = false;
		}

		switch (currentCommand.commandType)
		{
			case GroupAICommandType.Retreat:
				// Goes backwards because joining retreatGroup removes the unit from this list.
				for (int i = units.Count - 1; i >= 0; --i)
				{
					float sqrMag = (units[i].ServerPosition - basePosition).sqrMagnitude;
					if (sqrMag > Utils.Sqr(50f))
					{
						continue;
					}

					units[i].ExecuteCommand(new UnitCommand(UnitCommandType.Stop), true);
					retreatGroup.AddUnit(units[i], false);
				}

				foreach (UnitGroup newGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
				{
					if (newGroup.helpedGroup == this)
					{
						newGroup.helpedGroup = retreatGroup;
					}
				}

				isWipedOut = true;

				break;
			case GroupAICommandType.AttackMove:
				ExecuteCommand(new GroupAICommand(GroupAICommandType.Attack), false);
				break;
			case GroupAICommandType.MoveToDefensePoint:
				if (currentCommand.completionDelegate != null)
				{
					currentCommand.completionDelegate(unitGroup);
				}

				ExecuteCommand(new GroupAICommand(GroupAICommandType.DefensePoint));
				break;
		}

		if (usingTeamBehavior)
		{
			IsRespondingToTeamRequest = true;
		}
	}

	/// <summary>
	/// Runs the path move and also makes it the standing mainCommand that an idle group returns to.
	/// </summary>
	internal void SetBasePath(string pathName, bool offensive, MoveMode moveMode = MoveMode.Normal, CommandDelegate completionDelegate = null)
	{
		var command = new GroupAICommand(GroupAICommandType.MoveOnPath);
		command.targetPathName = pathName;
		command.offensive = offensive;
		command.moveMode = moveMode;
		command.completionDelegate = completionDelegate;
		ExecuteCommand(command);

		mainCommand = command;
	}

	/// <summary>
	/// Like SetBasePath for a point, and it also moves the base position there.
	/// </summary>
	internal void SetBaseLocation(Vector3 baseTargetPoint, bool offensive, MoveMode moveMode = MoveMode.Normal, float direction = 0f, CommandDelegate completionDelegate = null)
	{
		var command = new GroupAICommand(GroupAICommandType.MoveToDefensePoint);
		command.targetPoint = baseTargetPoint;
		command.offensive = offensive;
		command.moveMode = moveMode;
		command.direction = direction;
		command.completionDelegate = completionDelegate;
		ExecuteCommand(command);

		mainCommand = command;
		basePosition = baseTargetPoint;
	}

	/// <summary>
	/// Example: the first hit after a quiet spell starts a 2 unit reaction delay and 20 units of
	/// memory, while later hits only refresh the memory. A hit vehicle in a non-Dumb group unloads
	/// its passengers on the next server update.
	/// </summary>
	internal void RegisterDamage(ServerUnit attackerUnit, ServerUnit targetUnit, Vector3 hitPosition, float damageRadius)
	{
		if (damageMemoryTime <= 0f)
		{
			damageReactionCountdown = 2f;
		}

		damageMemoryTime = 20f;
		lastAttackerUnit = attackerUnit;
		lastHitPosition = hitPosition;

		// gonna spread
		if (attackerUnit.IsArtillery() && damageRadius > 2f)
		{
			artilleryDamageMemoryTime = 5f;
		}

		// Unload passengers if there's an attacker
		if (type != UnitGroupType.Dumb)
		{
			if (!targetUnit.prototype.IsInfantry() && !targetUnit.IsBuilding() && targetUnit.crewManager.HasPassengers())
			{
				targetUnit.crewManager.unloadPassangersInNextServerUpdate = true;
			}
		}

		EnableTargeting(true);
	}

	/// <summary>
	/// Re-anchors the base at the current center; a group that becomes a Defender records its
	/// current layout as its formation.
	/// </summary>
	internal void ChangeType(UnitGroupType groupType)
	{
		type = groupType;

		UpdatePositions();

		basePosition = center;

		if (type == UnitGroupType.Defender)
		{
			CalculateRelativePositions();
		}
	}

	/// <summary>
	/// Manual retreat to retreatGroup's center, subject to the same command acceptance as any other
	/// command.
	/// </summary>
	internal void Retreat()
	{
		if (retreatGroup == null)
		{
			Debug.Log("UnitGroup.Retreat no retreatGroup specified at " + name + " - cannot retreat!");
			return;
		}

		var cmd = new GroupAICommand(GroupAICommandType.Retreat);
		cmd.targetPoint = TerrainManager.AlignToGround(retreatGroup.center, 0f);

		ExecuteCommand(cmd);
	}

	/// <summary>
	/// A non-classic skirmish group stops capturing and defends once the flag is gone, dead, or
	/// fully held by its team (captureState 1 or more).
	/// </summary>
	private void UpdateCapturing()
	{
		if (currentCommand == null)
		{
			return;
		}

		if (currentCommand.commandType != GroupAICommandType.CaptureFlag && currentCommand.commandType != GroupAICommandType.CaptureFlagWithMove)
		{
			return;
		}

		if (skirmishAI != null && !skirmishAI.IsClassic())
		{
			var flag = currentCommand.targetUnit;
			if (flag == null || !flag.IsAlive() || (flag.state.captureState >= 1f && flag.team == skirmishAI.Team))
			{
				ExecuteCommand(new GroupAICommand(GroupAICommandType.DefensePoint));
			}
		}
	}

	/// <summary>
	/// Empties the lists without events, without clearing the units' group links and without a wipe
	/// check.
	/// </summary>
	internal void Clear()
	{
		units.Clear();

		joiningUnits.Clear();
		joiningGroups.Clear();
	}

	/// <summary>
	/// Only in classic multiplayer and for groups with a reinforcement type; the spawned units are
	/// hidden two updates later.
	/// </summary>
	internal void ServerStartReinforcementGroup()
	{
		if (reinforcement != ReinforcementType.None && Multiplayer.instance.IsClassicModeMultiplayerGame())
		{
			MonoBehaviourSingleton<GameLogic>.instance.SpawnReinforcement(this);
			reinforcementHideDelay = 2;
		}
	}

	/// <summary>
	/// Skipped during the game countdown; when the delay reaches zero, every unit in the
	/// reinforcement lists is deactivated.
	/// </summary>
	void ServerUpdateReinforcementGroup()
	{
		if (MonoBehaviourSingleton<GameLogic>.instance.isCountingDown)
		{
			return;
		}

		if (reinforcementHideDelay > 0)
		{
			--reinforcementHideDelay;
			if (reinforcementHideDelay <= 0)
			{
				for (int i = 0; i < 8; ++i)
				{
					if (reinforcementLists[i] == null)
					{
						continue;
					}

					foreach (var thisUnit in reinforcementLists[i])
					{
						thisUnit.SetActive(false);
					}
				}
			}
		}
	}

	private void OnEnteredCombat()
	{
	}

	/// <summary>
	/// Under a skirmish AI, finalizes every stationary pending vehicle capture of the player once
	/// fighting stops.
	/// </summary>
	private void OnLeftCombat()
	{
		// Check if pending APC tasks can be aborted
		if (skirmishAI != null)
		{
			var player = GetPlayer();

			// Stationary captures are cancelled once the group is no longer in combat.
			var pendingStationaryTasks = player.PendingVehicleCaptures.Where(pvc => pvc.IsStationary).ToList();
			foreach (var pt in pendingStationaryTasks)
			{
				pt.Finalize(player.ident);
			}
		}
	}

	void OnGroupFollowMovementFinished(UnitGroup group)
	{
		isGroupFollowMovementInProgress = false;
	}

	/// <summary>
	/// Sends the support group back to where it stood before it started helping.
	/// </summary>
	public void OnNormalSupportHelpFinished(UnitGroup supportedGroup)
	{
		var command = new GroupAICommand(GroupAICommandType.AttackMove)
		{
			targetPoint = positionBeforeProvidingNormalSupport
		};

		ExecuteCommand(command, true);
	}

	void DebugDraw()
	{
	}

	/// <summary>
	/// Player, name, active members, active joining units and command description; the joining
	/// count is the difference between the two totals.
	/// </summary>
	public object[] GetSkirmishSummary()
	{
		int totalAlive = GetActiveUnitCount(true, false);
		int joiningAlive = GetActiveUnitCount(true, true) - totalAlive;
		return new object[] { GetPlayerID(), name, totalAlive, joiningAlive, GetCurrentCommandDescription() };
	}

	internal enum UnitJoiningState
	{
		None,
		Joining,
		JoiningInGroup
	}

	/// <summary>
	/// Example: a group named A with a unit joining in a batch, during AttackMove, shows "Aingroup
	/// - AttackMove"; the batch label replaces "_joining".
	/// </summary>
	public string GetDebugUnitTooltip(Unit unit)
	{
		string s = string.Empty;

		var st = GetJoiningState(unit);
		if (st != UnitJoiningState.None)
		{
			s = "_joining";
		}

		if (st == UnitJoiningState.JoiningInGroup)
		{
			s = "ingroup";
		}

		string cmd = currentCommand == null ? "Idle" : currentCommand.commandType.ToString();
		return string.Format("{0}{1} - {2}", name, s, cmd);
	}

	public void SetCameraFollowUnitGroup()
	{
		MonoBehaviourSingleton<CameraControl>.instance.FollowUnitGroup = this;
	}

	public void UnsetCameraFollowUnitGroup()
	{
		MonoBehaviourSingleton<CameraControl>.instance.FollowUnitGroup = null;
	}

	/// <summary>
	/// None clears every highlight flag, while any other state is added to the existing flags. The
	/// camera follows the group only when highlighting, when asked to, and when the group has
	/// active units.
	/// </summary>
	public void SetHighlightAndTracking(UnitState.OutlineHighlightState highlightState, bool setCameraAtPosition = true)
	{
		bool isHighlighted = highlightState != UnitState.OutlineHighlightState.None;
		IsBeingDebugTracked = highlightState.HasFlag(UnitState.OutlineHighlightState.Debug);

		foreach (var unit in units.Union(joiningUnits))
		{
			if (highlightState == UnitState.OutlineHighlightState.None)
			{
				unit.state.outlineHighlightState = UnitState.OutlineHighlightState.None;
			}
			else
			{
				unit.state.outlineHighlightState |= highlightState;
			}
		}

		if (setCameraAtPosition && isHighlighted && GetActiveUnitCount(true, true) > 0)
		{
			MonoBehaviourSingleton<CameraControl>.instance.FollowUnitGroup = this;
		}
	}

	/// <summary>
	/// Clears only the given flags and leaves the camera alone.
	/// </summary>
	public void UnsetHighlightAndTracking(UnitState.OutlineHighlightState highlightState, bool setCameraAtPosition = true)
	{
		foreach (var unit in units.Union(joiningUnits))
		{
			unit.state.outlineHighlightState &= ~highlightState;
		}

		IsBeingDebugTracked = IsBeingDebugTracked && !highlightState.HasFlag(UnitState.OutlineHighlightState.Debug);
	}

	/// <summary>
	/// Takes up to eight living infantry members out of the group and returns them.
	/// </summary>
	public List<ServerUnit> ExtractDefenderUnits()
	{
		var defenderUnits = new List<ServerUnit>();

		foreach (ServerUnit unit in units)
		{
			if (!unit.IsDeadOrDestroyed && unit.IsInfantry())
			{
				defenderUnits.Add(unit);
			}

			if (defenderUnits.Count >= 8)
			{
				break;
			}
		}

		foreach (ServerUnit unit in defenderUnits)
		{
			RemoveUnit(unit);
		}

		return defenderUnits;
	}

	/// <summary>
	/// A batch of joining units, ordered as one movement when it has two or more units; lastTarget
	/// keeps the last point for the drift check.
	/// </summary>
	internal class JoiningGroup
	{
		internal Vector3 lastTarget;
		internal List<ServerUnit> units = new List<ServerUnit>();

		internal void ExecuteCommand(UnitCommand cmd, UnitGroup unitGroup)
		{
			if (units.Count > 1)
			{
				MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAIMovement(units, cmd, null, unitGroup));
			}
			else if (units.Count > 0)
			{
				units[0].ExecuteCommand(cmd, true);
			}

			lastTarget = cmd.targetPoint;
		}

		/// <summary>
		/// Returns false for an empty batch and leaves centre at zero.
		/// </summary>
		internal bool GetCentre(out Vec2 centre)
		{
			centre = Vec2.zero;
			int n = 0;
			foreach (ServerUnit u in units)
			{
				centre += u.ServerPosition;
				n++;
			}

			if (n > 0)
			{
				centre = centre / n;
			}

			return n > 0;
		}
	}

	/// <summary>
	/// Offset from the group anchor and facing for one member.
	/// </summary>
	private class RelativePosition
	{
		internal Vec2 position;
		internal float direction;

		private RelativePosition()
		{
		}

		internal RelativePosition(Vec2 position, float direction)
		{
			this.position = position;
			this.direction = direction;
		}
	}

	/// <summary>
	/// Indexes the power ratio tables; COUNT equals the number of levels before it.
	/// </summary>
	public enum CourageLevel
	{
		Coward,
		Normal,
		Brave,
		Fanatic,
		COUNT
	}

	/// <summary>
	/// Output of CalculatePower; invincibleVector has unitTypeCount entries, one per type slot.
	/// </summary>
	public struct PowerInfo
	{
		public int unitCount;
		public float defeatTime;
		public float invinciblePower;
		public bool[] invincibleVector;
		public ServerUnit attackerWithBestDPS;
		public bool hasNonAircraftUnit;
	}

	public enum SupportGroupType
	{
		None,
		NormalSupport,
		SkirmishSupport
	}

	public enum UnitGroupType
	{
		Dumb = 0,
		Defender = 1,
		Scout = 2,
		Freelancer = 3,
		Artillery = 4,
		Attack = 5,
		Support = 6,
		Helper = 7
	}
}
