/*
 * ServerUnit holds the server-side simulation state of one unit, including its command queue, its
 * links to other units (owner, towing master and slave, supply and repair helpers), its gunners
 * and drivers, and its damage, crew, cargo and module managers. Setup runs in a fixed order:
 * ServerPrepare sets the pose, clones the prototype's server model and builds gunners and drivers;
 * then the model's ServerStart runs; then ServerComplete builds sight points and managers, issues
 * a Stop command and sets initialized. Position writes go through ServerPosition so that
 * UpdateGridCell keeps the unit grid current, and SetActive and SetOwnerUnit call it too. On each
 * tick, ServerUpdate runs PreServerUpdate and, except for aquatic objects, PostServerUpdate;
 * aquatic objects get PostServerUpdate from PostPhysicsUpdate instead. Most other members are
 * predicates that classify the unit by prototype flags, owner and state.
 */
using Kite;
using KiteSerializer;
using System.Collections.Generic;
using UnityEngine;

public partial class ServerUnit
{
    Queue<UnitCommand> commandQueue = new Queue<UnitCommand>();
    UnitCommand interruption;
    UnitCommand storedCommandBeforeBreakdown;

    // command queue
    internal UnitCommand currentCommand { get; private set; }
    internal MovementGroup movementGroup;

    internal int lastActionFrame;

    int dieCounter;
    //Server side delay for unit death when walkingDeadDuration = 0 so player can see destroyed unit before any action
    //Fixes crash.
    int dieDelayCounter;
    float walkingDeadDuration = 0.0f;
    internal bool disableWalkingDead;

    internal bool scoreGranted;
    internal UnitPrototype prototype;
    [Transient]
    internal UnitState[] serverUnitStates = new UnitState[3];
    /// <summary>
    /// Most per-unit data lives here: pose, player, hp, gunner states and driver state. Many
    /// properties below are thin wrappers that read or write it.
    /// </summary>
    internal UnitState state;

    internal Unit clientUnit;

    // flags
    internal bool isDestroyed;
    internal bool isSkillsReceived;
    // stops units movement when being on top of another unit
    internal bool ownerManagedServerPosition;

    internal ulong locationMask;

    internal int unitIdx;
    public string name;

    // Public Properties
    public UnitPrototype Prototype { get { return prototype; } }
    public UnitState State { get { return state; } }
    public CrewManager CrewManager { get { return crewManager; } }

    // speial ability
    internal float prestigeTimer;

    // disable gunners
    internal float tempDisableGunnersTimer;

    // hidden reserve cave
    internal bool hiddenReseveCaveUnloadAll;
    internal bool hiddenReseveCaveEnemyDetected;
    internal float hiddenReserveTimer;

    // sea mines layers
    internal float laySeaMineTimer;
    internal float laySeaMineCounter;

    /// <summary>
    /// True for one second after the last fire damage. For example, damage at serverTime 10 keeps
    /// this true until just before 11. Because lastTimeDamagedByFire starts at -float.MaxValue, it
    /// stays false until the first fire damage.
    /// </summary>
    internal bool IsInFire { get { return GameLogic.serverTime < lastTimeDamagedByFire + 1f; } }

    private IslandDetector islandDetector;

    private PropInteractionClass interactionClass;

    // crewable unit options
    internal List<ServerUnit> ownedEngineerUnits = new List<ServerUnit>();
    internal List<ServerUnit> ownedReinforceEngineerUnits = new List<ServerUnit>();
    internal List<ServerUnit> ownedFuelLoaderUnits = new List<ServerUnit>();
    internal List<ServerUnit> ownedAmmoLoaderUnits = new List<ServerUnit>();
    internal List<ServerUnit> ownedFuelSupplyUnits = new List<ServerUnit>();
    internal List<ServerUnit> ownedAmmoSupplyUnits = new List<ServerUnit>();

    internal ServerUnit parentSupplyUnit;
    internal ServerUnit repairerUnit;
    internal ServerUnit reinforcerUnit;
    internal ServerUnit ammoLoaderUnit;
    internal ServerUnit fuelLoaderUnit;
    internal ServerUnit ammoSupplierUnit;
    internal ServerUnit fuelSupplierUnit;
    internal ServerUnit healerUnit;
    internal ServerUnit medicineHealerUnit;

    /// <summary>
    /// The array is sized by engineerSlotCount, which is 3. ServerPrepare also clears the first
    /// three squadMembers entries in state to -1.
    /// </summary>
    internal ServerUnit[] usedEngineerSlots = new ServerUnit[engineerSlotCount];
    /// <summary>
    /// Starts at -1, which is outside the valid slot range of 0 to 2.
    /// </summary>
    internal int currentEngineerSlotIdx = -1;
    internal const int engineerSlotCount = 3;

    internal ServerUnit repairManager;

    // Logic
    internal bool completelyCrewed = true;
    internal int selfProtectionDelay = -1;
    internal int gunnerPositionIdx = -1;

    // fire logic
    internal float lastTimeFireAreaCreated = -float.MaxValue;
    internal float lastTimeDamagedByFire = -float.MaxValue;

    internal List<WeaponHandler> weaponHandlers = new List<WeaponHandler>();
    internal Queue<PlayerId> buyingPlayers = new Queue<PlayerId>();
    //the ordered buying sequence of players
    internal List<BuyingOrder> buyingOrders = new List<BuyingOrder>();
    internal Dictionary<ServerUnit, DeliveryInfo> unitDeliveries = new Dictionary<ServerUnit, DeliveryInfo>();

    // breakdown
    internal bool isBrokenDown = false;
    internal int surrenderCountdown;

    // self destruction
    internal float selfDestructionCountdown;

    // repair kit pickup logic
    internal float repairKitUsageDelay;

    // smoke grenade shake logic
    internal float smokeGrenadeUsageCooldown;

    internal ServerUnit unitToFaceAgainst;

    float heavyMGDeployedIdleTime;

    bool isBanzaiChargeStarted = false;

    // factory logic
    internal float factoryCooldownCurrentTime;
    internal float factoryCooldownFullTime;
    internal int factorySplineIdx;

    internal ServerUnit carrier;

    /// <summary>
    /// -1 means the unit is stored in no grid cell. Only UpdateGridCell changes this value, so it
    /// always matches the grid's contents.
    /// </summary>
    int unitGridCell = -1;

    internal HeavyGunnerAIState heavyGunnerAIState;

    internal ServerUnit focusTarget;

    internal bool isMine2Unit;

    const float IsInFireDuration = 1.0f;

    internal ServerModel serverModel;
    internal DamageSystem damageSystem;
    internal CrewManager crewManager;
    internal CargoManager cargoManager;
    internal ModuleManager moduleManager;
    internal AircraftType aircraftType;

    private bool initialized;
    private DriverBase[] drivers;
    private DriverBase _currentDriver;

    internal int defaultPrimaryGunnerIndex = -1;

    //Shared gunner id
    private int commandLockerGunner = -1;

    internal Gunner[] gunners;
    private Gunner _primaryGunner;
    private Gunner _nextPrimaryGunner;
    /// <summary>
    /// InitGunners fills these squared ranges from the prototype gunners only, taking the largest
    /// value per side.
    /// </summary>
    private float maxFriendlyGunnerRangeSqr, maxHostileGunnerRangeSqr;
    ServerUnit navalTargetUnit;
    Vector3 navalTargetOffset;

    System.Action<ServerUnit> unloadCountdownFinishedCallback;

    private ServerUnit _ownerUnit;
    internal BuildingGroup ownBuildingGroup;
    private SightPoint[] sightPoints;
    internal bool isActive;
    int lastInteractionID = -1;

    internal UnitProximitySystem.UnitProximity proximity;
    private bool combatZoneValidated, combatZoneValid;

    const float strikeRange = 70f; // for area-attack circles

    // tracks
    internal Vec2 lastTerrainEffectPos;

    bool brokenIce = false;

    const float waitCheckIdleTimeout = 1.5f;
    const float waitCheckWaitTimeout = 3f;
    float nextWaitCheck;
    bool _waitForGroup;
    bool _waitForConvoy;

    int unloadCounter;
    internal bool deployingInProgress;

    const int collisionBrakeCountdown = 5;
    const int collisionBrakeActivationThreshold = 20;
    private UnitCollisionData currentCollision = default(UnitCollisionData);
    private UnitCollisionBrake collisionBrake = default(UnitCollisionBrake);

    internal bool HasOwner() { return ownerUnit != null; }

    internal bool HasSightRestrictingOwner() { return ownerUnit != null && ownerUnit.GetUnitType() != UnitType.Trench; }

    /// <summary>
    /// True for a unit held by a non-building owner while being neither cargo nor a module. Such
    /// units follow their owner's position unless HasOwnTransforms grants them their own.
    /// </summary>
    internal bool IsLockedChild() { return ownerUnit != null && !ownerUnit.IsBuilding() && !IsCargo() && !IsModule(); }

    // transform or gridwise
    internal bool HasOwnTransforms()
    {
        if (!IsLockedChild())
        {
            return true;
        }
        // A locked child keeps its own transform only while it is using or returning from self
        // protection, or while its owner manages its server position.
        return state.isUsingSelfProtection || state.isReturningFromSelfProtection || ownerManagedServerPosition;
    }

    // either itself or from crewManager.ServerStart
    internal bool HasOwnUnitGridRecord() { return !IsLockedChild(); }

    internal bool IsInBuilding() { return ownerUnit != null && ownerUnit.IsBuilding(); }
    internal bool IsInAircraft() { return ownerUnit != null && ownerUnit.IsAirborneAircraft(); }
    internal bool IsInCarrier() { return ownerUnit != null && ownerUnit.IsCarrier(); }
    /// <summary>
    /// Any owned unit that is not a module and not infantry counts as cargo. Owned infantry is
    /// therefore neither cargo nor a module.
    /// </summary>
    internal bool IsCargo() { return ownerUnit != null && !IsModule() && prototype.type != UnitType.Infantry; }

    internal bool IsInternalModule() { return Utils.HasFlag(prototype.auxType, AuxiliaryType.Module); }
    internal bool IsTargetableModule() { return Utils.HasFlag(prototype.auxType, AuxiliaryType.TargetableModule); }
    internal bool IsModule() { return Utils.HasAnyFlag(prototype.auxType, (AuxiliaryType.Module | AuxiliaryType.TargetableModule)); }
    internal bool IsOperatingModule() { return IsModule() && this.HasOwner(); }

    public bool IsWatercraft() { return Utils.HasFlag(prototype.auxType, AuxiliaryType.Watercraft); } // all watercraft: light, warship & supply ships
    /// <summary>
    /// Needs the Watercraft flag plus a watercraftType other than None or Light, so light boats are
    /// watercraft but not warships.
    /// </summary>
    public bool IsWarship() { return Utils.HasFlag(prototype.auxType, AuxiliaryType.Watercraft) && prototype.watercraftType != WatercraftType.None && prototype.watercraftType != WatercraftType.Light; }
    public bool IsAquaticObject() { return IsWarship() || Utils.HasFlag(prototype.auxType, AuxiliaryType.AquaticObject); }
    public bool IsWarshipModule() { return ownerUnit != null && ownerUnit.IsWarship(); }

    internal bool IsCarrier() { return Utils.HasAnyFlag(prototype.auxType, AuxiliaryType.Watercraft | AuxiliaryType.Train); } // carrier (aircraft direct child) = warship or train

    /// <summary>
    /// Precondition: serverModel must be a VehicleServerModel, because the explicit cast throws
    /// otherwise.
    /// </summary>
    internal bool IsInWater() { return ((VehicleServerModel)serverModel).allWheelsInWater; }

    internal bool IsAttackingWithSatchelCharge()
    {
        return state.currentCommandType == UnitCommandType.AttackUnitWithSatchelCharge || state.currentCommandType == UnitCommandType.AttackGroundWithSatchelCharge;
    }

    internal bool IsNeutralWatercraft() { return Utils.HasFlag(prototype.auxType, AuxiliaryType.Watercraft) && prototype.watercraftType == WatercraftType.Standard; }
    internal bool IsTrain() { return Utils.HasFlag(prototype.auxType, AuxiliaryType.Train); }
    internal bool IsGroupNeutralContainer() { return IsCarrier() || Utils.HasAnyFlag(prototype.subtype, Subtype.Airplane); }

    /// <summary>
    /// Passive when the active driver is a parachute driver, or when the unit is carried as cargo.
    /// </summary>
    internal bool IsPassive() { return (currentDriver != null && currentDriver.prototype.type == DriverType.ParachuteDriver) || IsCargo(); }

    /// <summary>
    /// A captureState below 1 means not fully captured. Supply depots in single-player start at 1
    /// from ServerComplete, so they never count here.
    /// </summary>
    internal bool IsNeutralCapturable() { return IsCaptureable() && state.captureState < 1f; }

    // used for post-mortem check on mines & ships
    internal bool IsInfiniteWreck() { return (IsModule() || IsWarship()) && prototype.feedback.infiniteWreck; }

    internal bool IsInLocation(string locationName)
    {
        Location loc = MonoBehaviourSingleton<GameLogic>.instance.GetLocation(locationName);
        // Depends on Location converting to bool, so an unknown location name yields false.
        return loc && loc.IsInLocation(this);
    }

    /// <summary>
    /// The checks run in order and the first match wins. Buildings and obstacles never ignore hits,
    /// and ground vehicles ignore hits only once dead. Airborne naval aircraft never ignore hits,
    /// while other airborne aircraft take them only when flags carry IncludeAircraft. Everything
    /// else ignores hits.
    /// </summary>
    internal bool IgnoreHits(HitFlags flags = HitFlags.Default)
    {
        if (IsBuilding() || IsObstacle())
        {
            // they dont die
            return false;
        }

        if (IsGroundVehicle())
        {
            return isDead;
        }

        if (IsAirborneNavalAircraft())
        {
            return false;
        }

        if (IsAirborneAircraft() && Utils.HasFlag(flags, HitFlags.IncludeAircraft))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Looked up from the owning player on every access rather than stored.
    /// </summary>
    internal TeamId team { get { return MonoBehaviourSingleton<GameLogic>.instance.GetPlayerTeam(state.player); } }

    // state groups

    public UnitGroup unitGroup { get { return state.unitGroup; } }
    internal BuildingGroup buildingGroup { get { return state.buildingGroup; } }

    /// <summary>
    /// Optionally resets busyness first. It then resets the command and reload of every module
    /// whose primary gunner is a manual flak weapon, skipping empty module slots and modules
    /// without a primary gunner.
    /// </summary>
    internal void ResetManualFlak(bool resetBusyness)
    {
        if (resetBusyness)
        {
            ResetBusiness();
        }
        foreach (ServerUnit module in moduleManager.modules)
        {
            if (module == null)
            {
                continue;
            }
            Gunner gunner = module.primaryGunner;
            if (gunner != null)
            {
                if (gunner.weaponInfo.weaponType == WeaponType.ManualFlak)
                {
                    gunner.ResetCommandAndReload();
                }
            }
        }
    }

    internal bool isDead { get { return state.isDead; } }

    // is dead or missing means that no server action may occur on this unit any more
    internal bool IsDeadOrDestroyed { get { return state.isDead || isDestroyed; } }

    internal bool isWalkingDead { get { return state.isWalkingDead; } } // RIP walking dead

    internal bool IsAtBuildingWindow()
    {
        if (IsInBuilding())
        {
            BuildingServerModel building = (BuildingServerModel)ownerUnit.serverModel;
            // A negative crew index means the unit is inside the building but not placed at one of
            // its windows.
            return building.GetCrewIndex(this) >= 0;
        }
        return false;
    }

    /// <summary>
    /// Seeds the query with the current position and yaw, and writes the ref outputs only when the
    /// building reports a window. On a false return, point and heading keep the caller's values.
    /// </summary>
    internal bool GetBuildingWindowInfo(ref Vector3 point, ref Vec2 heading)
    {
        if (!IsInBuilding())
        {
            return false;
        }
        Vector3 p = ServerPosition;
        Angle yaw = ServerYaw;
        if (((BuildingServerModel)ownerUnit.serverModel).GetWindowInfo(this, ref p, ref yaw))
        {
            point = p;
            heading = yaw.ToDir();
            return true;
        }
        return false;
    }

    // owner
    internal void SetOwnerUnit(ServerUnit owner)
    {
        this.ownerUnit = owner;

        // Changing the owner changes HasOwnUnitGridRecord. For example, becoming a locked child
        // moves the grid cell to -1 and removes the unit from the grid.
        UpdateGridCell();
    }

    internal ServerUnit ownerUnit
    {
        get { return _ownerUnit; }
        set
        {
            _ownerUnit = value;
            // Mirrors the owner into state as a unit index, with -1 meaning no owner, so state
            // carries the link without an object reference.
            state.ownerUnit = _ownerUnit == null ? -1 : _ownerUnit.unitIdx;
        }
    }

    internal bool HasMasterUnit() { return state.masterUnit != null; }
    internal bool HasSlaveUnit() { return state.slaveUnit != null; }
    internal bool IsBeingTowedOrRescueTowed() { return IsBeingTowed() || IsBeingRescueTowed(); }
    /// <summary>
    /// Normal towing and rescue towing both need a master unit. They differ only by towingMode:
    /// NoTowing with a master counts as rescue towing, and any other mode counts as normal towing.
    /// </summary>
    internal bool IsBeingTowed()
    {
        return prototype.towingMode != TowingMode.NoTowing && HasMasterUnit();
    }

    internal bool IsActivelyTowed()
    {
        return currentDriver != null && currentDriver.IsActivelyTowed();
    }

    internal bool IsBeingRescueTowed() { return prototype.towingMode == TowingMode.NoTowing && HasMasterUnit(); }

    internal bool CanBeTowedOrRescueTowed() { return CanBeRescueTowed() || CanBeTowed(); }

    internal bool CanTow()
    {
        // Only a NoTowing unit without a master can tow. It must also be a default tractor, a
        // rescue vehicle, or have the Hook skill for its subtype for its player.
        return prototype.towingMode == TowingMode.NoTowing && // trailers may not cascade
            !HasMasterUnit() && // already being towed or rescued
            prototype.towingMode != TowingMode.Cascade && // tractors may not be connected to trains
            (prototype.defaultTractor || Utils.HasFlag(prototype.auxType, AuxiliaryType.RescueVehicle) || MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(state.player, SkillType.Hook, prototype.subtype));
    }

    internal bool CanBeTowed()
    {
        return prototype.towingMode != TowingMode.Normal;
    }

    internal bool CanRescueTow()
    {
        return Utils.HasFlag(prototype.auxType, AuxiliaryType.RescueVehicle) && state.currentDriverState.IsValid(); // is alive and has rescue crew
    }

    /// <summary>
    /// Any one of these is enough: immersed, damaged track, out of fuel at a zero threshold, or
    /// abandoned.
    /// </summary>
    internal bool NeedsRescueTowing()
    {
        return state.sinkState == UnitState.SinkState.Immerse || state.trackDamaged || state.resources.IsOutOfFuel(0f) || IsAbandoned();
    }

    internal bool CanBeRescueTowed()
    {
        // A unit already being rescue towed stays eligible. Otherwise it must be a NoTowing unit
        // in need of rescue, with a valid driver state and a rescue towing rod, and it must not be
        // towing anything itself.
        return IsBeingRescueTowed() || (prototype.towingMode == TowingMode.NoTowing && NeedsRescueTowing() && state.currentDriverState.IsValid() && prototype.HasRescueTowingRod() && !HasSlaveUnit());
    }

    /// <summary>
    /// A looser check than CheckRescueTowing: it ignores alignment and whether the tractor already
    /// has a slave, and it accepts trailers that are already rescue towed.
    /// </summary>
    internal static bool CheckRescueTowingPotential(ServerUnit tractor, ServerUnit trailer)
    {
        return tractor.CanRescueTow() && trailer.CanBeRescueTowed();
    }

    // checks if tractor and trailer are in sufficiently abled and opposite state &
    internal static bool CheckRescueTowing(ServerUnit tractor, ServerUnit trailer)
    {
        // Alignment is judged from the tractor's player, so only trailers that are own or neutral
        // to that player pass.
        Unit.UnitAlignment alignment = trailer.GetUnitAlignment(tractor.state.player);

        return tractor.CanRescueTow() && !tractor.HasSlaveUnit() &&
            trailer.NeedsRescueTowing() && !trailer.HasSlaveUnit() && !trailer.HasMasterUnit() &&
            (alignment == Unit.UnitAlignment.Own || alignment == Unit.UnitAlignment.Neutral);
    }

    /// <summary>
    /// True only for the head of a chain: a unit that is not towed, not cargo and not an operating
    /// module.
    /// </summary>
    internal bool IsMasterUpdater() { return !HasMasterUnit() && !IsCargo() && !IsOperatingModule(); }

    public bool IsAlive()
    {
        return state.hp > 0f;
    }

    /// <summary>
    /// Dead with the walking-dead phase over. IsStructurallyDead below additionally excludes
    /// infinite wrecks, while IsAlive looks only at hp.
    /// </summary>
    internal bool IsFunctionallyDead()
    {
        return state.isDead && !state.isWalkingDead;
    }

    internal bool IsHugeUnit()
    {
        return prototype.hugeUnitRadius > 0f;
    }


    internal bool IsStructurallyDead()
    {
        return state.isDead && !state.isWalkingDead && !IsInfiniteWreck();
    }

    internal bool IsSinking()
    {
        return state.sinkState == UnitState.SinkState.Sink;
    }

    internal bool IsProtectedFromDamage()
    {
        return false;
    }

    /// <summary>
    /// The hp &gt; 0 guard makes repeated calls do nothing. Each living crew member's death is
    /// reported with a null killer before the unit's own, but this method does not change crew hp.
    /// </summary>
    internal void SinkKill()
    {
        if (state.hp > 0f)
        {
            var gameLogic = MonoBehaviourSingleton<GameLogic>.instance;
            // Death events are queued only for units whose player is not allied with the local
            // player. Statistics are recorded for every unit either way.
            bool isEnemy = !gameLogic.IsAlly(gameLogic.localPlayer, state.player); // not ally

            foreach (ServerUnit crewUnit in crewManager.units)
            {
                if (crewUnit != null && crewUnit.state.hp > 0f)
                {
                    MonoBehaviourSingleton<StatisticsSystem>.instance.OnUnitDied(null, crewUnit);
                    if (isEnemy)
                    {
                        gameLogic.AddEvent(new OnOnUnitDiedEvent(null, crewUnit));
                    }
                }
            }

            state.hp = 0f;
            state.specialDeath = UnitState.SpecialDeathState.Sunk;
            MonoBehaviourSingleton<StatisticsSystem>.instance.OnUnitDied(null, this);
            if (isEnemy)
            {
                gameLogic.AddEvent(new OnOnUnitDiedEvent(null, this));
            }

            // notify tutorial that a unit has drowned
            if (MonoBehaviourSingleton<MissionHelper>.instance.IsServerEventActive(TutorialServerEventType.UnitDrown))
            {
                MonoBehaviourSingleton<Mission>.instance.TutorialServerEvent(TutorialServerEventType.UnitDrown, this);
            }
        }
    }

    // Updates the grid cell in which the unit is currently stored, if its position has changed.
    // That keeps the grid up to date without having to recalculate all cells.
    // This needs to happen for any unit that has its own position in the gird, so HasOwnUnitGridRecord() and IsUnitGridRelevant() need to match completely.
    // I.e. ones that don't know their position in the grid, don't have their own record. And ones that
    // aren't kept in the grid, should know they aren't having a valid grid cell number.
    private void UpdateGridCell()
    {
        // The cell is -1 when the unit is inactive, destroyed, has no own grid record, is
        // functionally dead, or is huge (hugeUnitRadius > 0). Otherwise the cell comes from the 2D
        // server position.
        int newCell = (!isActive || isDestroyed || !HasOwnUnitGridRecord() || IsFunctionallyDead() || IsHugeUnit())
                ? -1
                : MonoBehaviourSingleton<GameLogic>.instance.unitGrid.Vec2ToCell((Vec2)state.serverState.position);

        // The grid is touched only on a change. The old cell is removed before the new one is
        // added, so the unit sits in at most one cell.
        if (unitGridCell != newCell)
        {
            if (unitGridCell >= 0)
            {
                MonoBehaviourSingleton<GameLogic>.instance.unitGrid.RemoveFromCell(this, unitGridCell);
            }
            unitGridCell = newCell;
            if (unitGridCell >= 0)
            {
                MonoBehaviourSingleton<GameLogic>.instance.unitGrid.AddToCell(this, unitGridCell);
            }
        }
    }

    public Vector3 ServerPosition
    {
        // A locked child reads its owner's position, recursively up the owner chain. The setter
        // still writes the unit's own state and refreshes its grid cell.
        get { return HasOwnTransforms() ? state.serverState.position : ownerUnit.ServerPosition; }

        set { state.serverState.position = value; UpdateGridCell(); }
    }

    public Angle ServerYaw
    {
        get { return state.serverState.yaw; }
        set { state.serverState.yaw = value; }
    }

    public Quaternion ServerTilt
    {
        get { return state.serverState.tilt; }
        set { state.serverState.tilt = value; }
    }

    public Quaternion ServerRotation
    {
        // Quaternion products apply the right-hand factor first, so the yaw about the up axis is
        // applied before the tilt.
        get { return ServerTilt * Quaternion.AngleAxis(ServerYaw.degrees, Vector3.up); }
    }

    /// <summary>
    /// The managers receive the flag on every call, even when nothing changes. The GameLogic
    /// callback, event and grid update run only on a real change.
    /// </summary>
    internal void SetActive(bool active)
    {
        if (crewManager != null)
        {
            crewManager.SetActive(active);
        }
        if (cargoManager != null)
        {
            cargoManager.SetActive(active);
        }
        if (moduleManager != null)
        {
            moduleManager.SetActive(active);
        }
        if (active != isActive)
        {
            if (active)
            {
                MonoBehaviourSingleton<GameLogic>.instance.OnServerUnitActivated(this);
            }
            else
            {
                MonoBehaviourSingleton<GameLogic>.instance.OnServerUnitDeactivated(this);
            }
            // Must be set before UpdateGridCell, which reads isActive to decide whether the unit
            // belongs in the grid.
            isActive = active;
            AddEvent(new OnSetActiveEvent(active));
            UpdateGridCell();
        }
    }

    // begin ServerUnit methods

    internal void ServerStart(Vector3 position, float yaw)
    {
        ServerPrepare(position, yaw);
        serverModel.ServerStart(this);
        ServerComplete();
    }

    /// <summary>
    /// Uses the host's position and Y rotation as the pose. InitCompositeServerModel must run after
    /// ServerPrepare has created serverModel and before the model's ServerStart.
    /// </summary>
    internal void ServerStartComposite(GameObject host)
    {
        ServerPrepare(host.transform.position, host.transform.eulerAngles.y);
        serverModel.InitCompositeServerModel(host);
        serverModel.ServerStart(this);
        ServerComplete();
    }

    internal void ServerPrepare(Vector3 position, float yaw)
    {
        // Owned units keep whatever position and yaw their state already has, but tilt is always
        // reset.
        if (!HasOwner())
        {
            state.serverState.position = position;
            state.serverState.yaw.degrees = yaw;
        }
        state.serverState.tilt = Quaternion.identity;

        // Previous and current server states start equal, so the first tick sees no motion.
        state.lastServerState = state.serverState;

        state.stance = state.baseStance;

        serverModel = prototype.serverModel.Clone();

        // special behaviour for human player
        if (MonoBehaviourSingleton<GameLogic>.instance.IsHuman(state.player))
        {
            state.behaviour = UnitState.Behaviour.Offensive;
        }
        InitGunners();
        InitDrivers();
        if (prototype.factoryType != 0)
        {
            InitFactory();
        }
        disableWalkingDead = prototype.feedback.disableWalkingDead;

        if (prototype.auxType == AuxiliaryType.DeployedHeavyGun)
        {
            state.resources.heavyGun = prototype.heavyGunType;
        }
        // Assumes state.squadMembers holds at least engineerSlotCount entries.
        for (int i = 0, iend = engineerSlotCount; i < iend; ++i)
        {
            state.squadMembers[i] = -1;
        }
    }

    internal void ServerComplete()
    {
        // Buildings and supply depots get one sight point per model sight point; with none,
        // sightPoints stays null. Every other unit gets one sight point at its default position.
        if (IsBuilding() || IsSupplyDepot())
        {
            BuildingServerModel building = (BuildingServerModel)serverModel;
            int numSightPoints = building.sightPoints.Count;

            if (numSightPoints > 0)
            {
                sightPoints = new SightPoint[numSightPoints];
                for (int i = 0; i < numSightPoints; ++i)
                {
                    sightPoints[i] = new SightPoint();
                    sightPoints[i].pos = building.sightPoints[i].position;
                }
            }
        }
        else
        {
            sightPoints = new SightPoint[1];
            sightPoints[0] = new SightPoint();
        }
        state.resources.prototype = prototype;
        // Only Infantry, Vehicle and Armor units set an interaction class; other types keep the
        // default value.
        if (prototype.type == UnitType.Infantry)
        {
            interactionClass = PropInteractionClass.Infantry;
        }
        else if (prototype.type == UnitType.Vehicle)
        {
            interactionClass = PropInteractionClass.LightVehicle;
        }
        else if (prototype.type == UnitType.Armor)
        {
            interactionClass = PropInteractionClass.HeavyVehicle;
        }
        // The managers are created in this order, each given this unit, before the initial Stop
        // command runs.
        damageSystem = new DamageSystem();
        damageSystem.ServerStart(this);

        crewManager = new CrewManager();
        crewManager.ServerStart(this);

        cargoManager = new CargoManager();
        cargoManager.ServerStart(this);

        moduleManager = new ModuleManager();
        moduleManager.ServerStart(this);

        ExecuteCommand(new UnitCommand(UnitCommandType.Stop), true);

        if (IsBuilding())
        {
            ownBuildingGroup = new BuildingGroup();
            ownBuildingGroup.ServerStart(this);
            MonoBehaviourSingleton<GameLogic>.instance.buildingGroups.Add(ownBuildingGroup);
        }
        // In single-player, supply depots start fully captured.
        if (!Multiplayer.instance.IsMultiplayerGame && IsSupplyDepot())
        {
            state.captureState = 1f;
        }

        // notify tutorial script that TNT was placed
        if ((prototype.type == UnitType.TNT) && MonoBehaviourSingleton<MissionHelper>.instance.IsServerEventActive(TutorialServerEventType.TNTPlaced))
        {
            MonoBehaviourSingleton<Mission>.instance.TutorialServerEvent(TutorialServerEventType.TNTPlaced, this);
        }

        if (state.player == PlayerId.Server && IsInfantry() && MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled)
        {
            state.isImmuneToCritical = true;
        }

        isMine2Unit = prototype.type == UnitType.Mine && GameLogic.IsAlternativeProjectileSystemEnabled();

        if (prototype.subtype == Subtype.MedicalTruck)
        {
            MonoBehaviourSingleton<SkillSystem>.instance.EquipMedicalTruckWithNurses(this);
        }

        // Set last, after every subsystem exists.
        initialized = true;
    }

    /// <summary>
    /// Gunner slots are laid out as high-priority infantry extras, then prototype gunners, then
    /// extra infantry or armor gunners. For example, non-engineer infantry with 2 high-priority, 1
    /// prototype and 3 extra gunners uses indices 0–1, 2 and 3–5. Engineers get no extras, and
    /// armor gets only the trailing extras.
    /// </summary>
    internal void InitGunners()
    {
        commandLockerGunner = -1;

        int numProtoGunners = prototype.gunners.Length;
        int extraGunnerCountHighPriority = 0;
        int extraGunnerCount = 0;

        if (prototype.type == UnitType.Infantry && prototype.subtype != Subtype.Engineer)
        {
            extraGunnerCountHighPriority = DamageSystemPrototype.instance.highPriorityInfantryGunners.Length;
            extraGunnerCount = DamageSystemPrototype.instance.extraInfantryGunners.Length;
        }
        else if (prototype.type == UnitType.Armor)
        {
            extraGunnerCount = DamageSystemPrototype.instance.extraArmorGunners.Length;
        }
        int numAllGunners = numProtoGunners + extraGunnerCountHighPriority + extraGunnerCount;

        gunners = new Gunner[numAllGunners];
        state.gunners = new UnitState.GunnerState[numAllGunners];
        VehicleServerModel model = serverModel as VehicleServerModel;

        int idx = 0;

        if (prototype.type == UnitType.Infantry)
        {
            for (int i = 0; i < extraGunnerCountHighPriority; ++i)
            {
                InitGunner(DamageSystemPrototype.instance.highPriorityInfantryGunners[i], i);
            }
            idx += extraGunnerCountHighPriority;
        }

        // The turret lookup uses the absolute index. Only infantry has a high-priority offset, so
        // for vehicles turret i matches prototype gunner i. Gunners beyond the turret count get no
        // pivot.
        for (int i = idx; i < numProtoGunners + idx; ++i)
        {
            ServerTransform pivot = null;
            if (model != null)
            {
                if (i < model.turrets.Count)
                {
                    pivot = model.turrets[i];
                }
            }
            InitGunner(prototype.gunners[i - idx], i, pivot);
        }
        idx += numProtoGunners;

        if (extraGunnerCount > 0)
        {
            for (int i = idx; i < extraGunnerCount + idx; ++i)
            {
                GunnerInfo gunnerProto = prototype.type == UnitType.Infantry ?
                    DamageSystemPrototype.instance.extraInfantryGunners[i - idx] :
                    DamageSystemPrototype.instance.extraArmorGunners[i - idx];

                InitGunner(gunnerProto, i);
            }
        }

        // inform driver how far he should consider target positions relevant
        for (int i = extraGunnerCountHighPriority; i < extraGunnerCountHighPriority + numProtoGunners; ++i)
        {
            float rangeSqr = gunners[i].GetMaxOperationRangeSqr();
            if (gunners[i].IsFriendlyGunner())
            {
                maxFriendlyGunnerRangeSqr = Mathf.Max(maxFriendlyGunnerRangeSqr, rangeSqr);
            }
            else
            {
                maxHostileGunnerRangeSqr = Mathf.Max(maxHostileGunnerRangeSqr, rangeSqr);
            }
        }

        // The first prototype gunner that is player-autocast or a manual primary gun, and not
        // secondary-only, becomes primary. If none qualifies, defaultPrimaryGunnerIndex stays -1
        // and primaryGunner is not set here.
        for (int i = extraGunnerCountHighPriority; i < extraGunnerCountHighPriority + numProtoGunners; ++i)
        {
            if (!gunners[i].weaponInfo.autocastByPlayer && !gunners[i].weaponInfo.manualPrimaryGun)
            {
                continue;
            }
            if (gunners[i].gunnerInfo.secondaryOnly)
            {
                continue;
            }
            defaultPrimaryGunnerIndex = i;
            primaryGunner = gunners[defaultPrimaryGunnerIndex];
            break;
        }
    }

    /// <summary>
    /// The parameter named prototype shadows the unit's field. The matching state.gunners entry is
    /// created before Gunner.ServerStart receives the slot index.
    /// </summary>
    private void InitGunner(GunnerInfo prototype, int weaponID, ServerTransform pivot = null)
    {
        state.gunners[weaponID] = new UnitState.GunnerState();
        gunners[weaponID] = new Gunner();
        gunners[weaponID].ServerStart(prototype, this, pivot, weaponID);
    }

    /// <summary>
    /// Infantry appends the shared extra drivers after its prototype drivers. Only the first
    /// prototype driver is activated; with no prototype drivers, currentDriver is not set here even
    /// if extras exist.
    /// </summary>
    internal void InitDrivers()
    {
        int numProtoDrivers = prototype.drivers.Length;
        int numExtraDrivers = 0;
        DriverInfo[] extraDrivers = null;

        if (prototype.type == UnitType.Infantry)
        {
            extraDrivers = DamageSystemPrototype.instance.extraInfantryDrivers;
            numExtraDrivers = extraDrivers.Length;
        }

        drivers = new DriverBase[numProtoDrivers + numExtraDrivers];
        for (int i = 0; i < numProtoDrivers; ++i)
        {
            InitDriver(i, prototype.drivers[i]);
        }

        if (numExtraDrivers > 0)
        {
            for (int i = 0; i < numExtraDrivers; ++i)
            {
                InitDriver(i + numProtoDrivers, extraDrivers[i]);
            }
        }

        if (numProtoDrivers > 0)
        {
            currentDriver = drivers[0];
            currentDriver.OnBecomeActive();
        }
        // The proximity tracker is created here, after the drivers.
        proximity = new UnitProximitySystem.UnitProximity(this);
    }

    /// <summary>
    /// Precondition: the driver type must be one of the listed cases, otherwise drivers[idx] stays
    /// null when ServerStart is called. The NavalAircraftDriver case reuses AircraftDriver with
    /// naval locomotion.
    /// </summary>
    private void InitDriver(int idx, DriverInfo proto)
    {
        switch (proto.Properties.type)
        {
            case DriverType.PathDriver:
                drivers[idx] = new PathDriver2();
                if (IsGroundVehicle())
                {
                    drivers[idx].AddSupplements(new AStarPath(this), new NullPostProcessor(), new LocomotorBase());
                }
                else
                {
                    drivers[idx].AddSupplements(new AStarPath(this), new NullPostProcessor(), new LocomotorBase());
                }
                break;
            case DriverType.CrewDriver:
                drivers[idx] = new CrewDriver();
                drivers[idx].AddDefaultSupplements();
                break;
            case DriverType.BuildingDriver:
                drivers[idx] = new BuildingDriver();
                drivers[idx].AddDefaultSupplements();
                break;
            case DriverType.ParachuteDriver:
                drivers[idx] = new ParachuteDriver();
                drivers[idx].AddDefaultSupplements();
                break;
            case DriverType.AircraftDriver:
                drivers[idx] = new AircraftDriver();
                drivers[idx].AddSupplements(new AirPath(), new LocalAvoidance(), new AircraftLocomotion());
                break;
            case DriverType.NavalAircraftDriver:
                drivers[idx] = new AircraftDriver();
                drivers[idx].AddSupplements(new AirPath(), new LocalAvoidance(), new NavalAircraftLocomotion());
                break;
            case DriverType.NavalDriver:
                drivers[idx] = new NavalDriver();
                drivers[idx].AddSupplements(new AirPath(), new NavalPostProcessor2(), new PhysicalLocomotion());
                break;
        }

        drivers[idx].ServerStart(this, proto);
    }

    /// <summary>
    /// The aquatic check here and the one in PostPhysicsUpdate are opposites, so PostServerUpdate
    /// runs from only one of the two entry points for a given unit.
    /// </summary>
    internal void ServerUpdate()
    {

        PreServerUpdate();

        if (IsAquaticObject()) // warship & squid
        {
            return; // using ASRM physics - don't PostServerUpdate / use OldPhysics
        }
        PostServerUpdate();
    }

    public override string ToString()
    {
        return name;
    }

    /// <summary>
    /// Does nothing while already returning. The target is the carrier's position and heading
    /// captured now, so later carrier movement is not followed. When the move finishes,
    /// OnLandOnCarrier is called.
    /// </summary>
    void EndNavalMission(ServerUnit ownerCarrier, bool queue)
    {
        if (state.isReturningToCarrier)
        {
            return;
        }

        UnitCommand command = new UnitCommand(UnitCommandType.MoveToPoint);
        command.targetPoint = ownerCarrier.ServerPosition;
        command.direction = ownerCarrier.ServerYaw.degrees;
        command.flags = CommandFlags.Internal | CommandFlags.Rush | CommandFlags.UseDubinsPath;
        command.CompletionDelegate += OnLandOnCarrier;
        // Only the immediate path sets isReturningToCarrier, and it does so after the command has
        // started. A queued return leaves the flag clear, so a later call can still issue another
        // return.
        if (queue)
        {
            QueueCommand(command);
        }
        else
        {
            ExecuteCommand(command, true);
            state.isReturningToCarrier = true;
        }
    }

    /// <summary>
    /// Runs PostServerUpdate only for warships and other aquatic objects, the units that
    /// ServerUpdate skipped.
    /// </summary>
    internal void PostPhysicsUpdate()
    {
        if (!IsAquaticObject()) // warship & squid
        {
            return; // using ASRM physics - don't PostServerUpdate / use OldPhysics
        }

        PostServerUpdate();
    }
}
