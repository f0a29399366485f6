/*
 * Holds a level's playable rectangles and shows their edges. limits is an ordered list of stages,
 * with currentLimits as the active index. ServerStart resets it to the first stage;
 * IncreaseLevelLimits steps forward and refreshes visibility and block-map edges, and the queued
 * event later rebuilds the border meshes and minimap edge. Borders are four thin TerrainArea
 * strips per rectangle: in play only the inner or current rectangle is drawn, in the editor every
 * stage plus the inner one. Position tests, shader globals and editor gizmos read the same
 * rectangles.
 */
using System.Collections.Generic;
using Kite;
using UnityEngine;

public class LevelLimits : MonoBehaviourSingletonEditMode<LevelLimits> {
    [System.Serializable]
    public class LevelRect {
        /// <summary>
        /// Bounds are whole world units on the X/Z plane; the defaults give a 1000 by 1000 square
        /// centred on the origin.
        /// </summary>
        public int minX = -500;
        public int maxX = 500;
        public int minZ = -500;
        public int maxZ = 500;

        public Vec2 Center {
            get {
                // For minX -500 and maxX 300, the centre x is -100.
                return new Vec2((minX + maxX)*0.5f, (minZ + maxZ)*0.5f);
            }
        }
    
        public Vec2 Size {
            get {
                return new Vec2(maxX - minX, maxZ - minZ);
            }
        }

        public Vec2 Extents {
            get {
                return Size*0.5f;
            }
        }
    }

    public enum LevelOrientation
    {
        Original,
        Rotated90,
        Rotated180,
        RotatedMinus90
    }

    const int defaultWidth = 1000;
    const int defaultHeight = 1000;
    public LevelRect[] limits;
    public LevelRect[] innerLimits;
    public LevelOrientation levelOrientation = LevelOrientation.Original;
    LevelOrientation oldLevelOrientation = LevelOrientation.Original;
    public int borderWidth = 1;
    public Material material;

    const float levelLimitsFadeWidth = 20.0f;

    /// <summary>
    /// Index into limits of the active stage; only ServerStart and IncreaseLevelLimits change it.
    /// </summary>
    internal int currentLimits = 0;
    
    MaterialPropertyBlock materialProperties;

    List<TerrainArea> areas = new List<TerrainArea>();

    bool dirty;
    public float gizmoHeight = 100;
    internal void ServerStart () {
        currentLimits = 0;
        UpdateAreas();
    }
    
    [ContextMenu("Increase level limts")]
    internal void IncreaseLevelLimits() {
        // Stops at the last stage, so further calls do nothing and queue no event.
        if (currentLimits < limits.Length-1) {
            currentLimits++;
            VisibilitySystem.InvalidateVisCache();
			MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.UpdateMapBorder ();
            MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.UpdateMapEdge (true);
            // Mesh and minimap updates wait for this event, which calls back into
            // OnIncreaseLevelLimits.
            GameLogic.instance.AddEvent (new OnIncreaseLevelLimits ());
        }
    }

    internal void OnIncreaseLevelLimits() {
        UpdateAreas();
        MiniMap.instance.UpdateLevelEdge ();
    }
    
    internal void OnLevelLoaded() {
		MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.CreateMapBorder ();
		MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.UpdateMapBorder ();
        MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.UpdateMapEdge (false);

        UpdateAreas();
        MiniMap.instance.UpdateLevelEdge ();
    }

    internal LevelRect limitRect {
        get {
            return limits[currentLimits];
        }
    }

    /// <summary>
    /// Half-open test: a point exactly on minX or minZ is inside, while one on maxX or maxZ is
    /// outside.
    /// </summary>
    internal bool IsInside(Vec2 pos)
    {
        LevelRect rect = limitRect;
        return (pos.x >= rect.minX && pos.x < rect.maxX && pos.z >= rect.minZ && pos.z < rect.maxZ);
    }

    internal bool IsInsideInnner(Vec2 pos)
    {
        // No inner rectangle means no inner restriction, and only the first entry is ever used.
        if (innerLimits == null || innerLimits.Length<=0)
        {
            return true;
        }
        LevelRect rect = innerLimits[0];
        return (pos.x >= rect.minX && pos.x < rect.maxX && pos.z >= rect.minZ && pos.z < rect.maxZ);
    }

    /// <summary>
    /// Largest absolute coordinate of the final stage. For minX -600, maxX 400, minZ -300, maxZ 500
    /// this is max(600, 400) against max(300, 500), so 600.
    /// </summary>
    public float maximumLevelExtent
    {
        get
        {
            LevelRect rect = limits[limits.Length - 1];
            return Mathf.Max(Mathf.Max(-rect.minX, rect.maxX), Mathf.Max(-rect.minZ, rect.maxZ));
        }
    }

    /// <summary>
    /// Longer side of the final stage; 1000 by 800 gives 1000.
    /// </summary>
    internal float lastMaxSize
    {
        get
        {
            LevelRect rect = limits[limits.Length - 1];
            return Mathf.Max(rect.maxX - rect.minX, rect.maxZ - rect.minZ);
        }
    }

    internal Vec2 lastCenter
    {
        get
        {
            LevelRect rect = limits[limits.Length - 1];
            return (new Vec2(rect.minX, rect.minZ) + new Vec2(rect.maxX, rect.maxZ)) * 0.5f;
        }
    }

    /// <summary>
    /// Shaders receive the current stage, not the inner rectangle, with y fixed at 0.
    /// </summary>
    internal void UpdateShaderVariables () {
        Shader.SetGlobalVector ("_LevelLimitsMin", new Vector3(limitRect.minX, 0, limitRect.minZ) );
        Shader.SetGlobalVector ("_LevelLimitsMax", new Vector3(limitRect.maxX, 0, limitRect.maxZ) );
    }

    void UpdateAreas () {
        UpdateShaderVariables();
        // Four strips per rectangle: one rectangle in play, and in the editor every stage plus an
        // optional inner rectangle.
        int areaCount = Application.isPlaying ? 4 : limits.Length*4;
        if (!Application.isPlaying && innerLimits != null && innerLimits.Length>0)
        {
            areaCount += 4;
        }
        // Surplus strips are destroyed before leaving the list. areaCount is always a multiple of
        // four, so the loop below, which adds four at a time, lands exactly on it.
        if (areaCount < areas.Count) {
            for (int i = areaCount; i < areas.Count; i++) {
                DeleteArea(areas[i]);
            }
            areas.RemoveRange(areaCount, areas.Count - areaCount);
        }
        while (areas.Count < areaCount) {
            areas.Add(CreateArea());
            areas.Add(CreateArea());
            areas.Add(CreateArea());
            areas.Add(CreateArea());
        }
        // In play, the inner rectangle takes precedence over the current stage and occupies slot
        // 0.
        if (Application.isPlaying) {
            if (innerLimits != null && innerLimits.Length > 0)
            {
                UpdateLimits(innerLimits[0], 0);
            }
            else
            {
                UpdateLimits(limits[currentLimits], 0);
            }
        } else {
            for (int j = 0; j < limits.Length; j++) {
                UpdateLimits(limits[j], j);
            }
            if (innerLimits != null && innerLimits.Length > 0) {
            	// The inner rectangle uses the slot after the last stage.
            	UpdateLimits(innerLimits[0], limits.Length);
            }
        }

    }

    /// <summary>
    /// Scales the material's own alpha, so 0.5 on an alpha of 0.8 gives 0.4. Only strips that exist
    /// at the time of the call receive the block.
    /// </summary>
    internal void SetLevelBorderAlpha (float alpha) {
        if (materialProperties == null ) {
            materialProperties = new MaterialPropertyBlock ();
        }
        Color c = material.color;
        c.a *= alpha;
        materialProperties.SetColor("_Color", c);
        foreach (var area in areas) {
            area.meshRenderer.SetPropertyBlock(materialProperties);
        }
    }

    TerrainArea CreateArea() {
        GameObject go = new GameObject ("LevelBorder");
        go.transform.parent = transform;
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        // Hidden from the hierarchy and never saved with the scene, so only UpdateAreas manages
        // these objects.
        go.hideFlags = HideFlags.HideAndDontSave;

		TerrainArea terrainArea = go.AddComponent<TerrainArea> ();
		terrainArea.material = material;
		return terrainArea;
    }

    void DeleteArea(TerrainArea area) {
        // Destroy is not allowed outside play mode, so the editor path uses DestroyImmediate.
        if (Application.isPlaying) {
            Destroy(area.gameObject);
        } else {
            DestroyImmediate(area.gameObject);
        }
    }

    /// <summary>
    /// Strips for rectangle i occupy areas[i*4] through areas[i*4+3]. Left and right strips span
    /// the full depth, while bottom and top run between them so the corners aren't covered twice.
    /// With borderWidth 1 and x from -500 to 500, the bottom strip spans x -499 to 499.
    /// </summary>
    void UpdateLimits (LevelRect rect, int i) {
        TerrainArea area;

        area = areas[i*4+0];
        area.xmin = rect.minX;
        area.xmax = rect.minX + borderWidth;
        area.zmin = rect.minZ;
        area.zmax = rect.maxZ; 
        area.UpdateMesh();
        
        area = areas[i*4+1];
        area.xmin = rect.maxX - borderWidth;
        area.xmax = rect.maxX;
        area.zmin = rect.minZ;
        area.zmax = rect.maxZ;
        area.UpdateMesh();
        
        area = areas[i*4+2];
        area.xmin = rect.minX + borderWidth;
        area.xmax = rect.maxX - borderWidth;
        area.zmin = rect.minZ;
        area.zmax = rect.minZ + borderWidth; 
        area.UpdateMesh();
        
        area = areas[i*4+3];
        area.xmin = rect.minX + borderWidth;
        area.xmax = rect.maxX - borderWidth;
        area.zmin = rect.maxZ - borderWidth; 
        area.zmax = rect.maxZ; 
        area.UpdateMesh();
    }

    /// <summary>
    /// Draws four flat walls of height gizmoHeight around the final stage, pushed outward by the
    /// fade width; CeilToInt(20.0) adds 20 units per side.
    /// </summary>
    void OnDrawGizmos () {
        LevelRect rect = limits[limits.Length-1];
        LevelRect levelRectWithFade = new LevelRect ();
        levelRectWithFade.minX = (int) rect.minX - Mathf.CeilToInt (levelLimitsFadeWidth);
        levelRectWithFade.maxX = (int) rect.maxX + Mathf.CeilToInt (levelLimitsFadeWidth);
        levelRectWithFade.minZ = (int) rect.minZ - Mathf.CeilToInt (levelLimitsFadeWidth);
        levelRectWithFade.maxZ = (int) rect.maxZ + Mathf.CeilToInt (levelLimitsFadeWidth);

        Vec2 a = new Vec2 (levelRectWithFade.minX, levelRectWithFade.minZ);
        Vec2 b = new Vec2 (levelRectWithFade.maxX, levelRectWithFade.minZ);
        Vec2 c = new Vec2 (levelRectWithFade.minX, levelRectWithFade.maxZ);
        Vec2 d = new Vec2 (levelRectWithFade.maxX, levelRectWithFade.maxZ);
		Gizmos.color = new UnityEngine.Color (0, 0, 0, 0.5f);
        Gizmos.DrawCube ((a + b) * 0.5f, new Vector3 (levelRectWithFade.Size.x, gizmoHeight, 0));
		Gizmos.DrawCube ((c + d) * 0.5f, new Vector3 (levelRectWithFade.Size.x, gizmoHeight, 0));
		Gizmos.DrawCube ((a + c) * 0.5f, new Vector3 (0, gizmoHeight, levelRectWithFade.Size.z));
		Gizmos.DrawCube ((b + d) * 0.5f, new Vector3 (0, gizmoHeight, levelRectWithFade.Size.z));
    }
}
