/*
 * Moves one server unit each tick by keeping a proxy point that leads the unit, advancing its
 * speed, and passing target points to the subclass's MoveTowards, the post-processor and the
 * locomotor. Commands arrive through RequestMove as the main command or through RequestDetour as a
 * temporary override. Each is compared with the current command to decide whether movement state
 * restarts, and is then revisited every ServerUpdate, which also handles towing, ramming, fuel use
 * and stance transitions. Arrival is judged against the proxy and reported back to the unit
 * through OnArrived and PostArrival. Speed, acceleration and turn radius start from the driver
 * properties and are adjusted by player skills, terrain, damage, groups and command limits.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using Kite;

/// <summary>
/// Abstract driver; subclasses supply MoveTowards and may override hooks such as UpdateTowing,
/// PreUpdateMovement, UpdateNonMovement and the prediction queries, which do nothing here.
/// AddDefaultSupplements or AddSupplements must run before ServerStart, because ServerStart resets
/// the proxy and initialises the locomotor, and both use the post-processor and locomotor.
/// </summary>
public abstract class DriverBase
{
	/// <summary>
	/// Movement parameters taken from DriverInfo.Properties in ServerStart; null until then.
	/// </summary>
	internal DriverProperties prototype;
	
	/// <summary>
	/// A displacement of 1 mm or less counts as no movement when the proxy position is set, so the
	/// heading falls back to the rotation.
	/// </summary>
	private const float headingEpsilon = 1e-3f;
	
	/// <summary>
	/// Point that leads the unit; setting its position derives speed and heading from the step
	/// taken since the previous position.
	/// </summary>
	[Serializable]
	internal struct DriverProxy
	{
		private Vec2 _position;
		private Vec2 _heading;
		private Angle _rotation;
		private float _speed;
		/// <summary>
		/// True while the heading comes from the last real displacement; false means the heading
		/// follows _rotation.
		/// </summary>
		private bool _validHeading;
		
		private bool _separateSteering;

		internal Vec2 position
		{
			get { return _position; }
			// Speed is the step length divided by the 0.05 tick, so a 0.1 m step gives 2 per
			// second. A step of 1 mm or less zeroes the speed and points the heading along the
			// rotation.
			set {
				Vec2 disp = value - _position;
				float pathLength = disp.magnitude;
				if (pathLength > headingEpsilon) {
					_speed = pathLength / arriveSpeedThreshold;
					_heading = disp.normalized;
					_validHeading = true;
				} else {
					_speed = 0f;
					_heading = Vec2.Rotate(Vec2.forward, _rotation.degrees);
					_validHeading = false;
				}
				_position = value;
			}
		}

		internal Vec2 heading {
			get { return _heading; }
		}

		internal Angle rotation {
			get { return _rotation; }
			// A new rotation only moves the heading while there is no valid displacement heading,
			// so a moving proxy keeps its travel direction.
			set {
				_rotation = value;
				if (!_validHeading)	{
					_heading = Vec2.Rotate(Vec2.forward, _rotation.degrees);
				}
			}
		}

		internal float speed {
			get { return _speed; }
		}

		internal bool separateSteering {
			get { return _separateSteering; }
			set { _separateSteering = value; }
		}

		/// <summary>
		/// Places the proxy with zero speed and a heading taken from the rotation, so the next
		/// position set measures its step from this point.
		/// </summary>
		internal void Reset(Vec2 position, Angle rotation)
		{
			_position = position;
			_rotation = rotation;
			_speed = 0f;
			_heading = Vec2.Rotate(Vec2.forward, _rotation.degrees);
			_validHeading = false;
		}
	}

	/// <summary>
	/// Target velocity and rotation for locomotion; Reset leaves it still, facing the given
	/// rotation, with maxDistance at infinity and separate steering off.
	/// </summary>
	[Serializable]
	internal struct LocomotionProxy
	{
		internal Vec2 targetVelocity;
		internal Angle targetRotation;
		internal float maxDistance;
		internal bool separateSteering;
		
		internal void Reset(Angle rotation)
		{
			targetRotation = rotation;
			targetVelocity = Vec2.zero;
			maxDistance = float.PositiveInfinity;
			separateSteering = false;
		}
	}

	/// <summary>
	/// Per-driver movement state. proxySpeed and proxyAcceleration are advanced by
	/// UpdateProxySpeed, and the Backup fields are saved by Brake and restored by CancelBrake.
	/// </summary>
	[Serializable]
	internal struct DriverState
	{
		// proxy state
		internal DriverProxy driverProxy;
		internal LocomotionProxy locomotionProxy;
		internal float proxySpeed;
		internal float proxyAcceleration;
		internal ArrivalState proxyArriving;
		internal ArrivalState proxyArrivingBackup;
		internal bool giveUp;
		internal bool reverseRequest;
		internal bool invertCommand;
		internal bool flyBy;
		internal Angle flyByHeading;
		internal bool brake;
		internal bool brakeBackup;

		/// <summary>
		/// willMove is set by PrepareToMove for a new movement command, and reset is set by
		/// ResetProxy. ServerUpdate clears both at the start of each tick, and its towing branch
		/// reads the master driver's reset flag to reset this proxy too.
		/// </summary>
		internal bool willMove;
		internal bool reset;
	};

	// state variables
	internal DriverState currentState;
	
	// elevation request
	internal float elevationRequest = -1f;
	
	// stance transitioning command, aka rightclick
	private UnitCommand _stanceTransitionCommand;

	/// <summary>
	/// Driver state stored on the unit's state; isMoving, reverseProcessed, isTransitioningStance
	/// and the published speed limits are written through it.
	/// </summary>
	internal UnitDriverState syncState
	{
		get { return unit.state.currentDriverState; }
	}

	internal UnitCommand stanceTransitionCommand
	{
		get { 
			return _stanceTransitionCommand;
		}
		// Also publishes isTransitioningStance, which is true for any non-null command except
		// ChangeWeapon and false when the command is cleared to null.
		set {
			_stanceTransitionCommand = value;
			syncState.isTransitioningStance = _stanceTransitionCommand != null && _stanceTransitionCommand.commandType != UnitCommandType.ChangeWeapon;
		}
	}
	
	// for a counting to publish new stance
	internal float stanceTransitionCounter = 0f;

	// vehicle moving with engines fully open, some units will want counter on that
	internal bool elevationRush = false;

	// is it is nessesary for driver to be in some near toward area of a master unit (chasing a master aka "ppaa")
	internal bool towingValid
	{
		// The raw flag, rechecked on each read against the prototype and the owner's Hook skill.
		get { 
			return _towingValid && ValidateTowing(unit.prototype, unit.state.player);
		}
	}
	
	internal bool towingValidRaw {
		get { return _towingValid; }
	}
	
	internal bool towingOrRescueTowingValid {
		get { 
			// Either the stored towing flag or the unit's rescue-tow ability.
			return _towingValid || unit.CanRescueTow();
		}
	}
	
	internal static bool ValidateTowing(UnitPrototype prototype, PlayerId player)
	{
		// Towing is allowed if any one of these holds: a default tractor, a towing mode other than
		// None, the RescueVehicle auxiliary flag, or the player's Hook skill for this subtype.
		return prototype.defaultTractor
			|| prototype.towingMode != TowingMode.None
			|| Utils.HasFlag(prototype.auxType, AuxiliaryType.RescueVehicle)
			|| MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(player, SkillType.Hook, prototype.subtype);
	}
	
	/// <summary>
	/// Raw towing flag, which subclasses set; towingValid adds the permission check on top of it.
	/// </summary>
	protected bool _towingValid;
	internal const float LagRange = 5f;
	private const float RushTolerance = 2.0f;
	/// <summary>
	/// 0.05 is also the per-tick time step throughout: timers and stance counters drop by it,
	/// UpdateProxySpeed takes it as deltaTime, and proxy speeds divide by it.
	/// </summary>
	protected const float arriveSpeedThreshold = 0.05f;
	private const float arriveDistance = 0.5f;
	private const float arriveDistanceSqr = 0.25f;
	/// <summary>
	/// Squared 0.1 m. A decelerating unit on a command without alignment arrives while still faster
	/// than the speed threshold only if it is this close to the proxy.
	/// </summary>
	private const float precisionDistanceSqr = 0.1f * 0.1f;
	
	/// <summary>
	/// Arrival radius for units that cannot decelerate their proxy, which are the aircraft.
	/// </summary>
	private const float arriveDistanceNonDecelerating = 10f;
	/// <summary>
	/// Within 15 m of a shared boarding target, units boarding the same target stop evading each
	/// other.
	/// </summary>
	private const float boardingEvasionTurnOffThresholdSqr = 15f * 15f;//(15m)^2
	
	/// <summary>
	/// Local hook offsets combined by GetInstantTowingLocation and GetTowingApproachRange.
	/// </summary>
	internal Vector3 mastertowingOffset = Vector3.zero;
	internal Vector3 slavetowingOffset = Vector3.zero;
	internal Vector3 towingRodOffset = Vector3.zero;
	
	internal bool towingRodValid = false;
	internal PathGenerator pathGenerator;
	internal DriverPostProcessor postProcessor;
	internal LocomotorBase locomotor;
	internal DriverCommand mainCommand;
	internal DriverCommand currentCommand;
	internal float binocularsTimer;
	internal ServerUnit unit;
	
	/// <summary>
	/// Profiler sections wrapped around UpdateMovement and around the passive-frame processing.
	/// </summary>
	static Profiler.Section profileUpdateMovement = new Profiler.Section("DriverBase.UpdateMovement", Profiler.Frame.Server);
	static Profiler.Section profileProcessPassiveDriverFrame = new Profiler.Section("DriverBase.ProcessPassiveDriverFrame", Profiler.Frame.Server);
	/// <summary>
	/// Proxy arrival mode. Any value other than FreeMoving makes UpdateProxySpeed target zero speed
	/// for units that can decelerate.
	/// </summary>
	public enum ArrivalState { None, FreeMoving, Arrive, Stop, StopWithInretia, GiveUp, Complete }
	/// <summary>
	/// Selects which unit's hook is the reference when placing the other unit of a tow pair.
	/// </summary>
	internal enum TowingOptions
	{
		TrailerAsReference,
		TractorAsReference
	}
	
	/// <summary>
	/// Computes where the other unit of a tow pair should stand. With TractorAsReference it starts
	/// at the tractor's master hook and offsets by the trailer's slave-plus-rod offset; with
	/// TrailerAsReference it starts at the trailer's slave hook and offsets by the tractor's master
	/// offset. It returns false, leaving point and alignment untouched, unless both units have
	/// drivers and vehicle server models.
	/// </summary>
	internal static bool GetInstantTowingLocation(ServerUnit tractor, ServerUnit trailer, TowingOptions opts, ref Vector3 point, ref float alignment)
	{
		VehicleServerModel tractorModel = tractor.serverModel as VehicleServerModel;
		VehicleServerModel trailerModel = trailer.serverModel as VehicleServerModel;
		DriverBase tractorDriver = tractor.currentDriver;
		DriverBase trailerDriver = trailer.currentDriver;
		
		if (tractorDriver != null && trailerDriver != null && tractorModel != null && trailerModel != null) {
			Kite.ServerTransform hook = opts == TowingOptions.TractorAsReference ? tractorModel.masterTowingHook : trailerModel.slaveTowingHook;
			Vector3 localPos = opts == TowingOptions.TractorAsReference ? trailerDriver.slavetowingOffset + trailerDriver.towingRodOffset : tractorDriver.mastertowingOffset;
			
			// that's neccesary for backward moves 
			float direction = 1f;
			// When a trailer is placed and its towing mode is not PassiveReverse, the hook's
			// forward vector is negated, which flips the returned alignment by 180 degrees.
			if (opts == TowingOptions.TractorAsReference && trailer.prototype.towingMode != TowingMode.PassiveReverse) {
				direction = -1f;
			}
			
			Angle heading = Angle.FromDir((Vec2)(hook.rotation * Vector3.forward * direction)); 		// that's neccesary for backward moves 
			// The negated local offset, rotated to the heading, is added to the hook position, so
			// the point lies the offset's length from the hook on the side opposite the offset in
			// the hook's frame.
			Vec2 localOffset = Vec2.Rotate((Vec2)(-localPos), heading.degrees);
			
			point = hook.position + (Vector3)localOffset;
			alignment = heading.degrees;
			
			return true;
		}

		return false;
	}
	
	/// <summary>
	/// Distance a tractor should reach before hitching: the planar lengths of the trailer's
	/// slave-plus-rod offset and the tractor's master offset, added together. Without a trailer
	/// driver it uses the sum of both units' avoidMinRange instead.
	/// </summary>
	internal static float GetTowingApproachRange(DriverBase tractorDriver, ServerUnit trailer)
	{
		DriverBase trailerDriver = trailer.currentDriver;
		if (tractorDriver != null && trailerDriver != null) {
			float fightingRange = ((Vec2)(trailerDriver.slavetowingOffset + trailerDriver.towingRodOffset)).magnitude + ((Vec2)tractorDriver.mastertowingOffset).magnitude;
			return fightingRange;
		}
		
		return tractorDriver.unit.prototype.avoidMinRange + trailer.prototype.avoidMinRange;
	}
	
	/// <summary>
	/// Decides whether a moved target is far enough to retarget. The threshold grows with range:
	/// 2.5 m plus 0.0875 m per metre to the previous target. At 100 m the threshold is 11.25 m, so
	/// only a shift greater than that returns true.
	/// </summary>
	internal static bool CheckTargetChangeThreshold(Vector3 targetingPosition, Vector3 prevTarget, Vector3 newTarget)
	{
		float targetUnitDistance = (prevTarget - targetingPosition).magnitude;
		float thresholdProcessed = 2.5f + targetUnitDistance * 0.005f * 17.5f;
		float delta = (prevTarget - newTarget).magnitude;
		return delta > thresholdProcessed;
	}
	
	/// <summary>
	/// Binds the prototype and the unit, resets the proxy, then snaps the unit's height: airborne
	/// aircraft go to the prototype's move height and everything else goes to the ground, except
	/// under a naval-aircraft driver, which keeps its height.
	/// </summary>
	internal virtual void ServerStart(ServerUnit unit, DriverInfo proto)
	{
		prototype = proto.Properties;
		this.unit = unit;
		
		ResetProxy();
			
		if (prototype.type != DriverType.NavalAircraftDriver) {

			if (unit.IsAirborneAircraft()) {
				unit.ServerPosition = new Vector3(unit.ServerPosition.x, prototype.moveHeight, unit.ServerPosition.z);
			} else {
				unit.ServerPosition = TerrainManager.AlignToGround(unit.ServerPosition, 0f);
			}
		}
		locomotor.Initialize(this);
	}

	internal virtual void OnBecomeActive() {}
	internal virtual void OnBecomeInactive() {}
	
	internal virtual void OnDestroy()
	{
	}

	/// <summary>
	/// The base reset only restarts the proxy at the unit's current pose.
	/// </summary>
	internal virtual void Reset()
	{
		ResetProxy(false);
	}
	
	/// <summary>
	/// Creates a default post-processor and locomotor but leaves pathGenerator unset.
	/// </summary>
	internal void AddDefaultSupplements()
	{
		postProcessor = new DriverPostProcessor();
		locomotor = new LocomotorBase();
	}

	internal void AddSupplements(PathGenerator pathGenerator, DriverPostProcessor postProcessor, LocomotorBase locomotor)
	{
		this.pathGenerator = pathGenerator;
		this.postProcessor = postProcessor;
		this.locomotor = locomotor;
	}
	
	/// <summary>
	/// Subclass steering step. stepRange is this tick's proxy path length from UpdateProxySpeed,
	/// approachRange is the stop range chosen by UpdateMovement (-1 when movement is dropped or not
	/// wanted), and forceRestart asks a unit that is standing still to start again.
	/// </summary>
	protected abstract void MoveTowards(Vector3 targetPoint, Angle alignment, float stepRange, float approachRange, bool forceRestart);
	
	/// <summary>
	/// Server update.
	/// </summary>
	internal virtual void ServerUpdate()
	{
		// due to effect on frighten and stop (these are simultanius), ignore action's stop
		if (MonoBehaviourSingleton<GameLogic>.instance.isCountingDown)
		{
			// During the countdown the proxy is reset every tick and nothing else runs, so no
			// command moves the unit.
			ResetProxy();
			return;
		}
		
		// Both timers drop by one 0.05 s tick per update; they are refilled below whenever the
		// current command includes movement.
		if (hideTimeout > 0f) {
			hideTimeout -= arriveSpeedThreshold;
		}
		
		if (binocularsTimer > 0f) {
			binocularsTimer -= arriveSpeedThreshold;
		}
		
		currentState.willMove = false;
		currentState.reset = false;
		bool doMove = true;
		
		// Towing branch: it applies only when the unit can be towed, the command targets a unit,
		// and the two are not already joined by towing or rescue towing.
		if (this.currentCommand != null && unit.CanBeTowedOrRescueTowed() && currentCommand.command.IncludesUnitTarget() && !ServerUnit.CheckTowingOrRescueTowing(unit, currentCommand.command.targetUnit)) {
			// For a tow request on a unit that is not in Cascade mode, an untow or unrescue-tow
			// request is sent to the target once, guarded by processed, and the unit does not
			// move.
			if (currentCommand.command.IsTowRequestType() && unit.prototype.towingMode != TowingMode.Cascade) {
				// send request message if it is not there
				if(!currentCommand.processed) {
					UnitCommandType commandToSend = ServerUnit.CheckRescueTowing(currentCommand.command.targetUnit, unit) ? UnitCommandType.RequestUnrescueTow : UnitCommandType.RequestUntow;
					currentCommand.command.targetUnit.ExecuteCommand(new UnitCommand(commandToSend, unit), true);
				}
				currentCommand.processed = true;
				doMove = false;
	
			} else if (currentCommand.command.IsTowingType()) {
				// For a towing command whose master is gone, dead or sinking, the unit stops at
				// once and detaches. Otherwise UpdateTowing runs, after the proxy is reset if the
				// master's driver has its reset flag set.
				if (!unit.HasMasterUnit() || unit.state.masterUnit.isDead || unit.state.masterUnit.IsSinking()) {
					InstantStop();
					unit.SetTractor(null);
					unit.AddEvent(new OnSetTrailerEvent(null));
					
				} else {
					currentCommand.processed = true;
					if (unit.state.masterUnit.currentDriver != null && unit.state.masterUnit.currentDriver.currentState.reset) {
						ResetProxy(true);
					}
					UpdateTowing();
				}
				doMove = false;
			}
		} 

		// A tractor whose trailer has both a nonzero fortified state and a nonzero bunker state
		// does not move.
		if (unit.HasSlaveUnit() && unit.state.slaveUnit.state.fortifiedState != 0f && unit.state.slaveUnit.state.fortifiedBunkerState != 0f) {
			doMove = false;
		}

		if (doMove) {
			profileUpdateMovement.Begin();
			UpdateMovement();
			profileUpdateMovement.End();
		}
		
		// pass movement state to client
		if (currentCommand != null && currentCommand.command != null && currentCommand.command.IncludesMovement()) {
			// A movement command holds hideTimeout at 5 s (100 ticks of 0.05) and restarts the
			// binoculars timer, so BreaksVehicleStealth stays true until 5 s after movement
			// commands stop.
			hideTimeout = 5f;
			binocularsTimer = SkillSystemPrototype.instance.skillParams.binocularsTime;
		}
		
		// A ram attack resolves once the unit is within 5 m of the target's position: damage is
		// applied, then the driver stops at once and the unit receives a Stop command.
		if (currentCommand != null && currentCommand.command.commandType == UnitCommandType.AttackUnitWithRAM)
		{
			float distanceTraveled = (unit.ServerPosition - currentCommand.command.targetUnit.ServerPosition).magnitude;
			if (distanceTraveled < 5f)  // range is nut configurable
			{
				unit.damageSystem.Ram(unit, currentCommand.command.targetUnit);
				// abort command
				InstantStop();
				unit.ExecuteCommand(new UnitCommand(UnitCommandType.Stop), true);
			}
		}
		
		// Publishes the skill-adjusted limits every tick, even when movement was skipped.
		syncState.maxMoveSpeed = MoveSpeed;
		syncState.maxAcceleration = Acceleration;
		syncState.maxTurnRadius = TurnRadius;
		
	}

	/// <summary>
	/// Requires a current command; returns its explicit spline and its current phase.
	/// </summary>
	internal virtual SplineData GetCurrentSplineInfo(out float phase)
	{
		phase = currentCommand.phase;
		return currentCommand.explicitePath;
	}

	#region Speed modifiers
	/// <summary>
	/// Top speed before modifiers: the patrol speed under a Patrol flag, else MoveSpeed. Crawling
	/// speed replaces it while lying, a reversing unit that is not lying gets 70%, and a banzai
	/// gunner less than 30 m from its target gets 30% more. For example, 10 m/s while reversing
	/// gives 7 m/s.
	/// </summary>
	internal float GetNaturalTopSpeed()
	{
		bool patrol = currentCommand != null && Utils.HasAnyFlag(currentCommand.command.flags, CommandFlags.Patrol);
		float gmax = patrol ? prototype.PatrolSpeed : MoveSpeed;

		if (unit.GetStance() == UnitState.Stance.Lying) {
			gmax = prototype.CrawlingSpeed;
		} else if (syncState.reverseProcessed) {
			gmax *= 0.7f;
		}
		
		// screaming french officer:
		bool banzaiAttack = currentCommand != null && unit.primaryGunner != null && unit.primaryGunner.weaponInfo.gunnerType == GunnerType.BanzaiCharge && currentCommand.command.targetUnit != null;
		if (banzaiAttack) {
			float distance = (currentCommand.command.targetUnit.ServerPosition - unit.ServerPosition).magnitude;
			if (distance < 30f) {
				gmax *= 1.3f;
			}
		}
		
		return gmax;
	}
	
	/// <summary>
	/// Speed factor at a position; patrol commands always get 1. Otherwise it halves for a damaged
	/// engine, applies terrain for non-aircraft, applies a towing-class pair factor when pulling a
	/// trailer, and applies 0.8 when not fully crewed; a damaged engine on an uncrewed unit gives
	/// 0.4. For Flee the factor is (scatter extra + s)/s with s = moveSpeed / KPH_TO_MPS, so s = 36
	/// with an extra of 9 gives 1.25.
	/// </summary>
	internal float GetSpeedModifiers(Vec2 position, float moveSpeed)
	{
		float modifier = 1f;
		
		bool patrol = currentCommand != null && Utils.HasAnyFlag(currentCommand.command.flags, CommandFlags.Patrol);
		
		if (!patrol) {
			if (unit.state.engineDamaged) {
				modifier *= 0.5f;
			}
			// terrain modifications
			if (unit.GetUnitType() != UnitType.Aircraft) {
				modifier *= TerrainManager.Instance.GetSpeedMultiplier(position, prototype.locomotion);
			}
			
			// master-slave modification
			if (unit.HasSlaveUnit()) {
				modifier *= GameParams.UnitParams.towingSpeedMultipliers[(int)unit.prototype.towingClass, (int)unit.state.slaveUnit.prototype.towingClass];
			}
			if (!unit.completelyCrewed) {
				modifier *= 0.8f;
			}
			
			// fear applied at driver proxy level, not to actual path driver
			moveSpeed /= DriverProperties.KPH_TO_MPS;
			if (currentCommand != null && Utils.HasFlag(currentCommand.command.flags, CommandFlags.Flee)) {
				modifier *= (SkillSystemPrototype.instance.skillParams.scatterExtraMoveSpeed + moveSpeed) / moveSpeed;
			}
			moveSpeed *= DriverProperties.KPH_TO_MPS;
		}
		
		return modifier;
	}

	internal float GetMaxSpeed()
	{
		// Maximum speed at the unit's current position.
		return GetMaxSpeed(unit.ServerPosition);
	}
	
	protected virtual float GetMaxSpeed(Vec2 position)
	{
		bool groupBrake;
		return GetMaxSpeed(position, out groupBrake);
	}

	/// <summary>
	/// Returns the smallest of three values: the natural top speed times its modifiers, a group
	/// override, and a LimitSpeed cap in hundredths from intParam. Waiting for support or for a tow
	/// forces 0 and sets groupBrake. Otherwise a command group gives its max speed, or 0 with
	/// groupBrake while the unit waits for the group. For example, 8 m/s at a 0.5 modifier with
	/// intParam 300 gives min(4, 3) = 3.
	/// </summary>
	protected float GetMaxSpeed(Vec2 position, out bool groupBrake)
	{
		float overrideTopSpeed = float.MaxValue;
		
		if (currentCommand != null && Utils.HasFlag(currentCommand.command.flags2, CommandFlags2.LimitSpeed)) {
			overrideTopSpeed = currentCommand.command.intParam / 100f;
		}

		float overrideGroupSpeed = float.MaxValue;
		groupBrake = false;
		
		MovementGroup movementGorup = currentCommand == null ? null : currentCommand.command.group;

		// hard override
		if (unit.IsWaitingForSupport || unit.IsWaitingForTowingUnit) {
		
			overrideGroupSpeed = 0f;
			groupBrake = true;
			
		// supply rule
		} else if (movementGorup != null) {
			overrideGroupSpeed = unit.isWaitingForGroup ? 0f : movementGorup.maxSpeed;
			groupBrake = unit.isWaitingForGroup;
		}
		
		float rawTopSpeed = GetNaturalTopSpeed();

		float rawModfiers = GetSpeedModifiers(position, rawTopSpeed);

		return Mathf.Min(new float[]{rawTopSpeed * rawModfiers, overrideGroupSpeed, overrideTopSpeed});
	}
	
	/// <summary>
	/// Smallest of the unit's Acceleration, the unit's movement group acceleration (skipped when
	/// the individual value is asked for), and a LimitSpeed cap in hundredths from intParam2.
	/// </summary>
	internal float GetAcceleration(bool getIndividualAcceleration = false)
	{
		float overrideAcceleration = float.MaxValue;
		
		if (currentCommand != null && Utils.HasFlag(currentCommand.command.flags2, CommandFlags2.LimitSpeed)) {
			overrideAcceleration = currentCommand.command.intParam2 / 100f;
		}
		
		float overrideGroupAcceleration = float.MaxValue;
		
			if (!getIndividualAcceleration && unit.movementGroup != null) {
				overrideGroupAcceleration = unit.movementGroup.acceleration;
			}
		
		return Mathf.Min(new float[]{Acceleration, overrideGroupAcceleration, overrideAcceleration});
	}
	#endregion
	
	/// <summary>
	/// This is the distance needed to change speed from v1 to v2 at the given acceleration: (v2^2 -
	/// v1^2)/(2a), written as (dv^2/2 + v1*dv)/a and taken as an absolute value. From 0 to 10 m/s
	/// at 2 m/s^2 it is 25 m. Zero acceleration divides by zero.
	/// </summary>
	internal static float GetAccelerationRange(float v1, float v2, float acceleration)
	{
		float deltaV = v2 - v1;
		return Mathf.Abs((0.5f * deltaV.Sqr() + v1 * deltaV) / acceleration);
	}

	/// <summary>
	/// Constant rate needed to change from v1 to v2 over dist, computed as (v1-v2)^2/(2 dist).
	/// Going from 4 to 0 over 1.5 m gives 16/3, about 5.33. A zero dist divides by zero.
	/// </summary>
	internal static float GetTargetAcceleration(float v1, float v2, float dist)
	{
		return 0.5f * (v1 - v2).Sqr() / dist;
	}
	
	/// <summary>
	/// Braking rate: the larger of speed/0.5 and the rate that stops within 1.5 m. At 4 m/s this is
	/// max(8, 5.33) = 8; at 10 m/s it is max(20, 33.3) = 33.3.
	/// </summary>
	internal static float GetBrakeAcceleration(float currentSpeed)
	{
		float arriveAcceleration = currentSpeed / arriveDistance;
		float stopAcceleration = GetTargetAcceleration(currentSpeed, 0f, arriveDistance * 3f);
		return Mathf.Max(arriveAcceleration, stopAcceleration);
	}
	
	/// <summary>
	/// Only aircraft cannot slow their proxy; they keep flying at maximum speed and use the wider
	/// arrival radii.
	/// </summary>
	protected bool CanProxyDecelerate()
	{
		return unit.GetUnitType() != UnitType.Aircraft;
	}
	
	/// <summary>
	/// Moves proxySpeed one step toward a target speed and returns the path length the proxy covers
	/// in that step; a non-positive deltaTime returns 0 and changes nothing. The target is the
	/// maximum speed while FreeMoving and zero in any arrival state, except for aircraft, which
	/// always target maximum speed.
	/// </summary>
	protected virtual float UpdateProxySpeed(float deltaTime)
	{
		if (deltaTime <= 0f) {
			return 0f;
		}

		Vec2 pos = unit.ServerPosition;
		bool groupBrake = false;
		float maxSpeed = GetMaxSpeed(pos, out groupBrake);
		float localMaxSpeed = (currentState.proxyArriving != ArrivalState.FreeMoving && CanProxyDecelerate()) ? 0f : maxSpeed;
		float localAccel = GetAcceleration();

		float pathLength = currentState.proxySpeed * deltaTime;
		currentState.proxyAcceleration = 0f;
		// Braking, or a group brake, raises the acceleration to at least speed/0.5 and to the rate
		// that stops within 1.5 m, the same pair GetBrakeAcceleration uses.
		if (currentState.brake || groupBrake) {
			float speedDecelAml = currentState.proxySpeed / arriveDistance;
			
			float speedDecelReq = 0.5f * currentState.proxySpeed * currentState.proxySpeed / (arriveDistance * 3f);
			localAccel = Mathf.Max(localAccel, speedDecelAml);
			localAccel = Mathf.Max(localAccel, speedDecelReq);
		}
		// Lag check: dir points from the unit to the proxy, so a positive dot product with the
		// heading means the proxy is ahead. Speed is kept in full up to 2 m ahead and scaled
		// linearly down to zero at 7 m, so 4.5 m ahead halves it.
		Vec2 dir = currentState.driverProxy.position - pos;
		float directionalCoeff = Vec2.Dot(dir, currentState.driverProxy.heading);
		if (directionalCoeff > 0f) {
			float localCoeff = 1f - Mathf.Clamp((directionalCoeff - RushTolerance) / LagRange, 0f, 1f);
			currentState.proxySpeed *= localCoeff;
		}
		// Slowing down, only for units that can decelerate. The path is v*dt + a*dt^2/2 using the
		// speed before the change, then the speed drops by a*dt and is clamped at the target. For
		// example, 10 m/s with a = 20 and dt = 0.05 gives 0.525 m and 9 m/s.
		if (currentState.proxySpeed > localMaxSpeed && CanProxyDecelerate()) {
			pathLength = currentState.proxySpeed * deltaTime + 0.5f * localAccel * deltaTime * deltaTime;
			currentState.proxySpeed -= localAccel * deltaTime;
			currentState.proxyAcceleration = -localAccel;
			if (currentState.proxySpeed <= localMaxSpeed) {
				currentState.proxySpeed = localMaxSpeed;
			}
		} else if (currentState.proxySpeed < localMaxSpeed) {
			// Cruise commands jump straight to the target speed, with no acceleration recorded.
			if (currentCommand != null && Utils.HasFlag(currentCommand.command.flags, CommandFlags.Cruise)) {
				currentState.proxySpeed = localMaxSpeed;
				currentState.proxyAcceleration = 0f;
				pathLength = currentState.proxySpeed * deltaTime;
			} else {
				// Speeding up uses the same path formula, with the speed clamped from below at the
				// target.
				pathLength = currentState.proxySpeed * deltaTime + 0.5f * localAccel * deltaTime * deltaTime;
				currentState.proxySpeed += localAccel * deltaTime;
				currentState.proxyAcceleration = localAccel;
				if (currentState.proxySpeed >= localMaxSpeed) {
					currentState.proxySpeed = localMaxSpeed;
				}
			}
		}

		// When the speed already equals the target, the path is the plain speed times dt computed
		// before the branches.
		return pathLength;
	}

	/// <summary>
	/// Arrival radius is 0.5 m for decelerating units. Aircraft use 10 m, or the command's arrival
	/// tolerance if that is larger for an airborne naval aircraft.
	/// </summary>
	protected float GetArriveDistance()
	{
		if (CanProxyDecelerate()) {
			return arriveDistance;
		}
		
		if (unit.IsAirborneNavalAircraft() && currentCommand != null) {
			return Mathf.Max(currentCommand.command.arrivalTolerance, arriveDistanceNonDecelerating);
		}
		
		return arriveDistanceNonDecelerating;
	}
	
	private float GetArriveDistanceSqr()
	{
		float arriveDist = GetArriveDistance();
		return arriveDist.Sqr();
	}
	
	/// <summary>
	/// Outcome reported by HasArrived; this class only produces EnRoute, Arrived and Failed.
	/// </summary>
	protected enum ArrivalResult
	{
		EnRoute = 0,
		Arrived,
		Paused,
		Failed,
	}

	/// <summary>
	/// GiveUp reports Failed at once; otherwise arrival is checked only in an arrival state. The
	/// unit is near when it has passed the proxy (the unit-to-proxy vector points against the proxy
	/// heading) or is inside the arrival radius. It has then arrived when the proxy speed is under
	/// 0.05, or when it is aligned for alignment commands, or for other commands when it is within
	/// the precision distance: 0.1 m for decelerating units, the arrival radius otherwise.
	/// </summary>
	protected virtual bool HasArrived(out ArrivalResult state)
	{
		if (currentState.proxyArriving == ArrivalState.GiveUp) {
			state = ArrivalResult.Failed;
			return true;
		}
		
		if (currentState.proxyArriving != ArrivalState.FreeMoving) {
			Vec2 pos = unit.ServerPosition;
			Vec2 disp = currentState.driverProxy.position - pos;
			float arriveDist = GetArriveDistanceSqr();
			float precision = CanProxyDecelerate() ? precisionDistanceSqr : arriveDist;
			
			Vec2 static_heading = currentState.driverProxy.heading;
			float directionalCoeff = Vec2.Dot(disp, static_heading);
			float distanceToProxy = disp.sqrMagnitude;
			if (directionalCoeff < 0f || distanceToProxy < arriveDist) {
				// Reads currentCommand, so a command must be set whenever the proxy is in an
				// arrival state.
				if (currentCommand.command.IncludesAlignment()) {
					if (currentState.proxySpeed < arriveSpeedThreshold || CheckCommandAlignment()) {
						state = ArrivalResult.Arrived;
						return true;
					}
				} else if (currentState.proxySpeed < arriveSpeedThreshold || distanceToProxy < precision) {
					state = ArrivalResult.Arrived;
					return true;
				}
			}
		}
		
		state = ArrivalResult.EnRoute;
		return false;
	}

	internal void GiveUp()
	{
		// Only sets the flag; OnArrived, OnCommandChanged and RevokeDetour clear it.
		currentState.giveUp = true;
	}
	
	// flush stuff allowing a unit to remain not consistent
	public void OnArrived()
	{
		// Clears braking, arrival mode, inversion, reverse and give-up, then resets the proxy and
		// locomotor at the unit's pose. It leaves currentCommand alone, so the caller decides what
		// happens to the command.
		SetProxyBrake(false);
		SetProxyArriving(ArrivalState.FreeMoving);
		currentState.invertCommand = false;
		currentState.reverseRequest = false;
		currentState.giveUp = false;
		ResetProxy();
		postProcessor.OnArrive();
	}
	
	// proper arrive handling, mean informating clients, with possible event to change that and not doing thing another is doing
	public void PostArrival(bool callCompleteCommand = true)
	{
		// Marks the current command completed and calls its completion delegate with the
		// requester, then clears currentCommand but not mainCommand. OnCommandChanged runs after
		// the clear, so the base version does nothing here, and overrides see a null command.
		OnArrived();
		if (currentCommand != null) {
			currentCommand.completed = true;
			if (currentCommand.driverDelegate != null) {
				currentCommand.driverDelegate(currentCommand.requester);
			}
		}
		SetCurrentCommand(null, CommandComparisonResult.CompleteChange);
		postProcessor.OnArrive();
		
		if( callCompleteCommand )
			unit.CompleteCommand();
		
		OnCommandChanged( CommandComparisonResult.CompleteChange );
	}

	internal bool NeedsRescue()
	{
		return unit != null && unit.NeedsRescueTowing();
	}

	/// <summary>
	/// False when rescue is needed, when a towable unit (towing mode other than None) is fortified
	/// in any way, when the driver mode is Stationary, or when IsFunctional fails.
	/// </summary>
	internal bool CanMove()
	{
		if (NeedsRescue()) {
			return false;
		}
		if (unit.prototype.towingMode != TowingMode.None) {
			if (unit.state.isFortified || unit.state.isFortifiedBunker || unit.state.fortifiedState != 0f || unit.state.fortifiedBunkerState != 0f) {
				return false;
			}
		}
		
		return prototype.mode != MovementMode.Stationary && IsFunctional();
	}
	
	/// <summary>
	/// Turning only needs a non-stationary mode and no pending rescue; fortification and
	/// functionality are not checked.
	/// </summary>
	internal bool CanTurn()
	{
		if (NeedsRescue()) {
			return false;
		}
		
		return prototype.mode != MovementMode.Stationary;
	}
	
	/// <summary>
	/// Missing, neutral or sinking units are not functional. Units with towing mode None are also
	/// blocked while fortified, and while they need rescue they count only under a towing-type
	/// command. Towable units skip these checks here; CanMove checks their fortification.
	/// </summary>
	internal bool IsFunctional()
	{
		if (unit == null || unit.IsNeutral() || unit.IsSinking()) {
			return false;
		}
		if (unit.prototype.towingMode == TowingMode.None) {
			if (unit.state.isFortified || unit.state.isFortifiedBunker || unit.state.fortifiedState != 0f || unit.state.fortifiedBunkerState != 0f) {
				return false;
			}
			if (NeedsRescue()) {
				return currentCommand == null ? false : currentCommand.command.IsTowingType();
			}
		}
		return true;
	}
	
	/// <summary>
	/// Tells UpdateMovement to drop the command. It is true only for a fortified towable unit whose
	/// command is none of RequestTow, Tow, RequestRescueTow or RescueTow.
	/// </summary>
	internal bool AbortCommand(UnitCommandType cmd)
	{
		if (unit.prototype.towingMode != TowingMode.None) {
			if (unit.state.isFortified || unit.state.isFortifiedBunker || unit.state.fortifiedState != 0f || unit.state.fortifiedBunkerState != 0f) {
				if (cmd != UnitCommandType.RequestTow && cmd != UnitCommandType.Tow && cmd != UnitCommandType.RequestRescueTow && cmd != UnitCommandType.RescueTow) {
					return true;
				}
			}
		}
		
		return false;
	}
	
	/// <summary>
	/// Tow, untow, rescue-tow and rescue-untow always have a driver. RequestTow has one for towable
	/// units, and RequestRescueTow while immersed. Otherwise a stationary mode or any sinking state
	/// refuses, and the crew decides.
	/// </summary>
	internal bool HasDriverForCommand(UnitCommandType cmd)
	{
		if (cmd == UnitCommandType.Tow || cmd == UnitCommandType.UnTow || cmd == UnitCommandType.RescueTow || cmd == UnitCommandType.RescueUnTow) {
			return true;
		}
		if (cmd == UnitCommandType.RequestTow && unit.prototype.towingMode != TowingMode.None) {
			return true;
		}
		if (cmd == UnitCommandType.RequestRescueTow && unit.state.sinkState == UnitState.SinkState.Immerse) {
			return true;
		}
		if (prototype.mode == MovementMode.Stationary || unit.state.sinkState > UnitState.SinkState.None) {
			return false;
		}
		return unit.crewManager.HasDriver();
	}

	internal bool IsBusy()
	{
		// Busy means RequestMove left a main command; a detour on its own does not count.
		return mainCommand != null;
	}
	
	/// <summary>
	/// False when idle; otherwise compares the requester by reference.
	/// </summary>
	internal bool IsBusyWithOther(object me)
	{
		return IsBusy() ? mainCommand.requester != me : false;
	}
	
	#region Proxy
	/// <summary>
	/// Rebuilds the proxy at the unit's pose. It is turned 180 degrees only when reverse is
	/// requested and not already processed, so repeated rebuilds while reversing do not flip it
	/// back and forth. The stored reverseProcessed is what GetNaturalTopSpeed reads.
	/// </summary>
	private void ReInitProxy(bool reverse)
	{
		Angle rotation = unit.ServerYaw;
		if (reverse && !syncState.reverseProcessed) {
			rotation += Angle.FromDegrees(180f);
		}
		syncState.reverseProcessed = reverse;
		
		currentState.driverProxy.Reset(unit.ServerPosition, rotation);
		postProcessor.Reset(this);		
	}
	
	/// <summary>
	/// Like ResetProxy, but it keeps the reverse request and flushes the locomotor instead of
	/// resetting it; OnCommandProcessed calls it with the pending reverse request.
	/// </summary>
	protected void FlushProxy(bool reverse)
	{
		ReInitProxy(reverse);
		
		locomotor.Flush(this);
	}

	/// <summary>
	/// Rebuilds the proxy facing forward, resets the locomotor, marks the unit as not moving and
	/// raises the reset flag that a towed unit's driver reads.
	/// </summary>
	protected virtual void ResetProxy(bool slaveReset = false)
	{
		ReInitProxy(false);
		
		locomotor.Reset(this);
		
		syncState.isMoving = false;
		currentState.reset = true;
	}

	private bool CanReverse()
	{
		// Infantry and aircraft cannot reverse.
		return unit.GetUnitType() != UnitType.Infantry && unit.GetUnitType() != UnitType.Aircraft;
	}
	
	private void RequestReverse()
	{
		// Only sets the flag; UpdateMovement, ShouldAutoReverse and OnCommandProcessed read it.
		currentState.reverseRequest = true;
	}
	#endregion
	#region Movement updates

	/// <summary>
	/// Aligned when the yaw is within half the tolerance of the wanted facing. That facing is
	/// toward the target point for unit-targeted or point-attack commands, and the command
	/// direction otherwise. A 10 degree tolerance accepts errors under 5 degrees.
	/// </summary>
	protected bool CheckCommandAlignment()
	{
		float rotationDistance;
		if (currentCommand.command.IncludesUnitTarget() || currentCommand.command.IsAttackingPoint()) {
			Angle direction = Angle.FromDir(currentCommand.command.targetPoint - unit.ServerPosition);
			rotationDistance = Angle.Abs(direction - unit.ServerYaw).degrees;
		} else {
			rotationDistance = Angle.Abs(Angle.FromDegrees(currentCommand.command.direction) - unit.ServerYaw).degrees;
		}

		return rotationDistance < currentCommand.command.alignmentTolerance * 0.5f;
	}
	
	protected virtual void UpdateNonMovement()
	{
	}
	
	protected virtual void PreUpdateMovement()
	{
	}

	protected virtual void UpdateTowing()
	{
	}

	/// <summary>
	/// Per-tick movement. Without a command, a functional unit that is not changing stance lets the
	/// post-processor try a passive frame; otherwise the proxy is reset. With a command it advances
	/// the proxy speed, runs the unit-target branch or the point branch, checks arrival, then burns
	/// fuel and updates stance.
	/// </summary>
	protected void UpdateMovement()
	{
		if (currentCommand == null) {
			bool doMove = true;
			
			UpdateNonMovement();
			
			if (!IsTransitioningStance() && IsFunctional()) {
				profileProcessPassiveDriverFrame.Begin();
				// When the post-processor handles a passive frame, the locomotor executes it and
				// the proxy is not reset.
				if (postProcessor.ProcessPassiveDriverFrame(this))
				{
					locomotor.ExecuteMovement(this, true);
					doMove = false;
				}
				profileProcessPassiveDriverFrame.End();
			}

			if (doMove) {
				ResetProxy();
				UpdateStanceTransition();
			}
			
			return;
		}
		
		// A really, REALLY bad thing, but there is no other was I can think of : (
		PreUpdateMovement();

		// consider dropping command
		if (!IsFunctional() || !HasDriverForCommand(currentCommand.command.commandType) || AbortCommand(currentCommand.command.commandType)) {
			// An unfit unit keeps its momentum: the command is flagged to drop and the proxy
			// switches to StopWithInretia instead of braking.
			StopWithInertia();
		}
		
		// Refreshes the target point from the target unit before ranges and speed are worked out.
		currentCommand.Update(this);
		// One 0.05 s step; the returned path length becomes this tick's step range for
		// MoveTowards.
		float pathLength = UpdateProxySpeed(arriveSpeedThreshold);
		
		// special case
		if (unit.IsAirborneNavalAircraft()) {
			// Marking these aircraft as moving keeps MoveTowards and the locomotor running for
			// them every tick.
			syncState.isMoving = true;
		}

		// Unit-target or range-interval branch. It chooses three distances: fightRange (chase when
		// farther), stopRange (passed to MoveTowards as the approach range) and tolerance (back
		// off when nearer). It then adjusts them by command type.
		if (currentCommand.command.IncludesUnitTarget() || currentCommand.command.IsRangeInterval()) {
			ServerUnit targetUnit = currentCommand.command.targetUnit;
			
			// A vanished target ends a unit-target command: a valid, different main command
			// resumes, otherwise the driver goes idle.
			if (targetUnit == null && !currentCommand.command.IsRangeInterval()) {
				InvalidateCurrentCommand();
				return;
			}
			
			bool follow = currentCommand.command.IsFollowType();
			bool load = currentCommand.command.IsLoadType();
			bool towingRequest = currentCommand.command.IsTowRequestType();
			bool keepingInRange = currentCommand.command.IsKeepingInRange();
			
			Vector3 targetPoint = currentCommand.command.targetPoint;
			Angle targetAlignment = new Angle();
			
			bool visibility = targetUnit == null || targetUnit.IsVisible(unit.state.player);
			
			// Tolerance is the unit's minimum range (the approach minimum if the target is in a
			// building) plus 0.5 m. A visible target uses the fighting ranges; an unseen one uses
			// tolerance as the stop range and the approach distance as the fight range.
			float tolerance = (targetUnit != null && targetUnit.IsInBuilding() ? unit.GetApproachMinRange() : unit.GetMinRange()) + arriveDistance;
			
			// Stop Range
			float stopRange = visibility ? unit.GetFightingRange() : tolerance;
			// Fight Range
			float targetApproachbleDist = targetUnit != null && targetUnit.IsInBuilding() ? unit.GetApproachFightingRange() : unit.GetMinFightingRange();
			float fightRange = visibility ? unit.GetMaxRange() : targetApproachbleDist;
			
			if (towingRequest) {
				// Tow requests close to the hitch distance and back off when more than 1 m inside
				// it; a 6 m hitch range chases beyond 6 m and backs off inside 5 m.
				fightRange = GetTowingApproachRange(this, currentCommand.command.targetUnit);
				stopRange = fightRange;
				targetApproachbleDist = stopRange;
				tolerance = fightRange - 1f;
				AutoRequestReverse();
				
			} else if (follow) {
				// Follow uses the command range, or the two avoid ranges added, and stops at 70%
				// or 50% of it; a 20 m command range chases past 20 m and stops at 14 m.
				fightRange = currentCommand.command.range > 0f ? currentCommand.command.range : unit.prototype.avoidMinRange + targetUnit.prototype.avoidMinRange;
				stopRange = currentCommand.command.range > 0f ? fightRange * 0.7f : fightRange * 0.5f;
				targetApproachbleDist = stopRange;
				tolerance = 0f;
			} else if (load) {
				// Loading closes to 3 m and stops at 2.25 m.
				fightRange = 3f;
				stopRange = fightRange * 0.75f;
				targetApproachbleDist = stopRange;
				tolerance = 0f;
			} else if (keepingInRange) {
				// Keeping in range stops at the range minus the arrival tolerance; 50 m with a 5 m
				// tolerance stops at 45 m.
				fightRange = currentCommand.command.range;
				stopRange = fightRange - currentCommand.command.arrivalTolerance;
				targetApproachbleDist = stopRange;
				tolerance = 0f;
				AutoRequestReverse();
			}
		
			Vec2 disp = targetPoint - unit.ServerPosition;
			float distance = disp.magnitude;
			bool withinTolerance = distance < tolerance;
			
			// No movement, a stationary unit or a self target turns off chasing and backing off:
			// fightRange becomes unreachable and tolerance negative. Aircraft get a zero stop
			// range instead.
			if (!currentCommand.command.IncludesMovement() || IsIndependentlyStationary() || targetUnit == unit) {
				stopRange = -1f;
				fightRange = float.MaxValue;
				tolerance = -1f;
			} else if (!CanProxyDecelerate()) {
				stopRange = 0f;
			}

			bool shouldChase = distance > fightRange;
			bool shouldFlyBack = distance < tolerance;
			
			// A reverse request is only honoured while moving; the alignment and back-off steps
			// below may also set it.
			bool reverseRequest = syncState.isMoving && currentState.reverseRequest;
			bool rotationApproach = false;
			
			// Being too close to an airborne naval aircraft starts a fly-by, keeping the current
			// yaw as its heading when the fly-by begins.
			if (shouldFlyBack && targetUnit != null && targetUnit.IsAirborneNavalAircraft()) {
				if (!currentState.flyBy) {
					currentState.flyByHeading = unit.ServerYaw;
				}
				currentState.flyBy = true;
			}

			bool alignmentChecked = false;
			// Alignment applies only when standing still (always for tow requests) and neither
			// chasing nor backing off. Being out of alignment starts a rotation approach: within
			// tolerance the unit reverses if it can, otherwise dropMovement turns off the chase
			// and back-off ranges.
			if (!syncState.isMoving || towingRequest) {
				if (!shouldChase && !shouldFlyBack && currentCommand.command.IncludesAlignment() && !Utils.HasFlag(currentCommand.command.flags, CommandFlags.SkipAlignmentCheck)) {
					if (currentCommand.command.IsForcedDirection()) {
						targetAlignment = Angle.FromDegrees(currentCommand.command.direction);
					} else {
						// Tow requests face the commanded direction; other commands face the
						// target point.
						targetAlignment = towingRequest ? Angle.FromDegrees(currentCommand.command.direction) : Angle.FromDir(currentCommand.command.targetPoint - unit.ServerPosition);
					}
					
					float rotationDistance = Angle.Abs(targetAlignment - unit.ServerYaw).degrees;
					
					if (rotationDistance > currentCommand.command.alignmentTolerance * 0.5f) {
						rotationApproach = true;
						if (withinTolerance) {
							reverseRequest = CanReverse();
						} else {
							currentCommand.dropMovement = true;
						}
					}
					// already aligned, use the distance approach
					alignmentChecked = true;
				}
			}
			
			// align if needed
			if (!alignmentChecked && currentState.flyBy) {
				bool preciseApproach = shouldChase;
				
				// airborne naval cannot hover, never omit forward political movement
				if (!preciseApproach && unit.IsAirborneNavalAircraft()) {
					Vec2 displacement = currentCommand.command.targetPoint - unit.ServerPosition;
					float dot = Vec2.Dot(unit.ServerYaw.ToDir(), displacement);
					
					if (dot < 0f && distance > targetApproachbleDist) {
						preciseApproach = true;
					}
				}
				
				if (preciseApproach) {
					currentState.flyBy = false;
				} else {
					targetAlignment = unit.IsAirborneNavalAircraft() ? currentState.flyByHeading : unit.ServerYaw;
					
					targetPoint = (Vec2)targetPoint + targetAlignment.ToDir() * (unit.GetTargetingRange() - TurnRadius);
				}
			}
			
			// fly back
			if (shouldFlyBack || currentState.invertCommand) {
				// Backing off, for decelerating units only: the aim moves away from the target by
				// the shortfall. At 3 m from a target with an 8 m approach distance, the point is
				// 5 m from the unit on the side away from the target. If the target lies within 90
				// degrees of the yaw, reverse is requested when possible.
				if (CanProxyDecelerate()) {
					
					Vec2 direction = (currentCommand.command.targetPoint - unit.ServerPosition).normalized;
					targetPoint = (Vec2)unit.ServerPosition - direction * (targetApproachbleDist - distance);
					stopRange = 0f;

					if (Angle.Abs(Angle.FromDir(direction) - unit.ServerYaw).degrees < 90f) {
						reverseRequest = CanReverse();
					}
					
					// apply after all inversions are prohibited (no CanProxyDecelerate)
					currentState.invertCommand = !shouldChase;
				}
			}
			// Only a new reverse is requested; an existing request stays as it is.
			if (reverseRequest && !currentState.reverseRequest) {
				RequestReverse();
			}

			// A unit standing still is restarted when it must chase, back off or rotate; a moving
			// unit keeps receiving MoveTowards.
			bool forceRestart = !syncState.isMoving && (shouldChase || shouldFlyBack || rotationApproach);
			
			bool isInstantCommand = currentCommand.command.IsInstantCommand();

			// standard follow vs. fleeing target code
			if (shouldChase || shouldFlyBack) {
				currentCommand.dropMovement = false;
			}

			// Dropped movement neutralises all three ranges, the same as for commands without
			// movement.
			if (currentCommand.dropMovement) {
				stopRange = -1f;
				fightRange = float.MaxValue;
				tolerance = -1f;
			}
			
			// Instant commands skip steering and are treated as arrived below.
			if (!isInstantCommand) {
				if (syncState.isMoving || forceRestart) {
					MoveTowards(targetPoint, targetAlignment, pathLength, stopRange, forceRestart);
				}
			}
		
			// Post-processing and locomotion only run while the unit is moving.
			if (syncState.isMoving) {
				postProcessor.ProcessDriverFrame(this);
				locomotor.ExecuteMovement(this, false);
			}


			// arrival
			ArrivalResult state = ArrivalResult.EnRoute;
			// The command ends on proxy arrival unless a stance change is under way. It also ends
			// at once for instant commands, for loading when within fight range, and for tow
			// requests when in range, aligned and not backing off.
			if ((syncState.isMoving && HasArrived(out state) && !IsTransitioningStance())
				|| isInstantCommand
				|| (load && !shouldChase)
				|| (towingRequest && !shouldChase && !rotationApproach && !shouldFlyBack))
			{
				// Decelerating units finish here. Load commands report reaching the target and
				// stop on success. A tow request that is still the unit's command sends the target
				// a reply and attaches it as trailer when hitching is possible. Aircraft instead
				// start a fly-by past the point.
				if (CanProxyDecelerate()) {
					OnArrived();
					
					bool success = state != ArrivalResult.Failed && IsFunctional();
					
					if (currentCommand.command.IsLoadType()) {
						if (success) {
							unit.OnReachTarget();
							unit.CompleteCommand();
							Stop();
						} else {
							unit.CompleteCommand();
						}
					} else if (currentCommand.command.IsTowRequestType() && unit.currentCommand.commandType == currentCommand.command.commandType) {
						bool coldTowing = currentCommand.command.commandType == UnitCommandType.RequestTow && ServerUnit.CheckTowing(unit, currentCommand.command.targetUnit);
						bool coldRescueTowing = currentCommand.command.commandType == UnitCommandType.RequestRescueTow && ServerUnit.CheckRescueTowing(unit, currentCommand.command.targetUnit);
						
						// On a hitch the target gets the matching tow or rescue-tow reply and
						// becomes this unit's trailer; the unit's command is completed either way.
						if (success && currentCommand.command.targetUnit.IsAlive() && coldTowing || coldRescueTowing) {
							UnitCommandType commandToSend = coldRescueTowing ? UnitCommandType.RequestRescueTowReply : UnitCommandType.RequestTowReply;
							currentCommand.command.targetUnit.ExecuteCommand(new UnitCommand(commandToSend, unit), true);
							unit.SetTrailer(currentCommand.command.targetUnit);
						}
						unit.CompleteCommand();
					}
					
					// this might happen if OnArrived Delegate was called
					if (currentCommand != null && currentCommand.drop) {
						SetCurrentCommand(null, CommandComparisonResult.CompleteChange);
					}
					
				// ignore target point, since we can't decelerate at instant speed
				} else {
					if (!currentState.flyBy) {
						currentState.flyByHeading = unit.ServerYaw;
					}
					currentState.flyBy = true;
				}
			}

				
		} else {
			// Point branch: clears inversion, may request an automatic reverse, and steers toward
			// the command point, or holds the unit's position for commands without movement.
			// Engineering commands face the target point and alignment commands face the command
			// direction; UseRangeForArrive passes the command range as the approach range.
			currentState.invertCommand = false;
			AutoRequestReverse();

			Vector3 targetPoint = currentCommand.command.targetPoint;
			Angle targetAlignment = new Angle();

			if (!currentCommand.command.IncludesMovement()) {
				targetPoint = unit.ServerPosition;
			}

			if (currentCommand.command.IsEngineeringCommand()) {
				targetAlignment = Angle.FromDir(currentCommand.command.targetPoint - unit.ServerPosition);
			} else if (currentCommand.command.IncludesAlignment()) {
				targetAlignment = Angle.FromDegrees(currentCommand.command.direction);
			}

			MoveTowards(targetPoint, targetAlignment, pathLength, Utils.HasFlag(currentCommand.command.flags, CommandFlags.UseRangeForArrive) ? currentCommand.command.range : 0f, false);
			if (syncState.isMoving) {
				postProcessor.ProcessDriverFrame(this);
				locomotor.ExecuteMovement(this, false);
				// no master-slave alignment when idle
			}
			
			ArrivalResult state;
			// Engineering commands arrive without completing the unit's command, because
			// PostArrival gets false.
			if (HasArrived(out state) && !IsTransitioningStance()) {
				PostArrival(!currentCommand.command.IsEngineeringCommand());
			}
		}
		if (currentCommand != null) {
			// Marks the command as seen, which stops AutoRequestReverse and the untow request
			// message from repeating.
			currentCommand.processed = true;
		}
		
		// FUEL
		if (unit.prototype.fuel > 0 && !unit.IsBeingRescueTowed()) {
			if (syncState.movementSpeed > 0f || syncState.turningSpeed > 0f) {
				if (unit.state.resources.supply.fuel > 0f) {
					unit.state.resources.supply.fuel -= DamageSystemPrototype.instance.fuelConsumption * unit.prototype.fuel / unit.prototype.supply.fuel;
					if (unit.state.resources.supply.fuel < 0f) {
						unit.state.resources.supply.fuel = 0f;
					}
				} else if (unit.state.resources.fuel > 0f) {
					unit.state.resources.fuel -= DamageSystemPrototype.instance.fuelConsumption;
					if (MonoBehaviourSingleton<MissionHelper>.instance.IsServerEventActive(TutorialServerEventType.FuelLow) && unit.IsOutOfFuel(GameParams.UnitParams.lowFuelIndicator)) {
						MonoBehaviourSingleton<Mission>.instance.TutorialServerEvent(TutorialServerEventType.FuelLow, unit);
					}
					if (unit.state.resources.fuel < 0f) {
						unit.state.resources.fuel = 0f;
					}
				}
			}
		}
		
		// Stance is handled last, so it sees this tick's arrival and moving state.
		UpdateStanceTransition();
		UpdateStance();
	}

	/// <summary>
	/// Seconds left of broken stealth; movement commands refill it to 5, and BreaksVehicleStealth
	/// reads it.
	/// </summary>
	private float hideTimeout;

	/// <summary>
	/// Suggests reversing when the target is behind a unit that can reverse: more than 90 degrees
	/// off the yaw, or 120 under StrictConditionalReverse. The target must then be within 15 m;
	/// with an alignment this becomes 30 m when the final facing is under 75 degrees off the yaw,
	/// and never when over 120. An existing reverse request gives false. It reads currentCommand's
	/// reverse mode, so a current command is required.
	/// </summary>
	internal bool ShouldAutoReverse(UnitCommand unitCommand)
	{
		if(CanReverse() )
		{
			Vec2 disp = unitCommand.targetPoint - unit.ServerPosition;
			Vec2 dir = disp.normalized;
			
			float dirOffsetLimit = currentCommand.command.reverseMode == ReverseMode.StrictConditionalReverse ? 120f : 90f;
			
			if( Angle.Abs(Angle.FromDir(dir) - unit.ServerYaw).degrees > dirOffsetLimit )
			{
				float distanceToCheckBack = 15f;
				
				if(unitCommand.IncludesAlignment() )
				{
					float moveToAngleOffset = 0f;
					if(unitCommand.IsTowRequestType() && unitCommand.targetUnit != null) {
						Vec2 connection = unit.ServerPosition - currentCommand.command.targetUnit.ServerPosition;
						moveToAngleOffset = Angle.Abs(Angle.FromDir(connection) - unit.ServerYaw).degrees;
					} else {
						moveToAngleOffset = Angle.Abs(Angle.FromDegrees(unitCommand.direction) - unit.ServerYaw).degrees;
					}
					if( moveToAngleOffset < 75f )
						distanceToCheckBack = 30f;
					else
					if( moveToAngleOffset > 120f )
						distanceToCheckBack = 0f;
						
				}
				if( disp.magnitude < distanceToCheckBack && !currentState.reverseRequest )
					return true;
			}
		}
		return false;
	}
	
	internal void AutoRequestReverse()
	{
		// Reverses at most until the command is processed: ForceReverse always does,
		// ForceNoReverse never does, and other modes follow ShouldAutoReverse.
		if(!currentCommand.processed && CanReverse()) {
			if (currentCommand.command.reverseMode == ReverseMode.ForceReverse || (currentCommand.command.reverseMode != ReverseMode.ForceNoReverse && ShouldAutoReverse(currentCommand.command))) {
				RequestReverse();
			}
		}
	}

	/// <summary>
	/// Bit flags from CompareCommands; CompleteChange is Changed|TypeChanged. Any result containing
	/// Changed resets proxy state and marks willMove in RequestMove and RequestDetour.
	/// </summary>
	[Flags]
	protected enum CommandComparisonResult
	{
		Equal			= 0,		// no new/abort command, same targetPoint, one-time command equal
		Changed			= 1,		// different point or target, one-time command different
		TypeChanged		= 2,		// e.g. attacking vs moving
		TypesRelated	= 4,		// attacking unit vs attacking ground
		
		CompleteChange	= 3,		// bit mask
	};
	#endregion

	internal bool IsTransitioningStance()
	{
		return stanceTransitionCommand != null;
	}
	
	private void UpdateStance()
	{
		// A lying infantry unit whose base stance is different stands up while moving under a
		// movement or unit-target command when its target is more than 45 m away, or at any
		// distance while banzai charging.
		if (syncState.isMoving) {
			// if moving
			if (unit.prototype.type == UnitType.Infantry) {
				if (unit.state.stance != unit.state.baseStance && unit.state.stance == UnitState.Stance.Lying) {
					if (UnitCommand.IsMovementType(currentCommand.command.commandType) || currentCommand.command.IncludesUnitTarget() || unit.IsBanzaiCharge()) {
						Vector3 targetPoint = currentCommand.command.targetPoint;
						if (currentCommand.command.targetUnit != null) {
							 targetPoint = currentCommand.command.targetUnit.ServerPosition;
						}
						float distance = (unit.ServerPosition - targetPoint).magnitude;
						
						if (distance > 45f || unit.IsBanzaiCharge()) {
							unit.ExecuteCommand(new UnitCommand(UnitCommandType.SetStand), true);
						}
					}
				}
			}
		}
	}
	
	protected void UpdateStanceTransition()
	{
		// Runs a queued stance command only after any current command has arrived. The first tick
		// applies it and starts the counter: 1 s for lay or stand, 2.5 s for a weapon change,
		// whose start delegate is called. Later ticks count down by 0.05; at zero the saved brake
		// state is restored, the command cleared, an idle driver posts arrival and the unit
		// completes the command. A 1 s counter runs out after about 20 ticks.
		if (!IsTransitioningStance()) {
			unit.state.isKneeling = unit.IsKneeling();
			return;
		}
		
		if (currentCommand != null) {
			ArrivalResult state;
			if (!HasArrived(out state)) {
				return;
			}
		}

		if (stanceTransitionCounter == 0f) {
			switch (stanceTransitionCommand.commandType) {
			case UnitCommandType.SetLay:
				stanceTransitionCounter = 1f;
				unit.state.stance = UnitState.Stance.Lying;
				break;
			case UnitCommandType.SetStand:
				stanceTransitionCounter = 1f;
				unit.state.stance = UnitState.Stance.Standing;
				break;
			case UnitCommandType.ChangeWeapon:
				stanceTransitionCounter = 2.5f;
				if (stanceTransitionCommand.ProcessStartDelegate != null) {
					stanceTransitionCommand.ProcessStartDelegate(unit, stanceTransitionCommand);
				}
				break;
			default:
				break;
			}
		} else {
			stanceTransitionCounter -= arriveSpeedThreshold;
			if (stanceTransitionCounter <= 0f) {
				CancelBrake();
				stanceTransitionCommand = null;
				stanceTransitionCounter = 0f;
				if (!IsBusy()) {
					PostArrival(false);
				}
				unit.CompleteCommand();
			}
		}
		
		unit.state.isKneeling = unit.IsKneeling();
	}

	#region Commands and transitions
	protected virtual void OnCommandChanged(CommandComparisonResult comparison)
	{
		// Clears per-command proxy state (brake, arrival, give-up, inversion, fly-by, reverse) for
		// the new command; with no current command it does nothing.
		if (currentCommand != null) {
			SetProxyBrake(false);
			SetProxyArriving(ArrivalState.FreeMoving);
			
			currentState.giveUp = false;
			currentState.invertCommand = false;
			currentState.flyBy = false;
			
			currentState.reverseRequest = false;
		}
	}
	
	protected virtual void OnCommandProcessed()
	{
		FlushProxy(currentState.reverseRequest);
	}
	
	protected virtual void SetProxyArriving(ArrivalState arrive)
	{
		currentState.proxyArriving = arrive;
	}
		
	protected virtual void SetProxyBrake(bool brake)
	{
		currentState.brake = brake;
	}
	
	protected void Brake()
	{
		// Saves the brake and arrival mode so CancelBrake can restore them, then brakes to Stop. A
		// second call before CancelBrake saves the braking state itself.
		currentState.brakeBackup = currentState.brake;
		currentState.proxyArrivingBackup = currentState.proxyArriving;

		SetProxyBrake(true);
		SetProxyArriving(ArrivalState.Stop);
	}

	protected void CancelBrake()
	{
		SetProxyBrake(currentState.brakeBackup);
		SetProxyArriving(currentState.proxyArrivingBackup);
	}
	
	protected void Stop()
	{
		// Drops the main command and brakes. A moving unit finishes through the drop flag once
		// arrival is detected; a unit standing still posts arrival at once without completing the
		// unit's command.
		mainCommand = null;
		SetProxyBrake(true);
		SetProxyArriving(ArrivalState.Stop);

		if (currentCommand != null) {
			if (syncState.isMoving) {
				currentCommand.drop = true; //stops on Update()
			} else {
				PostArrival(false);
			}
		}
	}
	protected void InstantStop()
	{
		// Same as Stop, but it always posts arrival now, which clears currentCommand and resets
		// the proxy.
		mainCommand = null;
		SetProxyBrake(true);
		SetProxyArriving(ArrivalState.Stop);
		if (currentCommand != null) {
			currentCommand.drop = true;
		}
		PostArrival(false);
	}
	
	protected void StopWithInertia()
	{
		// Drops the main command without braking, letting the proxy coast in StopWithInretia mode;
		// the current command is only flagged to drop.
		mainCommand = null;
		SetProxyBrake(false);
		SetProxyArriving(ArrivalState.StopWithInretia);
		if (currentCommand != null) {
			currentCommand.drop = true; //stops on Update()
		}
	}

	private bool FollowSplineCommandSynonims(UnitCommandType cmd1, UnitCommandType cmd2)
	{
		// FollowSpline and FollowUnitOnSpline count as the same type and as having the same
		// target.
		return (cmd1 == UnitCommandType.FollowSpline || cmd1 == UnitCommandType.FollowUnitOnSpline) && (cmd2 == UnitCommandType.FollowSpline || cmd2 == UnitCommandType.FollowUnitOnSpline);
	}

	private bool AreCommandsSimilar(UnitCommandType cmd1, UnitCommandType cmd2)
	{
		if (FollowSplineCommandSynonims(cmd1, cmd2)) {
			return true;
		}
		
		return cmd1 == cmd2;
	}
	
	private bool AreCommandsRelated(UnitCommandType cmd1, UnitCommandType cmd2)
	{
		// The plain and aligned variants of unit attack are related, and so are those of ground
		// attack.
		return (cmd1 == UnitCommandType.AttackUnit || cmd1 == UnitCommandType.AttackUnitAligned) && (cmd2 == UnitCommandType.AttackUnit || cmd2 == UnitCommandType.AttackUnitAligned)
			|| (cmd1 == UnitCommandType.AttackGround || cmd1 == UnitCommandType.AttackGroundAligned) && (cmd2 == UnitCommandType.AttackGround || cmd2 == UnitCommandType.AttackGroundAligned);
	}
	
	private bool AreCommandTargetsSimilar(UnitCommand cmd1, UnitCommand cmd2)
	{
		if (FollowSplineCommandSynonims(cmd1.commandType, cmd2.commandType)) {
			return true;
		}
		
		return cmd1.targetUnit == cmd2.targetUnit;
	}

	private CommandComparisonResult CompareCommands(DriverCommand dcmd, UnitCommand ucmd)
	{
		// A null current command gives CompleteChange. Otherwise TypeChanged (plus TypesRelated
		// for attack variants) marks a different type, and Changed marks a different target unit
		// or, with no target unit, a different point. AttackUnit to AttackUnitAligned on the same
		// unit gives TypeChanged|TypesRelated without Changed, so proxy state is not reset.
		if (dcmd == null) {
			return CommandComparisonResult.CompleteChange;
		}
		
		CommandComparisonResult result = CommandComparisonResult.Equal;
		if (!AreCommandsSimilar(dcmd.command.commandType, ucmd.commandType)) {
			result |= CommandComparisonResult.TypeChanged;
			if (AreCommandsRelated(dcmd.command.commandType, ucmd.commandType)) {
				result |= CommandComparisonResult.TypesRelated;
			}
		}
		
		if (!AreCommandTargetsSimilar(dcmd.command, ucmd)) {
			result |= CommandComparisonResult.Changed;
		} else if (dcmd.command.targetUnit == null && dcmd.command.targetPoint != ucmd.targetPoint) {
			result |= CommandComparisonResult.Changed;
		}

		return result;
	}

	internal enum MoveRequestResult
	{
		None = 0,
		Acknowledged,
		Rejected,
		Completed
	}

	private bool CanAcceptCommandOfType(UnitCommandType cmd)
	{
		// A towed or rescue-towed unit accepts only its own untow. A unit needing rescue accepts
		// only tow-family commands, and a fortified one only RequestTow, Tow and UnTow.
		if (unit.HasMasterUnit()) {
			if (unit.IsBeingRescueTowed()) {
				return cmd == UnitCommandType.RescueUnTow;
			} else {
				if (unit.IsBeingTowed()) {
					return cmd == UnitCommandType.UnTow;
				}
			}
		}
		
		if (NeedsRescue()) {
			return cmd == UnitCommandType.RequestRescueTow
				|| cmd == UnitCommandType.RescueTow
				|| cmd == UnitCommandType.RescueUnTow
				|| cmd == UnitCommandType.RequestTow
				|| cmd == UnitCommandType.Tow
				|| cmd == UnitCommandType.UnTow;
		}
		
		if (unit.state.isFortified || unit.state.fortifiedState != 0f || unit.state.isFortifiedBunker) {
			return cmd == UnitCommandType.RequestTow
				|| cmd == UnitCommandType.Tow
				|| cmd == UnitCommandType.UnTow;
		}

		return true;
	}
	
	private bool CanAcceptCommands()
	{
		return !IsTransitioningStance();
	}

	internal bool IsIndependentlyStationary()
	{
		// Units with towing mode None are stationary with damaged tracks or while immersed;
		// towable units are stationary when of heavy class or in turn-only mode.
		if (unit.prototype.towingMode == TowingMode.None) {
			return unit.state.trackDamaged || unit.state.sinkState == UnitState.SinkState.Immerse;
		} else {
			return unit.prototype.towingClass == TowingClass.Heavy || prototype.mode == MovementMode.TurnOnly;
		}
	}
	
	/// <summary>
	/// Rewrites the command in place. A stationary unit turns toward the point, or away from it for
	/// back moves, with a 5 degree tolerance instead of moving. A unit with a unit to face gets a
	/// forced direction toward that unit, and plain attacks are promoted to their aligned variants.
	/// </summary>
	private void PreprocessCommand(UnitCommand command)
	{
		   if (IsIndependentlyStationary()) {
				   switch(command.commandType) {
				   
				   case UnitCommandType.MoveToPoint:
						   command.commandType = UnitCommandType.TurnToDirInPlace;
						   command.direction = Angle.FromDir(command.targetPoint - unit.ServerPosition).degrees;
						   command.alignmentTolerance = 5f;
						   break;
						   
						case UnitCommandType.BackMoveToPoint:
						   command.commandType = UnitCommandType.TurnToDirInPlace;
						   command.direction = Angle.FromDir(unit.ServerPosition - command.targetPoint).degrees;
						   command.alignmentTolerance = 5f;
						   break;

					   case UnitCommandType.MoveToPointWithDir:
					   case UnitCommandType.TurnToDir:
						   command.commandType = UnitCommandType.TurnToDirInPlace;
						   break;
					
					   case UnitCommandType.AttackMoveToPoint:
						   command.direction = Angle.FromDir(command.targetPoint - unit.ServerPosition).degrees;
						   command.commandType = UnitCommandType.AttackTurnToDirInPlace;
						   command.alignmentTolerance = 5f;
						   break;
						   
					   case UnitCommandType.AttackMoveToPointWithDir:
						   command.commandType = UnitCommandType.AttackTurnToDirInPlace;
						   break;
				   }
		   }
		   else if (unit.unitToFaceAgainst != null && !command.IsIgnoringForcedDirection()) {
			   switch(command.commandType) {
				   case UnitCommandType.MoveToPoint:
					   case UnitCommandType.MoveToPointWithDir:
				   	   case UnitCommandType.TurnToDir:
					   case UnitCommandType.TurnToDirInPlace:
					   
				   	   case UnitCommandType.AttackMoveToPoint:
				   	   case UnitCommandType.AttackMoveToPointWithDir:
					   case UnitCommandType.AttackMoveOnPath:
				   	   case UnitCommandType.AttackTurnToDirInPlace:
					   
					   case UnitCommandType.AttackUnit:
					   case UnitCommandType.AttackUnitAligned:
					   case UnitCommandType.AttackUnitAlignOnly:
					   
				   	   case UnitCommandType.AttackGround:
					   case UnitCommandType.AttackGroundAligned:
					   case UnitCommandType.AttackGroundAlignOnly:
				   			if (command.commandType == UnitCommandType.AttackUnit) {
									command.commandType = UnitCommandType.AttackUnitAligned;
					   		} else if (command.commandType == UnitCommandType.AttackGround) {
									command.commandType = UnitCommandType.AttackGroundAligned;
					   		}
					   		
					   		command.flags |= CommandFlags.ForcedDirection;
					   		command.direction = Angle.FromDir(unit.unitToFaceAgainst.ServerPosition - unit.ServerPosition).degrees;
					   		break;
			   }
		   }
	}

	protected void MarkUnitToBlockmap(ServerUnit unit)
	{
		// Stationary vehicles are neither marked nor unmarked, so each mark is matched by its
		// unmark.
		if (unit.IsStationaryVehicle()) {
			return;
		}
		TerrainManager.Instance.surfaceMap.blockMap.MarkBlockmap(unit.ServerPosition, unit.prototype.unitSize, BlockMap.EBlockFlag.Dynamic);
	}

	protected void UnMarkUnitFromBlockmap(ServerUnit unit)
	{
		if (unit.IsStationaryVehicle()) {
			return;
		}
		TerrainManager.Instance.surfaceMap.blockMap.UnmarkBlockmap(unit.ServerPosition, unit.prototype.unitSize, BlockMap.EBlockFlag.Dynamic);
	}

	/// <summary>
	/// Finds the nearest free spot from a point. Nearby units that are not skipped for evasion and
	/// not dynamic are marked as blockers, the search runs, and then exactly those units are
	/// unmarked. The result is aligned to the ground.
	/// </summary>
	protected Vector3 GetNearestValidPosition(ServerUnit unit, Vec2 from, BlockMap.EBlockFlag blockOverride)
	{
		Vec2 unitPosition = unit.ServerPosition;
		List<ServerUnit> ignored = new List<ServerUnit>();
		
		for (int i = 0, count = unit.proximity.proximityUnits.Count; i < count; ++i) {
			ServerUnit over = unit.proximity.proximityUnits[i];
			
			if (IgnoreEvasion(over, unit.ServerPosition)) {
				continue;
			}
			if (over.currentDriver != null && over.currentDriver.IsDynamic()) {
				continue;
			}
			
			ignored.Add(over);
			MarkUnitToBlockmap(over);
		}
		
		unitPosition = BlockMap.FindNearestValidPoint(from, unit.prototype.unitSize, Path.GetMovementFlags(unit, blockOverride), TerrainManager.Instance.surfaceMap.blockMap);
		
		for (int i = 0, count = ignored.Count; i < count; ++i) {
			ServerUnit over = ignored[i];
			UnMarkUnitFromBlockmap(over);
		}
		
		return TerrainManager.AlignToGround(unitPosition, 0f);
	}

	protected bool ValidatePosition(ServerUnit unit, Vec2 pos, BlockMap.EBlockFlag blockOverride)
	{
		return TerrainManager.Instance.surfaceMap.blockMap.IsBLockFree(pos, unit.prototype.unitSize, Path.GetMovementFlags(unit, blockOverride));
	}
	
	private void SetUnitToNearestValidPosition(ServerUnit unit)
	{
		unit.ServerPosition = GetNearestValidPosition(unit, unit.ServerPosition, BlockMap.EBlockFlag.None);
	}

	/// <summary>
	/// Entry point for main commands. After the type check and preprocessing, stop-like commands
	/// act at once, untow detaches and returns Completed, and stance changes become a detour after
	/// an instant stop. Any other command becomes both mainCommand and currentCommand, keeping a
	/// shared group path and a matching spline.
	/// </summary>
	internal MoveRequestResult RequestMove(UnitCommand command, object requester, bool suppressVoiceOver = false, DriverCommand.CompletionDelegate directCompletion = null)
	{
		if (!CanAcceptCommandOfType(command.commandType)) {
			return MoveRequestResult.Rejected;
		}
		
		PreprocessCommand(command);
		
		switch (command.commandType) {
		case UnitCommandType.Stop:
			Stop();
			return MoveRequestResult.Acknowledged;
		case UnitCommandType.StopWithInertia:
			StopWithInertia();
			return MoveRequestResult.Acknowledged;
		
		case UnitCommandType.SetFortified:
			StopWithInertia();
			return MoveRequestResult.Acknowledged;
		case UnitCommandType.SetHiding:
			StopWithInertia();
			return MoveRequestResult.Acknowledged;

		case UnitCommandType.UnTow:
		case UnitCommandType.RescueUnTow:
			//infanty can only be trailers
			if (unit.HasMasterUnit()) {
				// A trailer stops, moves to the nearest free spot and is detached through its
				// master. A tractor stops its trailer with an internal Stop, moves the trailer to
				// a free spot and detaches it.
				InstantStop();
				SetUnitToNearestValidPosition(unit);
				if (unit.HasMasterUnit()) {
					// avoiding master death
					unit.state.masterUnit.SetTrailer(null);
				}
			} else if (unit.HasSlaveUnit()) {
				if (unit.state.slaveUnit.currentDriver != null) {
					unit.state.slaveUnit.currentDriver.InstantStop();
					UnitCommand cmd = new UnitCommand(UnitCommandType.Stop){
						flags = CommandFlags.Internal
					};
					unit.state.slaveUnit.ExecuteCommand(cmd, true);
				}
				SetUnitToNearestValidPosition(unit.state.slaveUnit);
				unit.SetTrailer(null);
			}
			
			return MoveRequestResult.Completed;
		}
		
		// The voice report for self-issued commands, other than attack-only and stance commands,
		// is sent before the checks below, so it also goes out for a command that is then
		// rejected.
		if (!suppressVoiceOver && requester.Equals(unit) && !command.IsAttackingOnly() && !command.IsStanceChanging()) {
			command.flags |= CommandFlags.SuppressVoice;
			unit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Movement, VoiceLibrary.ReportCause.DefaultDriver, VoiceLibrary.ReportChannel.Transmission, true));
		}
		
		// Non-functional units are still accepted while they need rescue.
		if (!IsFunctional() && !NeedsRescue() || !HasDriverForCommand(command.commandType) || !CanAcceptCommands()) {
			return MoveRequestResult.Rejected;
		}

		// process stance changes
		if (command.IsStanceChanging()) {
			if (!unit.CanAcceptStance(command.commandType)) {
				return MoveRequestResult.Rejected;
			}
			
			InstantStop();
			RequestDetour(command, this);
			return MoveRequestResult.Acknowledged;
		}

		// React to movement stuff here
		CommandComparisonResult cmdChanges = CompareCommands(currentCommand, command);

		mainCommand = new DriverCommand();
		mainCommand.driverDelegate = directCompletion;
		if (currentCommand != null && command.group != null && command.group.groupPath != null && command.group.groupPath == currentCommand.groupPath) {
			mainCommand.groupPath = currentCommand.groupPath;
		}
		mainCommand.command = command;
		mainCommand.requester = requester;
		if (currentCommand != null && currentCommand.command != null && mainCommand.command != null && FollowSplineCommandSynonims(mainCommand.command.commandType, currentCommand.command.commandType) && mainCommand.command.spline == currentCommand.explicitePath) {
			mainCommand.explicitePath = currentCommand.explicitePath;
		}
		SetCurrentCommand(mainCommand, cmdChanges);
		if (Utils.HasFlag(cmdChanges, CommandComparisonResult.Changed)) {
			OnCommandChanged(cmdChanges);

			PrepareToMove();
		}

		return MoveRequestResult.Acknowledged;
	}

	private void SetCurrentCommand(DriverCommand command, CommandComparisonResult changes)
	{
		// Swaps the current command and publishes isPatrolling. A new command inherits the old
		// dropMovement when the comparison is Equal or when Utils.HasFlag passes for
		// TypeChanged|TypesRelated.
		bool drop = currentCommand == null ? false : currentCommand.dropMovement;
		currentCommand = command;

		if (currentCommand != null && currentCommand.command != null) {
			unit.state.currentDriverState.isPatrolling = currentCommand.command.IsPatrollingCommand();
			if (changes == CommandComparisonResult.Equal || Utils.HasFlag(changes, CommandComparisonResult.TypeChanged | CommandComparisonResult.TypesRelated)) {
				currentCommand.dropMovement = drop;
			}
		} else {
			unit.state.currentDriverState.isPatrolling = false;
		}
	}

	public void RequestDetour(UnitCommand command, object requester)
    {
		// Temporary override, ignored while a stance transition runs. Stance changes go to
		// stanceTransitionCommand with a brake; anything else replaces currentCommand but leaves
		// mainCommand, so RevokeDetour can go back to it.
		if (!CanAcceptCommands() || !CanAcceptCommandOfType(command.commandType)) {
			return;
		}

		PreprocessCommand(command);
		
		// stance transitions go to another queue
		if (command.IsStanceChanging()) {
			if (!unit.CanAcceptStance(command.commandType)) {
				return;
			}
			stanceTransitionCommand = command;
			Brake();
			return;
		}

		// detour replaces everything
		CommandComparisonResult cmdChanges = CompareCommands(currentCommand, command);
		
		DriverCommand driverCommand = new DriverCommand();
		driverCommand.command = command;
		driverCommand.requester = requester;
		SetCurrentCommand(driverCommand, cmdChanges);
		if (Utils.HasFlag(cmdChanges, CommandComparisonResult.Changed)) {
			OnCommandChanged(cmdChanges);

			PrepareToMove();
		}
	}
	
	private void PrepareToMove()
	{
		// willMove makes IsDynamic true before the unit actually moves, so GetNearestValidPosition
		// no longer marks it as a blocker.
		if (currentCommand != null && currentCommand.command != null && currentCommand.command.IsMovementType()) {
			currentState.willMove = true;
		}
	}

	public void RevokeMoveDetour(object requester)
	{
		// only perform the valid command
		if (currentCommand != null && currentCommand.command != null && currentCommand.command.IncludesMovement()) {
			RevokeDetour(requester);
		}
	}

	public void RevokeDetour(object requester)
	{
		// check for a detour from that requester
		if (currentCommand != null && currentCommand.requester == requester) {
			SetCurrentCommand(mainCommand, CommandComparisonResult.CompleteChange);
			if (mainCommand != null && !mainCommand.completed) {
				SetProxyArriving(ArrivalState.FreeMoving);
				currentState.giveUp = false;
				mainCommand.explicitePath = null;
				mainCommand.groupPath = null;
				mainCommand.pathLost = true;
				mainCommand.pathReconnectIdx = 0;
			}
		}
	}

	public void UpdateDetour(object requester, CommandFlags flags)
	{
		// Replaces the flags of the requester's own current command only.
		if (currentCommand != null && currentCommand.command != null && currentCommand.requester == requester) {
			currentCommand.command.flags = flags;
		}
	}

	private void InvalidateCurrentCommand()
	{
		// Falls back to the main command only when it is valid and differs from the current one;
		// otherwise the driver goes idle.
		if (currentCommand != null && mainCommand != null && mainCommand.command.IsValid() && mainCommand.command != currentCommand.command) {
			SetCurrentCommand(mainCommand, CommandComparisonResult.CompleteChange);
		} else {
			SetCurrentCommand(null, CommandComparisonResult.CompleteChange);
		}
	}

	#endregion

	/// <summary>
	/// Command as tracked by the driver, with per-command movement and path state. RequestMove
	/// makes one object both mainCommand and currentCommand, while a detour replaces only
	/// currentCommand.
	/// </summary>
	internal class DriverCommand
	{
		internal delegate void CompletionDelegate(object requester);

		internal UnitCommand command;
		internal object requester;
		internal bool initialized;
		internal bool processed;
		internal bool completed;
		internal bool drop;		// stop on the next update
		/// <summary>
		/// Turns off the chase and back-off ranges in UpdateMovement until a chase or back-off need
		/// clears it again.
		/// </summary>
		internal bool dropMovement;
		
		// group speed control
		internal bool pathLost;
		internal int pathReconnectIdx;

		// Group path control
		internal bool entryProcessed;
		internal Vec2 entryPoint;
		
		// Spline path control
		internal float phase = 0f;
		internal float targetPhase = 1f;
		internal SplineData explicitePath;
		
		internal List<Vec2> groupPath;
		
		internal bool ignoreGroupPath;		// for one command to be ignored after passed the singled out points
		internal bool ignoreGroupPathProcessed;
		
		internal DriverCommand.CompletionDelegate driverDelegate;
		
		/// <summary>
		/// Tracks a target unit. The point is refreshed every update, or only once if the command
		/// is being dropped. It is then moved to an entrance when loading into buildings, depots or
		/// water vehicles, to an engineer spot for bridge attacks and engineering commands, or to a
		/// demolish point for obstacles, or shifted by the rotated offset when OffsetTarget is set.
		/// </summary>
		internal void Update(DriverBase ownerDriver)
		{
			if (command == null) {
				return;
			}
			if (command.targetUnit != null) {
				// the target point stays as it was once the command is being dropped
				if (!drop || !initialized) {
					command.targetPoint = command.targetUnit.ServerPosition;
					// new command for loading
					if (command.IsLoadType() && (command.targetUnit.IsBuilding() || command.targetUnit.IsSupplyDepot() || command.targetUnit.IsWaterVehicle())) {
						command.targetUnit.GetClosestEntrance(ownerDriver.unit, ownerDriver, out command.targetPoint, out command.intParam);
					// offset target point for bridge only for attacking
					} else if (command.IsAttacking() && command.targetUnit.IsBridge()) {
							command.targetPoint = command.targetUnit.GetClosestAccessibleBridgeEngineerPosition(ownerDriver.unit);
					} else if (command.IsEngineeringCommand()) {
						command.targetUnit.GetEngineerPosition(ownerDriver.unit, out command.targetPoint);
					} else if (command.IsAttacking() && command.targetUnit.IsObstacle()) {
						command.targetPoint = command.targetUnit.GetCloseDemolishPoint(ownerDriver.unit.ServerPosition);
					} else if (Utils.HasFlag(command.flags2, CommandFlags2.OffsetTarget)) {
						command.targetPoint += (Vector3)Vec2.Rotate(command.offset, command.targetUnit.ServerYaw.degrees);
					}
					initialized = true;
				}
			}
		}
		
		internal bool IsAnimatedMovement()
		{
			// Only FollowLine counts as animated movement.
			return command != null && command.commandType == UnitCommandType.FollowLine;
		}
	}

	internal virtual void ConsistencyLog(TextWriter tw) { }
	
	/// <summary>
	/// Snapshot of a proxy at one frame, linked to its neighbours, used by the prediction queries
	/// that subclasses provide.
	/// </summary>
	internal class ProxyInfo
	{
		protected Vec2 _position;
		
		internal Angle orientation;
		internal Vec2 auxPosition; // for pausing / unpausing

		internal float proxyAcceleration;
		internal float proxySpeed;
		internal Vec2 proxyVelocity;
		
		internal ArrivalState arriving;
		internal bool reverse;
		internal bool brake;
		internal bool wait;
		internal bool slave;

		internal bool restrictedMovement;
		
		internal int maneuverIndex;
		internal int maneuverID;
		internal float maneuverParam;
		
		internal ProxyInfo previous;
		internal ProxyInfo next;

		internal int frameId = -1;
		
		internal Vec2 position
		{
			get { return _position; }
			// Setting the position derives the velocity from the step over the 0.05 tick; a 0.2 m
			// step gives 4 per second along the step.
			set {
				Vec2 disp = value - _position;
				proxyVelocity = disp / arriveSpeedThreshold;
				_position = value;
			}
		}

		/// <summary>
		/// Passes through the position setter and then zeroes the velocity, so the jump leaves no
		/// velocity behind; slave is kept when keepSlave is set.
		/// </summary>
		internal void Reset(int frame, Vec2 serverPos, Vec2 auxPos, Angle serverDir, bool keepSlave)
		{
			frameId = frame;
			position = serverPos;
			auxPosition = auxPos;
			orientation = serverDir;
			
			proxySpeed = 0f;
			proxyAcceleration = 0f;
			proxyVelocity = Vec2.zero;
			arriving = ArrivalState.FreeMoving;
			reverse = false;
			brake = false;
			wait = false;
			if (!keepSlave) {
				slave = false;
			}
			restrictedMovement = false;
			
			maneuverIndex = 0;
			maneuverID = 0;
			maneuverParam = 0f;
		}
		
		internal void ResetManeuver()
		{
			maneuverIndex = 0;
			maneuverID = 0;
			maneuverParam = 0f;
		}
		
		/// <summary>
		/// Copies into the next frame (frameId + 1). It writes _position directly so that no
		/// velocity is derived, and sets the velocity to zero.
		/// </summary>
		internal void CopyFrom(ProxyInfo info)
		{
			frameId = info.frameId + 1;
			
			_position = info.position;
			auxPosition = info.auxPosition;
			orientation = info.orientation;
			
			proxySpeed = info.proxySpeed;
			proxyAcceleration = info.proxyAcceleration;
			proxyVelocity = Vec2.zero;
			
			arriving = info.arriving;
			reverse = info.reverse;
			brake = info.brake;
			wait = info.wait;
			slave = info.slave;
			
			maneuverIndex = info.maneuverIndex;
			maneuverID = info.maneuverID;
			maneuverParam = info.maneuverParam;
			
			restrictedMovement = info.restrictedMovement;
		}

		internal bool IsMoving()
		{
			// Moving when either the speed or the acceleration is positive.
			return proxySpeed > 0f || proxyAcceleration > 0f;
		}
	}

	/// <summary>
	/// Prediction and evasion hooks; the base driver returns none, -1 for the frame.
	/// </summary>
	internal virtual ProxyInfo GetPredictionInfo(int futureFrame)
	{
		return null;
	}
	
	internal virtual ServerUnit GetEvasionTarget(int atFrame)
	{
		return null;
	}
	
	internal virtual int GetEvasionFrame()
	{
		return -1;
	}

	internal virtual void RePredictFromCurrentCursor()
	{
	}
	
	// sprint skill
	internal float MoveSpeed {
		get { 
			// Prototype speed, plus the sprint bonus when the owner has Sprint for this subtype,
			// times KPH_TO_MPS.
			if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.Sprint, unit.prototype.subtype)) {
				return (prototype.moveSpeed + SkillSystemPrototype.instance.skillParams.sprintExtraMoveSpeed) * DriverProperties.KPH_TO_MPS;
			}
			return prototype.moveSpeed * DriverProperties.KPH_TO_MPS;
		}
	}
	
	// high quality fuel skill
	internal float Acceleration {
		get { 
			// Speed divided by the time to full speed. That time is scaled by the high quality
			// fuel multiplier for the skill or for elite ground vehicles. 10 m/s over 5 s gives 2;
			// a 0.5 multiplier gives 4.
			if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.HighQualityFuel, unit.prototype.subtype) ||
				(unit.IsGroundVehicle() && unit.state.elite)) {
				return MoveSpeed / (prototype.timeToFullSpeed * SkillSystemPrototype.instance.skillParams.highQualityFuelTimeToFullSpeedMultiplier);
			}
			return MoveSpeed / prototype.timeToFullSpeed;
		}
	}
	
	// high quality fuel skill
	internal float TurnRadius {
		get { 
			// Scaled by the high quality fuel multiplier only for the skill, not for elite units.
			if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.HighQualityFuel, unit.prototype.subtype)) {
				return prototype.turnRadius * SkillSystemPrototype.instance.skillParams.highQualityFuelTurnRadiusMultiplier;
			}
			return prototype.turnRadius;
		}
	}
	
	protected bool IgnoreAvoidanceClass(UnitPrototype driverPrototype, UnitType obstacle)
	{
		// Mines, smoke, buildings, trenches and bridges are never avoided, engineers avoid
		// nothing, and vehicles and armor ignore infantry. Otherwise a pair is ignored when
		// exactly one of the two is an aircraft.
		if (obstacle == UnitType.Mine || obstacle == UnitType.Smoke || obstacle == UnitType.Building || obstacle == UnitType.Trench || obstacle == UnitType.Bridge) {
			return true;
		}
		
		if (driverPrototype.subtype == Subtype.Engineer) {
			return true;
		}

		if (driverPrototype.type == UnitType.Vehicle || driverPrototype.type == UnitType.Armor) {
			if (obstacle == UnitType.Infantry) {
				return true;
			}
		}

		return driverPrototype.type == UnitType.Aircraft != (obstacle == UnitType.Aircraft);
	}
	
	protected ServerUnit GetBoardingTarget()
	{
		if (currentCommand != null && currentCommand.command != null && currentCommand.command.IsLoadType()) {
			return currentCommand.command.targetUnit;
		}
		
		return null;
	}
	
	protected bool IgnoreEvasion(ServerUnit other, Vec2 at)
	{
		// Evasion skips missing, self, destroyed, dead, suffering, owned, sizeless, ignored-class
		// or stationary units, the unit's own trailer and its command target. Two units boarding
		// the same target also skip each other once this unit is within 15 m of the target point.
		if (other == null || other == unit || other.isDestroyed || other.IsFunctionallyDead() || other.state.isSuffering || other.HasOwner() || other.prototype.unitSize == 0f || IgnoreAvoidanceClass(unit.prototype, other.GetUnitType()) || other.IsStationary()) {
			return true;
		}
		
		if (other == unit.state.slaveUnit) {
			return true;
		}
		
		if (currentCommand != null && currentCommand.command != null && currentCommand.command.targetUnit == other) {
			return true;
		}
		
		ServerUnit boardingUnit = GetBoardingTarget();
		if (boardingUnit != null) {
			DriverBase otherDriver = other.currentDriver;
			if (otherDriver != null && otherDriver.GetBoardingTarget() == boardingUnit) {
				Vec2 target = currentCommand.command.targetPoint;
				return (target - at).sqrMagnitude < boardingEvasionTurnOffThresholdSqr;
			}
		}
		
		return false;
	}
	
	/// <summary>
	/// Determines if the unit requests a change to being a vehicle with advanced stealth
	/// (broken on binocular use, reset buy scout, running, ghost ect.).
	/// </summary>
	/// <returns><c>true</c> if this instance should have stealth; otherwise, <c>false</c>.</returns>
	internal bool BreaksVehicleStealth()
	{
		// Stealth breaks while hideTimeout is above zero, which lasts up to 5 s after the last
		// tick with a movement command.
		return hideTimeout > 0f;
	}
	
	internal virtual bool CheckMovementFlags(MovementFlags flags)
	{
		return false;
	}
	
	internal void RequestElevation(float elevation, bool rush = false)
	{
		// Bottom and ceiling only limit when positive, and -1 passes through unclamped; with
		// bottom 50 and ceiling 300, a request of 500 becomes 300.
		float bottom = prototype.bottom > 0f ? prototype.bottom : float.MinValue;
		float ceiling = prototype.ceiling > 0f ? prototype.ceiling : float.MaxValue;
		if (elevation != -1f) {
			elevation = Mathf.Clamp(elevation, bottom, ceiling);
		}

		elevationRequest = elevation;
		elevationRush = rush;
		
		syncState.elevationRequest = elevation;
	}
	
	internal bool IsDynamic()
	{
		// Dynamic while moving, or about to move after a new movement command.
		return currentState.willMove || syncState.isMoving;
	}
	
	// true moving objeects regardless of velocity vectors, including forgotten driver paths
	internal bool IsInMotion()
	{
		// Reads the synced velocity, not the proxy speed.
		return syncState.velocity.sqrMagnitude > 0f;
	}
	
	internal virtual bool IsActivelyTowed()
	{
		return false;
	}
}
