using System.Runtime.CompilerServices;
using System.Xml.Schema;
using Kite;
using UnityEngine;
using Vec2 = Kite.Vec2;
using System.Collections.Generic;

public abstract class UnitFeedbackBase : MonoBehaviour
{
    internal Unit unit;

    // ----------------------------------------------------------------------------------------
    // Model related stuff

    /// <summary>
    /// The model instance. It's not always initialized.
    /// </summary>
    internal GameObject modelInstance;

    public GameObject idleInWaterEffectPrefab;
    public GameObject idleInWaterSmallEffectPrefab;
    public GameObject moveInWaterEffectPrefab;
    public GameObject moveInWaterSmallEffectPrefab;
    public GameObject idleInOceanEffectPrefab;
    public GameObject idleInOceanSmallEffectPrefab;
    public GameObject moveInOceanEffectPrefab;
    public GameObject moveInOceanSmallEffectPrefab;

    protected Effect idleInWaterEffect;
    protected Effect moveInWaterEffect;
    protected Effect snowfallEffect;

    /// <summary>
    /// Whether the unit is visible by the camera or not.
    /// </summary>
    internal bool isVisibleByCamera;
    
    /// <summary>
    /// Whether the unit is visible by the visibility system or not.
    /// </summary>
    internal bool isVisibleByVisibilitySystem;

    private bool isVisibleByVisibilitySystemEverUpdated;

    internal List<Renderer> renderers = new List<Renderer>();
    internal List<Renderer> outlineRenderers = new List<Renderer>();

    protected virtual bool renderersEnabled
    {
        get
        {
            return _renderersEnabled;
        }
        set
        {
            _renderersEnabled = value;
        }
    }

    private bool _renderersEnabled;

    /// <summary>
    /// If true then the unit just became unboarded. This is used to force the visibility code.
    /// </summary>
    protected bool isJustUnboarded;

    // ----------------------------------------------------------------------------------------
    // Fade related stuff

    /// <summary>
    /// A value to indicate at which stage of the fading out or in process is the unit.
    /// 0: fully visible, 1: totally faded away.
    /// </summary>
    float fade;

    // ----------------------------------------------------------------------------------------
    // Selection marker related stuff

    float outlineStrength = 1.0f;

    // ----------------------------------------------------------------------------------------
    // Pulse related stuff

    float pulseStrength;

    // ----------------------------------------------------------------------------------------
    // Material property block related stuff

    /// <summary>
    /// The material property block of the unit.
    /// </summary>
    protected MaterialPropertyBlock properties;

    /// <summary>
    /// Indicates whether the unit's material property block has to be updated during the current client frame update call.
    /// </summary>
    protected bool needsToUpdateMaterialProperties;

    /// <summary>
    /// Whether this unit needs to update the transform of its model (even though the client does not see it).
    /// </summary>
    protected bool needsToUpdateTransforms;

    // ----------------------------------------------------------------------------------------
    // Update rates

    private const int offScreenTransformUprateRate = 10;
    private const int tracksUpdateRate = 5;

    // ----------------------------------------------------------------------------------------
    // Command Queue related stuff

    class CommandQueueRecord
    {
        internal Vector3 targetPosition;

        internal Decal2 positionDecal;
        
        internal CommandQueueRecord(Vector3 targetPosition)
        {
            this.targetPosition = targetPosition;
        }
    }

    /// <summary>
    /// The mesh object used for procedurally rendering the queued commands path of this unit.
    /// </summary>
    internal Mesh commandQueueMesh;

    private Decal2 firstCommandQueueDecal;

    /// <summary>
    /// Queue containing all the queued positional (e.g. Drive, MoveTo, ...) commands for this unit.
    /// </summary>
    private Queue<CommandQueueRecord> positionalCommandQueue = new Queue<CommandQueueRecord>();

    /// <summary>
    /// List of active tracks. Only used by ground vehicles.
    /// </summary>
    protected List<TrackMark> tracks = new List<TrackMark>();

    // ----------------------------------------------------------------------------------------
    // Private data

    /// <summary>
    /// Current fading mode of the unit.
    /// </summary>
    FadingMode fadingMode;

    /// <summary>
    /// Set to true if we don't want this unit to be visible at all.
    /// </summary>
    bool isPermanentlyFadedOut;

    /// <summary>
    /// Time when the last fading effect started.
    /// </summary>
    float fadeStart = float.MaxValue;

    /// <summary>
    /// Time when the last pulsing started.
    /// </summary>
    float pulseStart = float.MaxValue;

    /// <summary>
    /// Duration of the pulse effect.
    /// </summary>
    float pulseDuration = 0.4f;

    /// <summary>
    /// Time when the last outline fadeout started.
    /// </summary>
    float fadeOutStart = float.MaxValue;

    /// <summary>
    /// Duration of the fadeout effect.
    /// </summary>
    float fadeOutDuration = 0.4f;

    // Time shared between all updates of unit feedbacks.
    private float currentTime;

    internal bool lastIsHighlighted;
    private float lastOutlineStrength = 1;
    private float lastPulseStrength;
    private bool lastHasOwner;
    private bool lastIsDead;
    private Unit.UnitAlignment lastUnitAlignment;
    private bool lastIsNeutral;
    private bool lastWasHighlighted;

    private bool wasOutlineAndSilhouetteEverUpdated;

    private bool waitedOneFrame; //this ensures the shaders have been updated

    // ----------------------------------------------------------------------------------------
    // Profilers

    protected static Profiler.Section profileBaseClientUpdate = new Profiler.Section("UnitFeedbackBase.BaseClientUpdate", Profiler.Frame.Client);
    private static Profiler.Section profileServerTransformClientUpdate = new Profiler.Section("ServerTransform.ClientUpdate", Profiler.Frame.Client);
    private static Profiler.Section profileUpdateVisibleByCamera = new Profiler.Section("UnitFeedbackBase.UpdateVisibleByCamera", Profiler.Frame.Client);
    private static Profiler.Section profileUpdateVisibleByVisibilitySystem = new Profiler.Section("UnitFeedbackBase.UpdateVisibleByVisibilitySystem", Profiler.Frame.Client);

    internal static bool needOutlineAndSilhouetteColorUpdate = false;
    
    enum FadingMode
    {
        None,
        FadeIn,
        FadeOut
    }

    void InstantiateModelPrefab()
    {
        if ( !unit.prototype || !unit.prototype.feedback.model )
            return;

        modelInstance = GameObject.Instantiate( unit.prototype.feedback.model );
        // The model takes this object's layer, including inactive children, so layer-based culling
        // treats both alike.
        foreach ( var tr in modelInstance.GetComponentsInChildren<Transform>( true ) )
            tr.gameObject.layer = gameObject.layer;

        // store the original positions, set the parent, then revert the target positions to the originals using local coordinates
        var p = modelInstance.transform.localPosition;
        var r = modelInstance.transform.localRotation;

        modelInstance.transform.parent = transform;            

        if (unit.prototype.feedback.resetTransforms)
        {
            modelInstance.transform.localRotation = Quaternion.identity;            
            modelInstance.transform.localPosition = Vector3.zero;
            modelInstance.transform.localScale = Vector3.one;
        }
        else
        {
            modelInstance.transform.localRotation = r;
            modelInstance.transform.localPosition = p;
            modelInstance.transform.localScale = Vector3.one;
        }                        

        HierarchyHider.SetupHideFlags( modelInstance );
    }
    
    protected virtual bool IsMoving()
    {
        return false;
    }

    private GameObject GetWaterFoamEffectPrefab(SurfaceTypes.TerrainType tt, bool moving)
    {
        if (moving)
        {
            if (TerrainTypeHelper.IsOcean(tt))
            {
                return unit.prototype.feedback.effectSize == UnitEffectSize.Small ?
                    moveInOceanSmallEffectPrefab :
                    moveInOceanEffectPrefab;
            }
            
            if (TerrainTypeHelper.IsWater(tt))
            {
                return unit.prototype.feedback.effectSize == UnitEffectSize.Small ?
                    moveInWaterSmallEffectPrefab :
                    moveInWaterEffectPrefab;
            }
        }
        else
        {
            if (TerrainTypeHelper.IsOcean(tt))
            {
                return unit.prototype.feedback.effectSize == UnitEffectSize.Small ?
                    idleInOceanSmallEffectPrefab :
                    idleInOceanEffectPrefab;
            }
            
            if (TerrainTypeHelper.IsWater(tt))
            {
                return unit.prototype.feedback.effectSize == UnitEffectSize.Small ?
                    idleInWaterSmallEffectPrefab :
                    idleInWaterEffectPrefab;
            }
        }

        return null;
    }

    protected virtual void UpdateWaterFoamEffects()
    {
        var surfInfo = TerrainManager.Instance.GetSurfaceInfo( transform.position );
        var tt       = surfInfo.terrain;

        // Foam only shows for units on water that are not carried by another unit and are alive.
        // Otherwise both effects are stopped.
        if ( TerrainTypeHelper.IsWater( tt ) && !unit.HasOwner() && !unit.isDead )
        {
            if ( IsMoving() )
            {
                // Switching between moving and idle stops the other effect first, so only one foam
                // effect exists at a time.
                if ( !moveInWaterEffect )
                {
                    Effect.DetachAndStop( idleInWaterEffect );
                    idleInWaterEffect = null;
                    moveInWaterEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect( GetWaterFoamEffectPrefab(tt, true), transform, true, false, false, true );
                }

                // directly clamping next to water to prevent foam running on firmer ground on top of hills next to water
                if ( moveInWaterEffect )
                    moveInWaterEffect.transform.position = TerrainTypeHelper.IsOcean( tt ) ? TerrainManager.AlignToWaterWithWaves( transform.position ) : TerrainManager.AlignToWater( transform.position );
            }
            else
            {
                if (!idleInWaterEffect)
                {
                    Effect.DetachAndStop(moveInWaterEffect);
                    moveInWaterEffect = null;
                    idleInWaterEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(GetWaterFoamEffectPrefab(tt, false),transform, true, false, false, true);
                }
                if ( idleInWaterEffect )
                  idleInWaterEffect.transform.position = TerrainTypeHelper.IsOcean( tt ) ? TerrainManager.AlignToWaterWithWaves( transform.position ) : TerrainManager.AlignToWater( transform.position );
            }
        }
        else
        {
            Effect.DetachAndStop( idleInWaterEffect );
            Effect.DetachAndStop( moveInWaterEffect );
            idleInWaterEffect = null;
            moveInWaterEffect = null;
        }
    }

    protected virtual void UpdateSnowfallEffect( GameObject prefab, Transform attach, Vector3 offset)
    {
        if ( IsMoving() )
        {
            // A snow trail starts only while the unit moves and the snow layer is above 0.3. It is
            // stopped once the layer is at or below 0.3 or when the unit stops.
            if ((WeatherControl.Instance.enableSnow && unit.state.snowLayerStrength > 0.3f) && prefab && !snowfallEffect)
            {
                snowfallEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateAttachedEffect(prefab, attach, true, false, false, true);

                if (snowfallEffect)
                    snowfallEffect.transform.localPosition += offset;
            }

            if ( snowfallEffect )
            {
                if (!WeatherControl.Instance.enabled || unit.state.snowLayerStrength <= 0.3)                                
                {
                    Effect.DetachAndStop( snowfallEffect );
                    snowfallEffect = null;
                }
            }
        }
        else
        {
            Effect.DetachAndStop( snowfallEffect );
            snowfallEffect = null;
        }
    }

    internal virtual void SetLayerOnRenderers( int layer )
    {
        if (renderers != null)
        {
            for ( int i = 0; i < renderers.Count; i++ )
            {
                if ( renderers[i] )
                    renderers[i].gameObject.layer = layer;
            }
        }
    }

    /// <summary>
    /// Detach the unit's tracks.
    /// </summary>
    void DetachTracks()
    {
        for ( int i = 0, count = tracks.Count; i < count; ++i )
            tracks[i].DetachAndStop();
        tracks.Clear();
    }

    internal virtual void EditorUpdate()
    {
    }

    /// <summary>
    /// The global recolour flag is kept alive for one extra LateUpdate, so every feedback sees it
    /// during a client update before it is cleared. The flag is static, so any instance's second
    /// LateUpdate clears it for all of them.
    /// </summary>
    protected virtual void LateUpdate()
    {
        if ( needOutlineAndSilhouetteColorUpdate && !waitedOneFrame )
        {
            waitedOneFrame = true;
            return;
        }

        waitedOneFrame = false;
        needOutlineAndSilhouetteColorUpdate = false;
    }

    internal virtual void BeforeDestroy()
    {
        DetachTracks();
    }

    internal virtual void OnActivated()
    {
    }

    internal virtual void OnDeactivated()
    {
    }

    internal virtual void OnDie( OnDieEvent ev )
    {
        DetachTracks();
    }

    internal virtual void OnWalkingDie()
    {
    }

    internal virtual void OnWeaponPrepareShoot()
    {
    }

    internal virtual void OnWeaponShoot( int weaponIdx, int barrelIdx )
    {
        needsToUpdateTransforms = true;
    }

    internal virtual void OnPrimaryGunnerReset()
    {
    }

    internal virtual void OnWeaponChangeStarted()
    {
    }

    internal virtual void OnImpact( Vector3 impactDir, float damage )
    {
    }

    internal virtual void UpdateOfficer( Unit crewMember, OnUpdateOfficer.Option updateOption )
    {
    }

    internal virtual void UpdateStoredUnits()
    {
    }

    internal virtual void OnUnboard( bool allowFadeIn )
    {
    }

    internal virtual void OnBeforeLoad()
    {
    }

    internal virtual void CloseHatch()
    {
    }

    internal virtual void OnUnitTeleportEvent()
    {
        foreach ( TrackMark track in tracks )
            track.RequestRestart();
    }

    internal virtual void OnLoadUnit( Unit crewMember )
    {
        crewMember.feedback.OnBeforeLoad();
        crewMember.transform.parent = transform;

        float crewScale = 0.78f;
        crewMember.transform.localScale = new Vector3( crewScale, crewScale, crewScale );
        crewMember.feedback.SetCrewMemberAnimatorController( unit.crewAnimatorController );

        // Selection moves from the boarding crew to the carrier, so the selected group stays
        // selected.
        if ( crewMember.isSelected )
        {
            unit.isSelected = true;
            crewMember.isSelected = false;
        }
    }

    internal virtual void OnStoreUnit( Unit cargo )
    {
        cargo.transform.parent = transform;

        if ( cargo.isSelected )
        {
            unit.isSelected = true;
            cargo.isSelected = false;
        }
    }

    internal void OnUnLoadUnit( Unit crewMember, Vector3 pos, bool selectCrew, bool allowFadeIn )
    {
        if ( crewMember.unitGroup )
            crewMember.transform.parent = crewMember.unitGroup.transform;
        else
            crewMember.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.unitStore.transform;

        float crewScale = 0.78f;
        crewMember.transform.localScale = new Vector3( crewScale, crewScale, crewScale );
        crewMember.transform.position = pos;
        crewMember.crewState = UnitState.CrewState.None;
        crewMember.feedback.OnUnboard( allowFadeIn );
        // Crew come out selected only when asked for, when the carrier was selected, and when the
        // carrier belongs to the local player.
        crewMember.isSelected = selectCrew && unit.isSelected && MonoBehaviourSingleton<GameLogic>.instance.localPlayer == unit.state.player;
    }

    internal virtual void OnUnStoreUnit( Unit cargo, bool selectCargo )
    {
        if ( cargo.unitGroup )
            cargo.transform.parent = cargo.unitGroup.transform;
        else
            cargo.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.unitStore.transform;

        cargo.isSelected = selectCargo && unit.isSelected && MonoBehaviourSingleton<GameLogic>.instance.localPlayer == unit.state.player;
    }

    internal void OnUnitAttacked()
    {
        if ( !isVisibleByCamera )
            MonoBehaviourSingleton<MiniMap>.instance.RegisterUnitAttacked( unit );
    }

    internal virtual void OnBuildingCrewSetup( int position, Unit crew )
    {
    }

    protected void AddTrackMark( Transform attach, TrackMark.TrackMarkType trackType )
    {
        // A zero track-mark type disables tracks for this prototype.
        if ( unit.prototype.feedback.trackMarkType2 == 0 )
            return;

        TrackMark track = MonoBehaviourSingleton<TrackMarkManager>.instance.CreateTrackMark( unit.prototype, attach, trackType );
        tracks.Add( track );
    }

    protected virtual void UpdateTracks()
    {
        for ( int i = 0; i < tracks.Count; i++ )
        {
            tracks[i].emit = !unit.HasOwner() && unit.state.currentDriverState.isMoving;

            if ( !tracks[i].emit )
                continue;

            var tt = TerrainManager.Instance.GetSurfaceInfo( tracks[i].transform.position, true ).terrain;

            // Tracks are suppressed on ice and deep water. Normal foot prints don't appear on
            // snow, and deep-snow foot prints appear only on snow.
            if ( tt == SurfaceTypes.TerrainType.Ice || TerrainTypeHelper.IsDeepWater( tt )
                 || (tracks[i].trackType == TrackMark.TrackMarkType.Foot && tt == SurfaceTypes.TerrainType.Snow)
                 || (tracks[i].trackType == TrackMark.TrackMarkType.FootDeepSnow && tt != SurfaceTypes.TerrainType.Snow) )
                tracks[i].emit = false;
        }
    }

    internal virtual void OnRam( Unit targetUnit )
    {
    }

    internal virtual void OnRampOpened( Vector3 position )
    {
    }

    internal virtual void SetCrewMemberAnimatorController( RuntimeAnimatorController animatorController )
    {
    }

    internal virtual void SetCrewStateInitialized( bool state )
    {
    }

    protected static void DisableCollisions( GameObject at )
    {
        Collider[] colliders = at.GetComponentsInChildren<Collider>();
        foreach ( Collider collider in colliders )
            collider.enabled = false;
    }
    
    internal virtual Kite.HitProxy hitProxy => unit.serverUnit.serverModel.hitProxy;

    #region Model setup

    internal virtual void InitModel()
    {
        // Replace the old model with the new prefab one
        if ( !modelInstance )
            InstantiateModelPrefab();

        InitRenderers();

        // property block
        properties = new MaterialPropertyBlock();
    }

    

    private void InitRenderers()
    {
        // Without a model instance, the renderers already under this object are used. Renderers
        // are appended, so calling this twice adds duplicates.
        renderers.AddRange(modelInstance ? modelInstance.GetComponentsInChildren<Renderer>( true ) : GetComponentsInChildren<Renderer>( true ));
        outlineRenderers.AddRange(renderers);
    }

    #endregion //Model setup
    #region Client Update

    internal virtual void ClientStart()
    {
        var serverTransform = unit.serverUnit.serverModel.serverSkeleton;

        // setup the client transform binding
        if ( modelInstance )
        {
            serverTransform.ClientStart( unit.transform, modelInstance.transform );

            modelInstance.SetActive( true );
        }
        UpdateMaterialPropertyBlock();
    }

    internal virtual void ClientUpdate()
    {
        profileBaseClientUpdate.Begin();
        BaseClientUpdate();
        profileBaseClientUpdate.End();
    }

    internal void BaseClientUpdate()
    {
        needsToUpdateMaterialProperties = false;

        // visibility system
        profileUpdateVisibleByVisibilitySystem.Begin();
        UpdateVisibleByVisibilitySystem();
        profileUpdateVisibleByVisibilitySystem.End();


        profileUpdateVisibleByCamera.Begin();
        UpdateVisibleByCamera();
        profileUpdateVisibleByCamera.End();

        // Off-screen units refresh their transforms only on one frame in ten. Adding unitIdx
        // spreads them across frames, so unit 3 updates on frames 7, 17, 27 and so on. Warships
        // are refreshed on every frame.
        bool transformUpdatedThisFrame = isVisibleByCamera || needsToUpdateTransforms
                                         || (Time.frameCount + unit.serverUnit.unitIdx) % offScreenTransformUprateRate == 0
                                         || unit.IsWarship();

        if ( transformUpdatedThisFrame && !unit.IsStructure() && !unit.IsStaticExplosive() && !unit.IsZeppelin()
             && unit.prototype.type != UnitType.Destructible )
        {
            if ( !unit.IsFunctionallyDead() || unit.IsInfiniteWreck() )
            {
                if ( isVisibleByVisibilitySystem || fadingMode != FadingMode.None || needsToUpdateTransforms )
                {
                    if ( unit.HasOwnTransforms() )
                    {
                        UpdateTransforms();
                        needsToUpdateTransforms = false;
                    }
                }
            }
        }

        // Tracks are staggered the same way but every fifth frame. An emitting track keeps its
        // emit state for the frames in between.
        bool tracksUpdatedThisFrame = (Time.frameCount + unit.serverUnit.unitIdx) % tracksUpdateRate == 0;

        if ( tracksUpdatedThisFrame )
            UpdateTracks();

        CleanupCommandQueueMesh();
        UpdateUI();

        if ( needsToUpdateMaterialProperties )
            UpdateMaterialPropertyBlock();
    }

    internal virtual void ClientUpdateWhenPaused()
    {
        UpdateVisibleByCamera();
        UpdateUI();

        if ( needsToUpdateMaterialProperties )
            UpdateMaterialPropertyBlockPaused();
    }

    protected virtual void UpdateUI()
    {
        // properties is not initialized until InitModel() has been called
        if ( properties == null )
            return;

        if ( !unit.IsStructure() ) // structures can't fade away
            UpdateFade();

        // When the global flag is set, this runs twice in the same call. The second call still
        // writes, because the flag forces the change check.
        if ( isVisibleByCamera || needOutlineAndSilhouetteColorUpdate )
            UpdateOutlineAndSilhouetteColor();

        if ( needOutlineAndSilhouetteColorUpdate )
            UpdateOutlineAndSilhouetteColor();
    }

    protected virtual void UpdateMaterialPropertyBlockPaused()
    {
        UpdateMaterialPropertyBlock();
    }

    #endregion //Client Update

    #region Unit Visibility and Fade

    /// <summary>
    /// Update views point visibility by the camera.
    /// </summary>
    private void UpdateVisibleByCamera()
    {
        if ( !renderersEnabled )
        {
            isVisibleByCamera = false;
            return;
        }

        if ( unit.IsStructure() )
        {
            var structureFeedback = (BuildingFeedback)unit.feedback;
            // structures just apply frustum culling
            isVisibleByCamera = MonoBehaviourSingleton<CameraControl>.instance.mainCameraFrustum.CheckBounds( structureFeedback.aabb ) <= 0;
        }
        else
        {
            var owner = unit.ownerUnit;
            if ( owner )
                isVisibleByCamera = owner.feedback.isVisibleByCamera;
            else
            {
                isVisibleByCamera = false;
                foreach ( var renderer in this.renderers )
                {
                    if ( renderer && renderer.isVisible )
                    {
                        isVisibleByCamera = true;
                        break;
                    }
                }
            }
        }
    }

    internal void OnPositionChanged( Vector3 position, Quaternion orientation )
    {
        transform.position = position;
        transform.rotation = orientation;
    }

    private void UpdateTransforms()
    {
        profileServerTransformClientUpdate.Begin();
        unit.serverUnit.serverModel.serverSkeleton.ClientUpdate();
        profileServerTransformClientUpdate.End();
    }

    /// <summary>
    /// Updates unit visibility by the visibility system.
    /// </summary>
    private void UpdateVisibleByVisibilitySystem()
    {
        bool wasVisibleByVisibilitySystem = isVisibleByVisibilitySystem;

        if ( isPermanentlyFadedOut )
            isVisibleByVisibilitySystem = false;
        else if ( !unit.HasOwnVisibility() ) // in case this is a child of another unit always get the visibility status of its owner
            isVisibleByVisibilitySystem = unit.ownerUnit.feedback.isVisibleByVisibilitySystem;
        else if ( unit.IsStructure() ) // structures stay always visible after being scouted by the cloud system
            isVisibleByVisibilitySystem = unit.serverUnit.serverModel.isVisibleByVisibilitySystem;
        else if ( unit.IsFunctionallyDead() && !unit.IsAirborneAircraft() && !unit.IsHugeUnit())
            isVisibleByVisibilitySystem = VisibilitySystem.Instance.IsPointVisibleByLocalPlayer( modelInstance.transform.position );
        else
            isVisibleByVisibilitySystem = unit.IsVisibleByLocalPlayer();

        // this case is a bit special: if the unit is just spawned/decloaked and hence first seen we need to plumb in the pipeline at all times
        // when it's unboarded, we also let the calls through to make sure any fade out is terminated
        bool forceVisibilityEvenOnNoChange = !isVisibleByVisibilitySystemEverUpdated || isJustUnboarded;

        // Transitions only run on a change of visibility, on the first update, or right after
        // unboarding. A first-seen or unboarded unit that is hidden is culled at once instead of
        // fading.
        if ( isVisibleByVisibilitySystem != wasVisibleByVisibilitySystem || forceVisibilityEvenOnNoChange )
        {
            // refresh visibility
            if ( !unit.IsStructure() ) // structures remain always visible after being spotted
            {
                if ( isVisibleByVisibilitySystem )
                    ShowUnit( forceVisibilityEvenOnNoChange ); // this will cause instant visibility properly showing the unit
                else if ( forceVisibilityEvenOnNoChange )
                    HideUnit(); // this will cause instant culling
                else
                    FadeOut(); // this culling will be smoothed out, but only in case we already saw this unit earlier
            }

            isVisibleByVisibilitySystemEverUpdated = true;
            isJustUnboarded = false;
        }
    }

    internal void FadeOutPermanently()
    {
        isPermanentlyFadedOut = true;
    }

    /// <summary>
    /// Fade out this unit.
    /// </summary>
    protected void FadeOut()
    {
        // No new fade-out starts when one is already running or when the unit already sits at full
        // fade.
        if ( fadingMode == FadingMode.FadeOut || (fadingMode == FadingMode.None && Mathf.Approximately( fade, 1.0f )) )
            return;

        fadingMode = FadingMode.FadeOut;
        fadeStart = Time.unscaledTime;
    }

    /// <summary>
    /// Fade in this unit.
    /// <param name="forced">If true then forcefully fade in this unit.</param>
    /// </summary>
    internal void FadeIn(bool forced = false)
    {
        if ( !forced )
        {
            // Unless forced, a running fade-in or a fully shown unit is left alone. Forcing
            // restarts the fade from its start time.
            if ( fadingMode == FadingMode.FadeIn || (fadingMode == FadingMode.None && Mathf.Approximately( fade, 0.0f )) )
                return;
        }

        fadingMode = FadingMode.FadeIn;
        fadeStart = Time.unscaledTime;
    }

    /// <summary>
    /// Returns whether the unit's outline is pulsing.
    /// </summary>
    internal bool isOutlinePulsing => currentTime >= pulseStart && currentTime <= pulseStart + pulseDuration;

    /// <summary>
    /// Pulse the outline of the unit.
    /// </summary>
    internal void PulseOutline()
    {
        pulseStart = Time.unscaledTime;
    }

    internal bool isOutlineFading => currentTime >= fadeOutStart && currentTime <= fadeOutStart + fadeOutDuration && !unit.isHighlighted;

    /// <summary>
    /// Fade out the outline of the unit.
    /// </summary>
    internal void FadeOutlineOut()
    {
        fadeOutStart = Time.unscaledTime;
    }

    /// <summary>
    /// Updates the fading effect.
    /// </summary>
    private void UpdateFade()
    {
        if ( fadingMode == FadingMode.None )
            return;

        // Let's calculate the stage of the fade in/out process.
        // This is needed because we're not updating each client frame.
        float now = Time.unscaledTime;
        float fadeDuration = 0.5f;

        // When the effect is still going.
        if ( now >= fadeStart && now < (fadeStart + fadeDuration) )
        {
            float t = now - fadeStart;
            fade = Mathf.Clamp01( t / fadeDuration );

            if ( fadingMode == FadingMode.FadeIn )
                fade = 1.0f - fade;
        }
        // After the fade in/out process.
        else
        {
            // After HideUnit the fade is set back to 1 here, and the same value is pushed to the
            // shader below.
            fade = (fadingMode == FadingMode.FadeIn) ? 0.0f : 1.0f;

            if ( fadingMode == FadingMode.FadeOut ) // we finished fading out, not in
                HideUnit();

            fadingMode = FadingMode.None;
        }

        properties.SetFloat( "_Fade", fade );
        properties.SetFloat( "_ShadowFade", fade );
        needsToUpdateMaterialProperties = true;
    }

    /// <summary>
    /// Update unit selection outline and silhouette color.
    /// </summary>
    protected void UpdateOutlineAndSilhouetteColor()
    {
        // If the selection has just changed, we need to reset selection marker fading.
        if ( unit.isHighlighted != lastIsHighlighted )
        {
            lastIsHighlighted = unit.isHighlighted;
            if ( !unit.isHighlighted && !MonoBehaviourSingleton<GameInput>.instance.altKeyPressed )
                FadeOutlineOut();
        }

        // calculate fading
        currentTime = Time.unscaledTime;

        if ( isOutlinePulsing && !isOutlineFading )
        {
            float pulseT = currentTime - pulseStart;
            float pulseD = pulseDuration;
            // Quadratic ease from 1 at the pulse start down to 0 when it ends. With d = 0.4 and t
            // = 0.2, the strength is (0.2-0.4)²/0.16 = 0.25. A fading outline keeps its last pulse
            // strength instead of being reset.
            pulseStrength = (pulseT - pulseD) * (pulseT - pulseD) / (pulseD * pulseD);
        }
        else if ( !isOutlineFading )
        {
            pulseStrength = 0f;
        }

        if ( isOutlineFading )
        {
            float t = currentTime - fadeOutStart;
            float d = fadeOutDuration;
            // Same quadratic fall-off for the outline fade: 1 at the start, 0.25 halfway, 0 at 0.4
            // s. Outside the window the strength snaps back to 1.
            outlineStrength = (t - d) * (t - d) / (d * d);
        }
        else
        {
            outlineStrength = 1f;
        }

        var alignment = unit.GetUnitAlignment( MonoBehaviourSingleton<GameLogic>.instance.localPlayer );
        var isNeutral = unit.IsNeutral();

        // Colours are rewritten into the property block only when one of the inputs has changed
        // since the last write. The global update flag and the first call always force a write.
        if ( isNeutral != lastIsNeutral || alignment != lastUnitAlignment || outlineStrength != lastOutlineStrength || pulseStrength != lastPulseStrength || unit.HasOwner() != lastHasOwner || unit.isDead != lastIsDead 
             || !wasOutlineAndSilhouetteEverUpdated || needOutlineAndSilhouetteColorUpdate || unit.IsOutlineHighlighted != lastWasHighlighted)
        {
            var shouldShowSilhouette = !unit.IsInBuilding() 
                                       && !unit.isDead
                                       && !Utils.HasFlag(unit.prototype.auxType, AuxiliaryType.DetailedProxy)
                                       && unit.state.outlineHighlightState != UnitState.OutlineHighlightState.Coop;

            if ( unit.IsOutlineHighlighted )
            {
                Color c = unit.OutlineHighlightColor;
                c.a = pulseStrength;

                properties.SetColor( "_OutlineColor", c);

                var silhouetteColor = Utils.HasFlag(unit.state.outlineHighlightState, UnitState.OutlineHighlightState.Coop)
                    ? unit.OutlineHighlightColor
                    : GetAllyColor();
                properties.SetColor("_SilhouetteColor", silhouetteColor);
            }
            else if ( alignment == Unit.UnitAlignment.Own )
            {
                Color baseColor = (MonoBehaviourSingleton<UIColorPalettes>.instance.colorMode == UIColorPalettes.ColorMode.Four)
                    ? UIColorPalettes.OwnUnitColorFourCMP
                    : UIColorPalettes.GetUnitColorNineCMP(unit.state.player);
                Color c = baseColor * outlineStrength;
                c.a = pulseStrength;

                properties.SetColor("_OutlineColor", c);
                properties.SetColor("_SilhouetteColor", shouldShowSilhouette ? baseColor : Color.clear);
            }
            else if ( alignment == Unit.UnitAlignment.Neutral ||  isNeutral  ) // some of the neutral stuff has a faction (Axis/Allies)...
            {
                Color baseColor = (MonoBehaviourSingleton<UIColorPalettes>.instance.colorMode == UIColorPalettes.ColorMode.Four)
                    ? UIColorPalettes.NeutralUnitColorFourCMP
                    : UIColorPalettes.GetNeutralColorNineCMP();

                Color c = baseColor * outlineStrength;
                c.a = pulseStrength;

                properties.SetColor("_OutlineColor", c);
                properties.SetColor("_SilhouetteColor", shouldShowSilhouette ? baseColor : Color.clear);

            }
            else if ( alignment == Unit.UnitAlignment.Allied )
            {
                Color baseColor = GetAllyColor();
                
                Color c = baseColor * outlineStrength;
                c.a = pulseStrength;

                properties.SetColor("_OutlineColor", c);
                properties.SetColor("_SilhouetteColor", shouldShowSilhouette ? baseColor : Color.clear);
            }
            else if ( alignment == Unit.UnitAlignment.Enemy )
            {
                Color baseColor = (MonoBehaviourSingleton<UIColorPalettes>.instance.colorMode == UIColorPalettes.ColorMode.Four)
                    ? UIColorPalettes.EnemyUnitColorFourCMP
                    : UIColorPalettes.GetUnitColorNineCMP(unit.state.player);

                Color c = baseColor * outlineStrength;
                c.a = pulseStrength;

                properties.SetColor("_OutlineColor", c);
                properties.SetColor("_SilhouetteColor", shouldShowSilhouette ? baseColor : Color.clear);
            }

            lastIsNeutral = isNeutral;
            lastUnitAlignment = alignment;
            lastWasHighlighted = unit.IsOutlineHighlighted;
            lastOutlineStrength = outlineStrength;
            lastPulseStrength = pulseStrength;
            lastHasOwner = unit.HasOwner();
            lastIsDead = unit.isDead;

            needsToUpdateMaterialProperties = true;
            wasOutlineAndSilhouetteEverUpdated = true;
        }
    }

    private Color GetAllyColor()
    {
        Color ret = (MonoBehaviourSingleton<UIColorPalettes>.instance.colorMode == UIColorPalettes.ColorMode.Four)
                    ? UIColorPalettes.AllyUnitColorFourCMP
                    : UIColorPalettes.GetUnitColorNineCMP(unit.state.player);
        return ret;
    }

    #endregion //Unit Visibility and Fade

    #region Property Block Update
    /// <summary>
    /// Update the material property block.
    /// </summary>
    protected virtual void UpdateMaterialPropertyBlock()
    {
        foreach ( Renderer renderer in renderers )
        {
            if ( renderer )
                renderer.SetPropertyBlock( properties );
            
        }
        needsToUpdateMaterialProperties = false;
    }
    #endregion

    /// <summary>
    /// Hide this unit.
    /// </summary>
    protected virtual void HideUnit()
    {
        // if we didn't implement this unit yet then do nothing
        if ( !modelInstance )
            return;

        foreach (Renderer renderer in renderers)
        {
            if (renderer != null)
                renderer.enabled = false;
        }

        renderersEnabled = false;

        // Crew slots holding -1 are empty. Crew units are hidden together with their carrier.
        for (int i = 0, count = unit.state.crewState.Length; i < count; i++)
        {
            int index = unit.state.crewState[i].unit;

            if (index == -1)
                continue;

            if (MonoBehaviourSingleton<GameLogic>.instance.clientUnitByIndex.TryGetValue(index, out var crewToShow))
                crewToShow.feedback.HideUnit();
            else
                Debug.LogWarning($"Unit index {index}, which is a crew of unit{unit.name}is not in the clientUnitByIndex dictionary.");
        }
        // reset to full fade on unit show
        Effect.DetachAndStop( moveInWaterEffect );
        Effect.DetachAndStop( idleInWaterEffect );
        moveInWaterEffect = null;
        idleInWaterEffect = null;
        // Leaves the model at full fade, so the next ShowUnit fades in from fully faded instead of
        // popping.
        fade = 1.0f;
    }
    /// <summary>
    /// Exit fog of war and have the unit's renderer bits return to their "alive" state.
    /// </summary>
    protected virtual void ShowUnit(bool forceFade = false)
    {
        // if we didn't implement this unit yet then do nothing
        if ( !modelInstance )
            return;

        foreach (Renderer renderer in renderers )
        {
            if (renderer != null)
                renderer.enabled = true;
        }

        renderersEnabled = true;

        // also show people we carry
        for (int i = 0, count = unit.state.crewState.Length; i < count; i++)
        {
            int index = unit.state.crewState[i].unit;

            if (index == -1)
                continue;

            if (MonoBehaviourSingleton<GameLogic>.instance.clientUnitByIndex.TryGetValue(index, out var crewToShow))
                crewToShow.feedback.ShowUnit();
        }

        // Fade in the unit.
        FadeIn(forceFade);

        // Forces a transform refresh on the next update, so the model doesn't appear at a stale
        // pose.
        needsToUpdateTransforms = true;
    }

    #region Command Queue Update

    private Vector3 ConvertPointFromWorldToUnitSpace( Vector3 worldSpacePoint )
    {
        // Inverse of ConvertPointFromUnitToWorldSpace. The two must use the same server pose to
        // round-trip.
        return Quaternion.Inverse( unit.ServerRotation ) * (worldSpacePoint - unit.ServerPosition);
    }

    private Vector3 ConvertPointFromUnitToWorldSpace( Vector3 unitSpacePoint )
    {
        return unit.ServerRotation * unitSpacePoint + unit.ServerPosition;
    }

    // reusing the interface for the Client Unit Orders from Commander Mode
    internal bool IntersectLine(Vector3 p1, Vector3 p2, out Vector3 hitPoint)
    {
        float distanceFromHitProxyCenter;
        return IntersectLine(hitProxy, p1, p2, out hitPoint, out distanceFromHitProxyCenter);
    }

    internal bool IntersectLine(Vector3 p1, Vector3 p2, out float lineDistanceFromHitBoxCenter)
    {
        Vector3 hitPoint;
        return IntersectLine(hitProxy, p1, p2, out hitPoint, out lineDistanceFromHitBoxCenter);
    }

    internal bool IntersectLine(Vector3 p1, Vector3 p2, out Vector3 hitPoint, out float lineDistanceFromHitBoxCenter)
    {
        return IntersectLine(hitProxy, p1, p2, out hitPoint, out lineDistanceFromHitBoxCenter);
    }

    protected virtual Vector3 GetUnitSpaceCenter()
    {
        return Vector3.zero;
    }

    public Vector3 GetWorldSpaceCenter()
    {
        return ConvertPointFromUnitToWorldSpace(GetUnitSpaceCenter());
    }

    /// <summary>
    /// The hit test runs in unit space built from the server position and rotation, not the
    /// rendered transform. On a miss, or when there is no hit proxy, it returns p1 and
    /// float.MaxValue as the distance.
    /// </summary>
    internal bool IntersectLine(HitProxy hitProxy, Vector3 p1, Vector3 p2, out Vector3 hitPoint, out float lineDistanceFromHitBoxCenter)
    {
        //using Unit Space
        Vector3 modelSpaceV1 = ConvertPointFromWorldToUnitSpace(p1);
        Vector3 modelSpaceV2 = ConvertPointFromWorldToUnitSpace(p2);

        if (hitProxy != null)
        {
            Vector3? modelSpaceHitPoint = hitProxy.IntersectLine(modelSpaceV1, modelSpaceV2);
            if (modelSpaceHitPoint.HasValue)
            {
                hitPoint = ConvertPointFromUnitToWorldSpace(modelSpaceHitPoint.Value);
                // The distance is measured in unit space from the line to the unit-space centre.
                // Rotation keeps lengths, so it matches the world-space distance.
                lineDistanceFromHitBoxCenter = Utils.LineDistanceToPoint(modelSpaceV1, modelSpaceV2, GetUnitSpaceCenter());
                return true;
            }
        }

        hitPoint = p1;
        lineDistanceFromHitBoxCenter = float.MaxValue;
        return false;
    }

    /// <summary>
    /// Returns whether the unit has queued commands that need feedback.
    /// </summary>
    private bool HasQueuedCommandForFeedback()
    {
        // Add the feedback for the first command queue entry.
        if ( unit.state.currentCommandTargetPoint != Vector3.zero )
        {
            // The server mirrors the command target point right now but it won't have any queue entries, just the original.
            return (unit.state.currentCommandFlags & CommandFlags.QueueOriginated) != 0;
        }
        
        if ( positionalCommandQueue.Count > 0 )
            return true;

        return false;
    }

    private void CleanupCommandQueueMesh()
    {
        // Hides the decals and frees the mesh whenever the path shouldn't be drawn: when the unit
        // isn't selected, is neutral, or has nothing queued. DrawCommandQueueLines creates the
        // mesh again when it is next needed.
        if ( !unit.isSelected || unit.IsNeutral() || !HasQueuedCommandForFeedback() )
        {
            if ( firstCommandQueueDecal != null )
                firstCommandQueueDecal.enabled = false;

            foreach ( CommandQueueRecord record in positionalCommandQueue )
            {
                if ( record.positionDecal != null )
                    record.positionDecal.enabled = false;
            }

            Destroy( commandQueueMesh );
        }
    }

    internal void EnqueueCommandQueuePosition( Vector3 position )
    {
        CommandQueueRecord record = new CommandQueueRecord( position );
        positionalCommandQueue.Enqueue( record );
    }

    internal void DequeueCommandQueuePosition()
    {
        if ( positionalCommandQueue.Count == 0 )
            return;

        CommandQueueRecord record = positionalCommandQueue.Dequeue();
        // Removes the decal of the record that was reached. Dequeueing an empty queue does
        // nothing.
        DecalManager.Instance.RemoveDecal( record.positionDecal );
    }

    internal void ClearCommandQueuePosition()
    {
        foreach ( CommandQueueRecord record in positionalCommandQueue )
            DecalManager.Instance.RemoveDecal( record.positionDecal );
        
        positionalCommandQueue.Clear();
    }

    internal void DrawCommandQueueLines()
    {
        if ( !HasQueuedCommandForFeedback() || unit.IsNeutral() )
            return;

        List<Vector3> commandQueuePath = new List<Vector3>();
        
        // Add the unit's current position ...
        commandQueuePath.Add( unit.ServerPosition );
        
        // Add the feedback for the first command queue entry.
        if ( unit.state.currentCommandTargetPoint != Vector3.zero )
        {
            // The current target comes right after the unit's position, so the path runs unit →
            // current target → queued targets.
            commandQueuePath.Add( unit.state.currentCommandTargetPoint );

            if ( firstCommandQueueDecal == null )
                firstCommandQueueDecal = MetaGameSingleton<InGameUI>.instance.CreateCommandQueueFeedbackDecal( unit.state.currentCommandTargetPoint );
            else
                firstCommandQueueDecal.position = unit.state.currentCommandTargetPoint;
            
            firstCommandQueueDecal.enabled = true;
        }
        
        // ... and all the requested positions.
        foreach ( CommandQueueRecord record in positionalCommandQueue )
        {
            commandQueuePath.Add( record.targetPosition );

            if ( record.positionDecal == null )
                record.positionDecal = MetaGameSingleton<InGameUI>.instance.CreateCommandQueueFeedbackDecal( record.targetPosition );
            else
                record.positionDecal.position = record.targetPosition;
            
            record.positionDecal.enabled = true;
        }

        if ( commandQueueMesh == null )
        {
            commandQueueMesh = new Mesh();
            commandQueueMesh.name = "CommandQueueMesh";
        }

        List<Vector3> vertices = new List<Vector3>();
        List<Color> colors = new List<Color>();
        List<Vector2> uv = new List<Vector2>();
        List<int> indices = new List<int>();

        Vector3 oldPosition = Vector3.zero;
        int lineCount = 0;
        
        // Walks the path backwards, from the last queued target towards the unit, so the first
        // point taken only seeds oldPosition. A point exactly at the origin is also treated as a
        // seed, because Vector3.zero marks "no previous point".
        for ( int i = commandQueuePath.Count - 1; i >= 0; i-- )
        {
            Vector3 currentPosition = commandQueuePath[i];
            
            // If this was the first one, we'll grab the position without create a rendered line
            if ( oldPosition == Vector3.zero )
            {
                oldPosition = currentPosition;
                continue;
            }

            // Calculate distance and direction
            Vector3 diff = currentPosition - oldPosition;
            Vector3 direction = diff.normalized;
            float distance = diff.magnitude;

            // Step through the current line between old and new position
            float distanceStep = 1.0f;
            float currentDistance = 0.0f;
            bool endLine = false;

            // Emits one vertex per metre along the segment and always finishes on the segment's
            // end point. For example, a 2.5 m segment yields vertices at 0, 1, 2 and 2.5. A
            // zero-length segment yields a single vertex at distance 0.
            while ( !endLine )
            {
                // Clamp the distance step at the line's length
                if ( currentDistance >= distance )
                {
                    endLine = true;
                    currentDistance = distance;
                }

                // Script in the vertex, color and UV
                vertices.Add(TerrainManager.AlignToGroundOrWater(oldPosition + (direction * currentDistance), 0.1f));
                colors.Add( new Color( 1.0f, 1.0f, 1.0f, 1.0f ) );
                // V carries the distance along the current segment in metres and restarts at 0 for
                // each segment, so a dashed material repeats per metre.
                uv.Add( new Vector2( 0.5f, currentDistance ) );

                // If we've gone past the first segment, start packing indices
                if ( lineCount > 0 )
                {
                    // For each vertex, link it to the previous one creating a line
                    indices.Add( lineCount-1 );
                    indices.Add( lineCount );
                }
                
                // Step forward on the current line
                currentDistance += distanceStep;

                lineCount++;
            }
            
            oldPosition = currentPosition;
        }

        // Clear the old mesh data and set our new one
        commandQueueMesh.Clear();
        commandQueueMesh.SetVertices( vertices );
        commandQueueMesh.SetColors( colors );
        commandQueueMesh.SetUVs( 0, uv );

        commandQueueMesh.SetIndices( indices.ToArray(), MeshTopology.Lines, 0 );
        commandQueueMesh.UploadMeshData( false );

        Graphics.DrawMesh( commandQueueMesh, Matrix4x4.identity, MetaGameSingleton<InGameUI>.instance.commandQueueFeedbackMaterial, 0, null, 0, MetaGameSingleton<InGameUI>.instance.commandQueueFeedbackMaterialProperties );
    }

    #endregion //Command Queue Update
}
