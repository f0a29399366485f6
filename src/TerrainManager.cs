/*
 * Holds the level's terrain state and answers spatial queries against it. ServerStart reads the
 * active Unity terrain and derives the sizes, scales and biases that map world positions onto the
 * surface, height, effect and tree grids. It then builds the runtime surface and block maps and,
 * on non-naval levels, replaces built-in terrain rendering with flat tiled meshes. During play,
 * trampling, fire and impacts rewrite surface cells, hide terrain tree instances and spawn falling
 * or burning tree objects, while ClientUpdate advances those trees, re-renders ice cracks and
 * rebuilds the height texture when flagged. Every lookup relies on the fields PrepareTerrain sets,
 * so it must run first.
 */
using System;
using System.Collections.Generic;
using Kite;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

/// <summary>
/// Runs in edit mode as well as in play, so many methods branch on Application.isPlaying: in play
/// they read the runtime surfaceMap, in the editor the stored surfaceMapAsset. The static Align and
/// Get helpers further down reach this object through
/// MonoBehaviourSingletonEditMode&lt;TerrainManager&gt;.Instance.
/// </summary>
[ExecuteInEditMode]
public class TerrainManager : MonoBehaviourSingletonEditMode<TerrainManager>
{
    #region Terrain properties

    /// <summary>
    /// Serializable copy of one terrain layer's texturing settings, kept in splatPrototypeProxies
    /// so ReplaceTerrainWithMeshes can fill its mesh materials from these values instead of the
    /// terrain's own splat prototypes.
    /// </summary>
    [Serializable]
    public class SplatPrototypeProxy
    {
        public float smoothness;
        public Texture2D texture;
        public Texture2D normalMap;
        /// <summary>
        /// Default world size of one texture repeat. ReplaceTerrainWithMeshes divides the map width
        /// by it, so a 1024-unit map with a tile size of 15 gets about 68.3 repeats across the map.
        /// </summary>
        public Vector2 tileSize = new Vector2(15f, 15f);
        public Vector2 tileOffset = new Vector2(0f, 0f);
        public Vector4 specular = new Vector4(0f, 0f, 0f, 0f);

        /// <summary>
        /// Copies each field one to one; the texture and normal map references point at the same
        /// Texture2D objects as the source prototype.
        /// </summary>
        public static SplatPrototypeProxy FromSplatPrototype(SplatPrototype sp)
        {
            return new SplatPrototypeProxy
            {
                tileSize = sp.tileSize,
                tileOffset = sp.tileOffset,
                specular = sp.specular,
                smoothness = sp.smoothness,
                texture = sp.texture,
                normalMap = sp.normalMap
            };
        }
    }

    /// <summary>
    /// One entry per terrain layer. Its Count is splatPrototypeCount, which sizes effectTypes and
    /// surfaceEffectPalette and is split four layers per material pass when the terrain meshes are
    /// built.
    /// </summary>
    [SerializeField, HideInInspector]
    public List<SplatPrototypeProxy> splatPrototypeProxies;

    /// <summary>
    /// Overlay choices for ShowTerrainDebug, which picks one texture generator per mode; None hides
    /// the overlay meshes without destroying them.
    /// </summary>
    public enum TerrainDebugMode
    {
        None = 0,
        Surface,
        Block,
        BlockWithUnits,
        VisMap,
        PropGrid,
        AreaMap,
        PortalAreaMap,
        ValidatePortals,
    }

    /// <summary>
    /// One control texture per rendering pass. ReplaceTerrainWithMeshes creates one material and
    /// one submesh per entry, and entry p drives splat layers 4p to 4p+3.
    /// </summary>
    [SerializeField, HideInInspector]
    public List<Texture2D> alphamapTextureAssets;

    /// <summary>
    /// Effect category per splat layer, kept the same length as splatPrototypeProxies by
    /// PrepareEffectTypes and turned into palette colors by InitSurfaceEffectMix.
    /// </summary>
    [HideInInspector]
    public EffectType[] effectTypes;

    public enum EffectType
    {
        Default = 0,
        Grass,
        Hay,
        Mud,
        Snow,
    }

    /// <summary>
    /// Assigned from Terrain.activeTerrain in PrepareTerrain; later lookups dereference it and its
    /// collider without null checks.
    /// </summary>
    internal Terrain terrain;
    internal ParcelGrid roadParcelGrid;
    internal ParcelGrid forestParcelGrid;
    internal ParcelGrid grassParcelGrid;
    internal List<Grass> grasses;
    internal Collider terrainCollider;

    #endregion

    /// <summary>
    /// Terrain width in whole world units, -1 until PrepareTerrain runs. Divided by 128 to count
    /// mesh tiles and by treeGridResolution to size the tree grid, so maps are expected to be
    /// multiples of 128.
    /// </summary>
    internal int mapWidth = -1;

    /// <summary>
    /// Number of terrain layers, read from the proxy list, so the list must exist before
    /// PrepareEffectTypes or InitSurfaceEffectMix run.
    /// </summary>
    private int splatPrototypeCount
    {
        get { return splatPrototypeProxies.Count; }
    }

    #region Terrain lookup texture and surface types

    public bool isNavalLevel;

    /// <summary>
    /// Bound globally as _TerrainColorMap. PrepareTerrainColor creates an all-white texture at
    /// surface-map resolution when none is assigned.
    /// </summary>
    [ReadOnly]
    public Texture2D colorTextureAsset;
    internal Texture2D debugTexture;

    public Material debugMaterial;
    Material debugMaterialClone;
    public Material surfaceAreaMaterial;
    public Shader surfaceRoadShader;

    public Shader terrainBasePassShader;
    public Shader terrainAddPassShader;
    public Shader waterShader;
    public Shader waterShaderNoRefractions;

    /// <summary>
    /// Surface map cells per side: twice the map width, or 128 on naval levels. surfaceMapScale is
    /// cells per world unit and surfaceMapBias is half the width, so world position 0 falls in the
    /// middle of the grid.
    /// </summary>
    private int surfaceMapWidth = -1;
    internal int surfaceMapSize = -1;
    internal float surfaceMapScale;
    float surfaceMapBias;

    public TerrainData terrainData;

    [ReadOnly]
    public int defaultSurface;

    /// <summary>
    /// Stored map data used in the editor and as the source object of the runtime surfaceMap.
    /// PrepareSurfaceMap replaces it whenever one of its array lengths no longer matches the
    /// terrain.
    /// </summary>
    [ReadOnly]
    public SurfaceMap surfaceMapAsset;

    [ReadOnly]
    public Texture2D terrainHeightMapAsset;

    #endregion

    #region Ocean and ice

    internal Ocean ocean;

    internal bool enableIce = false;
    public GameObject iceCrackAplhaDecalPrefab;
    /// <summary>
    /// Side length in texels of both ice render textures; the crack camera's orthographic size of
    /// 512 spreads these texels over 1024 world units.
    /// </summary>
    const int iceCrackMapWidth = 1024;

    /// <summary>
    /// Single-channel half-float targets created in PrepareIce and published as the global shader
    /// textures _IceCrackMap and _IceEdgeMap.
    /// </summary>
    private RenderTexture iceCrackMap;
    private RenderTexture iceEdgeMap;
    /// <summary>
    /// All Ice components found at startup; CreateHoleOnIce and CreateAreaHoleOnIce forward holes
    /// to every one that contains the position.
    /// </summary>
    internal Ice[] ices;
    internal List<IceCrackAlphaDecal> iceCracks;
    List<Foam> iceEdges;
    /// <summary>
    /// Top-down orthographic camera that draws the IceCrack layer into the ice textures; it is
    /// disabled and only renders on explicit Render calls.
    /// </summary>
    Camera iceCrackAlphaCamera;

    static Profiler.Section profileRenderIceCracks = new Profiler.Section("TerrainManager.RenderIceCracks", Profiler.Frame.Client);
    #endregion

    #region Runtime data

    /// <summary>
    /// Baked effect colors read byte by byte by GetSurfaceEffectMix, four bytes per texel.
    /// </summary>
    [ReadOnly]
    public EffectMapAsset effectMapAsset;

    /// <summary>
    /// Runtime map. InitRuntimeData assigns the asset reference itself, so trampling writes land in
    /// the same SurfaceMap object as surfaceMapAsset.
    /// </summary>
    internal SurfaceMap surfaceMap;
    internal Texture2D heightMapRuntime;
    internal Texture2D waterHeightMapRuntime;
    /// <summary>
    /// Set true elsewhere when the terrain height changes; the next ClientUpdate rebuilds the
    /// _HeightMap texture from surfaceMap.terrainHeightMap and clears it.
    /// </summary>
    internal bool heightMapUpdated;
    /// <summary>
    /// Stays false until ClientUpdate builds the height texture the first time; until then every
    /// ServerUpdate posts an OnHeightMapUpdatedEvent.
    /// </summary>
    private bool heightMapInitialized;
    /// <summary>
    /// Built lazily by ClientUpdate in play once surfaceTypes is set, using the same dimensions as
    /// the runtime block map.
    /// </summary>
    internal BlockMap blockMapForGhost = null;

    #endregion

    #region Terrain heightmap resolution

    /// <summary>
    /// Height samples per side, taken from the terrain's heightmapResolution. heightMapScale is
    /// samples per world unit, (width - 1) / mapWidth, so 1025 samples over 1024 units gives 1.
    /// </summary>
    internal int heightMapWidth = -1;
    internal int heightMapSize = -1;
    private float heightMapScale = -1f;

    #endregion

    #region Effect map resolution

    /// <summary>
    /// Alphamap texels per side and per world unit; effectMapBias is half the width so world 0
    /// lands in the middle of the effect map.
    /// </summary>
    private int effectMapWidth = -1;
    private int effectMapSize = -1;
    private float effectMapScale = -1f;
    private float effectMapBias = -1f;

    #endregion

    #region Surface variables

    /// <summary>
    /// Indices into surfaceTypes of the first entry with each terrain type, filled by
    /// InitSurfaceTypes. They are bytes because the surface map stores one byte per cell, and 0
    /// also means not found yet.
    /// </summary>
    internal byte denseRuinSurfaceIndex;
    internal byte destroyedVegetationSurfaceIndex;
    internal byte waterSurfaceIndex;
    internal byte fordSurfaceIndex;
    internal byte fordWithLightVegetationSurfaceIndex;
    internal byte infantryFordSurfaceIndex;
    internal byte oceanFordSurfaceIndex;
    internal byte oceanDeepWaterSurfaceIndex;
    internal byte oceanInfantryFordSurfaceIndex;
    internal byte bridgeSurfaceIndex;
    internal byte mudSurfaceIndex;
    internal byte shallowMudSurfaceIndex;
    internal byte swampSurfaceIndex;
    internal byte swampWithLightVegetationSurfaceIndex;
    internal byte solidRoadSurfaceIndex;
    internal byte iceSurfaceIndex;
    internal byte collisionSurfaceIndex;

    /// <summary>
    /// Shared array from SurfaceTypes.instance, indexed by the byte values stored in the surface
    /// map.
    /// </summary>
    private SurfaceTypes.SurfaceType[] surfaceTypes;

    #endregion

    #region Trample

    public TrampleProperties trampleProperties;

    /// <summary>
    /// Serializable per-category fall settings; the curves and rotation speed range are read by
    /// tree fall code through GetTreeFallParameters.
    /// </summary>
    [Serializable]
    public class FallParameters
    {
        public FallCategory category;
        public AnimationCurve[] curves;
        public float minRotationSpeed;
        public float maxRotationSpeed;
    }

    /// <summary>
    /// Values double as indices into trampleProperties.fallParameters, so that array has to be
    /// ordered RunOver, Impact, Bend, Shake.
    /// </summary>
    public enum FallCategory
    {
        RunOver = 0,
        Impact = 1,
        Bend = 2,
        Shake = 3,
        COUNT
    }

    /// <summary>
    /// Inspector-set effect prefabs for falling, ground-hitting and burning trees, in normal, small
    /// and winter variants per foliage kind.
    /// </summary>
    [Serializable]
    public struct TrampleProperties
    {
        public FallParameters[] fallParameters;
        public GameObject treeContactEffectPrefab;
        public GameObject treeContactEffectAllSoundPrefab;
        public GameObject treeFallingLeavesNormalEffectPrefab;
        public GameObject treeFallingLeavesNormalEffectSmallPrefab;
        public GameObject treeFallingLeavesNormalEffectWinterPrefab;
        public GameObject treeFallingLeavesNormalEffectWinterSmallPrefab;
        public GameObject treeFallingLeavesBareEffectPrefab;
        public GameObject treeFallingLeavesBareEffectSmallPrefab;
        public GameObject treeFallingLeavesBareEffectWinterPrefab;
        public GameObject treeFallingLeavesBareEffectWinterSmallPrefab;
        public GameObject treeFallingLeavesPineEffectPrefab;
        public GameObject treeFallingLeavesPineEffectSmallPrefab;
        public GameObject treeFallingLeavesPineEffectWinterPrefab;
        public GameObject treeFallingLeavesPineEffectWinterSmallPrefab;
        public GameObject treeGroundHitNormalEffectPrefab;
        public GameObject treeGroundHitNormalEffectSmallPrefab;
        public GameObject treeGroundHitNormalEffectWinterPrefab;
        public GameObject treeGroundHitNormalEffectWinterSmallPrefab;
        public GameObject treeGroundHitBareEffectPrefab;
        public GameObject treeGroundHitBareEffectSmallPrefab;
        public GameObject treeGroundHitBareEffectWinterPrefab;
        public GameObject treeGroundHitBareEffectWinterSmallPrefab;
        public GameObject treeGroundHitPineEffectPrefab;
        public GameObject treeGroundHitPineEffectSmallPrefab;
        public GameObject treeGroundHitPineEffectWinterPrefab;
        public GameObject treeGroundHitPineEffectWinterSmallPrefab;
        public GameObject treeFireEffectPrefab;
        public GameObject treeFireEffectSmallPrefab;
    }

    /// <summary>
    /// World units per tree-grid cell, so a 1024-unit map gets a 512 by 512 grid; naval levels get
    /// a single cell.
    /// </summary>
    const int treeGridResolution = 2;
    private int treeGridWidth = -1;
    private int treeGridSize = -1;
    /// <summary>
    /// One bucket per tree-grid cell, allocated in PrepareTerrain and filled by InitTrample and
    /// AddTrampleableTree.
    /// </summary>
    private TreeAdmin[] trees;

    /// <summary>
    /// Trees currently animating. ClientUpdate calls Update on each and drops an entry once it
    /// returns true.
    /// </summary>
    private List<FallenTree> fallenTrees = new List<FallenTree>();
    /// <summary>
    /// Trees on fire; when a BurningTree's Update returns true, ClientUpdate moves its tree into
    /// burntTrees.
    /// </summary>
    private List<BurningTree> burningTrees = new List<BurningTree>();
    private List<Tree> burntTrees = new List<Tree>(); // burnt trees got removed from gameobject structure, we cannot trample those afterwards

    /// <summary>
    /// Per-cell bookkeeping: trees holds indices into terrainData.treeInstances, objectTrees holds
    /// Tree objects that can still be trampled, fallenTrees holds trees already knocked over in
    /// this cell, and bentTrees is the subset that only bent and can be shaken again.
    /// </summary>
    struct TreeAdmin
    {
        internal List<int> trees;
        internal List<Tree> objectTrees;
        internal List<FallenTree> bentTrees;
        internal List<FallenTree> fallenTrees;
    }

    /// <summary>
    /// Flags for IntersectObstacles; LineOfSight makes it skip props whose obstruction mode does
    /// not block sight.
    /// </summary>
    [Flags] internal enum IntersectOptions { None = 0, LineOfSight = 1, Impact = 2 }

    /// <summary>
    /// Record of one ice-breaking trample, stored by ServerTrample so TrampleIceAfterLoad can
    /// replay it.
    /// </summary>
    internal struct IceTrampleEvent
    {
        public Vector3 position;
        public float radius;
        public bool impact;
    }
    internal List<IceTrampleEvent> iceTrampleEvents = new List<IceTrampleEvent>();

    /// <summary>
    /// Indexes by the enum value, so a fallParameters array shorter than the category value throws.
    /// </summary>
    internal FallParameters GetTreeFallParameters(FallCategory fall)
    {
        return trampleProperties.fallParameters[(int)fall];
    }

    #endregion

    #region Interaction

    /// <summary>
    /// Footprint sizes passed to IsBLockFree by portal validation, one for infantry and one for
    /// vehicles.
    /// </summary>
    const float infantryTestSize = 1.0f;
    const float vehicleTestSize = 7f;
    /// <summary>
    /// 2 · √2 · 0.5 = √2 ≈ 1.414. ServerTrample adds it to the trample radius before comparing
    /// squared distances to cell points, widening the circle test by that margin.
    /// </summary>
    static readonly float gridExtent = 2f * Mathf.Sqrt(2) * 0.5f;
    /// <summary>
    /// Incremented once per ServerTrample or IntersectObstacles call and passed to every prop and
    /// unit visited during that call, so they all receive the same value within one call.
    /// </summary>
    int interactionID;

    #endregion

    #region Trample variables

    /// <summary>
    /// Marks a terrain type with no replacement; also the value GetSurfaceIndexByName returns when
    /// no name matches.
    /// </summary>
    const byte INVALID_SURFACE_SUBSTITUTION = 255;
    /// <summary>
    /// Indexed by TerrainType, giving the surface index a trampled cell turns into. The break table
    /// additionally turns Ford into water and is used for impacts while fire is off.
    /// </summary>
    byte[] surfaceTrampleSubstitution = new byte[(int)SurfaceTypes.TerrainType.COUNT];
    byte[] surfaceBreakSubstitution = new byte[(int)SurfaceTypes.TerrainType.COUNT];

    static Profiler.Section profileTrample = new Profiler.Section("TerrainManager.Trample", Profiler.Frame.Client);
    static Profiler.Section profileTrampleDetails = new Profiler.Section("TerrainManager.TrampleDetails", Profiler.Frame.Client);
    static Profiler.Section profileTrampleTrees = new Profiler.Section("TerrainManager.TrampleTrees", Profiler.Frame.Client);
    static Profiler.Section profileTrampleDetailsGetDetailLayer = new Profiler.Section("TerrainManager.TrampleDetails/GetDetailLayer", Profiler.Frame.Client);
    static Profiler.Section profileTrampleDetailsFilterCalculation = new Profiler.Section("TerrainManager.TrampleDetails/FilterCalculation", Profiler.Frame.Client);
    static Profiler.Section profileTrampleDetailsSetDetailLayer = new Profiler.Section("TerrainManager.TrampleDetails/SetDetailLayer", Profiler.Frame.Client);

    #endregion

    #region Server methods

    /// <summary>
    /// Startup order matters: Prepare sets every size and scale the later steps use, and
    /// Forest.SavePlantsToTerrain runs before InitTrample, which buckets terrainData.treeInstances
    /// as they are at that moment. InitRuntimeData needs the asset PrepareSurfaceMap provides, and
    /// the water height texture needs the surfaceMap assigned in InitRuntimeData.
    /// </summary>
    internal void ServerStart()
    {
        Utils.LogMemoryUsage("TerrainManager_ServerStart_Begin");
        Prepare();
        InitSurfaceTypes();
        Forest.SavePlantsToTerrain();
        InitTrample();

        InitSurfaceEffectMix();

        InitRuntimeData();

        InitGlobalShaderVariables();

        // The water height texture is built once here; the terrain height texture instead waits
        // for heightMapUpdated in ClientUpdate.
        UpdateRuntimeHeightMapTexture(surfaceMap.waterHeightMap, ref waterHeightMapRuntime, "_WaterHeightMap");

        // Naval levels keep Unity's terrain rendering; all others switch drawHeightmap off and get
        // flat mesh tiles.
        if (!isNavalLevel)
        {
            ReplaceTerrainWithMeshes();
        }
        Utils.LogMemoryUsage("TerrainManager_ServerStart_End");
    }
    #endregion

    #region Client methods

    /// <summary>
    /// One one-hot color per splat layer, filled by InitSurfaceEffectMix.
    /// </summary>
    private Color[] surfaceEffectPalette;

    #endregion

    #region Prepare terrain data

    /// <summary>
    /// PrepareTerrain goes first because PrepareSurfaceMap needs surfaceMapSize and heightMapSize,
    /// and PrepareTerrainColor needs surfaceMapWidth. PrepareEffectTypes needs
    /// splatPrototypeProxies, and PrepareIce does nothing outside play mode.
    /// </summary>
    private void Prepare()
    {
        PrepareTerrain();
        PrepareSurfaceMap();
        PrepareTerrainColor();
        PrepareEffectTypes();
        PrepareIce();
        ocean = MonoBehaviourSingletonEditMode<Ocean>.Instance;
    }

    /// <summary>
    /// Rebuilds the stored map when it is missing or when any of its surface, height or visibility
    /// arrays has a length that no longer fits the current terrain, for example after the heightmap
    /// resolution changes. The new asset starts without a block map, which InitRuntimeData later
    /// creates.
    /// </summary>
    public void PrepareSurfaceMap()
    {
        if (!surfaceMapAsset ||
            surfaceMapAsset.surfaceMap.Length != surfaceMapSize ||
            surfaceMapAsset.terrainHeightMap.Length != heightMapSize ||
            surfaceMapAsset.visHeightMap.Length != MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.visMapSize)
        {
            // This local shadows the field; the field only changes through StoreSurfaceMapAsset.
            SurfaceMap surfaceMapAsset = ScriptableObject.CreateInstance<SurfaceMap>();
            // InitSize runs before Init so the visibility map size handed to the new asset is
            // current.
            MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.InitSize();
            surfaceMapAsset.Init(surfaceMapSize, heightMapSize, MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.visMapSize);
            StoreSurfaceMapAsset(surfaceMapAsset);
        }
    }

    public void StoreSurfaceMapAsset(SurfaceMap asset)
    {
        surfaceMapAsset = asset;
    }

    /// <summary>
    /// When the count differs from the layer count, every layer is reset to Default and earlier
    /// per-layer choices are discarded; a matching count leaves the array untouched.
    /// </summary>
    public void PrepareEffectTypes()
    {
        if (effectTypes == null || effectTypes.Length == 0 ||
            effectTypes.Length != splatPrototypeCount)
        {
            effectTypes = new EffectType[splatPrototypeCount];
            for (int i = 0; i < effectTypes.Length; ++i)
            {
                effectTypes[i] = EffectType.Default;
            }
        }
    }

    /// <summary>
    /// Derives every grid dimension from the active terrain. Example for a 1024-unit terrain with
    /// heightmapResolution 1025: heightMapScale is 1, surfaceMapWidth 2048 with scale 2 and bias
    /// 1024, and the tree grid is 512 cells wide.
    /// </summary>
    public void PrepareTerrain()
    {
        terrain = Terrain.activeTerrain;
        terrainCollider = terrain.GetComponent<Collider>();

        mapWidth = (int)terrain.terrainData.size.x;
        heightMapWidth = terrain.terrainData.heightmapResolution;
        heightMapScale = (heightMapWidth - 1f) / mapWidth;
        heightMapSize = heightMapWidth * heightMapWidth;
        // With mapWidth 1024, world x -512 maps to surface cell 0 and x 511.9 to cell 2047; naval
        // levels use a fixed 128-cell grid instead.
        surfaceMapWidth = isNavalLevel ? 128 : mapWidth * 2;
        surfaceMapSize = surfaceMapWidth * surfaceMapWidth;
        surfaceMapScale = (float)surfaceMapWidth / (float)mapWidth;
        surfaceMapBias = surfaceMapWidth * 0.5f;
        effectMapWidth = terrain.terrainData.alphamapResolution;
        effectMapSize = effectMapWidth * effectMapWidth;
        // Texels per world unit; an alphamap resolution of 512 on a 1024-unit terrain gives 0.5.
        effectMapScale = effectMapWidth / terrain.terrainData.size.x;
        effectMapBias = effectMapWidth * 0.5f;
        treeGridWidth = isNavalLevel ? 1 : mapWidth / treeGridResolution;
        treeGridSize = treeGridWidth * treeGridWidth;
        // Allocates the tree buckets; their lists stay null until InitTrample fills them.
        trees = new TreeAdmin[treeGridSize];
        // Fresh parcel grids on every call, so anything stored in previous grids is dropped.
        roadParcelGrid = new ParcelGrid(16, 16);
        forestParcelGrid = new ParcelGrid(32, 32);
        grassParcelGrid = new ParcelGrid(16, 16);

        if (Application.isPlaying)
        {
            terrainData = terrain.terrainData;
        }
        else
        {
            terrainData = terrain.terrainData;
        }
    }

    /// <summary>
    /// UploadMeshData(true) sends each road and decal mesh to the GPU and marks it no longer
    /// readable, releasing the CPU copy; afterwards scripts cannot read or change those vertices.
    /// Either root object may be absent and is then skipped.
    /// </summary>
    public void PrepareRoadsAndDecals()
    {
        GameObject road = GameObject.Find("Roads");
        if (road)
        {
            MeshFilter[] roadMeshFilters = road.GetComponentsInChildren<MeshFilter>();
            foreach (MeshFilter meshFilter in roadMeshFilters)
            {
                meshFilter.sharedMesh.UploadMeshData(true);
            }
        }
        GameObject decals = GameObject.Find("Decals");
        if (decals)
        {
            MeshFilter[] decalMeshFilters = decals.GetComponentsInChildren<MeshFilter>();
            foreach (MeshFilter meshFilter in decalMeshFilters)
            {
                meshFilter.sharedMesh.UploadMeshData(true);
            }
        }
    }

    /// <summary>
    /// Forwards to Object.FindObjectsOfType.
    /// </summary>
    public static T[] FindObjectsOfType<T>() where T : UnityEngine.Object
    {
        return Object.FindObjectsOfType<T>();
    }

    /// <summary>
    /// Only runs in play. With no Ice components, enableIce stays false and nothing is created,
    /// which makes AddIceCrack, ClientUpdate's crack rendering and the ice hole methods return
    /// early.
    /// </summary>
    void PrepareIce()
    {
        if (!Application.isPlaying)
        {
            return;
        }

        ices = FindObjectsOfType<Ice>();
        enableIce = ices.Length > 0;
        if (!enableIce)
        {
            return;
        }

        // RHalf stores one half-float channel per texel.
        iceCrackMap = new RenderTexture(iceCrackMapWidth, iceCrackMapWidth, 0, RenderTextureFormat.RHalf);
        iceCrackMap.name = "IceCrackMap";
        Shader.SetGlobalTexture("_IceCrackMap", iceCrackMap);

        iceEdgeMap = new RenderTexture(iceCrackMapWidth, iceCrackMapWidth, 0, RenderTextureFormat.RHalf);
        iceEdgeMap.name = "IceEdgeMap";
        Shader.SetGlobalTexture("_IceEdgeMap", iceEdgeMap);

        iceCracks = new List<IceCrackAlphaDecal>();

        // Keeps only Foam objects on the IceCrack layer; these are the ice edges drawn into the
        // edge map and then hidden.
        iceEdges = new List<Foam>(FindObjectsOfType<Foam>());
        iceEdges.RemoveAll(f => f.gameObject.layer != LayerMask.NameToLayer("IceCrack"));

        // Placed 130 units up looking straight down; with orthographic size 512 on a square target
        // it covers 1024 by 1024 world units centered on the origin.
        GameObject camGameObject = new GameObject("IceCrackAlphaCamera");
        camGameObject.transform.parent = transform;
        camGameObject.transform.position = new Vector3(0, 130f, 0);
        camGameObject.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        iceCrackAlphaCamera = camGameObject.AddComponent<Camera>();

        // Disabled so it renders only when Render is called from here or from RenderIceCracks.
        iceCrackAlphaCamera.enabled = false;
        iceCrackAlphaCamera.orthographic = true;
        iceCrackAlphaCamera.orthographicSize = 512f;
        iceCrackAlphaCamera.nearClipPlane = 0.3f;
        iceCrackAlphaCamera.farClipPlane = 2000f;
        iceCrackAlphaCamera.cullingMask = 1 << LayerMask.NameToLayer("IceCrack");
        iceCrackAlphaCamera.clearFlags = CameraClearFlags.Color;
        iceCrackAlphaCamera.backgroundColor = Color.cyan;
        iceCrackAlphaCamera.targetTexture = iceEdgeMap;
        iceCrackAlphaCamera.renderingPath = RenderingPath.Forward;
        iceCrackAlphaCamera.depthTextureMode = DepthTextureMode.None;

        // First pass: the edge map receives everything on the IceCrack layer, the foam edges
        // included, over a cyan clear.
        iceCrackAlphaCamera.Render();

        // Edges are deactivated so the second pass into the crack map does not contain them.
        foreach (var iceEdge in iceEdges)
        {
            iceEdge.gameObject.SetActive(false);
        }

        iceCrackAlphaCamera.targetTexture = iceCrackMap;

        iceCrackAlphaCamera.Render();

        // After the two cleared renders, clearing is switched off so later Render calls from
        // RenderIceCracks draw on top of the existing crack map instead of wiping it.
        iceCrackAlphaCamera.clearFlags = CameraClearFlags.Nothing;
    }

    /// <summary>
    /// Scans the surface types once, keeping the first index per terrain type; because of the
    /// else-if chain each entry can set at most one field. collisionSurfaceIndex takes the last
    /// RestrictAll entry whose terrain matched none of the branches above it.
    /// </summary>
    public void InitSurfaceTypes()
    {
        surfaceTypes = SurfaceTypes.instance.surfaceTypes;

        for (int i = 0; i < surfaceTypes.Length; i++)
        {
            if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.DenseRuin && denseRuinSurfaceIndex == 0)
            {
                denseRuinSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.DestroyedVegetation && destroyedVegetationSurfaceIndex == 0)
            {
                destroyedVegetationSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.Riverbed && waterSurfaceIndex == 0)
            {
                waterSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.Ice && iceSurfaceIndex == 0)
            {
                iceSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.Ford && fordSurfaceIndex == 0)
            {
                fordSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.FordWithLightVegetation && fordWithLightVegetationSurfaceIndex == 0)
            {
                fordWithLightVegetationSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.InfantryOnlyFord && infantryFordSurfaceIndex == 0)
            {
                infantryFordSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.OceanFord && oceanFordSurfaceIndex == 0)
            {
                oceanFordSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.OceanDeepWater && oceanDeepWaterSurfaceIndex == 0)
            {
                oceanDeepWaterSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.OceanInfantryOnlyFord && oceanInfantryFordSurfaceIndex == 0)
            {
                oceanInfantryFordSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.Bridge && bridgeSurfaceIndex == 0)
            {
                bridgeSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.SolidRoad && solidRoadSurfaceIndex == 0)
            {
                solidRoadSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.Mud && mudSurfaceIndex == 0)
            {
                mudSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.ShallowMud && shallowMudSurfaceIndex == 0)
            {
                shallowMudSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.Swamp && swampSurfaceIndex == 0)
            {
                swampSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].terrain == SurfaceTypes.TerrainType.SwampWithLightVegetation && swampWithLightVegetationSurfaceIndex == 0)
            {
                swampWithLightVegetationSurfaceIndex = (byte)i;
            }
            else if (surfaceTypes[i].movementFlags == BlockMap.EBlockFlag.RestrictAll)
            {
                collisionSurfaceIndex = (byte)i;
            }
        }

        // Both tables start filled with 255 so every terrain type not listed below stays unchanged
        // when trampled or broken.
        Utils.Fill(surfaceTrampleSubstitution, INVALID_SURFACE_SUBSTITUTION);

        surfaceTrampleSubstitution[(int)SurfaceTypes.TerrainType.LightVegetation] = destroyedVegetationSurfaceIndex;
        surfaceTrampleSubstitution[(int)SurfaceTypes.TerrainType.DenseVegetation] = destroyedVegetationSurfaceIndex;
        surfaceTrampleSubstitution[(int)SurfaceTypes.TerrainType.Mud] = mudSurfaceIndex;
        surfaceTrampleSubstitution[(int)SurfaceTypes.TerrainType.ShallowMud] = shallowMudSurfaceIndex;
        surfaceTrampleSubstitution[(int)SurfaceTypes.TerrainType.Swamp] = swampSurfaceIndex;

        Utils.Fill(surfaceBreakSubstitution, INVALID_SURFACE_SUBSTITUTION);

        surfaceBreakSubstitution[(int)SurfaceTypes.TerrainType.LightVegetation] = destroyedVegetationSurfaceIndex;
        surfaceBreakSubstitution[(int)SurfaceTypes.TerrainType.DenseVegetation] = destroyedVegetationSurfaceIndex;
        surfaceBreakSubstitution[(int)SurfaceTypes.TerrainType.Mud] = mudSurfaceIndex;
        surfaceBreakSubstitution[(int)SurfaceTypes.TerrainType.ShallowMud] = shallowMudSurfaceIndex;
        surfaceBreakSubstitution[(int)SurfaceTypes.TerrainType.Swamp] = swampSurfaceIndex;

        // Only the break table turns fords into riverbed water; plain trampling leaves fords
        // alone.
        surfaceBreakSubstitution[(int)SurfaceTypes.TerrainType.Ford] = waterSurfaceIndex;
    }

    /// <summary>
    /// Requires PrepareTerrain to have allocated the tree array and set treeGridWidth; rebuilding
    /// resets every bucket's lists.
    /// </summary>
    private void InitTrample()
    {
        // Reset tree grid
        for (int i = 0; i < treeGridSize; ++i)
        {
            trees[i].trees = new List<int>();
            trees[i].objectTrees = new List<Tree>();
            trees[i].bentTrees = new List<FallenTree>();
            trees[i].fallenTrees = new List<FallenTree>();
        }

        // Add existing trees
        int nrTreeInstances = terrainData.treeInstances.Length;
        for (int i = 0; i < nrTreeInstances; ++i)
        {
            TreeInstance ti = terrainData.GetTreeInstance(i);
            // TreeInstance positions are normalized to 0..1 across the terrain, so multiplying by
            // treeGridWidth gives the cell: x 0.5 on a 512-wide grid lands in column 256.
            int treeGridX = (int)(ti.position.x * treeGridWidth);
            int treeGridY = (int)(ti.position.z * treeGridWidth);
            trees[treeGridY * treeGridWidth + treeGridX].trees.Add(i);
        }

        // Disabled grass components are dropped so TrampleGrasses only visits enabled ones.
        grasses = new List<Grass>(FindObjectsOfType<Grass>());
        grasses.RemoveAll(g => !g.enabled);

        foreach (var objectTree in FindObjectsOfType<Tree>())
        {
            // With fire enabled every Tree is registered so it can burn; otherwise only trees that
            // fall for light or heavy vehicles are kept.
            if (MonoBehaviourSingleton<ClientFireManager>.instance.fireEnabled ||
                objectTree.trampleProperties.interactionWithLightVehicle == Tree.TrampleProperties.Interaction.Fall ||
                objectTree.trampleProperties.interactionWithHeavyVehicle == Tree.TrampleProperties.Interaction.Fall)
            {
                // cache the trampleable trees
                AddTrampleableTree(objectTree);
            }
        }
    }

    /// <summary>
    /// Creates a white placeholder at surface-map resolution only when none is assigned, then
    /// publishes whichever texture is in place.
    /// </summary>
    void PrepareTerrainColor()
    {
        if (!colorTextureAsset)
        {
            colorTextureAsset = new Texture2D(surfaceMapWidth, surfaceMapWidth, TextureFormat.ARGB32, true, false);
            Color white = new Color(1, 1, 1, 1);
            Color[] colors = colorTextureAsset.GetPixels();
            for (int i = 0; i < colors.Length; ++i)
            {
                colors[i] = white;
            }
            colorTextureAsset.SetPixels(colors);
            colorTextureAsset.Apply();
        }
        Shader.SetGlobalTexture("_TerrainColorMap", colorTextureAsset);
    }

    /// <summary>
    /// Exact color match against the surface type table; colors with no match become
    /// collisionSurfaceIndex.
    /// </summary>
    byte GetSurfaceIndex(Color32 c)
    {
        int index = System.Array.FindIndex(surfaceTypes, st => Utils.Color32sAreEqual(st.color, c));
        return index < 0 ? collisionSurfaceIndex : (byte)index;
    }

    /// <summary>
    /// Linear search by name, returning 255 when absent.
    /// </summary>
    byte GetSurfaceIndexByName(string name)
    {
        for (int i = 0; i < surfaceTypes.Length; i++)
        {
            if (surfaceTypes[i].name == name)
            {
                return (byte)i;
            }
        }
        return INVALID_SURFACE_SUBSTITUTION;
    }

    /// <summary>
    /// Builds a one-hot palette: Default writes red, Grass green, Hay and Snow blue, Mud alpha. An
    /// undefined enum value throws ArgumentOutOfRangeException, and effectTypes must hold at least
    /// splatPrototypeCount entries, which PrepareEffectTypes ensures.
    /// </summary>
    public void InitSurfaceEffectMix()
    {
        Profiler.BeginSample("TerrainManager.FetchAlphamaps");

        surfaceEffectPalette = new Color[splatPrototypeCount];
        for (int i = 0; i < splatPrototypeCount; ++i)
        {
            switch (effectTypes[i])
            {
                case EffectType.Default:
                    surfaceEffectPalette[i] = new Color(1f, 0f, 0f, 0f);
                    break;
                case EffectType.Grass:
                    surfaceEffectPalette[i] = new Color(0f, 1f, 0f, 0f);
                    break;
                case EffectType.Hay:
                    surfaceEffectPalette[i] = new Color(0f, 0f, 1f, 0f);
                    break;
                case EffectType.Snow:
                    surfaceEffectPalette[i] = new Color(0f, 0f, 1f, 0f);
                    break;
                case EffectType.Mud:
                    surfaceEffectPalette[i] = new Color(0f, 0f, 0f, 1f);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
        Profiler.EndSample();
    }

    /// <summary>
    /// GetUpperBound(0) + 1 is the array length. Apply(false, true) uploads without recomputing
    /// mipmaps and drops the CPU copy; a UnityException on one texture is logged and the loop goes
    /// on with the rest.
    /// </summary>
    public void ApplyAlphaMapTextures()
    {
        var alphamaps = terrainData.alphamapTextures;
        int count = alphamaps.GetUpperBound(0) + 1;
        for (int i = 0; i < count; ++i)
        {
            try
            {
                alphamaps[i].Apply(false, true);
            }
            catch (UnityException)
            {
                Debug.LogWarning("Error applying texture: " + alphamaps[i].name);
            }
        }
    }

    /// <summary>
    /// Same treatment for each splat texture, with failures logged per texture.
    /// </summary>
    void ApplySplatPrototypes()
    {
        SplatPrototype[] obj = terrainData.splatPrototypes;
        for (int i = 0; i < obj.Length; ++i)
        {
            try
            {
                obj[i].texture.Apply(false, true);
            }
            catch (UnityException)
            {
                Debug.LogWarning("Error applying texture: " + obj[i].texture.name);
            }
        }
    }

    /// <summary>
    /// InitRuntime is called only after the block map exists. LevelLimits.OnLevelLoaded is skipped
    /// while a save game is loading.
    /// </summary>
    private void InitRuntimeData()
    {
        surfaceMap = surfaceMapAsset;
        // An asset that PrepareSurfaceMap rebuilt empty has no block map yet; it is made from the surface map here.
        if (surfaceMap.blockMap == null)
            surfaceMap.blockMap = CreateBlockmap(true);
        surfaceMap.InitRuntime();

        if (!MetaGameSingleton<MetaGame>.instance.IsLoadingSaveGame)
        {
            MonoBehaviourSingletonEditMode<LevelLimits>.Instance.OnLevelLoaded();
        }
    }

    /// <summary>
    /// Turns the UNITY_EDITOR shader keyword off and publishes the stored height texture plus the
    /// terrain offset and width for shaders.
    /// </summary>
    private void InitGlobalShaderVariables()
    {
        Utils.SetShaderKeyword("UNITY_EDITOR", false);

        Shader.SetGlobalTexture("_TerrainHeightMap", terrainHeightMapAsset);
        Shader.SetGlobalVector("_TerrainOffset", Terrain.activeTerrain.transform.localPosition);
        Shader.SetGlobalFloat("_TerrainWidth", Terrain.activeTerrain.terrainData.size.x);
    }

    /// <summary>
    /// Destroys the previous texture before replacing it so repeated updates do not leave orphaned
    /// textures; the ref parameter updates the caller's field and the new texture is then bound to
    /// the given global name.
    /// </summary>
    internal void UpdateRuntimeHeightMapTexture(float[] data, ref Texture2D texture, string shaderName)
    {
        if (texture)
        {
            UnityEngine.Object.DestroyImmediate(texture);
        }

        texture = LoadHeightMapToTexture(data);
        Shader.SetGlobalTexture(shaderName, texture);
    }

    /// <summary>
    /// Encodes each height relative to the terrain's y position as a 16-bit value, low byte first,
    /// row by row. Example: with heightmapScale.y 600 and a height 300 above the terrain, 0.5 ·
    /// 32767 gives 16383, stored as bytes 255 and 63.
    /// </summary>
    public Texture2D LoadHeightMapToTexture(float[] heightMap)
    {
        float terrainheightScale = terrainData.heightmapScale.y;
        float terrainHeightOffset = terrain.transform.position.y;
        byte[] imageData = new byte[heightMapWidth * heightMapWidth * 2];
        int j = 0;
        for (int y = 0; y < heightMapWidth; ++y)
        {
            for (int x = 0; x < heightMapWidth; ++x)
            {
                var value = heightMap[y * heightMapWidth + x] - terrainHeightOffset;
                // 65535 / 2 is integer division, 32767, so a height equal to the full vertical
                // scale uses only half of the 16-bit range.
                var heightData = (ushort)((value / terrainheightScale) * (65535 / 2));
                imageData[j++] = (byte)(heightData & 255);
                imageData[j++] = (byte)(heightData >> 8);
            }
        }
        // R16 without mipmaps and with linear color; LoadRawTextureData needs exactly width ·
        // width · 2 bytes, which is the buffer size allocated above.
        Texture2D tex = new Texture2D(heightMapWidth, heightMapWidth, TextureFormat.R16, false, true);
        tex.LoadRawTextureData(imageData);
        tex.Apply(false, true);
        return tex;
    }

    /// <summary>
    /// surfaceMapWidth / surfaceMapScale equals the map width in world units and the cell size is 1
    /// / surfaceMapScale, so a 2048-cell surface map over 1024 units yields 0.5-unit cells.
    /// ServerTrampleSurface indexes the surface map and the block map with the same cell index.
    /// </summary>
    internal BlockMap CreateBlockmap(bool runtime)
    {
        return new BlockMap(surfaceMapWidth / surfaceMapScale, surfaceMapWidth / surfaceMapScale, 1 / surfaceMapScale, runtime);
    }

    #endregion

    #region Debug visualization

    /// <summary>
    /// Mode the current debugTexture was built for; None means nothing is cached.
    /// </summary>
    TerrainDebugMode lastCalculatedDebugMode;

    TerrainDebugMode debugMode;
    /// <summary>
    /// Setting a mode regenerates the overlay immediately through ShowTerrainDebug.
    /// </summary>
    public TerrainDebugMode DisplayDebug
    {
        get { return debugMode;}
        set
        {
            debugMode = value;
            ShowTerrainDebug(debugMode);
        }
    }

    /// <summary>
    /// Any assigned value clears the cache, so the next ShowTerrainDebug rebuilds both mesh and
    /// texture.
    /// </summary>
    public bool DebugDirty
    {
        set { lastCalculatedDebugMode = TerrainDebugMode.None; }
    }

    /// <summary>
    /// One pixel per surface cell, colored with its surface type's color; play mode reads the
    /// runtime map, so trampled cells appear, while the editor reads the stored asset.
    /// </summary>
    void GenerateSurfaceMapDebugTexture()
    {
        debugTexture = new Texture2D(surfaceMapWidth, surfaceMapWidth, TextureFormat.ARGB32, true, false);
        Color[] debugColors = new Color[surfaceMapSize];

        if (Application.isPlaying)
        {
            for (int i = 0; i < surfaceMapSize; ++i)
            {
                debugColors[i] = surfaceTypes[surfaceMap.surfaceMap[i]].color;
            }
        }
        else
        {
            for (int i = 0; i < surfaceMapSize; ++i)
            {
                debugColors[i] = surfaceTypes[surfaceMapAsset.surfaceMap[i]].color;
            }
        }

        debugTexture.SetPixels(debugColors);
        debugTexture.filterMode = FilterMode.Point;
        debugTexture.Apply();
    }

    /// <summary>
    /// Checks flags in priority order: RestrictAll red, infantry restrictions cyan or combined with
    /// vehicle colors, heavy vehicle orange, light vehicle yellow, then deep water, dynamic, land,
    /// map edge and ice. The texture size comes from the asset's block map even in play mode.
    /// </summary>
    void GenerateBlockMapDebugTexture()
    {
        debugTexture = new Texture2D(surfaceMapAsset.blockMap.sizeX, surfaceMapAsset.blockMap.sizeZ, TextureFormat.ARGB32, true, false);
        int textureSize = surfaceMapAsset.blockMap.sizeX * surfaceMapAsset.blockMap.sizeZ;
        Color[] debugColors = new Color[textureSize];

        BlockMap blockmap = Application.isPlaying ? surfaceMap.blockMap : surfaceMapAsset.blockMap;

        for (int i = 0; i < textureSize; ++i)
        {
            BlockMap.EBlockFlag value = (BlockMap.EBlockFlag)blockmap.map[i];

            if (Utils.HasFlag(value, BlockMap.EBlockFlag.RestrictAll))
            {
                debugColors[i] = Color.red;
            }
            else if (Utils.HasFlag(value, BlockMap.EBlockFlag.RestrictInfantry))
            {
                if (Utils.HasFlag(value, BlockMap.EBlockFlag.RestrictHeavyVehicle))
                {
                    debugColors[i] = Color.Lerp(Color.red, Color.yellow, 0.5f);
                }
                else if (Utils.HasFlag(value, BlockMap.EBlockFlag.RestrictLightVehicle))
                {
                    debugColors[i] = Color.yellow;
                }
                else
                {
                    debugColors[i] = Color.cyan;
                }
            }
            else if ((value & BlockMap.EBlockFlag.RestrictHeavyVehicle) != 0)
            {
                debugColors[i] = Color.Lerp(Color.red, Color.yellow, 0.5f);
            }
            else if ((value & BlockMap.EBlockFlag.RestrictLightVehicle) != 0)
            {
                debugColors[i] = Color.yellow;
            }
            else if ((value & BlockMap.EBlockFlag.DeepWater) != 0)
            {
                debugColors[i] = Color.blue;
            }
            else if ((value & BlockMap.EBlockFlag.Dynamic) != 0)
            {
                debugColors[i] = Color.magenta;
            }
            else if ((value & BlockMap.EBlockFlag.Land) != 0)
            {
                debugColors[i] = new Color32(25, 174, 255, 255);
            }
            else if ((value & BlockMap.EBlockFlag.MapEdge) != 0)
            {
                debugColors[i] = Color.grey;
            }
            else if ((value & BlockMap.EBlockFlag.Ice) != 0)
            {
                debugColors[i] = Color.green;
            }
            else
            {
                debugColors[i] = Color.white;
            }
        }
        debugTexture.SetPixels(debugColors);
        debugTexture.filterMode = FilterMode.Point;
        debugTexture.Apply();
    }

    /// <summary>
    /// Hue comes from the visibility height: below 0 cyan to blue over 10 units, 0 to 10 green to
    /// yellow, above that yellow to red reaching red at 20. Brightness is replaced by density, full
    /// when it is exactly 1 and half otherwise. Example: height 15 gives an orange halfway between
    /// yellow and red.
    /// </summary>
    private void GenerateVisHeightMapDebugTexture()
    {
        debugTexture = new Texture2D(MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.visMapWidth, MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.visMapWidth, TextureFormat.ARGB32, true, false);
        int textureSize = MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.visMapWidth * MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.visMapWidth;
        Color[] debugColors = new Color[textureSize];

        float[] visHeightMap = Application.isPlaying ? surfaceMap.visHeightMap : surfaceMapAsset.visHeightMap;
        float[] visDensityMap = Application.isPlaying ? surfaceMap.visDensityMap : surfaceMapAsset.visDensityMap;

        for (int i = 0; i < textureSize; ++i)
        {
            float h, s, v;
            if (visHeightMap[i] < 0)
            {
                Color.RGBToHSV(Color.Lerp(Color.cyan, Color.blue, Mathf.Min(-1 * visHeightMap[i], 10f) / 10), out h, out s, out v);
            }
            else if (visHeightMap[i] < 10)
            {
                Color.RGBToHSV(Color.Lerp(Color.green, Color.yellow, visHeightMap[i] / 10), out h, out s, out v);
            }
            else
            {
                Color.RGBToHSV(Color.Lerp(Color.yellow, Color.red, Mathf.Min(visHeightMap[i] - 10, 10f) / 10), out h, out s, out v);
            }

            v = visDensityMap[i] == 1f ? 1f : 0.5f;

            debugColors[i] = Color.HSVToRGB(h, s, v, false);
        }
        debugTexture.SetPixels(debugColors);
        debugTexture.filterMode = FilterMode.Point;
        debugTexture.Apply();
    }   

    /// <summary>
    /// Marks each prop grid cell red when it lists any prop and green when empty.
    /// </summary>
    private void GeneratePropGridDebugTexture() {
        debugTexture = new Texture2D(surfaceMap.propMap.gridWidth, surfaceMap.propMap.gridWidth, TextureFormat.ARGB32, true, false);
        int textureSize = surfaceMap.propMap.gridWidth * surfaceMap.propMap.gridWidth;
        Color[] debugColors = new Color[textureSize];
        
        if (Application.isPlaying) {
            for (int i = 0; i < textureSize; ++i) {                
                debugColors[i] = surfaceMap.propMap.propMap[i].propIndices.Count > 0 ?
                    Color.red :
                    Color.green;
            }
        } else {
            for (int i = 0; i < textureSize; ++i)
            {
                debugColors[i] = surfaceMapAsset.propMap.propMap[i].propIndices.Count > 0 ?
                    Color.red :
                    Color.green;
            }            
        }

        debugTexture.SetPixels(debugColors);
        debugTexture.filterMode = FilterMode.Point;
        debugTexture.Apply();
    }

    /// <summary>
    /// Area 0 is always red. With portals on, portal areas get a color by their portal's
    /// restriction; every other area gets a random color, so colors change each time the texture is
    /// rebuilt. Area indices are read as bytes from areaMap.
    /// </summary>
    private void GenerateAreaMapDebugTexture(bool portals)
    {
        debugTexture = new Texture2D(surfaceMapAsset.blockMap.sizeX, surfaceMapAsset.blockMap.sizeZ, TextureFormat.ARGB32, true, false);
        int textureSize = surfaceMapAsset.blockMap.sizeX * surfaceMapAsset.blockMap.sizeZ;
        Color32[] debugColors = new Color32[textureSize];
        
        BlockMap blockmap = Application.isPlaying ? surfaceMap.blockMap : surfaceMapAsset.blockMap;
        Color32[] predefinedColors = new Color32[blockmap.areas.Count];
        predefinedColors[0] = Color.red;

        for (int i = 1; i < predefinedColors.Length; ++i)
        {
            BlockMap.BlockMapArea area = blockmap.areas[i];
            if (portals && area.hasPortal)
            {
                if (area.portal.movementRestriction == BlockMap.EBlockFlag.None)
                {
                    predefinedColors[i] = Color.magenta;
                }
                else if (Utils.HasFlag(area.portal.movementRestriction, BlockMap.EBlockFlag.RestrictAll))
                {
                    predefinedColors[i] = new Color(0.71f, 0f, 0f);
                }
                else if (Utils.HasFlag(area.portal.movementRestriction, BlockMap.EBlockFlag.RestrictInfantry))
                {
                    predefinedColors[i] = Color.cyan;
                }
                else if (!Utils.HasFlag(area.portal.movementRestriction, BlockMap.EBlockFlag.RestrictHeavyVehicle))
                {
                    predefinedColors[i] = new Color(1f, 0.26f, 0.26f);
                }
                else
                {
                    predefinedColors[i] = new Color(1f, 0.40f, 0f);
                }
            }
            else
            {
                predefinedColors[i] = new Color(UnityEngine.Random.Range(0.0f, 1.0f), UnityEngine.Random.Range(0.0f, 1.0f), UnityEngine.Random.Range(0.0f, 1.0f));
            }
        }

        for (int i = 0; i < textureSize; ++i)
        {
            byte areaIndex = blockmap.areaMap[i];
            debugColors[i] = predefinedColors[areaIndex];
        }
        
        debugTexture.SetPixels32(debugColors);
        debugTexture.filterMode = FilterMode.Point;
        debugTexture.Apply();
    }

    /// <summary>
    /// Only works in play mode. Pass 1 tests each stored portal center; pass 2 destroys every prop
    /// that owns a portal, which changes the running level, and retests the portals created by
    /// that. Failures are marked as debug blocks, shown through the block map texture and then
    /// cleared from the block map.
    /// </summary>
    private void GeneratePortalValidationDebugTexture()
    {        
        Debug.Log(">>>>> Validating Portals <<<<<");

        if (!Application.isPlaying)
        {
            Debug.LogWarning("Portal validation is only available in Play mode");
            return;
        }

        Debug.Log("Testing with infantry size " + infantryTestSize + " and vehicle size " + vehicleTestSize);

        bool portalErrorsFound = false;

        if (surfaceMap.blockMap.areas == null)
        {
            Debug.Log("Level Contains NO Portals");          
        }
        else
        {            
            //PASS 1: Check the original blockmap portals (stored in areas) that represent the center of the prop bbox
            for (int i = 0, count = surfaceMap.blockMap.areas.Count; i < count; ++i)
            {
                if (surfaceMap.blockMap.areas[i] != null && surfaceMap.blockMap.areas[i].portal != null)
                {
                    // restricted keeps the RestrictAll bits the portal itself does not impose. The
                    // infantry test drops the vehicle bits from it and the vehicle test drops the
                    // infantry bit; a test is skipped when its mask ends up empty.
                    BlockMap.EBlockFlag restricted = BlockMap.EBlockFlag.RestrictAll & ~surfaceMap.blockMap.areas[i].portal.movementRestriction;

                    BlockMap.EBlockFlag restrictedForInfantry = restricted & ~(BlockMap.EBlockFlag.RestrictLightVehicle | BlockMap.EBlockFlag.RestrictHeavyVehicle);
                    BlockMap.EBlockFlag restrictedForVehicle = restricted & ~BlockMap.EBlockFlag.RestrictInfantry;

                    if(restrictedForInfantry != BlockMap.EBlockFlag.None && !surfaceMap.blockMap.IsBLockFree(surfaceMap.blockMap.areas[i].center, infantryTestSize, restrictedForInfantry))
                    {
                        Debug.LogError("Portal " + surfaceMap.blockMap.areas[i].portal.name + " Is Blocked for Infantry!");
                        surfaceMap.blockMap.MarkDebugBlock(surfaceMap.blockMap.areas[i].center, infantryTestSize);
                        portalErrorsFound = true;
                    }

                    if (restrictedForVehicle != BlockMap.EBlockFlag.None && !surfaceMap.blockMap.IsBLockFree(surfaceMap.blockMap.areas[i].center, vehicleTestSize, restrictedForVehicle))
                    {
                        Debug.LogError("Portal " + surfaceMap.blockMap.areas[i].portal.name + " Is Blocked for Vehicles!");
                        surfaceMap.blockMap.MarkDebugBlock(surfaceMap.blockMap.areas[i].center, vehicleTestSize);
                        portalErrorsFound = true;
                    }
                }
            }

            //PASS 2: Create portals at runtime and test them for validity (props becoming destroyed might change the validity of portals)
            List<ServerPortal> serverPortals = new List<ServerPortal>();
            for (int i = 0, count = surfaceMap.propMap.props.Count; i < count; ++i)
            {
                if (surfaceMap.propMap.props[i].portal)
                {
                    // The serverPortal read right after destruction is collected, and only areas
                    // whose portal is in this list are checked in pass 2.
                    surfaceMap.propMap.props[i].ExecuteInteraction(PropInteraction.Destroy, Vector3.zero);
                    serverPortals.Add(surfaceMap.propMap.props[i].serverPortal);
                }
            }

            for (int i = 0, count = surfaceMap.blockMap.areas.Count; i < count; ++i)
            {
                if(surfaceMap.blockMap.areas[i] != null && serverPortals.Contains(surfaceMap.blockMap.areas[i].portal))
                {
                    BlockMap.EBlockFlag restricted = BlockMap.EBlockFlag.RestrictAll & ~surfaceMap.blockMap.areas[i].portal.movementRestriction;

                    BlockMap.EBlockFlag restrictedForInfantry = restricted & ~(BlockMap.EBlockFlag.RestrictLightVehicle | BlockMap.EBlockFlag.RestrictHeavyVehicle);
                    BlockMap.EBlockFlag restrictedForVehicle = restricted & ~BlockMap.EBlockFlag.RestrictInfantry;

                    if (restrictedForInfantry != BlockMap.EBlockFlag.None && !surfaceMap.blockMap.IsBLockFree(surfaceMap.blockMap.areas[i].center, infantryTestSize, restrictedForInfantry))
                    {
                        Debug.LogError("Portal " + surfaceMap.blockMap.areas[i].portal.name + " Is Blocked for Infantry!");
                        surfaceMap.blockMap.MarkDebugBlock(surfaceMap.blockMap.areas[i].center, infantryTestSize);
                        portalErrorsFound = true;
                    }

                    if (restrictedForVehicle != BlockMap.EBlockFlag.None && !surfaceMap.blockMap.IsBLockFree(surfaceMap.blockMap.areas[i].center, vehicleTestSize, restrictedForVehicle))
                    {
                        Debug.LogError("Portal " + surfaceMap.blockMap.areas[i].portal.name + " Is Blocked for Vehicles!");
                        surfaceMap.blockMap.MarkDebugBlock(surfaceMap.blockMap.areas[i].center, vehicleTestSize);
                        portalErrorsFound = true;
                    }
                }
            }
        }

        if (portalErrorsFound)
        {
            Debug.LogError("PORTAL ERRORS DETECTED");
            Debug.LogError("I AM DEEPLY DISAPPOINTED BY YOUR PERFORMANCE, " + Environment.UserName);
            Debug.LogError("TRY HARDER NEXT TIME");
            Debug.LogError(">>>>> Portal Validation Completed With Errors <<<<<");
        }
        else
        {
            Debug.Log("NO ERRORS FOUND");
            Debug.Log("WELL DONE, " + Environment.UserName);
            Debug.Log("HAVE A NICE DAY");
            Debug.Log(">>>>> Portal Validation Completed Successfully <<<<<");
        }

        // show the debug blocks
        GenerateBlockMapDebugTexture();
        // recover the original blockmap
        surfaceMap.blockMap.ClearDebugBlocks();
    }

    /// <summary>
    /// Marks a Dynamic footprint of each unit's size into the block map so the next block texture
    /// shows where units stand.
    /// </summary>
    void AddUnitBlockDebugs() {
        Unit[] units = Object.FindObjectsOfType<Unit>();

        BlockMap blockmap = Application.isPlaying ? surfaceMap.blockMap : surfaceMapAsset.blockMap;
        for (int i = 0; i < units.Length; ++i)
        {
            blockmap.MarkBlockmap(units[i].transform.position, units[i].prototype.unitSize, BlockMap.EBlockFlag.Dynamic);
        }
    }

    /// <summary>
    /// Removes the Dynamic marks again after the BlockWithUnits texture has been captured.
    /// </summary>
    void ClearUnitBlockDebugs() {
        Unit[] units = Object.FindObjectsOfType<Unit>();

        BlockMap blockmap = Application.isPlaying ? surfaceMap.blockMap : surfaceMapAsset.blockMap;
        for (int i = 0; i < units.Length; ++i)
        {
            blockmap.UnmarkBlockmap(units[i].transform.position, 8f, BlockMap.EBlockFlag.Dynamic);
        }
    }

    /// <summary>
    /// Reuses the cached texture when the mode is unchanged, except BlockWithUnits and
    /// ValidatePortals, which depend on live state. The overlay meshes are rebuilt on first use and
    /// whenever switching into or out of VisMap. Overlay children are shown for any mode other than
    /// None.
    /// </summary>
    private void ShowTerrainDebug(TerrainDebugMode mode)
    {
        if (mode != TerrainDebugMode.None)
        {
            if (lastCalculatedDebugMode != mode || // only use cached texture when it's calculated for the same type
                mode == TerrainDebugMode.BlockWithUnits || // do not use cached texture when debugging unit blocks
                mode == TerrainDebugMode.ValidatePortals) // do not use cached texture when validating portals
            {
                // The material is copied once so assigning mainTexture does not change the shared
                // debugMaterial asset.
                if (debugMaterialClone == null)
                {
                    debugMaterialClone = new Material(debugMaterial);
                }
                bool previousModeWasVis = lastCalculatedDebugMode == TerrainDebugMode.VisMap;
                bool currentModeIsVis = mode == TerrainDebugMode.VisMap;

                if (lastCalculatedDebugMode == TerrainDebugMode.None || previousModeWasVis != currentModeIsVis)
                {
                    GenerateSurfaceMapDebugMesh(false);                    
                }                

                if (mode == TerrainDebugMode.BlockWithUnits)
                    AddUnitBlockDebugs();

                if (mode == TerrainDebugMode.Surface)
                    GenerateSurfaceMapDebugTexture();
                else if (mode == TerrainDebugMode.PropGrid)
                    GeneratePropGridDebugTexture();
                else if(mode == TerrainDebugMode.VisMap)
                    GenerateVisHeightMapDebugTexture();
                else if (mode == TerrainDebugMode.AreaMap)
                    GenerateAreaMapDebugTexture(false);
                else if(mode == TerrainDebugMode.PortalAreaMap)
                    GenerateAreaMapDebugTexture(true);
                else if(mode == TerrainDebugMode.ValidatePortals)
                    GeneratePortalValidationDebugTexture();
                else
                    GenerateBlockMapDebugTexture();

                if (mode == TerrainDebugMode.BlockWithUnits)
                    ClearUnitBlockDebugs();

                debugMaterialClone.mainTexture = debugTexture;                
                lastCalculatedDebugMode = mode;
            }
        }

        // In PropGrid mode the prop map is asked to refresh every cell, whichever map is active.
        if (mode == TerrainDebugMode.PropGrid)
        {
            if (Application.isPlaying)
            {
                if (surfaceMap)                
                    surfaceMap.propMap.RequestUpdateAll();
            }
            else
            {
                if (surfaceMapAsset)
                    surfaceMapAsset.propMap.RequestUpdateAll();
            }

        }

        // do this in all modes because GenerateSurfaceMapDebugMesh() primarily clears debuggers
        int childCount = transform.childCount;
        // Walks the children from last to first and only toggles those carrying a TerrainDebugger.
        for (int i = childCount - 1; i >= 0; i--)
        {
            if (transform.GetChild(i).gameObject.GetComponent<TerrainDebugger>())
            {
                transform.GetChild(i).gameObject.SetActive(mode != TerrainDebugMode.None);
            }
        }
    }

    /// <summary>
    /// Iterates backwards because DestroyImmediate removes a child at once, which would shift the
    /// indices of the children after it.
    /// </summary>
    private void ClearTerrainDebuggers()
    {
        int childCount = transform.childCount;

        for (int i = childCount - 1; i >= 0; i--)
        {
            if (transform.GetChild(i).gameObject.GetComponent<TerrainDebugger>())
            {
                DestroyImmediate(transform.GetChild(i).gameObject);
            }
        }
    }

    /// <summary>
    /// Creates one 128 by 128 overlay mesh per map tile, lifted 0.1 units above the ground or 0.5
    /// in visibility mode. Each tile maps its share of the debug texture: with 8 tiles, tile (2, 3)
    /// covers u 0.25 to 0.375 and v 0.375 to 0.5. DontSave keeps these objects out of saved scenes.
    /// </summary>
    public void GenerateSurfaceMapDebugMesh(bool visHeight)
    {
        ClearTerrainDebuggers();

        int tileCount = mapWidth / 128;

        for (int y = 0; y < tileCount; ++y)
        {
            for (int x = 0; x < tileCount; ++x)
            {
                int originX = x * 128;
                int originY = y * 128;
                GameObject debugGameObject = new GameObject();
                debugGameObject.AddComponent<TerrainDebugger>();
                debugGameObject.transform.parent = transform;
                debugGameObject.hideFlags = HideFlags.DontSave | HideFlags.HideInHierarchy | HideFlags.HideInInspector;
                MeshFilter debugFilter = debugGameObject.AddComponent<MeshFilter>();
                MeshRenderer debugRenderer = debugGameObject.AddComponent<MeshRenderer>();
                Vector2 uv = new Vector2((float) x / tileCount, (float) y/tileCount);
                float texelSize = 1.0f / tileCount;
                Rect uvRect = new Rect(uv.x, uv.y, texelSize, texelSize);
                Mesh debugMesh = CreateHeightMesh(originX, originY, 128, 128, visHeight ? 0.5f : 0.1f, uvRect, visHeight);
                debugFilter.mesh = debugMesh;
                debugRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                debugRenderer.sharedMaterial = debugMaterialClone;
            }
        }
    }

    /// <summary>
    /// Hides Unity's heightmap rendering and instead draws the map with one shared flat 128 by 128
    /// grid mesh, placed once per tile, whose submeshes each use one pass material built from four
    /// splat layers and one control texture.
    /// </summary>
    private void ReplaceTerrainWithMeshes()
    {
        Shader.SetGlobalTexture("_TerrainHeightMap", terrainHeightMapAsset);
        terrain.drawHeightmap = false;

        int passCount = alphamapTextureAssets.Count;
        Material[] materials = new Material[passCount];

        for (int p = 0; p < passCount; ++p)
        {
            Material m = new Material(p == 0 ? terrainBasePassShader : terrainAddPassShader);
            m.EnableKeyword("_TERRAIN_COMPUTED_PARAMATERS");
            for (int i = 0; i < 4; ++i)
            {
                // Stops early when fewer than four layers remain; six layers give pass 0 layers 0
                // to 3 and pass 1 layers 4 and 5.
                if (p * 4 + i >= splatPrototypeProxies.Count)
                    break;

                SplatPrototypeProxy sp = splatPrototypeProxies[p * 4 + i];

                // Converts the world tile size into repeats across the whole map, and the world
                // offset into a fraction of one repeat.
                Vector2 tileScale = new Vector2(mapWidth / sp.tileSize.x, mapWidth / sp.tileSize.y);
                Vector2 tileOffset = new Vector2(sp.tileOffset.x / sp.tileSize.x, sp.tileOffset.y / sp.tileSize.y);

                m.SetTexture("_Splat" + i, sp.texture);
                m.SetTextureScale("_Splat" + i, tileScale);
                m.SetTextureOffset("_Splat" + i, tileOffset);
                if (sp.normalMap)
                {
                    // The normal-map keyword turns on for the whole pass material as soon as any
                    // of its layers has a normal map.
                    m.EnableKeyword("_TERRAIN_NORMAL_MAP");
                    m.SetTexture("_Normal" + i, sp.normalMap);
                }
                m.SetColor("_Specular" + i, (Color) sp.specular);
                m.SetFloat("_Smoothness" + i, sp.smoothness);
            }
            m.SetTexture("_Control", alphamapTextureAssets[p]);
            materials[p] = m;
        }

        int tileCount = mapWidth / 128;
        var mesh = new Mesh();

        // 129 vertices per side give 128 quads per side, two triangles each.
        int vertexCount = 129 * 129;
        int indexCount = 128 * 128 * 6;
        Vector3[] vertices = new Vector3[vertexCount];
        int[] indices = new int[indexCount];

        int index = 0;
        for (int y = 0; y <= 128; ++y)
        {
            for (int x = 0; x <= 128; ++x)
            {
                vertices[index] = new Vector3(x, 0, y);
                index++;
            }
        }

        int ii = 0;
        int gridWidthPlusOne = 128 + 1;
        for (int i = 0; i < 128; ++i)
        {
            for (int j = 0; j < 128; ++j)
            {
                // Row i, column j: each quad becomes the triangles (index, index + 129, index +
                // 130) and (index, index + 130, index + 1).
                index = i * gridWidthPlusOne + j;
                indices[ii] = index;
                indices[ii + 1] = index + gridWidthPlusOne;
                indices[ii + 2] = index + gridWidthPlusOne + 1;
                indices[ii + 3] = index;
                indices[ii + 4] = index + gridWidthPlusOne + 1;
                indices[ii + 5] = index + 1;
                ii += 6;
            }
        }

        mesh.vertices = vertices;
        // Each pass material gets its own submesh with the same triangles so every pass draws the
        // whole tile; with no control textures a single triangle list is used.
        if (passCount > 0)
        {
            mesh.subMeshCount = passCount;
            for (int p = 0; p < passCount; ++p)
                mesh.SetTriangles(indices, p);
        }
        else
        {
            mesh.triangles = indices;
        }
        // false keeps the mesh readable after upload.
        mesh.UploadMeshData(false);
        mesh.name = "Terrain mesh (flat)";
        // Bounds are set by hand to a 128 by 64 by 128 box, since bounds computed from these flat
        // vertices would have no height.
        mesh.bounds = new Bounds(new Vector3(64f, 0f, 64f), new Vector3(128f, 64f, 128f));

        for (int y = 0; y < tileCount; ++y)
        {
            for (int x = 0; x < tileCount; ++x)
            {
                int originX = x * 128;
                int originY = y * 128;
                GameObject terrainTile = new GameObject("Terrain tile " + x + " " + y);
                // Shifts each tile by half the map width so the tile grid is centered on the world
                // origin.
                terrainTile.transform.position = new Vector3(originX - mapWidth / 2, 0, originY - mapWidth / 2);
                MeshFilter filter = terrainTile.AddComponent<MeshFilter>();
                MeshRenderer renderer = terrainTile.AddComponent<MeshRenderer>();
                filter.sharedMesh = mesh;
                renderer.sharedMaterials = materials;
            }
        }
    }

    /// <summary>
    /// Builds a height-following grid mesh for the area starting at grid cell (originX, originY),
    /// with vertices from the terrain or visibility heights, sampled normals, UVs spread over
    /// uvRect and computed tangents. Heights are read by heightmap index, so originX + sizeX must
    /// stay within the heightmap width: a 1025-sample map holds tile 7 at 896 to 1024.
    /// </summary>
    internal Mesh CreateHeightMesh(int originX, int originY, int sizeX, int sizeY, float bias, Rect uvRect, bool visHeight = false, int submeshes = 0)
    {
        Mesh mesh = new Mesh();
        int vertexCount = (sizeX + 1) * (sizeY + 1);
        int indexCount = sizeX * sizeY * 6;
        Vector3[] vertices = new Vector3[vertexCount];
        Vector3[] normals = new Vector3[vertexCount];
        Vector2[] uv = new Vector2[vertexCount];
        int[] indices = new int[indexCount];

        int index = 0;
        float uvdx = uvRect.width/sizeX;
        float uvdy = uvRect.height/sizeY;
        
        if (!visHeight)
        {
            GenerateHeightMeshVertices(originX, originY, sizeX, sizeY, bias, vertices);
        }
        else
        {
            GenerateVisHeightMeshVertices(originX, originY, sizeX, sizeY, bias, vertices);
        }

        for (int y = 0; y <= sizeX; ++y)
        {
            for (int x = 0; x <= sizeY; ++x)
            {
                // Passes the rounded x and z of the already shifted vertex to
                // SampleVertexNormalByGridIndex, which offsets them by the terrain position before
                // sampling.
                normals[index] = SampleVertexNormalByGridIndex(Mathf.RoundToInt(vertices[index].x), Mathf.RoundToInt(vertices[index].z));
                uv[index] = new Vector2(uvRect.x + uvdx * x, uvRect.y + uvdy * y);
                index++;
            }
        }

        int ii = 0;
        int strideX = sizeX + 1;

        for (int i = 0; i < sizeX; ++i)
        {
            for (int j = 0; j < sizeY; ++j)
            {
                index = i * strideX + j;
                indices[ii] = index;
                indices[ii + 1] = index + strideX;
                indices[ii + 2] = index + strideX + 1;
                indices[ii + 3] = index;
                indices[ii + 4] = index + strideX + 1;
                indices[ii + 5] = index + 1;
                ii += 6;
            }
        }

        mesh.vertices = vertices;
        mesh.uv = uv;
        // Optional submeshes all share the same index list.
        if (submeshes > 0)
        {
            mesh.subMeshCount = submeshes;
            for (int p = 0; p < submeshes; ++p)
                mesh.SetTriangles(indices, p);
        }
        else
        {
            mesh.triangles = indices;
        }

        mesh.normals = normals;

        Utils.CalculateMeshTangents(mesh);

        mesh.UploadMeshData(false);
        return mesh;
    }

    /// <summary>
    /// Writes vertices row by row; x and z are shifted by half the map width, so on a 1024-unit map
    /// grid column 0 sits at world x -512. y is the stored height plus bias.
    /// </summary>
    private void GenerateHeightMeshVertices(int originX, int originY, int sizeX, int sizeY, float bias, Vector3[] vertices)
    {
        int index = 0;
        float[] heightmap = Application.isPlaying ? surfaceMap.terrainHeightMap : surfaceMapAsset.terrainHeightMap;

        for (int y = 0; y <= sizeY; ++y)
        {
            for (int x = 0; x <= sizeX; ++x)
            {
                vertices[index] = new Vector3(x + originX - mapWidth / 2, heightmap[x + originX + (y + originY) * heightMapWidth] + bias, y + originY - mapWidth / 2);
                index++;
            }
        }
    }

    /// <summary>
    /// Visibility height 100 falls back to the terrain height plus bias; other values are raised by
    /// bias and capped at 30. Positions outside the visibility map get height 0.
    /// </summary>
    private void GenerateVisHeightMeshVertices(int originX, int originY, int sizeX, int sizeY, float bias, Vector3[] vertices)
    {
        int index = 0;
        float[] heightmap = Application.isPlaying ? surfaceMap.terrainHeightMap : surfaceMapAsset.terrainHeightMap;
        float[] visheightmap = Application.isPlaying ? surfaceMap.visHeightMap : surfaceMapAsset.visHeightMap;

        for (int y = 0; y <= sizeY; ++y)
        {
            for (int x = 0; x <= sizeX; ++x)
            {
                int visIndex = Mathf.RoundToInt(x + originX - 0.5f) + Mathf.RoundToInt(y + originY - 0.5f) * MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.visMapWidth;
                int heightIndex = x + originX + (y + originY) * heightMapWidth;
                float visHeight = 0;
                if (visIndex >= 0 && visIndex < MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.visMapSize)
                {
                    visHeight = visheightmap[visIndex] == 100f ? heightmap[heightIndex] + bias : Mathf.Min(visheightmap[visIndex] + bias, 30f);
                }
                vertices[index] = new Vector3(x + originX - mapWidth / 2, visHeight, y + originY - mapWidth / 2);
                index++;
            }
        }
    }

    #endregion

    #region Coordinate conversion and lookups

    /// <summary>
    /// World to surface cell by scale and bias. With scale 2 and bias 1024, x 10.3 gives cell 1044.
    /// The cast truncates toward zero, so values between -1 and 0 also end up in cell 0; the bool
    /// reports whether the cell lies inside the grid.
    /// </summary>
    internal bool WorldToSurface(Vector3 pos, out int x, out int y)
    {
        x = (int)(pos.x * surfaceMapScale + surfaceMapBias);
        y = (int)(pos.z * surfaceMapScale + surfaceMapBias);
        return x >= 0 && y >= 0 && x < surfaceMapWidth && y < surfaceMapWidth;
    }

    /// <summary>
    /// Same conversion for the effect map, using its own scale and bias.
    /// </summary>
    internal bool WorldToEffectMap(Vector3 pos, out int x, out int y)
    {
        x = (int)(pos.x * effectMapScale + effectMapBias);
        y = (int)(pos.z * effectMapScale + effectMapBias);
        return x >= 0 && y >= 0 && x < effectMapWidth && y < effectMapWidth;
    }

    /// <summary>
    /// Inverse of WorldToSurface, giving the world position of a cell's low corner: with scale 2
    /// and bias 1024, cell (1024, 1024) returns (0, 0).
    /// </summary>
    internal Vec2 SurfaceToWorld(int x, int y)
    {
        return new Vec2((x - surfaceMapBias) / surfaceMapScale, (y - surfaceMapBias) / surfaceMapScale);
    }

    /// <summary>
    /// Same corner computed from a flat index: index 0 on a 1024-unit map gives (-512, -512).
    /// </summary>
    internal Vec2 SurfaceIndexToWorld(int idx)
    {
        return new Vec2((float)(idx % surfaceMapWidth) / (float)surfaceMapWidth - 0.5f,
                        (float)(idx / surfaceMapWidth) / (float)surfaceMapWidth - 0.5f) * mapWidth;
    }

    /// <summary>
    /// Converts a world distance to surface cells, truncated: 3.7 units at scale 2 gives 7.
    /// </summary>
    internal int ScaleToSurface(float d)
    {
        return (int)(d * surfaceMapScale);
    }

    /// <summary>
    /// Reads the stored asset map rather than the runtime map; naval levels always answer false,
    /// and x and y must already be inside the grid.
    /// </summary>
    internal bool IsHeavyDensity(int x, int y)
    {
        if (isNavalLevel)
        {
            return false;
        }

        SurfaceTypes.TerrainType tt = surfaceTypes[surfaceMapAsset.surfaceMap[y * surfaceMapWidth + x]].terrain;
        return tt == SurfaceTypes.TerrainType.DenseVegetation || tt == SurfaceTypes.TerrainType.DenseRuin;
    }

    internal bool IsLightDensity(int x, int y)
    {
        if (isNavalLevel)
        {
            return false;
        }

        SurfaceTypes.TerrainType tt = surfaceTypes[surfaceMapAsset.surfaceMap[y * surfaceMapWidth + x]].terrain;
        return TerrainTypeHelper.IsLightDensity(tt);
    }

    #endregion

    #region Client Script API

    /// <summary>
    /// Outside the grid nothing is walkable; inside, a cell is walkable when its surface type's
    /// movement flags share no bit with referenceFlags.
    /// </summary>
    internal bool IsSurfaceWalkable(Vector3 position, BlockMap.EBlockFlag referenceFlags)
    {
        if (!WorldToSurface(position, out int x, out int y))
        {
            return false;
        }

        if (surfaceTypes == null)
        {
            return true; // not complete scene, everything walkable
        }

        return (surfaceTypes[surfaceMap.surfaceMap[y * surfaceMapWidth + x]].movementFlags & referenceFlags) == 0;
    }

    /// <summary>
    /// Positions outside the grid get the shared field surface type; runtime chooses between the
    /// live and the stored map.
    /// </summary>
    internal SurfaceTypes.SurfaceType GetSurfaceInfo(Vector3 position, bool runtime = true)
    {
        if (!WorldToSurface(position, out int x, out int y))
        {
            return SurfaceTypes.instance.field;
        }

        return runtime
            ? SurfaceTypes.instance.surfaceTypes[surfaceMap.surfaceMap[y * surfaceMapWidth + x]]
            : SurfaceTypes.instance.surfaceTypes[surfaceMapAsset.surfaceMap[y * surfaceMapWidth + x]];
    }

    internal bool IsWater(Vector3 pos, bool runtime = true)
    {
        var type = GetSurfaceInfo(pos, runtime);
        return TerrainTypeHelper.IsWater(type.terrain);
    }

    internal bool IsDeepWater(Vector3 pos, bool runtime = true)
    {
        var type = GetSurfaceInfo(pos, runtime);
        return TerrainTypeHelper.IsDeepWater(type.terrain);
    }

    internal bool IsOcean(Vector3 pos, bool runtime = true)
    {
        var type = GetSurfaceInfo(pos, runtime);
        return TerrainTypeHelper.IsOcean(type.terrain);
    }

    /// <summary>
    /// Positions off the effect map get pure red, the Default channel.
    /// </summary>
    internal Color32 GetSurfaceEffectMix(Vector3 position)
    {
        int x, y;
        if (!WorldToEffectMap(position, out x, out y))
        {
            return new Color(1, 0, 0, 0);
        }
        return GetSurfaceEffectMix(x, y);
    }

    /// <summary>
    /// Reads four consecutive bytes per texel as RGBA at offset (y · width + x) · 4. Without a
    /// baked effect map it logs an error and returns the Default red.
    /// </summary>
    internal Color32 GetSurfaceEffectMix(int x, int y)
    {
        if (effectMapAsset != null && effectMapAsset.effectMap != null)
        {
            byte r = effectMapAsset.effectMap[(y * effectMapWidth + x) * 4];
            byte g = effectMapAsset.effectMap[(y * effectMapWidth + x) * 4 + 1];
            byte b = effectMapAsset.effectMap[(y * effectMapWidth + x) * 4 + 2];
            byte a = effectMapAsset.effectMap[(y * effectMapWidth + x) * 4 + 3];

            return new Color32(r, g, b, a);
        }
        else
        {
            Debug.LogError("No effectmap generated for this scene, please regenerate terrain!");
            return new Color(1, 0, 0, 0);
        }
    }

    /// <summary>
    /// Looks up a table indexed by terrain type and locomotion type; positions off the map keep
    /// full speed.
    /// </summary>
    internal float GetSpeedMultiplier(Vector3 position, LocomotionType locomotion)
    {
        if (!WorldToSurface(position, out int x, out int y))
        {
            return 1.0f;
        }
        SurfaceTypes.TerrainType terrainType = surfaceTypes[surfaceMap.surfaceMap[y * surfaceMapWidth + x]].terrain;
        return GameParams.UnitParams.speedMultipliersArray[(int)terrainType][(int)locomotion];
    }

    /// <summary>
    /// Camouflage looks the range up as if the unit stood in light vegetation, whatever the real
    /// surface; positions off the map return -1.
    /// </summary>
    internal float GetDetectionRange(Vector3 position, DetectionType detection, bool hasCamouflage)
    {
        if (!WorldToSurface(position, out int x, out int y))
        {
            return -1.0f;
        }

        var terrainType = surfaceTypes[surfaceMap.surfaceMap[y * surfaceMapWidth + x]].terrain;
        if (hasCamouflage)
        {
            terrainType = SurfaceTypes.TerrainType.LightVegetation;
        }

        return GameParams.UnitParams.detectionRangesArray[(int)terrainType][(int)detection];
    }

    /// <summary>
    /// Adds the resistance bonus for the same terrain type on top of the base reduction; off the
    /// map the reduction is 0.
    /// </summary>
    internal int GetSurfaceDamageReduction(Vector3 position, bool hasResistanceSkill)
    {
        if (!WorldToSurface(position, out int x, out int y))
        {
            return 0;
        }
        var terrainType = surfaceTypes[surfaceMap.surfaceMap[y * surfaceMapWidth + x]].terrain;
        var result = GameParams.UnitParams.surfaceDamageReductionsArray[(int)terrainType];
        if (hasResistanceSkill)
        {
            result += GameParams.UnitParams.resistanceSurfaceDamageReductionsArray[(int)terrainType];
        }
        return result;
    }

    /// <summary>
    /// Positions off the map count as Field.
    /// </summary>
    internal SurfaceTypes.TerrainType GetTerrainType(Vector3 position)
    {
        if (!WorldToSurface(position, out int x, out int y))
        {
            return SurfaceTypes.TerrainType.Field;
        }
        SurfaceTypes.TerrainType terrainType = surfaceTypes[surfaceMap.surfaceMap[y * surfaceMapWidth + x]].terrain;
        return terrainType;
    }

    #endregion

    #region Surface Manipulation

    /// <summary>
    /// Spawns a crack decal scaled by 0.18 per unit of radius, so radius 10 gives a uniform scale
    /// of 1.8; does nothing when the level has no ice.
    /// </summary>
    internal void AddIceCrack(Vector3 position, float radius)
    {
        if (!enableIce) return;
        GameObject go = Instantiate(iceCrackAplhaDecalPrefab);
        go.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform;
        go.transform.position = position;
        IceCrackAlphaDecal iceCrack = go.GetComponent<IceCrackAlphaDecal>();
        float scale = radius * 0.18f;
        iceCrack.Init(scale * Vector3.one, false);
    }

    /// <summary>
    /// Keeps announcing the height map until ClientUpdate has built its texture and set
    /// heightMapInitialized.
    /// </summary>
    internal void ServerUpdate()
    {
        if (!heightMapInitialized)
        {
            MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnHeightMapUpdatedEvent());
        }
    }

    /// <summary>
    /// Per-frame client work: prop map updates, lazy ghost block map, fallen and burning tree
    /// animation, ice crack rendering and the deferred height texture rebuild.
    /// </summary>
    internal void ClientUpdate()
    {
        if (Application.isPlaying)
        {
            if (surfaceMap)
            {
                surfaceMap.propMap.ClientUpdate(debugMode == TerrainDebugMode.PropGrid);
            }

            if (blockMapForGhost == null && surfaceTypes != null)
            {
                blockMapForGhost = CreateBlockmap(true);
            }
        }

        // Iterates backwards so RemoveAt does not skip the entry after a removed one.
        for (int i = fallenTrees.Count - 1; i >= 0; i--)
        {
            if (fallenTrees[i].Update())
            {
                fallenTrees.RemoveAt(i);
            }
        }

        for (int i = burningTrees.Count - 1; i >= 0; i--)
        {
            if (burningTrees[i].Update())
            {
                // A finished fire moves the tree to burntTrees so CanTrample-based code and
                // SetupAsFallenTree can see it has burnt.
                burntTrees.Add(burningTrees[i].tree);
                burningTrees.RemoveAt(i);
            }
        }

        if (enableIce)
        {
            profileRenderIceCracks.Begin();
            RenderIceCracks();
            profileRenderIceCracks.End();
        }

        // The height texture is rebuilt at most once per frame, however many height changes were
        // flagged.
        if (heightMapUpdated)
        {
            UpdateRuntimeHeightMapTexture(surfaceMap.terrainHeightMap, ref heightMapRuntime, "_HeightMap");
            heightMapUpdated = false;
            heightMapInitialized = true;
        }

        // Reset once per frame so grass frustum updates can run again next frame.
        Grass.frustumsUpdatedThisFrame = false;
    }

    /// <summary>
    /// Renders the IceCrack layer into the crack map without clearing, adding crack decals to what
    /// is already there.
    /// </summary>
    private void RenderIceCracks()
    {
        if (!Application.isPlaying) return;
        iceCrackAlphaCamera.Render();
    }

    /// <summary>
    /// Forwards the prop to whichever prop map is active; nothing happens if that map is missing.
    /// </summary>
    internal void RequestPropUpdate(PropObject prop)
    {
       if (Application.isPlaying) {
            if (surfaceMap) {
                surfaceMap.propMap.RequestUpdate(prop);
            }
        } else {
            if (surfaceMapAsset) {
                surfaceMapAsset.propMap.RequestUpdate(prop);
            }
        }
    }

    /// <summary>
    /// Uses the runtime map when it exists and the stored asset otherwise.
    /// </summary>
    public float SampleHeight(Vec2 pos)
    {
        return SampleHeight(pos, surfaceMap ? surfaceMap.terrainHeightMap : surfaceMapAsset.terrainHeightMap);
    }

    /// <summary>
    /// Perlin noise at the position scaled by the surface's noise tiling, multiplied by its noise
    /// strength.
    /// </summary>
    public float SampleHeightNoise(Vec2 pos)
    {
        SurfaceTypes.SurfaceType surface = GetSurfaceInfo((Vector3)pos, true);
        Vec2 noisePos = pos * surface.noiseTiling;
        float noise = Mathf.PerlinNoise(noisePos.x, noisePos.z) * surface.noiseStrength;
        return noise;
    }

    public float SampleWaterHeight(Vec2 pos)
    {
        return SampleHeight(pos, surfaceMap ? surfaceMap.waterHeightMap : surfaceMapAsset.waterHeightMap);
    }

    /// <summary>
    /// Bilinear interpolation of the four surrounding samples. With heightMapScale 1 and width
    /// 1025, world x 0.25 maps to 512.25, so tx is 0.25 and the left sample weighs 0.75. The last
    /// row and column are excluded because the index + width + 1 neighbor would be out of range;
    /// outside that area the height is 0.
    /// </summary>
    private float SampleHeight(Vec2 pos, float[] heightMap)
    {
        float x = pos.x * heightMapScale + heightMapWidth / 2;
        float y = pos.z * heightMapScale + heightMapWidth / 2;
        if (x >= 0 && y >= 0 && x < heightMapWidth - 1 && y < heightMapWidth - 1)
        {
            int lowX = Mathf.FloorToInt(x);
            int lowY = Mathf.FloorToInt(y);
            float tx = x - lowX;
            float ty = y - lowY;

            int index = lowX + lowY * heightMapWidth;
            return heightMap[index] * (1.0f - tx) * (1.0f - ty) +
                   heightMap[index + 1] * tx * (1.0f - ty) +
                   heightMap[index + heightMapWidth] * (1.0f - tx) * ty +
                   heightMap[index + heightMapWidth + 1] * tx * ty;
        }
        return 0f;
    }

    /// <summary>
    /// Samples the center and four neighbors one unit away and averages the normals of the four
    /// triangles around the center; each cross product is ordered so flat ground gives (0, 1, 0).
    /// </summary>
    private Vector3 SampleVertexNormal(int x, int z)
    {
        var posC = new Vector3(x, 0, z);
        posC.y = SampleHeight(posC);

        var posL = posC - new Vector3(1, 0, 0);
        posL.y = SampleHeight(posL);

        var posD = posC - new Vector3(0, 0, 1);
        posD.y = SampleHeight(posD);

        var posR = posC + new Vector3(1, 0, 0);
        posR.y = SampleHeight(posR);

        var posU = posC + new Vector3(0, 0, 1);
        posU.y = SampleHeight(posU);

        var norm3 = Vector3.Cross(posD - posC, posL - posC).normalized;
        var norm4 = Vector3.Cross(posR - posC, posD - posC).normalized;
        var norm5 = Vector3.Cross(posU - posC, posR - posC).normalized;
        var norm2 = Vector3.Cross(posL - posC, posU - posC).normalized;
        return (norm2 + norm3 + norm4 + norm5).normalized;
    }

    /// <summary>
    /// Offsets grid coordinates by the active terrain's position before sampling.
    /// </summary>
    private Vector3 SampleVertexNormalByGridIndex(int x, int z)
    {
        var pos = Terrain.activeTerrain.GetPosition() + new Vector3(x, 0, z);
        return SampleVertexNormal((int)pos.x, (int)pos.z);
    }

    /// <summary>
    /// Bilinearly blends the normals of the four integer corners around p; on integer coordinates
    /// floor and ceiling match, so all four corners are the same point.
    /// </summary>
    internal Vector3 SampleNormal(Vec2 p)
    {
        int x0 = Mathf.FloorToInt(p.x);
        int z0 = Mathf.FloorToInt(p.z);
        var n0 = SampleVertexNormal(x0, z0);

        int x1 = Mathf.CeilToInt(p.x);
        int z1 = Mathf.FloorToInt(p.z);
        var n1 = SampleVertexNormal(x1, z1);

        int x2 = Mathf.FloorToInt(p.x);
        int z2 = Mathf.CeilToInt(p.z);
        var n2 = SampleVertexNormal(x2, z2);

        int x3 = Mathf.CeilToInt(p.x);
        int z3 = Mathf.CeilToInt(p.z);
        var n3 = SampleVertexNormal(x3, z3);

        return Vector3.Lerp(
            Vector3.Lerp(n0, n1, p.x - x0),
            Vector3.Lerp(n2, n3, p.x - x2),
            p.z - z0);
    }

    /// <summary>
    /// Ground height plus surface noise, then bias.
    /// </summary>
    internal static Vector3 AlignToGroundWithNoise(Vec2 pos, float bias = 0f)
    {
        float height = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleHeight(pos) + MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleHeightNoise(pos);
        return new Vector3(pos.x, height + bias, pos.z);
    }

    internal static Vector3 AlignToGround(Vec2 pos, float bias = 0f)
    {
        float height = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleHeight(pos);
        return new Vector3(pos.x, height + bias, pos.z);
    }

    internal static Vector3 AlignToWater(Vec2 pos, float bias = 0f)
    {
        float height = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleWaterHeight(pos);
        return new Vector3(pos.x, height + bias, pos.z);
    }

    /// <summary>
    /// Picks the higher of ground and water so the result never sits under the water surface.
    /// </summary>
    internal static Vector3 AlignToGroundOrWater(Vec2 pos, float bias = 0f)
    {
        float groundHeight = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleHeight(pos);
        float waterHeight = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleWaterHeight(pos);
        return new Vector3(pos.x, Mathf.Max(groundHeight, waterHeight) + bias, pos.z);
    }

    /// <summary>
    /// Ocean is tested before general water, so ocean terrain uses the wave height; each case adds
    /// its own extra bias to the shared one.
    /// </summary>
    internal static Vector3 AlignToSurface(Vec2 pos, SurfaceTypes.TerrainType tt, float bias = 0f, float groundBias = 0, float waterBias = 0, float oceanBias = 0f)
    {
        if (TerrainTypeHelper.IsOcean(tt))
        {
            return AlignToWaterWithWaves(pos, 1, bias + oceanBias);
        }
        else if (TerrainTypeHelper.IsWater(tt))
        {
            return AlignToWater(pos, bias + waterBias);
        }
        else
        {
            return AlignToGround(pos, bias + groundBias);
        }
    }

    /// <summary>
    /// Wave time advances 0.05 per game frame; levels without an ocean fall back to the flat water
    /// height.
    /// </summary>
    internal static Vector3 AlignToWaterWithWaves(Vec2 pos, float waveScale = 1, float bias = 0f)
    {
        if (MonoBehaviourSingletonEditMode<TerrainManager>.Instance.ocean)
        {
            float groundHeight = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleHeight(pos);
            float waterHeight = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.ocean.SampleHeight(pos, groundHeight, MonoBehaviourSingleton<GameLogic>.instance.frameCount * 0.05f, waveScale);
            return new Vector3(pos.x, waterHeight + bias, pos.z);
        }
        else
        {
            return AlignToWater(pos, bias);
        }
    }

    internal static float GetHeight(Vector3 pos)
    {
        return MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleHeight(pos);
    }

    internal static float GetHeightWithNoise(Vector3 pos)
    {
        return MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleHeight(pos) + MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleHeightNoise(pos);
    }

    internal static float GetWaterHeight(Vector3 pos)
    {
        return MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleWaterHeight(pos);
    }

    internal static float GetWaterHeightWithWaves(Vector3 pos, float waveScale = 1f)
    {
        if (MonoBehaviourSingletonEditMode<TerrainManager>.Instance.ocean)
        {
            float groundHeight = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleHeight(pos);
            return MonoBehaviourSingletonEditMode<TerrainManager>.Instance.ocean.SampleHeight(pos, groundHeight, MonoBehaviourSingleton<GameLogic>.instance.frameCount * 0.05f, waveScale);
        }
        return MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleWaterHeight(pos);
    }

    /// <summary>
    /// Highest of terrain and flat water height, without noise or waves.
    /// </summary>
    internal static float GetSurfaceHeight(Vector3 pos)
    {
        return Mathf.Max(GetHeight(pos), GetWaterHeight(pos));
    }

    internal static float GetSurfaceHeightWithNoise(Vector3 pos)
    {
        return Mathf.Max(GetHeightWithNoise(pos), GetWaterHeight(pos));
    }

    /// <summary>
    /// Returns the terrain type at pos and, through the out parameters, ground height and
    /// wave-aware water height.
    /// </summary>
    internal static SurfaceTypes.TerrainType GetSurfaceInfo(Vec2 pos, out float terrainHeight, out float waterheight)
    {
        var st = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(pos, true);
        terrainHeight = GetHeight(pos);
        waterheight = GetWaterHeightWithWaves(pos);
        return st.terrain;
    }

    /// <summary>
    /// Strict bounds, so on a 1024-unit map a position at exactly ±512 counts as off the map.
    /// </summary>
    internal bool IsPositionOnMap(Vector3 pos)
    {
        float halfMapSize = mapWidth * 0.5f;
        return -halfMapSize < pos.x && pos.x < halfMapSize && -halfMapSize < pos.z && pos.z < halfMapSize;
    }

    #endregion

    #region Trampling

    /// <summary>
    /// World to tree-grid cell: on a 1024-unit map, x -511 becomes (-511 + 512) / 2 = 0.5, floored
    /// to column 0. Trees outside the grid are not registered.
    /// </summary>
    internal void AddTrampleableTree(Tree tree)
    {
        int halfMapWidth = mapWidth / 2;
        int treeGridX = Mathf.FloorToInt((tree.transform.position.x + halfMapWidth) / treeGridResolution);
        int treeGridY = Mathf.FloorToInt((tree.transform.position.z + halfMapWidth) / treeGridResolution);
        if (treeGridX >= 0 && treeGridX < treeGridWidth && treeGridY >= 0 && treeGridY < treeGridWidth)
        {
            trees[treeGridY * treeGridWidth + treeGridX].objectTrees.Add(tree);
        }
    }

    /// <summary>
    /// Passes the trample to every enabled grass whose patch asset allows trampling.
    /// </summary>
    internal void TrampleGrasses(Vector3 pos, Vector3 forward, float radius, float maxTrampleValue, bool impact = false)
    {
        foreach (var grass in grasses)
        {
            if (grass.grassPatchAsset.isTrampleable)
            {
                grass.Trample(pos, forward, radius, maxTrampleValue, impact);
            }
        }
    }

    /// <summary>
    /// Does nothing when pos is more than radius above the ground. Detail trampling runs only at
    /// vegetation detail 2 or higher; trees are trampled unless affectTrees is false.
    /// </summary>
    internal void Trample(Vector3 pos, float radius, bool affectTrees = true, float impact = 1f, bool heavy = false)
    {
        profileTrample.Begin();
        if (pos.y > SampleHeight(pos) + radius)
        {
            // aircraft cannot level the ground
            profileTrample.End();
            return;
        }

		if (GraphicsSettings.vegetationBehaviourDetail >= 2)
		{
			profileTrampleDetails.Begin();
	        TrampleDetails(pos, radius);
			profileTrampleDetails.End();
		}

        if (affectTrees)
        {
            profileTrampleTrees.Begin();
            TrampleTrees(pos, radius, impact, heavy, false);
            profileTrampleTrees.End();
        }
        profileTrample.End();
    }

    /// <summary>
    /// Clears detail cells inside the trample disc and smooths the edge with a 3 by 3 box filter.
    /// Example: detailWidth 2048 on a 1024-unit map gives scale 2, so radius 4 becomes 6 detail
    /// cells and a 12 by 12 window, read with a one-cell border as 14 by 14.
    /// </summary>
    internal void TrampleDetails(Vector3 pos, float radius)
    {
        float scale = (float)terrainData.detailWidth / (float)mapWidth;
        radius *= 0.75f * scale;
        float detailX = pos.x * scale + terrainData.detailWidth / 2;
        float detailY = pos.z * scale + terrainData.detailHeight / 2;
        int halfSize = Mathf.CeilToInt(radius);
        int detailLeft = Mathf.FloorToInt(detailX) - halfSize;
        int detailTop = Mathf.FloorToInt(detailY) - halfSize;
        halfSize *= 2;

        // Positions whose bordered window would leave the detail map are skipped entirely.
        if (detailLeft - 1 < 0 || detailLeft + halfSize + 1 >= terrainData.detailWidth ||
            detailTop - 1 < 0 || detailTop + halfSize + 1 >= terrainData.detailHeight)
        {
            return;
        }

        Vec2 detailCenter = new Vec2();
        float sqrRadius = Utils.Sqr(radius);
        int[,] filtered = new int[halfSize,halfSize];
        bool trampled = false;

        for (int i = 0, count = terrainData.detailPrototypes.Length; i < count; ++i)
        {
            profileTrampleDetailsGetDetailLayer.Begin();
            // The extra border cell on each side gives the box filter neighbors at the window
            // edge.
            var data = terrainData.GetDetailLayer(detailLeft - 1, detailTop - 1, halfSize + 2, halfSize + 2, i);
            profileTrampleDetailsGetDetailLayer.End();

            for (int j = 0; j < halfSize; ++j)
            {
                for (int k = 0; k < halfSize; ++k)
                {
                    detailCenter.x = detailLeft + j - detailX;
                    detailCenter.z = detailTop + k - detailY;
                    float dist = detailCenter.sqrMagnitude;
                    if (dist < sqrRadius)
                    {
                        trampled |= data[k + 1, j + 1] != 0;
                        data[k + 1, j + 1] = 0;
                    }
                }
            }

            // Layers where no cell inside the disc held any detail are not filtered or written
            // back.
            if (!trampled) continue;

            profileTrampleDetailsFilterCalculation.Begin();
            for (int j = 0; j < halfSize; ++j)
            {
                for (int k = 0; k < halfSize; ++k)
                {
                    // Integer average of the nine neighbors: nine cells summing to 20 give 2.
                    int value = 0;
                    for (int r = -1; r <= 1; ++r)
                    {
                        for (int s = -1; s <= 1; ++s)
                        {
                            value += data[r + 1 + k, s + 1 + j];
                        }
                    }
                    value /= 9;
                    filtered[j, k] = value;
                }
            }
            profileTrampleDetailsFilterCalculation.End();

            for (int j = 0; j < halfSize; ++j)
            {
                for (int k = 0; k < halfSize; ++k)
                {
                    data[k + 1, j + 1] = filtered[j, k];
                }
            }

            profileTrampleDetailsSetDetailLayer.Begin();
            // Writes back the whole bordered block; border cells keep the values they were read
            // with.
            terrainData.SetDetailLayer(detailLeft - 1, detailTop - 1, i, data);
            profileTrampleDetailsSetDetailLayer.End();
        }
    }

    /// <summary>
    /// Turns terrain tree instances, registered tree objects and already fallen trees inside the
    /// radius into falling, bending, shaking or burning trees. The search covers 2 · ceil(radius /
    /// 2) cells per side: radius 5 scans 6 by 6 cells.
    /// </summary>
    internal void TrampleTrees(Vector3 pos, float radius, float impact, bool heavy, bool fire)
    {
        if (isNavalLevel)
        {
            return;
        }

        float sqrRadius = Utils.Sqr(radius);
        int halfMapWidth = mapWidth / 2;
        int halfSize = Mathf.CeilToInt(radius / treeGridResolution);
        int xOrigin = Mathf.FloorToInt((pos.x + halfMapWidth) / treeGridResolution) - halfSize;
        int yOrigin = Mathf.FloorToInt((pos.z + halfMapWidth) / treeGridResolution) - halfSize;
        halfSize *= 2;
        Vec2 testPoint = new Vec2();

        for (int i = 0; i < halfSize; ++i)
        {
            for (int j = 0; j < halfSize; ++j)
            {
                int index = (yOrigin + j) * treeGridWidth + xOrigin + i;
                // Only the flat index is range-checked.
                if (index < 0 || index >= trees.Length)
                {
                    continue;
                }

                for (int k = 0, count = trees[index].trees.Count; k < count; ++k)
                {
                    int treeIndex = trees[index].trees[k];
                    TreeInstance treeInstance = terrainData.GetTreeInstance(treeIndex);
                    int treeProtoTypeIndex = treeInstance.prototypeIndex;
                    GameObject treePrefab = terrainData.treePrototypes[treeProtoTypeIndex].prefab;
                    Tree treeScript = treePrefab.GetComponent<Tree>();
                    // Every tree prototype prefab must carry a Tree component; otherwise the
                    // trample throws.
                    if (treeScript == null)
                    {
                        throw new NullReferenceException("No tree script on tree prototype " + treePrefab.name);
                    }
                    if (!CanTrample(treeScript, heavy, fire))
                    {
                        continue;
                    }

                    // Converts the normalized instance position to world x and z.
                    testPoint.x = treeInstance.position.x * mapWidth - halfMapWidth;
                    testPoint.z = treeInstance.position.z * mapWidth - halfMapWidth;
                    float distance = (testPoint - (Vec2)pos).magnitude;
                    if (distance < radius)
                    {
                        if (impact > 0 && !WillImpactTrample(distance, radius))
                        {
                            continue;
                        }
                        // A non-zero height scale marks an instance not yet replaced; zeroing both
                        // scales hides it and keeps it from being processed again.
                        if (treeInstance.heightScale > 0)
                        {
                            Vector3 scale = new Vector3(treeInstance.widthScale, treeInstance.heightScale, treeInstance.widthScale);
                            treeInstance.heightScale = 0;
                            treeInstance.widthScale = 0;
                            terrainData.SetTreeInstance(treeIndex, treeInstance);
                            if (treeProtoTypeIndex >= 0 && treeProtoTypeIndex < terrainData.treePrototypes.Length && terrainData.treePrototypes[treeProtoTypeIndex].prefab)
                            {
                                Vector3 treePosition = (Vector3)testPoint;
                                // Instance heights are normalized, so they are scaled by the
                                // terrain height and offset by the terrain's y.
                                treePosition.y = treeInstance.position.y * terrainData.heightmapScale.y + terrain.transform.position.y;
                                Quaternion rotation = Quaternion.Euler(0, treeInstance.rotation * Mathf.Rad2Deg, 0);
                                Tree tree = InstantiateTree(treePrefab, treePosition, rotation, scale);
                                if (tree)
                                {
                                    if (fire)
                                    {
                                        // A tree that starts burning is registered in objectTrees
                                        // so a later trample can still knock it over.
                                        if (BurnTree(tree))
                                        {
                                            trees[index].objectTrees.Add(tree);
                                        }
                                    }
                                    else
                                    {
                                        FallCategory fall = GetFallCategory(testPoint, impact);
                                        FallenTree fallenTree = SetupAsFallenTree(tree, pos, fall);
                                        trees[index].fallenTrees.Add(fallenTree);
                                        if (fall == FallCategory.Bend)
                                        {
                                            trees[index].bentTrees.Add(fallenTree);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Iterates backwards because knocked trees are removed from the list.
                for (int k = trees[index].objectTrees.Count - 1; k >= 0; --k)
                {
                    Tree tree = trees[index].objectTrees[k];
                    if (!CanTrample(tree, heavy, fire))
                    {
                        continue;
                    }
                    testPoint = tree.transform.position;
                    float distance = (testPoint - (Vec2)pos).magnitude;
                    if (distance < radius)
                    {
                        if (impact > 0 && !WillImpactTrample(distance, radius))
                        {
                            continue;
                        }
                        if (fire)
                        {
                            BurnTree(tree);
                        }
                        else
                        {
                            trees[index].objectTrees.RemoveAt(k);
                            FallCategory fall = GetFallCategory(testPoint, impact);
                            FallenTree fallenTree = SetupAsFallenTree(tree, pos, fall);
                            trees[index].fallenTrees.Add(fallenTree);
                            if (fall == FallCategory.Bend)
                            {
                                trees[index].bentTrees.Add(fallenTree);
                            }
                        }
                    }
                }

                // Fire burns fallen trees in range too, so nothing lying on the ground escapes it.
                if (fire)
                {
                    for (int k = trees[index].fallenTrees.Count - 1; k >= 0; --k)
                    {
                        Tree tree = trees[index].fallenTrees[k].tree;
                        testPoint = tree.transform.position;
                        float distance = (testPoint - (Vec2)pos).magnitude;
                        if (distance < radius)
                        {
                            BurnTree(tree);
                        }
                    }
                }
                else
                {
                    // Without fire, bent trees that are not animating get a shake impact; if
                    // AddImpact accepts it, the tree is added back to fallenTrees so ClientUpdate
                    // animates it again. Destroyed entries compare equal to null and are removed.
                    for (int k = trees[index].bentTrees.Count - 1; k >= 0; --k)
                    {
                        FallenTree tree = trees[index].bentTrees[k];
                        if (tree == null)
                        {
                            // NOTE tree has just burnt, remove it from the list of trampleable trees
                            trees[index].bentTrees.RemoveAt(k);
                            continue;
                        }
                        if (tree.isActive)
                        {
                            continue;
                        }
                        testPoint = tree.tree.transform.position;
                        float sqrDistance = (testPoint - (Vec2)pos).sqrMagnitude;
                        if (sqrDistance < sqrRadius && tree.AddImpact(testPoint - (Vec2)pos, FallCategory.Shake))
                        {
                            fallenTrees.Add(tree);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Fire can always affect a tree. Otherwise a heavy trample needs the tree to fall for heavy
    /// vehicles and a light one needs it to fall for light vehicles; when fire is enabled, trees
    /// that fall for neither are refused.
    /// </summary>
    private bool CanTrample(Tree tree, bool heavy, bool fire)
    {
        if (MonoBehaviourSingleton<ClientFireManager>.instance.fireEnabled &&
            !fire &&
            tree.trampleProperties.interactionWithLightVehicle != Tree.TrampleProperties.Interaction.Fall &&
            tree.trampleProperties.interactionWithHeavyVehicle != Tree.TrampleProperties.Interaction.Fall)
        {
            // trees can only be burning or still standing
            return false;
        }
        if (!heavy && !fire &&
            tree.trampleProperties.interactionWithLightVehicle != Tree.TrampleProperties.Interaction.Fall)
        {
            // Do not destroy trees with infantry or light vehicles
            return false;
        }
        if (heavy && !fire &&
            tree.trampleProperties.interactionWithHeavyVehicle != Tree.TrampleProperties.Interaction.Fall)
        {
            // Do not destroy trees with heavy vehicles
            return false;
        }
        return true;
    }

    /// <summary>
    /// At or inside 30% of the radius the tree always falls. Beyond that the chance of being spared
    /// grows linearly: distance 0.65 · radius gives (0.65 - 0.3) / 0.7 = 0.5, a 50% chance.
    /// </summary>
    private bool WillImpactTrample(float distance, float radius)
    {
        // linear curve for normalized distances between 1 and 0.3
        float rnd = distance / radius;
        if (rnd > 0.3f)
        {
            rnd = (rnd - 0.3f) / 0.7f;
            if (Random.Range(0f, 1f) < rnd)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Without impact a tree is run over; with impact it bends when standing in dense vegetation
    /// and otherwise falls by impact.
    /// </summary>
    private FallCategory GetFallCategory(Vec2 treePos, float impact)
    {
        var fall = FallCategory.RunOver;
        if (impact > 0f)
        {
            fall = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetTerrainType(treePos) == SurfaceTypes.TerrainType.DenseVegetation ? FallCategory.Bend : FallCategory.Impact;
        }
        return fall;
    }

    /// <summary>
    /// The copy is parented under the game's temporary store with the instance's width and height
    /// scale.
    /// </summary>
    private Tree InstantiateTree(GameObject prefab, Vector3 position, Quaternion rotation, Vector3 scale)
    {
        var go = Instantiate(prefab, position, rotation) as GameObject;
        go.transform.localScale = scale;
        go.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform;
        return go.GetComponent<Tree>();
    }

    /// <summary>
    /// Records whether the tree had burnt or was burning, registers it with the global fallenTrees
    /// list so ClientUpdate animates it, and removes its obstacle from the block map.
    /// </summary>
    private FallenTree SetupAsFallenTree(Tree tree, Vector3 tramplePos, FallCategory fall)
    {
        var wasBurnt = burntTrees.Contains(tree) || burningTrees.FindIndex(bt => bt.tree == tree) >= 0;
        var fallenTree = new FallenTree(tree, tree.transform.position - tramplePos, fall, wasBurnt);
        fallenTrees.Add(fallenTree);

        // Remove the Blockmap entry for the tree (it is no longer an obstacle)
        surfaceMap.blockMap.UnmarkTreeOnBlockmap(tree);

        return fallenTree;
    }

    /// <summary>
    /// Returns false when the tree has already burnt or is burning, so one tree gets at most one
    /// BurningTree.
    /// </summary>
    public bool BurnTree(Tree tree)
    {
        if (burntTrees.Contains(tree))
        {
            // tree already burnt to ashes
            return false;
        }

        if (burningTrees.FindIndex(bt => bt.tree == tree) >= 0)
        {
            // tree already burning
            return false;
        }

        burningTrees.Add(new BurningTree(tree));
        return true;
    }
    #endregion

    #region Editor

    /// <summary>
    /// Replaces all tree prototypes and instances and flushes the terrain so the change shows
    /// immediately.
    /// </summary>
    internal void SetTrees(TreePrototype[] treePrototypes, TreeInstance[] treeInstances)
    {
        terrainData.treePrototypes = treePrototypes;
        terrainData.treeInstances = treeInstances;
        Terrain.activeTerrain.Flush();
    }

    #endregion

    #region Intersect

    /// <summary>
    /// Applies an area interaction: props and units in nearby prop-grid cells receive it first,
    /// then, unless the effect is far above the ground, the surface is trampled and ice events are
    /// recorded. Example: radius 5 gives ceil(2.5) = 3, so a 6 by 6 block of cells is scanned.
    /// </summary>
    internal void ServerTrample(InteractionInfo info, ServerUnit skipThisUnit, PropObject skipThisProp, bool forceNoSound = false)
    {
        PropMap propMap = surfaceMap.propMap;
        Utils.Coordinates rootCoord = propMap.PosToCoordinates(info.position);
        int foliageHalfSize = Mathf.CeilToInt(info.radius / 2f);
        int originX = rootCoord.x - foliageHalfSize;
        int originY = rootCoord.y - foliageHalfSize;
        foliageHalfSize *= 2;

        // Blocks touching the grid border are skipped; because the test uses <= 0, cells in row
        // and column 0 never qualify as the origin.
        if (originX <= 0 || originX + foliageHalfSize >= propMap.gridWidth ||
            originY <= 0 || originY + foliageHalfSize >= propMap.gridWidth)
        {
            return;
        }

        interactionID++;

        float trampleDistSqr = Utils.Sqr(info.radius + gridExtent);
        for (int i = 0; i < foliageHalfSize; ++i)
        {
            for (int j = 0; j < foliageHalfSize; ++j)
            {
                int index = (originY + j) * propMap.gridWidth + originX + i;
                Vec2 gridPoint = propMap.GridToPos(new Utils.Coordinates { x = originX + i, y = originY + j });
                float gridPointDistSqr = ((Vec2)info.position - gridPoint).sqrMagnitude;
                if (gridPointDistSqr > trampleDistSqr)
                {
                    continue;
                }
                for (int k = 0, count = surfaceMap.propMap.propMap[index].propIndices.Count; k < count; ++k)
                {
                    var p = surfaceMap.propMap.props[surfaceMap.propMap.propMap[index].propIndices[k]];
                    if (p == skipThisProp) continue;
                    if (p.prototype != null)
                    {
                        p.AreaInteract(interactionID, info.interactionClass, info.position, info.radius, info.damage);
                    }
                    else if (p.unit != null && p.unit != skipThisUnit)
                    {
                        p.unit.AreaInteract(interactionID, info);
                    }
                }
            }
        }

        // More than twice the radius above or below the ground: props were still hit, but the
        // surface stays untouched.
        if (Mathf.Abs(info.position.y - AlignToGround(info.position).y) > info.radius * 2f)
        {
            // do not trample if the effect is too far above the ground, meaning it dissipates
            return;
        }

        // Impacts and icebreakers use the break table unless fire is enabled, and on ice levels
        // they also post an ice event and record it for replay; other interactions only trample
        // the surface while fire is enabled.
        if (info.interactionClass == PropInteractionClass.Impact || info.interactionClass == PropInteractionClass.IceBreaker)
        {
            ServerTrampleSurface(info.position, info.radius, true);

            if(enableIce)
            {
                MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnIceTrampledEvent(info.position, info.radius * 1.0f, info.interactionClass == PropInteractionClass.Impact, forceNoSound));
                iceTrampleEvents.Add(new IceTrampleEvent() { position = info.position, radius = info.radius, impact = info.interactionClass == PropInteractionClass.Impact });

            }
        }
        else if (MonoBehaviourSingleton<ClientFireManager>.instance.fireEnabled)
        {
             ServerTrampleSurface(info.position, info.radius, false);
        }
    }

    #endregion

    #region Ice

    /// <summary>
    /// Replays recorded ice tramples after loading, with sound forced off.
    /// </summary>
    internal void TrampleIceAfterLoad()
    {
        foreach(var trampleEvent in iceTrampleEvents)
        {
            ServerTrampleSurface(trampleEvent.position, trampleEvent.radius, true);
            MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnIceTrampledEvent(trampleEvent.position, trampleEvent.radius * 1.0f, trampleEvent.impact, true));
        }
    }

    /// <summary>
    /// Each ice that reports the position as on it gets a hole.
    /// </summary>
    internal void CreateHoleOnIce(Vector3 position, float radius, bool impact, bool forceNoSound = false)
    {
        if (!enableIce || ices == null)
        {
            return;
        }

        foreach (var ice in ices)
        {
            if (ice.IsPositionOnIce(position, true))
            {
                ice.CreateHole(position, radius, impact, forceNoSound);
            }
        }
    }

    /// <summary>
    /// Each ice overlapping the rectangle gets holes at the given points.
    /// </summary>
    internal void CreateAreaHoleOnIce(Rect area, List<Vec2> points, float radius)
    {
        if (!enableIce || ices == null)
        {
            return;
        }

        foreach (var ice in ices)
        {
            if (ice.IsOverlappingIce(area))
            {
                ice.CreateHoleInArea(area, points, radius);
            }
        }
    }

    #endregion

    #region Trampling surface

    /// <summary>
    /// Rewrites surface cells inside the circle through the chosen substitution table and adds the
    /// new surface's movement flags to the block map. Example: radius 3 at scale 2 gives a 12 by 12
    /// cell window; only cells whose corner lies within 3 units change.
    /// </summary>
    internal void ServerTrampleSurface(Vector3 pos, float radius, bool breakSubstitution)
    {
        if (!WorldToSurface(pos, out int x, out int y))
        {
            return;
        }
        int halfSize = ScaleToSurface(radius);
        int startX = x - halfSize;
        int startY = y - halfSize;
        halfSize *= 2;
        float sqrRadius = Utils.Sqr(radius);

        // Fire enabled forces the plain trample table even for breaking impacts.
        byte[] substitution = breakSubstitution && !MonoBehaviourSingleton<ClientFireManager>.instance.fireEnabled ? surfaceBreakSubstitution : surfaceTrampleSubstitution;
        bool changed = false;

        for (int i = 0; i < halfSize; ++i)
        {
            for (int j = 0; j < halfSize; ++j)
            {
                int index = (startY + j) * surfaceMapWidth + startX + i;
                SurfaceTypes.TerrainType tt = surfaceTypes[surfaceMap.surfaceMap[index]].terrain;
                byte remappedSurfaceType = substitution[(int)tt];
                if (remappedSurfaceType == INVALID_SURFACE_SUBSTITUTION)
                {
                    continue;
                }

                Vec2 testPoint = SurfaceToWorld(startX + i, startY + j);
                float sqrDistance = (testPoint - (Vec2)pos).sqrMagnitude;

                if (sqrDistance <= sqrRadius)
                {
                    surfaceMap.surfaceMap[index] = remappedSurfaceType;
                    // Flags are ORed in, so restrictions already on the cell stay.
                    surfaceMap.blockMap.map[index] |= SurfaceTypes.instance.surfaceTypes[remappedSurfaceType].movementFlags;
                    changed = true;
                }
            }
        }
        if (changed)
        {
            // Only when a cell changed are nearby units with a server model kicked.
            var units = MonoBehaviourSingleton<GameLogic>.instance.unitGrid.GetUnitsInAround((Vec2)pos, radius);
            while (units.MoveNext())
            {
                var unit = units.unit;
                if (unit.serverModel != null)
                {
                    // kick vehicles to stop bouncing/hovering
                    unit.serverModel.KickSuspension();
                }
            }
        }
    }

    #endregion

    #region Checking intersections with obstacles


    /// <summary>
    /// Tests the segment p1 to p2 against every unit and prop in the inclusive rectangle of
    /// prop-grid cells spanned by its endpoints, appending each hit. Example: endpoints in cells
    /// (3, 7) and (5, 2) scan columns 3 to 5 and rows 2 to 7.
    /// </summary>
    internal void IntersectObstacles(Vector3 p1, Vector3 p2, IntersectOptions ops, List<GameLogic.IntersectHit> hits, ServerUnit[] skipTheseUnits)
    {
        bool los = Utils.HasFlag(ops, IntersectOptions.LineOfSight);
        PropMap propMap = surfaceMap.propMap;
        Utils.Coordinates p1c = propMap.PosToCoordinates(p1);
        Utils.Coordinates p2c = propMap.PosToCoordinates(p2);
        interactionID++;
        int originX, tx;
        if (p1c.x > p2c.x)
        {
            originX = p2c.x;
            tx = p1c.x;
        }
        else
        {
            originX = p1c.x;
            tx = p2c.x;
        }
        int originY, ty;
        if (p1c.y > p2c.y)
        {
            originY = p2c.y;
            ty = p1c.y;
        }
        else
        {
            originY = p1c.y;
            ty = p2c.y;
        }
        for (int i = originX; i <= tx; ++i)
        {
            for (int j = originY; j <= ty; ++j)
            {
                // Cells outside the grid come back null and are skipped.
                PropGrid propGrid = surfaceMap.propMap.GetCell(i, j);
                if (propGrid == null)
                {
                    continue;
                }
                for (int k = 0, count = propGrid.propIndices.Count; k < count; ++k)
                {
                    Vector3 intersectPoint;
                    var propObject = surfaceMap.propMap.props[propGrid.propIndices[k]];
                    if (propObject.unit != null)
                    {
                        // Units that ignore default hits or appear in skipTheseUnits are left out.
                        if (propObject.unit.IgnoreHits(ServerUnit.HitFlags.Default) ||
                            (skipTheseUnits != null && Array.IndexOf(skipTheseUnits, propObject.unit) >= 0))
                        {
                            continue;
                        }
                        if (propObject.unit.IntersectLine(interactionID, p1, p2, out intersectPoint))
                        {
                            hits.Add(new GameLogic.IntersectHit { hitPoint = intersectPoint, hitUnit = propObject.unit });
                        }
                    }
                    else if (propObject.prototype != null)
                    {
                        // For line of sight, props not set to block sight are ignored.
                        if (los &&
                            propObject.prototype.obstructionMode != VisualObstructionMode.LineOfSight &&
                            propObject.prototype.obstructionMode != VisualObstructionMode.HeightMapAndLineOfSight)
                        {
                            continue;
                        }
                        if (propObject.IntersectLine(interactionID, p1, p2, out intersectPoint))
                        {
                            hits.Add(new GameLogic.IntersectHit { hitPoint = intersectPoint, propObject = propObject });
                        }
                    }
                }
            }
        }
    }
    #endregion
}
