/*
 * Runs the server-side firing cycle for one weapon of a unit. It checks ammo and whether the
 * weapon can act, keeps the pre-shot, burst, reshot and reload timers, and picks which projectile
 * to fire. It also resolves damage, creates projectiles with scatter, and handles turret
 * elevation, range and alignment. Each update, ServerPreUpdate counts down
 * gunner.state.nextShotTime; ServerUpdate then runs the gates, counts down preShotTime and calls
 * Shoot. Shoot spends ammo, advances the burst and reload state through ShootTime, applies damage
 * through the damage system, and spawns projectiles through ShootProjectile and CreateProjectile.
 * Timing and progress live in gunner.state, and ServerStart must run first because every other
 * method reads the fields it sets.
 */
using System.Collections.Generic;
using Kite;
using UnityEngine;

public class ServerWeapon
{
	internal ServerUnit unit;

	internal Gunner gunner;

	internal int weaponId;

	/// <summary>
	/// Index of the muzzle that fires next. ShootProjectile advances it modulo the model's muzzle
	/// count, and it chooses both the launch transform and the barrel scatter pattern.
	/// </summary>
	internal int muzzleCounter;

	internal float controlledRandom;

	/// <summary>
	/// Radius used for random impact offsets. ServerStart copies it once from gunner.Scatter, so
	/// later changes to the gunner are not seen here.
	/// </summary>
	internal float scatter;

	internal int scatterCounter;

	internal Vector3 targetLastPosition;

	internal GunnerProperties gunnerInfo;

	internal WeaponPrototype weaponInfo;

	/// <summary>
	/// Seconds left before the next shot of a burst cycle. It is reset to GetPreshotDelay after
	/// each full burst, and that exact reset value is what ServerUpdate uses to detect that a new
	/// pre-shot is starting.
	/// </summary>
	protected float preShotTime;

	/// <summary>
	/// Set when a pre-shot starts and cleared when Shoot runs. While it is set, ServerUpdate does
	/// not wait on the unit group's delayed-shoot frame, so a pre-shot that has started is never
	/// stalled halfway.
	/// </summary>
	private bool hasPreShotBegun;

	/// <summary>
	/// Makes sure the advance pre-shot sound event is sent at most once per burst cycle. Every
	/// reset path sets it back to true.
	/// </summary>
	private bool playPreShotSound = true;

	/// <summary>
	/// Countdown, lowered by 0.05 per ServerUpdate, during which the unit stays locked after a
	/// pre-shot begins. When it reaches zero, unit.Unlock is called.
	/// </summary>
	private float lockCommandTime;

	/// <summary>
	/// Number of full bursts fired since the last reload. ShootTime compares it with
	/// weaponInfo.reloadAfterShotNumber.
	/// </summary>
	private int shotCounter;

	/// <summary>
	/// Shot count of the current burst. It may differ from weaponInfo.burstCount when variable
	/// bursts are on, and it is rolled again by ReinitBurst after every burst.
	/// </summary>
	private int currentBurstCount;

	/// <summary>
	/// Shots already fired in the current burst, counted from 0. ShootTime resets it when the burst
	/// is complete.
	/// </summary>
	internal int burstCounter;

	/// <summary>
	/// Nominal length of a burst in seconds, burstCount times burstInterval. For example, 5 shots
	/// at 0.2 give 1.0. ServerPreUpdate divides by it to get shotProgress.
	/// </summary>
	private float burstDuration;

	/// <summary>
	/// Current barrel pitch. ElevateTo and ResetElevation move it gradually toward a target at
	/// elevationSpeed times 0.05 per call.
	/// </summary>
	internal Angle elevation;

	/// <summary>
	/// Scatter offset and muzzle position of the last miss. The LowDevianceBarrels mode chains
	/// later muzzles from them so that a volley lands in a tight pattern.
	/// </summary>
	private Vector3 prevScatterVec;

	private Vector3 prevWeaponPos;

	/// <summary>
	/// Factor applied to gunnerInfo.operativeHeight. An operative height of 10 allows firing up to
	/// 15 above the terrain surface.
	/// </summary>
	private const float heightTolerance = 1.5f;

	/// <summary>
	/// Reload flag stored in the shared gunner state, so any code that reads gunner.state sees the
	/// same value.
	/// </summary>
	private bool isReloading
	{
		get
		{
			return gunner.state.isReloading;
		}
		set
		{
			gunner.state.isReloading = value;
		}
	}

	internal Angle turretDir
	{
		get
		{
			return gunner.state.turretDir;
		}
		set
		{
			gunner.state.turretDir = value;
		}
	}

	/// <summary>
	/// The order of steps matters here. weaponInfo must be set before ReinitBurst and burstDuration
	/// read it, and unit must be set before GetPreshotDelay reads unit.state.activationDelay.
	/// Gunner properties come from the GunnerInfo's nested prototype when that reference evaluates
	/// true, and otherwise from the GunnerInfo itself.
	/// </summary>
	internal virtual void ServerStart(ServerUnit unit, GunnerInfo prototype, Gunner gunner)
	{
		this.unit = unit;
		gunnerInfo = (prototype.prototype ? prototype.prototype.properties : prototype.properties);
		weaponInfo = prototype.weapon;
		this.gunner = gunner;
		turretDir = Angle.FromDegrees(gunnerInfo.baseRotation);
		scatter = gunner.Scatter;
		ReinitBurst();
		controlledRandom = ServerRandom.Range(0f, 1f);
		burstDuration = weaponInfo.burstCount * weaponInfo.burstInterval;
		preShotTime = GetPreshotDelay();
		playPreShotSound = true;
	}

	/// <summary>
	/// Full pre-shot wait: the weapon's own preShotTime plus the unit's activation delay.
	/// ServerUpdate and GetRemainingPreShotTimeFraction compare against this value, so both must
	/// agree on it.
	/// </summary>
	protected float GetPreshotDelay()
	{
		return weaponInfo.preShotTime + unit.state.activationDelay;
	}

	/// <summary>
	/// With variable bursts and a base count above 1, the count is drawn randomly around
	/// burstCount. For example, burstCount 5 with a maximum difference of 2 calls Range(3, 8).
	/// Otherwise the count is fixed at burstCount.
	/// </summary>
	private void ReinitBurst()
	{
		if (weaponInfo.burstCount > 1 && weaponInfo.variableBursts)
		{
			currentBurstCount = ServerRandom.Range(weaponInfo.burstCount - weaponInfo.maxVariableBurstCountDifference, weaponInfo.burstCount + weaponInfo.maxVariableBurstCountDifference + 1);
		}
		else
		{
			currentBurstCount = weaponInfo.burstCount;
		}
	}

	/// <summary>
	/// Restarts only the pre-shot phase. Burst and reload counters are left as they are, unlike
	/// ResetToReload.
	/// </summary>
	internal virtual void Reset()
	{
		preShotTime = GetPreshotDelay();
		hasPreShotBegun = false;
		playPreShotSound = true;
	}

	/// <summary>
	/// Forces a full reload. It sets nextShotTime to ReloadTime, clears the shot and burst
	/// counters, stops firing, restarts the pre-shot and rolls a new burst size.
	/// </summary>
	internal virtual void ResetToReload()
	{
		isReloading = true;
		gunner.state.nextShotTime = gunner.ReloadTime;
		shotCounter = 0;
		burstCounter = 0;
		gunner.state.isFiring = false;
		preShotTime = GetPreshotDelay();
		playPreShotSound = true;
		ReinitBurst();
	}

	/// <summary>
	/// Checks ammo first. When the gunner's command is a special-ammo attack, only that ammo type
	/// is checked, in the priority APCR, improved HE, ImprovedFirePower2, then reinforce. Otherwise
	/// the summed count of all usable ammo must be non-zero. After that, a stance change in
	/// progress, or a damaged gun on weapon 0, makes the weapon non-operational.
	/// </summary>
	internal bool IsOperational()
	{
		bool apcrAttack = false;
		bool improvedHEAttack = false;
		bool improvedFirePower2Attack = false;
		bool reinforceCommand = false;
		// Without a current command, all four query flags stay false and the check falls through
		// to total ammo.
		if (gunner.CurrentCommand != null)
		{
			apcrAttack = gunner.CurrentCommand.QueryCommand(new Gunner.GunnerCommand.CommandQuery((UnitCommand cmd) => cmd.IsAPCRAttack()));
			improvedHEAttack = gunner.CurrentCommand.QueryCommand(new Gunner.GunnerCommand.CommandQuery((UnitCommand cmd) => cmd.IsImprovedHEAttack()));
			improvedFirePower2Attack = gunner.CurrentCommand.QueryCommand(new Gunner.GunnerCommand.CommandQuery((UnitCommand cmd) => cmd.IsImprovedFirePower2Attack()));
			reinforceCommand = gunner.CurrentCommand.QueryCommand(new Gunner.GunnerCommand.CommandQuery((UnitCommand cmd) => cmd.IsReinforceCommand()));
		}
		if (apcrAttack)
		{
			if (GetAmmoCount(AmmoType.APCR) <= 0)
			{
				return false;
			}
		}
		else if (improvedHEAttack)
		{
			if (GetAmmoCount(AmmoType.ImprovedHE) <= 0)
			{
				return false;
			}
		}
		else if (improvedFirePower2Attack)
		{
			if (GetAmmoCount(AmmoType.ImprovedFirePower2) <= 0)
			{
				return false;
			}
		}
		else if (reinforceCommand)
		{
			if (GetAmmoCount(AmmoType.Reinforce) <= 0)
			{
				return false;
			}
		}
		else if (GetAmmoCount() == 0)
		{
			return false;
		}
		if (unit.currentCommand != null && unit.currentCommand.IsStanceChanging())
		{
			return false;
		}
		if (unit.state.gunDamaged && weaponId == 0)
		{
			return false;
		}
		return true;
	}

	internal bool IsReloading()
	{
		return isReloading;
	}

	/// <summary>
	/// Returns the sum of all ammo types the gunner can use to fire. (ie: MG can use either MG Bullet or Ammo, so this returns the total of both)
	/// </summary>
	internal int GetAmmoCount()
	{
		// Warship modules count as always supplied, so their weapons never run dry through this
		// check.
		if (unit.IsWarshipModule())
		{
			return 1;
		}
		int total = 0;
		int i = 0;
		// Adds GetAmmoCount for each projectile entry in turn, so each entry contributes whatever
		// its own ammo type reports.
		for (int count = weaponInfo.projectiles.Length; i < count; i++)
		{
			total += GetAmmoCount(weaponInfo.projectiles[i].ammo);
		}
		return total;
	}

	/// <summary>
	/// Returns the ammo reserves for the specific ammo type
	/// </summary>
	internal int GetAmmoCount(AmmoType ammo)
	{
		// The checks run in order and the first match wins. A banzai-charge gunner on a non-human
		// player with the charge disabled reports 0. Self-supplying, deployer, demolisher and
		// satchel-charge gunners always report 1.
		if (weaponInfo.gunnerType == GunnerType.BanzaiCharge && !unit.state.banzaiChargeEnabled && !MonoBehaviourSingleton<GameLogic>.instance.IsHuman(unit.state.player))
		{
			return 0;
		}
		if (weaponInfo.gunnerType == GunnerType.AmmoSelfSupply || weaponInfo.gunnerType == GunnerType.Deployer || weaponInfo.gunnerType == GunnerType.Demolisher || weaponInfo.gunnerType == GunnerType.SatchelCharge)
		{
			return 1;
		}
		// Any positive supply ammo lets the Bullet type report 1, whatever the real bullet count
		// is.
		if (ammo == AmmoType.Bullet && unit.state.resources.supply.ammo > 0f)
		{
			return 1;
		}
		// A unit operating a module takes owner-ammo types from its owner unit's resources instead
		// of its own.
		if (AmmoHelper.IsOwnerAmmo(ammo) && unit.IsOperatingModule())
		{
			return unit.ownerUnit.state.resources.GetAmmoCount(ammo);
		}
		return unit.state.resources.GetAmmoCount(ammo);
	}

	internal void ServerPreUpdate()
	{
		// nextShotTime is lowered by 0.05 each call and clamped to zero only after the progress
		// values are worked out, so the progress values see the unclamped time. For example,
		// burstCounter 1, interval 0.2, nextShotTime 0.1 and burstDuration 1.0 give shotProgress
		// (0.2 + 0.2 − 0.1) / 1.0 = 0.3.
		if (gunner.state.nextShotTime > 0f)
		{
			gunner.state.nextShotTime -= 0.05f;
			if (!gunner.state.isReloading && gunner.CurrentCommand.CommandType != UnitCommandType.None && gunner.state.nextShotTime != 0f)
			{
				gunner.state.shotProgress = (burstCounter * weaponInfo.burstInterval + weaponInfo.burstInterval - gunner.state.nextShotTime) / burstDuration;
			}
			if (isReloading)
			{
				gunner.state.shotProgress = 0f;
				gunner.state.reloadProgress = gunner.state.nextShotTime / gunner.ReloadTime;
			}
			if (gunner.state.nextShotTime < 0f)
			{
				gunner.state.nextShotTime = 0f;
			}
		}
		// The reload ends on the first pre-update in which the timer has run out, which lets
		// IsArmed report true again.
		if (isReloading && gunner.state.nextShotTime <= 0f)
		{
			isReloading = false;
			gunner.state.reloadProgress = 0f;
		}
	}

	/// <summary>
	/// Returns false if Gunner is still in some Reshot or ReloadTime
	/// </summary>
	internal bool IsArmed()
	{
		return gunner.state.nextShotTime <= 0f;
	}

	internal virtual void ServerUpdate()
	{
		// No weapon logic runs while the game is counting down.
		if (MonoBehaviourSingleton<GameLogic>.instance.isCountingDown)
		{
			return;
		}
		// Gunners that delay after shooting wait until the unit group's shared frame gate has
		// passed. A pre-shot that has already begun ignores the gate.
		if (!hasPreShotBegun && gunner.ShouldDelayAfterShoot() && unit.unitGroup != null && MonoBehaviourSingleton<GameLogic>.instance.frameCount < unit.unitGroup.nextPossibleDelayedShootFrameCount)
		{
			return;
		}
		if (lockCommandTime > 0f)
		{
			lockCommandTime -= 0.05f;
			if (lockCommandTime <= 0f)
			{
				unit.Unlock();
			}
		}
		// The special-ammo flags are read before the gates run so that projectile selection
		// further down uses the same command state.
		bool apcrAttack = gunner.CurrentCommand.QueryCommand(new Gunner.GunnerCommand.CommandQuery((UnitCommand cmd) => cmd.IsAPCRAttack()));
		bool improvedHEAttack = gunner.CurrentCommand.QueryCommand(new Gunner.GunnerCommand.CommandQuery((UnitCommand cmd) => cmd.IsImprovedHEAttack()));
		bool improvedFirePower2Attack = gunner.CurrentCommand.QueryCommand(new Gunner.GunnerCommand.CommandQuery((UnitCommand cmd) => cmd.IsImprovedFirePower2Attack()));
		// Every gate must pass on each update: ammo and operability, no shot or reload timer
		// pending, a valid target, and range, alignment or height readiness. If any gate fails,
		// preShotTime stops counting down until the gates pass again.
		if (IsOperational() && IsArmed() && gunner.CurrentCommand.HasValidShootTarget() && IsReadyToShoot())
		{
			// preShotTime still equals its full delay only on the first update of a new pre-shot,
			// so the one-time start actions below run once per burst cycle.
			if (Mathf.Abs(preShotTime - GetPreshotDelay()) < Mathf.Epsilon)
			{
				hasPreShotBegun = true;
				// A heavy gun deployer is marked busy for the whole pre-shot and switched to its
				// Deploying state.
				if (this is ServerHeavyGunDeployer)
				{
					unit.deployingInProgress = true;
					unit.SetToBusy(0f, preShotTime);
					(this as ServerHeavyGunDeployer).CurrentState = ServerHeavyGunDeployer.State.Deploying;
				}
				unit.AddEvent(new OnWeaponPrepareShootEvent());
				// Towed guns, mounted artillery and dug-in positions also send the prepare event
				// to every crew member that is not null.
				if (unit.prototype.subtype == Subtype.TowedArtillery || unit.prototype.subtype == Subtype.TowedAntiTank || Utils.HasAnyFlag(unit.prototype.auxType, AuxiliaryType.MountedArtillery | AuxiliaryType.DiggedHole))
				{
					for (int i = 0; i < unit.crewManager.units.Count; i++)
					{
						ServerUnit serverUnit = unit.crewManager.units[i];
						if (serverUnit != null)
						{
							serverUnit.AddEvent(new OnWeaponPrepareShootEvent());
						}
					}
				}
				if (gunnerInfo.lockCommandTime > 0f)
				{
					lockCommandTime = gunnerInfo.lockCommandTime;
					unit.Lock(weaponId);
				}
				// This sets the group gate that other weapons check in the early return above. The
				// delay, chosen by AI strength, is multiplied by 20 and truncated to frames. For
				// example, a delay of 1.5 becomes 30 frames past the current frame.
				if (gunner.ShouldDelayAfterShoot())
				{
					Player player = unit.GetPlayer();
					UnitGroup unitGroup = unit.unitGroup;
					if (unitGroup != null && player != null)
					{
						float delay = ((player.aiStrength == Player.AIStrength.Easy) ? SkillSystemPrototype.instance.equipmentUsageEasyPlayerDelay : SkillSystemPrototype.instance.equipmentUsageNormalPlayerDelay);
						unitGroup.nextPossibleDelayedShootFrameCount = MonoBehaviourSingleton<GameLogic>.instance.frameCount + (int)(delay * 20f);
					}
				}
			}
			// The sound fires once preShotTime has fallen to or below the advance amount, so the
			// client hears the shot ahead of the projectile.
			if (playPreShotSound && weaponInfo.playSoundInAdvaceAmount > 0f && preShotTime <= weaponInfo.playSoundInAdvaceAmount)
			{
				ClientWeapon.WeaponSoundMode mode = ClientWeapon.WeaponSoundMode.PreShot;
				unit.AddEvent(new OnWeaponPreShootSoundEvent(weaponId, mode));
				playPreShotSound = false;
			}
			if (preShotTime > 0f)
			{
				preShotTime -= 0.05f;
			}
			else
			{
				// Picks the projectile in priority order: special-ammo attacks, naval deploy
				// commands, area attack on a point, best projectile for the target unit, then
				// index 0 for manual fire. If the result stays −1, for example because there is no
				// ammo of the needed kind, nothing is fired and preShotTime stays at or below
				// zero, so the next update tries again.
				int projectileIdx = -1;
				if (apcrAttack)
				{
					projectileIdx = GetProjectileIdx(ProjectileType.AP, AmmoType.APCR);
				}
				else if (improvedHEAttack)
				{
					projectileIdx = GetProjectileIdx(ProjectileType.HE, AmmoType.ImprovedHE);
				}
				else if (improvedFirePower2Attack)
				{
					projectileIdx = GetProjectileIdx(ProjectileType.HE, AmmoType.ImprovedFirePower2);
				}
				else if (gunner.CurrentCommand.CommandType == UnitCommandType.DeployFighter || gunner.CurrentCommand.CommandType == UnitCommandType.DeployBomber || gunner.CurrentCommand.CommandType == UnitCommandType.DeployTorpedoBomber)
				{
					projectileIdx = GetNavalProjectile(gunner.CurrentCommand.CommandType);
				}
				else if (gunner.CurrentCommand.IsAttackingPoint())
				{
					projectileIdx = GetBestAreaProjectileIdx();
				}
				else if (gunner.CurrentCommand.TargetUnit != null)
				{
					projectileIdx = GetBestProjectileIdx(gunner.CurrentCommand.TargetUnit.prototype.type);
				}
				else if (gunner.CurrentCommand.IsManual())
				{
					projectileIdx = 0;
				}
				if (projectileIdx > -1)
				{
					Shoot(projectileIdx);
				}
			}
		}
	}

	/// <summary>
	/// Maps each naval deploy command to a fixed projectile slot, 0 to 2. Any other command logs an
	/// error and returns −1, which ServerUpdate treats as "do not shoot".
	/// </summary>
	private int GetNavalProjectile(UnitCommandType commandType)
	{
		switch (commandType)
		{
		case UnitCommandType.DeployFighter:
			return 0;
		case UnitCommandType.DeployBomber:
			return 1;
		case UnitCommandType.DeployTorpedoBomber:
			return 2;
		default:
			Debug.LogError("No proper Naval Deploy command supplied");
			break;
		}
		return -1;
	}

	/// <summary>
	/// Only the first shot of a burst makes a sound, unless every shot is set to play one. That
	/// sound is Normal when the rolled burst matches the nominal count, Short when it is smaller
	/// and Long when it is larger. All later shots return None.
	/// </summary>
	internal ClientWeapon.WeaponSoundMode GetSoundMode()
	{
		ClientWeapon.WeaponSoundMode result = ClientWeapon.WeaponSoundMode.None;
		if (weaponInfo.playSoundAtEachShot)
		{
			result = ClientWeapon.WeaponSoundMode.Normal;
		}
		else if (burstCounter == 0)
		{
			if (currentBurstCount == weaponInfo.burstCount)
			{
				result = ClientWeapon.WeaponSoundMode.Normal;
			}
			else if (currentBurstCount < weaponInfo.burstCount)
			{
				result = ClientWeapon.WeaponSoundMode.Short;
			}
			else
			{
				result = ClientWeapon.WeaponSoundMode.Long;
			}
		}
		return result;
	}

	/// <summary>
	/// Verify if specified pos is insed scatter range
	/// </summary>
	/// <param name="pos">Position for available checking</param>
	/// <param name="targetPos">Position of currect target</param>
	public bool IsInScatterRange(Vector3 pos, Vector3 targetPos)
	{
		// Compares squared 2D distances against the squared scatter, which avoids a square root. A
		// point exactly at the scatter distance counts as outside.
		float scatterSqr = Utils.Sqr(gunner.Scatter);
		float sqrMagnitude = ((Vec2)pos - (Vec2)targetPos).sqrMagnitude;
		return sqrMagnitude < scatterSqr;
	}

	/// <summary>
	/// Chooses a nearby unit that a stray shot hits instead of the missed target. Candidates are
	/// proximity units within scatter of the target, not counting the target itself. Returns null
	/// when there is no candidate or the roll fails.
	/// </summary>
	private ServerUnit GetRandomTargetForMissShoot(ServerUnit targetUnit, int fragment)
	{
		ServerUnit result = null;
		List<ServerUnit> candidates = new List<ServerUnit>();
		float totalSize = 0f;
		for (int i = 0; i < unit.proximity.proximityUnits.Count; i++)
		{
			ServerUnit serverUnit = unit.proximity.proximityUnits[i];
			if (!ReferenceEquals(serverUnit, targetUnit) && IsInScatterRange(targetUnit.ServerPosition, serverUnit.ServerPosition))
			{
				totalSize += serverUnit.prototype.size;
				candidates.Add(serverUnit);
			}
		}
		if (candidates.Count > 0)
		{
			int sections = DamageSystemPrototype.instance.missedBurstShootSections;
			if (fragment > 1)
			{
				sections = DamageSystemPrototype.instance.missedBurstShootSectionsForFragment;
			}
			// Each candidate gets one section of the 0–100 roll, and at least one section is
			// always left as a true miss. For example, 4 sections make each worth 25, and 2
			// candidates give strayChances 2, so a roll below 50 redirects the shot.
			float sectionChance = 100f / sections;
			int strayChances = Mathf.Min(candidates.Count, sections - 1);
			float roll = ServerRandom.Range(0, 100);
			if (roll < strayChances * sectionChance)
			{
				// Draws the victim weighted by size. For example, sizes 1 and 3 give a roll in
				// 0–4. A roll of 2.5 passes the first running total of 1 and stops at the second,
				// where the total is 4.
				roll = ServerRandom.Range(0f, totalSize);
				float runningSize = 0f;
				for (int j = 0; j < candidates.Count; j++)
				{
					runningSize += candidates[j].prototype.size;
					if (runningSize > roll)
					{
						result = candidates[j];
						break;
					}
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Advances the burst after each shot. Inside a burst, the next shot waits burstInterval. After
	/// the last shot, a reload starts if the shot limit is reached and ammo remains; otherwise the
	/// wait is ReshotTime. The pre-shot, sound flag, firing flag and burst size are then reset for
	/// the next cycle. For example, with a burst of 3, calls one and two set burstInterval and call
	/// three ends the burst.
	/// </summary>
	internal void ShootTime()
	{
		burstCounter++;
		if (burstCounter < currentBurstCount)
		{
			gunner.state.nextShotTime = weaponInfo.burstInterval;
		}
		else
		{
			shotCounter++;
			if (weaponInfo.reloadAfterShotNumber > 0 && shotCounter >= weaponInfo.reloadAfterShotNumber && GetAmmoCount() > 0)
			{
				isReloading = true;
				gunner.state.nextShotTime = gunner.ReloadTime;
				shotCounter = 0;
			}
			else
			{
				gunner.state.nextShotTime = gunner.ReshotTime;
			}
			burstCounter = 0;
			preShotTime = GetPreshotDelay();
			playPreShotSound = true;
			gunner.state.isFiring = false;
			ReinitBurst();
		}
	}

	/// <summary>
	/// Spends ammo, records which ammo modifiers were active, advances the burst through ShootTime,
	/// resolves damage and then spawns the visible projectiles. The caller must pass an index that
	/// is valid for weaponInfo.projectiles.
	/// </summary>
	internal virtual void Shoot(int projectileIdx)
	{
		gunner.state.isFiring = true;
		hasPreShotBegun = false;
		bool apcrDamage = gunner.CurrentCommand.QueryCommand(new Gunner.GunnerCommand.CommandQuery((UnitCommand cmd) => cmd.IsAPCRAttack()));
		bool improveHEDamage = gunner.CurrentCommand.QueryCommand(new Gunner.GunnerCommand.CommandQuery((UnitCommand cmd) => cmd.IsImprovedHEAttack()));
		bool improvedFirePower2Damage = gunner.CurrentCommand.QueryCommand(new Gunner.GunnerCommand.CommandQuery((UnitCommand cmd) => cmd.IsImprovedFirePower2Attack()));
		// Ambush crits need the unit to be both out of combat and in stealth, and the player to
		// have the AmbushTactics skill for this subtype.
		bool ambushCrit = unit.state.isOutOfCombat && unit.state.isInStealth && MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.AmbushTactics, unit.prototype.subtype);
		ProjectilePrototype projectilePrototype = weaponInfo.projectiles[projectileIdx];
		if (projectilePrototype != null && !unit.IsWarshipModule())
		{
			// Supply ammo, when any is available, is spent at the projectile's supply cost instead
			// of its own ammo type.
			if (unit.state.resources.supply.ammo > 0f)
			{
				unit.state.resources.Shoot(AmmoType.SupplyAmmo, projectilePrototype.ammoSupplyCost, apcrDamage, improveHEDamage, false, null);
			}
			else
			{
				unit.state.resources.Shoot(projectilePrototype.ammo, 1f, apcrDamage, improveHEDamage, improvedFirePower2Damage, unit);
			}
		}
		if (MonoBehaviourSingleton<MissionHelper>.instance.IsServerEventActive(TutorialServerEventType.AmmoLow) && unit.IsOutOfAmmo(GameParams.UnitParams.lowAmmoIndicator))
		{
			MonoBehaviourSingleton<Mission>.instance.TutorialServerEvent(TutorialServerEventType.AmmoLow, unit);
		}
		bool playEffect = true;
		// Shell and sound modes are captured before ShootTime, because ShootTime resets
		// burstCounter and would make every shot look like the start of a burst.
		bool playShells = burstCounter == 0 || weaponInfo.playShellsEffectAtEachShot;
		ClientWeapon.WeaponSoundMode soundMode = GetSoundMode();
		ShootTime();
		Vector3 targetPoint = gunner.CurrentCommand.TargetPoint;
		ServerUnit targetUnit = gunner.CurrentCommand.TargetUnit;
		DamageSystem.DamageType damageType = DamageSystem.DamageType.Miss;
		if (targetUnit != null && gunnerInfo.IsActiveTargeting())
		{
			// Runs one damage pass per fragment. Each pass asks the damage system for a hit or
			// miss against the target unit.
			for (int i = 0; i < projectilePrototype.fragment; i++)
			{
				damageType = unit.damageSystem.Shoot(this, targetUnit, projectilePrototype, apcrDamage ? AmmoType.APCR : projectilePrototype.ammo);
				int damage = projectilePrototype.damage;
				// The improved-HE bonus is applied first, then the crit bonus on the raised value.
				// For example, 100 damage with a 20 percent HE increase gives 120, and a crit
				// multiplier of 0.5 then adds 60, for 180.
				if (improveHEDamage)
				{
					damage += (int)(damage * 0.01f * DamageSystemPrototype.instance.improvedHEDamageIncrease);
				}
				if (ambushCrit)
				{
					damage += (int)(damage * DamageSystemPrototype.instance.critDamageMultiplier);
				}
				if (!projectilePrototype.projectileDamage)
				{
					// Indirect fire does not damage the unit directly. It deals area damage at a
					// random point within scatter around the target.
					if (weaponInfo.gunnerType == GunnerType.IndirectFire)
					{
						Vec2 scatterOffset = ServerRandom.PosAround(default(Vec2), 0f, scatter);
						Vector3 scatterPoint = targetUnit.ServerPosition + (Vector3)scatterOffset;
						DamageSystem.AreaDamage(unit, projectilePrototype, scatterPoint, null, null, SpecialDamageType.Normal, ExplosionForceType.NoExplosion);
					}
					else if (weaponInfo.gunnerType == GunnerType.Mine)
					{
						DamageSystem.AreaDamage(unit, projectilePrototype, unit.ServerPosition, targetUnit, null, SpecialDamageType.Normal, ExplosionForceType.NoExplosion);
						targetUnit.damageSystem.TakeDamage(unit, unit.ServerPosition, damageType, damage, projectilePrototype.projectileType, DamageSystem.AttackerDirection.Bottom, projectilePrototype.highExplosiveRadius, SpecialDamageType.Normal, AmmoType.Bullet, ExplosionForceType.NoExplosion);
					}
					else
					{
						// A missed shot from a burst or multi-fragment weapon may land on a nearby
						// unit. That unit takes damage as a hit, and damageType is set back to
						// Miss so the projectile created afterwards is still drawn as a miss.
						if (damageType == DamageSystem.DamageType.Miss && (weaponInfo.burstCount > 1 || projectilePrototype.fragment > 1))
						{
							ServerUnit randomTargetForMissShoot = GetRandomTargetForMissShoot(targetUnit, projectilePrototype.fragment);
							if (randomTargetForMissShoot != null)
							{
								damageType = DamageSystem.DamageType.Hit;
								randomTargetForMissShoot.damageSystem.TakeDamage(unit, unit.ServerPosition, damageType, damage, projectilePrototype.projectileType, DamageSystem.AttackerDirection.Side, projectilePrototype.highExplosiveRadius, SpecialDamageType.Normal, AmmoType.Bullet, ExplosionForceType.NoExplosion);
								damageType = DamageSystem.DamageType.Miss;
							}
						}
						else
						{
							targetUnit.damageSystem.TakeDamage(unit, unit.ServerPosition, damageType, damage, projectilePrototype.projectileType, DamageSystem.AttackerDirection.Side, projectilePrototype.highExplosiveRadius, SpecialDamageType.Normal, AmmoType.Bullet, ExplosionForceType.NoExplosion);
						}
					}
					// For multi-fragment shots, the first fragment goes through ShootProjectile,
					// which sends the shoot event and advances the muzzle. Later fragments only
					// create projectiles.
					if (projectilePrototype.fragment > 1)
					{
						if (i == 0)
						{
							ShootProjectile(targetUnit, targetPoint, projectilePrototype, projectileIdx, damageType, playEffect, playShells, soundMode, apcrDamage, improveHEDamage, improvedFirePower2Damage, ambushCrit, fragment: true);
						}
						else
						{
							CreateProjectile(targetUnit, targetPoint, projectilePrototype, projectileIdx, damageType, apcrDamage, improveHEDamage, improvedFirePower2Damage, ambushCrit, fragment: false);
						}
					}
				}
			}
		}
		else
		{
			// Without an active target unit, passive gunners take their ground point from
			// GetPassiveGroundTarget and skip the shot if it fails. Active gunners use the
			// command's target point instead.
			if (!gunnerInfo.IsActiveTargeting() && !GetPassiveGroundTarget(targetUnit, out targetPoint))
			{
				return;
			}
			damageType = unit.damageSystem.Shoot(this, targetPoint, projectilePrototype);
			if (!projectilePrototype.projectileDamage && weaponInfo.gunnerType == GunnerType.IndirectFire)
			{
				Vec2 scatterOffset = ServerRandom.PosAround(default(Vec2), 0f, scatter);
				Vector3 scatterPoint = targetPoint + (Vector3)scatterOffset;
				DamageSystem.AreaDamage(unit, projectilePrototype, scatterPoint, null, null, SpecialDamageType.Normal, ExplosionForceType.NoExplosion);
			}
		}
		// Single-fragment shots fire one projectile per muzzle when the gunner fires all barrels
		// at once, and a single projectile otherwise.
		int barrelCount = (gunnerInfo.simultaneousShotBarrels ? unit.serverModel.GetWeaponMuzzleCount(weaponId) : 1);
		if (projectilePrototype.fragment == 1)
		{
			for (int j = 0; j < barrelCount; j++)
			{
				ShootProjectile(targetUnit, targetPoint, projectilePrototype, projectileIdx, damageType, playEffect, playShells, soundMode, apcrDamage, improveHEDamage, improvedFirePower2Damage, ambushCrit, fragment: false);
			}
		}
	}

	/// <summary>
	/// Creates a projectile using the prototype that best fits the specified target type
	/// </summary>
	/// <param name="targetUnit">Will be null for manual shootings.</param>
	/// <param name="fragment">Is fragment</param>
	/// <param name="targetPoint">Where the target of the gunner is</param>
	/// <param name="damageType">Is the shot predicted to be a hit or a miss</param>
	/// <param name="projectilePrototype">Projectile the gunner will shoot</param>
	/// <param name="projectileIdx">Index in the weaponInfo.projectiles array for the projectile to be shot</param>
	internal virtual void ShootProjectile(ServerUnit targetUnit, Vector3 targetPoint, ProjectilePrototype projectilePrototype, int projectileIdx, DamageSystem.DamageType damageType, bool playEffect, bool playShells, ClientWeapon.WeaponSoundMode soundMode, bool apcrDamage, bool improveHEDamage, bool improvedFirePower2Damage, bool critDamage, bool fragment)
	{
		// When validShotAngle is set, the commanded direction relative to the unit's yaw is
		// clamped to the gunner's limits. If clamping moves it by validShotAngle or more, no
		// projectile or shoot event is produced.
		bool withinShotAngle = true;
		if (gunnerInfo.validShotAngle > 0f)
		{
			Angle commandedAngle = Angle.FromDegrees(gunner.CurrentCommand.Command.direction) - unit.ServerYaw;
			Angle reachableAngle = commandedAngle;
			Gunner.ClampAngleToLimitsWithExclusion(ref reachableAngle, gunnerInfo, null);
			withinShotAngle = Mathf.Abs(commandedAngle.degrees - reachableAngle.degrees) < gunnerInfo.validShotAngle;
		}
		if (withinShotAngle)
		{
			ServerProjectile serverProjectile = CreateProjectile(targetUnit, targetPoint, projectilePrototype, projectileIdx, damageType, apcrDamage, improveHEDamage, improvedFirePower2Damage, critDamage, fragment);
			unit.serverModel.OnWeaponShoot(weaponId, muzzleCounter);
			// Each real shot lowers the unit's snow layer by 0.2, kept within 0 to 1, except on
			// sandbag installations.
			if (!Utils.HasFlag(unit.prototype.subtype, Subtype.SandbagInstallation))
			{
				unit.state.snowLayerStrength = Mathf.Clamp(unit.state.snowLayerStrength - 0.2f, 0f, 1f);
			}
			unit.AddEvent(new OnWeaponShootEvent(weaponId, muzzleCounter, playEffect, playShells, soundMode, damageType, targetPoint, serverProjectile));
		}
		// The muzzle and the after-shooting hook advance even when the angle check blocked the
		// shot. With 3 muzzles the counter goes 0, 1, 2, 0.
		muzzleCounter = (muzzleCounter + 1) % unit.serverModel.GetWeaponMuzzleCount(weaponId);
		unit.OnAfterShooting(gunner);
	}

	/// <summary>
	/// Creates the ServerProjectile that will be moving to impact its target according to the gunner parameters.
	/// </summary>
	/// <param name="targetUnit">Can be null. If specified, it will always be a space field unit. Will be null for manual shootings.</param>
	/// <param name="targetPoint">If no target is specified, it will be the point of the ground</param>
	/// <param name="projectilePrototype">Prototype basing the ServerProjectile (speed, area of effect, hit effect, damage modificators...)</param>
	/// <param name="projectileIdx">The index of the projectile prototype in the weapon prototype.</param>
	/// <param name="damageType">If it was a hit or not. (Called regardless of it given the target point, so it can't be known from the arguments)</param>
	internal ServerProjectile CreateProjectile(ServerUnit targetUnit, Vector3 targetPoint, ProjectilePrototype projectilePrototype, int projectileIdx, DamageSystem.DamageType damageType, bool apcrDamage, bool improveHEDamage, bool improvedFirePower2Damage, bool critDamage, bool fragment)
	{
		ServerProjectile serverProjectile = null;
		if (projectilePrototype != null && projectilePrototype.isProjectilePrefabValid)
		{
			// Launch position and rotation come from the current muzzle. A failed lookup is only
			// logged.
			if (!unit.serverModel.GetWeaponTransform(weaponId, muzzleCounter, out var position, out var rotation))
			{
				Debug.LogError("Invalid weapon transform in " + unit.name + " at muzzleCounter: " + muzzleCounter);
			}
			serverProjectile = new ServerProjectile();
			serverProjectile.attackerUnit = unit;
			serverProjectile.damageType = damageType;
			serverProjectile.apcrDamage = apcrDamage;
			serverProjectile.improvedHEDamage = improveHEDamage;
			serverProjectile.improvedFirePower2Damage = improvedFirePower2Damage;
			serverProjectile.critDamage = critDamage;
			serverProjectile.fragment = fragment;
			// Hits aim 1 unit above the target point. Only direct-fire and rocket projectiles keep
			// a reference to the target unit.
			if (damageType != DamageSystem.DamageType.Miss)
			{
				serverProjectile.targetPos = targetPoint + new Vector3(0f, 1f, 0f);
				serverProjectile.targetUnit = ((weaponInfo.gunnerType == GunnerType.DirectFire || weaponInfo.gunnerType == GunnerType.RocketPropulsion) ? targetUnit : null);
			}
			else
			{
				// Misses aim at the target point plus the target's aim offset, if there is a
				// target, and then add a scatter offset chosen by mode.
				serverProjectile.targetPos = targetPoint + ((targetUnit == null) ? Vector3.zero : targetUnit.prototype.aimOffset);
				Vector3 scatterOffset = Vector3.zero;
				// A single direct-fire shot at a unit is pushed farther along the line of fire, in
				// the horizontal plane, by the configured extra range, so the miss lands past the
				// target.
				if (weaponInfo.gunnerType == GunnerType.DirectFire && weaponInfo.burstCount <= 1 && targetUnit != null)
				{
					Vector3 normalized = (serverProjectile.targetPos - gunner.GetAimPivot()).normalized;
					prevScatterVec = (Vector3)Utils.CalculateScatterVector(weaponInfo.scatter);
					prevWeaponPos = position;
					scatterOffset = prevScatterVec;
					serverProjectile.targetPos.x += normalized.x * DamageSystemPrototype.instance.missedDirectShootImpackExtraRange;
					serverProjectile.targetPos.z += normalized.z * DamageSystemPrototype.instance.missedDirectShootImpackExtraRange;
				}
				else if (gunnerInfo.barrelScatter == ScatterMode.FanBarrelsNoScatter)
				{
					// Fans the barrels across the scatter width along the barrel's left axis, with
					// no random part. For example, scatter 4 and 4 muzzles give spacing 1 and
					// half-width 2, so muzzle 0 lands at −2 and muzzle 3 at +1.
					Vec2 barrelLeft = (Vec2)(rotation * Vector3.left);
					float halfWidth = weaponInfo.scatter * 0.5f;
					float spacing = weaponInfo.scatter / Mathf.Max(unit.serverModel.GetWeaponMuzzleCount(weaponId), 1);
					scatterOffset = (Vector3)(barrelLeft * (muzzleCounter * spacing - halfWidth));
				}
				else if (gunnerInfo.barrelScatter == ScatterMode.LowDevianceBarrels && muzzleCounter != 0)
				{
					// Each later muzzle reuses the previous offset shifted by how far its muzzle
					// sits from the previous one, plus a random scatter sized by that distance.
					// This relies on muzzle 0 having set prevScatterVec and prevWeaponPos through
					// the fallback branch.
					Vector3 muzzleShift = position - prevWeaponPos;
					prevWeaponPos = position;
					scatterOffset = prevScatterVec + muzzleShift;
					prevScatterVec = scatterOffset;
					scatterOffset += (Vector3)Utils.CalculateScatterVector(muzzleShift.magnitude);
				}
				else
				{
					prevScatterVec = (Vector3)Utils.CalculateScatterVector(scatter);
					prevWeaponPos = position;
					scatterOffset = prevScatterVec;
				}
				serverProjectile.targetPos += scatterOffset;
			}
			serverProjectile.launchPos = position;
			serverProjectile.gunnerType = weaponInfo.gunnerType;
			serverProjectile.minImpactRange = weaponInfo.minRange;
			// Grenades use a shared frag-grenade prototype when the alternative grenade projectile
			// system is on.
			if (weaponInfo.weaponType == WeaponType.Grenade && GameLogic.IsAlternativeProjectileSystemForGrenadeEnabled())
			{
				serverProjectile.ServerInit(DamageSystemPrototype.instance.addon4resources.fragGrenadePrototype, projectileIdx, gunnerInfo, position, rotation);
			}
			else
			{
				serverProjectile.ServerInit(weaponInfo, projectileIdx, gunnerInfo, position, rotation);
			}
		}
		return serverProjectile;
	}

	/// <summary>
	/// Moves the barrel pitch toward the launch angle needed to reach the target. It does nothing
	/// without a gunner crew member, a first projectile, a muzzle transform or an elevation range.
	/// </summary>
	internal void ElevateTo(Vector3 target)
	{
		if (!unit.crewManager.HasGunner(weaponId))
		{
			return;
		}
		ProjectilePrototype testProjectile = GetTestProjectile();
		if (testProjectile == null)
		{
			return;
		}
		if (!unit.serverModel.GetWeaponTransform(weaponId, 0, out var position, out var _))
		{
			return;
		}
		if (gunnerInfo.elevationMin == 0f && gunnerInfo.elevationMax == 0f)
		{
			return;
		}
		ServerProjectile.TrajectoryParams trajectoryParams = ServerProjectile.CalculateTrajectory(position, target, gunnerInfo.elevationMin, gunnerInfo.elevationMax, testProjectile.speed, testProjectile.baseGravity);
		Quaternion yawRotation = Quaternion.AngleAxis(unit.ServerYaw.degrees, Vector3.up);
		// The barrel's base direction includes the unit's tilt, but the launch direction does not.
		// Their angle therefore gives the pitch relative to the tilted hull.
		Quaternion tiltedYawRotation = unit.ServerTilt * yawRotation;
		Quaternion turretRotation = Quaternion.AngleAxis(turretDir.degrees, Vector3.up);
		Quaternion launchPitch = Quaternion.AngleAxis(0f - trajectoryParams.launchAngle, Vector3.right);
		Vector3 launchDir = yawRotation * turretRotation * launchPitch * Vector3.forward;
		Vector3 barrelBaseDir = tiltedYawRotation * turretRotation * Vector3.forward;
		Vector3 left = yawRotation * turretRotation * Vector3.left;
		float elevationAngle = Vector3.Angle(barrelBaseDir, launchDir);
		Vector3 lhs = Vector3.Cross(barrelBaseDir, launchDir);
		// Vector3.Angle is always positive, so the sign comes from the cross product compared with
		// the turret's left axis.
		if (Vector3.Dot(lhs, left) < 0f)
		{
			elevationAngle *= -1f;
		}
		// The movement is rate-limited by elevationSpeed times 0.05, and the result is clamped to
		// the allowed pitch range.
		elevation.degrees = Mathf.Clamp(Angle.MoveTowards(elevation, Angle.FromDegrees(elevationAngle), gunnerInfo.elevationSpeed * 0.05f).degrees, gunnerInfo.elevationMin, gunnerInfo.elevationMax);
	}

	/// <summary>
	/// When deployed, the pitch returns to 25 degrees for indirect fire, or to elevationMin but not
	/// below 0 for other gunners. Otherwise it returns to the transport elevation. The result is
	/// not clamped.
	/// </summary>
	internal void ResetElevation()
	{
		if (unit.state.deployed)
		{
			elevation = Angle.MoveTowards(elevation, Angle.FromDegrees((weaponInfo.gunnerType == GunnerType.IndirectFire) ? 25f : Mathf.Max(0f, gunnerInfo.elevationMin)), gunnerInfo.elevationSpeed * 0.05f);
		}
		else
		{
			elevation = Angle.MoveTowards(elevation, Angle.FromDegrees(gunnerInfo.transportElevation), gunnerInfo.elevationSpeed * 0.05f);
		}
	}

	/// <summary>
	/// Returns −1 when the ammo type has none left. Otherwise it returns the first projectile of
	/// the requested type, or −1 if there is no such projectile.
	/// </summary>
	internal int GetProjectileIdx(ProjectileType pt, AmmoType at)
	{
		int result = -1;
		if (GetAmmoCount(at) <= 0)
		{
			return result;
		}
		for (int i = 0; i < weaponInfo.projectiles.Length; i++)
		{
			if (weaponInfo.projectiles[i].projectileType == pt)
			{
				result = i;
				break;
			}
		}
		return result;
	}

	/// <summary>
	/// Defines the projectile to shot. This method guarantees the projectile has ammunition to shot.
	/// </summary>
	/// <returns>Index of the projectile to be shot, must be in the range [0, weaponInfo.projectiles.Length - 1]</returns>
	internal int GetBestProjectileIdx(UnitType targetType)
	{
		// First pass: take the first projectile with ammo whose primary target type matches.
		int result = -1;
		for (int i = 0; i < weaponInfo.projectiles.Length; i++)
		{
			if (GetAmmoCount(weaponInfo.projectiles[i].ammo) == 0)
			{
				continue;
			}
			if (weaponInfo.projectiles[i].ValidatePrimaryTargetType(targetType))
			{
				result = i;
				break;
			}
		}
		// Fallback: the result ends as the last projectile with ammo, but a projectile valid for
		// the target type overrides it, and the first valid HE one stops the search. For example,
		// with AP then HE both valid, j=0 sets 0, then j=1 is HE, so 1 is returned. With no ammo
		// at all the result stays −1.
		if (result == -1)
		{
			int validTypeIdx = -1;
			for (int j = 0; j < weaponInfo.projectiles.Length; j++)
			{
				if (GetAmmoCount(weaponInfo.projectiles[j].ammo) == 0)
				{
					continue;
				}
				result = j;
				if (weaponInfo.projectiles[j].ValidateTargetType(targetType))
				{
					validTypeIdx = j;
					if (weaponInfo.projectiles[j].projectileType == ProjectileType.HE)
					{
						break;
					}
				}
			}
			if (validTypeIdx != -1)
			{
				result = validTypeIdx;
			}
		}
		return result;
	}

	/// <summary>
	/// Defines the projectile to shot for shooting to the ground. Chooses the one with biggest area effect. This method guarantees the projectile has ammunition to shot.
	/// </summary>
	/// <returns>Index of the projectile to be shot, must be in the range [0, weaponInfo.projectiles.Length - 1].</returns>
	internal int GetBestAreaProjectileIdx()
	{
		int result = -1;
		float bestRadius = 0f;
		// Picks the projectile with ammo that has the largest explosive radius, keeping the first
		// on ties. A radius must be above 0 to count, so −1 is returned when no projectile with
		// ammo has one.
		for (int i = 0; i < weaponInfo.projectiles.Length; i++)
		{
			if (GetAmmoCount(weaponInfo.projectiles[i].ammo) == 0)
			{
				continue;
			}
			if (weaponInfo.projectiles[i].highExplosiveRadius > bestRadius)
			{
				result = i;
				bestRadius = weaponInfo.projectiles[i].highExplosiveRadius;
			}
		}
		return result;
	}

	/// <summary>
	/// Used for the trajectory calculations when elevating the gunner towards a distant target.
	/// I'd like to know which projectile has its trajectory simimlar to the one that will be shot, but with
	/// no dependency with the chosen projectile or the target.
	/// It returns the first weaponInfo.projectiles.
	/// </summary>
	internal ProjectilePrototype GetTestProjectile()
	{
		// Returns null for an empty projectile list, which ElevateTo treats as "cannot elevate".
		return (weaponInfo.projectiles.Length <= 0) ? null : weaponInfo.projectiles[0];
	}

	/// <summary>
	/// Aimed to be used in conjuction with IsInTargetingDistance
	/// </summary>
	/// <param name="target">Unit used as target, ex: CurrentCommand.targetUnit</param>
	public bool IsInRange(ServerUnit target)
	{
		return IsInRangeFrom(target, unit.ServerPosition, 0f);
	}

	/// <summary>
	/// Aimed to be used in conjuction with IsInTargetingDistance.
	/// This one is used for something to be attacked where we know its position but its not an attackable
	/// object itself (e.g.: a Drone scanning the target is a sitting duck, so we could attack the Drone's position
	/// but not the Drone itself)
	/// </summary>
	/// <param name="targetPos">position to use for calculations</param>
	public bool IsInRange(ServerUnit target, Vector3 targetPos)
	{
		return IsInRangeFrom(target, targetPos, unit.ServerPosition, 0f);
	}

	/// <summary>
	/// Aimed to be used in conjuction with IsInTargetingDistance
	/// </summary>
	/// <param name="target">Unit used as target, ex: CurrentCommand.targetUnit</param>
	/// <param name="aimPos">In most cases you'll use weapon.object.transform.position</param>
	public bool IsInRangeFrom(ServerUnit target, Vector3 aimPos, float additionalRange = 0f)
	{
		return IsInRangeFrom(target, target.ServerPosition, aimPos, additionalRange);
	}

	internal bool IsInRangeFrom(ServerUnit referenceTarget, Vector3 targetPos, Vector3 aimPos, float additionalRange)
	{
		// Range is a 2D distance test against the gunner's maximum range for the reference target,
		// extended by additionalRange. The reference target only affects the range value; the
		// distance uses targetPos.
		float maxRangeSqr = Utils.Sqr(gunner.GetMaxRange(referenceTarget) + additionalRange);
		float sqrMagnitude = ((Vec2)aimPos - (Vec2)targetPos).sqrMagnitude;
		return sqrMagnitude < maxRangeSqr;
	}

	/// <summary>
	/// Aimed to be used in conjuction with IsInRangeFrom and IsInShootingRange.
	/// </summary>
	public bool IsInTargetingRange(Vector3 targetPos)
	{
		return IsInTargetingRangeFrom(unit.ServerPosition, targetPos);
	}

	/// <summary>
	/// Aimed to be used in conjuction with IsInRangeFrom and IsInShootingRange.
	/// </summary>
	/// <param name="aimPos">In most cases you'll use weapon.object.transform.position</param>
	public bool IsInTargetingRangeFrom(Vector3 aimPos, Vector3 targetPos)
	{
		float targetingRangeSqr = Utils.Sqr(gunner.GetTargetingRange());
		float sqrMagnitude = ((Vec2)aimPos - (Vec2)targetPos).sqrMagnitude;
		return sqrMagnitude < targetingRangeSqr;
	}

	/// <summary>
	/// Passive gunners only need to be within operative height. For active gunners the target must
	/// be shootable, and targeting the unit itself is always ready. Grenade weapons cannot fire
	/// while moving. Otherwise the gunner must be in range and aligned.
	/// </summary>
	public bool IsReadyToShoot()
	{
		if (!gunnerInfo.IsActiveTargeting())
		{
			return IsInOperativeHeight();
		}
		if (gunner.CurrentCommand.TargetUnit != null && !gunner.IsShootableUnit(gunner.CurrentCommand.TargetUnit, true))
		{
			return false;
		}
		if (ReferenceEquals(gunner.CurrentCommand.TargetUnit, unit))
		{
			return true;
		}
		if (weaponInfo.weaponType == WeaponType.Grenade || weaponInfo.weaponType == WeaponType.GrenadeAT)
		{
			if (unit.state.currentDriverState.isMoving)
			{
				return false;
			}
		}
		return IsCurrentlyInShootingRange() && IsAligned(gunner.CurrentCommand);
	}

	/// <summary>
	/// Used to know if a gunner is in operative height according to the weaponInfo.operativeHeight property of the Gunner
	/// </summary>
	public bool IsInOperativeHeight()
	{
		Vector3 serverPosition = unit.ServerPosition;
		float surfaceHeight = TerrainManager.GetSurfaceHeight(serverPosition);
		// An operative height of 0 or less turns the height limit off.
		if (gunnerInfo.operativeHeight > 0f && serverPosition.y > surfaceHeight + gunnerInfo.operativeHeight * heightTolerance)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Aimed to be used only after a promise of IsInRangeFrom for Gunner.CurrentCommand.TargetUnit
	/// </summary>
	internal bool IsCurrentlyInShootingRange()
	{
		return IsInShootingRange(gunner.CurrentCommand.TargetUnit, gunner.CurrentCommand.TargetPoint);
	}

	/// <summary>
	/// Aimed to be used only after a promise of IsInRangeFrom
	/// </summary>
	internal bool IsInShootingRange(ServerUnit target)
	{
		return IsInShootingRange(target, target.ServerPosition);
	}

	/// <summary>
	/// The target must lie between minRange, inclusive, and the maximum range, exclusive, measured
	/// in 2D from the unit. The operative height is checked first.
	/// </summary>
	internal bool IsInShootingRange(ServerUnit referenceTarget, Vector3 targetPos)
	{
		if (!IsInOperativeHeight())
		{
			return false;
		}
		Vector3 serverPosition = unit.ServerPosition;
		float maxRangeSqr = Utils.Sqr(gunner.GetMaxRange(referenceTarget));
		float minRangeSqr = Utils.Sqr(weaponInfo.minRange);
		float sqrMagnitude = ((Vec2)serverPosition - (Vec2)targetPos).sqrMagnitude;
		if (sqrMagnitude < maxRangeSqr)
		{
			return sqrMagnitude >= minRangeSqr;
		}
		return false;
	}

	internal bool IsAligned(Gunner.GunnerCommand gunnerCommand)
	{
		// Engineering commands align on the target unit's position rather than the command's
		// target point.
		if (gunnerCommand.QueryCommand(new Gunner.GunnerCommand.CommandQuery((UnitCommand cmd) => cmd.IsEngineeringCommand())))
		{
			return IsAligned(gunnerCommand.TargetUnit.ServerPosition);
		}
		return IsAligned(gunnerCommand.TargetPoint);
	}

	public bool IsAligned(Vector3 targetPos)
	{
		// A child gunner's turret direction is relative to its parent, so the parent's direction
		// is added before comparing with the bearing to the target relative to the unit's yaw.
		Angle angle = turretDir;
		if (gunnerInfo.parentGunner >= 0)
		{
			Gunner parentGunner = unit.GetGunner(gunnerInfo.parentGunner);
			angle += parentGunner.GetTurretDir();
		}
		Vector3 aimPivot = gunner.GetAimPivot();
		Angle targetAngle = Angle.FromDir((Vec2)(targetPos - aimPivot)) - unit.ServerYaw;
		return Angle.Abs(targetAngle - angle).degrees < gunnerInfo.alignmentTolerance;
	}

	/// <summary>
	/// Allows the gunner to shoot in a direction regardless if there is anything to shot there.
	/// This is e.g. artillery gunners.
	/// </summary>
	public bool GetPassiveGroundTarget(ServerUnit targetUnit, out Vector3 targetPoint)
	{
		targetPoint = Vector3.zero;
		if (!unit.serverModel.GetWeaponTransform(weaponId, muzzleCounter, out var position, out var rotation))
		{
			Debug.LogError("Invalid weapon transform in " + unit.name + " at muzzleCounter: " + muzzleCounter);
			return false;
		}
		// When a patrol segment is active, PatrolPoint gunners fire at the patrol position plus
		// their offset rotated by the patrol direction.
		if (unit.currentCommand.IncludesPatrolActiveSegment())
		{
			if (gunnerInfo.targetingMode == TargetingMode.PatrolPoint)
			{
				targetPoint = unit.state.patrolPosition + (Vector3)Vec2.Rotate(gunnerInfo.targetOffset, unit.state.patrolDir);
				return true;
			}
			Vec2 unitPos = (Vec2)unit.ServerPosition;
			Vec2 linePoint = (Vec2)unit.currentCommand.targetPoint;
			Vec2 lineDir = Vec2.Rotate(Vec2.forward, unit.currentCommand.direction);
			// Otherwise the muzzle is shifted onto the patrol line by projecting the unit's
			// position onto it. The rotation is then rebuilt so yaw follows the line direction and
			// pitch keeps the barrel's angle above horizontal. The pitch becomes 180 minus that
			// angle when the barrel points against the line.
			Vec2 projectedPos = linePoint + lineDir * Vec2.Dot(lineDir, unitPos - linePoint);
			position += (Vector3)(projectedPos - unitPos);
			Vector3 barrelDir = (rotation * Vector3.forward).normalized;
			Vec2 barrelDir2D = ((Vec2)barrelDir).normalized;
			float pitch = Vector3.Angle((Vector3)barrelDir2D, barrelDir);
			if (Vec2.Dot(lineDir, barrelDir2D) < 0f)
			{
				pitch = 180f - pitch;
			}
			rotation = Quaternion.AngleAxis(unit.currentCommand.direction, Vector3.up) * Quaternion.AngleAxis(pitch, Vector3.right);
		}
		// The ground target is 200 units ahead along the resulting rotation.
		targetPoint = position + rotation * (Vector3.forward * 200f);
		return true;
	}

	/// <summary>
	/// Starts a reshot wait and restarts the burst count. It leaves preShotTime, shotCounter and
	/// the burst size unchanged.
	/// </summary>
	internal void Reshot()
	{
		gunner.state.nextShotTime = gunner.ReshotTime;
		burstCounter = 0;
	}

	/// <summary>
	/// Returns 0 if shot has alread begun. 1 if the pre shooting has just started
	/// </summary>
	public float GetRemainingPreShotTimeFraction()
	{
		// After the shot preShotTime may fall below zero, and Clamp01 then gives 0. For example, a
		// delay of 1.0 with 0.25 left gives 0.25.
		if (preShotTime == 0f)
		{
			return 0f;
		}
		return Mathf.Clamp01(preShotTime / GetPreshotDelay());
	}

	private enum DamageDir
	{
		Sideways = 0,
		Above = 1,
		Below = 2
	}
}
