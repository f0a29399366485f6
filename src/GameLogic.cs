/*
 * Runs a game session as a singleton. At start it builds the world from the scene's unit, building
 * and bridge stores. It then advances a fixed 20-frame-per-second server simulation, either inside
 * Update or on a dedicated thread, while Update on the main thread also runs the per-frame client
 * work. Server and client exchange data through three rotating slots of unit states and queued
 * events: the server fills one slot per frame and publishes it in PostServerUpdate, and the client
 * steps its read slot forward, repointing every unit's state and dispatching that slot's events.
 * It also keeps the registries of players, units, groups, locations and splines, answers segment
 * intersections, and drives reinforcements, air-support cooldowns and collision feedback. Saving
 * and loading go through a serializer that stores prototypes, groups, players and locations by
 * name or id, and saving stops the server thread while it works.
 */
using KiteExternal;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;

using Stopwatch = System.Diagnostics.Stopwatch;
using Thread = System.Threading.Thread;
using Object = UnityEngine.Object;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

/// <summary>
/// Lives on the scene object that also receives the Player components from OnCreatePlayer and the
/// StatisticsSystem added in ServerStart, and that carries the VoiceSystem read in ServerStart.
/// </summary>
public class GameLogic : MonoBehaviourSingleton<GameLogic>
{
    /// <summary>
    /// One result of IntersectTargets. The unit intersection paths in this class fill only hitPoint
    /// and hitUnit and leave propObject at its default.
    /// </summary>
    public struct IntersectHit
    {
        public Vector3 hitPoint;
        public ServerUnit hitUnit;
        public PropObject propObject;
    }

    /// <summary>
    /// Read by GetLocalPlayer, and compared against a new skirmish AI's team to decide whether it
    /// becomes PlayerSkirmishAI.
    /// </summary>
    public PlayerId localPlayer;
    /// <summary>
    /// Number of players whose control is not Neutral, counted once in ServerStart. Reinforcement
    /// counts are limited by it through GetLimitedCount.
    /// </summary>
    internal int playerCount;

    internal DebployableUnitBlockHandler deployableUnitBlockHandler = new DebployableUnitBlockHandler();

    /// <summary>
    /// Client units whose GameObjects are active. ClientUpdate walks this list every frame, calling
    /// only their paused feedback update while the game is paused.
    /// </summary>
    internal List<Unit> activeClientUnits = new List<Unit>();
    /// <summary>
    /// Client units the player may command. Each unit's isControllable flag mirrors membership, so
    /// a unit is added only once.
    /// </summary>
    internal List<Unit> controllableClientUnits = new List<Unit>();
    /// <summary>
    /// Server units that take part in the checksum and the unit update loop. Destroyed entries are
    /// pruned twice per server frame.
    /// </summary>
    internal List<ServerUnit> activeServerUnits = new List<ServerUnit>();
    /// <summary>
    /// Subsets of activeServerUnits. A positive hugeUnitRadius puts a unit in hugeUnits; failing
    /// that, a positive airborneDetectionRadius puts it in airborneUnits, so a unit is in at most
    /// one of the two.
    /// </summary>
    internal List<ServerUnit> hugeUnits = new List<ServerUnit>();
    internal List<ServerUnit> airborneUnits = new List<ServerUnit>();
    /// <summary>
    /// Every server unit ever prepared, active or not, keyed by unitIdx. Each server frame copies
    /// every entry's state into the write slot.
    /// </summary>
    internal Dictionary<int, ServerUnit> unitsByIndex = new Dictionary<int, ServerUnit>();
    /// <summary>
    /// Client unit per unitIdx. Update repoints each entry's state at the slot the client has just
    /// advanced to.
    /// </summary>
    internal Dictionary<int, Unit> clientUnitByIndex = new Dictionary<int, Unit>();
    internal HashSet<Unit> selectedClientUnits = new HashSet<Unit>();

    /// <summary>
    /// Next unit index to hand out. It starts at 1, only increases, and is saved and restored, so a
    /// loaded game keeps issuing fresh indices.
    /// </summary>
    int nextUnitIdx = 1;

    /// <summary>
    /// Filled through AddUnitGroup, which also gives each group an AI update slot. The serializer
    /// resolves UnitGroup references by this name key.
    /// </summary>
    public Dictionary<string, UnitGroup> unitGroups = new Dictionary<string, UnitGroup>();

    /// <summary>
    /// Counter behind GetNextGroupUpdateOffset; ServerStart resets it to 0 before groups are
    /// registered.
    /// </summary>
    private int groupUpdateOffsetCounter = 0;

    /// <summary>
    /// Server frame at which the start countdown ends. It stays at int.MaxValue until ServerStart
    /// sets it, so isCountingDown reads true before then.
    /// </summary>
    internal int endCountDownFrame = int.MaxValue;
    /// <summary>
    /// Extra frames appended to the lobby's start time: 90 frames at 20 frames per second add 4.5
    /// seconds.
    /// </summary>
    internal const int additionalCountdownFrames = 90;
    /// <summary>
    /// True while frameCount is below endCountDownFrame. Once the game is finished, ServerUpdate
    /// keeps simulating only while this holds.
    /// </summary>
    internal bool isCountingDown
    {
        get { return frameCount < endCountDownFrame; }
    }

    /// <summary>
    /// Set the first time ServerUpdate gets past its pause and packet checks.
    /// </summary>
    internal bool canStartCountDownProcess = false;
    internal bool countDownProcessStarted = false;
    internal bool countDownProecessEnded = false;

    internal bool isEasyMode;
    /// <summary>
    /// Per-player unit cap. A value of zero or below turns off both limit checks.
    /// </summary>
    internal int unitCountLimit;
    [HideInInspector]
    public bool isCustomMap = false;

    internal List<BuildingGroup> buildingGroups = new List<BuildingGroup>();
    /// <summary>
    /// Locations by name. Duplicate names found at start are skipped with a warning, and the
    /// serializer resolves Location references through this map.
    /// </summary>
    internal Dictionary<string, Location> locations = new Dictionary<string, Location>();
    internal List<Player> players = new List<Player>();

    internal List<ServerProjectile> serverProjectiles = new List<ServerProjectile>();
    internal List<ClientProjectile> clientProjectiles = new List<ClientProjectile>();

    /// <summary>
    /// Named splines returned by GetPath. Splines whose name starts with Cave_ go to caves instead
    /// and are not found by name.
    /// </summary>
    internal Dictionary<string, SplineData> splines = new Dictionary<string, SplineData>();
    internal List<Spline> caves = new List<Spline>();

    /// <summary>
    /// Updated every server frame. The GetCreate methods reuse an existing AI for a team and game
    /// type before adding a new one.
    /// </summary>
    [KiteSerializer.Transient]
    public List<SkirmishAI> skirmishAIs = new List<SkirmishAI>();

    public PathDriver2.PredictionPool predictionPool = new PathDriver2.PredictionPool();

    /// <summary>
    /// Updated just before movementGroups in ServerUpdateGroupMovements.
    /// </summary>
    internal GroupCommandQueue groupCommandQueue = new GroupCommandQueue();
    /// <summary>
    /// Active group moves. Each one is dropped once its ServerUpdate returns true.
    /// </summary>
    internal List<MovementGroup> movementGroups = new List<MovementGroup>();

    /// <summary>
    /// Shared by SaveGameAsyncRoutine, CancelSaveGameAsync and SaveGame. A finished async buffer
    /// waits in asyncSaveGameResult until SaveGame is called with useAsyncResult.
    /// </summary>
    bool isSaveAsyncInterrupted = false;
    byte[] asyncSaveGameResult = null;

    [KiteSerializer.Transient]
    public SkirmishEventManager skirmishEventManager;
    internal UnitProximitySystem proximitySystem;
    internal UnitGrid unitGrid;

    /// <summary>
    /// Scene roots whose children are the pre-placed units, buildings and bridges read by
    /// ServerStart. OnUnitCreate parents new client units under them by kind.
    /// </summary>
    internal GameObject unitStore;
    internal GameObject buildingStore;
    internal GameObject bridgeStore;
    internal GameObject tempStore;
    internal GameObject design;

    /// <summary>
    /// Fixed simulation rate: 20 frames per second gives a serverFrameTime of 0.05 seconds.
    /// </summary>
    internal const int serverFPS = 20;
    internal const float serverFrameTime = 1 / (float)serverFPS;
    /// <summary>
    /// Stopwatch ticks per second, cached in ServerStart. All server scheduling below is measured
    /// in these ticks.
    /// </summary>
    long stopwatchFrequency;
    /// <summary>
    /// Stopwatch timestamp at which the next server frame is due. Both the main thread and the
    /// server thread write it; in threaded mode it is written under clientServerUpdateLock.
    /// </summary>
    long nextServerUpdateTime;
    /// <summary>
    /// Fraction of a server interval still left before the next frame is due, from 0 up to 1.
    /// Update recomputes it every client frame.
    /// </summary>
    internal float clientInterpolation;
    /// <summary>
    /// Divides the server interval: at speed 2, frames fall due every 0.025 seconds instead of
    /// every 0.05.
    /// </summary>
    internal int gameSpeed = 1;

    /// <summary>
    /// Number of Update calls skipped before ServerStart runs.
    /// </summary>
    internal int startGameDelay = 1;

    /// <summary>
    /// Server frames simulated so far. It drives elapsedTime, the AI slot rotation and the
    /// countdown.
    /// </summary>
    internal int frameCount = 0;

    /// <summary>
    /// CRC of the simulation taken at the start of the latest server frame, returned by
    /// GetCurrentCheckSum.
    /// </summary>
    uint currentCheckSum = 0;
    internal bool isGameFinished = false;

    internal VoiceSystem voiceSystem;
    internal ServerFireManager serverFireManager;

    /// <summary>
    /// initialized is set before ServerStart runs and initializedSucceeded only after it returns. A
    /// start that throws is therefore never retried, and Update does nothing further.
    /// </summary>
    bool initialized = false;
    internal bool initializedSucceeded = false;

    public DamageSystemPrototype damageSystemPrototype;
    public FeedbackPrototype feedbackPrototype;
    public AIPrototype aiPrototype;
    public MultiplayerPrototype multiplayerPrototype;
    public FlockSystemPrototype flockSystemPrototype;
    public SkirmishOrderPrototype skirmishOrderPrototype;
    public bool alwaysShowBuildingStatus;
    public bool enableIslandDetectorPathfinder = false;

    /// <summary>
    /// Seed given to Kite.ServerRandom. In multiplayer it is the lobby seed, so every peer draws
    /// the same sequence.
    /// </summary>
    internal int randomSeed;
    internal bool autotestEnabled;

    internal ServerDebugDraw debugDraw = new ServerDebugDraw();
    /// <summary>
    /// Reused by CalculateChecksum, which resets it every frame.
    /// </summary>
    private readonly KiteExternal.CrcCalculator crcCalculator = new KiteExternal.CrcCalculator();

    internal float messageDuration = 10f;

    /// <summary>
    /// Created on first use through physicsWorld. LoadGame nulls it and replaces it with the world
    /// from the save.
    /// </summary>
    private Kite.Physics2D.World _physicsWorld;

    internal Kite.Physics2D.World physicsWorld
    {
        get
        {
            if (_physicsWorld == null)
                _physicsWorld = new Kite.Physics2D.World();
            return _physicsWorld;
        }
    }

    public SkirmishAI PlayerSkirmishAI { get; private set; }

    /// <summary>
    /// Simulated seconds: frame 1200 at 0.05 seconds per frame is 60 seconds.
    /// </summary>
    internal float elapsedTime => frameCount * serverFrameTime;
    /// <summary>
    /// Static shortcut to elapsedTime on the singleton.
    /// </summary>
    internal static float serverTime => MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;

    /// <summary>
    /// Profiler sections: those tagged Client time the main-thread frame, and those from
    /// profileServerUpdate on time the server frame.
    /// </summary>
    static Profiler.Section profileSwapUnitStateBuffers = new Profiler.Section("GameLogic.SwapUnitStateBuffers", Profiler.Frame.Client);
    static Profiler.Section profileDispatchEvents = new Profiler.Section("GameLogic.DispatchEvents", Profiler.Frame.Client);
    static Profiler.Section profileClientUpdate = new Profiler.Section("GameLogic.ClientUpdate", Profiler.Frame.Client);
    static Profiler.Section profileUnitFeedbackClientUpdateWhenPaused = new Profiler.Section("UnitFeedbackBase.ClientUpdateWhenPaused", Profiler.Frame.Client);
    static Profiler.Section profileClientUpdateProjectiles = new Profiler.Section("GameLogic.ClientUpdate_Projectiles", Profiler.Frame.Client);
    static Profiler.Section profileClientUpdateUnits = new Profiler.Section("GameLogic.ClientUpdate_Units", Profiler.Frame.Client);
    static Profiler.Section profileUnitClientUpdate = new Profiler.Section("Unit.ClientUpdate", Profiler.Frame.Client);
    static Profiler.Section profileDecalManagerClientUpdate = new Profiler.Section("DecalManager.ClientUpdate", Profiler.Frame.Client);
    static Profiler.Section profileTrackMarkManagerClientUpdate = new Profiler.Section("TrackMarkManager.ClientUpdate", Profiler.Frame.Client);
    static Profiler.Section profileTerrainManagerClientUpdate = new Profiler.Section("TerrainManager.ClientUpdate", Profiler.Frame.Client);
    static Profiler.Section profileVisibilitySystemClientUpdate = new Profiler.Section("VisibilitySystem.ClientUpdate", Profiler.Frame.Client);
    static Profiler.Section profileEffectSystemClientUpdate = new Profiler.Section("EffectSystem.ClientUpdate", Profiler.Frame.Client);
    static Profiler.Section profileWeatherControlClientUpdate = new Profiler.Section("WeatherControl.ClientUpdate", Profiler.Frame.Client);
    static Profiler.Section profileFireManagerClientUpdate = new Profiler.Section("ClientFireManager.ClientUpdate", Profiler.Frame.Client);
    static Profiler.Section profileFlockManagerClientUpdate = new Profiler.Section("FlockManager.ClientUpdate", Profiler.Frame.Client);
    static Profiler.Section profileVoiceSystemClientUpdate = new Profiler.Section("VoiceSystem.ClientUpdate", Profiler.Frame.Client);
    static Profiler.Section profileSoundContainerClientUpdate = new Profiler.Section("SoundContainer.ClientUpdate", Profiler.Frame.Client);
    static Profiler.Section profileSoundPoolClientUpdate = new Profiler.Section("SoundPool.ClientUpdate", Profiler.Frame.Client);

    static Profiler.Section profileServerUpdate = new Profiler.Section("GameLogic.ServerUpdate", Profiler.Frame.Server);
    static Profiler.Section profileUnitServerUpdate = new Profiler.Section("ServerUnit.ServerUpdate", Profiler.Frame.Server);
    static Profiler.Section profileCalculateChecksum = new Profiler.Section("GameLogic.CalculateChecksum", Profiler.Frame.Server);
    static Profiler.Section profileProximitySystemServerUpdate = new Profiler.Section("ProximitySystem.ServerUpdate", Profiler.Frame.Server);
    static Profiler.Section profileVisibilitySystemServerUpdate = new Profiler.Section("VisibilitySystem.ServerUpdate", Profiler.Frame.Server);
    static Profiler.Section profileLocationServerUpdate = new Profiler.Section("Location.ServerUpdate", Profiler.Frame.Server);
    static Profiler.Section profileMissionServerUpdate = new Profiler.Section("Mission.ServerUpdate", Profiler.Frame.Server);

    /// <summary>
    /// Builds the session once, from the first Update that finds MetaGame ready. The order matters:
    /// subsystems start before the proximity system and grid, the random seed is set before the
    /// command queue starts, prototypes get server models before any scene unit is created, and
    /// units exist and are linked before locations, groups, the mission and the AIs start.
    /// </summary>
    void ServerStart()
    {
        Utils.LogMemoryUsage("GameLogic.ServerStart_Begin");

        CheckAutoTestEnabled();

        if (null != MultiplayerPrototype.instance)
        {
            // Countdown length in frames. With a 5-second start time this is 5 * 20 + 90 = 190, so
            // isCountingDown holds for the first 190 server frames.
            endCountDownFrame = MultiplayerPrototype.instance.secondsInStartTime * GameLogic.serverFPS + additionalCountdownFrames;
        }
        else
        {
            // With no multiplayer prototype there is no countdown, because frameCount 0 is already
            // not below 0.
            endCountDownFrame = 0;
        }

        if (Multiplayer.instance.IsMultiplayerGame)
        {
            randomSeed = Multiplayer.instance.lobbySettings.seed;
        }
        else
        {
            if (MetaGameSingleton<DebugMainMenu>.instance && MetaGameSingleton<DebugMainMenu>.instance.useSeed)
            {
                randomSeed = MetaGameSingleton<DebugMainMenu>.instance.seed;
            }
            else
            {
                // Casting the tick count to int keeps only its low 32 bits, which still change
                // from run to run.
                randomSeed = (int)System.DateTime.Now.Ticks;
            }

            Multiplayer.instance.lobbySettings.gameType = GameType.Normal;
        }

        // The transform ring has four slots, with indices wrapping through & 3. The server starts
        // writing slot 2 while the client reads slot 1, one behind.
        Kite.ServerTransform.serverWriteTo = 2;
        Kite.ServerTransform.clientReadFrom = 1;

        if (autotestEnabled)
        {
            MonoBehaviourSingleton<MissionTest>.instance.InitDifficulty();
        }

        if (MetaGameSingleton<MetaGame>.instance.currentChallenge == ChallengeType.None)
        {
            // Easy mode comes from the profile's progress for the current mission and is read only
            // outside challenges; otherwise isEasyMode keeps its prior value.
            isEasyMode = MetaGameSingleton<PlayerProfile>.instance.missionProgress[(int)MetaGameSingleton<MetaGame>.instance.currentMission].easyModeSelected;
        }

        InitGraphicsSettings();

        gameObject.AddComponent<StatisticsSystem>();

        Multiplayer.instance.ServerStart();
        VisibilitySystem.Instance.ServerStart();
        TerrainManager.Instance.ServerStart();
        if (null != Ocean.Instance)
            Ocean.Instance.ServerStart();

        // Created after TerrainManager and Ocean start and before VisibilitySystem's second start
        // step.
        proximitySystem = new UnitProximitySystem();
        unitGrid = new UnitGrid();

        VisibilitySystem.Instance.ServerStartAfterTerrainManager();

        LevelLimits.Instance.ServerStart();

        // Seeded before any scene unit is created, so every draw made during setup follows from
        // randomSeed.
        Kite.ServerRandom.SetSeed(randomSeed);
        MonoBehaviourSingleton<CommandQueue>.instance.ServerStart();

        MonoBehaviourSingleton<SkillSystem>.instance.InitDefaultSkills();

        serverFireManager = new ServerFireManager();
        serverFireManager.ServerStart();

        // Each store is looked up by name and created empty if the scene has none, so the loops
        // below always have a root to scan.
        unitStore = GameObject.Find("UnitStore");
        if (!unitStore)
        {
            unitStore = new GameObject("UnitStore");
        }

        buildingStore = GameObject.Find("BuildingStore");
        if (!buildingStore)
        {
            buildingStore = new GameObject("BuildingStore");
        }

        bridgeStore = GameObject.Find("BridgeStore");
        if (!bridgeStore)
        {
            bridgeStore = new GameObject("BridgeStore");
        }

        tempStore = GameObject.Find("TempStore");
        if (!tempStore)
        {
            tempStore = new GameObject("TempStore");
        }

        MonoBehaviourSingleton<CameraControl>.instance.ClientStart();

        MonoBehaviourSingleton<ClientFireManager>.instance.ClientStart();

        Profiler.BeginSample("GameLogic.Start - Init VoiceLibrary");

        VoiceLibrary.instance.PrepareVoiceLibrary();
        voiceSystem = GetComponent<VoiceSystem>();
        voiceSystem.ClientStart();

        Profiler.EndSample();

        MonoBehaviourSingleton<FlockManager>.instance.ClientStart();

        design = MonoBehaviourSingleton<Mission>.instance.gameObject;

        Profiler.BeginSample("GameLogic.Start - Add Units");

        // OnCreatePlayer fills the players list up to the given id. For the old skirmish test that
        // is every slot through Player4; otherwise only the slots through Player1.
        if (MissionHelper.IsOldSkirmishTest())
            OnCreatePlayer(PlayerId.Player4);
        else
            OnCreatePlayer(PlayerId.Player1);

        VehicleFeedback.vehicleLightsOn = false;

        // Counted before the scene-unit loops below create further players, so only the players
        // that exist at this point are included.
        foreach (var player in players)
        {
            if (player.control != Player.ControlType.Neutral)
                ++playerCount;
        }

        // FindObjectsOfTypeAll also returns loaded assets that are not in the scene. Every such
        // unit prototype gets its name key and server model here, except modding-only prototypes.
        foreach (var prototype in Resources.FindObjectsOfTypeAll<UnitPrototype>())
        {
            if (prototype.isUsedOnlyForModding)
            {
                continue;
            }

            prototype.prototypeName = prototype.name;
            // Prototype names must be unique, because Dictionary.Add throws on a repeat.
            unitPrototypesByName.Add(prototype.name, prototype);

            // The server model class is chosen from the type of the feedback component on the
            // prototype's skeleton. The branches are tested in order, so the first type that
            // matches wins.
            var feedback = prototype.unitSkeleton.GetComponent<UnitFeedbackBase>();

            if (feedback is AircraftFeedback)
            {
                prototype.serverModel = new AircraftServerModel();
            }
            else if (feedback is WatercraftFeedback)
            {
                prototype.serverModel = new WatercraftServerModel();
            }
            else if (feedback is BridgeFeedback)
            {
                prototype.serverModel = new BridgeServerModel();
            }
            else if (feedback is VehicleFeedback)
            {
                prototype.serverModel = new VehicleServerModel();
            }
            else if (feedback is BuildingFeedback)
            {
                prototype.serverModel = new BuildingServerModel();
            }
            else if (feedback is InfantryFeedback)
            {
                prototype.serverModel = new InfantryServerModel();
            }
            else if (feedback is ExplosiveFeedback)
            {
                if (Utils.HasFlag(prototype.auxType, AuxiliaryType.AquaticObject))
                {
                    prototype.serverModel = new AquaticObjectServerModel();
                }
                else
                {
                    prototype.serverModel = new MinimalServerModel();
                }
            }
            else if (feedback is DummyFeedback)
            {
                prototype.serverModel = new MinimalServerModel();
            }
            else if (feedback is ZeppelinFeedback)
            {
                prototype.serverModel = new MinimalServerModel();
            }

            prototype.serverModel.InitModel(prototype);
        }

        // A repeated weapon name is logged and the first prototype is kept.
        foreach (var prototype in Resources.FindObjectsOfTypeAll<WeaponPrototype>())
        {
            prototype.Init();
            if (weaponPrototypesByName.ContainsKey(prototype.name))
                Debug.LogErrorFormat("Weapon prototype already exists with name: {0}", prototype.name);
            else
                weaponPrototypesByName.Add(prototype.name, prototype);
        }

        List<Unit> allProtoUnits = new List<Unit>();

        // Pre-placed units each make sure their owner player exists, then get a server unit built
        // from their placed position and yaw. Buildings instead build a composite server unit from
        // their GameObject.
        foreach (var unit in unitStore.GetComponentsInChildren<Unit>(true))
        {
            OnCreatePlayer(unit.state.player);
            unit.serverUnit = CreateServerUnitInternal(unit.prototype, unit.name, unit.state, unit.transform.position, unit.transform.eulerAngles.y);

            allProtoUnits.Add(unit);
        }

        foreach (var building in buildingStore.GetComponentsInChildren<Unit>(true))
        {
            OnCreatePlayer(building.state.player);
            building.serverUnit = CreateCompositeServerUnitInternal(building.gameObject, building.prototype, building.name, building.state);

            allProtoUnits.Add(building);
        }

        foreach (var bridge in bridgeStore.GetComponentsInChildren<Unit>(true))
        {
            OnCreatePlayer(bridge.state.player);
            bridge.serverUnit = CreateServerUnitInternal(bridge.prototype, bridge.name, bridge.state, bridge.transform.position, bridge.transform.eulerAngles.y);

            allProtoUnits.Add(bridge);
        }

        // This second pass over bridges runs only after every bridge has its server unit.
        foreach (var bridge in bridgeStore.GetComponentsInChildren<Unit>(true))
        {
            if (bridge.serverUnit != null && bridge.serverUnit.serverModel != null)
            {
                bridge.serverUnit.serverModel.PostServerStartComposite(bridge.gameObject);
            }
        }

        // Decides initial activity. Infantry placed under another Unit is deactivated, and
        // zeppelins not operational in the current mode are disabled. Only units whose GameObject
        // is still active are then activated on both server and client, and the isActive check
        // keeps that from happening twice.
        foreach (var unit in allProtoUnits)
        {
            var hasParent = unit.gameObject.transform.parent && unit.gameObject.transform.parent.GetComponent<Unit>();

            if (hasParent && unit.gameObject.activeSelf && unit.serverUnit.IsInfantry())
            {
                unit.gameObject.SetActive(false);
            }

            if (unit.IsZeppelin() && !unit.IsOperationalInCurrentGameMode())
            {
                unit.gameObject.SetActive(false);
            }

            RegisterClientUnitInternal(unit);

            if (unit.gameObject.activeSelf && !unit.serverUnit.isActive)
            {
                OnServerUnitActivated(unit.serverUnit);
                OnClientUnitActivated(unit);
                unit.serverUnit.isActive = true;
            }
        }

        // Default modules are created for every unit before any placed child is attached as a
        // module below.
        foreach (var unit in allProtoUnits)
        {
            if(unit && unit.serverUnit != null && unit.serverUnit.moduleManager != null)
                unit.serverUnit.moduleManager.CreateDefaultModules();
        }

        // Children of a Unit are attached to their parent: infantry as crew, units flagged Module
        // or TargetableModule as modules, and everything else as cargo.
        foreach (var unit in allProtoUnits)
        {
            if (unit.gameObject.transform.parent)
            {
                Unit parent = unit.gameObject.transform.parent.GetComponent<Unit>();
                if (parent)
                {
                    if (unit.serverUnit.IsInfantry())
                    {
                        parent.serverUnit.crewManager.AddUnitAndSendNotification(unit.serverUnit);
                    }
                    else if (Utils.HasAnyFlag(unit.prototype.auxType, AuxiliaryType.Module | AuxiliaryType.TargetableModule))
                    {
                        parent.serverUnit.moduleManager.AddModule(unit.serverUnit);
                    }
                    else
                    {
                        parent.serverUnit.cargoManager.AddUnit(unit.serverUnit);
                    }
                }
            }
        }            

        Profiler.EndSample();

        Profiler.BeginSample("GameLogic.Start - Locations and Unit Groups");

        if (design)
        {
            // Each active location gets its own bit in a 64-bit mask: the first gets 1, the second
            // 2, the third 4 and so on, so the mask can tell at most 64 active locations apart.
            int activeLocationIndex = 0;
            foreach (var location in design.GetComponentsInChildren<Location>())
            {
                if (locations.ContainsKey(location.name))
                {
                    Debug.LogWarning("locations.ContainsKey " + location.name);
                    continue;
                }

                locations.Add(location.name, location);
                location.ServerStart();

                if (!location.activeLocation)
                    continue;

                // Debug.Break pauses the editor; the loop itself carries on.
                if (activeLocationIndex >= 64)
                {
                    Debug.LogError("Found too many active locations!");
                    Debug.Break();
                }

                location.locationMask = 1ul << activeLocationIndex;
                ++activeLocationIndex;
            }

            foreach (var s in design.GetComponentsInChildren<Spline>())
            {
                if (splines.ContainsKey(s.name))
                {
                    Debug.Log("Spline name duplicate: " + s.name);
                    continue;
                }

                // Ordinal comparison keeps the Cave_ prefix test independent of culture.
                if (s.name.StartsWith("Cave_", System.StringComparison.Ordinal))
                {
                    caves.Add(s);
                }
                else
                {
                    splines.Add(s.name, s.data);
                }

                s.ServerStart();
            }

            // Groups are registered in store order: units, then buildings, then bridges. A
            // repeated name keeps the first group, and only groups in the unit store must also be
            // enabled.
            groupUpdateOffsetCounter = 0;
            foreach (var ug in unitStore.GetComponentsInChildren<UnitGroup>())
            {
                if (!ug.enabled)
                {
                    Debug.Log("UnitGroup '" + ug.gameObject.name + "' is not enabled!");
                    continue;
                }
                if (unitGroups.ContainsKey(ug.name))
                {
                    Debug.Log("UnitGroup name duplicate: " + ug.name);
                    continue;
                }
                AddUnitGroup(ug.name, ug);
            }

            foreach (var ug in buildingStore.GetComponentsInChildren<UnitGroup>())
            {
                if (unitGroups.ContainsKey(ug.name))
                {
                    Debug.Log("UnitGroup name duplicate: " + ug.name);
                    continue;
                }
                AddUnitGroup(ug.name, ug);
            }

            foreach (var ug in bridgeStore.GetComponentsInChildren<UnitGroup>())
            {
                if (unitGroups.ContainsKey(ug.name))
                {
                    Debug.Log("UnitGroup name duplicate: " + ug.name);
                    continue;
                }
                AddUnitGroup(ug.name, ug);
            }

            // Groups start before the mission. Reinforcement groups start only after the mission
            // and any mission test have started.
            foreach (var ug in unitGroups.Values)
            {
                ug.ServerStart();
            }

            MonoBehaviourSingleton<Mission>.instance.ServerStart();

            if (autotestEnabled)
            {
                MonoBehaviourSingleton<MissionTest>.instance.ServerStart();
            }

            foreach (var ug in unitGroups.Values)
            {
                ug.ServerStartReinforcementGroup();
            }
        }

        Profiler.EndSample();

        foreach (var flock in skirmishAIs)
        {
            flock.ServerStart();
        }

        if (MetaGameSingleton<MetaGame>.instance.autoTestState == AutoTestState.SkirmishTest)
        {
            SkirmishAutoTestManager.OnMultiplayerGameStarted();
        }

        // A nextServerUpdateTime of 0 lies in the past for any timestamp, so the first Update runs
        // server frames at once, subject to the catch-up clamp.
        stopwatchFrequency = Stopwatch.Frequency;
        nextServerUpdateTime = 0;

        // For a new game this switches threaded update on. While a save is being loaded it is
        // skipped, and LoadGame makes the switch once the state is restored.
        if (!MetaGameSingleton<MetaGame>.instance.IsLoadingSaveGame)
            SwitchMultiThreadedUpdate();

        // Runs after all linking, for every pre-placed unit.
        foreach (var unit in allProtoUnits)
            unit.state.resources.SetInfantryMaxExtraEquipment();

        Utils.LogMemoryUsage("GameLogic.ServerStart_End");
    }

    /// <summary>
    /// Mission autotests run only when the MissionTest singleton exists and MetaGame is in the
    /// MissionTest state.
    /// </summary>
    void CheckAutoTestEnabled()
    {
        autotestEnabled = null != MonoBehaviourSingleton<MissionTest>.instance && (MetaGameSingleton<MetaGame>.instance.autoTestState == AutoTestState.MissionTest);
    }

    /// <summary>
    /// Aims the 3D camera for a level's briefing view: yaw and pitch in degrees, the aimed-at point
    /// as fractions (0 to 1) of the level limits on x and z, and the camera's offset along its view
    /// axis from that point (negative stands back).
    /// </summary>
    internal void SetBriefingCamera(float yaw, float pitch, float levelX, float levelZ, float viewOffset)
    {
        Camera cam = CameraControl.main3D;
        // Returns with nothing changed when there is no 3D main camera.
        if (cam == null)
            return;
        LevelLimits.LevelRect rect = LevelLimits.Instance.limitRect;
        // Fractions map linearly into the level rectangle: levelX 0.5 on a rectangle from -100 to
        // 300 gives x = 100.
        Kite.Vec2 target = new Kite.Vec2(Mathf.Lerp(rect.minX, rect.maxX, levelX), Mathf.Lerp(rect.minZ, rect.maxZ, levelZ));
        Quaternion rotation = Quaternion.Euler(pitch, yaw, 0f);
        cam.transform.rotation = rotation;
        // The camera is placed at the ground point under the target and then moved along its
        // rotated forward axis by viewOffset. A negative offset puts it in front of the point,
        // looking back at it.
        cam.transform.position = TerrainManager.AlignToGround(target) + rotation * new Vector3(0f, 0f, viewOffset);
    }

    /// <summary>
    /// Applies stored graphics options to the scene: render scale on the MainCamera, shadow type on
    /// the sun light, and the water shader on every Water object.
    /// </summary>
    void InitGraphicsSettings()
    {
        var cam = FindObjectOfType<MainCamera>();

        if (cam)
            cam.renderScale = GraphicsSettings.renderScale;

        if (Sunlight.Instance)
        {
            // A shadowDetail of 0 gives hard shadows and 1 to 3 give soft ones; any other value
            // leaves the light's setting unchanged.
            switch (GraphicsSettings.shadowDetail)
            {
                case 0:
                    Sunlight.Instance.light.shadows = LightShadows.Hard; break;
                case 1:
                case 2:
                case 3:
                    Sunlight.Instance.light.shadows = LightShadows.Soft; break;
            }
        }
        else
        {
            // Scenes without a Sunlight instance fall back to a GameObject named Directional
            // light.
            var go = GameObject.Find("Directional light");
            if (go)
            {
                var sun = go.GetComponent<Light>();

                if (sun)
                {
                    switch (GraphicsSettings.shadowDetail)
                    {
                        case 0:
                            sun.shadows = LightShadows.Hard; break;
                        case 1:
                        case 2:
                        case 3:
                            sun.shadows = LightShadows.Soft; break;
                    }
                }
                else
                {
                    Debug.LogError("No light component on the Directional light GameObject", go);
                }
            }
            else
            {
                Debug.LogError("No GameObject named Directional light found!");
            }
        }

        var ws = FindObjectsOfType<Water>();

        foreach (Water w in ws)
        {
            // A waterDetail above 0 selects the refracting shader; 0 or less selects the shader
            // without refractions.
            w.material.shader = GraphicsSettings.waterDetail > 0 ? TerrainManager.Instance.waterShader : TerrainManager.Instance.waterShaderNoRefractions;
        }
    }

    internal bool IsMultiThreadedUpdateEnabled()
    {
        return multiThreadedServerUpdateEnabled;
    }

    /// <summary>
    /// Toggles between running server frames inside Update and running them on a dedicated thread.
    /// When switching off, the thread is joined before this call returns, so Update never runs a
    /// server frame alongside it.
    /// </summary>
    internal void SwitchMultiThreadedUpdate()
    {
        if (multiThreadedServerUpdateEnabled)
        {
            multiThreadedServerUpdateEnabled = false;
            StopServerThread();
        }
        else
        {
            multiThreadedServerUpdateEnabled = true;
            StartServerThread();
        }
    }

    /// <summary>
    /// The server thread is stopped around the profiler mode change so that it is not inside a
    /// profiler section while sections are reset. The enabled flag is left as it was, so the thread
    /// restarts afterwards.
    /// </summary>
    internal void CycleProfileMode()
    {
        if (multiThreadedServerUpdateEnabled)
        {
            StopServerThread();
        }

        Profiler.CycleProfileMode();
        ProfilerUI.instance.Reset();
        ProfilerUI.instance.enabled = Profiler.Enabled;

        if (multiThreadedServerUpdateEnabled)
        {
            StartServerThread();
        }
    }

    /// <summary>
    /// Main-thread frame. It runs ServerStart once after startGameDelay frames. It then runs any
    /// due server frames when threading is off, advances the client through every server frame
    /// published since the last call, and ends with ClientUpdate.
    /// </summary>
    void Update()
    {
        if (!initialized && (null != MetaGameSingleton<MetaGame>.instance) && !MetaGameSingleton<MetaGame>.instance.isServerStartDisabled)
        {
            if (startGameDelay > 0)
            {
                --startGameDelay;
                return;
            }

            initialized = true;
            ServerStart();
            initializedSucceeded = true;
        }

        if (!initializedSucceeded)
            return;

        long stopwatchTimestamp = Stopwatch.GetTimestamp();
        // Server interval in Stopwatch ticks. At 10,000,000 ticks per second, 20 frames per second
        // and speed 1 this is 500,000 ticks, or 50 milliseconds.
        long updateFrequency = stopwatchFrequency / serverFPS / gameSpeed;

        if (!multiThreadedServerUpdateEnabled)
        {
            // At most a tenth of a second of backlog is kept. At speed 1 that allows at most two
            // catch-up frames in one Update, and at speed 2 four.
            if (nextServerUpdateTime <= stopwatchTimestamp - stopwatchFrequency / 10)
            {
                // Not multi-threaded: Avoid runaway catch-up lag when frame rate is too low for updateFrequency.
                nextServerUpdateTime = stopwatchTimestamp - stopwatchFrequency / 10;
            }

            // A false result means no frame was simulated (paused, packets missing or finished).
            // The due time then moves to now, which ends the loop without publishing. A true
            // result publishes the frame and schedules the next one an interval later.
            while (stopwatchTimestamp > nextServerUpdateTime)
            {
                bool stop = ServerUpdate();
                Profiler.FrameEnd(Profiler.Frame.Server);

                if (stop)
                {
                    PostServerUpdate();
                    nextServerUpdateTime += updateFrequency;
                }
                else
                {
                    nextServerUpdateTime = stopwatchTimestamp;
                }
            }
        }

        // Steps the read slot forward one at a time under the lock until it reaches serverWritten.
        // Each published server frame therefore has its states applied and its events dispatched
        // exactly once and in order, even when the server is two frames ahead.
        while (true)
        {
            lock (clientServerUpdateLock)
            {
                var nzt = nextServerUpdateTime;
                // Example: with the next frame due in 20 ms of a 50 ms interval this is 0.4; once
                // the due time has passed it is 0.
                clientInterpolation = nzt > stopwatchTimestamp ? (nzt - stopwatchTimestamp) / (float)updateFrequency : 0;

                if (clientReadFrom != serverWritten)
                {
                    // Unit state slots rotate through three entries while transform slots rotate
                    // through four, hence % 3 here and & 3 on the next line.
                    clientReadFrom = (clientReadFrom + 1) % 3;
                    Kite.ServerTransform.clientReadFrom = (Kite.ServerTransform.clientReadFrom + 1) & 3;
                }
                else
                {
                    break;
                }
            }

            // Runs outside the lock. In threaded mode ServerUpdate waits while its write slot
            // equals clientReadFrom, so the slot read here is not being written.
            profileSwapUnitStateBuffers.Begin();
            foreach (var unit in clientUnitByIndex)
            {
                var proto = unit.Value;
                proto.state = proto.serverUnit.serverUnitStates[clientReadFrom];
            }
            profileSwapUnitStateBuffers.End();

            profileDispatchEvents.Begin();
            var stateEvents = serverStates[clientReadFrom].events;
            foreach (var ev in stateEvents)
                ev.Dispatch();
            // Cleared so the slot can collect the events of a later server frame.
            stateEvents.Clear();
            profileDispatchEvents.End();
        }

        ClientUpdate();
        Profiler.FrameEnd(Profiler.Frame.Client);
    }

    /// <summary>
    /// Client half of a frame. The projectile list is pruned first, so the loops below see only
    /// live projectiles.
    /// </summary>
    void ClientUpdate()
    {
        profileClientUpdate.Begin();

        clientProjectiles.RemoveAll(item => item == null || item.isDestroyed);           

        // While paused, only the paused feedback paths, decals, track marks and weather run; the
        // other client systems are skipped.
        if (MetaGameSingleton<MetaGame>.instance.isPaused)
        {
            for (int n = 0, e = activeClientUnits.Count; n < e; n++)
            {
                profileUnitFeedbackClientUpdateWhenPaused.Begin();
                activeClientUnits[n].feedback.ClientUpdateWhenPaused();
                profileUnitFeedbackClientUpdateWhenPaused.End();
            }

            profileDecalManagerClientUpdate.Begin();
            DecalManager.Instance.ClientUpdateWhenPaused();
            profileDecalManagerClientUpdate.End();

            profileTrackMarkManagerClientUpdate.Begin();
            MonoBehaviourSingleton<TrackMarkManager>.instance.ClientUpdateWhenPaused();
            profileTrackMarkManagerClientUpdate.End();

            profileWeatherControlClientUpdate.Begin();
            WeatherControl.Instance.ClientUpdate();
            profileWeatherControlClientUpdate.End();

            profileClientUpdate.End();
            return;
        }            

        profileClientUpdateProjectiles.Begin();
        for (int n = 0, e = clientProjectiles.Count; n < e; n++)
        {
            clientProjectiles[n].ClientUpdate();
        }
        profileClientUpdateProjectiles.End();

        profileClientUpdateUnits.Begin();
        for (int n = 0, e = activeClientUnits.Count; n < e; n++)
        {
            profileUnitClientUpdate.Begin();
            activeClientUnits[n].ClientUpdate();
            profileUnitClientUpdate.End();
        }            
        profileClientUpdateUnits.End();

        profileDecalManagerClientUpdate.Begin();
        DecalManager.Instance.ClientUpdate();
        profileDecalManagerClientUpdate.End();

        profileTrackMarkManagerClientUpdate.Begin();
        MonoBehaviourSingleton<TrackMarkManager>.instance.ClientUpdate();
        profileTrackMarkManagerClientUpdate.End();

        profileTerrainManagerClientUpdate.Begin();
        TerrainManager.Instance.ClientUpdate();
        profileTerrainManagerClientUpdate.End();

        profileVisibilitySystemClientUpdate.Begin();
        VisibilitySystem.Instance.ClientUpdate();
        profileVisibilitySystemClientUpdate.End();

        profileEffectSystemClientUpdate.Begin();
        MonoBehaviourSingleton<EffectSystem>.instance.ClientUpdate();
        profileEffectSystemClientUpdate.End();

        profileWeatherControlClientUpdate.Begin();
        WeatherControl.Instance.ClientUpdate();
        profileWeatherControlClientUpdate.End();

        profileFireManagerClientUpdate.Begin();
        MonoBehaviourSingleton<ClientFireManager>.instance.ClientUpdate();
        profileFireManagerClientUpdate.End();

        profileFlockManagerClientUpdate.Begin();
        MonoBehaviourSingleton<FlockManager>.instance.ClientUpdate();
        profileFlockManagerClientUpdate.End();

        UpdateCollisionFeedbacks();

        profileVoiceSystemClientUpdate.Begin();
        voiceSystem.ClientUpdate();
        profileVoiceSystemClientUpdate.End();

        profileSoundContainerClientUpdate.Begin();
        SoundContainer.ClientUpdate();
        profileSoundContainerClientUpdate.End();

        profileSoundPoolClientUpdate.Begin();
        MonoBehaviourSingleton<SoundPool>.instance.ClientUpdate();
        profileSoundPoolClientUpdate.End();

        // _ServerTime follows simulated frames, while _ClientTime follows real frame time.
        Shader.SetGlobalFloat("_ServerTime", frameCount * serverFrameTime);
        Shader.SetGlobalFloat("_ClientTime", Time.time);

        debugDraw.ClientUpdate();

        profileClientUpdate.End();
    }

    /// <summary>
    /// Events raised outside a server frame dispatch at once; serverWriteTo is -1 before the first
    /// frame and after each PostServerUpdate. Events raised during a frame are stored with that
    /// frame's slot and dispatched when Update reaches it.
    /// </summary>
    internal void AddEvent(ServerEvent ev)
    {
        if (serverWriteTo < 0)
        {
            ev.Dispatch();
        }
        else
        {
            serverStates[serverWriteTo].events.Add(ev);
        }
    }

    /// <summary>
    /// Creates a server unit at runtime, in this order: a fresh state, the owning player made
    /// known, default ammo and server activation. It then raises an OnCreateUnitEvent, creates the
    /// default crew and notifies the skill system.
    /// </summary>
    internal ServerUnit CreateUnit(UnitPrototype proto, Vector3 pos, Quaternion rot, PlayerId player)
    {
        ServerUnit unit = CreateServerUnitInternal(proto, proto.prototypeName, new UnitState(), pos, rot.eulerAngles.y);
        
        AuthenticatePlayer(player);
        unit.state.player = player;
        unit.state.resources.SetDefaultAmmo();
        OnServerUnitActivated(unit);
        unit.isActive = true;

        unit.AddEvent(new OnCreateUnitEvent());
        unit.CreateDefaultCrew();

        MonoBehaviourSingleton<SkillSystem>.instance.UnitCreated(unit);

        return unit;
    }

    /// <summary>
    /// Builds the client object for an existing server unit from its prototype skeleton, parented
    /// to the store for its kind. An inactive unit has its GameObject disabled before registration
    /// and is kept out of the active client lists.
    /// </summary>
    internal void OnUnitCreate(ServerUnit serverUnit, bool active)
    {
        var proto = serverUnit.prototype;
        var go = Object.Instantiate(proto.unitSkeleton, serverUnit.ServerPosition, serverUnit.ServerRotation);

        if (proto.IsBuilding())
        {
            go.transform.parent = buildingStore.transform;
        }
        else if (proto.IsBridgeOrObstacle())
        {
            go.transform.parent = bridgeStore.transform;
        }
        else
        {
            go.transform.parent = unitStore.transform;
        }

        go.name = serverUnit.name;

        var unit = go.GetComponent<Unit>();
        unit.prototype = proto;
        unit.serverUnit = serverUnit;
        // Reads from the slot the client is currently on, matching what Update assigns to every
        // other client unit.
        unit.state = serverUnit.serverUnitStates[clientReadFrom];

        if (!active)
        {
            go.SetActive(false);
        }

        RegisterClientUnitInternal(unit);

        if (active)
        {
            OnClientUnitActivated(unit);
        }
    }

    /// <summary>
    /// CRC over every active unit that is not functionally dead, every live projectile and the
    /// random generator state, taken in list order. It runs at the start of each server frame,
    /// before any update changes the state.
    /// </summary>
    void CalculateChecksum()
    {
        crcCalculator.Reset();
        for (int n = 0; n < activeServerUnits.Count; n++)
        {
            if (activeServerUnits[n].IsFunctionallyDead())
                continue;

            activeServerUnits[n].AddToChecksum(crcCalculator);
        }
        for (int n = 0; n < serverProjectiles.Count; n++)
        {
            if (serverProjectiles[n].isDead)
                continue;

            serverProjectiles[n].AddToChecksum(crcCalculator);
        }
        Kite.ServerRandom.AddToChecksum(crcCalculator);
        currentCheckSum = (uint)crcCalculator.Crc;
    }

    internal void ConsistencyLog(ServerUnit unit, string text)
    {

    }

    internal uint GetCurrentCheckSum()
    {
        return currentCheckSum;
    }

    /// <summary>
    /// Threading state shared by Update and ServerThread. The flags are volatile because each
    /// thread reads what the other writes; slot indices and nextServerUpdateTime are exchanged
    /// under clientServerUpdateLock.
    /// </summary>
    volatile bool multiThreadedServerUpdateEnabled = false;
    volatile bool serverUpdateShutdownThreadFlag = false;
    readonly object clientServerUpdateLock = new object();
    /// <summary>
    /// Slot the server is filling during a frame, or -1 when no frame is open. PostServerUpdate
    /// copies it into serverWritten and resets it.
    /// </summary>
    int serverWriteTo = -1;
    int clientReadFrom = 0;
    int serverWritten = 0;
    /// <summary>
    /// One event list per state slot, indexed the same way as each unit's serverUnitStates.
    /// </summary>
    readonly ServerState[] serverStates = new[] { new ServerState(), new ServerState(), new ServerState() };
    Thread serverThread;

    class ServerState
    {
        internal readonly List<ServerEvent> events = new List<ServerEvent>();
    }

    /// <summary>
    /// Server thread loop. It simulates one frame, sleeps until that frame is due, then publishes
    /// it under the lock. An exception is logged and treated as a finished frame, so the slot is
    /// still published and the loop keeps running.
    /// </summary>
    void ServerThread()
    {
        while (true)
        {
            if (serverUpdateShutdownThreadFlag)
                break;

            bool stop;
            try
            {
                stop = ServerUpdate();
                Profiler.FrameEnd(Profiler.Frame.Server);
            }
            catch (Exception e)
            {
                Debug.LogError("ServerUpdateThread " + e);
                stop = true;
            }

            long stopwatchTimestamp = Stopwatch.GetTimestamp();
            long updateFrequency = stopwatchFrequency / serverFPS / gameSpeed;

            // The sleep converts ticks to milliseconds: 300,000 ticks at 10,000,000 per second is
            // 30 ms. When the thread is already late, the next deadline is set a full interval
            // from now instead of catching up.
            if (stop && stopwatchTimestamp < nextServerUpdateTime)
            {
                Thread.Sleep((int)((nextServerUpdateTime - stopwatchTimestamp) * 1000 / stopwatchFrequency));
                lock (clientServerUpdateLock)
                {
                    nextServerUpdateTime += updateFrequency;
                    PostServerUpdate();
                }
            }
            else
            {
                // When no frame ran, only the deadline moves and nothing is published.
                lock (clientServerUpdateLock)
                {
                    nextServerUpdateTime = stopwatchTimestamp + updateFrequency;
                    if (stop)
                    {
                        PostServerUpdate();
                    }
                }
            }
        }
    }

    void StartServerThread()
    {
        // A new thread is created on every start; StopServerThread nulls the reference.
        serverThread = new Thread(ServerThread);
        serverThread.Name = "Server Thread";
        serverThread.Start();
    }

    /// <summary>
    /// Sets the flag, waits for the loop to exit, then clears the flag so that a later
    /// StartServerThread loop does not exit at once.
    /// </summary>
    void StopServerThread()
    {
        if (serverThread != null)
        {
            serverUpdateShutdownThreadFlag = true;
            serverThread.Join();
            serverThread = null;
            serverUpdateShutdownThreadFlag = false;
        }
    }

    /// <summary>
    /// Used on quit and destroy. The runtime cannot abort a thread, so the flag (left set) stops it
    /// and it is waited on.
    /// </summary>
    void AbortServerThread()
    {
        if (serverThread != null)
        {
            serverUpdateShutdownThreadFlag = true;
            serverThread.Join();
        }
    }

    /// <summary>
    /// Stops the server thread first, so no server frame runs while effects and UI shut down.
    /// </summary>
    internal void LevelExit()
    {
        StopServerThread();

        MonoBehaviourSingleton<EffectSystem>.instance.Shutdown();
        MonoBehaviourSingleton<ObjectiveUI>.instance.LevelExit();
        MetaGameSingleton<InGameUI>.instance.LevelExit();

        players.ForEach(p => p.SkirmishAI = null);
    }

    void OnApplicationQuit()
    {
        // Reports the end first, then stops the thread before effects shut down.
        Multiplayer.instance.ReportMultiplayerEnd(AnalyticsMultiplayerFinished.ApplicationQuit);

        AbortServerThread();
        MonoBehaviourSingleton<EffectSystem>.instance.Shutdown();
    }

    public new void OnDestroy()
    {
        // Waits for the server thread before the singleton's own teardown.
        AbortServerThread();
        base.OnDestroy();
    }

    /// <summary>
    /// True in multiplayer, in the Addon4 and Addon2 campaign packs, and in bonus missions.
    /// </summary>
    internal static bool IsAlternativeProjectileSystemEnabled()
    {
        return Multiplayer.instance.IsMultiplayerGame
            || MetaGameSingleton<MetaGame>.instance.campaignPack == CampaignPack.Addon4
            || MetaGameSingleton<MetaGame>.instance.campaignPack == CampaignPack.Addon2
            || GameParams.IsBonusMission(MetaGameSingleton<MetaGame>.instance.currentMission);
    }

    internal static bool IsAlternativeProjectileSystemForGrenadeEnabled()
    {
        return MetaGameSingleton<MetaGame>.instance.campaignPack == CampaignPack.Addon4;
    }

    /// <summary>
    /// One server frame. It returns false without simulating when quitting, paused, finished with
    /// the countdown over, or missing command packets. True means a full frame was written into
    /// slot serverWriteTo and must then be published by PostServerUpdate.
    /// </summary>
    bool ServerUpdate()
    {
        if (MetaGame.isQuittingToTitle || MetaGameSingleton<MetaGame>.instance.isPaused || (isGameFinished && !isCountingDown))
            return false;

        if (!MonoBehaviourSingleton<CommandQueue>.instance.IsEveryPacketReceived())
            return false;

        if (!canStartCountDownProcess)
            canStartCountDownProcess = true;

        profileServerUpdate.Begin();

        // Writes into the slot after the last published one; after slot 2 comes slot 0.
        serverWriteTo = (serverWritten + 1) % 3;

        if (multiThreadedServerUpdateEnabled)
        {
            // Threaded mode only: waits in 5 ms steps until the write slot differs from the
            // client's read slot. Example: with slot 2 published and the client still reading slot
            // 0, the write slot is 0, so the server waits. This limits the server to two frames
            // ahead of the client.
            while (true)
            {
                if (serverUpdateShutdownThreadFlag)
                    return false;

                lock (clientServerUpdateLock)
                {
                    if (serverWriteTo != clientReadFrom)
                        break;
                }
                Thread.Sleep(5);
            }
        }

        // Remember server state to track changes later
        var unitsEnumerator = unitsByIndex.GetEnumerator();

        while (unitsEnumerator.MoveNext())
        {
            var unit = unitsEnumerator.Current.Value;

            // Each unit copies its last state into the new slot and then edits that copy, leaving
            // the slot the client reads untouched.
            unit.state.CopyTo(unit.serverUnitStates[serverWriteTo]);
            unit.state = unit.serverUnitStates[serverWriteTo];
        }

        debugDraw.StartServerFrame();
        profileCalculateChecksum.Begin();
        CalculateChecksum();
        profileCalculateChecksum.End();

        profileProximitySystemServerUpdate.Begin();
        proximitySystem.ServerUpdate();
        profileProximitySystemServerUpdate.End();

        // Personnel counts are refreshed before the players update, so player updates in this
        // frame see counts from its start.
        UpdatePlayerUnitCounts();

        for (int n = 0; n < players.Count; n++)
        {
            players[n].ServerUpdate();
        }

        foreach (var flock in skirmishAIs)
        {
            flock.ServerUpdate();
        }

        ServerUpdateGroupMovements();
        MonoBehaviourSingleton<CommandQueue>.instance.ServerUpdate();

        profileMissionServerUpdate.Begin();
        MonoBehaviourSingleton<Mission>.instance.ServerUpdate();
        // Units destroyed during the mission update are pruned here, before locations, groups and
        // units update.
        activeServerUnits.RemoveAll(item => item.isDestroyed);
        hugeUnits.RemoveAll(item => item.isDestroyed);
        airborneUnits.RemoveAll(item => item.isDestroyed);
        profileMissionServerUpdate.End();

        if (autotestEnabled)
        {
            MonoBehaviourSingleton<MissionTest>.instance.ServerUpdate();
        }

        profileLocationServerUpdate.Begin();
        foreach (var location in locations.Values)
        {
            location.ServerUpdate();
        }
        profileLocationServerUpdate.End();

        foreach (var ug in unitGroups.Values)
        {
            if (ug)
            {
                ug.ServerUpdate();
            }
        }

        // Only the groups in this frame's slot run their AI. With 40 slots, each group's AI runs
        // once every 40 frames, which is two simulated seconds.
        if (groupUpdateSlotsInitialized)
        {
            var currentSlot = unitGroupUpdateSlots[frameCount % unitGroupUpdateSlotCount];

            foreach (var ug in currentSlot)
            {
                ug.ServerUpdateAI();
            }
        }

        foreach (var bg in buildingGroups)
        {
            bg.ServerUpdate();
        }

        for (int n = 0, count = serverProjectiles.Count; n < count; n++)
        {
            serverProjectiles[n].ServerUpdate();
        }

        serverProjectiles.RemoveAll(item => item.isDead);

        serverFireManager.ServerUpdate();

        // Only master updaters get ServerUpdate. Count is read on every pass, so units activated
        // during the loop are updated this frame too.
        for (int n = 0; n < activeServerUnits.Count; n++)
        {
            ServerUnit sup = activeServerUnits[n];

            if (sup.isDestroyed || !sup.IsMasterUpdater())
                continue;

            profileUnitServerUpdate.Begin();
            sup.ServerUpdate();
            profileUnitServerUpdate.End();
        }

        // Naval levels step the 2D physics world after the unit updates, then give the same units
        // a post-physics pass.
        if (TerrainManager.Instance.isNavalLevel)
        {
            physicsWorld.UpdateOneFrame(serverFrameTime, MonoBehaviourSingleton<GameLogic>.instance.frameCount);
            for (int n = 0; n < activeServerUnits.Count; n++)
            {
                ServerUnit sup = activeServerUnits[n];

                if (sup.isDestroyed || !sup.IsMasterUpdater())
                    continue;

                profileUnitServerUpdate.Begin();
                sup.PostPhysicsUpdate();
                profileUnitServerUpdate.End();
            }
        }

        activeServerUnits.RemoveAll(item => item.isDestroyed);
        hugeUnits.RemoveAll(item => item.isDestroyed);
        airborneUnits.RemoveAll(item => item.isDestroyed);

        // Uses the same AI slot as before the unit updates, because frameCount only advances at
        // the end of the frame.
        if (groupUpdateSlotsInitialized)
        {
            var currentSlot = unitGroupUpdateSlots[frameCount % unitGroupUpdateSlotCount];

            foreach (var ug in currentSlot)
            {
                ug.PostServerUpdateAI();
            }
        }

        foreach (var bg in buildingGroups)
        {
            bg.PostServerUpdate();
        }

        MonoBehaviourSingleton<Mission>.instance.ProcessCommands();

        TerrainManager.Instance.ServerUpdate();

        WeatherControl.Instance.ServerUpdate();

        profileVisibilitySystemServerUpdate.Begin();
        VisibilitySystem.Instance.ServerUpdate();
        profileVisibilitySystemServerUpdate.End();

        ServerUpdateReinforcements();

        ServerUpdateAirSupportCountdowns();
        
        debugDraw.EndServerFrame();

        // Incremented last, so every step in this frame saw the same frameCount.
        frameCount++;

        profileServerUpdate.End();

        return true;
    }

    /// <summary>
    /// Publishes the finished frame. The client may now read up to serverWritten, new events go
    /// back to immediate dispatch, and the four-slot transform ring moves on.
    /// </summary>
    void PostServerUpdate()
    {
        serverWritten = serverWriteTo;
        serverWriteTo = -1;
        Kite.ServerTransform.serverWriteTo = (Kite.ServerTransform.serverWriteTo + 1) & 3;
    }

    internal bool IsAlly(PlayerId player, PlayerId otherPlayer)
    {
        // IsAlly, IsComputer and IsHuman index players directly by PlayerId, so the player must
        // already exist. GetPlayer instead returns null for an id past the end of the list.
        return players[(int)player].team == players[(int)otherPlayer].team;
    }

    internal bool IsComputer(PlayerId player)
    {
        return !(players[(int)player].control == Player.ControlType.Human);
    }

    internal bool IsHuman(PlayerId player)
    {
        return players[(int)player].control == Player.ControlType.Human;
    }

    internal Player GetPlayer(PlayerId player)
    {
        int index = (int)player;

        if (index < players.Count)
            return players[index];

        return null;
    }

    internal Player GetLocalPlayer()
    {
        return GetPlayer(localPlayer);
    }

    internal TeamId GetLocalPlayerTeam()
    {
        return GetLocalPlayer().team;
    }

    internal TeamId GetPlayerTeam(PlayerId player)
    {
        Player teamPlayer = GetPlayer(player);

        if (teamPlayer)
        {
            return teamPlayer.team;
        }
        // An unknown player reports Team1.
        return TeamId.Team1;
    }

    internal List<Player> GetPlayersOfTeam(TeamId teamId)
    {
        return players.Where(p => p.team == teamId).ToList();
    }

    internal SkirmishAI GetSkirmishAIOfTeam(TeamId teamId)
    {
        var ais = GetPlayersOfTeam(teamId).Where(p => p.SkirmishAI != null);
        // Uses the first player of the team, in players order, that has an AI.
        return ais.Count() == 0 ? null : ais.First().SkirmishAI;
    }

    internal static bool CanControl(ServerUnit unit, PlayerId player)
    {
        return unit.state.player == player;
    }

    /// <summary>
    /// Logs an error and returns null for an unknown name.
    /// </summary>
    internal Location GetLocation(string locationName)
    {
        if (locations.ContainsKey(locationName))
            return locations[locationName];

        Debug.LogError("Invalid location name: " + locationName);
        return null;
    }

    internal SplineData GetPath(string pathName)
    {
        if (splines.ContainsKey(pathName))
            return splines[pathName];

        Debug.LogError("Invalid path: " + pathName);
        return null;
    }

    /// <summary>
    /// Creates and indexes a server unit. The given state goes into the slot the server is writing,
    /// or into slot 0 outside a frame (serverWriteTo -1 or 0). The other two slots get fresh states
    /// for later copies.
    /// </summary>
    ServerUnit PrepareServerUnitInternal(UnitPrototype prototype, string name, UnitState state)
    {
        ServerUnit serverUnit = new ServerUnit
        {
            prototype = prototype,
            name = name,
            state = state
        };
        serverUnit.serverUnitStates[0] = (serverWriteTo < 1) ? serverUnit.state : new UnitState();
        serverUnit.serverUnitStates[1] = (serverWriteTo == 1) ? serverUnit.state : new UnitState();
        serverUnit.serverUnitStates[2] = (serverWriteTo == 2) ? serverUnit.state : new UnitState();
        serverUnit.unitIdx = nextUnitIdx++;
        unitsByIndex[serverUnit.unitIdx] = serverUnit;

        return serverUnit;
    }

    ServerUnit CreateServerUnitInternal(UnitPrototype prototype, string name, UnitState state, Vector3 position, float yaw)
    {
        ServerUnit serverUnit = PrepareServerUnitInternal(prototype, name, state);
        serverUnit.ServerStart(position, yaw);

        return serverUnit;
    }

    ServerUnit CreateCompositeServerUnitInternal(GameObject host, UnitPrototype prototype, string name, UnitState state)
    {
        ServerUnit serverUnit = PrepareServerUnitInternal(prototype, name, state);
        serverUnit.ServerStartComposite(host);

        return serverUnit;
    }

    /// <summary>
    /// Links the client and server units both ways and indexes the client by unitIdx before
    /// ClientStart runs, so all three links are in place by then.
    /// </summary>
    void RegisterClientUnitInternal(Unit unit)
    {
        unit.serverUnit.clientUnit = unit;
        clientUnitByIndex[unit.serverUnit.unitIdx] = unit;
        unit.ClientStart();
    }

    internal void OnServerUnitActivated(ServerUnit unit)
    {
        activeServerUnits.Add(unit);
        // hugeUnits takes precedence: a unit with both radii positive joins only hugeUnits.
        if (unit.prototype != null)
        {
            if (unit.prototype.hugeUnitRadius > 0)
                hugeUnits.Add(unit);
            else if (unit.prototype.airborneDetectionRadius > 0)
                airborneUnits.Add(unit);
        }
    }

    internal void OnServerUnitDeactivated(ServerUnit unit)
    {
        activeServerUnits.Remove(unit);
        hugeUnits.Remove(unit);
        airborneUnits.Remove(unit);
    }

    internal void OnClientUnitActivated(Unit unit)
    {
        activeClientUnits.Add(unit);

        // The isControllable check keeps the same unit from being added twice.
        if (!unit.isControllable)
        {
            controllableClientUnits.Add(unit);
            unit.isControllable = true;
        }
    }

    internal void OnClientUnitDeactivated(Unit unit)
    {
        activeClientUnits.Remove(unit);

        // A unit inside a controllable building stays controllable; any other deactivated unit
        // loses its controllable status.
        if (!unit.HasOwner() || !unit.ownerUnit.IsBuilding() || !unit.ownerUnit.isControllable)
        {
            controllableClientUnits.Remove(unit);
            unit.isControllable = false;
        }
    }

    /// <summary>
    /// Before the first frame, players are created at once. Later, a missing player is created
    /// through an event, which dispatches at once outside a frame or when the client reaches the
    /// current frame.
    /// </summary>
    internal void AuthenticatePlayer(PlayerId player)
    {
        if (frameCount == 0)
            OnCreatePlayer(player);
        else if ((int)player >= players.Count)
            AddEvent(new OnCreatePlayerEvent(player));
    }

    /// <summary>
    /// Adds a Player component for every missing index up to and including the given id. Each new
    /// player other than Player1 joins Team2 under computer control, while Player1 keeps the
    /// component's defaults.
    /// </summary>
    internal void OnCreatePlayer(PlayerId player)
    {
        for (int i = players.Count; i <= (int)player; ++i)
        {
            var p = gameObject.AddComponent<Player>();
            p.ident = (PlayerId)i;

            if(i != (int)PlayerId.Player1)
            {
                p.team = TeamId.Team2;
                p.control = Player.ControlType.Computer;
            }
            players.Add(p);
        }
    }

    internal MovementGroup AddGroupMovement(MovementGroup group)
    {
        movementGroups.Add(group);
        return group;
    }

    internal void ServerUpdateGroupMovements()
    {
        groupCommandQueue.ServerUpdate();
        // Iterates backwards so that RemoveAt on a finished group does not skip the next one.
        for (int i = movementGroups.Count - 1; i >= 0; i--)
        {
            if (movementGroups[i].ServerUpdate())
                movementGroups.RemoveAt(i);
        }
    }

    /// <summary>
    /// Reuses the team's existing normal AI, merging in the new groups, or else creates one. The AI
    /// of the local player's team is also exposed as PlayerSkirmishAI.
    /// </summary>
    internal SkirmishAI GetCreateNormalSkirmishAI(TeamId team, List<UnitGroup> unitGroups)
    {
        var normalAI = GetNormalSkirmishAI(team);
        if (normalAI != null)
        {
            normalAI.AddUnitGroups(unitGroups);
            return normalAI;
        }

        SkirmishAI ai = new NormalSkirmishAI(team, unitGroups);
        skirmishAIs.Add(ai);

        if (ai.Team == GetLocalPlayer().team)
            PlayerSkirmishAI = ai;

        return ai;
    }

    internal NormalSkirmishAI GetNormalSkirmishAI(TeamId team)
    {
        return GetSkirmishAIOfType(team, GameType.Normal) as NormalSkirmishAI;
    }

    /// <summary>
    /// Same reuse-or-create rule as GetCreateNormalSkirmishAI, for the classic game type.
    /// </summary>
    internal SkirmishAI GetCreateClassicSkirmishAI(TeamId team, List<UnitGroup> unitGroups)
    {
        var classicAI = GetClassicSkirmishAI(team);
        if (classicAI != null)
        {
            classicAI.AddUnitGroups(unitGroups);
            return classicAI;
        }

        SkirmishAI ai = new ClassicSkirmishAI(team, unitGroups);
        skirmishAIs.Add(ai);

        if (ai.Team == GetLocalPlayer().team)
            PlayerSkirmishAI = ai;

        return ai;
    }

    internal ClassicSkirmishAI GetClassicSkirmishAI(TeamId team)
    {
        return GetSkirmishAIOfType(team, GameType.Classic) as ClassicSkirmishAI;
    }

    internal SkirmishAI GetSkirmishAIOfType(TeamId team, GameType type)
    {
        return skirmishAIs.Find(s => s.Team == team && s.GameType == type);
    }

    /// <summary>
    /// Collects hits against ordinary units, huge units and terrain obstacles into one array. The
    /// hits are not sorted along the segment, and a unit in skipTheseUnits is never reported.
    /// </summary>
    internal IntersectHit[] IntersectTargets(Vector3 p1, Vector3 p2, ServerUnit[] skipTheseUnits = null, ServerUnit.HitFlags flags = ServerUnit.HitFlags.Default)
    {
        List<IntersectHit> targets = new List<IntersectHit>();
        IntersectUnits(p1, p2, targets, skipTheseUnits, flags);
        IntersectHugeUnits(p1, p2, targets, skipTheseUnits);
        TerrainManager.Instance.IntersectObstacles(p1, p2, TerrainManager.IntersectOptions.Impact, targets, skipTheseUnits);
        return targets.ToArray();       
    }

    void IntersectUnits(Vector3 p1, Vector3 p2, List<IntersectHit> hits, ServerUnit[] skipTheseUnits, ServerUnit.HitFlags flags)
    {
        // Grid query around the segment's midpoint, with a radius of half its length plus
        // MaxColliderRadius. From (0,0,0) to (10,0,0) that is a radius of 5 + 4 = 9 around
        // (5,0,0).
        var sweep = Vector3.Lerp(p1, p2, 0.5f);
        var length = 0.5f * (p2 - p1).magnitude + MaxColliderRadius;
        var candidates = GameLogic.instance.unitGrid.GetAllUnitsAround(sweep, length);
        foreach (var c in candidates)
        {
            if (c.IgnoreHits(flags) || skipTheseUnits != null && Array.IndexOf(skipTheseUnits, c) >= 0)
                continue;

            Vector3 hitPos;
            if (c.serverModel.IntersectLine(p1, p2, out hitPos))
            {
                hits.Add(new IntersectHit
                {
                    hitPoint = hitPos,
                    hitUnit = c,
                });
            }
        }
    }

    void IntersectHugeUnits(Vector3 p1, Vector3 p2, List<IntersectHit> hits, ServerUnit[] skipTheseUnits = null)
    {
        var segment = new Kite.Segment(p1, p2);

        for (int n = 0, count = hugeUnits.Count; n < count; n++)
        {
            ServerUnit unit = hugeUnits[n];

            if (unit.IgnoreHits(ServerUnit.HitFlags.Default) || skipTheseUnits != null && Array.IndexOf(skipTheseUnits, unit) >= 0)
                continue;

            // Huge units are scanned from their own list. This distance test against
            // hugeUnitRadius rules most of them out before the exact line test.
            if (Mathf.Abs(segment.PointLineDistance(unit.ServerPosition)) > unit.prototype.hugeUnitRadius)
                continue;

            Vector3 hitPosition;
            if (unit.serverModel.IntersectLine(p1, p2, out hitPosition))
            {
                hits.Add(new IntersectHit
                {
                    hitPoint = hitPosition,
                    hitUnit = unit
                });
            }
        }
    }

    /// <summary>
    /// Used only when loading. A saved weapon name missing from weaponPrototypesByName is looked up
    /// here, and the mapped name is tried instead.
    /// </summary>
    private static Dictionary<string, string> weaponNameConverter = new Dictionary<string, string>()
    {
        { "47mm_L32_SA35", "47mm_L32_SA35(CharB1)" },
        { "47mm_L43_KPUV_vz_38", "47mm_L43_KPUVvz38(PzJagerI)" },
        { "37mm_L48_UV_vz_38", "37mm_L48_UVvz38(Pz38t)" },
        { "75mm_CHAR_B1", "75mm_ABS_SA35(CharB1)" },
        { "25mm_L77_Panhard_178", "25mm_L77_SA35(Panhard178)" },
        { "QF-2-pounder", "40mm_L52_QF2pdr(ATG)" },

        // Converting Machine guns to Halftrack machine guns
        { "TankMG_Bren", "HalfTrackMG_Bren" },
        { "TankMG_Degtyaryov", "HalfTrackMG_Degtyaryov" },
        { "TankMG_1919Browning", "HalfTrackMG_M1919Browning" },
        { "TankMG_MG42", "HalfTrackMG_MG42" },

        { "40mm_L60_Bofors", "40mm_L50_Bofors_AA" },
    };

    /// <summary>
    /// Filled in ServerStart; the serializer's object providers look prototypes up here by name.
    /// </summary>
    private Dictionary<string, UnitPrototype> unitPrototypesByName = new Dictionary<string, UnitPrototype>();
    private Dictionary<string, WeaponPrototype> weaponPrototypesByName = new Dictionary<string, WeaponPrototype>();

    /// <summary>
    /// Sets up the serializer once; an empty TransientTypes list marks the first call. It excludes
    /// the listed types and fields, and replaces references to prototypes, groups, locations and
    /// players with their names or ids, turning them back into live objects on load.
    /// </summary>
    private static void InitSerializer()
    {
        if (KiteSerializer.Helpers.TransientTypes.Count == 0)
        {
            // ignore serialization of these things
            KiteSerializer.Helpers.TransientTypes.Add(typeof(ProjectilePrototype));
            KiteSerializer.Helpers.TransientTypes.Add(typeof(Unit));
            KiteSerializer.Helpers.TransientTypes.Add(typeof(UnityEngine.Transform));
            KiteSerializer.Helpers.TransientTypes.Add(typeof(ClientProjectile));
            KiteSerializer.Helpers.TransientTypes.Add(typeof(AIGroupDebugUI));
            KiteSerializer.Helpers.TransientTypes.Add(typeof(Spline));
            KiteSerializer.Helpers.TransientTypes.Add(typeof(BlockMap));
            KiteSerializer.Helpers.TransientTypes.Add(typeof(SkirmishAI));
            KiteSerializer.Helpers.TransientTypes.Add(typeof(SkirmishAIPrototype));
            KiteSerializer.Helpers.TransientTypes.Add(typeof(DominationAIBehaviour));
            KiteSerializer.Helpers.TransientTypes.Add(typeof(SkirmishBaseAIBehaviour));
            KiteSerializer.Helpers.TransientTypes.Add(typeof(TrackedSkirmishEvent));

            // ignore serialization of these fields even if they are public
            KiteSerializer.Helpers.FieldsNonSerialized.Add(typeof(MonoBehaviour));
            KiteSerializer.Helpers.FieldsNonSerialized.Add(typeof(UnitPrototype));
            KiteSerializer.Helpers.FieldsNonSerialized.Add(typeof(WeaponPrototype));
            KiteSerializer.Helpers.FieldsNonSerialized.Add(typeof(DamageSystemPrototype));

            // tell the serializer that whenever it sees a UnitPrototype, it should serialize just the name instead
            KiteSerializer.Helpers.AddObjectProvider<UnitPrototype, string>(
                prototype => prototype.name,
                name =>
                {
                    UnitPrototype unitPrototype = null;
                    // An unknown name logs an error and loads as null.
                    if (!instance.unitPrototypesByName.TryGetValue(name, out unitPrototype))
                    {
                        Debug.LogErrorFormat("InitSerializer::UnitPrototype not found with name  \"{0}\"", name);
                    }
                    return unitPrototype;
                });

            // tell the serializer that whenever it sees a WeaponPrototype, it should serialize just the name instead
            KiteSerializer.Helpers.AddObjectProvider<WeaponPrototype, string>(
                prototype => prototype.name,
                name =>
                {
                    WeaponPrototype weaponPrototype = null;
                    if (!instance.weaponPrototypesByName.TryGetValue(name, out weaponPrototype))
                    {
                        string convert;
                        // Tried only after the direct lookup fails; an error is logged only when
                        // both lookups miss.
                        if (weaponNameConverter.TryGetValue(name, out convert))
                        {
                            instance.weaponPrototypesByName.TryGetValue(convert, out weaponPrototype);
                        }
                        if (weaponPrototype == null)
                            Debug.LogErrorFormat("InitSerializer::WeaponPrototype not found with name  \"{0}\"", name);
                    }
                    return weaponPrototype;
                });

            // tell the serializer that whenever it sees a UnitGroup, it should serialize just the name instead
            KiteSerializer.Helpers.AddObjectProvider<UnitGroup, string>(
                group => group.name,
                name =>
                {
                    if (!instance.unitGroups.ContainsKey(name))
                    {
                        Debug.LogError("InitSerializer::UNITGROUP not found with name \"" + name + "\"");
                        return null;
                    }
                    return instance.unitGroups[name];
                });

            // tell the serializer that whenever it sees a Player, it should serialize just the id instead
            KiteSerializer.Helpers.AddObjectProvider<Player, PlayerId>(
                player => player.ident,
                id => instance.CreateOrGetPlayer(id));

            // tell the serializer that whenever it sees a Location, it should serialize just the name instead
            KiteSerializer.Helpers.AddObjectProvider<Location, string>(
                location => location.name,
                name =>
                {
                    if (!instance.locations.ContainsKey(name))
                    {
                        Debug.LogError("InitSerializer::LOCATION not found with name \"" + name + "\"");
                        return null;
                    }
                    return instance.locations[name];
                });

            // tell the serializer about singletons
            KiteSerializer.Helpers.AddSingletonObjectProvider<DamageSystemPrototype>(() => DamageSystemPrototype.instance);
            KiteSerializer.Helpers.AddSingletonObjectProvider(() => MonoBehaviourSingleton<StatisticsSystem>.instance);
            KiteSerializer.Helpers.AddSingletonObjectProvider(() => MonoBehaviourSingleton<MissionHelper>.instance);
            // Every exported Mission subclass resolves to the one Mission singleton.
            foreach (var type in typeof(GameLogic).Assembly.GetExportedTypes().Where(c => typeof(Mission).IsAssignableFrom(c)))
            {
                // tell the serializer about mission singletons
                KiteSerializer.Helpers.AddSingletonObjectProvider(
                    type,
                    (Func<Mission>)(() => MonoBehaviourSingleton<Mission>.instance));
            }
        }
    }

    /// <summary>
    /// Used by the serializer for saved Player ids. A missing player is created through
    /// AuthenticatePlayer instead of failing, then returned by index.
    /// </summary>
    private Player CreateOrGetPlayer(PlayerId id)
    {
        AuthenticatePlayer(id);
        return instance.players[(int)id];
    }

    internal static string GetSaveGameDirectory()
    {
        return Application.persistentDataPath + "/SaveGames";
    }

    internal static string GetSaveGameFilePath(string fileName)
    {
        // For example, the file name quick gives persistentDataPath/SaveGames/quick.savegame2.
        return GetSaveGameDirectory() + "/" + fileName + ".savegame2";
    }

    /// <summary>
    /// Object graph written to and read from a save: the server-side collections plus the camera,
    /// frame, weather, prop and other scene values that LoadGame writes back.
    /// </summary>
    class GameState
    {
        internal List<Player> players;

        internal List<ServerUnit> activeServerUnits;
        internal List<ServerUnit> hugeUnits = new List<ServerUnit>();
        internal List<ServerUnit> airborneUnit = new List<ServerUnit>();
        internal Dictionary<int, ServerUnit> unitsByIndex;
        internal int nextUnitIdx;

        internal Dictionary<string, UnitGroup> unitGroups;
        internal List<BuildingGroup> buildingGroups;

        internal List<ServerProjectile> serverProjectiles;
        internal List<MovementGroup> movementGroups;

        internal UnitProximitySystem proximitySystem;
        internal UnitGrid unitGrid;

        internal StatisticsSystem statisticsSystem;

        internal bool isEasyMode;
        internal Mission mission;
        internal MissionHelper missionHelper;
        internal int levelLimits;

        internal float cameraZoom;
        internal float cameraYaw;
        internal Kite.Vec2 cameraPosition;

        internal int frameCount;

        internal int serverTransform_serverWriteTo;

        internal float[] propIntegrities;

        internal Location[] locations;

        internal WeatherControl.State weatherState;

        internal List<TerrainManager.IceTrampleEvent> iceTrampleEvents;

        internal bool vehicleLightsOn;

        internal Kite.Physics2D.World physicsWorld;
    }

    /// <summary>
    /// Creates the 40 empty AI update slots on first use; AddUnitGroup calls it before every
    /// registration.
    /// </summary>
    internal void InitGroupUpdateSlots()
    {
        if (groupUpdateSlotsInitialized)
            return;

        groupUpdateSlotsInitialized = true;
        unitGroupUpdateSlots = new List<UnitGroup>[unitGroupUpdateSlotCount];

        for (var i = 0; i < unitGroupUpdateSlotCount; i++)
        {
            unitGroupUpdateSlots[i] = new List<UnitGroup>();
        }
    }

    /// <summary>
    /// Stops the server thread and runs a client update. It then writes either the buffer from a
    /// finished async save or a freshly serialized state. On failure the error is logged and shown,
    /// and loadParam.Delete is called. Either way, the thread is restarted afterwards if threaded
    /// update is on.
    /// </summary>
    internal void SaveGame(SaveGameSerializer.LoadParam loadParam, bool useAsyncResult = false)
    {
        try
        {
            InitSerializer();

            if (multiThreadedServerUpdateEnabled)
                StopServerThread();

            // to update unit feedback correctly before save
            ClientUpdate();

            byte[] data;

            if (useAsyncResult)
            {
                data = asyncSaveGameResult;
                asyncSaveGameResult = null;
            }
            else
            {
                var state = CalculateGameStateToSave();
                data = SaveGameSerializer.SerializeGameStateWithHeader(state, GetSavedGameInfo(state));
            }

            loadParam.Save(data);

            MetaGameSingleton<InGameUI>.instance.ShowMessage("GameSaved");
        }
        catch (Exception e)
        {
            Debug.LogErrorFormat("SaveGame failed. Error:\n{0}", e);
            MetaGameSingleton<InGameUI>.instance.ErrorMessageDialog("GameNotSaved");
            loadParam.Delete();
        }

        if (multiThreadedServerUpdateEnabled)
            StartServerThread();
    }

    /// <summary>
    /// Creates the save directory if it is missing, then saves to GetSaveGameFilePath.
    /// </summary>
    internal void SaveGame(string fileName)
    {
        var dir = GetSaveGameDirectory();
        System.IO.Directory.CreateDirectory(dir);

        var path = GetSaveGameFilePath(fileName);

        SaveGame(new SaveGameSerializer.LoadParamFilename { filename = path });
    }

    internal void StartSaveGameAsyncRoutine()
    {
        isSaveAsyncInterrupted = false;
        StartCoroutine(SaveGameAsyncRoutine());
    }

    /// <summary>
    /// Builds the header for a save: mission, difficulty, UTC date, simulated play time and a 480
    /// by 270 RGB24 screenshot taken with the in-game UI hidden. The UI is shown again only if it
    /// was visible before.
    /// </summary>
    private SaveGameSerializer.SavedGameInfo GetSavedGameInfo(GameState gameState)
    {
        var info = new SaveGameSerializer.SavedGameInfo();
        info.mission = MetaGameSingleton<MetaGame>.instance.currentMission.ToString();
        info.difficulty = gameState.isEasyMode ? "Easy" : "Normal";
        info.date = DateTime.UtcNow;
        info.timePlayed = TimeSpan.FromSeconds(serverTime);
        info.version = GameParams.finalVersionText;

        bool wasShowingUI = MetaGameSingleton<InGameUI>.instance.canvas.enabled;

        if (wasShowingUI)
            MetaGameSingleton<InGameUI>.instance.ShowUI(false);

        var texture = TakeScreenShot.TakeShotToTexture(480, 270, TextureFormat.RGB24);
        info.screenshot = texture.GetRawTextureData();
        Destroy(texture);

        if (wasShowingUI)
            MetaGameSingleton<InGameUI>.instance.ShowUI(true);

        return info;
    }

    /// <summary>
    /// Sets the flag that SaveGameAsyncRoutine checks every frame, and drops any finished buffer.
    /// </summary>
    internal void CancelSaveGameAsync()
    {
        isSaveAsyncInterrupted = true;
        asyncSaveGameResult = null;
        SaveGameSerializer.Cleanup();
    }

    /// <summary>
    /// Serializes over several frames: after the start call, CollectSaveData runs once per frame
    /// until serializing ends or the save is cancelled. Only an uninterrupted run leaves its bytes
    /// in asyncSaveGameResult for SaveGame. The server thread stays stopped for the whole routine.
    /// </summary>
    private System.Collections.IEnumerator SaveGameAsyncRoutine()
    {
        InitSerializer();

        if (multiThreadedServerUpdateEnabled)
            StopServerThread();

        // to update unit feedback correctly before save
        ClientUpdate();

        var state = CalculateGameStateToSave();
        SaveGameSerializer.SaveCollectByteStart(state, GetSavedGameInfo(state));

        while (SaveGameSerializer.IsSerialising() && !isSaveAsyncInterrupted)
        {
            SaveGameSerializer.CollectSaveData();
            yield return null;
        }

        var buffer = SaveGameSerializer.GetSaveBytes();

        if (!isSaveAsyncInterrupted)
        {
            asyncSaveGameResult = buffer;
        }

        if (multiThreadedServerUpdateEnabled)
            StartServerThread();
    }

    /// <summary>
    /// Gathers references to the live collections and singletons, plus the current camera, weather,
    /// prop integrity and frame values.
    /// </summary>
    private GameState CalculateGameStateToSave()
    {
        return new GameState
        {
            players = players,
            activeServerUnits = activeServerUnits,
            hugeUnits = hugeUnits,
            airborneUnit = airborneUnits,
            unitsByIndex = unitsByIndex,
            nextUnitIdx = nextUnitIdx,

            unitGroups = unitGroups,
            buildingGroups = buildingGroups,

            serverProjectiles = serverProjectiles,
            movementGroups = movementGroups,

            proximitySystem = proximitySystem,
            unitGrid = unitGrid,

            statisticsSystem = MonoBehaviourSingleton<StatisticsSystem>.instance,

            isEasyMode = isEasyMode,
            mission = MonoBehaviourSingleton<Mission>.instance,
            missionHelper = MissionHelper.instance,
            levelLimits = LevelLimits.Instance.currentLimits,

            cameraZoom = MonoBehaviourSingleton<CameraControl>.instance.zoomFactor,
            cameraYaw = MonoBehaviourSingleton<CameraControl>.instance.yaw,
            cameraPosition = MonoBehaviourSingleton<CameraControl>.instance.position,

            frameCount = frameCount,

            serverTransform_serverWriteTo = Kite.ServerTransform.serverWriteTo,

            propIntegrities = TerrainManager.Instance.surfaceMap.propMap.props.Select(po => po.integrity).ToArray(),

            locations = locations.Values.ToArray(),

            weatherState = WeatherControl.Instance.state,

            iceTrampleEvents = TerrainManager.Instance.iceTrampleEvents,

            vehicleLightsOn = VehicleFeedback.vehicleLightsOn,

            physicsWorld = _physicsWorld,
        };
    }

    // Save story: FileName <---> LoadParam <---> SavedGameData <---> GameState
    // In case we want to load / play replays in the future, it should be enough to replace the LoadParam implementation.
    internal System.Collections.IEnumerator LoadGame(SaveGameSerializer.LoadParam loadParam)
    {
        // The serializer must be set up before loadParam.Load runs below.
        InitSerializer();

        // tell all the clients to destroy their stuff and clear their references
        var trenchUnits = new List<Unit>();

        long t0 = Stopwatch.GetTimestamp();

        // Trench client units are collected in trenchUnits instead of being destroyed, so they can
        // be reattached to their loaded server units by position.
        DestroyAllClientUnitsAndProjectiles(trenchUnits);
        DestroyAllClientObjectivesAndMarkers();

        // delete references on all the units so the server doesn't try to write to them while we're reading.
        activeServerUnits = null;
        unitsByIndex = null;
        hugeUnits = null;
        airborneUnits = null;
        _physicsWorld = null;

        // Groups are cleared but kept in unitGroups, because the UnitGroup provider resolves saved
        // group names against this dictionary during deserialization. Locations stay registered
        // for the same reason.
        foreach (var unitGroup in unitGroups.Values)
        {
            unitGroup.Clear();
        }

        buildingGroups = null;
        serverProjectiles = null;
        movementGroups = null;
        proximitySystem = null;
        unitGrid = null;

        // wait for 4 frames
        // "disable" server
        // 4 frames required to be exactly sure that any intermediate data in map renderer has been removed.
        yield return 0;
        yield return 0;
        yield return 0;
        yield return 0;

        // attempt to remove all the references to dead objects + reclaim memory
        GC.Collect();
        GC.WaitForPendingFinalizers();

        long t1 = Stopwatch.GetTimestamp();

        // load a new GameState and retro fit it into the existing GameLogic
        GameState gameState = loadParam.Load() as GameState;

        // any leftover references from the GameState serialization temporary files are discarded
        GC.Collect();
        GC.WaitForPendingFinalizers();

        long t2 = Stopwatch.GetTimestamp();

        // the server now has a fixed state (it's not ticking)
        // re-attach our new GameState into the GameLogic
        // links to prototypes are already attached by the deserializer

        activeServerUnits = gameState.activeServerUnits;
        unitsByIndex = gameState.unitsByIndex;
        hugeUnits = gameState.hugeUnits;
        airborneUnits = gameState.airborneUnit;
        _physicsWorld = gameState.physicsWorld;
        nextUnitIdx = gameState.nextUnitIdx;
        unitGroups = gameState.unitGroups;
        buildingGroups = gameState.buildingGroups;
        serverProjectiles = gameState.serverProjectiles;
        movementGroups = gameState.movementGroups;

        // A save with no movement groups loads as null, so an empty list takes its place.
        if (movementGroups == null)
            movementGroups = new List<MovementGroup>();

        foreach (var g in movementGroups)
            g.InitAfterLoad();

        proximitySystem = gameState.proximitySystem;
        unitGrid = gameState.unitGrid;

        isEasyMode = gameState.isEasyMode;

        LevelLimits.Instance.currentLimits = gameState.levelLimits;
        LevelLimits.Instance.OnLevelLoaded();

        MonoBehaviourSingleton<CameraControl>.instance.zoomFactor = gameState.cameraZoom;
        MonoBehaviourSingleton<CameraControl>.instance.yaw = gameState.cameraYaw;
        MonoBehaviourSingleton<CameraControl>.instance.position = gameState.cameraPosition;
        MonoBehaviourSingleton<CameraControl>.instance.ClientUpdate(true);

        frameCount = gameState.frameCount;

        Kite.ServerTransform.serverWriteTo = gameState.serverTransform_serverWriteTo;
        // The client reads one slot behind the server in the four-slot transform ring: a saved
        // write slot 0 gives read slot (0 + 4 - 1) & 3 = 3.
        Kite.ServerTransform.clientReadFrom = (gameState.serverTransform_serverWriteTo + 4 - 1) & 3;

        var terrainProps = TerrainManager.Instance.surfaceMap.propMap.props;
        // Only props present in both the save and the current map are restored. Integrity is
        // always copied, but damage visuals and collision are updated only for props with a
        // prototype, and damage is written to the level only when integrity changed.
        for (int n = 0, count = Mathf.Min(gameState.propIntegrities.Length, terrainProps.Count); n < count; n++)
        {
            var onDestroy = terrainProps[n].integrity != gameState.propIntegrities[n];
            terrainProps[n].integrity = gameState.propIntegrities[n];

            // if we don't have this data locally, we cannot update the damage status.
            if (terrainProps[n].prototype == null)
                continue;

            terrainProps[n].UpdateDamageFeedback();
            terrainProps[n].UpdateCollision();

            if (onDestroy)
                terrainProps[n].WriteDamageToLevel(TerrainManager.Instance.surfaceMap);

        }

        WeatherControl.Instance.state = gameState.weatherState;
        WeatherControl.Instance.OnLoadGame();

        TerrainManager.Instance.iceTrampleEvents = gameState.iceTrampleEvents;
        TerrainManager.Instance.TrampleIceAfterLoad();

        // Feedback.
        VehicleFeedback.vehicleLightsOn = gameState.vehicleLightsOn;

        // Client objects are rebuilt only after all server state and scene values are back.
        CreateAllClientUnitsAndProjectiles(trenchUnits);
        CreateAllClientObjectivesAndMarkers();

        RestorePlayerArtilleryUnits();

        MonoBehaviourSingleton<MissionHelper>.instance.StartLastMissionChatterAfterReload();

        GC.Collect();
        GC.WaitForPendingFinalizers();

        long t3 = Stopwatch.GetTimestamp();

        Debug.Log("Game loaded (total: " + Profiler.Section.FromTickToMs(t3 - t0) +
            "ms  prepare: " + Profiler.Section.FromTickToMs(t1 - t0) +
            "ms  deserialize: " + Profiler.Section.FromTickToMs(t2 - t1) +
            "ms  restore: " + Profiler.Section.FromTickToMs(t3 - t2) + "ms)");

        // ServerStart leaves threaded update off while a save is being loaded, so this toggle
        // turns it on once loading has finished.
        SwitchMultiThreadedUpdate();
    }

    private void DestroyAllClientUnitsAndProjectiles(List<Unit> trenchUnits)
    {
        // Destroys each client unit except trenches, then empties every client unit list and
        // destroys the client projectiles.
        foreach (var unit in clientUnitByIndex.Values)
        {
            if (unit == null)
                continue;

            if (unit.prototype.type == UnitType.Trench)
                trenchUnits.Add(unit);
            else
                unit.OnDestroyUnit(null);
        }
        clientUnitByIndex.Clear();
        activeClientUnits.Clear();
        controllableClientUnits.Clear();
        selectedClientUnits.Clear();
        foreach (var projectile in clientProjectiles)
        {
            projectile.OnDestroyProjectile(null);
        }
        clientProjectiles.Clear();
    }

    private void CreateAllClientUnitsAndProjectiles(List<Unit> trenchUnits)
    {
        // Each unit's live state goes to slot 0 and slots 1 and 2 get fresh states, the same
        // layout PrepareServerUnitInternal uses outside a frame.
        foreach (var serverUnit in unitsByIndex.Values)
        {
            serverUnit.serverUnitStates[0] = serverUnit.state;
            serverUnit.serverUnitStates[1] = new UnitState();
            serverUnit.serverUnitStates[2] = new UnitState();

            // re-attach the server model since it is a reference stored elsewhere in the unit.
            if (serverUnit.serverModel != null)
                serverUnit.serverModel.InitAfterLoad();

            // Top-level units are built first. Units owned by another unit follow in the next
            // loop, once every owner has its client object.
            if (serverUnit.state.ownerUnit < 0)
            {
                if (serverUnit.prototype.type == UnitType.Trench)
                {
                    // A kept trench matches when its horizontal distance to the server position is
                    // under 1; the first match is used.
                    var trench = (from u in trenchUnits where ((Kite.Vec2)(u.transform.position - serverUnit.ServerPosition)).magnitude < 1f select u).ToArray();
                    if (trench.Length == 0)
                    {
                        Debug.LogError("Cannot find trench: " + serverUnit.name);
                        continue;
                    }

                    var unit = trench[0];
                    serverUnit.clientUnit = unit;
                    unit.serverUnit = serverUnit;
                    unit.state = serverUnit.state;
                    clientUnitByIndex.Add(serverUnit.unitIdx, unit);

                    if (serverUnit.isActive)
                    {
                        unit.isControllable = true;
                        activeClientUnits.Add(unit);
                        controllableClientUnits.Add(unit);
                    }

                    continue;
                }

                OnUnitCreate(serverUnit, serverUnit.isActive);
            }
        }

        foreach (var item in unitsByIndex)
        {
            var serverUnit = item.Value;
            if (serverUnit.state.ownerUnit >= 0)
            {
                OnUnitCreate(serverUnit, serverUnit.isActive);
            }
        }

        // after gun and turret offsets are restored, isect against ray.
        foreach (var item in unitsByIndex)
        {
            var serverUnit = item.Value;

            // Final pass. Inactive units only refresh crew visibility. Active ones refresh their
            // stored units and building crew, and reveal the officer when the hatch is open.
            if (!serverUnit.isActive)
            {
                serverUnit.crewManager.SetUpdateVisibility();
                continue;
            }

            serverUnit.clientUnit.feedback.UpdateStoredUnits();

            if (serverUnit.IsBuilding())
            {
                ((BuildingServerModel)serverUnit.serverModel).OnCrewChanged();
            }

            if (serverUnit.crewManager.officer != null && serverUnit.state.hatchOpened)
            {
                serverUnit.clientUnit.feedback.UpdateOfficer(serverUnit.crewManager.officer.clientUnit, OnUpdateOfficer.Option.Reveal);
            }
        }

        // Client projectiles are recreated only for projectiles the local player has detected.
        foreach (var sp in serverProjectiles)
        {
            sp.InitProjectilePrototype();
            if (sp.isDetectedByLocalPlayer)
            {
                var op = new OnCreateProjectileEvent(sp, sp.serverTransform.position, sp.serverTransform.rotation);
                ClientProjectile.OnCreateProjectile(op);
            }
        }
    }

    /// <summary>
    /// Removes the objective UI and empties each objective's marker list;
    /// CreateAllClientObjectivesAndMarkers rebuilds both from the loaded objectives.
    /// </summary>
    private void DestroyAllClientObjectivesAndMarkers()
    {
        var objectives = MonoBehaviourSingleton<Mission>.instance.objectives;
        var objectiveUI = MonoBehaviourSingleton<ObjectiveUI>.instance;
        for (int n = 0, count = objectives.Count; n < count; n++)
        {
            var objective = objectives[n].objective;
            objectiveUI.DeleteObjective(objective);
            objective.markerList.Clear();
        }
    }

    /// <summary>
    /// Recreates each objective in the UI, applies its success or failure state and adds its
    /// markers.
    /// </summary>
    private void CreateAllClientObjectivesAndMarkers()
    {
        var objectives = MonoBehaviourSingleton<Mission>.instance.objectives;
        var objectiveUI = MonoBehaviourSingleton<ObjectiveUI>.instance;
        for (int n = 0, count = objectives.Count; n < count; n++)
        {
            var objective = objectives[n].objective;
            var clientObjective = objectiveUI.OnCreateObjectiveEvent(objective, objective.text, objective.list);

            if (objective.state == Objective.ObjectiveState.Success)
            {
                objectiveUI.SetObjectiveSuccess(objective);
            }
            else if (objective.state == Objective.ObjectiveState.Failed)
            {
                objectiveUI.SetObjectiveFailed(objective);
            }

            for (int k = 0, markerCount = objective.markerList.Count; k < markerCount; k++)
            {
                var marker = objective.markerList[k];
                clientObjective.OnAddMarkerEvent(marker, marker.position, marker.type, marker.size, marker.mode);
            }
        }
    }

    /// <summary>
    /// Rebuilds GameInput's artillery list for each player from that player's artillery server
    /// units.
    /// </summary>
    private void RestorePlayerArtilleryUnits()
    {
        foreach (var player in players)
        {
            MonoBehaviourSingleton<GameInput>.instance.ResetArtilleryUnits(player.ident);

            foreach (var artilleryUnit in player.artilleryServerUnits)
            {
                MonoBehaviourSingleton<GameInput>.instance.OnAddArtilleryUnitEvent(player.ident, artilleryUnit.clientUnit);
            }
        }
    }

    /// <summary>
    /// Spreads values evenly: with 4 registered groups, successive calls return 0, 0.25, 0.5 and
    /// 0.75.
    /// </summary>
    internal float GetNextGroupUpdateOffset()
    {
        return groupUpdateOffsetCounter++ / (float)unitGroups.Count;
    }

    /// <summary>
    /// Each group's AI runs in one of 40 slots, chosen by GetNextAISlotIndex.
    /// </summary>
    const int unitGroupUpdateSlotCount = 40;
    List<UnitGroup>[] unitGroupUpdateSlots = null;
    float additiveRecurrenceStep = 0f;
    /// <summary>
    /// The golden ratio conjugate, about 0.618. Adding it repeatedly modulo 1 gives well-spread
    /// fractions.
    /// </summary>
    float additiveRecurrenceFactor = (Mathf.Sqrt(5f) - 1f) * 0.5f;
    bool groupUpdateSlotsInitialized = false;

    /// <summary>
    /// Registers a group by name and places it in an AI slot. Dictionary.Add throws on a repeated
    /// name, so callers check first, as ServerStart does.
    /// </summary>
    internal void AddUnitGroup(string name, UnitGroup ug)
    {
        InitGroupUpdateSlots();

        var index = GetNextAISlotIndex();
        unitGroups.Add(name, ug);
        unitGroupUpdateSlots[index].Add(ug);
        ug.SetUpdateSlot(index);
    }

    private int GetNextAISlotIndex()
    {
        // Successive fractions 0.618, 0.236, 0.854, 0.472 and 0.090 give slots 25, 9, 34, 19 and
        // 4. The final modulo turns a rounded 40, from a fraction above 0.9875, into slot 0.
        additiveRecurrenceStep = (additiveRecurrenceStep + additiveRecurrenceFactor) % 1f;
        return Mathf.RoundToInt(additiveRecurrenceStep * unitGroupUpdateSlotCount) % unitGroupUpdateSlotCount;
    }

    internal int GetCurrentAIUpdateSlot()
    {
        // Matches the slot whose groups ServerUpdate runs this frame.
        return frameCount % unitGroupUpdateSlotCount;
    }

    /// <summary>
    /// Recalculates the UnitLimitType.Personnel for every player once per frame.
    /// Infantry inside aircraft or carriers is counted through the carrying unit.
    /// </summary>
    private void UpdatePlayerUnitCounts()
    {
        for(int n = 0; n < players.Count; n++)
        {
            players[n].ResetUnitCounts();
        }

        var unitEnumerator = unitsByIndex.GetEnumerator();

        while (unitEnumerator.MoveNext())
        {
            var su = unitEnumerator.Current.Value;
            if (su.isDestroyed || su.isDead || !su.IsAlive())
                continue;

            // Ordinary infantry counts as one. Airborne aircraft and carriers count the crew in
            // Inside seats across 30 crew slots instead of themselves: three seated passengers add
            // 3, and an empty carrier adds nothing. Infantry inside an aircraft or carrier, and
            // all other units, are skipped.
            int infantryCount = 1;

            if(su.IsAirborneAircraft() || su.IsCarrier())
            {
                infantryCount = 0;

                for(int n = 0, count = 30; n < count; n++)
                {
                    if (su.state.crewState[n].unit >= 0 && su.state.crewState[n].seatType == SeatType.Inside)
                        infantryCount++;
                }
            }
            else if (!su.IsInfantry() || su.IsInAircraft() || su.IsInCarrier())
            {
                continue;
            }

            if (infantryCount <= 0)
                continue;

            Player player = su.GetPlayer();

            if (player == null)
                continue;

            player.RegisterUnits(UnitLimitType.Personnel, infantryCount);
        }
    }

    internal bool ServerCheckAgainstUnitLimit(PlayerId player, int count)
    {
        // A limit of zero or less means no limit, so the check always passes; an unknown player
        // always fails.
        if (unitCountLimit <= 0)
            return true;

        Player p = GetPlayer(player);

        if (p == null)
            return false;

        return p.ServerCheckAgainstUnitLimit(count, unitCountLimit);
    }

    internal bool ClientCheckAgainstUnitLimit(PlayerId player, int count)
    {
        if (unitCountLimit <= 0)
            return true;

        Player p = GetPlayer(player);

        if (p == null)
            return false;

        return p.ClientCheckAgainstUnitLimit(count, unitCountLimit);
    }

    /// <summary>
    /// Sums the crew of a player's prepared order: each item adds its prototype's crewNumber plus
    /// one per extra crew prototype. An item with crewNumber 3 and 2 extra crew, plus an item with
    /// no prototype and 1 extra crew, gives 3 + 2 + 1 = 6.
    /// </summary>
    internal static int GetPreparedItemsUnitCount(UnitState state, PlayerId playerId)
    {
        int addCount = 0;
        var order = state.preparedOrderByPlayer[(int)playerId];
        // because it might be null in tests
        if (order == null || order.items == null)
            return addCount;

        for (int n = 0, count = order.items.Count; n < count; n++)
        {
            var p = order.items[n].prototype;

            if (p != null)
                addCount += p.crewNumber;

            addCount += order.items[n].crewPrototypes.Length;
        }

        return addCount;
    }

    /// <summary>
    /// Counts a requested reinforcement down in server frames: a reinforcementDelay of 30 seconds
    /// is 600 frames. Tick returns true on the frame the count reaches zero, or on the first tick
    /// for a delay of 0.
    /// </summary>
    internal class ServerReinforcementCountdown
    {
        internal int countdown;
        internal UnitGroup reinforcementGroup;
        internal TeamId reinforcedTeam;

        internal ServerReinforcementCountdown(UnitGroup group, TeamId team)
        {
            reinforcementGroup = group;
            countdown = group.reinforcementDelay * GameLogic.serverFPS;
            reinforcedTeam = team;
        }

        internal bool Tick()
        {
            countdown--;
            return countdown <= 0;
        }
    }

    List<ServerReinforcementCountdown> reinforcements = new List<ServerReinforcementCountdown>();

    /// <summary>
    /// Starts the countdown and raises an event for the request; the units arrive through
    /// CallReinforcements when the countdown ends.
    /// </summary>
    internal void RequestReinforcement(UnitGroup reinforcementGroup, TeamId team)
    {
        reinforcements.Add(new ServerReinforcementCountdown(reinforcementGroup, team));
        AddEvent(new OnReinforcementRequestEvent(reinforcementGroup, team));
    }

    private void ServerUpdateReinforcements()
    {
        // Iterates backwards so that removing an expired countdown does not skip the next one.
        for (int i = reinforcements.Count - 1; i >= 0; i--)
        {
            if (reinforcements[i].Tick())
            {
                CallReinforcements(reinforcements[i].reinforcementGroup, reinforcements[i].reinforcedTeam);
                reinforcements.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Pre-spawns each non-neutral player's reinforcement units from the general's list for this
    /// group's type and category, stores them on the group by player index, and records any air
    /// strikes. It needs a multiplayer prototype and a reinforcement type other than None.
    /// </summary>
    internal void SpawnReinforcement(UnitGroup reinforcementSource)
    {
        if (reinforcementSource.reinforcement == ReinforcementType.None || !multiplayerPrototype)
            return;

        var reinforcementType = reinforcementSource.reinforcement;
        var reinforcementCategory = reinforcementSource.reinforcementCategory;
        
        if (reinforcementType <= 0)
            return;            

        foreach (var p in players)
        {
            if (p.control == Player.ControlType.Neutral)
                continue;

            var factionGeneral = multiplayerPrototype.generals[p.safeGeneralIndex];
            var tankFaction = factionGeneral.GetReinforcement(reinforcementType, reinforcementCategory);

            if (tankFaction == null)
                continue;

            reinforcementSource.reinforcementLists[(int)p.ident] = SpawnReinforcementForPlayer(p, tankFaction.units, playerCount);

            foreach (var u in tankFaction.units)
            {
                int count = u.GetLimitedCount(playerCount, false);
                // Entries without a prototype whose airSupport lies from Fighter up to, but not
                // including, None are air strikes; their limited count is stored under that
                // aircraft type.
                if (u.prototype == null && u.airSupport < AircraftType.None && u.airSupport >= AircraftType.Fighter && count > 0)
                {
                    reinforcementSource.reinforcementAirStrikes[(int)u.airSupport] = count;
                }
            }
        }
    }    

    /// <summary>
    /// Spawns one player's reinforcement at the player's air start location, or returns null if
    /// that location is missing. Each spawned unit is marked in the block map so the next one is
    /// placed in free space, and all marks are removed once spawning ends.
    /// </summary>
    private List<ServerUnit> SpawnReinforcementForPlayer(Player player, MultiplayerUnitList.UnitListMember[] units, int playerCount)
    {
        string destinationNameBase = player.GetAirStartLocationName();
        Location location = instance.GetLocation(destinationNameBase);
        if (location == null)
        {
            return null;
        }

        List<ServerUnit> spawnedUnits = new List<ServerUnit>();

        foreach (var unit in units)
        {
            if (unit.prototype == null)
                continue;

            // Infantry use the compressed infantry formation and everything else the compressed
            // formation; both also search for unoccupied space.
            Mission.CreateUnitFlags creationFlags = (unit.prototype.IsInfantry() ? Mission.CreateUnitFlags.CompressedInfantryFormation : Mission.CreateUnitFlags.CompressedFormation) |
                                                    Mission.CreateUnitFlags.FindNonOccupiedSpace;

            int count = unit.GetLimitedCount(playerCount, false);

            for (int i = 0; i < count; i++)
            {
                ServerUnit su = MonoBehaviourSingleton<Mission>.instance.CreateUnit(unit.prototype, location, player.ident, spawnedUnits, null, creationFlags);

                spawnedUnits.Add(su);
                TerrainManager.Instance.surfaceMap.blockMap.MarkBlockmap(su.ServerPosition, su.prototype.unitSize, BlockMap.EBlockFlag.Dynamic);

                // Spawn crew
                foreach (var crew in unit.crew)
                {
                    int crewCount = crew.GetLimitedCount(playerCount, true);
                    for (int c = 0; c < crewCount; c++)
                    {
                        ServerUnit cu = MonoBehaviourSingleton<Mission>.instance.CreateUnit(crew.prototype, su.ServerPosition, player.ident);

                        su.crewManager.AddUnit(cu);
                        su.AddEvent(new OnLoadUnit(cu));
                    }
                }

                // A trailer is hitched at once, teleported to the towing unit, and joins the
                // spawned list like the towing unit itself.
                if (unit.trailer != null)
                {
                    ServerUnit trailerSU = MonoBehaviourSingleton<Mission>.instance.CreateUnit(unit.trailer, su.ServerPosition, player.ident);
                    MonoBehaviourSingleton<Mission>.instance.InstaHitch(su, trailerSU, HitchOptions.TeleportTrailer);
                    TerrainManager.Instance.surfaceMap.blockMap.MarkBlockmap(trailerSU.ServerPosition, trailerSU.prototype.unitSize, BlockMap.EBlockFlag.Dynamic);
                    spawnedUnits.Add(trailerSU);
                }
            }
        }

        MonoBehaviourSingleton<MissionHelper>.instance.UnMarkUnitsFromBlockmap(spawnedUnits);
        
        // The whole batch attack-moves in formation to the location's position and facing, with
        // MapEdge as the block override.
        UnitCommand move = new UnitCommand(UnitCommandType.AttackMoveToPointWithDir);
        move.targetPoint = location.position;
        move.direction = location.transform.rotation.eulerAngles.y;
        move.flags |= UnitGroup.GetCommandFlags(MoveMode.Directional);
        move.flags |= CommandFlags.ForceGroupFormation;
        move.blockOverride = BlockMap.EBlockFlag.MapEdge;

        MovementGroup group = MovementGroup.CreateMultiplayerGroup(spawnedUnits, move, TerrainManager.Instance.blockMapForGhost);
        group.InitFormation();

        return spawnedUnits;
    }

    /// <summary>
    /// Delivers a pending reinforcement to every player of the team: air strikes first, then ground
    /// units. Computer players receive units only through the team's classic skirmish AI, split
    /// between the main group and, when repair or supply units exist and a support group is found,
    /// the support group. Human players receive theirs through CallReinforcementForPlayer.
    /// </summary>
    internal void CallReinforcements(UnitGroup reinforcementSource, TeamId team)
    {
        foreach (var p in players)
        {
            if (p.team != team)
                continue;

            for (var airType = AircraftType.Fighter; airType < AircraftType.None; airType++)
            {
                int count = reinforcementSource.reinforcementAirStrikes[(int)airType];
                if (count > 0)
                {
                    Mission.instance.AddAirSupport(p.ident, airType, count, count);
                }
            }

            int playerIdx = (int)p.ident;

            var ai = instance.GetClassicSkirmishAI(team);
            if (ai != null && p.control == Player.ControlType.Computer)
            {
                var mainGroupToReinforce = ai.GetMainGroupToReinforce(p);

                if (mainGroupToReinforce != null && reinforcementSource.reinforcementLists[playerIdx] != null)
                {
                    var maintenanceUnits = reinforcementSource.reinforcementLists[playerIdx].Where(u => u.Prototype.subtype == Subtype.Repair || u.Prototype.subtype == Subtype.Supply).ToList();
                    UnitGroup supportGroup = null;
                    if (maintenanceUnits.Count > 0)
                    {
                        supportGroup = ai.GetSupportGroupToReinforce(p);
                    }

                    if (supportGroup != null)
                    {
                        CallReinforcementForGroup(reinforcementSource.reinforcementLists[playerIdx].Except(maintenanceUnits).ToList(), mainGroupToReinforce);
                        CallReinforcementForGroup(maintenanceUnits, supportGroup);
                    }
                    else
                    {
                        CallReinforcementForGroup(reinforcementSource.reinforcementLists[playerIdx], mainGroupToReinforce);
                    }
                    Debug.Log("<SkirmishTest> ----------------- Calling reinforcement for group: " + mainGroupToReinforce.name + " player: " + p.ident);
                }
            }
            else if (p.control == Player.ControlType.Human)
            {
                CallReinforcementForPlayer(reinforcementSource.reinforcementLists[playerIdx], p);
            }
        }
    }

    internal void CallReinforcementForPlayer(List<ServerUnit> units, Player player)
    {
        if (units == null)
            return;

        // Player indices map to one-based names: the player with index 0 uses L_p1_Starter.
        string locationName = "L_p" + ((int)player.ident + 1) + "_Starter";
        Location location = instance.GetLocation(locationName);
        if (location == null)
            return;

        foreach (var unit in units)
        {
            unit.SetActive(true);
        }

        UnitCommand move = new UnitCommand(UnitCommandType.AttackMoveToPoint, location.position, 0.5f);
        move.blockOverride = BlockMap.EBlockFlag.MapEdge;

        instance.AddGroupMovement(MovementGroup.CreatePlayerMovement(units, move));
    }

    /// <summary>
    /// Activates each unit and adds it to the group between BeginAddUnits and EndAddUnits. A null
    /// list or group does nothing.
    /// </summary>
    internal void CallReinforcementForGroup(List<ServerUnit> units, UnitGroup unitGroup)
    {
        if (units == null)
            return;

        if (unitGroup == null)
            return;

        unitGroup.BeginAddUnits();
        foreach (var unit in units)
        {
            unit.SetActive(true);
            unitGroup.AddUnit(unit, true);
        }
        unitGroup.EndAddUnits();
    }

    /// <summary>
    /// Per-player cooldown for one aircraft type, counted in server frames: a delay of 60 seconds
    /// lasts 1200 frames.
    /// </summary>
    internal class AirSupportCountdown
    {
        internal int countdown;
        internal Player callerPlayer;
        internal AircraftType type;

        internal AirSupportCountdown(Player player, AircraftType type, int delay)
        {
            countdown = delay * GameLogic.serverFPS;
            callerPlayer = player;
            this.type = type;
        }

        internal bool Tick()
        {
            countdown--;
            return countdown <= 0;
        }
    }

    List<AirSupportCountdown> airSupportCountdowns = new List<AirSupportCountdown>();

    private void ServerUpdateAirSupportCountdowns()
    {
        // Expired cooldowns are only removed; nothing else happens when one ends.
        for (int i = airSupportCountdowns.Count - 1; i >= 0; i--)
        {
            if (airSupportCountdowns[i].Tick())
            {
                airSupportCountdowns.RemoveAt(i);
            }
        }
    }

    internal void AddAirSupportCountdown(Player player, AircraftType aircraftType, int delay)
    {
        airSupportCountdowns.Add(new AirSupportCountdown(player, aircraftType, delay));
    }

    /// <summary>
    /// True while any unexpired cooldown matches both the player and the aircraft type.
    /// </summary>
    internal bool HasAirSupportCooldown(Player player, AircraftType aircraftType)
    {
        foreach (AirSupportCountdown ai in airSupportCountdowns)
        {
            if (ai.callerPlayer == player && ai.type == aircraftType)
                return true;
        }
        return false;
    }

    public bool AreAllTargetUnitsBeingTowedOrRescueTowed()
    {
        // An empty selection gives false; otherwise the result is true only if every selected unit
        // is towed or rescue towed.
        if (selectedClientUnits.Count == 0)
            return false;

        // returns false as soon as there is a unit not being towed or rescue towed,
        // thus we only return if all units in the list are towed
        var not_all_units_are_towed = selectedClientUnits.Any(c => !c.IsBeingTowedOrRescueTowed());
        return !not_all_units_are_towed;
    }

    /// <summary>
    /// An end frame of 0 makes isCountingDown false at once, so a finished game stops simulating at
    /// the next ServerUpdate.
    /// </summary>
    internal void ImmediatelyTerminateCountDown()
    {
        endCountDownFrame = 0;
    }

    /// <summary>
    /// One colliding pair of units, its remaining contact time in seconds, and an optional creak
    /// effect.
    /// </summary>
    class UnitCollision
    {
        internal Unit unit1;
        internal Unit unit2;
        internal float longevity;
        internal Effect creakEffect;
    }

    List<UnitCollision> collisionFeedbacks = new List<UnitCollision>();
    /// <summary>
    /// A contact stays fresh for 1 second, then the creak fades over 1.5 seconds, so a pair is
    /// dropped 2.5 seconds after its last contact.
    /// </summary>
    const float collisionLongevity = 1.0f;
    const float collisionFadeout = 1.5f;
    /// <summary>
    /// Largest collider radius, added to the grid query radius in IntersectUnits.
    /// </summary>
    const float MaxColliderRadius = 4f;

    internal void OnUnitCollision(Unit unit1, Unit unit2, Kite.Vec2 point)
    {
        if (unit1 == null || unit2 == null)
            return;

        // A pair matches in either order, so A hitting B and B hitting A share one entry.
        UnitCollision existing = collisionFeedbacks.Find((c) => ((c.unit1 == unit1 || c.unit1 == unit2) && (c.unit2 == unit1 || c.unit2 == unit2)));
        var collisionPos = TerrainManager.AlignToGroundOrWater(point);

        // create new create effect if needed.
        if (existing == null || existing.longevity <= 0f)
        {
            // A creak effect is created only when the pair is new. It comes from the first unit's
            // prototype if that has one, else from the second's.
            if (existing == null)
            {
                existing = new UnitCollision();
                existing.unit1 = unit1;
                existing.unit2 = unit2;
                collisionFeedbacks.Add(existing);

                if (unit1.prototype.feedback.collisionCreakEffect)
                    existing.creakEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(unit1.prototype.feedback.collisionCreakEffect, collisionPos, Quaternion.AngleAxis(Random.Range(-180, 180), Vector3.up));
                else if (unit2.prototype.feedback.collisionCreakEffect)
                    existing.creakEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(unit2.prototype.feedback.collisionCreakEffect, collisionPos, Quaternion.AngleAxis(Random.Range(-180, 180), Vector3.up));
            }

            // Impact effects spawn only for a new pair or one whose contact time has run out, so
            // steady contact does not spawn one on every call. The first unit's effect is
            // preferred over the second's.
            if (unit1.prototype.feedback.collisionEffect)
                MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(unit1.prototype.feedback.collisionEffect, collisionPos, Quaternion.AngleAxis(Random.Range(-180, 180), Vector3.up));
            else if (unit2.prototype.feedback.collisionEffect)
                MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(unit2.prototype.feedback.collisionEffect, collisionPos, Quaternion.AngleAxis(Random.Range(-180, 180), Vector3.up));
        }

        // The creak is moved to the latest contact point and scaled back to full volume.
        if (existing.creakEffect)
        {
            existing.creakEffect.transform.position = collisionPos;
            if (!existing.creakEffect.ScaleVolumes(1f))
                existing.creakEffect.StoreVolumes();
        }

        // Each contact restarts the 1-second fresh period.
        existing.longevity = collisionLongevity;
    }

    /// <summary>
    /// Runs every client frame. Example: 0.75 seconds into the fade (longevity -0.75) the creak
    /// plays at (-0.75 + 1.5) / 1.5 = 0.5 of its volume. While longevity is still positive the
    /// scale clamps to 1.
    /// </summary>
    internal void UpdateCollisionFeedbacks()
    {
        for (var i = collisionFeedbacks.Count - 1; i >= 0; i--)
        {
            var item = collisionFeedbacks[i];
            item.longevity -= Time.deltaTime;
            if (item.longevity + collisionFadeout <= 0)
            {
                if (item.creakEffect)
                    item.creakEffect.StopEffect(true);

                collisionFeedbacks.RemoveAt(i);
            }
            else if (item.creakEffect)
            {
                item.creakEffect.ScaleVolumes(Mathf.Clamp((item.longevity + collisionFadeout) / collisionFadeout, 0f, 1f));
            }
        }
    }
}
