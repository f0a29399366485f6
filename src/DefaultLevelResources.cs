/*
 * Groups prefab, texture, material, unit prototype and music-container references under the Basic,
 * Camera, Terrain, Weather, Design and Audio inspector headers in one ScriptableObject asset.
 */
using UnityEngine;

/// <summary>
/// CreateAssetMenu adds an Assets &gt; Create &gt; Kite &gt; Default Level Resources Asset entry
/// that makes a new DefaultLevelResources.asset.
/// </summary>
[CreateAssetMenu(fileName = "DefaultLevelResources.asset", menuName = "Kite/Default Level Resources Asset", order = 11)]
public class DefaultLevelResources : ScriptableObject
{
    [Header("Basic")]
    public GameObject sunlightPrefab;
    public GameObject gameLogicPrefab;

    [Header("Camera")]
    public GameObject cameraPrefab;
    public GameObject cameraWithRainPrefab;
    public GameObject cameraWithSnowPrefab;

    [Header("Terrain")]
    public Texture2D terrainColorTexture;
    public Texture2D terrainNormalTexture;
    public Material terrainMaterial;

    [Header("Weather")]
    public Material skyboxMaterial;

    [Header("Design")]
    public UnitPrototype defaultUnitPrototype;
    public GameObject locationPrefab;
    public GameObject levelSketchPrefab;

    [Header("Audio")]
    public GameObject emptyLevelMusicContainerPrefab;
}
