/*
 * Owns all active TrackMarks: it creates them attached to a unit's transform, updates them, and
 * draws them into the deferred G-buffer through one CommandBuffer per camera. ClientUpdate sets
 * the global lifetime shader value and runs segment discovery on frames where visibility updated.
 * It then lets each track advance or fade and refills the draw commands; while paused only drawing
 * runs. Tracks remove themselves through DestroyTrackMark from inside their own update.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;


public class TrackMarkManager : MonoBehaviourSingleton<TrackMarkManager>
{
    [System.Serializable]
    public class TrackMarkMaterialCollection
    {
        public Material tankTrack;
        public Material tankTrackSnow;
        public Material wheelMark;
        public Material wheelMarkSnow;
        public Material doubleWheelMark;
        public Material doubleWheelMarkSnow;
        public Material footPrint;
        public Material footPrintDeepSnow;
        public Material deepMudTrace;
        public Material deepSnowTrace;
    }

    public TrackMarkMaterialCollection materials;

    List<TrackMark> trackMarks = new List<TrackMark>();
    Dictionary<Camera, CommandBuffer> cameras = new Dictionary<Camera, CommandBuffer>();
    /// <summary>
    /// Color targets for the draw are G-buffer 0 (albedo) and 2 (normals), with the camera target
    /// used for depth.
    /// </summary>
    readonly RenderTargetIdentifier[] gbuffer0and2 = new RenderTargetIdentifier[] {BuiltinRenderTextureType.GBuffer0, BuiltinRenderTextureType.GBuffer2};

    static private Profiler.Section profileDiscoverTrackMarkSegments = new Profiler.Section("TrackMarkManager.DiscoverTrackMarkSegments", Profiler.Frame.Client);
    static private Profiler.Section profileUpdateTrackMarks = new Profiler.Section("TrackMarkManager.UpdateTrackMarks", Profiler.Frame.Client);
    static private Profiler.Section profileDrawTracks = new Profiler.Section("TrackMarkManager.DrawTracks", Profiler.Frame.Client);
    static private Profiler.Section profileClientUpdateDrawMesh = new Profiler.Section("TrackMarkManager.ClientUpdate/DrawMesh", Profiler.Frame.Client);

    /// <summary>
    /// The world pose starts at the attach point. Wheel tracks are parented to the attach point's
    /// parent and all other types to the attach point itself.
    /// </summary>
    internal TrackMark CreateTrackMark(UnitPrototype unitPrototype, Transform attach, TrackMark.TrackMarkType trackType)
    {
        GameObject go = new GameObject("TrackMark");
        go.transform.position = attach.position;
        go.transform.rotation = attach.rotation;

        if(trackType == TrackMark.TrackMarkType.Wheel || trackType == TrackMark.TrackMarkType.DoubleWheel)
            go.transform.parent = attach.parent;
        else
            go.transform.parent = attach;
        
        var trackMark = go.AddComponent<TrackMark>();
        // The new track does not emit until its emit flag is set.
        trackMark.Init(GetTrackMarkWidth(unitPrototype, trackType), trackType);

        AddTrackMark(trackMark);
        return trackMark;
    }

    void AddTrackMark(TrackMark track)
    {
        // Removing first keeps a track from being listed twice.
        trackMarks.Remove(track);
        trackMarks.Add(track);
    }

    internal void DestroyTrackMark(TrackMark track)
    {
        trackMarks.Remove(track);
        GameObject.Destroy(track.gameObject);
    }

    /// <summary>
    /// Chain and wheel types pick their snow material from the weather's enableSnow when Init calls
    /// this. None returns null, and DrawTracks skips tracks without a material.
    /// </summary>
    internal Material GetTrackMarkMaterial(TrackMark.TrackMarkType type)
    {
        switch(type)
        {
            case TrackMark.TrackMarkType.Chain: return MonoBehaviourSingletonEditMode<WeatherControl>.Instance.enableSnow? materials.tankTrackSnow: materials.tankTrack;
            case TrackMark.TrackMarkType.Wheel: return MonoBehaviourSingletonEditMode<WeatherControl>.Instance.enableSnow? materials.wheelMarkSnow: materials.wheelMark;
            case TrackMark.TrackMarkType.DoubleWheel: return MonoBehaviourSingletonEditMode<WeatherControl>.Instance.enableSnow? materials.doubleWheelMarkSnow: materials.doubleWheelMark;
            case TrackMark.TrackMarkType.Foot: return materials.footPrint;
            case TrackMark.TrackMarkType.FootDeepSnow: return materials.footPrintDeepSnow;
            case TrackMark.TrackMarkType.Mud: return materials.deepMudTrace;
            case TrackMark.TrackMarkType.Snow: return materials.deepSnowTrace;
            default: return null;
        }
    }

    /// <summary>
    /// Chain and wheel widths scale the prototype's track width, feet use a fixed width, and mud
    /// and snow traces use 0.8 of the unit size; None falls back to 1.
    /// </summary>
    static float GetTrackMarkWidth(UnitPrototype unitPrototype, TrackMark.TrackMarkType type)
    {
        switch(type)
        {
            case TrackMark.TrackMarkType.Chain:
            case TrackMark.TrackMarkType.Wheel:
            case TrackMark.TrackMarkType.DoubleWheel: return unitPrototype.feedback.trackWidth * 8.421053f / 4f; // scaling factor needed
            case TrackMark.TrackMarkType.Foot:
            case TrackMark.TrackMarkType.FootDeepSnow: return 1.0526316f;
            case TrackMark.TrackMarkType.Mud:
            case TrackMark.TrackMarkType.Snow: return unitPrototype.unitSize * 0.8f;
        }
        return 1f;
    }

    void OnDisable()
    {
        // Destroyed cameras test false and are skipped when detaching buffers.
        foreach(var cmd in cameras)
        {
            if(cmd.Key)
                cmd.Key.RemoveCommandBuffer(CameraEvent.BeforeReflections, cmd.Value);
        }
    }
    
    internal void ClientUpdate()
    {
        Shader.SetGlobalFloat("_TrackMarkSegmentLifeTime", GameParams.EffectParams.trackMarkLifeTime);

        if(MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.updatedThisFrame)
        {
            profileDiscoverTrackMarkSegments.Begin();
            DiscoverTrackMarkSegments();
            profileDiscoverTrackMarkSegments.End();
        }

        profileUpdateTrackMarks.Begin();
        UpdateTrackMarks();
        profileUpdateTrackMarks.End();

        profileDrawTracks.Begin();
        DrawTracks();
        profileDrawTracks.End();
    }

    internal void ClientUpdateWhenPaused()
    {
        profileDrawTracks.Begin();
        DrawTracks();
        profileDrawTracks.End();
    }

    void DiscoverTrackMarkSegments()
    {
        foreach(var trackMark in trackMarks)
            trackMark.DiscoverSegments();
    }

    void UpdateTrackMarks()
    {
        // Walks backwards because a track's ClientUpdate can call DestroyTrackMark and remove
        // itself from this list; destroyed tracks that compare equal to null are dropped here too.
        for(int i = trackMarks.Count-1; i >= 0; --i)
            if(trackMarks[i] != null)
                trackMarks[i].ClientUpdate();
            else
                trackMarks.Remove(trackMarks[i]); // cleanup lost references
    }

    void DrawTracks()
    {
        // Uses the camera currently rendering; when that is the main camera and a 3D main camera
        // exists, the buffer goes on the 3D camera instead.
        var camera = Camera.current;
        if(!camera)
            return;
        if(camera == CameraControl.main && CameraControl.main3D)
            camera = CameraControl.main3D;

        // Each camera gets one buffer, added once at BeforeReflections, then cleared and refilled
        // on every call.
        CommandBuffer commandBuffer = null;
        if(cameras.ContainsKey(camera))
        {
            commandBuffer = cameras[camera];
            commandBuffer.Clear();
        }
        else
        {
            commandBuffer = new CommandBuffer();
            commandBuffer.name = "Track marks";
            cameras[camera] = commandBuffer;
            camera.AddCommandBuffer(CameraEvent.BeforeReflections, commandBuffer);
        }

        commandBuffer.SetRenderTarget(gbuffer0and2, BuiltinRenderTextureType.CameraTarget);
        
        foreach(var track in trackMarks)
        {
            if(track.mesh && track.material)
            {
                // Only tracks whose bounds pass the main camera frustum check (result below 1) are
                // drawn. The identity matrix is used because track vertices are stored in world
                // space.
                if(MonoBehaviourSingleton<CameraControl>.instance.mainCameraFrustum.CheckBounds(track.bounds) < 1)
                {
                    profileClientUpdateDrawMesh.Begin();
                    commandBuffer.DrawMesh(track.mesh, Matrix4x4.identity, track.material, 0, -1, track.materialProperties);
                    profileClientUpdateDrawMesh.End();
                }
            }
        }
    }
}
