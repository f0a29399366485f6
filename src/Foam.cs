/*
 * Builds a flat, alpha-faded foam strip mesh along a smooth curve through the child objects that
 * carry a FoamNode. UpdateSpine samples a Hermite spline between consecutive nodes into the shared
 * spine list. Each sample, a Vertebra, holds a position, a horizontal rib direction and the
 * running arc distance. A second pass blends per-node offset, edge alphas and width scale between
 * node samples. UpdateMesh reads that list, so it needs UpdateSpine to have run first. It splits
 * the spine into tiles, and each FoamRenderer turns its tile into a hidden child mesh with
 * vertex-color alpha from RibCurve and UVs from distance and width.
 */
using System.Collections.Generic;
using UnityEngine;

[ExecuteInEditMode]
public class Foam : MonoBehaviour
{
    private const float gridAlignedBias = 0.02f;

    private Material material;

    [System.Serializable]
    public class FoamProperties
    {
        public float resolution;
        public float detailSmooth;
        public Material material;
        public int layer;
        public float width;
        public float offset;
        public float bias;
        public bool left;
    }

    /// <summary>
    /// Shared strip settings; the private constructor below gives resolution 1, detailSmooth 0.2,
    /// width 6 and bias 0.01.
    /// </summary>
    public FoamProperties genericPropeties = new FoamProperties();

    private Foam()
    {
        genericPropeties.resolution = 1;
        genericPropeties.detailSmooth = 0.2f;
        genericPropeties.width = 6f;
        genericPropeties.bias = 0.01f;
    }

    /// <summary>
    /// Ordered samples along the whole curve; UpdateSpine rebuilds it and every FoamRenderer reads
    /// slices of it by index.
    /// </summary>
    List<Vertebra> spine = new List<Vertebra>();

    [HideInInspector]
    public float SPLINE_SUBDIVISION = 10;

    /// <summary>
    /// Spine samples per mesh tile is this divided by resolution; 0 puts the whole spine in one
    /// tile.
    /// </summary>
    internal float maxSegmentLength = 20;

    // Catmull–Rom spline
    private Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
    {
        // Evaluates the uniform Catmull–Rom polynomial: t = 0 returns p1 and t = 1 returns p2,
        // with p0 and p3 only shaping the tangents.
        return 0.5f * (
            2 * p1 +
            (-p0 + p2) * t +
            (2 * p0 - 5 * p1 + 4 * p2 - p3) * t * t +
            (-p0 + 3 * p1 - 3 * p2 + p3) * t * t * t);
    }


    // Hermite spline segment
    // http://en.wikipedia.org/wiki/Cubic_Hermite_spline
    private Vector3 Hermit(Vector3 p0, Vector3 p1, Vector3 m0, Vector3 m1, float t)
    {
        // Cubic Hermite basis: t = 0 returns p0, t = 1 returns p1, and m0, m1 are the end tangents
        // in the same units as the span.
        float t2 = t * t;
        float t3 = t2 * t;
        return (2f * t3 - 3f * t2 + 1f) * p0 + (t3 - 2f * t2 + t) * m0 + (-2f * t3 + 3f * t2) * p1 + (t3 - t2) * m1;
    }

    // derivative to t
    private Vector3 HermitDeriv(Vector3 p0, Vector3 p1, Vector3 m0, Vector3 m1, float t)
    {
        // Derivative of Hermit with respect to t; at t = 0 it equals m0 and at t = 1 it equals m1,
        // which is what makes the ribs perpendicular to the curve.
        float t2 = t * t;
        return (6f * t2 - 6f * t) * p0 + (3f * t2 - 4f * t + 1) * m0 + (-6f * t2 + 6f * t) * p1 + (3 * t2 - 2f * t) * m1;
    }

    /// <summary>
    /// Scans children from child position nodeIndex and returns the first that has a FoamNode, or
    /// null. The argument is a child index, so it matches the node count only when every child up
    /// to it is a node.
    /// </summary>
    Transform GetNode(int nodeIndex)
    {
        for (int i = nodeIndex, n = transform.childCount; i < n; i++)
        {
            Transform node = transform.GetChild(i);
            if (node.gameObject.GetComponent<FoamNode>())
            {
                return node;
            }
        }
        return null;
    }

    /// <summary>
    /// Counts the children that carry a FoamNode; children without one are ignored and do not break
    /// the chain.
    /// </summary>
    int GetNodeCount()
    {
        if (!transform) return 0;
        int count = 0;
        for (int i = 0, n = transform.childCount; i < n; i++)
        {
            if (transform.GetChild(i).gameObject.GetComponent<FoamNode>())
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Extrapolates one step past the last node by mirroring the second-to-last node through it.
    /// For example, nodes at x = 2 and x = 4 give x = 6. One node steps left by resolution, and
    /// none returns the object's own position.
    /// </summary>
    Vector3 CalculateTail()
    {
        int count = GetNodeCount();
        if (count > 1)
        {
            return 2 * GetNode(count - 1).position - GetNode(count - 2).position;
        }
        else if (count == 1)
        {
            return GetNode(0).position + Vector3.left * genericPropeties.resolution;
        }
        return transform.position;
    }

    /// <summary>
    /// Flattens a point onto the horizontal plane at the object's height plus bias, so the strip
    /// lies level whatever the node heights.
    /// </summary>
    internal void LevelPoint(ref Vector3 point, float bias)
    {
        point.y = transform.position.y + bias;
    }

    // Use this for initialization
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
    }

    /**
     * Verebra structure holds calculated info about every point on a Foam object.
     */
    private struct Vertebra
    {
        /// <summary>
        /// Node index of the span this sample belongs to; the interpolation pass in UpdateSpine
        /// relies on it rising along the list.
        /// </summary>
        internal int nodeIndex;
        internal Vector3 point;
        internal Vector3 rib;
        internal float distance;
        internal float offset;
        internal float leftAlpha;
        internal float rightAlpha;
        internal float widthScale;

        /// <summary>
        /// Without a FoamNode the sample gets neutral values: offset 0, both alphas 1, width scale
        /// 1.
        /// </summary>
        public Vertebra(int nodeIndex, Vector3 point, Vector3 rib, float distance, FoamNode nodeInfo)
        {
            this.nodeIndex = nodeIndex;
            this.point = point;
            this.rib = rib;
            this.distance = distance;
            this.offset = 0;
            this.leftAlpha = 1f;
            this.rightAlpha = 1f;
            this.widthScale = 1f;
            if (nodeInfo)
            {
                this.offset = nodeInfo.nodeProperties.offset;
                this.leftAlpha = nodeInfo.nodeProperties.leftAlpha;
                this.rightAlpha = nodeInfo.nodeProperties.rightAlpha;
                this.widthScale = nodeInfo.nodeProperties.widthScale;
            }
        }
    }

    /// <summary>
    /// Advances a sliding window of node positions and span lengths, all passed by reference, so
    /// that p0 and p1 become nodes i and i+1. It then appends the samples of that span to spine and
    /// grows distance by each sample's chord. Inner tangents are the neighbour chord scaled by l01
    /// / (lprev + l01), which shortens them on short spans. Each end tangent is the other tangent
    /// mirrored about the span direction. With only two nodes, both tangents come out as p1 - p0,
    /// which gives a straight line.
    /// </summary>
    void InsertVertebra(int i, int pointCount, float resolution, ref Vector3 p0, ref Vector3 p1, ref Vector3 pprev, ref Vector3 pnext, ref float l01, ref float lprev, ref float lnext, ref float distance)
    {
        pprev = p0;
        p0 = p1;
        p1 = pnext;
        pnext = i < pointCount - 2 ? GetNode(i + 2).position : Vector3.zero;
        lprev = l01;
        l01 = lnext;
        lnext = (pnext - p1).magnitude;
        Vector3 m0 = i > 0 ? (p1 - pprev) * l01 / (lprev + l01) : (p1 - p0);
        Vector3 m1 = i < pointCount - 2 ? (pnext - p0) * l01 / (l01 + lnext) : (p1 - p0);
        if (i == 0)
        {
            m0 = -Vector3.Reflect(m1, (p1 - p0).normalized);
        }
        if (i == pointCount - 2)
        {
            m1 = -Vector3.Reflect(m0, (p1 - p0).normalized);
        }

        // Segment count per node span, e.g. length 7.4 at resolution 2 gives 4 samples. A span
        // other than the last that is shorter than half the resolution rounds to 0, step becomes
        // infinite, and no vertebrae are added for it; the last span keeps at least one segment.
        int perNodeSegs = Mathf.RoundToInt(l01 / resolution);
        if (i == pointCount - 2)
        {
            perNodeSegs = Mathf.Max(perNodeSegs, 1);
        }
        float step = 1f / perNodeSegs;
        FoamNode node = GetNode(i).GetComponent<FoamNode>();
        // Interior spans stop before t = 1 because the next span starts at that point; only the
        // last span adds the extra sample at t = 1.
        for (int j = (i < pointCount - 2) ? perNodeSegs : perNodeSegs + 1, n = 0; n < j; n++)
        {
            float t = n * step;

            // calculate three world-space vectors: p = coordinates, m = normal, v = tangent
            Vector3 p = Hermit(p0, p1, m0, m1, t);
            Vector3 p1x = Hermit(p0, p1, m0, m1, t + step);
            Vector3 _v = HermitDeriv(p0, p1, m0, m1, t).normalized;
            // Crossing up with the tangent gives a horizontal rib to the side of travel; a tangent
            // along +z gives a rib along +x.
            Vector3 m = Vector3.Cross(Vector3.up, _v);

            spine.Add(new Vertebra(i, p, m, distance, node));
            distance += (p1x - p).magnitude;
        }

        // don't forget the last vertex
        if (i == pointCount - 2)
        {
            // next node may be missing
            FoamNode nextNode = GetNode(i + 1).GetComponent<FoamNode>();
            // The final sample sits exactly on the last node, so it is retagged with that node's
            // index and properties instead of the span's starting node.
            Vertebra v = this.spine[this.spine.Count - 1];
            v.nodeIndex = pointCount - 1;
            if (nextNode != null)
            {
                v.offset = nextNode.nodeProperties.offset;
                v.leftAlpha = nextNode.nodeProperties.leftAlpha;
                v.rightAlpha = nextNode.nodeProperties.rightAlpha;
                v.widthScale = nextNode.nodeProperties.widthScale;
            }
            this.spine[this.spine.Count - 1] = v;
        }
    }

    /// <summary>
    /// Rebuilds spine from scratch. Fewer than two nodes leaves it empty, and a non-positive
    /// resolution falls back to 1. The initial window values make the first InsertVertebra call
    /// shift node 0 into p0 and node 1 into p1.
    /// </summary>
    void UpdateSpine()
    {
        // collecting points
        spine.Clear();

        int pointCount = GetNodeCount();
        if (pointCount < 2)
        {
            return;
        }

        float resolution = genericPropeties.resolution > 0 ? genericPropeties.resolution : 1;

        // iterator
        Vector3 p0 = Vector3.zero;
        Vector3 p1 = GetNode(0).position;
        Vector3 pnext = p0; // temporary variable
        Vector3 pnnext = GetNode(1).position;
        // auxilliary variables
        float l01 = (p1 - p0).magnitude;
        float lprev = l01;
        float lnext = (pnnext - p1).magnitude;
        float distance = 0f;

        for (int i = 0; i < pointCount - 1; i++)
        {
            InsertVertebra(i, pointCount, resolution, ref p0, ref p1, ref pnext, ref pnnext, ref l01, ref lprev, ref lnext, ref distance);
        } // next point

        Vertebra prevNode;
        prevNode = new Vertebra();
        Vertebra nextNode;
        nextNode = new Vertebra();
        // interpolate node properties (like width) between spline nodes in the polych
        int SPINE_COUNT = spine.Count;
        int currNodeIndex = -1;
        int nextNodeIndex = -1;
        float lhs = 0.0f;
        float rhs = 0.0f;
        // Node-start samples keep their own node's properties; the others blend between the
        // current node's start sample and the next node's start sample. For example, a start at
        // distance 10, the next node at 18 and a sample at 14 give d = 0.5, so width scales 1 and
        // 2 blend to 1.5. Mathf.Lerp clamps d to 0..1.
        for (int i = 0; i < SPINE_COUNT; i++)
        {
            if (spine[i].nodeIndex > currNodeIndex)
            {
                currNodeIndex = spine[i].nodeIndex;
                lhs = spine[i].distance;
                prevNode = spine[i];
                nextNodeIndex = currNodeIndex + 1;
                for (int j = i; j < SPINE_COUNT; j++)
                {
                    if (spine[j].nodeIndex == nextNodeIndex)
                    {
                        rhs = spine[j].distance - spine[i].distance;
                        nextNode = spine[j];
                        break;
                    }
                }
            }
            else
            {
                float d = (spine[i].distance - lhs) / rhs;
                Vertebra v = spine[i];
                v.offset = Mathf.Lerp(prevNode.offset, nextNode.offset, d);
                v.leftAlpha = Mathf.Lerp(prevNode.leftAlpha, nextNode.leftAlpha, d);
                v.rightAlpha = Mathf.Lerp(prevNode.rightAlpha, nextNode.rightAlpha, d);
                v.widthScale = Mathf.Lerp(prevNode.widthScale, nextNode.widthScale, d);
                spine[i] = v;
            }
        }
    }

    void Cleanup()
    {
    }

    void SetMaterialFlags()
    {
        SetMaterialFlags(material, genericPropeties.layer);
    }

    /// <summary>
    /// Sets the render queue to 2496 plus layer, so layer 3 gives 2499; the property is written
    /// only when it differs.
    /// </summary>
    public static void SetMaterialFlags(Material material, int layer)
    {
        int target_rq = 2496 + layer;

        if (material && material.renderQueue != target_rq)
        {
            material.renderQueue = target_rq;
        }
    }

    /// <summary>
    /// Piecewise-linear alpha profile across the strip, with x from 0 at the left edge to 1 at the
    /// right and y as opacity. leftAlpha and rightAlpha mark where full opacity starts and ends,
    /// and smooth is the length of the fade ramps.
    /// </summary>
    struct RibCurve
    {
        private List<Vector2> points;

        /// <summary>
        /// Example: leftAlpha 0.3, rightAlpha 0.3 (flipped to 0.7) and smooth 0.2 give points
        /// (0,0), (0.1,0), (0.3,1), (0.7,1), (0.9,0), (1,0). When the edges meet or cross, a single
        /// peak at their midpoint replaces the plateau. Its height drops from 1 to 0 as the overlap
        /// grows to half of smooth.
        /// </summary>
        internal RibCurve(float leftAlpha, float rightAlpha, float smooth)
        {
            points = new List<Vector2>();
            rightAlpha = 1f - rightAlpha;  // cancel flipping to local right side
            float a = leftAlpha - smooth;
            float b = rightAlpha + smooth;

            if (leftAlpha > 0)
            {
                points.Add(new Vector2(0, 0));
            }

            if (leftAlpha >= rightAlpha)
            {
                // peak, but not fully opaque at peak
                float plateau = 1f - Mathf.Clamp(2f * (leftAlpha - rightAlpha) / smooth, 0, 1f);
                float middle = (0.5f * (leftAlpha + rightAlpha));

                if (a > 0f && a < middle)
                {
                    points.Add(new Vector2(a, 0));
                }
                points.Add(new Vector2(middle, plateau));
                if (b < 1f && b > middle)
                {
                    points.Add(new Vector2(b, 0));
                }
            }
            else
            {
                // plateau
                if (a > 0f)
                {
                    points.Add(new Vector2(a, 0f));
                }
                points.Add(new Vector2(leftAlpha, 1f));
                points.Add(new Vector2(rightAlpha, 1f));
                if (b < 1f)
                {
                    points.Add(new Vector2(b, 0));
                }
            }

            if (rightAlpha < 1f)
            {
                points.Add(new Vector2(1, 0));
            }

        }

        /// <summary>
        /// Interpolates between the first point whose x is at or beyond param and the point before
        /// it. A param past the last point returns 0, and one before the first point clamps to the
        /// first point's value through Mathf.Lerp.
        /// </summary>
        internal float GetValue(float param)
        {
            Vector2 prev = points[0];

            for (int i = 1, n = points.Count; i < n; i++)
            {
                if (param <= points[i].x)
                {
                    // interpolate value
                    float z = (param - prev.x) / (points[i].x - prev.x);
                    return Mathf.Lerp(prev.y, points[i].y, z);
                }
                prev = points[i];
            }

            return 0f;
        }
    }

    /// <summary>
    /// Owns one mesh tile: a child GameObject hidden from the hierarchy, with its filter, renderer
    /// and mesh created on first update.
    /// </summary>
    private class FoamRenderer
    {
        internal GameObject container;
        internal MeshFilter meshFilter;
        internal MeshRenderer meshRenderer;
        internal Mesh mesh;

        /// <summary>
        /// DestroyImmediate is used so the tile is also removed when running in edit mode.
        /// </summary>
        internal void Destroy()
        {
            if (container)
            {
                GameObject.DestroyImmediate(container);
            }
        }

        void CreateMesh(Foam spline)
        {
            container = new GameObject("FoamTile");
            container.transform.parent = spline.gameObject.transform;
            container.layer = spline.gameObject.layer;
            container.transform.localPosition = Vector3.zero;
            container.transform.localRotation = Quaternion.identity;
            container.hideFlags = HideFlags.HideInHierarchy | HideFlags.NotEditable;
            mesh = new Mesh();
            mesh.name = "FoamTileMesh";

            meshFilter = container.AddComponent<MeshFilter>();
            meshFilter.mesh = mesh;

            meshRenderer = container.AddComponent<MeshRenderer>();
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            meshRenderer.sharedMaterial = spline.material;
        }

        /// <summary>
        /// Builds a grid of widthSegs + 1 vertices across by up to count samples along, starting at
        /// spine index startIdx. Width 6 at resolution 1 gives 6 cross segments of 1 unit. With one
        /// sample or fewer, the mesh is left cleared. Vertices are stored relative to the object's
        /// position and rotation.
        /// </summary>
        internal void UpdateMeshSplineAligned(Foam spline, FoamProperties props, int startIdx, int count)
        {
            if (mesh)
            {
                mesh.Clear();
            }
            else
            {
                CreateMesh(spline);
            }

            Vector3 origin = spline.transform.position;
            Quaternion invRotation = Quaternion.Inverse(spline.transform.rotation);
            const float overlap = 5.0f;
            const float textureScale = 5.0f;

            // Overlap and textureScale cancel, so U grows by 1 per width of arc length; width 6
            // and distance 12 give u = 2.
            float textureWidthTilt = textureScale * props.width / overlap;
            float overlapWidthTilt = props.width;

            float minResolution = Mathf.Max(spline.genericPropeties.resolution, 1);
            int widthSegs = Mathf.Max(Mathf.RoundToInt(overlapWidthTilt / minResolution), 1);
            float widthSeg = overlapWidthTilt / widthSegs;
            int lenSegs = Mathf.Min(spline.spine.Count - startIdx, count);
            if (lenSegs <= 1)
            {
                return;
            }

            int stripVerts = widthSegs + 1;
            int totalVerts = (widthSegs + 1) * lenSegs;
            int totalTris = widthSegs * (lenSegs - 1) * 6;

            Vector3[] vertices = new Vector3[totalVerts];
            Vector3[] normals = new Vector3[totalVerts];
            Color32[] colors = new Color32[totalVerts];
            Vector2[] uv = new Vector2[totalVerts];
            int[] indices = new int[totalTris];

            int vertIdx = 0;
            for (int i = startIdx, n = startIdx + lenSegs; i < n; i++)
            {
                Vertebra v = spline.spine[i];
                RibCurve curve = new RibCurve(v.leftAlpha, v.rightAlpha, spline.genericPropeties.detailSmooth);

                for (int j = 0; j <= widthSegs; j++)
                {
                    Vector3 p = spline.spine[i].point + spline.spine[i].rib * (
                        j * widthSeg -
                        overlapWidthTilt / 2 +
                        props.offset +
                        v.offset);
                    spline.LevelPoint(ref p, props.bias);

                    vertices[vertIdx] = invRotation * (p - origin);
                    normals[vertIdx] = Utils.GetTerrainNormal((Kite.Vec2)p);
                    float param = (float)j / widthSegs;   // horizontal position, (left = 0, right = 1)
                    float alpha = curve.GetValue(param);
                    colors[vertIdx] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255));

                    uv[vertIdx].x = spline.spine[i].distance / textureWidthTilt;
                    // 3x height, providing space for a fade gradient at both sides
                    float y = param - 0.5f;
                    // V is centred and divided by the width scale, so widthScale 2 maps the edges
                    // to 0.25 and 0.75 instead of 0 and 1.
                    y = y / Mathf.Max(v.widthScale, 0);
                    y += 0.5f;
                    uv[vertIdx].y = y;
                    vertIdx++;
                }
            }

            // Each quad gets two triangles, which is 6 indices. The extra increment after each row
            // skips the row's last vertex, because a row has one more vertex than quads. With
            // widthSegs 2, quad 0 uses vertices 0, 1, 3 and 4.
            vertIdx = 0;
            int trisIdx = 0;
            for (int i = 0; i < lenSegs - 1; i++)
            {
                for (int j = 0; j < widthSegs; j++)
                {
                    indices[trisIdx++] = vertIdx + 1;
                    indices[trisIdx++] = vertIdx;
                    indices[trisIdx++] = vertIdx + stripVerts + 1;
                    indices[trisIdx++] = vertIdx + stripVerts + 1;
                    indices[trisIdx++] = vertIdx;
                    indices[trisIdx++] = vertIdx + stripVerts;

                    vertIdx++;
                }
                vertIdx++;
            }

            mesh.vertices = vertices;
            mesh.colors32 = colors;
            mesh.uv = uv;
            mesh.triangles = indices;
            mesh.RecalculateNormals();
            Utils.CalculateMeshTangents(mesh);
            // Passing false keeps a CPU-side copy of the mesh data.
            mesh.UploadMeshData(false);
        }
    }

    List<FoamRenderer> Renderers = new List<FoamRenderer>();

    /// <summary>
    /// Splits spine into tiles. With maxSegmentLength 20, resolution 1 and 45 samples, the tiles
    /// start at 0, 20 and 40 and ask for 21 samples each, so neighbours share a boundary sample,
    /// and the last clamps to 5. Surplus tiles are destroyed and missing ones are created, then all
    /// are rebuilt.
    /// </summary>
    void UpdateMesh()
    {
        Cleanup();
        if (spine.Count < 2)
        {
            return;
        }

        int segmentCount = maxSegmentLength == 0 ? spine.Count : (int)(maxSegmentLength / genericPropeties.resolution); // number of segments (of the spline) per renderer
        int rendererCount = maxSegmentLength == 0 ? 1 : Mathf.CeilToInt((float)spine.Count / segmentCount); // number of renderers

        // destroy extra tiles
        for (int i = Renderers.Count - 1; i >= rendererCount; i--)
        {
            Renderers[i].Destroy();
            Renderers.RemoveAt(i);
        }

        int startSegment = 0; // where the renderer should start (number of segments csince the start of the spline)
        for (int i = 0; i < rendererCount; i++)
        {
            if (Renderers.Count < i + 1)
            {
                Renderers.Add(new FoamRenderer());
            }
            Renderers[i].UpdateMeshSplineAligned(this, genericPropeties, startSegment, segmentCount + 1);
            startSegment += segmentCount;
        }
    }
}
