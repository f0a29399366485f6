/*
 * Stores all map props and finds them by place and by model. A square grid of 2-unit cells lists
 * indices into props. propIDs groups those indices by the MD5 hash of the model object's name.
 * ResolveObjects reconnects scene objects tagged Prop, Building or Bridge to their entries by that
 * hash plus position. At runtime, RequestUpdate queues props, ClientUpdate runs each queued prop
 * once, and GetPropsAround answers radius queries through the grid.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Kite;
using UnityEngine;

/// <summary>
/// One grid cell. Its entries are indices into PropMap.props, not the props themselves.
/// </summary>
[Serializable]
public class PropGrid
{
    public List<int> propIndices = new List<int>();

    internal PropGrid(PropGrid src)
    {
        // Builds a new list with the same indices, so later edits to either list do not affect the
        // other.
        propIndices = src.propIndices.ConvertAll(idx => idx);
    }

    internal PropGrid()
    {
    }
}

/// <summary>
/// Groups every prop whose model name has the same hash. The position then tells them apart.
/// </summary>
[Serializable]
public class PropBucket
{
    public byte[]     hashID;
    public List<int> indices = new List<int>();

    internal PropBucket(byte[] hid)
    {
        CreateFromHash(hid);
    }
    internal PropBucket(PropBucket src)
    {
        CreateFromHash(src.hashID);
        indices = src.indices.ConvertAll(idx => idx);
    }
    /// <summary>
    /// A null hash leaves hashID null. Otherwise the bytes are copied into a new array the bucket
    /// owns.
    /// </summary>
    private void CreateFromHash(byte[] hid)
    {
        if (hid != null) {
            hashID = new byte[hid.Length];
            hid.CopyTo(hashID, 0);
        }
    }
}

[Serializable]
public class PropMap : ISerializationCallbackReceiver
{
    /// <summary>
    /// Indexed by each PropObject's protoIndex when ResolvePropObjects starts a prop.
    /// </summary>
    [HideInInspector] public List<PropData> prototypes = new List<PropData>();

    [HideInInspector] public List<PropBucket> propIDs = new List<PropBucket>();
    [HideInInspector] public List<PropObject> props = new List<PropObject>();

    /// <summary>
    /// Cells are 2 world units wide. With a map 1024 wide this gives gridWidth 512, and offset 512
    /// moves world position -512 to cell 0.
    /// </summary>
    internal const int gridCellSize = 2;

    /// <summary>
    /// gridWidth counts cells per side, and gridSize is gridWidth squared. offset is in world units
    /// and is added before dividing by the cell size.
    /// </summary>
    public int gridWidth;
    public int gridSize;
    public int offset;

    [HideInInspector] public PropGrid[] propMap;

    /// <summary>
    /// Created on the first hash and then shared by every PropMap.
    /// </summary>
    private static MD5 md5;
    
    /// <summary>
    /// For example, a map width of 1024 gives 512 cells per side and 262144 cells.
    /// </summary>
    public void Init()
    {
        gridWidth = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.mapWidth / gridCellSize;
        gridSize = gridWidth * gridWidth;
        offset = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.mapWidth / gridCellSize;

        // Each cell starts empty, as the stored map holds it (its serializer keeps no null cell).
        propMap = new PropGrid[gridSize];
        for (int i = 0; i < gridSize; i++)
            propMap[i] = new PropGrid();
    }

    public void OnBeforeSerialize()
    {
    }

    /// <summary>
    /// Sets only the sizes. propMap keeps whatever was deserialized.
    /// </summary>
    public void OnAfterDeserialize()
    {
        //this little hack is needed to initialize properly because for some reason
        //Init() (which is usually called after deserialization when instatiating a map)
        //is not called when the prop map is affected by an editor script in the Editor
        if (gridWidth == 0) {
            gridWidth = 512;
            gridSize = gridWidth * gridWidth;
            offset = 512;
        }
    }

    /// <summary>
    /// Returns a flat index with no range check, so pos must lie inside the grid. For example, with
    /// offset and width 512, pos (3, -509) gives cx = floor(515/2) = 257 and cy = floor(3/2) = 1,
    /// so the index is 1*512 + 257 = 769.
    /// </summary>
    internal int PosToPropGrid(Vec2 pos)
    {
        int cx = Mathf.FloorToInt((pos.x + offset) / gridCellSize);
        int cy = Mathf.FloorToInt((pos.z + offset) / gridCellSize);
        return (cy * gridWidth) + cx;
    }
    internal Utils.Coordinates PosToCoordinates(Vec2 pos)
    {
        int cx = Mathf.FloorToInt((pos.x + offset) / gridCellSize);
        int cy = Mathf.FloorToInt((pos.z + offset) / gridCellSize);
        return new Utils.Coordinates { x = cx, y = cy };
    }
    
    /// <summary>
    /// Returns the cell's minimum corner, not its centre. For example, (257, 1) gives (2, -510).
    /// </summary>
    internal Vec2 GridToPos(Utils.Coordinates coords)
    {
        float px = coords.x * gridCellSize - offset;
        float py = coords.y * gridCellSize - offset;
        return new Vec2(px, py);
    }
    
    internal PropGrid GetCell(Utils.Coordinates coords)
    {
        return GetCell(coords.x, coords.y);
    }

    /// <summary>
    /// Returns null for coordinates outside the grid.
    /// </summary>
    internal PropGrid GetCell(int x, int y)
    {
        if (x < 0 || y < 0 || x >= gridWidth || y >= gridWidth)
            return null;
        return propMap[y * gridWidth + x];
    }

    /// <summary>
    /// Shares the prototypes list by reference. Buckets, props and cells are copied through their
    /// copy constructors. The update queues start empty from the field initializers.
    /// </summary>
    public PropMap CloneData()
    {
        var nm = new PropMap();

        nm.gridWidth = gridWidth;
        nm.gridSize = gridSize;
        nm.offset = offset;

        nm.propMap = new PropGrid[gridSize];

        nm.prototypes = prototypes;
        nm.propIDs = propIDs.ConvertAll(pb => new PropBucket(pb));
        nm.props = props.ConvertAll(po => new PropObject(po));

        for (int i = 0, c = propMap.Length; i < c; ++i) {
            nm.propMap[i] = new PropGrid(propMap[i]);
        }

        return nm;
    }

    private static byte[] GetPropHashID(GameObject modelObject)
    {
        if (md5 == null)
            md5 = MD5.Create();
        // Equal names give equal hashes, so all props using one model name fall into the same
        // bucket.
        return md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(modelObject.name));
    }
    /// <summary>
    /// Compares byte by byte. Different lengths are unequal.
    /// </summary>
    private static bool IsHashEqual(byte[] hid1, byte[] hid2)
    {
        int len = hid1.Length;
        if (len != hid2.Length)
            return false;
        for (int i = 0; i < len; ++i) {
            if (hid1[i] != hid2[i])
                return false;
        }
        return true;
    }
    /// <summary>
    /// After the three passes, logs a single error if any prop still has no model object.
    /// </summary>
    internal void ResolveObjects()
    {
        ResolvePropObjects();
        ResolveBuildingObjects();
        ResolveBridgeObjects();

        for (int i = 0, c = props.Count; i < c; ++i) {
            if (props[i].modelObject == null) {
                Debug.LogError("Prop map includes invalid entries. Regenerate Terrain to fix the issue!");
                break;
            }
        }
    }

    private void ResolvePropObjects()
    {
        var propGameObjects = GameObject.FindGameObjectsWithTag("Prop");
        for (int i = 0, c = propGameObjects.Length; i < c; ++i) {
            var prop = propGameObjects[i];

            byte[] hash = GetPropHashID(prop);
            var bucket = propIDs.Find(b => IsHashEqual(b.hashID, hash));
            if (bucket != null) {
                for (int b = 0, n = bucket.indices.Count; b < n; ++b) {
                    // Needs exact position equality. The first matching entry is started with its
                    // prototype and the search stops.
                    if (props[bucket.indices[b]].position == prop.transform.position) {
                        props[bucket.indices[b]].Startup(prototypes[props[bucket.indices[b]].protoIndex], prop);
                        break;
                    }
                }
            }
        }
    }

    private void ResolveBuildingObjects()
    {
        var buildingGameObjects = GameObject.FindGameObjectsWithTag("Building");
        for (int i = 0, c = buildingGameObjects.Length; i < c; ++i) {
            var building = buildingGameObjects[i];

            byte[] hash = GetPropHashID(building);
            var unit = building.GetComponent<Unit>();
            // Trench units are skipped and never linked.
            if (unit && unit.GetUnitType() == UnitType.Trench)
                continue;

            var bucket = propIDs.Find(b => IsHashEqual(b.hashID, hash));
            if (bucket != null) {
                for (int b = 0, n = bucket.indices.Count; b < n; ++b) {
                    if (props[bucket.indices[b]].position == building.transform.position) {
                        var buildingFeedback = building.GetComponent<BuildingFeedback>();
                        // A position match without BuildingFeedback does not end the search. Later
                        // indices in the bucket are still tried.
                        if (!buildingFeedback)
                            continue;

                        buildingFeedback.propDynamics = props[bucket.indices[b]].dynamics;
                        props[bucket.indices[b]].modelObject = building;
                        break;
                    }
                }
            }
        }
    }

    private void ResolveBridgeObjects()
    {
        var bridgeGameObjects = GameObject.FindGameObjectsWithTag("Bridge");
        for (int i = 0, c = bridgeGameObjects.Length; i < c; ++i) {
            var bridge = bridgeGameObjects[i];

            byte[] hash = GetPropHashID(bridge);
            var bucket = propIDs.Find(b => IsHashEqual(b.hashID, hash));
            if (bucket != null) {
                for (int b = 0, n = bucket.indices.Count; b < n; ++b) {
                    if (props[bucket.indices[b]].position == bridge.transform.position) {
                        var bridgeFeedback = bridge.GetComponent<BridgeFeedback>();
                        if (!bridgeFeedback)
                            continue;

                        bridgeFeedback.propDynamics = props[bucket.indices[b]].dynamics;
                        props[bucket.indices[b]].modelObject = bridge;
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Matches within a distance under 1 unit, since the squared distance must be below 1, rather
    /// than exact position. It also records the unit.
    /// </summary>
    public void ResolveStructure(GameObject go, ServerUnit unit)
    {
        var hid = GetPropHashID(go);
        var bucket = propIDs.Find(b => IsHashEqual(b.hashID, hid));
        if (bucket != null) {
            for (int i = 0, c = bucket.indices.Count; i < c; ++i) {
                var prop = props[bucket.indices[i]];
                if ((prop.position - go.transform.position).sqrMagnitude < 1) {
                    prop.modelObject = go;
                    prop.unit = unit;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Double buffer. Requests made while one list is being processed go into the other list.
    /// </summary>
    private List<PropObject> updateRequests = new List<PropObject>();
    private List<PropObject> newUpdateRequests = new List<PropObject>();

    internal void ClientUpdate(bool debug = false)
    {
        // Swapping means props queued during this call, including by their own ClientUpdate, run
        // on the next call rather than now. Null entries are skipped.
        var t = updateRequests;
        updateRequests = newUpdateRequests;
        newUpdateRequests = t;

        for (int i = 0, c = updateRequests.Count; i < c; ++i) {
            if (updateRequests[i] == null)
                continue;
            updateRequests[i].ClientUpdate(debug);
        }
        updateRequests.Clear();
    }

    internal void RequestUpdate(PropObject prop)
    {
        newUpdateRequests.Add(prop);
    }

    internal void RequestUpdateAll()
    {
        // Clears pending requests first, so each prop is queued exactly once.
        newUpdateRequests.Clear();
        for (int i = 0, c = props.Count; i < c; ++i) {
            RequestUpdate(props[i]);
        }
    }

    /// <summary>
    /// Updates every prop directly with both flags set and bypasses the request queue.
    /// </summary>
    internal void DebugDraw()
    {
        for (int i = 0, c = props.Count; i < c; ++i) {
            props[i].ClientUpdate(true, true);
        }
    }

    /// <summary>
    /// Scans the square of cells around position. For example, radius 3 gives span ceil(1.5) = 2
    /// and a 5×5 window. Returns an empty list when the window touches or passes the grid edge.
    /// With onlyUnits set, only props with a unit are returned.
    /// </summary>
    internal List<PropObject> GetPropsAround(Vec2 position, float radius, bool onlyUnits = false)
    {
        var props = new List<PropObject>();
        Utils.Coordinates c = PosToCoordinates(position);

        int span = Mathf.CeilToInt(radius / gridCellSize);

        int xc = c.x - span;
        int yc = c.y - span;
        // The loop covers 2*span+1 cells from c-span, so it reaches c+span.
        span *= 2; // span for 2 directions

        if (xc <= 0 || xc + span >= gridWidth || yc <= 0 || yc + span >= gridWidth)
            return props;

        float rr = radius * radius;
        // Radius plus half a cell diagonal, squared. A cell whose centre is farther than this
        // cannot hold a hit. For radius 3 that is (3 + 1.414)² ≈ 19.5.
        float dr = Utils.Sqr(radius + gridCellSize * Mathf.Sqrt(2) * 0.5f);

        for (int x = 0; x <= span; ++x) {
            for (int y = 0; y <= span; ++y) {
                int i = (yc + y) * gridWidth + xc + x;

                Vec2 cellPos = GridToPos(new Utils.Coordinates{x = xc + x, y = yc + y});
                float d1 = (position - cellPos - new Vec2(gridCellSize * 0.5f, gridCellSize * 0.5f)).sqrMagnitude;
                if (d1 > dr)
                    continue;

                for (int p = 0, c2 = propMap[i].propIndices.Count; p < c2; ++p) {
                    var prop = this.props[propMap[i].propIndices[p]];
                    float dist = (position - (Vec2)prop.position).sqrMagnitude;
                    if (dist < rr) {
                        // A prop can be listed in several cells, so duplicates are filtered here.
                        if (!props.Contains(prop)) {
                            if (!onlyUnits || prop.unit != null)
                                props.Add(prop);
                        }
                    }
                }
            }
        }
        return props;
    }
}
