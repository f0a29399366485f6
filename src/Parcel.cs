/*
 * Divides the active terrain into fixed-size rectangular parcels and answers which parcel holds a
 * point or whether a segment crosses one. A parcel stores only its size and grid indices; its
 * world bounds are recomputed on each access from the active terrain position, so moving the
 * terrain moves every parcel. ParcelGrid builds the flat parcel array column by column, looks
 * parcels up by index or world point, and draws grid lines for debugging.
 */
using System;
using UnityEngine;
using Kite;

[Serializable]
public class Parcel
{
    public int width;
    public int height;

    public int gridPositionX;
    public int gridPositionZ;

    internal Parcel(int width, int height)
    {
        this.width = width;
        this.height = height;
    }

    /// <summary>
    /// The terrain position is floored, so bounds are integers. Example: terrain x -100.5, width
    /// 16, gridPositionX 2 gives MinX -69 and MaxX -53.
    /// </summary>
    internal int MinX { get { return Mathf.FloorToInt(Terrain.activeTerrain.GetPosition().x) + gridPositionX * width; } }
    internal int MaxX { get { return Mathf.FloorToInt(Terrain.activeTerrain.GetPosition().x) + (gridPositionX + 1) * width; } }
    internal int MinZ { get { return Mathf.FloorToInt(Terrain.activeTerrain.GetPosition().z) + gridPositionZ * height; } }
    internal int MaxZ { get { return Mathf.FloorToInt(Terrain.activeTerrain.GetPosition().z) + (gridPositionZ + 1) * height; } }

    internal Vec2 bottomLeftCorner { get { return new Vec2(MinX, MinZ); } }
    internal Vec2 topRightCorner { get { return new Vec2(MaxX, MaxZ); } }
    internal Vec2 center { get { return (bottomLeftCorner + topRightCorner) * 0.5f; } }

    /// <summary>
    /// Bounds are inclusive, so a point on a shared edge is inside both neighbours; tolerance
    /// widens every side equally.
    /// </summary>
    internal bool IsPointInside(Vec2 point, float tolerance = 0f)
    {
        return (MinX - tolerance <= point.x && point.x <= MaxX + tolerance) && (MinZ - tolerance <= point.z && point.z <= MaxZ + tolerance);
    }

    /// <summary>
    /// Rejects when all four corners give the same IsPointOnPositiveSide result, then when both
    /// endpoints lie past the same edge; anything left counts as crossing.
    /// </summary>
    internal bool SegmentIntersection(Segment segment)
    {
        if(segment.IsPointOnPositiveSide(new Vec2(MinX, MinZ)) && segment.IsPointOnPositiveSide(new Vec2(MinX, MaxZ)) &&
            segment.IsPointOnPositiveSide(new Vec2(MaxX, MinZ)) && segment.IsPointOnPositiveSide(new Vec2(MaxX, MaxZ)))
        {
            return false;
        }

        if (!segment.IsPointOnPositiveSide(new Vec2(MinX, MinZ)) && !segment.IsPointOnPositiveSide(new Vec2(MinX, MaxZ)) &&
            !segment.IsPointOnPositiveSide(new Vec2(MaxX, MinZ)) && !segment.IsPointOnPositiveSide(new Vec2(MaxX, MaxZ)))
        {
            return false;
        }

        // Segment lies entirely outside the X or Z bounds
        if ((segment.P1.x < MinX && segment.P2.x < MinX) || (segment.P1.x > MaxX && segment.P2.x > MaxX) ||
            (segment.P1.z < MinZ && segment.P2.z < MinZ) || (segment.P1.z > MaxZ && segment.P2.z > MaxZ))
        {
            return false;
        }

        return true;
    }
}

[Serializable]
public class ParcelGrid
{
    public int parcelWidth;
    public int parcelHeight;

    private int parcelColumnCount;
    private int parcelRowCount;

    public Parcel[] parcels;

    internal ParcelGrid(int parcelWidth = 16, int parcelHeight = 16)
    {
        this.parcelWidth = parcelWidth;
        this.parcelHeight = parcelHeight;

        // Rounded up so a partial strip at the far edge still gets a parcel.
        parcelColumnCount = Mathf.CeilToInt((float)TerrainManager.Instance.mapWidth / (float)parcelWidth);
        parcelRowCount = Mathf.CeilToInt((float)TerrainManager.Instance.mapWidth / (float)parcelHeight);

        // Flat index is column times row count plus row, the layout GetParcelByIndex reads.
        // Example: with 4 rows, column 2 row 1 is index 9.
        parcels = new Parcel[parcelColumnCount * parcelRowCount];
        for (int i = 0; i < parcelColumnCount; i++)
        {
            for (int j = 0; j < parcelRowCount; j++)
            {
                parcels[i * parcelRowCount + j] = new Parcel(parcelWidth, parcelHeight) { gridPositionX = i, gridPositionZ = j };
            }
        }
    }

    internal Parcel GetParcelByIndex(int x, int z)
    {
        return parcels[x * parcelRowCount + z];
    }

    internal Parcel GetParcelOfPoint(Vec2 point)
    {
        Vec2 terrainPosition = (Vec2)Terrain.activeTerrain.GetPosition();

        // Clamping before flooring maps points off the terrain to the nearest edge parcel.
        // Example: width 16, 40 units from the origin gives 2.5, so column 2; -5 clamps to 0.
        int x = Mathf.FloorToInt(Mathf.Clamp((point.x - terrainPosition.x) / parcelWidth, 0f, (float)(parcelColumnCount - 1)));
        int z = Mathf.FloorToInt(Mathf.Clamp((point.z - terrainPosition.z) / parcelHeight, 0f, (float)(parcelRowCount - 1)));
        return GetParcelByIndex(x, z);
    }

    /// <summary>
    /// Draws only each parcel's left and bottom edges, following terrain height at the corners;
    /// duration 0 lasts one frame, so it must be called every frame.
    /// </summary>
    internal void DrawGrid()
    {
        for (int i = 0; i < parcelColumnCount; i++)
        {
            for (int j = 0; j < parcelRowCount; j++)
            {
                Vector3 terrainPosition = Terrain.activeTerrain.GetPosition();

                Vector3 bottomLeft = terrainPosition;
                bottomLeft.x += i * parcelWidth;
                bottomLeft.z += j * parcelHeight;

                bottomLeft.y = Utils.GetRawTerrainHeight(bottomLeft);

                Vector3 bottomRight = bottomLeft;
                bottomRight.x += parcelWidth;
                bottomRight.y = Utils.GetRawTerrainHeight(bottomRight);

                Vector3 topLeft = bottomLeft;
                topLeft.z += parcelHeight;
                topLeft.y = Utils.GetRawTerrainHeight(topLeft);

                Color c = Color.Lerp(Color.green, Color.black, 0.5f);
                Debug.DrawLine(bottomLeft, bottomRight, c, 0f, false);
                Debug.DrawLine(bottomLeft, topLeft, c, 0f, false);
            }
        }
    }
}
