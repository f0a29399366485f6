using System.Collections.Generic;
using UnityEngine;
using Kite;

#if UNITY_EDITOR
using UnityEditor;
#endif

[ExecuteInEditMode]
public class Forest : MonoBehaviour
{
    public enum ForestType
    {
        Area,
        Spline
    };

    public enum PlantType
    {
        Vegetation,     // custom mesh Shader
        Prop            // unity standard shader
    }
    
    [HideInInspector]
    public ForestType type;
    public PlantType plantType;

    public enum LevelMode
    {
        Pivot,
        Median,
        Minimum,
        Maximum
    }

    public enum GridType
    {
        Square,
        Triangle,
        SplineAligned,
        SplineAlignedPrecise   // iterative
    }

    public enum AlignmentMode
    {
        Tangent,
        NextPoint,
        PreviousPoint
    }

    private bool isEnabled;

    private GameObject[] lastSharedModels;
    private float[] lastRatios;

    [System.Serializable]
    public class TreeModel
    {
        public GameObject sharedModel;

        [Range(0, 1)]
        public float ratio;

        [Range(0, 2)]
        public float baseScale = 1;

        [HideInInspector]
        public Mesh meshLOD0;

        [HideInInspector]
        public Material[] materialsLOD0;
    }

    public TreeModel[] models;    

    public GridType gridType;

    [ConditionalHideRange(-45, 45, "gridType", HideInInspector = true, ReferenceValue = 0)]
    public float gridRotation;
    public float rowDistance = 2.295f;

    [ConditionalHide("gridType", HideInInspector = true, ReferenceValue = 1, Inverse = true)]
    public float plantDistance = 1.035f;

    [ConditionalHide("plantType", HideInInspector = true, ReferenceValue = 1)]
    public LevelMode levelMode;
    public float plantLift;
    public float maxRandomDisplacement = 1f;    
    public float minRandomDisplacement = 0f;

    [ConditionalHide("gridType", HideInInspector = true, ReferenceValues = new int[] { 2, 3 })]
    public AlignmentMode alignmentMode;

    public float maxRandomRotation = 360f;
    public float baseRotation = 0f;
    [ConditionalHide("plantType", HideInInspector = true, ReferenceValue = 1)]
    public float maxRandomTilt = 0f;
    [ConditionalHide("plantType", HideInInspector = true, ReferenceValue = 1)]
    public Vec2 windTilt = new Vec2(0, 0);
    public float minRandomScaling = 0.9f;
    public float maxRandomScaling = 1.1f;

    [ConditionalHide("gridType", HideInInspector = true, ReferenceValues = new int[] { 2, 3 })]
    public float widthOnSpline = 5;
    [ConditionalHide("gridType", HideInInspector = true, ReferenceValues = new int[] { 2, 3 })]
    public float offsetOnSpline;

    const int numRandomVariations = 256;
    private static float[] randomRotationAngles = new float[numRandomVariations];
    private static Quaternion[] randomRotations = new Quaternion[numRandomVariations];
    private static Quaternion[] randomTilts = new Quaternion[numRandomVariations];
    private static Vector3[] randomScaling = new Vector3[numRandomVariations];
    private float maxTreeHeight = 0;

    static Forest()
    {
        for (int i = 0; i < numRandomVariations; ++i)
        {
            randomRotationAngles[i] = ClientRandom.Range(0f, 1f);
            randomRotations[i] = Quaternion.AngleAxis(randomRotationAngles[i], Vector3.up);
            randomTilts[i] = Quaternion.AngleAxis(ClientRandom.Range(0f, 1f), (Vector3)ClientRandom.PosAround(Vec2.zero, 1f, 1f).normalized);
            randomScaling[i] = Vector3.one * ClientRandom.Range(0f, 1f);
        }
    }

    private void OnEnable()
    {
        isEnabled = true;
    }

    private void OnDisable()
    {
        isEnabled = false;
    }

    public void CreateForest()
    {
        Profiler.BeginSample("Forest.CreateForest");

        if (models == null)
        {
            Profiler.EndSample();
            return;
        }

        lastSharedModels = new GameObject[models.Length];
        lastRatios = new float[models.Length];

        for (int i = 0; i < models.Length; i++)
        {
            lastSharedModels[i] = models[i].sharedModel;
            lastRatios[i] = models[i].ratio;

            if (models[i].sharedModel == null)
            {
                Profiler.EndSample();
                return;
            }
        }

        if (plantType == PlantType.Vegetation)
        {
            for (int i = 0; i < models.Length; i++)
            {
                bool test = false;

                foreach (MeshRenderer meshRenderer in models[i].sharedModel.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (meshRenderer.name.EndsWith("LOD0", System.StringComparison.OrdinalIgnoreCase))
                    {
                        MeshFilter meshFilter = meshRenderer.GetComponent<MeshFilter>();
                        models[i].meshLOD0 = meshFilter.sharedMesh;
                        models[i].materialsLOD0 = meshRenderer.sharedMaterials;
                        float height = models[i].meshLOD0.bounds.size.y * models[i].baseScale * maxRandomScaling;
                        if (height > maxTreeHeight)
                        {
                            maxTreeHeight = height;
                        }
                        test = true;
                        break;
                    }
                }

                if (!test)
                {
                    models[i].meshLOD0 = models[i].sharedModel.GetComponentInChildren<MeshFilter>(true).sharedMesh;
                    models[i].materialsLOD0 = models[i].sharedModel.GetComponentInChildren<MeshRenderer>(true).sharedMaterials;
                }
            }
        }

        Profiler.EndSample();
    }

    [System.Serializable]
    public struct PlantInstance
    {
        public Vec2 pos;
        public float baseRotationAngle;
        public int randomIndex;
        public int randomMeshIndex;
    }

    [System.Serializable]
    public struct ParcelPlantsRecord
    {
        public Parcel parcel;
        public List<PlantInstance> plantInstances;
    }

    [SerializeField]
    [HideInInspector]
    public List<ParcelPlantsRecord> parcelPlantsMap;

    internal static void SavePlantsToTerrain()
    {
        Forest[] forests = FindObjectsOfType<Forest>();

        if (forests.Length == 0)
        {
            return;
        }

        List<TreeInstance> treeInstances = new List<TreeInstance>();
        List<TreePrototype> treePrototypes = new List<TreePrototype>();
        int totalModelCount = 0;
        bool error = false;
        List<Forest> bakedForests = new List<Forest>();

        // Process and add prototypes
        foreach (Forest forest in forests)
        {
            if (!forest.enabled ||
                forest.plantType != PlantType.Vegetation ||
                forest.models == null ||
                forest.models.Length == 0 ||
                forest.parcelPlantsMap == null)
            {
                continue;
            }

            bool forestError = false;
            foreach (TreeModel m in forest.models)
            {
                if (!m.sharedModel)
                {
                    Debug.LogError("Forest " + forest.name + " has model element that is null!", forest);
                    forestError = true;
                    continue;
                }

                TreePrototype t = new TreePrototype();
                bool found = false;
                foreach (TreePrototype t1 in treePrototypes)
                {
                    if (t1.prefab.name == m.sharedModel.name)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    t.prefab = m.sharedModel;
                    treePrototypes.Add(t);
                }
            }
            if (forestError)
            {
                error = true;
                continue;
            }

            foreach (ParcelPlantsRecord ppmRecord in forest.parcelPlantsMap)
            {
                List<PlantInstance> instances = ppmRecord.plantInstances;
                int n = instances.Count;
                for (int i = 0; i < n; i++)
                {
                    int r = instances[i].randomIndex;

                    // Nasty copies of terrain manager functions
                    Vector3 mapOffset = new Vector3(MonoBehaviourSingletonEditMode<TerrainManager>.Instance.mapWidth / 2, -MonoBehaviourSingletonEditMode<TerrainManager>.Instance.terrain.transform.position.y, MonoBehaviourSingletonEditMode<TerrainManager>.Instance.mapWidth / 2);
                    Vector3 invTerrainSize = new Vector3(1 / (float)MonoBehaviourSingletonEditMode<TerrainManager>.Instance.mapWidth, 1 / MonoBehaviourSingletonEditMode<TerrainManager>.Instance.terrainData.heightmapScale.y, 1 / (float)MonoBehaviourSingletonEditMode<TerrainManager>.Instance.mapWidth);
                    Vector3 position = TerrainManager.AlignToGround(instances[i].pos, 0) + Vector3.up * forest.plantLift;
                    position += mapOffset;
                    position.Scale(invTerrainSize);

                    float rotation = forest.baseRotation + (instances[i].baseRotationAngle - forest.maxRandomRotation / 2) + randomRotationAngles[r] * forest.maxRandomRotation;
                    rotation *= Mathf.Deg2Rad;
                    float heightScale = forest.models[instances[i].randomMeshIndex].baseScale * (randomScaling[r].x * (forest.maxRandomScaling - forest.minRandomScaling) + forest.minRandomScaling);
                    
                    int found = 0;
                    for (int ii = 0; ii < treePrototypes.Count; ++ii)
                    {

                        if (forest.models[instances[i].randomMeshIndex].sharedModel.name == treePrototypes[ii].prefab.name)
                        {
                            found = ii;
                            break;
                        }
                    }

                    TreeInstance t;
                    t = new TreeInstance();
                    {
                        t.position = position; t.rotation = rotation; t.heightScale = heightScale; t.widthScale = heightScale; t.prototypeIndex = found; t.lightmapColor = Color.white; t.color = Color.white;
                    }
                    treeInstances.Add(t);
                }
            }

            totalModelCount += forest.models.Length;
            bakedForests.Add(forest);
        }

        if (error)
        {
            return;
        }

        MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SetTrees(treePrototypes.ToArray(), treeInstances.ToArray());

        foreach (Forest forest in bakedForests)
        {
            forest.enabled = false; // switched off so once baked it doesnt get baked again
        }
    }
}
