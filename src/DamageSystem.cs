/*
 * Runs the server-side combat rules for one unit, which reaches its own instance through
 * unit.damageSystem. ServerStart must run first because it binds the unit and the shared
 * prototype. After that, ServerUpdate runs once per tick and advances the timers, the
 * fortification ramps, regeneration and bleeding. Shoot resolves each shot as a hit, miss or
 * deflect using a per-weapon accumulator and sets the weapon's scatter. TakeDamage then takes the
 * damage through direction, modifiers, armor, fortification, crit, secondary effects and minimums
 * before lowering the fractional HP and firing death, voice, group and badge events. The static
 * AreaDamage spreads one explosion over every unit and crew member in its radius.
 */
using System;
using Kite;
using Kite.Physics2D;
using UnityEngine;

public class DamageSystem
{
    /// <summary>
    /// Outcome of a shot. In TakeDamage, Miss and Deflect zero the damage, except that Deflect can
    /// still receive the easy-mode or secondary-effect minimum damage. Crit is assigned there
    /// whenever the damage left after armor exceeds half of the unit's full HP.
    /// </summary>
    internal enum DamageType
    {
        Miss,
        Deflect,
        Block,
        Hit,
        Crit,
    }

    /// <summary>
    /// GetAttackerDirection only ever returns Front, Back, Right or Left. TakeDamage replaces every
    /// incoming direction except Top with that result, so the Side passed by area damage and
    /// ramming never reaches armor selection. Bottom is only used to skip armor.
    /// </summary>
    internal enum AttackerDirection
    {
        Front,
        Right,
        Left,
        Back,
        Side,
        Top,
        Bottom
    }

    /// <summary>
    /// Picks the row of the secondary attack table: a Hit maps to Normal, a Crit maps to Crit, and
    /// any other outcome maps to Zero.
    /// </summary>
    internal enum DamageStrength
    {
        Zero,
        Normal,
        Crit
    }

    /// <summary>
    /// Declaration order matters, because CalculateSecondaryHitEffect walks Enum.GetValues in this
    /// order and gives each effect a consecutive band of one shared random roll. None is always
    /// skipped.
    /// </summary>
    internal enum SecondaryDamageType
    {
        Track,
        Engine,
        Crew,
        Gun,
        Explosion,
        MininumDamage,
        None,
    }

    /// <summary>
    /// Non-elite shooters treat 80% of the gunner's max range as their effective range, while elite
    /// shooters use the full range.
    /// </summary>
    private const float referenceOptimalRangeRatio = 0.8f;
    /// <summary>
    /// Target size is divided by this reference and the ratio is squared. A 2.67-sized target
    /// therefore gives a factor of 1, and a target twice as large gives 4.
    /// </summary>
    private const float vehicleReferenceSize = 2.67f;
    private const float infantryReferenceSize = 0.5f;

    /// <summary>
    /// Shared singleton assigned in ServerStart; all tuning values below are read from it.
    /// </summary>
    private DamageSystemPrototype prototype;
    private ServerUnit unit;

    private string debugDamageText;
    /// <summary>
    /// Tick counter shared by HealthRegeneration, HealthRegenerationForCruiser and Suffering. It is
    /// reset to 0 each time one of them fires.
    /// </summary>
    private int damageSystemTimer;
    /// <summary>
    /// Counts the ticks spent in combat. SetOutOfCombat resets it, so every shot or hit restarts
    /// the countdown to out-of-combat.
    /// </summary>
    private int outOfCombatTimer;
    /// <summary>
    /// Counts the ticks since shooting started; SetShooting resets it on every non-silent shot.
    /// </summary>
    private int ceaseFireTimer;

    /// <summary>
    /// While this is above zero, UnitAttacked does not repeat the auto lay-down alert, so a burst
    /// of hits triggers it at most once per warningSignalTime.
    /// </summary>
    private int warningSignalTimer;
    /// <summary>
    /// Squared so that UnitAttacked can compare against sqrMagnitude without taking a square root.
    /// </summary>
    private float maxWarningRangeSqr;
    private int attackedMinimapWarningRepeatTimer;
    /// <summary>
    /// Set by the battlefield pillager revive. While it is positive, TakeDamage ignores all damage.
    /// </summary>
    private int tempInvulnerableTimer;

    /// <summary>
    /// Both are stored as fractions 0..1 after dividing the prototype's percentages by 100.
    /// </summary>
    private float burstMinChance;
    private float burstMaxChance;

    /// <summary>
    /// Number of consecutive deflected enemy AP hits counted by UpdateSteelWall.
    /// </summary>
    private int steelWall;
    /// <summary>
    /// Window of 300 ticks. If it runs out between deflections, the next deflection restarts the
    /// count at 1.
    /// </summary>
    private int steelWallTimer;

    /// <summary>
    /// Only overwritten when a hit has a non-null attacker, so a unit that bleeds out in Suffering
    /// is credited to whoever last hit it.
    /// </summary>
    private ServerUnit lastAttacker;
    internal Vector3 lastAttackerPosition;

    /// <summary>
    /// Amount added to or removed from a fortification state per tick; it is set in ServerStart.
    /// </summary>
    internal float fortifySpeed;

    /// <summary>
    /// Copied from the unit prototype at start. The value Non disables secondary hit effects
    /// entirely.
    /// </summary>
    internal SecondaryAttackTableType secondaryAttackTableType;

    /// <summary>
    /// Must run before ServerUpdate, Shoot or TakeDamage, because those methods read prototype and
    /// unit.
    /// </summary>
    internal void ServerStart(ServerUnit unit)
    {
        prototype = DamageSystemPrototype.instance;

        this.unit = unit;
        // Squares warningSignalRange so it can be compared against squared distances in
        // UnitAttacked.
        maxWarningRangeSqr = Utils.Sqr(prototype.warningSignalRange);
        debugDamageText = unit.prototype.prototypeName + " is died because: ";

        // A unit that begins already fortified starts fully fortified (state 1) and skips the
        // ramp-up in ServerUpdate. A bunker takes precedence over plain fortification.
        if (unit.state.isFortifiedBunker)
        {
            unit.state.fortifiedBunkerState = 1;
        }
        else if (unit.state.isFortified)
        {
            unit.state.fortifiedState = 1;
        }

        // The ramp takes fortifyTime × 20 ticks. For example, with fortifyTime 5 the speed is 0.01
        // per tick, so it reaches 1 after 100 ticks.
        fortifySpeed = 0.05f / DamageSystemPrototype.instance.fortifyTime;

        secondaryAttackTableType = unit.prototype.secondaryAttackTableType;

        burstMaxChance = DamageSystemPrototype.instance.burstMaxChance / 100f;
        burstMinChance = DamageSystemPrototype.instance.burstMinChance / 100f;
    }

    /// <summary>
    /// Per-tick update. Timers count down to zero, and all time values from the prototype are
    /// multiplied by 20 to turn them into tick counts. Smoke is reduced by 0.05 per tick for the
    /// same reason.
    /// </summary>
    internal void ServerUpdate()
    {
        if (warningSignalTimer > 0)
        {
            warningSignalTimer--;
        }
        if (attackedMinimapWarningRepeatTimer > 0)
        {
            attackedMinimapWarningRepeatTimer--;
        }
        if (steelWallTimer > 0)
        {
            steelWallTimer--;
        }

        if (unit.state.smokeAffectionTimer > 0)
        {
            unit.state.smokeAffectionTimer -= 0.05f;
        }

        // Once the fortification's protection HP is used up, both fortification kinds are dropped
        // at once and their states return to 0, with no gradual fall.
        if (unit.state.protectionHp <= 0)
        {
            unit.state.isFortified = false;
            unit.state.fortifiedState = 0;

            unit.state.isFortifiedBunker = false;
            unit.state.fortifiedBunkerState = 0;
        }
        else
        {
            // Bunker fortification only advances when the unit has a driver that is standing
            // still. The state is capped at exactly 1, because the damage checks compare it to 1.0
            // for equality.
            if (unit.state.isFortifiedBunker && unit.state.fortifiedBunkerState < 1)
            {
                if (unit.currentDriver != null && !unit.currentDriver.syncState.isMoving)
                {
                    if (unit.state.fortifiedBunkerState < 1)
                    {
                        unit.state.fortifiedBunkerState += fortifySpeed;
                    }
                    if (unit.state.fortifiedBunkerState > 1)
                    {
                        unit.state.fortifiedBunkerState = 1;
                    }
                }
            }
            else if (!unit.state.isFortifiedBunker && unit.state.fortifiedBunkerState > 0)
            {
                unit.state.fortifiedBunkerState -= fortifySpeed;
                if (unit.state.fortifiedBunkerState < 0)
                {
                    unit.state.fortifiedBunkerState = 0;
                }
            }

            // Unlike the bunker, plain fortification also advances when the unit has no driver at
            // all. It likewise stops at exactly 1.
            if (unit.state.isFortified && unit.state.fortifiedState < 1)
            {
                if (unit.currentDriver == null || !unit.currentDriver.syncState.isMoving)
                {
                    if (unit.state.fortifiedState < 1)
                    {
                        unit.state.fortifiedState += fortifySpeed;
                    }
                    if (unit.state.fortifiedState > 1)
                    {
                        unit.state.fortifiedState = 1;
                    }
                }
            }
            else if (!unit.state.isFortified && unit.state.fortifiedState > 0)
            {
                unit.state.fortifiedState -= fortifySpeed;
                if (unit.state.fortifiedState < 0)
                {
                    unit.state.fortifiedState = 0;
                }
            }
        }

        if (tempInvulnerableTimer > 0)
        {
            tempInvulnerableTimer--;
        }

        // In-combat units count up to outOfCombatTime × 20 ticks. Any shot or hit in between
        // resets the count through SetOutOfCombat(false).
        if (!unit.state.isOutOfCombat)
        {
            outOfCombatTimer++;
            if (outOfCombatTimer >= (prototype.outOfCombatTime * 20f))
            {
                SetOutOfCombat(true);
            }
        }

        // Shooting status expires shootingTime × 20 ticks after the last non-silent shot.
        if (unit.state.isShooting)
        {
            ceaseFireTimer++;
            if (ceaseFireTimer >= (prototype.shootingTime * 20f))
            {
                SetShooting(false);
            }
        }

        // Cruisers use the skill-gated repair regeneration instead of any of the infantry logic
        // below.
        if (unit.prototype.watercraftType == WatercraftType.Cruiser)
        {
            HealthRegenerationForCruiser();
        }
        else
        {
            if (unit.prototype.type == UnitType.Infantry)
            {
                bool isInvulnerable = unit.state.isInvulnerable;

                // A suffering infantry unit bleeds unless it is invulnerable. A healthy one
                // regenerates only when out of combat, not suffering and not intact-dead, so the
                // two never share damageSystemTimer on the same tick.
                if (unit.state.isSuffering && !isInvulnerable)
                {
                    Suffering();
                }
                else if (unit.state.isOutOfCombat && !unit.state.isSuffering && !unit.state.isIntactDead)
                {
                    HealthRegeneration();
                }

                // Checked after the bleed and regeneration above, so falling below the suffer
                // limit starts suffering on this tick and bleeding from the next tick onwards.
                if (!unit.state.isSuffering && IsInSufferCondition() && unit.state.hp > 0f)
                {
                    SetSuffering(true);
                }
            }
            else
            {
                // Vehicles and other non-infantry units instead heal the stored infantry they
                // carry, through each crew member's own damage system and its own timer.
                HealthRegenerationForNotActiveStoredCrew();
            }
        }
    }

    /// <summary>
    /// Only crew members that are infantry, alive and inactive are healed; active crew are expected
    /// to run their own ServerUpdate.
    /// </summary>
    private void HealthRegenerationForNotActiveStoredCrew()
    {
        for (var j = 0; j < unit.crewManager.units.Count; j++)
        {
            var u = unit.crewManager.units[j];
            if (u.prototype.type == UnitType.Infantry && !u.isDead && !u.isActive)
            {
                u.damageSystem.HealthRegeneration();
            }
        }
    }

    /// <summary>
    /// Adds one HP point, expressed as a fraction of full HP, every regenTime × 20 ticks, capped at
    /// 1. For example, with full HP 50 each step adds 0.02.
    /// </summary>
    private void HealthRegeneration()
    {
        damageSystemTimer++;
        if (damageSystemTimer >= (prototype.regenTime * 20f))
        {
            unit.state.hp += (1f / unit.GetFullHP());
            if (unit.state.hp > 1f)
            {
                unit.state.hp = 1f;
            }
            damageSystemTimer = 0;
        }
    }

    /// <summary>
    /// Only runs when the owning player has the RepairPacific skill. It restores repairRegenHP
    /// percent per period, but only while HP is below the field medic suffer limit, and never above
    /// that limit.
    /// </summary>
    private void HealthRegenerationForCruiser()
    {
        if (!MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.RepairPacific))
        {
            return;
        }

        damageSystemTimer++;
        // Percent converted to a 0..1 fraction so it can be compared directly with state.hp.
        var sufferLimit = (SkillSystemPrototype.instance.addon4SkillParams.sufferLimitForFieldMedic / 100f);
        if (damageSystemTimer >= (SkillSystemPrototype.instance.addon2SkillParams.repairRegenTime * 20f) && unit.state.hp < sufferLimit)
        {
            unit.state.hp += (SkillSystemPrototype.instance.addon2SkillParams.repairRegenHP / 100f);
            if (unit.state.hp > sufferLimit)
            {
                unit.state.hp = sufferLimit;
            }
            damageSystemTimer = 0;
        }
    }

    /// <summary>
    /// Bleeds one HP point per sufferHPLoseTime. Death events fire only on the tick that reaches
    /// zero, not on later ticks at 0.
    /// </summary>
    private void Suffering()
    {
        // Captured before the decrement, so that a unit already at 0 does not report its death
        // again.
        var wasHpGreaterThanZero = unit.state.hp > 0f;

        damageSystemTimer++;
        if (damageSystemTimer >= (prototype.sufferHPLoseTime * 20f))
        {
            // The timer still resets when the unit is protected; it only skips the HP loss for
            // that period.
            if (!unit.IsProtectedFromDamage())
            {
                unit.state.hp -= (1f / unit.GetFullHP());
            }
            if (unit.state.hp <= 0f)
            {
                if (wasHpGreaterThanZero)
                {
                    MonoBehaviourSingleton<StatisticsSystem>.instance.OnUnitDied(lastAttacker, unit);
                    MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnOnUnitDiedEvent(lastAttacker, unit));
                    unit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Damage, VoiceLibrary.ReportCause.StatusDead, VoiceLibrary.ReportChannel.Variable));
                }
                unit.state.hp = 0f;
            }
            damageSystemTimer = 0;
        }
    }

    /// <summary>
    /// Collects units whose grid cells overlap the blast radius. Each unit's active infantry crew
    /// is damaged first, even when the carrier itself is skipThisUnit. Physics bodies, terrain
    /// trampling and the client effect event follow, depending on the projectile's properties.
    /// </summary>
    internal static void AreaDamage(ServerUnit attackerUnit, ProjectilePrototype prototype, Vector3 position, ServerUnit skipThisUnit, PropObject skipThisProp = null, SpecialDamageType specialDamageType = SpecialDamageType.Normal, ExplosionForceType explosionForceType = ExplosionForceType.NoExplosion)
    {
        var units = MonoBehaviourSingleton<GameLogic>.instance.unitGrid.GetAllUnitsAround(position, prototype.highExplosiveRadius);
        foreach (var unit in units)
        {
            // Active infantry crew members are hit individually at their own positions, so
            // passengers also take splash damage, separate from the damage done to the vehicle.
            for (var i = 0; i < unit.crewManager.units.Count; i++)
            {
                var u = unit.crewManager.units[i];
                if (u == null || u.isDestroyed || u.isDead || !u.isActive || u.prototype.type != UnitType.Infantry)
                {
                    continue;
                }
                ApplyAreaDamage(attackerUnit, u, prototype, position, specialDamageType, explosionForceType);
            }

            // The skipped unit (usually the one hit directly) still lets its crew take splash, but
            // the unit itself gets no area damage.
            if (unit == skipThisUnit)
            {
                continue;
            }
            ApplyAreaDamage(attackerUnit, unit, prototype, position, specialDamageType, explosionForceType);
        }

        if (Utils.HasFlag(prototype.properties, ProjectileProperties.Physics2D_AOE))
        {
            AreaDamagePhysicalUnits(attackerUnit, skipThisUnit, prototype, position, specialDamageType, explosionForceType);
        }

        // Flame projectiles never trample terrain or props; every other type passes its radius and
        // damage to the terrain manager.
        if (prototype.projectileType != ProjectileType.Flame)
        {
            MonoBehaviourSingletonEditMode<TerrainManager>.Instance.ServerTrample(new InteractionInfo(position, prototype.highExplosiveRadius, prototype.damage, attackerUnit, prototype.projectileType, specialDamageType), skipThisUnit, skipThisProp);
        }

        // Only AP and HE blasts raise the area event. The heavy flag is set when the projectile's
        // damage exceeds heavyImpactThreshold.
        if (prototype.projectileType == ProjectileType.AP || prototype.projectileType == ProjectileType.HE)
        {
            MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnAreaDamageEvent(position, prototype.highExplosiveRadius, prototype.damage > DamageSystemPrototype.instance.heavyImpactThreshold));
        }
    }

    /// <summary>
    /// Measures the distance from the blast centre to the unit's server position and forwards it to
    /// the overload that takes a distance.
    /// </summary>
    private static void ApplyAreaDamage(ServerUnit attackerUnit, ServerUnit targetUnit, ProjectilePrototype prototype, Vector3 position, SpecialDamageType specialDamageType = SpecialDamageType.Normal, ExplosionForceType explosionForceType = ExplosionForceType.NoExplosion)
    {
        var distance = (position - targetUnit.ServerPosition).magnitude;
        ApplyAreaDamage(attackerUnit, targetUnit, prototype, position, distance, specialDamageType, explosionForceType);
    }

    /// <summary>
    /// Linear falloff from full damage at the centre down to minimumAreaDamage percent at the edge.
    /// Targets at or beyond the radius take nothing.
    /// </summary>
    private static void ApplyAreaDamage(ServerUnit attackerUnit, ServerUnit targetUnit, ProjectilePrototype prototype, Vector3 position, float distance, SpecialDamageType specialDamageType = SpecialDamageType.Normal, ExplosionForceType explosionForceType = ExplosionForceType.NoExplosion)
    {
        if (distance < prototype.highExplosiveRadius)
        {
            var minDamage = prototype.damage * 0.01f * DamageSystemPrototype.instance.minimumAreaDamage;
            // Example: damage 100 and minimumAreaDamage 20 give minDamage 20. At half the radius
            // this is 20 + 80 × 0.5 = 60, which is truncated to an int when passed on.
            float damage = minDamage + (prototype.damage - minDamage) * (1 - distance / prototype.highExplosiveRadius);

            targetUnit.damageSystem.TakeDamage(attackerUnit, position, DamageType.Hit, (int)damage, prototype.projectileType, AttackerDirection.Side, prototype.highExplosiveRadius, specialDamageType, AmmoType.Bullet, explosionForceType);
        }
    }

    /// <summary>
    /// Physics bodies report how far they overlap the blast. That overlap is turned into an
    /// effective distance of radius minus penetration, so deeper overlap means more damage.
    /// </summary>
    private static void AreaDamagePhysicalUnits(ServerUnit attackerUnit, ServerUnit skipThisUnit, ProjectilePrototype pPrototype, Vector3 position, SpecialDamageType specialDamageType = SpecialDamageType.Normal, ExplosionForceType explosionForceType = ExplosionForceType.NoExplosion)
    {
        var heRad = pPrototype.highExplosiveRadius;
        MonoBehaviourSingleton<GameLogic>.instance.physicsWorld.AreaAffectBodies(position, heRad, skipThisUnit, (unit, penetration) =>
        {
            ApplyAreaDamage(attackerUnit, unit, pPrototype, position, heRad - penetration, specialDamageType, explosionForceType);
        });
    }

    /// <summary>
    /// Both units are hit with the same RAM damage. RAM skips damage modifiers and armor in
    /// TakeDamage. Each unit that is not immune to criticals and is not a slider loses its tracks.
    /// </summary>
    internal void Ram(ServerUnit attackerUnit, ServerUnit targetUnit)
    {
        if (!attackerUnit.state.isImmuneToCritical && !attackerUnit.IsSlider())
        {
            attackerUnit.state.trackDamaged = true;
        }
        if (!targetUnit.state.isImmuneToCritical && !targetUnit.IsSlider())
        {
            targetUnit.state.trackDamaged = true;
        }

        // Remaining HP in points: the fraction times full HP. The attacker's share is scaled by
        // the ram skill multiplier.
        var attackerDamage = (int)(attackerUnit.state.hp * attackerUnit.GetFullHP() * SkillSystemPrototype.instance.skillParams.ramDamageMultiplier);
        var targetDamage = (int)(targetUnit.state.hp * targetUnit.GetFullHP());
        // Takes the smaller value plus 1. Example: attacker 0.5 × 400 × 0.5 = 100 and target 1.0 ×
        // 300 = 300 give 101 to each side. This is enough to exhaust whichever side supplied the
        // smaller value, before fortification, friendly-fire and easy-mode scaling.
        var damage = Mathf.Min(attackerDamage, targetDamage) + 1;
        targetUnit.damageSystem.TakeDamage(attackerUnit, attackerUnit.ServerPosition, DamageType.Hit, damage, ProjectileType.AP, AttackerDirection.Side, 0, SpecialDamageType.RAM);
        attackerUnit.damageSystem.TakeDamage(targetUnit, targetUnit.ServerPosition, DamageType.Hit, damage, ProjectileType.AP, AttackerDirection.Side, 0, SpecialDamageType.RAM);
        // Ground vehicles are pushed apart along the line between the two units with a fixed
        // impulse magnitude of 6.
        if (targetUnit.IsGroundVehicle())
        {
            Vector3 direction = (targetUnit.ServerPosition - attackerUnit.ServerPosition).normalized * 6f;
            ((VehicleServerModel)targetUnit.serverModel).AddImpulse(direction, VehicleServerModel.ImpulseReason.Impact);
        }
        if (attackerUnit.IsGroundVehicle())
        {
            Vector3 direction = (attackerUnit.ServerPosition - targetUnit.ServerPosition).normalized * 6f;
            ((VehicleServerModel)attackerUnit.serverModel).AddImpulse(direction, VehicleServerModel.ImpulseReason.Impact);
        }
        // Units destroyed by ramming are flagged so they are not kept in a walking-dead state.
        if (targetUnit.state.hp == 0)
        {
            targetUnit.disableWalkingDead = true;
        }
        if (attackerUnit.state.hp == 0)
        {
            attackerUnit.disableWalkingDead = true;
        }

        attackerUnit.AddEvent(new OnRamEvent(targetUnit));
    }

    /// <summary>
    /// Only targets at or above the suffer limit are hit. The damage is sized to bring HP to 0.1
    /// below the limit before modifiers. Example: limit 30%, hp 0.8 and full HP 100 give (0.8 − 0.3
    /// + 0.1) × 100 = 60, leaving 0.2. The BanzaiCharge type then starts suffering in TakeDamage.
    /// </summary>
    internal void BanzaiCharge(ServerUnit attackerUnit, ServerUnit targetUnit)
    {
        var sufferLimit = prototype.sufferLimit / 100f;
        if (targetUnit.state.hp >= sufferLimit)
        {
            targetUnit.damageSystem.TakeDamage(attackerUnit, attackerUnit.ServerPosition, DamageType.Hit, (targetUnit.state.hp - sufferLimit + 0.1f) * targetUnit.GetFullHP(), ProjectileType.Bullet, AttackerDirection.Front, 0, SpecialDamageType.BanzaiCharge);
        }
    }

    /// <summary>
    /// Zeroes the charge's own HP first and then blasts from its position with no unit skipped. The
    /// two bomb types use different projectile prototypes, and any other type only loses its HP.
    /// </summary>
    internal void DetonateBombCharge(UnitType type)
    {
        unit.state.hp = 0f;

        switch (type)
        {
            case UnitType.TNT:
                AreaDamage(unit, DamageSystemPrototype.instance.tntProjectile, unit.ServerPosition, null);
                break;
            case UnitType.SatchelCharge:
                AreaDamage(unit, DamageSystemPrototype.instance.satchelChargeProjectile, unit.ServerPosition, null);
                break;
        }
    }

    /// <summary>
    /// Resolves one shot at a unit. Each shot adds a hit probability to the weapon's
    /// controlledRandom, and the shot hits only when the accumulator reaches 1. This spreads hits
    /// evenly instead of rolling dice, and the leftover fraction carries over to the next shot.
    /// </summary>
    internal DamageType Shoot(ServerWeapon weapon, ServerUnit target, ProjectilePrototype projectilePrototype, AmmoType ammoType)
    {
        SetOutOfCombat(false);

        if (!IsSilentWeapon(weapon.weaponInfo.gunnerType))
        {
            SetShooting(true);
        }

        var damageType = DamageType.Hit;
        // Shooting oneself, or a target at exactly the same position (which would divide by zero
        // below), is reported as a Hit with no further processing.
        if (unit == target)
        {
            return damageType;
        }

        var distance = (target.ServerPosition - unit.ServerPosition).magnitude;
        if (distance == 0)
        {
            return damageType;
        }

        // The reference size depends on whether the projectile is meant for infantry. Example: a
        // target of size 1.0 against the infantry reference 0.5 gives (1.0 / 0.5)² = 4.
        var referenceSize = projectilePrototype.ValidatePrimaryTargetType(UnitType.Infantry) ? infantryReferenceSize : vehicleReferenceSize;
        var gunFactor = Utils.Sqr(target.GetSize() / referenceSize);
        var optimalRange = unit.state.elite ? 1f : referenceOptimalRangeRatio;
        // Single shots scale with the square of effective range over distance. Example: max range
        // 100 × 0.8 at distance 40 gives (80 / 40)² = 4, so close targets are hit almost every
        // time.
        if (weapon.weaponInfo.burstCount == 1)
        {
            gunFactor *= Utils.Sqr(weapon.gunner.GetMaxRange() * optimalRange / distance);
        }
        else
        {
            // Burst weapons interpolate linearly from burstMaxChance at distance 0 to
            // burstMinChance at the effective range. Example: 0.9 and 0.3 at half range give 0.9 −
            // 0.6 × 0.5 = 0.6.
            gunFactor *= burstMaxChance - (burstMaxChance - burstMinChance) * distance / (weapon.gunner.GetMaxRange() * optimalRange);
        }

        var hasInfantryTraining = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.InfantryTraining, unit.prototype.subtype);

        // Moving targets use the weapon's tracking factor and still targets use its aim factor.
        // The infantry training skill adds a percentage bonus to whichever one applies.
        if (target.state.currentDriverState.IsValid() && target.state.currentDriverState.isMoving)
        {
            gunFactor *= weapon.weaponInfo.track + (hasInfantryTraining ? SkillSystemPrototype.instance.skillParams.infantryTrainingTrackBonus / 100f : 0);
        }
        else
        {
            gunFactor *= weapon.weaponInfo.aim + (hasInfantryTraining ? SkillSystemPrototype.instance.skillParams.infantryTrainingAimBonus / 100f : 0);
        }

        var attackerDirection = target.damageSystem.GetAttackerDirection(unit.ServerPosition);

        // Example: a factor of 0.4 gives 0.4 (miss), 0.8 (miss), then 1.2 (hit), after which the
        // accumulator keeps 0.2.
        weapon.controlledRandom += gunFactor;

        // Mines always hit and indirect fire always reports a miss, so its impact is decided by
        // scatter alone. Deflection is only tested on shots that would otherwise hit.
        if (weapon.weaponInfo.gunnerType == GunnerType.Mine)
        {
            damageType = DamageType.Hit;
        }
        else if (weapon.controlledRandom < 1 || weapon.weaponInfo.gunnerType == GunnerType.IndirectFire)
        {
            damageType = DamageType.Miss;
        }
        else if (CheckDeflection(target, projectilePrototype, attackerDirection, ammoType))
        {
            damageType = DamageType.Deflect;
        }

        // Removes the whole part after the outcome has been decided, so the accumulator stays in
        // the range 0..1.
        while (weapon.controlledRandom >= 1f)
        {
            weapon.controlledRandom--;
        }

        // Scatter is recalculated for misses, indirect fire and grenades, because their impact
        // point depends on it.
        if (weapon.weaponInfo.gunnerType == GunnerType.IndirectFire || weapon.weaponInfo.gunnerType == GunnerType.Grenade || damageType == DamageType.Miss)
        {
            SetupScatter(weapon, target.ServerPosition, distance);
        }

        return damageType;
    }

    /// <summary>
    /// A projectile is deflected when the armor facing the attacker is at least the projectile's
    /// damage, except for HE, which is never deflected.
    /// </summary>
    internal static bool CheckDeflection(ServerUnit target, ProjectilePrototype projectilePrototype, AttackerDirection attackerDirection, AmmoType ammoType)
    {
        return target.damageSystem.GetArmor(attackerDirection, ammoType) >= projectilePrototype.damage && projectilePrototype.projectileType != ProjectileType.HE;
    }

    /// <summary>
    /// Weapons listed here update combat status but do not mark the unit as shooting.
    /// </summary>
    private bool IsSilentWeapon(GunnerType gunnerType)
    {
        var retval =
               gunnerType == GunnerType.MineKit
            || gunnerType == GunnerType.MineDetector
            || gunnerType == GunnerType.SatchelCharge
            || gunnerType == GunnerType.TNTKit
            || gunnerType == GunnerType.HeavyGun
            || gunnerType == GunnerType.Medkit
            || gunnerType == GunnerType.Repairkit
            || gunnerType == GunnerType.Deployer;

        return retval;
    }

    /// <summary>
    /// Ground shots at a point are always reported as a Miss; only the scatter around the aimed
    /// point matters.
    /// </summary>
    internal DamageType Shoot(ServerWeapon weapon, Vector3 point, ProjectilePrototype projectilePrototype)
    {
        SetOutOfCombat(false);

        if (!IsSilentWeapon(weapon.weaponInfo.gunnerType))
        {
            SetShooting(true);
        }

        var damageType = DamageType.Miss;
        var distance = (point - unit.ServerPosition).magnitude;
        SetupScatter(weapon, point, distance);

        return damageType;
    }

    /// <summary>
    /// Sets weapon.scatter between a start value and a range-based maximum. Repeated shots at the
    /// same visible point step the scatter down from that maximum towards the start value over
    /// zeroShotCount shots.
    /// </summary>
    private void SetupScatter(ServerWeapon weapon, Vector3 target, float distToTarget)
    {
        float maxScatter;
        float minScatter;

        // Fraction of the distance between minRange and max range. Example: minRange 10, max 110
        // and distance 60 give 0.5. Distances inside minRange give 0.
        var f = Mathf.Max(distToTarget - weapon.weaponInfo.minRange, 0) / (weapon.gunner.GetMaxRange() - weapon.weaponInfo.minRange);

        minScatter = Mathf.Min(weapon.weaponInfo.minScatter, weapon.gunner.Scatter);

        if (weapon.weaponInfo.gunnerType == GunnerType.IndirectFire &&
            MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.PrecisionAttack, unit.prototype.subtype))
        {
            // Precision attack scales the minimum scatter of indirect fire by a percentage.
            minScatter = minScatter * SkillSystemPrototype.instance.skillParams.precisionAttack * 0.01f;
        }

        // Example: minScatter 1 and gunner scatter 5 at f 0.5 give a maxScatter of 3.
        maxScatter = minScatter + f * (weapon.gunner.Scatter - minScatter);

        var startScatter = minScatter;
        // A positive zeroScatter replaces the start value, but never above maxScatter.
        if (weapon.weaponInfo.zeroScatter > 0)
        {
            startScatter = Mathf.Min(weapon.weaponInfo.zeroScatter, maxScatter);
        }

        float shotCount = weapon.weaponInfo.zeroShotCount;

        if (weapon.weaponInfo.gunnerType == GunnerType.IndirectFire &&
            MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.ArmyTelemeter, unit.prototype.subtype))
        {
            // The telemeter skill scales the number of ranging shots by a percentage. The counter
            // below truncates the result to an int, so 4 at 50% gives 2.
            shotCount = shotCount * SkillSystemPrototype.instance.skillParams.armyTelemeter * 0.01f;
        }

        // A new aim point, or one the team cannot see, restarts ranging at the full shot count.
        // Otherwise each shot counts down by one and stops at 0.
        if (weapon.targetLastPosition != target || !MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.IsPointVisibleByTeam(target, unit.team))
        {
            weapon.targetLastPosition = target;
            weapon.scatterCounter = (int)shotCount;
        }
        else
        {
            weapon.scatterCounter = Mathf.Max(weapon.scatterCounter - 1, 0);
        }

        // With no ranging shots, h stays 1 and the weapon always fires at maxScatter.
        var h = 1f;
        if (shotCount > 0)
        {
            h = weapon.scatterCounter / shotCount;
        }

        // Example: counter 4 of 4 gives maxScatter, 2 of 4 gives the midpoint between start and
        // max, and 0 gives startScatter.
        weapon.scatter = startScatter + (h * (maxScatter - startScatter));
    }

    /// <summary>
    /// True only for a non-officer infantry passenger whose seat is configured as Inside; such a
    /// passenger adds the owner's armor to its own in GetArmor.
    /// </summary>
    private bool IsProtectedByArmor()
    {
        if (!unit.HasOwner() || unit.prototype.type != UnitType.Infantry)
        {
            return false;
        }
        // The officer is excluded from the carrier's armor.
        if (unit.ownerUnit.crewManager.officer == unit)
        {
            return false;
        }
        var crewProtectionType = GetCrewProtectionType();
        return crewProtectionType == CrewProtectionType.Inside;
    }

    /// <summary>
    /// Finds this unit's seat index among the owner's 30 crew state slots. If it is not found, the
    /// index stays 0 and crew1's protection is returned.
    /// </summary>
    private CrewProtectionType GetCrewProtectionType()
    {
        var i = 0;
        var owner = unit.ownerUnit;

        for (var k = 0; k < 30; k++)
        {
            if (owner.state.crewState[k].unit == unit.unitIdx)
            {
                i = k;
                break;
            }
        }
        var crewProtection = owner.prototype.crewProtection;
        // Seats past the prototype's crewNumber are passengers and share the allPassengers
        // setting, as do seats beyond the sixth.
        if (i >= owner.prototype.crewNumber)
        {
            return crewProtection.allPassengers;
        }
        switch (i)
        {
            case 0:
                return crewProtection.crew1;
            case 1:
                return crewProtection.crew2;
            case 2:
                return crewProtection.crew3;
            case 3:
                return crewProtection.crew4;
            case 4:
                return crewProtection.crew5;
            case 5:
                return crewProtection.crew6;
            default:
                return crewProtection.allPassengers;
        }
    }

    /// <summary>
    /// Scales the raw damage by the prototype multiplier for this projectile, attacker subtype and
    /// target type. Infantry then subtract a percentage reduction built from cover, stance, terrain
    /// and skills. RAM and TrueDamage bypass all of this.
    /// </summary>
    internal float ApplyDamageModifiers(AttackerDirection attackerDirection, Subtype attackerSubtype, ProjectileType projectileType, float damage, SpecialDamageType specialDamageType)
    {
        if (specialDamageType == SpecialDamageType.RAM || specialDamageType == SpecialDamageType.TrueDamage)
        {
            return damage;
        }

        damage *= DamageSystemPrototype.instance.GetDamageMultiplier(projectileType, attackerSubtype, unit.GetUnitType());

        if (unit.prototype.type == UnitType.Infantry)
        {
            var reduction = 0;

            // Fire damage uses its own reduction table, so cover can protect differently against
            // flames.
            var reductions = specialDamageType == SpecialDamageType.Fire ? prototype.fireDamageReductions : prototype.damageReductions;

            // A carried unit gets exactly one cover reduction. The checks are ordered (officer
            // hatch, sandbag, trench, building, MG seat, otherwise stored), and the first match
            // wins.
            if (unit.HasOwner())
            {
                if (unit.ownerUnit.crewManager.officer == unit)
                {
                    reduction += reductions.inHatch;
                }
                else if (unit.ownerUnit.prototype.subtype == Subtype.SandbagInstallation)
                {
                    reduction += reductions.behindSandbag;
                }
                else if (unit.ownerUnit.prototype.type == UnitType.Trench)
                {
                    reduction += reductions.inTrench;
                }
                else if (unit.ownerUnit.prototype.type == UnitType.Building)
                {
                    reduction += reductions.inBuilding;
                }
                else if (GetCrewProtectionType() == CrewProtectionType.MGGunner)
                {
                    reduction += reductions.inMgSeat;
                }
                else
                {
                    reduction += reductions.stored;
                }
            }
            else
            {
                // Units on foot get the lying bonus, except against fire, plus a terrain reduction
                // that depends on the Resistance skill.
                if (unit.GetStance() == UnitState.Stance.Lying && specialDamageType != SpecialDamageType.Fire)
                {
                    reduction += reductions.lying;
                }

                var hasResistance = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.Resistance, unit.prototype.subtype);
                reduction += MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceDamageReduction(unit.ServerPosition, hasResistance);
            }

            var hasToughGuy = MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.ToughGuy, unit.prototype.subtype);
            if (hasToughGuy)
            {
                reduction += reductions.toughGuySkill;
            }

            // The summed reduction is clamped to 0..100, so it can neither heal nor more than
            // cancel the damage. Example: 30 + 40 + 50 becomes 100, and the damage becomes 0.
            reduction = Mathf.Clamp(reduction, 0, 100);

            damage -= damage * reduction * 0.01f;
        }
        else if (specialDamageType == SpecialDamageType.Deflect)
        {
            // Non-infantry units hit with the Deflect special type take a reduced share through
            // deflectDamageMultiplier.
            damage *= prototype.deflectDamageMultiplier;
        }

        return damage;
    }

    /// <summary>
    /// Applies the per-facing fortification multiplier only while a fortification is fully built
    /// and still has protection HP. A full bunker uses the bunker table instead of the plain one.
    /// </summary>
    internal float ApplyFortifiedDamageMultiplier(AttackerDirection attackerDirection, float damage)
    {
        if (unit.state.isFortified || unit.state.isFortifiedBunker)
        {
            if (unit.state.fortifiedState == 1.0f || unit.state.fortifiedBunkerState == 1.0f)
            {
                if (unit.state.protectionHp > 0)
                {
                    var fortifiedDamageMultiplier = DamageSystemPrototype.instance.fortifiedDamageMultiplier;
                    if (unit.state.fortifiedBunkerState == 1.0f)
                    {
                        fortifiedDamageMultiplier = DamageSystemPrototype.instance.fortifiedBunkerDamageMultiplier;
                    }
                    // Only Front, Back, Right, Left and Top have a multiplier; other directions
                    // leave the damage unchanged.
                    switch (attackerDirection)
                    {
                        case AttackerDirection.Front:
                            damage *= fortifiedDamageMultiplier.frontArmor;
                            break;
                        case AttackerDirection.Back:
                            damage *= fortifiedDamageMultiplier.backArmor;
                            break;
                        case AttackerDirection.Right:
                        case AttackerDirection.Left:
                            damage *= fortifiedDamageMultiplier.sideArmor;
                            break;
                        case AttackerDirection.Top:
                            damage *= fortifiedDamageMultiplier.topArmor;
                            break;
                    }
                }
            }
        }
        return damage;
    }

    /// <summary>
    /// Wears down the fortification's protection HP when a hit comes from a facing whose multiplier
    /// actually protects (below 1). The same readiness conditions apply as in
    /// ApplyFortifiedDamageMultiplier.
    /// </summary>
    internal void DamageFortification(AttackerDirection attackerDirection, float damage)
    {
        if (unit.state.isFortified || unit.state.isFortifiedBunker)
        {
            if (unit.state.fortifiedState == 1.0f || unit.state.fortifiedBunkerState == 1.0f)
            {
                if (unit.state.protectionHp > 0)
                {
                    var protection = false;
                    var fortifiedDamageMultiplier = DamageSystemPrototype.instance.fortifiedDamageMultiplier;
                    if (unit.state.fortifiedBunkerState == 1.0f)
                    {
                        fortifiedDamageMultiplier = DamageSystemPrototype.instance.fortifiedBunkerDamageMultiplier;
                    }
                    switch (attackerDirection)
                    {
                        case AttackerDirection.Front:
                            protection = fortifiedDamageMultiplier.frontArmor < 1.0f;
                            break;
                        case AttackerDirection.Back:
                            protection = fortifiedDamageMultiplier.backArmor < 1.0f;
                            break;
                        case AttackerDirection.Right:
                        case AttackerDirection.Left:
                            protection = fortifiedDamageMultiplier.sideArmor < 1.0f;
                            break;
                        case AttackerDirection.Top:
                            protection = fortifiedDamageMultiplier.topArmor < 1.0f;
                            break;
                    }

                    if (protection)
                    {
                        // The fixed damage passed in is divided by the prototype's protectionHp,
                        // so protectionHp works as a fraction. When it reaches 0, ServerUpdate
                        // removes the fortification.
                        unit.state.protectionHp -= (damage / unit.prototype.protectionHp);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Combines prototype armor for the facing with the extra armor bonus when state.armor is set.
    /// Directions outside the five handled cases have 0 armor.
    /// </summary>
    internal int GetArmor(AttackerDirection attackerDirection, AmmoType ammoType)
    {
        var armor = 0;

        switch (attackerDirection)
        {
            case AttackerDirection.Front:
                armor = unit.prototype.frontArmor + (unit.state.armor ? DamageSystemPrototype.instance.extraArmor.frontArmor : 0);
                break;
            case AttackerDirection.Back:
                armor = unit.prototype.backArmor + (unit.state.armor ? DamageSystemPrototype.instance.extraArmor.backArmor : 0);
                break;
            case AttackerDirection.Right:
                armor = unit.prototype.sideArmor + (unit.state.armor ? DamageSystemPrototype.instance.extraArmor.sideArmor : 0);
                break;
            case AttackerDirection.Left:
                armor = unit.prototype.sideArmor + (unit.state.armor ? DamageSystemPrototype.instance.extraArmor.sideArmor : 0);
                break;
            case AttackerDirection.Top:
                armor = unit.prototype.topArmor + (unit.state.armor ? DamageSystemPrototype.instance.extraArmor.topArmor : 0);
                break;
        }

        // APCR keeps only apcrArmorReduction percent of the armor. Example: 80 at 50 gives 40,
        // truncated to an int.
        if (ammoType == AmmoType.APCR)
        {
            armor = (int)(armor * 0.01f * DamageSystemPrototype.instance.apcrArmorReduction);
        }

        // Passengers seated Inside add the carrier's armor, computed recursively with the same
        // direction and ammo.
        if (IsProtectedByArmor())
        {
            armor += unit.ownerUnit.damageSystem.GetArmor(attackerDirection, ammoType);
        }

        return armor;
    }

    /// <summary>
    /// Compares the bearing to the attacker with the unit's yaw. Carried units use the owner's yaw,
    /// or the owner's yaw plus the primary turret's direction when the prototype requests it.
    /// </summary>
    internal AttackerDirection GetAttackerDirection(Vector3 attackerPosition)
    {
        var dirAngle = Angle.FromDir(attackerPosition - unit.ServerPosition) - unit.ServerYaw;
        if (unit.HasOwner())
        {
            if (unit.ownerUnit.prototype.UseTurretDirForDamageCalculation && unit.ownerUnit.primaryGunner != null)
            {
                dirAngle = Angle.FromDir(attackerPosition - unit.ServerPosition) - unit.ownerUnit.ServerYaw - unit.ownerUnit.primaryGunner.GetTurretDir();
            }
            else
            {
                dirAngle = Angle.FromDir(attackerPosition - unit.ServerPosition) - unit.ownerUnit.ServerYaw;
            }
        }

        // Within 45° of the facing is Front and beyond 135° is Back. Otherwise the sign of the
        // relative angle decides: negative is Right and positive is Left.
        var dirAbs = Angle.Abs(dirAngle);

        if (dirAbs.degrees < 45)
        {
            return AttackerDirection.Front;
        }
        if (dirAbs.degrees > 135)
        {
            return AttackerDirection.Back;
        }
        if (dirAngle.degrees < 0)
        {
            return AttackerDirection.Right;
        }
        return AttackerDirection.Left;
    }

    /// <summary>
    /// Only free infantry below sufferLimit percent can suffer.
    /// </summary>
    private bool IsInSufferCondition()
    {
        var sufferCondition = unit.prototype.type == UnitType.Infantry &&
                              unit.state.hp < prototype.sufferLimit / 100f &&
                              !unit.HasOwner();
        // In single player, enemies of the local player never suffer; TakeDamage kills them
        // outright below the limit instead.
        if (!Multiplayer.instance.IsMultiplayerGame)
        {
            sufferCondition = sufferCondition && !(unit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer) == Unit.UnitAlignment.Enemy);
        }
        return sufferCondition;
    }

    /// <summary>
    /// Secondary effects need a target that is not immune, not a ToughGuy infantry unit and not a
    /// warship. The hit must also be hostile and unprotected, with modified damage times
    /// minimumDamageForSecondaryAttackMultiplier above the armor. Bullets only count when a sniper
    /// hits infantry.
    /// </summary>
    private bool IsSecondaryDamagePossible(bool isFriendlyFire, ServerUnit attacker, float secondaryDamage, int armor, ProjectileType projectileType)
    {
        if (unit.state.isImmuneToCritical)
        {
            return false;
        }

        if (unit.prototype.type == UnitType.Infantry && MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.ToughGuy, unit.prototype.subtype))
        {
            return false;
        }

        if (unit.IsWarship())
        {
            return false;
        }

        return !isFriendlyFire &&
               !unit.IsProtectedFromDamage() &&
               secondaryDamage * prototype.minimumDamageForSecondaryAttackMultiplier > armor &&
               (projectileType != ProjectileType.Bullet || (attacker.prototype.subtype == Subtype.Sniper && unit.IsInfantry()));
    }

    /// <summary>
    /// Full pipeline for one hit. It sets the direction, applies modifiers, subtracts armor,
    /// applies fortification, checks for crits, rolls secondary effects, applies minimums, then
    /// friendly-fire and easy-mode scaling. It then lowers the HP fraction and handles death,
    /// voice, group alerts, badges and pillager revival.
    /// </summary>
    internal void TakeDamage(ServerUnit attacker, Vector3 attackerPosition, DamageType type, float damage, ProjectileType projectileType, AttackerDirection originalAttackerDir, float damageRadius, SpecialDamageType specialDamageType = SpecialDamageType.Normal, AmmoType ammoType = AmmoType.Bullet, ExplosionForceType explosionForceType = ExplosionForceType.NoExplosion)
    {
        // Dead, untargetable, invulnerable or temporarily invulnerable units ignore the hit
        // completely, including the combat and attacker bookkeeping.
        if (unit.state.hp == 0f || !unit.IsTargetable() || unit.state.isInvulnerable || tempInvulnerableTimer > 0)
        {
            return;
        }

        if (attacker != null)
        {
            lastAttacker = attacker;
        }

        lastAttackerPosition = attackerPosition;

        // The suffer state and damage flags are recorded before the hit so the voice report can
        // detect what changed.
        var isInSufferCondition = IsInSufferCondition();

        var trackDamagedWasTrue = unit.state.trackDamaged;
        var engineDamagedWasTrue = unit.state.engineDamaged;
        var gunDamagedWasTrue = unit.state.gunDamaged;

        // Top is kept as given. Every other direction is recalculated from the attacker's
        // position, so callers passing Side get a real facing.
        var attackerDirection = originalAttackerDir;
        if (originalAttackerDir != AttackerDirection.Top)
        {
            attackerDirection = GetAttackerDirection(attackerPosition);
        }

        if (damage < 0f)
        {
            damage = 0;
            Debug.LogWarning("Negative damage applied to unit " + unit.name);
        }

        damage = ApplyDamageModifiers(attackerDirection, attacker.prototype.subtype, projectileType, damage, specialDamageType);

        int armor = 0;
        if (specialDamageType != SpecialDamageType.RAM && specialDamageType != SpecialDamageType.TrueDamage)
        {
            // Armor applies unless the damage is RAM or TrueDamage. Hits from Bottom bypass armor
            // except for fire, and fire bypasses armor on units flagged as vulnerable to fire.
            if (originalAttackerDir != AttackerDirection.Bottom || specialDamageType == SpecialDamageType.Fire)
            {
                if (specialDamageType != SpecialDamageType.Fire || !unit.prototype.isVulnerableToFire)
                {
                    armor = GetArmor(attackerDirection, ammoType);
                }
            }
        }

        // dam keeps the modified damage before armor. It is the basis for the minimum damage, the
        // secondary effect threshold and the steel wall check.
        var dam = damage;
        damage -= armor;
        damage = ApplyFortifiedDamageMultiplier(attackerDirection, damage);
        // Example: full HP 200, modified damage 150 and armor 30 leave 120, which is over 100, so
        // the hit becomes a Crit. The multiplier is skipped for TrueDamage, bullets, ToughGuy
        // infantry and CritDamage.
        if (damage > unit.GetFullHP() / 2)
        {
            var hasToughGuy = unit.prototype.type == UnitType.Infantry && MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.ToughGuy, unit.prototype.subtype);
            if (specialDamageType != SpecialDamageType.TrueDamage && projectileType != ProjectileType.Bullet && !hasToughGuy && specialDamageType != SpecialDamageType.CritDamage)
            {
                damage *= prototype.critDamageMultiplier;
            }
            type = DamageType.Crit;
        }

        var isFriendlyFire = attacker != null && attacker.team == unit.team && !unit.IsAbandoned();
        var minimumDamage = false;
        // Runs before the minimum checks below, because it can set minimumDamage. It can also set
        // HP directly, for example to 0 on an Explosion result.
        if (IsSecondaryDamagePossible(isFriendlyFire, attacker, dam, armor, projectileType))
        {
            CalculateSecondaryHitEffect(type, attackerDirection, out minimumDamage, attacker, projectileType);
        }

        // In easy mode, non-bullet hits on Player1's enemies deal at least a fraction of the
        // pre-armor damage. This applies to deflections as well.
        if (type != DamageType.Miss &&
            MonoBehaviourSingleton<GameLogic>.instance.isEasyMode &&
            projectileType != ProjectileType.Bullet &&
            unit.GetUnitAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy)
        {
            var minDamage = (int)(dam * prototype.easyModeParams.minimumDamage);
            if (damage < minDamage)
            {
                damage = minDamage;
            }
        }
        else if (type != DamageType.Miss && minimumDamage)
        {
            // Example: dam 50 with minimumDamage 10 percent gives at least 5, even if armor
            // absorbed everything.
            var minDamage = (int)(dam * prototype.minimumDamage / 100f);
            if (damage < minDamage)
            {
                damage = minDamage;
            }
        }
        else if (type == DamageType.Miss || type == DamageType.Deflect)
        {
            // Any other Miss or Deflect deals nothing, and negative results from armor exceeding
            // damage are raised to 0.
            damage = 0;
        }
        else if (damage < 0)
        {
            damage = 0;
        }

        if (isFriendlyFire)
        {
            damage *= DamageSystemPrototype.instance.friendlyFireDamageMultiplier;
        }

        // Easy-mode scaling is based on the attacker: it boosts Player1's own damage and changes
        // damage from Player1's enemies.
        if (MonoBehaviourSingleton<GameLogic>.instance.isEasyMode)
        {
            if (attacker.state.player == PlayerId.Player1)
            {
                damage *= prototype.easyModeParams.playerDamageMultiplier;
            }
            else if (attacker.GetUnitAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy)
            {
                damage *= prototype.easyModeParams.enemyDamageMultiplier;
            }
        }

        // HP is a fraction of full HP. Example: 50 damage on a 200 HP unit subtracts 0.25. The
        // fortification also wears down by a fixed amount per hit, whatever the damage was.
        if (!unit.IsProtectedFromDamage())
        {
            unit.state.hp -= (damage / unit.GetFullHP());
            DamageFortification(attackerDirection, isFriendlyFire ? DamageSystemPrototype.instance.friendlyProtectionDamage : DamageSystemPrototype.instance.hostileProtectionDamage);
            // A banzai charge hit starts suffering even though the target is not below the suffer
            // limit in the usual way.
            if (specialDamageType == SpecialDamageType.BanzaiCharge && !IsInSufferCondition())
            {
                SetSuffering(true);
            }
        }

        // Two instant kills. The first is single-player enemy infantry on foot below the suffer
        // limit. The second is a unit inside a hidden reserve cave hit by a satchel charge.
        if (!Multiplayer.instance.IsMultiplayerGame && unit.IsInfantry() && unit.state.hp < (prototype.sufferLimit / 100f) && unit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer) == Unit.UnitAlignment.Enemy && !unit.HasOwner() ||
            unit.HasOwner() && unit.ownerUnit.prototype.auxType == AuxiliaryType.HiddenReserveCave && attacker.prototype.type == UnitType.SatchelCharge)
        {
            unit.state.hp = 0f;
        }

        // HP is clamped to exactly 0, which is what every later death check compares against. The
        // cause of death is recorded with explosion taking priority over fire.
        if (unit.state.hp <= 0f)
        {
            unit.state.hp = 0f;
            if (explosionForceType != ExplosionForceType.NoExplosion)
            {
                unit.state.diedFromExplosion = true;
            }
            else if (specialDamageType == SpecialDamageType.Fire)
            {
                unit.state.diedFromFire = true;
            }

            // A satchel charge destroyed by damage detonates as well.
            if (unit.prototype.type == UnitType.SatchelCharge)
            {
                DetonateBombCharge(unit.prototype.type);
            }

            unit.state.lastHitDirection = (unit.ServerPosition - attackerPosition).normalized;
        }

        // Only hits that deal damage cause an impact reaction and a voice report. The reason is
        // chosen by priority: dead, then suffering changed, tracks, engine and weapon.
        if (damage > 0f)
        {
            var direction = unit.ServerPosition - attackerPosition;
            direction.Normalize();
            unit.serverModel.OnImpact(direction, damage);

            var cause = VoiceLibrary.ReportCause.Acknowledge;

            var isInSufferConditionNow = IsInSufferCondition();
            if (unit.state.hp == 0f)
            {
                cause = VoiceLibrary.ReportCause.StatusDead;
            }
            else if (isInSufferCondition != isInSufferConditionNow)
            {
                cause = VoiceLibrary.ReportCause.StatusSuffer;
            }
            else if (trackDamagedWasTrue != unit.state.trackDamaged)
            {
                cause = VoiceLibrary.ReportCause.StatusTracks;
            }
            else if (engineDamagedWasTrue != unit.state.engineDamaged)
            {
                cause = VoiceLibrary.ReportCause.Acknowledge;
            }
            else if (gunDamagedWasTrue != unit.state.gunDamaged)
            {
                cause = VoiceLibrary.ReportCause.StatusWeapon;
            }

            unit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Damage, cause));
        }

        // Top hits report the unit's own position to the groups, because the attacker's position
        // is not meaningful for them.
        var attackerPos = attackerPosition;
        if (originalAttackerDir == AttackerDirection.Top)
        {
            attackerPos = unit.ServerPosition;
        }
        if (unit.unitGroup != null)
        {
            unit.unitGroup.RegisterDamage(attacker, unit, attackerPos, damageRadius);
        }
        // A carried unit's damage is also reported to its carrier's group, with the carrier as the
        // victim.
        if (unit.HasOwner() && unit.ownerUnit.unitGroup != null)
        {
            unit.ownerUnit.unitGroup.RegisterDamage(attacker, unit.ownerUnit, attackerPos, damageRadius);
        }

        if (attacker != null)
        {
            // The steel wall badge only counts hits with at least 20 modified damage that could
            // also cause secondary effects.
            if (IsSecondaryDamagePossible(isFriendlyFire, attacker, dam, armor, projectileType) && dam >= 20f)
            {
                UpdateSteelWall(attacker, type, projectileType);
            }

            // Kill-based badges are credited to the attacker's damage system, which checks its own
            // type and alignment rules.
            if (unit.state.hp == 0f)
            {
                attacker.damageSystem.UpdateKilledVehicleByInfantry(unit);
                attacker.damageSystem.UpdateBackstab(unit, attackerDirection);
                attacker.damageSystem.UpdateDestroyAirPlane(unit);
            }
        }

        // Hits from satchel charges do not raise the under-attack alerts.
        if (projectileType != ProjectileType.SatchelCharge && attacker.prototype.type != UnitType.SatchelCharge)
        {
            UnitAttacked();
        }

        SetOutOfCombat(false);

        // The pillager skill can revive a unit at 1 HP with every critical flag set and brief
        // invulnerability, killing its crew for the attacker. The death is counted in statistics
        // here, and the unit no longer counts as dead for the block below.
        if (unit.state.hp == 0f &&
            attacker != null &&
            MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(attacker.state.player, SkillType.BattlefieldPillager, unit.prototype.subtype))
        {
            var random = Kite.ServerRandom.Range(0, 100);
            if (random <= SkillSystemPrototype.instance.skillParams.battlefieldPillagerChance)
            {
                MonoBehaviourSingleton<StatisticsSystem>.instance.OnUnitDied(lastAttacker, this.unit);
                if (unit.unitGroup)
                    unit.unitGroup.OnUnitDied(unit);

                unit.state.hp = 1f / unit.GetFullHP();
                unit.state.isCriticalDamaged = true;
                unit.state.gunDamaged = true;
                if (!unit.IsSlider())
                {
                    unit.state.trackDamaged = true;
                }
                unit.state.engineDamaged = true;

                // The invulnerability time is converted to ticks at 20 per time unit.
                tempInvulnerableTimer = (int)(SkillSystemPrototype.instance.skillParams.battlefieldPillagerTempInvulnerableTimer * 20f);

                unit.crewManager.KillAllCrew(attacker);
            }
        }

        // Units that stay dead raise the death event and statistics, then let their crew, cargo
        // and modules handle the death.
        if (unit.state.hp == 0f)
        {
            MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnOnUnitDiedEvent(attacker, unit));
            MonoBehaviourSingleton<StatisticsSystem>.instance.OnUnitDied(lastAttacker, unit);

            unit.crewManager.OnDieFromTakeDamage(attacker);
            unit.cargoManager.OnDieFromTakeDamage(attacker);
            unit.moduleManager.OnDieFromTakeDamage(attacker);
        }

        if (type == DamageType.Deflect && MonoBehaviourSingleton<MissionHelper>.instance.IsServerEventActive(TutorialServerEventType.Deflect))
        {
            MonoBehaviourSingleton<Mission>.instance.TutorialServerEvent(TutorialServerEventType.Deflect, unit);
        }
    }

    /// <summary>
    /// Picks the table for the unit's attack table type, then the row for the strength, then the
    /// column for the direction. Side uses the front column, and Bottom and anything unlisted use
    /// the bottom column.
    /// </summary>
    private DamageSystemPrototype.Strength GetSecondaryTable(DamageStrength str, AttackerDirection attackerDirection)
    {
        DamageSystemPrototype.Dir dir;
        DamageSystemPrototype.Strength strength;
        DamageSystemPrototype.SecondaryAttackTable damageArray = null;

        switch (secondaryAttackTableType)
        {
            case SecondaryAttackTableType.Armor:
                damageArray = DamageSystemPrototype.instance.secondaryAttackTableArmor;
                break;
            case SecondaryAttackTableType.Vehicles:
                damageArray = DamageSystemPrototype.instance.secondaryAttackTableVehicles;
                break;
            case SecondaryAttackTableType.TowedUnits:
                damageArray = DamageSystemPrototype.instance.secondaryAttackTableTowedUnits;
                break;
            case SecondaryAttackTableType.Soldiers:
                damageArray = DamageSystemPrototype.instance.secondaryAttackTableSoldiers;
                break;
            case SecondaryAttackTableType.Aircraft:
                damageArray = DamageSystemPrototype.instance.secondaryAttackTableAircraft;
                break;
        }

        switch (str)
        {
            case DamageStrength.Zero:
                dir = damageArray.zero;
                break;
            case DamageStrength.Normal:
                dir = damageArray.normal;
                break;
            default:
                dir = damageArray.crit;
                break;
        }

        switch (attackerDirection)
        {
            case AttackerDirection.Front:
                strength = dir.front;
                break;
            case AttackerDirection.Right:
                strength = dir.right;
                break;
            case AttackerDirection.Left:
                strength = dir.left;
                break;
            case AttackerDirection.Back:
                strength = dir.back;
                break;
            case AttackerDirection.Side:
                strength = dir.front;
                break;
            case AttackerDirection.Top:
                strength = dir.top;
                break;
            default:
                strength = dir.bottom;
                break;
        }

        return strength;
    }

    /// <summary>
    /// Rolls once from 0 to 100 and walks the effects in enum order, subtracting each chance from
    /// the roll, so the chances act as adjacent bands and at most one effect occurs. Example: track
    /// 10 and engine 5 with a roll of 12 gives 12 − 10 = 2, which is below 5, so the engine is
    /// damaged.
    /// </summary>
    private void CalculateSecondaryHitEffect(DamageType type, AttackerDirection attackerDirection, out bool minimumDamage, ServerUnit attacker, ProjectileType projectileType)
    {
        minimumDamage = false;
        if (secondaryAttackTableType == SecondaryAttackTableType.Non)
        {
            return;
        }

        var str = DamageStrength.Zero;
        if (type == DamageType.Hit)
        {
            str = DamageStrength.Normal;
        }
        else if (type == DamageType.Crit)
        {
            str = DamageStrength.Crit;
        }

        var strength = GetSecondaryTable(str, attackerDirection);
        var randValue = Kite.ServerRandom.Range(0, 100);

        foreach (SecondaryDamageType sec in Enum.GetValues(typeof(SecondaryDamageType)))
        {
            if (sec == SecondaryDamageType.None)
            {
                continue;
            }
            // With autotests enabled, track, engine and gun are skipped without subtracting their
            // chances, so later bands move down to start at 0.
            if (MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled)
            {
                if (sec == SecondaryDamageType.Track || sec == SecondaryDamageType.Engine || sec == SecondaryDamageType.Gun)
                {
                    continue;
                }
            }

            var value = 0;
            switch (sec)
            {
                case SecondaryDamageType.Track:
                    value = strength.track;
                    break;
                case SecondaryDamageType.Engine:
                    value = strength.engine;
                    break;
                case SecondaryDamageType.Crew:
                    value = strength.crew;
                    break;
                case SecondaryDamageType.Gun:
                    value = strength.gun;
                    break;
                case SecondaryDamageType.MininumDamage:
                    value = strength.minimumDamage;
                    break;
                default:
                    value = strength.explosion;
                    break;
            }

            // A zero chance never triggers and subtracts nothing. Once an effect triggers, the
            // loop stops, even if a skill blocked that effect.
            if (value > 0 && randValue < value)
            {
                switch (sec)
                {
                    case SecondaryDamageType.Track:
                        if (!unit.IsSlider())
                        {
                            unit.state.trackDamaged = true;
                        }
                        break;
                    case SecondaryDamageType.Engine:
                        if (!MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.PerpetumMobile, unit.prototype.subtype) &&
                            !MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.PerpetumMobile2, unit.prototype.subtype))
                        {
                            unit.state.engineDamaged = true;
                        }
                        break;
                    case SecondaryDamageType.Crew:
                        if (unit.prototype.type == UnitType.Infantry)
                        {
                            // Infantry hit by a crew result are capped at the suffer limit and
                            // start suffering.
                            var limit = prototype.sufferLimit / 100f;
                            if (unit.state.hp > limit)
                            {
                                unit.state.hp = limit;
                            }
                            SetSuffering(true);
                        }
                        else if (!MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.Survive, unit.prototype.subtype))
                        {
                            unit.crewManager.KillRandomCrew(attacker);
                        }
                        break;
                    case SecondaryDamageType.Gun:
                        unit.state.gunDamaged = true;
                        break;
                    case SecondaryDamageType.Explosion:
                        // Explosion kills outright unless the unit has the matching skill:
                        // ToughGuy for infantry, FireExtinguiser for everything else. The kill
                        // counts towards the attacker's headshot badge.
                        if (unit.prototype.type == UnitType.Infantry && !MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.ToughGuy, unit.prototype.subtype) ||
                            unit.prototype.type != UnitType.Infantry && !MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.FireExtinguiser, unit.prototype.subtype))
                        {
                            unit.state.hp = 0f;
                            attacker.damageSystem.UpdateHeadshot(unit, projectileType);
                        }
                        break;
                    case SecondaryDamageType.MininumDamage:
                        minimumDamage = true;
                        break;
                }

                if (MonoBehaviourSingleton<MissionHelper>.instance.IsServerEventActive(TutorialServerEventType.CriticalDamage))
                {
                    if (sec == SecondaryDamageType.Track || sec == SecondaryDamageType.Gun || sec == SecondaryDamageType.Engine)
                    {
                        MonoBehaviourSingleton<Mission>.instance.TutorialServerEvent(TutorialServerEventType.CriticalDamage, unit);
                    }
                }

                break;
            }
            else
            {
                randValue -= value;
            }
        }
    }

    /// <summary>
    /// Raises under-attack reactions. Hidden reserve caves unload. Unless the unit is a mine, the
    /// unit and nearby friendly infantry can lie down, at most once per warning period, and the
    /// local player's units raise a minimap event at their own repeat interval.
    /// </summary>
    private void UnitAttacked()
    {
        if (Utils.HasFlag(unit.prototype.auxType, AuxiliaryType.HiddenReserveCave))
        {
            unit.hiddenReseveCaveUnloadAll = true;
        }

        if (unit.prototype.type == UnitType.Mine)
        {
            return;
        }

        if (warningSignalTimer <= 0)
        {
            warningSignalTimer = (int)(prototype.warningSignalTime * 20f);
            if (ShouldAutoLayDown())
            {
                unit.ExecuteCommand(new UnitCommand(UnitCommandType.SetLay), true);
            }

            // Own or allied units within warningSignalRange, measured on the 2D plane, are pulled
            // into combat and told to lie down if they are eligible.
            for (int i = 0, iMax = unit.proximity.proximityUnits.Count; i < iMax; i++)
            {
                ServerUnit owner = unit.proximity.proximityUnits[i];
                if (owner.GetUnitAlignment(unit.state.player) == Unit.UnitAlignment.Own || owner.GetUnitAlignment(unit.state.player) == Unit.UnitAlignment.Allied)
                {
                    if (owner.damageSystem.ShouldAutoLayDown())
                    {
                        var sqrDistance = ((Vec2)unit.ServerPosition - (Vec2)owner.ServerPosition).sqrMagnitude;
                        if (sqrDistance < maxWarningRangeSqr)
                        {
                            owner.damageSystem.SetOutOfCombat(false);
                            owner.ExecuteCommand(new UnitCommand(UnitCommandType.SetLay), true);
                        }
                    }
                }
            }
        }

        if (attackedMinimapWarningRepeatTimer <= 0 && unit.state.player == MonoBehaviourSingleton<GameLogic>.instance.localPlayer)
        {
            attackedMinimapWarningRepeatTimer = (int)(prototype.attackedMinimapWarningRepeatTime * 20f);
            unit.AddEvent(new OnUnitAttackedEvent());
        }
    }

    /// <summary>
    /// Only free, stationary, non-engineer infantry that are not already lying or changing stance
    /// auto-lie. One-shot attacks and banzai chargers are excluded.
    /// </summary>
    private bool ShouldAutoLayDown()
    {
        if (unit.currentCommand != null && unit.currentCommand.IsOneShotAttack())
        {
            return false;
        }
        if (unit.HasGunner(GunnerType.BanzaiCharge))
        {
            return false;
        }

        if (unit.prototype.type == UnitType.Infantry &&
            unit.ownerUnit == null &&
            !unit.state.currentDriverState.isMoving &&
            unit.prototype.subtype != Subtype.Engineer &&
            !unit.IsStanceChanging() &&
            unit.state.stance != UnitState.Stance.Lying)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Infantry stand back up only when their base stance is Standing and they are currently in
    /// another stance.
    /// </summary>
    internal bool ShouldAutoStandUp()
    {
        if (unit.prototype.type == UnitType.Infantry &&
            unit.ownerUnit == null &&
            unit.prototype.subtype != Subtype.Engineer &&
            !unit.IsStanceChanging() &&
            unit.state.stance != UnitState.Stance.Standing &&
            unit.state.baseStance == UnitState.Stance.Standing)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Bridges, obstacles and satchel-charge attackers never change combat state. The mission is
    /// told only when a non-building goes from out of combat into combat.
    /// </summary>
    internal void SetOutOfCombat(bool state)
    {
        if (unit.IsBridgeOrObstacle() || unit.IsAttackingWithSatchelCharge())
        {
            return;
        }
        if (!unit.IsBuilding() && state != unit.state.isOutOfCombat && !state)
        {
            MonoBehaviourSingleton<Mission>.instance.UnitGotInCombat(unit);
        }

        unit.state.isOutOfCombat = state;

        // Reset on every call, in either direction, which restarts the out-of-combat countdown in
        // ServerUpdate.
        outOfCombatTimer = 0;

        // Entering combat spreads up the ownership chain, so a hit passenger also puts its carrier
        // into combat.
        if (unit.ownerUnit != null && !state)
        {
            unit.ownerUnit.damageSystem.SetOutOfCombat(false);
        }

        if (state && ShouldAutoStandUp())
        {
            unit.ExecuteCommand(new UnitCommand(UnitCommandType.SetStand), true);
        }

        if (state && MonoBehaviourSingleton<MissionHelper>.instance.IsServerEventActive(TutorialServerEventType.CombatEnded))
        {
            MonoBehaviourSingleton<Mission>.instance.TutorialServerEvent(TutorialServerEventType.CombatEnded, unit);
        }
    }

    /// <summary>
    /// Each call restarts the cease-fire countdown in ServerUpdate.
    /// </summary>
    internal void SetShooting(bool state)
    {
        unit.state.isShooting = state;
        ceaseFireTimer = 0;
    }

    internal bool IsShooting()
    {
        return unit.state.isShooting;
    }

    /// <summary>
    /// Counts deflections of enemy AP hits on armored units. Any other result resets the streak,
    /// and a gap of 300 ticks also restarts it.
    /// </summary>
    private void UpdateSteelWall(ServerUnit attacker, DamageType type, ProjectileType projectileType)
    {
        if (unit.prototype.type != UnitType.Armor || projectileType != ProjectileType.AP)
        {
            return;
        }

        if (unit.GetUnitAlignment(attacker.state.player) != Unit.UnitAlignment.Enemy)
        {
            return;
        }

        if (type != DamageType.Deflect)
        {
            steelWall = 0;
            steelWallTimer = 0;
            return;
        }

        if (steelWallTimer == 0)
        {
            steelWall = 0;
        }

        steelWallTimer = 300;
        steelWall++;

        // Reaching the extended threshold grants the extended badge and restarts the count. Each
        // multiple of the base threshold before that grants the base badge.
        if (steelWall == GameParams.MissionParams.badgeParams[BadgeType.SteelWallExtended])
        {
            MonoBehaviourSingleton<StatisticsSystem>.instance.OnBadgeProgress(BadgeType.SteelWallExtended, unit);
            steelWall = 0;
        }
        else if (steelWall > 0 &&
                 steelWall % GameParams.MissionParams.badgeParams[BadgeType.SteelWall] == 0)
        {
            MonoBehaviourSingleton<StatisticsSystem>.instance.OnBadgeProgress(BadgeType.SteelWall, unit);
        }
    }

    /// <summary>
    /// Counts enemy armor kills made by infantry on a per-player counter, using the same base and
    /// extended badge pattern as the steel wall.
    /// </summary>
    private void UpdateKilledVehicleByInfantry(ServerUnit target)
    {
        if (target.prototype.type != UnitType.Armor || unit.prototype.type != UnitType.Infantry)
        {
            return;
        }

        if (unit.GetUnitAlignment(target.state.player) != Unit.UnitAlignment.Enemy)
        {
            return;
        }

        var player = unit.GetPlayer();
        player.killedVehicleByInfantryCounter++;
        if (player.killedVehicleByInfantryCounter == GameParams.MissionParams.badgeParams[BadgeType.KilledVehicleByInfantryExtended])
        {
            MonoBehaviourSingleton<StatisticsSystem>.instance.OnBadgeProgress(BadgeType.KilledVehicleByInfantryExtended, unit);
            player.killedVehicleByInfantryCounter = 0;
        }
        else if (player.killedVehicleByInfantryCounter > 0 &&
                 player.killedVehicleByInfantryCounter % GameParams.MissionParams.badgeParams[BadgeType.KilledVehicleByInfantry] == 0)
        {
            MonoBehaviourSingleton<StatisticsSystem>.instance.OnBadgeProgress(BadgeType.KilledVehicleByInfantry, unit);
        }
    }

    /// <summary>
    /// Counts enemy armor kills from the rear on a per-player counter, using the same base and
    /// extended pattern.
    /// </summary>
    private void UpdateBackstab(ServerUnit target, AttackerDirection attackerDirection)
    {
        if (target.prototype.type != UnitType.Armor || attackerDirection != AttackerDirection.Back)
        {
            return;
        }

        if (unit.GetUnitAlignment(target.state.player) != Unit.UnitAlignment.Enemy)
        {
            return;
        }

        var player = unit.GetPlayer();
        player.backstabCounter++;
        if (player.backstabCounter == GameParams.MissionParams.badgeParams[BadgeType.BackstabExtended])
        {
            MonoBehaviourSingleton<StatisticsSystem>.instance.OnBadgeProgress(BadgeType.BackstabExtended, unit);
            player.backstabCounter = 0;
        }
        else if (player.backstabCounter > 0 &&
                 player.backstabCounter % GameParams.MissionParams.badgeParams[BadgeType.Backstab] == 0)
        {
            MonoBehaviourSingleton<StatisticsSystem>.instance.OnBadgeProgress(BadgeType.Backstab, unit);
        }
    }

    /// <summary>
    /// Only reached from the Explosion secondary effect. It counts bullet kills of enemy infantry
    /// per player.
    /// </summary>
    private void UpdateHeadshot(ServerUnit target, ProjectileType projectileType)
    {
        if (target.prototype.type != UnitType.Infantry)
        {
            return;
        }

        if (projectileType != ProjectileType.Bullet)
        {
            return;
        }

        if (unit.GetUnitAlignment(target.state.player) != Unit.UnitAlignment.Enemy)
        {
            return;
        }

        var player = unit.GetPlayer();
        player.headshotCounter++;
        if (player.headshotCounter == GameParams.MissionParams.badgeParams[BadgeType.HeadshotExtended])
        {
            MonoBehaviourSingleton<StatisticsSystem>.instance.OnBadgeProgress(BadgeType.HeadshotExtended, unit);
            player.headshotCounter = 0;
        }
        else if (player.headshotCounter > 0 &&
                 player.headshotCounter % GameParams.MissionParams.badgeParams[BadgeType.Headshot] == 0)
        {
            MonoBehaviourSingleton<StatisticsSystem>.instance.OnBadgeProgress(BadgeType.Headshot, unit);
        }
    }

    /// <summary>
    /// Counts enemy aircraft destroyed by AA or SPAA units. There is a single threshold, and the
    /// counter resets when it is reached.
    /// </summary>
    private void UpdateDestroyAirPlane(ServerUnit target)
    {
        if (target.prototype.type != UnitType.Aircraft || (unit.prototype.subtype != Subtype.AA && unit.prototype.subtype != Subtype.SPAA))
        {
            return;
        }

        if (unit.GetUnitAlignment(target.state.player) != Unit.UnitAlignment.Enemy)
        {
            return;
        }

        var player = unit.GetPlayer();
        player.destoryAirplaneCounter++;
        if (player.destoryAirplaneCounter == GameParams.MissionParams.badgeParams[BadgeType.DestoryAirplane])
        {
            MonoBehaviourSingleton<StatisticsSystem>.instance.OnBadgeProgress(BadgeType.DestoryAirplane, unit);
            player.destoryAirplaneCounter = 0;
        }
    }

    /// <summary>
    /// Counts per player and resets the counter each time the Wounded threshold is reached.
    /// </summary>
    internal void UpdateWounded()
    {
        var player = unit.GetPlayer();
        player.woundedCounter++;
        if (player.woundedCounter == GameParams.MissionParams.badgeParams[BadgeType.Wounded])
        {
            MonoBehaviourSingleton<StatisticsSystem>.instance.OnBadgeProgress(BadgeType.Wounded, unit);
            player.woundedCounter = 0;
        }
    }

    /// <summary>
    /// Only sets the flag and notifies listeners; the HP drain itself happens in ServerUpdate
    /// through Suffering.
    /// </summary>
    internal void SetSuffering(bool isSuffering, bool executeActionAfterRecovery = false)
    {
        unit.state.isSuffering = isSuffering;

        if (isSuffering)
        {
            if (MonoBehaviourSingleton<MissionHelper>.instance.IsServerEventActive(TutorialServerEventType.SufferingStarted))
            {
                MonoBehaviourSingleton<Mission>.instance.TutorialServerEvent(TutorialServerEventType.SufferingStarted, unit);
            }

            if (unit.unitGroup)
            {
                unit.unitGroup.OnUnitBeginsToSuffer(unit);
            }
        }
        else if (executeActionAfterRecovery)
        {
            // On recovery with a follow-up action, a grouped unit resumes its group's command. A
            // free unit that is out of combat stands up, and otherwise it is stopped.
            if (unit.unitGroup != null)
            {
                unit.unitGroup.ExecuteCurrentCommandOnNewUnit(unit);
            }
            else if (unit.state.isOutOfCombat && ShouldAutoStandUp())
            {
                unit.ExecuteCommand(new UnitCommand(UnitCommandType.SetStand), true);
            }
            else
            {
                unit.ExecuteCommand(new UnitCommand(UnitCommandType.Stop), true);
            }
        }
    }
}
