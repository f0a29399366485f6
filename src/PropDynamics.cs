/*
 * Serialized per-prop record of the terrain it affects: blocks, restrictions, a surface backup and
 * height-map data. Its bounds start inverted, with minimum fields at the largest values and
 * maximum fields at the smallest, until they are widened.
 */
using UnityEngine;
using Kite;

[System.Serializable]
public class PropDynamics
{
    internal const float invalidHeight = 10000;

    [HideInInspector] public int[] affectedBlocks;
    [HideInInspector] public Restriction[] restrictions;
    [HideInInspector] public byte[] surfaceBackup;
    [HideInInspector] public Vec2 minArea = new Vec2(float.PositiveInfinity, float.PositiveInfinity);
    [HideInInspector] public Vec2 maxArea = new Vec2(float.NegativeInfinity, float.NegativeInfinity);

    [HideInInspector] public HeightMapRecord[] affectedHeightmap;

    [HideInInspector] public int heightMapMinX = int.MaxValue;
    [HideInInspector] public int heightMapMinZ = int.MaxValue;
    [HideInInspector] public int heightMapMaxX = int.MinValue;
    [HideInInspector] public int heightMapMaxZ = int.MinValue;
    [HideInInspector] public HeightMapModifier[] heightMaps;
}
