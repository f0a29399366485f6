/*
 * Draws a minimap UI. It maps world XZ positions into the map rect and back, and crops a level
 * texture and a fog-of-war texture to the level area. It also lays out level-edge fades and border
 * lines, outlines the camera's view as a four-line trapeze, and rotates the map in quarter turns
 * to follow camera yaw. ClientStart reads the level extents that WorldToMiniMap and MiniMapToWorld
 * depend on; before it runs they use a 1024-unit area centred on the origin. ClientUpdate runs
 * each frame: it reads minimap-mode input, eases the zoom, sends pings, redraws trapeze and
 * rotation, then refreshes a tenth of the shared icon list, dropping icons whose target object is
 * gone.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MiniMap : MonoBehaviourSingleton<MiniMap>
{
    /// <summary>
    /// UnitAttacked icons drop their target reference after this many unscaled seconds. A later
    /// refresh pass then destroys them, so with the 10-frame stride removal can lag slightly
    /// behind.
    /// </summary>
    private const float unitAttackedMarkerDuration = 3f;
    /// <summary>
    /// Seconds after which a warning destroys its placeholder target object. The icon itself is
    /// removed on a later pass, once the target reads as destroyed.
    /// </summary>
    private const float warningMarkerDuration = 9f;

    /// <summary>
    /// Rate in scale units per second at which viewGrid moves toward its target scale. Going from 1
    /// to 2 takes 0.1 seconds of unscaled time.
    /// </summary>
    private const float  minimapScaleSpeed = 10f;

    /// <summary>
    /// Uniform viewGrid scale in normal play, and while the left trigger holds minimap mode.
    /// </summary>
    private const float defaultScale = 1f;
    private const float minimapModeScale = 2f;

    /// <summary>
    /// Thickness in UI units of the border lines along the playable limits. It is applied across
    /// each line through sizeDelta.
    /// </summary>
    private const float levelEdgeWidth = 1.5f;

    public RectTransform viewGrid;
    public RectTransform map;
    public RectTransform fow;
    public RectTransform markerStore;
    public RectTransform edgeStore;
    public RectTransform cameraTrapeze;

    public Sprite cameraTrapezeLineSprite;
    public GameObject objectiveMarkerPrefab;
    public GameObject skullObjectiveMarkerPrefab;
    public GameObject unitAttackedPrefab;
    public GameObject warningPrefab;
    public GameObject poiPrefab;
    public GameObject pingPrefab;
    public GameObject pingAttackPrefab;
    public GameObject pingDefensePrefab;
    public AudioClip warningAudioClip;
    public AudioClip airstrikeWarningAudioClip;

    /// <summary>
    /// Viewport corners in order bottom-left, top-left, top-right, bottom-right. Joining
    /// consecutive entries, and the last back to the first, closes the camera trapeze.
    /// </summary>
    private static readonly Vector3[] viewSpaceCorners =
    {
        new Vector3(0f, 0f, 0f),
        new Vector3(0f, 1f, 0f),
        new Vector3(1f, 1f, 0f),
        new Vector3(1f, 0f, 0f)
    };

    /// <summary>
    /// Degrees the camera yaw may drift from the current target map angle before the target snaps
    /// to a new quarter turn. This gap gives hysteresis around the 45-degree bucket borders.
    /// </summary>
    public float mapRotationTresholdAngle = 60f;
    /// <summary>
    /// Largest step per second passed to Kite.Angle.MoveTowards when easing currentMapAngle toward
    /// targetMapAngle.
    /// </summary>
    public float mapRotationSpeed = 300f;
    /// <summary>
    /// targetMapAngle is the snapped quarter-turn goal; currentMapAngle is the eased value actually
    /// applied to the map's rotation.
    /// </summary>
    private Kite.Angle targetMapAngle;
    internal Kite.Angle currentMapAngle;

    public GameObject levelEdgePrefab;
    public GameObject levelEdgeInnerFadePrefab;
    public GameObject levelEdgeOuterFadePrefab;
    /// <summary>
    /// Index 0 to 3 means left, right, bottom, top in each array. UpdateLevelEdge fills them lazily
    /// and reuses them on later calls.
    /// </summary>
    private GameObject[] levelEdges;
    private GameObject[] levelEdgeInnerFades;
    private GameObject[] levelEdgeOuterFades;

    public Color cameraTrapezeColor = Color.white;
    public float cameraTrapezeLineWidth = 3f;
    private Image[] cameraTrapezeLines;
    /// <summary>
    /// Ground points hit by the four corner rays, reused each frame instead of reallocated.
    /// </summary>
    private Vector3[] cameraTrapezePoints;

    /// <summary>
    /// mapTextureSize is the world width covered by the whole map texture, mapSize is the world
    /// width shown inside the map rect, and mapCenter is that area's world XZ centre.
    /// </summary>
    private float mapTextureSize = 1024f;
    private float mapSize = 1024f;
    private Kite.Vec2 mapCenter = Kite.Vec2.zero;

    public AudioSource audioSource;

    public enum MinimapIconType
    {
        ObjectiveMarker = 1,
        UnitAttacked = 2,
        Warning = 3,
        POI = 4,
    }

    /// <summary>
    /// One tracked icon. gameObject is a container under markerStore that holds the instantiated
    /// anim prefab. The container follows targetObject's world position and lives only while that
    /// reference is valid. startTime uses unscaled time and is not set for objective markers.
    /// </summary>
    public class MinimapIcon
    {
        internal MinimapIconType type;

        internal GameObject targetObject;

        internal GameObject gameObject;

        internal RectTransform rect;

        internal GameObject anim;

        internal float startTime;
    }

    /// <summary>
    /// Every live icon. ClientUpdate is the only place entries are removed.
    /// </summary>
    private readonly List<MinimapIcon> icons = new List<MinimapIcon>();

    /// <summary>
    /// isInMinimapMode comes from the left trigger; minimapScale mirrors viewGrid's current x scale
    /// while it eases.
    /// </summary>
    internal bool isInMinimapMode { get; private set; }
    internal float minimapScale { get; private set; }


    internal void ClientStart()
    {
        if (MonoBehaviourSingletonEditMode<LevelLimits>.Instance)
        {
            // The texture spans twice the maximum level extent, centred on the world origin.
            mapTextureSize = MonoBehaviourSingletonEditMode<LevelLimits>.Instance.maximumLevelExtent * 2f;
            mapSize = MonoBehaviourSingletonEditMode<LevelLimits>.Instance.lastMaxSize;
            mapCenter = MonoBehaviourSingletonEditMode<LevelLimits>.Instance.lastCenter;

            UpdateLevelEdge();
            UpdateLevelEdge();
        }

        var mapImage = map.GetComponent<RawImage>();
        if (mapImage)
        {
            // The texture is looked up by the active scene's name. If none is found, whatever
            // texture the RawImage already has is kept and still cropped below.
            var tex = Resources.Load<Texture>("UI/Minimaps/" + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            if (tex)
            {
                mapImage.texture = tex;
            }

            if (mapImage.texture)
            {
                // Crops the texture to the mapSize square around mapCenter. Example:
                // mapTextureSize 1024, mapSize 400, centre x 100 gives uvMin x =
                // (100+512-200)/1024 ≈ 0.402 and uvMax x = 812/1024 ≈ 0.793.
                var uvMin = new Vector2(mapCenter.x + mapTextureSize * 0.5f - mapSize * 0.5f, mapCenter.z + mapTextureSize * 0.5f - mapSize * 0.5f) / mapTextureSize;
                var uvMax = new Vector2(mapCenter.x + mapTextureSize * 0.5f + mapSize * 0.5f, mapCenter.z + mapTextureSize * 0.5f + mapSize * 0.5f) / mapTextureSize;
                mapImage.uvRect = Rect.MinMaxRect(uvMin.x, uvMin.y, uvMax.x, uvMax.y);
            }
        }

        var fowImage = fow.GetComponent<RawImage>();
        fowImage.texture = MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.rawTexture;

        var visMapWidth = MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.visMapWidth;
        var visMapHalf = visMapWidth * 0.5f;
        // Same crop for the fog texture, which covers visMapWidth world units centred on the
        // origin.
        var visMapUvMin = new Vector2(mapCenter.x + visMapHalf - mapSize * 0.5f, mapCenter.z + visMapHalf - mapSize * 0.5f) / visMapWidth;
        var visMapUvMax = new Vector2(mapCenter.x + visMapHalf + mapSize * 0.5f, mapCenter.z + visMapHalf + mapSize * 0.5f) / visMapWidth;
        fowImage.uvRect = Rect.MinMaxRect(visMapUvMin.x, visMapUvMin.y, visMapUvMax.x, visMapUvMax.y);

        fow.gameObject.SetActive(!MonoBehaviourSingletonEditMode<TerrainManager>.Instance.isNavalLevel);

        // Both angles are seeded with the camera's base yaw, so UpdateMapRotation does not animate
        // the map from zero on the first frame.
        float rootAngle = MonoBehaviourSingleton<CameraControl>.instance.baseYaw;
        map.transform.localRotation = Quaternion.AngleAxis(rootAngle, Vector3.forward);

        targetMapAngle = Kite.Angle.FromDegrees(rootAngle);
        currentMapAngle = targetMapAngle;
    }

    /// <summary>
    /// Builds three layers in minimap space. Inner fades fill between the playable limitRect and
    /// the natural limits (the last limits entry). Outer fades fill between the natural limits and
    /// the map rect's edges. Four thin lines trace limitRect. Objects are created only when their
    /// slot is empty, so later calls just resize and move them.
    /// </summary>
    internal void UpdateLevelEdge()
    {
        if (levelEdges == null)
        {
            levelEdges = new GameObject[4];
        }

        if (levelEdgeInnerFades == null)
        {
            levelEdgeInnerFades = new GameObject[4];
        }

        if (levelEdgeOuterFades == null)
        {
            levelEdgeOuterFades = new GameObject[4];
        }

        // Corner names: min is (minX, minZ), minMax is (minX, maxZ), maxMin is (maxX, minZ), max
        // is (maxX, maxZ).
        var limits = MonoBehaviourSingletonEditMode<LevelLimits>.Instance.limitRect;
        var min = WorldToMiniMap(new Vector3(limits.minX, 0f, limits.minZ));
        var minMax = WorldToMiniMap(new Vector3(limits.minX, 0f, limits.maxZ));
        var maxMin = WorldToMiniMap(new Vector3(limits.maxX, 0f, limits.minZ));
        var max = WorldToMiniMap(new Vector3(limits.maxX, 0f, limits.maxZ));

        var naturalLimits = MonoBehaviourSingletonEditMode<LevelLimits>.Instance.limits[Mathf.Max(0, MonoBehaviourSingletonEditMode<LevelLimits>.Instance.limits.Length - 1)];
        var naturalMin = WorldToMiniMap(new Vector3(naturalLimits.minX, 0f, naturalLimits.minZ));
        var naturalMinMax = WorldToMiniMap(new Vector3(naturalLimits.minX, 0f, naturalLimits.maxZ));
        var naturalMaxMin = WorldToMiniMap(new Vector3(naturalLimits.maxX, 0f, naturalLimits.minZ));
        var naturalMax = WorldToMiniMap(new Vector3(naturalLimits.maxX, 0f, naturalLimits.maxZ));

        // Map rect corners, in the same local space that WorldToMiniMap returns.
        var mapMin = map.rect.min;
        var mapMinMax = new Vector2(map.rect.xMin, map.rect.yMax);
        var mapMaxMin = new Vector2(map.rect.xMax, map.rect.yMin);
        var mapMax = map.rect.max;

        if (levelEdgeInnerFades[0] == null)
        {
            levelEdgeInnerFades[0] = Instantiate(levelEdgeInnerFadePrefab, edgeStore);
        }

        levelEdgeInnerFades[0].transform.localScale = Vector3.one;
        ((RectTransform)levelEdgeInnerFades[0].transform).sizeDelta = new Vector2(min.x - naturalMin.x, naturalMinMax.y - naturalMin.y); // left
        // Each fade is sized by sizeDelta and placed by its corner. The left strip spans the full
        // natural height, from the natural left edge to the playable one. Example: naturalMin.x
        // -200 and min.x -150 give a width of 50.
        levelEdgeInnerFades[0].transform.localPosition = naturalMin;

        if (levelEdgeInnerFades[1] == null)
        {
            levelEdgeInnerFades[1] = Instantiate(levelEdgeInnerFadePrefab, edgeStore);
        }
        levelEdgeInnerFades[1].transform.localScale = Vector3.one;
        ((RectTransform)levelEdgeInnerFades[1].transform).sizeDelta = new Vector2(naturalMaxMin.x - maxMin.x, naturalMax.y - naturalMaxMin.y); // right
        levelEdgeInnerFades[1].transform.localPosition = new Vector2(maxMin.x, naturalMaxMin.y);

        if (levelEdgeInnerFades[2] == null)
        {
            levelEdgeInnerFades[2] = Instantiate(levelEdgeInnerFadePrefab, edgeStore);
        }
        levelEdgeInnerFades[2].transform.localScale = Vector3.one;
        ((RectTransform)levelEdgeInnerFades[2].transform).sizeDelta = new Vector2(maxMin.x - min.x, min.y - naturalMin.y); // bottom
        // Bottom and top strips span only the playable width between the side strips, so the
        // corners are not covered twice.
        levelEdgeInnerFades[2].transform.localPosition = new Vector2(min.x, naturalMin.y);

        if (levelEdgeInnerFades[3] == null)
        {
            levelEdgeInnerFades[3] = Instantiate(levelEdgeInnerFadePrefab, edgeStore);
        }
        levelEdgeInnerFades[3].transform.localScale = Vector3.one;
        ((RectTransform)levelEdgeInnerFades[3].transform).sizeDelta = new Vector2(max.x - minMax.x, naturalMinMax.y - minMax.y); // top
        levelEdgeInnerFades[3].transform.localPosition = minMax;

        if (levelEdgeOuterFades[0] == null)
        {
            levelEdgeOuterFades[0] = Instantiate(levelEdgeOuterFadePrefab, edgeStore);
        }

        levelEdgeOuterFades[0].transform.localScale = Vector3.one;
        ((RectTransform)levelEdgeOuterFades[0].transform).sizeDelta = new Vector2(naturalMin.x - mapMin.x, mapMinMax.y - mapMin.y); // left
        // Outer side strips run the full map height from the rect edge to the natural edge. The
        // outer bottom and top strips span only the natural width between them.
        levelEdgeOuterFades[0].transform.localPosition = mapMin;

        if (levelEdgeOuterFades[1] == null)
        {
            levelEdgeOuterFades[1] = Instantiate(levelEdgeOuterFadePrefab, edgeStore);
        }
        levelEdgeOuterFades[1].transform.localScale = Vector3.one;
        ((RectTransform)levelEdgeOuterFades[1].transform).sizeDelta = new Vector2(mapMaxMin.x - naturalMaxMin.x, mapMax.y - mapMaxMin.y); // right
        levelEdgeOuterFades[1].transform.localPosition = new Vector2(naturalMaxMin.x, mapMaxMin.y);

        if (levelEdgeOuterFades[2] == null)
        {
            levelEdgeOuterFades[2] = Instantiate(levelEdgeOuterFadePrefab, edgeStore);
        }
        levelEdgeOuterFades[2].transform.localScale = Vector3.one;
        ((RectTransform)levelEdgeOuterFades[2].transform).sizeDelta = new Vector2(naturalMaxMin.x - naturalMin.x, naturalMin.y - mapMin.y); // bottom
        levelEdgeOuterFades[2].transform.localPosition = new Vector2(naturalMin.x, mapMin.y);

        if (levelEdgeOuterFades[3] == null)
        {
            levelEdgeOuterFades[3] = Instantiate(levelEdgeOuterFadePrefab, edgeStore);
        }
        levelEdgeOuterFades[3].transform.localScale = Vector3.one;
        ((RectTransform)levelEdgeOuterFades[3].transform).sizeDelta = new Vector2(naturalMax.x - naturalMinMax.x, mapMinMax.y - naturalMinMax.y); // top
        levelEdgeOuterFades[3].transform.localPosition = naturalMinMax;

        if (levelEdges[0] == null)
        {
            levelEdges[0] = Instantiate(levelEdgePrefab, edgeStore);
        }

        // The line's length comes from localScale along its axis; sizeDelta keeps the prefab's own
        // size on that axis and sets levelEdgeWidth across it. The line is centred on the midpoint
        // of its two corners.
        levelEdges[0].transform.localScale = new Vector2(1f, minMax.y - min.y); // left
        var oldSizeDelta = ((RectTransform)levelEdges[0].transform).sizeDelta;
        ((RectTransform)levelEdges[0].transform).sizeDelta = new Vector2(levelEdgeWidth, oldSizeDelta.y);
        ((RectTransform)levelEdges[0].transform).anchoredPosition = (min + minMax) * 0.5f;

        if (levelEdges[1] == null)
        {
            levelEdges[1] = Instantiate(levelEdgePrefab, edgeStore);
        }

        levelEdges[1].transform.localScale = new Vector2(1f, max.y - maxMin.y); // right
        oldSizeDelta = ((RectTransform)levelEdges[1].transform).sizeDelta;
        ((RectTransform)levelEdges[1].transform).sizeDelta = new Vector2(levelEdgeWidth, oldSizeDelta.y);
        ((RectTransform)levelEdges[1].transform).anchoredPosition = (maxMin + max) * 0.5f;

        if (levelEdges[2] == null)
        {
            levelEdges[2] = Instantiate(levelEdgePrefab, edgeStore);
        }

        // Horizontal edges swap the roles of the axes: scale x stretches the line, and sizeDelta y
        // is the thickness.
        levelEdges[2].transform.localScale = new Vector2(maxMin.x - min.x, 1f); // bottom
        oldSizeDelta = ((RectTransform)levelEdges[2].transform).sizeDelta;
        ((RectTransform)levelEdges[2].transform).sizeDelta = new Vector2(oldSizeDelta.x, levelEdgeWidth);
        ((RectTransform)levelEdges[2].transform).anchoredPosition = (min + maxMin) * 0.5f;

        if (levelEdges[3] == null)
        {
            levelEdges[3] = Instantiate(levelEdgePrefab, edgeStore);
        }

        levelEdges[3].transform.localScale = new Vector2(max.x - minMax.x, 1f); // top
        oldSizeDelta = ((RectTransform)levelEdges[3].transform).sizeDelta;
        ((RectTransform)levelEdges[3].transform).sizeDelta = new Vector2(oldSizeDelta.x, levelEdgeWidth);
        ((RectTransform)levelEdges[3].transform).anchoredPosition = (minMax + max) * 0.5f;
    }

    /// <summary>
    /// Creates four Image lines under cameraTrapeze on first use. Each frame it intersects the main
    /// 3D camera's corner rays with the horizontal plane at the CameraControl transform's height.
    /// Example: ray origin y 50, plane y 0, direction y -0.5 gives distance 100 along the ray,
    /// landing at y 0.
    /// </summary>
    private void UpdateCameraTrapeze()
    {
        if (cameraTrapezeLines == null)
        {
            cameraTrapezeLines = new Image[4];
            for (int i = 0; i < 4; i++)
            {
                GameObject lineObject = new GameObject(string.Format("TrapezeLine_{0}", i));
                lineObject.transform.parent = cameraTrapeze;
                // Scale is reset after parenting so each line keeps unit scale under
                // cameraTrapeze.
                lineObject.transform.localScale = Vector3.one;
                cameraTrapezeLines[i] = lineObject.AddComponent<Image>();
                cameraTrapezeLines[i].sprite = cameraTrapezeLineSprite;
                cameraTrapezeLines[i].color = cameraTrapezeColor;
            }
        }

        if (cameraTrapezePoints == null)
        {
            cameraTrapezePoints = new Vector3[4];
        }

        // Returns only after allocation, so the lines exist but keep their last layout while there
        // is no camera control.
        if (!MonoBehaviourSingleton<CameraControl>.instance)
        {
            return;
        }

        float baseY = MonoBehaviourSingleton<CameraControl>.instance.transform.position.y;
        for (int i = 0; i < 4; i++)
        {
            Ray cameraPointRay = CameraControl.main3D.ViewportPointToRay(viewSpaceCorners[i]);

            cameraTrapezePoints[i] = cameraPointRay.origin + (cameraPointRay.origin.y - baseY) / -cameraPointRay.direction.y * cameraPointRay.direction;
        }

        // Line i runs from point i+1 to point i. The pivot at left-middle lets positioning at p1
        // and rotating by atan2 lay the line along its segment. Example: p1 (0,0), p2 (0,10) gives
        // length 10 and angle 90.
        for (int i = 0; i < 4; i++)
        {
            Vector2 p1 = WorldToMiniMap(cameraTrapezePoints[(i + 1) % 4]);
            Vector2 p2 = WorldToMiniMap(cameraTrapezePoints[i]);
            Vector2 diff = p2 - p1;
            RectTransform line = cameraTrapezeLines[i].rectTransform;
            line.sizeDelta = new Vector2(diff.magnitude, cameraTrapezeLineWidth);
            line.pivot = new Vector2(0f, 0.5f);
            line.localPosition = p1;

            var angle = Mathf.Atan2(diff.y, diff.x) * Mathf.Rad2Deg;
            line.localRotation = Quaternion.AngleAxis(angle, Vector3.forward);
        }
    }

    /// <summary>
    /// Example: with target 0, a yaw of 50 keeps the target because 50 is not above 60, while a yaw
    /// of 70 snaps it to 90. Easing uses unscaled delta time, so rotation continues when time scale
    /// changes.
    /// </summary>
    private void UpdateMapRotation()
    {
        if (!MonoBehaviourSingleton<CameraControl>.instance)
        {
            return;
        }

        var currentAngle = Kite.Angle.FromDegrees(MonoBehaviourSingleton<CameraControl>.instance.yaw);
        if (Kite.Angle.Abs(currentAngle - targetMapAngle).degrees > mapRotationTresholdAngle)
        {
            targetMapAngle = GetNearest90Angle(currentAngle);
        }

        currentMapAngle = Kite.Angle.MoveTowards(currentMapAngle, targetMapAngle, mapRotationSpeed * Time.unscaledDeltaTime);
        map.transform.localRotation = Quaternion.AngleAxis(currentMapAngle.degrees, Vector3.forward);
    }

    /// <summary>
    /// Buckets are half-open. Anything outside -135 to 135, such as 150 or -160, returns 180.
    /// </summary>
    private static Kite.Angle GetNearest90Angle(Kite.Angle angle)
    {
        var degrees = angle.degrees;

        if (-135f <= degrees && degrees < -45f)
        {
            return Kite.Angle.FromDegrees(-90f);
        }
        else if (-45f <= degrees && degrees < 45f)
        {
            return Kite.Angle.FromDegrees(0f);
        }
        else if (45f <= degrees && degrees < 135f)
        {
            return Kite.Angle.FromDegrees(90f);
        }

        return Kite.Angle.FromDegrees(180f);
    }

    /// <summary>
    /// Does nothing when notifications are off or the unit is already destroyed. The icon follows
    /// the unit. After unitAttackedMarkerDuration the reference is cleared, or it goes earlier if
    /// the unit is destroyed.
    /// </summary>
    internal void RegisterUnitAttacked(Unit unit)
    {
        if (!GameplaySettings.minimapNotificationsEnabled)
            return;

        if (!unit || !unit.gameObject)
            return;

        MinimapIcon minimapIcon = new MinimapIcon();
        minimapIcon.type = MinimapIconType.UnitAttacked;

        minimapIcon.gameObject = new GameObject("UnitAttackedIcon");
        minimapIcon.rect = minimapIcon.gameObject.AddComponent<RectTransform>();
        minimapIcon.rect.SetParent(markerStore);

        // The prefab is instantiated without a parent and then moved into the container; only the
        // container's scale is reset.
        minimapIcon.anim = Instantiate(unitAttackedPrefab);
        minimapIcon.anim.transform.SetParent(minimapIcon.gameObject.transform);

        minimapIcon.gameObject.transform.localScale = new Vector3(1f, 1f, 1f);

        minimapIcon.targetObject = unit.gameObject;
        minimapIcon.startTime = Time.unscaledTime;

        icons.Add(minimapIcon);
    }

    /// <summary>
    /// Warnings follow a new empty object placed at the given position under GameLogic's tempStore.
    /// Destroying that object after warningMarkerDuration is what removes the icon. Ping kinds also
    /// post a chat line for player in multiplayer games.
    /// </summary>
    internal void RegisterWarning(MinimapWarningType type, Vector3 position, PlayerId player = PlayerId.Invalid)
    {
        if (!GameplaySettings.minimapNotificationsEnabled)
            return;

        MinimapIcon minimapIcon = new MinimapIcon();
        minimapIcon.type = MinimapIconType.Warning;

        minimapIcon.gameObject = new GameObject("WarningIcon");
        minimapIcon.rect = minimapIcon.gameObject.AddComponent<RectTransform>();
        minimapIcon.rect.SetParent(markerStore);

        switch (type)
        {
            case MinimapWarningType.Ping:
                minimapIcon.anim = Instantiate(pingPrefab);
                if (Multiplayer.instance.IsMultiplayerGame)
                    MonoBehaviourChatUISingleton<InGameChatUI>.instance.AddChatText(player,
                        MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("PingChatter"), ChatType.Ping, TeamId.Team1, PlayerId.Invalid);
                break;            
            case MinimapWarningType.PingAttack:
                minimapIcon.anim = Instantiate(pingAttackPrefab);
                if (Multiplayer.instance.IsMultiplayerGame)
                    MonoBehaviourChatUISingleton<InGameChatUI>.instance.AddChatText(player,
                        MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("AttackPingChatter"), ChatType.Ping, TeamId.Team1, PlayerId.Invalid);
                break;
            case MinimapWarningType.PingDefense:
                minimapIcon.anim = Instantiate(pingDefensePrefab);
                if (Multiplayer.instance.IsMultiplayerGame)
                    MonoBehaviourChatUISingleton<InGameChatUI>.instance.AddChatText(player,
                        MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("DefensePingChatter"), ChatType.Ping, TeamId.Team1, PlayerId.Invalid);
                break;
            case MinimapWarningType.POI:
                minimapIcon.anim = Instantiate(poiPrefab);

                // Sound is skipped while audioSource is already playing, so overlapping warnings
                // do not stack clips.
                if (!audioSource.isPlaying && GameplaySettings.minimapNotificationsEnabled)
                {
                    audioSource.PlayOneShot(warningAudioClip);
                }
                break;
            case MinimapWarningType.Reinforcement:
                // Reinforcement reuses the POI prefab without a sound.
                minimapIcon.anim = Instantiate(poiPrefab);
                break;
            case MinimapWarningType.AirstrikeWarning:
                minimapIcon.anim = Instantiate(warningPrefab);

                if (!audioSource.isPlaying && GameplaySettings.minimapNotificationsEnabled)
                {
                    audioSource.PlayOneShot(airstrikeWarningAudioClip);
                }
                break;
            default:
                minimapIcon.anim = Instantiate(warningPrefab);
                break;
        }

        minimapIcon.anim.transform.SetParent(minimapIcon.gameObject.transform);

        minimapIcon.gameObject.transform.localScale = new Vector3(1f, 1f, 1f);

        minimapIcon.targetObject = new GameObject("MinimapWarningTarget");
        minimapIcon.targetObject.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform;
        minimapIcon.targetObject.transform.position = position;
        minimapIcon.startTime = Time.unscaledTime;

        icons.Add(minimapIcon);
    }

    /// <summary>
    /// Unlike the other registrations, this ignores the notifications setting. ClientUpdate toggles
    /// visibility from objectiveMarkersOnMinimapEnabled instead. No timeout applies, so the icon
    /// lasts until obj is destroyed.
    /// </summary>
    internal void RegisterObjectiveMarker(GameObject obj, MarkerType markerType)
    {
        MinimapIcon minimapIcon = new MinimapIcon();
        minimapIcon.type = MinimapIconType.ObjectiveMarker;

        minimapIcon.gameObject = new GameObject("ObjectiveMarkerIcon");
        minimapIcon.rect = minimapIcon.gameObject.AddComponent<RectTransform>();
        minimapIcon.rect.SetParent(markerStore);

        // Both skull marker types pick the skull prefab; every other type uses the default
        // objective prefab.
        minimapIcon.anim = Instantiate(markerType == MarkerType.Skull || markerType == MarkerType.SkullRed ? skullObjectiveMarkerPrefab : objectiveMarkerPrefab);
        minimapIcon.anim.transform.SetParent(minimapIcon.gameObject.transform);

        minimapIcon.gameObject.transform.localScale = new Vector3(1f, 1f, 1f);

        minimapIcon.targetObject = obj;

        icons.Add(minimapIcon);
    }

    internal Kite.Vec2 GetWorldPositionFromMousePosition()
    {
        Vector2 mousePos;
        // A null camera is the form used for overlay canvases. The local point is in map's own
        // rotated frame, so the map's rotation is already undone.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(map,Input.mousePosition,null, out mousePos);
        return MiniMapToWorld(mousePos);
    }

    /// <summary>
    /// Inverse of WorldToMiniMap. Example: rect x -100 and width 200, mapSize 400, centre x 100.
    /// Local x 0 gives fraction 0.5 and world x 100; local x 100 gives fraction 1 and world x 300.
    /// </summary>
    internal Kite.Vec2 MiniMapToWorld(Vector2 minimapPos)
    {
        float x = (minimapPos.x - map.rect.x) / map.rect.width;
        float z = (minimapPos.y - map.rect.y) / map.rect.height;

        x = (x - 0.5f) * mapSize + mapCenter.x;
        z = (z - 0.5f) * mapSize + mapCenter.z;

        return new Kite.Vec2(x, z);
    }

    /// <summary>
    /// Ignores worldPos.y. Example with the same numbers: world x 300 gives (200/400+0.5)*200-100 =
    /// 100. Points farther than mapSize/2 from the centre land outside the rect.
    /// </summary>
    internal Vector2 WorldToMiniMap(Vector3 worldPos)
    {
        return new Vector2
        {
            x = ((worldPos.x - mapCenter.x) / mapSize + 0.5f) * map.rect.width + map.rect.x,
            y = ((worldPos.z - mapCenter.z) / mapSize + 0.5f) * map.rect.height + map.rect.y
        };
    }

    internal void ClientUpdate()
    {
        profileUpdate.Begin();

        // Minimap mode is re-read only while none of these menus or popups holds input. Otherwise
        // it keeps its last value.
        if (!MonoBehaviourSingleton<PiePanelUI>.instance.IsActive &&
            !MonoBehaviourSingleton<PiePanelUI>.instance.isLeftStickLocked &&
            MetaGameSingleton<MetaGame>.instance.gameState != MetaGame.GameState.InGameMenu &&
            !MonoBehaviourSingleton<TutorialSystemUI>.instance.isPopupActive &&
            !MonoBehaviourSingleton<ResultsMenuUI>.instance.isActive &&
            !MonoBehaviourSingleton<LoadingUI>.instance
            )
        {
            if (!(MonoBehaviourSingleton<IngameIntroUI>.instance && MonoBehaviourSingleton<IngameIntroUI>.instance.isActive))
            {
                // Example: at 60 fps the scale moves 10/60 ≈ 0.167 per frame, so zooming from 1 to
                // 2 takes six frames.
                isInMinimapMode = Input.GetAxis("TriggerLeft") > 0.1f;
            }
        }

        var effectiveSize = Vector3.one * (isInMinimapMode ? minimapModeScale : defaultScale);
        viewGrid.localScale = Vector3.MoveTowards(viewGrid.localScale, effectiveSize, minimapScaleSpeed * Time.unscaledDeltaTime);
        minimapScale = viewGrid.localScale.x;

        if (Multiplayer.instance.IsMultiplayerGame)
        {
            if (isInMinimapMode)
            {
                // Pings fire on button release, and the else-if chain sends at most one ping per
                // frame.
                if (Input.GetKeyUp(KeyCode.Joystick1Button3))
                {
                    MonoBehaviourSingleton<GameInput>.instance.SendMinimapWarning(MinimapWarningType.Ping);
                }
                else if (Input.GetKeyUp(KeyCode.Joystick1Button1))
                {
                    MonoBehaviourSingleton<GameInput>.instance.SendMinimapWarning(MinimapWarningType.PingAttack);
                }
                else if (Input.GetKeyUp(KeyCode.Joystick1Button0))
                {
                    MonoBehaviourSingleton<GameInput>.instance.SendMinimapWarning(MinimapWarningType.PingDefense);
                }
            }
        }

        if (Multiplayer.instance.IsMultiplayerGame && isInMinimapMode && Input.GetKeyUp(KeyCode.Joystick1Button2))
        {
            MetaGameSingleton<InGameUI>.instance.OnColorModeButtonPressed();
        }

        UpdateCameraTrapeze();
        UpdateMapRotation();

        // Icons are refreshed in a stride of 10, so each is updated once every 10 frames. Example:
        // frame 123 gives offset 3, visiting indices 3, 13, 23 and so on.
        int offset = Time.frameCount % 10;
        for (int i = offset; i < icons.Count; i += 10)
        {
            MinimapIcon minimapIcon = icons[i];

            // Unity's null check catches both destroyed targets and cleared references. After
            // RemoveAt, the i-- then +10 lands on i+9, which is the element that was at i+10, so
            // the stride is kept.
            if (!minimapIcon.targetObject)
            {
                GameObject.Destroy(minimapIcon.gameObject);
                icons.RemoveAt(i);

                i--;
                continue;
            }

            minimapIcon.rect.anchoredPosition = WorldToMiniMap(minimapIcon.targetObject.transform.position);

            if (minimapIcon.type == MinimapIconType.Warning)
            {
                if (Time.unscaledTime > minimapIcon.startTime + warningMarkerDuration)
                {
                    // Destroys the target rather than the icon. The check above removes the icon
                    // on its next pass, ten frames later.
                    Destroy(minimapIcon.targetObject);
                }
            }
            else if (minimapIcon.type == MinimapIconType.ObjectiveMarker)
            {
                // SetActive is called only when the state differs.
                if (minimapIcon.gameObject.activeSelf != GameplaySettings.objectiveMarkersOnMinimapEnabled)
                    minimapIcon.gameObject.SetActive(GameplaySettings.objectiveMarkersOnMinimapEnabled);
            }
            else if (minimapIcon.type == MinimapIconType.UnitAttacked)
            {
                if (Time.unscaledTime > minimapIcon.startTime + unitAttackedMarkerDuration) // delete when event ends
                {
                    // Clearing the reference leaves the unit untouched and removes the icon on its
                    // next pass.
                    minimapIcon.targetObject = null;
                }
            }
        }

        profileUpdate.End();
    }

    /// <summary>
    /// Static, so one profiler section is shared by every instance.
    /// </summary>
    static Profiler.Section profileUpdate = new Profiler.Section("MiniMap.Update", Profiler.Frame.Client);
}
