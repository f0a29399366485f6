/*
 * Serialized asset holding a map's surface bytes, terrain, water and visibility arrays, plus block
 * and prop maps. Init allocates the arrays, sizing water like terrain and visibility density like
 * visibility height, and leaves blockMap unset. Clone builds its copy through Init, then copies
 * each array and both maps into it. InitRuntime prepares the maps in a fixed order: block map
 * runtime setup, then prop object resolution, then area map generation.
 */
using Kite;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
[PreferBinarySerialization]
public class SurfaceMap : ScriptableObject
{
	[HideInInspector]
	public byte[] surfaceMap;
	[HideInInspector]
	public float[] terrainHeightMap;
    [HideInInspector]
    public float[] waterHeightMap;
    [HideInInspector]
	public BlockMap blockMap;
    [HideInInspector]
    public float[] visHeightMap;
    [HideInInspector]
    public float[] visDensityMap;
    [HideInInspector]
    public PropMap propMap;

    public void Init( int surfaceMapSize, int heightMapSize, int visMapSize )
    {
        surfaceMap = new byte[surfaceMapSize];
        terrainHeightMap = new float[heightMapSize];
        waterHeightMap = new float[heightMapSize];
        visHeightMap = new float[visMapSize];
        visDensityMap = new float[visMapSize];
        propMap = new PropMap();
        propMap.Init();
    }

    public SurfaceMap Clone()
    {
        SurfaceMap ret = ScriptableObject.CreateInstance<SurfaceMap>();
        ret.Init( this.surfaceMap.Length, this.terrainHeightMap.Length, this.visHeightMap.Length );
        this.surfaceMap.CopyTo( ret.surfaceMap, 0 );
        this.terrainHeightMap.CopyTo( ret.terrainHeightMap, 0 );
        this.waterHeightMap.CopyTo(ret.waterHeightMap, 0);
        this.visHeightMap.CopyTo( ret.visHeightMap, 0 );
        this.visDensityMap.CopyTo( ret.visDensityMap, 0 );
        ret.blockMap = this.blockMap.Clone();
        ret.propMap = this.propMap.CloneData();
        return ret;
    }

    public void InitRuntime()
    {
        this.blockMap.InitRuntime();
        this.propMap.ResolveObjects();
        this.blockMap.GenerateAreaMap();
    }
}
