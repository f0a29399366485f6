/*
 * Drives the client-side look of one infantryman. Each ClientUpdate reads the unit's replicated
 * state, turns changes into Animator bools, floats and triggers, and swaps weapon models between
 * hand, back and ground nodes. It also builds and fires a physics ragdoll on death, handles
 * drowning, parachute drops, camouflage, snow, breath, cigar and blood effects, and a static pool
 * of step sounds shared by every infantryman. Most private flags mirror the value last written to
 * the Animator, so triggers fire only on a change. InitModel and ClientStart only prepare objects
 * and set shouldInit; the next ClientUpdate then runs Init, and the ragdoll is built lazily on
 * first use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

using Kite;

/// <summary>
/// Feedback component for a single infantry unit. Almost every per-frame method compares a
/// server-side value with a cached flag, writes the Animator only when they differ, and then
/// updates the flag. Code that sets a flag without writing the matching Animator parameter leaves
/// the two out of step until the next change.
/// </summary>
public class InfantryFeedback : UnitFeedbackBase {
    public GameObject snowfallEffectPrefab;
    /// <summary>
    /// Breath puffs are spaced by a random interval in this range. With 5 and 10, a puff plays
    /// every 5 to 10 seconds while snow is on and the unit is calm.
    /// </summary>
    public float minTimeBetweenBreaths = 5.0f;
    public float maxTimeBetweenBreaths = 10.0f;
    public GameObject breathEffectPrefab;

    public GameObject cigarEffectPrefab;
    /// <summary>
    /// Each cigar smoke start runs for smokeDuration seconds. Starts are spaced by a random
    /// interval between the two values below.
    /// </summary>
    public float smokeDuration = 4.0f;
    public float minTimeBetweenSmokeStarts = 10.0f;
    public float maxTimeBetweenSmokeStarts = 16.0f;

    public GameObject parachutePrefab;

    public GameObject camouflagePrefab;

    Effect breathEffect;
    /// <summary>
    /// Absolute Time.time after which the next breath puff plays. UpdateBreathEffect reschedules it
    /// whenever breathing resumes.
    /// </summary>
    float nextBreathTime = 0.0f;
    
    Effect cigarEffect;

    /// <summary>
    /// Shared by every infantry instance. InitRagdoll adds each ragdoll collider to it, and
    /// BeforeDestroy removes this unit's colliders again.
    /// </summary>
    internal static List<Collider> deadBodyColliders = new List<Collider>();

    Animator animator;
    /// <summary>
    /// Controller used when the unit is on foot. Crew states switch the Animator to
    /// crewMemberAnimatorControllerInstance, and Init or CrewState.None switch it back.
    /// </summary>
    RuntimeAnimatorController mainAnimatorControllerInstance;

    /// <summary>
    /// Last controller passed in by SetCrewMemberAnimatorController. The instance field below is
    /// only overwritten with non-null values, so it keeps the previous controller after a null is
    /// passed.
    /// </summary>
    RuntimeAnimatorController crewMemberAnimatorController;
    RuntimeAnimatorController crewMemberAnimatorControllerInstance;

    /// <summary>
    /// Stance last sent to the Animator. UpdateSinkingAnimation sets it to Undefined, so whatever
    /// stance is wanted after drowning counts as a change.
    /// </summary>
    UnitState.Stance stance = UnitState.Stance.Standing;
    bool isKneeling = false;
    bool isTense = false;
    bool isDead = false;
    bool isSuffering = false;
    bool isSurrendered = false;
    bool isRunning = false;
    bool isBanzaiCharge = false;
    bool isBanzaiAttack = false;
    bool isBusy = false;
    bool isPatrolling = false;
    bool hasMovingOwner = false;

    bool lastShowClosedWeapon = false;
    bool isCrawling = false;
    bool isPushing = false;
    bool isPulling = false;
    bool isTurningRight = false;
    bool isTurningLeft = false;
    bool isWalkInPlace = false;
    /// <summary>
    /// Counted in updates, not seconds. It is re-armed to 30 on every update the unit turns in
    /// place, so the walk-in-place pose lasts 30 updates after turning stops.
    /// </summary>
    int turningStartedCountdown = 0;
    /// <summary>
    /// Set to 20 when running or a banzai charge stops, and counted down once per UpdateLocomotion.
    /// The Animator receives every value, and the closed weapon stays shown while it is above 1.
    /// </summary>
    int stopMovingCountdown = 0;
    bool isHealing = false;
    bool isRepairing = false;
    bool isAmmoLoading = false;
    bool isFuelLoading = false;
    bool isReloading = false;
    bool isRagdoll = false;
    bool isMedicineHealing = false;
    bool isParachuteLanding = false;
    /// <summary>
    /// Holds the primaryGunnerIdx at the moment an animation hid the weapon, or -1 if none.
    /// UpdateLocomotion re-shows a weapon once the gunner index differs from it.
    /// </summary>
    int hiddenFromAnimGunnerIdx = -1;

    /// <summary>
    /// Set by OnWeaponPrepareShoot and consumed by the next UpdateShooting that gets past its early
    /// return. A shot made while running or crawling therefore animates later, once the unit is
    /// eligible again.
    /// </summary>
    ClientWeapon shootingWeapon;

    /// <summary>
    /// Packed heavy-gun model on the back. It is created on first show and only toggled afterwards.
    /// </summary>
    Transform packedWeapon;

    /// <summary>
    /// Records whether weapon models were last shown or hidden, so UpdateWeaponVisibilityInBuilding
    /// acts only on a change. Uninitialized means neither has happened yet.
    /// </summary>
    enum WeaponState {
        Uninitialized,
        Visible,
        Hidden
    }

    WeaponState weaponState = WeaponState.Uninitialized;

    UnitState.CrewState crewState = UnitState.CrewState.None;

    /// <summary>
    /// Tells the officer branches whether this is the first crew state. On the first state the
    /// officer is placed outside at once; on later changes the move-out and move-in transitions
    /// play.
    /// </summary>
    bool crewStateInitialized = false;

    /// <summary>
    /// Seconds until the next idle variation trigger. A value of 0 means the timer is re-armed on
    /// the next UpdateIdle.
    /// </summary>
    float idleTimer = 0.0f;

    Effect dieEffect;
    Effect dieEffect2;
    Effect weldingEffect;
    Effect fuelLoadingEffect;
    Effect ammoLoadingEffect;

    Transform rightHandTransform;
    Transform ragdollRoot;
    Transform headTransform;
    Transform cigarTransform;
    Transform spineTransform;

    GameObject weaponInstance;
    GameObject swapWeaponInstance;
    GameObject alternativeWeaponInstance;
    Quaternion defaultGunRotation;
    /// <summary>
    /// Local offset used when the weapon model is parented to the toolbox or first-aid node while
    /// repairing or healing.
    /// </summary>
    readonly Vector3 toolboxGroundOffset = new Vector3(-0.076f, -0.045f, -0.467f);

    /// <summary>
    /// Set by ClientStart and OnActivated. It defers Init to the next ClientUpdate, by which point
    /// the animator and bone caches exist.
    /// </summary>
    bool shouldInit = false;
    /// <summary>
    /// The ragdoll components are built once per unit. Later InitRagdoll calls return true straight
    /// away without building again.
    /// </summary>
    bool ragdollInitialized = false;
    /// <summary>
    /// All rigidbodies under this object, cached at the end of InitRagdoll and used by every
    /// ragdoll activation path.
    /// </summary>
    Rigidbody[] rigidbodies;
    /// <summary>
    /// Rigidbody added to whichever weapon model was active when the ragdoll was built.
    /// UpdateHealth excludes it when choosing which body receives the hit impulse.
    /// </summary>
    Rigidbody weaponRigidbody;

    /// <summary>
    /// With physicsDetail below 2, every ragdoll path is skipped and deaths use the StartDying
    /// animation instead.
    /// </summary>
    private static bool ragdollEnabled {
        get {
            return GraphicsSettings.physicsDetail >= 2;
        }
    }

    /// <summary>
    /// Returns whichever box UpdateHitBoxes selected for the current server stance.
    /// </summary>
    internal override Kite.HitProxy hitProxy {
        get {
            return clientHitBox;
        }
    }

    Kite.HitBox standingHitBox;
    Kite.HitBox layingHitBox;
    Kite.HitBox clientHitBox;

    /// <summary>
    /// Builds the visual attachments. The held weapon is placed at the gun point, the closed weapon
    /// is placed at gun_right and kept inactive, snow footprints are added, and hit boxes and
    /// camouflage are created. Weapon renderers join renderers so the shared material property
    /// block, for example snow fade, also reaches them.
    /// </summary>
    internal override void InitModel() {
        base.InitModel();

        if (unit.prototype.feedback.weaponModel) {
            weaponInstance = Instantiate(unit.prototype.feedback.weaponModel);
            weaponInstance.layer = LayerMask.NameToLayer("Units");

            AttachModelToNode(weaponInstance, GetGunPointName());

            Renderer weaponRenderer = weaponInstance.GetComponent<Renderer>();
            renderers.Add(weaponRenderer);
            outlineRenderers.Add(weaponRenderer);
        }

        // The gun point's rest rotation is saved so ResetGunRotation can restore it after crew
        // animations have turned the node.
        Transform tr = FindTransform(GetGunPointName());
        if (!tr) {
            if (unit.prototype.subtype == Subtype.Mortar) {
                Debug.LogError("No transform named 'mortar' is found in mortar unit " + unit.prototype.name, this);
            } else {
                Debug.LogError("No transform named 'gun_right' is found in unit " + unit.prototype.name, this);
            }
        }
        defaultGunRotation = tr.localRotation;

        // The closed weapon is the model shown while moving or riding. ShowSuitableWeapon toggles
        // it against weaponInstance.
        if (unit.prototype.feedback.closedWeaponModel) {
            swapWeaponInstance = Instantiate(unit.prototype.feedback.closedWeaponModel);
            swapWeaponInstance.layer = LayerMask.NameToLayer("Units");

            AttachModelToNode(swapWeaponInstance, "gun_right");

            Renderer similarSwapWeaponRenderer = swapWeaponInstance.GetComponent<Renderer>();
            renderers.Add(similarSwapWeaponRenderer);
            outlineRenderers.Add(similarSwapWeaponRenderer);

            swapWeaponInstance.SetActive(false);
        }

        // The two footprint checks are independent, so a snowy map can add both a normal and a
        // deep-snow track mark.
        if (WeatherControl.Instance.enableSnow && TrackMarkManager.instance.materials.footPrint) {
            AddTrackMark(transform, TrackMark.TrackMarkType.Foot);
        }

        if (WeatherControl.Instance.enableSnow && TrackMarkManager.instance.materials.footPrintDeepSnow) {
            AddTrackMark(transform, TrackMark.TrackMarkType.FootDeepSnow);
        }

        InitClientHitBoxes();
        InitCamouflage();
    }

    GameObject camouflageInstance;
    bool camouflage = false;

    /// <summary>
    /// Places the camouflage prefab at the model's pose and parents it to the model. Every child
    /// mesh is moved to the Units layer, and the object stays inactive until unit state asks for
    /// camouflage.
    /// </summary>
    void InitCamouflage() {
        if (unit.prototype.camouflageAble) {
            camouflageInstance = Instantiate(camouflagePrefab);
            camouflageInstance.transform.position = modelInstance.transform.position;
            camouflageInstance.transform.rotation = modelInstance.transform.rotation;
            camouflageInstance.transform.parent = modelInstance.transform;
            camouflageInstance.layer = LayerMask.NameToLayer("Units");

            List<MeshRenderer> meshes = camouflageInstance.GetComponentsInChildren<MeshRenderer>(true).ToList();
            foreach (MeshRenderer mr in meshes) {
                mr.gameObject.layer = LayerMask.NameToLayer("Units");
            }

            camouflageInstance.SetActive(false);
        }
    }

    /// <summary>
    /// Both boxes are 1.2 wide. The standing box is 2.4 tall and the lying box is 2.4 long along z.
    /// The offset lifts each box by half its height so its bottom rests at the feet: 1.2 up when
    /// standing and 0.6 up when lying.
    /// </summary>
    private void InitClientHitBoxes() {
        standingHitBox = new HitBox();
        standingHitBox.bounds = new Bounds(Vector3.zero, new Vector3(1.2f, 2.4f, 1.2f));
        standingHitBox.offset = Vector3.up * standingHitBox.bounds.extents.y;
        standingHitBox.rotation = Quaternion.identity;

        layingHitBox = new HitBox();
        layingHitBox.bounds = new Bounds(Vector3.zero, new Vector3(1.2f, 1.2f, 2.4f));
        layingHitBox.offset = Vector3.up * layingHitBox.bounds.extents.y;
        layingHitBox.rotation = Quaternion.identity;

        clientHitBox = standingHitBox;
    }

    /// <summary>
    /// Mortar units hold their weapon on the "mortar" node; all other units use "gun_right".
    /// </summary>
    string GetGunPointName() {
        return unit.prototype.subtype == Subtype.Mortar ? "mortar" : "gun_right";
    }

    /// <summary>
    /// Sets up the animator and bone caches. It assigns the controller and avatar and culls
    /// transform updates off-screen. Skinned meshes go to the Infantry sorting layer, named bones
    /// are cached, and camouflage is rebound to the body skeleton. Init itself runs later from
    /// ClientUpdate.
    /// </summary>
    internal override void ClientStart() {
        base.ClientStart();

        float unitScale = unit.HasOwner() ? 0.78f : 0.78f;

        transform.localScale = new Vector3(unitScale, unitScale, unitScale);

        animator = unit.GetComponent<Animator>();
        if (!animator) {
            Debug.LogError("No animator for unit '" + unit.name);
        }
        if (!unit.prototype.feedback.animatorController) {
            Debug.LogError("Animator for '" + unit.prototype.name + "' not found!");
        }
        mainAnimatorControllerInstance = unit.prototype.feedback.animatorController;

        animator.runtimeAnimatorController = mainAnimatorControllerInstance;

        if (!unit.prototype.feedback.avatar) {
            Debug.LogError("No avatar set up for unit '" + unit.name);
        }
        this.animator.avatar = unit.prototype.feedback.avatar;
        // In Unity, CullUpdateTransforms stops writing bone transforms while no renderer is
        // visible.
        animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;

        SkinnedMeshRenderer[] smrs = gameObject.GetComponentsInChildren<SkinnedMeshRenderer>();
        foreach (SkinnedMeshRenderer smr in smrs) {
            smr.sortingLayerName = "Infantry";
        }

        // Each bone cache falls back to the root, so effects and the packed weapon still attach
        // somewhere if a named bone is absent.
        rightHandTransform = transform;
        ragdollRoot = transform;
        headTransform = transform;
        cigarTransform = transform;
        spineTransform = transform;

        Transform[] trs = GetComponentsInChildren<Transform>();
        // Every transform is compared by name. exhaust* and spine03* match by prefix, and when
        // several match, the last one in hierarchy order wins.
        foreach (Transform tr in trs) {
            if (tr.name == "hand_right") {
                rightHandTransform = tr;
            } else if (tr.name == "body_root") {
                ragdollRoot = tr;
            } else if (tr.name == "head") {
                headTransform = tr;
            } else if (tr.name.StartsWith("exhaust")) {
                cigarTransform = tr;
            } else if (tr.name.StartsWith("spine03")) {
                spineTransform = tr;
            }
        }

        // Rebinds the camouflage skinned mesh to the body skeleton. Bone names of the first body
        // renderer map to their transforms, and the first camouflage renderer's bones are replaced
        // by the body transforms with the same names. Names without a match are dropped from the
        // new array. Dictionary.Add throws if the body renderer lists two bones with the same
        // name.
        if (camouflageInstance) {
            Dictionary<string, Transform> nameTransformPairs = null;

            if (smrs.Length > 0) {
                nameTransformPairs = new Dictionary<string, Transform>();

                for (int i = 0, l = smrs[0].bones.Length; i < l; i++) {
                    nameTransformPairs.Add(smrs[0].bones[i].name, smrs[0].bones[i].transform);
                }
            }

            SkinnedMeshRenderer[] camouflageRenderers = camouflageInstance.GetComponentsInChildren<SkinnedMeshRenderer>();
            foreach (SkinnedMeshRenderer smr in camouflageRenderers) {
                smr.sortingLayerName = "Infantry";
            }

            if (nameTransformPairs != null && camouflageRenderers.Length > 0) {
                List<Transform> camoBones = new List<Transform>();
                for (int i = 0, l = camouflageRenderers[0].bones.Length; i < l; i ++) {
                    Transform t = null;

                    if (nameTransformPairs.TryGetValue(camouflageRenderers[0].bones[i].name, out t)) {
                        camoBones.Add(t);
                    }
                }

                camouflageRenderers[0].bones = camoBones.ToArray();
            }
        }

        shouldInit = true;
    }
    
    /// <summary>
    /// Resets all mirrored animation flags, re-shows the main weapon and restores the gun rotation
    /// and the main controller. It then sends the base parameters, sets the stance and refreshes
    /// the packed heavy gun. It runs from ClientUpdate via shouldInit and from OnUnboard with
    /// calledFromUnboard true.
    /// </summary>
    internal void Init(bool calledFromUnboard = false) {
        isKneeling = false;
        isTense = false;
        isDead = false;
        isSuffering = false;
        isSurrendered = false;
        isRunning = false;
        isBanzaiCharge = false;
        isBanzaiAttack = false;
        isPatrolling = false;
        isCrawling = false;
        isPushing = false;
        isPulling = false;
        isTurningRight = false;
        isTurningLeft = false;
        turningStartedCountdown = 0;
        stopMovingCountdown = 0;
        isHealing = false;
        isRepairing = false;
        isReloading = false;
        isRagdoll = false;
        isParachuteLanding = false;
        shootingWeapon = null;
        crewState = UnitState.CrewState.None;
        weaponInstance.SetActive(true);
        hiddenFromAnimGunnerIdx = -1;

        ResetGunRotation();

        // A controller swap is only written when it differs. When unboarding with the main
        // controller already set, the controller is cleared and reassigned so the Animator
        // restarts from its default state, with the gun rotation reset while no controller drives
        // it.
        if (animator.runtimeAnimatorController != mainAnimatorControllerInstance) {
            animator.runtimeAnimatorController = mainAnimatorControllerInstance;
        } else {
            if (calledFromUnboard) {
                animator.runtimeAnimatorController = null;
                ResetGunRotation();
                animator.runtimeAnimatorController = mainAnimatorControllerInstance;
            }
        }

        float animSpeed = 1.5f;
        animator.SetFloat("StanceChangingAnimSpeed", animSpeed);

        animator.SetInteger("StopMovingCountdown", stopMovingCountdown);

        if (unit.prototype.subtype == Subtype.Mortar) {
            animator.SetBool("IsMortar", true);
        }

        // Units with no owner take the server stance. Owned units inside a building are forced to
        // stand, and other owned units keep their stance here. Passing calledFromUnboard
        // suppresses transition triggers, so only the stance bools are written.
        if (!unit.HasOwner()) {
            SetupStance(unit.state.stance, false, calledFromUnboard);
        } else if (unit.IsInBuilding()) {
            SetupStance(UnitState.Stance.Standing, false, calledFromUnboard);
        }

        HandleHeavyMGDIsplayOnBack();

        shouldInit = false;
    }

    /// <summary>
    /// Only stores the controller. UpdateCrewState applies crewMemberAnimatorControllerInstance the
    /// next time a crew state needs it.
    /// </summary>
    internal override void SetCrewMemberAnimatorController(RuntimeAnimatorController animatorController) {
        if (crewMemberAnimatorController != animatorController) {
            crewMemberAnimatorController = animatorController;
            if (crewMemberAnimatorController != null) {
                crewMemberAnimatorControllerInstance = animatorController;
            }
        }
    }

    internal override void SetCrewStateInitialized(bool state) {
        crewStateInitialized = state;
    }

    /// <summary>
    /// The unit-space centre follows the current hit box: 1.2 up when standing and 0.6 up when
    /// lying.
    /// </summary>
    protected override Vector3 GetUnitSpaceCenter() {
        return clientHitBox.offset;
    }

    /// <summary>
    /// Animator triggers stay set until a transition consumes them. Clearing them first keeps an
    /// older queued trigger from firing after the new one. The four action triggers are always
    /// cleared; the locomotion and stance triggers are cleared only when resetAllTriggers is true.
    /// </summary>
    private void ResetTriggers(bool resetAllTriggers = false) {
        if (resetAllTriggers) {
            animator.ResetTrigger("StartRunning");
            animator.ResetTrigger("StartBanzaiCharge");
            animator.ResetTrigger("StartBanzaiAttack");
            animator.ResetTrigger("StartCrawling");
            animator.ResetTrigger("StartLying");
            animator.ResetTrigger("StartStanding");
            animator.ResetTrigger("StartKneeling");
            animator.ResetTrigger("StartKneelingFromLying");
            animator.ResetTrigger("StartWalkInPlace");
            animator.ResetTrigger("StartReloading");
            animator.ResetTrigger("StartDrowning");
        }

        animator.ResetTrigger("StartWeaponChange");
        animator.ResetTrigger("StartMineLaying");
        animator.ResetTrigger("StartShooting");
        animator.ResetTrigger("StopShooting");
    }

    /// <summary>
    /// Every trigger in this class goes through here, so a new trigger always cancels pending
    /// shooting, weapon-change and mine-laying triggers.
    /// </summary>
    private void SetTrigger(string triggerName, bool resetAllTriggers = false) {
        ResetTriggers(resetAllTriggers);

        animator.SetTrigger(triggerName);
    }

    /// <summary>
    /// Builds the ragdoll on the live skeleton, at most once. It returns false when graphics detail
    /// is too low, the owner is a trench, or the prototype has no ragdoll prefab. Otherwise it
    /// copies colliders, rigidbodies and joints from the prefab onto bones with the same names,
    /// gives the held weapon a collider and body, and excludes nearby props, buildings, wrecks and,
    /// when sunk, terrain from collisions.
    /// </summary>
    bool InitRagdoll() {
        if (!ragdollEnabled) {
            return false;
        }
        
        if (unit.HasOwner() && unit.ownerUnit.prototype.type == UnitType.Trench) {
            return false;
        }

        if (unit.prototype.ragdollPrefab == null) {
            return false;
        }

        if (ragdollInitialized) {
            return true;
        }

        // FindTransform scans the whole hierarchy on every call and returns the first name match.
        // Prefab parts whose bone name is missing are skipped.
        Collider[] colliders = unit.prototype.ragdollPrefab.GetComponentsInChildren<Collider>();
        foreach (Collider collider in colliders) {
            string name = collider.transform.name;
            Transform tr = FindTransform(name);
            if (tr) {
                CopyComponent(collider, tr.gameObject);
            }
        }

        // finding all the rigidbodies in the members of ragdollPrefab and replacing them on their 
        // corresponding ragdoll members
        Rigidbody[] rigidbodies = unit.prototype.ragdollPrefab.GetComponentsInChildren<Rigidbody>();
        foreach (Rigidbody rb in rigidbodies) {
            string name = rb.transform.name;
            Transform tr = FindTransform(name);
            if (tr) {
                Rigidbody rigidbody = tr.GetComponent<Rigidbody>();
                if (rigidbody) {
                    // deleting the existing (zero-mass) rigidbody of the corresponding member
                    DestroyImmediate(rigidbody);
                }
                // The flag is set on the prefab's rigidbody before copying, so the copy starts
                // kinematic and keeps following the animation until a ragdoll activation clears
                // it.
                rb.isKinematic = true;
                CopyComponent(rb, tr.gameObject);
            }
        }

        // finding all the character joints in the members of ragdollPrefab and replacing them on their 
        // corresponding ragdoll members. Furthermore we need to correct the [connectedBody] link for 
        // these joints
        CharacterJoint[] joints = unit.prototype.ragdollPrefab.GetComponentsInChildren<CharacterJoint>();
        foreach (CharacterJoint joint in joints) {
            string name = joint.transform.name;
            Transform tr = FindTransform(name);
            if (tr) {
                // CopyComponent copies connectedBody too, which still points into the prefab. The
                // loop below relinks it to the unit's own rigidbody with the same name, taking the
                // first match.
                CharacterJoint newJoint = (CharacterJoint)(CopyComponent(joint, tr.gameObject));

                // finding the correct rigidbody that must be linked to this joint
                Rigidbody[] instanceRigidbodies = gameObject.GetComponentsInChildren<Rigidbody>();
                foreach (Rigidbody instanceOfRb in instanceRigidbodies) {
                    if (instanceOfRb.name == joint.connectedBody.name) {
                        newJoint.connectedBody = instanceOfRb;
                        break;
                    }
                }
            }
        }

        GameObject weaponModel = null;
        BoxCollider weaponCollider = null;

        // Only one weapon model gets physics: the first active one in the order main, closed,
        // alternative.
        if (weaponInstance && weaponInstance.activeSelf) {
            weaponModel = weaponInstance;
        } else if (swapWeaponInstance && swapWeaponInstance.activeSelf) {
            weaponModel = swapWeaponInstance;
        } else if (alternativeWeaponInstance && alternativeWeaponInstance.activeSelf) {
            weaponModel = alternativeWeaponInstance;
        }

        if (weaponModel) {
            MeshFilter weaponMeshFilter = weaponModel.GetComponent<MeshFilter>();
            // The box collider takes the mesh's local bounds, so it matches the model at any
            // attachment pose. The 2.0 mass lets the weapon fall with the body.
            if (weaponMeshFilter) {
                weaponCollider = weaponModel.AddComponent<BoxCollider>();
                weaponCollider.center = weaponMeshFilter.sharedMesh.bounds.center;
                weaponCollider.size = weaponMeshFilter.sharedMesh.bounds.size;

                weaponRigidbody = weaponModel.AddComponent<Rigidbody>();
                weaponRigidbody.mass = 2.0f;
            }
        }

        // The ragdoll colliders ignore everything gathered here, so the body can fall through
        // props and buildings instead of resting on them.
        List<Collider> obstacles = new List<Collider>();

        {
            // Only props in the prop-grid cell under the unit's server position are gathered, and
            // only after the index is bounds-checked. Props whose platformMode is Always stay
            // solid, so the body can lie on them.
            var propMap = TerrainManager.Instance.surfaceMap.propMap;
            var index = propMap.PosToPropGrid((Vec2)unit.ServerPosition);
            if (index >= 0 && index < propMap.propMap.Length) {
                var propGrid = propMap.propMap[index];
                for (int i = 0, c = propGrid.propIndices.Count; i < c; ++i) {
                    var prop = propMap.props[propGrid.propIndices[i]];
                    if (prop == null || prop.modelObject == null || prop.prototype == null || prop.prototype.platformMode == PlatformMode.Always) {
                        continue;
                    }
                    Collider[] propColliders = prop.modelObject.GetComponentsInChildren<Collider>();
                    foreach (Collider collider in propColliders) {
                        if (collider) {
                            obstacles.Add(collider);
                        }
                    }
                }
            }
        }

        foreach (Unit building in GameLogic.instance.buildingStore.GetComponentsInChildren<Unit>(true)) {
            if (building == null) {
                continue;
            }
            // A squared-distance test: buildings whose position is within 5 units (25 squared)
            // count, and only their enabled colliders are collected.
            if ((building.ServerPosition - unit.ServerPosition).sqrMagnitude < Utils.Sqr(5.0f)) {
                Collider[] buildingColliders = building.gameObject.GetComponentsInChildren<Collider>();
                for (int j = 0; j < buildingColliders.Length; j ++) {
                    if (buildingColliders[j].enabled) {
                        obstacles.Add(buildingColliders[j]);
                    }
                }
            }
        }
        
        Collider[] ragdollColliders = GetComponentsInChildren<Collider>();
        bool sink = ((InfantryServerModel)unit.serverUnit.serverModel).isSunkIntoTerrain;

        foreach (Collider coll in ragdollColliders) {
            if (!coll) {
                continue;
            }

            foreach (Collider wreckColl in VehicleFeedback.wreckColliders) {
                if (wreckColl) {
                    Physics.IgnoreCollision(coll, wreckColl);
                }
            }

            deadBodyColliders.Add(coll);

            foreach (Collider obstacle in obstacles) {
                Physics.IgnoreCollision(coll, obstacle);
            }

            // On sunk units, a collider whose bounds come within 0.05 of the ground point below it
            // stops colliding with the terrain, so those parts sink instead of resting on the
            // surface.
            if (sink) {
                Vector3 pos = TerrainManager.AlignToGround((Vec2)coll.transform.position, 0f);

                if (Vector3.Distance(coll.ClosestPointOnBounds(pos), pos) < 0.05f) {
                    Physics.IgnoreCollision(coll, TerrainManager.Instance.terrainCollider);
                }
            }
        }

        // Cached after the weapon body is added, so every later activation iterates this one array
        // instead of searching again.
        this.rigidbodies = gameObject.GetComponentsInChildren<Rigidbody>();

        ragdollInitialized = true;

        return true;
    }

    /// <summary>
    /// Stops the cigar smoke without clearing it and hides the camouflage. ShowUnit brings the
    /// camouflage back only if the state still asks for it.
    /// </summary>
    protected override void HideUnit() {
        base.HideUnit();

        if (cigarEffect) {
            cigarEffect.StopEffect(false);
        }

        if (camouflageInstance) {
            camouflageInstance.SetActive(false);
        }
    }

    protected override void ShowUnit(bool forceFade) {
        base.ShowUnit(forceFade);

        if (unit.state.camouflage && camouflageInstance) {
            camouflageInstance.SetActive(true);
        }
    }

    static Profiler.Section profileClientUpdate = new Profiler.Section( "InfantryFeedback.ClientUpdate", Profiler.Frame.Client );
    static Profiler.Section profileUpdateLocomotion = new Profiler.Section( "InfantryFeedback.ClientUpdate/UpdateLocomotion", Profiler.Frame.Client );

    /// <summary>
    /// Movement is read from the unit's own driver state. An owner's movement is handled separately
    /// through hasMovingOwner.
    /// </summary>
    protected override bool IsMoving() {
        return unit.state.currentDriverState.isMoving;
    }

    /// <summary>
    /// Linear search over all child transforms, allocating a new array on each call. It returns the
    /// first exact name match or null.
    /// </summary>
    private Transform FindTransform(string name) {
        Transform[] transforms = gameObject.GetComponentsInChildren<Transform>();
        foreach (Transform tr in transforms) {
            if (tr.name == name) {
                return tr;
            }
        }

        return null;
    }

    private IEnumerator StartBloodEffectsWithDelay(float seconds) {
        yield return new WaitForSeconds(seconds);

        StartBloodEffects();
    }

    /// <summary>
    /// Blood appears only for units without an owner: a ground effect placed on the terrain under
    /// the spine and a squirt attached to the spine.
    /// </summary>
    private void StartBloodEffects() {
        if (!unit.HasOwner() && FeedbackPrototype.instance.infantyEffects.bloodEffect) {
            dieEffect = EffectSystem.instance.CreateEffect(FeedbackPrototype.instance.infantyEffects.bloodEffect, TerrainManager.AlignToGround((Vec2)spineTransform.position, 0f), Quaternion.identity, true, true, false, true);
        }

        if (!unit.HasOwner() && FeedbackPrototype.instance.infantyEffects.bloodSquirtEffect) {
            dieEffect2 = EffectSystem.instance.CreateAttachedEffect(FeedbackPrototype.instance.infantyEffects.bloodSquirtEffect, spineTransform, true, true, false, true);
        }
    }

    /// <summary>
    /// The instance is created from the first prefab passed in and reused. Later calls only
    /// reactivate it, whatever prefab they pass.
    /// </summary>
    private void ShowPackedWeapon(GameObject packedWeaponPrefab, Transform parentTransform) {
        if (packedWeapon == null) {
            GameObject packedWeaponObject = Instantiate(packedWeaponPrefab);
            packedWeapon = packedWeaponObject.transform;
            packedWeapon.SetParent(parentTransform);
            packedWeapon.localPosition = Vector3.zero;
            packedWeapon.localRotation = Quaternion.identity;
            packedWeapon.localScale = new Vector3(1.0f, 1.0f, 1.0f);
        }

        packedWeapon.gameObject.SetActive(true);
    }

    private void HidePackedWeapon() {
        if (packedWeapon != null) {
            packedWeapon.gameObject.SetActive(false);
        }
    }

    // Animation Event
    private void AnimEvent_ActivateRagdoll() {
        ActivateRagdoll();
        StartBloodEffects();
    }

    /// <summary>
    /// Does nothing if the ragdoll cannot be built. Otherwise every body turns dynamic, the weapon
    /// is reparented to the unit root so it falls on its own, and the Animator is disabled so
    /// physics alone moves the bones.
    /// </summary>
    private void ActivateRagdoll() {
        if (!InitRagdoll()) {
            return;
        }
        isRagdoll = true;

        foreach (Rigidbody rb in rigidbodies) {
            rb.isKinematic = false;
        }

        if (weaponRigidbody) {
            weaponRigidbody.gameObject.transform.parent = unit.transform;
            weaponRigidbody.isKinematic = false;
        }

        animator.enabled = false;
    }

    /// <summary>
    /// Throws the body out of a destroyed vehicle. Collisions with the vehicle's enabled colliders
    /// are ignored first so the parts do not explode against its hull. Each body then gets an
    /// impulse explosion force with an upwards modifier of 5, which lifts the push point below the
    /// body.
    /// </summary>
    internal void ExplodeFromVehicle(UnitFeedbackBase vehicleFeedback, Vector3 explosionPosition, float power, float radius) {
        if (!InitRagdoll()) {
            return;
        }
        isRagdoll = true;

        Collider[] subColliders = GetComponentsInChildren<Collider>();
        Collider[] vehicleColliders = vehicleFeedback.GetComponentsInChildren<Collider>();
        for (int i = 0; i < subColliders.Length; i ++) {
            for (int j = 0; j < vehicleColliders.Length; j ++) {
                if (vehicleColliders[j].enabled) {
                    Physics.IgnoreCollision(subColliders[i], vehicleColliders[j]);
                }
            }
        }

        foreach (Rigidbody rb in rigidbodies) {
            rb.isKinematic = false;
            rb.AddExplosionForce(power, explosionPosition, radius, 5.0f, ForceMode.Impulse);
        }
        animator.enabled = false;
    }

    // Animation Event
    private void AnimEvent_DeactivateUnit() {
    }

    // Animation Event
    private void AnimEvent_OnParachuteLandingFinished() {
        // Clearing this lets UpdateAnimatorEnable disable the Animator off-screen again.
        isParachuteLanding = false;
    }

    /// <summary>
    /// Adds a component of the same runtime type and copies every public property that can be read
    /// and written, skipping obsolete ones and useConeFriction. Fields are not copied, and the
    /// result is returned for casting by the caller.
    /// </summary>
    private Component CopyComponent(Component original, GameObject destination) {
        Type type = original.GetType();
        Component copy = destination.AddComponent(type);

        PropertyInfo[] propertyInfos = type.GetProperties();
        foreach (PropertyInfo propertyInfo in propertyInfos) {
            if (propertyInfo.CanWrite && propertyInfo.CanRead && !propertyInfo.IsDefined(typeof(ObsoleteAttribute), true) && propertyInfo.Name != "useConeFriction") {
                propertyInfo.SetValue(copy, propertyInfo.GetValue(original, null), null);
            }
        }

        return copy;
    }

    /// <summary>
    /// Runs any pending Init first. A ragdoll only sinks and refreshes materials before returning.
    /// Otherwise the alive, non-drowning state updates run in a fixed order: health first, then
    /// crew state, because UpdateStance returns early for crew states. Stance comes before
    /// locomotion, because locomotion picks crawling from the cached stance. UpdateShooting runs
    /// last to consume the weapon cached by OnWeaponPrepareShoot.
    /// </summary>
    internal override void ClientUpdate() {
        profileClientUpdate.Begin();

        if (shouldInit) {
            shouldInit = false;
            Init();
        }

        base.ClientUpdate();

        UpdateStepSounds();

        if (isRagdoll) {
            UpdateSinkingRagdoll();

            if (needsToUpdateMaterialProperties) {
                UpdateMaterialPropertyBlockInfantry();
            }

            profileClientUpdate.End();

            return;
        }

        UpdateSinkingAnimation();

        if (!isDead && !sinkingAnim) {
            UpdateHealth();
            UpdateCrewState();
            UpdateHealingAction();
            UpdateRepairingAction();
            UpdateAmmoLoadingAction();
            UpdateFuelLoadingAction();
            UpdateBanzaiAttack();
            UpdateIsBusy();
            UpdateIdle();
            UpdateStance();
            UpdateTense();
            UpdateLocomotion();
            UpdateWeaponVisibilityInBuilding();
            UpdateShooting();

            if (!unit.HasOwner() && IsMoving()) {
                UpdateTrample();
            }
        } else {
            // Dead or drowning units skip the state updates. The line below this one then
            // recomputes the enabled flag anyway.
            animator.enabled = !isRagdoll;
        }

        UpdateAnimatorEnable();

        // Weather, cigar, foam and camouflage visuals are updated only while the visibility system
        // reports the unit. Snow fade, tracks, parachute and hit boxes below run on every update.
        if (isVisibleByVisibilitySystem) {
            Vector3 snowEffectOffset = Vector3.up * 1.5f;
            UpdateSnowfallEffect(snowfallEffectPrefab, this.transform, snowEffectOffset);

            UpdateBreathEffect();

            UpdateCigarEffect();

            UpdateWaterFoamEffects();

            if (camouflage != unit.state.camouflage) {
                camouflage = unit.state.camouflage;
                camouflageInstance.SetActive(camouflage);
            }
        }

        UpdateSnow();

        if (needsToUpdateMaterialProperties) {
            UpdateMaterialPropertyBlockInfantry();
        }

        UpdateTracks();
        UpdateParachute();
        UpdateHitBoxes();

        profileClientUpdate.End();
    }

    /// <summary>
    /// Animator enabling still follows visibility while the game is paused.
    /// </summary>
    internal override void ClientUpdateWhenPaused() {
        base.ClientUpdateWhenPaused();

        UpdateAnimatorEnable();
    }

    internal override void EditorUpdate() {
        base.EditorUpdate();
    }

    /// <summary>
    /// Stops every effect this unit started, returns its pooled step sound, and takes its colliders
    /// off the shared dead-body list before the object goes away.
    /// </summary>
    internal override void BeforeDestroy() {
        base.BeforeDestroy();

        Effect.DetachAndStop(dieEffect);
        Effect.DetachAndStop(dieEffect2);
        Effect.DetachAndStop(weldingEffect);
        Effect.DetachAndStop(fuelLoadingEffect);
        Effect.DetachAndStop(ammoLoadingEffect);
        Effect.DetachAndStop(breathEffect);
        Effect.DetachAndStop(cigarEffect);

        ReleaseStepSound(gameObject, stepSound);

        Collider[] colliders = GetComponentsInChildren<Collider>();
        foreach (Collider coll in colliders) {
            deadBodyColliders.Remove(coll);
        }
    }

    /// <summary>
    /// Re-initialisation waits for the next ClientUpdate.
    /// </summary>
    internal override void OnActivated() {
        shouldInit = true;
    }

    /// <summary>
    /// When a death asks for an instant ragdoll, a unit with an owner stops colliding with the
    /// owner's enabled colliders. An impulse is then aimed at the spine and head bodies from a
    /// point one unit behind the unit, with radius 10. Example: a base power of 20 and a spread of
    /// 5 give a random power between 15 and 25.
    /// </summary>
    internal override void OnDie(OnDieEvent ev) {
        base.OnDie(ev);

        if (!ev.instantRagdoll) {
            return;
        }

        if (!InitRagdoll()) {
            return;
        }
        isRagdoll = true;

        if (unit.HasOwner()) {
            Collider[] subColliders = GetComponentsInChildren<Collider>();
            Collider[] ownerColliders = unit.ownerUnit.GetComponentsInChildren<Collider>();
            for (int i = 0; i < subColliders.Length; i ++) {
                for (int j = 0; j < ownerColliders.Length; j ++) {
                    if (ownerColliders[j].enabled) {
                        Physics.IgnoreCollision(subColliders[i], ownerColliders[j]);
                    }
                }
            }
        }

        float ragdollImpulsePower = FeedbackPrototype.instance.ragdollDeathImpulseInBuildings + UnityEngine.Random.Range(-FeedbackPrototype.instance.ragdollImpulseSpread, FeedbackPrototype.instance.ragdollImpulseSpread);
        Vector3 ragdollImpulsePoint = unit.transform.position - unit.transform.rotation * Vector3.forward;
        foreach (Rigidbody rb in rigidbodies) {
            rb.isKinematic = false;
            if (rb.name == "spine03" || rb.name == "spine02" || rb.name == "spine01" || rb.name == "head") {
                rb.AddExplosionForce(ragdollImpulsePower, ragdollImpulsePoint, 10.0f, 0.0f, ForceMode.Impulse);
            }
        }
        animator.enabled = false;
    }

    /// <summary>
    /// Caches the weapon about to fire. UpdateShooting picks the matching animation on its next
    /// eligible update and clears the cache.
    /// </summary>
    internal override void OnWeaponPrepareShoot() {
        base.OnWeaponPrepareShoot();

        shootingWeapon = unit.GetPrimaryWeapon();
    }

    /// <summary>
    /// The StopShooting trigger is only set while the Animator component is active and enabled.
    /// </summary>
    internal override void OnPrimaryGunnerReset() {
        if (animator.isActiveAndEnabled) {
            SetTrigger("StopShooting");
        }
    }

    internal override void OnWeaponChangeStarted() {
        SetTrigger("StartWeaponChange");
    }

    /// <summary>
    /// Called from the weapon-change animation; it toggles between the main and alternative models.
    /// The alternative is instantiated from GetNextWeaponModel only the first time and is reused on
    /// later switches.
    /// </summary>
    private void AnimEvent_ChangeWeaponModels() {
        if (weaponInstance.activeSelf) {
            GameObject alternativeWeaponModel = unit.GetNextWeaponModel();

            if (alternativeWeaponModel != null) {
                if (alternativeWeaponInstance == null) {
                    alternativeWeaponInstance = Instantiate(alternativeWeaponModel);
                    AttachModelToNode(alternativeWeaponInstance, GetGunPointName());
                }

                alternativeWeaponInstance.SetActive(true);
                weaponInstance.SetActive(false);
            }
        } else {
            if (alternativeWeaponInstance != null) {
                alternativeWeaponInstance.SetActive(false);
                weaponInstance.SetActive(true);
            }
        }
    }

    /// <summary>
    /// One-way switch to the alternative model, used when a banzai charge or attack begins. It
    /// shares alternativeWeaponInstance with AnimEvent_ChangeWeaponModels, so whichever model was
    /// instantiated first is the one reused.
    /// </summary>
    private void AnimEvent_ChangeWeaponModelBanzaiCharge() {
        if (weaponInstance.activeSelf) {
            GameObject alternativeWeaponModel = unit.GetPrimaryWeaponModel();

            if (alternativeWeaponModel != null) {
                if (alternativeWeaponInstance == null) {
                    alternativeWeaponInstance = Instantiate(alternativeWeaponModel);
                    AttachModelToNode(alternativeWeaponInstance, GetGunPointName());
                }

                alternativeWeaponInstance.SetActive(true);
                weaponInstance.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Skipped while a banzai attack is running, so the charge weapon stays in hand until the
    /// attack ends.
    /// </summary>
    private void AnimEvent_ResetWeaponModel() {
        if (unit.IsBanzaiAttack()) {
            return;
        }

        if (alternativeWeaponInstance != null) {
            alternativeWeaponInstance.SetActive(false);
            weaponInstance.SetActive(true);
        }
    }

    /// <summary>
    /// With no parent, the weapon stays where it is in the world until AnimEvent_AttachWeapon puts
    /// it back on the gun point.
    /// </summary>
    private void AnimEvent_DetachWeapon() {
        if (weaponInstance != null) {
            weaponInstance.transform.parent = null;
        }
    }

    private void AnimEvent_AttachWeapon() {
        if (weaponInstance != null) {
            AttachModelToNode(weaponInstance, GetGunPointName());
        }
    }

    private void AttachModelToNode(GameObject model, string nodeName) {
        AttachModelToNode(model, nodeName, Vector3.zero, Quaternion.identity);
    }

    private void AttachModelToNode(GameObject model, string nodeName, Vector3 positionOffset) {
        AttachModelToNode(model, nodeName, positionOffset, Quaternion.identity);
    }

    /// <summary>
    /// Searches the model hierarchy and parents to the first node with the given name. If no node
    /// matches, the model stays where it is.
    /// </summary>
    private void AttachModelToNode(GameObject model, string nodeName, Vector3 positionOffset, Quaternion rotationOffset) {
        Transform[] takenFor = modelInstance.transform.GetComponentsInChildren<Transform>();

        foreach (Transform tr in takenFor) {
            if (tr.name == nodeName) {
                AttachModelToTransform(model, tr, positionOffset);

                break;
            }
        }
    }

    /// <summary>
    /// Reparents, applies the local position offset and resets the local rotation, so the model
    /// takes the node's orientation.
    /// </summary>
    private void AttachModelToTransform(GameObject model, Transform tr, Vector3 localOffset) {
        model.transform.parent = tr;
        model.transform.localPosition = localOffset;
        model.transform.localRotation = Quaternion.identity;
    }

    /// <summary>
    /// Records the gunner index at hide time. UpdateLocomotion re-shows a weapon once the primary
    /// gunner index changes.
    /// </summary>
    private void AnimEvent_HideWeapon() {
        if (weaponInstance != null) {
            weaponInstance.SetActive(false);
        }

        hiddenFromAnimGunnerIdx = unit.primaryGunnerIdx;

        weaponState = WeaponState.Hidden;
    }

    private void AnimEvent_ShowWeapon() {
        if (weaponInstance != null) {
            weaponInstance.SetActive(true);
        }

        weaponState = WeaponState.Visible;
    }

    private void AnimEvent_HideSwapWeapon() {
        if (swapWeaponInstance != null) {
            swapWeaponInstance.SetActive(false);
        }
    }

    private void AnimEvent_ShowSwapWeapon() {
        if (swapWeaponInstance != null) {
            swapWeaponInstance.SetActive(true);
        }
    }

    /// <summary>
    /// Called from an animation clip; it asks the owning vehicle to close its hatch and does
    /// nothing without an owner.
    /// </summary>
    private void AnimEvent_CloseHatch() {
        if (unit.ownerUnit == null) {
            return;
        }

        unit.ownerUnit.feedback.CloseHatch();
    }

    /// <summary>
    /// A full Init with unboard semantics, followed at once by a locomotion update so the first
    /// frame on foot already shows the right movement state.
    /// </summary>
    internal override void OnUnboard(bool allowFadeIn) {
        base.OnUnboard(allowFadeIn);

        Init(true);
        UpdateLocomotion();

        if (allowFadeIn) {
            isJustUnboarded = true;
        }
    }

    internal override void OnBeforeLoad() {
        ResetGunRotation();
    }

    /// <summary>
    /// Logs an error and returns if the gun node is missing. Otherwise it restores the rotation
    /// captured in InitModel.
    /// </summary>
    private void ResetGunRotation() {
        Transform tr = FindTransform(GetGunPointName());

        if (tr == null) {
            Debug.LogError("Cannot find gun transform of: " + unit.name);
            return;
        }

        tr.localRotation = defaultGunRotation;
    }

    /// <summary>
    /// Has two parts. Crew of towed or mounted guns and dug holes follow the owner's motion every
    /// update: pushing or pulling while it moves and walking in place while it turns. After that, a
    /// change of crew state selects the Animator controller, weapon visibility and init trigger.
    /// The first part requires crewState to equal unit.crewState, so its early return never hides a
    /// pending crew-state change.
    /// </summary>
    private void UpdateCrewState() {
        bool isGunCrewOfTowedGun = crewState == unit.crewState && unit.HasOwner() &&
                (unit.ownerUnit.prototype.subtype == Subtype.TowedArtillery || unit.ownerUnit.prototype.subtype == Subtype.TowedAntiTank || unit.ownerUnit.prototype.auxType.HasAnyFlag(AuxiliaryType.MountedArtillery | AuxiliaryType.DiggedHole)) &&
                (unit.crewState == UnitState.CrewState.Gunner || unit.crewState == UnitState.CrewState.GunLoader || unit.crewState == UnitState.CrewState.GunCrewLeft || unit.crewState == UnitState.CrewState.GunCrewRight);

        if (isGunCrewOfTowedGun) {
            float movementSpeed = unit.ownerUnit.state.currentDriverState.movementSpeed;

            if (movementSpeed > 0.5f) {
                // An angle under 90 degrees between the unit's facing and the owner's velocity
                // means the crewman faces the direction of travel, so he pushes; otherwise he
                // pulls.
                Angle unitToVehicleVelocityAngle = Angle.AngleBetween((Vec2)unit.transform.forward, unit.ownerUnit.state.currentDriverState.velocity.normalized);

                float multipeler;
                if (Angle.Abs(unitToVehicleVelocityAngle).degrees < 90.0f) {
                    animator.SetBool("IsPushing", true);
                    animator.SetBool("IsPulling", false);

                    if (!isPushing) {
                        SetTrigger("StartRunning");
                    }

                    isPushing = true;
                    isPulling = false;

                    multipeler = animator.GetFloat("PushingSpeed");
                } else {
                    animator.SetBool("IsPulling", true);
                    animator.SetBool("IsPushing", false);

                    if (!isPulling) {
                        SetTrigger("StartRunning");
                    }

                    isPushing = false;
                    isPulling = true;

                    multipeler = animator.GetFloat("PullingSpeed");
                }

                // Example: an owner speed of 2 with a PushingSpeed of 1.28 gives 2 / 1.28 / 0.78,
                // about 2.0. The 0.78 divisor is the same value as the unit scale set in
                // ClientStart.
                float animSpeed = movementSpeed / multipeler / 0.78f;

                animator.SetFloat("AnimationSpeed", animSpeed);

                if (isWalkInPlace) {
                    isWalkInPlace = false;

                    animator.SetBool("IsWalkInPlace", isWalkInPlace);
                }

                isTurningRight = false;

                return;
            }

            if (isPushing) {
                isPushing = false;

                animator.SetBool("IsPushing", isPushing);
            }
            if (isPulling) {
                isPulling = false;

                animator.SetBool("IsPulling", isPulling);
            }

            if (unit.ownerUnit.state.currentDriverState.turningSpeed != 0.0f) {
                if (!isWalkInPlace) {
                    isWalkInPlace = true;

                    animator.SetBool("IsWalkInPlace", isWalkInPlace);
                }

                // Example: a turning speed of -3 gives 3 / 3 / 0.78, about 1.28, and because it is
                // negative the right-turn trigger fires.
                float turningAnimSpeed = Mathf.Abs(unit.ownerUnit.state.currentDriverState.turningSpeed) / 3.0f / 0.78f;

                animator.SetFloat("AnimationSpeed", turningAnimSpeed);

                if (unit.ownerUnit.state.currentDriverState.turningSpeed < 0.0f) {// turning right
                    if (!isTurningRight) {
                        SetTrigger("StartTurningRight");
                    }

                    isTurningRight = true;
                    isTurningLeft = false;
                } else {
                    if (!isTurningLeft) {
                        SetTrigger("StartTurningLeft");
                    }

                    isTurningLeft = true;
                    isTurningRight = false;
                }
            } else {
                if (isWalkInPlace) {
                    isWalkInPlace = false;

                    animator.SetBool("IsWalkInPlace", isWalkInPlace);
                }

                isTurningRight = false;
                isTurningLeft = false;
            }

            // The running flag is cleared so that, once the crew leaves the gun, UpdateLocomotion
            // starts running afresh.
            isRunning = false;
        }

        if (crewState == unit.crewState) {
            return;
        }

        switch (unit.crewState) {
            case UnitState.CrewState.None:
                ResetGunRotation();

                // Reassigning an Animator controller restarts its state machine, so each branch
                // writes the controller only when it differs.
                if (animator.runtimeAnimatorController != mainAnimatorControllerInstance) {
                    animator.runtimeAnimatorController = mainAnimatorControllerInstance;
                }

                break;
            case UnitState.CrewState.SelfProtection:
                ShowSuitableWeapon(true);

                if (animator.runtimeAnimatorController != mainAnimatorControllerInstance) {
                    animator.runtimeAnimatorController = mainAnimatorControllerInstance;
                }

                animator.SetBool("IsStanding", true);
                animator.SetBool("IsRunning", false);

                break;
            case UnitState.CrewState.Driver:
            case UnitState.CrewState.DriverStanding:
                HideWeaponInstances();

                if (animator.runtimeAnimatorController != crewMemberAnimatorControllerInstance) {
                    animator.runtimeAnimatorController = crewMemberAnimatorControllerInstance;
                }

                animator.SetInteger("DriverAnimVersion", unit.prototype.feedback.driverAnimationVersion);
                animator.SetBool("IsStanding", (unit.crewState == UnitState.CrewState.DriverStanding));

                if (unit.ownerUnit != null) {
                    animator.SetBool("IsInAircraft", (unit.ownerUnit.prototype.type == UnitType.Aircraft));
                }

                SetTrigger("InitDriver");

                break;
            case UnitState.CrewState.Gunner:
            case UnitState.CrewState.GunCrewLeft:
                HideWeaponInstances();

                if (animator.runtimeAnimatorController != crewMemberAnimatorControllerInstance) {
                    animator.runtimeAnimatorController = crewMemberAnimatorControllerInstance;
                }

                SetTrigger("InitGunner");
                animator.SetBool("IsOnTheLeft", true);

                break;
            case UnitState.CrewState.GunLoader:
            case UnitState.CrewState.GunCrewRight:
                HideWeaponInstances();

                if (animator.runtimeAnimatorController != crewMemberAnimatorControllerInstance) {
                    animator.runtimeAnimatorController = crewMemberAnimatorControllerInstance;
                }

                SetTrigger("InitGunLoader");
                animator.SetBool("IsOnTheLeft", false);
          
                break;
            case UnitState.CrewState.GunnerStanding:
                HideWeaponInstances();

                if (animator.runtimeAnimatorController != crewMemberAnimatorControllerInstance) {
                    animator.runtimeAnimatorController = crewMemberAnimatorControllerInstance;
                }

                SetTrigger("InitGunnerStanding");

                break;
            case UnitState.CrewState.Officer:
                HideWeaponInstances();

                if (animator.runtimeAnimatorController != crewMemberAnimatorControllerInstance) {
                    animator.runtimeAnimatorController = crewMemberAnimatorControllerInstance;
                }

                // The first officer state is placed outside with no transition. Any later change
                // plays the move-out animation.
                if (crewStateInitialized) {
                    SetTrigger("StartOfficerMoveOut");
                } else {
                    SetTrigger("SetOfficerOutside");
                }

                break;
            case UnitState.CrewState.OfficerInside:
                HideWeaponInstances();

                if (animator.runtimeAnimatorController != crewMemberAnimatorControllerInstance) {
                    animator.runtimeAnimatorController = crewMemberAnimatorControllerInstance;
                }

                if (crewStateInitialized) {
                    SetTrigger("StartOfficerMoveIn");
                }

                break;
            case UnitState.CrewState.PassengerSitting:
            case UnitState.CrewState.PassengerStanding:
                // Passengers show the closed weapon model if there is one.
                if (swapWeaponInstance != null) {
                    weaponInstance.SetActive(false);
                    swapWeaponInstance.SetActive(true);
                }

                // A Panzerschreck unit inside a dug hole has its weapons hidden. The aux type is
                // compared for equality, so it must be exactly DiggedHole.
                if (unit.prototype.subtype == Subtype.Panzerschreck) {
                    if (unit.ownerUnit != null && unit.ownerUnit.prototype.subtype != Subtype.TowedArtillery && unit.ownerUnit.prototype.subtype != Subtype.TowedAntiTank && unit.ownerUnit.prototype.auxType == AuxiliaryType.DiggedHole) {
                        HideWeaponInstances();
                    }
                }

                if (animator.runtimeAnimatorController != crewMemberAnimatorControllerInstance) {
                    animator.runtimeAnimatorController = crewMemberAnimatorControllerInstance;
                }

                animator.SetBool("IsStanding", (unit.crewState == UnitState.CrewState.PassengerStanding));

                SetTrigger("InitPassenger");

                break;
            case UnitState.CrewState.GunnerKneeling:
                // ShowSuitableWeapon runs first for its packed heavy-gun refresh.
                // HideWeaponInstances then leaves both hand models hidden.
                ShowSuitableWeapon(true);

                HideWeaponInstances();

                if (animator.runtimeAnimatorController != crewMemberAnimatorControllerInstance) {
                    animator.runtimeAnimatorController = crewMemberAnimatorControllerInstance;
                }

                animator.SetBool("IsStanding", (unit.crewState == UnitState.CrewState.PassengerStanding));

                SetTrigger("InitHeavyGunnerKneeling");

                break;
        }

        // The new state is recorded even when it matches no case, so unlisted states change
        // nothing on the Animator but are not re-processed.
        crewState = unit.crewState;

        if (unit.crewState == UnitState.CrewState.GunCrewLeft || unit.crewState == UnitState.CrewState.GunCrewRight) {
            animator.SetBool("IsGunCrew", true);
        } else {
            animator.SetBool("IsGunCrew", false);
        }

        // Locomotion mirrors are cleared without writing the Animator, so the next movement
        // re-fires its start trigger.
        isRunning = false;
        isCrawling = false;
        crewStateInitialized = true;
    }

    /// <summary>
    /// Healing triggers on the rising edge. For medicine healing, the weapon model moves to the
    /// first-aid node with the toolbox offset; when healing ends it returns to gun_right.
    /// </summary>
    private void UpdateHealingAction() {
        if (unit.IsHealing()) {
            if (!isHealing) {
                SetTrigger("StartHealing");

                isHealing = true;

                animator.SetBool("IsHealing", isHealing);

                isMedicineHealing = unit.IsMedicineHealing();
                if (isMedicineHealing) {
                    AttachModelToNode(weaponInstance, "first aid_kit", toolboxGroundOffset);
                }
            }
        } else if (isHealing) {
            isHealing = false;

            animator.SetBool("IsHealing", isHealing);

            if (isMedicineHealing) {
                AttachModelToNode(weaponInstance, "gun_right");
                isMedicineHealing = false;
            }
        }
    }

    /// <summary>
    /// Repair moves the weapon model to the toolbox node for the duration. The welding effect
    /// itself is started by an animation event and stopped when repair ends.
    /// </summary>
    private void UpdateRepairingAction() {
        if (unit.IsRepairing()) {
            if (!isRepairing) {
                SetTrigger("StartRepairing");

                isRepairing = true;

                animator.SetBool("IsRepairing", isRepairing);

                AttachModelToNode(weaponInstance, "toolbox_on_ground", toolboxGroundOffset);
            }
        } else if (isRepairing) {
            isRepairing = false;

            animator.SetBool("IsRepairing", isRepairing);

            AttachModelToNode(weaponInstance, "gun_right");

            Effect.DetachAndStop(weldingEffect);
        }
    }

    /// <summary>
    /// Ammo loading parks the weapon model on the ammo node and starts the hand effect only if the
    /// unit is visible at that moment. When loading ends, the model returns to gun_right, the
    /// closed model is hidden and the effect is stopped.
    /// </summary>
    private void UpdateAmmoLoadingAction() {
        if (unit.IsAmmoLoading()) {
            if (!isAmmoLoading) {
                SetTrigger("StartAmmoLoading");

                isAmmoLoading = true;

                animator.SetBool("IsAmmoLoading", isAmmoLoading);
                AttachModelToNode(weaponInstance, "ammo_on_ground");

                Effect.DetachAndStop(ammoLoadingEffect);
                if (isVisibleByVisibilitySystem) {
                    ammoLoadingEffect = EffectSystem.instance.CreateAttachedEffect(FeedbackPrototype.instance.infantyEffects.ammoLoadingEffect, rightHandTransform, true);
                }
            }
        } else if (isAmmoLoading) {
            isAmmoLoading = false;

            animator.SetBool("IsAmmoLoading", isAmmoLoading);
            AttachModelToNode(weaponInstance, "gun_right");

            if (swapWeaponInstance != null) {
                swapWeaponInstance.SetActive(false);
            }

            Effect.DetachAndStop(ammoLoadingEffect);
        }
    }

    /// <summary>
    /// Only the Animator flag and the effect cleanup live here. The fuel effect is started by
    /// AnimEvent_StartFuelLoadingEffect.
    /// </summary>
    private void UpdateFuelLoadingAction() {
        if (unit.IsFuelLoading()) {
            if (!isFuelLoading) {
                SetTrigger("StartFuelLoading");

                isFuelLoading = true;

                animator.SetBool("IsFuelLoading", isFuelLoading);
            }
        } else if (isFuelLoading) {
            isFuelLoading = false;

            animator.SetBool("IsFuelLoading", isFuelLoading);

            Effect.DetachAndStop(fuelLoadingEffect);
        }
    }

    /// <summary>
    /// The rising edge swaps to the banzai weapon model, and the falling edge swaps back. The swap
    /// back happens because isBanzaiAttack has already been cleared when it runs.
    /// </summary>
    private void UpdateBanzaiAttack() {
        if (unit.IsBanzaiAttack()) {
            if (!isBanzaiAttack) {
                SetTrigger("StartBanzaiAttack");

                isBanzaiAttack = true;

                animator.SetBool("IsBanzaiAttack", isBanzaiAttack);

                AnimEvent_ChangeWeaponModelBanzaiCharge();
            }
        } else if (isBanzaiAttack) {
            isBanzaiAttack = false;

            animator.SetBool("IsBanzaiAttack", isBanzaiAttack);

            AnimEvent_ResetWeaponModel();
        }
    }

    /// <summary>
    /// Busy if the unit itself is busy, or if its owner is a deployed heavy gun that is busy. The
    /// Animator bool is written only when this value changes.
    /// </summary>
    private void UpdateIsBusy() {
        bool serverIsBusy = unit.serverUnit.state.isBusy || (unit.ownerUnit != null && unit.ownerUnit.prototype.auxType == AuxiliaryType.DeployedHeavyGun && unit.ownerUnit.state.isBusy);

        if (!isBusy && serverIsBusy) {
            animator.SetBool("IsBusy", true);
        } else if (isBusy && !serverIsBusy) {
            animator.SetBool("IsBusy", false);
        }

        isBusy = serverIsBusy;
    }

    // Animation Event
    private void AnimEvent_StartRepairEffect() {
        Effect.DetachAndStop(weldingEffect);

        if (isVisibleByVisibilitySystem) {
            weldingEffect = EffectSystem.instance.CreateAttachedEffect(FeedbackPrototype.instance.infantyEffects.weldingEffect, rightHandTransform, true);
        }
    }

    // Animation Event
    private void AnimEvent_StartFuelLoadingEffect() {
        Effect.DetachAndStop(fuelLoadingEffect);

        if (isVisibleByVisibilitySystem) {
            fuelLoadingEffect = EffectSystem.instance.CreateAttachedEffect(FeedbackPrototype.instance.infantyEffects.fuelLoadingEffect, rightHandTransform, true);
        }
    }

    /// <summary>
    /// Skipped while dead, suffering, surrendered, running, charging or crawling, or with no
    /// primary weapon. A pending shot picks its animation by gunner type: all three mine and TNT
    /// kits use mine laying and grenades use throwing. Other weapons animate only if
    /// playShootAnimation is set, with a random variant. With nothing pending, the rising edge of
    /// reloading triggers the reload animation, except for banzai-charge weapons.
    /// </summary>
    private void UpdateShooting() {
        if (isDead || isSuffering || isSurrendered || isRunning || isBanzaiCharge || isCrawling || unit.GetPrimaryWeapon() == null) {
            return;
        }

        if (shootingWeapon != null) {
            if (shootingWeapon.weaponInfo.gunnerType == GunnerType.MineKit || shootingWeapon.weaponInfo.gunnerType == GunnerType.MineDetector) {
                SetTrigger("StartMineLaying");
            } else if (shootingWeapon.weaponInfo.gunnerType == GunnerType.TNTKit) {
                SetTrigger("StartMineLaying");
            } else if (shootingWeapon.weaponInfo.gunnerType == GunnerType.Grenade) {
                SetTrigger("StartThrowing");
            } else if (shootingWeapon.weaponInfo.playShootAnimation) {
                animator.SetFloat("RandomFloat", UnityEngine.Random.Range(0f, 1f));
                SetTrigger("StartShooting");
            }

            // Weapons flagged hideModelWhenEmpty hide the alternative model once their ammo count
            // reaches 0.
            if (alternativeWeaponInstance != null && shootingWeapon.weaponInfo.hideModelWhenEmpty && shootingWeapon.GetAmmoCount() == 0) {
                alternativeWeaponInstance.SetActive(false);
            }

            shootingWeapon = null;
        } else {
            if (isReloading != unit.GetPrimaryWeapon().IsReloading() && unit.GetPrimaryWeapon().weaponInfo.gunnerType != GunnerType.BanzaiCharge) {
                isReloading = unit.GetPrimaryWeapon().IsReloading();

                if (isReloading) {
                    SetTrigger("StartReloading");
                }
            }
        }
    }

    /// <summary>
    /// The Animator is always off for a ragdoll. Otherwise it runs while the camera sees the unit
    /// or while any listed activity is on. During the first 5 seconds of game time every infantry
    /// animator runs regardless.
    /// </summary>
    private void UpdateAnimatorEnable() {
        if (!animator) {
            return;
        }

        animator.enabled = !isRagdoll && (isVisibleByCamera || isDead || isRunning || isBanzaiCharge || isBanzaiAttack || isCrawling || isReloading || isHealing || hasMovingOwner || isRepairing || isAmmoLoading || isFuelLoading || isParachuteLanding || unit.IsFighting() || Time.time < 5.0f);
    }

    /// <summary>
    /// The timer pauses during any activity. When it runs out, a random idle variant fires and the
    /// timer is re-armed in the same call: 4 to 5 seconds while suffering, otherwise 10 to 15.
    /// Example: 0.01 left with a delta of 0.02 fires the trigger and draws a new interval at once.
    /// </summary>
    private void UpdateIdle() {
        if (isDead || isRunning || isBanzaiCharge || isBanzaiAttack || isCrawling || isReloading || isHealing || hasMovingOwner || isRepairing || isAmmoLoading || isFuelLoading || unit.IsFighting()) {
            return;
        }

        if (idleTimer > 0.0f) {
            idleTimer -= Time.deltaTime;

            if (idleTimer <= 0.0f) {
                animator.SetFloat("RandomFloat", UnityEngine.Random.Range(0f, 1f));
                SetTrigger("StartIdle");

                idleTimer = 0.0f;
            }
        }

        if (idleTimer == 0.0f) {
            if (isSuffering) {
                idleTimer = UnityEngine.Random.Range(4.0f, 5.0f);
            } else {
                idleTimer = UnityEngine.Random.Range(10.0f, 15.0f);
            }
        }
    }

    /// <summary>
    /// Buildings and dug holes force standing. Kneeling is wanted for self-protection outside a dug
    /// hole, in a building room, or when the state says so, but never during a banzai charge. Crew
    /// states other than None and SelfProtection leave the stance alone, and inside buildings
    /// forceTransition asks for a StartDefault reset.
    /// </summary>
    private void UpdateStance() {
        if (isDead || isSuffering || isSurrendered) {
            return;
        }

        UnitState.Stance desiredStance = (unit.IsInBuilding() || unit.IsInDiggedHole()) ? UnitState.Stance.Standing : unit.state.stance;

        bool desiredIsKneeling = ((unit.state.isUsingSelfProtection && !unit.IsInDiggedHole()) || unit.IsInBuildingRoom() || unit.state.isKneeling) && !unit.IsBanzaiCharge();

        if (stance == desiredStance && isKneeling == desiredIsKneeling) {
            return;
        }

        if (crewState != UnitState.CrewState.None && crewState != UnitState.CrewState.SelfProtection) {
            return;
        }

        UnitState.Stance currDesiredStance = desiredStance;

        bool currDesiredIsKneeling = desiredIsKneeling;

        bool forceTransition = unit.IsInBuilding();

        SetupStance(currDesiredStance, currDesiredIsKneeling, false, forceTransition);
    }

    /// <summary>
    /// Applies only inside buildings: rooms hide the weapons and other spots show them, with the
    /// closed model if there is one. It acts only when the wanted state differs from weaponState.
    /// </summary>
    private void UpdateWeaponVisibilityInBuilding() {
        if (!unit.IsInBuilding()) {
            return;
        }

        WeaponState desiredWeaponState = WeaponState.Uninitialized;
        if (unit.IsInBuildingRoom()) {
            desiredWeaponState = WeaponState.Hidden;
        } else {
            desiredWeaponState = WeaponState.Visible;
        }

        if (desiredWeaponState == weaponState) {
            return;
        }

        if (desiredWeaponState == WeaponState.Hidden) {
            HideWeaponInstances();
        } else {
            ShowSuitableWeapon(true);
        }
    }

    /// <summary>
    /// The stance bools are written every time, but a transition trigger fires only when stance or
    /// kneeling actually changed and the call is not from unboarding. Kneeling uses a separate
    /// trigger when coming from lying. The opposite stance triggers are reset so a queued one
    /// cannot pull the pose back.
    /// </summary>
    private void SetupStance(UnitState.Stance desiredStance, bool desiredIsKneeling, bool calledFromUnboard = false, bool forceTransition = false) {
        switch (desiredStance) {
            case UnitState.Stance.Standing:
                if (desiredIsKneeling) {
                    if (calledFromUnboard == false) {
                        if (stance != desiredStance || isKneeling != desiredIsKneeling) {
                            if (stance == UnitState.Stance.Lying) {
                                SetTrigger("StartKneelingFromLying");
                            } else {
                                SetTrigger("StartKneeling");
                            }
                        }
                    }

                    animator.SetBool("IsStanding", false);
                    animator.SetBool("IsLying", false);
                    animator.SetBool("IsKneeling", true);
                } else {
                    if (calledFromUnboard == false && stance != desiredStance) {
                        SetTrigger("StartStanding");
                    } else if (forceTransition) {
                        SetTrigger("StartDefault");
                    }

                    animator.SetBool("IsStanding", true);
                    animator.SetBool("IsLying", false);
                    animator.SetBool("IsKneeling", false);
                    animator.ResetTrigger("StartKneelingFromLying");
                    animator.ResetTrigger("StartKneeling");
                }

                break;
            // Lying ignores desiredIsKneeling for the Animator but still stores it below.
            case UnitState.Stance.Lying:
                if (stance != desiredStance) {
                    SetTrigger("StartLying");
                }

                animator.SetBool("IsStanding", false);
                animator.SetBool("IsLying", true);
                animator.SetBool("IsKneeling", false);
                animator.ResetTrigger("StartStanding");
                animator.ResetTrigger("StartKneelingFromLying");
                animator.ResetTrigger("StartKneeling");
                break;
        }

        stance = desiredStance;
        isKneeling = desiredIsKneeling;
    }

    /// <summary>
    /// The unit is tense while selected or fighting. The Animator bool is written only when that
    /// changes.
    /// </summary>
    private void UpdateTense() {
        if (isDead || isSuffering || isSurrendered) {
            return;
        }

        // We are making the infantryman tense if the unit is selected or is in combat mode
        bool desiredIsTense = unit.isSelected || unit.IsFighting();

        if (isTense == desiredIsTense) {
            return;
        }

        isTense = desiredIsTense;

        animator.SetBool("IsTense", isTense);
    }

    /// <summary>
    /// Writes the Animator only on a change, like the other mirrored flags.
    /// </summary>
    private void SetHasMovingOwner(bool hasMovingOwner) {
        if (this.hasMovingOwner != hasMovingOwner) {
            this.hasMovingOwner = hasMovingOwner;
            animator.SetBool("HasMovingOwner", hasMovingOwner);
        }
    }

    /// <summary>
    /// Both countdowns tick once per call. Owned units outside buildings only report whether the
    /// owner moves and then return. Above 0.1 speed the unit runs, patrols or crawls when lying, or
    /// does a banzai charge when within 30 of its target. At rest, it stops these and walks in
    /// place while turning. The last part chooses between the open and closed weapon.
    /// </summary>
    private void UpdateLocomotion() {
        if (turningStartedCountdown > 0) {
            turningStartedCountdown--;
        }

        if (stopMovingCountdown > 0) {
            stopMovingCountdown--;

            animator.SetInteger("StopMovingCountdown", stopMovingCountdown);
        }

        if (unit.HasOwner() && !unit.IsInBuilding()) {
            if (unit.ownerUnit.state.currentDriverState.isMoving) {
                SetHasMovingOwner(true);
            } else {
                SetHasMovingOwner(false);
            }

            return;
        } else {
            SetHasMovingOwner(false);
        }

        if (isDead || isSuffering || isSurrendered) {
            return;
        }

        if (!unit.state.currentDriverState.IsValid()) {
            return;
        }

        if (unit.state.currentDriverState.isTransitioningStance) {
            return;
        }

        profileUpdateLocomotion.Begin();

        float movementSpeed = unit.state.currentDriverState.movementSpeed;

        if (movementSpeed > 0.1f) {
            float animSpeedMultipler = 1.0f;

            if (unit.IsBanzaiCharge()) {
                Unit targUnit = null;

                // TryGetValue leaves targUnit null when the index is not in the table.
                GameLogic.instance.clientUnitByIndex.TryGetValue(unit.state.targetUnit, out targUnit);

                // A target missing from the client unit table counts as far away.
                float distanceToTarget = targUnit != null ? (unit.ServerPosition - targUnit.ServerPosition).magnitude : float.MaxValue;

                if (distanceToTarget < 30f) {
                    animSpeedMultipler = animator.GetFloat("BanzaiRunningSpeed");

                    if (!isBanzaiCharge) {
                        SetTrigger("StartBanzaiCharge", true);

                        isBanzaiCharge = true;

                        animator.SetBool("IsBanzaiCharge", isBanzaiCharge);

                        if (isRunning) {
                            isRunning = false;

                            animator.SetBool("IsRunning", isRunning);
                        }

                        AnimEvent_ChangeWeaponModelBanzaiCharge();
                    }
                } else {
                    animSpeedMultipler = animator.GetFloat("RunningSpeed");

                    if (!isRunning) {
                        SetTrigger("StartRunning", true);

                        isRunning = true;
                        animator.SetBool("IsRunning", isRunning);

                        if (isBanzaiCharge) {
                            isBanzaiCharge = false;

                            animator.SetBool("IsBanzaiCharge", isBanzaiCharge);

                            AnimEvent_ResetWeaponModel();
                        }
                    }
                }

                if (isCrawling) {
                    isCrawling = false;

                    animator.SetBool("IsCrawling", isCrawling);
                }
            } else if (stance == UnitState.Stance.Lying) {
                animSpeedMultipler = animator.GetFloat("CrawlingSpeed");

                if (!isCrawling) {
                    SetTrigger("StartCrawling", true);

                    isCrawling = true;

                    animator.SetBool("IsCrawling", isCrawling);
                }

                if (isRunning) {
                    isRunning = false;

                    animator.SetBool("IsRunning", isRunning);
                }
            } else {
                isPatrolling = unit.state.currentDriverState.isPatrolling;
                animator.SetBool("IsPatrolling", isPatrolling);

                if (isPatrolling) {
                    animSpeedMultipler = animator.GetFloat("PatrollingSpeed");
                    animator.SetFloat("RandomFloat", UnityEngine.Random.Range(0f, 1f));
                } else {
                    animSpeedMultipler = animator.GetFloat("RunningSpeed");
                }

                if (!isRunning) {
                    SetTrigger("StartRunning", true);

                    isRunning = true;
                    animator.SetBool("IsRunning", isRunning);
                }

                if (isCrawling) {
                    isCrawling = false;

                    animator.SetBool("IsCrawling", isCrawling);
                }

                if (isBanzaiCharge) {
                    isBanzaiCharge = false;

                    animator.SetBool("IsBanzaiCharge", isBanzaiCharge);

                    AnimEvent_ResetWeaponModel();
                }
            }

            // Example: speed 3 with a RunningSpeed of 3.9 gives 3 / 3.9 / 0.78, about 0.99. The
            // 0.78 divisor matches the unit scale.
            float animSpeed = movementSpeed / animSpeedMultipler / 0.78f;

            animator.SetFloat("AnimationSpeed", animSpeed);

            if (isWalkInPlace) {
                isWalkInPlace = false;

                animator.SetBool("IsWalkInPlace", isWalkInPlace);
            }
        } else {
            if (isRunning || isBanzaiCharge) {
                // Stopping from a run or charge holds the closed weapon for a while:
                // showClosedWeapon below stays true until the countdown drops to 1.
                stopMovingCountdown = 20;

                animator.SetInteger("StopMovingCountdown", stopMovingCountdown);
            }

            if (unit.state.currentDriverState.turningSpeed != 0.0f) {
                // The start trigger fires only when walk-in-place is off and no turn happened in
                // the last 30 updates, so short breaks between turns do not restart the animation.
                if (!isWalkInPlace && turningStartedCountdown == 0) {
                    SetTrigger("StartWalkInPlace");
                }

                turningStartedCountdown = 30;

                if (!isWalkInPlace) {
                    isWalkInPlace = true;

                    animator.SetBool("IsWalkInPlace", isWalkInPlace);
                }
            } else {
                if (turningStartedCountdown == 0 && isWalkInPlace) {
                    isWalkInPlace = false;
                    animator.SetBool("IsWalkInPlace", isWalkInPlace);
                }
            }

            if (isRunning) {
                isRunning = false;

                animator.SetBool("IsRunning", isRunning);
            }

            if (isBanzaiCharge) {
                isBanzaiCharge = false;

                animator.SetBool("IsBanzaiCharge", isBanzaiCharge);

                AnimEvent_ResetWeaponModel();
            }

            if (isCrawling) {
                isCrawling = false;

                animator.SetBool("IsCrawling", isCrawling);
            }
        }

        // Example: right after stopping, the countdown is 20, so the closed model stays. After 19
        // more updates it reaches 1 and the open weapon returns.
        bool showClosedWeapon = isRunning || (stopMovingCountdown > 1);

        // An attack-move banzai counts only once it has a target; targetUnit -1 means none.
        bool isInBanzaiChargeBuilding = unit.state.currentCommandType == UnitCommandType.AttackUnitWithBanzaiCharge ||
                (unit.state.currentCommandType == UnitCommandType.AttackMoveWithBanzaiCharge && unit.state.targetUnit != -1);

        if (!isInBanzaiChargeBuilding && !isBanzaiCharge && !isBanzaiAttack) {
            // The weapon models are swapped only when the open or closed choice changes, or when
            // the gunner index has moved on since an animation hid the weapon.
            if (lastShowClosedWeapon != showClosedWeapon || (hiddenFromAnimGunnerIdx != -1 && unit.primaryGunnerIdx != hiddenFromAnimGunnerIdx)) {
                ShowSuitableWeapon(showClosedWeapon);

                lastShowClosedWeapon = showClosedWeapon;
                hiddenFromAnimGunnerIdx = -1;
            }
        }

        profileUpdateLocomotion.End();
    }

    /// <summary>
    /// Engineers are left untouched. Otherwise the packed heavy gun is refreshed and the state is
    /// marked visible. Without a closed model, the main weapon is always shown.
    /// </summary>
    private void ShowSuitableWeapon(bool showClosedWeaponIfPossible) {
        if (unit.prototype.subtype == Subtype.Engineer) {
            return;
        }

        HandleHeavyMGDIsplayOnBack();

        weaponState = WeaponState.Visible;

        if (swapWeaponInstance == null) {
            weaponInstance.SetActive(true);
            return;
        }

        weaponInstance.SetActive(!showClosedWeaponIfPossible);
        swapWeaponInstance.SetActive(showClosedWeaponIfPossible);
    }

    /// <summary>
    /// Acts only when the unit carries a heavy gun. Any packed model left over otherwise is hidden.
    /// </summary>
    private void HandleHeavyMGDIsplayOnBack() {
        if (unit.state.resources.heavyGun != HeavyGunType.None) {
            ServerHeavyGunDeployer weapon = unit.serverUnit.TryGetHeavyGunDeployerWeapon();

            // The packed gun shows on the back until it is deployed. If the deployer weapon is
            // null, the packed gun is left as it is.
            if (weapon != null && !unit.HasMasterUnit() && weapon.CurrentState != ServerHeavyGunDeployer.State.Deployed) {
                GameObject packedWeaponModel = weapon.GetPackedWeaponModel();

                if (packedWeaponModel != null) {
                    ShowPackedWeapon(packedWeaponModel, spineTransform);
                }
            } else if (weapon != null && weapon.CurrentState == ServerHeavyGunDeployer.State.Deployed) {
                HidePackedWeapon();
            }
        } else if (packedWeapon != null) {
            HidePackedWeapon();
        }
    }

    /// <summary>
    /// Only the main and closed models are hidden. The alternative weapon and the packed back
    /// weapon keep their state.
    /// </summary>
    private void HideWeaponInstances() {
        weaponState = WeaponState.Hidden;

        weaponInstance.SetActive(false);
        if (swapWeaponInstance != null) {
            swapWeaponInstance.SetActive(false);
        }
    }

    /// <summary>
    /// On the death edge, a unit without an owner whose ragdoll builds goes limp. Blood is delayed
    /// unless the death came from an explosion or fire, and it still flows if the unit was
    /// suffering. Every body takes the unit's forward speed, and the body nearest the hit gets the
    /// hit impulse unless fire killed it. Otherwise a random dying animation plays. Alive units
    /// then track suffering and surrender edges.
    /// </summary>
    private void UpdateHealth() {
        if (isDead) {
            return;
        }

        if (!isDead && unit.isDead) {
            isDead = true;

            if (!unit.HasOwner() && InitRagdoll()) {
                // The infantryman must have a ragdoll death in him: activating pre-generated rigidbodies 
                // and colliders in places of his bones
                ActivateRagdoll();

                if (((!unit.state.diedFromExplosion && !unit.state.diedFromFire)) || isSuffering) {
                    StartCoroutine(this.StartBloodEffectsWithDelay(FeedbackPrototype.instance.delayForBloodEffectsAfterRagdoll));
                }

                // Picks the body whose centre of mass value is closest to the last hit position,
                // skipping the weapon's body. It falls back to the first cached body.
                Rigidbody closestRB = rigidbodies[0];
                float dist = float.MaxValue;
                foreach (Rigidbody rb in rigidbodies) {
                    float curDist = (rb.centerOfMass - unit.state.lastHitPosition).sqrMagnitude;
                    if ((curDist < dist) && (rb != weaponRigidbody)) {
                        closestRB = rb;
                        dist = curDist;
                    }

                    rb.velocity = unit.transform.forward * unit.state.currentDriverState.movementSpeed;
                }

                if (!unit.state.diedFromFire) {
                    closestRB.AddForce(unit.state.lastHitDirection * FeedbackPrototype.instance.ragdollDeathHitImpulse, ForceMode.Impulse);
                }
            } else {
                animator.SetFloat("RandomFloat", UnityEngine.Random.Range(0f, 1f));
                SetTrigger("StartDying", true);
            }

            return;
        }

        if (isSuffering) {
            if (isRunning) {
                isRunning = false;

                animator.SetBool("IsRunning", isRunning);
            }

            if (isCrawling) {
                isCrawling = false;

                animator.SetBool("IsCrawling", isCrawling);
            }
        }

        // Suffering edges fire the start or stop trigger. Starting also sets the idle timer to 4
        // to 5 seconds, matching the shorter suffering idle interval.
        if (isSuffering != unit.state.isSuffering) {
            isSuffering = unit.state.isSuffering;

            animator.SetBool("IsSuffering", isSuffering);

            if (isSuffering) {
                SetTrigger("StartSuffering", true);
                idleTimer = UnityEngine.Random.Range(4.0f, 5.0f);
            } else {
                SetTrigger("StopSuffering");
            }
        }

        if (!isSurrendered && !isSuffering) {
            // Surrender plays only when nearly stationary: a velocity squared below 0.1 means a
            // speed under about 0.32. The unit leaves it once neither surrendered nor prisoner is
            // set and it is not suffering.
            if ((unit.state.isSurrendered || unit.state.isPrisoner) && unit.state.currentDriverState.velocity.sqrMagnitude < 0.1f) {
                isSurrendered = true;

                SetTrigger("StartSurrender");

                animator.SetBool("IsRunning", false);
                animator.SetBool("IsCrawling", false);

                weaponInstance.SetActive(false);
            }
        } else if (isSurrendered && !isSuffering && !unit.state.isSurrendered && !unit.state.isPrisoner) {
            isSurrendered = false;

            SetTrigger("StartDefault");

            weaponInstance.SetActive(true);
        }
    }

    /// <summary>
    /// Writes the snow strength into the shared property block every update while snow is on. The
    /// flag makes ClientUpdate push it to the renderers.
    /// </summary>
    private void UpdateSnow() {
        if (WeatherControl.Instance.enableSnow) {
            properties.SetFloat("_SnowFade", unit.state.snowLayerStrength);
            needsToUpdateMaterialProperties = true;
        }
    }

    /// <summary>
    /// Pushes the one shared property block to every renderer, weapons included, and skips
    /// destroyed entries.
    /// </summary>
    private void UpdateMaterialPropertyBlockInfantry() {
        foreach (Renderer r in renderers) {
            if (r) {
                r.SetPropertyBlock(properties);
            }
        }

        needsToUpdateMaterialProperties = false;
    }

    /// <summary>
    /// Left empty so the base class does not push material blocks on its own; this class pushes
    /// them only when needsToUpdateMaterialProperties is set.
    /// </summary>
    protected override void UpdateMaterialPropertyBlock() {}

    protected override void UpdateMaterialPropertyBlockPaused() {
        UpdateMaterialPropertyBlockInfantry();
    }

    /// <summary>
    /// Lets the base class decide emission, then turns it off while crawling.
    /// </summary>
    protected override void UpdateTracks() {
        base.UpdateTracks();

        for (int i = 0; i < tracks.Count; i ++) {
            tracks[i].emit = tracks[i].emit && !isCrawling;
        }
    }

    /// <summary>
    /// Holds a spawned parachute rig: the root, its "parachute" canopy child and its
    /// "parachute_landing" child, plus the renderers of each. The landing child starts inactive.
    /// </summary>
    class Parachute {
        internal GameObject parachute;
        internal GameObject parachuteOpen;
        internal GameObject parachuteLanding;

        internal float destroyTimer;

        internal Renderer[] parachuteRenderers;
        internal Renderer[] parachuteOpenRenderers;
        internal Renderer[] parachuteLandingRenderers;

        internal Parachute(GameObject source) {
            this.parachute = Instantiate(source);
            this.parachuteOpen = this.parachute.transform.Find("parachute").gameObject;
            this.parachuteLanding = this.parachute.transform.Find("parachute_landing").gameObject;

            this.parachuteRenderers = this.parachute.gameObject.GetComponentsInChildren<Renderer>();
            this.parachuteOpenRenderers = this.parachuteOpen.gameObject.GetComponentsInChildren<Renderer>();
            this.parachuteLandingRenderers = this.parachuteLanding.gameObject.GetComponentsInChildren<Renderer>();

            this.parachuteLanding.SetActive(false);
        }

        /// <summary>
        /// Toggles renderers rather than objects, so hiding for visibility keeps the active state
        /// that UpdateParachute uses as its phase marker.
        /// </summary>
        internal void Show(bool visible) {
            foreach (Renderer r in this.parachuteRenderers) {
                if (r != null) {
                    r.enabled = visible;
                }
            }
            foreach (Renderer r in this.parachuteOpenRenderers) {
                if (r != null) {
                    r.enabled = visible;
                }
            }
            foreach (Renderer r in this.parachuteLandingRenderers) {
                if (r != null) {
                    r.enabled = visible;
                }
            }
        }
    }

    Parachute parachute;
    float parachuteOpenTimer;
    /// <summary>
    /// Seconds between starting the fall and showing the canopy.
    /// </summary>
    const float parachuteOpenTime = 0.8f;

    /// <summary>
    /// Works as a small state machine across updates. While the driver is a parachute driver, the
    /// rig is created once, weapons are hidden, the fall starts, and the canopy appears after 0.8
    /// seconds. Once the driver changes, one update activates the landing model. The next hides the
    /// canopy, detaches the rig, plays the landing and shows the weapon, and the destroy timer then
    /// removes everything.
    /// </summary>
    protected void UpdateParachute() {
        if (unit.state.currentDriverState.prototype == null) {
            return;
        }
        
        if (unit.state.currentDriverState.prototype.type != DriverType.ParachuteDriver) {
            if (parachute != null) {
                // The rig is destroyed once parachuteDestroyTime has passed after landing. The
                // reference is cleared so a later drop creates a new rig.
                if (parachute.destroyTimer > 0.0f) {
                    parachute.destroyTimer -= Time.deltaTime;

                    if (parachute.destroyTimer <= 0.0f) {
                        Destroy(parachute.parachute);
                        Destroy(parachute.parachuteLanding);
                        Destroy(parachute.parachuteOpen);

                        parachute = null;
                    }
                } else if (parachute.parachuteLanding.activeSelf) {
                    parachute.parachuteOpen.SetActive(false);

                    // Reparented to the temp store so the landed parachute stays in place while
                    // the unit walks away.
                    parachute.parachute.transform.parent = GameLogic.instance.tempStore.transform;

                    parachute.destroyTimer = FeedbackPrototype.instance.parachuteDestroyTime;

                    animator.SetFloat("RandomFloat", 0f);
                    SetTrigger("StopParachuteFall");
                    isParachuteLanding = true;

                    ShowSuitableWeapon(true);
                } else {
                    parachute.parachuteLanding.SetActive(true);
                }
            }
        } else {
            if (parachute == null) {
                parachute = new Parachute(parachutePrefab);

                AttachModelToTransform(parachute.parachute, modelInstance.transform, Vector3.zero);

                parachute.parachuteOpen.SetActive(false);
                parachute.parachuteLanding.SetActive(false);

                HideWeaponInstances();

                parachuteOpenTimer = parachuteOpenTime;

                animator.SetFloat("RandomFloat", UnityEngine.Random.Range(0f, 1f));
                SetTrigger("StartParachuteFall");
            }

            if (parachute != null) {
                if (parachuteOpenTimer > 0.0f) {
                    parachuteOpenTimer -= Time.deltaTime;

                    if (parachuteOpenTimer <= 0.0f) {
                        parachute.parachuteOpen.gameObject.SetActive(true);
                    }
                }

                parachute.Show(isVisibleByVisibilitySystem);
            }
        }
    }

    /// <summary>
    /// Grass is trampled only at vegetation detail 2 or higher, along the unit's server position
    /// and facing.
    /// </summary>
    private void UpdateTrample() {
        if (GraphicsSettings.vegetationBehaviourDetail >= 2) {
            TerrainManager.Instance.TrampleGrasses(unit.ServerPosition, unit.ServerRotation * Vector3.forward, 0.0f, 0.3f, false);
        }
    }

    /// <summary>
    /// Owned units and units on a platform never drown. On a sink surface, the first update plays
    /// drowning and hides weapons. A death while drowning tries the ragdoll; a dead unit that is
    /// not a ragdoll is moved down at a random speed of 0.3 to 0.4, picked once. Blood is cleared
    /// and the stance becomes Undefined. Leaving the sink area brings the open weapon back unless a
    /// ragdoll is sinking.
    /// </summary>
    private void UpdateSinkingAnimation() {
        if (unit.HasOwner() || unit.state.sinkState == UnitState.SinkState.OnPlatform) {
            sinkingAnim = false;
            return;
        }

        if ((unit.state.sinkState == UnitState.SinkState.Sink) || (TerrainManager.Instance.GetSurfaceInfo(transform.position).sinkMode == UnitState.SinkState.Sink)) {
            if (!isDead && !sinkingAnim) {
                animator.SetFloat("RandomFloat", UnityEngine.Random.Range(0f, 1f));
                SetTrigger("StartDrowning");

                HideWeaponInstances();
            }

            // If the ragdoll cannot be built, isRagdoll stays false and the body sinks through the
            // transform movement below instead.
            if (!isDead && unit.isDead) {
                isDead = true;

                if (ragdollEnabled) {
                    ActivateRagdoll();
                    UpdateSinkingRagdoll();
                }
            }

            if (isDead && !isRagdoll) {
                if (sinkSpeed < 0f) {
                    sinkSpeed = UnityEngine.Random.Range(0.3f, 0.4f);
                }
                transform.position += Vector3.down * sinkSpeed * Time.deltaTime;
            }

            StopAndClearDieEffects();

            isRunning = false;

            sinkingAnim = true;

            stance = UnitState.Stance.Undefined;
        } else if (sinkingAnim && !sinkingRagdoll) {
            ShowSuitableWeapon(false);

            sinkingAnim = false;
        }
    }

    private void StopAndClearDieEffects() {
        if (dieEffect) {
            Effect.DetachAndStopAndClear(dieEffect);
            dieEffect = null;
        }
        if (dieEffect2) {
            Effect.DetachAndStopAndClear(dieEffect2);
            dieEffect2 = null;
        }
    }

    /// <summary>
    /// sinkingAnim is true while drowning is animated. sinkingRagdoll becomes true once the ragdoll
    /// reaches the water. floatingRagdoll ends the per-frame drag pass. A sinkSpeed of -1 means no
    /// speed has been picked yet.
    /// </summary>
    bool sinkingAnim = false;
    bool sinkingRagdoll = false;
    bool floatingRagdoll = false;
    float sinkSpeed = -1.0f;

    /// <summary>
    /// Once the ragdoll root on a sink surface is less than 2 above the water height, it is marked
    /// sinking, its blood is cleared and collisions are disabled. After that, each update gives
    /// every body that is below water and has low drag a random drag of 20 to 35, which slows it
    /// sharply. floatingRagdoll stays true only if every body takes that branch in the same call.
    /// </summary>
    private void UpdateSinkingRagdoll() {
        if (sinkingRagdoll && floatingRagdoll) {
            return;
        }

        float water = TerrainManager.GetWaterHeight(ragdollRoot.position);

        // Check if the ragdoll is drowning with its upper body near the water surface
        if (!sinkingRagdoll) {
            SurfaceTypes.SurfaceType surface = TerrainManager.Instance.GetSurfaceInfo(ragdollRoot.position);
            
            if (surface.sinkMode == UnitState.SinkState.Sink) {
                if (ragdollRoot.position.y < water + 2.0f) {
                    sinkingRagdoll = true;

                    StopAndClearDieEffects();

                    DisableCollisions(this.gameObject);
                }
            }
        }

        // Lock position to underwater if needed
        if (sinkingRagdoll) {
            floatingRagdoll = true;

            StopAndClearDieEffects();

            Rigidbody[] rbs = GetComponentsInChildren<Rigidbody>();
            foreach (Rigidbody rb in rbs) {
                if (rb.drag < 9.0f) {
                    if (rb.transform.position.y < water) {
                        rb.drag = UnityEngine.Random.Range(20.0f, 35.0f);
                        continue;
                    }
                }

                floatingRagdoll = false;
            }
        }
    }

    /// <summary>
    /// One pooled step-sound slot: the sound, the unit currently using it (null when free), and its
    /// squared distance to the listener at the last request.
    /// </summary>
    public class StepSoundContainer {
        public SoundContainer sound;
        public GameObject owner;
        public float distanceSqr;
    }

    /// <summary>
    /// Null slots sort last and nearer slots first, so each bank stays ordered from nearest to
    /// farthest.
    /// </summary>
    public class StepSoundComparer : IComparer<StepSoundContainer> {
        public int Compare(StepSoundContainer x, StepSoundContainer y) {
            if (x == null) {
                return 1;
            }

            if (y == null) {
                return -1;
            }
            
            return x.distanceSqr.CompareTo(y.distanceSqr);
        }
    }

    /// <summary>
    /// One bank per step-sound prefab, holding at most maxSteps slots shared by all infantry.
    /// </summary>
    class StepSoundBank {
        internal GameObject source;

        internal StepSoundContainer[] steps = new StepSoundContainer[maxSteps];
    }

    private static StepSoundComparer stepSoundComparer = new StepSoundComparer();

    static List<StepSoundBank> steps = new List<StepSoundBank>();

    const int maxSteps = 3;
    /// <summary>
    /// Slot i gets pitch 0.85 + i × 0.15, giving 0.85, 1.0 and 1.15 for three slots. The pitch
    /// stays with the sound object when sorting moves slots around.
    /// </summary>
    const float startPitch = 0.85f;
    const float pitchStep = 0.15f;

    internal string stepSoundGroupName = "infantry_step_sound";
    internal string stepSoundGroupNameRain = "infantry_step_sound_rain";
    internal string stepSoundGroupNameWinter = "infantry_step_sound_winter";

    GameObject stepSoundPrefab;
    SoundContainer stepSound;

    /// <summary>
    /// Finds or creates the bank for the prefab. The host's own slot is reused if it has one;
    /// otherwise the first free slot is taken, creating its sound object on first use. Failing
    /// that, it takes a slot that is farther from the listener than the caller. The distance is
    /// stored and the bank re-sorted. Example: with slots at 4, 9 and 25, a request at 16 takes the
    /// 25 slot, while one at 30 gets null.
    /// </summary>
    private static SoundContainer RequestStepSound(GameObject host, GameObject soundPrefab, float distanceSqr) {
        StepSoundBank bank = null;
        for (int i = 0, c = steps.Count; i < c; ++i) {
            if(steps[i].source == soundPrefab) {
                bank = steps[i];
                break;
            }
        }
        if(bank == null) {
            bank = new StepSoundBank();
            bank.source = soundPrefab;
            
            steps.Add(bank);
        }

        StepSoundContainer targetSound = null;
        for (int i = 0, c = bank.steps.Length; i < c; ++i) {
            if (bank.steps[i] != null && bank.steps[i].owner == host) {
                targetSound = bank.steps[i];
                break;
            }
        }

        if (targetSound == null) {
            for (int i = 0, c = bank.steps.Length; i < c; ++i) {
                if (bank.steps[i] == null) {
                    bank.steps[i] = new StepSoundContainer();
                }

                if (bank.steps[i].sound == null) {
                    GameObject newSoundObject = Instantiate(soundPrefab, host.transform);
                    bank.steps[i].sound = newSoundObject.GetComponent<SoundContainer>();
                    bank.steps[i].sound.SetupAsAddon(newSoundObject.GetComponent<AudioSource>());
                    bank.steps[i].sound.basePitch = startPitch + i * pitchStep;
                }

                if (bank.steps[i].owner == null) {
                    targetSound = bank.steps[i];
                    targetSound.owner = host;
                    targetSound.sound.gameObject.transform.parent = host.transform;
                    targetSound.sound.gameObject.transform.localPosition = Vector3.zero;
                    targetSound.sound.gameObject.transform.localRotation = Quaternion.identity;
                    break;
                }
            }
        }

        if (targetSound == null) {
            // This loop runs only when the previous pass visited every slot without finding a free
            // one, so no slot is null here. Scanning from the end starts at the farthest slot
            // because the bank is sorted.
            for (int i = bank.steps.Length - 1; i >= 0; --i) {
                if (bank.steps[i].distanceSqr > distanceSqr) {
                    targetSound = bank.steps[i];
                    targetSound.owner = host;
                    targetSound.sound.gameObject.transform.parent = host.transform;
                    targetSound.sound.gameObject.transform.localPosition = Vector3.zero;
                    targetSound.sound.gameObject.transform.localRotation = Quaternion.identity;
                    break;
                }
            }
        }

        if(targetSound != null) {
            targetSound.distanceSqr = distanceSqr;
            Array.Sort(bank.steps, stepSoundComparer);
        }

        return targetSound == null ? null : targetSound.sound;
    }

    /// <summary>
    /// Looks through every bank for the slot this host owns with this sound. It stops the sound,
    /// disables it and parks it under the temp store so it survives the host's destruction, then
    /// frees the slot. The sound object stays in the slot for reuse.
    /// </summary>
    private static void ReleaseStepSound(GameObject host, SoundContainer currentSound) {
        if(currentSound == null) {
            return;
        }

        for (int i = 0, c = steps.Count; i < c; ++i) {
            for (int j = steps[i].steps.Length - 1; j >= 0; --j) {
                if (steps[i].steps[j] == null) {
                    continue;
                }

                if (steps[i].steps[j].owner == host && steps[i].steps[j].sound == currentSound) {
                    steps[i].steps[j].sound.Stop();
                    currentSound.enabled = false;
                    currentSound.transform.parent = GameLogic.instance.tempStore.transform;

                    steps[i].steps[j].owner = null;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Speed is taken as a fraction of the maximum move speed. Steps play above 0.35 only for
    /// visible, ownerless, living units; otherwise a sound that is still playing is returned to the
    /// pool.
    /// </summary>
    private void UpdateStepSounds() {
        float currentSpeed = unit.state.currentDriverState.compositeSpeed;
        float maxSpeed = unit.state.currentDriverState.maxMoveSpeed;

        float speed = currentSpeed / maxSpeed;

        if (isVisibleByVisibilitySystem && !unit.HasOwner() && !isDead && speed > 0.35f) {
            PlayStepSounds();
        } else if (stepSound && stepSound.IsPlaying()) {
            ReleaseStepSound(gameObject, stepSound);
            stepSound = null;
        }
    }

    /// <summary>
    /// Picks the sound group (winter before rain before the default), then the prefab for the
    /// terrain under the unit, falling back to the group default. The listener is found once by
    /// name and cached. A new prefab releases the old slot. Every call re-requests a slot, so
    /// priority tracks the current distance, and idle sounds restart after a random 0 to 0.25
    /// second delay.
    /// </summary>
    private void PlayStepSounds() {

        string soundGroupName;

        if (WeatherControl.Instance.enableSnow) {
            soundGroupName = stepSoundGroupNameWinter;
        } else if (WeatherControl.Instance.rainyEffectsNeeded) {
            soundGroupName = stepSoundGroupNameRain;
        } else {
            soundGroupName = stepSoundGroupName;
        }

        SurfaceTypes.TerrainType terrainType = TerrainManager.Instance.GetSurfaceInfo(this.unit.transform.position).terrain;
        GameObject newStepSoundPrefab = TerrainEffectTable.instance.GetEffectPrefab(soundGroupName, terrainType);

        if (!newStepSoundPrefab) {
            newStepSoundPrefab = TerrainEffectTable.instance.GetDefaultEffectPrefab( soundGroupName );
        }
        if (!newStepSoundPrefab) {
            Debug.LogError("Infantry step sound: " + soundGroupName + " has no default sound set.");
        }

        if (!listenerTr) {
            GameObject go = GameObject.Find("Listener");
            if (go) {
                listenerTr = go.transform;
            }
        }
        // not initialized yet
        if (!listenerTr) {
            return;
        }

        float distanceSqr = (unit.transform.position - listenerTr.position).sqrMagnitude;

        if (newStepSoundPrefab != stepSoundPrefab || stepSound == null) {
            ReleaseStepSound(gameObject, stepSound);
            stepSoundPrefab = newStepSoundPrefab;
        }

        if(stepSoundPrefab) {
            stepSound = RequestStepSound(gameObject, stepSoundPrefab, distanceSqr);
        }

        if (stepSound && !stepSound.IsPlaying()) {
            stepSound.enabled = true;
            stepSound.PlayDelayed(UnityEngine.Random.Range(0f, 0.25f));
        }
    }

    /// <summary>
    /// Static, so the name lookup for the listener happens only once across all infantry.
    /// </summary>
    static Transform listenerTr;

    /// <summary>
    /// The hit box follows the server stance, not the animated one, so it changes as soon as the
    /// state does.
    /// </summary>
    private void UpdateHitBoxes() {
        if (unit.state.stance == UnitState.Stance.Lying) {
            clientHitBox = layingHitBox;
        } else {
            clientHitBox = standingHitBox;
        }
    }

    /// <summary>
    /// Only in snow and only while calm. A pause restarts the schedule, so the first puff comes 5
    /// to 10 seconds after breathing resumes. The effect is created once on the head and played
    /// each time the scheduled time passes.
    /// </summary>
    private void UpdateBreathEffect() {
        if (!WeatherControl.Instance.enableSnow) {
            return;
        }

        if (!isVisibleByVisibilitySystem || isDead || isSuffering || isRunning || isCrawling || isReloading || isHealing || unit.IsFighting()) {
            lastShouldBreathe = false;
            return;
        }

        if (!lastShouldBreathe) {
            nextBreathTime = Time.time + UnityEngine.Random.Range(minTimeBetweenBreaths, maxTimeBetweenBreaths);
            lastShouldBreathe = true;
        }

        if (!breathEffect) {
            breathEffect = EffectSystem.instance.CreateAttachedEffect(breathEffectPrefab, headTransform, false, false);
        }

        if (breathEffect && Time.time > nextBreathTime) {
            breathEffect.PlayEffect();

            nextBreathTime = Time.time + UnityEngine.Random.Range(minTimeBetweenBreaths, maxTimeBetweenBreaths);
        }
    }

    /// <summary>
    /// Only officers whose prototype name starts with "US_" smoke. Example: with 10 to 16 between
    /// starts and a duration of 4, a start at t = 20 stops after t = 24, and the next start falls
    /// between 30 and 36. Activity or leaving view stops the smoke and resets the schedule.
    /// </summary>
    private void UpdateCigarEffect() {
        if (unit.prototype.subtype != Subtype.Officer || !unit.prototype.prototypeName.StartsWith("US_")) {
            return;
        }

        if (!isVisibleByVisibilitySystem || isDead || isSuffering || isRunning || isCrawling || isReloading || isHealing || unit.IsFighting()) {
            lastShouldSmoke = false;

            if (cigarEffect) {
                cigarEffect.StopEffect(false);
            }
            
            return;
        }

        if (!lastShouldSmoke) {
            nextSmokeStart = Time.time + UnityEngine.Random.Range(minTimeBetweenSmokeStarts, maxTimeBetweenSmokeStarts);
            lastShouldSmoke = true;
        }

        if (Time.time > nextSmokeStart) {
            if (!cigarEffect) {
                cigarEffect = EffectSystem.instance.CreateAttachedEffect(cigarEffectPrefab, cigarTransform, false, false);
            }

            cigarEffect.PlayEffect();

            lastSmokeStart = Time.time;
            nextSmokeStart = Time.time + UnityEngine.Random.Range(minTimeBetweenSmokeStarts, maxTimeBetweenSmokeStarts);
        }

        if (Time.time > lastSmokeStart + smokeDuration && cigarEffect) {
            cigarEffect.StopEffect(false);
        }
    }

    float lastSmokeStart = 0.0f;
    bool lastShouldBreathe = false;
    /// <summary>
    /// Start value for the smoke schedule. The first calm update overwrites it before it is read.
    /// </summary>
    float nextSmokeStart = 5.0f;
    bool lastShouldSmoke = false;
}
