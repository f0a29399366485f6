/*
 * Turns a vehicle unit's replicated state and its prototype's feedback settings into client-side
 * visuals and sound: wheel, track and steering motion, engine and track audio, smoke, exhaust and
 * terrain-dependent dust, wreck and attachment meshes, sinking, fortification, mud, snow, lights
 * and a hearing decal for unseen enemies. ClientStart must run before ClientUpdate. It binds the
 * prototype into VehicleEffectPrefabs and walks the model hierarchy once, sorting child transforms
 * by name into the lists and anchors that later updates iterate. ClientUpdate then calls the
 * Update* helpers in a fixed order, gating most visual work on visibility. Effects are held in
 * fields and lists; StopAllEffects stops them and ReleaseAllEffects also forgets them when the
 * unit hides, sinks or is destroyed.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Kite;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Builds on UnitFeedbackBase by overriding its lifecycle hooks (InitModel, ClientStart,
/// ClientUpdate, Show/HideUnit, OnDie, BeforeDestroy) and by using its shared state such as unit,
/// modelInstance, renderers, properties and the visibility flags.
/// </summary>
public class VehicleFeedback : UnitFeedbackBase
{
    /// <summary>
    /// Damage smoke levels chosen from hp in UpdateHpEffects; each level change detaches the old
    /// level's effect before the new one is created, so at most one smoke effect is alive.
    /// </summary>
    enum SmokeState
    {
        None, Light, Medium, Black
    }

    /// <summary>
    /// PlayAnim matches these by ToString against the legacy Animation clip names, so a clip plays
    /// only if it is named exactly like the member.
    /// </summary>
    enum VehicleAnimation
    {
        Default, Stop, Move, OpenHatch, CloseHatch, DeployOpen, DeployClose
    }

    /// <summary>
    /// Legacy Animation on the model instance; when the model has none this stays null and PlayAnim
    /// returns without doing anything.
    /// </summary>
    Animation vehicleAnimation;

    /// <summary>
    /// Inspector-edited prefab set whose getters pick a variant by current weather and by the
    /// prototype's effect size; unitPrototype must be assigned (ClientStart does it) before any
    /// getter that reads it is used.
    /// </summary>
    [Serializable]
    public class VehicleEffectPrefabs
    {
        /// <summary>
        /// One set per weather: effect group names that TerrainEffectTable later resolves per
        /// terrain type, plus exhaust prefabs split by effect size.
        /// </summary>
        [Serializable]
        public class WeatherDependentEffects
        {
            public string chainEffectGroupName;
            public string chainBackEffectGroupName;
            public string chainBackStartEffectGroupName;
            public WeatherAndSizeDependentEffects small;
            public WeatherAndSizeDependentEffects medium;
            public WeatherAndSizeDependentEffects large;
        }

        /// <summary>
        /// Per-size prefabs for snow, death and wreck; the die sets are private and reached only
        /// through GetDieEffects.
        /// </summary>
        [Serializable]
        public class SizeDependentEffects
        {
            public GameObject snowfall;
            public GameObject snowfallOnImpact;
            [SerializeField]
            private DieEffects dieEffects;
            [SerializeField]
            private DieEffects flamethrowerDieEffects;
            public GameObject wreck;

            /// <summary>
            /// Units that carry a flamethrower use a separate die set, chosen here by the flag the
            /// caller passes.
            /// </summary>
            public DieEffects GetDieEffects(bool hasFlamethrower)
            {
                return hasFlamethrower ? flamethrowerDieEffects : dieEffects;
            }
        }

        [Serializable]
        public class DieEffects
        {
            public GameObject walkingDie;
            public GameObject dieExplosion;
            public GameObject dieTurret;
        }

        [Serializable]
        public class WeatherAndSizeDependentEffects
        {
            public GameObject exhaust;
            public GameObject exhaustStart;
        }

        /// <summary>
        /// Assigned in ClientStart; every size-dependent and flag-gated getter below dereferences
        /// it, so reading them earlier fails.
        /// </summary>
        internal UnitPrototype unitPrototype;

        public WeatherDependentEffects normal;
        public WeatherDependentEffects rainy;              
        public WeatherDependentEffects snowy;                      
     
        public SizeDependentEffects small;
        public SizeDependentEffects medium;
        public SizeDependentEffects large;

        public GameObject[] idleEffects;
        public GameObject[] cyclicEffects;

        public GameObject sinkInWater;
        public GameObject engineDamaged;

        public GameObject lightSmoke;
        public GameObject mediumSmoke;
        public GameObject blackSmoke;

        public GameObject ram;

        /// <summary>
        /// Snow outranks rain: when both enableSnow and rainyEffectsNeeded are set the snowy set is
        /// returned, and only when neither is set is normal used.
        /// </summary>
        WeatherDependentEffects currentWeatherDependentEffects
        {
            get
            {
                return
                    MonoBehaviourSingletonEditMode<WeatherControl>.Instance.enableSnow ? snowy :
                    MonoBehaviourSingletonEditMode<WeatherControl>.Instance.rainyEffectsNeeded ? rainy : normal;
            }
        }

        /// <summary>
        /// Small and Large map directly; every other effect size, Medium included, falls back to
        /// the medium set.
        /// </summary>
        SizeDependentEffects currentSizeDependentEffects
        {
            get
            {
                switch (unitPrototype.feedback.effectSize)
                {
                    case UnitEffectSize.Small:
                        return small;
                    case UnitEffectSize.Large:
                        return large;
                }
                return medium;
            }
        }

        /// <summary>
        /// Combines both axes: weather picks the set, effect size picks the entry. For example
        /// snowy weather with a Large prototype yields snowy.large.exhaust; a Medium or unknown
        /// size yields the medium entry.
        /// </summary>
        public GameObject exhaust
        {
            get
            {
                var effs = currentWeatherDependentEffects;
                switch (unitPrototype.feedback.effectSize)
                {
                    case UnitEffectSize.Small:
                        return effs.small.exhaust;
                    case UnitEffectSize.Large:
                        return effs.large.exhaust;
                }
                return effs.medium.exhaust;
            }
        }

        /// <summary>
        /// Same weather-then-size selection as exhaust, for the one-shot burst played when the
        /// throttle starts.
        /// </summary>
        public GameObject exhaustStart
        {
            get
            {
                var effs = currentWeatherDependentEffects;
                switch (unitPrototype.feedback.effectSize)
                {
                    case UnitEffectSize.Small:
                        return effs.small.exhaustStart;
                    case UnitEffectSize.Large:
                        return effs.large.exhaustStart;
                }
                return effs.medium.exhaustStart;
            }
        }

        /// <summary>
        /// These return group names, not prefabs; callers resolve them per terrain through
        /// TerrainEffectTable.GetEffectPrefab.
        /// </summary>
        public string chainEffectGroupName { get { return currentWeatherDependentEffects.chainEffectGroupName; } }
        public string chainBackEffectGroupName { get { return currentWeatherDependentEffects.chainBackEffectGroupName; } }
        public string chainBackStartEffectGroupName { get { return currentWeatherDependentEffects.chainBackStartEffectGroupName; } }

        /// <summary>
        /// Each flag-gated getter returns null when the prototype disables that effect, and that
        /// null is what the caller then passes to the effect system.
        /// </summary>
        public GameObject snowfall { get { return unitPrototype.feedback.snowfallEffectsEnabled ? currentSizeDependentEffects.snowfall : null; } }
        public GameObject snowfallOnImpact { get { return unitPrototype.feedback.snowfallEffectsEnabled ? currentSizeDependentEffects.snowfallOnImpact : null; } }
        /// <summary>
        /// Death prefabs also switch between the flamethrower and normal die sets by
        /// unitPrototype.HasFlamethrower().
        /// </summary>
        public GameObject walkingDie { get { return unitPrototype.feedback.walkingDieEffectEnabled ? currentSizeDependentEffects.GetDieEffects(unitPrototype.HasFlamethrower()).walkingDie : null; } }
        public GameObject dieExplosion { get { return unitPrototype.feedback.dieExplosionEffectEnabled ? currentSizeDependentEffects.GetDieEffects(unitPrototype.HasFlamethrower()).dieExplosion : null; } }
        public GameObject dieTurret { get { return unitPrototype.feedback.dieTurretEffectEnabled ? currentSizeDependentEffects.GetDieEffects(unitPrototype.HasFlamethrower()).dieTurret : null; } }
        public GameObject wreck { get { return unitPrototype.feedback.wreckEffectEnabled ? currentSizeDependentEffects.wreck : null; } }      
    }

    public VehicleEffectPrefabs vehicleEffectPrefabs = new VehicleEffectPrefabs();

    /// <summary>
    /// Looping exhaust effects, one per exhaust transform, created the first time the vehicle is
    /// visible and moving and cleared when it stops.
    /// </summary>
    protected List<Effect> exhaustEffects = new List<Effect>();
    /// <summary>
    /// Attached one-shot bursts for a throttle start; dead entries are pruned before the list is
    /// refilled, so a burst replays only after the previous one has ended.
    /// </summary>
    List<Effect> exhaustStartEffects = new List<Effect>();

    /// <summary>
    /// Every transform whose name contains "exhaust" (unless an earlier branch of the name ladder
    /// matched); both exhaust lists are built over these.
    /// </summary>
    List<Transform> exhaustStartTransforms = new List<Transform>();

    /// <summary>
    /// idleEffectInstances[i] pairs prefab idleEffects[i] with idleEffectTransforms[i]; the
    /// transform list can hold null gaps when slot numbers skip.
    /// </summary>
    List<Effect> idleEffectInstances = new List<Effect>();
    List<Transform> idleEffectTransforms = new List<Transform>();
    /// <summary>
    /// Same pairing as the idle lists, for effects fired by the sync-wheel turn cycle in
    /// UpdateWheels.
    /// </summary>
    List<Effect> cyclicEffectInstances = new List<Effect>();
    List<Transform> cyclicEffectTransforms = new List<Transform>();

    /// <summary>
    /// List membership stays fixed while the anchor swaps: when reversing,
    /// UpdateMovementEffectPositioning reattaches front effects to back points and back effects to
    /// front points.
    /// </summary>
    List<Effect> frontMovementEffects = new List<Effect>();
    List<Effect> backMovementEffects = new List<Effect>();
    List<Effect> chainBackStartEffects = new List<Effect>();
    /// <summary>
    /// Filled from chain_l_f/chain_r_f and chain_l_b/chain_r_b; ClientStart logs an error when the
    /// counts differ because positioning pairs the lists by index.
    /// </summary>
    List<Transform> frontMovementEffectTransforms = new List<Transform>();
    List<Transform> backMovementEffectTransforms = new List<Transform>();

    /// <summary>
    /// Lights instantiated under "light" nodes (_f head, _b tail), created inactive and switched
    /// together by SetLights.
    /// </summary>
    List<UnityEngine.Light> headLights = new List<UnityEngine.Light>();
    List<UnityEngine.Light> tailLights = new List<UnityEngine.Light>();

    /// <summary>
    /// Objects moved to the temp store by DropPart; BeforeDestroy destroys them because they no
    /// longer sit under this vehicle's hierarchy.
    /// </summary>
    List<UnityEngine.GameObject> droppedParts = new List<UnityEngine.GameObject>();

    /// <summary>
    /// Effects added through AddTargetEffect; RemoveTargetEffect takes one out, and BeforeDestroy
    /// stops whatever remains.
    /// </summary>
    List<Effect> targetEffects = new List<Effect>();

    /// <summary>
    /// Seat anchors from the hierarchy. Drivers are kept in hierarchy order, while gunners and
    /// passengers are indexed by the seat number in their name minus one, with nulls padding the
    /// gaps.
    /// </summary>
    List<Transform> drivers = new List<Transform>();
    List<GameObject> gunners = new List<GameObject>();
    List<GameObject> passengers = new List<GameObject>();

    /// <summary>
    /// Four copies of the engine AudioSource played round-robin each time the sync wheels complete
    /// a turn cycle.
    /// </summary>
    protected List<AudioSource> cycleSounds = new List<AudioSource>();

    /// <summary>
    /// Mud shader inputs advanced by UpdateMud each update; Range limits inspector edits to 0..1.
    /// </summary>
    [Range(0f, 1f)]
    public float mudLayerStrength;
    [Range(0f, 1f)]
    public float mudWetness = 1f;
    [Range(0f, 1f)]
    public float mudShallowDeepColorFactor = 0.5f;
    /// <summary>
    /// Per-instance random offsets rolled once in ClientStart: pitch within ±pitchVariation and
    /// engine start delay within 0..delayVariation, so identical vehicles do not sound in lockstep.
    /// </summary>
    protected float pitchVersion;
    protected float delayVersion;
    public float pitchVariation = 0.15f;
    public float delayVariation = 0.25f;
    /// <summary>
    /// Propeller tuning: speeds above propellerMinSpeed show the blurred blend mesh, and the scales
    /// multiply the reference speed and the spin rate.
    /// </summary>
    public float propellerMinSpeed = 5f;
    public float propellerSpeedScale = 5f;
    public float propellerMinSpeedScale = 0.1f;
    public float propellerBlendSpeedScale = 0.25f;
    public float propellerAcceleration = 5f;
    public float propellerDeceleration = 5f;
    /// <summary>
    /// Last values accepted by UpdateEngineSound. acceleration and speedScale drive IsMoving, and
    /// linearSpeedScale gates track sound and front dust; all three drop to zero while the vehicle
    /// is not heard.
    /// </summary>
    protected float acceleration = 0f;
    protected float speedScale;
    protected float linearSpeedScale;
    /// <summary>
    /// Seconds left before the engine sound starts once throttleFeedback turns positive; reset to
    /// delayVersion whenever the engine turns off.
    /// </summary>
    protected float delay;
    /// <summary>
    /// throttle is the target and throttleFeedback the smoothed value chasing it. Feedback above 0
    /// starts the engine, and once it is at or below -0.5 the engine stops.
    /// </summary>
    protected float throttle;
    protected float throttleFeedback;
    /// <summary>
    /// Base chase rate in throttle units per second; UpdateEngineSound quadruples it while the
    /// engine spools up.
    /// </summary>
    protected const float throttleChangePerSec = 0.5f;
    protected const float soundFadePerSec = 1;
    protected bool engineOn;
    public AudioClip hatchOpenSound;
    public AudioClip hatchCloseSound;
    /// <summary>
    /// Either a plain AudioSource on the EngineSound child or a PooledSoundLoop. When both exist
    /// the AudioSource is the one UpdateEngineSound drives.
    /// </summary>
    protected AudioSource engineSound;
    protected PooledSoundLoop engineSoundContainer;
    protected PooledSoundLoop tracksSoundContainer;
    protected float engineBaseVolume;

    protected float tracksBaseVolume;
    /// <summary>
    /// Added as kinematic in ClientStart except for modules on naval levels. OnDie can make it
    /// dynamic for physical wrecks, and UpdateWreck moves or freezes it.
    /// </summary>
    protected Rigidbody kinematicRigidbody;
    /// <summary>
    /// Limit wheel track marks to one per side; ProcessHierarchy sets them on the first rear wheel
    /// it finds on each side.
    /// </summary>
    private bool leftWheelMarkAdded;
    private bool rightWheelMarkAdded;

    private AudioSource audioSource;

    /// <summary>
    /// Level whose smoke effect currently exists; UpdateHpEffects compares it with the level
    /// derived from hp.
    /// </summary>
    private SmokeState smokeState = SmokeState.None;

    private Effect lightSmoke, mediumSmoke, blackSmoke;

    VehicleAnimation currentAnimation = VehicleAnimation.Default;
    private Effect wreckEffect;
    private Effect sinkSpotEffect;
    private Effect walkingDieEffect;
    private Effect dieEffect;
    private Transform dieEffectAttachTransform;

    /// <summary>
    /// Accumulated sync-wheel turn in radians. It starts below π, and each time it passes π one
    /// turn cycle fires in UpdateWheels.
    /// </summary>
    private float turnAccumulator = 2.670354f;

    private Effect tankSinkInWaterEffect;
    private Effect engineStatus;

    private Unit officer;

    /// <summary>
    /// Static profiler section shared by all vehicles, bracketing the whole ClientUpdate body.
    /// </summary>
    private static Profiler.Section profileClientUpdate =
        new Profiler.Section("VehicleFeedback.ClientUpdate", Profiler.Frame.Client);

    /// <summary>
    /// Smoothed steering angle written by UpdateSteering and read by UpdateWheels for steering rigs
    /// and front wheels.
    /// </summary>
    protected Kite.Angle steering = Kite.Angle.Zero;
    /// <summary>
    /// Wheels with "_sync" in the name share one averaged rotation; the others roll independently
    /// by their own travel.
    /// </summary>
    private List<ClientWheel> clientWheels = new List<ClientWheel>();
    private List<ClientWheel> clientSyncWheels = new List<ClientWheel>();

    /// <summary>
    /// Index 0 marks a front, steered wheel; other indices come from the digits in the wheel name
    /// and select its radius in wheelRadii.
    /// </summary>
    class ClientWheel
    {
        internal int index;
        internal Transform transform;
        internal Vector3 lastPosition;
        internal Angle rotation;

        internal ClientWheel(Transform transform, int index)
        {
            this.index = index;
            this.transform = transform;
            // lastPosition starts at the creation position, so the first turn delta measures only
            // motion since then.
            this.lastPosition = transform.position;
        }
    }

    /// <summary>
    /// Track texture scroll state; displacement accumulates forward motion in UV units. It is a
    /// struct, so UpdateChain takes it by ref to keep the changes.
    /// </summary>
    struct Chain
    {
        internal Transform transform;
        internal Material material;
        internal Vector3 lastPosition;
        internal float displacement;
    }

    private List<Telescope> telescopes = new List<Telescope>();

    /// <summary>
    /// Arm pair that shares a numeric index: the node whose name contains "axis" is the piston and
    /// the other is the cylinder. Linear arms ("_y") keep the fixed armLength that
    /// InitializeTelescopes computes; others keep the 2.5 default.
    /// </summary>
    class Telescope
    {
        internal int idx;
        internal Transform cylinder;
        internal Transform piston;
        internal bool linear;
        internal float armLength = 2.5f;

        internal Telescope(int idx)
        {
            this.idx = idx;
        }
    }

    private List<Propeller> propellers = new List<Propeller>();

    /// <summary>
    /// Solid, blurred (_blend) and wreck (_wreck) meshes of one propeller; UpdatePropellers
    /// switches between their renderers by speed.
    /// </summary>
    class Propeller
    {
        internal Transform propeller;
        internal Transform propeller_blend;
        internal Transform propeller_wreck;
        internal Renderer renderer;
        internal Renderer renderer_blend;
        internal Renderer renderer_wreck;
        internal float speed;
        internal float direction = 1f;

        internal Propeller(Transform tra)
        {
            this.propeller = tra;
            // GetComponentsInChildren includes tra itself, and when several children match, the
            // last one found wins for each variant.
            foreach (var child in tra.GetComponentsInChildren<Transform>())
            {
                if (child.name.Contains("_blend"))
                {
                    this.propeller_blend = child;
                }
                if (child.name.Contains("_wreck"))
                {
                    this.propeller_wreck = child;
                }
            }

            // Any name containing "2", for example "propeller_2", spins in the opposite direction.
            if (tra.name.Contains("2"))
            {
                this.direction = -1f;
            }

            this.renderer = this.propeller.GetComponent<Renderer>();
            if (this.propeller_blend)
            {
                this.renderer_blend = this.propeller_blend.GetComponent<Renderer>();
            }
            if (this.propeller_wreck)
            {
                this.renderer_wreck = this.propeller_wreck.GetComponent<Renderer>();
            }
        }
    }

    /// <summary>
    /// Nodes named with "steering"; those whose names start with "neg" get the mirrored yaw in
    /// UpdateWheels.
    /// </summary>
    private List<Transform> steeringRig = new List<Transform>();
    private List<Transform> inverseSteeringRig = new List<Transform>();
    /// <summary>
    /// "grounded" nodes that UpdateRoots counter-rotates so they keep a fixed world heading while
    /// the unit is deployed.
    /// </summary>
    List<Transform> rootedParts = new List<Transform>();
    /// <summary>
    /// Parts toggled by UpdateDeploy: deployUnhide parts show only when deployed, and deployHide
    /// parts start hidden and show only when mobile.
    /// </summary>
    List<GameObject> deployedOnlyParts = new List<GameObject>();
    List<GameObject> mobileOnlyParts = new List<GameObject>();

    /// <summary>
    /// Static flag shared by every vehicle; each vehicle follows it only after its own
    /// vehicleLightToggleTime, which spreads the switching over time.
    /// </summary>
    public static bool vehicleLightsOn = false;

    private bool vehicleLightOn = false;
    private float vehicleLightToggleTime = 0f;

    /// <summary>
    /// Ground decal shown for non-local vehicles that are heard but not seen; soundFeedbackAlpha
    /// fades it up to maxSoundFeedbackAlpha.
    /// </summary>
    private Decal2 soundFeedbackDecal = null;
    private float soundFeedbackAlpha = 0;
    private const float maxSoundFeedbackAlpha = 0.8f;

    /// <summary>
    /// Renderers of the two fortification overlays; those named "_Ruin" show only after the overlay
    /// is ruined.
    /// </summary>
    private List<MeshRenderer> fortifiedRenders = new List<MeshRenderer>();
    private List<MeshRenderer> fortifiedBunkerRenders = new List<MeshRenderer>();
    private GameObject fortifiedInstance;
    private GameObject fortifiedBunkerInstance;
    /// <summary>
    /// Vertical travel of the fortification overlays: state 0 places them fortifiedMinPos below
    /// fortifiedOffset and state 1 places them at it. It is also the water margin used for a
    /// dropped turret.
    /// </summary>
    const float fortifiedMinPos = 1.5f;

    /// <summary>
    /// Divisor for the movement-effects check in ClientUpdate; at 1 the modulo test always passes.
    /// </summary>
    private const int movementEffectsUpdateRate = 1;

    /// <summary>
    /// UpdateSinking runs when (frameCount + unitIdx) is a multiple of this, so different units run
    /// their checks on different frames.
    /// </summary>
    const int sinkingUpdateRate = 5;
    /// <summary>
    /// reverse mirrors the driver's reverseProcessed flag, and a change in it sets
    /// movementEffectTransformSwapNeeded so the effects are re-anchored.
    /// </summary>
    private bool reverse;
    private bool movementEffectTransformSwapNeeded;
    /// <summary>
    /// While all wheels are in water, wheels and chain textures turn three times as far for the
    /// same travel.
    /// </summary>
    private const float wheelsInWaterTurnScale = 3f;
    private bool allWheelsInWater;
    private bool lastAllWheelsInWater;
    private int turnCounter = 0;
    
    /// <summary>
    /// Anchors found by name in ProcessHierarchy. ClientStart first points trackPos, enginePos and
    /// gunPos at the root so they are never null, while hatch and body stay null if their nodes are
    /// missing.
    /// </summary>
    internal Transform hatch;
    internal Transform body;
    internal Transform trackPosL, trackPosR;
    internal Transform enginePos;
    internal Transform gunPos;

    private Chain chainL;
    private Chain chainR;
    private int cycleIndex;
    /// <summary>
    /// sinking is recomputed by UpdateSinking and blocks smoke, movement effects, the wreck effect
    /// and turret dropping.
    /// </summary>
    protected bool sinking = false;
    private bool bogged = false;
    private bool trackDamaged, engineDamaged, hasSteeredWheel;
    protected bool gunDamaged;
    private bool hatchOpened;
    bool moveStarted;
    /// <summary>
    /// Starts true so UpdateDeploy sees a change and plays the matching animation for an initially
    /// undeployed unit.
    /// </summary>
    private bool deployed = true;
    protected bool isDead;

    /// <summary>
    /// Fallback crew animator used when the prototype supplies none.
    /// </summary>
    public RuntimeAnimatorController defaultCrewAnimController;

    /// <summary>
    /// Turret object thrown off by DropTurret; while it is set no second drop happens and
    /// CreateDieEffect uses the turret die prefab.
    /// </summary>
    protected GameObject offTurret = null;

    protected Rigidbody turretPhysics = null;
    private bool sinkingTurret = false;
    private bool sinkingWreck = false;
    protected bool wreckOnFire = false;
    /// <summary>
    /// Stays at MaxValue until CreateWreckEffect rolls it within sinkSpotDelayRange; UpdateSinking
    /// then counts it down.
    /// </summary>
    private float sinkSpotDelay = float.MaxValue;
    private Vector2 sinkSpotDelayRange = new Vector2(0, 0.7f);
    private float sinkSpotEffectProbability = 0.7f;
    private bool wreckFireEffectAdded = false;
    private bool shouldAddSinkSpotEffect = false;

    /// <summary>
    /// Colliders of every dead vehicle, registered in OnDie and removed in BeforeDestroy.
    /// </summary>
    internal static List<Collider> wreckColliders = new List<Collider>();

    private RescueTowingRodFeedback _rescueTowingRod;

    /// <summary>
    /// Created lazily on first access when the prototype has a rescue towing rod, searching under
    /// body for "hook_rod" if ProcessHierarchy found none. For other prototypes it stays null.
    /// </summary>
    internal RescueTowingRodFeedback rescueTowingRod
    {
        get
        {
            if (_rescueTowingRod == null && this.unit.prototype.HasRescueTowingRod())
            {
                if (towingRod == null)
                {
                    towingRod = Utils.FindChildRecursive(body, "hook_rod");
                }
                _rescueTowingRod = new RescueTowingRodFeedback(rescueTowingRodPrefab, towingRod, towingHook);
            }
            return _rescueTowingRod;
        }
    }
    
    /// <summary>
    /// Attachment state last applied by UpdateAttachments; ClientUpdate compares these with
    /// unit.state to decide when to refresh.
    /// </summary>
    private bool armor, elite, camouflage, caveCover;

    internal Transform towingHook, towingRod;
    public Material explosionScorchDecalMaterial;
    public GameObject rescueTowingRodPrefab;

    /// <summary>
    /// Base setup runs first because InitFortification places its overlays relative to
    /// modelInstance.
    /// </summary>
    internal override void InitModel()
    {
        base.InitModel();

        InitFortification();
    }

    /// <summary>
    /// Builds the optional fortification and bunker overlays: each is instantiated at modelInstance
    /// plus fortifiedOffset with the model's rotation, parented to it, put on the Units layer, has
    /// its "_Ruin" renderers hidden and is left inactive until UpdateFortify sees a positive state.
    /// </summary>
    private void InitFortification()
    {
        if (unit.prototype.feedback.fortifiedModel)
        {
            fortifiedInstance = Instantiate(unit.prototype.feedback.fortifiedModel);
            fortifiedInstance.transform.position = modelInstance.transform.position + unit.prototype.feedback.fortifiedOffset;
            fortifiedInstance.transform.rotation = modelInstance.transform.rotation;
            fortifiedInstance.transform.parent = modelInstance.transform;
            fortifiedInstance.layer = LayerMask.NameToLayer("Units");
            // Inactive children are included so ruin meshes that are switched off in the prefab
            // are still collected.
            fortifiedRenders = fortifiedInstance.GetComponentsInChildren<MeshRenderer>(true).ToList();
            foreach (var renderer in fortifiedRenders)
            {
                renderer.gameObject.layer = LayerMask.NameToLayer("Units");
                if (renderer.name.Contains("_Ruin"))
                {
                    renderer.enabled = false;
                }
            }
            fortifiedInstance.SetActive(false);
        }

        if (unit.prototype.feedback.fortifiedBunkerModel)
        {
            fortifiedBunkerInstance = Instantiate(unit.prototype.feedback.fortifiedBunkerModel);
            fortifiedBunkerInstance.transform.position = modelInstance.transform.position + unit.prototype.feedback.fortifiedOffset;
            fortifiedBunkerInstance.transform.rotation = modelInstance.transform.rotation;
            fortifiedBunkerInstance.transform.parent = modelInstance.transform;
            fortifiedBunkerInstance.layer = LayerMask.NameToLayer("Units");
            fortifiedBunkerRenders = fortifiedBunkerInstance.GetComponentsInChildren<MeshRenderer>(true).ToList();
            foreach (var renderer in fortifiedBunkerRenders)
            {
                renderer.gameObject.layer = LayerMask.NameToLayer("Units");
                if (renderer.name.Contains("_Ruin"))
                {
                    renderer.enabled = false;
                }
            }
            fortifiedBunkerInstance.SetActive(false);
        }
    }

    internal override void ClientStart()
    {
        base.ClientStart();

        // Must come before anything reads a VehicleEffectPrefabs getter, since they all
        // dereference unitPrototype.
        vehicleEffectPrefabs.unitPrototype = unit.prototype;

        vehicleAnimation = modelInstance.GetComponent<Animation>();
        if (vehicleAnimation)
        {
            // AlwaysAnimate keeps the legacy Animation advancing even while the model is culled.
            vehicleAnimation.cullingType = AnimationCullingType.AlwaysAnimate;
        }

        PlayAnim(VehicleAnimation.Default);

        // Default anchors to the root, so effects and sounds attached to these have a valid
        // transform even when the model lacks the named nodes.
        trackPosL = transform;
        trackPosR = transform;
        enginePos = transform;
        gunPos = transform;
        bool badWheelRadii = false;
        ProcessHierarchy(modelInstance.transform, MonoBehaviourSingleton<Mission>.instance, ref badWheelRadii);

        // Front and back movement effect points are paired by index when reversing, so unequal
        // counts indicate a model set up wrongly.
        if (frontMovementEffectTransforms.Count != backMovementEffectTransforms.Count)
        {
            Debug.LogError("Movement effect transform points are note correct on this unit: " + unit.name);
        }

        if (unit.prototype.feedback.crewAnimatorController)
        {
            unit.crewAnimatorController = unit.prototype.feedback.crewAnimatorController;
        }
        else
        {
            unit.crewAnimatorController = defaultCrewAnimController;
        }

        // On naval levels, modules lose every collider and get no rigidbody; later code that tests
        // kinematicRigidbody then skips physical wreck motion and sinking movement for them.
        if (MonoBehaviourSingletonEditMode<TerrainManager>.Instance.isNavalLevel && unit.IsModule())
        {
            var collidersToDestroy = base.gameObject.GetComponentsInChildren<Collider>();
            for (int i = collidersToDestroy.Length - 1; i >= 0; i--)
            {
                Destroy(collidersToDestroy[i]);
            }
        }
        else
        {
            kinematicRigidbody = base.gameObject.AddComponent<Rigidbody>();
            kinematicRigidbody.isKinematic = true;
        }

        // Applies the initial damage, wreck and attachment visibility, then syncs hatch and deploy
        // animations to the starting state.
        UpdateWreckAndAttachments();

        UpdateHatch();
        UpdateDeploy();

        // Needs the telescopes that ProcessHierarchy collected, so it runs after the hierarchy
        // walk.
        InitializeTelescopes();

        if (unit.prototype.feedback.engineSound)
        {
            var engineSoundLoc = unit.transform.Find("EngineSound");
            if (engineSoundLoc && unit.prototype.feedback.engineSound)
            {
                this.engineSound = engineSoundLoc.gameObject.GetComponent<AudioSource>();
                if (this.engineSound)
                {
                    this.engineSound.clip = unit.prototype.feedback.engineSound;
                    this.engineSound.loop = true;
                    this.engineSound.Stop();
                    this.engineSound.enabled = false;
                    this.engineBaseVolume = this.engineSound.volume;

                    // cyclicEngineSounds must hold at least four clips, because indices 0..3 are
                    // read; any extra clips are ignored.
                    if (unit.prototype.feedback.cyclicEngineSounds != null && unit.prototype.feedback.cyclicEngineSounds.Length > 0)
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            // Each copy clones the EngineSound object and is reparented under
                            // engineSoundLoc at zero offset, so all cycle sounds play from the
                            // same point.
                            var go = UnityEngine.Object.Instantiate(this.engineSound.gameObject);
                            cycleSounds.Add(go.GetComponent<AudioSource>());
                        }

                        for (int i = 0; i < 4; i++)
                        {
                            cycleSounds[i].clip = unit.prototype.feedback.cyclicEngineSounds[i];
                            cycleSounds[i].transform.parent = engineSoundLoc;
                            cycleSounds[i].transform.localPosition = Vector3.zero;
                            cycleSounds[i].transform.localRotation = Quaternion.identity;
                            cycleSounds[i].loop = false;
                        }
                    }
                }

                // When a PooledSoundLoop is present, its base volume replaces the AudioSource
                // volume read above as engineBaseVolume.
                this.engineSoundContainer = engineSoundLoc.gameObject.GetComponent<PooledSoundLoop>();
                if (this.engineSoundContainer != null)
                {
                    this.engineSoundContainer.InitializePooledLoop(unit.prototype.feedback.engineSound);
                    this.engineBaseVolume = this.engineSoundContainer.GetBaseVolume();
                }
            }
        }

        // Track sound exists only for chain track marks and uses the PooledSoundLoop on the root,
        // optionally with the prototype's override container.
        if (unit.prototype.feedback.trackMarkType2 == TrackMark.TrackMarkType.Chain)
        {
            tracksSoundContainer = this.gameObject.GetComponent<PooledSoundLoop>();
            if (tracksSoundContainer != null)
            {
                if (unit.prototype.feedback.trackSoundOverride != null)
                {
                    tracksSoundContainer.prototypeContainer = unit.prototype.feedback.trackSoundOverride;
                }

                tracksSoundContainer.InitializePooledLoop(null);
                tracksBaseVolume = tracksSoundContainer.GetBaseVolume();
            }
        }

        // Rolled once per instance; delay starts at delayVersion so the very first engine start
        // already waits.
        pitchVersion = UnityEngine.Random.Range(-pitchVariation, pitchVariation);
        delayVersion = UnityEngine.Random.Range(0f, delayVariation);
        delay = delayVersion;
        audioSource = base.gameObject.GetComponent<AudioSource>();
    }

    /// <summary>
    /// Recursive depth-first walk that classifies every descendant by name. A node carrying a Unit
    /// component stops the descent, so seated units are not read as vehicle parts. The early checks
    /// are independent ifs, so one node can take several roles; from "manhole" down it is an
    /// else-if ladder where only the first match counts.
    /// </summary>
    void ProcessHierarchy(Transform hierarchy, Mission mission, ref bool badWheelRadii)
    {
        if (hierarchy.gameObject.GetComponent<Unit>() != null)
        {
            return;
        }

        int n = hierarchy.childCount;
        for (int i = 0; i < n; i++)
        {
            var tr = hierarchy.GetChild(i);

            // Lights are added only when the mission enables vehicle lights and only for ground
            // vehicles; a "light" node without _f or _b gets nothing.
            if (mission.vehicleLights && unit.IsGroundVehicle() && tr.name.Contains("light"))
            {
                GameObject lightNode = null;

                if (tr.name.Contains("_f"))
                {
                    lightNode = Instantiate(MonoBehaviourSingletonEditMode<WeatherControl>.Instance.vehicleHeadLightPrefab);
                    var l = lightNode.GetComponent<UnityEngine.Light>();
                    l.gameObject.SetActive(false);
                    headLights.Add(l);
                }
                else if (tr.name.Contains("_b"))
                {
                    lightNode = Instantiate(MonoBehaviourSingletonEditMode<WeatherControl>.Instance.vehicleTailLightPrefab);
                    var l = lightNode.GetComponent<UnityEngine.Light>();
                    l.gameObject.SetActive(false);
                    tailLights.Add(l);
                }

                if (lightNode)
                {
                    lightNode.transform.position = tr.position;
                    // The prefab's own rotation is applied on top of the node's world rotation,
                    // then the light is parented so it follows the node.
                    lightNode.transform.rotation = tr.rotation * lightNode.transform.rotation;
                    lightNode.transform.parent = tr;
                }
            }

            if (tr.name == "body")
            {
                body = tr;

                // Expedition-support prototypes switch the body's pooled loop to a named fire
                // sound container and also store it as the prototype's fire sound override.
                if (unit.prototype.feedback.expeditionSupport)
                {
                    PooledSoundLoop engineSoundContainer = body.gameObject.GetComponent<PooledSoundLoop>();
                    if (engineSoundContainer != null)
                    {
                        unit.prototype.feedback.fireBurningSoundOverride = PrototypeManager.SoundLoopContainer.Find("expedition_hammerhead_sulfur_fire_sound");
                        engineSoundContainer.prototypeContainer = unit.prototype.feedback.fireBurningSoundOverride;
                        engineSoundContainer.InitializePooledLoop(null);
                    }
                }

                // Deep mud and snow traces are added only for ground vehicles that are neither
                // aircraft, watercraft nor modules, on an object under body dropped to ground
                // height.
                if (unit.prototype.type != UnitType.Aircraft && !unit.IsWatercraft() && !unit.IsModule())
                {
                    if (MonoBehaviourSingletonEditMode<WeatherControl>.Instance.enableMud && MonoBehaviourSingleton<TrackMarkManager>.instance.materials.deepMudTrace)
                    {
                        var traceParent = new GameObject("Mud Trace");
                        traceParent.transform.parent = body;
                        traceParent.transform.position = TerrainManager.AlignToGround(body.position);
                        traceParent.transform.localRotation = Quaternion.identity;
                        AddTrackMark(traceParent.transform, TrackMark.TrackMarkType.Mud);
                    }

                    if (MonoBehaviourSingletonEditMode<WeatherControl>.Instance.enableSnow && MonoBehaviourSingleton<TrackMarkManager>.instance.materials.deepSnowTrace)
                    {
                        var traceParent = new GameObject("Snow Trace");
                        traceParent.transform.parent = body;
                        traceParent.transform.position = TerrainManager.AlignToGround(body.position);
                        traceParent.transform.localRotation = Quaternion.identity;
                        AddTrackMark(traceParent.transform, TrackMark.TrackMarkType.Snow);
                    }
                }
            }

            // The last vertical gun node that is not a wreck, elite or camo variant becomes
            // gunPos.
            if (tr.name.Contains("gun") && tr.name.Contains("vertical") && !tr.name.Contains("wreck") && !tr.name.Contains("elite") && !tr.name.Contains("camo"))
            {
                gunPos = tr;
            }

            // Front wheels get index 0 and are steered in UpdateWheel. Others default to 1 and
            // take the first number in the name, so "wheel_r_03" becomes 3, which then indexes
            // wheelRadii.
            if (tr.name.Contains("wheel_") && !tr.name.Contains("wreck"))
            {
                var wheelIdx = tr.name.Contains("front") ? 0 : 1;
                if (wheelIdx == 0)
                {
                    hasSteeredWheel = true;
                }

                if (wheelIdx == 1)
                {
                    // Only wheel-type track marks are added here, on the first rear wheel found on
                    // each side.
                    if (unit.prototype.feedback.trackMarkType2 == TrackMark.TrackMarkType.Wheel || unit.prototype.feedback.trackMarkType2 == TrackMark.TrackMarkType.DoubleWheel)
                    {
                        if (tr.name.Contains("_l") && !leftWheelMarkAdded)
                        {
                            AddTrackMark(tr, unit.prototype.feedback.trackMarkType2);
                            leftWheelMarkAdded = true;
                        }
                        else if (tr.name.Contains("_r") && !rightWheelMarkAdded)
                        {
                            AddTrackMark(tr, unit.prototype.feedback.trackMarkType2);
                            rightWheelMarkAdded = true;
                        }
                    }
                    var wheelIdStr = System.Text.RegularExpressions.Regex.Match(tr.name, @"\d+").Value;
                    int wheelId;
                    if (Int32.TryParse(wheelIdStr, out wheelId))
                    {
                        wheelIdx = wheelId;
                    }
                }

                if (tr.name.Contains("_sync"))
                {
                    clientSyncWheels.Add(new ClientWheel(tr, wheelIdx));
                }
                else
                {
                    clientWheels.Add(new ClientWheel(tr, wheelIdx));
                }

            }

            // Nodes that share a number merge into one Telescope: for example "telescope_01_axis"
            // becomes the piston and "telescope_01" the cylinder of idx 1. With no digits the idx
            // is 0.
            if (tr.name.StartsWith("telescope") && !tr.name.Contains("wreck"))
            {
                var wheelIdx = 0;
                var wheelIdStr = System.Text.RegularExpressions.Regex.Match(tr.name, @"\d+").Value;
                int wheelId;
                if (Int32.TryParse(wheelIdStr, out wheelId))
                {
                    wheelIdx = wheelId;
                }
                var telescope = telescopes.Find((Telescope t) => t.idx == wheelIdx);
                if (telescope == null)
                {
                    telescope = new Telescope(wheelIdx);
                    telescopes.Add(telescope);
                }
                if (tr.name.IndexOf("axis", 0, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Piston
                    telescope.piston = tr;
                }
                else
                {
                    telescope.cylinder = tr;
                }
                if (tr.name.Contains("_y"))
                {
                    telescope.linear = true;
                }
            }

            if (tr.name.Contains("steering"))
            {
                if (tr.name.StartsWith("neg"))
                {
                    inverseSteeringRig.Add(tr);
                }
                else
                {
                    steeringRig.Add(tr);
                }
            }

            if (tr.name.Contains("grounded"))
            {
                rootedParts.Add(tr);
            }

            if (tr.name == "hook")
            {
                towingHook = tr;
            }

            if (tr.name == "hook_rod")
            {
                towingRod = tr;
            }

            // renderer.material gives this renderer its own material instance, so scrolling one
            // vehicle's track texture does not move other vehicles' tracks.
            if (tr.name == "chain_l")
            {
                var renderer = tr.gameObject.GetComponent<Renderer>();
                chainL.transform = tr;
                chainL.material = renderer.material;
                AddTrackMark(tr, TrackMark.TrackMarkType.Chain);
                trackPosL = tr;
            }

            if (tr.name == "chain_r")
            {
                var renderer = tr.gameObject.GetComponent<Renderer>();
                chainR.transform = tr;
                chainR.material = renderer.material;
                AddTrackMark(tr, TrackMark.TrackMarkType.Chain);
                trackPosR = tr;
            }
           
            // From here on only the first matching name applies, so for example a node named
            // "exhaust_driver" counts only as an exhaust point.
            if (tr.name == "manhole")
            {
                hatch = tr;
            }
            else if (tr.name == "engine")
            {
                enginePos = tr;
            }
            else if (tr.name.Contains("exhaust"))
            {
                exhaustStartTransforms.Add(tr);
            }
            else if (tr.name == "chain_l_f" || tr.name == "chain_r_f")
            {
                frontMovementEffectTransforms.Add(tr);
            }
            else if (tr.name == "chain_l_b" || tr.name == "chain_r_b")
            {
                backMovementEffectTransforms.Add(tr);
            }
            else if (tr.name.StartsWith("driver"))
            {
                drivers.Add(tr);
            }
            else if (tr.name.StartsWith("gunner"))
            {
                // A bare "gunner" is seat 1; otherwise the two characters after "gunner_" are
                // parsed, so "gunner_02" lands in gunners[1]. Names need at least two characters
                // after the prefix.
                int gunnerIdx = -1;
                if (tr.name == "gunner")
                {
                    gunnerIdx = 1;
                }
                else
                {
                    if (!int.TryParse(tr.name.Substring("gunner_".Length, 2), out gunnerIdx))
                        gunnerIdx = -1;
                }
                if (gunnerIdx > 0)
                {
                    int zbIdx = gunnerIdx - 1;
                    // Pads with nulls so seats can be filled out of order; unnumbered gaps stay
                    // null, and UpdateStoredUnits skips them.
                    for (int j = gunners.Count; j <= zbIdx; j++)
                    {
                        gunners.Add(null);
                    }
                    gunners[zbIdx] = tr.gameObject;
                }
                else
                {
                    Debug.LogError("Invalid gunner point name: " + tr.name + " in " + this.name);
                }
            }
            else if (tr.name.StartsWith("passenger"))
            {
                int passagerIdx;
                // "passenger_03" lands in passengers[2]; like gunners, the name needs two
                // characters after the prefix, and failed parses are logged.
                if (int.TryParse(tr.name.Substring("passenger_".Length, 2), out passagerIdx))
                {
                    int zbIdx = passagerIdx - 1;
                    for (int j = passengers.Count; j <= zbIdx; j++)
                    {
                        passengers.Add(null);
                    }
                    passengers[zbIdx] = tr.gameObject;
                }
                else
                {
                    Debug.LogError("Invalid passenger point name: " + tr.name + " in " + this.name);
                }
            }
            else if (tr.name.Contains("deployHide"))
            {
                // deployHide parts start inactive here and are switched by UpdateDeploy
                // afterwards.
                mobileOnlyParts.Add(tr.gameObject);
                tr.gameObject.SetActive(false);
            }
            else if (tr.name.Contains("deployUnhide"))
            {
                deployedOnlyParts.Add(tr.gameObject);
            }
            else if (tr.name.StartsWith("idle_effect_"))
            {
                int effIdx;
                if (Int32.TryParse(tr.name.Substring(12, 2), out effIdx))
                {
                    effIdx--;
                    for (int j = idleEffectTransforms.Count; j <= effIdx; j++)
                    {
                        idleEffectTransforms.Add(null);
                    }
                    idleEffectTransforms[effIdx] = tr;
                }
            }
            else if (tr.name.StartsWith("cyclic_effect_"))
            {
                // Same as idle effects with the 14-character "cyclic_effect_" prefix, so
                // "cyclic_effect_02" fills slot 1.
                int effIdx;
                if (Int32.TryParse(tr.name.Substring(14, 2), out effIdx))
                {
                    effIdx--;
                    for (int j = cyclicEffectTransforms.Count; j <= effIdx; j++)
                    {
                        cyclicEffectTransforms.Add(null);
                    }
                    cyclicEffectTransforms[effIdx] = tr;
                }
            }

            // Only the main propeller node creates a Propeller; its blend and wreck children are
            // found by the constructor. The blend renderer is removed from the base
            // outlineRenderers list.
            if (tr.name.Contains("propeller_") && !tr.name.Contains("_blend") && !tr.name.Contains("_wreck"))
            {
                var propeller = new Propeller(tr);
                propellers.Add(propeller);
                if (propeller.renderer_blend)
                {
                    this.outlineRenderers.Remove(propeller.renderer_blend);
                }
            }

            // Recursion follows classification, so a parent is registered before its children.
            ProcessHierarchy(tr, mission, ref badWheelRadii);
        }

        // Sorting by idx makes UpdateTelescopes process arms in numeric order; it runs at every
        // recursion level, and the last sort at the root is the one that holds.
        if (telescopes.Count > 1)
        {
            telescopes.Sort((Telescope tt1, Telescope tt2) => tt1.idx.CompareTo(tt2.idx));
        }
    }

    /// <summary>
    /// Runs the base update, then the helpers in a fixed order. Steering, wheels, chains, roots,
    /// telescopes, smoke and attachment refresh run only while the vehicle is visible, and wheels
    /// and chains also need camera visibility and movement. Death, fortification, hatch, deploy,
    /// animation, sinking, effects, mud, snow, propellers, lights, trampling and ice run on every
    /// call, each with its own gates.
    /// </summary>
    internal override void ClientUpdate()
    {
        profileClientUpdate.Begin();

        base.ClientUpdate();

        // An inactive model freezes a dynamic wreck rigidbody back to kinematic.
        if (!modelInstance.activeSelf && kinematicRigidbody && !kinematicRigidbody.isKinematic)
        {
            kinematicRigidbody.isKinematic = true;
        }

        if (this.isVisibleByVisibilitySystem)
        {
            if (hasSteeredWheel || steeringRig.Count > 0 || inverseSteeringRig.Count > 0)
            {
                UpdateSteering();
            }

            if (this.isVisibleByCamera && unit.state.currentDriverState.isMoving)
            {
                UpdateWheels();
                UpdateChain(ref chainL);
                UpdateChain(ref chainR);
            }

            UpdateRoots();
            UpdateTelescopes();
            UpdateHpEffects();
            if (!unit.IsWarship())
            {
                // A change in damage or death flags triggers a full wreck and attachment refresh;
                // otherwise a change in attachment flags or pontoon water state refreshes
                // attachments only. Warships skip both.
                if (trackDamaged != unit.state.trackDamaged || engineDamaged != unit.state.engineDamaged || gunDamaged != unit.state.gunDamaged || isDead != unit.isDead)
                {
                    UpdateWreckAndAttachments();
                }
                else if (elite != unit.state.elite || armor != (unit.state.armor || unit.state.armor2) || camouflage != unit.state.camouflage || caveCover != unit.state.caveCover || allWheelsInWater != lastAllWheelsInWater)
                {
                    UpdateAttachments(this.isDead, this.gunDamaged);
                }
            }
        }

        if (!unit.IsWarship())
        {
            // Dead vehicles run wreck physics; living ones update fortification, hatch and deploy
            // instead.
            if (unit.isDead)
            {
                UpdateWreck();
            }
            else
            {
                UpdateFortify();
                UpdateHatch();
                UpdateDeploy();
            }
        }

        UpdateAnimation();

        // Adding unitIdx staggers units, so with sinkingUpdateRate 5 each unit checks sinking on
        // one frame in five, and units check on different frames.
        var checkSink = (Time.frameCount + unit.serverUnit.unitIdx) % sinkingUpdateRate == 0;
        if (checkSink)
        {
            UpdateSinking();
        }

        UpdateIdleEffects();

        var checkMovementEffects = (Time.frameCount + unit.serverUnit.unitIdx) % movementEffectsUpdateRate == 0;
        if (checkMovementEffects)
        {
            UpdateMovementEffects();
        }
        if (MonoBehaviourSingletonEditMode<WeatherControl>.Instance.enableSnow)
        {
            UpdateSnow();
        }
        if (MonoBehaviourSingletonEditMode<WeatherControl>.Instance.enableMud)
        {
            UpdateMud();
        }

        UpdatePropellers();


        // Snow and mud only fill the property block and set the flag; the block is pushed to the
        // renderers once here.
        if (needsToUpdateMaterialProperties)
        {
            UpdateMaterialPropertyBlockVehicle();
        }

        if (MonoBehaviourSingleton<Mission>.instance.vehicleLights)
        {
            UpdateLights();
        }

        if (unit.state.currentDriverState.isMoving)
        {
            UpdateTrample();
        }

        if (MonoBehaviourSingletonEditMode<TerrainManager>.Instance.enableIce)
        {
            UpdateIceCrack();
        }

        // Hatch sounds use PlayOneShot on this source; it is switched off once silent, and
        // UpdateHatch or CloseHatch switch it back on before playing.
        if (this.audioSource && !this.audioSource.isPlaying)
        {
            this.audioSource.enabled = false;
        }

        profileClientUpdate.End();
    }

    /// <summary>
    /// If no clip carries the enum's name, nothing plays and currentAnimation keeps its previous
    /// value, which OnActivated replays.
    /// </summary>
    void PlayAnim(VehicleAnimation anim)
    {
        if (!vehicleAnimation)
        {
            return;
        }

        var animName = anim.ToString();
        foreach (AnimationState s in vehicleAnimation)
        {
            if (s.name == animName)
            {
                vehicleAnimation.Play(anim.ToString());
                currentAnimation = anim;
                break;
            }
        }
    }

    protected void UpdateAnimation()
    {
        // Counts as moving only when the driver state is valid and moving, fuel is available (or
        // the prototype uses none, fuel 0) and tracks are intact.
        bool movingNow = unit.state.currentDriverState.IsValid() && unit.state.currentDriverState.isMoving &&
                         (unit.prototype.fuel == 0 || unit.state.resources.fuel > 0 || unit.state.resources.supply.fuel > 0) && !unit.state.trackDamaged;
        // Move or Stop plays only on a change, so a moving tank that runs dry plays Stop once.
        if (moveStarted != movingNow)
        {
            if (movingNow)
            {
                PlayAnim(VehicleAnimation.Move);
            }
            else
            {
                PlayAnim(VehicleAnimation.Stop);
            }
        }

        moveStarted = movingNow;
    }

    /// <summary>
    /// forced rebuilds the current level's smoke, which ShowUnit needs because HideUnit released
    /// every effect. Nothing happens without a blackSmoke prefab or while sinking.
    /// </summary>
    protected void UpdateHpEffects(bool forced = false)
    {
        if (!vehicleEffectPrefabs.blackSmoke || sinking)
        {
            return;
        }

        // hp is compared with 0.25, 0.5 and 0.75: hp 0.8 gives None, 0.6 Light, 0.3 Medium and 0.1
        // Black, and dead vehicles get None.
        var newSmokeState = isDead ? SmokeState.None :
                            unit.state.hp < 0.25f ? SmokeState.Black :
                            unit.state.hp < 0.50f ? SmokeState.Medium :
                            unit.state.hp < 0.75f ? SmokeState.Light :
                            SmokeState.None;

        if (smokeState != newSmokeState || forced)
        {
            // For each level, its effect is detached if it was the old level or the new level is
            // None, then created if it is the new level; the !lightSmoke checks stop a forced call
            // from doubling an existing effect.
            if (smokeState == SmokeState.Light || newSmokeState == SmokeState.None)
            {
                Effect.DetachAndStop(lightSmoke);
                lightSmoke = null;
            }

            if (newSmokeState == SmokeState.Light && !lightSmoke)
            {
                lightSmoke = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(
                    vehicleEffectPrefabs.lightSmoke, enginePos);
            }

            if (smokeState == SmokeState.Medium || newSmokeState == SmokeState.None)
            {
                Effect.DetachAndStop(mediumSmoke);
                mediumSmoke = null;
            }

            if (newSmokeState == SmokeState.Medium && !mediumSmoke)
            {
                mediumSmoke = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(
                    vehicleEffectPrefabs.mediumSmoke, enginePos);
            }

            if (smokeState == SmokeState.Black || newSmokeState == SmokeState.None)
            {
                Effect.DetachAndStop(blackSmoke);
                blackSmoke = null;
            }

            if (newSmokeState == SmokeState.Black && !blackSmoke)
            {
                blackSmoke = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(
                    vehicleEffectPrefabs.blackSmoke, enginePos);
            }

            smokeState = newSmokeState;
        }
    }

    /// <summary>
    /// Drives engine sound, track sound and all terrain movement effects from driver state. Speeds
    /// are normalized, so 1 means top speed: compositeSpeed / maxMoveSpeed feeds the engine and
    /// movementSpeed / maxMoveSpeed gates dust and track sound.
    /// </summary>
    protected virtual void UpdateMovementEffects()
    {
        if (sinking) { return; }

        float newSpeed = 0;
        float newLinearSpeed = 0;
        float newAcc = 0;
        float throttlePerSec = throttleChangePerSec;

        if (unit.state.currentDriverState.IsValid())
        {
            if (!unit.isDead && !unit.IsAbandoned())
            {
                float turningSpeed = Mathf.Abs(unit.state.currentDriverState.turningAcceleration);

                newAcc = unit.state.currentDriverState.acceleration / unit.state.currentDriverState.maxAcceleration;
                newSpeed = unit.state.currentDriverState.compositeSpeed / unit.state.currentDriverState.maxMoveSpeed;
                newLinearSpeed = unit.state.currentDriverState.movementSpeed / unit.state.currentDriverState.maxMoveSpeed;
                // A change of direction marks the effects for re-anchoring in
                // UpdateMovementEffectPositioning.
                var prevReverse = reverse;
                reverse = unit.state.currentDriverState.reverseProcessed;
                if (reverse != prevReverse)
                {
                    movementEffectTransformSwapNeeded = true;
                }
                if (reverse)
                {
                    newAcc *= -1;
                }
                // Turning in place from near-idle throttle counts as full acceleration, so pivot
                // turns still rev the engine.
                if (this.throttle < 0.1f && turningSpeed > 0)
                {
                    newAcc = 1;
                }
            }

            // Any acceleration beyond ±5 is discarded and the previous accepted value reused.
            if (Mathf.Abs(newAcc) > 5)
            {
                newAcc = this.acceleration;
            }

            bool newEngineStarted = false;
            // While being rescue-towed the engine sound is not updated, so no start burst fires
            // and the stored speeds stay as they were.
            if (!(this.unit.IsBeingRescueTowed()))
            {
                newEngineStarted = UpdateEngineSound(newSpeed, newLinearSpeed, newAcc, throttlePerSec);
            }
            // Front dust and track sound need more than a quarter of top linear speed, for example
            // 0.3 when moving at 30% of maxMoveSpeed.
            if (this.isVisibleByVisibilitySystem && linearSpeedScale > 0.25f)
            {
                if (this.tracksSoundContainer)
                {
                    this.tracksSoundContainer.UpdatePooledLoop(this.transform, true, this.tracksBaseVolume * Mathf.Clamp(this.linearSpeedScale, 0.1f, 1f), 1 + pitchVersion, true);
                }

                TurnOnFrontMovementEffects();
            }
            else
            {
                if (this.tracksSoundContainer)
                {
                    this.tracksSoundContainer.UpdatePooledLoop(this.transform, false, 0, 0, false);
                }

                TurnOffFrontMovementEffects();
            }

            // IsMoving reads the acceleration and speed that UpdateEngineSound has just stored.
            if (isVisibleByVisibilitySystem && IsMoving())
            {
                if (exhaustEffects.Count == 0)
                {
                    for (int i = 0; i < exhaustStartTransforms.Count; i++)
                    {
                        exhaustEffects.Add(MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(
                            vehicleEffectPrefabs.exhaust, exhaustStartTransforms[i]));
                    }
                }

                TurnOnBackMovementEffects();
            }
            else
            {
                TurnOffBackMovementEffects();
                Effect.DetachAndStop(exhaustEffects);
                exhaustEffects.Clear();
            }


            if (this.isVisibleByVisibilitySystem)
            {
                // The ray origin for the snowfall effect is shifted 15% of unitSize toward the
                // direction of travel, forward or back depending on reverse.
                var rayOffset = (reverse ? Vector3.back : Vector3.forward) * 0.15f * unit.prototype.unitSize;
                UpdateSnowfallEffect(vehicleEffectPrefabs.snowfall, this.body, rayOffset);

                UpdateWaterFoamEffects();
            }

            // Start bursts fire only on the frame UpdateEngineSound reports a throttle start from
            // idle. In reverse the start dust comes from the front points and is flipped.
            if (isVisibleByVisibilitySystem && newEngineStarted)
            {
                Effect.RemoveDeadEffects(exhaustStartEffects);
                if (exhaustStartEffects.Count == 0)
                {
                    for (int i = 0, cnt = exhaustStartTransforms.Count; i < cnt; i++)
                    {
                        exhaustStartEffects.Add(MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(
                            vehicleEffectPrefabs.exhaustStart, exhaustStartTransforms[i]));
                    }
                }

                Effect.RemoveDeadEffects(chainBackStartEffects);
                if (chainBackStartEffects.Count == 0)
                {
                    var effectName = vehicleEffectPrefabs.chainBackStartEffectGroupName;
                    if (!reverse)
                    {
                        for (int i = 0; i < backMovementEffectTransforms.Count; i++)
                        {
                            var terrain = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(backMovementEffectTransforms[i].position).terrain;
                            var prefab = TerrainEffectTable.instance.GetEffectPrefab(effectName, terrain);

                            if (prefab)
                            {
                                chainBackStartEffects.Add(
                                    MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(
                                    prefab, backMovementEffectTransforms[i]));
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < frontMovementEffectTransforms.Count; i++)
                        {
                            var terrain = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(frontMovementEffectTransforms[i].position).terrain;
                            var prefab = TerrainEffectTable.instance.GetEffectPrefab(effectName, terrain);

                            if (prefab)
                            {
                                var effect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(prefab, frontMovementEffectTransforms[i]);
                                effect.SetReverseDirection();
                                chainBackStartEffects.Add(effect);
                            }
                        }
                    }
                }
            }

            if (isVisibleByVisibilitySystem)
            {
                // Runs last so that effects created above this update are attached and snapped to
                // the surface in the same pass.
                UpdateMovementEffectPositioning();
            }

        }
    }

    /// <summary>
    /// Visible vehicles are always heard; unseen ones only when SoundApparent allows.
    /// </summary>
    bool IsHeard()
    {
        return this.isVisibleByVisibilitySystem || SoundApparent();
    }

    /// <summary>
    /// Returns true only on the frame a throttle starts from idle. While audible, the target is a
    /// 1.2 start burst at four times the rate, held until feedback reaches 1.2, and afterwards
    /// cruise at max(speed × 0.5, acceleration) clamped to 0..0.5. When inaudible, feedback decays
    /// at soundFadePerSec and the stored speeds are zeroed.
    /// </summary>
    protected bool UpdateEngineSound(float newSpeed, float newLinearSpeed, float newAcc, float throttlePerSec)
    {
        if (!this.engineSound && !this.engineSoundContainer)
        {
          return false;
        }

        var newThrutleStarted = false;
        bool speedChanged = true;
        if (IsHeard())
        {
            // For example, acceleration 0.0 last update and newAcc 1.0 now gives throttle 1.2, a
            // fourfold rate and a reported start.
            if (this.acceleration < 0.05f && newAcc > 0.5f)
            {
                // New throttle starting from the idle state
                throttle = 1.2f;
                throttlePerSec *= 4;
                newThrutleStarted = true;
            }
            else if (this.throttle > 1 && this.throttleFeedback < 1.2f)
            {
                // Still initiating speed
                throttle = 1.2f;
                throttlePerSec *= 4;
            }
            else
            {
                // While moving speed will increase with the speed,
                // but in limits of 0 - 0.5 range
                throttle = Mathf.Clamp(Mathf.Max(newSpeed * 0.5f, newAcc), 0, 0.5f);
            }

            // Stored only while heard; IsMoving and the movement effect gates read these values.
            this.acceleration = newAcc;
            this.speedScale = newSpeed;
            this.linearSpeedScale = newLinearSpeed;

            var throttleDiff = this.throttle - this.throttleFeedback;
            // For example, throttle 0.5, feedback 0.2, rate 0.5 per second and deltaTime 0.02
            // raise feedback by min(0.01, 0.3) to 0.21; the Min stops it overshooting the target.
            if (this.throttle > 0.05f)
            {
                this.throttleFeedback +=
                    Mathf.Sign(throttleDiff) *
                    Mathf.Min(throttlePerSec * Time.deltaTime, Mathf.Abs(throttleDiff));
                    // Smoothly reach the new speed
                    // Don't feedback the new speed right away
            }
            else if (this.throttleFeedback > -0.5f)
            {
                // No activity - turning off sound 
                this.throttleFeedback -= throttlePerSec * Time.deltaTime;
            }
        }
        else
        {
            speedChanged = false;
            if (this.throttleFeedback > -0.5f)
            {
                // No activity - turning off sound 
                this.throttleFeedback -= soundFadePerSec * Time.deltaTime;
            }

            acceleration = 0.0f;
            speedScale = 0.0f;
            linearSpeedScale = 0.0f;
        }

        // Once feedback turns positive the engine waits out the per-instance delay before playing.
        if (this.throttleFeedback > 0 && !engineOn)
        {
            if (this.delay > 0)
            {
                this.delay -= Time.deltaTime;
            }

            if (this.delay <= 0)
            {
                if (this.engineSound)
                {
                    this.engineSound.enabled = true;
                    this.engineSound.Play();
                }
                this.engineOn = true;
            }
        }

        if (this.throttleFeedback > -0.5f)
        {
            // Feedback 0 gives pitch 0.75 + pitchVersion and 0.3 of the base volume, while
            // feedback 1 gives pitch 1.25 + pitchVersion and full volume; the 0.1 floor applies
            // below about -0.29.
            float pitch = 0.75f + 0.5f * this.throttleFeedback + pitchVersion;
            float volume = this.engineBaseVolume *
                Mathf.Clamp(0.3f + this.throttleFeedback * 0.7f, 0.1f, 1);

            if (engineSound)
            {
                // An inaudible vehicle keeps its last pitch and only its volume follows the fade.
                if (speedChanged)
                {
                    engineSound.pitch = pitch;
                }
                engineSound.volume = volume;
            }
            else if (this.engineSoundContainer)
            {
                this.engineSoundContainer.UpdatePooledLoop(this.transform, this.engineOn, volume, pitch, speedChanged);
            }
        }
        else if (engineOn)
        {
            // Reached once feedback is at or below -0.5 while the engine is on; delay is reset so
            // the next start waits again.
            if (engineSound)
            {
                engineSound.Stop();
                engineSound.enabled = false;  
            }
            else if (this.engineSoundContainer)
            {
                this.engineSoundContainer.UpdatePooledLoop(this.transform, false, 0, 0, false);
            }

            engineOn = false;
            delay = delayVersion;
        }

        return newThrutleStarted;
    }

    /// <summary>
    /// The first call builds one effect per front point from the terrain beneath it, falling back
    /// to the group's default prefab. Later calls re-check the terrain under each effect and, when
    /// it maps to another prefab, replace the effect under the same parent with the same reversed
    /// flag. A terrain with no entry stops the effect but keeps it in the list.
    /// </summary>
    private void TurnOnFrontMovementEffects()
    {
        var effectName = vehicleEffectPrefabs.chainEffectGroupName;

        if (frontMovementEffects.Count == 0)
        {
            for (int i = 0; i < frontMovementEffectTransforms.Count; i++)
            {
                var terrain = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(frontMovementEffectTransforms[i].position).terrain;
                var prefab = TerrainEffectTable.instance.GetEffectPrefab(effectName, terrain);
                if (!prefab)
                {
                    prefab = TerrainEffectTable.instance.GetDefaultEffectPrefab(effectName);
                }

                if (!prefab)
                {
                    Debug.LogError("Effect group: " + effectName + " has no default effect set.");
                }

                frontMovementEffects.Add(MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(
                    prefab, frontMovementEffectTransforms[i]));
            }

            // New effects start on the forward points, and the flag lets positioning move them if
            // the vehicle is reversing.
            movementEffectTransformSwapNeeded = true;
        }
        else
        {
            for (int i = 0; i < frontMovementEffects.Count; i++)
            {
                var terrain = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(frontMovementEffects[i].transform.position).terrain;
                var newPrototype = TerrainEffectTable.instance.GetEffectPrefab(effectName, terrain);

                if (newPrototype == null)
                {
                    frontMovementEffects[i].StopEffect(false);
                    continue;
                }

                if (frontMovementEffects[i].prototype == newPrototype)
                {
                    if (!frontMovementEffects[i].on)
                    {
                        frontMovementEffects[i].PlayEffect();
                    }
                }
                else
                {
                    // The replacement goes under the current parent, which is the swapped point
                    // while reversing, so its anchor is kept.
                    var parent = frontMovementEffects[i].transform.parent;
                    var reversed = frontMovementEffects[i].isReversed;
                    Effect.DetachAndStop(frontMovementEffects[i]);
                    frontMovementEffects[i] = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(
                        newPrototype, parent);
                    if (reversed)
                    {
                        frontMovementEffects[i].SetReverseDirection();
                    }
                }
            }
        }
    }

    private void TurnOffFrontMovementEffects()
    {
        Effect.DetachAndStop(frontMovementEffects);
        frontMovementEffects.Clear();
    }

    /// <summary>
    /// Mirror of TurnOnFrontMovementEffects, using the back group name and the back points.
    /// </summary>
    private void TurnOnBackMovementEffects()
    {
        var effectName = vehicleEffectPrefabs.chainBackEffectGroupName;

        if (backMovementEffects.Count == 0)
        {
            for (int i = 0; i < backMovementEffectTransforms.Count; i++)
            {
                var terrain = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(backMovementEffectTransforms[i].position).terrain;
                var prefab = TerrainEffectTable.instance.GetEffectPrefab(effectName, terrain);
                if (!prefab)
                {
                    prefab = TerrainEffectTable.instance.GetDefaultEffectPrefab(effectName);
                }

                if (!prefab)
                {
                    Debug.LogError("Effect group: " + effectName + " has no default effect set.");
                }

                backMovementEffects.Add(MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(
                    prefab, backMovementEffectTransforms[i]));
            }

            movementEffectTransformSwapNeeded = true;
        }
        else
        {
            for (int i = 0; i < backMovementEffects.Count; i++)
            {
                var terrain = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(backMovementEffects[i].transform.position).terrain;
                var newPrototype = TerrainEffectTable.instance.GetEffectPrefab(effectName, terrain);

                if (newPrototype == null)
                {
                    backMovementEffects[i].StopEffect(false);
                    continue;
                }

                if (backMovementEffects[i].prototype == newPrototype)
                {
                    if (!backMovementEffects[i].on)
                    {
                        backMovementEffects[i].PlayEffect();
                    }
                }
                else
                {
                    var parent = backMovementEffects[i].transform.parent;
                    var reversed = backMovementEffects[i].isReversed;
                    Effect.DetachAndStop(backMovementEffects[i]);
                    backMovementEffects[i] = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(
                        newPrototype, parent);
                    if (reversed)
                    {
                        backMovementEffects[i].SetReverseDirection();
                    }
                }
            }
        }
    }

    private void TurnOffBackMovementEffects()
    {
        Effect.DetachAndStop(backMovementEffects);
        backMovementEffects.Clear();
    }

    /// <summary>
    /// While reversing, front effects move to the back points and back effects to the front points,
    /// and both are flipped; driving forward restores both. Each pairing stops at the shorter of
    /// the two lists. Every call then snaps all movement effects to the surface.
    /// </summary>
    private void UpdateMovementEffectPositioning()
    {
        if (movementEffectTransformSwapNeeded)
        {
            if (reverse)
            {
                var limit = Mathf.Min(frontMovementEffects.Count, backMovementEffectTransforms.Count);
                for (int i = 0; i < limit; i++)
                {
                    if (frontMovementEffects[i])
                    {
                        frontMovementEffects[i].Attach(backMovementEffectTransforms[i], true, false);
                        if (!frontMovementEffects[i].isReversed)
                        {
                            frontMovementEffects[i].SetReverseDirection();
                        }
                    }
                }

                limit = Mathf.Min(backMovementEffects.Count, frontMovementEffectTransforms.Count);
                for (int i = 0; i < limit; i++)
                {
                    if (backMovementEffects[i])
                    {
                        backMovementEffects[i].Attach(frontMovementEffectTransforms[i], true, false);
                        if (!backMovementEffects[i].isReversed)
                        {
                            backMovementEffects[i].SetReverseDirection();
                        }
                    }
                }
            }
            else
            {
                var limit = Mathf.Min(frontMovementEffects.Count, frontMovementEffectTransforms.Count);
                for (int i = 0; i < limit; i++)
                {
                    if (frontMovementEffects[i])
                    {
                        frontMovementEffects[i].Attach(frontMovementEffectTransforms[i], true, false);
                        if (frontMovementEffects[i].isReversed)
                        {
                            frontMovementEffects[i].SetReverseDirection();
                        }
                    }
                }

                limit = Mathf.Min(backMovementEffects.Count, backMovementEffectTransforms.Count);
                for (int i = 0; i < limit; i++)
                {
                    if (backMovementEffects[i])
                    {
                        backMovementEffects[i].Attach(backMovementEffectTransforms[i], true, false);
                        if (backMovementEffects[i].isReversed)
                        {
                            backMovementEffects[i].SetReverseDirection();
                        }
                    }
                }
            }

            movementEffectTransformSwapNeeded = false;
        }

        // Runs on every call, not only after a swap, so effects follow the water or ground height
        // as the vehicle moves.
        var count = frontMovementEffects.Count;
        for (int i = 0; i < count; i++)
        {
            AlignEffectToSurface(frontMovementEffects[i]);
        }

        count = backMovementEffects.Count;
        for (int i = 0; i < count; i++)
        {
            AlignEffectToSurface(backMovementEffects[i]);
        }

        count = chainBackStartEffects.Count;
        for (int i = 0; i < count; i++)
        {
            AlignEffectToSurface(chainBackStartEffects[i]);
        }
    }

    /// <summary>
    /// Idle effects are created once while the vehicle is visible and alive, and later only
    /// replayed; otherwise they are stopped but kept. The count is the smaller of prefabs and
    /// points, so three prefabs and two idle_effect nodes give two effects.
    /// </summary>
    private void UpdateIdleEffects()
    {
        if (isVisibleByVisibilitySystem && !isDead)
        {
            if (idleEffectInstances.Count == 0)
            {
                var limit = Mathf.Min(vehicleEffectPrefabs.idleEffects.Length, idleEffectTransforms.Count);
                for (int i = 0; i < limit; i++)
                {
                    idleEffectInstances.Add(MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(
                        vehicleEffectPrefabs.idleEffects[i], idleEffectTransforms[i]));
                }
            }
            else
            {
                for (int i = 0, cnt = idleEffectInstances.Count; i < cnt; i++)
                {
                    if (idleEffectInstances[i] && !idleEffectInstances[i].on)
                    {
                        idleEffectInstances[i].PlayEffect();
                    }
                }
            }
        }
        else
        {
            for (int i = 0, cnt = idleEffectInstances.Count; i < cnt; i++)
            {
                if (idleEffectInstances[i])
                {
                    idleEffectInstances[i].StopEffect();
                }
            }
        }
    }

    private void DetachIdleEffects()
    {
        for (int i = 0, cnt = idleEffectInstances.Count; i < cnt; i++)
        {
            if (idleEffectInstances[i])
            {
                Effect.DetachAndStop(idleEffectInstances[i]);
            }
        }
    }

    /// <summary>
    /// Uses the parent's position as the reference, not the effect's own, so repeated calls do not
    /// drift. Water types snap to the water level, ocean types to wave height, and mud and snow to
    /// the ground; every other terrain leaves the effect where it is.
    /// </summary>
    private void AlignEffectToSurface(Effect effect)
    {
        if (!effect)
        {
            return;
        }

        var worldPos = effect.transform.parent.position;
        var surface = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(worldPos);

        switch (surface.terrain)
        {
            case SurfaceTypes.TerrainType.InfantryOnlyFord:
            case SurfaceTypes.TerrainType.Swamp:
            case SurfaceTypes.TerrainType.SwampWithLightVegetation:
            case SurfaceTypes.TerrainType.FordWithLightVegetation:
            case SurfaceTypes.TerrainType.SailableFord:
            case SurfaceTypes.TerrainType.SailableDeepWater:
            case SurfaceTypes.TerrainType.Ford:
            case SurfaceTypes.TerrainType.Riverbed:
                effect.transform.position = TerrainManager.AlignToWater(worldPos);
                break;
            case SurfaceTypes.TerrainType.OceanFord:
            case SurfaceTypes.TerrainType.OceanDeepWater:
            case SurfaceTypes.TerrainType.OceanInfantryOnlyFord:
            case SurfaceTypes.TerrainType.SailableOceanFord:
            case SurfaceTypes.TerrainType.SailableOceanDeepWater:
                effect.transform.position = TerrainManager.AlignToWaterWithWaves(worldPos);
                break;
            case SurfaceTypes.TerrainType.Mud:
            case SurfaceTypes.TerrainType.Snow:
            case SurfaceTypes.TerrainType.ShallowMud:
                effect.transform.position = TerrainManager.AlignToGround(worldPos);
                break;
        }
    }

    /// <summary>
    /// Releases every effect and pooled sound and hides the fortification renderers; ShowUnit later
    /// rebuilds smoke and wreck state.
    /// </summary>
    protected override void HideUnit()
    {
        base.HideUnit();
        ReleaseAllEffects();
        ReleasePooledSounds();

        for (int i = 0, cnt = fortifiedRenders.Count; i < cnt; i++)
        {
            fortifiedRenders[i].enabled = false;
        }

        for (int i = 0, cnt = fortifiedBunkerRenders.Count; i < cnt; i++)
        {
            fortifiedBunkerRenders[i].enabled = false;
        }
    }

    /// <summary>
    /// forced smoke recreation is needed here because HideUnit dropped the smoke references.
    /// </summary>
    protected override void ShowUnit(bool forceFade)
    {
        base.ShowUnit(forceFade);

        UpdateHpEffects(true);

        UpdateWreckAndAttachments();
    }

    /// <summary>
    /// Moving means acceleration above 0.1 or speed above 35% of maximum; both are zeroed while the
    /// vehicle is not heard, so an unheard vehicle reports not moving.
    /// </summary>
    protected override bool IsMoving()
    {
        return acceleration > 0.1f || speedScale > 0.35f;
    }

    /// <summary>
    /// Scroll equals forward travel in unit-local z times chainUVScale, so moving 2 units forward
    /// with a scale of 0.5 adds 1 to the offset (3 when all wheels are in water). Reversing gives
    /// negative z and scrolls the texture back. Stationary cargo keeps its offset but still records
    /// its position.
    /// </summary>
    private void UpdateChain(ref Chain chain)
    {
        if (!chain.material)
        {
          return;
        }

        Vector3 currentPosition = chain.transform.position;

        if (!unit.IsStationaryCargo())
        {
            var delta = (Quaternion.Inverse(unit.transform.rotation) * (currentPosition - chain.lastPosition)).z * unit.prototype.feedback.chainUVScale;
            if (allWheelsInWater)
            {
                delta *= wheelsInWaterTurnScale;
            }
            chain.displacement += delta;
        }
        chain.material.SetTextureOffset("_MainTex", new Vector2(chain.displacement, 0));
        chain.lastPosition = currentPosition;
    }

    /// <summary>
    /// When towing or towed (with a rod), steering is the angle between the rod's forward and the
    /// vehicle's forward. Otherwise it is turningSpeed clamped to ±π radians, negated and flipped
    /// in reverse. The result is clamped to steeringLimit degrees and then limited to 180 degrees
    /// per second of change.
    /// </summary>
    protected void UpdateSteering()
    {
        // lastSteering is taken before the early returns; stationary cargo snaps straight to zero
        // without that rate limit.
        var lastSteering = steering;
        if (!unit.state.currentDriverState.IsValid())
        {
            return;
        }
        if (this.unit.IsStationaryCargo())
        {
            steering = Angle.Zero;
            return;
        }
      
        if (towingRod != null && (unit.prototype.towingMode != TowingMode.None || this.unit.HasMasterUnit()))
        {
            var right = transform.rotation * Vector3.forward;
            var towing = towingRod.transform.rotation * Vector3.forward;
            steering = Angle.AngleBetween(towing, right);
        }
        else
        {
            var flip = unit.state.currentDriverState.reverseProcessed ? -1 : 1;
            steering = Angle.FromRadian(-Mathf.Clamp(unit.state.currentDriverState.turningSpeed, -Mathf.PI, Mathf.PI) * flip);
        }
        steering.degrees = Mathf.Clamp(steering.degrees, -unit.prototype.feedback.steeringLimit, unit.prototype.feedback.steeringLimit);

        steering = Angle.MoveTowards(lastSteering, steering, 180f * Time.deltaTime);
    }

    /// <summary>
    /// Steering rigs get yaw ±steering, independent wheels roll by their own travel, and sync
    /// wheels share the average turn, which is stored on the first sync wheel's rotation and copied
    /// to all of them.
    /// </summary>
    private void UpdateWheels()
    {
        lastAllWheelsInWater = this.allWheelsInWater;
        this.allWheelsInWater = (unit.serverUnit.serverModel as VehicleServerModel).allWheelsInWater;

        Quaternion rot = Quaternion.identity;
        Quaternion invRot = Quaternion.identity;
        var steerCount = steeringRig.Count;
        var invSteerCount = inverseSteeringRig.Count;
        if (steerCount > 0)
        {
            rot = Quaternion.AngleAxis(steering.degrees, Vector3.up);
        }
        if (invSteerCount > 0)
        {
            invRot = Quaternion.AngleAxis(-steering.degrees, Vector3.up);
        }

        for (int i = 0; i < steerCount; i++)
        {
            steeringRig[i].localRotation = rot;
        }
        for (int i = 0; i < invSteerCount; i++)
        {
            inverseSteeringRig[i].localRotation = invRot;
        }

        for (int i = 0, cnt = clientWheels.Count; i < cnt; i++)
        {
            UpdateWheel(clientWheels[i], Angle.FromDegrees(steering.degrees));
        }

        if (this.clientSyncWheels.Count > 0)
        {
            var turn = 0f;
            for (int i = 0, n = clientSyncWheels.Count; i < n; i++)
            {
                turn += GetClientWheelTurnInRadians(this.clientSyncWheels[i]);
            }
            turn /= clientSyncWheels.Count;
            this.clientSyncWheels[0].rotation += Angle.FromRadian(turn);
            var rotation = Quaternion.AngleAxis(this.clientSyncWheels[0].rotation.degrees, Vector3.right);
            for (int i = 0, n = clientSyncWheels.Count; i < n; i++)
            {
                this.clientSyncWheels[i].transform.localRotation = rotation;
            }

            // The averaged turn also feeds the cycle counter that drives round-robin engine clicks
            // and cyclic effects.
            this.turnAccumulator += turn;

            var turnOverTwoPi = false;

            // Every whole π is removed, but the flag makes a single frame count as at most one
            // cycle, however far the wheels turned.
            while (this.turnAccumulator > Mathf.PI)
            {
                this.turnAccumulator -= Mathf.PI;
                turnOverTwoPi = true;
            }

            if (turnOverTwoPi)
            {
                this.turnCounter++;
                if (this.cycleSounds.Count > 0 && this.IsHeard())
                {
                    // With four sounds cycleIndex runs 1, 2, 3, 0 and so on; pitch and volume
                    // follow the engine's throttleFeedback formula, with ±0.05 random pitch
                    // jitter.
                    this.cycleIndex = (this.cycleIndex + 1) % this.cycleSounds.Count;
                    this.cycleSounds[this.cycleIndex].pitch = 0.75f + 0.5f * throttleFeedback + UnityEngine.Random.Range(-0.05f, 0.05f);
                    this.cycleSounds[this.cycleIndex].volume = this.engineBaseVolume *
                        Mathf.Clamp(0.3f + this.throttleFeedback * 0.7f, 0.1f, 1);
                    this.cycleSounds[this.cycleIndex].enabled = true;
                    this.cycleSounds[this.cycleIndex].Play();
                }

                // Cyclic effects fire on every second cycle and are created lazily at the first
                // such cycle.
                if (vehicleEffectPrefabs.cyclicEffects.Length > 0 && turnCounter % 2 == 0)
                {
                    if (cyclicEffectInstances.Count == 0)
                    {
                        var limit = Mathf.Min(vehicleEffectPrefabs.cyclicEffects.Length, cyclicEffectTransforms.Count);
                        for (int i = 0; i < limit; i++)
                        {
                            cyclicEffectInstances.Add(MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(
                                vehicleEffectPrefabs.cyclicEffects[i], cyclicEffectTransforms[i], false));
                        }
                    }
                    for (int i = 0, cnt = cyclicEffectInstances.Count; i < cnt; i++)
                    {
                        if (cyclicEffectInstances[i])
                        {
                            cyclicEffectInstances[i].PlayEffect();
                        }
                    }
                }

            }
        }       
    }

    private void DetachCyclicEffects()
    {
        for (int i = 0, cnt = cyclicEffectInstances.Count; i < cnt; i++)
        {
            if (cyclicEffectInstances[i])
            {
                Effect.DetachAndStop(cyclicEffectInstances[i]);
            }
        }
    }

    /// <summary>
    /// Turn angle equals forward travel divided by wheel radius, so 0.5 units forward on radius
    /// 0.25 gives 2 radians. Indices beyond wheelRadii use radius 1. In water the travel is
    /// tripled.
    /// </summary>
    private float GetClientWheelTurnInRadians(ClientWheel wheel)
    {
        if (this.unit.IsStationaryCargo())
        {
            return 0.0f;
        }
        var currentPosition = wheel.transform.position;
        var delta = (Quaternion.Inverse(this.unit.transform.rotation) * (currentPosition - wheel.lastPosition)).z;

        var radius = wheel.index >= unit.prototype.feedback.wheelRadii.Length
            ? 1f
            : unit.prototype.feedback.wheelRadii[wheel.index];

        if (allWheelsInWater)
        {
            delta *= wheelsInWaterTurnScale;
        }

        // lastPosition is updated before the radius check, so a bad radius does not build up
        // travel for later calls.
        wheel.lastPosition = currentPosition;

        if (radius <= 0)
        {
            Debug.LogError("" + unit.prototype.name + " has invalid wheel radius " + radius + " at index " + wheel.index);
            return 0;
        }

        return delta / radius;
    }

    /// <summary>
    /// Front wheels (index 0) get roll plus steering yaw in one Euler rotation, and all others roll
    /// about local x only.
    /// </summary>
    private void UpdateWheel(ClientWheel wheel, Angle steering)
    {
        wheel.rotation += Angle.FromRadian(GetClientWheelTurnInRadians(wheel));

        if (wheel.index == 0)
        {
            wheel.transform.localRotation = Quaternion.Euler(wheel.rotation.degrees, steering.degrees, 0);
        }
        else
        {
            wheel.transform.localRotation = Quaternion.AngleAxis(wheel.rotation.degrees, Vector3.right);
        }
    }

    /// <summary>
    /// For linear arms only, fixes armLength from the rest pose in the vehicle's local z-y plane. h
    /// is the perpendicular distance from the cylinder pivot to the piston's axis line, and
    /// armLength = h / sin(angle between the two axes). When h is 0.05 or less the axes are nearly
    /// in line and the straight distance is used.
    /// </summary>
    private void InitializeTelescopes()
    {
        for (int i = 0, n = telescopes.Count; i < n; i++)
        {
            var t = telescopes[i];
            if (!t.cylinder || !t.piston || !t.cylinder.parent || !t.piston.parent || !t.linear)
            {
                continue;
            }
            var pistonPos = this.transform.InverseTransformPoint(t.piston.position);
            var cylinderPos = this.transform.InverseTransformPoint(t.cylinder.position);
            var pistonRot = this.transform.InverseTransformDirection(t.piston.rotation * Vector3.back);
            var cylinderRot = this.transform.InverseTransformDirection(t.cylinder.rotation * Vector3.up);
            var pistonP = new Vec2(pistonPos.z, pistonPos.y);
            var cylinderP = new Vec2(cylinderPos.z, cylinderPos.y);
            var pistonR = new Vec2(pistonRot.z, pistonRot.y).normalized;
            var cylinderR = new Vec2(cylinderRot.z, cylinderRot.y).normalized;
            // angle here is the projection length of the cylinder offset onto the piston
            // direction, and wrongCyl is the foot of the perpendicular on the piston line.
            var shift = cylinderP - pistonP;
            var angle = Vec2.Dot(pistonR, shift);
            var wrongCyl = pistonP + angle * pistonR;
            var h = (cylinderP - wrongCyl).magnitude;
            if (h > 0.05f)
            {
                var tAngle = Angle.AngleBetween(cylinderR, pistonR);
                t.armLength = h / Angle.Sin(tAngle);
            }
            else
            {
                t.armLength = shift.magnitude;
            }
        }
    }

    /// <summary>
    /// Aims each arm by rotating about local x. The vector between cylinder and piston is expressed
    /// in the node's parent frame, and its z/y parts give the angle from forward. Non-linear arms
    /// aim both nodes with that same vector, each in its own parent frame.
    /// </summary>
    private void UpdateTelescopes()
    {
        for (int i = 0, n = telescopes.Count; i < n; i++)
        {
            var t = telescopes[i];
            if (!t.cylinder || !t.piston || !t.cylinder.parent || !t.piston.parent)
            {
                continue;
            }
            var pistonPos = t.piston.position;
            var v = t.cylinder.position - pistonPos;
            // Linear arms slide the piston point along its forward axis to lie armLength from the
            // cylinder: the distance from the perpendicular foot is sqrt(armLength² − h²), so
            // armLength 2.5 and h 1.5 give 2. Only the cylinder is re-aimed; the piston transform
            // is not moved.
            if (t.linear)
            {
                var tPos = t.cylinder.position;
                var ext = t.piston.rotation * Vector3.forward;
                var angle = Vector3.Dot(ext, v);
                var wrongCyl = pistonPos + angle * ext;
                var h2 = (tPos - wrongCyl).sqrMagnitude;
                var h = Mathf.Sqrt(Utils.Sqr(t.armLength) - h2);
                pistonPos = wrongCyl + ext * h;
                v = tPos - pistonPos;
            }
            var tf = t.cylinder;
            var vec2 = Vec2.zero;
            for (int j = 0; j < 2; j++)
            {
                var inv = Quaternion.Inverse(tf.parent.rotation);
                var rot = inv * v;
                vec2.x = rot.z;
                vec2.z = rot.y;
                var tAngle = Angle.AngleBetween(Vec2.forward, vec2);
                tf.localRotation = Quaternion.AngleAxis(tAngle.degrees, Vector3.left);
                tf = t.piston;
                if (t.linear)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// While mobile, records the heading the rooted parts should keep (rootDirection = heading +
    /// offset). While deployed, turns them by rootDirection − heading: deployed facing 30° with the
    /// body turned to 50° gives −20°, which keeps them at 30° in world space.
    /// </summary>
    private void UpdateRoots()
    {
        if (rootedParts.Count == 0)
        {
            return;
        }

        var direction = Angle.FromDegrees(transform.rotation.eulerAngles.y);
        if (unit.state.deployed)
        {
            rootOffset = rootDirection - direction;
            for (int i = 0, n = rootedParts.Count; i < n; i++)
            {
                rootedParts[i].localRotation = Quaternion.AngleAxis(rootOffset.degrees, Vector3.up);
            }
        }
        else
        {
            rootDirection = direction + rootOffset;
        }
    }

    /// <summary>
    /// In edit mode only, re-applies wreck, hatch and deploy state so the model previews the
    /// current state.
    /// </summary>
    internal override void EditorUpdate()
    {
        base.EditorUpdate();
        if (!Application.isPlaying)
        {
            UpdateWreckAndAttachments();
            UpdateHatch();
            UpdateDeploy();
        }
    }

    /// <summary>
    /// Returns null when no turret can drop: no VehicleServerModel, no first turret, prototype
    /// dropTurret off, or the vehicle is sinking.
    /// </summary>
    private Kite.ServerTransform GetTurret()
    {
        var model = unit.serverUnit.serverModel as VehicleServerModel;
        if (model == null || model.turrets.Count <= 0 || model.turrets[0] == null
            || !unit.prototype.feedback.dropTurret || this.sinking)
        {
            return null;
        }
        return model.turrets[0];
    }

    /// <summary>
    /// Intact deaths skip everything below. Visible units get die and wreck effects, and every
    /// collider is registered as a wreck collider and set to ignore dead infantry bodies.
    /// </summary>
    internal override void OnDie(OnDieEvent ev)
    {
        base.OnDie(ev);

        if (unit.state.isIntactDead)
        {
            return;
        }

        this.dieEffectAttachTransform = body;

        // With physics detail on, the explosion point is random within a quarter of unitSize
        // forward or back and half that sideways. se (20..25) is the force and power (10) the
        // radius, and DropTurret receives them in that order as its power and radius.
        if (GraphicsSettings.physicsDetail > 0)
        {
            var power = 10f;
            var se = UnityEngine.Random.Range(20f, 25f);
            var endX = unit.prototype.unitSize * 0.25f;
            var endY = endX * 0.5f;
            var offset = transform.forward * UnityEngine.Random.Range(-endX, endX) + transform.right * UnityEngine.Random.Range(-endY, endY);
            var pos = transform.position + offset;

            // Physical wrecks turn dynamic with mass 50 for armor and 10 otherwise and no drag,
            // keep the driving velocity, and then get the explosion push.
            if (unit.prototype.feedback.physicalWreck && kinematicRigidbody && !this.sinking)
            {
                var rb = kinematicRigidbody;
                rb.isKinematic = false;
                rb.velocity = Vector3.zero;
                rb.mass = unit.GetUnitType() == UnitType.Armor ? 50 : 10;
                rb.drag = 0;
                rb.angularDrag = 0;

                if (unit.state.currentDriverState.IsValid())
                {
                    rb.velocity = unit.state.currentDriverState.velocity;
                }

                rb.AddExplosionForce(se, pos, power, 5, ForceMode.Acceleration);
            }

            // Half of these deaths throw the turret off, if none has been thrown already.
            if (offTurret == null && UnityEngine.Random.Range(0f, 1f) < 0.5f)
            {
                DropTurret(offset, se, power);
            }

            Effect.DetachAndStop(engineStatus);
            engineStatus = null;
            Utils.AddExplosionForce(pos, power, se);
        }

        // dieEffectAttachTransform may now be the thrown turret, since DropTurret redirects it.
        if (isVisibleByVisibilitySystem)
        {
            CreateDieEffect(this.dieEffectAttachTransform);
            CreateWreckEffect();
        }

        var colliders = base.gameObject.GetComponentsInChildren<Collider>();
        foreach (var col in colliders)
        {
            if (!col)
            {
                continue;
            }
            VehicleFeedback.wreckColliders.Add(col);
            foreach (var c in InfantryFeedback.deadBodyColliders)
            {
                if (c)
                {
                    Physics.IgnoreCollision(col, c);
                }
            }
        }
    }

    /// <summary>
    /// Walking death stops engine damage smoke and, while visible, adds the walking-die and wreck
    /// effects; the rigidbody stays kinematic.
    /// </summary>
    internal override void OnWalkingDie()
    {
        base.OnWalkingDie();

        if (unit.state.isIntactDead)
        {
            return;
        }

        var power = 5f;
        var se = UnityEngine.Random.Range(30f, 60f);
        var offset = new Vector3(UnityEngine.Random.Range(0f, 6f) - 3f, 0f, UnityEngine.Random.Range(0f, 6f) - 3f);

        if (offTurret == null && UnityEngine.Random.Range(0f, 1f) < 0f)
        {
            DropTurret(offset, se, power);
        }

        Effect.DetachAndStop(engineStatus);
        engineStatus = null;

        if (isVisibleByVisibilitySystem)
        {
            CreateWalkingDieEffect(body);
            CreateWreckEffect();
        }
    }

    /// <summary>
    /// A snow puff plays only when the snow layer on the vehicle is above 0.2.
    /// </summary>
    internal override void OnImpact(Vector3 impactDir, float damage)
    {
        if (MonoBehaviourSingletonEditMode<WeatherControl>.Instance.enableSnow && unit.state.snowLayerStrength > 0.2f)
        {
            MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(vehicleEffectPrefabs.snowfallOnImpact, body, true, true, false);
        }

        base.OnImpact(impactDir, damage);
    }

    /// <summary>
    /// The effect sits midway between body and target horizontally; its height works out to body.y
    /// + target.y / 2.
    /// </summary>
    internal override void OnRam(Unit targetUnit)
    {
        base.OnRam(targetUnit);

        MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(vehicleEffectPrefabs.ram, (body.position + targetUnit.ServerPosition + Vector3.up * body.position.y) * 0.5f, Quaternion.identity);
    }

    /// <summary>
    /// Reparents the object to the temp store, away from the vehicle, and records it so
    /// BeforeDestroy can destroy it.
    /// </summary>
    protected void DropPart(UnityEngine.GameObject go)
    {
        go.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform;
        droppedParts.Add(go);
    }

    /// <summary>
    /// Detaches a server transform's object, notifies it through DropClient, and re-applies wreck
    /// renderers with wreck true so the remaining hull shows its wreck meshes.
    /// </summary>
    protected UnityEngine.GameObject DropPart(Kite.ServerTransform st)
    {
        var go = st.transform.gameObject;
        DropPart(go);
        st.DropClient();
        UpdateWrecks(true);
        return go;
    }

    /// <summary>
    /// The explosion centre is the vehicle position plus the offset. Crew under the turret's gunner
    /// nodes are thrown with twice the force, the turret gets its own rigidbody (mass 10, angular
    /// drag 1) and then becomes the attach point for the die effect.
    /// </summary>
    internal void DropTurret(Vector3 explosionOffset, float power, float radius)
    {
        var turret = GetTurret();
        if (turret == null)
        {
            return;
        }
        var harpoonPos = transform.position;
        offTurret = DropPart(turret);
        if (offTurret)
        {
            ExplodeGunners(offTurret, harpoonPos + explosionOffset, 2f * power, radius);

            turretPhysics = offTurret.AddComponent<Rigidbody>();
            turretPhysics.velocity = Vector3.zero;
            turretPhysics.mass = 10f;
            turretPhysics.angularDrag = 1f;
            turretPhysics.AddExplosionForce(power, harpoonPos + explosionOffset, radius, 5, ForceMode.Acceleration);

            this.dieEffectAttachTransform = this.turretPhysics.gameObject.transform;
        }
    }

    /// <summary>
    /// Every child of each "gunner" node is dropped, and the ones carrying a Unit are handed to
    /// their InfantryFeedback to be thrown by the explosion.
    /// </summary>
    private void ExplodeGunners(GameObject turretGameObject, Vector3 explosionPosition, float power, float radius)
    {
        var gunners = turretGameObject.transform.GetComponentsInChildren<Transform>();
        foreach (var gunner in gunners)
        {
            if (gunner.name.StartsWith("gunner"))
            {
                foreach (Transform point in gunner)
                {
                    DropPart(point.gameObject);
                    var unit = point.gameObject.GetComponent<Unit>();
                    if (unit != null)
                    {
                        var feedback = unit.feedback as InfantryFeedback;
                        feedback.ExplodeFromVehicle(this, explosionPosition, power, radius);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs at most once (wreckOnFire guards it) and never while sinking.
    /// </summary>
    internal void CreateWreckEffect()
    {
        if (wreckOnFire || sinking)
        {
            return;
        }
        // InstaKill deaths roll 0..99, and any roll above 30 (69 of the 100 values) marks the
        // wreck as burning without spawning the effect.
        if (unit.state.specialDeath == UnitState.SpecialDeathState.InstaKill && UnityEngine.Random.Range(0, 100) > 30)
        {
            wreckOnFire = true; 
        }
        else
        {
            CreateWreckEffect(vehicleEffectPrefabs.wreck);
        }
    }

    /// <summary>
    /// Also arms the sink-spot timer. Placement prefers the first "wreck_effect" node, spawned
    /// there with a random yaw. Otherwise the effect attaches to the last "body_wreck" found, then
    /// to the unit transform for warship modules, and last to the rigidbody's object.
    /// </summary>
    internal void CreateWreckEffect(GameObject proto)
    {      
        wreckOnFire = true;
        this.wreckFireEffectAdded = true;
        this.sinkSpotDelay = UnityEngine.Random.Range(sinkSpotDelayRange.x, sinkSpotDelayRange.y);

        if (unit.prototype.feedback.wreckEffectEnabled)
        {
            var wreckEffectParent = unit.IsWarshipModule() ? this.transform : null;

            foreach (var tr in modelInstance.transform.GetComponentsInChildren<Transform>())
            {
                if (tr.name.Contains("wreck_effect"))
                {
                    wreckEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(proto, tr.position,
                        Quaternion.AngleAxis(UnityEngine.Random.Range(-180f, 180f), Vector3.up));
                    wreckEffect.Attach(tr, true, false);
                    return;
                }
                else if (tr.name.Contains("body_wreck"))
                {
                    wreckEffectParent = tr;
                }
            }

            if (wreckEffectParent != null || kinematicRigidbody)
            {
                wreckEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(proto,
                    wreckEffectParent != null ? wreckEffectParent : kinematicRigidbody.gameObject.transform);
            }
        }
        
    }

    void CreateWalkingDieEffect(Transform attach)
    {
        walkingDieEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(
            vehicleEffectPrefabs.walkingDie, attach, true, true, false);
    }

    /// <summary>
    /// Uses the turret die prefab when a turret was thrown off. A scorch decal with random yaw and
    /// size 5.6 × explosionDecalScale is placed only on dry ground.
    /// </summary>
    void CreateDieEffect(Transform attach)
    {
        if (offTurret)
        {
            dieEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(vehicleEffectPrefabs.dieTurret, attach);
        }
        else
        {
            dieEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(vehicleEffectPrefabs.dieExplosion, attach);
        }

        if (explosionScorchDecalMaterial != null && dieEffect != null && !MonoBehaviourSingletonEditMode<TerrainManager>.Instance.IsWater(this.unit.ServerPosition))
        {
            float uprightRotationAngle = UnityEngine.Random.Range(-180f, 180f);
            MonoBehaviourSingletonEditMode<DecalManager>.Instance.CreateDecal(explosionScorchDecalMaterial, this.unit.ServerPosition, uprightRotationAngle, 5.6f * unit.prototype.feedback.explosionDecalScale, lifeTime: GameParams.EffectParams.impactDecalLifeTime);
        }
    }

    /// <summary>
    /// Besides stopping effects and pooled sounds, destroys dropped parts, drops the overlay
    /// references, unregisters wreck colliders and removes the hearing decal.
    /// </summary>
    internal override void BeforeDestroy()
    {
        base.BeforeDestroy();

        StopAllEffects();
        ReleasePooledSounds();

        var count = targetEffects.Count;
        for (int i = 0; i < count; i++)
        {
            Effect.DetachAndStop(targetEffects[i]);
        }

        var cnt = droppedParts.Count;
        for (int i = 0; i < cnt; i++)
        {
            Destroy(droppedParts[i]);
        }

        droppedParts.Clear();

        fortifiedBunkerInstance = null;
        fortifiedInstance = null;

        var colliders = base.gameObject.GetComponentsInChildren<Collider>();
        foreach (var col in colliders)
        {
            VehicleFeedback.wreckColliders.Remove(col);
        }

        if (this.soundFeedbackDecal != null)
        {
            MonoBehaviourSingletonEditMode<DecalManager>.Instance.RemoveDecal(this.soundFeedbackDecal);
        }
    }

    /// <summary>
    /// Stops and detaches effects but keeps the references; ReleaseAllEffects calls this and then
    /// clears them.
    /// </summary>
    protected virtual void StopAllEffects()
    {
        Effect.DetachAndStop(exhaustEffects);
        Effect.DetachAndStop(frontMovementEffects);
        Effect.DetachAndStop(backMovementEffects);
        Effect.DetachAndStop(snowfallEffect);
        Effect.DetachAndStop(lightSmoke);
        Effect.DetachAndStop(mediumSmoke);
        Effect.DetachAndStop(blackSmoke);
        Effect.DetachAndStop(engineStatus);
        Effect.DetachAndStop(wreckEffect);
        Effect.DetachAndStop(walkingDieEffect);
        Effect.DetachAndStop(dieEffect);
        Effect.DetachAndStop(tankSinkInWaterEffect);
        Effect.DetachAndStop(exhaustStartEffects);

        DetachIdleEffects();
        DetachCyclicEffects();
    }

    protected virtual void ReleaseAllEffects()
    {
        StopAllEffects();

        exhaustEffects.Clear();
        frontMovementEffects.Clear();
        backMovementEffects.Clear();

        snowfallEffect = null;
        lightSmoke = null;
        mediumSmoke = null;
        blackSmoke = null;
        engineStatus = null;
        wreckEffect = null;
        walkingDieEffect = null;
        dieEffect = null;
        tankSinkInWaterEffect = null;

        exhaustStartEffects.Clear();
        idleEffectInstances.Clear();
        cyclicEffectInstances.Clear();
    }

    protected void ReleasePooledSounds()
    {
        if (this.engineSoundContainer != null)
        {
            this.engineSoundContainer.RevokeSound();
        }

        if (this.tracksSoundContainer != null)
        {
            this.tracksSoundContainer.RevokeSound();
        }
    }

    /// <summary>
    /// A land vehicle, or any dead one, sinks when the surface sink mode is Sink and the water
    /// level plus limit (2, or 0 for modules) is above the body, so water at 0 and body at 1.5
    /// counts as sinking. bogged marks land vehicles on a non-sinking surface with negative
    /// vehicleSinkLevel whose body is below ground plus the same margin.
    /// </summary>
    private void UpdateSinking()
    {
        var wasSinking = sinking;

        var surface = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(body.position);
        bool isWaterVehicle = unit.IsWaterVehicle();
        var limit = unit.IsModule() ? 0 : 2;
        sinking = (!isWaterVehicle || unit.isDead) && surface.sinkMode == UnitState.SinkState.Sink &&
            TerrainManager.GetWaterHeight(body.position) + limit > body.position.y;

        bogged = !isWaterVehicle && surface.sinkMode != UnitState.SinkState.Sink &&
            surface.vehicleSinkLevel < 0 &&
            TerrainManager.GetHeight(body.position) + limit > body.position.y;

        // On the first sinking check all effects and pooled sounds go. Owned units whose wreck
        // burned get a 70% chance of a sink spot, and unowned ones get a sink-in-water effect at
        // the surface with a random yaw.
        if (sinking && !wasSinking)
        {
            ReleaseAllEffects();
            ReleasePooledSounds();
            if (this.wreckFireEffectAdded && this.unit.HasOwner() && UnityEngine.Random.Range(0f, 1f) < this.sinkSpotEffectProbability)
            {
                this.shouldAddSinkSpotEffect = true;
            }

            if (!this.unit.HasOwner())
            {
                var effectLocation = TerrainManager.AlignToSurface(this.unit.ServerPosition, surface.terrain, 0f, -0.4f, 0f, 0f);
                var effectRotation = Quaternion.AngleAxis(UnityEngine.Random.Range(-180f, 180f), Vector3.up);
                this.tankSinkInWaterEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(this.vehicleEffectPrefabs.sinkInWater, effectLocation, effectRotation);
            }
        }

        if (this.shouldAddSinkSpotEffect)
        {
            // The delay counts sinking checks, not seconds: 0.7 takes 14 checks, which is 70
            // frames at one check in five. After it reaches zero PlaySinkingSpotEffect is called
            // on every check, but it creates the effect only once.
            this.sinkSpotDelay -= 0.05f;
            if (this.sinkSpotDelay <= 0)
            {
                this.PlaySinkingSpotEffect();
            }
        }

        // Once a thrown turret drops below the water level plus fortifiedMinPos on a sinking
        // surface, its die effects go, its collisions are disabled and heavy random drag makes it
        // settle slowly; this happens once.
        if (!this.sinkingTurret && this.turretPhysics)
        {
            var turretSurface = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(this.offTurret.transform.position);
            if (turretSurface.sinkMode == UnitState.SinkState.Sink
                && TerrainManager.GetWaterHeight(this.offTurret.transform.position) + fortifiedMinPos > this.offTurret.transform.position.y)
            {
                Effect.DetachAndStop(this.walkingDieEffect);
                Effect.DetachAndStop(this.dieEffect);
                this.walkingDieEffect = null;
                this.dieEffect = null;
                DisableCollisions(this.offTurret);
                this.turretPhysics.drag = UnityEngine.Random.Range(10f, 25f);
                this.turretPhysics.angularDrag = 0.9f;
                this.sinkingTurret = true;
            }
        }

        // Keeps the sink effect on the surface over the unit until it dies out, then drops the
        // reference.
        if (this.tankSinkInWaterEffect)
        {
            if (!this.tankSinkInWaterEffect.IsAlive())
            {
                this.tankSinkInWaterEffect = null;
            }
            else
            {
                this.tankSinkInWaterEffect.transform.position = TerrainManager.AlignToSurface(this.unit.ServerPosition, surface.terrain, 0f, -0.4f, 0f, 0f);
            }
        }
    }

    /// <summary>
    /// The sink-spot prefab comes from the owner unit's prototype and is attached to this unit's
    /// transform.
    /// </summary>
    private void PlaySinkingSpotEffect()
    {
        if (!this.sinkSpotEffect && this.unit.ownerUnit.prototype.feedback.watercraftSinkSpotEffectPrefab)
        {
            this.sinkSpotEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(this.unit.ownerUnit.prototype.feedback.watercraftSinkSpotEffectPrefab, this.unit.transform);
        }
    }

    /// <summary>
    /// Snapshots the damage flags that ClientUpdate compares, then applies wreck renderers before
    /// attachments.
    /// </summary>
    protected virtual void UpdateWreckAndAttachments()
    {
        bool preEngineStatus = this.engineStatus ? this.engineStatus.IsPlaying() : false;

        trackDamaged = unit.state.trackDamaged;
        engineDamaged = unit.state.engineDamaged;
        gunDamaged = unit.state.gunDamaged;
        // Walking dead and warships are not treated as dead here, so they keep intact meshes.
        isDead = unit.isDead && !unit.isWalkingDead && !unit.IsWarship();

        UpdateWrecks(isDead, trackDamaged, engineDamaged, gunDamaged);
        UpdateAttachments(isDead, gunDamaged);

        if (Utils.HasFlag(unit.prototype.auxType, AuxiliaryType.Watercraft))
        {
            HideUnnecessaryElements();
        }

        // Engine damage smoke is toggled only when whether it is playing differs from the damage
        // flag, and it is created only while visible and alive.
        if (this.vehicleEffectPrefabs.engineDamaged && this.enginePos && preEngineStatus != this.engineDamaged)
        {
            if (engineDamaged && isVisibleByVisibilitySystem && !isDead)
            {
                if (!this.engineStatus)
                {
                    engineStatus = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(vehicleEffectPrefabs.engineDamaged, enginePos);
                }
            }
            else
            {
                Effect.DetachAndStop(engineStatus);
                engineStatus = null;
            }
        }
    }

    /// <summary>
    /// For watercraft, hides every renderer whose name contains "shipEffect_".
    /// </summary>
    private void HideUnnecessaryElements()
    {
        foreach (var renderer in this.renderers)
        {
            if (!renderer)
            {
                continue;
            }

            if (renderer.name.Contains("shipEffect_"))
            {
                renderer.enabled = false;
            }
        }
    }

    /// <summary>
    /// A renderer is shown when having "_wreck" in its name matches whether its part should look
    /// wrecked: the whole unit is dead, or its own part is damaged (chain or wheels for tracks,
    /// engine, gun_01 outside the turret). A live tank with damaged tracks shows "chain_l_wreck"
    /// and hides "chain_l". Everything hides when not visible.
    /// </summary>
    private void UpdateWrecks(bool wreck, bool track = false, bool engine = false, bool gun = false)
    {
        foreach (var renderer in this.renderers)
        {
            if (!renderer)
            {
                continue;
            }

            var wreckRenderer = renderer.name.Contains("_wreck");
            var chainPart = renderer.name.Contains("chain") || renderer.name.Contains("wheels");
            var enginePart = renderer.name.Contains("engine");
            var gunPart = renderer.name.Contains("gun_01") && !renderer.name.Contains("turret");
            var pontoon = renderer.name.StartsWith("pontoon", StringComparison.OrdinalIgnoreCase);
            // Pontoons follow only the dead flag and also need all wheels in water.
            if (pontoon)
            {
                renderer.enabled = wreckRenderer == wreck && this.allWheelsInWater && this.isVisibleByVisibilitySystem;
            }
            else
            {
                renderer.enabled = wreckRenderer == (wreck || (chainPart && track) || (enginePart && engine) || (gunPart && gun))
                    && this.isVisibleByVisibilitySystem;
            }
        }

        // Fortifications also fall to ruin once protectionHp reaches zero, even on a living unit.
        this.UpdateFortificationIntegrity(wreck || unit.state.protectionHp <= 0);
    }

    /// <summary>
    /// Ruined overlays show only their "_Ruin" renderers; the overlay is then moved under the temp
    /// store and its reference cleared, so later calls leave it alone.
    /// </summary>
    private void UpdateFortificationIntegrity(bool wreck)
    {
        if (this.fortifiedBunkerInstance)
        {
            for (int i = 0, cnt = fortifiedBunkerRenders.Count; i < cnt; i++)
            {
                var renderer = fortifiedBunkerRenders[i];
                var wreckRenderer = renderer.name.Contains("_Ruin");
                renderer.enabled = wreckRenderer == wreck && this.isVisibleByVisibilitySystem;
            }

            if (wreck)
            {
                this.fortifiedBunkerInstance.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform;
                this.fortifiedBunkerInstance = null;
            }
        }

        if (this.fortifiedInstance)
        {
            for (int i = 0, cnt = fortifiedRenders.Count; i < cnt; i++)
            {
                var renderer = fortifiedRenders[i];
                var wreckRenderer = renderer.name.Contains("_Ruin");
                renderer.enabled = wreckRenderer == wreck && this.isVisibleByVisibilitySystem;
            }

            if(wreck)
            {
                this.fortifiedInstance.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform;
                this.fortifiedInstance = null;
            }
        }
    }

    /// <summary>
    /// Flags are recorded before the carrier check, so ClientUpdate's comparison settles for
    /// carriers too, which then return without touching renderers.
    /// </summary>
    protected virtual void UpdateAttachments(bool wreck, bool gun)
    {
        armor = unit.state.armor || unit.state.armor2;
        elite = unit.state.elite;
        camouflage = unit.state.camouflage;
        caveCover = unit.state.caveCover;

        if (unit.IsCarrier())
        {
            return;
        }

        foreach (var renderer in this.renderers)
        {
            if (!renderer)
            {
                continue;
            }

            var armorRenderer = renderer.name.Contains("armor");
            var eliteRenderer = renderer.name.Contains("elite");
            var camoRenderer = renderer.name.Contains("camo");
            var gunPart = renderer.name.Contains("gun_01") && !renderer.name.Contains("turret");
            var caveCoverRenderer = renderer.name.Contains("cave_cover");
            var pontoon = renderer.name.StartsWith("pontoon", StringComparison.OrdinalIgnoreCase) && !renderer.name.Contains("_wreck");

            // Order decides conflicts: a name containing both "armor" and "camo" follows the armor
            // rule only.
            if (armorRenderer)
            {
                renderer.enabled = armor && !wreck;
            }
            else if (eliteRenderer)
            {
                if (gunPart)
                {
                    renderer.enabled = elite && !wreck && !gun;
                }
                else
                {
                    renderer.enabled = elite && !wreck;
                }
            }
            else if (camoRenderer)
            {
                renderer.enabled = camouflage && !wreck;
            }
            else if (caveCoverRenderer)
            {
                renderer.enabled = caveCover && !wreck;
            }
            else if (pontoon)
            {
                renderer.enabled = allWheelsInWater && !wreck;
            }
        }
    }

    /// <summary>
    /// Dead vehicles only, and only those with a rigidbody.
    /// </summary>
    private void UpdateWreck()
    {
        if (!kinematicRigidbody)
        {
            return;
        }

        // On the first sinking call, collisions are disabled and heavy random drag lets a dynamic
        // wreck settle slowly.
        if (!this.sinkingWreck && this.sinking)
        {
            this.sinkingWreck = true;
            DisableCollisions(this.gameObject);
            kinematicRigidbody.drag = UnityEngine.Random.Range(10f, 25f);
            kinematicRigidbody.angularDrag = 0.9f;
        }

        // Bogged wrecks are frozen kinematic, which also stops the manual sinking below.
        if (this.bogged)
        {
            kinematicRigidbody.isKinematic = true;
        }
        // A kinematic sinking wreck is moved by hand, down at 0.5..0.8 units per second while
        // turning 10..20 degrees per second about a random horizontal axis; each value is rolled
        // once and kept.
        if (!this.bogged && this.sinking && kinematicRigidbody.isKinematic)
        {
            if (sinkSpeed < 0)
            {
                sinkSpeed = UnityEngine.Random.Range(0.5f, 0.8f);
            }

            if (sinkRotateSpeed < 0)
            {
                sinkRotateSpeed = UnityEngine.Random.Range(10f, 20f);
            }

            if (sinkRotateAxis == Vector3.zero)
            {
                sinkRotateAxis = new Vector3(UnityEngine.Random.Range(0f, 1f), 0, UnityEngine.Random.Range(0f, 1f)).normalized;
            }

            transform.position += Vector3.down * sinkSpeed * Time.deltaTime;
            transform.Rotate(sinkRotateAxis, sinkRotateSpeed * Time.deltaTime);
        }

        // Physical wrecks are capped at a speed of 10.
        if (unit.prototype.feedback.physicalWreck && kinematicRigidbody.velocity.magnitude > 10f)
        {
            kinematicRigidbody.velocity = kinematicRigidbody.velocity.normalized * 10f;
        }
    }

    /// <summary>
    /// The NaN starting values compare unequal to any state, so the first call always applies both
    /// overlays.
    /// </summary>
    private void UpdateFortify()
    {
        if (unit.state.protectionHp != lastProtectionHp)
        {
            // Reaching zero protection ruins the overlays even while the unit lives.
            if (unit.state.protectionHp <= 0)
            {
                UpdateFortificationIntegrity(true);
            }

            lastProtectionHp = unit.state.protectionHp;
        }

        if (this.fortifiedBunkerInstance && unit.state.fortifiedBunkerState != lastfortifiedBunkerState)
        {
            if (unit.state.fortifiedBunkerState > 0)
            {
                if (!this.fortifiedBunkerInstance.activeSelf)
                {
                    this.fortifiedBunkerInstance.SetActive(true);
                }
            }
            else
            {
                if (this.fortifiedBunkerInstance.activeSelf)
                {
                    this.fortifiedBunkerInstance.SetActive(false);
                }
            }

            // localPosition.y = offset.y − fortifiedMinPos × (1 − state), so state 0.5 sits 0.75
            // below the offset and state 1 sits at it. A state at or below 0 also deactivates the
            // overlay.
            Vector3 offset = unit.prototype.feedback.fortifiedOffset;
            offset.y += -fortifiedMinPos + fortifiedMinPos * unit.state.fortifiedBunkerState;
            this.fortifiedBunkerInstance.transform.localPosition = offset;
            lastfortifiedBunkerState = unit.state.fortifiedBunkerState;
        }

        if (this.fortifiedInstance && unit.state.fortifiedState != lastfortifiedState)
        {
            if (unit.state.fortifiedState > 0)
            {
                if (!this.fortifiedInstance.activeSelf)
                {
                    this.fortifiedInstance.SetActive(true);
                }
            }
            else
            {
                if (this.fortifiedInstance.activeSelf)
                {
                    this.fortifiedInstance.SetActive(false);
                }
            }

            Vector3 offset = unit.prototype.feedback.fortifiedOffset;
            offset.y += -fortifiedMinPos + fortifiedMinPos * unit.state.fortifiedState;
            this.fortifiedInstance.transform.localPosition = offset;
            lastfortifiedState = unit.state.fortifiedState;
        }
    }

    private void UpdateHatch()
    {
        // Opening plays its animation and sound only on the closed-to-open change; closing comes
        // through CloseHatch instead.
        if (unit.state.hatchOpened && !hatchOpened)
        {
            PlayAnim(VehicleAnimation.OpenHatch);

            if (this.audioSource && this.hatchOpenSound)
            {
                this.audioSource.enabled = true;
                this.audioSource.PlayOneShot(this.hatchOpenSound);
            }
        }
        hatchOpened = unit.state.hatchOpened;
    }

    internal override void CloseHatch()
    {
        PlayAnim(VehicleAnimation.CloseHatch);

        if (this.audioSource && this.hatchCloseSound)
        {
            this.audioSource.enabled = true;
            this.audioSource.PlayOneShot(this.hatchCloseSound);
        }
    }

    private float lastProtectionHp = Single.NaN;
    private Vector3 sinkRotateAxis = Vector3.zero;
    private float sinkRotateSpeed = -1f;
    private float sinkSpeed = -1f;
    private float lastfortifiedBunkerState = Single.NaN;
    private float lastfortifiedState = Single.NaN;
    private Vector3 lastIceCrackPosition = Vector3.zero;
    private Angle rootDirection = Angle.Zero;
    private Angle rootOffset = Angle.Zero;

    protected override Vector3 GetUnitSpaceCenter()
    {
        return body.localPosition;
    }

    /// <summary>
    /// Seats the officer under the hatch, 1.2 along the hatch's up axis below it, at scale 0.78;
    /// this needs a "manhole" node for hatch. The Hide option marks the officer as inside.
    /// </summary>
    internal override void UpdateOfficer(Unit crewMember, OnUpdateOfficer.Option updateOption)
    {
        if (crewMember)
        {
            crewMember.feedback.SetCrewStateInitialized(updateOption != OnUpdateOfficer.Option.RevealFromInit);
            crewMember.feedback.SetCrewMemberAnimatorController(unit.crewAnimatorController);
            crewMember.crewState = updateOption == OnUpdateOfficer.Option.Hide ? UnitState.CrewState.OfficerInside : UnitState.CrewState.Officer;
            this.officer = crewMember;

            this.officer.transform.position = this.hatch.position - 1.2f * this.hatch.transform.up;
            this.officer.transform.rotation = this.hatch.transform.rotation;
            this.officer.transform.parent = this.hatch;
            float officerScaleFactor = 0.78f;
            this.officer.transform.localScale = new Vector3(officerScaleFactor, officerScaleFactor, officerScaleFactor);
        }
    }

    private void UpdateDeploy()
    {
        // Runs only on a change, and deployed still holds the old value inside. Going from mobile
        // to deployed (old false) plays DeployOpen, activates the deployed-only parts and hides
        // the mobile-only ones.
        if (deployed != unit.state.deployed)
        {
            if (deployed)
            {
                PlayAnim(VehicleAnimation.DeployClose);
            }
            else
            {
                PlayAnim(VehicleAnimation.DeployOpen);
            }

            for (int i = 0, cnt = deployedOnlyParts.Count; i < cnt; i++)
            {
                deployedOnlyParts[i].SetActive(!deployed);
            }

            for (int i = 0, cnt = mobileOnlyParts.Count; i < cnt; i++)
            {
                mobileOnlyParts[i].SetActive(deployed);
            }
        }

        deployed = unit.state.deployed;
    }

    private void SetCrewMemberParent(Unit crewMember, Transform transform)
    {
        float officerScaleFactor = 0.78f;
        crewMember.transform.position = transform.position;
        crewMember.transform.rotation = transform.rotation;
        crewMember.transform.parent = transform;
        crewMember.transform.localScale = new Vector3(officerScaleFactor, officerScaleFactor, officerScaleFactor);
    }

    /// <summary>
    /// Assigns each visible crew member to an anchor, in crewState order.
    /// </summary>
    internal override void UpdateStoredUnits()
    {
        Unit crewMember;

        int usedPassengerSeats = 0;
        int usedGunnerSeats = 0;
        int usedGunners = 0;

        // When cargo shares passenger space and does not ride in front, cargo takes the first
        // seats: two cargo units of size 2 use seats 0..3, so the first passenger goes to seat 4.
        if (unit.prototype.cargoAndPassangersShareSpace && !unit.prototype.cargoRidesInFront)
        {
            usedPassengerSeats += unit.serverUnit.cargoManager.units.Count * unit.prototype.cargoSize;
        }

        for (int i = 0, count = unit.state.crewState.Length; i < count; i++)
        {
            var crewmanState = unit.state.crewState[i];
            if (crewmanState.visible && MonoBehaviourSingleton<GameLogic>.instance.clientUnitByIndex.TryGetValue(crewmanState.unit, out crewMember))
            {
                crewMember.feedback.SetCrewMemberAnimatorController(unit.crewAnimatorController);
                switch (crewmanState.seatType)
                {
                    case SeatType.Passenger:
                        SetCrewMemberParent(crewMember, (passengers[usedPassengerSeats]).transform);
                        crewMember.crewState = unit.prototype.standingPassengers ? UnitState.CrewState.PassengerStanding : UnitState.CrewState.PassengerSitting;
                        usedPassengerSeats++;
                        break;
                    case SeatType.Driver:
                        // Drivers take drivers[usedGunnerSeats] in turn; that counter is advanced
                        // only by drivers.
                        SetCrewMemberParent(crewMember, drivers[usedGunnerSeats]);
                        crewMember.crewState = unit.prototype.standingDriver ? UnitState.CrewState.DriverStanding : UnitState.CrewState.Driver;
                        usedGunnerSeats++;
                        break;
                    case SeatType.PrimaryGunner:
                    case SeatType.Gunner:
                        // Skips null gaps left by missing gunner numbers; when no anchor remains,
                        // the crew member is left unplaced.
                        for (int k = usedGunners, cnt = gunners.Count; k < cnt && gunners[k] == null; k++)
                        {
                            if (gunners[k] == null)
                            {
                                usedGunners++;
                            }
                        }
                        if (usedGunners >= gunners.Count)
                        {
                            break;
                        }
                        SetCrewMemberParent(crewMember, gunners[usedGunners].transform);

                        ClientWeapon crewMemberWeapon = null;
                        // Subtracts each weapon's operator count from the seat index; the weapon
                        // whose count the remainder falls below becomes this seat's weapon. With
                        // counts 1 and 2 and seat 2, the remainder is 1 after the first weapon
                        // (not below 1) and −1 after the second, so the second weapon is chosen.
                        var weaponSpace = usedGunners;
                        for (int k = 0; k < unit.GetWeaponCount(); k++)
                        {
                            if (weaponSpace < 0)
                            {
                                break;
                            }
                            var weapon = unit.GetWeapon(k);
                            if (weapon == null)
                            {
                                continue;
                            }
                            if (weapon.gunnerInfo.operatorCount == 0 && gunners[k] == null)
                            {
                                weaponSpace--;
                            }
                            else
                            {
                                weaponSpace -= weapon.gunnerInfo.operatorCount;
                            }
                            if (weaponSpace < weapon.gunnerInfo.operatorCount)
                            {
                                crewMemberWeapon = weapon;
                            }
                        }
                        // Heavy-gun units kneel unless the crew member is using self protection.
                        if (unit.serverUnit.prototype.heavyGunType != 0)
                        {
                            crewMember.crewState = crewMember.state.isUsingSelfProtection ? UnitState.CrewState.SelfProtection : UnitState.CrewState.GunnerKneeling;
                        }
                        else if (unit.prototype.subtype == Subtype.TowedArtillery || unit.prototype.subtype == Subtype.TowedAntiTank || Utils.HasAnyFlag(unit.prototype.auxType, AuxiliaryType.MountedArtillery))
                        {
                            // For towed or mounted artillery, the crew index i in crewState picks
                            // the role: 0 gunner, 1 loader, then alternating left (even) and right
                            // (odd).
                            if (crewMember.state.isUsingSelfProtection)
                            {
                                crewMember.crewState = UnitState.CrewState.SelfProtection;
                            }
                            else if (i == 0)
                            {
                                crewMember.crewState = UnitState.CrewState.Gunner;
                            }
                            else if (i == 1)
                            {
                                crewMember.crewState = UnitState.CrewState.GunLoader;
                            }
                            else if (i % 2 == 0)
                            {
                                crewMember.crewState = UnitState.CrewState.GunCrewLeft;
                            }
                            else
                            {
                                crewMember.crewState = UnitState.CrewState.GunCrewRight;
                            }
                        }
                        else if (Utils.HasFlag(unit.prototype.auxType, AuxiliaryType.DiggedHole))
                        {
                            crewMember.crewState = UnitState.CrewState.SelfProtection;
                            crewMember.state.isUsingSelfProtection = true;
                        }
                        else
                        {
                            if (crewMemberWeapon != null)
                            {
                                crewMember.crewState = crewMemberWeapon.gunnerInfo.standingPosition ? UnitState.CrewState.GunnerStanding : UnitState.CrewState.Gunner;
                            }
                            else
                            {
                                crewMember.crewState = UnitState.CrewState.Gunner;
                            }
                        }

                        usedGunners++;
                        break;
                    case SeatType.Commander:
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Snow fade comes from the unit state and is zeroed while the wreck fire plays; the value
    /// waits in the property block until ClientUpdate pushes it.
    /// </summary>
    protected void UpdateSnow()
    {
        float snowLayerStrength;
        snowLayerStrength = unit.state.snowLayerStrength;

        if (this.wreckEffect && this.wreckEffect.IsPlaying())
        {
            snowLayerStrength = 0.0f;
        }

        properties.SetFloat("_SnowFade", snowLayerStrength);

        needsToUpdateMaterialProperties = true;
    }

    /// <summary>
    /// Mud grows toward mudMaxStrengthDeep on Mud and toward mudMaxStrengthShallow on ShallowMud
    /// (fading down if it is above that), washes off in water, and elsewhere fades only while
    /// moving and dries. The colour factor moves toward 1 (deep colour) in mud and toward 0
    /// (shallow colour) in shallow mud.
    /// </summary>
    protected void UpdateMud()
    {
        var rememberMudLayerStrength = mudLayerStrength;
        var rememberMudWetness = mudWetness;

        var terrainType = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(transform.position).terrain;

        float mudMaxFadeUpSpeed = MonoBehaviourSingletonEditMode<WeatherControl>.Instance.mudIncreaseSpeed;
        float mudMaxFadeDownSpeed = MonoBehaviourSingletonEditMode<WeatherControl>.Instance.mudDecreaseSpeed;
        float mudWashOffSpeed = MonoBehaviourSingletonEditMode<WeatherControl>.Instance.mudWashOffSpeed;
        float mudDryingSpeed = MonoBehaviourSingletonEditMode<WeatherControl>.Instance.mudDryingSpeed;
        float mudWetteningSpeedInMud = MonoBehaviourSingletonEditMode<WeatherControl>.Instance.mudWetteningSpeedInMud;
        float mudWetteningSpeedInWater = MonoBehaviourSingletonEditMode<WeatherControl>.Instance.mudWetteningSpeedInWater;
        float mudColorFactorChangeSpeed = MonoBehaviourSingletonEditMode<WeatherControl>.Instance.mudColorFactorChangeSpeed;

        if (terrainType == SurfaceTypes.TerrainType.Mud)
        {
            if (mudLayerStrength < MonoBehaviourSingletonEditMode<WeatherControl>.Instance.mudMaxStrengthDeep)
            {
                mudLayerStrength = Mathf.MoveTowards(mudLayerStrength, MonoBehaviourSingletonEditMode<WeatherControl>.Instance.mudMaxStrengthDeep,
                    mudMaxFadeUpSpeed * Time.deltaTime);
            }
            mudWetness = Mathf.MoveTowards(mudWetness, 1f, mudWetteningSpeedInMud * Time.deltaTime);
            mudShallowDeepColorFactor = Mathf.MoveTowards(mudShallowDeepColorFactor, 1f, mudColorFactorChangeSpeed * Time.deltaTime);
        }
        else if (terrainType == SurfaceTypes.TerrainType.ShallowMud)
        {
            if (mudLayerStrength < MonoBehaviourSingletonEditMode<WeatherControl>.Instance.mudMaxStrengthShallow)
            {
                mudLayerStrength = Mathf.MoveTowards(mudLayerStrength, MonoBehaviourSingletonEditMode<WeatherControl>.Instance.mudMaxStrengthShallow,
                    mudMaxFadeUpSpeed * Time.deltaTime);
            }
            else if (mudLayerStrength > MonoBehaviourSingletonEditMode<WeatherControl>.Instance.mudMaxStrengthShallow)
            {
                mudLayerStrength = Mathf.MoveTowards(mudLayerStrength, MonoBehaviourSingletonEditMode<WeatherControl>.Instance.mudMaxStrengthShallow,
                    mudMaxFadeDownSpeed * Time.deltaTime);
            }
            mudWetness = Mathf.MoveTowards(mudWetness, 1f, mudWetteningSpeedInMud * Time.deltaTime);
            mudShallowDeepColorFactor = Mathf.MoveTowards(mudShallowDeepColorFactor, 0f, mudColorFactorChangeSpeed * Time.deltaTime);
        }
        else if (TerrainTypeHelper.IsWater(terrainType))
        {
            if (mudLayerStrength > 0)
            {
                mudLayerStrength = Mathf.MoveTowards(mudLayerStrength, 0f, mudWashOffSpeed * Time.deltaTime);
                mudWetness = Mathf.MoveTowards(mudWetness, 1f, mudWetteningSpeedInWater * Time.deltaTime);
            }
        }
        else
        {
            if (mudLayerStrength > 0)
            {
                if (unit.state.currentDriverState.IsValid() && unit.state.currentDriverState.isMoving)
                {
                    mudLayerStrength = Mathf.MoveTowards(mudLayerStrength, 0f, mudMaxFadeDownSpeed * Time.deltaTime);
                }
                mudWetness = Mathf.MoveTowards(mudWetness, 0f, mudDryingSpeed * Time.deltaTime);
            }
        }

        // A clean vehicle resets colour and wetness, so the next mud starts from the middle colour
        // and fully wet.
        if (Mathf.Approximately(mudLayerStrength, 0f))
        {
            mudShallowDeepColorFactor = 0.5f;
            mudWetness = 1f;
        }

        // Property writes are skipped only when the vehicle was and stays clean with unchanged
        // wetness.
        if (mudLayerStrength == rememberMudLayerStrength && mudLayerStrength == 0f && mudWetness == rememberMudWetness)
        {
            return;
        }
        // The body is briefly moved onto the root so the matrix uses the root position with the
        // body's rotation, then its local position is restored.
        var localBody = body.localPosition;
        body.position = transform.position;
        properties.SetMatrix("_WorldToLocal", body.transform.worldToLocalMatrix);
        body.localPosition = localBody;

        var currentMudColor = Color.Lerp(MonoBehaviourSingletonEditMode<WeatherControl>.Instance.shallowMudColor, MonoBehaviourSingletonEditMode<WeatherControl>.Instance.deepMudColor, mudShallowDeepColorFactor);
        properties.SetFloat("_MudLayerStrength", mudLayerStrength);
        // Wetness is eased by (w − 1)³ + 1: w 0.5 gives 0.875, while 0 and 1 map to themselves.
        properties.SetFloat("_MudWetness", Mathf.Pow(mudWetness - 1, 3) + 1);
        properties.SetFloat("_MudLayerScale", this.unit.prototype.feedback.sinkScale);
        properties.SetColor("_MudColor", currentMudColor);
        needsToUpdateMaterialProperties = true;
    }

    /// <summary>
    /// Pushes the one shared property block to every live renderer and clears the pending flag.
    /// </summary>
    protected void UpdateMaterialPropertyBlockVehicle()
    {
        foreach (var renderer in renderers)
        {
            if (renderer)
            {
                renderer.SetPropertyBlock(properties);
            }
        }
        needsToUpdateMaterialProperties = false;
    }

    /// <summary>
    /// Left empty; this class pushes its property block through UpdateMaterialPropertyBlockVehicle
    /// when needsToUpdateMaterialProperties is set.
    /// </summary>
    protected override void UpdateMaterialPropertyBlock()
    {
    }

    protected override void UpdateMaterialPropertyBlockPaused()
    {
        UpdateMaterialPropertyBlockVehicle();
    }

    protected void UpdateLights()
    {
        // Lights come on once the global flag is on and this vehicle's toggle time has passed, and
        // after the flag turns off they stay on until that time passes. Hidden, dead, stealthed or
        // abandoned vehicles stay dark.
        if (((VehicleFeedback.vehicleLightsOn && this.vehicleLightToggleTime < Time.time)
            || (!VehicleFeedback.vehicleLightsOn && this.vehicleLightToggleTime > Time.time))
            && this.isVisibleByVisibilitySystem && !this.isDead && !unit.IsInStealth() && !unit.IsAbandoned())
        {
            this.SetLights(true);
        }
        else
        {
            this.SetLights(false);
        }
    }

    /// <summary>
    /// Returns early when the state is unchanged, so lights are switched only on a change.
    /// </summary>
    protected void SetLights(bool on)
    {
        if(this.vehicleLightOn == on)
        {
            return;
        }
        this.vehicleLightOn = on;

        foreach(var light in this.headLights)
        {
            light.gameObject.SetActive(on);
        }
        foreach (var light in this.tailLights)
        {
            light.gameObject.SetActive(on);
        }
    }

    /// <summary>
    /// Sets the flag for every vehicle but rolls only this vehicle's toggle time, uniformly within
    /// the next duration seconds.
    /// </summary>
    public void SetLightsIn(bool on, float duration)
    {
        VehicleFeedback.vehicleLightsOn = on;
        this.vehicleLightToggleTime = UnityEngine.Random.Range(Time.time, Time.time + duration);
    }

    internal bool SoundApparent()
    {
        if(unit.state.isDead)
        {
            return false;
        }

        // Audible means moving with a wheel or track voice category.
        var soundApparent = unit.state.currentDriverState.velocity.sqrMagnitude > 0
            && ((unit.prototype.feedback.voiceCategory & VoiceCategory.Wheels) != 0 || (unit.prototype.feedback.voiceCategory & VoiceCategory.Tracks) != 0);
        // True only for living vehicles that are currently unseen and that the server unit reports
        // the local player can hear.
        return !isVisibleByVisibilitySystem && soundApparent && unit.serverUnit.CanBeHeardForFeedback(MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
    }

    internal override void OnActivated()
    {
        this.PlayAnim(this.currentAnimation);

    }
    internal override void OnDeactivated()
    {
        MonoBehaviourSingletonEditMode<DecalManager>.Instance.RemoveDecal(this.soundFeedbackDecal);
    }

    protected override void UpdateUI()
    {
        base.UpdateUI();

        UpdateSoundObject();
    }

    /// <summary>
    /// Vehicles of the local player never get a decal, and watercraft are skipped. While heard, the
    /// decal follows the unit and the camera yaw and fades in at 1 per unscaled second up to 0.8.
    /// When no longer heard it fades at 3 per second if now visible and 0.4 otherwise, so from 0.8
    /// that takes 2 seconds unseen, and it is removed at zero.
    /// </summary>
    private void UpdateSoundObject()
    {
        if(this.unit.IsWatercraft())
        {
            return;
        }

        if (this.soundFeedbackDecal != null)
        {
            // The decal is hidden, without being removed, when hearing feedback is off, the game
            // UI canvas is disabled or a cutscene is running.
            this.soundFeedbackDecal.enabled = GameplaySettings.hearingFeedbacksEnabled && MetaGameSingleton<InGameUI>.instance.canvas.enabled && !MonoBehaviourSingleton<CameraControl>.instance.isInCutsceneMode;
        }
        if (MonoBehaviourSingleton<GameLogic>.instance.localPlayer == unit.state.player)
        {
            if (this.soundFeedbackDecal != null)
            {
                MonoBehaviourSingletonEditMode<DecalManager>.Instance.RemoveDecal(this.soundFeedbackDecal);
                this.soundFeedbackDecal = null;
                this.soundFeedbackAlpha = 0;
            }
            return;
        }

        bool soundApparent = SoundApparent();

        if (soundApparent)
        {
            this.needsToUpdateTransforms = true;
        }

        if (!soundApparent)
        {
            if (this.soundFeedbackDecal != null)
            {
                if (this.soundFeedbackAlpha > 0)
                {
                    if(this.isVisibleByVisibilitySystem){
                        this.soundFeedbackAlpha -= 3.0f * Time.unscaledDeltaTime;
                    }
                    else{
                        this.soundFeedbackAlpha -= 0.4f * Time.unscaledDeltaTime;
                    }
                    if (this.soundFeedbackAlpha < 0)
                    {
                        this.soundFeedbackAlpha = 0;
                    }
                    this.soundFeedbackDecal.opacity = this.soundFeedbackAlpha;
                    // Desaturation follows the fading opacity, reaching 0 when the alpha hits
                    // zero; fading in keeps it at 1.
                    this.soundFeedbackDecal.desaturation = this.soundFeedbackAlpha / VehicleFeedback.maxSoundFeedbackAlpha;
                    this.soundFeedbackDecal.position = this.unit.transform.position;
                    this.soundFeedbackDecal.rotation = Kite.Angle.FromDegrees(MonoBehaviourSingleton<CameraControl>.instance.currentYawAngle.degrees);
                }
                else
                {
                    MonoBehaviourSingletonEditMode<DecalManager>.Instance.RemoveDecal(this.soundFeedbackDecal);
                    this.soundFeedbackDecal = null;
                }
            }
            return;
        }
        
        if (this.soundFeedbackDecal == null)
        {
            // Tracked vehicles use the tank material and all others the truck material; the decal
            // is 2.5 in size.
            var soundMaterial = (unit.prototype.feedback.voiceCategory & VoiceCategory.Tracks) != 0
            ? MetaGameSingleton<InGameUI>.instance.tankSoundMaterial
            : MetaGameSingleton<InGameUI>.instance.truckSoundMaterial;
            this.soundFeedbackDecal = MonoBehaviourSingletonEditMode<DecalManager>.Instance.CreateDecal(soundMaterial, this.transform.position, Angle.Zero, 2.5f, false, 120f, false, true, true);
        }
        this.soundFeedbackDecal.position = this.unit.transform.position;
        this.soundFeedbackDecal.rotation = Kite.Angle.FromDegrees(MonoBehaviourSingleton<CameraControl>.instance.currentYawAngle.degrees);
        if (this.soundFeedbackAlpha < VehicleFeedback.maxSoundFeedbackAlpha)
        {
            this.soundFeedbackAlpha += 1.0f * Time.unscaledDeltaTime;
            if (this.soundFeedbackAlpha > VehicleFeedback.maxSoundFeedbackAlpha)
            {
                this.soundFeedbackAlpha = VehicleFeedback.maxSoundFeedbackAlpha;
            }
            this.soundFeedbackDecal.opacity = this.soundFeedbackAlpha;
            this.soundFeedbackDecal.desaturation = 1f;
        }
        return;
    }

    /// <summary>
    /// Tracks the created effect so RemoveTargetEffect or BeforeDestroy can stop it later.
    /// </summary>
    internal Effect AddTargetEffect(GameObject effectPrototype, Transform attachPoint)
    {
        var effect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(effectPrototype, attachPoint, true, false, false);
        targetEffects.Add(effect);
        return effect;
    }

    internal void RemoveTargetEffect(Effect effect)
    {
        if (effect)
        {
            targetEffects.Remove(effect);
            Effect.DetachAndStop(effect);
        }
    }

    /// <summary>
    /// Flattens grass ahead of the unit over 0.65 of trampleRadius.
    /// </summary>
    private void UpdateTrample()
    {
        MonoBehaviourSingletonEditMode<TerrainManager>.Instance.TrampleGrasses(unit.ServerPosition, unit.ServerRotation * Vector3.forward, unit.prototype.trampleRadius * 0.65f, 0.9f, false);
    }

    /// <summary>
    /// Armor and vehicles only, and only after 4 units of travel (squared distance above 16). A
    /// zero last position means none is recorded yet, so the first call only stores the position.
    /// </summary>
    private void UpdateIceCrack()
    {
        if (unit.GetUnitType() != UnitType.Armor && unit.GetUnitType() != UnitType.Vehicle)
        {
            return;
        }
        if ((this.transform.position - lastIceCrackPosition).sqrMagnitude > 4 * 4)
        {
            if (lastIceCrackPosition != Vector3.zero)
            {
                bool iceFound = false;
                foreach (var ice in MonoBehaviourSingletonEditMode<TerrainManager>.Instance.ices)
                {
                    var position = this.transform.position;
                    position.y = ice.transform.position.y;
                    if (ice.IsPositionOnIce(position))
                    {
                        iceFound = true;
                        break;
                    }
                }

                if (iceFound)
                {
                    // Crack size is (0.5 × coef + 0.5) × unitSize × (2 for armor, 1.5 otherwise),
                    // with coef = 1 − timeToIceBreak / 5, or 0 while sinking. Armor of unitSize 4
                    // with timeToIceBreak 2.5 gives coef 0.5 and size 0.75 × 4 × 2 = 6.
                    float iceBreakCoefficient = unit.state.sinkState != UnitState.SinkState.Sink
                        ? 1f - unit.state.timeToIceBreak / 5f
                        : 0f;

                    MonoBehaviourSingletonEditMode<TerrainManager>.Instance.AddIceCrack(this.transform.position, (0.5f * iceBreakCoefficient + 0.5f) * unit.prototype.unitSize * (unit.GetUnitType() == UnitType.Armor ? 2f : 1.5f));
                }
            }

            lastIceCrackPosition = this.transform.position;
        }
    }

    /// <summary>
    /// Maps throttleFeedback from −0.5..1.2 onto 0..1, so feedback 0.35 gives 0.5; with the engine
    /// off (feedback −0.5 or below) the reference is 0.
    /// </summary>
    private void UpdatePropellers()
    {
        float referenceSpeed = 0f;
        if (throttleFeedback > -0.5f)
        {
            referenceSpeed = Mathf.InverseLerp(-0.5f, 1.2f, throttleFeedback);
        }

        UpdatePropellers(referenceSpeed, false);
    }

    /// <summary>
    /// Reference speed is scaled by propellerSpeedScale. Each propeller speeds up at
    /// propellerAcceleration and slows at propellerDeceleration × (1 + 0.7 × i), so later
    /// propellers in the list stop sooner. For example reference 0.5 with scale 5 gives 2.5.
    /// </summary>
    protected void UpdatePropellers(float referenceSpeed, bool wreck)
    {
        referenceSpeed *= propellerSpeedScale;

        for (int i = 0, cnt = propellers.Count; i < cnt; i++)
        {
            var propeller = propellers[i];
            if (referenceSpeed > propeller.speed)
            {
                propeller.speed = Mathf.MoveTowards(propeller.speed, referenceSpeed, propellerAcceleration * Time.deltaTime);
            }
            else
            {
                propeller.speed = Mathf.MoveTowards(propeller.speed, referenceSpeed, propellerDeceleration * (1f + i * 0.7f) * Time.deltaTime);
            }

            // Invisible vehicles hide the solid and blend meshes but their speeds keep changing.
            if (!isVisibleByVisibilitySystem)
            {
                if (propeller.renderer_blend) propeller.renderer_blend.enabled = false;
                propeller.renderer.enabled = false;
            }
            else if (propeller.speed <= propellerMinSpeed || wreck)
            {
                // At low speed or on wrecks the solid mesh spins, unless a wreck mesh is showing;
                // then the solid is hidden and spin is slowed by propellerMinSpeedScale.
                if (propeller.renderer_blend) propeller.renderer_blend.enabled = false;
                var wreckShown = propeller.renderer_wreck && propeller.renderer_wreck.enabled;
                propeller.renderer.enabled = !wreckShown;

                if (propeller.speed > 0f)
                {
                    var spinScale = wreckShown ? propellerMinSpeedScale : 1f;
                    var spin = Angle.FromDegrees(Time.deltaTime * propeller.speed * propeller.direction * spinScale);
                    propeller.propeller.localRotation *= Quaternion.AngleAxis(spin.degrees, Vector3.forward);
                }
            }
            else
            {
                // Above propellerMinSpeed the blurred blend mesh replaces the solid one and spins
                // at propellerBlendSpeedScale of the speed.
                if (propeller.renderer_blend) propeller.renderer_blend.enabled = true;
                propeller.renderer.enabled = false;
                var spin = Angle.FromDegrees(Time.deltaTime * propeller.speed * propeller.direction * propellerBlendSpeedScale);
                propeller.propeller.localRotation *= Quaternion.AngleAxis(spin.degrees, Vector3.forward);
            }
        }
    }

}
