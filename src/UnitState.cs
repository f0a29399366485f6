/*
 * Holds the mutable state of one unit: owner, health fractions, resources, damage and status
 * flags, per-team visibility flags, gunner, crew and module slots, the current command and
 * per-player factory timers. UnitState.CopyTo mirrors one instance into an existing one, handing
 * resources, driver state and each gunner to their own CopyTo methods so the destination writes
 * into its own nested objects instead of taking the source's references. The fixed-size arrays are
 * copied element by element with hard-coded bounds, so both instances must keep the array lengths
 * their field initializers create. SinkStateHelper adds an extension telling whether a sink state
 * counts as normal.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Kite;

/// <summary>
/// State of the one unit.
/// 유닛의 상태.
/// </summary>
[Serializable]
public class UnitState
{
	public PlayerId player;

	/// <summary>
	/// hp is a fraction of full health. Unity's Range attribute only limits editing in the
	/// inspector to 0–1, and a new state starts at full (1).
	/// </summary>
	[Range(0.0f, 1.0f)]
	public float hp = 1f;

	/// <summary>
	/// A second 0–1 fraction kept apart from hp, also starting full; CopyTo copies it right after
	/// hp.
	/// </summary>
	[Range(0.0f, 1.0f)]
	public float protectionHp = 1f;

	/// <summary>
	/// Created by the field initializer so that CopyTo can write into dest.resources without
	/// allocating one; UnitResources.CopyTo also carries over its cached prototype reference.
	/// </summary>
	public UnitResources resources = new UnitResources();

    public ControlGroupID controlGroupID = ControlGroupID.None;

    // Skill
    public float activationDelay = 0f;
    public bool trackDamaged;
    public bool engineDamaged;
    public bool gunDamaged;

    public bool blockedAutoUnload;
    public bool hatchOpened;

    /// <summary>
    /// Starts true, unlike the neighbouring status flags, which default to false.
    /// </summary>
    public bool deployed = true;
    public bool isSuffering;
    public bool isSurrendered;
    public bool isPrisoner;
    public bool isNeutralTarget;
    public bool isFortified;
    public bool isFortifiedBunker;

    public bool isNonusableByAI;
    public bool isHiding;

    public bool isInvulnerable;
    public bool isImmuneToCritical;
    public bool isCriticalDamaged;

    public bool armor;
    public bool armor2;
    public bool elite;
    public bool camouflage;
    public bool caveCover;

    public bool isReturningToCarrier;
    public OutlineHighlightState outlineHighlightState = OutlineHighlightState.None;
    public WarshipWeaponType lastWarshipWeapon = WarshipWeaponType.None;
    public WarshipWeaponState warshipWeaponState = WarshipWeaponState.Idle;
    public StructureState structureState;
    internal SinkState sinkState;
    internal float timeToIceBreak = 5f;
    internal float fortifiedState;
    internal float fortifiedBunkerState;
    internal float smokeAffectionTimer;

    [Tooltip("base/normal stance")]
    public Stance baseStance;
    [Tooltip("current temporary stance")]
    internal Stance stance;
    [Tooltip("kneeling (instead of standing)")]
    public bool isKneeling;

    //
    // configuration
    //
    // default/base behaviour
    public Behaviour behaviour = Behaviour.Offensive;

    // player lost controll (ability to order)
    [Tooltip("Player can not interact with this unit, only controlled by script")]
    public bool noAutoCast;

    // unit is dumb and cannot be influenced by the battle at all
    public bool isDumb;

    // unit does not die and basically does not participate in the game besides moving around
    [Tooltip("Allow full opreation from outside the level")]
    public bool isExternal = false;

    // patrol
    internal Vector3 patrolPosition;
    internal float patrolDir;

    // support
    public SkirmishSupportUnit incomingSkirmishSupportUnit;
    public ServerUnit incomingTowingUnit;

	/// <summary>
	/// Banzai charge! Banzai!!!!!!!!!!!!!!!
	/// </summary>
	public bool banzaiChargeEnabled;

    // other
    internal ServerState serverState;           // state of the server unit (visible to client)
    internal ServerState lastServerState;
    internal UnitGroup unitGroup;
    internal BuildingGroup buildingGroup;
    internal bool isDead;
    internal bool isWalkingDead;
    internal SpecialDeathState specialDeath;
    internal float totalBusyTime = 1f;
    internal float busyProgress;
    internal bool isBusy;
    internal bool isInStealth;
    internal TeamIdFlag canBeSeenByTeams;
    internal TeamIdFlag detectedByTeams;         // visible by teams (server)
    internal TeamIdFlag identifiedByTeams;         // visible by teams (server)
    internal TeamIdFlag heardByTeams;         // visible by teams (server)
    internal TeamIdFlag canBeHeardForFeedbackByTeams;
    internal float snowLayerStrength;
    internal bool towSlave;
    internal ServerUnit masterUnit;
    internal ServerUnit slaveUnit;
    internal bool isUnderRepair;
	/// <summary>
	/// ownerUnit, like targetUnit, focusTarget and carrierUnit further down, is an int index that
	/// starts at -1 rather than 0.
	/// </summary>
	internal int ownerUnit = -1;

    /// <summary>
    /// CopyTo writes into dest's existing driver state through UnitDriverState.CopyTo, so the
    /// destination must keep its own instance here.
    /// </summary>
    internal UnitDriverState currentDriverState = new UnitDriverState(); // data of the current driver (N.B. might be null!)

    internal int primaryGunnerIndex; // index of gunner directly controlled by the player, mainly used for correct order of <gunners> list
    internal int nextPrimaryGunnerIndex; // only used temporarily while de-embarking
    /// <summary>
    /// gunners has no initializer. CopyTo reads this.gunners.Length, so the source array must be
    /// assigned before copying, while the destination's array is created or replaced as needed.
    /// </summary>
    internal GunnerState[] gunners; // data of all the gunners

    /// <summary>
    /// Per-gunner aiming, firing and reload progress. It is a class, so UnitState.CopyTo copies it
    /// field by field into separate destination instances instead of assigning references that both
    /// states would then share.
    /// </summary>
    internal class GunnerState
    {
        internal Kite.Angle turretDir;

        // attack state
        internal bool isReloading = false; // true if gunner fired and need to reload
        internal float nextShotTime = 0.0f; // defended time to end of reloading
        internal bool isCommandValid; // order is issued
        internal bool isReadyToShoot = false; // prepared to shoot
        internal float actionCounter = 0.0f; // counter for action state
        internal bool requiresAdditionalAction = false;
        internal float shotProgress = 0.0f; // progress of shooting
        internal bool isFiring;	// in shot progress

        // reload state
        internal float reloadProgress = 0.0f; // progress of reloading


        /// <summary>
        /// Overwrites every field of dest with this gunner's values; dest must be non-null, which
        /// UnitState.CopyTo ensures by allocating missing entries first.
        /// </summary>
        internal void CopyTo(GunnerState dest)
        {
            dest.turretDir = this.turretDir;

            // attack state
            dest.isReloading = this.isReloading;
            dest.nextShotTime = this.nextShotTime;
            dest.isCommandValid = this.isCommandValid;
            dest.isReadyToShoot = this.isReadyToShoot;
            dest.actionCounter = this.actionCounter;
            dest.requiresAdditionalAction = this.requiresAdditionalAction;
            dest.shotProgress = this.shotProgress;
            dest.isFiring = this.isFiring;

            // reload state
            dest.reloadProgress = this.reloadProgress;
        }
    }

    /// <summary>
    /// The lengths 30 and 6 are repeated as loop bounds in CopyTo; changing an array length without
    /// the matching bound would leave entries uncopied or throw IndexOutOfRangeException.
    /// </summary>
    internal CrewManagerState[] crewState = new CrewManagerState[30];
    internal ModuleState[] moduleState = new ModuleState[6];

    /// <summary>
    /// Length 3 matches the loop bound CopyTo uses for squadMembers.
    /// </summary>
    internal int[] squadMembers = new int[3];		// stored for cargo
    internal int storedCrewMember;             // stored for cargo
    internal int navalFightersOnMission;
    internal int navalBombersOnMission;
    internal int navalTorpedoBombersOnMission;
    internal UnitCommandType currentCommandType;
    internal bool isCurrentCommandAPCRAttack;
    internal bool isCurrentCommandImprovedHEAttack;
    internal bool isCurrentCommandImprovedFirePower2Attack;

    private float unloadUnitsCountdown;
    /// <summary>
    /// Plain wrapper over unloadUnitsCountdown with no clamping or validation; CopyTo goes through
    /// this property on both sides.
    /// </summary>
    public float UnloadUnitsCountdown
    {
        get => unloadUnitsCountdown;
        set => unloadUnitsCountdown = value;
    }

    internal bool isCargoUnloaded;
    internal bool isCurrentCommandActiveSegment;
    internal float currentCommandRepeatProgress;
    internal Vector3 currentCommandTargetPoint = Vector3.zero;
    internal CommandFlags currentCommandFlags;
    internal CommandFlags2 currentCommandFlags2;
    internal Vector3 movementGroupTargetPoint = Vector3.zero;
    internal CommandFlags movementGroupCommandFlags;
    internal int targetUnit = -1;
    internal int focusTarget = -1; // unit to prioritize attack
    internal Vector3 navalTargetPos = Vector3.zero;
    internal Vector3 navalTargetDir = Vector3.zero;
    internal bool useNavalTarget;
    internal Vector3 navalAttackPos = Vector3.zero;
    internal int carrierUnit = -1;
    internal bool isShooting;
    internal bool isOutOfCombat = true;
    internal bool isUsingSelfProtection;
    internal bool isReturningFromSelfProtection;
    internal bool diedFromExplosion;
    internal bool diedFromFire;
    internal Vector3 lastHitDirection;
    internal Vector3 lastHitPosition;
    internal float repairKitUsingCountdown;

    internal bool canStoreUnits = true;

    // factory cooldown timers and prepared orders per player
    internal float[] factoryCooldownCurrentTimeByPlayer = new float[8];
    /// <summary>
    /// All three per-player arrays hold 8 entries indexed the same way; CopyTo copies indices 0 to
    /// 7 of each in one loop, so none may be shorter than 8.
    /// </summary>
    internal float[] factoryCooldownFullTimeByPlayer = new float[8];
    internal ServerUnit.BuyingOrder[] preparedOrderByPlayer = new ServerUnit.BuyingOrder[8];

    /// <summary>
    /// Both capture fields start at -1, the value of CAPTURE_BEFORE_STATE.NONE.
    /// </summary>
    internal float captureState = -1f;
    internal float fromCaptureState = -1f;

    /// <summary>
    /// True only when specialDeath is Sunk; None and InstaKill give false.
    /// </summary>
    internal bool isIntactDead => specialDeath == SpecialDeathState.Sunk;

    /// <summary>
    /// A Flags enum, so values combine bitwise: Debug | Coop gives 3, and None (0) has no bit set.
    /// The field above starts at None.
    /// </summary>
    [Flags]
    public enum OutlineHighlightState
    {
        None 	= 0,
        Debug	= 1 << 0,
        Coop	= 1 << 1,
    }

    /// <summary>
    /// Server-side state 
    /// </summary>
    public struct ServerState
    {
        /// <summary>
        /// ServerState is a struct, so assigning serverState or lastServerState in CopyTo copies
        /// position, yaw and tilt by value.
        /// </summary>
        public Vector3 position;    // absolute position
        public Kite.Angle yaw; // absolute yaw angle
        public Quaternion tilt;     
    }

    public enum Behaviour
    {
        Offensive,
        Defensive,
    }

    /// <summary>
    /// Every member has an explicit number from 0 to 13, so inserting a member does not shift the
    /// stored values of the others.
    /// </summary>
    public enum CrewState
    {
        None = 0,
        Driver = 1,
        DriverStanding = 2,
        Gunner = 3,
        GunnerStanding = 4,
        PassengerSitting = 5,
        PassengerStanding = 6,
        Officer = 7,
        OfficerInside = 8,
        GunLoader = 9,
        GunCrewLeft = 10,
        GunCrewRight = 11,
        SelfProtection = 12,
        GunnerKneeling = 13,
    }

    public enum CAPTURE_BEFORE_STATE
    {
        NONE = -1,
    }

    /// <summary>
    /// COUNT follows the last real member and equals the number of them: None 0, Sunk 1, InstaKill
    /// 2, so COUNT is 3.
    /// </summary>
    public enum SpecialDeathState
    {
        None,
        Sunk,
        InstaKill,
        COUNT
    }
    /// <summary>
    /// Two members sit below None: OnPlatform (-2) and Warning (-1). COUNT is 3 and covers only the
    /// non-negative members None, Immerse and Sink.
    /// </summary>
    public enum SinkState
    {
        OnPlatform = -2,
        Warning = -1,
        None = 0,
        Immerse = 1,
        Sink = 2,
        COUNT = 3
    }
    /// <summary>
    /// The structureState field has no initializer, so it starts as default(StructureState), which
    /// is Intact (0), not Invalid or NonDeployed.
    /// </summary>
    public enum StructureState
    {
        Invalid = -2,
        NonDeployed = -1,
        Intact = 0,
        Destroyed = 1,
        Restored = 2,
    }
    /// <summary>
    /// Undefined is -1, so default(Stance) is Standing (0); baseStance and stance start as Standing
    /// unless something assigns them.
    /// </summary>
    public enum Stance
    {
        Undefined = -1,
        Standing,
        Lying,
    }
    public enum WarshipWeaponState
    {
        Idle,
        Reloading,
        Shooting,
    }
    public enum WarshipWeaponType
    {
        None,
        Flak,
        Torpedo,
        NavalDeployer,
    }
    /// <summary>
    /// A value type, so the element assignment in CopyTo copies maxNumber, currentNumber and the
    /// launcher flag rather than sharing them between states.
    /// </summary>
    internal struct ModuleState
    {
        internal int maxNumber;
        internal int currentNumber;
        internal bool isTorpedoLauncher;
    }
    /// <summary>
    /// Also a value type: each crewState entry is copied whole by a single assignment in CopyTo.
    /// </summary>
    internal struct CrewManagerState
    {
        internal SeatType seatType;
        internal bool visible;
        internal int unit;
    }

    /// <summary>
    /// Copies all data to the destination unit state.
    /// </summary>
    /// <param name="dest">Destination.</param>
    internal void CopyTo(UnitState dest)
    {
        // dest must be non-null and still hold the arrays and nested objects its field
        // initializers created. Fields are assigned in groups that follow their declaration order.
        dest.player = this.player;
        dest.hp = this.hp;
        dest.protectionHp = this.protectionHp;
        // Writes into dest's existing UnitResources instead of assigning the reference, so later
        // ammo or fuel changes on one state do not show up in the other.
        resources.CopyTo(dest.resources);
        dest.controlGroupID = this.controlGroupID;

        dest.activationDelay = this.activationDelay;
        dest.trackDamaged = this.trackDamaged;
        dest.engineDamaged = this.engineDamaged;
        dest.gunDamaged = this.gunDamaged;

        dest.blockedAutoUnload = this.blockedAutoUnload;
        dest.hatchOpened = this.hatchOpened;

        dest.deployed = this.deployed;
        dest.isSuffering = this.isSuffering;
        dest.isSurrendered = this.isSurrendered;
        dest.isPrisoner = this.isPrisoner;
        dest.isNeutralTarget = this.isNeutralTarget;
        dest.isFortified = this.isFortified;
        dest.isFortifiedBunker = this.isFortifiedBunker;
        dest.isNonusableByAI = this.isNonusableByAI;
        dest.isHiding = this.isHiding;

        dest.isInvulnerable = this.isInvulnerable;
        dest.isImmuneToCritical = isImmuneToCritical;
        dest.isCriticalDamaged = isCriticalDamaged;
        dest.armor = this.armor;
        dest.armor2 = this.armor2;
        dest.elite = this.elite;
        dest.camouflage = this.camouflage;
        dest.caveCover = this.caveCover;

        dest.lastWarshipWeapon = this.lastWarshipWeapon;
        dest.warshipWeaponState = this.warshipWeaponState;
        dest.structureState = structureState;
        dest.sinkState = this.sinkState;
        dest.timeToIceBreak = this.timeToIceBreak;
        dest.fortifiedState = this.fortifiedState;
        dest.fortifiedBunkerState = this.fortifiedBunkerState;
        dest.smokeAffectionTimer = this.smokeAffectionTimer;

        dest.baseStance = this.baseStance;
        dest.stance = this.stance;
        dest.isKneeling = this.isKneeling;

        dest.behaviour = this.behaviour;
        dest.noAutoCast = this.noAutoCast;

        dest.isDumb = this.isDumb;
        dest.incomingSkirmishSupportUnit = this.incomingSkirmishSupportUnit;
        dest.incomingTowingUnit = this.incomingTowingUnit;

        dest.banzaiChargeEnabled = this.banzaiChargeEnabled;

        dest.patrolPosition = this.patrolPosition;
        dest.patrolDir = this.patrolDir;

        // other
        dest.serverState = this.serverState;
        dest.lastServerState = this.lastServerState;
        dest.ownerUnit = this.ownerUnit;
        dest.unitGroup = this.unitGroup;
        dest.buildingGroup = this.buildingGroup;
        dest.isDead = this.isDead;
        dest.isWalkingDead = this.isWalkingDead;
        dest.specialDeath = this.specialDeath;

        dest.totalBusyTime = this.totalBusyTime;
        dest.busyProgress = this.busyProgress;
        dest.isBusy = this.isBusy;
        dest.isInStealth = this.isInStealth;
        dest.canBeSeenByTeams = this.canBeSeenByTeams;
        dest.detectedByTeams = this.detectedByTeams;
        dest.identifiedByTeams = this.identifiedByTeams;
        dest.heardByTeams = this.heardByTeams;
        dest.canBeHeardForFeedbackByTeams = canBeHeardForFeedbackByTeams;
        dest.snowLayerStrength = this.snowLayerStrength;

        dest.towSlave = this.towSlave;
        dest.masterUnit = this.masterUnit;
        dest.slaveUnit = this.slaveUnit;
        dest.isUnderRepair = this.isUnderRepair;

        // driver
        this.currentDriverState.CopyTo(dest.currentDriverState);

        // gunners
        dest.primaryGunnerIndex = this.primaryGunnerIndex;
        dest.nextPrimaryGunnerIndex = this.nextPrimaryGunnerIndex;
        // The array is rebuilt only when missing or of a different length. Example: source with 2
        // gunners, dest with 3 gives dest a fresh array of 2 new GunnerState objects; with equal
        // lengths dest keeps its own objects, which the next loop overwrites.
        if (dest.gunners == null || dest.gunners.Length != this.gunners.Length)
        {
            dest.gunners = new GunnerState[this.gunners.Length];
            for (int i = 0, cnt = this.gunners.Length; i < cnt; ++i)
            {
                dest.gunners[i] = new GunnerState();
            }
        }
        // Copies into dest's GunnerState instances instead of assigning the source's references.
        for (int i = 0, cnt = this.gunners.Length; i < cnt; ++i)
        {
            this.gunners[i].CopyTo(dest.gunners[i]);
        }

        // squad members (stored for cargo)
        dest.storedCrewMember = this.storedCrewMember;
        // The bound 30 matches the crewState initializer on both sides.
        for (int i = 0, cnt = 30; i < cnt; ++i)
        {
            dest.crewState[i] = this.crewState[i];
        }

        // modules
        for (int i = 0, cnt = 6; i < cnt; ++i)
        {
            dest.moduleState[i] = this.moduleState[i];
        }

        // copy squad members (stored for cargo)
        for (int i = 0, cnt = 3; i < cnt; ++i)
        {
            dest.squadMembers[i] = this.squadMembers[i];
        }
        dest.navalFightersOnMission = this.navalFightersOnMission;
        dest.navalBombersOnMission = this.navalBombersOnMission;
        dest.navalTorpedoBombersOnMission = this.navalTorpedoBombersOnMission;
        dest.isReturningToCarrier = this.isReturningToCarrier;
        dest.isCargoUnloaded = this.isCargoUnloaded;
        dest.canStoreUnits = canStoreUnits;

        dest.isUsingSelfProtection = isUsingSelfProtection;
        dest.isReturningFromSelfProtection = isReturningFromSelfProtection;
        // Both sides go through the property, which reads and sets the private field directly.
        dest.UnloadUnitsCountdown = UnloadUnitsCountdown;

        // commands
        dest.currentCommandType = this.currentCommandType;
        dest.isCurrentCommandAPCRAttack = this.isCurrentCommandAPCRAttack;
        dest.isCurrentCommandImprovedHEAttack = this.isCurrentCommandImprovedHEAttack;
        dest.isCurrentCommandImprovedFirePower2Attack = this.isCurrentCommandImprovedFirePower2Attack;
        dest.isCurrentCommandActiveSegment = this.isCurrentCommandActiveSegment;
        dest.currentCommandRepeatProgress = this.currentCommandRepeatProgress;
        dest.currentCommandTargetPoint = this.currentCommandTargetPoint;
        dest.currentCommandFlags = this.currentCommandFlags;
        dest.currentCommandFlags2 = this.currentCommandFlags2;

        dest.movementGroupTargetPoint = this.movementGroupTargetPoint;
        dest.movementGroupCommandFlags = this.movementGroupCommandFlags;
        dest.targetUnit = this.targetUnit;
        dest.focusTarget = this.focusTarget;
        dest.navalTargetPos = this.navalTargetPos;
        dest.navalTargetDir = this.navalTargetDir;
        dest.useNavalTarget = this.useNavalTarget;
        dest.navalAttackPos = this.navalAttackPos;
        dest.carrierUnit = this.carrierUnit;
        dest.isOutOfCombat = this.isOutOfCombat;
        dest.isShooting = this.isShooting;

        dest.diedFromExplosion = this.diedFromExplosion;
        dest.diedFromFire = this.diedFromFire;
        dest.lastHitDirection = this.lastHitDirection;
        dest.lastHitPosition = this.lastHitPosition;
        dest.repairKitUsingCountdown = this.repairKitUsingCountdown;

        // One pass covers all three per-player arrays; the bound 8 matches their initializers.
        for(int i = 0; i < 8; ++i)
        {
            dest.factoryCooldownCurrentTimeByPlayer[i] = this.factoryCooldownCurrentTimeByPlayer[i];
            dest.factoryCooldownFullTimeByPlayer[i] = this.factoryCooldownFullTimeByPlayer[i];
            dest.preparedOrderByPlayer[i] = this.preparedOrderByPlayer[i];
        }

        dest.captureState = this.captureState;
        dest.fromCaptureState = this.fromCaptureState;

        dest.outlineHighlightState = this.outlineHighlightState;
    }
}

public static class SinkStateHelper
{
    /// <summary>
    /// Extension method on SinkState: only None and OnPlatform count as normal, while Warning,
    /// Immerse and Sink return false.
    /// </summary>
    public static bool IsNormal(this UnitState.SinkState sis)
        => sis == UnitState.SinkState.None || sis == UnitState.SinkState.OnPlatform;
}
