/*
 * Simulates one server-side projectile: ServerInit sets the launch velocity, registers the
 * instance in GameLogic's serverProjectiles list and announces it if the local player can perceive
 * it. ServerUpdate then runs once per tick. It shifts the state history, applies range, map-bound
 * and altitude limits, resolves any pending deflection, and hands movement and hit detection to
 * the updater chosen by gunnerType. Those updaters only set hit flags and destroyProjectile. The
 * flag is acted on at the start of the next ServerUpdate, where DestroyProjectile queues the event
 * and sets isDead. CalculateTrajectory gives the vertical launch speed and gravity that connect
 * two points.
 */
using System;
using System.IO;
using UnityEngine;
using KiteExternal;

/// <summary>
/// Per-projectile server state; ServerInit must run before ServerUpdate, and several public fields
/// are read during ServerInit.
/// </summary>
public class ServerProjectile
{
	/// <summary>
	/// Weapon data; together with projectileIdx it selects the prototype in
	/// InitProjectilePrototype.
	/// </summary>
	internal WeaponPrototype weaponPrototype;

	private int projectileIdx;

	internal ProjectilePrototype prototype;

	internal ClientProjectile clientProjectile;

	/// <summary>
	/// Receives position and rotation each tick until the projectile is deflected.
	/// </summary>
	internal Kite.ServerTransform serverTransform;

	/// <summary>
	/// Replaces serverTransform once isDeflected is set; it is started at the deflection point on
	/// the tick the deflection happens.
	/// </summary>
	internal Kite.ServerTransform serverTransformDeflected;

	/// <summary>
	/// Current tick's state; the update methods move it.
	/// </summary>
	internal ServerProjectile.ProjectileServerState serverState;

	/// <summary>
	/// Copy of serverState taken at the start of each ServerUpdate, so during an update it holds
	/// the position before this tick's move.
	/// </summary>
	internal ServerProjectile.ProjectileServerState lastServerState;

	/// <summary>
	/// State from the start of the previous tick; intersection tests sweep from here to the current
	/// position, covering two ticks of motion.
	/// </summary>
	internal ServerProjectile.ProjectileServerState evenEarlierLastServerState;

	/// <summary>
	/// Once true, the create event has been sent; it is never cleared after ServerInit.
	/// </summary>
	internal bool isDetectedByLocalPlayer;

	/// <summary>
	/// Created only when the projectile is not perceivable at launch; updated each tick while it
	/// stays undetected.
	/// </summary>
	private UnitProximitySystem.ProjectileProximity projectileProximity;

	/// <summary>
	/// Spin angle in degrees about the local right axis, grown by additionalRotationPerFrame each
	/// tick.
	/// </summary>
	private float additionalRotation;

	internal ServerUnit attackerUnit;

	internal DamageSystem.DamageType damageType;

	/// <summary>
	/// Homing target: while set, a hit is decided by arrival distance rather than by intersection.
	/// It is cleared after a deflection and when auto-correction is skipped.
	/// </summary>
	internal ServerUnit targetUnit;

	/// <summary>
	/// Unit the shot was aimed at when auto-correction is skipped; a direct-fire intersection with
	/// it uses the stored damageType.
	/// </summary>
	private ServerUnit aimAtUnit;

	/// <summary>
	/// Unit that deflected the projectile; passed with the attacker to IntersectTargets and as the
	/// unit argument of later area damage.
	/// </summary>
	private ServerUnit deflectUnit;

	/// <summary>
	/// Aim point; re-aimed every tick while a targetUnit is tracked, and the ground-impact fallback
	/// position.
	/// </summary>
	internal Vector3 targetPos;

	internal Vector3 launchPos;

	/// <summary>
	/// Horizontal direction: the raw launch-to-target offset for flares, normalized for other
	/// modes, and the heading that torpedoes steer to underwater.
	/// </summary>
	internal Kite.Vec2 horizontalDir;

	internal GunnerType gunnerType;

	internal bool apcrDamage;

	internal bool improvedHEDamage;

	internal bool improvedFirePower2Damage;

	internal bool critDamage;

	internal bool fragment;

	private const float vehicleHeightOffset = 1.5f;

	private const float layingInfantryHeightOffset = 0.3f;

	private const float standingInfantryHeightOffset = 1.4f;

	/// <summary>
	/// Vertical aim offset above the target's position, chosen in ServerInit from unit type and
	/// stance.
	/// </summary>
	internal float heightOffset;

	private const float randomOffsetScale = 0.25f;

	private const float underWaterDepth = 1.4f;

	/// <summary>
	/// Random aim jitter around the origin within a quarter of the target's unitSize, added on top
	/// of heightOffset.
	/// </summary>
	internal Vector3 randomOffset;

	/// <summary>
	/// Sum of horizontal per-tick movement, compared with maxEffectivenessDistance.
	/// </summary>
	private float distanceTravelled;

	private ServerProjectile.TrajectoryParams trajectory;

	/// <summary>
	/// Minimum distance from the attacker for an intersection with an ordinary unit to count.
	/// </summary>
	internal float minImpactRange;

	/// <summary>
	/// Reciprocal of prototype speed for lead prediction; it stays 0 when speed is not positive.
	/// </summary>
	private float invSpeed;

	/// <summary>
	/// Velocity in units per second, integrated with a fixed 0.05 step per tick.
	/// </summary>
	private Vector3 speedVector;

	/// <summary>
	/// Added to the position sent in collide and destroy events; set 0.4 downward for ice, riverbed
	/// and deep water.
	/// </summary>
	private Vector3 hitEffectOffset = Vector3.zero;

	/// <summary>
	/// Request to end the projectile; it is honoured at the start of the next ServerUpdate, so the
	/// hit position is kept for one more tick.
	/// </summary>
	private bool destroyProjectile;

	private bool hitGround;

	private bool hitIce;

	private bool hitWater;

	private bool hitSand;

	private bool hitInfantry;

	private bool hitVehicle;

	private bool hitBuilding;

	/// <summary>
	/// Pending deflection from an arrival hit, turned into a new heading in the next ServerUpdate.
	/// </summary>
	private bool deflect;

	/// <summary>
	/// Switches transform output to serverTransformDeflected.
	/// </summary>
	private bool isDeflected;

	/// <summary>
	/// Height band for flares, set to 0.4 of the launch-to-target height difference.
	/// </summary>
	private float flareSlowdownHeight;

	internal bool isDead;

	/// <summary>
	/// Latches true once a torpedo sinks past its level threshold and is never reset, so depth
	/// holding continues for the rest of the run.
	/// </summary>
	private bool leveling;

	public ServerProjectile()
	{
	}

	/// <summary>
	/// Must run after weaponPrototype and projectileIdx are assigned.
	/// </summary>
	internal void InitProjectilePrototype()
	{
		this.prototype = this.weaponPrototype.projectiles[this.projectileIdx];
	}

	/// <summary>
	/// Reads gunnerType, launchPos, targetPos, targetUnit and attackerUnit, so the caller must set
	/// them before this call. The rotation passed in only seeds the initial state; each update mode
	/// rewrites it.
	/// </summary>
	internal void ServerInit(WeaponPrototype weaponPrototype, int projectileIdx, GunnerProperties shooterInfo, Vector3 position, Quaternion rotation)
	{
		this.weaponPrototype = weaponPrototype;
		this.projectileIdx = projectileIdx;
		this.InitProjectilePrototype();
		this.serverState.position = position;
		this.serverState.rotation = rotation;
		this.serverTransform = new Kite.ServerTransform();
		this.serverTransform.SetPositionAndRotation(position, rotation);
		this.serverTransform.ServerStart();
		this.serverTransformDeflected = new Kite.ServerTransform();
		this.isDetectedByLocalPlayer = false;
		// Seeding both history slots with the launch state makes the first intersection sweeps
		// start at the launch point.
		this.lastServerState = this.serverState;
		this.evenEarlierLastServerState = this.serverState;
		// Guards the division; a zero-speed prototype leaves invSpeed at 0, so lead prediction
		// does not scale by time.
		if (this.prototype.speed > 0f)
		{
			this.invSpeed = 1f / this.prototype.speed;
		}
		if (this.gunnerType == GunnerType.FlareFire)
		{
			// Flares climb toward 60% of the height gap, then slow. Example: gap 50 and gravity 10
			// give slowdown height 20 and climbSpeedSqr 2·10·30 = 600; the square root is about
			// 24.5, and after the 0.4 factor the climb speed is about 9.8.
			float heightDiff = this.targetPos.y - this.launchPos.y;
			this.flareSlowdownHeight = 0.4f * heightDiff;
			float climbSpeedSqr = 2f * this.prototype.baseGravity * (heightDiff - this.flareSlowdownHeight);
			this.speedVector = Vector3.zero;
			// A target at or below the slowdown band leaves the vertical speed at zero.
			if (climbSpeedSqr > 0f)
			{
				this.speedVector.y = Mathf.Sqrt(climbSpeedSqr);
			}
			this.speedVector.y = this.speedVector.y * 0.4f;
			// The horizontal velocity equals the whole launch-to-target offset, not a direction
			// scaled by speed.
			this.horizontalDir = this.targetPos - this.launchPos;
			this.speedVector.x = this.horizontalDir.x;
			this.speedVector.z = this.horizontalDir.z;
			this.trajectory = new ServerProjectile.TrajectoryParams
			{
				launchAngle = shooterInfo.elevationMax,
				vSpeed = this.speedVector.y,
				gravity = this.prototype.baseGravity
			};
		}
		else if ((this.prototype.properties & ProjectileProperties.FreeFall) == ProjectileProperties.None)
		{
			// Ballistic shot: horizontal speed is the full prototype speed along the flattened
			// direction, and the vertical speed comes from a trajectory clamped to the shooter's
			// elevation range.
			this.trajectory = ServerProjectile.CalculateTrajectory(this.launchPos, this.targetPos, shooterInfo.elevationMin, shooterInfo.elevationMax, this.prototype.speed, this.prototype.baseGravity);
			this.horizontalDir = (this.targetPos - this.launchPos).normalized;
			this.speedVector.x = this.horizontalDir.x * this.prototype.speed;
			this.speedVector.z = this.horizontalDir.z * this.prototype.speed;
			this.speedVector.y = this.trajectory.vSpeed;
		}
		else
		{
			// Free fall starts level with base gravity and leaves the drop to the integrator in
			// UpdateIndirectFire.
			this.trajectory = new ServerProjectile.TrajectoryParams
			{
				launchAngle = 0f,
				vSpeed = 0f,
				gravity = this.prototype.baseGravity
			};
			this.horizontalDir = (this.targetPos - this.launchPos).normalized;
			this.speedVector.x = this.horizontalDir.x * this.prototype.speed;
			this.speedVector.z = this.horizontalDir.z * this.prototype.speed;
			this.speedVector.y = 0f;
		}
		// Adds a share of the shooter's driver velocity; the next block separately adds a share of
		// its vertical speed.
		if (this.prototype.muzzleSpeedInheritance > 0f && this.attackerUnit != null && this.attackerUnit.currentDriver != null)
		{
			Vector3 inheritedVelocity = (Vector3)this.attackerUnit.currentDriver.syncState.velocity * this.prototype.muzzleSpeedInheritance;
			this.speedVector += inheritedVelocity;
		}
		if (this.prototype.muzzleVerticalSpeedInheritance > 0f && this.attackerUnit != null && this.attackerUnit.currentDriver != null)
		{
			float inheritedVerticalSpeed = this.attackerUnit.currentDriver.syncState.verticalSpeed * this.prototype.muzzleVerticalSpeedInheritance;
			this.speedVector.y += inheritedVerticalSpeed;
		}
		// Height offset: vehicles and owned infantry use 1.5, and free infantry use 0.3 when lying
		// or 1.4 otherwise.
		if (this.targetUnit != null)
		{
			if (this.targetUnit.GetUnitType() != UnitType.Infantry || this.targetUnit.HasOwner())
			{
				this.heightOffset = 1.5f;
			}
			else
			{
				this.heightOffset = ((this.targetUnit.state.stance != UnitState.Stance.Lying) ? 1.4f : 0.3f);
			}
			this.randomOffset = Kite.ServerRandom.PosAround3D(Vector3.zero, 0f, this.targetUnit.prototype.unitSize * 0.25f);
			// With auto-correction skipped, the aim is fixed once at the predicted position plus
			// offsets. Clearing targetUnit makes the shot resolve by intersection like an
			// untargeted one, with aimAtUnit remembering the intended unit.
			if (this.weaponPrototype.skipTargetAutoCorrection)
			{
				this.targetPos = Gunner.GetPredictedTargetPosition(this.targetUnit, this.serverState.position, this.invSpeed, 1f);
				this.targetPos += Vector3.up * this.heightOffset + this.randomOffset;
				this.aimAtUnit = this.targetUnit;
				this.targetUnit = null;
			}
		}
		this.additionalRotation = 0f;
		MonoBehaviourSingleton<GameLogic>.instance.serverProjectiles.Add(this);
		// The create event goes out now if the projectile is always visible or its attacker is
		// seen or heard; otherwise ServerUpdate keeps testing visibility and the proximity helper
		// is used.
		if (this.prototype.alwaysVisible || (this.attackerUnit != null && (this.attackerUnit.IsVisible(MonoBehaviourSingleton<GameLogic>.instance.localPlayer) || this.attackerUnit.CanBeHeardForFeedback(MonoBehaviourSingleton<GameLogic>.instance.localPlayer))))
		{
			MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnCreateProjectileEvent(this, this.serverState.position, this.serverState.rotation));
			this.isDetectedByLocalPlayer = true;
		}
		else
		{
			this.projectileProximity = new UnitProximitySystem.ProjectileProximity(this);
		}
	}

	/// <summary>
	/// Writes the seven position and rotation components in a fixed order; changing the order or
	/// the set of fields changes the checksum, and terrainPoint is not included.
	/// </summary>
	internal void AddToChecksum(CrcCalculator crc)
	{
		crc.Write(this.serverState.position.x);
		crc.Write(this.serverState.position.y);
		crc.Write(this.serverState.position.z);
		crc.Write(this.serverState.rotation.x);
		crc.Write(this.serverState.rotation.y);
		crc.Write(this.serverState.rotation.z);
		crc.Write(this.serverState.rotation.w);
	}

	/// <summary>
	/// Writes one text line with the current position and rotation.
	/// </summary>
	internal void ConsistencyLog(TextWriter tw)
	{
		tw.WriteLine(string.Concat(new object[]
		{
			"Projectile pos ",
			this.serverState.position,
			" rot ",
			this.serverState.rotation
		}));
	}

	/// <summary>
	/// Flies straight at the target unit's current position, or at targetPos, moving speed × 0.05
	/// per tick. When the remaining distance after the move is less than one step, it snaps onto
	/// the target, deals direct damage when it has a unit and the prototype deals projectile
	/// damage, and requests destruction.
	/// </summary>
	private void UpdateRocketFire()
	{
		Vector3 direction;
		if (this.targetUnit != null)
		{
			direction = this.targetUnit.ServerPosition - this.serverState.position;
		}
		else
		{
			direction = this.targetPos - this.serverState.position;
		}
		direction.Normalize();
		float step = this.prototype.speed * 0.05f;
		this.serverState.position = this.serverState.position + direction * step;
		this.serverState.rotation = Quaternion.FromToRotation(Vector3.forward, direction);
		// Example: speed 100 gives a step of 5; if 4 units remain after moving, the projectile
		// snaps to the target on this tick.
		float magnitude = (((this.targetUnit != null) ? this.targetUnit.ServerPosition : this.targetPos) - this.serverState.position).magnitude;
		if (magnitude < step)
		{
			if (this.targetUnit != null)
			{
				this.serverState.position = this.targetUnit.ServerPosition;
			}
			else
			{
				this.serverState.position = this.targetPos;
			}
			if (this.prototype.projectileDamage && this.targetUnit != null)
			{
				this.targetUnit.damageSystem.TakeDamage(this.attackerUnit, this.attackerUnit.ServerPosition, this.damageType, this.prototype.damage, this.prototype.projectileType, DamageSystem.AttackerDirection.Side, this.prototype.highExplosiveRadius, this.critDamage ? SpecialDamageType.CriticalDamage : SpecialDamageType.None, this.apcrDamage ? AmmoType.AmmoAP : this.prototype.ammo, ExplosionForceType.NoExplosion);
			}
			this.destroyProjectile = true;
		}
	}

	/// <summary>
	/// Ballistic mover for direct, indirect and grenade fire. It re-aims at a tracked unit,
	/// integrates under gravity, updates rotation, then resolves a hit. A tracked target is hit by
	/// arrival distance; otherwise an intersection sweep or ground contact decides the hit. Results
	/// go into hit flags and destroyProjectile.
	/// </summary>
	private void UpdateIndirectFire()
	{
		// Horizontal vector to the aim point, measured before this tick's move; it stays zero when
		// no unit is tracked.
		Kite.Vec2 toTarget;
		toTarget = new Kite.Vec2();
		Vector3 aimOffset = Vector3.zero;
		if (this.targetUnit != null)
		{
			aimOffset += Vector3.up * this.heightOffset + this.randomOffset;
			Vector3 aimPoint = this.targetUnit.ServerPosition + aimOffset;
			// Direct fire aims at the predicted position instead of the current one.
			if (this.weaponPrototype.gunnerType == GunnerType.DirectFire)
			{
				aimPoint = Gunner.GetPredictedTargetPosition(this.targetUnit, this.serverState.position, this.invSpeed, 1f) + aimOffset;
			}
			// Taken against the old aim point first, so the arrival test reflects distance before
			// any re-aim.
			toTarget = this.targetPos - this.serverState.position;
			// When the aim point has moved, the trajectory is re-solved from the current position.
			// With limits of ±180 the angle is never clamped, so the previous gravity is kept.
			if (Vector3.Distance(aimPoint, this.targetPos) > Mathf.Epsilon)
			{
				this.targetPos = aimPoint;
				this.trajectory = ServerProjectile.CalculateTrajectory(this.serverState.position, this.targetPos, -180f, 180f, this.prototype.speed, this.trajectory.gravity);
				toTarget = this.targetPos - this.serverState.position;
				Kite.Vec2 normalized = toTarget.normalized;
				this.speedVector.x = normalized.x * this.prototype.speed;
				this.speedVector.z = normalized.z * this.prototype.speed;
				this.speedVector.y = this.trajectory.vSpeed;
			}
		}
		// Constant-acceleration step with dt = 0.05: p += v·dt − ½·g·dt². Example: vy 10 and g 9.8
		// rise 0.5 − 0.01225 = 0.48775, after which vy drops by 0.49.
		this.serverState.position = this.serverState.position + (this.speedVector * 0.05f + 0.5f * new Vector3(0f, -this.trajectory.gravity, 0f) * Utils.Sqr(0.05f));
		this.speedVector.y = this.speedVector.y - this.trajectory.gravity * 0.05f;
		// With stabilization, the nose turns toward the velocity by at most stabilizationSpeed ×
		// 0.05 degrees per tick; without it, the nose snaps to the velocity.
		if (this.prototype.stabilizationSpeed > 0f)
		{
			Quaternion stabilizedRotation = Quaternion.FromToRotation(Vector3.forward, this.speedVector.normalized);
			this.serverState.rotation = Quaternion.RotateTowards(this.serverState.rotation, stabilizedRotation, this.prototype.stabilizationSpeed * 0.05f);
		}
		else
		{
			this.serverState.rotation = Quaternion.FromToRotation(Vector3.forward, this.speedVector.normalized);
		}
		this.serverState.rotation = this.serverState.rotation * Quaternion.AngleAxis(this.additionalRotation, Vector3.right);
		this.additionalRotation += this.prototype.additionalRotationPerFrame;
		float surfaceHeight = TerrainManager.GetSurfaceHeight(this.serverState.position);
		// Bonuses compound and truncate at each step. Example: base 100 with a 20% HE increase
		// gives 120, and a crit multiplier of 0.5 then gives 180.
		int damage = this.prototype.damage;
		if (this.improvedHEDamage)
		{
			damage += (int)(damage * 0.01f * DamageSystemPrototype.instance.improvedHEDamageIncrease);
		}
		if (this.critDamage)
		{
			damage += (int)(damage * DamageSystemPrototype.instance.critDamageMultiplier);
		}
		if (this.attackerUnit != null && this.attackerUnit.IsAircraft() && this.prototype.ammo != AmmoType.Bullet && MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(this.attackerUnit.state.player, SkillType.ExtraPayload))
		{
			damage += (int)(damage * 0.01f * SkillSystemPrototype.instance.addon2SkillParams.improvedExtraPayloadDamageIncrease);
		}
		SpecialDamageType specialDamageType = (!this.critDamage) ? SpecialDamageType.None : SpecialDamageType.CriticalDamage;
		// Cleared for tracked shots and after an intersection hit, so only an untargeted miss can
		// end at the ground.
		bool checkGroundImpact = true;
		if (this.targetUnit != null)
		{
			// Arrival compares the pre-move horizontal distance with one tick's horizontal step at
			// base speed.
			float magnitude = toTarget.magnitude;
			float step = this.prototype.speed * 0.05f;
			if (magnitude < step)
			{
				this.serverState.position = this.targetUnit.ServerPosition + aimOffset;
				// Model intersection and the building test use the target's owner when it has one.
				ServerUnit serverUnit = (!this.targetUnit.HasOwner()) ? this.targetUnit : this.targetUnit.ownerUnit;
				bool hitsActiveOwnedInfantry = false;
				// Deals direct damage first, then area damage at the model surface point along the
				// two-tick sweep, or at the snapped point if the sweep misses the model.
				if (this.prototype.projectileDamage)
				{
					this.targetUnit.damageSystem.TakeDamage(this.attackerUnit, this.attackerUnit.ServerPosition, this.damageType, damage, this.prototype.projectileType, DamageSystem.AttackerDirection.Side, this.prototype.highExplosiveRadius, specialDamageType, this.apcrDamage ? AmmoType.AmmoAP : this.prototype.ammo, ExplosionForceType.NoExplosion);
					Vector3 modelHitPoint;
					if (serverUnit.serverModel.IntersectLine(this.evenEarlierLastServerState.position, this.serverState.position, out modelHitPoint))
					{
						DamageSystem.AreaDamage(this.attackerUnit, this.prototype, modelHitPoint, serverUnit, null, specialDamageType, this.weaponPrototype.explosionForceType);
						this.lastServerState.position = modelHitPoint;
						this.serverState.position = modelHitPoint;
					}
					else
					{
						DamageSystem.AreaDamage(this.attackerUnit, this.prototype, this.serverState.position, serverUnit, null, specialDamageType, this.weaponPrototype.explosionForceType);
						this.lastServerState.position = this.serverState.position;
					}
				}
				else if (this.damageType == DamageSystem.DamageType.Hit && this.targetUnit.GetUnitType() == UnitType.Infantry && this.targetUnit.HasOwner())
				{
					hitsActiveOwnedInfantry = this.targetUnit.isActive;
				}
				else
				{
					Vector3 modelHitPoint;
					if (serverUnit.serverModel.IntersectLine(this.evenEarlierLastServerState.position, this.serverState.position, out modelHitPoint))
					{
						this.lastServerState.position = modelHitPoint;
						this.serverState.position = modelHitPoint;
					}
				}
				// A deflection is left for the next ServerUpdate and the projectile keeps flying.
				if (this.damageType == DamageSystem.DamageType.Deflect)
				{
					this.deflect = true;
					this.deflectUnit = this.targetUnit;
				}
				else if (serverUnit != null && serverUnit.IsBuilding() && !hitsActiveOwnedInfantry)
				{
					this.destroyProjectile = true;
					if (serverUnit.GetUnitType() == UnitType.Trench)
					{
						this.hitGround = true;
					}
					else
					{
						this.hitBuilding = true;
					}
				}
				else if (this.targetUnit.GetUnitType() == UnitType.Infantry && (!this.targetUnit.HasOwner() || hitsActiveOwnedInfantry))
				{
					this.destroyProjectile = true;
					if (this.prototype.ammo == AmmoType.Bullet)
					{
						this.hitInfantry = true;
						this.targetUnit.state.lastHitPosition = this.serverState.position;
					}
					else
					{
						SurfaceTypes.TerrainType terrain = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(this.serverState.position, true).terrain;
						if (terrain == SurfaceTypes.TerrainType.Ice)
						{
							this.hitIce = true;
							this.hitEffectOffset = Vector3.up * -0.4f;
						}
						else if (terrain == SurfaceTypes.TerrainType.Riverbed)
						{
							this.hitWater = true;
							this.hitEffectOffset = Vector3.up * -0.4f;
						}
						else if (TerrainTypeHelper.IsWater(terrain))
						{
							this.hitWater = true;
						}
						else if (terrain == SurfaceTypes.TerrainType.DeepSand)
						{
							this.hitSand = true;
						}
						else
						{
							this.hitGround = true;
						}
					}
				}
				else
				{
					this.destroyProjectile = true;
					this.hitVehicle = true;
				}
			}
			// Tracked shots never test ground contact; they end only on arrival.
			checkGroundImpact = false;
		}
		else
		{
			// Untargeted shots sweep from the state two ticks back to the current position.
			float missLimitSqr = Utils.Sqr(DamageSystemPrototype.instance.missShootCollisionLimit);
			float minImpactRangeSqr = Utils.Sqr(this.minImpactRange);
			float bestDistSqr = float.MaxValue;
			GameLogic.IntersectHit intersectHit = default(GameLogic.IntersectHit);
			ServerUnit.HitFlags hitFlags = ServerUnit.HitFlags.Default;
			if (this.prototype.ValidatePrimaryTargetType(UnitType.Aircraft) && this.gunnerType == GunnerType.IndirectFire)
			{
				hitFlags = ServerUnit.HitFlags.IncludeAircraft;
			}
			GameLogic.IntersectHit[] hits = MonoBehaviourSingleton<GameLogic>.instance.IntersectTargets(this.evenEarlierLastServerState.position, this.serverState.position, new ServerUnit[]
			{
				this.attackerUnit,
				this.attackerUnit.ownerUnit,
				this.deflectUnit
			}, hitFlags);
			foreach (GameLogic.IntersectHit candidate in hits)
			{
				float distSqr = (candidate.hitPoint - this.attackerUnit.ServerPosition).sqrMagnitude;
				// Props, buildings and huge units always qualify. Other units qualify only at
				// least minImpactRange from the attacker and within the miss limit of targetPos,
				// and the qualifier closest to the attacker wins. Example: with range 10 and limit
				// 5, a tank hit 8 from the attacker is skipped, while one 30 away and 3 from
				// targetPos counts.
				if (!(candidate.hitUnit != null) || candidate.hitUnit.IsBuilding() || candidate.hitUnit.IsHugeUnit() || (distSqr >= minImpactRangeSqr && (candidate.hitPoint - this.targetPos).sqrMagnitude <= missLimitSqr))
				{
					if (distSqr < bestDistSqr)
					{
						bestDistSqr = distSqr;
						intersectHit = candidate;
					}
				}
			}
			if (hits.Length > 0 && intersectHit.hitUnit != null | intersectHit.propObject != null)
			{
				// A torpedo still in this mode ends on any hit, with no damage or effects.
				if (this.prototype.ammo == AmmoType.Torpedo)
				{
					this.destroyProjectile = true;
					return;
				}
				if (intersectHit.propObject != null)
				{
					intersectHit.propObject.DirectInteract(PropInteractionClass.Impact, this.evenEarlierLastServerState.position, damage);
				}
				else if (this.prototype.projectileDamage)
				{
					// Direct fire: a hit on the aimed unit uses the stored damage type. Any other
					// unit may deflect the shot, but only if nothing has deflected it yet, judged
					// from the launch direction. A deflection records the unit and switches to the
					// deflected transform.
					if (this.gunnerType == GunnerType.DirectFire)
					{
						DamageSystem.DamageType damageType = DamageSystem.DamageType.Hit;
						if (intersectHit.hitUnit == this.aimAtUnit)
						{
							damageType = this.damageType;
						}
						else if (this.deflectUnit == null && DamageSystem.CheckDeflection(intersectHit.hitUnit, this.prototype, intersectHit.hitUnit.damageSystem.GetAttackerDirection(this.launchPos), (!this.apcrDamage) ? this.prototype.ammo : AmmoType.AmmoAP))
						{
							damageType = DamageSystem.DamageType.Deflect;
						}
						intersectHit.hitUnit.damageSystem.TakeDamage(this.attackerUnit, this.attackerUnit.ServerPosition, damageType, damage, this.prototype.projectileType, DamageSystem.AttackerDirection.Side, this.prototype.highExplosiveRadius, (this.deflectUnit != null) ? SpecialDamageType.DeflectedProjectile : specialDamageType, (!this.apcrDamage) ? this.prototype.ammo : AmmoType.AmmoAP, ExplosionForceType.NoExplosion);
						if (damageType == DamageSystem.DamageType.Deflect)
						{
							this.deflectUnit = intersectHit.hitUnit;
							this.isDeflected = true;
						}
					}
					else
					{
						intersectHit.hitUnit.damageSystem.TakeDamage(this.attackerUnit, this.attackerUnit.ServerPosition, DamageSystem.DamageType.Hit, damage, this.prototype.projectileType, DamageSystem.AttackerDirection.Top, this.prototype.highExplosiveRadius, (this.prototype.projectileType != ProjectileType.Flame) ? specialDamageType : SpecialDamageType.FireDamage, AmmoType.Bullet, ExplosionForceType.NoExplosion);
					}
				}
				if (this.improvedFirePower2Damage)
				{
					DamageSystem.AreaDamage(this.attackerUnit, DamageSystemPrototype.instance.firePower2Projectile, intersectHit.hitPoint, intersectHit.hitUnit, intersectHit.propObject, specialDamageType, ExplosionForceType.NoExplosion);
				}
				if (this.prototype.ammo == AmmoType.FragGrenade)
				{
					DamageSystem.AreaDamage(this.attackerUnit, DamageSystemPrototype.instance.addon4resources.fragGrenadeProjectilePrototypeForSecondaryExplosion, intersectHit.hitPoint, intersectHit.hitUnit, intersectHit.propObject, specialDamageType, ExplosionForceType.NoExplosion);
				}
				// Only damaging projectiles deal area damage. Smoke and loose satchel charges are
				// spawned at the current position, before it moves to the hit point; a charge
				// attaches instead when the unit allows it and is not a building.
				if (this.prototype.projectileDamage)
				{
					DamageSystem.AreaDamage(this.attackerUnit, this.prototype, intersectHit.hitPoint, intersectHit.hitUnit, intersectHit.propObject, specialDamageType, ExplosionForceType.NoExplosion);
				}
				else if (this.prototype.projectileType == ProjectileType.Smoke)
				{
					MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(DamageSystemPrototype.instance.smokePrototype, this.serverState.position, default(Quaternion), this.attackerUnit.state.player);
				}
				else if (this.prototype.projectileType == ProjectileType.SatchelCharge)
				{
					if (intersectHit.hitUnit != null && intersectHit.hitUnit.prototype.feedback.canSatchelChargeAttached && !intersectHit.hitUnit.IsBuilding())
					{
						ServerUnit attachedCharge = MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(DamageSystemPrototype.instance.satchelChargePrototypeAttached, this.serverState.position, default(Quaternion), this.attackerUnit.state.player);
						intersectHit.hitUnit.moduleManager.AttachSatchelCharge(attachedCharge);
					}
					else
					{
						MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(DamageSystemPrototype.instance.satchelChargePrototype, this.serverState.position, default(Quaternion), this.attackerUnit.state.player);
					}
				}
				// Both current and last states move to the hit point, so the events and the next
				// sweep start there.
				this.serverState.position = intersectHit.hitPoint;
				this.lastServerState.position = intersectHit.hitPoint;
				this.destroyProjectile = true;
				// A hit with no unit, meaning a prop, is reported as a building hit.
				if (intersectHit.hitUnit == null)
				{
					this.hitBuilding = true;
				}
				else if (intersectHit.hitUnit.GetUnitType() == UnitType.Building)
				{
					this.hitBuilding = true;
				}
				else if (intersectHit.hitUnit.GetUnitType() == UnitType.Trench)
				{
					this.hitGround = true;
				}
				else
				{
					this.hitVehicle = true;
				}
				checkGroundImpact = false;
			}
			// Projects the position onto the surface; the ground test intersects the line through
			// these points with the flight line.
			this.serverState.terrainPoint = this.serverState.position;
			this.serverState.terrainPoint.y = surfaceHeight;
		}
		// Below the surface, the impact point is taken where the flight line passes closest to the
		// terrain line; if no such point is found, the shot lands at targetPos.
		if (checkGroundImpact && this.serverState.position.y < surfaceHeight)
		{
			Vector3 flightPoint = Vector3.zero;
			Vector3 groundPoint = Vector3.zero;
			if (Utils.ClosestPointsOnTwoLines(out groundPoint, out flightPoint, this.lastServerState.terrainPoint, (this.serverState.terrainPoint - this.lastServerState.terrainPoint).normalized, this.lastServerState.position, (this.serverState.position - this.lastServerState.position).normalized))
			{
				this.serverState.position = groundPoint;
			}
			else
			{
				this.serverState.position = this.targetPos;
			}
			// Below the water level, only shallow water explodes. On land, fords and swamps report
			// water but explode. Ice explodes with a lowered effect, deep water and riverbeds
			// swallow the shot, deep sand reports sand, and anything else reports ground.
			bool explodes = false;
			SurfaceTypes.TerrainType groundTerrain = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(this.serverState.position, true).terrain;
			if (TerrainManager.GetHeight(this.serverState.position) < TerrainManager.GetWaterHeight(this.serverState.position))
			{
				this.hitWater = true;
				if (TerrainTypeHelper.IsShallowWater(groundTerrain))
				{
					explodes = true;
				}
			}
			else
			{
				explodes = true;
				switch (groundTerrain)
				{
				case SurfaceTypes.TerrainType.InfantryOnlyFord:
				case SurfaceTypes.TerrainType.Swamp:
				case SurfaceTypes.TerrainType.SwampWithLightVegetation:
				case SurfaceTypes.TerrainType.FordWithLightVegetation:
				case SurfaceTypes.TerrainType.OceanFord:
				case SurfaceTypes.TerrainType.OceanInfantryOnlyFord:
				case SurfaceTypes.TerrainType.SailableFord:
				case SurfaceTypes.TerrainType.SailableOceanFord:
				case SurfaceTypes.TerrainType.Ford:
					this.hitWater = true;
					break;
				case SurfaceTypes.TerrainType.Ice:
					this.hitIce = true;
					this.hitEffectOffset = Vector3.up * -0.4f;
					break;
				case SurfaceTypes.TerrainType.OceanDeepWater:
				case SurfaceTypes.TerrainType.SailableDeepWater:
				case SurfaceTypes.TerrainType.SailableOceanDeepWater:
				case SurfaceTypes.TerrainType.Riverbed:
					this.hitWater = true;
					this.hitEffectOffset = Vector3.up * -0.4f;
					explodes = false;
					break;
				case SurfaceTypes.TerrainType.DeepSand:
					this.hitSand = true;
					break;
				default:
					this.hitGround = true;
					break;
				}
			}
			if (explodes)
			{
				if (this.improvedFirePower2Damage)
				{
					DamageSystem.AreaDamage(this.attackerUnit, DamageSystemPrototype.instance.firePower2Projectile, this.serverState.position, this.deflectUnit, null, specialDamageType, this.weaponPrototype.explosionForceType);
				}
				if (this.prototype.ammo == AmmoType.FragGrenade)
				{
					DamageSystem.AreaDamage(this.attackerUnit, DamageSystemPrototype.instance.addon4resources.fragGrenadeProjectilePrototypeForSecondaryExplosion, this.serverState.position, this.deflectUnit, null, specialDamageType, this.weaponPrototype.explosionForceType);
				}
				if (this.prototype.projectileDamage)
				{
					DamageSystem.AreaDamage(this.attackerUnit, this.prototype, this.serverState.position, this.deflectUnit, null, specialDamageType, this.weaponPrototype.explosionForceType);
				}
				else if (this.prototype.projectileType == ProjectileType.Smoke)
				{
					MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(DamageSystemPrototype.instance.smokePrototype, this.serverState.position, default(Quaternion), this.attackerUnit.state.player);
				}
				else if (this.prototype.projectileType == ProjectileType.SatchelCharge)
				{
					MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(DamageSystemPrototype.instance.satchelChargePrototype, this.serverState.position, default(Quaternion), this.attackerUnit.state.player);
				}
			}
			// A torpedo reaching water is not destroyed; it switches to underwater running.
			if (this.prototype.ammo == AmmoType.Torpedo && this.hitWater)
			{
				this.OnTorpedoCollideWater();
			}
			else
			{
				this.destroyProjectile = true;
			}
		}
		// A flame shot that ends on ground, a building, a vehicle or infantry creates a fire area,
		// but only after the minimum interval since the attacker's last fire area.
		if (this.destroyProjectile && this.prototype.projectileType == ProjectileType.Flame && MonoBehaviourSingleton<GameLogic>.instance.elapsedTime > this.attackerUnit.lastTimeFireAreaCreated + DamageSystemPrototype.instance.fireProperties.minTimeBetweenFireAreaCreations && (this.hitGround || this.hitBuilding || this.hitVehicle || this.hitInfantry))
		{
			ServerFireManager.instance.AddFireArea(this.attackerUnit, TerrainManager.AlignToGround(this.serverState.position, 0f));
		}
	}

	/// <summary>
	/// Changing gunnerType routes later ServerUpdate calls to UpdateUnderWater and starts distance
	/// accounting for the torpedo; the event carries the current hit flags for the water entry.
	/// </summary>
	private void OnTorpedoCollideWater()
	{
		this.gunnerType = GunnerType.UnderWater;
		MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnCollideProjectileEvent(this, this.hitGround, this.hitWater, this.hitIce, this.hitSand, this.hitInfantry, this.hitVehicle, this.hitBuilding, this.serverState.position + this.hitEffectOffset, this.serverState.rotation, (this.targetUnit != null) ? this.targetUnit.clientUnit : null));
	}

	/// <summary>
	/// Flares rise at constant speed until the slowdown band above the ground, decelerate there at
	/// 0.2 g, and fall at 0.1 g until −3, then drift at that speed with altitude-driven sway. The
	/// position integrator still applies the full ½·g·dt² term each tick. The flare ends while
	/// falling below half the band; for example, a band of 20 ends it under 10 above the terrain.
	/// </summary>
	private void UpdateFlareFire()
	{
		float height = TerrainManager.GetHeight(this.serverState.position);
		this.serverState.position = this.serverState.position + (this.speedVector * 0.05f + 0.5f * new Vector3(0f, -this.trajectory.gravity, 0f) * Utils.Sqr(0.05f));
		if (this.speedVector.y > 0f && this.serverState.position.y > height + this.flareSlowdownHeight)
		{
			this.speedVector.y = this.speedVector.y - 0.2f * this.trajectory.gravity * 0.05f;
		}
		else if (this.speedVector.y < 0f && this.speedVector.y > -3f)
		{
			this.speedVector.y = this.speedVector.y - 0.1f * this.trajectory.gravity * 0.05f;
		}
		// Sway amplitude follows the vertical speed; while rising it is also multiplied by a fast
		// sin(10·y) term, giving a jitter.
		float swayFactor = (this.speedVector.y <= 0f) ? 0.4f : 0.5f;
		if (this.serverState.position.y > height + 0.1f * this.flareSlowdownHeight)
		{
			float swayX = Mathf.Abs(this.speedVector.y) * swayFactor * Mathf.Sin(0.5f * this.serverState.position.y);
			float swayZ = Mathf.Abs(this.speedVector.y) * swayFactor * Mathf.Sin(0.25f * this.serverState.position.y);
			if (this.speedVector.y > 0f)
			{
				swayX *= Mathf.Sin(10f * this.serverState.position.y);
				swayZ *= Mathf.Sin(10f * this.serverState.position.y);
			}
			this.serverState.position.x = this.serverState.position.x + swayX * 0.05f;
			this.serverState.position.z = this.serverState.position.z + swayZ * 0.05f;
		}
		this.serverState.rotation = Quaternion.FromToRotation(Vector3.forward, this.speedVector.normalized);
		this.serverState.rotation = this.serverState.rotation * Quaternion.AngleAxis(this.additionalRotation, Vector3.right);
		this.additionalRotation += this.prototype.additionalRotationPerFrame;
		if (this.speedVector.y < 0f && this.serverState.position.y < height + 0.5f * this.flareSlowdownHeight)
		{
			this.destroyProjectile = true;
		}
	}

	/// <summary>
	/// Queues the destroy event with the hit flags and offset position, then sets isDead.
	/// </summary>
	private void DestroyProjectile()
	{
		MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnDestroyProjectileEvent(this, this.hitGround, this.hitWater, this.hitIce, this.hitSand, this.hitInfantry, this.hitVehicle, this.hitBuilding, this.serverState.position + this.hitEffectOffset, this.serverState.rotation, (this.targetUnit != null) ? this.targetUnit.clientUnit : null));
		this.isDead = true;
	}

	/// <summary>
	/// Per-tick entry point; the history shift must come first, because every mover and sweep reads
	/// these states.
	/// </summary>
	internal void ServerUpdate()
	{
		this.evenEarlierLastServerState = this.lastServerState;
		this.lastServerState = this.serverState;
		int mapWidth = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.mapWidth;
		// Any axis beyond half the map width ends the projectile, height included.
		if (Mathf.Abs(this.serverState.position.x) > mapWidth / 2 || Mathf.Abs(this.serverState.position.y) > mapWidth / 2 || Mathf.Abs(this.serverState.position.z) > mapWidth / 2)
		{
			this.destroyProjectile = true;
		}
		SpecialDamageType critDamage = (!this.critDamage) ? SpecialDamageType.None : SpecialDamageType.CriticalDamage;
		// A limit of −1 disables range; torpedoes only count distance once underwater. The
		// distance is the previous tick's horizontal movement.
		if (this.prototype.maxEffectivenessDistance != -1f && (this.prototype.ammo != AmmoType.Torpedo || this.gunnerType == GunnerType.UnderWater))
		{
			this.distanceTravelled += ((Kite.Vec2)this.evenEarlierLastServerState.position - (Kite.Vec2)this.serverState.position).magnitude;
			if (this.distanceTravelled > this.prototype.maxEffectivenessDistance)
			{
				this.destroyProjectile = true;
			}
		}
		// Air burst: area damage with no hit unit at the current position, reported as a ground
		// hit.
		if (this.prototype.detonationAltitude > 0f && this.serverState.position.y >= this.prototype.detonationAltitude)
		{
			DamageSystem.AreaDamage(this.attackerUnit, this.prototype, this.serverState.position, null, null, critDamage, this.weaponPrototype.explosionForceType);
			this.hitGround = true;
			this.destroyProjectile = true;
		}
		// A destruction requested last tick or just above ends the projectile before any further
		// movement.
		if (this.destroyProjectile)
		{
			this.DestroyProjectile();
			return;
		}
		bool deflectedThisTick = false;
		// Hard projectiles keep their speed but turn 45–135° left or right at random and dip
		// 0.05–0.1 per unit of horizontal direction. Soft projectiles explode against the
		// deflecting unit and end at once.
		if (this.deflect)
		{
			if ((this.prototype.properties & ProjectileProperties.Soft) == ProjectileProperties.None)
			{
				deflectedThisTick = true;
				this.isDeflected = true;
				MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnDeflectProjectileEvent(this, this.serverState.position, this.serverState.rotation));
				// Converting to Vec2 keeps only the horizontal part of the velocity.
				Kite.Vec2 horizontalVelocity = this.speedVector;
				if (Kite.ServerRandom.Range(0, 2) == 0)
				{
					horizontalVelocity = Kite.Vec2.Rotate(horizontalVelocity, Kite.ServerRandom.Range(45f, 135f));
				}
				else
				{
					horizontalVelocity = Kite.Vec2.Rotate(horizontalVelocity, Kite.ServerRandom.Range(-135f, -45f));
				}
				Vector3 newDirection = horizontalVelocity.normalized;
				newDirection.y = -Kite.ServerRandom.Range(0.05f, 0.1f);
				this.speedVector = newDirection.normalized * this.speedVector.magnitude;
			}
			else
			{
				if (this.prototype.projectileDamage)
				{
					DamageSystem.AreaDamage(this.attackerUnit, this.prototype, this.serverState.position, this.deflectUnit, null, critDamage, ExplosionForceType.NoExplosion);
				}
				this.hitVehicle = true;
				this.DestroyProjectile();
				return;
			}
			// Clearing the target makes later ticks resolve hits by intersection.
			this.deflect = false;
			this.targetUnit = null;
		}
		// Gunner types not listed here do not move.
		switch (this.gunnerType)
		{
		case GunnerType.DirectFire:
		case GunnerType.IndirectFire:
		case GunnerType.Grenade:
			this.UpdateIndirectFire();
			break;
		case GunnerType.FlareFire:
			this.UpdateFlareFire();
			break;
		case GunnerType.RocketPropulsion:
			this.UpdateRocketFire();
			break;
		case GunnerType.UnderWater:
			this.UpdateUnderWater();
			break;
		}
		// Visibility is rechecked every tick until detected, and the create event is sent at that
		// moment.
		if (!this.isDetectedByLocalPlayer)
		{
			this.isDetectedByLocalPlayer = (this.prototype.alwaysVisible || MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.IsPointVisibleByLocalPlayer(this.serverState.position));
			if (!this.isDetectedByLocalPlayer && this.projectileProximity != null)
			{
				this.projectileProximity.ServerUpdate();
			}
			if (this.isDetectedByLocalPlayer)
			{
				MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnCreateProjectileEvent(this, this.serverState.position, this.serverState.rotation));
			}
		}
		if (this.isDeflected)
		{
			// On the deflection tick, the deflected transform is started at the pre-move position
			// so its motion begins at the deflection point.
			if (deflectedThisTick)
			{
				this.serverTransformDeflected.SetPositionAndRotation(this.lastServerState.position, this.serverState.rotation);
				this.serverTransformDeflected.ServerStart();
			}
			this.serverTransformDeflected.SetPositionAndRotation(this.serverState.position, this.serverState.rotation);
			this.serverTransformDeflected.FinishServerFrame();
		}
		else
		{
			this.serverTransform.SetPositionAndRotation(this.serverState.position, this.serverState.rotation);
			this.serverTransform.FinishServerFrame();
		}
	}

	/// <summary>
	/// Torpedo run: the nose turns toward horizontalDir at a limited rate and the torpedo moves
	/// along its facing. Once it sinks past the level threshold, its height is pulled toward a
	/// depth below the wave-adjusted water surface. Hits come from an intersection sweep.
	/// </summary>
	private void UpdateUnderWater()
	{
		float waterHeight = TerrainManager.GetWaterHeightWithWaves(this.serverState.position, 1f);
		float runDepth = waterHeight - this.prototype.underwaterDepth;
		Quaternion headingRotation = Quaternion.AngleAxis(Kite.Angle.FromDir(this.horizontalDir).degrees, Vector3.up);
		// Used as the degree limit per tick in RotateTowards.
		float maxRadiansDelta = this.prototype.underwaterTurningSpeed * 0.05f;
		this.serverState.rotation = Quaternion.RotateTowards(this.serverState.rotation, headingRotation, maxRadiansDelta);
		if (this.serverState.position.y < runDepth - this.prototype.levelThreshold)
		{
			this.leveling = true;
		}
		Vector3 normalized = (this.serverState.rotation * Vector3.forward).normalized;
		this.serverState.position = this.serverState.position + normalized * this.prototype.underwaterSpeed * 0.05f;
		if (this.leveling)
		{
			float maxDistanceDelta = this.prototype.levelSpeed * 0.05f;
			this.serverState.position.y = Mathf.MoveTowards(this.serverState.position.y, runDepth, maxDistanceDelta);
		}
		float bestDistSqr = float.MaxValue;
		GameLogic.IntersectHit intersectHit = default(GameLogic.IntersectHit);
		GameLogic.IntersectHit[] hits = MonoBehaviourSingleton<GameLogic>.instance.IntersectTargets(this.evenEarlierLastServerState.position, this.serverState.position, new ServerUnit[]
		{
			this.attackerUnit,
			this.attackerUnit.ownerUnit,
			this.deflectUnit
		}, ServerUnit.HitFlags.Default);
		// The closest hit to the launch position wins; there are no range or miss-limit filters,
		// and no damage bonuses apply.
		foreach (GameLogic.IntersectHit candidate in hits)
		{
			float sqrMagnitude = (candidate.hitPoint - this.launchPos).sqrMagnitude;
			if (sqrMagnitude < bestDistSqr)
			{
				bestDistSqr = sqrMagnitude;
				intersectHit = candidate;
			}
		}
		if (hits.Length > 0 && intersectHit.hitUnit != null | intersectHit.propObject != null)
		{
			int damage = this.prototype.damage;
			SpecialDamageType specialDamageType = (!this.critDamage) ? SpecialDamageType.None : SpecialDamageType.CriticalDamage;
			if (intersectHit.propObject != null)
			{
				intersectHit.propObject.DirectInteract(PropInteractionClass.Impact, this.evenEarlierLastServerState.position, damage);
			}
			else if (this.prototype.projectileDamage)
			{
				intersectHit.hitUnit.damageSystem.TakeDamage(this.attackerUnit, this.attackerUnit.ServerPosition, DamageSystem.DamageType.Hit, damage, this.prototype.projectileType, DamageSystem.AttackerDirection.Top, this.prototype.highExplosiveRadius, (this.prototype.projectileType != ProjectileType.Flame) ? specialDamageType : SpecialDamageType.FireDamage, AmmoType.Bullet, ExplosionForceType.NoExplosion);
			}
			if (this.prototype.projectileDamage)
			{
				DamageSystem.AreaDamage(this.attackerUnit, this.prototype, intersectHit.hitPoint, intersectHit.hitUnit, intersectHit.propObject, specialDamageType, ExplosionForceType.NoExplosion);
			}
			this.serverState.position = intersectHit.hitPoint;
			this.lastServerState.position = intersectHit.hitPoint;
			this.destroyProjectile = true;
			if (intersectHit.hitUnit == null)
			{
				this.hitBuilding = true;
			}
			else if (intersectHit.hitUnit.GetUnitType() == UnitType.Building)
			{
				this.hitBuilding = true;
			}
			else if (intersectHit.hitUnit.GetUnitType() == UnitType.Trench)
			{
				this.hitGround = true;
			}
			else
			{
				this.hitVehicle = true;
			}
		}
	}

	/// <summary>
	/// The flight time is the horizontal distance over speed, and the vertical speed is (h +
	/// ½·g·t²)/t. Example: distance 100 and speed 50 give t = 2; with h = 0 and g = 10, v = 10 and
	/// the angle is about 11.3°. If the angle falls outside the limits, the angle is clamped and
	/// gravity is solved instead, so the shot still arrives after t.
	/// </summary>
	internal static ServerProjectile.TrajectoryParams CalculateTrajectory(Vector3 launchPos, Vector3 targetPos, float minAngle, float maxAngle, float speed, float baseGravity)
	{
		Kite.Vec2 launch2D = launchPos;
		Kite.Vec2 target2D = targetPos;
		float magnitude = (target2D - launch2D).magnitude;
		float heightDiff = targetPos.y - launchPos.y;
		float flightTime = magnitude / speed;
		float verticalSpeed = (heightDiff + 0.5f * baseGravity * Utils.Sqr(flightTime)) / flightTime;
		float angle = Mathf.Atan2(verticalSpeed, speed) * 57.29578f;
		float effectiveGravity = baseGravity;
		if (angle < minAngle || angle > maxAngle)
		{
			angle = ((angle >= minAngle) ? maxAngle : minAngle);
			verticalSpeed = Mathf.Tan(angle * Mathf.Deg2Rad) * speed;
			// Continuing the example with maxAngle 5: v ≈ 4.37, and g = −2·(0 − 8.75)/4 ≈ 4.37.
			effectiveGravity = -2f * ((heightDiff - verticalSpeed * flightTime) / Utils.Sqr(flightTime));
		}
		return new ServerProjectile.TrajectoryParams
		{
			launchAngle = angle,
			vSpeed = verticalSpeed,
			gravity = effectiveGravity
		};
	}

	/// <summary>
	/// Snapshot of one tick; as a struct it is copied by value into the history fields.
	/// </summary>
	public struct ProjectileServerState
	{
		public Vector3 position;

		public Quaternion rotation;

		/// <summary>
		/// Position dropped onto the surface height, updated only on the untargeted path.
		/// </summary>
		public Vector3 terrainPoint;
	}

	/// <summary>
	/// Result of CalculateTrajectory; gravity can differ from the prototype's base gravity when the
	/// angle was clamped.
	/// </summary>
	internal struct TrajectoryParams
	{
		/// <summary>
		/// Degrees: the solved or clamped angle, or elevationMax for flares.
		/// </summary>
		internal float launchAngle;

		internal float vSpeed;

		internal float gravity;
	}
}
