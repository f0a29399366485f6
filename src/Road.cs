/*
 * Turns the child RoadNode transforms of this object into a road surface mesh. UpdateSpine walks
 * each consecutive pair of nodes through a Hermite curve and fills the shared spine list with
 * vertebrae: a sample point, a sideways rib, the distance along the road and per-node shape
 * values. It then blends those shape values between nodes. UpdateMesh reads that list, so the
 * spine must be rebuilt first. It either cuts the spine into overlapping chunks drawn as strips
 * across the road width, or, for terrain-following roads not being dragged, draws one terrain-grid
 * tile per parcel the road crosses; the RoadRenderer tile builders are pooled and reused by
 * position between rebuilds.
 */
using System.Collections.Generic;
using UnityEngine;

[ExecuteInEditMode]
public class Road : MonoBehaviour {

    #region internal_types

    public enum RoadType { Dirt, Solid, Other }

    /// <summary>
    /// Settings shared by the whole road. Resolution sets the sample spacing along and across the
    /// road, detailSmooth is the ramp length passed to RibCurve, bias lifts vertices above the
    /// plane or terrain, offset shifts the road sideways, and layer shifts the render queue.
    /// </summary>
    [System.Serializable]
    public class RoadProperties {
        public SplineData.VerticalType verticalType;
        public float resolution;
        public float detailSmooth;
        public Material material;
        public int layer;
        public float width;
        public float offset;
        public float bias;
    }

    [System.Serializable]
    public class RoadSurfaceProperties {
        public RoadType roadType;
        public bool drawOnAreas;
        public bool useAlpha;
    }

    /// <summary>
    /// One sample of the spine. nodeIndex is the child index of the node whose segment produced it,
    /// rib is the horizontal direction across the road, and distance is the summed chord length
    /// from the first sample. Without a node the shape values default to no offset, alpha 1 and
    /// width scale 1.
    /// </summary>
    private struct Vertebra {
        internal int nodeIndex;
        internal Vector3 point;
        internal Vector3 rib;
        internal float distance;
        internal float offset;
        internal float leftAlpha;
        internal float rightAlpha;
        internal float widthScale;

        public Vertebra(int nodeIndex, Vector3 point, Vector3 rib, float distance, RoadNode nodeInfo) {
            this.nodeIndex = nodeIndex;
            this.point = point;
            this.rib = rib;
            this.distance = distance;

            offset = 0;
            leftAlpha = 1;
            rightAlpha = 1;
            widthScale = 1;

            if (nodeInfo) {
                offset = nodeInfo.nodeProperties.offset;
                leftAlpha = nodeInfo.nodeProperties.leftAlpha;
                rightAlpha = nodeInfo.nodeProperties.rightAlpha;
                widthScale = nodeInfo.nodeProperties.widthScale;
            }
        }
    }

    /// <summary>
    /// Piecewise-linear profile across the road width, from 0 at one edge to 1 at the other, giving
    /// the vertex alpha. rightAlpha is flipped to 1 - rightAlpha so each alpha marks, from its own
    /// edge inward, where the profile reaches 1, and smooth is the ramp length before that mark.
    /// Example: leftAlpha 0.5, rightAlpha 0.2 and smooth 0.2 give the points (0,0), (0.3,0),
    /// (0.5,1), (0.8,1) and (1,0). Alphas of 0 on both sides give a flat 1 from (0,1) to (1,1).
    /// </summary>
    private struct RibCurve {
        List<Vector2> points;

        internal RibCurve(float leftAlpha, float rightAlpha, float smooth) {
            points = new List<Vector2>();

            rightAlpha = 1 - rightAlpha;
            float l = leftAlpha - smooth;
            float r = rightAlpha + smooth;

            // The edge points at x 0 and x 1 are left out when that side's mark sits on the edge,
            // because the mark then supplies the edge point itself.
            if (leftAlpha > 0)
                points.Add(new Vector2(0, 0));

            // When the two marks meet or cross, a single point sits midway between them, and its
            // height falls from 1 to 0 as the overlap grows to half of smooth. Example: marks at
            // 0.6 and 0.55 with smooth 0.2 give peek 1 - 2*0.05/0.2 = 0.5 at x 0.575.
            if (leftAlpha >= rightAlpha) {
                // Peek in the middle
                float peek = 1 - Mathf.Clamp(2 * (leftAlpha - rightAlpha) / smooth, 0, 1);
                float middle = 0.5f * (leftAlpha + rightAlpha);

                // Ramp starts are added only when they fall strictly inside the profile and on
                // their own side of the middle, which keeps the x values ascending as GetValue
                // needs.
                if (l > 0 && l < middle)
                    points.Add(new Vector2(l, 0));

                points.Add(new Vector2(middle, peek));

                if (r < 1 && r > middle)
                    points.Add(new Vector2(r, 0));
            } else {
                // Separate peeks
                if (l > 0)
                    points.Add(new Vector2(l, 0));

                points.Add(new Vector2(leftAlpha, 1));
                points.Add(new Vector2(rightAlpha, 1));

                if (r < 1)
                    points.Add(new Vector2(r, 0));
            }

            if (rightAlpha < 1)
                points.Add(new Vector2(1, 0));
        }

        /// <summary>
        /// Finds the first point whose x is at or past param and interpolates from the point before
        /// it. Mathf.Lerp clamps, so a param left of the first point takes that point's y, and a
        /// param right of the last point returns 0. Example with the points above: param 0.4 lies
        /// between (0.3,0) and (0.5,1), giving s = 0.5 and a value of 0.5.
        /// </summary>
        internal float GetValue(float param) {
            Vector2 prev = points[0];

            for (int i = 1; i < points.Count; ++i) {
                if (param <= points[i].x) {
                    float s = (param - prev.x) / (points[i].x - prev.x);
                    return Mathf.Lerp(prev.y, points[i].y, s);
                }

                prev = points[i];
            }

            return 0;
        }
    }

    #endregion


    #region fields

    /// <summary>
    /// When true, UpdateMesh builds strip meshes even for terrain-following roads.
    /// </summary>
    private bool dragging;
    private Material material;
    /// <summary>
    /// Material given to every tile renderer. Start takes it from the first MeshRenderer found
    /// among the children.
    /// </summary>
    private Material materialClone;
    internal bool forceNoDrag;

    public RoadProperties genericPropeties = new RoadProperties();
    public RoadSurfaceProperties surfaceProperties = new RoadSurfaceProperties();

    /// <summary>
    /// Grid-aligned tiles use this value instead of genericPropeties.bias as their lift above the
    /// raw terrain height.
    /// </summary>
    private const float gridAlignedBias = 0.02f; // Must be fairly large to avoid self-shadowing
    /// <summary>
    /// Rebuilt from scratch by UpdateSpine and read by index by both mesh builders. The entries are
    /// ordered by distance along the road.
    /// </summary>
    private List<Vertebra> spine = new List<Vertebra>();

    [HideInInspector]
    public float SPLINE_SUBDIVISION = 10f;
    /// <summary>
    /// Length of road, in world units, covered by one strip mesh. Divided by resolution it gives
    /// the number of vertebrae per mesh, and 0 puts the whole spine into one mesh.
    /// </summary>
    internal float maxSegmentLength = 20;

    /// <summary>
    /// Pool of tile builders. UpdateMesh trims the tail and reuses the remaining entries by
    /// position, so each entry's GameObject and Mesh survive rebuilds.
    /// </summary>
    private List<RoadRenderer> Renderers = new List<RoadRenderer>();

    #endregion


    #region public_methods

    /// <summary>
    /// Unity runs this when it creates the component and applies serialized values afterwards, so
    /// these are only the starting values for a new road.
    /// </summary>
    private Road() {
        genericPropeties.resolution = 1.0f;
        genericPropeties.detailSmooth = 0.2f;
        genericPropeties.width = 10.0f;
        genericPropeties.bias = 0.05f;

        surfaceProperties.roadType = RoadType.Other;
        surfaceProperties.drawOnAreas = false;
        surfaceProperties.useAlpha = true;
    }

    #endregion


    #region private_methods

    /// <summary>
    /// Uniform Catmull-Rom point between p1 (t = 0) and p2 (t = 1), with p0 and p3 as the
    /// neighbours that shape the tangents.
    /// </summary>
    private Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t) {
        return (2.0f * p1
            + t * (-p0 + p2) +
              t * t * (2.0f * p0 - 5.0f * p1 + 4.0f * p2 - p3) +
              t * t * t * (-p0 + 3.0f * p1 - 3.0f * p2 + p3)) * 0.5f;
    }

    /// <summary>
    /// Cubic Hermite point running from p0 at t = 0 to p1 at t = 1, with m0 and m1 as the tangents
    /// at those ends. InsertVertebra samples this curve for the vertebra positions.
    /// </summary>
    private Vector3 Hermit(Vector3 p0, Vector3 p1, Vector3 m0, Vector3 m1, float t) {
        float p2 = t * t;
        float p3 = p2 * t;

        return (2 * p3 - 3 * p2 + 1) * p0 + (p3 - 2 * p2 + t) * m0 + (-2 * p3 + 3 * p2) * p1 + (p3 - p2) * m1;
    }

    // Derivative of Hermit spline
    private Vector3 HermitDeriv(Vector3 p0, Vector3 p1, Vector3 m0, Vector3 m1, float t) {
        // Each weight is the t-derivative of the matching Hermit basis weight, so the result is m0
        // at t = 0 and m1 at t = 1.
        float p2 = t * t;

        return (6 * p2 - 6 * t) * p0 + (3 * p2 - 4 * t + 1) * m0 + (-6 * p2 + 6 * t) * p1 + (3 * p2 - 2 * t) * m1;
    }

    /// <summary>
    /// Scans the children from child index nodeIndex onward and returns the first one that has a
    /// RoadNode, or null when none does. nodeIndex is therefore a child position, not a count of
    /// RoadNode children.
    /// </summary>
    private Transform GetNode(int nodeIndex) {
        for (int i = nodeIndex; i < transform.childCount; ++i) {
            Transform child = transform.GetChild(i);
            if (child.gameObject.GetComponent<RoadNode>())
                return child;
        }

        return null;
    }

    /// <summary>
    /// Counts the children that carry a RoadNode, and gives 0 once the transform is gone.
    /// </summary>
    private int GetNodeCount() {
        if (!transform)
            return 0;

        int count = 0;
        for (int i = 0; i < transform.childCount; ++i) {
            if (transform.GetChild(i).gameObject.GetComponent<RoadNode>())
                ++count;
        }

        return count;
    }

    /// <summary>
    /// Extrapolates a point past the end of the road. With two or more nodes it mirrors the
    /// second-to-last node through the last one (last + (last - previous)). With one node it steps
    /// resolution units along -x, and with none it returns the road's own position.
    /// </summary>
    private Vector3 CalculateTail() {
        int nodeCount = GetNodeCount();

        if (nodeCount > 1) {
            return 2 * GetNode(nodeCount - 1).position - GetNode(nodeCount - 2).position;
        } else if (nodeCount == 1) {
            return GetNode(0).position + Vector3.left * genericPropeties.resolution;
        }

        return transform.position;
    }

    /// <summary>
    /// Changes only the height. Planar puts the point at the road object's height plus bias,
    /// FollowTerrain puts it at the raw terrain height under it plus bias, and any other vertical
    /// type keeps the point's y.
    /// </summary>
    internal void LevelPoint(ref Vector3 point, float bias) {
        switch (genericPropeties.verticalType) {
            case SplineData.VerticalType.Planar:
                point.y = transform.position.y + bias;
                break;
            case SplineData.VerticalType.FollowTerrain:
                point.y = Utils.GetRawTerrainHeight(point) + bias;
                break;
            default:
                break;
        }
    }


    /// <summary>
    /// Takes the shared material of the first MeshRenderer under this object, inactive ones
    /// included, as the material later given to every tile.
    /// </summary>
    private void Start() {
        MeshRenderer parentRenderer = GetComponentInChildren<MeshRenderer>(true);
        materialClone = parentRenderer.sharedMaterial;
    }

    #endregion


    #region update_functions

    /// <summary>
    /// Advances a four-point window by one node and appends the vertebrae of the curve from node i
    /// to node i+1. On entry p1 and pnext hold nodes i and i+1, or placeholders before the first
    /// call. The shift at the top makes pprev, p0, p1 and pnext nodes i-1, i, i+1 and i+2, with
    /// l01, lprev and lnext the matching chord lengths. distance carries the running length across
    /// calls.
    /// </summary>
    private void InsertVertebra(int i, int pointCount, float resolution, ref Vector3 p0, ref Vector3 p1, ref Vector3 pprev, ref Vector3 pnext,
        ref float l01, ref float lprev, ref float lnext, ref float distance 
    )
    {
            pprev = p0;
            p0 = p1;
            p1 = pnext;

            // After the second-to-last segment there is no node i+2. The zero placeholder and its
            // chord length are never read, because m1 uses them only while i < pointCount - 2.
            pnext = (i < pointCount - 2) ? GetNode(i + 2).position : Vector3.zero;

            lprev = l01;
            l01 = lnext;
            lnext = (pnext - p1).magnitude;

            // Each tangent is the chord between the node's two neighbours, scaled by this
            // segment's share of the two chords around the node, so a short segment next to a long
            // one gets a short tangent. Example: lprev 30 and l01 10 give m0 = (p1 - pprev) *
            // 0.25.
            Vector3 m0 = (i > 0) ? (p1 - pprev) * l01 / (lprev + l01) : (p1 - p0);
            Vector3 m1 = (i < pointCount - 2) ? (pnext - p0) * l01 / (l01 + lnext) : (p1 - p0);

            // If it is an end node, reflect across tangent at the nearest corner to mirror end scale and length
            if (i == 0) {
                // -Reflect mirrors the other end's tangent across the chord line: the part along
                // the chord stays and the sideways part flips. Example: a chord along +x and m1 =
                // (1,0,1) give m0 = (1,0,-1). With only two nodes both tangents start as the chord
                // and stay unchanged, so the road is straight.
                m0 = -Vector3.Reflect(m1, (p1 - p0).normalized);
            }

            if (i == pointCount - 2) {
                m1 = -Vector3.Reflect(m0, (p1 - p0).normalized);
            }

            // Segment count comes from chord length over resolution. A chord shorter than half the
            // resolution still gets one segment, which keeps lt finite.
            int spineSegmentCount = Mathf.Max(Mathf.RoundToInt(l01 / resolution), 1);
            // Example: a chord of 26 at resolution 10 gives 3 segments with lt = 1/3, sampled at t
            // = 0, 1/3 and 2/3.
            float lt = 1f / spineSegmentCount;

            // Every vertebra of this segment starts with node i's shape values. UpdateSpine later
            // blends the inner ones toward node i+1.
            RoadNode ret = GetNode(i).GetComponent<RoadNode>();

            // Ran makes the last border also appear for the last curve
            int ran = (i < pointCount - 2) ? spineSegmentCount : spineSegmentCount + 1;
            // Inner segments leave t = 1 to the next segment's t = 0 sample, so shared nodes are
            // not sampled twice.
            for (int j = 0; j < ran; ++j) {
                float t0 = j * lt;

                Vector3 v0 = Hermit(p0, p1, m0, m1, t0);
                Vector3 v1 = Hermit(p0, p1, m0, m1, t0 + lt);

                Vector3 nrm = HermitDeriv(p0, p1, m0, m1, t0).normalized;

                // The rib is perpendicular to both world up and the curve tangent, so it is
                // horizontal; for travel along +z it points along +x. Its length is the sine of
                // the angle between the tangent and up, so it is shorter than 1 on slopes.
                Vector3 rib = Vector3.Cross(Vector3.up, nrm);
                spine.Add(new Vertebra(i, v0, rib, distance, ret));

                // Summing chord lengths between samples slightly underestimates the curve length.
                // The increment after the final t = 1 sample is not stored in any vertebra.
                distance += (v1 - v0).magnitude;
            }

            // Last node
            if (i == pointCount - 2) {
                // The final vertebra sits on the last node, so it takes that node's index and
                // shape values. UpdateSpine uses this tag to find where the last segment's blend
                // ends.
                RoadNode retLast = GetNode(i + 1).GetComponent<RoadNode>();
                var lastVertebra = spine[spine.Count - 1];
                lastVertebra.nodeIndex = pointCount - 1;
                if (retLast != null) {
                    lastVertebra.offset = retLast.nodeProperties.offset;
                    lastVertebra.leftAlpha = retLast.nodeProperties.leftAlpha;
                    lastVertebra.rightAlpha = retLast.nodeProperties.rightAlpha;
                    lastVertebra.widthScale = retLast.nodeProperties.widthScale;
                }
                // Vertebra is a struct, so the changed copy must be written back into the list.
                spine[spine.Count - 1] = lastVertebra;
            }

    }
    /// <summary>
    /// Rebuilds the spine. With fewer than two nodes it leaves the spine empty. Otherwise it
    /// samples every node pair in order through InsertVertebra, then gives each vertebra lying
    /// between two node vertebrae shape values blended by distance. A resolution of zero or below
    /// is replaced by 1, which keeps the segment count finite.
    /// </summary>
    private void UpdateSpine() {
        spine.Clear();
        int pointCount = GetNodeCount();
        if (pointCount < 2) return;

        float resolution = genericPropeties.resolution > 0 ? genericPropeties.resolution : 1.0f;

        // c - p0 - p1 - n
        // i=0..max-1 we draw from p0 to p1
        Vector3 p0p = Vector3.zero;
        // Seeds the window one step behind: after InsertVertebra's first shift these values become
        // node 0 and node 1. The zero placeholders and their lengths are read only where i > 0.
        Vector3 p0 = GetNode(0).position;
        Vector3 p1p = p0p;
        Vector3 p1 = GetNode(1).position;

        float l0p = (p0 - p0p).magnitude;
        float l0 = l0p;
        float l1 = (p1 - p0).magnitude;


        float distance = 0;
        for (int i = 0; i < pointCount - 1; ++i) {
            InsertVertebra(i, pointCount, resolution, ref p0p, ref p0, ref p1p, ref p1, ref l0p, ref l0, ref l1, ref distance);

        }
        Vertebra lastNode = new Vertebra();
        Vertebra nextNode = new Vertebra();

        int spineCount = spine.Count;

        // Each vertebra between two nodes gets offset, alphas and width scale
        // interpolated by distance between the values of the surrounding nodes

        int lastNodeIndex = -1;
        int nextNodeIndex = -1;

        float lastNodeDistance = 0;
        float nodeDistanceRange = 0;

        for (int b = 0; b < spineCount; ++b) {
            var spineNodeIndex = spine[b].nodeIndex;

            // A rising nodeIndex marks the first vertebra of a node, or the final vertebra that
            // carries the last node's tag. That vertebra keeps its own node values and starts the
            // blend, and the forward search finds the next node's first vertebra, which ends it.
            if (spineNodeIndex > lastNodeIndex) {
                lastNodeIndex = spineNodeIndex;
                lastNodeDistance = spine[b].distance;

                lastNode = spine[b];

                nextNodeIndex = lastNodeIndex + 1;

                // Find the next RoadNode index (if there is none this will not execute) and its distance to then set its value for the interpolation
                for (int v = b; v < spineCount; ++v) {

                    if (spine[v].nodeIndex == nextNodeIndex) {
                        nodeDistanceRange = spine[v].distance - spine[b].distance;
                        nextNode = spine[v];
                        break;
                    }
                }
            } else {
                // f is the vertebra's share of the distance between the two node vertebrae.
                // Example: node vertebrae at distances 0 and 15 with offsets 0 and 3 give a
                // vertebra at distance 10 the value f = 2/3 and an offset of 2.
                float f = (spine[b].distance - lastNodeDistance) / (nodeDistanceRange);

                Vertebra v = spine[b];

                v.offset = Mathf.Lerp(lastNode.offset, nextNode.offset, f);
                v.leftAlpha = Mathf.Lerp(lastNode.leftAlpha, nextNode.leftAlpha, f);
                v.rightAlpha = Mathf.Lerp(lastNode.rightAlpha, nextNode.rightAlpha, f);
                v.widthScale = Mathf.Lerp(lastNode.widthScale, nextNode.widthScale, f);

                spine[b] = v;
            }
        }
    }
    #endregion



    //
    // Update mesh
    //
    #region update_mesh_methods

    private void Cleanup() {
    }


    private void SetMaterialFlags() {
        SetMaterialFlags(material, materialClone, genericPropeties.layer);
    }

    /// <summary>
    /// Puts dest in render queue 2451 plus layer, one past Unity's AlphaTest queue of 2450, so
    /// roads draw after alpha-tested geometry and higher layers draw after lower ones. For src
    /// shaders whose name starts with Kite Standard it also sets _SnowFade to 0 and enables the
    /// _CLAMP_V keyword on dest.
    /// </summary>
    public static void SetMaterialFlags(Material src, Material dest, int layer) {
        // Done here to ensure it happens, update function might be skipped if the node is not visible
        dest.renderQueue = 2451 + layer;

        if (src.shader.name.StartsWith("Kite Standard")) {
            dest.SetFloat("_SnowFade", 0);
            dest.EnableKeyword("_CLAMP_V");
        }
    }

    /// <summary>
    /// Rebuilds all tiles from the current spine, so UpdateSpine must run first. With fewer than
    /// two vertebrae it returns at once and the existing tiles stay as they are.
    /// </summary>
    private void UpdateMesh() {
        Cleanup();

        // Nothing to render, bye
        if (spine.Count < 2) return;

        // Terrain-following roads that are not being dragged get one grid-aligned tile per parcel
        // they cross. All other roads get strip meshes.
        if (genericPropeties.verticalType == SplineData.VerticalType.FollowTerrain && !dragging) {
            ParcelGrid roadParcelGrid = TerrainManager.Instance.roadParcelGrid;

            Dictionary<Parcel, Tuple> parcelsToBeRendered = new Dictionary<Parcel, Tuple>();

            float width = genericPropeties.width;

            for (int i = 0; i < spine.Count; i++) {
                // a and b are the road's two edges at this vertebra, projected to 2D. Every parcel
                // in the grid rectangle spanned by their two parcels is then tested.
                Kite.Vec2 a = (Kite.Vec2)(spine[i].point + spine[i].rib * width / 2);
                Parcel parcelA = roadParcelGrid.GetParcelOfPoint(a);

                Kite.Vec2 b = (Kite.Vec2)(spine[i].point - spine[i].rib * width / 2);
                Parcel parcelB = roadParcelGrid.GetParcelOfPoint(b);

                int minX = Mathf.Min(parcelA.gridPositionX, parcelB.gridPositionX);
                int maxX = Mathf.Max(parcelA.gridPositionX, parcelB.gridPositionX);
                int minZ = Mathf.Min(parcelA.gridPositionZ, parcelB.gridPositionZ);
                int maxZ = Mathf.Max(parcelA.gridPositionZ, parcelB.gridPositionZ);

                for (int x = minX; x <= maxX; x++) {
                    for (int z = minZ; z <= maxZ; z++) {
                        Parcel parcel = roadParcelGrid.GetParcelByIndex(x, z);

                        Kite.Segment segment = new Kite.Segment(a, b);

                        // A parcel is kept only when its four corners neither all pass nor all
                        // fail IsPointOnPositiveSide for a-b, that is, when the cross-section
                        // splits the parcel's corners.
                        if (!segment.IsPointOnPositiveSide(new Kite.Vec2(parcel.MinX, parcel.MinZ)) || !segment.IsPointOnPositiveSide(new Kite.Vec2(parcel.MinX, parcel.MaxZ)) || !segment.IsPointOnPositiveSide(new Kite.Vec2(parcel.MaxX, parcel.MinZ)) || !segment.IsPointOnPositiveSide(new Kite.Vec2(parcel.MaxX, parcel.MaxZ))) {

                            if (segment.IsPointOnPositiveSide(new Kite.Vec2(parcel.MinX, parcel.MinZ)) || segment.IsPointOnPositiveSide(new Kite.Vec2(parcel.MinX, parcel.MaxZ)) || segment.IsPointOnPositiveSide(new Kite.Vec2(parcel.MaxX, parcel.MinZ)) || segment.IsPointOnPositiveSide(new Kite.Vec2(parcel.MaxX, parcel.MaxZ))) {
                                // Vertebrae are visited in ascending order, so First stays the
                                // first vertebra that touched the parcel and Second ends as the
                                // last one.
                                if (parcelsToBeRendered.ContainsKey(parcel))
                                    parcelsToBeRendered[parcel].Second = i;
                                else
                                    parcelsToBeRendered.Add(parcel, new Tuple(i, i));
                            }

                        }

                    }
                }

            }

            // Renderers beyond the number of parcels are destroyed. The rest are reused in the
            // dictionary's enumeration order, so a renderer may draw a different parcel than it
            // did before.
            for (int i = Renderers.Count - 1, j = parcelsToBeRendered.Count; i >= j; --i) {
                Renderers[i].Destroy();
                Renderers.RemoveAt(i);
            }

            int k = 0;
            foreach (KeyValuePair<Parcel, Tuple> keyValuePair in parcelsToBeRendered) {
                if (Renderers.Count < k + 1) {
                    Renderers.Add(new RoadRenderer());
                }

                // The count runs from First to Second inclusive; for example, First 4 and Second 9
                // give 6 vertebrae.
                Renderers[k++].UpdateMeshGridAligned(this, genericPropeties, keyValuePair.Value.First, keyValuePair.Value.Second - keyValuePair.Value.First + 1, keyValuePair.Key);
            }
        } else {
            // Example: maxSegmentLength 20 and resolution 1 give 20 vertebrae per mesh, and a
            // 45-vertebra spine needs ceil(45/20) = 3 meshes starting at 0, 20 and 40.
            int countOfVertebraePerMesh = maxSegmentLength == 0 ? spine.Count : (int)(maxSegmentLength / genericPropeties.resolution);
            int countOfReqeustedMeshes = maxSegmentLength == 0 ? 1 : Mathf.CeilToInt(spine.Count / (float)countOfVertebraePerMesh);

            // Delete surplus meshes
            for (int i = Renderers.Count - 1; i >= countOfReqeustedMeshes; --i) {
                Renderers[i].Destroy();
                Renderers.RemoveAt(i);
            }

            int startIdx = 0;

            for (int i = 0; i < countOfReqeustedMeshes; ++i) {
                if (Renderers.Count < (i + 1)) {
                    Renderers.Add(new RoadRenderer());
                }

                // Each mesh gets one vertebra more than its step, so consecutive meshes share
                // their boundary vertebra and leave no gap. UpdateMeshSplineAligned clips the last
                // mesh to the end of the spine, giving 45 - 40 = 5 vertebrae in the example above.
                Renderers[i].UpdateMeshSplineAligned(this, genericPropeties, startIdx, countOfVertebraePerMesh + 1);

                startIdx += countOfVertebraePerMesh;
            }
        }
    }


    /// <summary>
    /// Owns one hidden child GameObject and its Mesh. The first update creates them, and later
    /// updates clear and refill the same mesh.
    /// </summary>
    private class RoadRenderer {
        internal GameObject container;
        internal MeshFilter meshFilter;
        internal MeshRenderer meshRenderer;
        internal Mesh mesh;

        /// <summary>
        /// DestroyImmediate is used so that removal also works in edit mode, where Destroy is not
        /// allowed.
        /// </summary>
        internal void Destroy() {
            if (container)
                DestroyImmediate(container);
        }

        private void CreateMesh(Road spline) {
            container = new GameObject("RoadTile");
            container.transform.parent = spline.gameObject.transform;
            // The tile sits at the road's origin with no local rotation, which matches the
            // road-local space the mesh builders put vertices into.
            container.transform.localPosition = Vector3.zero;
            container.transform.localRotation = Quaternion.identity;
            container.layer = LayerMask.NameToLayer("Roads");
            // Tiles are hidden from the hierarchy and locked from editing in the editor.
            container.hideFlags = HideFlags.HideInHierarchy | HideFlags.NotEditable;

            mesh = new Mesh();
            meshFilter = container.AddComponent<MeshFilter>();
            meshFilter.mesh = mesh;
            meshRenderer = container.AddComponent<MeshRenderer>();
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // Roads that also have a Water component get a WaterTile and Unity's built-in Water
            // layer, 4.
            if (spline.gameObject.GetComponent<Water>()) {
                container.AddComponent<WaterTile>();
                container.layer = 4;
            }

            // All tiles share the single material taken in Start.
            meshRenderer.sharedMaterial = spline.materialClone;
        }

        /// <summary>
        /// Builds a strip of count vertebrae starting at startIdx, with subdiv + 1 vertices across
        /// the width at each vertebra, two triangles per cell, alpha from RibCurve and UVs that run
        /// along the distance. If fewer than two vertebrae remain after clipping to the spine's
        /// end, it returns after clearing, which leaves the mesh empty.
        /// </summary>
        internal void UpdateMeshSplineAligned(Road spline, RoadProperties props, int startIdx, int count) {
            if (mesh) {
                mesh.Clear();
            } else {
                CreateMesh(spline);
            }

            // Water roads and roads without a material use the fallback tiling below.
            Texture mainTexture = spline.GetComponent<Water>() ? null : props.material ? props.material.mainTexture : null;

            Vector3 csPos = spline.transform.position;
            Quaternion csInvRot = Quaternion.Inverse(spline.transform.rotation);

            // Texture or fallback tiling
            float w = mainTexture ? mainTexture.height / 64f : 10;
            float l = mainTexture ? mainTexture.width / 64f : 10;
            l *= props.width / w;
            w = props.width; // just a bit more readable

            // Tesselation for deformation
            float res = Mathf.Max(spline.genericPropeties.resolution, 1.0f);
            int subdiv = Mathf.Max(Mathf.RoundToInt(w / res), 1);
            float ds = w / subdiv;

            // For the last chunk, count may reach past the end of the spine, so the strip is
            // clipped here.
            int spineLength = Mathf.Min(spline.spine.Count - startIdx, count);
            if (spineLength <= 1)
                return;

            int vertsPerSegment = subdiv + 1;
            int verticesCount = (subdiv + 1) * spineLength;
            int indicesCount = subdiv * (spineLength - 1) * 6;

            Vector3[] vertices = new Vector3[verticesCount];
            Vector3[] normals = new Vector3[verticesCount];
            Color32[] colors = new Color32[verticesCount];
            Vector2[] uvs = new Vector2[verticesCount];

            int[] triangles = new int[indicesCount];

            // Generate vertex data for the drawn mesh
            int meshVertIdx = 0;

            for (int i = startIdx, count2 = startIdx + spineLength; i < count2; i++) {
                Vertebra spineData = spline.spine[i];
                RibCurve curve = new RibCurve(spineData.leftAlpha, spineData.rightAlpha, spline.genericPropeties.detailSmooth);

                for (int j = 0; j <= subdiv; ++j) {
                    // Vertices run from -w/2 to +w/2 along the rib, shifted by the road offset and
                    // the vertebra's blended offset. They are then leveled and moved into the
                    // road's local space by undoing its position and rotation.
                    Vector3 p = spline.spine[i].point + spline.spine[i].rib * (j * ds - w / 2 + props.offset + spineData.offset);
                    spline.LevelPoint(ref p, props.bias);
                    vertices[meshVertIdx] = csInvRot * (p - csPos);
                    normals[meshVertIdx] = Utils.GetTerrainNormal((Kite.Vec2)p);

                    // wParam is 0 at the first rib vertex and 1 at the last, which is the range
                    // RibCurve expects.
                    float wParam = (float)j / subdiv;
                    float colVal = curve.GetValue(wParam);

                    colors[meshVertIdx] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(colVal * 255));


                    uvs[meshVertIdx].x = spline.spine[i].distance / l;
                    // uv.x is the distance over l, while uv.y is stretched about the centre by 1 /
                    // widthScale. Example: widthScale 0.5 maps wParam 0 to -0.5 and 1 to 1.5, so
                    // one texture width covers only the middle half of the strip.
                    float y = wParam - 0.5f;
                    y /= Mathf.Max(spineData.widthScale, 0);
                    y += 0.5f;
                    uvs[meshVertIdx].y = y;


                    ++meshVertIdx;
                }
            }


            meshVertIdx = 0;
            // Triangulation
            int idx = 0;
            // Vertices are stored row by row, vertsPerSegment per vertebra. Each cell uses corners
            // meshVertIdx and meshVertIdx + 1 plus the same two one row later, and the extra
            // increment after each row skips the row's last vertex, which starts no cell.
            for (int i = 0; i < spineLength - 1; ++i) {
                for (int j = 0; j < subdiv; ++j) {
                    // First triangle
                    triangles[idx++] = meshVertIdx + 1;
                    triangles[idx++] = meshVertIdx;
                    triangles[idx++] = meshVertIdx + vertsPerSegment + 1;

                    // Second triangle
                    triangles[idx++] = meshVertIdx + vertsPerSegment + 1;
                    triangles[idx++] = meshVertIdx;
                    triangles[idx++] = meshVertIdx + vertsPerSegment;

                    meshVertIdx++;
                }

                meshVertIdx++;
            }

            mesh.vertices = vertices;
            mesh.colors32 = colors;
            mesh.uv = uvs;
            mesh.triangles = triangles;

            // Terrain-following strips take the terrain normals sampled per vertex. Other vertical
            // types recompute normals from the triangles.
            if (spline.genericPropeties.verticalType == SplineData.VerticalType.FollowTerrain) {
                mesh.normals = normals;
            } else {
                mesh.RecalculateNormals();
            }

            Utils.CalculateMeshTangents(mesh);

            // Passing false keeps the CPU copy of the mesh data, so the mesh stays readable after
            // upload.
            mesh.UploadMeshData(false);
        }

        /// <summary>
        /// Builds a tile on the parcel's integer grid, with one vertex per world unit from MinX to
        /// MaxX and MinZ to MaxZ, placed on the terrain. Each vertex gets UVs from the nearest
        /// vertebra in the given range and one neighbour of it. Grid cells with at least one vertex
        /// inside the road's footprint are kept, and vertices that no kept cell uses are removed
        /// before upload.
        /// </summary>
        internal void UpdateMeshGridAligned(Road spline, RoadProperties props, int startIdx, int count, Parcel parcel) {
            if (mesh) {
                mesh.Clear();
            } else {
                CreateMesh(spline);
            }

            Texture mainTexture = spline.GetComponent<Water>() ? null : props.material ? props.material.mainTexture : null;

            Vector3 csPos = spline.transform.position;
            Quaternion csInvRot = Quaternion.Inverse(spline.transform.rotation);

            // Texture or fallback tiling
            float w = mainTexture ? mainTexture.height / 64f : 10;
            float l = mainTexture ? mainTexture.width / 64f : 10;
            l *= props.width / w;
            w = props.width; // just a bit more readable

            int minX = parcel.MinX;
            int minZ = parcel.MinZ;
            int maxX = parcel.MaxX;
            int maxZ = parcel.MaxZ;

            // Example: a parcel spanning x 0..4 and z 0..4 gives 5 vertices per row, 25 vertices
            // in all and at most 4 * 4 * 6 = 96 indices.
            int vertsPerSegment = maxX - minX + 1;
            int verticesCount = (maxX - minX + 1) * (maxZ - minZ + 1);
            int indicesCount = (maxX - minX) * (maxZ - minZ) * 6;
            List<Vector3> vertices = new List<Vector3>(verticesCount);
            List<Vector3> normals = new List<Vector3>(verticesCount);
            List<Vector2> uvs = new List<Vector2>(verticesCount);
            List<Color32> colors = new List<Color32>(verticesCount);

            List<int> triangles = new List<int>(indicesCount);

            // assigned marks vertices inside the footprint, and include marks vertices used by a
            // kept cell.
            bool[] assigned = new bool[verticesCount];
            bool[] include = new bool[verticesCount];

            // Generate vertex data for the drawn mesh
            int meshVertIdx = 0;

            for (int i = minZ; i <= maxZ; ++i) {
                for (int j = minX; j <= maxX; j++) {
                    Vector3 p = new Vector3(j, 0, i);
                    // Grid vertices use the fixed gridAlignedBias instead of the road's bias, and
                    // they ignore the vertical type.
                    p.y = Utils.GetRawTerrainHeight(p) + gridAlignedBias;
                    vertices.Add(csInvRot * (p - csPos));

                    int closestVertIdx = 0;
                    float shortestDistance = float.MaxValue;

                    // Search for closest Vertebra
                    for (int k = startIdx; k < startIdx + count; k++) {
                        Vector3 spineVertex = spline.spine[k].point;
                        float currentDistance = (p - spineVertex).sqrMagnitude;
                        if (currentDistance < shortestDistance) {
                            shortestDistance = currentDistance;
                            closestVertIdx = k;
                        }
                    }


                    Kite.Vec2 p2d = (Kite.Vec2)p;

                    normals.Add(Utils.GetTerrainNormal(p2d));

                    Vector2 uv = new Vector2();

                    bool renderFootprint = true;

                    // closestSegment runs from the nearest vertebra along its rib, one rib length.
                    // The side test against it decides whether the vertex belongs to the section
                    // before or after that vertebra.
                    Kite.Segment closestSegment = new Kite.Segment((Kite.Vec2)spline.spine[closestVertIdx].point, (Kite.Vec2) (spline.spine[closestVertIdx].point + spline.spine[closestVertIdx].rib));

                    Kite.Segment acrossClosestSegment = closestSegment;

                    Kite.Segment closestSpineSegment = closestSegment;

                    Kite.Segment finalSegment = closestSegment;

                    Kite.Segment referenceSegment;

                    /**
                     *                   closestSegment
                     * p0p-----------------------------------------p0
                     *    referenceSegment(previous) | referenceSegment(next)
                     *                            
                     */
                    if (closestSegment.IsPointOnPositiveSide(p2d)) {
                        // vert is  on positive

                        if (closestVertIdx > 0) {
                            // vert is  on positive and not first
                            acrossClosestSegment = new Kite.Segment((Kite.Vec2)spline.spine[closestVertIdx - 1].point, (Kite.Vec2)(spline.spine[closestVertIdx - 1].point + spline.spine[closestVertIdx - 1].rib));
                            closestSpineSegment = closestSegment;
                            // The section runs from the previous vertebra's rib to this one's, and
                            // the reference segment joins the two rib tips.
                            referenceSegment = new Kite.Segment(acrossClosestSegment.P1, closestSpineSegment.P1);
                        } else {
                            // vert is on positive and first

                            ++closestVertIdx;
                            // Before the spine's first vertebra the index moves on by one so the
                            // pair (0, 1) is used. The vertex is not counted as footprint, and its
                            // width line runs to its ReflectPoint image across the spine chord.
                            renderFootprint = false;
                            referenceSegment = new Kite.Segment((Kite.Vec2)spline.spine[closestVertIdx - 1].point, (Kite.Vec2)spline.spine[closestVertIdx].point);
                            Kite.Vec2 mirroredVert = referenceSegment.ReflectPoint(p2d);
                            finalSegment = new Kite.Segment(p2d, mirroredVert);
                        }
                    } else {
                        if (closestVertIdx < spline.spine.Count - 1) {
                            // vert is  on negative and is not last

                            acrossClosestSegment = closestSegment;
                            // On this side the section runs from this vertebra's rib to the next
                            // one's.
                            closestSpineSegment = new Kite.Segment((Kite.Vec2)spline.spine[closestVertIdx + 1].point, (Kite.Vec2)(spline.spine[closestVertIdx + 1].point + spline.spine[closestVertIdx + 1].rib));
                            referenceSegment = new Kite.Segment(acrossClosestSegment.P1, closestSpineSegment.P1);
                        } else {
                            // vert is on negative and is last
                            --closestVertIdx;
                            // Past the spine's last vertebra the pair (last - 1, last) is used in
                            // the same way.
                            renderFootprint = false;
                            referenceSegment = new Kite.Segment((Kite.Vec2)spline.spine[closestVertIdx].point, (Kite.Vec2)spline.spine[closestVertIdx + 1].point);
                            Kite.Vec2 mirroredVert = referenceSegment.ReflectPoint(p2d);
                            finalSegment = new Kite.Segment(p2d, mirroredVert);
                        }
                    }

                    Kite.Vec2 intersection;
                    Kite.Vec2 finalReference;

                    // Inside the footprint, the width line runs from the vertex to the point where
                    // the two ribs' lines meet. When they do not intersect, as with parallel ribs,
                    // it falls back to the reflection across the reference segment.
                    if (renderFootprint) {
                        if (acrossClosestSegment.LineIntersection(closestSpineSegment, out intersection)) {
                            finalSegment = new Kite.Segment(p2d, intersection);
                        } else {
                            Kite.Vec2 mirroredVert = referenceSegment.ReflectPoint(p2d);
                            finalSegment = new Kite.Segment(p2d, mirroredVert);
                        }
                    }

                    // If the width line misses the reference segment, the method returns here
                    // after the mesh was already cleared, so this tile stays empty for this
                    // update.
                    if (!finalSegment.LineIntersection(referenceSegment, out finalReference))
                        return;


                    // s locates the crossing on the reference segment and is used unclamped to
                    // interpolate the two vertebrae's distances for uv.x. The vertex's distance to
                    // the crossing, divided by the width, gives uv.y.
                    float s = referenceSegment.WhereIsPointOnSegment(finalReference);
                    Kite.Segment widthSegment = new Kite.Segment(p2d, finalReference);
                    float y = widthSegment.SegmentLength;

                    if (closestSegment.IsPointOnPositiveSide(p2d) && closestVertIdx > 0)
                        uv.x = Mathf.LerpUnclamped(spline.spine[closestVertIdx - 1].distance, spline.spine[closestVertIdx].distance, s) / l;
                    else
                        uv.x = Mathf.LerpUnclamped(spline.spine[closestVertIdx].distance, spline.spine[closestVertIdx + 1].distance, s) / l;

                    uv.y = y / w;

                    // The sign of uv.y flips when the width line points the same way as
                    // acrossClosestSegment, which gives the two sides of the road opposite signs
                    // before the +0.5 centring.
                    if (Kite.Vec2.Dot(acrossClosestSegment.Direction, widthSegment.Direction) > 0)
                        uv.y = -uv.y;

                    uv.y += 0.5f;

                    // nonScaledUv keeps uv before the widthScale stretch, so alpha from RibCurve
                    // follows the unscaled width while the texture is stretched as in the strip
                    // builder.
                    Vector2 nonScaledUv = uv;

                    Vertebra nearestVertebra = spline.spine[closestVertIdx];

                    uv.y -= 0.5f;
                    uv.y /= Mathf.Max(nearestVertebra.widthScale, 0);
                    uv.y += 0.5f;

                    RibCurve curve = new RibCurve(nearestVertebra.leftAlpha, nearestVertebra.rightAlpha, spline.genericPropeties.detailSmooth);
                    float colVal = curve.GetValue(nonScaledUv.y);


                    // A vertex counts as footprint only inside a real section pair and within the
                    // stretched 0..1 width range.
                    if (renderFootprint && (uv.y >= 0f && uv.y <= 1f))
                        assigned[meshVertIdx] = true;


                    uvs.Add(uv);

                    colors.Add(new Color32(255, 255, 255, (byte)Mathf.RoundToInt(colVal * 255)));

                    ++meshVertIdx;
                }
            }

            meshVertIdx = 0;
            // Triangulation
            int idx = 0;

            // Cells are visited row by row with the same index stepping as the strip builder, and
            // vertsPerSegment is the row length here as well.
            for (int i = minZ; i < maxZ; ++i) {
                for (int j = minX; j < maxX; j++) {


                    // Iterating over all faces to assign triangles
                    // A face is kept if any of its vertices lies within the road's (0,0) to (1,1) uv range
                    if (assigned[meshVertIdx] || assigned[meshVertIdx + 1] || assigned[meshVertIdx + vertsPerSegment] || assigned[meshVertIdx + 1 + vertsPerSegment]) {
                        // First triangle
                        triangles.Add(meshVertIdx + 1);
                        triangles.Add(meshVertIdx);
                        triangles.Add(meshVertIdx + vertsPerSegment + 1);

                        // Second triangle
                        triangles.Add(meshVertIdx + vertsPerSegment + 1);
                        triangles.Add(meshVertIdx);
                        triangles.Add(meshVertIdx + vertsPerSegment);

                        // include collects every vertex that a kept triangle references.
                        include[meshVertIdx] = true;
                        include[meshVertIdx + 1] = true;
                        include[meshVertIdx + vertsPerSegment] = true;
                        include[meshVertIdx + vertsPerSegment + 1] = true;
                    }

                    meshVertIdx++;
                }

                meshVertIdx++;
            }

            // Now we remove unused vertices and knock em all backwards by the number of removed ones
            for (int i = vertices.Count - 1; i >= 0; --i) {
                // Walking from the end means removing vertex i never shifts an index that is still
                // to be checked. A removed vertex is unused, so every triangle index above i moves
                // down by one.
                if (!include[i]) {
                    vertices.RemoveAt(i);
                    normals.RemoveAt(i);
                    uvs.RemoveAt(i);
                    colors.RemoveAt(i);

                    for (int m = 0; m < triangles.Count; ++m) {
                        if (triangles[m] >= i)
                            --triangles[m];
                    }
                }
            }

            mesh.vertices = vertices.ToArray();
            // Grid tiles take their normals from terrain sampling whatever the vertical type.
            mesh.normals = normals.ToArray();
            mesh.uv = uvs.ToArray();
            mesh.colors32 = colors.ToArray();
            mesh.triangles = triangles.ToArray();

            Utils.CalculateMeshTangents(mesh);

            mesh.UploadMeshData(false);
        }
    }
    #endregion

    #region util

    /// <summary>
    /// Mutable pair that UpdateMesh uses to hold the first and last vertebra index for each parcel.
    /// </summary>
    private class Tuple {

        public Tuple(int first, int second) {
            First = first;
            Second = second;
        }

        public int First { get; set; }
        public int Second { get; set; }

    }
    #endregion
}
