/*
 * Serves as the shared base for the team-level skirmish AIs: setup, per-tick upkeep, team requests
 * from players, and airstrike dispatch. The constructor attaches the AI to the local player when
 * the teams match. AddUnitGroup should record the first Freelancer group's center before
 * ServerStart runs, because ServerStart averages the team's air start locations and then pathfinds
 * from that recorded position to classify every capturable as infantry-only or not. ServerUpdate
 * prunes pending airstrikes whose aircraft is gone and advances the team requests. Requests go
 * through IssueTeamRequest, which picks a responder group, and HandleTeamRequest, which registers
 * it. Airstrikes pass availability, duplicate and cooldown checks before being tracked in
 * pendingAirstrikes.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System;
using System.Text;
using Kite;
using Data.Rework;

/// <summary>
/// This class is responsible for controlling AI in the Gameplay.
/// </summary>
public abstract class SkirmishAI {

	/// <summary>
	/// Severity passed to Log; Log pushes the message onto logEntries whatever the level.
	/// </summary>
	public enum SkirmishLogLevel {
		Info,
		Warning,
		Error
	} 

	//***** CONSTANTS ********
	public const float infantryUnitSize = 1f;	//ignore infantry otherwise we don't find passage and we assume the passage is restricted for infantry and vehicles
	/// <summary>
	/// Unit sizes handed to the pathfinder: a path found for size 7 counts as open to vehicles,
	/// while size 1 is used for the infantry check.
	/// </summary>
	public const float largestVehicleUnitSize = 7f;

	//************** INNER CLASSES *************
	/// <summary>
	/// Container that holds all informations for a specific UnitGroup that needs to be handled by this AI.
	/// </summary>
	public abstract class GroupInfoBase {

		internal UnitGroup unitGroup;		// UnitGroup that is managed by this struct
		internal PlayerId playerId;			// id of the player that holds the unitgroup
		/// <summary>
		/// Starts false in the constructor, and nothing in this class sets it to true.
		/// </summary>
		internal bool preferInfantryUnits;   // used to indicate how many capturables exist that can only be reached by infantry units

		//used by the player's AI
		internal int originalUnitCount;	//amount of units in the moment the unitgroup is instantiated
		/// <summary>
		/// The capturable this group is assigned to; TransferUnitsToDefenderGroup matches defender
		/// groups by this field's unit.
		/// </summary>
		internal CapturableInfo targetCapturable;

		/// <summary>
		/// Reads the player id and active unit count once; this class never refreshes either field,
		/// so they describe the group as it was when this info was created.
		/// </summary>
		internal GroupInfoBase(UnitGroup unitGroup) {
			this.unitGroup = unitGroup;
			this.originalUnitCount = unitGroup.GetActiveUnitCount(true);   //amount of units in the moment the unitgroup is instantiated
			this.playerId = unitGroup.GetPlayerID();
			this.preferInfantryUnits = false;
		}
	}

	/// <summary>
	/// Container that holds movement informations about a capturable unit
	/// </summary>
	public class CapturableInfo {

		internal ServerUnit unit;			// capturable unit
		/// <summary>
		/// Set by InitMovementInfo from two pathfinding checks that start at
		/// FirstMainGroupStartingPosition.
		/// </summary>
		internal bool isInfantryOnly;		// true, if neither light nor heavy vehicles can capture this capturable itself
		/// <summary>
		/// Straight-line distance from startPositionCenter, not path length.
		/// </summary>
		internal float distanceFromStart;   // distance from the AI start to this capturable
	}

	/// <summary>
	/// Record of one dispatched airstrike; it stays in pendingAirstrikes until its completion
	/// callback runs or its aircraft is dead.
	/// </summary>
	public class AirstrikeInfo {
		public ServerUnit Unit { get; private set; }
		public Vector3 TargetPosition { get; private set; }
		public AircraftType Type { get; private set; }
		public float DispatchTime { get; private set; }
		public string DebugDescription { get; private set; }

		/// <summary>
		/// Example: a strike dispatched at serverTime 100 and read at 112 returns 12.
		/// </summary>
		public float TimeSinceDispatch {
			get { return GameLogic.serverTime - DispatchTime; }
		}

		public AirstrikeInfo(ServerUnit unit, Vector3 targetPosition, AircraftType type, string debugDescription = "") {
			this.Unit = unit;
			this.TargetPosition = targetPosition;
			this.Type = type;
			this.DebugDescription = debugDescription;
			// Stamped from the server clock at construction, so the info should be created right
			// after the strike is called.
			this.DispatchTime = GameLogic.serverTime;
		}

		public override string ToString() {
			return String.IsNullOrEmpty(DebugDescription) ? Type.ToString() : Type.ToString() + " - " + DebugDescription;
		}

		/// <summary>
		/// Mixes all five properties, starting at 82 with a multiplier of 7; unchecked lets the
		/// arithmetic wrap on overflow instead of throwing.
		/// </summary>
		public override int GetHashCode() {
			int hash = 82;

			unchecked {
				hash = hash * 7 + this.Unit.GetHashCode();
				hash = hash * 7 + TargetPosition.GetHashCode();
				hash = hash * 7 + Type.GetHashCode();
				hash = hash * 7 + DispatchTime.GetHashCode();
				hash = hash * 7 + DebugDescription.GetHashCode();
			}

			return hash;
		}
	}

	//***********************************
	[KiteSerializer.Transient]
	internal List<AirstrikeInfo> pendingAirstrikes = new List<AirstrikeInfo>();
	
	/// <summary>
	/// Runtime-only list marked transient for KiteSerializer; InitializeGroupInfos keeps it in step
	/// with the subclasses' ObservableLists.
	/// </summary>
	[KiteSerializer.Transient]
	private List<GroupInfoBase> groupInfoBases = new List<GroupInfoBase>();
	
	/// <summary>
	/// Raised by AddTeamRequest and RemoveTeamRequest after the list changes; both null-check, so
	/// having no subscriber is fine.
	/// </summary>
	public Action<SkirmishTeamRequest> teamRequestAdded;
	public Action<SkirmishTeamRequest> teamRequestRemoved;
	
	/// <summary>
	/// Holds at most one Minor and one Major request, which HandleTeamRequest enforces.
	/// </summary>
	[KiteSerializer.Transient]
	public List<SkirmishTeamRequest> currentTeamRequests = new List<SkirmishTeamRequest>();

	/// <summary>
	/// Newest Log message sits on top.
	/// </summary>
	[KiteSerializer.Transient]
	public Stack<string> logEntries = new Stack<string>();

	/// <summary>
	/// Lets AddUnitGroup record only the first Freelancer group's center as
	/// FirstMainGroupStartingPosition.
	/// </summary>
	bool wasFirstMainGroupStartPositionSet = false;

	/// <summary>
	/// The base skirmish AI constructor 
	/// </summary>
	/// <param name="team">The in game team the player belongs to</param>
	internal SkirmishAI(TeamId team) {

		this.Team = team;

		// Registers this AI on the local player only when that player is on this team; otherwise
		// the player's reference is left unchanged.
		if(MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().team == team) {
			MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().SkirmishAI = this;
		}
	}

	public abstract GameType GameType { get; }
	
	/// <summary>
	/// The tam the player belongs to
	/// </summary>
	public TeamId Team { get; protected set; }

	/// <summary>
	/// The ai difficulty
	/// </summary>
	public Player.AIStrength AIStrength { get; protected set; }
	
	/// <summary>
	/// Center of the team's start area
	/// </summary>
	protected Vec2 startPositionCenter;

	/// <summary>
	/// If there is at least one capturable that can only be captured by infantry
	/// </summary>
	protected bool hasInfantryOnlyCapturable = false;

	protected SkirmishEventManager SkirmishEventManager {
		// Fetched from the GameLogic singleton on each access rather than cached.
		get { return MonoBehaviourSingleton<GameLogic>.instance.skirmishEventManager; }
	}

	/// <summary>
	/// The list of players this AI controls
	/// </summary>
	public List<Player> AIPlayers {
		get;
		set;
	}

	public List<AirstrikeInfo> PendingAirstrikes {
		get { return pendingAirstrikes; }
	}
	
	public List<VehicleCapture> PendingTeamVehicleCaptures {
		get {
			// Builds a new flattened list across all AI players on every access, so adding to or
			// removing from the result does not change the players' own lists.
			return AIPlayers.SelectMany(p => p.PendingVehicleCaptures).ToList();
		}
	}

	public List<GroupInfoBase> GroupInfoBases {
		get { return groupInfoBases; }
		protected set { groupInfoBases = value; }
	}

	public abstract List<ServerUnit> GetCapturableUnits();
	
	public abstract List<CapturableInfo> GetCapturables();
	
	public SkirmishTeamRequest CurrentMinorTeamRequest {
		// Find returns the first match or null; HandleTeamRequest treats null as no active request
		// of that type.
		get { return currentTeamRequests.Find(tr => tr.type == TeamRequestType.Minor); }
	}
	
	public SkirmishTeamRequest CurrentMajorTeamRequest {
		get { return currentTeamRequests.Find(tr => tr.type == TeamRequestType.Major); }
	}

	public Vec2 FirstMainGroupStartingPosition { get; protected set; }

	internal virtual bool IsClassic() {
		return false;
	}

	internal virtual void ServerStart() {
		// Order matters: InitMovementInfo measures distances from the center computed here.
		CalculateStartPositionCenter();
		InitMovementInfo();
	}
	
	internal virtual void ServerUpdate() {
		// remove dead airstrikes
		if (pendingAirstrikes.Count > 0) {
			// Drops entries whose aircraft is missing, dead or walking dead, so
			// HasPendingAirstrike stops blocking new strikes on those spots.
			pendingAirstrikes.RemoveAll(p => p.Unit == null || p.Unit.State.isDead || p.Unit.state.isWalkingDead);
		}
		UpdateTeamRequests();
	}
	
	protected void Log(string message, SkirmishLogLevel logLevel = SkirmishLogLevel.Info) {

		logEntries.Push(message);

		if (logLevel == SkirmishLogLevel.Error) {
			switch(logLevel) {
			case SkirmishLogLevel.Info: 
				Debug.Log(message);
				break;
			case SkirmishLogLevel.Warning: 
				Debug.LogWarning(message);
				break;
			case SkirmishLogLevel.Error: 
				Debug.LogError(message);
				break;
			}
		}
	}
	
	// ***** private methods go here ********
	
	private void CalculateStartPositionCenter() {
		// start by getting aircraft loaction points. we take the aircraft position from the
		// Location prefab and average them to get the 'soft' center of the starting area.
		startPositionCenter = Vec2.zero;
		// Counts only teammates whose air start location was found; neutral players are skipped
		// before the team check.
		int playerCount = 0;
		
		for(int j = 0, numPlayers = MonoBehaviourSingleton<GameLogic>.instance.players.Count; j < numPlayers; j++) {
			Player p = MonoBehaviourSingleton<GameLogic>.instance.players[j];
			if(p.control == Player.ControlType.Neutral) {
				continue;  // skip non-gameplay players
			}
			
			if(p != null && p.team == Team) {
				string locationName = p.GetAirStartLocationName();
				Location l = MonoBehaviourSingleton<GameLogic>.instance.GetLocation(locationName);
				if(l != null) {
					this.startPositionCenter += (Vec2)l.position;
					playerCount++;
				}
			}
		}
		
		// Example: two teammates with air start locations at (0,0) and (10,20) give a center of
		// (5,10).
		this.startPositionCenter /= playerCount;
	}

	private void InitMovementInfo() {
		hasInfantryOnlyCapturable = false;
		foreach(CapturableInfo capInfo in GetCapturables()) {
			capInfo.distanceFromStart = ((Vec2)capInfo.unit.ServerPosition - startPositionCenter).magnitude;
			
			// Infantry-only means the vehicle-sized path fails while the infantry-sized path
			// succeeds; if both fail, the capturable is unreachable but not flagged.
			capInfo.isInfantryOnly = !CanMoveToPoint(FirstMainGroupStartingPosition, (Vec2)capInfo.unit.ServerPosition, largestVehicleUnitSize,  BlockMap.EBlockFlag.RestrictVehicle) && CanMoveToPoint(FirstMainGroupStartingPosition, (Vec2)capInfo.unit.ServerPosition, infantryUnitSize, BlockMap.EBlockFlag.RestrictInfantry);
			if(capInfo.isInfantryOnly) {
				hasInfantryOnlyCapturable = true;
			}
		}
	}

	/// <summary>
	/// Mirrors only changes made after subscribing; items already in the list are not copied into
	/// GroupInfoBases, so call this before groups are added.
	/// </summary>
	protected void InitializeGroupInfos<T>(ObservableList<T> groups) where T: GroupInfoBase {
		groups.ItemAdded += delegate(object source, ObservableList<T>.ListChangedEventArgs e) {
			this.GroupInfoBases.Add(e.item);
		};

		groups.ItemRemoved += delegate(object source, ObservableList<T>.ListChangedEventArgs e) {
			this.GroupInfoBases.Remove(e.item);
		};
	}

	internal virtual void OnTowingUnitArrived(ServerUnit towingUnit) { }
	
	internal virtual void OnUnitCaptureStarted(ServerUnit unitUnderCapture, UnitGroup capturerGroup, Player capturerPlayer, bool wasNeutralBefore = false) {

		// someone captured my stuff
		if(wasNeutralBefore || capturerPlayer.team == this.Team) {
			return;
		}
		
		// Units without a factory type count as flags, everything else as factories.
		SkirmishEventType eventType = (unitUnderCapture.prototype.factoryType == FactoryType.None) ?  SkirmishEventType.EnemyStartedCapturingFlag : SkirmishEventType.EnemyStartedCapturingFactory;
		// The event's interest is scoped to this team, and its importance is 1.
		this.SkirmishEventManager.AddEvent(new CaptureSkirmishEvent(eventType,
		                                                  		  SkirmishEvent.GetInterestByTeam(this.Team),
		                                                            unitUnderCapture,
		                                                  		  1f  /* very important */));
	}

	internal virtual void OnUnitCaptured(ServerUnit capturedUnit, UnitGroup capturerGroup, Player capturerPlayer, bool wasNeutralBefore = false) {	}

	internal virtual bool IsHelpPossible(UnitGroup targetUnitGroup, UnitGroup helperUnitGroup) {

		return false; // nothing special implemented here. This is only for commander mode AI
	}

	internal virtual void LeaveUnitsAtCapturableUnit(UnitGroup capturerGroup, ServerUnit capturableUnit) {

		return; // The routine is optional to implement for the Skirmish AI
	}

	//*************** get info

	public virtual string GetSkirmishInfoText() {
		return string.Empty;
	}

	public virtual int GetGroupCount() {
		return 0;
	}

	/// <summary>
	/// Returns null when the subclass finds no main group info for the player.
	/// </summary>
	internal virtual UnitGroup TryGetMainGroupOfPlayer(Player player) {
		GroupInfoBase groupInfo = TryGetMainGroupInfoOfPlayer(player);
		return groupInfo == null ? null : groupInfo.unitGroup;
	}

	public virtual void GetGroupInfoText(int groupIdx, out string groupName, out string commandDesc, out string targetDesc, out string unitCounts, out string helpedGroupName) {
		groupName = string.Empty;
		commandDesc = string.Empty;
		targetDesc = string.Empty;
		unitCounts = string.Empty;
		helpedGroupName = string.Empty;
	}

	internal virtual void AddUnitGroups(List<UnitGroup> unitGroups) {
		unitGroups.ForEach(ug => AddUnitGroup(ug));
	}

	internal virtual void AddUnitGroup(UnitGroup unitGroup) {

		unitGroup.InitializeForSkirmishAI(this);
		// Only the first Freelancer group added sets the position; later ones leave it unchanged.
		if(!wasFirstMainGroupStartPositionSet && unitGroup.type == UnitGroup.UnitGroupType.Freelancer) {
			FirstMainGroupStartingPosition = unitGroup.center;
			wasFirstMainGroupStartPositionSet = true;
		}
	}

	internal void TransferUnitsToDefenderGroup(ServerUnit capturable, UnitGroup sourceGroup, List<ServerUnit> unitsToTransfer = null) {

		// Only a Defender group whose target capturable is this exact unit qualifies; if there is
		// none, no units move.
		GroupInfoBase defenderGroupBase = groupInfoBases.Find(g => g.unitGroup.type == UnitGroup.UnitGroupType.Defender && g.targetCapturable != null && g.targetCapturable.unit == capturable);
		if(defenderGroupBase == null) {
			return;
		}
		
		if(unitsToTransfer == null) {
			// Copies the units so that removing them from sourceGroup during the loop does not
			// alter the collection being enumerated.
			unitsToTransfer = sourceGroup.units.ToList();
		}

		foreach(ServerUnit unit in unitsToTransfer) {
			sourceGroup.RemoveUnit(unit);
			defenderGroupBase.unitGroup.AddUnit(unit, true);
			// Each moved unit also loses its outline highlight.
			unit.state.outlineHighlightState = UnitState.OutlineHighlightState.None;
		}
	}

	public static bool CanMoveToPoint(Vec2 startPosition, Vec2 targetPosition, float unitSize, BlockMap.EBlockFlag movementFlags) {
		// exclude games structures to detect if area is really blocked
		movementFlags = movementFlags | BlockMap.EBlockFlag.Dynamic;
		Path path = new Path();
		path.FindPath(startPosition, targetPosition, unitSize, -1, movementFlags);
		// An empty path counts as unreachable.
		if(path.vectorPath.Count > 0) {
			float distanceToTarget = (path.vectorPath[path.vectorPath.Count - 1] - (Vector3)targetPosition).magnitude;
			if(distanceToTarget < DamageSystemPrototype.instance.captureRange) {
				return true;
			}
		}
		return false;
	}

	//*************** team request methods


	public SkirmishTeamRequest IssueTeamRequest(TeamRequestType type, Player requester, Vector3 position) {

		// Clears the minimap's pending request type first, so the UI leaves request mode whatever
		// the result.
		MonoBehaviourSingleton<MinimapHelpRequestUI>.instance.pendingRequestType = TeamRequestType.None;
		CapturableInfo targetCapturable = null;
		TeamRequestAction teamRequestAction = GetTeamRequestDestinationByPosition(position, out targetCapturable);

		SkirmishTeamRequest request = null;
		// A capturable near the position makes the request target that unit; otherwise it targets
		// the raw position.
		if(targetCapturable != null) {
			request = new SkirmishTeamRequest(type, requester, teamRequestAction, targetCapturable);
		} else {
			request = new SkirmishTeamRequest(type, requester, teamRequestAction, position);
		}

		// From here on, position is the capturable's position when one was found.
		position = targetCapturable == null ? position : targetCapturable.unit.ServerPosition;

		bool isTargetPositionInfantryOnly = false;
		if(targetCapturable != null) {
			isTargetPositionInfantryOnly = targetCapturable.isInfantryOnly;
		} else {
			// For arbitrary positions, the vehicle check uses a wider set of block flags than
			// InitMovementInfo does.
			isTargetPositionInfantryOnly = !CanMoveToPoint(FirstMainGroupStartingPosition, (Vec2)position, largestVehicleUnitSize, BlockMap.EBlockFlag.RestrictLightVehicle | BlockMap.EBlockFlag.RestrictHeavyVehicle | BlockMap.EBlockFlag.DeepWater | BlockMap.EBlockFlag.MapEdge | BlockMap.EBlockFlag.Ice)
				&& CanMoveToPoint(FirstMainGroupStartingPosition, (Vec2)position, infantryUnitSize, BlockMap.EBlockFlag.RestrictInfantry);
		}

		// get some pre-evaluation here
		TeamRequestResponseType highestRequestResponseType = TeamRequestResponseType.None;
		List<UnitGroup> possibleResponderTeamsBase = new List<UnitGroup>();
		// Groups for which CanGroupHandleRequest returns None become candidates; any other value
		// excludes the group, and the highest such value is kept to report if no group qualifies.
		foreach(GroupInfoBase ugInfo in groupInfoBases) {
			TeamRequestResponseType reqResp = request.CanGroupHandleRequest(ugInfo.unitGroup, position, isTargetPositionInfantryOnly);
			if(reqResp != TeamRequestResponseType.None) {
				if(highestRequestResponseType < reqResp) {
					highestRequestResponseType = reqResp;
				}
			} else {
				possibleResponderTeamsBase.Add(ugInfo.unitGroup);
			}
		}

		// With no candidate, the request is returned without being added to currentTeamRequests.
		if(possibleResponderTeamsBase.Count() == 0) {
			request.response = highestRequestResponseType;
			return request;
		}

		// get the closest possible responder here, prefer non-combat group
		UnitGroup responderGroup = possibleResponderTeamsBase
			.OrderBy(g			=> g.isGroupInCombat)
			.ThenBy(g			=> Vector3.Distance(g.center, request.targetPosition))
			.First();

		request.responder = responderGroup.GetPlayer();
		request.responderGroup = responderGroup;
		request.response = HandleTeamRequest(request, responderGroup);
		return request;
	}
	
	public void CancelTeamRequest(TeamRequestType requestType) {
		SkirmishTeamRequest request = null;
		// Any type other than Minor or Major leaves request null and logs the error below.
		switch(requestType) {
		case TeamRequestType.Minor:
			request = this.CurrentMinorTeamRequest;
			break;
		case TeamRequestType.Major:
			request = this.CurrentMajorTeamRequest;
			break;
		}
		
		if(request == null) {
			Debug.LogError("Couldn't cancel Team Request, because the Skirmish AI didn't know of it.");
			return;
		}
			
		// The request stays in currentTeamRequests until UpdateTeamRequests sees its state reach
		// None.
		request.CancelRequest();
	}
	
	public TeamRequestResponseType HandleTeamRequest(SkirmishTeamRequest request, UnitGroup responderGroup) {
		// Only one request of each type may be active; a second one returns HasRecentRequest
		// without being added.
		if((request.type == TeamRequestType.Minor && CurrentMinorTeamRequest != null) || (request.type == TeamRequestType.Major && CurrentMajorTeamRequest != null)) {
			Debug.LogError("Couldn't handle team request, because there is already a request of type " + request.type);
			return TeamRequestResponseType.HasRecentRequest;
		}
		
		//add request
		this.AddTeamRequest(request);
		
		//let the player process it
		return request.ProcessRequest(responderGroup, OnCurrentTeamRequestCompleted);
	}
	
	public void OnCurrentTeamRequestCompleted(SkirmishTeamRequest request) {
	}
	
	private void AddTeamRequest(SkirmishTeamRequest request) {
		this.currentTeamRequests.Add(request);
		if(this.teamRequestAdded != null) {
			this.teamRequestAdded(request);
		} 
	}
	
	private void RemoveTeamRequest(SkirmishTeamRequest request) {
		this.currentTeamRequests.Remove(request);
		if(this.teamRequestRemoved != null) {
			this.teamRequestRemoved(request);
		}
	}

	private void UpdateTeamRequests() {
		// tell the requests to update themselves
		foreach(SkirmishTeamRequest request in currentTeamRequests.ToList()) {
			request.Update();
		}

		// remove requests that are done
		foreach(SkirmishTeamRequest doneRequest in currentTeamRequests.Where(tr => tr.CurrentState == SkirmishTeamRequest.State.None).ToList()) {
			RemoveTeamRequest(doneRequest);
		}
	}

	public virtual TeamRequestAction GetTeamRequestDestinationByPosition(Vector3 position, out CapturableInfo targetCapturable) {

		targetCapturable = null;
		float closestSqrDistance = float.MaxValue;
		foreach(CapturableInfo candidate in GetCapturables()) {		
			float sqrDistance = Vector3.SqrMagnitude(candidate.unit.ServerPosition - position);
			// 2500 is a squared distance, so only capturables within 50 units count. Example: one
			// 40 away (1600) is kept, one 60 away (3600) is skipped, and the nearest kept one
			// wins.
			if(sqrDistance > 2500f) { // this is maximum threshold
				continue;
			}

			if(sqrDistance < closestSqrDistance) {
				targetCapturable = candidate;
				closestSqrDistance = sqrDistance;
			}
		}

		if(targetCapturable != null) {
			// A fully captured capturable owned by this team yields DefendLocation; any other
			// nearby capturable yields CaptureLocation, and having none nearby yields
			// AttackAtLocation.
			if(targetCapturable.unit.team == this.Team && targetCapturable.unit.state.captureState == 1.0f) {
				return TeamRequestAction.DefendLocation;
			}

			return TeamRequestAction.CaptureLocation;
		}

		return TeamRequestAction.AttackAtLocation;
	}

	protected virtual SkirmishEvent UpdateAircraftEventHandling(Player player, List<AircraftType> availableAircrafts) {
		return player.GetRandomAircraftEvent(availableAircrafts);
	}
	
	// ********* airstrike call stuff here *********
	/// <summary>
	/// Checks the conditions for calling an airstrike
	/// </summary>
	/// <returns><c>true</c>, if airstrike can be called, <c>false</c> otherwise.</returns>
	public static bool CheckAirSupportAvailability(Player player, AircraftType aircraftType, bool canExpandBudget = false) {
		// Requires that the aircraft type has no active cooldown and that the player's own check
		// passes, with canExpandBudget passed through.
		return MonoBehaviourSingleton<GameLogic>.instance.HasAirSupportCooldown(player, aircraftType) == false && player.CanCallAirSupport(aircraftType, canExpandBudget);
	}

	protected virtual bool HasPendingAirstrike(AircraftType aircraftType, Vector3 targetPosition, float distanceTolerance = -1) {
		// A distanceTolerance of -1 means half the pending aircraft's sight. Example: with sight
		// 40, strikes within 20 of the target count as the same.
		return pendingAirstrikes.Any(p => p.Type == aircraftType 
		                             		&& (Vector3.Distance(p.TargetPosition, targetPosition) <= (distanceTolerance == -1 ? p.Unit.prototype.sight / 2 : distanceTolerance))
											&& p.DispatchTime >= 30f);
	}

	protected static float GetDefaultAirstrikeDirectionWithRandomOffset(Player player, Vector3 targetPosition) {
		// Example: a default direction of 90 gives a result between 60 and 120.
		float randomOffset = ServerRandom.Range(-30f, 30f);
		return randomOffset + player.GetDefaultAirstrikeDirection(targetPosition);
	}

	public ServerUnit CallAirstrikeOnPosition(Player player, AircraftType aircraftType, Vector3 targetPosition, string debugDescription = "", UnitCommand.UnitCommandDelegate completedDelegate = null, UnitCommand.UnitCommandDelegate crewLandedDelegate = null, bool canExpandBudget = false) {
		// Public entry: picks a randomized default direction, then goes through the availability
		// check.
		return CallAirstrikeOnPosition(player, aircraftType, targetPosition, GetDefaultAirstrikeDirectionWithRandomOffset(player, targetPosition), debugDescription, completedDelegate, crewLandedDelegate, canExpandBudget);
	}
	
	protected ServerUnit CallAirstrikeOnPosition(Player player, AircraftType aircraftType, Vector3 targetPosition, float direction, string debugDescription = "", UnitCommand.UnitCommandDelegate onAirstrikeCompleted = null, UnitCommand.UnitCommandDelegate crewLandedDelegate = null, bool canExpandBudget = false) {
		if(CheckAirSupportAvailability(player, aircraftType, canExpandBudget) == false) {
			return null;
		}

		// Passes canCallDuplicate as false, so this path also refuses strikes near a pending one
		// of the same type.
		return CallAirstrike(player, aircraftType, targetPosition, direction, false, debugDescription, onAirstrikeCompleted, crewLandedDelegate, canExpandBudget);
	}

	protected ServerUnit CallAirstrike(Player player, AircraftType aircraftType, Vector3 targetPosition, bool canCallDuplicate = false, string debugDescription = "", UnitCommand.UnitCommandDelegate completionDelegate = null, UnitCommand.UnitCommandDelegate crewLandedDelegate = null, bool canExpandBudget = false) {
		return CallAirstrike(player, aircraftType, targetPosition, GetDefaultAirstrikeDirectionWithRandomOffset(player, targetPosition), canCallDuplicate, debugDescription, completionDelegate, crewLandedDelegate, canExpandBudget);
	}
	
	protected ServerUnit CallAirstrike(Player player, AircraftType aircraftType, Vector3 targetPosition, float direction, bool canCallDuplicate = false, string debugDescription = "", UnitCommand.UnitCommandDelegate completionDelegate = null, UnitCommand.UnitCommandDelegate crewLandedDelegate = null, bool canExpandBudget = false) {
		if(!canCallDuplicate && HasPendingAirstrike(aircraftType, targetPosition)) {
			return null;
		}
		
		AirstrikeInfo airstrikeInfo = null;
		// The lambda captures the airstrikeInfo variable rather than its current null value, so on
		// completion it removes the record assigned below before calling the caller's delegate.
		ServerUnit u = player.CallAirStrike(aircraftType, targetPosition, direction, (ServerUnit executor, UnitCommand command) => {
			pendingAirstrikes.Remove(airstrikeInfo);
			
			if(completionDelegate != null) {
				completionDelegate(executor, command);
			}
		}, crewLandedDelegate: crewLandedDelegate, canExpandBudget: canExpandBudget);
		
		if(u != null) {
			// Cooldown and tracking apply only when an aircraft unit came back; a null result
			// leaves both the cooldown and pendingAirstrikes untouched.
			MonoBehaviourSingleton<GameLogic>.instance.AddAirSupportCountdown(player, aircraftType, MultiplayerPrototype.instance.GetCooldownByAircraftType(aircraftType));
			
			airstrikeInfo = new AirstrikeInfo(u, targetPosition, aircraftType, debugDescription);
			pendingAirstrikes.Add(airstrikeInfo);
		}
		
		return u;
	}

	private void AssignUnloadedTransportToUnitGroup(ServerUnit transportUnit){
		
		// Does nothing in Classic games.
		if(GameType == GameType.Classic) {
			return;
		}

		bool switchUnits = ServerRandom.Range(0, 100) <= 70;

		IEnumerable<GroupInfoBase> possibleUnitGroups = null;
		if(!switchUnits) {
			possibleUnitGroups = groupInfoBases.Where(g => g.playerId == transportUnit.GetPlayer().ident && (g is NormalSkirmishAI.GroupInfo) && ((NormalSkirmishAI.GroupInfo)g).movementFlags == BlockMap.EBlockFlag.RestrictLightVehicle);
		}

		// If the roll succeeded, or no group of the transport's owner uses exactly
		// RestrictLightVehicle flags, the player's main group is used instead.
		switchUnits = possibleUnitGroups == null || possibleUnitGroups.Count() == 0;

		GroupInfoBase mainGroupInfo = null;
		if(switchUnits) {
			mainGroupInfo = TryGetMainGroupInfoOfPlayer(transportUnit.GetPlayer());
		}

		if(mainGroupInfo == null && possibleUnitGroups != null) {
			// A single candidate is taken directly; several give a random pick.
			mainGroupInfo = (possibleUnitGroups == null || possibleUnitGroups.Count() == 1 ? possibleUnitGroups.First() : possibleUnitGroups.RandomElement());
		}

		if(transportUnit != null && mainGroupInfo != null) {
			// The transport leaves its current group before it joins the chosen one.
			if(transportUnit.unitGroup != null) {
				transportUnit.unitGroup.RemoveUnit(transportUnit);
			}
			mainGroupInfo.unitGroup.AddUnit(transportUnit, true);
		}
	}
	
	//********** virtual methods
	
	internal abstract GroupInfoBase TryGetMainGroupInfoOfPlayer(Player player);

	public virtual void OnTransportAutoUnloadFinished(ServerUnit transport) {}
}

/// <summary>
/// Records how one player answered a skirmish event: the group it sent and the aircraft, where
/// Invalid means no aircraft.
/// </summary>
public class SkirmishEventReaction {
	
	public UnitGroup sentUnitGroup;
	public Player reactingPlayer;
	public AircraftType sentAircraft = AircraftType.Invalid;
	
	public SkirmishEventReaction(Player reactingPlayer) {
		this.reactingPlayer = reactingPlayer;
	}
	
	/// <summary>
	/// Each part that is present is appended with a leading space, so a reaction with neither part
	/// prints only the prefix and a colon.
	/// </summary>
	public override string ToString() {
		StringBuilder reactionDescriptionSB = new StringBuilder();

		if(sentUnitGroup != null) {
			reactionDescriptionSB.Append(" Helper group: " + sentUnitGroup.name);
		}
		
		if(sentAircraft != AircraftType.Invalid) {
			reactionDescriptionSB.Append(" Aircraft: " + sentAircraft.ToString());
		}
		
		return string.Format ("Reaction from {0}:", reactionDescriptionSB);
	}
}
