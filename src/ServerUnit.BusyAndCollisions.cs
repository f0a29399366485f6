/*
 * Server-side unit logic for busy-progress timing, collision handling, and a few helpers: area and
 * line damage hits, unloading callbacks, returning to a carrier, sea-mine laying and queries for
 * nearby units. Each frame, AddCollision is called once per contact and keeps the strongest
 * warship contact and any brake registrations. ProcessCollisions must run after those calls,
 * because it raises the event, may stop movement, and then clears the stored contact.
 * UpdateBusyProgress moves state.busyProgress up or down each call, depending on the current
 * command and the warship weapon state. IslandDetector keeps the result of one bounded path search
 * so that later checks can reuse it.
 */
using Kite.Physics2D;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Kite;
using static Kite.Physics2D.Body;

public partial class ServerUnit
{
	/// <summary>
	/// Runs a radius-limited path search from a target position back to the owning unit and keeps
	/// the outcome in lastResult.
	/// </summary>
	internal class IslandDetector
	{
		private IslandDetectionResult lastResult;
		private float lastCheckLimitRadius;
		private ServerUnit unit;

		public IslandDetector(ServerUnit unit)
		{
			this.unit = unit;
		}

		public bool CheckIsOnIsland(Vec2 toPosition, float limitRadius, BlockMap.EBlockFlag overrideMask = BlockMap.EBlockFlag.None)
		{
			// The cached outcome is reused only when a result exists and lastCheckLimitRadius is
			// at least the requested radius.
			bool usePreviousResult = lastResult != IslandDetectionResult.None && lastCheckLimitRadius >= limitRadius;
			if (!usePreviousResult)
			{
				var path = new Path();
				path.FindPath(toPosition, (Vec2)unit.ServerPosition, unit.prototype.unitSize, -1, Path.GetMovementFlags(unit, overrideMask), Path.PathOptions.None, limitRadius);
				// Any non-default path result counts as OnIsland; a default result is stored as
				// NotOnIsland.
				lastResult = path.result != default(Path.PathResult) ? IslandDetectionResult.OnIsland : IslandDetectionResult.NotOnIsland;
			}

			if (lastResult == IslandDetectionResult.OnIsland)
			{
				Debug.Log("ISLAND DETECTED: " + unit.name);
			}
			return lastResult == IslandDetectionResult.OnIsland;
		}

		/// <summary>
		/// None means nothing is cached yet, which keeps it separate from a cached negative result.
		/// </summary>
		private enum IslandDetectionResult
		{
			None = 0,
			OnIsland = 1,
			NotOnIsland = 2
		}
	}

	private static Profiler.Section profileServerUpdateDrivers = new Profiler.Section("ServerUnit.ServerUpdateDrivers", Profiler.Frame.Server);
	private static Profiler.Section profileServerUpdateGunners = new Profiler.Section("ServerUnit.ServerUpdateGunners", Profiler.Frame.Server);
	private static Profiler.Section profileServerUpdateModel = new Profiler.Section("ServerModel.ServerUpdate", Profiler.Frame.Server);

	internal Vector3 GetLoadPosition()
	{
		// Uses the ramp's position when the model has a ramp, otherwise the unit's own position.
		Vector3 loadPosition = ServerPosition;
		if (serverModel.ramp != null)
		{
			loadPosition = serverModel.ramp.ramp.position;
		}
		return loadPosition;
	}

	// Unloading
	[Flags]
	internal enum SupplyNeed
	{
		None = 0,
		Ammo = 1 << 0,
		Fuel = 1 << 1,
		/// <summary>
		/// Both is Ammo | Fuel, that is 3, so a need can be tested bit by bit.
		/// </summary>
		Both = Ammo | Fuel
	}


	static readonly UnitCommand.UnitCommandDelegate aircraftCommandDelegate = new UnitCommand.UnitCommandDelegate(AircraftCommandDelegate);

	private void OpenDone(ServerUnit su, UnitCommand uc)
	{
		// Starts the cargo unload with UnloadDone as its completion callback.
		su.cargoManager.UnloadCargo(new UnitCommand.UnitCommandDelegate(this.UnloadDone));
	}

	private void UnloadDone(ServerUnit su, UnitCommand uc)
	{
		// Each callback decrements unloadCounter. The command completes only if it is still
		// DeployCargo, so a command that replaced it meanwhile is left untouched.
		unloadCounter--;
		if (unloadCounter <= 0 && currentCommand != null && currentCommand.commandType == UnitCommandType.DeployCargo)
		{
			CompleteCommand();
		}
	}

	private void EraseSelf()
	{
		// Walks down to the last slave, then climbs masterUnit links and destroys each unit on the
		// way, so every slave is destroyed before its master. The master link is read before
		// DestroyUnit is called.
		ServerUnit cur = this;
		while (cur.HasSlaveUnit())
		{
			cur = cur.state.slaveUnit;
		}
		while (cur != null)
		{
			var next = cur;
			cur = cur.state.masterUnit;
			next.DestroyUnit(false);
		}
	}

	internal void AreaInteract(int id, InteractionInfo info)
	{
		// Ignores dead units and any interaction other than Impact. lastInteractionID stops the
		// same interaction id from damaging this unit twice.
		if (state.hp <= 0f || info.interactionClass != PropInteractionClass.Impact)
		{
			return;
		}
		if (id == lastInteractionID)
		{
			return;
		}
		lastInteractionID = id;
		var p0 = info.position;
		var dist = float.MaxValue;
		serverModel.IntersectSphere(info.position, info.radius, out dist);
		if (dist < info.radius)
		{
			// Damage falls off linearly from full at the centre to the minimum at the edge. For
			// example, damage 100 and minimumAreaDamage 20 give a minimum of 20, and at half the
			// radius 20 + 80 * 0.5 = 60. The int cast then truncates the result.
			var minDamage = info.damage * 0.01f * DamageSystemPrototype.instance.minimumAreaDamage;
			float damage = minDamage + (info.damage - minDamage) * (1f - dist / info.radius);
			damageSystem.TakeDamage(info.attacker, p0, DamageSystem.DamageType.Hit, (int)damage, info.projectileType, info.direction, info.radius, info.specialDamageType, AmmoType.Bullet);
		}
	}

	internal bool IntersectLine(int id, Vector3 p1, Vector3 p2, out Vector3 hitPoint)
	{
		// Shares lastInteractionID with AreaInteract. A repeated id reports no hit and a zero hit
		// point.
		if (id == lastInteractionID)
		{
			hitPoint = Vector3.zero;
			return false;
		}
		lastInteractionID = id;
		return serverModel.IntersectLine(p1, p2, out hitPoint);
	}

	public void ResetBusiness()
	{
		// Leaves totalBusyTime unchanged, unlike SetToNonBusy, which also clears it and
		// deployingInProgress.
		state.isBusy = false;
		state.busyProgress = 0f;
	}

	public void SetToBusy(float busyProgress = 0, float totalBusyTime = 1)
	{
		state.isBusy = true;
		state.busyProgress = busyProgress;
		state.totalBusyTime = totalBusyTime;
	}

	public void SetToNonBusy()
	{
		state.isBusy = false;
		state.busyProgress = 0;
		state.totalBusyTime = 0;
		deployingInProgress = false;
	}

	/// <summary>
	/// Each call moves busyProgress by 0.05 / totalBusyTime. With totalBusyTime 2 that is 0.025 per
	/// call, so 40 calls take it from 1 to 0. currentCommand is dereferenced unless
	/// deployingInProgress is set.
	/// </summary>
	private void UpdateBusyProgress()
	{
		if (deployingInProgress || currentCommand.commandType == UnitCommandType.DigIn)
		{
			UpdateDeployingProgress();
		}
		else
		{
			if (currentCommand.commandType == UnitCommandType.UndeployHeavyGun)
			{
				// Undeploying needs crew aboard. Without crew, the command is replaced with Stop,
				// which also runs the old command's finalizer.
				if (0 < crewManager.units.Count)
				{
					UpdateUndeployHeavyGunBusyProgress();
					return;
				}
				else
				{
					SetCurrentCommand(new UnitCommand(UnitCommandType.Stop));
				}
				return;
			}
			if (prototype.type == UnitType.SatchelCharge)
			{
				// A satchel charge only counts down here; nothing in this method completes it.
				state.busyProgress -= 0.05f / state.totalBusyTime;
			}
			else
			{

				// Warship weapon cycle: Shooting counts up to 1, then switches to Reloading with a
				// fresh total time. Reloading counts down to 0 and then goes Idle. Manual flak is
				// reset when its shooting phase ends.
				if (state.warshipWeaponState == UnitState.WarshipWeaponState.Shooting)
				{
					state.busyProgress += 0.05f / state.totalBusyTime;
					if (state.busyProgress >= 1)
					{
						if (state.lastWarshipWeapon == UnitState.WarshipWeaponType.Flak)
						{
							ResetManualFlak(false);
						}
						SetToBusy(1, CalcTotalBusyTimeForWarshipNextShoot(state.lastWarshipWeapon));
						state.warshipWeaponState = UnitState.WarshipWeaponState.Reloading;
					}
				}
				else if (state.warshipWeaponState == UnitState.WarshipWeaponState.Reloading)
				{
					state.busyProgress -= 0.05f / state.totalBusyTime;
					if (state.busyProgress <= 0)
					{
						state.warshipWeaponState = UnitState.WarshipWeaponState.Idle;
					}
				}
				else if (aircraftType == AircraftType.EXTERNAL_AIR_SUPPORT_COUNT)
				{
					// This branch counts down and, at zero, completes the command before clearing
					// the busy state.
					state.busyProgress -= 0.05f / state.totalBusyTime;
					if (state.busyProgress <= 0)
					{
						CompleteCommand();
						ResetBusiness();
					}
				}
				else
				{
					// Every other case clears the busy state at once.
					ResetBusiness();
				}
			}
		}
	}

	/// <summary>
	/// Returns the larger of the last weapon type's reload time and the shortest remaining time to
	/// a next shot among non-Attacker handlers. For example, a reload of 4 with handlers at 1.5 and
	/// 3 remaining gives 4.
	/// </summary>
	float CalcTotalBusyTimeForWarshipNextShoot(UnitState.WarshipWeaponType type)
	{
		float reloadTimeForLastType = 0;
		// NavalDeployer takes its reload time from the primary gunner. Torpedo and Flak take it
		// from the first module that matches, which overrides this value.
		if (type == UnitState.WarshipWeaponType.NavalDeployer)
		{
			reloadTimeForLastType = primaryGunner.weaponInfo.reloadTime;
		}

		// modules check
		foreach (var module in moduleManager.modules)
		{
			if (module == null || module.primaryGunner == null)
			{
				continue;
			}
			// Reads projectiles[0], so a module gunner must have at least one projectile for the
			// torpedo check.
			if ((type == UnitState.WarshipWeaponType.Torpedo && module.primaryGunner.weaponInfo.projectiles[0].ammo == AmmoType.Torpedo)
				|| (type == UnitState.WarshipWeaponType.Flak && module.primaryGunner.weaponInfo.weaponType == WeaponType.ManualFlak))
			{
				reloadTimeForLastType = module.primaryGunner.ReloadTime;
				break;
			}
		}

		float minWeaponReloadTime = float.MaxValue;
		bool unitHasFittingWeapon = false;
		foreach (var wh in weaponHandlers)
		{
			// An exact type comparison, so only handlers whose runtime type is Attacker itself are
			// skipped.
			if (wh.GetType() == typeof(Attacker))
			{
				continue;
			}
			unitHasFittingWeapon = true;
			float remainingReloadTime = wh.nextShotTime - GameLogic.serverTime;
			if (remainingReloadTime < minWeaponReloadTime)
			{
				minWeaponReloadTime = remainingReloadTime;
			}
		}

		if (!unitHasFittingWeapon)
		{
			// With no counted handlers the type reload alone is used, which stays 0 when no type
			// matched.
			return reloadTimeForLastType;
		}

		return Mathf.Max(reloadTimeForLastType, minWeaponReloadTime);
	}

	private void UpdateDeployingProgress()
	{
		// Mirrors the primary weapon's pre-shot countdown. For example, 0.25 of the time remaining
		// gives a progress of 0.75. Deploying ends at 1.
		state.busyProgress = 1f - primaryGunner.serverWeapon.GetRemainingPreShotTimeFraction();
		if (state.busyProgress >= 1f)
		{
			deployingInProgress = false;
		}
	}

	private void UpdateUndeployHeavyGunBusyProgress()
	{
		state.busyProgress -= 0.05f / state.totalBusyTime;

		// The test is strictly below zero, so a value of exactly 0 needs one more step before the
		// undeploy happens.
		if (state.busyProgress < 0)
		{
			ResetBusiness();
			UndeployHeavyGun();
		}
	}

	void UndeployHeavyGun()
	{
		// set heavy gunner to resources
		ServerUnit gunner = crewManager.units[0];
		crewManager.UnloadAllUnit(null, UnitState.Stance.Standing);
		gunner.state.resources.heavyGun = state.resources.heavyGun;
		DestroyUnit(false);

		var deployer = TryGetDeployerWeapon();
		if (deployer != null && deployer is ServerHeavyGunDeployer)
		{
			((ServerHeavyGunDeployer)deployer).CurrentState = ServerHeavyGunDeployer.State.Undeployed;
		}
	}

	void SetCurrentCommand(UnitCommand command)
	{
		// The previous command's finalizer runs before the replacement is stored.
		FinalizeCurrentCommand();
		currentCommand = command;
	}

	void FinalizeCurrentCommand()
	{
		if (currentCommand != null && currentCommand.FinalizeDelegate != null)
		{
			currentCommand.FinalizeDelegate(this, currentCommand);
			// The delegate is cleared after it runs, so finalizing the same command again does
			// nothing.
			currentCommand.FinalizeDelegate = null;
		}
	}

	private void UpdateReturnToCarrier()
	{
		// With no live carrier, the unit heads for the level edge on its dominant axis. For
		// example, a position of (-300, 100) has |x| > |z| and x < 0, so the target is (minX, 0).
		// Without LevelLimits the target stays at the origin.
		if (carrier == null || carrier.IsDeadOrDestroyed)
		{
			Vector3 targetPoint = Vector3.zero;
			if (MonoBehaviourSingletonEditMode<LevelLimits>.Instance)
			{
				var sp = (Kite.Vec2)ServerPosition;
				var lr = MonoBehaviourSingletonEditMode<LevelLimits>.Instance.limitRect;
				if (Mathf.Abs(sp.x) > Mathf.Abs(sp.z))
				{
					targetPoint.x = sp.x < 0 ? lr.minX : lr.maxX;
				}
				else
				{
					targetPoint.z = sp.z < 0 ? lr.minZ : lr.maxZ;
				}
			}

			// free returning from squad
			UnitCommand command = new UnitCommand(UnitCommandType.MoveToPoint);
			command.targetPoint = targetPoint;
			command.flags = CommandFlags.Internal | CommandFlags.Rush | CommandFlags.UseDubinsPath;
			// The move is executed first and EraseSelf is queued after it, so the unit is erased
			// once it arrives.
			ExecuteCommand(command, true);

			UnitCommand eraseSelf = new UnitCommand(UnitCommandType.EraseSelf);
			eraseSelf.flags = CommandFlags.Internal;
			QueueCommand(eraseSelf);

			state.isReturningToCarrier = false;
		}
		else
		{
			Vector3 container = carrier.ServerPosition;
			var vModel = carrier.serverModel as VehicleServerModel;
			if (vModel != null && vModel.landingStart != null)
			{
				container = vModel.landingStart.position;
			}
			float distance = Vec2.Distance((Vec2)container, (Vec2)ServerPosition);
			// The approach point is raised by half the horizontal distance: 200 units away adds
			// 100 height. This branch requires currentCommand to be non-null.
			container.y += distance * 0.5f;
			currentCommand.targetPoint = container;
			currentCommand.direction = carrier.ServerYaw.degrees;
			currentCommand.flags2 |= CommandFlags2.ElevationDefined;
		}
	}

	/// <summary>
	/// A pending purchase for one player. The private constructor forces both the player and the
	/// items to be supplied.
	/// </summary>
	internal class BuyingOrder
	{
		internal PlayerId playerId;
		internal List<MultiplayerPrototype.FactoryItem> items;
		internal bool isProcessed;

		internal UnitGroup groupToAddAfterUnload;

		private BuyingOrder() { }

		internal BuyingOrder(PlayerId playerId, List<MultiplayerPrototype.FactoryItem> items)
		{
			this.playerId = playerId;
			this.items = items;
			isProcessed = false;
		}
	}

	/// <summary>
	/// Units delivered together with their price, reason and order time.
	/// </summary>
	internal class DeliveredUnitInfo
	{
		internal List<ServerUnit> units;
		internal UnitGroup groupToAddAfterUnload;

		internal DeliveredUnitInfo(ServerUnit unit)
		{
			units = new List<ServerUnit>();
			units.Add(unit);
		}

		internal DeliveredUnitInfo(List<ServerUnit> units)
		{
			this.units = units;
		}

		public int Price { get; set; }
		public string Reason { get; set; }
		public float OrderTime { get; set; }

		public Player OrderingPlayer
		{
			get
			{
				// Reads the player from groupToAddAfterUnload, so that group must be set before
				// this property is used.
				return groupToAddAfterUnload.GetPlayer();
			}
		}
		public override string ToString()
		{
			var deliveredUnits = new List<string>();
			// Builds one entry per distinct prototype, counted by prototypeName. Each entry shows
			// the same whole Price, for example "A - x (2) 150$".
			foreach (var unit in units.GroupBy(u => u.prototype).Select(u => u.First()))
			{
				var unitName = string.Format("{0} - {1}", unit.prototype.prototypeName, unit.prototype.subtype);
				var count = units.Count(u => u.prototype.prototypeName == unit.prototype.prototypeName);
				deliveredUnits.Add(count <= 0 ? string.Format("{0} {1}$", unitName, Price) : string.Format("{0} ({1}) {2}$", unitName, count, Price));
			}

			return string.Join(", ", deliveredUnits.ToArray());
		}
	}

	internal class DeliveryInfo
	{
		internal PlayerId playerId;
		internal List<DeliveredUnitInfo> deliveries = new List<DeliveredUnitInfo>();
		public DeliveryInfo()
		{

		}

		public bool HasDeliveryForPlayer(Player player)
		{
			// Deliveries with no group are skipped; a match needs the group's player to equal the
			// given player.
			return deliveries.Count(del => del.groupToAddAfterUnload != null && del.groupToAddAfterUnload.GetPlayer() == player) > 0 ? true : false;
		}
	}

	void HandleMineCollision(ServerUnit trigger)
	{
		// Only a live explosive reacts. It sets its hp to zero when the trigger is an enemy from
		// this unit's player's point of view.
		if (!IsExplosive() || isDead)
		{
			return;
		}

		if (trigger.GetUnitAlignment(state.player) != Unit.UnitAlignment.Enemy)
		{
			return;
		}

		state.hp = 0f;
	}


	internal bool CanAttackMoveWithBanzaiCharge()
	{
		return currentCommand != null && currentCommand.commandType == UnitCommandType.AttackMoveWithBanzaiCharge;
	}

	internal List<ServerUnit> GetUnitsInPrimaryGunRange(Unit.UnitAlignment alignment = Unit.UnitAlignment.None)
	{
		// Returns an empty list when there is no primary gunner, so callers never receive null.
		if (primaryGunner == null)
		{
			return new List<ServerUnit>();
		}

		return GetUnitsInRange(primaryGunner.weaponInfo.maxRange, alignment);
	}

	internal List<ServerUnit> GetUnitsInRange(float range, Unit.UnitAlignment alignment = Unit.UnitAlignment.None)
	{
		List<ServerUnit> unitsInRange = new List<ServerUnit>();

		// Skips units that are dead, destroyed or suffering. Alignment None matches every unit,
		// and the 3D distance must be strictly below range.
		foreach (var pu in proximity.proximityUnits.Where(pu => !pu.IsDeadOrDestroyed && !pu.state.isSuffering))
		{
			if (alignment == Unit.UnitAlignment.None || GetUnitAlignment(pu.GetPlayer().ident) == alignment)
			{
				if (Vector3.Distance(ServerPosition, pu.ServerPosition) < range)
				{
					unitsInRange.Add(pu);
				}
			}
		}

		return unitsInRange;
	}

	private static readonly UnitCommand.UnitCommandDelegate aircraftActionDelegate = new UnitCommand.UnitCommandDelegate(AircraftActionDelegate);
	private static string routeInString = "_RouteIn";
	private static string routeOutString = "_RouteOut";
	private static string routeTurnString = "_RouteTurn";

	// AIR SUPPORT
	[Flags]
	public enum CommandResult
	{
		Fail = 0,
		Processed = 1,
		Success = 2
	}

	void UpdateLaySeaMine()
	{
		// Does nothing while no mines are pending or the mine resource is empty. The timer drops
		// by one per call, and a timer of 0 lays a mine on the same call. The mine resource is not
		// decremented here.
		if (laySeaMineCounter == 0 || state.resources.mine == 0)
		{
			return;
		}
		if (laySeaMineTimer > 0)
		{
			laySeaMineTimer--;
			return;
		}

		laySeaMineTimer = 60f; //3sec.
		laySeaMineCounter--;
		LaySeaMine();
	}

	void LaySeaMine()
	{
		// Spawns the mine 50 units behind the unit along its rotation and 3 units above.
		Vector3 cd = this.ServerPosition - this.ServerRotation * Vector3.forward * 50f + Vector3.up * 3f;
		var laidMine = MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(DamageSystemPrototype.instance.seaMinePrototype, cd, new Quaternion(), state.player);
		MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnOnUnitCreatedEvent(laidMine));
	}

	internal class SightPoint
	{
		internal Vector3 pos;
		internal VisibilitySystem.UnitVisCache visCache = new VisibilitySystem.UnitVisCache();
	}

	internal void AddSquadMember(int unitIdx)
	{
		// Fills the first free (-1) slot among the first three. When all three are taken the index
		// is dropped, and duplicates are not checked.
		for (int i = 0, size = 3; i < size; i++)
		{
			if (state.squadMembers[i] == -1)
			{
				state.squadMembers[i] = unitIdx;
				break;
			}
		}
	}

	/// <summary>
	/// Holds the strongest contact of the current frame. Reset leaves position as it was.
	/// </summary>
	private struct UnitCollisionData
	{
		internal void Reset()
		{
			collider = null;
			longitudinal = 0f;
			transversal = 0f;
			magnitude = 0f;
		}

		internal bool IsValid()
		{
			return collider != null && magnitude > 0f && collider.IsWarship();
		}

		internal ServerUnit collider;
		internal Kite.Vec2 position;
		internal float longitudinal;
		internal float transversal;
		internal float magnitude;
	}

	internal void PrepareCollisions()
	{
	}

	internal void AddCollision(ServerUnit collider, Kite.Vec2 point, Kite.Vec2 impact)
	{
		if (collider == null)
		{
			return;
		}
		// Splits the impact into components along the unit's heading and across it.
		var forwardDir = ServerYaw.ToDir();
		var rightDir = Vec2.Perpendicular(forwardDir, 1f);
		var longitudalImpact = Vec2.Dot(impact, forwardDir);
		var transversalImpact = Vec2.Dot(impact, rightDir);

		// A brake is registered at most once per frame, only while a movement command is driving.
		// It also needs the impact to point against the target velocity.
		if (Mathf.Abs(longitudalImpact) > DamageSystemPrototype.instance.navalParams.collisionBrakeThreshold && collisionBrake.CheckFreeFrame(MonoBehaviourSingleton<GameLogic>.instance.frameCount) && currentDriver != null && currentCommand != null && currentCommand.IsMovementType())
		{
			// test for non-zero velocity
			Vec2 velocity = currentDriver.currentState.locomotionProxy.targetVelocity;
			float velocityDot = Vec2.Dot(impact, velocity);
			// test for head-on or tail-on collision
			if (velocityDot < 0f)
			{
				collisionBrake.RegisterBrakeCondition(MonoBehaviourSingleton<GameLogic>.instance.frameCount);
			}
		}

		// Squared magnitude, compared with a squared threshold. For example, components 3 and 4
		// give 25. Only enemy colliders deal damage, scaled per axis.
		float magnitude = Utils.Sqr(longitudalImpact) + Utils.Sqr(transversalImpact);
		if (magnitude > DamageSystemPrototype.instance.navalParams.collisionImpactSqrThreshold)
		{
			longitudalImpact = Mathf.Abs(longitudalImpact) * DamageSystemPrototype.instance.navalParams.collisionLongitudalFactor;
			transversalImpact = Mathf.Abs(transversalImpact) * DamageSystemPrototype.instance.navalParams.collisionTransversalFactor;
			if (collider.GetUnitAlignment(state.player) == Unit.UnitAlignment.Enemy)
			{
				damageSystem.TakeDamage(collider, collider.ServerPosition, DamageSystem.DamageType.Hit, longitudalImpact + transversalImpact, ProjectileType.HE, DamageSystem.AttackerDirection.Top, 0, SpecialDamageType.TrueDamage, AmmoType.Bullet);
			}
		}

		// mines
		HandleMineCollision(collider);

		if (!IsWarship())
		{
			return;
		}

		// Only warships keep a contact, the largest one this frame. The stored components are
		// scaled only when they passed the threshold.
		if (magnitude > currentCollision.magnitude)
		{
			currentCollision.magnitude = magnitude;
			currentCollision.collider = collider;
			currentCollision.position = point;
			currentCollision.longitudinal = longitudalImpact;
			currentCollision.transversal = transversalImpact;
		}
	}

	/// <summary>
	/// Must run after the frame's AddCollision calls. It emits the event for a valid contact, stops
	/// movement when the brake fires, then clears the contact.
	/// </summary>
	internal void ProcessCollisions()
	{
		if (!IsWarship())
		{
			return;
		}

		if (currentCollision.IsValid())
		{
			AddEvent(new OnUnitCollisionEvent() { colliderUnit = currentCollision.collider, position = currentCollision.position });
		}

		if (collisionBrake.Update(MonoBehaviourSingleton<GameLogic>.instance.frameCount) && currentDriver != null && currentCommand != null && currentCommand.IsMovementType())
		{
			InternalStopCommand();
		}

		currentCollision.Reset();
	}

	internal static bool SkipCollision(ServerUnit u1, ServerUnit u2, BodyType bodyType1, BodyType bodyType2)
	{
		// A ghost body only collides with a mine. A null unit on the other side is always skipped.
		// For example, Ghost against a mine returns false, so that collision is kept.
		if (bodyType1 == BodyType.Ghost)
		{
			return u2 == null || u2.prototype.type != UnitType.Mine;
		}

		if (bodyType2 == BodyType.Ghost)
		{
			return u1 == null || u1.prototype.type != UnitType.Mine;
		}

		return false;
	}
	internal enum HeavyGunnerAIState
	{
		None,
		PreparingForGroupMove,
		SeekingEnemy,
	}

	/// <summary>
	/// Counts brake registrations. Update returns true once the count exceeds
	/// collisionBrakeActivationThreshold and clears the count then. A gap of more than 5 frames
	/// since the last registration also clears it.
	/// </summary>
	private struct UnitCollisionBrake
	{
		internal bool CheckFreeFrame(int frameId)
		{
			return lastFrameId < frameId;
		}

		internal void RegisterBrakeCondition(int frameId)
		{
			lastFrameId = frameId;
			brakeCounter++;
		}

		internal bool Update(int frameId)
		{
			if (brakeCounter == 0)
			{
				return false;
			}

			if (brakeCounter > collisionBrakeActivationThreshold)
			{
				brakeCounter = 0;
				return true;
			}

			if ((frameId - lastFrameId) > 5)
			{
				brakeCounter = 0;
			}

			return false;
		}

		private int lastFrameId;
		private int brakeCounter;
	}

	[Flags]
	internal enum HitFlags
	{
		Default = 0,
		IncludeAircraft = 1 << 0,
	}
}
