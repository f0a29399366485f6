/*
 * Holds the tunable numbers for damage, armor, healing, resupply, capture and naval behaviour,
 * plus references to deployable unit and projectile prototypes, in one ScriptableObject asset.
 * Other code reaches the live asset through the static instance property, which reads it from the
 * GameLogic singleton, so GameLogic must exist first. GetDamageMultiplier picks a row of the
 * attack table by projectile type and then a column by target unit type. Nested serializable
 * classes group related fields into Inspector foldouts, and their field initializers only set the
 * defaults of a newly created asset.
 */
using UnityEngine;

public class DamageSystemPrototype : ScriptableObject
{
    public UnitPrototype minePrototype;
    public UnitPrototype mine2Prototype;
    public UnitPrototype seaMinePrototype;
    public UnitPrototype tntPrototype;
    public UnitPrototype smokePrototype;
    public UnitPrototype satchelChargePrototype;
    public UnitPrototype satchelChargePrototypeAttached;
    public UnitPrototype JPDeployableHMGPrototype;
    public UnitPrototype USDeployableHMGPrototype;
    public UnitPrototype deployableFoxholePrototype;   
	public WeaponPrototype thompsonBackup;
    public ProjectilePrototype tntProjectile;
    public ProjectilePrototype satchelChargeProjectile;
    public ProjectilePrototype firePower2Projectile;
    public int minCrewToSurvive;

    [System.Serializable]
    public class Addon4Resources
    {
        [Tooltip("Frag grenade prototype")]
        public WeaponPrototype fragGrenadePrototype;
        [Tooltip("Frag grenade prototype for secondary explosion")]
        public ProjectilePrototype fragGrenadeProjectilePrototypeForSecondaryExplosion;
    }
    [Tooltip("Addon4 Skill Params")]
    public Addon4Resources addon4resources;

    /// <summary>
    /// Each value is a percent reduction for one situation. The two instances below keep separate
    /// numbers for ordinary damage and for fire damage.
    /// </summary>
    [System.Serializable]
    public class DamageReducions
    {
        [Tooltip("Lying infantry")]
        public int lying = 30;
        [Tooltip("Tank commender in hatch")]
        public int inHatch = 50;
        [Tooltip("Infantry in building")]
        public int inBuilding = 50;
        [Tooltip("Infantry in trench")]
        public int inTrench = 35;
        [Tooltip("Infantry in MG gunner seat")]
        public int inMgSeat = 50;
        [Tooltip("Infantry in MG nest")]
        public int behindSandbag = 50;
        [Tooltip("Infantry on other positions")]
        public int stored = 50;
        [Tooltip("Granted by 'Tough Guy' skill")]
        public int toughGuySkill = 10;
    }
    /// <summary>
    /// This and fireDamageReductions share one type, so changing a default in DamageReducions
    /// changes both for new assets.
    /// </summary>
    [Tooltip("%")]
    public DamageReducions damageReductions;
    [Tooltip("%")]
    public DamageReducions fireDamageReductions;
   
	/// <summary>
	/// Has one row per kind of damage, and GetDamageMultiplier reads it. The Sniper row is used
	/// only for Bullet projectiles whose attacker subtype is Sniper.
	/// </summary>
	[System.Serializable]
	public class AttackTable{
		public DamageUnitType AP;
		public DamageUnitType HE;
		public DamageUnitType Bullet;
        public DamageUnitType Sniper;
        public DamageUnitType Flame;
	}
    /// <summary>
    /// Has one multiplier per target class. Each defaults to 1, which leaves damage unchanged.
    /// </summary>
    [System.Serializable]
    public class DamageUnitType {
        public float infantry = 1f;
        public float vehicle = 1f;
        public float aircraft = 1f;
        public float building = 1f;
        public float destructible = 1f;
        public float armor = 1f;
    }
    [Tooltip("damage * Multiplier")]
    public AttackTable attackTable;

    /// <summary>
    /// Has three tiers, each holding one Strength set per hit direction. The five instances below
    /// give separate tables for armor, vehicles, towed units, soldiers and aircraft.
    /// </summary>
    [System.Serializable]
    public class SecondaryAttackTable
    {
        public Dir zero;
        public Dir normal;
        public Dir crit;
    }

    [System.Serializable]
    public class Dir
    {
        public Strength front;
        public Strength right;
        public Strength left;
        public Strength back;
        public Strength top;
        public Strength bottom;
    }

    [System.Serializable]
    public class Strength
    {
        public int track;
        public int engine;
        public int crew;
        public int gun;
        public int explosion;
        public int minimumDamage;
    }

    public SecondaryAttackTable secondaryAttackTableArmor;
    public SecondaryAttackTable secondaryAttackTableVehicles;
    public SecondaryAttackTable secondaryAttackTableTowedUnits;
    public SecondaryAttackTable secondaryAttackTableSoldiers;
    public SecondaryAttackTable secondaryAttackTableAircraft;

    [System.Serializable]
    public class ArmorBonus
    {
        [Tooltip("Increase chance to block incoming damage")]
        public int frontArmor;

        [Tooltip("Increase chance to block incoming damage")]
        public int sideArmor;

        [Tooltip("Increase chance to block incoming damage")]
        public int backArmor;

        [Tooltip("Increase chance to block incoming damage")]
        public int topArmor;
    }

    public ArmorBonus extraArmor;

    /// <summary>
    /// These fields have no initializers, so a new asset starts with every multiplier at 0 until it
    /// is set in the Inspector.
    /// </summary>
    [System.Serializable]
    public class FortifiedDamageMultiplier
    {
        public float frontArmor;
        public float sideArmor;
        public float backArmor;
        public float topArmor;
    }
    public FortifiedDamageMultiplier fortifiedDamageMultiplier;
    public FortifiedDamageMultiplier fortifiedBunkerDamageMultiplier;

    [System.Serializable]
    public class FireProperties
    {
        public float fireAreaLifeTime = 10f;
        public float fireAreaStartRadius = 2f;
        public float fireAreaEndRadius = 5f;
        public float fireAreaDamageInterval = 1f;
        public float fireAreaDamage = 15f;
        public float minTimeBetweenFireAreaCreations = 1f;
    }
    public FireProperties fireProperties;

    /// <summary>
    /// With the defaults, healing 1 HP costs 5 medicine, so healing at 2 HP per second uses 10
    /// medicine per second.
    /// </summary>
    [System.Serializable]
    public class MedicalTruckProperties
    {
        [Tooltip("Amount of HP to restore per second.")]
        public float medicineHealPerSecond = 2f;
        [Tooltip("How much medicine resource should the healing of 1 HP consume.")]
        public float medicineCostPerHP = 5f;
        [Tooltip("How much medicine resource should the healing of the suffering condition consume.")]
        public float medicineCostPerSuffering = 25f;
    }
    public MedicalTruckProperties medicalTruckProperties;

    /// <summary>
    /// Example: a 40 damage critical hit becomes 40 * 1.5 = 60.
    /// </summary>
    [Tooltip("damage * critDamageMultiplier")]
    public float critDamageMultiplier = 1.5f;

    public GunnerInfo[] highPriorityInfantryGunners;
    public GunnerInfo[] extraInfantryGunners;
    public GunnerInfo[] extraArmorGunners;
    public DriverInfo[] extraInfantryDrivers;

    [Tooltip("%")]
    public int sufferLimit = 20;
    /// <summary>
    /// At the default of 10 seconds per HP, a suffering unit loses 6 HP per minute.
    /// </summary>
    [Tooltip("Sec / 1 hp")]
    public float sufferHPLoseTime = 10f;
    [Tooltip("Sec")]
    public float outOfCombatTime = 5f;
    [Tooltip("Sec")]
    public float shootingTime = 2f;
    [Tooltip("Sec / 1 hp")]
    public float regenTime = 5f;
    [Tooltip("Sec")]
    public float medicCureTime = 5f;
    [Tooltip("Sec")]
    public float repairTime = 5f;
    [Tooltip("Sec")]
    public float resupplyTime = 1f;
    [Tooltip("Sec")]
    public float resupplyAmount = 75f;
    [Tooltip("Amount of fuelSupply per resupply time")]
    public float fuelResupplyAmount = 1f;
    [Tooltip("Amount of fuel supply transfer per resupply time")]
    public float fuelTransferAmount = 250f;
    [Tooltip("Amount of ammo supply transfer per resupply time")]
    public float ammoTransferAmount = 250f;
    [Tooltip("infantry support depo infantry extra equipment resupply allowed")]
    public bool infantryExtraEquipmentResupplyAllowed = true;
    /// <summary>
    /// The rate is per frame, so fuel use per second grows with the frame rate.
    /// </summary>
    [Tooltip("% per frame")]
    public float fuelConsumption = 0.001f;
    /// <summary>
    /// Example: a size of 1 becomes 1 - 0.4 = 0.6 while lying.
    /// </summary>
    [Tooltip("size - infantryLyingSizeModifier")]
    public float infantryLyingSizeModifier = 0.4f;
    [Tooltip("%")]
    public int apcrArmorReduction = 50;
    [Tooltip("%")]
    public int improvedHEDamageIncrease = 20;
    [Tooltip("%")]
    public float friendlyFireDamageMultiplier = 0.25f;
    [Tooltip("Infantries has limited suffer sight range")]
    public float sufferSight = 2;
    /// <summary>
    /// Example: 30 damage * 2 = 60 is compared against the armor value, per the tooltip.
    /// </summary>
    [Tooltip("damage * minimumDamageForSecondaryAttackMultiplier > Armor ")]
    public float minimumDamageForSecondaryAttackMultiplier = 2;
    [Tooltip("Max-range increase (in %) for throwable weapons after training")]
    public int maxRangeIncreaseOfWeaponTraining = 30;
    [Tooltip("Scatter decrease (in %) for throwable weapons after training")]
    public int scatterDecreaseOfWeaponTraining = 25;
    [Tooltip("Sec")]
    public float warningSignalTime = 2;
    [Tooltip("Max Signal Range")]
    public float warningSignalRange = 10;
    [Tooltip("Sandbag fortify in/out time sec ")]
    public float attackedMinimapWarningRepeatTime = 5;

    [Tooltip("Sec")]
    public float fortifyTime = 5;
    [Tooltip("Sec")]
    public float layMineTime = 5;
    [Tooltip("Repair Parts")]
    public int DisarmMineCost = -10;

    /// <summary>
    /// The fragment variant on the next field has no tooltip, and its default is 12 sections.
    /// </summary>
    [Tooltip("The number of sections the miss-area divided into")]
    public int missedBurstShootSections = 4;
    public int missedBurstShootSectionsForFragment = 12;
    [Tooltip("%")]
    public float deflectDamageMultiplier = 0.75f;
    [Tooltip("Secondary Damage: minimal damage %")]
    public int minimumDamage = 5;

    /// <summary>
    /// Together with burstMaxChance, this bounds a chance between 35 and 85 percent by default.
    /// </summary>
    [Tooltip("%")]
    public int burstMinChance = 35;
    [Tooltip("%")]
    public int burstMaxChance = 85;
    [Tooltip("%")]
    public int minimumAreaDamage = 50;
    [Tooltip("m")]
    public float missShootCollisionLimit = 15;
    [Tooltip("m")]
    public float missedDirectShootImpackExtraRange = 3;

    public int maxCrewToSurvive = 2;
    /// <summary>
    /// This and the following fields are percentages. Each "spread" value sits beside the base
    /// percentage it goes with.
    /// </summary>
    [Tooltip("%")]
    public int damageToSurvivedCrewFromDestroyedOwner = 50;
    [Tooltip("%")]
    public int damageSpreadToSurvivedCrewFromDestroyedOwner = 20;
    [Tooltip("%")]
    public int damageToPassengersFromDestroyedOwner = 50;
    [Tooltip("%")]
    public int damageSpreadToPassengersFromDestroyedOwner = 20;

    /// <summary>
    /// The captureSpeed property picks one of these two values. By default single-player capture is
    /// about 3.3 times faster (0.01 against 0.003).
    /// </summary>
    public float singlePlayerCaptureSpeed = 0.01f;
    public float multiPlayerCaptureSpeed = 0.003f;

    [Tooltip("Captured building sight range")]
    public float captureSight = 30f;
    [Tooltip("Maximum range to capture the flag")]
    public float captureRange = 20f;

    /// <summary>
    /// Range clamps the Inspector slider to 0.1 through 1.
    /// </summary>
    [Range(0.1f, 1)]
    public float captureDecalBlinkFrequency = 0.5f;
    [Range(0.1f, 1)]
    public float captureDecalAlpha = 0.5f;

    [Tooltip("Temporary disable gunners after stop command - Sec ")]
    public float tempDisableGunnersTime = 3f;

    public float hostileProtectionDamage = 1f;
    public float friendlyProtectionDamage = 0.5f;
    public float heavyImpactThreshold = 99f;

    public NavalParams navalParams;
    
    public TorpedoParams torpedoParams;
	[System.Serializable]
	public class EasyModeParams{
		public float minimumDamage;
		public float enemyDamageMultiplier;
		public float playerDamageMultiplier;
        public float resourceLoadingMultiplier;
        public float repairThreshold;
        public float repairThresholdWithSkill;
    }
	public EasyModeParams easyModeParams;
	[Tooltip("How much should the deployed heavy MG wait before undeploying and seeking new enemies when in combat.")]
	public float heavyMGDeployedIdleTimeTreshold = 5f;

    /// <summary>
    /// None has no entry in objectIntegrities. Wood, stone and metal come in four weight tiers.
    /// </summary>
    public enum ObjectIntegrityClass
    {
        None,
        UltraLightWood,
        UltraLightStone,
        UltraLightMetal,
        LightWood,
        LightStone,
        LightMetal,
        MediumWood,
        MediumStone,
        MediumMetal,
        HeavyWood,
        HeavyStone,
        HeavyMetal
    }

    [System.Serializable]
    public struct ObjectIntegrityInfo
    {
        public ObjectIntegrityClass integrityClass;
        public float hp;
        public float armor;
    }

    /// <summary>
    /// Holds one entry for each class except None, in the enum's order. Wood tiers have armor 0,
    /// while stone and metal have armor 20. The ultra-light and light tiers all share 5 HP.
    /// </summary>
    public ObjectIntegrityInfo[] objectIntegrities =
    {
        new ObjectIntegrityInfo() { integrityClass = ObjectIntegrityClass.UltraLightWood, hp = 5, armor = 0},
        new ObjectIntegrityInfo() { integrityClass = ObjectIntegrityClass.UltraLightStone, hp = 5, armor = 20},
        new ObjectIntegrityInfo() { integrityClass = ObjectIntegrityClass.UltraLightMetal, hp = 5, armor = 20},
        new ObjectIntegrityInfo() { integrityClass = ObjectIntegrityClass.LightWood, hp = 5, armor = 0},
        new ObjectIntegrityInfo() { integrityClass = ObjectIntegrityClass.LightStone, hp = 5, armor = 20},
        new ObjectIntegrityInfo() { integrityClass = ObjectIntegrityClass.LightMetal, hp = 5, armor = 20},

        new ObjectIntegrityInfo() { integrityClass = ObjectIntegrityClass.MediumWood, hp = 25, armor = 0},
        new ObjectIntegrityInfo() { integrityClass = ObjectIntegrityClass.MediumStone, hp = 50, armor = 20},
        new ObjectIntegrityInfo() { integrityClass = ObjectIntegrityClass.MediumMetal, hp = 50, armor = 20},

        new ObjectIntegrityInfo() { integrityClass = ObjectIntegrityClass.HeavyWood, hp = 50, armor = 0},
        new ObjectIntegrityInfo() { integrityClass = ObjectIntegrityClass.HeavyStone, hp = 100, armor = 20},
        new ObjectIntegrityInfo() { integrityClass = ObjectIntegrityClass.HeavyMetal, hp = 100, armor = 20},
    };

	/// <summary>
	/// Reads the field from the GameLogic singleton on every access rather than caching it.
	/// </summary>
	internal static DamageSystemPrototype instance{
		get{ return MonoBehaviourSingleton<GameLogic>.instance.damageSystemPrototype; }
	}

    /// <summary>
    /// Works as a two-step table lookup. Example: a Bullet from a Sniper against Infantry returns
    /// attackTable.Sniper.infantry.
    /// </summary>
    internal float GetDamageMultiplier(ProjectileType projectileType, Subtype attackerType, UnitType targetUnitType)
    {
        float damageMultiplier = 0f;
        // The AP value is only a placeholder, because each case reassigns attackType and the
        // default case returns before it is read.
        DamageUnitType attackType = attackTable.AP;
        switch (projectileType)
        {
            case ProjectileType.AP:
                attackType = attackTable.AP;
                break;
            case ProjectileType.HE:
                attackType = attackTable.HE;
                break;
            case ProjectileType.Bullet:
                attackType = attackerType == Subtype.Sniper ? attackTable.Sniper : attackTable.Bullet;
                break;
            case ProjectileType.Flame:
                attackType = attackTable.Flame;
                break;
            default:
                // Projectile types other than these four yield a multiplier of 0.
                return 0;
        }
        switch (targetUnitType)
        {
            case UnitType.Infantry:
                damageMultiplier = attackType.infantry;
                break;
            case UnitType.Vehicle:
                damageMultiplier = attackType.vehicle;
                break;
            case UnitType.Aircraft:
                damageMultiplier = attackType.aircraft;
                break;
            case UnitType.Building:
                damageMultiplier = attackType.building;
                break;
            case UnitType.Destructible:
                damageMultiplier = attackType.destructible;
                break;
            case UnitType.Armor:
                damageMultiplier = attackType.armor;
                break;
            // Unlisted target types fall back to the destructible column.
            default:
                damageMultiplier = attackType.destructible;
                break;
        }
        return damageMultiplier;
    }

    [System.Serializable]
    public class NavalParams
    {
        public float collisionImpactSqrThreshold;
        public float collisionBrakeThreshold;
        public float collisionLongitudalFactor;
        public float collisionTransversalFactor;

        public float collisionDisplacementScale = 1f;
        public float collisionRotationScale = 1f;

        /// <summary>
        /// The default is -300 for a new asset.
        /// </summary>
        public float oceanBottom = -300f;
    }

    [System.Serializable]
    public class TorpedoParams
    {
        public float torpedoSpeed = 20f;
        public float torpedoLevelThreshold = 4.5f;
        public float torpedoLevelSpeed = 3f;
        public float torpedoTurningSpeed = 90f;
    }

    /// <summary>
    /// Checks the multiplayer state on each read, so the value follows the current game mode.
    /// </summary>
    internal float captureSpeed {
        get {
            if (Multiplayer.instance.IsMultiplayerGame) {
                return multiPlayerCaptureSpeed;
            } else {
                return singlePlayerCaptureSpeed;
            }
        }
    }
}
