/*
 * Holds the static data for one kind of unit as a Unity ScriptableObject asset. It covers type
 * flags, combat, crew and cargo figures, physics, naval and aerial settings, and a nested Feedback
 * block of visual and audio assets. Other prototypes are referenced rather than embedded, through
 * the crew-type fields, the naval aircraft fields and the module map, so one asset can be
 * assembled from others. The Is- and Has- query methods read only type, subtype, defaultTractor
 * and gunners, and several call each other, so changing one classification changes every method
 * built on it. Most fields carry ConditionalHide attributes that name another field and reference
 * values; none of the methods here read those attributes.
 */
using Kite;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// As a ScriptableObject, each instance is a single asset object, so every unit that references it
/// sees the same field values, including any written at runtime.
/// </summary>
public class UnitPrototype : ScriptableObject
{
	/// <summary>
	/// HideInInspector only hides the field in the Inspector. Because the field stays public, Unity
	/// still serializes originalName with the asset.
	/// </summary>
	[HideInInspector]
	public string originalName;
	/// <summary>
	/// The query methods below compare type with ==, treating it as one value. The hide attributes
	/// on later fields test it against reference masks instead.
	/// </summary>
	public UnitType type;
	/// <summary>
	/// subtype is also used as a set of flags, as in allowedCargoTypes and HasCoupling. Most query
	/// methods test it with exact equality, so a value with two flags set matches none of those
	/// checks.
	/// </summary>
	public Subtype subtype;
	/// <summary>
	/// auxType is edited as a bit mask. The cargo, watercraft and aquatic fields test its bits in
	/// BitwiseOr mode.
	/// </summary>
	[BitMask(typeof (AuxiliaryType))]
	public AuxiliaryType auxType;
	[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
	public WatercraftType watercraftType;
	[ConditionalHide("watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValues = new int[] { 3, 2, 1 })]
	public Kite.Vec2 collisionSize;
	[ConditionalHide("watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValues = new int[] { 3, 2, 1 })]
	public Kite.Vec2 collisionOffset;
	[ConditionalHide("watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValues = new int[] { 3, 2, 1 })]
	public float collisionMass = 1f;
	[Tooltip("The unit's strength compared to the units of the same type.")]
	public RelativePower relativePower;
	[HideInInspector]
	public bool isUsedOnlyForModding;
	/// <summary>
	/// prototypeName is internal with no SerializeField, so Unity does not save it. It is null on a
	/// freshly loaded asset until runtime code assigns it.
	/// </summary>
	internal string prototypeName;
	[Header("Code!")]
	public GameObject unitSkeleton;

	/// <summary>
	/// Feedback is a Serializable class held in a field, so its settings are saved inline inside
	/// this asset rather than as a separate asset.
	/// </summary>
	public UnitPrototype.Feedback feedback;

	/// <summary>
	/// serverModel is internal and not serialized, so it is null on load and exists only as runtime
	/// state set by other code.
	/// </summary>
	internal ServerModel serverModel;

	[ConditionalHide("type", true, ReferenceValue = 1)]
    public GameObject ragdollPrefab;

	[Header("Design!")]
	public int hp;

    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
    public int protectionHp = 10;

	[ConditionalHide("type", true, ReferenceValue = 8)]
	public bool isVulnerableToFire;

	[Tooltip("Increase chance to incomming hit")]
	[ConditionalHide("type", true, ReferenceValues = new int[] { 1024, 8, 128 }, Inverse = true)]
	public float size;

	[Tooltip("Examples: GE_88mm_Flak36, GE_Flakvierling38")]
	[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
	public bool UseTurretDirForDamageCalculation;

	[ConditionalHide("type", true, ReferenceValue = 1024)]
	public float restoredHp = 0.8f;

	[ConditionalHide("type", true, ReferenceValue = 1024)]
	public float repairCostFactor = 1f;

    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 174)]
    [Tooltip("Crew number required for moving the unit")]
	public int driverCrew = 1;

    /// <summary>
    /// None of the four armor values has an initializer or a hide condition. Each facing starts at
    /// 0 and is shown for every unit type.
    /// </summary>
    [Tooltip("Chance to block incomming damage")]
    public int frontArmor;

	[Tooltip("Chance to block incomming damage")]
	public int sideArmor;

	[Tooltip("Chance to block incomming damage")]
	public int backArmor;

	[Tooltip("Chance to block incomming damage")]
	public int topArmor;

	/// <summary>
	/// hugeUnitRadius and hugeUnitIndex use the same type condition, so they appear and disappear
	/// together.
	/// </summary>
	[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 2)]
	public float hugeUnitRadius;

	[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 2)]
	public int hugeUnitIndex;

    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
    [Tooltip("Weakness")]
    public int engine;

	[Tooltip("Weakness")]
	[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
	public int track;

	[Tooltip("Max visual range")]
	[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 1152, Inverse = true)]
	public float sight;

	[Tooltip("Camouflage-able")]
	[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 35)]
	public bool camouflageAble;

	[Tooltip("Can be elite (only for vehicles)")]
    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
    public bool canBeElite;

	[Tooltip("Default crew number")]
	[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 174)]
	public int crewNumber;

	/// <summary>
	/// standingDriver and standingPassengers have no hide condition and are shown for every unit
	/// type, unlike the crew counts around them.
	/// </summary>
	public bool standingDriver;

	public bool standingPassengers;

	[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 174)]
	[Tooltip("Max passengers")]
	public int passengerNumber;

	[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 174)]
	[Tooltip("Operator crew type")]
	public UnitPrototype crewType;

	[Tooltip("Max extra passenger number with TravelOnVehicles skill")]
	[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
	public int extraPassengerNumber;

	[Tooltip("Passengers have their server positions correctly synced to their seats")]
    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
    public bool serverPassengers;

	[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 174)]
    public CrewProtection crewProtection;

	[Tooltip("Engineer crew type - only for repair units")]
	[ConditionalHide("subtype", true, ReferenceValue = 16777216)]
	public UnitPrototype engineerCrewType;

	[ConditionalHide("subtype", true, ReferenceValue = 33554432)]
    [Tooltip("Ammo loader crew type - only for supply units")]
	public UnitPrototype ammoLoaderCrewType;

	[Tooltip("Fuel loader crew type - only for supply units")]
	[ConditionalHide("subtype", true, ReferenceValue = 33554432)]
    public UnitPrototype fuelLoaderCrewType;

	[Tooltip("Nurse crew type - only for medical truck units")]
	[ConditionalHide("subtype", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 1073741824)]
	public UnitPrototype nurseCrewType;

    /// <summary>
    /// heavyGunType has no hide condition, so it is shown for every unit type.
    /// </summary>
    [Tooltip("The type of the heavy machine gun.")]
    public HeavyGunType heavyGunType;

	[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 170)]
	public float entryRange;

	/// <summary>
	/// cargoUnloadDistanceVariance and preciseCargoUnload share the auxType condition used by the
	/// cargo block further down.
	/// </summary>
	[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 12)]
	public float cargoUnloadDistanceVariance;

	[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 12)]
    public bool preciseCargoUnload;

	[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
	public float airborneDetectionRadius;

	[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
	public TowingMode towingMode;

	[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
	public TowingClass towingClass;

	[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
	public bool defaultTractor;

	[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 1160)]
	public bool largeStructure;

	[Tooltip("Factory")]
	[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 8)]
	public FactoryType factoryType;

	/// <summary>
	/// The AP, HE, bullet and flame counts are conditioned on gunners, the GunnerInfo array
	/// declared further down, rather than on an enum field. HasFlamethrower does not read
	/// ammoFlame.
	/// </summary>
	[Tooltip("AP ammunition")]
	[ConditionalHide("gunners", true)]
	public int ammoAP;

	[Tooltip("HE ammunition")]
	[ConditionalHide("gunners", true)]
	public int ammoHE;

	[Tooltip("SMG ammunition")]
	[ConditionalHide("gunners", true)]
	public int ammoBullet;

	[Tooltip("Flamethrower ammunition")]
	[ConditionalHide("gunners", true)]
	public int ammoFlame;

	/// <summary>
	/// ammoBomb and ammoAPBomb use the multi-field form of ConditionalHide, with both gunners and
	/// type listed under And modes. Their visibility therefore depends on two fields at once.
	/// </summary>
	[Tooltip("Aircraft ammunition")]
	[ConditionalHide(new string[] { "gunners", "type" }, new ConditionMode[] { ConditionMode.And, ConditionMode.And }, new int[] { 0, 4 }, new ConditionMode[] { ConditionMode.Or, ConditionMode.Or })]
	public int ammoBomb;

	[Tooltip("Aircraft ammunition")]
	[ConditionalHide(new string[] { "gunners", "type" }, new ConditionMode[] { ConditionMode.And, ConditionMode.And }, new int[] { 0, 4 }, new ConditionMode[] { ConditionMode.Or, ConditionMode.Or })]
	public int ammoAPBomb;

	/// <summary>
	/// fuel pairs a BitwiseOr test on type with an Or test on watercraftType, so the two fields are
	/// compared in different modes.
	/// </summary>
	[Tooltip("Maximum fuel capacity")]
	[ConditionalHide(new string[] { "type", "watercraftType" }, new ConditionMode[] { ConditionMode.And, ConditionMode.And }, new int[] { 34, 0 }, new ConditionMode[] { ConditionMode.BitwiseOr, ConditionMode.Or })]
	public int fuel;

	/// <summary>
	/// torpedo lists three fields, the last with OrNot, the only place in this class where that
	/// mode appears.
	/// </summary>
	[Tooltip("Ammunition for torpedo launchers or bombers")]
	[ConditionalHide(new string[] { "type", "gunners", "watercraftType" }, new ConditionMode[] { ConditionMode.And, ConditionMode.And, ConditionMode.OrNot }, new int[] { 4, 0, 0 }, new ConditionMode[] { ConditionMode.Or, ConditionMode.Or, ConditionMode.Or })]
	public int torpedo;

	[Tooltip("Supply capacity - only for supply units")]
	[ConditionalHide("subtype", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 1124073472)]
	public Supply supply;

	[Tooltip("Multiplayer")]
	[ConditionalHide("subtype", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 536870912)]
	public int prestigeAmount;

	/// <summary>
	/// secondaryAttackTableType has no hide condition and is shown for every unit type.
	/// </summary>
	public SecondaryAttackTableType secondaryAttackTableType;

	/// <summary>
	/// Both die delays default to 0. dieAreaEffect below uses a wider type mask than these two
	/// fields.
	/// </summary>
	[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 16)]
	public float dieDelayMin;

	[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 16)]
	public float dieDelayMax;

	[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 80)]
	public ProjectilePrototype dieAreaEffect;

	/// <summary>
	/// Each naval aircraft reference is paired with a count. All seven fields, and the
	/// NavalAircraft block, share one watercraftType condition. The referenced aircraft are
	/// separate prototype assets.
	/// </summary>
	[ConditionalHide("watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValue = 3)]
	public UnitPrototype navalFighter;

	[ConditionalHide("watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValue = 3)]
	public int navalFighterCount;

	[ConditionalHide("watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValue = 3)]
	public UnitPrototype navalBomber;

	[ConditionalHide("watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValue = 3)]
	public int navalBomberCount;

	[ConditionalHide("watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValue = 3)]
	public UnitPrototype navalTorpedoBomber;

	[ConditionalHide("watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValue = 3)]
	public int navalTorpedoBomberCount;

	[ConditionalHide("watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValue = 3)]
	public UnitPrototype.NavalAircraft navalAircraft;

	/// <summary>
	/// HasFlamethrower walks this array and each gunner's weapon.projectiles, so both must be
	/// non-null when it is called. An empty array gives false.
	/// </summary>
	public GunnerInfo[] gunners;

	public DriverInfo[] drivers;

	/// <summary>
	/// Each ModuleNode points to another UnitPrototype as its module, so a prototype can be
	/// assembled from other prototype assets.
	/// </summary>
	public UnitPrototype.ModuleNode[] moduleMap;

	public DetectionType detectionType = DetectionType.Vehicle;

	[BitMask(typeof (Subtype))]
	[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 12)]
    public Subtype allowedCargoTypes = (Subtype)(-1);
    [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 12)]
    public float cargoUnloadDiversion = 35f;
    [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 12)]
    public float cargoUnloadDistance = 15f;
    [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 12)]
    public float troopUnloadDiversion = 20f;
    /// <summary>
    /// troopUnloadDistanceMin and troopUnloadDistanceMax default to 15 and 25, a spread of 10.
    /// Keeping the minimum at or below the maximum keeps that spread non-negative.
    /// </summary>
    [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 12)]
    public float troopUnloadDistanceMin = 15f;
    [ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 12)]
    public float troopUnloadDistanceMax = 25f;
	[Tooltip("Number of crew slots one cargo unit take")]
	[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 12)]
    public int cargoSize = 6;

	[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 12)]
    public bool cargoAndPassangersShareSpace = true;
	[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 12)]
	public bool cargoRidesInFront = true;

	/// <summary>
	/// avoidMinRange, avoidMaxRange and unitSize share one Inverse type condition. The default
	/// range runs from 7 to 15.
	/// </summary>
	[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 1160, Inverse = true)]
	public float avoidMinRange = 7f;
	[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 1160, Inverse = true)]
	public float avoidMaxRange = 15f;
	[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 1160, Inverse = true)]
	public float unitSize = 1f;
	/// <summary>
	/// aimOffset and aimVolume start at zero and have no hide condition, so every unit type shows
	/// them.
	/// </summary>
	public Vector3 aimOffset = Vector3.zero;
	public Kite.Vec2 aimVolume = Kite.Vec2.zero;
	/// <summary>
	/// trampleRadius uses its own type mask, different from those on the avoid-range fields above
	/// it.
	/// </summary>
	[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 2083)]
	public float trampleRadius = 1f;
    [ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 3208)]
    public VisualObstructionMode obstructionMode = VisualObstructionMode.HeightMapAndLineOfSight;

	/// <summary>
	/// Both body prototypes are created by field initializers, so a newly created asset holds
	/// instances rather than null. They share one two-field condition on watercraftType and
	/// auxType.
	/// </summary>
	[Header("Physics Properties")]
	[ConditionalHide(new string[] { "watercraftType", "auxType" }, new ConditionMode[] { ConditionMode.AndNot, ConditionMode.Or }, new int[] { 0, 524288 }, new ConditionMode[] { ConditionMode.Or, ConditionMode.BitwiseOr })]
	public Kite.Physics2D.BodyPrototype physicsProperties = new Kite.Physics2D.BodyPrototype();

	[ConditionalHide(new string[] { "watercraftType", "auxType" }, new ConditionMode[] { ConditionMode.AndNot, ConditionMode.Or }, new int[] { 0, 524288 }, new ConditionMode[] { ConditionMode.Or, ConditionMode.BitwiseOr })]
	public Kite.Physics2D.BodyPrototype ghostProperties = new Kite.Physics2D.BodyPrototype();

	/// <summary>
	/// The five aquatic fields share one auxType condition. The same reference value also appears
	/// in the physics condition above.
	/// </summary>
	[Header("Aquatic Object")]
	[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 524288)]
	public float waterDensity = 1000f;

	[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 524288)]
	public float waterDensityScaler = 0.0001f;

	[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 524288)]
	public float aquaticGravity = 10f;

	[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 524288)]
	public float aquaticDragCoefficient = 0.1f;

	[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 524288)]
	public float aquaticInitialSpeed = 10f;

	/// <summary>
	/// All five aerial combat fields share one type condition. The defaults place the in and out
	/// strike ranges (52.5) beyond the exit range (50), which is beyond the approach range (35).
	/// </summary>
	[Header("Aerial Combat")]
	[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
	public float strikeApproachRange = 35f;
	[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
	public float strikeRangeIn = 52.5f;
	[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
	public float strikeRangeOut = 52.5f;
	[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
	public float strikeExitRange = 50f;
	[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
	public float patrolDuration = 10f;

	/// <summary>
	/// Trench counts as a building here. Bridges and obstacles do not; they have their own checks
	/// below.
	/// </summary>
	public bool IsBuilding()
	{
		return (this.type == UnitType.Building || this.type == UnitType.Trench);
	}

	public bool IsBridge()
	{
		return (this.type == UnitType.Bridge );
	}

	public bool IsObstacle()
	{
		return (this.type == UnitType.Obstacle) ;
	}

	/// <summary>
	/// Gives the same result as IsBridge() || IsObstacle(), written as two direct comparisons.
	/// </summary>
	public bool IsBridgeOrObstacle()
	{
		return (this.type == UnitType.Bridge || this.type == UnitType.Obstacle);
	}

	public bool IsInfantry()
	{
        return this.type == UnitType.Infantry;
    }

    /// <summary>
    /// Only Vehicle and Armor give true. Every other type, including Infantry, gives false.
    /// </summary>
    public bool IsGroundVehicle()
	{
		return (this.type == UnitType.Vehicle || this.type == UnitType.Armor);
	}

	/// <summary>
	/// Builds on IsCombatVehicle. For example, with subtype ReconCar, IsCombatVehicle is false but
	/// the second test matches, so the result is true.
	/// </summary>
	public bool IsFrontlineVehicle()
	{
		return this.IsCombatVehicle() || this.subtype == Subtype.ReconCar;
	}

	/// <summary>
	/// Uses exact equality on four subtype values. A subtype carrying any extra flag matches none
	/// of them.
	/// </summary>
	public bool IsCombatVehicle()
	{
		return this.subtype == Subtype.HeavyTank || this.subtype == Subtype.MediumTank || this.subtype == Subtype.LightTank || this.subtype == Subtype.SPAntiTank;
	}

	/// <summary>
	/// Extends IsCombatVehicle with SPArtillery and SPAA. ReconCar is frontline but not
	/// reinforcable, because IsFrontlineVehicle is not consulted here.
	/// </summary>
	public bool IsReinforcable()
	{
		return this.IsCombatVehicle() || this.subtype == Subtype.SPArtillery || this.subtype == Subtype.SPAA;
	}

	/// <summary>
	/// Four subtype values, all compared by equality. None of them overlaps the combat set above.
	/// </summary>
	public bool IsSupportVehicle()
	{
		return this.subtype == Subtype.Supply || this.subtype == Subtype.Repair || this.subtype == Subtype.Transporter || this.subtype == Subtype.MedicalTruck;
	}

	/// <summary>
	/// Tests subtype only. AA counts as towed here, while SPAA is grouped with self-propelled
	/// vehicles in IsReinforcable and HasRescueTowingRod.
	/// </summary>
	public bool IsTowed()
	{
		return this.subtype == Subtype.TowedArtillery || this.subtype == Subtype.TowedAntiTank || this.subtype == Subtype.AA;
	}

	/// <summary>
	/// Combines the frontline and support sets with two self-propelled subtypes. For example,
	/// MedicalTruck fails IsFrontlineVehicle but passes IsSupportVehicle, so it gives true, while
	/// TowedArtillery matches nothing and gives false.
	/// </summary>
	public bool HasRescueTowingRod()
	{
		return this.IsFrontlineVehicle() || this.IsSupportVehicle() || this.subtype == Subtype.SPArtillery || this.subtype == Subtype.SPAA;
	}

	public bool HasCoupling()
	{
		// defaultTractor short-circuits, so a prototype marked as the default tractor reports a
		// coupling whatever its subtype.
		if (this.defaultTractor)
		{
			return true;
		}
		// Unlike the equality tests above, this passes one mask built with |, holding the
		// LightTank, ReconCar and SPAA flags together.
		return Utils.HasAnyFlag<Subtype>(this.subtype, Subtype.LightTank | Subtype.ReconCar | Subtype.SPAA);
	}

	public bool HasFlamethrower()
	{
		// Scans gunners in order and returns at the first projectile whose ammo is Flame. The
		// ammoFlame count is never consulted.
		foreach (GunnerInfo gunnerInfo in this.gunners)
		{
			foreach (ProjectilePrototype projectilePrototype in gunnerInfo.weapon.projectiles)
			{
				if (projectilePrototype.ammo == AmmoType.Flame)
				{
					return true;
				}
			}
		}
		return false;
	}

	[Serializable]
	public class ModuleNode
	{
		public string id;
		public UnitPrototype module;
		/// <summary>
		/// moduleIndices is internal, so Unity does not serialize it. It is a new empty list after
		/// each load, while id, module and visibleOnUI are saved.
		/// </summary>
		internal List<int> moduleIndices = new List<int>();
		public bool visibleOnUI = true;
	}

	/// <summary>
	/// Used as the type of Feedback.deployParams. Only the fields of that one instance are stored
	/// with the asset.
	/// </summary>
	[Serializable]
	public class DeployParams
	{
		public float deploySpace;
		public float defaultRampCorrection;
		/// <summary>
		/// rampAlignment defaults to Vector3.forward, the unit Z axis. maxFallSpeed and
		/// fallAcceleration share the default of 40.
		/// </summary>
		public Vector3 rampAlignment = Vector3.forward;
		public float defaultFallSpeed = 3f;
		public float maxFallSpeed = 40f;
		public float fallAcceleration = 40f;
		public float extendOpenSpeed = 2f;
		public float extendCloseSpeed = 1f;
		public float gateOpenSpeed = 7f;
		public float gateOpenLimit = 90f;
	}

    /// <summary>
    /// Used by Feedback.runningGear and Feedback.flaps. Each part holds two pivot-and-angle sets
    /// with separate forward and reverse delays.
    /// </summary>
    [Serializable]
    public class AnimPart
    {
        public string nodeName;
        public float animDuration;
        public Vector3 animPivot = Vector3.right;
        public float startAngle;
        /// <summary>
        /// By default the first set sweeps from 0 to 90 around the X-axis pivot. The second set has
        /// zero angles and a zero pivot.
        /// </summary>
        public float endAngle = 90f;
        public float startAngle2;
        public float endAngle2;
        public Vector3 animPivot2 = Vector3.zero;
        public float forwardDelay;
        public float reverseDelay;
        public float forwardDelay2;
        public float reverseDelay2;
    }

    /// <summary>
    /// Used by Feedback.controlSurfaces. controlScale defaults to 1, and the pivot defaults to the
    /// X axis like AnimPart.
    /// </summary>
    [Serializable]
    public class ControlPart
    {
        public string nodeName;
        public Vector3 animPivot = Vector3.right;
        public float controlScale = 1f;
    }

	/// <summary>
	/// The ConditionalHide attributes here name watercraftType, a field of UnitPrototype rather
	/// than of this class.
	/// </summary>
	[Serializable]
	public class NavalAircraft
	{
		[ConditionalHide("watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValue = 3)]
		public int takeoffRunwayLength;
		[ConditionalHide("watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValue = 3)]
		public int takeoffRunwayOffset;
		[ConditionalHide("watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValue = 3)]
		public int landingRunwayLength;

		[ConditionalHide("watercraftType", true, ReferenceMode = ConditionMode.Or, ReferenceValue = 3)]
		public float takeoffStartingSpeed = 3f;				
	}

	/// <summary>
	/// The hide conditions inside Feedback name type, subtype and auxType, which are UnitPrototype
	/// fields. Feedback itself only declares unitType, hidden from the Inspector.
	/// </summary>
	[Serializable]
	public class Feedback
	{
		[HideInInspector]
		public UnitType unitType;

		[Header("Design!")]
		public string localizedName;

		/// <summary>
		/// model, resetTransforms and animatorController carry NonModdable. crewAnimatorController
		/// and avatar do not.
		/// </summary>
		[NonModdable][Header("Art!")]
		public GameObject model;
		[NonModdable]
		public bool resetTransforms;
		[NonModdable]
		public RuntimeAnimatorController animatorController;
		public RuntimeAnimatorController crewAnimatorController;

		public Avatar avatar;
		
		public int driverAnimationVersion = 1;
		
		/// <summary>
		/// The 2D suspension period and damping mirror the float versions per axis, defaulting to 1
		/// and 0.25, but sit under an auxType condition instead of the type one.
		/// </summary>
		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
		public bool anisotropicSuspension;
		
		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
		public float suspensionOscillationPeriod = 1f;
		
		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
		public Kite.Vec2 suspensionOscillationPeriod2D = new Kite.Vec2(1f, 1f);
		
		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
		public float suspensionDampingFactor = 0.25f;
		
		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
		public Kite.Vec2 suspensionDampingFactor2D = new Kite.Vec2(0.25f, 0.25f);
		
		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
		public float suspensionLever = 4f;
		
		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
		public float suspensionAngleLimit = 3f;
		
		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
		public float suspensionRotationScale = 1f;
		
		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
		public float suspensionImpactImpulseScale = 1f;
		
		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
		public float suspensionWeapomImpulseScale = 1f;

		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
		public float waveEffectScale = 1f;

		/// <summary>
		/// The three sink values default to 50, 6 and 30, and share the auxType condition of the
		/// watercraft effect prefabs.
		/// </summary>
		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
		public float sinkBrake = 50f;

		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
		public float sinkTiltSpeed = 6f;

		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
		public float sinkMaxTilt = 30f;

		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
		public float chainUVScale = 0.09f;
		
		/// <summary>
		/// draftOffset uses an auxType mask wider than the 4 used by the neighboring watercraft
		/// fields.
		/// </summary>
		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 32772)]
		public float draftOffset;
		
		[ConditionalHide("subtype", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 134217728)]
		public AnimPart[] runningGear;
		
		/// <summary>
		/// positionLift and bodyTilt add a second int array to the multi-field ConditionalHide
		/// form, alongside their And and Or modes.
		/// </summary>
		[ConditionalHide(new string[] { "type", "auxType" }, new ConditionMode[] { ConditionMode.And, ConditionMode.Or }, new int[] { 4, 16 }, new int[] { 1, 1 }, new ConditionMode[] { ConditionMode.Or, ConditionMode.BitwiseOr })]
		public float positionLift;
		
		[ConditionalHide(new string[] { "type", "auxType" }, new ConditionMode[] { ConditionMode.And, ConditionMode.Or }, new int[] { 4, 16 }, new int[] { 1, 1 }, new ConditionMode[] { ConditionMode.Or, ConditionMode.BitwiseOr })]
		public float bodyTilt;
				
		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
		public AnimPart[] flaps;
		
		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
		public ControlPart[] controlSurfaces;
		
		/// <summary>
		/// wheelRadii has no hide condition and no initializer, so a new asset starts without an
		/// array until one is assigned.
		/// </summary>
		public float[] wheelRadii;

		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
		public float towingHookLift;
		
		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 1)]
		public GameObject weaponModel;
		
		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 1)]
		public GameObject closedWeaponModel;

		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
		public GameObject fortifiedModel;

		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
		public GameObject fortifiedBunkerModel;

		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
		public Vector3 fortifiedOffset;

		/// <summary>
		/// disableWalkingDead uses the same type mask as the engine sounds and die-effect toggles
		/// further down.
		/// </summary>
		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 38)]
		public bool disableWalkingDead;
		
		/// <summary>
		/// wreckEffect and wreckEffectWinter share one type mask, different from the 34 used by
		/// infiniteWreck.
		/// </summary>
		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 336)]
		public GameObject wreckEffect;

		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 336)]
        public GameObject wreckEffectWinter;

		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
		public bool infiniteWreck;

		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
		public GameObject watercraftExhaustEffectPrefab;

		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
		public GameObject watercraftExhaustIdleEffectPrefab;

		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
		public GameObject watercraftBackFoamEffectPrefab;

		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
		public GameObject watercraftLeftFoamEffectPrefab;
 
		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
		public GameObject watercraftRightFoamEffectPrefab;

		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
		public GameObject watercraftBackSplashEffectPrefab;
 
		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
		public GameObject watercraftFrontSplashEffectPrefab;

		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
		public GameObject watercraftLeftSplashEffectPrefab;
  
		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
		public GameObject watercraftRightSplashEffectPrefab;

		/// <summary>
		/// This middle idle prefab uses a wider auxType mask than the left and right idle prefabs
		/// beside it.
		/// </summary>
		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 524292)]
		public GameObject watercraftMiddleIdleEffectPrefab;
  
		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
		public GameObject watercraftLeftIdleEffectPrefab;
   
		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
		public GameObject watercraftRightIdleEffectPrefab;

		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
		public GameObject watercraftSinkEffectPrefab;
  
		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
		public GameObject watercraftSinkSpotEffectPrefab;
    
		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
		public float watercraftSideFoamEffectOffset;

		/// <summary>
		/// The six building effect fields share one type mask.
		/// </summary>
		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 3080)]
		public GameObject building01Effect;

		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 3080)]
		public GameObject building02Effect;
		 
		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 3080)]
		public GameObject building03Effect;
		 
		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 3080)]
		public GameObject building04Effect;

		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 3080)]
		public GameObject buildingSmoke01Effect;

		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 3080)]
		public GameObject buildingSmoke02Effect;

		/// <summary>
		/// deployParams uses the multi-field form with three values for two field names, one more
		/// value than fields.
		/// </summary>
		[Tooltip("Deployment parameters")]
		[ConditionalHide(new string[] { "auxType", "watercraftType" }, new ConditionMode[] { ConditionMode.And, ConditionMode.And }, new int[] { 4, 4, 0 }, new int[] { 1, 2 }, new ConditionMode[] { ConditionMode.Or, ConditionMode.Or })]
		public DeployParams deployParams;
		
		/// <summary>
		/// voicePack is a plain int. voiceCategory is edited as a bit mask, so several categories
		/// can be set at once.
		/// </summary>
		public int voicePack;
		
		[BitMask(typeof(VoiceCategory))]
		public VoiceCategory voiceCategory;

		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 38)]
		public AudioClip engineSound;
		
		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 38)]
		public AudioClip[] cyclicEngineSounds;

		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
		public GameObject trackSoundOverride;

		// Expedition vehicles swap the body sound loop for fireBurningSoundOverride (set by VehicleFeedback).
		public bool expeditionSupport;
		/// <summary>
		/// HideInInspector keeps this field out of the Inspector. Being public, it is still
		/// serialized with the asset.
		/// </summary>
		[HideInInspector]
		public GameObject fireBurningSoundOverride;
		
		/// <summary>
		/// trackWidth and trackMarkType2 share the type condition used by the other track settings,
		/// with Chain as the default mark type.
		/// </summary>
		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
		public float trackWidth = 0.3f;
		
		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
		public TrackMark.TrackMarkType trackMarkType2 = TrackMark.TrackMarkType.Chain;

		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
		public GameObject collisionEffect;

		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
		public GameObject collisionCreakEffect;

		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 50)]
		public Vector3 satchelChargeAttachmentOffset;
		
		/// <summary>
		/// flags is conditioned on a subtype mask, unlike most Feedback fields, which test type or
		/// auxType.
		/// </summary>
		[ConditionalHide("subtype", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 570425344)]
		public FlagSystemPrototype flags;

		/// <summary>
		/// The in-water suspension values repeat the land defaults (1, 0.25, 4, 3, 1, 1, 1) and
		/// share one auxType condition.
		/// </summary>
		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 32768)]
		public float suspensionOscillationPeriodInWater = 1f;
		
		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 32768)]
		public float suspensionDampingFactorInWater = 0.25f;
		
		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 32768)]
		public float suspensionLeverInWater = 4f;
		
		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 32768)]
		public float suspensionAngleLimitInWater = 3f;
		
		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 32768)]
		public float suspensionRotationScaleInWater = 1f;
	
		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 32768)]
		public float suspensionImpactImpulseScaleInWater = 1f;
		
		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 32768)]
		public float suspensionWeapomImpulseScaleInWater = 1f;
		
		/// <summary>
		/// draftWheelPositionScale defaults to Vector3.one, so each axis starts at a factor of 1.
		/// </summary>
		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 32768)]
		public Vector3 draftWheelPositionScale = Vector3.one;
		
		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
		public float steeringLimit = 30f;
		
		/// <summary>
		/// sinkScale uses its own type mask, different from the auxType condition on the watercraft
		/// sink fields.
		/// </summary>
		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 35)]
		public float sinkScale = 1f;
		
		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 50)]
		public bool canSatchelChargeAttached = true;
		
		/// <summary>
		/// createUnitEffect has no hide condition and is shown for every unit type.
		/// </summary>
		public GameObject createUnitEffect;
		
		/// <summary>
		/// dropTurret and the effect toggles below all default to true, so each effect stays
		/// enabled until a designer clears it.
		/// </summary>
		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 38)]
		public bool dropTurret = true;
		
		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 38)]
		public bool physicalWreck = true;

		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 38)]
		public UnitEffectSize effectSize = UnitEffectSize.Medium;
		
		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 34)]
		public bool snowfallEffectsEnabled = true;
		
		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 38)]
		public bool walkingDieEffectEnabled = true;
		
		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 38)]
		public bool dieExplosionEffectEnabled = true;
		
		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 38)]
		public bool dieTurretEffectEnabled = true;
		
		/// <summary>
		/// wreckEffectEnabled uses a wider type mask than the neighboring toggles.
		/// </summary>
		[ConditionalHide("type", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 374)]
		public bool wreckEffectEnabled = true;
		
		/// <summary>
		/// The defaults open the sink at 3 and end it at 8, a span of 5. Keeping sinkStartTime
		/// below sinkEndTime keeps that span positive.
		/// </summary>
		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
		public float sinkStartTime = 3f;
		
		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
		public float sinkEndTime = 8f;
		
		/// <summary>
		/// Both splash detection offsets default to -0.5, and the back foam offset to -4. Negative
		/// values are allowed here.
		/// </summary>
		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
		public float watercraftFrontSplashDetectionOffset = -0.5f;
		
		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
		public float watercraftBackSplashDetectionOffset = -0.5f;
		
		[ConditionalHide("auxType", true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = 4)]
		public float watercraftBackFoamEffectOffset = -4f;
		
		/// <summary>
		/// explosionDecalScale has no hide condition and defaults to 2.
		/// </summary>
		public float explosionDecalScale = 2f;

		/// <summary>
		/// country uses the multi-field form with four values for two field names, and defaults to
		/// Country.NONE.
		/// </summary>
		[ConditionalHide(new string[] { "type", "watercraftType" }, new ConditionMode[] { ConditionMode.And, ConditionMode.Or }, new int[] { 1, 1, 2, 3 }, new int[] { 1, 3 }, new ConditionMode[] { ConditionMode.Or, ConditionMode.Or })]
		public Country country = Country.NONE;
	}
}
