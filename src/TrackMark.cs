/*
 * Builds a ground track behind a moving object as a world-space line mesh. Each TrackSegment holds
 * a center, side vector, travelled distance and creation time, and parallel lists hold the
 * matching vertex, tangent, UV, color, opacity and index data for the Mesh. ClientUpdate, called
 * by TrackMarkManager, moves the newest segment to the current position and adds a segment when
 * the last span grows too long or turns too far. It also restarts the strip when emission starts
 * or direction reverses, and drops expired segments. The mesh is rebuilt only when segments are
 * added, dropped or discovered.
 */
using Kite;
using UnityEngine;
using System.Collections.Generic;


public class TrackMark : MonoBehaviour
{
    private class TrackSegment
    {
        /// <summary>
        /// A segment is alive until trackMarkLifeTime seconds after its creation.
        /// </summary>
        public bool isAlive { get { return creationTime + GameParams.EffectParams.trackMarkLifeTime > Time.time; } }
        /// <summary>
        /// V coordinate along the track: distance divided by width, then by 4; for example width 1
        /// and 8 units travelled give 2.
        /// </summary>
        public float GetV(float width) { return distance / width / 4f; }

        public Vector3 center;
        public Vector3 side;
        public float distance;
        /// <summary>
        /// Marks the last segment before a gap left by Restart; no index pair joins it to the next
        /// segment.
        /// </summary>
        public bool tail;
        public float creationTime;
        /// <summary>
        /// Whether the local player has seen this point; stored as opacity x.
        /// </summary>
        public bool isDiscovered;
    }

    public enum TrackMarkType
    {
        None,
        Chain,
        Wheel,
        DoubleWheel,
        Foot,
        Mud,
        Snow,
        FootDeepSnow,
    }

    internal bool emit;
    internal Mesh mesh;
    internal Material material;
    internal MaterialPropertyBlock materialProperties;
    internal Bounds bounds;

    const float initialSegmentLength = 0.2f;
    const float maxSegmentLength = 5.0f;
    const float maxSegmentAngle = 10.0f;
    const float minTimeBetweenRecalculateBounds = 5.0f;

    float width = 1f;
    /// <summary>
    /// Square of maxSegmentLength, compared against squared span lengths in ClientUpdate.
    /// </summary>
    float maxSegmentLengthSqr = 5f * 5f;
    /// <summary>
    /// Decides which way the initial segment offset points and whether side vectors use
    /// transform.right or its negation.
    /// </summary>
    bool movingForward = true;
    bool autoDestroy = false;
    bool needsRestart = false;
    /// <summary>
    /// Bounds only grow as segments are added; these two fields limit the shrink in
    /// RecalculateBounds after drops to once per minTimeBetweenRecalculateBounds seconds.
    /// </summary>
    bool droppedSinceLastRecalculate;
    float lastRecalculateTime;
    bool lastEmit;
    /// <summary>
    /// Index i of each per-segment list below refers to the same segment, and drops remove from all
    /// of them together.
    /// </summary>
    List<TrackSegment> trackSegments = new List<TrackSegment>();
    List<Vector3> trackVertices = new List<Vector3>();
    List<Vector4> trackTangents = new List<Vector4>();
    List<Vector2> trackUVs = new List<Vector2>();
    List<Color32> trackColors = new List<Color32>();
    /// <summary>
    /// Pairs of vertex indices for MeshTopology.Lines.
    /// </summary>
    List<int> trackIndices = new List<int>();
    List<Vector4> trackOpacities = new List<Vector4>();

    internal TrackMarkType trackType;

    static private Profiler.Section profileUpdateCurrentSegment = new Profiler.Section("TrackMark.UpdateCurrentSegment", Profiler.Frame.Client);
    static private Profiler.Section profileRecalculateBounds = new Profiler.Section("TrackMark.RecalculateBounds", Profiler.Frame.Client);
    static private Profiler.Section profileUpdateMesh = new Profiler.Section("TrackMark.UpdateMesh", Profiler.Frame.Client);

    void OnDestroy()
    {
        // The Mesh created in Init is not destroyed with the GameObject, so it is released here.
        Destroy(mesh);
    }

    /// <summary>
    /// Segments are built here only if emit is already set; otherwise the first ClientUpdate with
    /// emit on restarts the strip.
    /// </summary>
    internal void Init(float width, TrackMarkType trackType)
    {
        this.width = width;
        this.trackType = trackType;
        material = MonoBehaviourSingleton<TrackMarkManager>.instance.GetTrackMarkMaterial(trackType);
        materialProperties = new MaterialPropertyBlock();
        materialProperties.SetFloat("_TrackWidth", width);

        mesh = new Mesh();
        mesh.name = "TrackMark mesh";

        // Don't call RecalculateBounds() here because then there are no vertices and the bounds would be empty
        // Therefore, use the Transform for the initial bounds
        bounds = new Bounds(transform.position, Vector3.zero);

        if(emit)
            CreateInitialSegments();
    }

    internal void DetachAndStop()
    {
        emit = false;
        autoDestroy = true;
        // Reparenting to the temporary store lets the marks outlive the object that made them, and
        // with autoDestroy the track is removed once its segments have faded.
        transform.parent = MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform;
    }

    internal void RequestRestart()
    {
        needsRestart = true;
    }

    /// <summary>
    /// Starts a new strip with a start segment placed initialSegmentLength behind the current
    /// position (ahead of it when reversing) and a live segment at the position itself.
    /// </summary>
    void CreateInitialSegments()
    {
        var offset = (movingForward? -initialSegmentLength: initialSegmentLength) * transform.forward;
        AddSegment(transform.position + offset, true);
        AddSegment(transform.position);
        UpdateCurrentSegment();
    }

    /// <summary>
    /// A start segment adds no index pair, so it is not joined to the segment before it, and it
    /// skips the mesh rebuild that the following non-start segment performs.
    /// </summary>
    void AddSegment(Vector3 pos, bool start = false)
    {
        var segment = new TrackSegment();
        trackSegments.Add(segment);
        int i = trackSegments.Count-1;

        segment.center = pos;
        segment.side = movingForward? transform.right: -transform.right;
        // The segment must already be in the list, since GetSegmentDistance reads it by index.
        segment.distance = GetSegmentDistance(i);
        segment.creationTime = Time.time;
        segment.isDiscovered = MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.IsPointVisibleByLocalPlayer(pos);
        if(!start)
        {
            trackIndices.Add(i-1);
            trackIndices.Add(i);
        }
        trackVertices.Add(segment.center);
        trackTangents.Add(new Vector4(segment.side.x, segment.side.y, segment.side.z, -1));
        trackUVs.Add(new Vector2(0f, segment.GetV(width)));
        trackColors.Add(MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceEffectMix(segment.center));
        trackOpacities.Add(GetSegmentOpacities(i));
        bounds.Encapsulate(pos);

        if(!start)
            UpdateMesh();
    }

    /// <summary>
    /// Moves the newest segment to the current transform and refreshes its list entries without
    /// rebuilding the mesh. The same values go into the _CurrentSegment material properties, and
    /// UpdateMesh sets _CurrentSegmentIndex to that vertex.
    /// </summary>
    void UpdateCurrentSegment()
    {
        profileUpdateCurrentSegment.Begin();

        int i = trackSegments.Count-1;
        var segment = trackSegments[i];

        segment.center = transform.position;
        segment.side = movingForward? transform.right: -transform.right;
        segment.distance = GetSegmentDistance(i);
        trackVertices[i] = segment.center;
        trackTangents[i] = new Vector4(segment.side.x, segment.side.y, segment.side.z, -1);
        trackUVs[i] = new Vector2(0f, segment.GetV(width));
        trackColors[i] = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceEffectMix(segment.center);
        trackOpacities[i] = GetSegmentOpacities(i);

        materialProperties.SetVector("_CurrentSegmentPosition", trackVertices[i]);
        materialProperties.SetVector("_CurrentSegmentTangent", trackTangents[i]);
        materialProperties.SetVector("_CurrentSegmentUV", trackUVs[i]);
        materialProperties.SetColor("_CurrentSegmentColor", trackColors[i]);
        materialProperties.SetVector("_CurrentSegmentOpacities", trackOpacities[i]);

        profileUpdateCurrentSegment.End();
    }

    /// <summary>
    /// Cumulative path length: the previous segment's distance plus the gap between the two
    /// centers; the first segment is 0.
    /// </summary>
    float GetSegmentDistance(int index)
    {
        if(index > 0)
        {
            var prev = trackSegments[index-1];
            var segment = trackSegments[index];
            return prev.distance + (segment.center - prev.center).magnitude;
        }
        return 0;
    }

    /// <summary>
    /// Packs x = discovered flag, y and z = the surface's diffuse and normal damping, and w =
    /// creation time for comparison with the global _TrackMarkSegmentLifeTime. Snow tracks get zero
    /// damping off snow terrain.
    /// </summary>
    Vector4 GetSegmentOpacities(int index)
    {
        var segment = trackSegments[index];
        var surfaceType = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(segment.center, true);
        var trackDampingDiffuse = surfaceType.trackDampingDiffuse;
        var trackDampingNormal = surfaceType.trackDampingNormal;
        if(trackType == TrackMark.TrackMarkType.Snow && surfaceType.terrain != SurfaceTypes.TerrainType.Snow)
        {
            trackDampingDiffuse = 0f;
            trackDampingNormal = 0f;
        }
        
        return new Vector4(segment.isDiscovered? 1f: 0f, trackDampingDiffuse, trackDampingNormal, segment.creationTime);
    }

    /// <summary>
    /// When not emitting, only fading and destruction run. lastEmit detects emit switching back on,
    /// which restarts the strip, as does having fewer than two segments.
    /// </summary>
    internal void ClientUpdate()
    {
        if(!emit)
        {
            lastEmit = emit;
            DropFadedSegments();
            return;
        }

        if(emit && !lastEmit || trackSegments.Count < 2)
            RequestRestart();
        lastEmit = emit;

        if(needsRestart)
            Restart();

        // True means the track was handed to the manager for destruction, so nothing more may be
        // done with it.
        if(DropFadedSegments())
            return;

        if(trackSegments.Count < 2)
        {
            Debug.LogError("TrackMark: trackSegments.count < 2 in ClientUpdate() where it shouldn't.", this);
            return;
        }

        var lastSegment = trackSegments[trackSegments.Count-1];
        var prevSegment = trackSegments[trackSegments.Count-2];

        if((transform.position - lastSegment.center).sqrMagnitude < Mathf.Epsilon)
            return;

        // dirVector is taken before UpdateCurrentSegment, so it spans the previous and newest
        // segment as they were at the last update.
        Vector3 dirVector = lastSegment.center - prevSegment.center;
        // If forward points against the path beyond a small tolerance, the object has reversed,
        // and the strip restarts with movingForward flipped.
        if((movingForward && Vector3.Dot(transform.forward, dirVector) < -0.01f)
        || (!movingForward && Vector3.Dot(transform.forward, dirVector) > +0.01f))
        {
            movingForward = !movingForward;
            RequestRestart();
            return;
        }

        UpdateCurrentSegment();

        // After the update the newest segment and the current position coincide, so appending
        // there freezes the old segment and starts a new live one.
        if( // distance check
            (dirVector).sqrMagnitude > maxSegmentLengthSqr ||
            // angle check
            Mathf.Abs(Vec2.DirToAngle(lastSegment.side) - Vec2.DirToAngle(prevSegment.side)) > maxSegmentAngle)
        {
            AddSegment(lastSegment.center);
        }
    }

    /// <summary>
    /// Called on frames where visibility updated; sets opacity x to 1 for newly visible segments
    /// and rebuilds the mesh only if any changed.
    /// </summary>
    internal void DiscoverSegments()
    {
        bool changed = false;
        for(int i = 0, c = trackSegments.Count; i < c; ++i)
        {
            TrackSegment segment = trackSegments[i];
            if(!segment.isDiscovered && MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.IsPointVisibleByLocalPlayer(segment.center))
            {
                segment.isDiscovered = true;
                trackOpacities[i] = new Vector4(1f, trackOpacities[i].y, trackOpacities[i].z, trackOpacities[i].w);
                changed = true;
            }
        }
        if(changed)
            UpdateMesh();
    }

    void Restart()
    {
        needsRestart = false;

        // The old strip ends at this tail, so the new start segment is not linked to it.
        if(trackSegments.Count > 0)
            trackSegments[trackSegments.Count-1].tail = true;

        CreateInitialSegments();
    }

    /// <summary>
    /// Segment 0 is dropped once segment 1 has expired, always keeping two. With segments created
    /// at 0, 3 and 6 s and a 5 s lifetime, at 8.5 s segment 0 goes, while old segment 2 (alive
    /// until 11 s) stops the loop.
    /// </summary>
    bool DropFadedSegments()
    {
        bool droppedSegments = false;
        while(trackSegments.Count > 2 && !trackSegments[1].isAlive)
        {
            DropOldestSegment();
            droppedSegments = true;
        }

        if(droppedSegments)
            UpdateMesh();

        // With autoDestroy the track is destroyed once fewer than two segments remain or the
        // oldest span has expired.
        if(autoDestroy &&
          (trackSegments.Count < 2 || !trackSegments[1].isAlive))
        {
            MonoBehaviourSingleton<TrackMarkManager>.instance.DestroyTrackMark(this);
            return true;
        }

        if(droppedSinceLastRecalculate && Time.time > lastRecalculateTime + minTimeBetweenRecalculateBounds)
            RecalculateBounds();
        
        return false;
    }

    void DropOldestSegment()
    {
        // The first index pair is the line from segment 0 to 1, unless segment 0 is a tail and no
        // such pair exists. The remaining indices then shift down by one to follow the removed
        // vertex.
        if(!trackSegments[0].tail)
            trackIndices.RemoveRange(0, 2);

        for(int i = 0, c = trackIndices.Count; i < c; ++i)
            trackIndices[i]--;

        trackSegments.RemoveAt(0);
        trackVertices.RemoveAt(0);
        trackTangents.RemoveAt(0);
        trackUVs.RemoveAt(0);
        trackColors.RemoveAt(0);
        trackOpacities.RemoveAt(0);

        droppedSinceLastRecalculate = true;
    }

    void RecalculateBounds()
    {
        profileRecalculateBounds.Begin();

        // Restarting from the transform position keeps the object inside the bounds even when few
        // segments remain.
        bounds.center = transform.position;
        bounds.size = Vector3.zero;
        foreach(var segment in trackSegments)
            bounds.Encapsulate(segment.center);

        droppedSinceLastRecalculate = false;
        lastRecalculateTime = Time.time;

        profileRecalculateBounds.End();
    }

    /// <summary>
    /// Rebuilds the whole mesh from the lists; the opacities go into UV channel 1 as four
    /// components.
    /// </summary>
    void UpdateMesh()
    {
        profileUpdateMesh.Begin();

        mesh.Clear();

        mesh.SetVertices(trackVertices);
        mesh.SetTangents(trackTangents);
        mesh.SetUVs(0, trackUVs);
        mesh.SetUVs(1, trackOpacities);
        mesh.SetColors(trackColors);
        mesh.SetIndices(trackIndices.ToArray(), MeshTopology.Lines, 0);

        materialProperties.SetFloat("_CurrentSegmentIndex", trackVertices.Count-1);

        profileUpdateMesh.End();
    }
}
