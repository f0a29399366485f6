/*
 * Holds the client-side state of one gunner of a unit and turns server shot events into muzzle and
 * ground effects, ejected shells, sounds and visible projectile models. ClientStart must run
 * first: it finds muzzle transforms and projectile renderers by name in the unit hierarchy, sorts
 * them so that a list index matches a muzzle counter, and builds the pooled sound containers.
 * OnWeaponShoot stores lastShotTime, which ClientUpdate reads every frame to stop burst effects
 * and to re-show pooled projectile models during reload. The other members answer turret, range,
 * scatter, ammo and activity questions from the live gunner state and the weapon and gunner
 * prototypes.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

using Kite;


// Client side weapon data is stored in this class. Data is updated by
// the client side events for the weapon.

public class ClientWeapon {

	/// <summary>
	/// Taken from sw.unit.clientUnit in ClientStart; every hierarchy search and the state property
	/// go through it.
	/// </summary>
	internal Unit unit;
	/// <summary>
	/// Indexes unit.state.gunners and forms the 1-based name suffix, so weaponId 0 searches for
	/// names with "gun_01_".
	/// </summary>
	private int weaponId;

	internal GunnerProperties gunnerInfo;
	internal WeaponPrototype weaponInfo;
	
	/// <summary>
	/// Kept only so ClientUpdate can stop these effects when a burst ends; the water ground effect
	/// is created without being stored here.
	/// </summary>
	private Effect shotEffect;
	private Effect shotEffectOnGround;
	
	// Geometry referenced by the weapon for efficient operations
	private List<Transform> weaponTransforms = new List<Transform>();
	/// <summary>
	/// Sorted by name in ClientStart so index i belongs to muzzle counter i; in non-pooled mode an
	/// entry is set to null once its model is handed to a projectile.
	/// </summary>
	private List<GameObject> projectileModels = new List<GameObject>();
	
	// The pool of objects coming from the projectileModels list
	private Stack<GameObject> projectileModelPool = new Stack<GameObject>();
	
	// Audio sources and shared audio clips
	private PooledSound shotSoundContainer;
	/// <summary>
	/// These four containers take their shared setup from shotSoundContainer through SetupShared
	/// and differ only in their clip arrays.
	/// </summary>
	private PooledSound shortBurstSoundContainer;
	private PooledSound longBurstSoundContainer;
	private PooledSound preShotSoundContainer;
	private PooledSound burstEndSoundContainer;

	private const float soundMinDist = 50f;
	private const float soundMaxDist = 300f;
	private const int rolloffCurveNodeCount = 5;
	
	/// <summary>
	/// Chooses the container that PlayShotSound uses; None matches no branch there, so it plays
	/// nothing.
	/// </summary>
	internal enum WeaponSoundMode {
		None,
		Short,
		Normal,
		Long,
		PreShot,
		BurstEnd,
	}

	// Data for efficient shell playing
	
	private float lastShotTime = -float.MaxValue;

	// Compare two transforms by their string names in the hierarchy
	private static int MuzzleComparison(Transform x, Transform y) {
		// Ordinal order compares character codes, so "gun_01_muzzle" sorts before
		// "gun_01_muzzle_b" and "gun_02_muzzle", giving a stable muzzle order.
		return string.CompareOrdinal(x.name, y.name);
	}
	
	// Compare two game objects by their string names in the hierarchy
	static int ProjectileComparison(GameObject x, GameObject y) {
		return string.CompareOrdinal(x.name, y.name);
	}
	
	
	// Does geometry analysis and initialization
	internal virtual void ClientStart(ServerWeapon sw, WeaponPrototype weaponInfo) {
		
		// Store the information we need
		unit = (Unit) sw.unit.clientUnit;
		
		gunnerInfo = sw.gunnerInfo;
		this.weaponInfo = weaponInfo;
		
		// Find the weapon transforms.
		weaponId = sw.weaponId;
		string muzzleName;
		// Grenade weapons are thrown, so the left hand serves as the single muzzle.
		if (weaponInfo.gunnerType == GunnerType.Grenade) {
			muzzleName = string.Format("hand_left");
		}
		else {
			// Infantry always search for gun_01 whatever their weaponId; a vehicle weapon with
			// weaponId 2 searches for "gun_03_muzzle".
			if(unit.GetUnitType() == UnitType.Infantry)
				muzzleName = string.Format("gun_{0:00}_muzzle", 1);
			else
				muzzleName = string.Format("gun_{0:00}_muzzle", weaponId + 1);
		}
		// Rocket and torpedo names always use weaponId + 1, including for infantry.
		string rocketName = string.Format("gun_{0:00}_rocket", weaponId + 1);
		string torpedoName = string.Format("gun_{0:00}_torpedo", weaponId + 1);

		// Find all weapon transforms for the weapon
		foreach (Transform t in unit.GetComponentsInChildren<Transform>(true)) {
			// Contains, not equality, so names such as "gun_01_muzzle_a" and "gun_01_muzzle_b"
			// both become muzzles of this weapon; inactive children are searched too.
			if (t.name.Contains(muzzleName)) {
				weaponTransforms.Add(t);
			}
		}

		// Find all projectiles
		foreach(Renderer rend in unit.GetComponentsInChildren<Renderer>(true)) {
			if (rend.name.Contains(rocketName) || rend.name.Contains(torpedoName)) {
				projectileModels.Add(rend.gameObject);
			}
		}

		// Without this sort the order would follow the hierarchy traversal, and muzzleCounter
		// could pick a different muzzle or projectile model.
		weaponTransforms.Sort(MuzzleComparison);
		projectileModels.Sort(ProjectileComparison);

		// Create the audio sources
		{	
			// The shot container sits on the first muzzle, or on the unit root when no muzzle was
			// found; the low-pass curve is passed only when useLowPassCurve is set.
			if (weaponInfo.shotSounds != null && weaponInfo.shotSounds.Length > 0) {
				shotSoundContainer = new PooledSound();
				ClientWeapon cw = this;
				shotSoundContainer.Setup(weaponTransforms.Count > 0 ? weaponTransforms[0] : unit.transform, cw.weaponInfo.shotSounds, cw.weaponInfo.shotSoundGroup, 
					cw.weaponInfo.shotVolume, cw.weaponInfo.shotMinDist,
					cw.weaponInfo.shotMaxDist, cw.weaponInfo.priorityShift,
					cw.weaponInfo.useLowPassCurve ? cw.weaponInfo.lowPassCurve : null);

				shotSoundContainer.minPitch = cw.weaponInfo.minPitch;
				shotSoundContainer.maxPitch = cw.weaponInfo.maxPitch;
			}
			// Each remaining container is created only when its clip array is non-empty, and this
			// block must follow the shot container because each one is set up from it.
			if (weaponInfo.shortBurstSounds != null && weaponInfo.shortBurstSounds.Length > 0) {
				shortBurstSoundContainer = new PooledSound();
				shortBurstSoundContainer.SetupShared(shotSoundContainer, weaponInfo.shortBurstSounds);
				shortBurstSoundContainer.minPitch = weaponInfo.minPitch;
				shortBurstSoundContainer.maxPitch = weaponInfo.maxPitch;
			}
			if (weaponInfo.longBurstSounds != null && weaponInfo.longBurstSounds.Length > 0) {
				longBurstSoundContainer = new PooledSound();
				longBurstSoundContainer.SetupShared(shotSoundContainer, weaponInfo.longBurstSounds);
				longBurstSoundContainer.minPitch = weaponInfo.minPitch;
				longBurstSoundContainer.maxPitch = weaponInfo.maxPitch;
			}
			if (weaponInfo.preShotSounds != null && weaponInfo.preShotSounds.Length > 0) {
				preShotSoundContainer = new PooledSound();
				preShotSoundContainer.SetupShared(shotSoundContainer, weaponInfo.preShotSounds);
				preShotSoundContainer.minPitch = weaponInfo.minPitch;
				preShotSoundContainer.maxPitch = weaponInfo.maxPitch;
			}
			if (weaponInfo.burstEndSounds != null && weaponInfo.burstEndSounds.Length > 0) {
				burstEndSoundContainer = new PooledSound();
				burstEndSoundContainer.SetupShared(shotSoundContainer, weaponInfo.burstEndSounds);
				burstEndSoundContainer.minPitch = weaponInfo.minPitch;
				burstEndSoundContainer.maxPitch = weaponInfo.maxPitch;
			}
		}
	}


	/// <summary>
	/// Runs every frame and compares server time with lastShotTime, so it does nothing useful until
	/// OnWeaponShoot has run at least once.
	/// </summary>
	internal void ClientUpdate() {

		// Stop the effect if the burst end is given. This is needed for
		// artillery units, the moment burst interval ended, the effect stops.

		if (weaponInfo.stopEffectAtBurstEnd) {
			// lastShotTime is server side time when the last shot happened
			// We add a small delta to make it more certain that
			// we pass it in the same burst, since the later command also uses
			// a timer and its time might be off.
			if (GameLogic.serverTime > lastShotTime + weaponInfo.burstInterval + 0.01f) {
				// Both fields are nulled after stopping, so the burst end sound plays once per
				// burst. With burstInterval 2 and a last shot at 10, the stop happens on the first
				// frame after server time 12.01.
				if (shotEffect || shotEffectOnGround) {
					if (shotEffect) {
						shotEffect.StopEffect(true);
						shotEffect = null;
					}
					if (shotEffectOnGround) {
						shotEffectOnGround.StopEffect(true);
						shotEffectOnGround = null;
					}
					
					// Additionally play the burst end sound effect
					PlayShotSound(WeaponSoundMode.BurstEnd, 0);
				}
			}
		}


		// Client-side projectile pooling
		if (weaponInfo.pooledMultiUseProjectile && weaponInfo.reloadTime > 0f && projectileModels.Count > 0) {
			// Example: reloadTime 4, three models, 2 s since the last shot gives reloadState 0.5
			// and CeilToInt(1.5) = 2, so models 0 and 1 are shown. This loop only activates
			// models; OnWeaponShoot hides them.
			if (IsReloading()) {
				
				float reloadState = Mathf.Clamp((GameLogic.serverTime - lastShotTime) / weaponInfo.reloadTime, 0f, 1f);
				int projectilesToShow = Mathf.CeilToInt(reloadState * projectileModels.Count);
				projectilesToShow = Mathf.Clamp(projectilesToShow, 0, projectileModels.Count);
				
				for (int i = 0; i < projectilesToShow; i++) {
					// The Unity null check skips destroyed entries and slots nulled by non-pooled
					// hand-off.
					if (projectileModels[i]) {
						projectileModels[i].SetActive(true);
					}
				}
			}
		}
	}
	
	/// <summary>
	/// Reads the live gunner entry on every access, so the Is* queries and GetTurretDir always see
	/// the current state.
	/// </summary>
	internal UnitState.GunnerState state {
		get {
			return unit.state.gunners[weaponId];
		}
	}

	/// <summary>
	/// weaponIdx is not used; the sound always plays at muzzle 0.
	/// </summary>
	internal void OnWeaponPreShootSoundEvent(int weaponIdx, WeaponSoundMode soundMode) {
		PlayShotSound(soundMode, 0);
	}

	/// <summary>
	/// Order: muzzle and ground effects, shell, sound, projectile model hand-off, then the
	/// lastShotTime store that ClientUpdate and the next call depend on.
	/// </summary>
	internal void OnWeaponShoot(bool playEffect, bool playShells, WeaponSoundMode soundMode, int muzzleCounter,
	                            DamageSystem.DamageType damageType, Vector3 targetPoint, 
	                            ServerProjectile projectile) {
		
		// Start the muzzle effect for the effect counter weapon
		if (playEffect) {
			// A new effect starts on every shot, or only on the first shot after a gap longer than
			// burstInterval + 0.1. With burstInterval 1 and a last shot at 5.0, a shot at 5.5
			// reuses the running effect.
			if (weaponInfo.playEffectAtEachShot || GameLogic.serverTime > lastShotTime + weaponInfo.burstInterval + 0.1f) {
				// This early return also skips the shell, the sound, the projectile hand-off and
				// the lastShotTime update.
				if (weaponTransforms.Count <= muzzleCounter) {
					Debug.LogError (" ************ weaponTransforms.Count: " + weaponTransforms.Count + " unit: " + unit.name);
					return;
				}
				shotEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect
					(weaponInfo.shotEffect, weaponTransforms[muzzleCounter], true, true);
				if (weaponInfo.shotEffectOnGround || weaponInfo.shotEffectOnGroundRain || weaponInfo.shotEffectOnGroundWinter ||
				    weaponInfo.shotEffectOnGroundInWater) {
					
					// Check if unit is visible on screen
					Vector3 shotGroundPos;
					switch (weaponInfo.shotEffectOnGroundPositionMode) {
					case ShotEffectOnGroundPositionMode.Muzzle:
						shotGroundPos = weaponTransforms[muzzleCounter].position;
						break;
					case ShotEffectOnGroundPositionMode.Unit:
						shotGroundPos = unit.transform.position;
						break;
					default:
						shotGroundPos = unit.transform.position;
						break;
					}
					// Ground effects are created only when CheckSphere, tested with a 10-unit
					// sphere around the chosen position, returns less than 1.
					if (MonoBehaviourSingleton<CameraControl>.instance.mainCameraFrustum.CheckSphere(shotGroundPos, 10f) < 1) {

						// Combines the server tilt with the hull yaw plus the turret direction, so
						// the ground effect faces the firing direction.
						Quaternion shotGroundRot = unit.ServerTilt * 
									Quaternion.Euler(new Vector3(0, unit.ServerYaw.degrees + GetTurretDir().degrees, 0));

						var terrainType = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(shotGroundPos, true).terrain;
						// Only one ground variant plays, in priority order: water, then snow, then
						// rain, then plain. The water variant uses an identity rotation and is not
						// stored, so ClientUpdate never stops it.
						if (weaponInfo.shotEffectOnGroundInWater && TerrainTypeHelper.IsWater(terrainType)) {
							shotGroundPos = TerrainManager.AlignToWater(shotGroundPos, 0f);
							shotGroundRot = Quaternion.identity;
							MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(weaponInfo.shotEffectOnGroundInWater, shotGroundPos, shotGroundRot);
						}
						else if (weaponInfo.shotEffectOnGroundWinter && MonoBehaviourSingletonEditMode<WeatherControl>.Instance.enableSnow) {
							shotEffectOnGround = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect
								(weaponInfo.shotEffectOnGroundWinter, shotGroundPos, shotGroundRot);
						}
						// effects could require rain, or be effective at any weather condition - no snow!
						else if (weaponInfo.shotEffectOnGroundRain && MonoBehaviourSingletonEditMode<WeatherControl>.Instance.rainyEffectsNeeded) {
							shotEffectOnGround = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect
								(weaponInfo.shotEffectOnGroundRain, shotGroundPos, shotGroundRot);
						}
						// if one of the above effects is played, dont play the normal effect
						else if (weaponInfo.shotEffectOnGround) {
							shotEffectOnGround = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect
								(weaponInfo.shotEffectOnGround, shotGroundPos, shotGroundRot);
						}
					}
				}
			}
		}

		// Shoot empty shell if the weapon shell is assigned
		if (playShells && weaponInfo.emptyShellEffect != null) {
			// The shell starts shellSourceOffset units behind the muzzle along its forward axis
			// and takes the muzzle rotation.
			Vector3 pos = weaponTransforms[muzzleCounter].position - weaponInfo.shellSourceOffset*weaponTransforms[muzzleCounter].forward;
			Quaternion rot = weaponTransforms[muzzleCounter].rotation;
			
			MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(
				weaponInfo.emptyShellEffect, pos, rot);
		}
		
		// Play shot sound for the single muzzle
		{
			PlayShotSound(soundMode, muzzleCounter);
		}
		
		// Projectile attach
		if (projectileModels.Count > muzzleCounter && projectileModels[muzzleCounter] && projectile.clientProjectile)
		{
			GameObject projectileModel = null;
			ClientWeapon clientWeapon = this;
			
			// Pooled weapon - get from pool or clone new
			if (weaponInfo.pooledMultiUseProjectile) {
				// Reuses a pooled copy when one is available; a popped entry that Unity has
				// destroyed compares as null and is replaced by a clone.
				int poolSize = projectileModelPool.Count;
				if (poolSize > 0) {
					projectileModel = projectileModelPool.Pop();
				}
				if (projectileModel == null) {
					// Clones the source model, so the source itself never leaves the weapon in
					// pooled mode.
					projectileModel = (GameObject) Object.Instantiate(projectileModels[muzzleCounter]);
				}
				// Hide the main source from rendering, and don't return it to pool when the shell is destroyed
				projectileModels[muzzleCounter].SetActive(false);
			}
			// No pool - get directly from array
			else {
				// Non-pooled models are handed off once: the slot is nulled, so later shots at
				// this muzzle attach nothing, and no weapon is passed back for pooling.
				projectileModel = projectileModels[muzzleCounter];
				projectileModels[muzzleCounter] = null;
				clientWeapon = null;
			}
			
			// If we found a new model to attach, attach it
			if (projectileModel != null) {
				// In pooled mode this weapon goes along with the model so the copy can come back
				// through ReturnObjectToPool; in non-pooled mode null is passed.
				projectile.clientProjectile.AttachProjectileModel(projectileModel, clientWeapon);
			}
		}
		
		// Store the last shot time
		lastShotTime = GameLogic.serverTime;
	}


	// Puts a pooled object back to its pool (defined in the Weapon class)
	internal void ReturnObjectToPool(GameObject pooledObject) {
		// Deactivates the copy and puts it back under the unit at local origin before pushing it,
		// so the next pooled shot can Pop it and use it directly.
		if (pooledObject == null) {
			return;
		}
		
		pooledObject.SetActive(false);
		pooledObject.transform.parent = unit.transform;
		pooledObject.transform.localPosition = Vector3.zero;
		pooledObject.transform.localRotation = Quaternion.identity;
		projectileModelPool.Push(pooledObject);
	}

	
	private void PlayShotSound(WeaponSoundMode soundMode, int muzzleCounter) {
		// Guards every branch below, which all index weaponTransforms with muzzleCounter.
		if (muzzleCounter >= weaponTransforms.Count) {
			Debug.LogError("Trying to play sound at muzzle " + muzzleCounter +
			               " while having only " + weaponTransforms.Count + " muzzles in unit: " +
			               unit.name);
			return;
		}
		
		// Each mode has its own check; a missing Short, Long, PreShot or BurstEnd container is
		// logged, while a missing Normal container is skipped without a log.
		if (soundMode == WeaponSoundMode.Short) {
			if (shortBurstSoundContainer == null) {
				Debug.Log("Unit " + unit.name + " weapon has no short burst sound!");
			}
			
			if (shortBurstSoundContainer != null) {
				shortBurstSoundContainer.AttachTo(weaponTransforms[muzzleCounter]);
				shortBurstSoundContainer.Play(true);
			}
		}
		if (soundMode == WeaponSoundMode.Normal && shotSoundContainer != null) {
			shotSoundContainer.AttachTo(weaponTransforms[muzzleCounter]);
			shotSoundContainer.Play(true);
		}
		if (soundMode == WeaponSoundMode.Long) {
			if (longBurstSoundContainer == null) {
				Debug.Log("Unit " + unit.name + " weapon has no long burst sound!");
			}
			
			if (longBurstSoundContainer != null) {
				longBurstSoundContainer.AttachTo(weaponTransforms[muzzleCounter]);
				longBurstSoundContainer.Play(true);
			}
		}
		if (soundMode == WeaponSoundMode.PreShot) {
			if (preShotSoundContainer == null) {
				Debug.Log("Unit " + unit.name + " weapon has no load sound!");
			}
			
			if (preShotSoundContainer != null) {
				preShotSoundContainer.AttachTo(weaponTransforms[muzzleCounter]);
				preShotSoundContainer.Play(true);
			}
		}
		if (soundMode == WeaponSoundMode.BurstEnd) {
			if (burstEndSoundContainer == null) {
				Debug.Log("Unit " + unit.name + " weapon has no burst end sound!");
			}
			
			if (burstEndSoundContainer != null) {
				burstEndSoundContainer.AttachTo(weaponTransforms[muzzleCounter]);
				burstEndSoundContainer.Play(true);
			}
		}
	}
	
	
	/// <summary>
	/// Lists the utility and melee gunner types; for these GetMaxGroundAreaEffectRadius returns 0,
	/// so CanAttackGround is false.
	/// </summary>
	internal bool IsSpecialGunner() {
		return weaponInfo.gunnerType == GunnerType.Repairkit || weaponInfo.gunnerType == GunnerType.RepairManager || weaponInfo.gunnerType == GunnerType.ReinforceManager ||
			weaponInfo.gunnerType == GunnerType.Medkit || weaponInfo.gunnerType == GunnerType.AmmoSupplykit || weaponInfo.gunnerType == GunnerType.AmmoSupplyManager ||
			weaponInfo.gunnerType == GunnerType.FuelSupplykit || weaponInfo.gunnerType == GunnerType.FuelSupplyManager || weaponInfo.gunnerType == GunnerType.Mine ||
			weaponInfo.gunnerType == GunnerType.MineDetector || weaponInfo.gunnerType == GunnerType.MineKit || weaponInfo.gunnerType == GunnerType.TNTKit || weaponInfo.gunnerType == GunnerType.Shovel ||
			weaponInfo.gunnerType == GunnerType.HeavyGun || weaponInfo.gunnerType == GunnerType.BanzaiCharge || weaponInfo.gunnerType == GunnerType.MedicineHealManager || weaponInfo.gunnerType == GunnerType.MedicineKit;
	}
	
	internal bool CanAttackGround() {
		return GetMaxGroundAreaEffectRadius() > 0;
	}


	/// <summary>
	/// Without a turret the limits stay 0 and are widened only by alignmentTolerance, so with a
	/// tolerance of 10 the target must lie within -10 to 10 degrees of the hull yaw.
	/// </summary>
	internal bool CanHandleTargetWithoutMove(Vec2 targetPos) {
		float turretLeft = 0, turretRight = 0;
		if (HasTurret()) {
			if (!GetTurretLimits(ref turretLeft, ref turretRight)) {
				// If the turret is not limited, it can point at any direction
				return true;
			}
		}
		
		turretLeft -= gunnerInfo.alignmentTolerance;
		turretRight += gunnerInfo.alignmentTolerance;
		

		// Bearing to the target from the server position, relative to the hull yaw, so it can be
		// compared with turret limits given in hull space.
		Angle angleToPoint = Angle.FromDir(targetPos - (Vec2)unit.ServerPosition) - unit.ServerYaw;
		
		if (turretLeft < turretRight) {
			return (angleToPoint.degrees >= turretLeft && angleToPoint.degrees <= turretRight);
		}
		else {
			// The arc crosses the wrap point: with left 160 and right -160, bearings of 170 or
			// -170 pass and 0 fails.
			return (angleToPoint.degrees >= turretLeft || angleToPoint.degrees <= turretRight);
		}
	}
	
	internal bool HasTurret() {
		return gunnerInfo.turretSpeed > 0;
	}
	
	internal bool GetTurretLimits(ref float left, ref float right) {

		// When the crew manager holds more units than crew plus passengers, a fixed arc of -20 to
		// 20 degrees is returned.
		if (unit.serverUnit.crewManager.units.Count > unit.GetCrewNumber() + unit.prototype.passengerNumber) {
			// Turret is lost
			left = -20;
			right = 20;
			return true;
		}
		else if (gunnerInfo.rotationLimitLeft != 0 || gunnerInfo.rotationLimitRight != 0) {
			// Limits are taken relative to baseRotation and normalised through Angle; a return of
			// false means the turret can rotate freely.
			left = Angle.FromDegrees(gunnerInfo.baseRotation + gunnerInfo.rotationLimitLeft).degrees;
			right = Angle.FromDegrees(gunnerInfo.baseRotation + gunnerInfo.rotationLimitRight).degrees;
			return true;
		}
		
		return false;
	}
	
	/// <summary>
	/// Largest high-explosive radius among projectiles that still have ammo; returns 0 when none
	/// has ammo.
	/// </summary>
	internal float GetMaxGroundAreaEffectRadius() {
		if (IsSpecialGunner()) {
			return 0;
		}
		float effectRadius = 0;
		
		for (int i = 0; i < weaponInfo.projectiles.Length; i++) {
			if (unit.state.resources.GetAmmoCount(weaponInfo.projectiles[i].ammo) == 0)
				continue;
			
			effectRadius = Mathf.Max(effectRadius, weaponInfo.projectiles[i].highExplosiveRadius);
		}
		return effectRadius;
	}
	
	internal int GetAmmoCount() {
		int total = 0;
		int max = weaponInfo.projectiles.Length;
		for (int i = 0; i < max; ++i) {
			// Sums GetAmmoCount over each projectile's ammo type.
			total += unit.state.resources.GetAmmoCount(weaponInfo.projectiles[i].ammo);
		}
		
		return total;
	}

	internal Angle GetTurretDir() {
		return state.turretDir;
	}

	internal bool IsReloading() {
		return state.isReloading;
	}
	
	internal bool IsFighting() {
		return state.isCommandValid;
	}
	
	internal bool IsHealing() {
		if (weaponInfo.gunnerType != GunnerType.Medkit && weaponInfo.gunnerType != GunnerType.MedicineKit) {
			return false;
		}
		// Healing needs actionCounter above 0, while repairing needs it above 1 or a pending
		// additional action.
		return state.isCommandValid && state.isReadyToShoot && state.actionCounter > 0;
	}

	internal bool IsRepairing() {
		if (weaponInfo.gunnerType != GunnerType.Repairkit) {
			return false;
		}
		
		return state.isCommandValid && state.isReadyToShoot && (state.actionCounter > 1 || state.requiresAdditionalAction);
	}
	
	internal bool IsAmmoLoading() {
		if (weaponInfo.gunnerType != GunnerType.AmmoSupplykit) {
			return false;
		}
		
		return state.isCommandValid && state.isReadyToShoot && (state.actionCounter > 0 || state.requiresAdditionalAction);
	}
	
	internal bool IsFuelLoading() {
		if (weaponInfo.gunnerType != GunnerType.FuelSupplykit) {
			return false;
		}
		
		return state.isCommandValid && state.isReadyToShoot && (state.actionCounter > 0 || state.requiresAdditionalAction);
	}
	
	internal bool IsBanzaiAttack() {
		if (weaponInfo.gunnerType != GunnerType.BanzaiCharge) {
			return false;
		}

		// actionCounter >= 0 also accepts a counter of exactly zero.
		return state.isCommandValid && state.isReadyToShoot && state.actionCounter >= 0f;
	}

	internal float MaxRange {
		get {
			PlayerProfile playerProfile = MetaGameSingleton<PlayerProfile>.instance;
			if (playerProfile.IsSkillAvaliable(unit.state.player, SkillType.HandheldWeaponTraining, unit.prototype.subtype)) {
				// Adds a percentage bonus: maxRange 100 with maxRangeIncreaseOfWeaponTraining 20
				// gives 120.
				return weaponInfo.maxRange * (1f + 0.01f * DamageSystemPrototype.instance.maxRangeIncreaseOfWeaponTraining);
			}
			return weaponInfo.maxRange;
		}
	}
	
	internal float FightingRange {
		get {
			if (weaponInfo.gunnerType == GunnerType.Medkit || weaponInfo.gunnerType == GunnerType.MedicineKit)
			{
				// Medkits close to half range, supply and repair types to 0.8, and every other
				// type to 0.9 of MaxRange.
				return MaxRange * 0.5f;
			}
			if(weaponInfo.gunnerType == GunnerType.AmmoSupplyManager ||	weaponInfo.gunnerType == GunnerType.FuelSupplyManager ||
				weaponInfo.gunnerType == GunnerType.RepairManager || weaponInfo.gunnerType == GunnerType.AmmoSelfSupply ||
				weaponInfo.gunnerType == GunnerType.Demolisher || weaponInfo.gunnerType == GunnerType.MedicineHealManager ||
				weaponInfo.gunnerType == GunnerType.ReinforceManager)
			{
				return MaxRange * 0.8f;
			}
			return MaxRange * 0.9f;
		}
	}
	
	public float MinFightingRange {
		get {
			// Ten percent of the way from minRange to MaxRange: minRange 10 and MaxRange 110 give
			// 20.
			return weaponInfo.minRange + (MaxRange - weaponInfo.minRange) * 0.1f;
		}
	}

	internal float Scatter {
		get {
			PlayerProfile playerProfile = MetaGameSingleton<PlayerProfile>.instance;
			// Weapon training or an elite ground vehicle lowers scatter by a percentage: scatter 5
			// with a decrease of 20 gives 4.
			if (playerProfile.IsSkillAvaliable(unit.state.player, SkillType.HandheldWeaponTraining, unit.prototype.subtype) || (unit.IsGroundVehicle() && unit.state.elite) ) {
				return weaponInfo.scatter * (1f - 0.01f * DamageSystemPrototype.instance.scatterDecreaseOfWeaponTraining);
			}
			return weaponInfo.scatter;
		}
	}
	
	internal bool HasSound(ServerProjectile projectile) {
		// True only for general and indirect-fire weapons whose projectile deals damage.
		return (weaponInfo.gunnerType == GunnerType.GeneralWeapon || weaponInfo.gunnerType == GunnerType.IndirectFire)
					&& projectile.prototype.damage > 0;
	}
}
